/*
 * Tracks what the player is doing in combat and remembers weak damage attempts so that later
 * verdicts can be upgraded. Observe classifies each combat view into a CommentaryEpisodeState with
 * a status text, and detects a return to action after a death of the same actor. MarkShown stores
 * a shown DPS-decline attempt per context, and Adapt later rewrites a qualifying verdict in that
 * context as an episode recovery, so MarkShown must run before Adapt can act. InvalidateAttempt
 * and Reconcile drop stored attempts whose data no longer holds. Observe, Adapt and MarkShown
 * first prune entries older than Lifetime.
 */
namespace BelleVio.Own;

public sealed class CommentaryEpisodeMemory
{
    /// <summary>
    /// Death-return tracking and weak-attempt memory both expire after this window.
    /// </summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(20);
    /// <summary>
    /// Keyed by CommentaryFacts.ContextKey of an attempt and duty. Get caps the dictionary at 64
    /// entries.
    /// </summary>
    private readonly Dictionary<string, Context> _contexts = new(StringComparer.Ordinal);
    /// <summary>
    /// _deathActor and _deathAt record who died and when. _returnedActor and _returnedUntil bound
    /// the short window in which Returned is reported.
    /// </summary>
    private string? _deathActor, _returnedActor;
    private DateTimeOffset _deathAt, _returnedUntil;
    public string StateText { get; private set; } = "Ожидаю наблюдаемых действий в бою.";
    public CommentaryEpisodeState State { get; private set; }
    public int Count => _contexts.Count;

    public void Observe(CombatView view, DateTimeOffset now, IReadOnlySet<int> knownBosses,
        CommentaryDuty preferredDuty = CommentaryDuty.Unknown)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(knownBosses);
        Prune(now);
        var activity = view.Activity;
        // Reported problems, missing activity or an OwnKey of zero make the rest unreliable, so
        // the state becomes Uncertain and death tracking is left untouched.
        if (!string.IsNullOrWhiteSpace(view.Problems) || activity is null || activity.OwnKey == 0)
        { Set(CommentaryEpisodeState.Uncertain, "Недостаточно надёжных сведений о собственных действиях."); return; }
        // Prefers the live attempt and falls back to a summary of the finished fight.
        var summary = view.Progress?.Attempt ?? (view.Finished is null ? null : FightSummary.From(view));
        var duty = summary is null ? CommentaryDuty.Unknown : CommentaryDuties.Infer(summary, preferredDuty);
        // The actor is null unless the context and the duty are known, so death-return matching
        // needs the full identity.
        var actor = summary is not null && CommentaryFacts.ContextKnown(summary) && duty != CommentaryDuty.Unknown ?
            $"{summary.Player}|{summary.Server}|{summary.Role}|{duty}" : null;
        // A different known actor discards the pending death, so activity on another character
        // does not count as a return.
        if (actor is not null && _deathActor is not null && actor != _deathActor) _deathActor = null;
        if (activity.OwnDead)
        { _deathActor = actor; _deathAt = now; _returnedUntil = default; _returnedActor = null;
          Set(CommentaryEpisodeState.Dead, "Наблюдается смерть персонажа; новых действий не ожидаю до возвращения."); return; }
        if (view.Finished is not null)
        { Set(CommentaryEpisodeState.Idle, "Попытка закончилась. Ожидаю следующего боя."); return; }
        var freshOwn = activity.LastOwnActionAt is { } own && CommentaryFacts.Fresh(own, now, 3);
        // For example, a death at 10:00 followed by an own action at 10:15 opens the Returned
        // state until 10:15:05. A death older than Lifetime, or one dated after now, does not
        // qualify.
        if (freshOwn && actor is not null && actor == _deathActor && now >= _deathAt &&
            now - _deathAt <= Lifetime)
        { _deathActor = null; _returnedActor = actor; _returnedUntil = now.AddSeconds(5); }
        if (freshOwn && actor is not null && actor == _returnedActor && now < _returnedUntil)
        { Set(CommentaryEpisodeState.Returned, "После личной смерти снова наблюдаются собственные атаки или лечение."); return; }
        // Reports a pause when the target is alive, the player's last action is at least
        // ActionPause old, and others have hit the target recently.
        if (activity.OwnTarget is { Health: > 0 } target && activity.LastOwnActionAt is { } lastOwn &&
            now >= lastOwn && now - lastOwn >= CombatCommentaryContext.ActionPause &&
            activity.LastOtherDamageOnTargetAt is { } other && CommentaryFacts.Fresh(other, now, 3))
        { Set(CommentaryEpisodeState.ActionPause, "По цели «" + target.Name + "» идёт бой, новых собственных действий пока нет; причина неизвестна."); return; }
        // The current target's NPC takes precedence over the attempt's NPC.
        var npcId = activity.OwnTarget?.NpcId ?? summary?.NpcId;
        if (freshOwn && npcId is > 0)
        { if (knownBosses.Contains(npcId.Value))
            { Set(CommentaryEpisodeState.BossFight, "Наблюдается собственное участие в бою с известным боссом."); return; }
          Set(CommentaryEpisodeState.Farming, "Наблюдаются собственные атаки или лечение в обычном бою."); return; }
        Set(CommentaryEpisodeState.Idle, "Свежих собственных действий не наблюдается; АФК по этим данным не определяется.");
    }

    public BossVerdict Adapt(BossVerdict verdict, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(verdict);
        Prune(now);
        // A null DpsChange also returns the verdict unchanged, because `is not >= -5m` is true for
        // null.
        if (verdict.IsPreview || verdict.IsActivityComment || verdict.Confidence?.Level != CommentaryConfidenceLevel.High ||
            verdict.Comparison is not { Samples: >= BossVerdicts.MinimumSamples } comparison || comparison.DpsChange is not >= -5m || verdict.Duty != CommentaryDuty.Damage)
            return verdict;
        // Verdicts that already report progress are kept, as are unkilled, incomparable or support
        // attempts.
        if (verdict.Reason is CommentaryReason.DpsProgress or CommentaryReason.DpsRecord or
            CommentaryReason.Comeback or CommentaryReason.HealingRecord || !comparison.Current.Killed ||
            !comparison.Current.IsComparable(verdict.IsBoss) || CommentaryDuties.IsSupport(comparison.Current)) return verdict;
        var current = comparison.Current;
        if (!_contexts.TryGetValue(CommentaryFacts.ContextKey(current, verdict.Duty), out var context))
            return verdict;
        // The stored weak attempt must have completed before the current one and share its
        // non-blank cohort, and its DPS change must reach 20.
        if (context.Weak is not { } weak || !CommentaryFacts.CompletedBefore(weak, current) ||
            string.IsNullOrWhiteSpace(current.Cohort) || current.Cohort != weak.Cohort ||
            CommentaryFacts.Change(current.Dps, weak.Dps) < 20) return verdict;
        return verdict with
        {
            Reason = CommentaryReason.EpisodeRecovery,
            Mood = VerdictMood.Comeback,
            Detail = verdict.Detail + "\nПосле озвученной слабой попытки личный DPS вырос хотя бы на 20% и вернулся в обычный диапазон.",
            Reasons = new[] { CommentaryReason.EpisodeRecovery }.Concat(verdict.Reasons ?? [verdict.Reason])
                .Distinct().ToArray()
        };
    }

    public void MarkShown(BossVerdict verdict, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(verdict);
        Prune(now);
        // This is the same gate as Adapt's, without the sample-count and DPS-change checks.
        if (verdict.IsPreview || verdict.IsActivityComment || verdict.Confidence?.Level != CommentaryConfidenceLevel.High ||
            verdict.Comparison?.Current is not { } current || verdict.Duty != CommentaryDuty.Damage ||
            !current.Killed || !current.IsComparable(verdict.IsBoss) || CommentaryDuties.IsSupport(current)) return;
        // This is the only path that creates contexts or refreshes Touched, so contexts expire
        // relative to their last shown verdict.
        var context = Get(CommentaryFacts.ContextKey(current, verdict.Duty), now);
        context.Touched = now;
        if (verdict.Reason == CommentaryReason.DpsDecline)
        { context.Weak = current; context.WeakShownAt = now; context.WeakIsBoss = verdict.IsBoss; return; }
        // A later positive verdict, including a shown recovery, clears the weak attempt so that it
        // cannot trigger a recovery again.
        if (context.Weak is { } weak && CommentaryFacts.CompletedBefore(weak, current) && verdict.Reason is
            CommentaryReason.DpsProgress or CommentaryReason.DpsRecord or CommentaryReason.FasterVictory or
            CommentaryReason.Comeback or CommentaryReason.EpisodeRecovery) context.Weak = null;
    }

    public void Clear()
    {
        _contexts.Clear();
        _deathActor = _returnedActor = null;
        _deathAt = _returnedUntil = default;
        Set(CommentaryEpisodeState.Idle, "Ожидаю наблюдаемых действий в бою.");
    }

    public void InvalidateAttempt(string id)
    {
        // Only the stored attempt is dropped; the contexts themselves stay.
        foreach (var context in _contexts.Values)
            if (context.Weak?.Id == id) context.Weak = null;
    }

    public void Reconcile(FightSummary authoritative)
    {
        ArgumentNullException.ThrowIfNull(authoritative);
        foreach (var (key, context) in _contexts)
            if (context.Weak is { } weak && weak.Id == authoritative.Id &&
                (!authoritative.Killed || !authoritative.IsComparable(context.WeakIsBoss) ||
                 authoritative.Dps != weak.Dps || authoritative.Cohort != weak.Cohort ||
                 CommentaryDuties.IsSupport(authoritative) ||
                 key != CommentaryFacts.ContextKey(authoritative, CommentaryDuties.Infer(authoritative, CommentaryDuty.Unknown)))) context.Weak = null;
    }

    private Context Get(string key, DateTimeOffset now)
    {
        if (_contexts.TryGetValue(key, out var context)) return context;
        if (_contexts.Count >= 64)
            _contexts.Remove(_contexts.MinBy(p => p.Value.Touched).Key);
        context = new(now); _contexts.Add(key, context); return context;
    }

    private void Prune(DateTimeOffset now)
    {
        // Iterates over a snapshot so that entries can be removed during the loop. Timestamps
        // later than now are skipped rather than expired.
        foreach (var (key, context) in _contexts.ToArray())
            if (now >= context.Touched && now - context.Touched > Lifetime)
                _contexts.Remove(key);
            else if (context.Weak is not null && now >= context.WeakShownAt &&
                     now - context.WeakShownAt > Lifetime) context.Weak = null;
        if (_deathActor is not null && now >= _deathAt && now - _deathAt > Lifetime)
            _deathActor = null;
    }

    private void Set(CommentaryEpisodeState state, string text) { State = state; StateText = text; }

    /// <summary>
    /// Per-context memory of the last shown weak attempt and of whether it came from a boss fight,
    /// which Reconcile needs to recheck comparability.
    /// </summary>
    private sealed class Context(DateTimeOffset touched)
    {
        public DateTimeOffset Touched = touched;
        public FightSummary? Weak;
        public DateTimeOffset WeakShownAt;
        public bool WeakIsBoss;
    }
}
