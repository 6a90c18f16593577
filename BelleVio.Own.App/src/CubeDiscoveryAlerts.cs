/*
 * Reads the discovery list of a cube-search snapshot and produces alert results and banner text.
 * Observe compares each discovery's sequence number with a stored high-water mark and ages it
 * against the caller's clock, remembering the latest accepted one in Last. Banner first asks
 * CubeSearchPresentation for a cube available now and falls back to Last. Describe and the
 * formatting helpers build the translated text.
 */
using BelleVio.Own.Cubes;

namespace BelleVio.Own.App;

// One-shot cube-discovery alert: sequence dedup, 30 s freshness, and 60 s banner display (pure, no UI thread).
internal sealed class CubeDiscoveryAlerts
{
    /// <summary>
    /// Highest sequence processed so far, including rejected discoveries; it is zero after Reset,
    /// so only positive sequences count as new.
    /// </summary>
    private long _highestSequence;
    public CubeDiscovery? Last { get; private set; }

    public void Reset()
    {
        _highestSequence = 0;
        Last = null;
    }

    public CubeDiscovery? Observe(CubeSearchSnapshot snapshot, DateTimeOffset now)
    {
        CubeDiscovery? fresh = null;
        // Ascending order makes the mark climb step by step and leaves fresh holding the
        // highest-sequence discovery that passes. Example: mark 5 with sequences 4, 6 and 7, where
        // 7 is 40 s old, skips 4, keeps 6, raises the mark to 7 while rejecting it, and returns 6.
        foreach (var discovery in snapshot.Discoveries.OrderBy(item => item.Sequence))
        {
            if (discovery.Sequence <= _highestSequence) continue;
            // The mark advances before the checks, so a stale, future-dated or non-finite
            // discovery is consumed and can never alert later.
            _highestSequence = discovery.Sequence;
            var age = now - discovery.At;
            if (!discovery.Position.IsFinite || discovery.At > now || age > TimeSpan.FromSeconds(30)) continue;
            fresh = discovery;
        }
        // Last keeps its previous value when nothing fresh arrived.
        if (fresh is not null) Last = fresh;
        return fresh;
    }

    public string? Banner(CubeSearchSnapshot snapshot, DateTimeOffset now)
    {
        var status = CubeSearchPresentation.Build(snapshot, now);
        // A cube listed as available now takes precedence over the remembered discovery.
        var live = status.Available.FirstOrDefault();
        if (live is not null) return Tr.F("КУБ #{0} · {1}", live.Id, NavigationOrCoordinates(status.Player, live.Position));
        var discovery = Last;
        // A future timestamp, or one more than 60 s old, gives no banner.
        if (discovery is null || discovery.At > now || now - discovery.At > TimeSpan.FromSeconds(60)) return null;
        return Describe(snapshot, discovery, now);
    }

    public static string Describe(CubeSearchSnapshot snapshot, CubeDiscovery discovery, DateTimeOffset now)
    {
        // The tracker's entry is used only while the snapshot still has the discovery's flow and
        // generation, so a cube with the same id from another flow or generation is ignored.
        var current = snapshot.Flow == discovery.Flow && snapshot.Generation == discovery.Generation
            ? snapshot.Cubes.FirstOrDefault(item => item.Id == discovery.Id) : null;
        var status = CubeSearchPresentation.Build(snapshot, now);
        var live = snapshot.Flow == discovery.Flow && snapshot.Generation == discovery.Generation &&
            status.Available.Any(item => item.Id == discovery.Id);
        var state = State(live, current);
        // A live cube gets navigation from the player to its tracked position; otherwise the
        // coordinates recorded at discovery are shown.
        return Tr.F("Куб замечен в {0:HH:mm:ss} · #{1} · {2}\n{3}", discovery.At.ToLocalTime(), discovery.Id,
            state,
            live ? NavigationOrCoordinates(status.Player, current!.Position) : Coordinates(discovery.Position));
    }

    /// <summary>Available while live; otherwise the tracker's state of an unavailable cube, or unconfirmed.</summary>
    internal static string State(bool live, TrackedCube? current) => live ? Tr.T("Доступен")
        : current is { Available: false } ? Tr.T(current.State)
        : Tr.T("Актуальная доступность не подтверждена");

    private static string NavigationOrCoordinates(CubePosition? player, CubePosition cube)
        => player is { } from
            ? Tr.F("{0} · {1:0} ед. · ΔZ {2:+0;-0;0}", Tr.T(CubeTracker.Direction(from, cube)), CubeTracker.Distance(from, cube), cube.Z - from.Z)
            : Coordinates(cube) + Tr.T(" · направление ожидает позицию персонажа");

    /// <summary>
    /// Each axis is shown with one decimal.
    /// </summary>
    internal static string Coordinates(CubePosition cube)
        => Tr.F("X {0:0.0} / Y {1:0.0} / Z {2:0.0}", cube.X, cube.Y, cube.Z);
}
