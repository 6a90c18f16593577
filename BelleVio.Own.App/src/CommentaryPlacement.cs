/*
 * Finds where to put a commentary box of at most 620 by 200 inside a panel. The box is centred a
 * little below the panel's middle and kept off an optional guide rectangle. Without a usable
 * guide, or when the centred box already clears the guide plus a 12-unit margin, that box is
 * returned. Otherwise it tries the bands below, above, right and left of the blocked area at full
 * size. Failing that, it shrinks the box to the band allowing the largest scale, and as a last
 * resort returns the overlapping centred box.
 */
namespace BelleVio.Own.App;

public static class CommentaryPlacement
{
    public static Box Build(Box area, double contentHeight, Box? guide = null)
    {
        // Большие плашки AION 2 не должны прижиматься к краю панели.
        double sideInset = Math.Min(16d, Math.Max(0d, (area.Width - 1d) / 2d));
        double verticalInset = Math.Min(16d, Math.Max(0d, (area.Height - 1d) / 2d));
        var inside = new Box(
            area.Left + sideInset, area.Top + verticalInset,
            area.Width - sideInset * 2d, area.Height - verticalInset * 2d);
        double width = Math.Min(620d, inside.Width);
        // Content height is clamped to 80–200, a non-positive or non-finite height counts as 200,
        // and the result never exceeds the inner height.
        double height = Math.Min(inside.Height,
            Math.Clamp(double.IsFinite(contentHeight) && contentHeight > 0d ? contentHeight : 200d,
                80d, 200d));
        double centerX = area.Left + area.Width / 2d;
        // The preferred centre sits 28 units below the panel's middle.
        double centerY = area.Top + area.Height / 2d + 28d;

        // Clips a requested band to the inner area, giving zero width or height when the band lies
        // outside it.
        Box Region(double left, double top, double right, double bottom)
        {
            left = Math.Max(inside.Left, left);
            top = Math.Max(inside.Top, top);
            return new Box(left, top, Math.Max(0d, Math.Min(inside.Right, right) - left),
                Math.Max(0d, Math.Min(inside.Bottom, bottom) - top));
        }

        // Centres the box on the preferred point, then clamps it into the region; callers pass
        // sizes no larger than the region.
        Box Place(Box region, double regionWidth, double regionHeight) => new(
            Math.Clamp(centerX - regionWidth / 2d, region.Left, region.Right - regionWidth),
            Math.Clamp(centerY - regionHeight / 2d, region.Top, region.Bottom - regionHeight),
            regionWidth, regionHeight);

        // Returns the squared distance to the preferred point; it is only compared, so no square
        // root is needed.
        double Distance(Box box)
        {
            double x = box.Left + box.Width / 2d - centerX;
            double y = box.Top + box.Height / 2d - centerY;
            return x * x + y * y;
        }

        var candidate = Place(inside, width, height);
        if (!guide.HasValue || guide.Value.Width <= 0d || guide.Value.Height <= 0d
            || !double.IsFinite(guide.Value.Left) || !double.IsFinite(guide.Value.Top)
            || !double.IsFinite(guide.Value.Right) || !double.IsFinite(guide.Value.Bottom))
        {
            return candidate;
        }

        var blocked = new Box(guide.Value.Left - 12d, guide.Value.Top - 12d,
            guide.Value.Width + 24d, guide.Value.Height + 24d);
        if (!Intersects(candidate, blocked)) return candidate;

        // With strict comparisons below, a tie keeps the earlier band in this order: below, above,
        // right, left.
        var regions = new[]
        {
            Region(inside.Left, blocked.Bottom, inside.Right, inside.Bottom),
            Region(inside.Left, inside.Top, inside.Right, blocked.Top),
            Region(blocked.Right, inside.Top, inside.Right, inside.Bottom),
            Region(inside.Left, inside.Top, blocked.Left, inside.Bottom)
        };
        Box? fit = null;
        var fitDistance = double.PositiveInfinity;
        foreach (var region in regions)
        {
            // Only bands that hold the full-size box count here, and the one nearest the preferred
            // point wins.
            if (region.Width < width || region.Height < height) continue;
            var placed = Place(region, width, height);
            var distance = Distance(placed);
            if (distance < fitDistance) (fit, fitDistance) = (placed, distance);
        }
        if (fit.HasValue) return fit.Value;

        // Pass 0 skips bands shorter than 80, or than the box if it is shorter; pass 1 accepts any
        // non-empty band. The box shrinks to fit, the largest smaller-side ratio wins, and
        // distance breaks ties.
        for (var pass = 0; pass < 2; pass++)
        {
            Box? bestBox = null;
            var bestScale = -1d;
            fitDistance = double.PositiveInfinity;
            foreach (var region in regions)
            {
                if (region.Width <= 0d || region.Height <= 0d || pass == 0 && region.Height < Math.Min(80d, height)) continue;
                var fitted = Place(region, Math.Min(width, region.Width), Math.Min(height, region.Height));
                var scale = Math.Min(fitted.Width / width, fitted.Height / height);
                var distance = Distance(fitted);
                if (scale > bestScale || scale == bestScale && distance < fitDistance)
                    (bestBox, bestScale, fitDistance) = (fitted, scale, distance);
            }
            if (bestBox is { } best) return best;
        }
        // Reached only when every band is empty, so the result overlaps the guide.
        return candidate;
    }

    private static bool Intersects(Box a, Box b)
        => a.Left < b.Right && a.Right > b.Left && a.Top < b.Bottom && a.Bottom > b.Top;
}
