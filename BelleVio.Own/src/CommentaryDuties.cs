namespace BelleVio.Own;

/// <summary>
/// Conservative role evidence for an already separated combat attempt.
/// </summary>
public static class CommentaryDuties
{
    public static bool IsSupport(FightSummary fight)
        => fight.Workload is { Healing: > 0, HealingTicks: >= 3 };

    /// <summary>
    /// Infers the attempt duty. A hinted duty wins only when it has positive evidence.
    /// </summary>
    public static CommentaryDuty Infer(FightSummary fight, CommentaryDuty preference = CommentaryDuty.Unknown)
    {
        CombatWorkload? workload = fight.Workload;
        // A tanking hint is never overridden: without at least three incoming hits and positive
        // damage taken the result is Unknown, even if healing or damage exist.
        if (preference == CommentaryDuty.Tanking)
            return workload is { DamageTaken: > 0, IncomingHits: >= 3 }
                ? CommentaryDuty.Tanking
                : CommentaryDuty.Unknown;

        bool supportEvidence = IsSupport(fight);
        if (preference == CommentaryDuty.Healing && !supportEvidence)
            return CommentaryDuty.Unknown;

        if (supportEvidence)
        {
            // The workload is non-null here because IsSupport matched it. Zero damage or healing
            // at least equal to damage counts as pure healing.
            if (fight.Damage <= 0 || workload!.Healing >= fight.Damage)
                return CommentaryDuty.Healing;

            // Healing of at least a quarter of damage is mixed; e.g. 300 healing against 1000
            // damage.
            if (preference == CommentaryDuty.Healing || preference == CommentaryDuty.Mixed
                || workload!.Healing >= fight.Damage * 0.25m)
                return CommentaryDuty.Mixed;
        }

        return fight.Damage > 0 ? CommentaryDuty.Damage : CommentaryDuty.Unknown;
    }
}
