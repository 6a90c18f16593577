namespace BelleVio.Own;

/// <summary>Record of boss attempts already present in the capture archive.</summary>
public sealed class BossAttemptHistory
{
    /// <summary>
    /// Ordinal keys: a summary with the same id replaces the earlier one.
    /// </summary>
    readonly Dictionary<string, FightSummary> _attempts = new(StringComparer.Ordinal);
    readonly HashSet<int> _legacy = [];
    readonly List<string> _warnings = [];

    /// <summary>Diagnostics from skipped or unreadable archive records.</summary>
    public IReadOnlyList<string> ReadWarnings => _warnings;

    /// <summary>Recorded boss attempts.</summary>
    public IReadOnlyCollection<FightSummary> Attempts => _attempts.Values;

    /// <summary>Whether a legacy snapshot identifies this boss.</summary>
    public bool HasLegacy(int npcId) => _legacy.Contains(npcId);

    /// <summary>Records one archived snapshot.</summary>
    public void Observe(CombatView view)
    {
        // Legacy snapshots have no encounter grouping.
        if (view.Encounter == null && view.Target is { } target) _legacy.Add(target.NpcId);
        // One snapshot can yield several attempts.
        foreach (var attempt in FightSummary.FromAll(view)) Add(attempt);
    }

    /// <summary>Records a known attempt, replacing one with the same id.</summary>
    public void Add(FightSummary summary, bool final = true)
    {
        // Non-final summaries are never recorded.
        if (final) _attempts[summary.Id] = summary;
    }

    /// <summary>Loads persisted boss attempts.</summary>
    public static BossAttemptHistory Load(string directory, Action<string>? warning = null)
    {
        var result = new BossAttemptHistory();
        foreach (var view in CombatArchive.Enumerate(directory, problem =>
        {
            // At most 20 warnings are kept, but the callback receives every one.
            if (result._warnings.Count < 20) result._warnings.Add(problem);
            warning?.Invoke(problem);
        }))
            result.Observe(view);
        return result;
    }
}
