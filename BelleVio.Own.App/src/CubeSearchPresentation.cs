/*
 * Turns a cube search snapshot into what the UI shows. Build accepts the player position only when
 * it is fresh and keeps only recent, available cubes. It orders the cubes by distance from the
 * player when a position exists, otherwise newest first. It then picks one of four status messages
 * from whether any cubes remain and whether a position was accepted.
 */
using BelleVio.Own.Cubes;

namespace BelleVio.Own.App;

internal static class CubeSearchPresentation
{
    public static CubeSearchDisplay Build(CubeSearchSnapshot snapshot, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The position counts only if its time is not in the future, is at most two minutes old,
        // was detected and is finite: 90 seconds old passes, 150 does not.
        var player = snapshot.PlayerAt is { } playerAt &&
            playerAt <= now &&
            now - playerAt <= TimeSpan.FromMinutes(2) &&
            snapshot.PlayerDetected &&
            snapshot.Player is { IsFinite: true } value ? value : (CubePosition?)null;
        // A cube must be available, finite and updated within twenty minutes.
        var availableCubes = snapshot.Cubes.Where(cube => cube.Available &&
            cube.Position.IsFinite &&
            now - cube.UpdatedAt <= TimeSpan.FromMinutes(20));
        // Sorting by Id breaks ties in distance or time, so the order stays stable between calls.
        var cubes = player is { } origin
            ? availableCubes
                .OrderBy(cube => CubeTracker.Distance(origin, cube.Position))
                .ThenBy(static cube => cube.Id)
                .ToArray()
            : availableCubes
                .OrderByDescending(static cube => cube.UpdatedAt)
                .ThenBy(static cube => cube.Id)
                .ToArray();
        // Nearest stays null without a position, because then the first cube is only the newest
        // one. PlayerAt is non-null here, since a player position requires it.
        return new CubeSearchDisplay(player, cubes, player is null ? null : cubes.FirstOrDefault())
        {
            PlayerAgeSeconds = player is null ? 0 : (now - snapshot.PlayerAt!.Value).TotalSeconds,
            Status = cubes.Length == 0
                ? snapshot.TotalFound > 0
                    ? "Кубы ранее обнаруживались, но сейчас доступных отметок нет. Ожидание нового куба от сервера."
                    : "Игровые сообщения поступают. Кубы пока не обнаружены: подойдите к известному кубу. Совместимость с этим сервером ещё не подтверждена."
                : player is null
                    ? "Доступные кубы есть в списке ниже. Ожидание свежей позиции персонажа для расчёта направления и расстояния."
                    : "Поиск включён. Направление и расстояние рассчитаны по последней известной позиции персонажа."
        };
    }
}

/// <summary>The cube search as the UI shows it: the fresh player position, the available cubes and the nearest one.</summary>
internal sealed record CubeSearchDisplay(CubePosition? Player, TrackedCube[] Available, TrackedCube? Nearest)
{
    /// <summary>
    /// Stays zero when there is no player position, so PlayerStale is then false.
    /// </summary>
    public double PlayerAgeSeconds { get; init; }
    public string Status { get; init; } = "";
    /// <summary>A position older than ten seconds still guides, with a prompt to stop for a fresh one.</summary>
    public bool PlayerStale => PlayerAgeSeconds > 10;
}
