namespace BelleVio.Own;

/// <summary>One damage event; Identity deduplicates replayed events, Periodic marks damage over time.</summary>
public sealed record Hit(DateTimeOffset Time, ulong Source, ulong Target, uint Ability, long Amount,
    bool Critical = false, string? Identity = null, bool Periodic = false);

/// <summary>One healing event; a source equal to its target is self-healing.</summary>
public sealed record Heal(DateTimeOffset Time, ulong Source, ulong Target, uint Ability, long Amount,
    string? Identity = null, bool Periodic = false);

/// <summary>Combat seen in one capture update: when, and how many hits and heals arrived since the previous one.</summary>
public sealed record CombatEvent(DateTimeOffset At, long Hits, long Heals);
