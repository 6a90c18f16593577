namespace BelleVio.Own;

/// <summary>Accumulated healing within a single encounter, keyed by healer.</summary>
public sealed record HealingView(decimal Total, decimal Hps,
    IReadOnlyList<HealerTotals> Participants);

/// <summary>One healer's totals; Share is a percentage of the encounter's healing, 0..100.</summary>
public sealed record HealerTotals(ulong Key, string Name, CombatRole Role, bool IsOwn, bool Identified,
    decimal Healing, decimal Hps, decimal Share, decimal SelfHealing, int Ticks,
    IReadOnlyList<HealingAbilityTotals> Abilities, decimal RecentHps = 0m);

/// <summary>A single healer's accumulated output for an ability.</summary>
public sealed record HealingAbilityTotals(uint Key, decimal Healing, decimal SelfHealing, int Ticks, decimal Hps,
    decimal RecentHps = 0m);
