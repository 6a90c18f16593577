/*
 * Builds the guidance text for the nearest cube from the search display and its flight direction:
 * distance, height and a hint. When a camera yaw is given, the compass hint is swapped for a
 * camera-relative direction and a turn angle, which Heat grades into hot/cold wording.
 * CubeGuidePlacement sizes and centres the notice box inside the game area.
 */
using System;
using BelleVio.Own.Cubes;

namespace BelleVio.Own.App;

internal sealed record CubeGuidanceDisplay(
    ulong CubeId,
    string Distance,
    string Height,
    string Hint,
    CubeFlightDirection? Flight,
    bool Stale = false,
    double? Turn = null);

internal static class CubeGuidancePresentation
{
    public static CubeGuidanceDisplay? Build(CubeSearchSnapshot snapshot, DateTimeOffset now, double? cameraYaw = null)
    {
        if (snapshot.Error is not null) return null;
        var display = CubeSearchPresentation.Build(snapshot, now);
        if (display.Available.Length == 0) return null;
        // When Nearest is null, flight below is also null, so Available[0] only feeds the
        // position-needed display. Otherwise this is the cube that flight points to.
        var cube = display.Nearest ?? display.Available[0];
        var flight = CubeFlightNavigation.Build(snapshot, now);
        if (flight is null) return new(cube.Id, Tr.T("Нужна позиция персонажа"), "", Tr.T("Остановитесь или приземлитесь, чтобы получить направление."), null);
        // The format +0;-0;0 always shows the sign: 12 gives "+12", -5 gives "-5" and 0 gives "0".
        var hint = Tr.F("{0} · наклон {1:+0;-0;0}°", Tr.T(CubeTracker.Direction(display.Player!.Value, cube.Position)), flight.ElevationDegrees);
        double? turn = null;
        if (cameraYaw is { } yaw && flight.HasDirection)
        {
            flight = CubeFlightNavigation.RelativeTo(flight, yaw);
            turn = CubeFlightNavigation.Turn(flight);
            hint = Tr.F("наклон {0:+0;-0;0}°", flight.ElevationDegrees);
        }
        if (display.PlayerStale) hint += "\n" + Tr.F("Позиция {0:0} с назад — остановитесь для уточнения", display.PlayerAgeSeconds);
        return new(cube.Id, Tr.F("{0:0} ед. до куба", flight.DirectDistance), Height(flight), hint, flight, display.PlayerStale, turn);
    }
    public static string Heat(double turn)
    {
        var amount = Math.Abs(turn);
        // Bands on the absolute angle are up to 15°, up to 45°, up to 110°, and beyond. For
        // example, -30 gives the warm, left-hand message.
        return amount <= 15 ? Tr.T("Горячо — куб прямо по курсу")
            : amount <= 45 ? Tr.T(turn > 0 ? "Тепло — чуть правее" : "Тепло — чуть левее")
            : amount <= 110 ? Tr.T(turn > 0 ? "Прохладно — поверните вправо" : "Прохладно — поверните влево") : Tr.T("Холодно — развернитесь");
    }
    /// <summary>
    /// A difference under 1 unit counts as the same height. Without a direction, the player is
    /// treated as being at the cube.
    /// </summary>
    public static string Height(CubeFlightDirection flight) => flight.HasDirection
        ? Math.Abs(flight.HeightDifference) < 1 ? Tr.T("На вашей высоте")
            : flight.HeightDifference > 0 ? Tr.F("Выше на {0:0} ед.", flight.HeightDifference)
            : Tr.F("Ниже на {0:0} ед.", -flight.HeightDifference)
        : Tr.T("Вы у куба");
}

internal static class CubeGuidePlacement
{
    /// <summary>
    /// Half the game width less 150, held between 120 and 440. For example, 1000 gives 350, 2000
    /// gives 440 and 400 gives 120.
    /// </summary>
    public static double NoticeWidth(double gameWidth) => Math.Min(440, Math.Max(120, gameWidth / 2 - 150));

    /// <summary>
    /// Centres the box, shifts it by the offsets (100 up by default), then clamps it inside the
    /// game area. For example, a 300×100 box in a 1000×800 area at 0,0 lands at 350, 250.
    /// </summary>
    public static Box Place(Box game, double width, double height, double offsetX = 0, double offsetY = -100)
    {
        if (!double.IsFinite(offsetX)) offsetX = 0;
        if (!double.IsFinite(offsetY)) offsetY = -100;
        width = Math.Min(Math.Max(1, width), game.Width);
        height = Math.Min(Math.Max(1, height), game.Height);
        var x = game.Left + (game.Width - width) / 2 + offsetX;
        var y = game.Top + (game.Height - height) / 2 + offsetY;
        return new(Math.Clamp(x, game.Left, game.Right - width), Math.Clamp(y, game.Top, game.Bottom - height), width, height);
    }
}
