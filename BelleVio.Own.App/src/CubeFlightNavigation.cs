/*
 * Turns a cube search snapshot into a 3D pointer from the player toward the nearest cube. Build
 * measures the offset, RelativeTo restates it against the camera heading, and Turn reads a
 * left/right angle from the result. Each step also rebuilds the orientation quaternion.
 */
using System;
using BelleVio.Own.Cubes;

namespace BelleVio.Own.App;

internal sealed record CubeFlightDirection(
    ulong CubeId,
    double East,
    double Up,
    double South,
    double HorizontalDistance,
    double DirectDistance,
    double HeightDifference,
    double ElevationDegrees,
    FlightRotation Rotation)
{
    public bool HasDirection => DirectDistance > 0.001;
}

internal readonly record struct FlightRotation(double X, double Y, double Z, double W);

internal static class CubeFlightNavigation
{
    public static CubeFlightDirection? Build(CubeSearchSnapshot snapshot, DateTimeOffset now)
    {
        if (snapshot.Error is not null) return null;
        var display = CubeSearchPresentation.Build(snapshot, now);
        if (display.Player is not { } player || display.Nearest is not { } cube || cube.UpdatedAt > now) return null;
        // Position X maps to east, Z to up and Y to south. For example, offsets east 3, south 4
        // and up 0 give horizontal 5, direct 5 and elevation 0°.
        var east = cube.Position.X - player.X;
        var up = cube.Position.Z - player.Z;
        var south = cube.Position.Y - player.Y;
        var horizontal = Math.Sqrt(east * east + south * south);
        var direct = Math.Sqrt(horizontal * horizontal + up * up);
        if (!double.IsFinite(direct)) return null;
        // This uses the same 0.001 cutoff as HasDirection, so a cube at the player's spot gets a
        // zero vector and the identity rotation.
        if (direct <= 0.001) return new(cube.Id, 0, 0, 0, horizontal, direct, up, 0, new(0, 0, 0, 1));
        var (unitEast, unitUp, unitSouth) = (east / direct, up / direct, south / direct);
        return new(cube.Id, unitEast, unitUp, unitSouth, horizontal, direct, up,
            Math.Atan2(up, horizontal) * 180d / Math.PI, Rotation(unitEast, unitUp, unitSouth));
    }

    /// <summary>
    /// Rotates only the horizontal part by the yaw. With yaw 90, a cube due east (east 1, forward
    /// 0) becomes right 0, ahead 1: straight ahead. Up, the distances and the elevation are kept.
    /// </summary>
    public static CubeFlightDirection RelativeTo(CubeFlightDirection flight, double cameraYawDegrees)
    {
        if (!flight.HasDirection) return flight;
        var radians = cameraYawDegrees * Math.PI / 180d;
        var forward = -flight.South;
        var right = flight.East * Math.Cos(radians) - forward * Math.Sin(radians);
        var ahead = forward * Math.Cos(radians) + flight.East * Math.Sin(radians);
        return flight with { East = right, South = -ahead, Rotation = Rotation(right, flight.Up, -ahead) };
    }

    /// <summary>
    /// Signed degrees from -180 to 180, where positive means to the right of the camera.
    /// </summary>
    public static double Turn(CubeFlightDirection relative) => Math.Atan2(relative.East, -relative.South) * 180d / Math.PI;

    /// <summary>
    /// Shortest-arc quaternion from the up axis (0,1,0) to the unit vector (east, up, south). Its
    /// vector part is their cross product and w is 1 plus their dot product. Straight down makes
    /// that near zero, so a half turn about X is returned.
    /// </summary>
    private static FlightRotation Rotation(double east, double up, double south)
    {
        var w = 1d + up;
        var length = Math.Sqrt(south * south + east * east + w * w);
        return length < 0.000_000_000_1 ? new(1, 0, 0, 0) : new(south / length, 0, -east / length, w / length);
    }
}
