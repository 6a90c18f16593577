/*
 * Holds one encounter's per-target damage evidence for the own actor, deriving elapsed time,
 * damage per second and damage share on each read.
 */
namespace BelleVio.Own;

public sealed record EncounterEvidence(
    int Schema,
    KnownActor Own,
    int? MapId,
    EncounterEndReason EndReason,
    IReadOnlyList<TargetAttemptEvidence> Targets,
    bool Reliable);

public sealed record TargetAttemptEvidence(
    KnownTarget Target,
    DateTimeOffset Started,
    DateTimeOffset Finished,
    decimal OwnDamage,
    decimal TotalDamage,
    int OwnHits,
    int OwnDeaths,
    bool Killed,
    bool OwnDeadAtEnd,
    bool FullStart,
    bool ReusedIdentity,
    int DamageParticipants,
    string Cohort,
    DateTimeOffset? IdentityStarted = null,
    CombatWorkload Workload = null,
    IReadOnlyList<CombatProgressSample> Progress = null)
{
    public TimeSpan Elapsed => Finished - Started;

    public decimal Dps
    {
        get
        {
            // If Finished is not after Started, the result is 0 instead of dividing by zero.
            if (Elapsed.Ticks <= 0)
                return 0;
            try
            {
                // Ticks become fractional seconds, so 500 damage over 20,000,000 ticks (2 s) gives
                // 250.
                return decimal.Divide(OwnDamage, (decimal)Elapsed.Ticks / TimeSpan.TicksPerSecond);
            }
            catch (OverflowException)
            {
                // A quotient too large for decimal reports 0.
                return 0;
            }
        }
    }

    /// <summary>
    /// A percentage, so 300 of 1200 gives 25; a non-positive total gives 0.
    /// </summary>
    public decimal Share => TotalDamage <= 0 ? 0 : OwnDamage / TotalDamage * 100;
}
