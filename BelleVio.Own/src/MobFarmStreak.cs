namespace BelleVio.Own;

/// <summary>Elapsed time and kill count of a streak of normal NPC kills.</summary>
public sealed record FarmStreakNote(TimeSpan Elapsed, int Kills);

/// <summary>Consecutive normal NPC farming details; not a session, total, DPS, or damage model.</summary>
public sealed class MobFarmStreak
{
	/// <summary>
	/// _seen and _order hold the same IDs; the queue records arrival order so the oldest can be
	/// evicted from both sets.
	/// </summary>
	readonly HashSet<string> _seen = new(StringComparer.Ordinal);
	readonly Queue<string> _order = new();
	readonly HashSet<string> _commentCandidates = new(StringComparer.Ordinal);
	DateTimeOffset? _first, _last, _nextComment;
	(string Player, int? Server, CombatRole Role, int? MapId)? _context;
	int _kills;
	public void Clear()
	{
		_first = _last = _nextComment = null;
		_context = null;
		_kills = 0;
		_seen.Clear();
		_order.Clear();
		_commentCandidates.Clear();
	}
	public FarmStreakNote? Observe(IReadOnlyList<FightSummary> fights,
		IReadOnlySet<int> bossIds, bool allowComment = true)
	{
		// Damaging any listed boss ends the streak, even in a batch that also holds normal kills.
		if (fights.Any(f => f.NpcId > 0 && f.Damage > 0 && bossIds.Contains(f.NpcId)))
		{
			Clear();
			return null;
		}
		var normal = fights.Where(f => f.NpcId > 0 && f.Damage > 0 && f.Killed && f.Reliable
			&& !f.ReusedIdentity
			// Rejects spans whose end time would overflow.
			&& f.Elapsed >= TimeSpan.Zero
			&& f.Elapsed <= DateTimeOffset.MaxValue - f.Started
		).DistinctBy(f => f.Id).OrderBy(f => f.Started).ToArray();
		if (normal.Length == 0)
			return null;
		// A batch whose newest fight ends before the last recorded end is stale backfill.
		var newestEvidence = normal.Max(f => f.Started + f.Elapsed);
		if (_last is DateTimeOffset newest && newestEvidence < newest)
			return null;
		var changed = false;
		foreach (var fight in normal)
		{
			var context = (fight.Player, fight.Server, fight.Role, fight.MapId);
			// Use a tight gap both ways so older and newer backfilled fights cannot chain into one
			// oversized streak: a fight starting over two minutes after the streak's end, or ending
			// over two minutes before its start, begins a new one.
			if (_context is { } poolContext && (poolContext.Player != fight.Player || poolContext.Server != fight.Server
				|| poolContext.Role != fight.Role || poolContext.MapId != fight.MapId
				|| fight.Started - _last!.Value > TimeSpan.FromMinutes(2)
				|| _first!.Value - (fight.Started + fight.Elapsed) > TimeSpan.FromMinutes(2)))
				Clear();
			// The bounded ID queue makes reprocessing a fight safe.
			if (!_seen.Add(fight.Id))
				continue;
			_context = context;
			_order.Enqueue(fight.Id);
			changed = true;
			// At most 10,000 IDs are remembered; an evicted fight ID could be counted again if it
			// reappears.
			while (_order.Count > 10_000)
			{
				var removed = _order.Dequeue();
				_seen.Remove(removed);
				_commentCandidates.Remove(removed);
			}
			// _first is set only by the first fight after Clear, and batches are sorted by start,
			// so it stays the earliest start.
			_first ??= fight.Started;
			var ended = fight.Started + fight.Elapsed;
			if (_last is null || ended > _last)
				_last = ended;
			_kills++;
		}
		if (!changed)
			return null;
		var elapsed = _last!.Value - _first!.Value;
		// A note needs at least 15 kills spanning 5 minutes, and after a note it waits until the
		// streak end passes the cooldown time set by MarkCommentShown.
		if (!allowComment || _kills < 15 || elapsed < TimeSpan.FromMinutes(5) || _nextComment is DateTimeOffset due && _last < due)
			return null;
		// Only fights from this batch that still match the current context and are remembered can
		// later confirm the note.
		foreach (var fight in normal)
			if (_context is { } mobContext && mobContext.Player == fight.Player && mobContext.Server == fight.Server
				&& mobContext.Role == fight.Role && mobContext.MapId == fight.MapId && _seen.Contains(fight.Id))
				_commentCandidates.Add(fight.Id);
		return new(elapsed, _kills);
	}
	/// <summary>
	/// Marks the causal rising edge considered by <paramref name="current"/>.
	/// </summary>
	/// <remarks>
	/// Candidates newly crossing the threshold in one batch all carry the same note. Only the
	/// first processed fight may produce it, preventing a single crossing from being duplicated
	/// while retaining the global ten-minute memory cooldown.
	/// </remarks>
	public bool MarkCommentShown(FightSummary current, DateTimeOffset at)
	{
		if (_context is not { } context
			|| context.Player != current.Player || context.Server != current.Server
			|| context.Role != current.Role || context.MapId != current.MapId
			|| !_commentCandidates.Contains(current.Id))
			return false;
		// Clearing every candidate makes later fights from the same crossing return false, so the
		// note is shown once.
		_commentCandidates.Clear();
		// The cooldown is measured from the given display time, not from the streak end.
		_nextComment = at.AddMinutes(10);
		return true;
	}
}
