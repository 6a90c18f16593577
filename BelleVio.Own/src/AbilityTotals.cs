namespace BelleVio.Own;

/// <summary>A single actor's accumulated output for an ability.</summary>
public sealed record AbilityTotals(
    uint Key,
    decimal Damage,
    int Hits,
    int CriticalHits,
    decimal Dps,
    decimal RecentDps = 0m,
    long MaxHit = 0,
    int Casts = 0);
