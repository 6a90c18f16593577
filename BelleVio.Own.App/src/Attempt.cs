namespace BelleVio.Own.App;

/// <summary>One encounter attempt.</summary>
/// <param name="Started">Attempt start, if known.</param>
/// <param name="Elapsed">Attempt duration.</param>
/// <param name="Dps">Damage per second over the attempt.</param>
/// <param name="Current">Whether this is the latest attempt.</param>
public sealed record Attempt(DateTimeOffset? Started, TimeSpan Elapsed, decimal Dps, bool Current);
