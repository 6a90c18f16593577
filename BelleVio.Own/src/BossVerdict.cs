/*
 * Immutable result of one boss, farm or activity commentary: its mood, phrase and detail, plus an
 * optional comparison, classification flags, reasons and confidence.
 */
using System;
using System.Collections.Generic;

namespace BelleVio.Own;

/// <summary>Pure result for one observed boss outcome.</summary>
public sealed record BossVerdict(
    VerdictMood Mood,
    string Phrase,
    string Detail,
    BossComparison? Comparison = null,
    string? PhraseId = null,
    bool IsPreview = false,
    string? Artwork = null,
    bool IsBoss = true,
    bool IsFarmComment = false,
    bool IsActivityComment = false,
    string? ActivityId = null,
    string? Situation = null,
    CommentaryReason Reason = CommentaryReason.Unspecified,
    CommentaryDuty Duty = CommentaryDuty.Unknown,
    IReadOnlyList<CommentaryReason>? Reasons = null,
    CommentaryConfidence? Confidence = null
)
{
    /// <summary>
    /// Activity comments take their ActivityId; all other comments take the current comparison
    /// entry's Id, which is null when there is no comparison.
    /// </summary>
    public string? Id => IsActivityComment ? ActivityId : Comparison?.Current.Id;
}
