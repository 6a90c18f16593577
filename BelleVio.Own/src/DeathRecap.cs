namespace BelleVio.Own;

/// <summary>One ability a player used, and when.</summary>
public sealed record SkillUse(double At, uint Ability);

/// <summary>One skill use with its caster.</summary>
public sealed record SkillCast(DateTimeOffset Time, ulong Source, uint Ability);

/// <summary>One hit that landed on a player during the recap window.</summary>
public sealed record RecapHit(
    double Before,
    string Source,
    uint Ability,
    long Amount,
    bool Critical);

/// <summary>A death followed back through its recent combat.</summary>
public sealed record DeathRecap(
    double At,
    IReadOnlyList<RecapHit> Hits);

/// <summary>A player's rotation over a window.</summary>
public sealed record Cadence(
    int Casts,
    double PerMinute,
    double LongestGap,
    int IdleGaps,
    double IdleSeconds);
