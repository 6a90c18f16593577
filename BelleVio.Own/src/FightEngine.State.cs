using System.Text.Json;

namespace BelleVio.Own;

public sealed partial class FightEngine
{
    /// <summary>
    /// Unlike the exact equality in Accept, this reports the budget as reached at or above the
    /// limit.
    /// </summary>
    internal bool EventBudgetReached => _hits.Count + _heals.Count >= MaximumHits;
    internal DateTimeOffset? LastActivity => _last;
    internal bool HasActivity => LastActivity is not null;
    internal bool TargetAlive => _encounterTargets.Any(target => !_defeatedTargets.Contains(target));
    /// <summary>
    /// False with no encounter targets, so an empty fight never counts as won.
    /// </summary>
    internal bool AllTargetsDefeated => _encounterTargets.Count > 0 && _encounterTargets.All(_defeatedTargets.Contains);
    internal int? MapId { get; set; }

    // Gaps between uses of at least this many seconds count as idle.
    public const double IdleGap = 3;
}
