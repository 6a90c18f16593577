/*
 * Records player deaths with short recaps of the hits taken just before them, and confirms NPC
 * deaths, which queue attempts for TakeCompletedNpcAttempts. For each player death it updates the
 * exact count, the latest death time and a timestamp list that BuildTargetEvidence reads. It then
 * stores up to RecapHits recent hits in a per-player recap list capped at MaximumRecaps.
 * ConfirmNpcDeath keeps the earliest death time per target and reports whether every encounter
 * target is now defeated.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace BelleVio.Own;

public sealed partial class FightEngine
{
    // Retain little enough memory for a heavily engaged overnight client. Later
    // events may still update already-known participants, but unbounded source,
    // timestamp, and evidence collections must not grow indefinitely.
    private readonly Dictionary<ulong, DateTimeOffset> _lastPlayerDeaths = [];
    /// <summary>
    /// Latest time each player was seen alive; a death counts as current only when it is later than
    /// this.
    /// </summary>
    private readonly Dictionary<ulong, DateTimeOffset> _lastPlayerAlive = [];
    /// <summary>
    /// Each accepted death with its player, capped at MaximumHits; BuildTargetEvidence counts the
    /// own deaths inside an attempt window from it.
    /// </summary>
    private readonly List<(ulong Player, DateTimeOffset At)> _playerDeathTimes = [];
    private TimelineCache? _timeline;
    /// <summary>
    /// Identities of accepted hits; Accept drops a hit whose identity is already here.
    /// </summary>
    private readonly HashSet<string> _identities = new(StringComparer.Ordinal);
    private readonly HashSet<string> _healIdentities = new(StringComparer.Ordinal);
    /// <summary>
    /// Damage tallies per owner-resolved party source and ability, which RebuildTotals recomputes
    /// from _hits.
    /// </summary>
    private readonly Dictionary<ulong, Dictionary<uint, Tally>> _sums = [];
    private readonly Dictionary<ulong, Dictionary<uint, HealingTally>> _healingSums = [];
    private readonly HashSet<ulong> _healingTargets = [];
    private readonly HashSet<string> _notices = new(StringComparer.Ordinal);
    private readonly HashSet<string> _problems = new(StringComparer.Ordinal);
    /// <summary>
    /// Damage taken per player victim, counting attacks from any source.
    /// </summary>
    private readonly Dictionary<ulong, decimal> _taken = [];
    private readonly Dictionary<ulong, int> _deaths = [];
    private readonly Dictionary<ulong, List<DeathRecap>> _recaps = [];
    // Commentary freshness is per-hit evidence and must survive recap eviction.
    private readonly Dictionary<ulong, DateTimeOffset> _commentaryOtherDamage = [];
    /// <summary>
    /// Time each NPC key was last re-keyed to a new life; own hits at or before it cannot reselect
    /// that target for commentary.
    /// </summary>
    private readonly Dictionary<ulong, DateTimeOffset> _commentaryTargetReusedAt = [];
    /// <summary>
    /// Shared cap on stored hits plus heals, also applied on its own to casts and to death
    /// timestamps.
    /// </summary>
    public const int MaximumHits = 100_000;
    public const int MaximumRecaps = 16;
    /// <summary>Most recent incoming hits retained for each recorded player death.</summary>
    public const int RecapHits = 8;
    /// <summary>
    /// Only hits up to ten seconds before a death go into its recap.
    /// </summary>
    private static readonly TimeSpan RecapWindow = TimeSpan.FromSeconds(10);

    public void RecordPlayerDeath(ulong key, DateTimeOffset at)
    {
        // Deaths are ignored after the fight ends, for non-players, for NPC keys, and for new
        // players once 4096 players already have deaths.
        if (_finished is not null || !IsPlayer(key) || (_npcTypes.Contains(key) || (_deaths.Count >= 4096 && !_deaths.ContainsKey(key))))
        {
            return;
        }
        InvalidateProgress();
        // The count rises even when the recap list is full, so death counts stay exact.
        _deaths[key] = _deaths.GetValueOrDefault(key) + 1;
        // Out-of-order reports keep the newest time; deaths reported at 30 s and then 25 s leave
        // 30 s.
        if (!_lastPlayerDeaths.TryGetValue(key, out var alreadyObserved) || at > alreadyObserved)
        {
            _lastPlayerDeaths[key] = at;
        }
        if (_playerDeathTimes.Count < MaximumHits)
        {
            _playerDeathTimes.Add((key, at));
        }
        else
        {
            MarkIncomplete("Достигнут лимит временных отметок смертей; сравнение попыток недоступно.");
        }
        if (!_recaps.TryGetValue(key, out var recaps))
        {
            _recaps[key] = recaps = [];
        }
        if (recaps.Count >= MaximumRecaps)
        {
            // The death count remains exact; retaining at most sixteen recaps bounds memory.
            return;
        }
        // Example: for a death at 12 s, hits at 1, 4 and 12 s keep only those at 4 and 12 s,
        // listed oldest first as 8.0 and 0.0 seconds before death.
        var hits = _hits
            .Where(hit => ResolveOwner(hit.Target) == key && hit.Time <= at && at - hit.Time <= RecapWindow)
            .OrderByDescending(hit => hit.Time).Take(RecapHits).Reverse()
            .Select(hit => new RecapHit(Math.Round((at - hit.Time).TotalSeconds, 1),
                SourceName(hit.Source), hit.Ability, hit.Amount, hit.Critical))
            .ToArray();
        // The recap time is seconds since the first event, rounded to 0.1 and floored at zero, or
        // zero when no event exists yet.
        recaps.Add(new DeathRecap(_first is { } encounterStart
            ? Math.Max(0, Math.Round((at - encounterStart).TotalSeconds, 1)) : 0, hits));
    }

    /// <summary>
    /// Names a source by its resolved owner's actor record, else by the unresolved key's target
    /// record, else by a numbered fallback label.
    /// </summary>
    private string SourceName(ulong source)
    {
        var owner = ResolveOwner(source);
        return _actors.TryGetValue(owner, out var actor) ? actor.Name
            : _targets.TryGetValue(source, out var target) ? target.Name : $"Источник {source}";
    }

    /// <summary>A target separately observed to reach zero closes an encounter.</summary>
    internal bool ConfirmNpcDeath(ulong key, DateTimeOffset? at = null)
    {
        // Defeat is recorded for any key, but death times and pending attempts only for described
        // targets with a known time.
        _defeatedTargets.Add(key);
        if (_targets.ContainsKey(key) && (at ?? _last) is {} observed)
        {
            // The earliest reported death is kept.
            if (!_npcDeathTimes.TryGetValue(key, out var first) || observed < first)
            {
                _npcDeathTimes[key] = observed;
            }
            // Queuing skips finished fights, lives already emitted or reused, and keys already
            // pending, and stops at 4096 pending entries.
            if (_finished is null && !_emittedNpcAttempts.Contains(key)
                && !_reusedTargets.Contains(key) && !_pendingNpcAttempts.ContainsKey(key)
                && _pendingNpcAttempts.Count < 4096)
            {
                _pendingNpcAttempts[key] = observed;
            }
        }
        // True only when this key is an encounter target and every encounter target is defeated.
        return _encounterTargets.Contains(key) && _encounterTargets.All(_defeatedTargets.Contains);
    }
}
