/*
 * Tracks cubes by id from a stream of events and keeps the player's last finite position. Apply
 * records spawns and sightings, moves known cubes through opening, opened and removed states, and
 * returns true only the first time an id appears after Reset. Snapshot purges entries that have
 * gone quiet and orders the rest for display. Distance and Direction are pure helpers that compare
 * a cube's position with the player's.
 */
namespace BelleVio.Own.Cubes;

public enum CubeEventKind
{
    Spawn,
    Visible,
    Opening,
    Opened,
    Removed,
    PlayerDetected,
    PlayerPosition,
}

public sealed record TrackedCube(ulong Id, CubePosition Position, DateTimeOffset SeenAt,
                                 string State, bool Available, DateTimeOffset UpdatedAt);

public sealed class CubeTracker
{
    private readonly Dictionary<ulong, TrackedCube> cubes = [];
    // Every id found since the last Reset, so a cube purged by Snapshot or the cap is not found twice.
    private readonly HashSet<ulong> found = [];
    public CubePosition? Player { get; private set; }
    public DateTimeOffset? PlayerAt { get; private set; }
    public long TotalFound => found.Count;

    public void Reset() { cubes.Clear(); found.Clear(); Player = null; PlayerAt = null; }

    /// <summary>Applied event; <c>true</c> when a never-seen cube is discovered.</summary>
    public bool Apply(CubeEvent ev)
    {
        // A non-finite player position is not stored and falls through to the code below.
        if (ev.Kind == CubeEventKind.PlayerPosition && ev.Position.IsFinite) { Player = ev.Position; PlayerAt = ev.At; return false; }
        if (ev.Kind is CubeEventKind.Visible or CubeEventKind.Spawn)
        {
            if (!ev.Position.IsFinite) return false;
            cubes.TryGetValue(ev.Id, out var previous);
            var isNew = found.Add(ev.Id);
            // SeenAt keeps the first sighting across repeated sightings, while state, availability
            // and UpdatedAt are reset each time.
            cubes[ev.Id] = new TrackedCube(ev.Id, ev.Position, previous?.SeenAt ?? ev.At, "Доступен", true, ev.At);
            // Past 512 entries the least recently updated cube is dropped; its id stays in found,
            // so seeing it again returns false.
            if (cubes.Count > 512) cubes.Remove(cubes.Values.MinBy(c => c.UpdatedAt)!.Id);
            return isNew;
        }
        // State events for ids that are not tracked are ignored.
        if (!cubes.TryGetValue(ev.Id, out var cube)) return false;
        cubes[ev.Id] = ev.Kind switch
        {
            CubeEventKind.Opening => cube with { State = "Открывают", UpdatedAt = ev.At },
            CubeEventKind.Opened => cube with { State = "Открыт", Available = false, UpdatedAt = ev.At },
            CubeEventKind.Removed => cube with { State = ev.Reason == 4 ? "Исчез / собран" : "Вне видимости",
                                                 Available = false, UpdatedAt = ev.At },
            _ => cube,
        };
        return false;
    }

    /// <summary>Fresh, distance-sorted snapshot with expired entries purged.</summary>
    public TrackedCube[] Snapshot(DateTimeOffset now)
    {
        // Drops anything untouched for over 20 minutes, and unavailable cubes after 30 seconds: a
        // cube opened at 12:00:00 is gone from a snapshot taken at 12:00:31.
        foreach (var stale in cubes.Values.Where(c => now - c.UpdatedAt > TimeSpan.FromMinutes(20)
                                                   || (!c.Available && now - c.UpdatedAt > TimeSpan.FromSeconds(30))).ToArray())
            cubes.Remove(stale.Id);
        // Available cubes come first. Within each group the nearest comes first when the player is
        // known; otherwise negated ticks put the most recently first-seen cube first.
        return cubes.Values.OrderByDescending(c => c.Available)
            .ThenBy(c => Player is { } player ? Distance(player, c.Position) : -c.SeenAt.UtcTicks).ToArray();
    }

    public static double Distance(CubePosition player, CubePosition cube)
        => Math.Sqrt(Math.Pow(cube.X - player.X, 2) + Math.Pow(cube.Y - player.Y, 2));

    /// <summary>Egocentric 45° sector: north = toward smaller Y, west = toward smaller X.</summary>
    public static string Direction(CubePosition player, CubePosition cube)
    {
        var dx = cube.X - player.X;
        var dy = cube.Y - player.Y;
        if (dx == 0 && dy == 0) return "• Здесь";
        // Atan2(dx, -dy) measures clockwise from north. For dx=10, dy=0 it gives 90°, which is
        // index 2, east.
        var bearing = (Math.Atan2(dx, -dy) * 180 / Math.PI + 360) % 360;
        string[] sectors = ["↑ С", "↗ СВ", "→ В", "↘ ЮВ", "↓ Ю", "↙ ЮЗ", "← З", "↖ СЗ"];
        // Rounding to the nearest sector and taking modulo 8 wraps 350° (7.78 rounds to 8) back to
        // north.
        return sectors[(int)Math.Round(bearing / 45) % 8];
    }
}
