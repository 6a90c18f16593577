using BelleVio.Own.Cubes;

namespace BelleVio.Own.App;

/// <summary>The texts of one cube notice; CanNavigate marks a direction and distance from a fresh position.</summary>
internal sealed record CubeNoticeContent(string Title, string Status, string FoundAt, string Navigation, string Detail,
    string Coordinates, bool CanNavigate);

internal static class CubeNoticePresentation
{
    /// <summary>A discovery with its current state and, while it is available and the player's position is fresh, the way to it.</summary>
    public static CubeNoticeContent Build(CubeSearchSnapshot snapshot, CubeDiscovery discovery, DateTimeOffset now)
    {
        var display = CubeSearchPresentation.Build(snapshot, now);
        // Cube ids are matched only within the same flow and generation.
        var sameSession = snapshot.Flow == discovery.Flow && snapshot.Generation == discovery.Generation;
        var live = sameSession ? display.Available.FirstOrDefault(cube => cube.Id == discovery.Id) : null;
        var current = sameSession ? snapshot.Cubes.FirstOrDefault(cube => cube.Id == discovery.Id) : null;
        var position = live?.Position ?? discovery.Position;
        var status = CubeDiscoveryAlerts.State(live is not null, current);
        var (navigation, detail) = live is not null && display.Player is { } player
            ? (Tr.F("{0} · {1:0} ед.", Tr.T(CubeTracker.Direction(player, position)), CubeTracker.Distance(player, position)),
                position.Z - player.Z is var height && Math.Abs(height) < 1 ? Tr.T("На вашей высоте")
                    : height > 0 ? Tr.F("Выше на {0:0} ед.", height) : Tr.F("Ниже на {0:0} ед.", -height))
            : (Tr.T("Направление ожидает позицию персонажа"), live is null ? "" : Tr.T("Остановитесь или приземлитесь, чтобы получить направление."));
        return new(Tr.F("Найден куб #{0}", discovery.Id), status, Tr.F("Замечен в {0:HH:mm:ss}", discovery.At.ToLocalTime()),
            navigation, detail, CubeDiscoveryAlerts.Coordinates(position),
            live is not null && display.Player is not null);
    }

    /// <summary>A sample notice for a made-up cube north-east of a made-up player.</summary>
    public static CubeNoticeContent Preview(DateTimeOffset now)
    {
        var cube = new TrackedCube(1, new CubePosition(1085, 915, 58), now, "Доступен", true, now);
        var snapshot = CubeSearchSnapshot.Empty with
        {
            Player = new CubePosition(1000, 1000, 50), PlayerAt = now, PlayerDetected = true, Cubes = [cube], TotalFound = 1,
        };
        return Build(snapshot, new CubeDiscovery(1, now, cube.Position, cube.Id, null, 0), now) with { Title = Tr.T("Пример уведомления о кубе") };
    }
}
