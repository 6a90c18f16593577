/*
 * Holds the combat role list and the fixed sampling limits for combat progress data.
 */
using System.Collections.Immutable;

namespace BelleVio.Own;

public enum CombatRole
{
    Unknown, Gladiator, Templar, Assassin, Ranger, Sorcerer,
    Spiritmaster, Cleric, Chanter, Brawler,
}

public static class CombatProgressLimits
{
    /// <summary>
    /// 120 samples at 5-second steps span 600 seconds.
    /// </summary>
    public const int StepSeconds = 5;
    public const int MaximumSamples = 120;
    public const int MaximumArchiveSamples = 4096;
}
