/*
 * Carries one fight summary with a sample count, nullable change and best figures, and two text
 * fields.
 */
namespace BelleVio.Own;

/// <summary>
/// The last three fields default to null, so callers can leave them out.
/// </summary>
public sealed record BossComparison(
    FightSummary Current,
    int Samples,
    decimal? DpsChange,
    double? TimeChangeSeconds,
    decimal? ShareChange,
    decimal? BestDps,
    string Basis,
    string Caveat,
    decimal? HealingChange = null,
    decimal? BestHps = null,
    decimal? MedianDeaths = null
);
