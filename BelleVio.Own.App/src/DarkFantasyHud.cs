/*
 * Supplies the overlay's shared look: frozen brushes, role colours, and factories for text blocks,
 * buttons, vector ornaments and icon frames. Colours are built once as static readonly fields
 * through Solid and Gradient, which freeze them so one instance can serve every element. Text and
 * Button build on Ui and then add the HUD styling, and Button also takes the "HudButton" style
 * from a XAML dictionary that is loaded on first use.
 */
using System.Windows;
using System.Windows.Controls;
using static System.Windows.Documents.Typography;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BelleVio.Own.App;

internal static class DarkFantasyHud
{
    /// <summary>
    /// Arguments are red, green, blue and an optional alpha that defaults to opaque, so these first
    /// five brushes are fully opaque.
    /// </summary>
    internal static readonly Brush Ink = Solid(239, 233, 220);
    internal static readonly Brush Muted = Solid(176, 174, 162);
    internal static readonly Brush Gold = Solid(224, 190, 121);
    internal static readonly Brush Healing = Solid(128, 224, 170);
    internal static readonly Brush Accent = Solid(154, 209, 192);
    /// <summary>
    /// From here on the fourth argument sets alpha: Edge at 105 is about 41% opaque, and Track at
    /// 12 is barely visible.
    /// </summary>
    internal static readonly Brush Edge = Solid(174, 140, 82, 105);
    internal static readonly Brush Track = Solid(225, 217, 196, 12);
    internal static readonly Brush Surface = Solid(14, 17, 20, 170);
    internal static readonly Brush RowBase = Solid(6, 8, 10, 120);
    internal static readonly Brush OwnRow = Solid(224, 190, 121, 46);

    /// <summary>
    /// Stops run from the top edge (offset 0) to the bottom (offset 1), giving a bright top, a dark
    /// band, a lighter band and a dark bottom.
    /// </summary>
    internal static readonly Brush Metal = Gradient(
        new GradientStop(Color.FromArgb(195, 230, 200, 142), 0),
        new GradientStop(Color.FromArgb(110, 134, 107, 64), .25),
        new GradientStop(Color.FromArgb(150, 185, 150, 91), .75),
        new GradientStop(Color.FromArgb(75, 90, 72, 44), 1));

    internal static readonly FontFamily DisplayFont = new("Georgia");

    internal static ResourceDictionary Theme => HudResources.Value;

    /// <summary>
    /// Lazy defers loading the XAML until Theme is first read, then shares that one dictionary on
    /// every later read.
    /// </summary>
    private static readonly Lazy<ResourceDictionary> HudResources = new(() =>
        new ResourceDictionary
        {
            Source = new Uri("/BelleVioIndependent;component/OverlayTheme.xaml", UriKind.Relative)
        });

    private static Brush Solid(byte red, byte green, byte blue, byte alpha = 255)
    {
        var brush = new SolidColorBrush(Color.FromArgb(alpha, red, green, blue));
        // Freezing makes the brush read-only, so the static instances can be shared across
        // elements and threads.
        brush.Freeze();
        return brush;
    }

    private static Brush Gradient(params GradientStop[] stops)
    {
        // The start point (0,0) and end point (0,1) are relative to the painted bounds, which
        // makes the gradient vertical.
        var brush = new LinearGradientBrush([.. stops], new Point(0, 0), new Point(0, 1));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Alpha is a 0–1 fraction clamped before scaling, e.g. 0.5 gives (byte)127.5 = 127 and 1.4
    /// gives 255; each call returns a new brush.
    /// </summary>
    internal static Brush Glass(double alpha) =>
        Solid(11, 14, 17, (byte)(Math.Clamp(alpha, 0, 1) * 255));

    internal static TextBlock Text(string text, double size = 12, Brush? foreground = null)
    {
        var block = Ui.Text(text, size, foreground ?? Ink);
        // Tabular figures give every digit the same width, so changing numbers keep their columns
        // steady.
        block.SetValue(NumeralAlignmentProperty, FontNumeralAlignment.Tabular);
        return block;
    }

    internal static Button Button(string text, Action action)
    {
        var button = Ui.Button(text, action);
        // The brushes set after the style are local values, which WPF ranks above style setters.
        button.Style = (Style)Theme["HudButton"];
        button.Background = Surface;
        button.Foreground = Ink;
        button.BorderBrush = Edge;
        return button;
    }

    // Цвет класса несёт свою фольгу — остальные панели и карточки нейтральные.
    internal static Color RoleColor(CombatRole role) => role switch
    {
        CombatRole.Gladiator => Color.FromRgb(232, 72, 60),
        CombatRole.Sorcerer => Color.FromRgb(245, 150, 45),
        CombatRole.Chanter => Color.FromRgb(232, 222, 92),
        CombatRole.Cleric => Color.FromRgb(70, 200, 95),
        CombatRole.Spiritmaster => Color.FromRgb(60, 205, 225),
        CombatRole.Ranger => Color.FromRgb(65, 120, 240),
        CombatRole.Assassin => Color.FromRgb(150, 90, 235),
        CombatRole.Templar => Color.FromRgb(235, 85, 185),
        CombatRole.Brawler => Color.FromRgb(170, 115, 70),
        _ => Color.FromRgb(111, 132, 145)
    };

    /// <summary>
    /// Fades the role colour from left to right: alpha 155 at the left, 125 at 72% and 38 at the
    /// right edge; roles without a case get RoleColor's grey fallback.
    /// </summary>
    internal static Brush RoleFill(CombatRole role)
    {
        var color = RoleColor(role);
        var brush = new LinearGradientBrush(new GradientStopCollection
        {
            new(Color.FromArgb(155, color.R, color.G, color.B), 0),
            new(Color.FromArgb(125, color.R, color.G, color.B), .72),
            new(Color.FromArgb(38, color.R, color.G, color.B), 1)
        }, new Point(0, 0), new Point(1, 0));
        brush.Freeze();
        return brush;
    }

    // Пики-ромбы (финиал готической оконной решётки) — иллюстрация карт, не глиф.
    internal static UIElement Emblem(double size = 15) => new Path
    {
        Data = Geometry.Parse("M 8,0 L 15,8 L 8,17 L 1,8 Z M 8,4 L 11,8 L 8,12 L 5,8 Z M 8,17 L 8,21"),
        Stroke = Gold,
        StrokeThickness = 1,
        Fill = Solid(224, 190, 121, 18),
        Width = size,
        Height = size + 4,
        Stretch = Stretch.Uniform,
        IsHitTestVisible = false
    };

    /// <summary>
    /// One path draws the top-left corner piece, and the ScaleTransform about the centre mirrors
    /// it: Right flips it horizontally, Bottom flips it vertically, and Right with Bottom gives
    /// (-1,-1) for the bottom-right corner.
    /// </summary>
    internal static UIElement Ornament(HorizontalAlignment side, VerticalAlignment end) => new Path
    {
        Data = Geometry.Parse("M 0,25 L 0,8 Q 0,0 8,0 L 27,0 M 4,21 L 4,10 Q 4,4 10,4 L 23,4 M 3,3 L 9,9 M 9,5 L 13,9 L 9,13 L 5,9 Z"),
        Stroke = Metal,
        StrokeThickness = 1,
        Width = 28,
        Height = 28,
        Stretch = Stretch.Uniform,
        HorizontalAlignment = side,
        VerticalAlignment = end,
        Margin = new Thickness(6),
        IsHitTestVisible = false,
        RenderTransformOrigin = new Point(.5, .5),
        RenderTransform = new ScaleTransform(side == HorizontalAlignment.Right ? -1 : 1, end == VerticalAlignment.Bottom ? -1 : 1)
    };

    internal static Border Icon(ImageSource? source)
    {
        UIElement glyph = source is null
            ? new TextBlock
            {
                Text = "\uE77B",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Muted,
                FontSize = 13
            }
            : new Image
            {
                Source = source,
                Width = 20,
                Height = 20,
                Stretch = Stretch.Uniform
            };

        // The 24-pixel frame minus a 1-pixel border and 1-pixel padding on each side leaves
        // exactly 20 pixels, the size given to the image.
        return new Border
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(1),
            BorderBrush = Edge,
            BorderThickness = new Thickness(1),
            Background = Surface,
            Child = glyph
        };
    }
}
