using BelleVio.Own;
using BelleVio.Own.App;
using BelleVio.Own.Network;
using BelleVio.Own.Telemetry;

namespace BelleVio.Tests;

public class CaptureRulesTests : TempFolder
{
    [Fact]
    public void OnlyTheNewestPublishedValueReachesTheUi()
    {
        var queued = new List<Action>();
        var applied = new List<int>();
        var publisher = new LatestValuePublisher<int>(queued.Add, applied.Add);

        // Two publishes before the queued action runs share one queued action, which applies only
        // the newest value (2).
        publisher.Publish(1);
        publisher.Publish(2);
        Assert.True(publisher.Pending);
        Assert.Single(queued);
        queued[0]();
        Assert.False(publisher.Pending);
        publisher.Publish(3);
        queued[1]();
        Assert.Equal([2, 3], applied);
    }

    [Fact]
    public void PresentMonRowsOfTheGameBecomeFramesPerSecond()
    {
        var csv = new PresentMonCsv();
        var frames = new PresentMonAccumulator();
        // The header, even with a BOM, is not a frame. Neither is another process's row or a row
        // missing msBetweenPresents.
        Assert.False(csv.Accept("\uFEFFApplication,ProcessID,SwapChainAddress,TimeInSeconds,msBetweenPresents", out _));
        Assert.False(csv.Accept("other.exe,7,0x10,1.0,16.6", out _));
        Assert.False(csv.Accept("AION2.exe,7,0x10,1.0", out _));
        // 60 presents about 16.667 ms apart give 60 frames per second.
        for (var index = 0; index < 60; index++)
        {
            Assert.True(csv.Accept($"AION2.exe,7,0x1F,{1 + index / 60.0:0.0000},\"{1000 / 60.0:0.000}\"", out var frame));
            frames.Accept(frame, 10);
        }

        Assert.Equal(60, frames.Read(10).FramesPerSecond!.Value, 1);
        // No rate comes back when the process set leaves out process 7, or when reading at 13
        // instead of 10.
        Assert.Null(frames.Read(10, new HashSet<int> { 8 }).FramesPerSecond);
        Assert.Null(frames.Read(13).FramesPerSecond);
    }

    [Fact]
    public void CaptureFeedbackNamesTheFirstMissingStage()
    {
        TransportStatus Status(long packets, long payload, long frames, long hits, long rejected) =>
            new(packets, payload, 1, 0, "", "", Frames: frames, Hits: hits, RejectedDamage: rejected, InboundPayloadBytes: payload);

        // Each case is missing a different first stage: no status yet, no packets, packets gone
        // stale, no frames, or frames without recognised hits.
        Assert.Equal(("Подключение к AION 2", false), Brief(CaptureFeedback.Read(null, TimeSpan.Zero, TimeSpan.Zero)));
        Assert.Equal(("Нет трафика игры", true), Brief(CaptureFeedback.Read(Status(0, 0, 0, 0, 0), TimeSpan.FromSeconds(10), TimeSpan.Zero)));
        Assert.Equal(("Нет новых пакетов", true), Brief(CaptureFeedback.Read(Status(5, 5, 1, 1, 0), TimeSpan.FromMinutes(1), TimeSpan.FromSeconds(10))));
        Assert.Equal(("Формат сообщений не распознан", true), Brief(CaptureFeedback.Read(Status(5, 5, 0, 0, 0), TimeSpan.FromSeconds(10), TimeSpan.Zero)));
        Assert.Equal(("Данные есть, урон не распознан", true), Brief(CaptureFeedback.Read(Status(5, 5, 3, 0, 2), TimeSpan.FromSeconds(10), TimeSpan.Zero)));

        static (string, bool) Brief((string Headline, string Detail, bool Warning) feedback) => (feedback.Headline, feedback.Warning);
    }

    [Fact]
    public void PlayerCacheRestoresTheSavedMapForAFreshDecoderOnly()
    {
        var path = Path.Combine(Folder, "players.json");
        var source = new CombatDecoder();
        source.Restore(210010, [new KnownActor(101, "Alice", CombatRole.Gladiator, true, 1001), new KnownActor(102, "Bryn")]);
        var saved = DateTimeOffset.UtcNow;
        PlayerCache.Save(path, source, saved);

        var fresh = new CombatDecoder();
        // A 9-minute-old cache is restored, and an 11-minute-old one is not.
        PlayerCache.Restore(path, fresh, saved.AddMinutes(9));
        Assert.Equal((210010, "Alice,Bryn"), (fresh.Map!.Value, string.Join(",", fresh.KnownPlayers.Select(player => player.Name).Order())));
        var stale = new CombatDecoder();
        PlayerCache.Restore(path, stale, saved.AddMinutes(11));
        Assert.Null(stale.Map);
        File.WriteAllText(path, "{ broken");
        // A broken file leaves the decoder as it was, without throwing.
        PlayerCache.Restore(path, stale, saved);
        Assert.Empty(stale.KnownPlayers);
    }
}
