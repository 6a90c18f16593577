/*
 * Watches polled combat views and emits one roast when your own character has stopped direct
 * attacks or healing on a live target for at least ActionPause while another participant keeps
 * hitting it. Observe runs a chain of eligibility checks, and each failed check goes through
 * Ineligible, which drops the pending line and sometimes resets history. History is tied to the
 * own character key and the attempt start, and separately to the target key. The same verdict is
 * returned each tick until MarkShown is called, and a shown pause stays consumed until a newer
 * action arrives.
 */
namespace BelleVio.Own;

/// <summary>
/// A GUI-session context observer. It observably pauses when the same live
/// attempt/target and a captured personal action exist but no newer personal action is
/// known for 30s. A fresh action resets; dead/lost/absent targets and
/// non-action boundaries are not guessed as boredom.
/// </summary>
public sealed class CombatCommentaryContext
{
    public static readonly TimeSpan ActionPause = TimeSpan.FromSeconds(30);
    static readonly TimeSpan FreshFor = TimeSpan.FromSeconds(3);
    DateTimeOffset? _lastNow;
    DateTimeOffset? _encounterStarted;
    DateTimeOffset? _lastAction;
    ulong? _ownKey;
    ulong? _targetKey;
    bool _observedAction;
    bool _pauseConsumed;
    BossVerdict? _pending;

    public string State { get; private set; } = "Жду новых данных боя.";
    public string? PendingId => _pending?.Id;

    /// <summary>Returns null while idle; otherwise updates the readable context state.</summary>
    public BossVerdict? Observe(CombatView view, DateTimeOffset now, IReadOnlySet<int> bossNpcIds)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(bossNpcIds);
        // Stored timestamps cannot be compared with a clock that moved backwards, so all state is
        // dropped before going on.
        if (_lastNow is { } previous && now < previous) Clear();
        _lastNow = now;
        if (view.Started is null || view.Finished is not null || !view.HasActivity)
            return Ineligible("Вне боя. Жду новых личных действий.", reset: true);
        if (!string.IsNullOrWhiteSpace(view.Problems))
            return Ineligible("В данных боя есть пропуски. Причины пауз в личных действиях не оцениваю.", reset: true);
        var ownKey = view.Participants.FirstOrDefault(p => p.IsOwn && p.Identified)?.Key
            ?? view.Healing?.Participants.FirstOrDefault(p => p.IsOwn && p.Identified)?.Key;
        var activity = view.Activity;
        if (activity is null || activity.OwnKey == 0 || ownKey != activity.OwnKey)
            return Ineligible("Персонаж ещё не определён. Личную активность и паузы не оцениваю.", reset: true);
        // A different character or a new attempt start makes the remembered action and target
        // meaningless.
        if (_ownKey != ownKey || _encounterStarted != view.Started)
        {
            ResetObservation();
            _ownKey = ownKey;
            _encounterStarted = view.Started;
        }
        if (activity.OwnDead)
            return Ineligible("Персонаж погиб. Пауза после смерти не считается бездействием.", reset: true);
        // A future action timestamp is rejected without a reset, so the remembered history
        // survives.
        if (activity.LastOwnActionAt is not { } actionAt || actionAt > now)
            return Ineligible("Новых прямых атак или лечения пока не видно. Периодический урон не доказывает нажатие кнопок.");
        // Only a strictly newer action re-arms the pause. _observedAction is set only if that
        // action was seen within FreshFor, so an old action found on the first tick cannot trigger
        // an immediate roast.
        if (_lastAction is null || actionAt > _lastAction)
        {
            _lastAction = actionAt;
            _pending = null;
            _pauseConsumed = false;
            if (Fresh(actionAt, now)) _observedAction = true;
        }

        var target = activity.OwnTarget;
        if (target is null || target.NpcId <= 0 || target.Key == 0)
            return Ineligible(Fresh(actionAt, now)
                ? "Вижу личные атаки или лечение. Противник пока не определён."
                : "Пауза в личных действиях. Продолжение боя с известной целью не подтверждено.");
        // On a new target, a pause counts only if an action on it was seen while fresh.
        if (_targetKey != target.Key)
        {
            _pending = null;
            _pauseConsumed = false;
            _targetKey = target.Key;
            _observedAction = Fresh(actionAt, now);
        }
        var targetName = (bossNpcIds.Contains(target.NpcId) || BossNpcCatalog.Ids.Contains(target.NpcId) ? "боссом" : "мобом") + " «" + target.Name + "»";
        if (target.Health is 0)
            return Ineligible("Цель «" + target.Name + "» больше не жива. Жду следующего боя.");
        if (Fresh(actionAt, now))
            return Ineligible("Вижу твои действия в бою с " + targetName + ".");
        // This covers both null health and negative health, so an unconfirmed target is never
        // roasted over.
        if (target.Health is not > 0)
            return Ineligible("Последняя личная цель — " + targetName + ". Жив ли противник сейчас, не подтверждено.");
        // Another participant's hit on this target within the last 3 s is the proof that the fight
        // is still going.
        if (activity.LastOtherDamageOnTargetAt is not { } otherAt || !Fresh(otherAt, now))
            return Ineligible("Пауза в личных действиях. Продолжение боя с " + targetName + " не подтверждено.");
        State = $"Бой с {targetName} продолжается. Новых личных атак или лечения не видно {Math.Floor((now - actionAt).TotalSeconds):0} с.";
        // Example: last action at 10:00:00. At 10:00:29 this returns null, and at 10:00:30 the 30
        // s pause is reached and a line is built.
        if (!_observedAction || _pauseConsumed || now - actionAt < ActionPause)
        {
            _pending = null;
            return null;
        }
        // The line is built once and reused on later ticks, so PendingId stays stable while it is
        // shown.
        if (_pending is null)
        {
            var line = CombatContextCommentary.NextPause(CommentaryTone.Unfiltered, [], null);
            _pending = new(
                VerdictMood.Roast,
                line.Text,
                target.Name + " · не менее 30 с без новых прямых атак или лечения; другой участник продолжает атаковать эту живую цель. Причина паузы неизвестна.",
                null,
                line.Id,
                false,
                null,
                false,
                false,
                true,
                "pause:" + Guid.NewGuid().ToString("N"),
                "action-pause",
                Reason: CommentaryReason.Unspecified,
                Duty: CommentaryDuty.Unknown);
        }
        return _pending;
    }

    /// <summary>
    /// _pauseConsumed blocks another line for the same pause. Only a newer action clears it.
    /// </summary>
    public void MarkShown(DateTimeOffset now)
    {
        _pending = null;
        _pauseConsumed = true;
        _lastNow = now;
    }

    public void Clear()
    {
        ResetObservation();
        _lastNow = null;
        State = "Жду новых данных боя.";
    }

    /// <summary>
    /// Without reset, the action and target history is kept across a short ineligible stretch.
    /// </summary>
    BossVerdict? Ineligible(string state, bool reset = false)
    {
        _pending = null;
        if (reset) ResetObservation();
        State = state;
        return null;
    }

    void ResetObservation()
    {
        _lastAction = _encounterStarted = null;
        _targetKey = _ownKey = null;
        _observedAction = _pauseConsumed = false;
        _pending = null;
    }

    /// <summary>
    /// The window includes its end and rejects future times. With at = 10:00:00, now = 10:00:03 is
    /// fresh and 10:00:03.001 is not.
    /// </summary>
    static bool Fresh(DateTimeOffset at, DateTimeOffset now) => at <= now && now - at <= FreshFor;
}
