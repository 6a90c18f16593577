/*
 * Covers the settings panel rules: parsing schedule text, keeping reminder drafts until their save
 * succeeds, and rolling back preference and calendar poll updates when the save fails. Each save
 * is passed in as a callback, so the tests make it return false or throw and then check what stays
 * in UserSettings.
 */
using BelleVio.Own;
using BelleVio.Own.App;

namespace BelleVio.Tests;

public class PanelRulesTests
{
    [Fact]
    public void SchedulesParseStrictlySortedAndWithoutDuplicates()
    {
        Assert.True(ScheduleInput.TryParse(" 18:30, 09:00,18:30 ", out var minutes));
        // Times become minutes of the day, sorted and with the repeat dropped: 09:00 is 540 and
        // 18:30 is 1110.
        Assert.Equal([540, 1110], minutes);
        Assert.True(ScheduleInput.TryParse("  ", out var none) && none.Length == 0);
        // Hours need two digits, and an empty entry between commas is refused.
        Assert.False(ScheduleInput.TryParse("9:00", out _));
        Assert.False(ScheduleInput.TryParse("09:00,,10:00", out _));
    }

    [Fact]
    public void DraftsStayUntilTheirSaveSucceeds()
    {
        var settings = new UserSettings();
        var initial = new CalendarReminderDraft(false, "5", "");
        // The draft's times differ from the initial values, so the draft is stored.
        ReminderDrafts.CaptureCalendar(settings, "rift", initial with { UtcTimes = "10:00" }, initial);
        Assert.True(settings.CalendarReminderDrafts.ContainsKey("rift"));

        Assert.False(ReminderDrafts.ApplyCalendar(settings, "rift", () => false));
        Assert.Equal("10:00", settings.CalendarReminderDrafts["rift"].UtcTimes);
        // The save callback already sees the draft removed, and it stays removed because this save
        // succeeds.
        Assert.True(ReminderDrafts.ApplyCalendar(settings, "rift", () => !settings.CalendarReminderDrafts.ContainsKey("rift")));
        Assert.Empty(settings.CalendarReminderDrafts);

        var boss = new BossReminderDraft("7", "Босс", "90", "5", true);
        ReminderDrafts.CaptureBoss(settings, boss, boss with { Name = "" });
        // A throwing save passes its exception on and leaves the boss draft in place.
        Assert.Throws<InvalidOperationException>(() => ReminderDrafts.ApplyBoss(settings, () => throw new InvalidOperationException()));
        Assert.Equal(boss, settings.BossReminderDraft);
        // Capturing a draft equal to the initial values clears it.
        ReminderDrafts.CaptureBoss(settings, boss, boss);
        Assert.Null(settings.BossReminderDraft);

        settings.CalendarReminderDrafts["huge"] = new(true, "5", new string('1', ReminderDrafts.MaximumTimesLength + 1));
        // Times longer than MaximumTimesLength make validation fail with IOException.
        Assert.Throws<IOException>(() => ReminderDrafts.ValidateForSave(settings));
    }

    [Fact]
    public void PreferencesAndPollsRollBackWhenTheSaveFails()
    {
        var settings = new UserSettings();
        // A failed save leaves no reminder behind.
        Assert.False(ReminderPreferenceSave.TrySave(settings, "rift", new(true, 5, [600]), () => false));
        Assert.Empty(settings.Reminders);
        Assert.True(ReminderPreferenceSave.TrySave(settings, "rift", new(true, 5, [600]), () => true));
        Assert.True(ReminderPreferenceSave.TrySaveAlert(settings, "rift", false, 10, () => true));
        // The alert save changes only the enabled flag and the lead time; the 600 minutes from the
        // earlier save remain.
        Assert.Equal((false, 10, "600"), (settings.Reminders["rift"].Enabled, settings.Reminders["rift"].LeadMinutes, string.Join(",", settings.Reminders["rift"].UtcMinutesOfDay)));
        // A lead of 31 minutes is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => ReminderPreferenceSave.TrySaveAlert(settings, "rift", true, 31, () => true));

        var clock = new ReminderClock([new ReminderRule("rift", "Разлом", [600], Enabled: true)], "расписание");
        // The rule fires at 600 minutes, which is 10:00 UTC, and the poll runs just under five
        // minutes before it.
        var signal = new DateTimeOffset(2026, 3, 1, 9, 55, 1, TimeSpan.Zero);
        var delivered = new List<DueReminder>();
        // With a failing save nothing is delivered and no mark is kept, so the next poll one
        // second later still delivers the reminder.
        Assert.False(ReminderPreferenceSave.PollCalendar(settings, ref clock, signal, () => false, delivered.Add));
        Assert.Empty(delivered);
        Assert.Empty(settings.CalendarReminderMarks);
        Assert.True(ReminderPreferenceSave.PollCalendar(settings, ref clock, signal.AddSeconds(1), () => true, delivered.Add));
        Assert.Equal(300, Assert.Single(delivered).LeadSeconds);
        Assert.True(settings.CalendarReminderMarks.ContainsKey("rift"));
    }
}
