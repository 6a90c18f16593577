/*
 * Projects a small 3D arrow to 2D points for a 112×96 compass drawing, using a fixed camera raised
 * 38 degrees above the ground plane. The arrow is rotated by a flight-direction quaternion. A
 * 60-triangle mesh is built once and shared. Project rotates it, drops faces turned away from the
 * camera, shades the rest against one fixed light and sorts them far to near, while Shadow
 * flattens the same triangles onto Y = 0. Tip, TipGround, Ground and Below use the same rotation
 * and camera, so every point they return lines up with the projected faces.
 */
namespace BelleVio.Own.App;

internal sealed record CompassFace(CompassPoint A, CompassPoint B, CompassPoint C,
    double Brightness, double Depth);

// Pure projection of the outline model (no GPU, no external mesh asset).
internal static class CubeCompassGeometry
{
    public const double Width = 112d, Height = 96d;
    /// <summary>
    /// Screen maps the world origin exactly to (CenterX, CenterY): there the offset is (0,
    /// −3.4·sin, −3.4·cos), so cy = 0 and depth = 3.4.
    /// </summary>
    private const double CenterX = 56d, CenterY = 50d, Focal = 120d, Distance = 3.4;

    // The outline is stationary; only the tinted directional arrow rotates.
    private static readonly double Sin = Math.Sin(38d * Math.PI / 180d);
    private static readonly double Cos = Math.Cos(38d * Math.PI / 180d);
    private static readonly Vertex Camera = new(0, Distance * Sin, Distance * Cos);
    /// <summary>
    /// (2, 3, 1) divided by √14 has length 1, so its dot product with a unit normal is the cosine
    /// of the angle to the light.
    /// </summary>
    private static readonly Vertex Light = new(2 / Math.Sqrt(14), 3 / Math.Sqrt(14), 1 / Math.Sqrt(14));
    /// <summary>
    /// Built once when the type initialises; Project and Shadow read it and never change it.
    /// </summary>
    private static readonly (Vertex A, Vertex B, Vertex C)[] Mesh = BuildMesh();

    public static CompassPoint Center => new(CenterX, CenterY);
    /// <summary>
    /// Ground point with X = east and Z = south at height 0; Ground(0, 0) equals Center.
    /// </summary>
    public static CompassPoint Ground(double east, double south) => Screen(new Vertex(east, 0, south));

    /// <summary>
    /// (0, 1, 0) is the apex of the mesh, so this is where the rotated arrow tip lands on screen.
    /// </summary>
    public static CompassPoint Tip(CubeFlightDirection direction)
        => Screen(Rotate(new Vertex(0, 1, 0), direction.Rotation));

    public static CompassPoint TipGround(CubeFlightDirection direction)
    {
        var forward = Rotate(new Vertex(0, 1, 0), direction.Rotation);
        // Zeroing Y drops the tip straight down onto the ground plane; the view draws a dashed
        // line from this point to Tip.
        forward = forward with { Y = 0 };
        return Screen(forward);
    }

    /// <summary>
    /// True when the rotated tip lies below the ground; the small negative threshold keeps a level
    /// arrow, whose Y is 0 up to rounding, counted as above.
    /// </summary>
    public static bool Below(CubeFlightDirection direction)
        => Rotate(new Vertex(0, 1, 0), direction.Rotation).Y < -1e-9;

    public static IReadOnlyList<CompassFace> Project(CubeFlightDirection? direction)
    {
        // A null direction, or one without HasDirection, yields no faces.
        if (direction is not { HasDirection: true }) return [];
        var faces = new List<CompassFace>(Mesh.Length);
        foreach (var (a, b, c) in Mesh)
        {
            var A = Rotate(a, direction.Rotation);
            var B = Rotate(b, direction.Rotation);
            var C = Rotate(c, direction.Rotation);
            // Every mesh triangle is wound so this cross product points out of the solid; a face
            // is kept only if that normal points toward the camera, and zero-area triangles are
            // dropped before the later division by length.
            var normal = Vertex.Cross(B - A, C - A);
            var length = normal.Length;
            if (length <= 1e-12 || normal.Dot(Camera - A) <= 0) continue;
            // Brightness is 0.42 plus 0.8 times the cosine to the light, floored at zero: a face
            // turned straight at the light gives 1.22, clamped to 1, and one turned away gives
            // 0.42.
            var brightness = Math.Clamp(0.42 + 0.8 * Math.Max(0, normal.Dot(Light) / length), 0.25, 1);
            faces.Add(new CompassFace(Screen(A), Screen(B), Screen(C), brightness,
                -((A - Camera).Length + (B - Camera).Length + (C - Camera).Length) / 3));
        }
        // Depth is the negated mean corner distance, so ascending order lists the farthest face
        // first and drawing in list order paints near faces over far ones.
        return faces.OrderBy(face => face.Depth).ToArray();
    }

    public static IReadOnlyList<CompassFace> Shadow(CubeFlightDirection? direction)
    {
        if (direction is not { HasDirection: true }) return [];
        // Every triangle is flattened with no culling, so together they cover the arrow's
        // footprint on the ground; brightness and depth are left 0.
        return Mesh.Select(v =>
        {
            var P = Rotate(v.A, direction.Rotation); P = P with { Y = 0 };
            var Q = Rotate(v.B, direction.Rotation); Q = Q with { Y = 0 };
            var R = Rotate(v.C, direction.Rotation); R = R with { Y = 0 };
            return new CompassFace(Screen(P), Screen(Q), Screen(R), 0, 0);
        }).ToArray();
    }

    /// <summary>
    /// Each of the twelve segments adds five triangles: two for the shaft side, one for the shaft's
    /// bottom cap, one for the cone side up to the apex (0, 1, 0), and one for the cone's base cap
    /// at height 0.55. The result is an arrow of length 1 along +Y.
    /// </summary>
    private static (Vertex A, Vertex B, Vertex C)[] BuildMesh()
    {
        // Point on a circle of the given radius at the given height, with the angle measured in
        // the X–Z plane.
        static Vertex P(double angle, double radius, double height)
            => new(Math.Cos(angle) * radius, height, Math.Sin(angle) * radius);
        const int segments = 12;
        const double shaftRadius = 0.085, headRadius = 0.24, shaftHeight = 0.55, headBaseHeight = 0.55;
        var faces = new List<(Vertex, Vertex, Vertex)>(segments * 5);
        for (var i = 0; i < segments; i++)
        {
            var start = i * Math.PI * 2 / segments;
            var end = (i + 1) * Math.PI * 2 / segments;
            var a = P(start, shaftRadius, 0); var b = P(end, shaftRadius, 0);
            var c = P(start, shaftRadius, shaftHeight); var d = P(end, shaftRadius, shaftHeight);
            faces.Add((a, c, d)); faces.Add((a, d, b));
            faces.Add((new Vertex(0, 0, 0), a, b));
            var e = P(start, headRadius, headBaseHeight); var f = P(end, headRadius, headBaseHeight);
            faces.Add((e, new Vertex(0, 1, 0), f));
            faces.Add((new Vertex(0, headBaseHeight, 0), e, f));
        }
        return faces.ToArray();
    }

    /// <summary>
    /// The offset from the camera is expressed in the camera's tilted frame, where depth runs along
    /// the view toward the origin and cy is the upward part; both are divided by depth and scaled
    /// by Focal, with screen Y flipped.
    /// </summary>
    private static CompassPoint Screen(Vertex p)
    {
        var vector = p - Camera;
        var cy = vector.Y * Cos - vector.Z * Sin;
        var depth = -vector.Y * Sin - vector.Z * Cos;
        return new CompassPoint(CenterX + Focal * vector.X / depth, CenterY - Focal * cy / depth);
    }

    /// <summary>
    /// Rotation of a vector by a unit quaternion (W, X, Y, Z): with t = 2(u × p), the result is p +
    /// W·t + u × t.
    /// </summary>
    private static Vertex Rotate(Vertex p, FlightRotation q)
    {
        var u = new Vertex(q.X, q.Y, q.Z);
        var t = Vertex.Cross(u, p);
        t = new Vertex(2 * t.X, 2 * t.Y, 2 * t.Z);
        var cross = Vertex.Cross(u, t);
        return new Vertex(p.X + q.W * t.X + cross.X, p.Y + q.W * t.Y + cross.Y,
            p.Z + q.W * t.Z + cross.Z);
    }

    private readonly record struct Vertex(double X, double Y, double Z)
    {
        public static Vertex operator -(Vertex a, Vertex b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vertex Cross(Vertex a, Vertex b)
            => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public double Dot(Vertex b) => X * b.X + Y * b.Y + Z * b.Z;
        public double Length => Math.Sqrt(Dot(this));
    }
}
