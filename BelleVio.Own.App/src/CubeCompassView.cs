/*
 * Draws the cube compass from the cached output of CubeCompassGeometry inside its fixed 112×96
 * frame. The layers are a tinted floor ellipse, the arrow's ground shadow, a dashed drop line from
 * the tip to the ground, the shaded arrow and direction labels. SetDirection is the only way state
 * changes: it recomputes the projected faces and shadow geometry and requests a redraw, and
 * OnRender only reads those results. The arrow is painted before or after the floor depending on
 * whether it points below the ground.
 */
using System.Windows;
using System.Windows.Media;

namespace BelleVio.Own.App;

internal sealed class CubeCompassView : FrameworkElement
{
    /// <summary>
    /// Null, or a direction without HasDirection, leaves nothing to point at, and Project then
    /// returns no faces.
    /// </summary>
    private CubeFlightDirection? _direction;
    /// <summary>
    /// Null whenever there are no faces, because Triangles returns null for an empty list.
    /// </summary>
    private Geometry? _shadow;
    private IReadOnlyList<CompassFace> _faces = [];
    private Color _tint = Color.FromRgb(224, 190, 121);
    /// <summary>
    /// When set, one label at the top replaces the four ground labels.
    /// </summary>
    private bool _cameraRelative;

    public CubeCompassView()
    {
        Width = CubeCompassGeometry.Width;
        Height = CubeCompassGeometry.Height;
        // Purely visual overlay that never takes mouse input.
        IsHitTestVisible = false;
    }

    public void SetDirection(CubeFlightDirection? direction, Color? tint = null, bool cameraRelative = false)
    {
        var nextTint = tint ?? Color.FromRgb(224, 190, 121);
        // Nothing is recomputed or redrawn when direction, tint and mode all equal the current
        // state; a null tint counts as the default (224, 190, 121).
        if (_direction == direction && _tint == nextTint && _cameraRelative == cameraRelative) return;
        _direction = direction;
        _tint = nextTint;
        _cameraRelative = cameraRelative;
        // Faces and shadow are computed once per change here, not on every render.
        _faces = CubeCompassGeometry.Project(direction);
        _shadow = Triangles(CubeCompassGeometry.Shadow(direction));
        InvalidateVisual();
    }

    private static readonly Geometry Floor = BuildFloor();
    // Near-black at ~47% reads as a soft shadow against both the card surface and the dark card background.
    private static readonly Brush ShadowBrush =
        Frozen(new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)));

    protected override void OnRender(DrawingContext context)
    {
        base.OnRender(context);
        // Non-null only with HasDirection, so the Below test, tip and drop line are skipped
        // otherwise.
        var direction = _direction is { HasDirection: true } known ? known : null;
        var below = direction is not null && CubeCompassGeometry.Below(direction);
        // A downward arrow is drawn before the floor, whose fill becomes more opaque in that case
        // (alpha 150 instead of 60) and so lies over it; otherwise the arrow is drawn last, on top
        // of everything.
        if (below) DrawArrow(context);
        // The floor is static and tinted only by the current direction colour.
        context.DrawGeometry(Frozen(new SolidColorBrush(Color.FromArgb(
            (byte)(below ? 150 : 60), _tint.R, _tint.G, _tint.B))), new Pen(DarkFantasyHud.Muted, 1), Floor);
        if (_shadow is not null)
            context.DrawGeometry(ShadowBrush, null, _shadow);
        var center = CubeCompassGeometry.Center;
        context.DrawEllipse(DarkFantasyHud.Ink, null, new Point(center.X, center.Y), 2, 1.2);
        if (direction is not null)
        {
            // The dashed line and the small ellipse mark where the tip's vertical meets the
            // ground.
            var tip = CubeCompassGeometry.Tip(direction);
            var ground = CubeCompassGeometry.TipGround(direction);
            var pen = Frozen(new Pen(Frozen(new SolidColorBrush(_tint)), 1.2) { DashStyle = new DashStyle([2, 1.5], 0) });
            context.DrawLine(pen, new Point(ground.X, ground.Y), new Point(tip.X, tip.Y));
            context.DrawEllipse(null, pen, new Point(ground.X, ground.Y), 3, 1.6);
        }
        if (!below) DrawArrow(context);
        if (_cameraRelative)
            Centered("▲ взгляд", new CompassPoint(CubeCompassGeometry.Center.X, 6), 9);
        else
        {
            // These sit just outside the unit floor circle; negative south is the far side from
            // the camera, so the first label appears at the top of the ellipse.
            Centered("С", CubeCompassGeometry.Ground(0, -1.3));
            Centered("Ю", CubeCompassGeometry.Ground(0, 1.25));
            Centered("З", CubeCompassGeometry.Ground(-1.25, 0));
            Centered("В", CubeCompassGeometry.Ground(1.25, 0));
        }
        // An empty face list means there was no direction, so a large dash marks the empty
        // compass.
        if (_faces.Count == 0) Centered("—", new CompassPoint(center.X, center.Y - 14), 22);

        // Text goes through Tr.T and is then centred on the point by shifting it by half its
        // measured width and height.
        void Centered(string value, CompassPoint at, double size = 10)
        {
            var text = new FormattedText(Tr.T(value), System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, DarkFantasyHud.Muted,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            context.DrawText(text, new Point(at.X - text.Width / 2, at.Y - text.Height / 2));
        }
    }

    private void DrawArrow(DrawingContext context)
    {
        // Faces come far-to-near from Project, so each fill covers those drawn before it.
        foreach (var face in _faces)
        {
            // Each channel is the tint scaled by face brightness and truncated: the default tint
            // (224, 190, 121) at brightness 0.5 gives (112, 95, 60).
            var brush = Frozen(new SolidColorBrush(Color.FromRgb(
                (byte)(_tint.R * face.Brightness), (byte)(_tint.G * face.Brightness),
                (byte)(_tint.B * face.Brightness))));
            // The 0.25-wide stroke in the fill colour extends each triangle slightly past its
            // edges, so adjacent triangles overlap.
            context.DrawGeometry(brush, new Pen(brush, 0.25), Triangles([face]));
        }
    }

    private static Geometry? Triangles(IReadOnlyList<CompassFace> faces)
    {
        // Returning null lets OnRender skip the shadow draw entirely.
        if (faces.Count == 0) return null;
        var geometry = new StreamGeometry { FillRule = FillRule.Nonzero };
        using (var geometryContext = geometry.Open())
            foreach (var face in faces)
            {
                // Each face becomes its own closed, filled three-point figure.
                geometryContext.BeginFigure(new Point(face.A.X, face.A.Y), true, true);
                geometryContext.LineTo(new Point(face.B.X, face.B.Y), true, false);
                geometryContext.LineTo(new Point(face.C.X, face.C.Y), true, false);
            }
        geometry.Freeze();
        return geometry;
    }

    private static Geometry BuildFloor()
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // 48 points on the unit circle, starting at angle 0 with Ground(1, 0), form a closed
            // polygon that the perspective turns into a flat ellipse around Center.
            const int n = 48;
            var first = CubeCompassGeometry.Ground(1, 0);
            context.BeginFigure(new Point(first.X, first.Y), true, true);
            for (var i = 1; i < n; i++)
            {
                var a = i * Math.PI * 2 / n;
                var point = CubeCompassGeometry.Ground(Math.Cos(a), Math.Sin(a));
                context.LineTo(new Point(point.X, point.Y), true, true);
            }
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Freezes the brush, pen or geometry and returns the same instance, so it can be built inline
    /// inside draw calls.
    /// </summary>
    private static T Frozen<T>(T freezable) where T : System.Windows.Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
