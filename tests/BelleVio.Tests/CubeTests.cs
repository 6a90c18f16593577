/*
 * Drives the cube search end to end. Frames written into a pcap go through CaptureIngress into a
 * CubeSearchSession, and the session's snapshot feeds the alert, notice, guidance and search
 * presentations. Other tests call CubeTracker, CubeDiscoveryAlerts, CameraHeading and
 * CubeFlightNavigation directly with hand-made events and positions. Snapshots are read at Now,
 * ten seconds after Wire.Start.
 */
using System.Buffers.Binary;
using System.Net;
using BelleVio.Own.App;
using BelleVio.Own.Cubes;
using BelleVio.Own.Network;

namespace BelleVio.Tests;

public class CubeTests : TempFolder
{
    static readonly DateTimeOffset Now = Wire.Start.AddSeconds(10);

    /// <summary>
    /// Packs the floats as consecutive 4-byte little-endian values.
    /// </summary>
    static byte[] Floats(params float[] values)
    {
        var bytes = new byte[values.Length * 4];
        for (var index = 0; index < values.Length; index++) BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(index * 4), values[index]);
        return bytes;
    }

    // The cube decoder reads the opcode bytes little-endian: 34 36 is a spawn (13876), 2A 38 a position (14378).
    static byte[] CubeSpawn(uint id, float x, float y, float z)
    {
        // The id as a varint, two zero bytes, a fixed 32-bit value, then the x, y and z floats.
        return Wire.Frame(0x3436, Wire.Varint(id), [0, 0], Wire.U32(1301199), Floats(x, y, z));
    }

    static byte[] PlayerAt(uint id, float x, float y, float z) => Wire.Frame(0x2A38, Wire.Varint(id), Wire.Varint(id), [1, 0], Floats(x, y, z));

    CubeSearchSnapshot Search(params (double At, byte[] Bytes)[] segments)
    {
        var server = new Peer(IPAddress.Parse("198.51.100.7"), 13328);
        var client = new Peer(IPAddress.Parse("192.0.2.20"), 50000);
        var flow = new FlowKey(client, server);
        // The session only takes the one client-to-server flow that the ingress also knows.
        var session = new CubeSearchSession([flow]);
        // The capture's ingress attributes each packet to its direction, as the live pump does.
        var ingress = new CaptureIngress([flow], Wire.Start);
        foreach (var packet in PcapFile.Read(Wire.Pcap(Path.Combine(Folder, "cubes.pcap"), segments)))
            ingress.Accept(packet, packet.Time, session.Accept);
        return session.Read(Now);
    }

    [Fact]
    public void ACubeInTheTrafficRaisesOneNoticeWithItsWayAndTheGuidePointsAtIt()
    {
        // The player stands at 1000, 1000, 50 and the cube at 1030, 960, 58. They are 30 and 40
        // apart on the ground, so 50 units, and the cube is 8 units higher.
        var snapshot = Search((1, PlayerAt(7, 1000, 1000, 50)), (2, CubeSpawn(42, 1030, 960, 58)));
        Assert.Equal((1, 1L), (snapshot.Discoveries.Count, snapshot.TotalFound));

        var alerts = new CubeDiscoveryAlerts();
        var discovery = alerts.Observe(snapshot, Now);
        Assert.Equal(42ul, discovery!.Id);
        // Observing the same snapshot again raises no new alert.
        Assert.Null(alerts.Observe(snapshot, Now));
        var notice = CubeNoticePresentation.Build(snapshot, discovery, Now);
        Assert.True(notice.CanNavigate);
        Assert.Equal("X 1030.0 / Y 960.0 / Z 58.0", notice.Coordinates);
        Assert.Equal("↗ СВ · 50 ед.", notice.Navigation);
        Assert.Equal("Выше на 8 ед.", notice.Detail);
        Assert.StartsWith("КУБ #42 · ↗ СВ · 50 ед.", alerts.Banner(snapshot, Now));

        var guide = CubeGuidancePresentation.Build(snapshot, Now)!;
        // 51 matches the full distance including height: the square root of 2500 plus 64 is about
        // 50.6.
        Assert.Equal((42ul, "51 ед. до куба", "Выше на 8 ед."), (guide.CubeId, guide.Distance, guide.Height));
        Assert.NotEmpty(CubeCompassGeometry.Project(guide.Flight));
        // Centred on a 1920 by 1080 screen, a 200 by 120 box starts at 860 and 480; the offset of
        // -100 lifts it to 380.
        Assert.Equal(new Box(860, 380, 200, 120), CubeGuidePlacement.Place(new Box(0, 0, 1920, 1080), 200, 120, 0, -100));
    }

    [Fact]
    public void ARemovedCubeTakesNoLaterEventsAndIsFoundOnlyOnce()
    {
        // 35 36 removes a cube (13877), here with reason 4; 3A 36 reports it opened (13882).
        var snapshot = Search((1, CubeSpawn(42, 1030, 960, 58)), (2, Wire.Frame(0x3536, Wire.Varint(42), [4])),
            (3, Wire.Frame(0x3A36, Wire.Varint(42), Wire.Varint(7))));
        // The open event that arrives after the removal is ignored, so the cube keeps its removed
        // state.
        Assert.Equal("Исчез / собран", Assert.Single(snapshot.Cubes).State);

        // A cube purged from the snapshot and seen again is no new find.
        var tracker = new CubeTracker();
        var spawn = new CubeEvent(CubeEventKind.Spawn, 42, new CubePosition(1, 2, 3), Now);
        Assert.True(tracker.Apply(spawn));
        tracker.Apply(spawn with { Kind = CubeEventKind.Removed, Reason = 4 });
        // 31 seconds after removal, the cube is purged from the snapshot.
        Assert.Empty(tracker.Snapshot(Now.AddSeconds(31)));
        // The tracker still remembers id 42, so the later spawn is no new find and TotalFound
        // stays 1.
        Assert.False(tracker.Apply(spawn with { At = Now.AddSeconds(40) }));
        Assert.Equal(1, tracker.TotalFound);
    }

    [Fact]
    public void OldOrRepeatedDiscoveriesDoNotAlertAndTheBannerFadesAfterAMinute()
    {
        var cube = new TrackedCube(5, new CubePosition(10, 10, 0), Now, "Открыт", false, Now);
        CubeSearchSnapshot At(params CubeDiscovery[] discoveries) => CubeSearchSnapshot.Empty with { Cubes = [cube], Discoveries = discoveries };
        var alerts = new CubeDiscoveryAlerts();
        // A discovery that is 31 seconds old raises no alert.
        Assert.Null(alerts.Observe(At(new CubeDiscovery(1, Now.AddSeconds(-31), cube.Position, 5, null, 0)), Now));
        // Discovery 1 has already been observed, so a fresh timestamp does not alert again.
        Assert.Null(alerts.Observe(At(new CubeDiscovery(1, Now, cube.Position, 5, null, 0)), Now));
        var fresh = At(new CubeDiscovery(2, Now, cube.Position, 5, null, 0));
        Assert.NotNull(alerts.Observe(fresh, Now));
        // The banner lasts 60 seconds and is gone at 61.
        Assert.Contains("Открыт", alerts.Banner(fresh, Now.AddSeconds(60)));
        Assert.Null(alerts.Banner(fresh, Now.AddSeconds(61)));
        // The empty snapshot carries no player position, so the notice offers no navigation.
        Assert.False(CubeNoticePresentation.Build(fresh, alerts.Last!, Now).CanNavigate);
        // Reset forgets the discoveries already alerted, so discovery 2 alerts again.
        alerts.Reset();
        Assert.NotNull(alerts.Observe(fresh, Now));
    }

    [Fact]
    public void AStaleOrMissingPositionGivesNoDirection()
    {
        var cube = new TrackedCube(5, new CubePosition(10, 10, 0), Now, "Доступен", true, Now);
        var snapshot = CubeSearchSnapshot.Empty with { Cubes = [cube], PlayerDetected = true, Player = new CubePosition(0, 0, 0) };
        // A player fix three minutes old gives no nearest cube at all.
        Assert.Null(CubeSearchPresentation.Build(snapshot with { PlayerAt = Now.AddMinutes(-3) }, Now).Nearest);
        // Without a PlayerAt time, the guide asks for the character's position instead of a
        // distance.
        Assert.Equal("Нужна позиция персонажа", CubeGuidancePresentation.Build(snapshot, Now)!.Distance);
        // A fix 11 seconds old is flagged stale but still yields the nearest cube; one 5 seconds
        // old is fresh.
        var aging = CubeSearchPresentation.Build(snapshot with { PlayerAt = Now.AddSeconds(-11) }, Now);
        Assert.True(aging is { PlayerStale: true, Nearest.Id: 5 });
        Assert.False(CubeSearchPresentation.Build(snapshot with { PlayerAt = Now.AddSeconds(-5) }, Now).PlayerStale);
    }

    [Fact]
    public void TheCameraTurnsTheGuideOnceNorthIsAnchoredAndAFullTurnMeasured()
    {
        var camera = new CameraHeading();
        camera.StartCalibration();
        Assert.True(camera.Calibrating);
        // 150 counts is not a full turn, so calibration ends without a result.
        camera.Move(150, 0);
        Assert.Null(camera.FinishCalibration());
        camera.StartCalibration();
        camera.Move(3000, 0);
        // 3000 plus 600 counts make the full turn, which gives 10 counts per degree.
        camera.Move(600, 0);
        // No yaw is reported while calibration is still running.
        Assert.Null(camera.Yaw(0.1));
        Assert.Equal(0.1, camera.FinishCalibration()!.Value, 6);
        Assert.False(camera.Calibrating);
        camera.Move(-100, 0.1);
        // At 10 counts per degree, -100 counts move the yaw 10 degrees back, so 0 wraps to 350.
        Assert.Equal(350, camera.Yaw(0.1)!.Value, 6);

        // A cube due north, seen with the camera turned east, lies a quarter turn to the left.
        var north = new CubeFlightDirection(1, 0, 0, -1, 10, 10, 0, 0, new FlightRotation(0, 0, 0, 1));
        var turn = CubeFlightNavigation.Turn(CubeFlightNavigation.RelativeTo(north, 90));
        Assert.Equal(-90, turn, 6);
        Assert.Equal("Прохладно — поверните влево", CubeGuidancePresentation.Heat(turn));
        // A small turn of 10 degrees reads as hot, straight ahead.
        Assert.Equal("Горячо — куб прямо по курсу", CubeGuidancePresentation.Heat(10));
    }
}
