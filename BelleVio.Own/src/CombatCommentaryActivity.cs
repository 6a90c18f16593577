namespace BelleVio.Own;

/// <summary>
/// Batches jokes about personal farming instead of turning every damage frame
/// into a separate roast. Idle pauses neither grow observed farming time nor
/// survive stale/restart boundaries.
/// </summary>
public sealed class CombatCommentaryActivity
{
    /// <summary>
    /// At least this many distinct target keys must have taken new damage since the last reset
    /// before a farming joke can fire.
    /// </summary>
    public const int MinimumTargets = 5;
    /// <summary>
    /// Caps the retained key set; past the cap new keys are dropped, but the count already exceeds
    /// MinimumTargets.
    /// </summary>
    public const int MaximumRetainedTargets = 256;
    static readonly TimeSpan FreshFor = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Two minutes without new damage discards accumulated progress, so a long break starts farming
    /// time from zero.
    /// </summary>
    static readonly TimeSpan IdleReset = TimeSpan.FromMinutes(2);
    readonly HashSet<ulong> _targets = [];
    DateTimeOffset? _lastTick;
    DateTimeOffset? _lastDamageAt;
    DateTimeOffset? _started;
    decimal _damage;
    int _hits;
    ulong? _ownKey;
    int? _map;
    bool _haveSnapshot;
    bool _wasLive;
    TimeSpan _observed;
    BossVerdict? _pending;

    public string State { get; private set; } = "Жду новых событий урона.";
    public TimeSpan ObservedCombat => _observed;
    public int ObservedTargets => _targets.Count;
    /// <summary>Exact pending line to preserve while it is still actually visible.</summary>
    public string? PendingId => _pending?.Id;

    /// <summary>
    /// Advances the activity model. The caller passes the already-computed boss
    /// state so a bounded catalogue miss cannot turn a valid boss fight into a
    /// farming roast.
    /// </summary>
    public BossVerdict? Observe(
        CombatView view,
        DateTimeOffset now,
        CommentaryFrequency frequency,
        bool currentTargetIsBoss = false)
    {
        // Only an identified own participant counts; without one, all state is cleared rather than
        // kept for a character that may change.
        var own = view.Participants.FirstOrDefault(p => p.IsOwn && p.Identified);
        if (own is null)
        {
            Clear();
            State = "Персонаж ещё не определён. Шутки о личном фарме ждут его данных.";
            return null;
        }
        var target = view.Target;
        if (target is null || target.NpcId <= 0 || target.Key == 0)
        {
            Clear();
            State = "Вижу твой урон. Для шутки о фарме жду известные цели — обычных мобов.";
            return null;
        }
        // Either the caller's boss verdict or the static catalogue suppresses farming jokes, so a
        // catalogue miss alone cannot roast a boss fight.
        if (currentTargetIsBoss || BossNpcCatalog.Ids.Contains(target.NpcId))
        {
            Clear();
            State = "Бой с боссом. Комментирую подтверждённые результаты попыток.";
            return null;
        }

        var map = view.Encounter?.MapId;
        // Clock going backwards, a map change, or a different own character is a hard boundary; a
        // missing map on either side is not treated as a change.
        if (_lastTick is { } previous && now < previous || _map is { } lastMap && map is { } currentMap && lastMap != currentMap || _ownKey is { } lastOwner && lastOwner != own.Key)
        {
            Clear();
        }
        if (map is not null) _map = map;
        _ownKey = own.Key;
        if (_lastDamageAt is { } quiet && now - quiet > IdleReset)
        {
            ResetProgress();
            _lastDamageAt = null;
            _wasLive = false;
        }

        // The first tick after a reset grants no time, because there is no earlier tick to measure
        // from.
        var elapsed = _lastTick is null ? TimeSpan.Zero : now - _lastTick.Value;
        _lastTick = now;

        bool liveView = view.Started is not null && view.Finished is null;
        // Falling damage or hit counts, or a new start time, mean a different attempt, so any
        // positive damage there counts as new.
        bool differentAttempt = !_haveSnapshot
            || view.Started != _started
            || own.Damage < _damage
            || own.Hits < _hits;
        bool newDamage = liveView && own.Damage > 0 && (differentAttempt || own.Damage > _damage || own.Hits > _hits);
        _started = view.Started;
        _damage = own.Damage;
        _hits = own.Hits;
        _haveSnapshot = true;

        if (newDamage)
        {
            _lastDamageAt = now;
            // Target keys are recorded only on frames with new damage, not merely for being
            // selected.
            if (_targets.Count < MaximumRetainedTargets) _targets.Add(target.Key);
        }

        // Elapsed display time is only granted while motion continues. A still
        // visible old frame may finish a line that has already reached the
        // bounded queue, but it no longer creates new observed combat.
        bool fresh = liveView && own.Damage > 0 && _lastDamageAt is { } freshAt && now - freshAt <= FreshFor;
        if (!fresh)
        {
            _pending = null;
            // Remembering liveness here lets the next fresh tick count its elapsed time only if
            // the view was already live.
            _wasLive = liveView;
            State = "Пауза в фарме. Жду новых событий твоего урона.";
            return null;
        }

        // An unexplained display pause cannot later become one impossibly long
        // fight once damage resumes. One second is larger than the polling
        // interval, so normal ticks still count.
        if (_wasLive && elapsed > TimeSpan.Zero)
        {
            // Each tick adds at most one second; e.g. a 40 s gap followed by damage adds 1 s, not
            // 40 s.
            _observed += elapsed < TimeSpan.FromSeconds(1) ? elapsed : TimeSpan.FromSeconds(1);
        }
        _wasLive = true;

        TimeSpan requirement = frequency switch
        {
            CommentaryFrequency.Rare => TimeSpan.FromMinutes(5),
            CommentaryFrequency.Chatty => TimeSpan.FromMinutes(2),
            _ => TimeSpan.FromMinutes(3)
        };
        // Rounded up and floored at zero; e.g. 179.2 s observed against 3 minutes shows "1".
        var remaining = Math.Max(0, Math.Ceiling((requirement - _observed).TotalSeconds));
        State = $"Наблюдаю фарм обычных мобов · {Math.Min(MinimumTargets, _targets.Count)}/{MinimumTargets} разных целей · ещё {remaining:0} с активного боя до редкой шутки.";
        // Both the time requirement and the distinct-target count must be met.
        if (_observed < requirement || _targets.Count < MinimumTargets) return null;
        // The same pending verdict is returned on later ticks, keeping its text and batch key
        // stable until shown or dropped.
        if (_pending is null)
        {
            var line = FarmCommentary.Next(CommentaryTone.Unfiltered, [], null);
            // IsActivityComment marker + ActivityId keep the whole
            // observed-activity line together as one batch.
            _pending = new BossVerdict(
                VerdictMood.Roast,
                line.Text,
                "Шутка о продолжительном наблюдаемом фарме обычных мобов. Убийства и личные рекорды этой репликой не подтверждаются.",
                null,
                line.Id,
                false,
                null,
                false,
                false,
                true,
                ActivityId: "activity:" + Guid.NewGuid().ToString("N"));
        }
        return _pending;
    }

    public void MarkShown(DateTimeOffset now)
    {
        // Showing a joke restarts progress but keeps the snapshot, owner and map, so the same
        // fight continues without a boundary.
        ResetProgress();
        _lastTick = now;
    }

    void ResetProgress()
    {
        _observed = TimeSpan.Zero;
        _pending = null;
        _targets.Clear();
    }

    /// <summary>Clears all observation and exact-pending state at a real boundary.</summary>
    public void Clear()
    {
        _started = _lastTick = _lastDamageAt = null;
        _ownKey = null;
        _map = null;
        _damage = 0;
        _hits = 0;
        _haveSnapshot = _wasLive = false;
        ResetProgress();
        State = "Жду новых событий урона.";
    }
}
