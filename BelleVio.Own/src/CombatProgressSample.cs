namespace BelleVio.Own;

/// <summary>
/// One completed reporting interval of the currently displayed combat attempt.
/// </summary>
public sealed record CombatProgressSample(int Seconds, decimal Damage, decimal TotalDamage, int Hits, decimal Healing = 0m, int HealingTicks = 0);
