/*
 * Keeps unsaved reminder text within fixed size limits and wraps each reminder settings change in
 * a save-with-rollback pattern. ReminderDrafts drops oversized drafts, stores a draft only when it
 * differs from its initial text, and removes a draft while a caller's apply delegate runs, putting
 * it back if that delegate returns false or throws. ReminderPreferenceSave assigns a proposed
 * value to UserSettings, calls the caller's save delegate, and restores the prior value in a
 * finally block unless save returned true. Its poll methods advance a clock, persist the changed
 * state, and hand due reminders to deliver only after that save succeeds, reverting the clock
 * otherwise.
 */
namespace BelleVio.Own.App;

using System.IO;

/// <summary>Text retained across a local reminder-window replacement, including a failed shortcut application.</summary>
internal static class ReminderDrafts
{
    /// <summary>
    /// Per-field and total limits that Sanitize enforces; MaximumCharacters is 65536 characters,
    /// shared by the boss draft and all calendar drafts together.
    /// </summary>
    public const int MaximumEntries = 128;
    public const int MaximumKeyLength = 128;
    public const int MaximumNumberLength = 16;
    public const int MaximumTimesLength = 10080;
    public const int MaximumNameLength = 512;
    public const int MaximumCharacters = 64 * 1024;

    /// <summary>
    /// A null value never fits, so a draft with any null field is dropped rather than counted as
    /// empty.
    /// </summary>
    private static bool Fits(string? value, int limit) => value is not null && value.Length <= limit;

    /// <summary>Fits unknown or polymorphic JSON drafts in their bounded save budget.</summary>
    public static bool Sanitize(UserSettings settings)
    {
        // The boss draft is kept whole or discarded whole; its length is charged to the budget
        // first, so calendar drafts only get what remains.
        var boss = settings.BossReminderDraft;
        var safeBoss = boss is not null && Fits(boss.NpcId, MaximumNumberLength) && Fits(boss.Name, MaximumNameLength) &&
            Fits(boss.RespawnMinutes, MaximumNumberLength) && Fits(boss.LeadMinutes, MaximumNumberLength) ? boss : null;
        var characters = safeBoss is null ? 0 : safeBoss.NpcId.Length + safeBoss.Name.Length + safeBoss.RespawnMinutes.Length +
            safeBoss.LeadMinutes.Length;
        // A null dictionary becomes an empty one; because both counts are then zero, this alone
        // does not make the method return true.
        var source = settings.CalendarReminderDrafts ?? [];
        var bounded = new Dictionary<string, CalendarReminderDraft>(StringComparer.Ordinal);
        foreach (var pair in source)
        {
            var draft = pair.Value;
            // Oversized entries are skipped rather than ending the loop, so once 128 entries are
            // kept, every remaining entry is dropped.
            if (bounded.Count == MaximumEntries || string.IsNullOrWhiteSpace(pair.Key) || pair.Key.Length > MaximumKeyLength ||
                draft is null || !Fits(draft.LeadMinutes, MaximumNumberLength) || !Fits(draft.UtcTimes, MaximumTimesLength))
            {
                continue;
            }
            var size = pair.Key.Length + draft.LeadMinutes.Length + draft.UtcTimes.Length;
            // Example: a 17-character boss draft plus six entries of 20+2+10080 characters uses
            // 60629, leaving 4907, so a seventh such entry is skipped while a later, smaller one
            // can still fit.
            if (size > MaximumCharacters - characters)
            {
                continue;
            }
            bounded.Add(pair.Key, draft);
            characters += size;
        }
        settings.BossReminderDraft = safeBoss;
        settings.CalendarReminderDrafts = bounded;
        // True when anything was dropped; safeBoss is either boss or null, so the second test only
        // fires when a non-null boss draft was rejected.
        return source.Count != bounded.Count || boss != safeBoss;
    }

    /// <summary>Prevents report persistence from truncating drafts against its own limits.</summary>
    public static void ValidateForSave(UserSettings settings)
    {
        // Sanitize runs on a throwaway UserSettings, so its reassignments never touch the caller's
        // settings; it reads the shared dictionary without changing it.
        if (Sanitize(new UserSettings
        {
            CalendarReminderDrafts = settings.CalendarReminderDrafts,
            BossReminderDraft = settings.BossReminderDraft,
        }))
        {
            // Throwing here makes the caller's save fail instead of silently losing draft text.
            throw new IOException(Tr.T("Черновики напоминаний превышают допустимый объём. Данные сохранения не заменены; сократите слишком длинные поля."));
        }
    }

    /// <summary>Stores changed text or exactly clears the key after the user restores a reminder.</summary>
    public static void CaptureCalendar(UserSettings settings, string key, CalendarReminderDraft current,
        CalendarReminderDraft initial)
    {
        // Removing the key when the text equals its initial value leaves no stale draft behind;
        // settings.CalendarReminderDrafts must already be non-null.
        if (current == initial)
        {
            settings.CalendarReminderDrafts.Remove(key);
        }
        else
        {
            settings.CalendarReminderDrafts[key] = current;
        }
    }

    /// <summary>Stores changed text or exactly clears the boss draft.</summary>
    public static void CaptureBoss(UserSettings settings, BossReminderDraft current, BossReminderDraft initial)
    {
        settings.BossReminderDraft = current == initial ? null : current;
    }

    /// <summary>Removes a restored entry, reporting only a successful save, and restores its key if saving fails.</summary>
    public static bool ApplyCalendar(UserSettings settings, string key, Func<bool> apply)
    {
        // The draft is taken out before apply runs, so a save made inside apply does not write it.
        var existed = settings.CalendarReminderDrafts.Remove(key, out var value);
        var saved = false;
        try
        {
            return saved = apply();
        }
        finally
        {
            // Restores the draft both when apply returns false and when it throws; the exception
            // still propagates afterwards.
            if (!saved && existed)
            {
                settings.CalendarReminderDrafts[key] = value!;
            }
        }
    }

    /// <summary>Removes a restored draft, reporting only a successful save, and restores it if saving fails.</summary>
    public static bool ApplyBoss(UserSettings settings, Func<bool> apply)
    {
        var previous = settings.BossReminderDraft;
        // Cleared before apply for the same reason as ApplyCalendar; on failure the prior value,
        // even null, is put back.
        settings.BossReminderDraft = null;
        var saved = false;
        try
        {
            return saved = apply();
        }
        finally
        {
            if (!saved)
            {
                settings.BossReminderDraft = previous;
            }
        }
    }
}

/// <summary>Shared save policy for separately editable reminder surfaces.</summary>
internal static class ReminderPreferenceSave
{
    /// <summary>Alert policy must always persist the effective timing with its key.</summary>
    public static bool TrySaveAlert(UserSettings settings, string key, bool enabled, int leadMinutes, Func<bool> save)
    {
        // Accepts 0 through 30 inclusive; the check comes before any settings change.
        if (leadMinutes is < 0 or > 30)
        {
            throw new ArgumentOutOfRangeException(nameof(leadMinutes));
        }
        settings.Reminders.TryGetValue(key, out var existing);
        // The existing times array is cloned so the new preference does not share it with the old
        // one, and a rollback in TrySave leaves the old array intact.
        return TrySave(settings, key, new ReminderPreference(enabled, leadMinutes,
            existing?.UtcMinutesOfDay is { } minutes ? (int[])minutes.Clone() : null), save);
    }

    /// <summary>Edits raid name and clocks while retaining its identity and evidence.</summary>
    public static BossReminderRule EditBoss(BossReminderRule? previous, int npcId, string name, int respawnMinutes,
        int leadMinutes, bool enabled)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Only the name is trimmed; the three timestamps come from previous, or are null when
        // there is no previous rule.
        return new BossReminderRule(npcId, name.Trim(), respawnMinutes, leadMinutes, enabled,
            previous?.LastDeathAt, previous?.LastNotifiedDeathAt, previous?.LastOneMinuteNotifiedDeathAt);
    }

    /// <summary>Restores exactly one effective policy when persistence fails.</summary>
    public static bool TrySaveBoss(UserSettings settings, BossReminderRule[] proposed, Func<bool> save)
    {
        var previous = settings.BossReminders;
        settings.BossReminders = proposed;
        var saved = false;
        try
        {
            // The proposed array stays assigned only when save returns true; a false result or an
            // exception restores previous.
            return saved = save();
        }
        finally
        {
            if (!saved)
            {
                settings.BossReminders = previous;
            }
        }
    }

    /// <summary>Advances a visible clock, retires an unsaved notification before showing it, and restores elapsed one-minute advice without deleting the raid.</summary>
    public static bool PollBoss(UserSettings settings, ref BossReminderClock clock, DateTimeOffset now,
        Func<bool> save, Action<DueReminder> deliver)
    {
        // The rules are copied before Poll so the state from before the poll can be rebuilt if the
        // save fails.
        var previous = clock.Rules.ToArray();
        var due = clock.Poll(now);
        // With no rule changes, nothing is saved and due entries are not delivered.
        if (previous.SequenceEqual(clock.Rules))
        {
            return true;
        }
        var saved = false;
        try { saved = TrySaveBoss(settings, clock.Rules.ToArray(), save); }
        finally
        {
            if (!saved)
            {
                // Rebuilding the clock from the saved copy undoes the poll, so the same reminders
                // come due again on the next call.
                clock = new BossReminderClock(previous);
            }
        }
        if (!saved)
        {
            return false;
        }
        // Delivery follows the save, so a reminder is shown only once its changed state has been
        // persisted.
        foreach (var entry in due)
        {
            deliver(entry);
        }
        return true;
    }

    /// <summary>
    /// Produces "name · phase · time", or "prefix · name · phase · time", with the start converted
    /// to local time as day.month hours:minutes.
    /// </summary>
    public static string FormatReminder(DueReminder due, string? prefix = null)
        => $"{(prefix is null ? due.Name : $"{prefix} · {due.Name}")} · {due.PhaseLabel} · {due.StartsAt.ToLocalTime():dd.MM HH:mm}";

    /// <summary>Advances persisted clock state only when that exact snapshot remains current.</summary>
    public static bool PollCalendar(UserSettings settings, ref ReminderClock clock, DateTimeOffset now, Func<bool> save,
        Action<DueReminder> deliver)
    {
        var previous = clock.Marks;
        var previousPoll = clock.LastPoll;
        var due = clock.Poll(now);
        var proposed = clock.Marks;
        // Equal counts plus each previous key mapping to an equal value in proposed means the poll
        // changed nothing worth saving.
        if (previous.Count == proposed.Count && previous.All(pair => proposed.TryGetValue(pair.Key, out var value) && value == pair.Value))
        {
            return true;
        }
        var previousMarks = settings.CalendarReminderMarks;
        // Settings gets its own ordinal-keyed copy, so the dictionary it stores is separate from
        // the clock's.
        settings.CalendarReminderMarks = new Dictionary<string, ReminderPhaseMarks>(proposed, StringComparer.Ordinal);
        var saved = false;
        try { saved = save(); }
        finally
        {
            if (!saved)
            {
                settings.CalendarReminderMarks = previousMarks;
                // LastPoll is restored along with the marks, so the next poll covers the same span
                // again.
                clock = clock.WithMarks(previous, previousPoll);
            }
        }
        if (!saved)
        {
            return false;
        }
        foreach (var entry in due)
        {
            deliver(entry);
        }
        return true;
    }

    /// <summary>Persists fired boss alerts and advances the live clock only when the exact state is saved.</summary>
    public static bool PollFeed(UserSettings settings, ref BossFeedAlerts clock, BossFeedSnapshot snapshot,
        DateTimeOffset now, bool enabled, Func<bool> save, Action<DueReminder> deliver, int leadMinutes = 5)
    {
        // Copy keeps the pre-poll clock so it can be put back whole if saving fails.
        var previous = clock.Copy();
        var due = clock.Poll(snapshot, now, enabled, leadMinutes);
        var proposed = clock.States;
        if (previous.States.SequenceEqual(proposed))
        {
            return true;
        }
        var previousStates = settings.BossFeedAlertStates;
        // Settings receive an array copy of the states, separate from the clock's collection.
        settings.BossFeedAlertStates = proposed.ToArray();
        var saved = false;
        try { saved = save(); }
        finally
        {
            if (!saved)
            {
                settings.BossFeedAlertStates = previousStates;
                clock = previous;
            }
        }
        if (!saved)
        {
            return false;
        }
        foreach (var entry in due)
        {
            deliver(entry);
        }
        return true;
    }

    /// <summary>Writes only the edited reminder and rolls back its snapshot when persistence fails.</summary>
    public static bool TrySave(UserSettings settings, string key, ReminderPreference proposed, Func<bool> save)
    {
        // Whether the key existed decides the rollback: a failed save restores the old preference
        // or removes a newly added key.
        var hadPrevious = settings.Reminders.TryGetValue(key, out var previous);
        settings.Reminders[key] = proposed;
        var saved = false;
        try
        {
            return saved = save();
        }
        finally
        {
            if (!saved)
            {
                if (hadPrevious)
                {
                    settings.Reminders[key] = previous!;
                }
                else
                {
                    settings.Reminders.Remove(key);
                }
            }
        }
    }
}
