using System.Text;
using BelleVio.Own;
using BelleVio.Own.App;

namespace BelleVio.Tests;

public class BossFeedTests
{
    static readonly BossFeedCatalog Catalog = BossFeedCatalog.Load(Path.Combine(AppContext.BaseDirectory, "data", "boss-feed.json"));
    static readonly DateTimeOffset Fetched = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The triple-$ raw string interpolates only inside {{{ }}}, so the JSON braces stay literal.
    /// </summary>
    static byte[] Feed(DateTimeOffset serverNow, string kills) =>
        Encoding.UTF8.GetBytes($$$"""{"ok":true,"now":{{{serverNow.ToUnixTimeSeconds()}}},"kills":{{{{kills}}}}}""");

    static string Row(string boss, string status, DateTimeOffset killed, DateTimeOffset next) =>
        $$"""
        "{{boss}}":{"st":"{{status}}","t":{{killed.ToUnixTimeSeconds()}},"ns":{{next.ToUnixTimeSeconds()}},"est":0}
        """;

    /// <summary>
    /// The server clock runs skew ahead of the fetch time, and each boss died 60 minutes before its
    /// spawn.
    /// </summary>
    static BossFeedSnapshot Read(DateTimeOffset fetched, TimeSpan skew, DateTimeOffset spawn) =>
        BossFeedReader.Read(Feed(fetched + skew, Row("example-boss", "dead", spawn.AddMinutes(-60), spawn)), Catalog, "eu-example", fetched);

    [Fact]
    public void ADeadBossInTheFeedGivesTheLeadAlertOnceThenTheOneMinuteAlertInServerTime()
    {
        var skew = TimeSpan.FromMinutes(1);
        // The server reads Fetched + 60 s, and spawn is 302 s after that. The 300 s lead is due at
        // Fetched + 62 s server time, which is Fetched + 2 s locally, so the poll at + 3 s fires
        // it.
        var spawn = Fetched + skew + TimeSpan.FromSeconds(302);
        var snapshot = Read(Fetched, skew, spawn);
        var boss = Assert.Single(snapshot.Bosses);
        Assert.Equal(("example-boss", "Пример босса", "dead", spawn, false), (boss.Key, boss.Name, boss.State, boss.ExpectedAt, boss.Estimated));

        var settings = new UserSettings();
        var clock = new BossFeedAlerts(settings.BossFeedAlertStates);
        var delivered = new List<DueReminder>();
        Assert.True(ReminderPreferenceSave.PollFeed(settings, ref clock, snapshot, Fetched.AddSeconds(3), true, () => true, delivered.Add));
        var lead = Assert.Single(delivered);
        Assert.Equal((spawn, 300, "Ожидаемое появление · Пример босса"), (lead.StartsAt, lead.LeadSeconds, lead.Name));
        // A second poll does not repeat the lead alert. LeadHandled is what a restored clock
        // relies on.
        Assert.True(ReminderPreferenceSave.PollFeed(settings, ref clock, snapshot, Fetched.AddSeconds(4), true, () => true, delivered.Add));
        Assert.Single(delivered);
        Assert.True(Assert.Single(settings.BossFeedAlertStates).LeadHandled);

        // A later read, polled by a clock restored from the saved states as after a restart.
        var reread = Fetched.AddMinutes(4);
        clock = new BossFeedAlerts(settings.BossFeedAlertStates);
        // In server time this poll is 59 s before spawn. The one-minute alert is due and keeps the
        // lead alert's key.
        Assert.True(ReminderPreferenceSave.PollFeed(settings, ref clock, Read(reread, skew, spawn), spawn - skew - TimeSpan.FromSeconds(59), true, () => true, delivered.Add));
        Assert.Equal([300, 60], delivered.Select(due => due.LeadSeconds));
        Assert.Equal(lead.Key, delivered[1].Key);
    }

    [Fact]
    public void TheReaderSkipsUnknownBossesDropsSpawnsOfUpRowsAndRejectsBadClocks()
    {
        var spawn = Fetched.AddMinutes(5);
        // The unknown boss is skipped, and the "up" row keeps no expected spawn.
        var rows = Row("missing-boss", "dead", Fetched.AddMinutes(-55), spawn) + "," + Row("example-boss", "up", Fetched.AddMinutes(-55), spawn);
        var up = Assert.Single(BossFeedReader.Read(Feed(Fetched, rows), Catalog, "eu-example", Fetched).Bosses);
        Assert.Equal(("example-boss", "up", (DateTimeOffset?)null), (up.Key, up.State, up.ExpectedAt));

        // A server clock 300 s behind is accepted, and 301 s behind is rejected. A next spawn
        // earlier than the kill is rejected too.
        Assert.NotNull(BossFeedReader.Read(Feed(Fetched.AddMinutes(-5), rows), Catalog, "eu-example", Fetched));
        Assert.Throws<InvalidDataException>(() => BossFeedReader.Read(Feed(Fetched.AddSeconds(-301), rows), Catalog, "eu-example", Fetched));
        Assert.Throws<InvalidDataException>(() => BossFeedReader.Read(Feed(Fetched, Row("example-boss", "dead", Fetched.AddMinutes(-1), Fetched.AddMinutes(-2))), Catalog, "eu-example", Fetched));
    }

    [Fact]
    public void AStaleSnapshotStaysSilentAndAFailedSaveDeliversOnlyOnRetry()
    {
        var spawn = Fetched.AddSeconds(421);
        var clock = new BossFeedAlerts();
        // The snapshot is already 121 s old at the poll, so no alert fires even though the lead is
        // due, and no state is kept.
        Assert.Empty(clock.Poll(Read(Fetched, TimeSpan.Zero, spawn), Fetched.AddSeconds(121), true));
        Assert.Empty(clock.States);

        var settings = new UserSettings();
        var delivered = new List<DueReminder>();
        var fresh = Read(Fetched.AddSeconds(120), TimeSpan.Zero, spawn);
        // When saving the states fails, PollFeed returns false and delivers nothing. The alert
        // goes out only on a retry whose save succeeds.
        Assert.False(ReminderPreferenceSave.PollFeed(settings, ref clock, fresh, Fetched.AddSeconds(121), true, () => false, delivered.Add));
        Assert.Empty(delivered);
        Assert.Empty(settings.BossFeedAlertStates);
        Assert.True(ReminderPreferenceSave.PollFeed(settings, ref clock, fresh, Fetched.AddSeconds(122), true, () => true, delivered.Add));
        Assert.Equal((spawn, 300), (Assert.Single(delivered).StartsAt, delivered[0].LeadSeconds));

        // A ten-minute lead warns ten minutes ahead.
        var early = Read(Fetched, TimeSpan.Zero, Fetched.AddSeconds(602));
        // Spawn is 602 s after the fetch and the poll 3 s after it, so a 10-minute lead is due at
        // 600 s.
        Assert.Equal(600, Assert.Single(new BossFeedAlerts().Poll(early, Fetched.AddSeconds(3), true, 10)).LeadSeconds);
    }
}
