/*
 * Draws a phrase as a non-interactive WPF element in an embedded font, with a dark outline and a
 * drop shadow. SetPhrase stores the text, brush and clamped size, then invalidates layout.
 * MeasureOverride shrinks the font until the wrapped text fits the available height, then tries
 * the even line split from CommentaryTypography.Balance and keeps it only if it still fits.
 * Measure caches the formatted text and its outline geometry for OnRender, so nothing is drawn
 * before the first measure pass.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace BelleVio.Own.App;

internal sealed class CommentaryText : FrameworkElement
{
    private static readonly Typeface Typeface = new(new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Fonts/#BelleVio Sans"), FontStyles.Normal, FontWeight.FromOpenTypeWeight(650), FontStretches.Normal);
    /// <summary>
    /// The pen is frozen in the constructor, so it is shared by every render without change
    /// tracking.
    /// </summary>
    private readonly Pen _outline = new(new SolidColorBrush(Color.FromArgb(235, 14, 18, 22)), 1.8) { LineJoin = PenLineJoin.Round };
    private const double Padding = 8;
    private const double Leading = 1.23;
    private string _text = "";
    private Brush _ink = Brushes.White;
    private double _preferredSize = 36;
    private FormattedText? _formatted;
    private Geometry? _glyphs;

    public CommentaryText()
    {
        IsHitTestVisible = false;
        _outline.Freeze();
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        TextOptions.SetTextRenderingMode(this, TextRenderingMode.Grayscale);
        Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, Opacity = .72, BlurRadius = 7, ShadowDepth = 2 };
    }

    public void SetPhrase(string text, Brush ink, double fontSize)
    {
        _text = text;
        _ink = ink;
        // Keeps the size in 24 to 40, so 50 becomes 40, and a NaN or infinite size falls back to
        // 36.
        _preferredSize = double.IsFinite(fontSize) ? Math.Clamp(fontSize, 24, 40) : 36;
        InvalidateMeasure();
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size available)
    {
        // Reserve less than the full card so even worst-case latin/numeric fallback
        // cannot be clipped by rounding or glyph bearings.
        var width = Math.Max(1, double.IsFinite(available.Width) ? available.Width - Padding * 2 : 410);
        // Unbounded space falls back to 184 in height (and 410 in width above).
        var height = double.IsFinite(available.Height) ? Math.Max(1, available.Height - Padding * 2) : 184;
        var size = _preferredSize;
        while (true)
        {
            _formatted = Format(size, width);
            if (_formatted.Height <= height || size <= 1) break;
            // Steps down one unit at a time, so a clamped start of 40 tries 39, 38 and onward. The
            // loop stops at size 1 even if the text still overflows.
            size = size > 24 ? Math.Max(24, size - 1) : Math.Max(1, size - 1);
        }
        // Each candidate line is measured alone at the final size, with no width limit, so Balance
        // sees its true single-line width.
        var wrapped = CommentaryTypography.Balance(_text, width, line => new FormattedText(line, CultureInfo.GetCultureInfo("ru-RU"), FlowDirection.LeftToRight, Typeface, size, _ink, VisualTreeHelper.GetDpi(this).PixelsPerDip).WidthIncludingTrailingWhitespace);
        var balanced = Format(size, width, wrapped);
        // If the balanced lines are taller than the space, the greedy-wrapped layout from the loop
        // stays.
        if (balanced.Height <= height) _formatted = balanced;
        // The geometry uses the same origin as DrawText in OnRender, so the outline lines up with
        // the glyphs.
        _glyphs = _formatted.BuildGeometry(new Point(Padding, Padding));
        _glyphs.Freeze();
        // Desired size is the text's own extent plus padding, capped at the available area.
        return new Size(Math.Min(width + Padding * 2, _formatted.WidthIncludingTrailingWhitespace + Padding * 2), Math.Min(height + Padding * 2, _formatted.Height + Padding * 2));
    }

    private FormattedText Format(double size, double width, string? text = null) => new(text ?? _text, CultureInfo.GetCultureInfo("ru-RU"), FlowDirection.LeftToRight, Typeface, size, _ink, VisualTreeHelper.GetDpi(this).PixelsPerDip)
    {
        MaxTextWidth = width,
        LineHeight = size * Leading,
        Trimming = TextTrimming.None,
    };

    protected override void OnRender(DrawingContext drawing)
    {
        if (_formatted is null || _glyphs is null) return;
        // The outline is drawn first, so the text fill covers the inner half of the stroke.
        drawing.DrawGeometry(null, _outline, _glyphs);
        drawing.DrawText(_formatted, new Point(Padding, Padding));
    }
}
