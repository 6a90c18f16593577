namespace BelleVio.Own;

/// <summary>One reason-specific commentary draft with Qwen-facing duties.</summary>
public sealed record ContextualCommentaryEntry(
    string Id,
    CommentaryReason Reason,
    CommentaryTone Tone,
    string Text,
    CommentaryDuty[]? Duties,
    string[]? RequiredFacts);
