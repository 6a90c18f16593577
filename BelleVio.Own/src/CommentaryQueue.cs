/*
 * Holds up to eight pending verdicts, chooses the next one to show and remembers recently shown
 * IDs. Enqueue expires old entries, filters and deduplicates, lets routine notes replace weaker
 * ones and caps the list. Peek selects without removing; MarkShown removes the chosen entry,
 * stamps the time that spaces out later Peeks and records its ID so it cannot be queued again.
 * Take chains the two.
 */
namespace BelleVio.Own;

/// <summary>Brief, non-authoritative running notes guided by the last complete attempt.</summary>
public sealed class CommentaryQueue
{
    private sealed record Pending(BossVerdict Verdict, DateTimeOffset At);
    private readonly List<Pending> _pending = new();
    /// <summary>
    /// _shown and _order form a bounded set: _order keeps insertion order so IDs beyond the newest
    /// 2000 are forgotten.
    /// </summary>
    private readonly HashSet<string> _shown = new(StringComparer.Ordinal);
    private readonly Queue<string> _order = new();
    /// <summary>
    /// Null means nothing has been shown yet, so Peek applies no spacing.
    /// </summary>
    private DateTimeOffset? _lastShown;

    public int Count => _pending.Count;

    public BossVerdict? RemovePending(string attemptId)
    {
        var index = _pending.FindIndex(p => p.Verdict.Id == attemptId);
        if (index < 0) return null;
        var removed = _pending[index].Verdict;
        _pending.RemoveAt(index);
        return removed;
    }

    /// <summary>
    /// Shown IDs are kept, so Enqueue still rejects them after clearing.
    /// </summary>
    public void Clear()
    {
        _pending.Clear();
        _lastShown = null;
    }

    public bool Enqueue(BossVerdict verdict, DateTimeOffset at)
    {
        Expire(at);
        var id = verdict.Id;
        if (string.IsNullOrWhiteSpace(id) || _shown.Contains(id)
            || _pending.Any(p => p.Verdict.Id == id)
            || verdict.IsActivityComment
                && (id.Length > 256 || verdict.Comparison is not null
                    || verdict.IsBoss || verdict.IsFarmComment
                    || (verdict.Situation == "live-pace"
                        ? !CommentaryJournal.IsLivePace(verdict)
                        : verdict.Mood is not (VerdictMood.Roast or VerdictMood.Learning))))
            return false;
        if (!verdict.IsActivityComment && verdict.ActivityId is not null) return false;
        var priority = Priority(verdict);
        // A routine non-boss note replaces pending non-boss notes of equal or lower priority: a
        // priority-1 verdict drops pending 1, 0 and -1 entries.
        if (!verdict.IsBoss && priority < 2)
            _pending.RemoveAll(p => !p.Verdict.IsBoss && Priority(p.Verdict) <= priority);
        if (_pending.Count >= 8)
        {
            // When full, the lowest-priority and then oldest entry is chosen; the newcomer is
            // refused if even that one outranks it.
            var weakest = _pending.OrderBy(p => Priority(p.Verdict)).ThenBy(p => p.At).First();
            if (Priority(weakest.Verdict) > priority) return false;
            _pending.Remove(weakest);
        }
        _pending.Add(new(verdict, at));
        return true;
    }

    public BossVerdict? Peek(DateTimeOffset now, bool inCombat,
        CommentaryFrequency frequency = CommentaryFrequency.Normal)
    {
        Expire(now);
        // Gap required since the last shown note: 8 seconds for priority 2 and above, otherwise
        // set by frequency. With Normal, a routine note 15 seconds after the last one waits.
        var routineSeconds = frequency switch { CommentaryFrequency.Rare => 45, CommentaryFrequency.Chatty => 8, _ => 20 };
        return _pending
            .Where(p => p.Verdict.IsActivityComment ? inCombat
                        : !inCombat || p.Verdict.Comparison?.Current.Killed == true)
            .Where(p => _lastShown is null || now - _lastShown.Value
                        >= TimeSpan.FromSeconds(Priority(p.Verdict) >= 2 ? 8 : routineSeconds))
            .OrderByDescending(p => Priority(p.Verdict)).ThenBy(p => p.At)
            .Select(p => p.Verdict).FirstOrDefault();
    }

    /// <summary>The dialog calls this only after the reaction has really been presented.</summary>
    public bool MarkShown(BossVerdict verdict, DateTimeOffset at)
    {
        var id = verdict.Id;
        var index = id is null ? -1 : _pending.FindIndex(p => p.Verdict.Id == id);
        if (index < 0) return false;
        _pending.RemoveAt(index);
        _lastShown = at;
        if (_shown.Add(id!)) _order.Enqueue(id!);
        while (_order.Count > 2000) _shown.Remove(_order.Dequeue());
        return true;
    }

    public BossVerdict? Take(DateTimeOffset now, bool inCombat)
    {
        // Take always uses the Normal frequency.
        var verdict = Peek(now, inCombat);
        if (verdict is not null) MarkShown(verdict, now);
        return verdict;
    }

    /// <summary>
    /// Lifetimes are 3 seconds for activity comments, 3 minutes for priority 2 and up, and 30
    /// seconds otherwise; since the check is strict, an entry exactly at its limit survives.
    /// </summary>
    private void Expire(DateTimeOffset now) => _pending.RemoveAll(
        p => now - p.At > (p.Verdict.IsActivityComment
                ? TimeSpan.FromSeconds(3)
                : Priority(p.Verdict) >= 2 ? TimeSpan.FromMinutes(3) : TimeSpan.FromSeconds(30)));

    /// <summary>
    /// Important verdicts rank 4 above everything; live-pace ranks 2, other activity comments -1,
    /// and the rest rank by mood.
    /// </summary>
    public static int Priority(BossVerdict verdict) =>
        CommentaryRelevance.IsImportant(verdict) ? 4
        : verdict.Situation == "live-pace" ? 2
        : verdict.IsActivityComment ? -1
        : verdict.Mood switch
        {
            VerdictMood.Record or VerdictMood.Wipe or VerdictMood.Comeback => 3,
            VerdictMood.Progress or VerdictMood.NearRecord => 2,
            VerdictMood.Learning => 0,
            _ => verdict.IsBoss ? 2 : 1,
        };
}
