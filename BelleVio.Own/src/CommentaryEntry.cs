namespace BelleVio.Own;

/// <summary>One commentary event.</summary>
public sealed record CommentaryEntry(int Schema, string AttemptId, DateTimeOffset At, BossVerdict Verdict);
