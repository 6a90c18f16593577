using System.Runtime.CompilerServices;

namespace BelleVio.Own;

public sealed partial class FightEngine
{
    /// <summary>Fixed-width live-DPS history; the latest sample is fractional elapsed time.</summary>
    public const int TimelineBuckets = 150;

    /// <summary>Projection-chosen breadth of the retained cast-order reference drawing.</summary>
    public const int MaximumRotation = 120;
    private static readonly TimeSpan TimelineRefresh = TimeSpan.FromSeconds(2);
    private TimelineCache BuildTimeline(DateTimeOffset begin, TimeSpan elapsed, bool finished, DateTimeOffset now)
    {
        // Seconds per bucket, at least 1; a 400-second fight uses a 3-second step and 134 buckets.
        var step = Math.Max(1, Math.Ceiling(elapsed.TotalSeconds / TimelineBuckets));
        var lines = _sums.Keys.ToDictionary(
            key => key,
            _ => new decimal[(int)(elapsed.TotalSeconds / step) + 1]);
        var rotations = _sums.Keys.ToDictionary(key => key, _ => new List<SkillUse>());
        var counts = new Dictionary<ulong, (int Uses, double Fastest, int Slow, double SlowGaps)>();
        var last = new Dictionary<ulong, (double At, uint Ability)>();
        var casts = new Dictionary<(ulong, uint), int>();
        var end = begin + elapsed;
        // Party attacks and explicit NPC cast packets use the same interpretation as the list.
        var party = _hits.Select(hit => CountsAsPartyDamage(hit, out var owner) ? owner : 0)
            .Where(lines.ContainsKey).ToHashSet();
        // Explicit cast packets give the safer order. Use their timestamps once a
        // player has explicit casts; otherwise retain the older damage interpretation.
        var real = _castsComplete
            ? _casts.Where(cast => cast.Time >= begin && cast.Time <= end && party.Contains(cast.Source))
                .Select(cast => cast.Source).ToHashSet()
            : [];
        foreach (var hit in _hits.OrderBy(hit => hit.Time))
        {
            if (CountsAsPartyDamage(hit, out var owner) && lines.TryGetValue(owner, out var line))
            {
                var at = Math.Max(0, (hit.Time - begin).TotalSeconds);
                line[Math.Min(line.Length - 1, (int)(at / step))] += hit.Amount;
                // A repeat of the same ability within one second is treated as the same use.
                if (!hit.Periodic && !real.Contains(owner) &&
                    (!last.TryGetValue(owner, out var previous) || previous.Ability != hit.Ability || at - previous.At >= 1))
                    Use(owner, at, hit.Ability);
            }
        }
        foreach (var cast in _casts.OrderBy(cast => cast.Time))
        {
            if (real.Contains(cast.Source) && cast.Time >= begin && cast.Time <= end)
                Use(cast.Source, (cast.Time - begin).TotalSeconds, cast.Ability);
        }
        void Use(ulong owner, double at, uint ability)
        {
            var item = counts.GetValueOrDefault(owner);
            if (last.TryGetValue(owner, out var previous))
            {
                var gap = at - previous.At;
                // Despite its name this keeps the longest gap between uses; gaps of 3 seconds or
                // more also count as slow.
                item.Fastest = Math.Max(item.Fastest, gap);
                if (gap >= 3) { item.Slow++; item.SlowGaps += gap; }
            }
            item.Uses++;
            counts[owner] = item;
            last[owner] = (at, ability);
            casts[(owner, ability)] = casts.GetValueOrDefault((owner, ability)) + 1;
            var list = rotations[owner];
            if (list.Count < MaximumRotation) list.Add(new(Math.Round(at, 1), ability));
        }
        // At least one second, so a very short fight cannot divide by zero.
        var minutes = Math.Max(elapsed.TotalMinutes, 1d / 60);
        var cadences = counts.ToDictionary(pair => pair.Key, pair => new Cadence(pair.Value.Uses,
            Math.Round(pair.Value.Uses / minutes, 1), Math.Round(pair.Value.Fastest, 1), pair.Value.Slow,
            Math.Round(pair.Value.SlowGaps, 1)));
        return new(finished, _hits.Count, now, step, lines, rotations, cadences, casts);
    }
    public static readonly TimeSpan RecentWindow = TimeSpan.FromSeconds(5);

    private decimal Rate(decimal damage, decimal seconds)
    {
        if (seconds <= 0) return 0;
        try { return damage / seconds; }
        catch (OverflowException)
        {
            // Keep a small, deduplicated set of evidence reasons; the exception must not become stale protocol state.
            if (_notices.Count == MaximumRecaps && !_notices.Contains(
                "DPS выходит за числовой диапазон; проверьте время и урон событий."))
            {
                _notices.Remove(_notices.Last());
            }
            MarkIncomplete("DPS выходит за числовой диапазон; проверьте время и урон событий.");
            return 0;
        }
    }

    // Keyed recent-rate aggregation avoids rebuilding every player's history while a
    // monitoring view supplies its throttled now value.
    private (Dictionary<(ulong, uint), decimal> Damage, Dictionary<(ulong, uint), decimal> Healing) RecentTotals(DateTimeOffset now)
    {
        var recentDamage = new Dictionary<(ulong, uint), decimal>();
        var recentHealing = new Dictionary<(ulong, uint), decimal>();
        if (_finished is not null) return (recentDamage, recentHealing);
        // Match SkillTracker: the reader clock, not measurement time or the newest event,
        // defines the recent window. Fixed-size value-only queues retain the invariant.
        var end = now.UtcTicks;
        var oldest = end - RecentWindow.Ticks;
        // Divisor is the time since fight start clamped to 1 through 5 seconds, so an early rate
        // is not diluted over the full window.
        var seconds = _first is { } encounterStart
            ? Math.Clamp((decimal)(end - encounterStart.UtcTicks) / TimeSpan.TicksPerSecond,
                1, (decimal)RecentWindow.TotalSeconds)
            : 1m;
        foreach (var hit in _hits)
        {
            // The window excludes its oldest instant and includes now.
            if (hit.Time.UtcTicks > oldest && hit.Time.UtcTicks <= end
                && CountsAsPartyDamage(hit, out var owner) && _sums.TryGetValue(owner, out var skills)
                && skills.ContainsKey(hit.Ability))
            {
                var key = (owner, hit.Ability);
                recentDamage[key] = recentDamage.GetValueOrDefault(key) + hit.Amount;
            }
        }
        foreach (var heal in _heals)
        {
            if (heal.Time.UtcTicks <= oldest || heal.Time.UtcTicks > end)
                continue;
            var source = ResolveOwner(heal.Source);
            if (!_npcTypes.Contains(source) && !_npcTypes.Contains(ResolveOwner(heal.Target))
                && _healingSums.TryGetValue(source, out var skills) && skills.ContainsKey(heal.Ability))
            {
                var key = (source, heal.Ability);
                recentHealing[key] = recentHealing.GetValueOrDefault(key) + heal.Amount;
            }
        }
        foreach (var key in recentDamage.Keys.ToArray()) recentDamage[key] /= seconds;
        foreach (var key in recentHealing.Keys.ToArray()) recentHealing[key] /= seconds;
        return (recentDamage, recentHealing);
    }
}
