/*
 * Keeps a capped, validated set of per-NPC respawn reminder rules and estimates each respawn as
 * the marked death time plus the rule's RespawnMinutes. MarkDeath records a newer death, Upcoming
 * lists future respawns without changing anything, and Poll emits reminders for the lead phase and
 * the one-minute phase. For each phase, Poll stores the death it has handled, so one death fires
 * that phase at most once. Every read and write of the rules goes through one lock, and incoming
 * times are converted to UTC.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelleVio.Own;

/// <summary>
/// Plans a user-defined countdown after marking an observed boss death; respawn remains a local estimate, not an
/// official game time, and the countdown is tracked independently of live-NPC observation.
/// </summary>
public sealed class BossReminderClock
{
    public const string Source = "Пользовательский интервал после отметки смерти; возрождение не подтверждено.";
    private readonly object _gate = new();
    private readonly BossReminderRule[] _rules;
    private DateTimeOffset? _lastPoll;

    public BossReminderClock(IEnumerable<BossReminderRule> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // Taking one item past the limit detects an oversized sequence without enumerating all of
        // it; for example, 200 rules yield 129 here and the next line throws.
        _rules = rules.Take(129).ToArray();
        if (_rules.Length > 128) throw new ArgumentException("Поддерживается не более 128 напоминаний о боссах.", nameof(rules));
        var npcIds = new HashSet<int>();
        for (var i = 0; i < _rules.Length;
            i++)
        {
            var rule = _rules[i];
            // Requires a positive NPC ID that is unique in the set, a non-blank name of at most
            // 512 characters, a respawn of 1 to 10080 minutes and a lead of 0 to 30 minutes. Each
            // notified-death marker must have a recorded death and must not be later than it.
            var invalid = rule is null
                || rule.NpcId <= 0
                || !npcIds.Add(rule.NpcId)
                || string.IsNullOrWhiteSpace(rule.Name)
                || rule.Name.Length > 512
                || rule.RespawnMinutes is < 1 or > 10080
                || rule.LeadMinutes is < 0 or > 30
                || rule.LastNotifiedDeathAt is { } handled && (rule.LastDeathAt is not { } recorded || handled > recorded)
                || rule.LastOneMinuteNotifiedDeathAt is { } earlyHandled && (rule.LastDeathAt is not { } recordedEarly || earlyHandled > recordedEarly);
            if (invalid) throw new ArgumentException("Некорректное напоминание о боссе, интервал или повторный NPC ID.", nameof(rules));
            if (rule.LastDeathAt is { } last) ValidateTime(last, rule.RespawnMinutes);
            // Stores a copy with every time in UTC, so stored values share one offset.
            _rules[i] = rule with
            {
                LastDeathAt = rule.LastDeathAt?.ToUniversalTime(),
                LastNotifiedDeathAt = rule.LastNotifiedDeathAt?.ToUniversalTime(),
                LastOneMinuteNotifiedDeathAt = rule.LastOneMinuteNotifiedDeathAt?.ToUniversalTime()
            };
        }
    }

    public IReadOnlyList<BossReminderRule> Rules
    {
        get
        {
            // Returns a snapshot copy, so later marks and polls do not show through to callers.
            lock(_gate) return Array.AsReadOnly(_rules.ToArray());
        }
    }

    public bool MarkDeath(int npcId, DateTimeOffset at)
    {
        lock(_gate)
        {
            // Only an enabled rule matches; an unknown or disabled NPC returns false.
            var i = Array.FindIndex(_rules, r => r.NpcId == npcId && r.Enabled);
            if (i < 0) return false;
            var rule = _rules[i];
            at = at.ToUniversalTime();
            // A repeated or earlier mark is ignored, so it cannot restart a running countdown.
            if (rule.LastDeathAt is { } last && at <= last) return false;
            ValidateTime(at, rule.RespawnMinutes);
            _rules[i] = rule with { LastDeathAt = at };
            return true;
        }
    }

    /// <summary>Read-only deadline list: does not consume notifications, write persistence, or restart the countdown.</summary>
    public BossRespawn[] Upcoming(DateTimeOffset now)
    {
        lock(_gate)
        {
            return _rules
                .Where(r => r.Enabled && r.LastDeathAt is not null)
                .Select(r => new BossRespawn(r, r.LastDeathAt!.Value.AddMinutes(r.RespawnMinutes)))
                .Where(r => r.RespawnsAt > now)
                .OrderBy(r => r.RespawnsAt).ThenBy(r => r.Rule.NpcId).ToArray();
        }
    }

    public DueReminder[] Poll(DateTimeOffset now)
    {
        lock(_gate)
        {
            now = now.ToUniversalTime();
            // If the clock goes backwards, nothing is returned and neither the markers nor the
            // last poll time change.
            if (_lastPoll is { } previous && now < previous) return Array.Empty<DueReminder>();
            var due = new List<DueReminder>();
            for (var i = 0;
                i < _rules.Length;
                i++)
            {
                var rule = _rules[i];
                if (!rule.Enabled || rule.LastDeathAt is not { } death) continue;
                var respawns = death.AddMinutes(rule.RespawnMinutes);
                DateTimeOffset? Handle(int seconds, DateTimeOffset? handled)
                {
                    // The phase is left unchanged if this death was already handled, if no signal
                    // time can be derived, or if the signal lies in the future; returning the
                    // death marks the phase as consumed.
                    if (handled == death || !ReminderPhases.TrySignal(respawns, seconds, out var signal) || signal > now) return handled;
                    // A signal earlier than the death, or one rejected by InWindow, is still
                    // marked as handled but produces no reminder.
                    if (signal >= death && ReminderPhases.InWindow(signal, now))
                        due.Add(new($"boss:{rule.NpcId}", rule.Name, respawns, Source, seconds));
                    return death;
                }
                // The rule's lead and 60 s are the lead and one-minute phases; each keeps its own marker.
                _rules[i] = rule with { LastNotifiedDeathAt = Handle(rule.LeadMinutes * 60, rule.LastNotifiedDeathAt), LastOneMinuteNotifiedDeathAt = Handle(ReminderPhases.OneMinuteSeconds, rule.LastOneMinuteNotifiedDeathAt) };
            }
            _lastPoll = now;
            // Sorting by start time and then by ordinal key gives a stable order when reminders
            // share a time.
            return due.OrderBy(r => r.StartsAt).ThenBy(r => r.Key, StringComparer.Ordinal).ToArray();
        }
    }

    private static void ValidateTime(DateTimeOffset at, int minutes)
    {
        // Compares in ticks, so adding the respawn interval cannot overflow
        // DateTimeOffset.MaxValue later.
        if (at.UtcTicks > DateTimeOffset.MaxValue.UtcTicks - TimeSpan.FromMinutes(minutes).Ticks)
            throw new ArgumentOutOfRangeException(nameof(at), "Время возрождения выходит за допустимый диапазон дат.");
    }
}
