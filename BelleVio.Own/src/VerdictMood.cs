/*
 * Enumerates the moods a verdict can take. Record is the zero, default value.
 */
namespace BelleVio.Own;

public enum VerdictMood
{
    Record,
    Praise,
    Roast,
    Wipe,
    FirstKill,
    Progress,
    NearRecord,
    Comeback,
    Learning,
}
