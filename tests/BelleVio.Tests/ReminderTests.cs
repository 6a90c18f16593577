/*
 * Checks ReminderClock polling across midnight for a phase starting at 00:01. It is first
 * announced at 23:56:02, 298 seconds ahead, with a 300-second lead, and again with a 60-second
 * lead. Each lead is given once, even by a clock rebuilt from the first clock's marks.
 */
using BelleVio.Own;

namespace BelleVio.Tests;

public class ReminderTests
{
    [Fact]
    public void RemindersReachAcrossMidnightAndAreGivenOncePerPhase()
    {
        var clock = new ReminderClock([new ReminderRule("rift", "Разлом", [1], Enabled: true)], "расписание");
        var evening = new DateTimeOffset(2026, 3, 1, 23, 56, 2, TimeSpan.Zero);
        var starts = new DateTimeOffset(2026, 3, 2, 0, 1, 0, TimeSpan.Zero);

        var lead = Assert.Single(clock.Poll(evening));
        Assert.Equal((starts, 300, "расписание"), (lead.StartsAt, lead.LeadSeconds, lead.Source));
        // The rebuilt clock carries the marks, so a poll one second later repeats nothing.
        var restored = clock.WithMarks(clock.Marks, null);
        Assert.Empty(restored.Poll(evening.AddSeconds(1)));
        // 58 seconds before the start falls inside the 60-second lead; one second later nothing
        // comes, because that lead is already marked.
        var minute = Assert.Single(restored.Poll(starts.AddSeconds(-58)));
        Assert.Equal((starts, 60), (minute.StartsAt, minute.LeadSeconds));
        Assert.Empty(restored.Poll(starts.AddSeconds(-57)));
        Assert.Equal(starts, Assert.Single(new ReminderClock([new ReminderRule("rift", "Разлом", [1])]).Upcoming(evening)).StartsAt);

        // A ten-minute lead warns ten minutes ahead.
        var early = new ReminderClock([new ReminderRule("rift", "Разлом", [1], LeadMinutes: 10, Enabled: true)], "расписание");
        Assert.Equal(600, Assert.Single(early.Poll(starts.AddSeconds(-598))).LeadSeconds);
    }
}
