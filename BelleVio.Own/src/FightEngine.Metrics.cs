/*
 * Projects the running or finished fight into a CombatView: damage and healing totals per source
 * and ability, rates over one shared elapsed time, recent rates over RecentWindow, and a cached
 * timeline. Read drives the projection. It takes elapsed from the first event to the frozen
 * finish, or to the later of now and the last event. It asks ReadTimeline for a cache that
 * BuildTimeline refreshes at most every TimelineRefresh, adds RecentTotals, and attaches combat
 * activity and progress. Rate turns an overflowing division into zero plus a notice, which also
 * marks the view incomplete.
 */
using System.Runtime.CompilerServices;

namespace BelleVio.Own;

public sealed partial class FightEngine
{
    /// <summary>Fixed-width live-DPS history; the latest sample is fractional elapsed time.</summary>
    public const int TimelineBuckets = 150;

    /// <summary>Projection-chosen breadth of the retained cast-order reference drawing.</summary>
    public const int MaximumRotation = 120;
    /// <summary>
    /// Minimum age of a running fight's timeline before new hits trigger a rebuild.
    /// </summary>
    private static readonly TimeSpan TimelineRefresh = TimeSpan.FromSeconds(2);
    private TimelineCache BuildTimeline(DateTimeOffset begin, TimeSpan elapsed, bool finished, DateTimeOffset now)
    {
        // Bucket width grows in whole seconds; example: a 400 s fight uses ceil(400/150) = 3 s
        // buckets and 400/3 truncated plus one = 134 buckets.
        var step = Math.Max(1, Math.Ceiling(elapsed.TotalSeconds / TimelineBuckets));
        // Only sources already in _sums get a line, so NPC-owned sources have no timeline.
        var lines = _sums.Keys.ToDictionary(
            key => key,
            _ => new decimal[(int)(elapsed.TotalSeconds / step) + 1]);
        var rotations = _sums.Keys.ToDictionary(key => key, _ => new List<SkillUse>());
        // Per owner: use count, longest gap between uses, and the number and total seconds of idle
        // gaps, filled in by Use.
        var counts = new Dictionary<ulong, (int Uses, double LongestGap, int IdleGaps, double IdleSeconds)>();
        var last = new Dictionary<ulong, (double At, uint Ability)>();
        var casts = new Dictionary<(ulong, uint), int>();
        var end = begin + elapsed;
        // Party attacks and explicit NPC cast packets use the same interpretation as the list.
        var party = _hits.Select(hit => CountsAsPartyDamage(hit, out var owner) ? owner : 0)
            .Where(lines.ContainsKey).ToHashSet();
        // Explicit cast packets give the safer order. Use their timestamps once a
        // player has explicit casts; otherwise retain the older damage interpretation.
        var explicitCasters = _castsComplete
            ? _casts.Where(cast => cast.Time >= begin && cast.Time <= end && party.Contains(cast.Source))
                .Select(cast => cast.Source).ToHashSet()
            : [];
        // Hits are replayed in time order so gaps between uses are non-negative; a hit before
        // begin lands in bucket zero and one past the end lands in the last bucket.
        foreach (var hit in _hits.OrderBy(hit => hit.Time))
        {
            if (CountsAsPartyDamage(hit, out var owner) && lines.TryGetValue(owner, out var line))
            {
                var at = Math.Max(0, (hit.Time - begin).TotalSeconds);
                // Example with 3 s buckets: a hit 7.4 s after begin adds its amount to bucket 2.
                line[Math.Min(line.Length - 1, (int)(at / step))] += hit.Amount;
                // Without explicit casts, a non-periodic hit counts as a use unless it repeats the
                // previous ability within one second, so one skill hitting at 5.0 and 5.4 s counts
                // once.
                if (!hit.Periodic && !explicitCasters.Contains(owner) &&
                    (!last.TryGetValue(owner, out var previous) || previous.Ability != hit.Ability || at - previous.At >= 1))
                    Use(owner, at, hit.Ability);
            }
        }
        // Owners with explicit casts in the window get their uses only from cast packets, in time
        // order.
        foreach (var cast in _casts.OrderBy(cast => cast.Time))
        {
            if (explicitCasters.Contains(cast.Source) && cast.Time >= begin && cast.Time <= end)
                Use(cast.Source, (cast.Time - begin).TotalSeconds, cast.Ability);
        }
        // Records one use; the rotation keeps only the first MaximumRotation uses, while counts
        // and cast totals keep growing.
        void Use(ulong owner, double at, uint ability)
        {
            var item = counts.GetValueOrDefault(owner);
            if (last.TryGetValue(owner, out var previous))
            {
                var gap = at - previous.At;
                // Gaps of IdleGap seconds or more also count as idle.
                item.LongestGap = Math.Max(item.LongestGap, gap);
                // Example: uses at 2.0 and 6.5 s give a 4.5 s gap, which counts as one idle gap of
                // 4.5 seconds.
                if (gap >= IdleGap) { item.IdleGaps++; item.IdleSeconds += gap; }
            }
            item.Uses++;
            counts[owner] = item;
            last[owner] = (at, ability);
            casts[(owner, ability)] = casts.GetValueOrDefault((owner, ability)) + 1;
            var list = rotations[owner];
            if (list.Count < MaximumRotation) list.Add(new(Math.Round(at, 1), ability));
        }
        // Uses per minute divide by at least one second of fight; 30 uses in 90 s give 20.0.
        var minutes = Math.Max(elapsed.TotalMinutes, 1d / 60);
        var cadences = counts.ToDictionary(pair => pair.Key, pair => new Cadence(pair.Value.Uses,
            Math.Round(pair.Value.Uses / minutes, 1), Math.Round(pair.Value.LongestGap, 1), pair.Value.IdleGaps,
            Math.Round(pair.Value.IdleSeconds, 1)));
        // The cache stores the hit count and build time that ReadTimeline compares on later reads.
        return new(finished, _hits.Count, now, step, lines, rotations, cadences, casts);
    }
    public static readonly TimeSpan RecentWindow = TimeSpan.FromSeconds(5);

    private decimal Rate(decimal damage, decimal seconds)
    {
        // A zero or negative duration gives a zero rate.
        if (seconds <= 0) return 0;
        // A decimal overflow gives a zero rate and records a problem instead of throwing.
        try { return damage / seconds; }
        catch (OverflowException)
        {
            // Keep a small, deduplicated set of evidence reasons; the exception must not become stale protocol state.
            if (_notices.Count == MaximumRecaps && !_notices.Contains(
                "DPS выходит за числовой диапазон; проверьте время и урон событий."))
            {
                // When the notice set is full and lacks this reason, one existing notice is
                // removed so that MarkIncomplete can add it; the problem set is not trimmed here.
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
        // A finished fight reports no recent rates.
        if (_finished is not null) return (recentDamage, recentHealing);
        // The reader clock, not measurement time or the newest event, defines the recent
        // window. Fixed-size value-only queues retain the invariant.
        var end = now.UtcTicks;
        // Events in the half-open window from now minus five seconds up to now count.
        var oldest = end - RecentWindow.Ticks;
        // The divisor is the time since the first event, clamped to 1 through 5 seconds; 640
        // recent damage 3.2 s into a fight gives 200 per second, and later reads always divide by
        // 5.
        var seconds = _first is { } encounterStart
            ? Math.Clamp((decimal)(end - encounterStart.UtcTicks) / TimeSpan.TicksPerSecond,
                1, (decimal)RecentWindow.TotalSeconds)
            : 1m;
        // Only abilities already tallied in _sums count, so recent rows line up with total rows.
        foreach (var hit in _hits)
        {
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
            // Recent healing uses the same filter as AddToTotals: neither the resolved source nor
            // the resolved target may be an NPC.
            if (!_npcTypes.Contains(source) && !_npcTypes.Contains(ResolveOwner(heal.Target))
                && _healingSums.TryGetValue(source, out var skills) && skills.ContainsKey(heal.Ability))
            {
                var key = (source, heal.Ability);
                recentHealing[key] = recentHealing.GetValueOrDefault(key) + heal.Amount;
            }
        }
        // Keys are copied first because values are updated while iterating.
        foreach (var key in recentDamage.Keys.ToArray()) recentDamage[key] /= seconds;
        foreach (var key in recentHealing.Keys.ToArray()) recentHealing[key] /= seconds;
        return (recentDamage, recentHealing);
    }

    /// <summary>
    /// Projects the fight: a running fight is measured up to now, but never short of its last
    /// event, a finished one up to its end. Every rate divides by the same elapsed seconds, and the
    /// view is complete only without notices and with every row identified.
    /// </summary>
    public CombatView Read(DateTimeOffset now, bool focusTarget = false)
    {
        if (focusTarget && _target is { } focus) return ReadFocus(now, focus);
        // Example: first event at 0 s and last at 40 s, read at 35 s while running, gives 40 s
        // elapsed; a fight finished at 50 s gives 50 s.
        var elapsed = _first is { } begin ? (_finished ?? (now > _last!.Value ? now : _last.Value)) - begin : TimeSpan.Zero;
        var seconds = (decimal)elapsed.Ticks / TimeSpan.TicksPerSecond;
        // Focus-copy engines set _skipTimeline, and a fight without events has no timeline.
        var timeline = _skipTimeline || _first is null ? null : ReadTimeline(now, elapsed);
        var (recentDamage, recentHealing) = RecentTotals(now);
        // Each damage owner becomes a row with abilities sorted by damage; its share is a
        // percentage of all damage, so 250 of 1000 is 25.
        var participants = _sums.Select(entry =>
        {
            var abilities = entry.Value.Select(skill => new AbilityTotals(skill.Key, skill.Value.Damage, skill.Value.Hits,
                    skill.Value.Critical, Rate(skill.Value.Damage, seconds), recentDamage.GetValueOrDefault((entry.Key, skill.Key)),
                    skill.Value.Max, timeline?.Casts.GetValueOrDefault((entry.Key, skill.Key)) ?? 0))
                .OrderByDescending(ability => ability.Damage).ToArray();
            var (name, role, own, identified) = Describe(entry.Key);
            var damage = abilities.Sum(ability => ability.Damage);
            decimal[]? line = null;
            // Line values are damage per bucket and are divided by the bucket width below to give
            // per-second values.
            timeline?.Lines.TryGetValue(entry.Key, out line);
            return new ParticipantTotals(entry.Key, name, role, own, identified, damage, Rate(damage, seconds),
                _damage > 0 ? damage * 100 / _damage : 0m, abilities.Sum(ability => ability.Hits),
                abilities.Sum(ability => ability.CriticalHits), abilities, abilities.Sum(ability => ability.RecentDps),
                _taken.GetValueOrDefault(entry.Key), line?.Select(value => value / (decimal)timeline!.Step).ToArray(),
                timeline?.Uses.GetValueOrDefault(entry.Key), _deaths.GetValueOrDefault(entry.Key),
                _recaps.TryGetValue(entry.Key, out var recaps) ? [.. recaps] : null, timeline?.Cadences.GetValueOrDefault(entry.Key));
        }).OrderByDescending(participant => participant.Damage).ThenBy(participant => participant.Key).ToArray();
        // Healer rows follow the same pattern, with self-healing and tick counts summed from their
        // abilities.
        var healers = _healingSums.Select(entry =>
        {
            var abilities = entry.Value.Select(skill => new HealingAbilityTotals(skill.Key, skill.Value.Healing,
                    skill.Value.SelfHealing, skill.Value.Ticks, Rate(skill.Value.Healing, seconds),
                    recentHealing.GetValueOrDefault((entry.Key, skill.Key))))
                .OrderByDescending(ability => ability.Healing).ToArray();
            var (name, role, own, identified) = Describe(entry.Key);
            var healing = abilities.Sum(ability => ability.Healing);
            return new HealerTotals(entry.Key, name, role, own, identified, healing, Rate(healing, seconds),
                _healing > 0 ? healing * 100 / _healing : 0m, abilities.Sum(ability => ability.SelfHealing),
                abilities.Sum(ability => ability.Ticks), abilities, abilities.Sum(ability => ability.RecentHps));
        }).OrderByDescending(healer => healer.Healing).ThenBy(healer => healer.Key).ToArray();
        // The view is complete only with no notices and every row identified; problems are joined
        // into their own text separately.
        return new CombatView(_first, _finished, elapsed, _damage, Rate(_damage, seconds),
            _notices.Count == 0 && participants.All(participant => participant.Identified) && healers.All(healer => healer.Identified),
            string.Join(" ", _notices), _target is { } target ? _targets.GetValueOrDefault(target) : null, participants,
            new HealingView(_healing, Rate(_healing, seconds), healers), participants.Sum(participant => participant.RecentDps),
            healers.Sum(healer => healer.RecentHps), string.Join(" ", _problems), timeline?.Step ?? 0,
            Activity: ReadCombatActivity(), Progress: ReadProgress(now));
    }

    /// <summary>
    /// A finished fight builds its timeline once; a running one rebuilds it at most every
    /// TimelineRefresh, and only when new hits arrived.
    /// </summary>
    private TimelineCache ReadTimeline(DateTimeOffset now, TimeSpan elapsed)
    {
        // Rebuilds when there is no cache, when the finished state changed, or when hits changed
        // and either TimelineRefresh has passed or the clock went backwards; a cache built at 10 s
        // is reused at 11 s but rebuilt at 12 s.
        var finished = _finished is not null;
        if (_timeline is not { } cache || cache.Finished != finished
            || cache.Hits != _hits.Count && (now - cache.At >= TimelineRefresh || now < cache.At))
            _timeline = BuildTimeline(_first!.Value, elapsed, finished, now);
        return _timeline;
    }

    /// <summary>Name, role and own flag of a row; a row is identified by a name or a skill class.</summary>
    private (string Name, CombatRole Role, bool IsOwn, bool Identified) Describe(ulong key)
    {
        // A row counts as identified when it has an actor record or a known displayed role.
        var actor = _actors.GetValueOrDefault(key);
        var role = DisplayRole(key, actor);
        return (SourceName(key), role, key == _ownActor, actor is not null || role != CombatRole.Unknown);
    }
}
