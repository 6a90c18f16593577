/*
 * Replays fights without live capture from two sources. DemoBattle is advanced by clock time from
 * its start. EventReplay loads a JSON Lines log of actors, targets, hits, heals and an end record,
 * and is advanced by offset from the first timed event.
 */
using BelleVio.Own;
using BelleVio.Own.App;

namespace BelleVio.Tests;

public class PlaybackTests : TempFolder
{
    static readonly DateTimeOffset Start = new(2026, 5, 1, 18, 0, 0, TimeSpan.Zero);

    [Fact]
    public void TheDemoFightRunsItsThirtySecondsAndThenStaysFinished()
    {
        var demo = new DemoBattle(Start);
        // Ten seconds in, the demo is still running with its six participants, and the own
        // participant is shown as "Вы".
        var early = demo.Advance(Start.AddSeconds(10));
        Assert.Null(early.Finished);
        Assert.Equal(6, early.Participants.Count);
        Assert.True(early.Participants.Single(p => p.IsOwn).Name == "Вы" && early.Damage > 0 && early.Healing!.Total > 0);

        var end = demo.Advance(Start.AddSeconds(45));
        // The demo ends at 30 seconds, and the end stamp stays at 30 even when read at 45.
        Assert.Equal(Start.AddSeconds(30), end.Finished);
        // Advancing past the end adds no more damage.
        Assert.Equal(end.Damage, demo.Advance(Start.AddSeconds(60)).Damage);
        Assert.True(end.Damage > early.Damage);
    }

    [Fact]
    public async Task AJsonlLogReplaysInTimeOrderAndEndsItsFight()
    {
        var path = Path.Combine(Folder, "events.jsonl");
        File.WriteAllLines(path,
        [
            """{"kind":"actor","key":1,"name":"Alice","role":"Gladiator","own":true,"serverId":1001}""",
            """{"kind":"target","key":300,"npcId":210001,"name":"Страж","health":5000,"maximumHealth":5000}""",
            """{"kind":"hit","time":"2026-05-01T18:00:00Z","source":1,"target":300,"ability":11020001,"amount":1200}""",
            """{"kind":"heal","time":"2026-05-01T18:00:02Z","source":1,"target":1,"ability":17050001,"amount":300}""",
            """{"kind":"hit","time":"2026-05-01T18:00:04Z","source":1,"target":300,"ability":11020001,"amount":800,"critical":true}""",
            """{"kind":"end"}""",
        ]);
        var playback = await EventReplay.LoadAsync(path, CancellationToken.None);
        // The duration spans the timed events, from the first hit at 0 to the second hit at 4
        // seconds.
        Assert.Equal(TimeSpan.FromSeconds(4), playback.Duration);
        // At offset zero, only the first hit of 1200 has been applied.
        Assert.Equal(1200, playback.Advance(TimeSpan.Zero).Damage);
        Assert.False(playback.IsComplete);
        var done = playback.Advance(TimeSpan.FromSeconds(9));
        Assert.True(playback.IsComplete);
        // After the end record, the totals are 1200 plus 800 damage and 300 healing.
        Assert.Equal((2000m, 300m), (done.Damage, done.Healing!.Total));
        // Once the replay has advanced to 9 seconds, it cannot be moved back to an earlier offset.
        Assert.Throws<ArgumentException>(() => playback.Advance(TimeSpan.FromSeconds(1)));

        // A hit written after the end record makes the log invalid on load.
        File.AppendAllText(path, """{"kind":"hit","time":"2026-05-01T18:00:05Z","source":1,"target":300,"ability":1,"amount":5}""" + "\n");
        await Assert.ThrowsAsync<InvalidDataException>(() => EventReplay.LoadAsync(path, CancellationToken.None));
    }
}
