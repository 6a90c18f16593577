/*
 * Decides in two stages whether a fight verdict is worth a spoken comment. Observe filters on
 * confidence, data completeness and how notable the change is against past fights, and it tracks
 * streaks of weak DPS per target. Evaluate then throttles delivery with five-minute budgets,
 * per-family cooldowns and a minimum gap since the last comment. MarkShown must be called once a
 * comment is actually presented, because it records the times that Evaluate reads. LastReason
 * keeps the explanation for the most recent refusal or wait.
 */
namespace BelleVio.Own;

public sealed class CommentaryRelevance
{
    public string LastReason { get; private set; } = "Жду заметного события, а не каждого убийства.";

    /// <summary>
    /// Streaks of weak DPS attempts per target key: the last attempt id, its end time and a count
    /// capped at 2.
    /// </summary>
    private readonly Dictionary<string, Decline> _declines = new(StringComparer.Ordinal);
    /// <summary>
    /// Comments presented in the last five minutes, each flagged important or routine, oldest
    /// first.
    /// </summary>
    private readonly Queue<(DateTimeOffset At, bool Important)> _deliveries = new();
    /// <summary>
    /// Last presentation time per family key, used for cooldowns and trimmed to 512 entries.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _families = new(StringComparer.Ordinal);
    private DateTimeOffset? _lastShown;

    private sealed record Decline(string Attempt, DateTimeOffset Finished, int Count);

    public bool Observe(BossVerdict verdict)
    {
        // Anything below High confidence is rejected, except Limited confidence on an action
        // pause; a verdict with no confidence object passes.
        if (verdict.Confidence is { Level: not CommentaryConfidenceLevel.High } confidence
            && !(verdict.Situation == "action-pause" && confidence.Level == CommentaryConfidenceLevel.Limited))
            return Skip(string.Join(" ", confidence.Reasons));
        // Activity and farm comments skip every relevance check here; Evaluate throttles them with
        // the long farm cooldown instead.
        if (verdict.IsActivityComment || verdict.IsFarmComment) return true;
        BossComparison? comparison = verdict.Comparison;
        if (comparison is null)
            return Skip("Нет подтверждённого повода для оценки.");

        var fight = comparison.Current;
        var reason = ContextualCommentary.ResolveReason(verdict);
        // The key leaves out the fight id, so successive attempts on the same target share one
        // decline record.
        string key = $"{fight.Player}|{fight.Server}|{fight.Role}|{fight.MapId}|{fight.NpcId}|{fight.MaximumHealth}|{verdict.Duty}";
        // Any other reason breaks the streak, so only back-to-back declines can reach a count of
        // 2.
        if (reason != CommentaryReason.DpsDecline)
            _declines.Remove(key);
        if (reason == CommentaryReason.InsufficientEvidence)
            return Skip("Недостаточно данных для оценки. Продолжаю наблюдение без озвучки.");
        if (!fight.Reliable || fight.ReusedIdentity) return Skip("Данные неполные. Оценку не озвучиваю.");
        if (verdict.IsBoss && reason == CommentaryReason.PersonalDefeat && fight.Defeated
            && fight.Elapsed >= TimeSpan.FromSeconds(5))
            return true;
        // A fight counts as sure if it is comparable, or if it started fully, lasted 5 s for a
        // boss or 3 s otherwise, and has healer evidence (scoped healing over at least 3 ticks) or
        // tank evidence (damage taken from at least 3 hits).
        bool sure = fight.IsComparable(verdict.IsBoss)
            || fight.FullStart
                && fight.Elapsed >= TimeSpan.FromSeconds(verdict.IsBoss ? 5 : 3)
                && (fight.Workload is { HealingTargetScoped: true, Healing: > 0m, HealingTicks: >= 3 }
                    || verdict.Duty == CommentaryDuty.Tanking
                    && fight.Workload is { DamageTaken: > 0m, IncomingHits: >= 3 });
        // Every later branch requires a kill, so a wipe on a mob never gets past this point.
        if (!fight.Killed || !sure || (!verdict.IsBoss && fight.Elapsed < TimeSpan.FromSeconds(3)))
            return Skip("Короткий или неполный бой: выводов о мастерстве не делаю.");
        // Первая победа важна сама по себе: это подтверждение уже существующего
        // рубежа, а не попытка уверять игрока в том, что он не побеждал раньше.
        if (verdict.IsBoss && reason is CommentaryReason.FirstVictory or CommentaryReason.Comeback) return true;
        // Без стабильного таргета нет пригодных для сравнения данных. Первый
        // серьёзный поединок с тем же боссом обязан выдать факт и заметку, даже если
        // маркер случайной цели мерцал. Мелкий повторный замер по-прежнему
        // притормаживается ниже; короткие бои с боссом не комментируются выше.
        if (verdict.IsBoss && reason == CommentaryReason.HealingParticipation
            && CommentaryDuties.IsSupport(fight) && fight.Workload!.HealingTargetScoped)
            return true;
        if (verdict.IsBoss && reason == CommentaryReason.TankingSurvival
            && verdict.Duty == CommentaryDuty.Tanking
            && fight.Workload is { DamageTaken: > 0m, IncomingHits: >= 3 } && fight.Deaths == 0)
            return true;
        // Records, progress and decline need at least MinimumSamples comparable fights; the
        // branches above can pass without that history.
        if (comparison.Samples < BossVerdicts.MinimumSamples)
            return Skip("Собираю сопоставимую историю без комментария после каждого моба.");
        if (reason == CommentaryReason.EpisodeRecovery && verdict.Duty == CommentaryDuty.Damage
            && verdict.Confidence?.Level == CommentaryConfidenceLevel.High) return true;

        // Gain in percent over the best DPS: 1100 against a best of 1000 gives (1.1 − 1) × 100 =
        // 10, which meets both the boss bar of 3 and the mob bar of 10. A missing or zero best
        // gives 0.
        decimal dpsGain = comparison.BestDps is > 0m ? (fight.Dps / comparison.BestDps.Value - 1m) * 100m : 0m;
        if (reason == CommentaryReason.DpsRecord && dpsGain >= (verdict.IsBoss ? 3m : 10m)) return true;
        if (reason == CommentaryReason.DpsProgress && comparison.DpsChange >= (verdict.IsBoss ? 10m : 20m)) return true;
        if (verdict.IsBoss && reason == CommentaryReason.NearDpsRecord && comparison.DpsChange >= 5m) return true;
        if (reason is CommentaryReason.HealingRecord or CommentaryReason.HealingProgress
            && verdict.Duty is CommentaryDuty.Healing or CommentaryDuty.Mixed
            && fight.Workload is { HealingTargetScoped: true, Healing: > 0m, HealingTicks: >= 3 })
            return true;
        // The fight must be faster by at least max(2 s, elapsed/9): a 90 s kill needs a 10 s
        // improvement, while a 12 s kill needs only 2 s.
        if (reason == CommentaryReason.FasterVictory
            && comparison.TimeChangeSeconds <= -Math.Max(2d, fight.Elapsed.TotalSeconds / 9d)) return true;
        if (reason == CommentaryReason.SurvivalImproved && comparison.MedianDeaths >= 1m && fight.Deaths == 0) return true;
        if (reason == CommentaryReason.DpsDecline && !CommentaryDuties.IsSupport(fight)
            && verdict.Duty is not CommentaryDuty.Healing and not CommentaryDuty.Mixed and not CommentaryDuty.Tanking
            && comparison.DpsChange <= (verdict.IsBoss ? -15m : -25m))
        {
            _declines.TryGetValue(key, out var previous);
            // If the same attempt is seen again, the earlier decision is repeated without counting
            // it twice.
            if (previous?.Attempt == fight.Id) return previous.Count >= 2;
            // Повтор без заметной паузы после нового старта только откладывается.
            // Счёт начинается заново, когда игрок реально отдохнул от стенда.
            int count = previous is not null && fight.Started >= previous.Finished
                && fight.Started - previous.Finished <= TimeSpan.FromMinutes(3) ? previous.Count + 1 : 1;
            // At 128 keys, a new key evicts whichever key the dictionary enumerates first.
            if (_declines.Count >= 128 && !_declines.ContainsKey(key)) _declines.Remove(_declines.Keys.First());
            // The end time is start plus elapsed, and the stored count is capped at 2 so the value
            // cannot grow without limit.
            _declines[key] = new Decline(fight.Id, fight.Started + fight.Elapsed, Math.Min(2, count));
            if (count >= 2) return true;
            return Skip("Одна слабая попытка ещё не повод для подкола. Проверю следующую.");
        }
        return Skip("Обычный результат без заметных перемен. Комментарий не нужен.");
    }

    private bool Skip(string reason)
    {
        LastReason = reason;
        return false;
    }

    public bool CanPresent(BossVerdict verdict, DateTimeOffset now, CommentaryFrequency frequency)
        => Evaluate(verdict, now, frequency) == CommentaryDelivery.Speak;

    public CommentaryDelivery Evaluate(BossVerdict verdict, DateTimeOffset now,
        CommentaryFrequency frequency)
    {
        // If the clock goes back before the last comment, all delivery history and decline history
        // is dropped.
        if (_lastShown is { } shown && now < shown) Clear();
        // Older deliveries are removed from the front; this depends on MarkShown being called with
        // times that never decrease.
        while (_deliveries.TryPeek(out var old) && now - old.At >= TimeSpan.FromMinutes(5))
            _deliveries.Dequeue();
        bool important = IsImportant(verdict);
        int routineBudget = frequency switch
        {
            CommentaryFrequency.Rare => 1,
            CommentaryFrequency.Chatty => 6,
            _ => 3
        };
        // With the default frequency the limits are 3 routine and 2 important, so at most 5
        // comments in five minutes.
        int importantBudget = frequency switch
        {
            CommentaryFrequency.Rare => 1,
            CommentaryFrequency.Chatty => 3,
            _ => 2
        };
        // Серьёзное событие не должно потеряться из-за подкола, сказанного секунду
        // назад. Обычная реплика обязана выждать отдельное короткое окно.
        if (_deliveries.Count(d => d.Important == important) >= (important ? importantBudget : routineBudget)
            || _deliveries.Count >= routineBudget + importantBudget)
            return SkipDelivery("Лимит реплик за пять минут. Жду нового свежего события.");
        // Cooldown in seconds for repeating the same family: 600 for farm and long-farm comments,
        // 300 for pauses, and otherwise 300, 180 or 90 by frequency.
        int cooldown = IsFarm(verdict) ? 600
            : verdict.Situation == "action-pause" ? 300
            : verdict.Reason is CommentaryReason.LongFarm ? 600
            : frequency switch
            {
                CommentaryFrequency.Rare => 300,
                CommentaryFrequency.Chatty => 90,
                _ => 180
            };
        if (_families.TryGetValue(Family(verdict), out var shownFamily)
            && now - shownFamily < TimeSpan.FromSeconds(cooldown))
            return SkipDelivery(IsFarm(verdict) ? "Подкол про фарм уже прозвучал: перерыв 10 минут."
                : "Этот повод уже отмечен. Жду нового события.");
        // Minimum seconds since the last comment; important events get a shorter gap.
        int gap = important ? frequency switch
        {
            CommentaryFrequency.Rare => 30,
            CommentaryFrequency.Chatty => 12,
            _ => 20
        } : frequency switch
        {
            CommentaryFrequency.Rare => 120,
            CommentaryFrequency.Chatty => 30,
            _ => 60
        };
        if (_lastShown is { } last && now - last < TimeSpan.FromSeconds(gap))
        {
            LastReason = important ? "Важный момент подождёт короткую паузу между репликами."
                : "Пауза между репликами. Не комментирую каждое убийство.";
            // Inside the gap an important event is deferred for a later retry, while a routine one
            // is dropped.
            return important ? CommentaryDelivery.Defer : CommentaryDelivery.Skip;
        }
        return CommentaryDelivery.Speak;
    }

    /// <summary>
    /// Only these five reasons draw on the important budget and the shorter gap.
    /// </summary>
    public static bool IsImportant(BossVerdict verdict)
        => verdict.Reason is CommentaryReason.FirstVictory or CommentaryReason.Comeback
            or CommentaryReason.PersonalDefeat or CommentaryReason.EpisodeRecovery
            or CommentaryReason.HealingRecord;

    public void MarkShown(BossVerdict verdict, DateTimeOffset now)
    {
        _lastShown = now;
        _deliveries.Enqueue((now, IsImportant(verdict)));
        _families[Family(verdict)] = now;
        // Above 512 families, the entries shown longest ago are removed until 512 remain.
        if (_families.Count > 512)
            foreach (string family in _families.OrderBy(p => p.Value).Take(_families.Count - 512).Select(p => p.Key).ToArray())
                _families.Remove(family);
        LastReason = "Жду следующего заметного события.";
    }

    /// <summary>
    /// Clears only the decline streaks; the delivery budgets and cooldowns stay as they are.
    /// </summary>
    public void ResetObservation()
    {
        _declines.Clear();
        LastReason = "Жду заметного события, а не каждого убийства.";
    }

    public void Clear()
    {
        ResetObservation();
        _deliveries.Clear();
        _families.Clear();
        _lastShown = null;
    }

    private CommentaryDelivery SkipDelivery(string reason)
    {
        LastReason = reason;
        return CommentaryDelivery.Skip;
    }

    private static bool IsFarm(BossVerdict verdict)
        => verdict.IsFarmComment || (verdict.IsActivityComment && verdict.Situation is null);

    /// <summary>
    /// Groups verdicts for cooldowns: live pace by duty, all farm comments together, all pauses
    /// together, and achievements split by boss or mob and setback or success. Any other reason is
    /// grouped with the target's identity and duty, so the same reason on another target has its
    /// own cooldown.
    /// </summary>
    private static string Family(BossVerdict verdict)
        => verdict.Situation == "live-pace" ? "live-pace/" + verdict.Duty
            : IsFarm(verdict) ? "farm"
            : verdict.Situation == "action-pause" ? "pause"
            : verdict.Reason == CommentaryReason.Achievement
                ? (verdict.IsBoss ? "boss/" : "mob/")
                    + (verdict.Mood is VerdictMood.Wipe or VerdictMood.Roast ? "setback" : "achievement")
            : $"{verdict.Reason}/{verdict.Comparison?.Current.Player}/{verdict.Comparison?.Current.Server}/{verdict.Comparison?.Current.MapId}/{verdict.Comparison?.Current.NpcId}/{verdict.Comparison?.Current.MaximumHealth}/{verdict.Duty}";
}
