/*
 * Watches repeated live combat views and raises at most one cue per attempt when the player's own
 * damage or healing runs clearly ahead of past wins. The measure is taken at the latest 5-second
 * checkpoint and compared with at least three matching past profiles at the same second. The lead
 * must beat the usual spread and hold across three new checkpoints and ten wall seconds. Observe
 * keeps returning the same pending verdict until MarkShown or Discard records the attempt as
 * consumed. Trend state resets on any failed check, and a separate memory of the last sample
 * catches totals that move backward. StateText explains the most recent outcome.
 */
namespace BelleVio.Own;

public sealed class LiveCombatCommentary
{
    /// <summary>
    /// Maps attempt id to the time it was consumed. Prune trims it by age and size but never
    /// removes the current attempt.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _consumed = new(StringComparer.Ordinal);
    /// <summary>
    /// The context key includes the attempt id, so a new attempt, role or cohort resets both the
    /// trend and the sample memory.
    /// </summary>
    private string? _context;
    private string? _attemptId;
    private int _trendCount;
    private int _firstSeconds;
    private decimal _lastDamage, _lastHealing, _lastTotalDamage;
    private int _lastHits, _lastHealingTicks;
    /// <summary>
    /// Both start at -1, so the first real sample can never count as a repeat or a regression.
    /// </summary>
    private int _lastRevision = -1, _lastSeconds = -1;
    private DateTimeOffset _firstObserved, _pendingSince;
    private BossVerdict? _pending;

    public string StateText { get; private set; } =
        "Для живого сравнения нужны сохранённые контрольные точки прошлых боёв.";
    public string? PendingId => _pending?.Id;

    public BossVerdict? Observe(CombatView view,
        IEnumerable<FightSummary> history, DateTimeOffset now,
        IReadOnlySet<int> knownBosses, CommentaryDuty preferredDuty = CommentaryDuty.Unknown)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(knownBosses);
        // Pruning runs before any check, so old entries expire even when the view is rejected.
        Prune(now);
        if (view.Finished is not null || !string.IsNullOrWhiteSpace(view.Problems) ||
            view.Progress is not { } snapshot || view.Activity is not { OwnKey: > 0, OwnDead: false } activity ||
            activity.LastOwnActionAt is not { } ownAction ||
            !CommentaryFacts.Fresh(snapshot.ObservedAt, now, 2) ||
            !CommentaryFacts.Fresh(ownAction, now, 3) ||
            !CommentaryFacts.Fresh(snapshot.LastPartyDamageAt, now, 3))
            return Invalidate("Нужны свежие собственные действия и непрерывное наблюдение боя.");
        FightSummary current = snapshot.Attempt;
        CommentaryDuty duty = CommentaryDuties.Infer(current, preferredDuty);
        bool knownContext = knownBosses.Contains(current.NpcId) &&
            CommentaryFacts.ContextKnown(current) && current.Reliable && current.FullStart &&
            !current.ReusedIdentity && !current.Killed &&
            current.Health is > 0 && !current.OwnDeadAtEnd && current.Deaths <= 0 &&
            !string.IsNullOrWhiteSpace(current.Cohort) && current.IsComparable(true, duty);
        // A known own target must be the attempt's NPC and key and must not have zero health. An
        // unknown target passes here and is rejected later only for the Damage role.
        if (!knownContext || duty is not (CommentaryDuty.Damage or CommentaryDuty.Healing or CommentaryDuty.Mixed) ||
            (activity.OwnTarget is { Key: var targetKey, NpcId: var targetNpcId } &&
             (targetNpcId != current.NpcId || targetKey != current.TargetKey || activity.OwnTarget.Health is <= 0)))
            return Invalidate("Нет надёжного живого контекста известного босса и подходящей роли.");
        if (duty == CommentaryDuty.Damage && activity.OwnTarget is not { })
            return Invalidate("Не подтверждена собственная цель для сравнения урона.");

        string context = $"{CommentaryFacts.ContextKey(current, duty)}|{current.Cohort}|{current.Id}";
        if (_context != context)
        {
            ResetTrend(); ResetObservation();
            _context = context; _attemptId = current.Id;
        }
        // A consumed attempt returns null without touching the trend or the sample memory.
        if (_consumed.ContainsKey(current.Id))
        {
            StateText = "Эта попытка уже получила живую реакцию или её повод был пропущен.";
            return null;
        }
        // If display/logging cannot catch up, expire the stale cue instead of blocking
        // every future fight until the 20-minute consumed-attempt retention passes.
        if (_pending is not null && now >= _pendingSince && now - _pendingSince > TimeSpan.FromSeconds(10))
        {
            Discard(now);
            StateText = "Живой повод устарел; запоздалая реплика пропущена.";
            return null;
        }

        // Takes the latest checkpoint at 30 seconds or more, on a 5-second multiple and within the
        // elapsed time. With 47.3 seconds elapsed and samples at 30 to 50, it picks 45.
        var point = current.Progress?.Where(p => p.Seconds >= 30 && p.Seconds % 5 == 0 &&
            p.Seconds <= current.Elapsed.TotalSeconds)
            .OrderByDescending(p => p.Seconds).FirstOrDefault();
        if (point is null)
            return Invalidate("Живое сравнение начинается с реальной контрольной точки после 30 секунд боя.");
        // The same checkpoint second carrying different damage or healing also counts as going
        // backward.
        if (snapshot.Revision < _lastRevision || point.Seconds < _lastSeconds ||
            point.Damage < _lastDamage || point.TotalDamage < _lastTotalDamage ||
            point.Hits < _lastHits || point.Healing < _lastHealing ||
            point.HealingTicks < _lastHealingTicks ||
            (point.Seconds == _lastSeconds && (point.Damage != _lastDamage || point.Healing != _lastHealing)))
        {
            // Recording can be replaced/reset underneath an idle overlay. Neither older
            // per-attempt totals nor an earlier cadence sample may decrease.
            ResetTrend();
            // The new values are stored so the next update is compared against them rather than
            // resetting again.
            Remember(snapshot, point);
            StateText = "Контрольные значения изменились назад; прежний тренд сброшен.";
            return null;
        }
        // With no new revision or checkpoint, the trend is left as it is and the current pending
        // cue, possibly null, is returned again.
        if (snapshot.Revision == _lastRevision || point.Seconds == _lastSeconds) return _pending;
        Remember(snapshot, point);
        bool healing = duty is CommentaryDuty.Healing or CommentaryDuty.Mixed;
        // Takes up to five same-cohort past wins with a checkpoint at this exact second and a
        // measurable contribution. For healing that means more than zero healing and at least
        // three ticks; for damage, more than zero damage and at least one hit.
        var pastCheckpoints = CommentaryFacts.CompatibleWins(current, history, true, duty)
            .Where(f => f.Cohort == current.Cohort)
            .Select(f => f.Progress?.FirstOrDefault(p => p.Seconds == point.Seconds))
            .Where(p => p is not null && (healing
                ? p.Healing > 0 && p.HealingTicks >= 3
                : p.Damage > 0 && p.Hits > 0))
            .Select(p => p!).Take(5).ToArray();
        if (pastCheckpoints.Length < 3)
            return Invalidate($"Для отметки {point.Seconds} с нужны три сохранённых профиля той же роли и наблюдаемого состава; сейчас {pastCheckpoints.Length}.");
        decimal[] values = [.. pastCheckpoints.Select(p => healing ? p.Healing : p.Damage)];
        decimal observed = healing ? point.Healing : point.Damage;
        if (observed <= 0 || (healing && point.HealingTicks < 3) || (!healing && point.Hits == 0))
            return Invalidate("В контрольной точке нет измеренного собственного вклада выбранной роли.");
        decimal change = CommentaryFacts.Change(observed, CommentaryFacts.Median(values));
        // The threshold is never below 20. For example, if RelativeMad gives 10, the threshold is
        // 30, and a change of 25 is rejected.
        decimal threshold = Math.Max(20, 3 * CommentaryFacts.RelativeMad(values));
        if (change < threshold)
            return Invalidate("Текущий темп пока не отличается от обычного разброса прошлых попыток.");
        // Any failed check in between goes through Invalidate, which resets this count, so the
        // three passing samples must come in a row.
        if (_trendCount == 0) { _firstSeconds = point.Seconds; _firstObserved = now; }
        _trendCount++;
        // For example, passes at 30, 35 and 40 seconds satisfy the count and the 10-second
        // checkpoint gap, but the cue still waits until 10 wall seconds have passed since the
        // first pass.
        if (_trendCount < 3 || point.Seconds - _firstSeconds < 10 ||
            now < _firstObserved || now - _firstObserved < TimeSpan.FromSeconds(10))
        {
            StateText = "Положительное отличие наблюдается; проверяю его устойчивость в следующих контрольных точках.";
            return null;
        }
        // An existing pending cue is returned unchanged, keeping its ActivityId and its staleness
        // clock.
        if (_pending is not null) return _pending;
        var reason = healing ? CommentaryReason.LiveHealingGain : CommentaryReason.LivePaceGain;
        // This starts the 10-second window after which the cue is discarded as stale.
        _pendingSince = now;
        _pending = new BossVerdict(VerdictMood.Progress, "",
            $"{current.Name} · {point.Seconds} с · {pastCheckpoints.Length} сопоставимых профиля\n" +
            $"Наблюдаемый {(healing ? "объём лечения" : "личный урон")} к медиане на той же отметке: {change:+0.0;-0.0;0}%.\n" +
            "Отличие сохранялось в трёх контрольных точках хотя бы 10 секунд. Итог боя и качество исполнения не предсказываются.",
            null, null, false, IsBoss: false, IsFarmComment: false, IsActivityComment: true,
            ActivityId: "pace:" + Guid.NewGuid().ToString("N"), Situation: "live-pace",
            Reason: reason, Duty: duty, Reasons: [reason],
            Confidence: new CommentaryConfidence(CommentaryConfidenceLevel.High,
                ["Три реальные контрольные точки текущего боя.",
                 "Совпадают прошедшее время, роль и наблюдаемый состав; учтён обычный разброс."], pastCheckpoints.Length));
        StateText = "Устойчивое положительное отличие подтверждено; живая реплика ожидает показа.";
        return _pending;
    }

    /// <summary>
    /// MarkShown consumes only while a cue is pending. Discard consumes whenever an attempt is
    /// known, even with nothing pending.
    /// </summary>
    public void MarkShown(DateTimeOffset now) { if (_pending is not null) Consume(now); }
    public void Discard(DateTimeOffset now) { if (_attemptId is not null) Consume(now); }

    /// <summary>
    /// Unlike Consume, Clear also forgets consumed attempts, so a later cue for the same attempt
    /// becomes possible again.
    /// </summary>
    public void Clear()
    {
        _consumed.Clear();
        _context = _attemptId = null;
        ResetObservation(); ResetTrend();
        StateText = "Для живого сравнения нужны сохранённые контрольные точки прошлых боёв.";
    }

    /// <summary>
    /// Consume drops the pending cue but keeps the context and the sample memory, so later calls
    /// stop at the consumed check.
    /// </summary>
    private void Consume(DateTimeOffset now)
    {
        if (_attemptId is not null) _consumed[_attemptId] = now;
        ResetTrend();
        StateText = "Повод этой попытки обработан; повторная живая реплика не появится.";
        Prune(now);
    }

    /// <summary>
    /// Only the trend is reset here; the sample memory remains so that backward moves are still
    /// detected.
    /// </summary>
    private BossVerdict? Invalidate(string reason)
    {
        ResetTrend();
        StateText = reason;
        return null;
    }

    private void ResetTrend()
    {
        _pending = null;
        _trendCount = 0;
        _firstSeconds = 0;
        _firstObserved = _pendingSince = default;
    }

    private void ResetObservation()
    {
        _lastRevision = _lastSeconds = -1;
        _lastDamage = _lastHealing = _lastTotalDamage = 0;
        _lastHits = _lastHealingTicks = 0;
    }

    private void Remember(CombatProgressSnapshot snapshot, CombatProgressSample point)
    {
        _lastRevision = snapshot.Revision;
        _lastSeconds = point.Seconds;
        _lastDamage = point.Damage;
        _lastHealing = point.Healing;
        _lastTotalDamage = point.TotalDamage;
        _lastHits = point.Hits;
        _lastHealingTicks = point.HealingTicks;
    }

    private void Prune(DateTimeOffset now)
    {
        // Iterating over a copy allows removal during the loop. Entries stamped later than now are
        // kept.
        foreach (var pair in _consumed.ToArray())
            if (pair.Key != _attemptId && now >= pair.Value && now - pair.Value > TimeSpan.FromMinutes(20))
                _consumed.Remove(pair.Key);
        // Above 64 entries, the oldest entries other than the current attempt are removed first.
        while (_consumed.Count > 64)
            _consumed.Remove(_consumed.Where(p => p.Key != _attemptId).MinBy(p => p.Value).Key);
    }
}
