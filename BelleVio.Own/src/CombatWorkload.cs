namespace BelleVio.Own;

/// <summary>
/// Support and defensive work of one attempt. These are evidence for inference,
/// not a complete tank/healer model.
/// </summary>
public sealed record CombatWorkload(
    decimal Healing = 0,
    int HealingTicks = 0,
    decimal DamageTaken = 0,
    int IncomingHits = 0,
    bool HealingTargetScoped = false);
