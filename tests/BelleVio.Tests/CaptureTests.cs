/*
 * Checks capture decoding end to end. CombatPcap reads a synthetic pcap built by Wire, while the
 * other tests feed TcpDelivery values straight into a CombatDecoder and call Finish to close
 * whatever is still open. The checks cover the finished fight's totals, recovery after junk bytes,
 * expansion of an LZ4 bundle and the rules that end encounters. Every delivery uses one loopback
 * flow, and the delivery marked first opens the stream.
 */
using System.Net;
using BelleVio.Own;
using BelleVio.Own.Network;

namespace BelleVio.Tests;

public class CaptureTests : TempFolder
{
    static readonly FlowKey Flow = new(new Peer(IPAddress.Loopback, 13328), new Peer(IPAddress.Loopback, 50000));

    /// <summary>
    /// Builds a delivery on the shared flow, stamped at Wire.Start plus the given seconds; the
    /// first flag fills both of its slots.
    /// </summary>
    static TcpDelivery Delivery(double at, byte[] bytes, bool first = false) =>
        new(1, Flow, 0, Wire.Start.AddSeconds(at), first, bytes, first);

    /// <summary>
    /// Runs once for each pcap link-layer type: 1 is Ethernet and 101 is raw IP. Both framings must
    /// decode to the same fight.
    /// </summary>
    [Theory]
    [InlineData(1)]
    [InlineData(101)]
    public void PcapDecodesTheFinishedFightWithItsParticipantsCriticalHitAndHeal(int link)
    {
        var capture = CombatPcap.Read(Wire.Pcap(Path.Combine(Folder, "fight.pcap"), Wire.Fight(), link));

        var fight = Assert.Single(capture.Fights!);
        Assert.Equal(EncounterEndReason.TargetsDefeated, fight.Encounter!.EndReason);
        var target = Assert.Single(fight.Encounter.Targets);
        Assert.True(target.Killed);
        // A spawn without a name carries the form the app replaces with the catalogue name.
        Assert.Equal("NPC #" + Wire.NpcId, target.Target.Name);
        var view = capture.Combat;
        // 5400 damage over 3 seconds gives the 1800 DPS checked below. Participants come ordered
        // by damage, so 102 with 3400 is ahead of 101 with 2000.
        Assert.Equal(TimeSpan.FromSeconds(3), view.Elapsed);
        Assert.Equal(5400m, view.Damage);
        Assert.Equal(1800m, view.Dps);
        Assert.Equal([(102ul, 3400m, 1), (101ul, 2000m, 0)], view.Participants.Select(p => (p.Key, p.Damage, p.CriticalHits)));
        Assert.Equal(CombatRole.Cleric, view.Participants[0].Role);
        Assert.True(view.Participants[1] is { Name: "Alice", IsOwn: true, Role: CombatRole.Gladiator, Hits: 2 });
        var healer = Assert.Single(view.Healing!.Participants);
        // The only healer holds the whole 100 percent share.
        Assert.Equal((102ul, 900m, 1, 100m), (healer.Key, healer.Healing, healer.Ticks, healer.Share));
        Assert.False(view.Complete);
        Assert.Equal((3, 1, 0), (capture.Hits, capture.Heals, capture.Resyncs));
    }

    [Fact]
    public void GarbageBetweenFramesIsResynchronisedAsAProblem()
    {
        var decoder = new CombatDecoder();
        decoder.Accept(Delivery(1, Wire.Fight()[1].Bytes, first: true));
        // The leading zero byte breaks framing once, but the rest still decodes. Damage is the
        // fight's 5400 plus the appended hit of 50, which gives 5450 over four hits.
        decoder.Accept(Delivery(2, [0x00, .. Wire.Fight()[2].Bytes, .. Wire.Hits(Wire.HitRecord(Wire.Npc, Wire.Own, 11_020_001, 50))]));

        var view = decoder.Finish();
        Assert.Equal((1, 4), (decoder.Resyncs, decoder.Hits));
        Assert.Equal(5450m, view.Damage);
        Assert.Contains("Некорректная длина сетевого кадра", view.Problems);
    }

    [Fact]
    public void LiteralLz4BundleExpandsIntoItsFrames()
    {
        byte[] inner = [.. Wire.Fight()[2].Bytes, .. Wire.Fight()[3].Bytes];
        // An LZ4 block made of one literal run. Token 0xF0 means 15 or more literals and no match,
        // and the next byte adds the rest, so this only holds while the inner frames stay under
        // 270 bytes.
        byte[] block = [0xF0, (byte)(inner.Length - 15), .. inner];
        // The uncompressed length as four little-endian bytes; only the first byte is non-zero
        // because the inner frames fit in one byte.
        byte[] size = [(byte)inner.Length, 0, 0, 0];
        var decoder = new CombatDecoder();

        decoder.Accept(Delivery(3, Wire.Frame(0xFFFF, size, block), first: true));

        var view = decoder.Finish();
        // Frames counts the bundle frame and its two inner frames, which makes 3.
        Assert.Equal((1, 0, 2, 1, 3), (decoder.Bundles, decoder.BadBundles, decoder.Hits, decoder.Heals, decoder.Frames));
        Assert.Equal((4200m, 900m), (view.Damage, view.Healing!.Total));
    }

    [Fact]
    public void FightsCloseWhenAllTargetsFallAndAfterTheIdleTimeout()
    {
        var decoder = new CombatDecoder();
        var ended = new List<CombatView>();
        decoder.EncounterEnded += ended.Add;
        var fight = Wire.Fight();
        byte[] other = Wire.Hits(Wire.HitRecord(400, Wire.Own, 11_020_001, 100));
        decoder.Accept(Delivery(1, fight[0].Bytes, first: true));
        decoder.Accept(Delivery(2, fight[1].Bytes));
        decoder.Accept(Delivery(5, fight[4].Bytes));
        // Hits on another target, 13 seconds apart. The gap after the hit at 20 seconds exceeds
        // the idle timeout, so that encounter ends by inactivity and is stamped at 20 seconds.
        // Finish then stops the encounter opened at 33 seconds.
        decoder.Accept(Delivery(20, other));
        decoder.Accept(Delivery(33, other));
        decoder.Finish();

        Assert.Equal([EncounterEndReason.TargetsDefeated, EncounterEndReason.Inactivity, EncounterEndReason.Stopped],
            ended.Select(view => view.Encounter!.EndReason));
        Assert.Equal([1200m, 100m, 100m], ended.Select(view => view.Damage));
        Assert.Equal(Wire.Start.AddSeconds(20), ended[1].Finished);
    }
}
