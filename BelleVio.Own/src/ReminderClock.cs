namespace BelleVio.Own;

/// <summary>Отметки фаз по правилам: окна старта, по которым напоминание фазы уже подано.</summary>
public sealed record ReminderPhaseMarks(
    /// <summary>Окно старта, которым уже подано напоминание фазы упреждения правила.</summary>
    DateTimeOffset? LeadOccurrence = null,
    /// <summary>Окно старта, которым уже подано напоминание фазы в 60 с.</summary>
    DateTimeOffset? OneMinuteOccurrence = null);

/// <summary>Фазы напоминания об одном срабатывании.</summary>
internal static class ReminderPhases
{
    /// <summary>Минутная фаза — за 60 с до старта.</summary>
    internal const int OneMinuteSeconds = 60;

    /// <summary>Момент сигнала фазы этого срабатывания; <c>false</c>, если он не представим.</summary>
    internal static bool TrySignal(DateTimeOffset starts, int leadSeconds, out DateTimeOffset signal)
    {
        // Callers must not use signal when this returns false; it stays default.
        signal = default;
        var lead = TimeSpan.FromSeconds(leadSeconds).Ticks;
        // A start earlier than the lead after year one would push the signal below
        // DateTimeOffset.MinValue, so the phase is skipped instead of throwing.
        if (starts.UtcTicks < lead)
        {
            return false;
        }

        signal = starts.ToUniversalTime().AddTicks(-lead);
        return true;
    }

    /// <summary>Сигнал фазы уже наступил и был не более 5 с назад.</summary>
    internal static bool InWindow(DateTimeOffset signal, DateTimeOffset now)
    {
        // The five-second tolerance means a poll arriving more than 5 s after the signal gives
        // that phase nothing for this start, though the start is still marked as handled.
        return signal <= now && now - signal <= TimeSpan.FromSeconds(5);
    }
}

/// <summary>
/// Часы напоминаний о событиях по расписанию в часовой зоне каждого правила. Каждый опрос заново вычисляет
/// срабатывания правил и подаёт напоминания двух фаз — за время упреждения правила и за 60 секунд до старта, — если сигнал фазы
/// наступил не более 5 с назад. Отметки фаз (<see cref="ReminderPhaseMarks"/>) не дают подать одну и ту же
/// фазу одного срабатывания дважды.
/// </summary>
public sealed partial class ReminderClock
{
    readonly ReminderRule[] _rules;
    readonly string _source;
    readonly Dictionary<string, TimeZoneInfo> _zones;
    readonly object _gate = new();
    DateTimeOffset? _lastPoll;               // время предыдущего опроса
    readonly bool _phaseMarksSupplied;       // отметки восстановлены из сохранённого состояния
    readonly Dictionary<string, ReminderPhaseMarks> _marks;

    /// <summary>
    /// Clock over the rules, each in its own time zone; restored marks and the last poll keep
    /// phases that were already given from being given again.
    /// </summary>
    public ReminderClock(IEnumerable<ReminderRule> rules, string source = "", DateTimeOffset? lastPoll = null,
        IReadOnlyDictionary<string, ReminderPhaseMarks>? marks = null)
    {
        _rules = rules.ToArray();
        _source = source;
        _zones = _rules.Select(rule => rule.TimeZoneId).Distinct().ToDictionary(id => id, TimeZoneInfo.FindSystemTimeZoneById);
        _lastPoll = lastPoll;
        _phaseMarksSupplied = marks is not null;
        _marks = marks is null ? new(StringComparer.Ordinal) : new(marks, StringComparer.Ordinal);
    }

    /// <summary>Снимок отметок фаз по ключам правил — для сохранения вызывающим.</summary>
    public IReadOnlyDictionary<string, ReminderPhaseMarks> Marks
    {
        get
        {
            lock (_gate)
            {
                return new Dictionary<string, ReminderPhaseMarks>(_marks, StringComparer.Ordinal);
            }
        }
    }

    /// <summary>Те же правила и источник с восстановленными отметками фаз и временем последнего опроса: после
    /// переподключения уже поданное напоминание не подаётся заново.</summary>
    public ReminderClock WithMarks(IReadOnlyDictionary<string, ReminderPhaseMarks> marks, DateTimeOffset? lastPoll)
    {
        return new ReminderClock(_rules, _source, lastPoll, marks);
    }

    /// <summary>Время предыдущего опроса (<c>null</c> до первого).</summary>
    public DateTimeOffset? LastPoll
    {
        get
        {
            lock (_gate)
            {
                return _lastPoll;
            }
        }
    }

    /// <summary>Напоминания всех включённых правил, наступившие к этому опросу, по старту по возрастанию.</summary>
    public DueReminder[] Poll(DateTimeOffset now)
    {
        lock (_gate)
        {
            now = now.ToUniversalTime();
            // A poll at or before the previous one returns nothing and leaves the marks and last
            // poll unchanged, so a clock running backwards cannot re-raise warnings.
            if (_lastPoll is { } last && now <= last)
            {
                return Array.Empty<DueReminder>();
            }

            var due = new List<DueReminder>();
            foreach (var rule in _rules.Where(r => r.Enabled))
            {
                foreach (var starts in Occurrences(rule, now, daysAhead: 1))
                {
                    DateTimeOffset? Handle(int seconds, DateTimeOffset? handled)
                    {
                        // A mark at or after this start means this phase was already settled for
                        // this start or a later one; a signal still in the future is left for a
                        // later poll.
                        if ((handled is not null && handled >= starts) ||
                            !ReminderPhases.TrySignal(starts, seconds, out var at) || at > now)
                        {
                            return handled;
                        }

                        if (ReminderPhases.InWindow(at, now) &&
                            (_phaseMarksSupplied || _lastPoll is null || at > _lastPoll))
                        {
                            due.Add(new DueReminder(rule.Key, rule.Name, starts, _source, seconds));
                        }

                        // The start is recorded even when the window was missed, so a late poll
                        // never raises that phase afterwards.
                        return starts;
                    }

                    var marks = _marks.GetValueOrDefault(rule.Key) ?? new ReminderPhaseMarks();
                    // The lead phase is handled first so that, for one start, the rule's lead warning
                    // is added before the 60 s one; the final sort keeps that order.
                    var lead = Handle(rule.LeadMinutes * 60, marks.LeadOccurrence);
                    var oneMinute = Handle(ReminderPhases.OneMinuteSeconds, marks.OneMinuteOccurrence);
                    // The dictionary is written only on change, so rules that never fire get no
                    // entry in Marks.
                    if (lead != marks.LeadOccurrence || oneMinute != marks.OneMinuteOccurrence)
                    {
                        _marks[rule.Key] = new ReminderPhaseMarks(lead, oneMinute);
                    }
                }
            }

            _lastPoll = now;
            // Equal starts are ordered with the larger lead first, so a five-minute warning
            // precedes a one-minute warning for the same event.
            return due.OrderBy(r => r.StartsAt).ThenByDescending(r => r.LeadSeconds).ToArray();
        }
    }

    /// <summary>Ближайшее срабатывание каждого правила с расписанием в пределах двух недель (копия правила и
    /// момент старта), по возрастанию старта.</summary>
    public (ReminderRule Rule, DateTimeOffset StartsAt)[] Upcoming(DateTimeOffset now)
    {
        now = now.ToUniversalTime();
        // Copies of the arrays are returned so that callers cannot change the clock's rules
        // through the result.
        return _rules.Where(r => r.UtcMinutesOfDay.Length != 0)
            .SelectMany(rule => Occurrences(rule, now, daysAhead: 14).Where(time => time >= now).Take(1)
                .Select(starts => (rule with { UtcMinutesOfDay = (int[])rule.UtcMinutesOfDay.Clone(), DaysOfWeek = rule.DaysOfWeek is null ? null : (DayOfWeek[])rule.DaysOfWeek.Clone() }, starts)))
            .OrderBy(r => r.starts).ToArray();
    }

    IEnumerable<DateTimeOffset> Occurrences(ReminderRule rule, DateTimeOffset now, int daysAhead)
    {
        // Throws KeyNotFoundException if the rule's zone id is not in _zones.
        var zone = _zones[rule.TimeZoneId];
        // Days are counted from the local date in the rule's zone, so with daysAhead 1 both today
        // and tomorrow are covered; that catches starts just after local midnight.
        var today = TimeZoneInfo.ConvertTime(now, zone).Date;
        for (var day = 0; day <= daysAhead; day++)
        {
            // Дата за пределами DateTime не представима — перебор дней на этом заканчивается.
            if (today.Ticks > DateTime.MaxValue.Ticks - TimeSpan.FromDays(day).Ticks)
            {
                yield break;
            }

            var date = today.AddDays(day);
            if (rule.DaysOfWeek is null || rule.DaysOfWeek.Contains(date.DayOfWeek))
            {
                foreach (var minute in rule.UtcMinutesOfDay)
                {
                    // The kind is Unspecified so that the zone methods treat the value as local
                    // wall time in that zone rather than the machine's zone.
                    var local = DateTime.SpecifyKind(date.AddMinutes(minute), DateTimeKind.Unspecified);
                    if (zone.IsInvalidTime(local))
                    {
                        continue;       // таких локальных часов в этот день нет
                    }

                    // Смещение зоны в этот момент; для неоднозначного времени — большее, то есть более раннее из двух мгновений.
                    var offset = zone.IsAmbiguousTime(local) ? zone.GetAmbiguousTimeOffsets(local).Max() : zone.GetUtcOffset(local);
                    DateTimeOffset at;
                    try
                    {
                        at = new DateTimeOffset(local, offset).ToUniversalTime();
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        continue;       // момент вне представимого диапазона DateTimeOffset
                    }

                    yield return at;
                }
            }
        }
    }
}
