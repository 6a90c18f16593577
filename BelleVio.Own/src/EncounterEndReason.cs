/*
 * Lists the ways an encounter can end. Unknown is the zero value, so a default reason reads as
 * Unknown.
 */
namespace BelleVio.Own;

/// <summary>Closed-set termination reasons.</summary>
public enum EncounterEndReason
{
    Unknown,
    Inactivity,
    TargetsDefeated,
    Stopped,
    Reset,
    ZoneChanged,
    ConnectionChanged,
    Interrupted,
}
