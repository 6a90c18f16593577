/*
 * Judges one finished fight against the same player's earlier attempts on the same target and
 * returns a verdict with a mood, evidence text, a comparison and a phrase. Judge keeps only
 * earlier fights that had ended before this one started and match player, server, role, NPC, map
 * and maximum health. It then narrows them to the same inferred duty and to kills, and takes
 * baselines of at most five of the newest wins. Medians of those baselines give percentage changes
 * that feed a list of prioritized candidate reasons. The top candidate sets the mood and evidence,
 * the distinct reasons are stored by priority, and a commentary line is finally picked for the
 * built verdict.
 */
namespace BelleVio.Own;

/// <summary>Conservative boss judgement from comparable finished attempts, never from other characters.</summary>
public static class BossVerdicts
{
    /// <summary>
    /// Prior comparable wins needed before record, progress, speed and survival candidates are
    /// considered; also the number of same-cohort baseline fights needed before time and share are
    /// compared.
    /// </summary>
    public const int MinimumSamples = 3;
    /// <summary>
    /// Cap on baseline size; because history is sorted newest first, only the most recent wins
    /// count toward medians.
    /// </summary>
    public const int BaselineSamples = 5;

    /// <summary>
    /// The fight argument is ignored; the result is exactly knownBoss.
    /// </summary>
    public static bool IsBossFight(FightSummary fight, bool knownBoss) => knownBoss;

    public static BossVerdict Judge(FightSummary fight, IEnumerable<FightSummary> history,
        Random? random = null, bool hasLegacyHistory = false, bool isBoss = true,
        CommentaryDuty preferredDuty = CommentaryDuty.Unknown)
    {
        // The inferred role picks which comparable set becomes roleBaseline and which candidate
        // branches apply.
        var role = CommentaryDuties.Infer(fight, preferredDuty);
        // A past fight qualifies only if it started earlier and its elapsed time fits in the gap
        // before this fight started, so overlapping records drop out. DistinctBy keeps the first
        // record per Id, and the newest-first order lets Take and FirstOrDefault mean "most
        // recent".
        var decisionHistory = history.Where(f => f.Started < fight.Started
                && f.Elapsed <= fight.Started - f.Started
                && SameTargetContext(f, fight))
            .DistinctBy(f => f.Id).OrderByDescending(f => f.Started).ToArray();
        // SameContext adds the requirement that both fights infer the same duty.
        var fullHistory = decisionHistory.Where(f => SameContext(f, fight)).ToArray();
        var comparable = fullHistory.Where(f => f.Killed && f.IsComparable(isBoss)).ToArray();
        var comparableHealing = fullHistory.Where(f => f.Killed && f.IsComparable(isBoss, CommentaryDuty.Healing)).ToArray();
        var comparableTanking = fullHistory.Where(f => f.Killed && f.IsComparable(isBoss, CommentaryDuty.Tanking)).ToArray();
        // Mixed shares the healing set with Healing; Damage, Unknown and any other duty use the
        // general comparable set.
        var preferredHistory = role switch
        {
            CommentaryDuty.Tanking => comparableTanking,
            CommentaryDuty.Healing or CommentaryDuty.Mixed => comparableHealing,
            _ => comparable,
        };
        // With eight comparable wins, only the five newest form the baseline.
        var roleBaseline = preferredHistory.Take(BaselineSamples).ToArray();
        var comparableBaseline = comparable.Take(BaselineSamples).ToArray();
        var healingBaseline = comparableHealing.Take(BaselineSamples).ToArray();
        var fightComparable = fight.IsComparable(isBoss, role);
        decimal? dpsChange = null;
        decimal? healingChange = null;
        decimal? shareChange = null;
        decimal? medianDeaths = null;
        double? timeChange = null;
        // Bests scan every comparable win, not just the five-fight baseline, so records are
        // measured against all matching history.
        var bestDps = comparable.Length == 0 ? (decimal?)null : comparable.Max(f => f.Dps);
        var bestHealing = comparableHealing.Length == 0 ? null : (decimal?)comparableHealing.Max(HealingRate);
        var caveat = "Вариант босса определяется по NPC, карте и максимальному HP; уровень сложности отдельно не передаётся.";
        var basis = roleBaseline.Length == 0
            ? "Собираем сопоставимые попытки"
            : $"Последние {roleBaseline.Length} сопоставимых побед · медиана";
        // Changes are computed only when the current fight itself passes the same comparability
        // check as its baseline.
        if (fight.IsComparable(isBoss) && comparableBaseline.Length > 0)
            dpsChange = Change(fight.Dps, Median(comparableBaseline.Select(f => f.Dps)));
        if (fight.IsComparable(isBoss, CommentaryDuty.Healing) && healingBaseline.Length > 0)
            healingChange = Change(HealingRate(fight), Median(healingBaseline.Select(HealingRate)));
        if (fightComparable && roleBaseline.Length > 0)
        {
            // SurvivalImproved reads the median death count as "past wins usually had a death".
            medianDeaths = Median(roleBaseline.Select(f => (decimal)f.Deaths));
            // When the current fight has no cohort this set is empty, so time and share are never
            // estimated.
            var timed = roleBaseline.Where(f => fight.Cohort != null && f.Cohort == fight.Cohort).ToArray();
            if (timed.Length >= MinimumSamples)
            {
                // Negative means faster: a 90 s fight against a 100 s median gives -10.
                timeChange = fight.Elapsed.TotalSeconds - (double)Median(timed.Select(f => (decimal)f.Elapsed.TotalSeconds));
                if (fight.IsComparable(isBoss))
                    shareChange = fight.Share - Median(timed.Select(f => f.Share));
                caveat += " Время и доля: одинаковый наблюдаемый состав участников, не подтверждённый состав группы.";
            }
            else caveat += " Состав участников отличается или неизвестен: время и доля не оцениваются.";
        }
        var comparison = new BossComparison(fight, roleBaseline.Length, dpsChange, timeChange, shareChange,
            bestDps, basis, CommentaryCatalog.ForTarget(caveat, isBoss), healingChange, bestHealing, medianDeaths);
        // Each branch may add several candidates; only the highest priority becomes the verdict.
        var candidates = new List<(CommentaryReason Reason, VerdictMood Mood, int Priority, string Detail)>();
        void Add(CommentaryReason reason, VerdictMood mood, int priority, string detail)
            => candidates.Add((reason, mood, priority, detail));

        // Branch order matters: a personal defeat outranks the reliability, outcome and
        // comparability checks, and only the final branch can yield positive moods.
        if (fight.Defeated)
            Add(CommentaryReason.PersonalDefeat, VerdictMood.Wipe, 120, "Личная попытка завершилась смертью; босс оставался жив. Это не оценка всей группы.");
        else if (!fight.Reliable || fight.ReusedIdentity)
            Add(CommentaryReason.InsufficientEvidence, VerdictMood.Learning, 0, "Есть пропуски данных или повторное использование сетевого ID. Оценка результата пропущена.");
        else if (!fight.Killed)
            Add(CommentaryReason.InsufficientEvidence, VerdictMood.Learning, 0, "Исход не подтверждён. Остановка, пауза и смена зоны не считаются поражением.");
        else if (!fightComparable)
            Add(CommentaryReason.InsufficientEvidence, VerdictMood.Learning, 0, "Смерть босса подтверждена. Для сравнения нужны сведения о персонаже и варианте цели, полный старт и измеренный вклад выбранной роли.");
        else
        {
            // Requires no earlier matching fight of any duty or outcome, plus no legacy history.
            if (decisionHistory.Length == 0 && !hasLegacyHistory)
                Add(CommentaryReason.FirstVictory, VerdictMood.FirstKill, 110, "Первая подтверждённая победа в статистике этого персонажа и варианта босса.");
            // The immediately preceding matching attempt, regardless of duty, ended in personal
            // defeat.
            if (decisionHistory.FirstOrDefault() is { Defeated: true })
                Add(CommentaryReason.Comeback, VerdictMood.Comeback, 115, "Победа после неудачной личной попытки на этом боссе.");

            // Thresholds are percentages; bosses need smaller gains than other targets.
            var minRecord = isBoss ? 3m : 10m;
            var minProgress = isBoss ? 10m : 20m;
            if (role == CommentaryDuty.Damage && fight.IsComparable(isBoss) && comparableBaseline.Length >= MinimumSamples)
            {
                // Best 1000 and current 1040 gives 4, enough for a boss record (3) but not for a
                // non-boss one (10).
                var record = bestDps is > 0 ? Change(fight.Dps, bestDps.Value) : null;
                if (record >= minRecord) Add(CommentaryReason.DpsRecord, VerdictMood.Record, 100, $"Новый личный рекорд DPS: {record:+0.0;-0.0;0}% к лучшему.");
                if (dpsChange >= minProgress) Add(CommentaryReason.DpsProgress, VerdictMood.Progress, 90, "Заметный рост личного DPS по боссу.");
                // Support fights never get a decline; the drop must reach 15% for bosses or 25%
                // otherwise.
                if (!CommentaryDuties.IsSupport(fight) && dpsChange <= -(isBoss ? 15m : 25m))
                    Add(CommentaryReason.DpsDecline, VerdictMood.Roast, 40, "Личный DPS по боссу заметно ниже обычного. Причина не приписывается игроку автоматически.");
                // Within 3% below the best: best 1000 and current 975 qualifies and reports 2.5%.
                if (bestDps is > 0 && fight.Dps >= bestDps.Value * 0.97m && fight.Dps < bestDps.Value)
                    Add(CommentaryReason.NearDpsRecord, VerdictMood.NearRecord, 60,
                        $"До личного рекорда DPS: {Math.Max(0m, (bestDps.Value - fight.Dps) * 100m / bestDps.Value):0.0}%.");
            }

            var healingScenario = role is CommentaryDuty.Healing
                    or CommentaryDuty.Mixed;
            var healingComparable = healingScenario && fight.IsComparable(isBoss, CommentaryDuty.Healing);
            if (healingComparable && healingBaseline.Length >= MinimumSamples)
            {
                var record = bestHealing is > 0 ? Change(HealingRate(fight), bestHealing.Value) : null;
                if (record >= minRecord) Add(CommentaryReason.HealingRecord, VerdictMood.Record, 101, $"Личное лечение в этом бою: HPS выше лучшего сопоставимого результата на {record:0.0}%. Это объём наблюдаемого лечения, а не оценка спасений или эффективности.");
                if (healingChange >= minProgress) Add(CommentaryReason.HealingProgress, VerdictMood.Progress, 91, "Наблюдаемый HPS по сопоставимым боям вырос. Это объём лечения, а не оценка спасений или эффективности.");
            }
            if (roleBaseline.Length >= MinimumSamples)
            {
                // fight.Elapsed minus elapsedChange is the cohort median, so the saving must be at
                // least 2 s and 10% of it. Median 100 s and fight 88 s gives -12; 12 ≥ 10, so it
                // qualifies.
                if (timeChange is { } elapsedChange && -elapsedChange >= Math.Max(2, (fight.Elapsed.TotalSeconds - elapsedChange) * 0.10))
                    Add(CommentaryReason.FasterVictory, VerdictMood.Progress, 80, $"Наблюдаемый бой завершён быстрее на {-elapsedChange:0} с при том же наблюдаемом составе участников. Это темп боя, не личная заслуга одного игрока.");
                // medianDeaths is set whenever roleBaseline is non-empty, so it is known here; one
                // or more deaths at the median is the comparison point.
                if (fight.Deaths == 0 && medianDeaths >= 1)
                    Add(CommentaryReason.SurvivalImproved, VerdictMood.Progress, 75, "Победа без личной смерти; медиана прошлых сопоставимых побед содержала хотя бы одну личную смерть.");
                // Guarantees at least one candidate once the role baseline holds enough wins.
                Add(CommentaryReason.OrdinaryVictory, VerdictMood.Praise, 10, "Победа подтверждена. Результат в обычном диапазоне; небольшие колебания не считаются провалом.");
            }

            if (isBoss && healingComparable)
                Add(CommentaryReason.HealingParticipation, VerdictMood.Praise, 50, "Победа над боссом подтверждена; в этом бою наблюдалось ваше лечение. Количество спасений и полезность лечения отдельно не установлены.");

            // Uses the caller's preferred duty rather than the inferred role.
            if (isBoss && preferredDuty == CommentaryDuty.Tanking && fight.IsComparable(isBoss, CommentaryDuty.Tanking) && fight.Deaths == 0)
                Add(CommentaryReason.TankingSurvival, VerdictMood.Praise, 55, "Победа без личной смерти: наблюдались попадания этого босса по вам. Удержание агрессии и качество танкования не оцениваются.");

            // Fallback so the list is never empty; every other branch adds exactly one candidate,
            // so First below cannot fail.
            if (candidates.Count == 0)
                Add(CommentaryReason.InsufficientEvidence, VerdictMood.Learning, 0,
                    $"Победа записана. Для оценки прогресса нужны {MinimumSamples} предыдущие сопоставимые победы; сейчас {roleBaseline.Length}.");
        }

        // OrderByDescending is stable, so on equal priority the candidate added first wins.
        var selected = candidates.OrderByDescending(c => c.Priority).First();
        var evidence = CommentaryCatalog.ForTarget(selected.Detail, isBoss);
        // Replaces the selected evidence for non-boss kills measured under one second.
        if (!isBoss && fight.Killed && fight.Reliable && !fight.ReusedIdentity && fight.Elapsed < TimeSpan.FromSeconds(1))
            evidence = "Моб побеждён. Для сравнения DPS нужен измеренный отрезок хотя бы в одну секунду.";
        // DPS is printed only for a positive elapsed time.
        var detail = $"{fight.Name} · ваш урон {fight.Damage:N0} · DPS {(fight.Elapsed > TimeSpan.Zero ? fight.Dps.ToString("N0") : "не измерен")} · {Clock(fight.Elapsed)}\n{evidence}";
        // Same guard as HealingRate, so the line appears only when a rate can be computed.
        if (fight.Workload is { HealingTargetScoped: true, Healing: > 0m, HealingTicks: >= 3 })
            detail += $"\nВаше наблюдаемое лечение {fight.Workload.Healing:N0} · HPS {HealingRate(fight):N0}";
        if (dpsChange is { } dpsValue) detail += $"\nDPS к медиане: {dpsValue:+0.0;-0.0;0}%";
        if (healingChange is { } healingValue) detail += $"\nHPS к медиане: {healingValue:+0.0;-0.0;0}%";
        // Appended to the last line added, which is the HPS line when present, otherwise the DPS
        // line or the evidence.
        if (timeChange is { } timeValue) detail += $" · время {timeValue:+0;-0;0} с";
        // The phrase starts empty and is filled once the line has been chosen for this verdict.
        var verdict = new BossVerdict(selected.Mood, "", detail, comparison, null, false, null, isBoss, false, false, null, null, selected.Reason,
            role, candidates.OrderByDescending(c => c.Priority).Select(c => c.Reason).Distinct().ToArray());
        var line = ContextualCommentary.Next(verdict, recent: Array.Empty<string>(), random: random);
        // Returns a copy carrying the chosen line's text and id.
        return verdict with { Phrase = line.Text, PhraseId = line.Id };
    }

    /// <summary>
    /// Unlike Judge, inference here uses no preferred duty.
    /// </summary>
    public static bool SameContext(FightSummary a, FightSummary b)
        => SameTargetContext(a, b)
        && CommentaryDuties.Infer(a) == CommentaryDuties.Infer(b);

    /// <summary>
    /// Exact matches only; the player comparison is ordinal and case-sensitive, and a different
    /// maximum health counts as a different target variant.
    /// </summary>
    static bool SameTargetContext(FightSummary a, FightSummary b)
        => string.Equals(a.Player, b.Player, StringComparison.Ordinal)
        && a.Server == b.Server
        && a.Role == b.Role
        && a.NpcId == b.NpcId
        && a.MapId == b.MapId
        && a.MaximumHealth == b.MaximumHealth;

    public static string Phrase(VerdictMood mood, Random? random = null)
        => CommentaryCatalog.Next(mood, random: random).Text;

    /// <summary>
    /// Percentage change, or null when the baseline is zero or negative; 110 against 100 gives 10.
    /// Null compares false in every threshold check above.
    /// </summary>
    static decimal? Change(decimal current, decimal baseline)
        => baseline > 0 ? (current - baseline) * 100m / baseline : null;

    /// <summary>
    /// Healing per second, or 0 when healing is not target-scoped, is not positive, has fewer than
    /// three ticks, elapsed time is not positive, or the division overflows.
    /// </summary>
    static decimal HealingRate(FightSummary fight)
    {
        var workload = fight.Workload;
        if (workload is not { HealingTargetScoped: true, Healing: > 0m, HealingTicks: >= 3 }
            || fight.Elapsed.Ticks <= 0)
            return 0m;
        const decimal ticksPerSecond = TimeSpan.TicksPerSecond;
        // Ticks are divided in decimal so fractional seconds keep their precision.
        try { return workload.Healing / (fight.Elapsed.Ticks / ticksPerSecond); }
        catch (OverflowException) { return 0m; }
    }

    /// <summary>
    /// Callers pass only non-empty sets; an even count averages the two middle values, halving each
    /// first, so [1, 2, 3, 4] gives 2.5.
    /// </summary>
    static decimal Median(IEnumerable<decimal> values)
    {
        var ordered = values.Order().ToArray();
        return ordered.Length % 2 == 1 ? ordered[ordered.Length / 2] : ordered[ordered.Length / 2 - 1] / 2m + ordered[ordered.Length / 2] / 2m;
    }

    /// <summary>
    /// 75 s renders as 1:15; an hour or more adds the hour field.
    /// </summary>
    static string Clock(TimeSpan time) => time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"m\:ss");
}
