/*
 * Grades how well observed fight facts back a commentary verdict's reason as High, Limited or
 * Insufficient. Select reads the history into an array once and asks Assess about the verdict's
 * own reason. If that is not High, it tries the verdict's other listed reasons and rebuilds the
 * phrase and detail for the first one that reaches High. Assess runs ordered gates: preview status
 * and live capture problems, then the live-only reasons, then the reliability of the current
 * fight, then reason-specific history checks. Last, it compares the current rate with a median
 * baseline, using a margin widened by the baseline's relative spread; CommentaryFacts supplies
 * those helpers.
 */
using static BelleVio.Own.CommentaryDuties;
using static BelleVio.Own.BossVerdicts;

namespace BelleVio.Own;

/// <summary>Checks how well observed fight facts back a commentary verdict.</summary>
public static class CommentaryAssurance
{
    /// <summary>Keeps the verdict when its reason is confirmed; otherwise switches to the first alternative reason that is confirmed, with a fresh phrase.</summary>
    public static BossVerdict Select(BossVerdict verdict, IEnumerable<FightSummary> history, CombatView? live = null)
    {
        ArgumentNullException.ThrowIfNull(verdict);
        ArgumentNullException.ThrowIfNull(history);
        // The history is materialized once because Assess may run again for every alternative
        // reason, and a lazy sequence would be re-enumerated each time.
        var facts = history.ToArray();
        var confidence = Assess(verdict, facts, live);
        if (confidence.Level == CommentaryConfidenceLevel.High)
            return verdict with { Confidence = confidence };
        // Alternatives skip the current reason, InsufficientEvidence, ActionPause and duplicates, in their
        // listed order. The first one that reaches High wins.
        foreach (var reason in (verdict.Reasons ?? []).Where(r =>
            r != verdict.Reason &&
            r is not (CommentaryReason.InsufficientEvidence or CommentaryReason.ActionPause)).Distinct())
        {
            // Clearing Confidence matters: the LivePaceGain and LiveHealingGain branch only passes
            // through an existing High confidence, so those reasons can never win as alternatives
            // here.
            var candidate = verdict with { Reason = reason, Confidence = null };
            var candidateConfidence = Assess(candidate, facts, live);
            if (candidateConfidence.Level != CommentaryConfidenceLevel.High) continue;
            // The fixed-seed Random yields the same random sequence on every call, so a switched
            // verdict's phrase pick does not vary between runs with equal inputs.
            var line = ContextualCommentary.Next(candidate, CommentaryTone.Support, [], new Random(0));
            return candidate with { Mood = line.Mood, Phrase = line.Text, PhraseId = line.Id, Detail = SafeDetail(candidate), Confidence = candidateConfidence };
        }
        // No alternative reached High, so the original verdict is kept with its weaker confidence
        // attached for callers to inspect.
        return verdict with { Confidence = confidence };
    }

    /// <summary>Determines how well verified attempt facts support the verdict's reason.</summary>
    public static CommentaryConfidence Assess(BossVerdict verdict, IEnumerable<FightSummary> history, CombatView? live = null)
    {
        ArgumentNullException.ThrowIfNull(verdict);
        ArgumentNullException.ThrowIfNull(history);
        // Gates run in order and the first failing one decides the result; later checks assume the
        // earlier ones passed.
        if (verdict.IsPreview) return Missing("Ручной пример не является наблюдением боя.");
        if (verdict.Reason is CommentaryReason.Unspecified or CommentaryReason.InsufficientEvidence)
            return Missing("Нет подтверждённого повода.");
        // When a live view is supplied, any capture problem blocks every reason, including those
        // judged only from history.
        if (live?.Problems is { Length: > 0 }) return Missing("Есть пропуски или ошибки захвата.");
        if (verdict.Reason == CommentaryReason.ActionPause)
        {
            // The pause needs an unfinished fight, a known living own character, a target with
            // health left, and another source damaging the target at least
            // CombatCommentaryContext.ActionPause after the own last action.
            if (live is not { Finished: null, Activity: { OwnKey: > 0, OwnDead: false, OwnTarget.Health: > 0 } activity } ||
                activity.LastOwnActionAt is not { } lastOwnAction ||
                activity.LastOtherDamageOnTargetAt is not { } lastOtherDamage ||
                lastOtherDamage - lastOwnAction < CombatCommentaryContext.ActionPause)
                return Missing("Не подтверждена пауза собственных действий на живой цели.");
            // A confirmed pause is capped at Limited, so ActionPause never reaches High; Select
            // also excludes it as an alternative.
            return new CommentaryConfidence(CommentaryConfidenceLevel.Limited, [
                "Наблюдалась пауза атак или лечения, пока цель получала урон.",
                "Причина паузы неизвестна; АФК и выполнение механики не определяются."
            ], 0);
        }
        // Live gains are not recomputed here: the verdict's existing High confidence is returned
        // only while the running attempt is still reliable, fully observed and not on a reused
        // identity.
        if (verdict.Reason is CommentaryReason.LivePaceGain or CommentaryReason.LiveHealingGain)
            return verdict.Confidence is { Level: CommentaryConfidenceLevel.High } && live is { Finished: null } &&
                live.Progress is { Attempt: { } activeAttempt } &&
                activeAttempt is { Killed: false, Health: > 0 } &&
                live.Activity is { OwnKey: > 0, OwnDead: false } &&
                CommentaryFacts.ContextKnown(activeAttempt) && activeAttempt.Reliable &&
                activeAttempt.FullStart && !activeAttempt.ReusedIdentity
                ? verdict.Confidence
                : Missing("Живое сравнение пока не подтверждено устойчивыми контрольными точками.");
        // The live LongFarm path needs the own actor to be identified with a known role, either
        // among the participants or as the encounter's own entry, and the key must match the
        // activity's own key.
        if (verdict.Reason == CommentaryReason.LongFarm &&
            (verdict.IsFarmComment || verdict.IsActivityComment) &&
            live is { Finished: null } &&
            live.Activity is { OwnKey: > 0, OwnDead: false } farmActivity &&
            farmActivity.OwnTarget is { NpcId: > 0 } && farmActivity.LastOwnActionAt is not null &&
            (live.Participants.Any(p => p.IsOwn && p.Key == farmActivity.OwnKey && p.Identified && p.Role != CombatRole.Unknown) ||
             live.Encounter?.Own is { IsOwn: true } own && own.Role != CombatRole.Unknown && own.Key == farmActivity.OwnKey))
            return High("Наблюдались собственные действия на обычных целях; длительность серии проверена источником повода.");
        var fight = verdict.Comparison?.Current;
        // Every check below this point judges the completed current fight held in the verdict's
        // comparison.
        if (fight is null || !CommentaryFacts.ContextKnown(fight) || !fight.Reliable || fight.ReusedIdentity)
            return Missing("Не хватает надёжных сведений о персонаже и цели.");
        if (verdict.Duty == CommentaryDuty.Unknown) return Missing("Наблюдаемый вклад выбранной роли пока неизвестен.");
        // This is the LongFarm fallback once the live path has failed; it comes before the
        // FullStart gate, so a farm win need not be seen from its start.
        if (verdict.Reason == CommentaryReason.LongFarm)
        {
            if (!fight.Killed || !(fight.Damage > 0) || !verdict.IsFarmComment)
                return Missing("Не подтверждена серия собственных побед над мобами.");
            return High("Серия собственных подтверждённых побед; сравнение производительности не требуется.");
        }
        if (!fight.FullStart) return Missing("Начало попытки полностью не наблюдалось.");
        if (verdict.Reason == CommentaryReason.PersonalDefeat)
            return fight.Defeated ? High("Подтверждены личная смерть и живая цель.") : Missing("Личное поражение не подтверждено.");
        // PersonalDefeat is settled before this gate because a defeat has no kill.
        if (!fight.Killed || !fight.IsComparable(verdict.IsBoss, verdict.Duty)) return Missing("Не подтверждены победа и измеренный вклад этой роли.");
        // Prior fights must have ended before the current one started; DistinctBy keeps the first
        // entry for each Id.
        var prior = history.Where(f => CommentaryFacts.CompletedBefore(f, fight)).DistinctBy(f => f.Id).ToArray();
        if (verdict.Reason == CommentaryReason.FirstVictory)
            return prior.Any(f => CommentaryFacts.SameTarget(f, fight)) ? Missing("В истории уже есть наблюдение этой цели.") : High("Первая надёжная победа в известной истории этой цели.");
        if (verdict.Reason == CommentaryReason.Comeback)
        {
            // Only the most recent earlier attempt on the same target counts, and that attempt
            // must be a personal defeat.
            var previous = prior.Where(f => CommentaryFacts.SameTarget(f, fight)).OrderByDescending(f => f.Started).FirstOrDefault();
            return previous?.Defeated == true ? High("Подтверждена победа после личного поражения на той же цели.") : Missing("Предыдущая личная неудача на этой цели не подтверждена.");
        }
        if (verdict.Reason == CommentaryReason.HealingParticipation)
            return verdict.Duty is CommentaryDuty.Healing or CommentaryDuty.Mixed &&
                fight.IsComparable(verdict.IsBoss, CommentaryDuty.Healing)
                ? High("Наблюдалось собственное лечение в пределах этой попытки; качество лечения не оценивается.")
                : Missing("Лечение не относится к измеренному отрезку этой цели.");
        if (verdict.Reason == CommentaryReason.TankingSurvival)
            return verdict.Duty == CommentaryDuty.Tanking && fight.Deaths == 0 &&
                fight.Workload is { DamageTaken: > 0, IncomingHits: >= 3 }
                ? High("Наблюдались попадания этой цели по персонажу и победа без личной смерти; агрессия не оценивается.")
                : Missing("Нет достаточных наблюдений входящих попаданий.");
        // CompatibleWins sorts newest first, so Take keeps the most recent comparable wins as the
        // baseline.
        var similar = CommentaryFacts.CompatibleWins(fight, prior, verdict.IsBoss, verdict.Duty);
        var baseline = similar.Take(BaselineSamples).ToArray();
        if (verdict.Reason == CommentaryReason.DpsDecline)
        {
            if (verdict.Duty != CommentaryDuty.Damage || IsSupport(fight)) return Missing("Поддержка не оценивается по падению урона.");
            // For a decline the baseline is narrowed to the current fight's cohort; a blank cohort
            // on the current fight leaves it empty, which gives Limited below.
            baseline = similar.Where(f => !string.IsNullOrWhiteSpace(fight.Cohort) && f.Cohort == fight.Cohort).Take(BaselineSamples).ToArray();
        }
        // Too few samples yields Limited with the sample count, not Insufficient.
        if (baseline.Length < MinimumSamples) return new CommentaryConfidence(CommentaryConfidenceLevel.Limited, ["Нужны хотя бы три подходящие завершённые победы."], baseline.Length);
        // The pattern check binds tighter than the logical operators: damage reasons need the
        // Damage duty, and decline or recovery are also refused when the fight counts as support.
        if (verdict.Reason is CommentaryReason.DpsProgress or CommentaryReason.DpsDecline or CommentaryReason.DpsRecord or CommentaryReason.NearDpsRecord or CommentaryReason.EpisodeRecovery &&
            (verdict.Duty != CommentaryDuty.Damage ||
             verdict.Reason is CommentaryReason.DpsDecline or CommentaryReason.EpisodeRecovery && IsSupport(fight)))
            return Missing("Повод про урон не соответствует наблюдаемой роли.");
        bool healingReason = verdict.Reason is CommentaryReason.HealingProgress or CommentaryReason.HealingRecord;
        if (healingReason && verdict.Duty is not (CommentaryDuty.Healing or CommentaryDuty.Mixed) ||
            healingReason && !fight.IsComparable(verdict.IsBoss, CommentaryDuty.Healing))
            return Missing("Повод про лечение не соответствует измеренной роли.");
        var values = baseline.Select(f => healingReason ? CommentaryFacts.HealingRate(f) : f.Dps).ToArray();
        // The margin is the larger of a fixed floor (10 for a boss, 20 otherwise) and three times
        // the relative spread; for a boss with baseline 1000, 1100, 1200 the median is 1100 and
        // the spread is about 9.09, so the margin is about 27.3 and 1450 (+31.8) passes.
        decimal current = healingReason ? CommentaryFacts.HealingRate(fight) : fight.Dps, baseMedian = CommentaryFacts.Median(values), delta = CommentaryFacts.Change(current, baseMedian), sigma = CommentaryFacts.RelativeMad(values), margin = Math.Max(verdict.IsBoss ? 10m : 20m, 3m * sigma);
        switch (verdict.Reason)
        {
            case CommentaryReason.DpsProgress or CommentaryReason.HealingProgress:
                return delta >= margin ? Comparable(baseline.Length) : LimitedVariance(baseline.Length);
            case CommentaryReason.DpsDecline:
                // A decline must fall below the negative threshold, whose floor is 15 for a boss
                // and 25 otherwise.
                return delta <= -Math.Max(verdict.IsBoss ? 15m : 25m, 3m * sigma) ? Comparable(baseline.Length) : LimitedVariance(baseline.Length);
            case CommentaryReason.DpsRecord or CommentaryReason.HealingRecord:
                // A record is measured against the best of all comparable wins, not just the
                // baseline, and must beat it by 3 percent for a boss or 10 percent otherwise.
                return CommentaryFacts.Change(current, similar.Max(f => healingReason ? CommentaryFacts.HealingRate(f) : f.Dps)) >= (verdict.IsBoss ? 3m : 10m)
                    ? Comparable(baseline.Length)
                    : Missing("Прибавка к лучшему результату слишком мала.");
            case CommentaryReason.NearDpsRecord:
                // The value must be below the best but within 3 percent of it; with a best of
                // 2000, anything from 1940 up to but not including 2000 qualifies.
                return current < similar.Max(f => f.Dps) && current >= similar.Max(f => f.Dps) * 0.97m
                    ? Comparable(baseline.Length)
                    : Missing("Близость к рекорду не подтверждена.");
            case CommentaryReason.FasterVictory:
                // Time is compared only within the same cohort, taken from the baseline wins.
                var cohortFacts = baseline.Where(f => !string.IsNullOrWhiteSpace(fight.Cohort) && f.Cohort == fight.Cohort).ToArray();
                if (cohortFacts.Length < MinimumSamples) return Missing("Для времени нужен одинаковый наблюдаемый состав участников.");
                var seconds = cohortFacts.Select(f => (decimal)f.Elapsed.TotalSeconds).ToArray();
                var baseSeconds = CommentaryFacts.Median(seconds);
                // With a 300-second median and 2 percent spread the threshold is max(10, 6)
                // percent, which is 30 seconds, so the fight must last at most 270 seconds; the
                // 2-second floor applies to very short fights.
                return baseSeconds - (decimal)fight.Elapsed.TotalSeconds >= Math.Max(2m, baseSeconds * Math.Max(10m, 3m * CommentaryFacts.RelativeMad(seconds)) / 100m)
                    ? Comparable(baseline.Length)
                    : LimitedVariance(cohortFacts.Length);
            case CommentaryReason.SurvivalImproved:
                // The current win needs zero deaths while the baseline's median death count is at
                // least one.
                return fight.Deaths == 0 && CommentaryFacts.Median(baseline.Select(f => (decimal)f.Deaths)) >= 1m
                    ? Comparable(baseline.Length)
                    : Missing("Не подтверждено уменьшение числа личных смертей.");
            case CommentaryReason.EpisodeRecovery:
                // Recovery passes when the value is no more than 5 percent below the baseline
                // median.
                return delta >= -5m ? Comparable(baseline.Length) : Missing("Результат ещё не вернулся в обычный диапазон.");
            case CommentaryReason.OrdinaryVictory:
                return Comparable(baseline.Length);
            default:
                return Missing("Для этого повода нет достаточных проверяемых фактов.");
        }
    }

    /// <summary>
    /// Missing and High carry a sample count of 0; only the comparison helpers report how many
    /// samples were used.
    /// </summary>
    private static CommentaryConfidence Missing(string reason) => new(CommentaryConfidenceLevel.Insufficient, [reason], 0);
    private static CommentaryConfidence High(string reason) => new(CommentaryConfidenceLevel.High, [reason], 0);
    private static CommentaryConfidence Comparable(int samples) => new(CommentaryConfidenceLevel.High, ["Совпадают персонаж, роль и вариант цели.", "Есть не менее трёх завершённых сопоставимых побед; обычный разброс учтён."], samples);
    private static CommentaryConfidence LimitedVariance(int samples) => new(CommentaryConfidenceLevel.Limited, ["Изменение укладывается в обычный разброс прошлых попыток; громкий вывод пропущен."], samples);
    private static string SafeDetail(BossVerdict verdict)
    {
        var fight = verdict.Comparison?.Current;
        // Without a current fight, only a generic note is possible.
        if (fight is null) return "Выбран другой подтверждённый повод; прежняя оценка пропущена.";
        var why = verdict.Reason switch
        {
            CommentaryReason.SurvivalImproved => "Победа без личной смерти; в прежних сопоставимых победах наблюдались личные смерти.",
            CommentaryReason.FasterVictory => "Наблюдаемый бой завершён быстрее при том же наблюдаемом составе участников.",
            CommentaryReason.OrdinaryVictory => "Победа подтверждена. Заметное изменение личной производительности не установлено.",
            CommentaryReason.HealingParticipation => "Наблюдалось собственное лечение в пределах этой попытки.",
            CommentaryReason.TankingSurvival => "Подтверждены входящие попадания этой цели и победа без личной смерти.",
            CommentaryReason.Comeback => "Победа после подтверждённого личного поражения на этой цели.",
            CommentaryReason.FirstVictory => "Первая подтверждённая победа в известной истории этой цели.",
            _ => "Выбран подтверждённый повод «" + verdict.Reason + "»; обычный разброс прошлых попыток учтён."
        };
        // Comparison is non-null here because the fight was read from it; the elapsed format
        // renders 95 seconds as 1:35.
        return $"{fight.Name} · ваш урон {fight.Damage:N0} · DPS {fight.Dps:N0} · {fight.Elapsed:m\\:ss}\n{why}\n{verdict.Comparison!.Basis}\n{verdict.Comparison.Caveat}";
    }
}

internal static class CommentaryFacts
{
    /// <summary>
    /// Server must lie in 1000 to 2999 inclusive, and map and maximum health must be present and
    /// positive.
    /// </summary>
    internal static bool ContextKnown(FightSummary f) => !string.IsNullOrWhiteSpace(f.Player) &&
        f.Server is >= 1000 and <= 2999 && f.Role != CombatRole.Unknown && f.NpcId > 0 &&
        f.MapId is > 0 && f.MaximumHealth is > 0;

    /// <summary>
    /// All context fields except duty must match, so wins and losses under any duty count as the
    /// same target.
    /// </summary>
    internal static bool SameTarget(FightSummary a, FightSummary b) => a.Player == b.Player &&
        a.Server == b.Server && a.Role == b.Role &&
        a.NpcId == b.NpcId && a.MapId == b.MapId && a.MaximumHealth == b.MaximumHealth;

    /// <summary>
    /// Joins the same context fields plus the duty with vertical bars.
    /// </summary>
    internal static string ContextKey(FightSummary f, CommentaryDuty duty) =>
        $"{f.Player}|{f.Server}|{f.Role}|{duty}|{f.NpcId}|{f.MapId}|{f.MaximumHealth}";

    /// <summary>
    /// The earlier fight must have a positive length and end no later than the current start; a
    /// fight starting 10:00 that lasts 3 minutes does not count before one starting at 10:02.
    /// </summary>
    internal static bool CompletedBefore(FightSummary prior, FightSummary current) =>
        prior.Started < current.Started
        && prior.Elapsed > TimeSpan.Zero
        && prior.Elapsed <= current.Started - prior.Started;

    /// <summary>
    /// Keeps only earlier, comparable kills whose context matches and whose inferred duty equals
    /// the requested one, deduplicated by Id and sorted newest first.
    /// </summary>
    internal static FightSummary[] CompatibleWins(FightSummary current, IEnumerable<FightSummary> history, bool boss, CommentaryDuty duty) =>
        history.Where(f => CompletedBefore(f, current) && f.Killed && f.IsComparable(boss, duty) && SameContext(f, current) && Infer(f, duty) == duty)
            .DistinctBy(f => f.Id).OrderByDescending(f => f.Started).ToArray();

    /// <summary>
    /// A timestamp in the future is never fresh, and the window includes its end.
    /// </summary>
    internal static bool Fresh(DateTimeOffset at, DateTimeOffset now, int seconds) =>
        now >= at && now - at <= TimeSpan.FromSeconds(seconds);

    /// <summary>
    /// Healing per second counts only when the healing is scoped to the target; otherwise the rate
    /// is 0.
    /// </summary>
    internal static decimal HealingRate(FightSummary f) => f.Workload is { HealingTargetScoped: true, Healing: > 0 } w && f.Elapsed.TotalSeconds > 0
        ? w.Healing / (decimal)f.Elapsed.TotalSeconds : 0m;

    internal static decimal Median(IEnumerable<decimal> values)
    {
        var sorted = values.Order().ToArray();
        // An empty input gives 0; an even count averages the two middle values, halving each
        // before adding so the sum cannot overflow decimal, so 1, 2, 3, 4 gives 2.5.
        return sorted.Length == 0 ? 0m : sorted.Length % 2 == 1 ? sorted[sorted.Length / 2] : sorted[sorted.Length / 2 - 1] / 2m + sorted[sorted.Length / 2] / 2m;
    }

    /// <summary>
    /// This is a percentage change, so 1100 to 1450 gives about 31.8; a non-positive baseline gives
    /// 0, so it never counts as change.
    /// </summary>
    internal static decimal Change(decimal current, decimal baseline) => baseline <= 0 ? 0m : (current - baseline) * 100m / baseline;

    internal static decimal RelativeMad(IEnumerable<decimal> values)
    {
        var all = values.ToArray();
        var median = Median(all);
        // Returns the median absolute deviation as a percentage of the median, so 1000, 1100, 1200
        // gives about 9.09; a non-positive median gives 0.
        return median <= 0 ? 0m : Median(all.Select(v => Math.Abs(v - median))) * 100m / median;
    }
}
