/*
 * Holds a confidence level, its reasons, and a sample count defaulting to zero.
 */
namespace BelleVio.Own;

public sealed record CommentaryConfidence(
    CommentaryConfidenceLevel Level,
    string[] Reasons,
    int Samples = 0);
