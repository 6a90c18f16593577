/*
 * Builds WPF controls and shared brushes for the app's panels, and loads small image thumbnails.
 * One set of brushes is never frozen and is recolored in place whenever a palette is applied, so
 * controls built earlier with those brushes show the new colors. The themed resource dictionary
 * gets new frozen brushes under its "Panel…" keys instead. The control factories take their styles
 * from that dictionary and pass texts through Tr.T. LoadImage checks, decodes and caches images by
 * full path, and turns WebP files into PNG through SkiaSharp before WPF decodes them.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace BelleVio.Own.App;

internal static class Ui
{
    /// <summary>
    /// The theme is loaded from PanelTheme.xaml on first access, and ApplyPalette writes into that
    /// same instance.
    /// </summary>
    public static ResourceDictionary Theme => PanelResources.Value;
    private static readonly Dictionary<string, ImageSource?> Images = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Lazy<ResourceDictionary> PanelResources = new(() => new ResourceDictionary { Source = new Uri("/BelleVioIndependent;component/PanelTheme.xaml", UriKind.Relative) });
    /// <summary>
    /// Starts as the first palette so that it matches the colors the static constructor gives the
    /// brushes.
    /// </summary>
    public static PanelPalette Palette { get; private set; } = PanelPalette.All[0];
    /// <summary>
    /// These brushes stay unfrozen so that Recolor can change their Color, and every control that
    /// holds one repaints.
    /// </summary>
    public static readonly SolidColorBrush Ink = new();
    public static readonly SolidColorBrush Muted = new();
    public static readonly SolidColorBrush Gold = new();
    public static readonly SolidColorBrush Accent = new();
    public static readonly SolidColorBrush Canvas = new();
    public static readonly SolidColorBrush Surface = new();
    public static readonly SolidColorBrush LineBrush = new();
    public static readonly SolidColorBrush Rail = new();
    public static readonly SolidColorBrush ButtonFill = new();
    public static readonly SolidColorBrush ButtonEdge = new();
    public static readonly SolidColorBrush InputFill = new();
    public static readonly SolidColorBrush OnAccent = new();
    public static readonly SolidColorBrush Selected = new();
    public static readonly SolidColorBrush SelectedEdge = new();
    /// <summary>
    /// Healing keeps a fixed color that no palette changes.
    /// </summary>
    public static readonly Brush Healing = new SolidColorBrush(Color.FromRgb(88, 234, 167));

    /// <summary>
    /// Gives the shared brushes colors before any ApplyPalette call. The Theme dictionary is not
    /// loaded or changed here.
    /// </summary>
    static Ui()
        => Recolor(PanelPalette.All[0]);

    public static void ApplyPalette(PanelPalette palette)
    {
        Palette = palette;
        Recolor(palette);
        // Each key gets a new frozen brush rather than a recolored one, so every call replaces
        // these dictionary entries.
        foreach (var (key, color) in new[]
        {
            ("PanelCanvas", palette.Canvas), ("PanelSurface", palette.Surface), ("PanelInput", palette.Input),
            ("PanelBorder", palette.Border), ("PanelInk", palette.Ink), ("PanelMuted", palette.Muted),
            ("PanelAccent", palette.Accent), ("PanelOnAccent", palette.OnAccent),
            ("PanelSelected", palette.Selected), ("PanelSelectedEdge", palette.SelectedEdge),
            ("PanelHover", palette.Hover), ("PanelDisabled", palette.Disabled),
            ("PanelDisabledInk", palette.DisabledInk), ("PanelTint", palette.Tint), ("PanelScroll", palette.Scroll)
        })
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            Theme[key] = brush;
        }
    }

    /// <summary>
    /// The fields are readonly, so the brush objects themselves are changed. Gold, Rail, ButtonFill
    /// and ButtonEdge use palette colors that have no Theme key.
    /// </summary>
    private static void Recolor(PanelPalette palette)
    {
        foreach (var (brush, color) in new[]
        {
            (Ink, palette.Ink), (Muted, palette.Muted), (Gold, palette.Gold), (Accent, palette.Accent),
            (Canvas, palette.Canvas), (Surface, palette.Surface), (LineBrush, palette.Border),
            (Rail, palette.Rail), (ButtonFill, palette.Button), (ButtonEdge, palette.ButtonEdge),
            (InputFill, palette.Input), (OnAccent, palette.OnAccent), (Selected, palette.Selected),
            (SelectedEdge, palette.SelectedEdge)
        })
            brush.Color = color;
    }

    public static TextBlock Text(string text, double size = 12, Brush? foreground = null)
        => new()
        {
            Text = Tr.T(text), FontSize = size, Foreground = foreground ?? Ink,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
        };

    public static Button Button(string text, Action action)
    {
        // The local brushes set here take priority over any values the theme style sets for these
        // properties.
        var button = new Button { Style = (Style)Theme[typeof(Button)], Content = Tr.T(text), Padding = new(8, 4, 8, 4), Margin = new(0, 2, 6, 2), Background = ButtonFill, Foreground = Ink, BorderBrush = ButtonEdge, MinHeight = 28 };
        return button.OnClick(action);
    }

    /// <summary>
    /// Returns the same button so the call can be chained.
    /// </summary>
    private static Button OnClick(this Button button, Action action)
    {
        button.Click += (_, _) => action();
        return button;
    }

    public static StackPanel Stack()
        => new() { Margin = new(0, 4, 0, 8) };

    public static StackPanel Line(params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children)
            panel.Children.Add(child);
        return panel;
    }

    public static TextBox Input(string value = "", double width = 180)
        => new() { Style = (Style)Theme[typeof(TextBox)], Text = value, Width = width, Margin = new(0, 2, 6, 2), Padding = new(5), Background = InputFill, Foreground = Ink, BorderBrush = Muted, VerticalContentAlignment = VerticalAlignment.Center };

    public static Brush RoleFill(CombatRole role)
    {
        var color = DarkFantasyHud.RoleColor(role);
        // Unknown gets a fixed translucent slate color. Other roles keep their role color's RGB
        // with alpha 0x91, about 57% opacity. Each call builds a new, unfrozen brush.
        return new SolidColorBrush(role == CombatRole.Unknown ? Color.FromArgb(0x64, 0x3D, 0x4D, 0x60) : Color.FromArgb(0x91, color.R, color.G, color.B));
    }

    /// <summary>
    /// The labels are source strings passed through Tr.T, and any role not listed falls to the
    /// unknown-class label.
    /// </summary>
    public static string RoleName(CombatRole role)
        => role switch
        {
            CombatRole.Gladiator => Tr.T("Гладиатор"), CombatRole.Templar => Tr.T("Страж"), CombatRole.Assassin => Tr.T("Убийца"),
            CombatRole.Ranger => Tr.T("Стрелок"), CombatRole.Sorcerer => Tr.T("Волшебник"), CombatRole.Spiritmaster => Tr.T("Заклинатель"),
            CombatRole.Cleric => Tr.T("Целитель"), CombatRole.Chanter => Tr.T("Чародей"), CombatRole.Brawler => Tr.T("Боец"),
            _ => Tr.T("Класс неизвестен")
        };

    /// <summary>
    /// "N0" rounds to a whole number and groups thousands by the current culture: 12345.6 becomes
    /// "12,346" under en-US.
    /// </summary>
    public static string Number(decimal value)
        => value.ToString("N0", CultureInfo.CurrentCulture);

    public static string Duration(TimeSpan value)
        => TimeText.Duration(value);

    internal static void ClearImageCache()
        => Images.Clear();

    public static ImageSource? LoadImage(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        try
        {
            // Normalizing the path first means relative and absolute spellings of one file share a
            // cache entry.
            var full = Path.GetFullPath(path);
            if (Images.TryGetValue(full, out ImageSource? cached))
                return cached;
            var info = new FileInfo(full);
            // A missing file or one over 8 MiB (8,388,608 bytes) returns null without being
            // cached, so a later call checks it again.
            if (!info.Exists || info.Length > 8 * 1024 * 1024)
                return null;
            // Walks from the file up to the root. A reparse point such as a symbolic link or
            // junction anywhere on that chain rejects the load.
            for (string? current = info.FullName; current is not null; current = Path.GetDirectoryName(current))
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    return null;
            // FileShare.ReadWrite allows the open while another process still has the file open
            // for writing.
            using var stream = File.Open(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            ImageSource image;
            if (string.Equals(info.Extension, ".webp", StringComparison.OrdinalIgnoreCase))
            {
                using var codec = SKCodec.Create(stream);
                // The header's size is checked before any pixels are decoded, so WebP images over
                // 2048 pixels on either side are refused early.
                if (codec is null || codec.Info.Width > 2048 || codec.Info.Height > 2048)
                    return null;
                using var bitmap = SKBitmap.Decode(codec);
                if (bitmap is null)
                    return null;
                using var decoded = SKImage.FromBitmap(bitmap);
                // Re-encoding as PNG lets the WPF decoder read the image without needing a WebP
                // codec.
                using var encoded = decoded.Encode(SKEncodedImageFormat.Png, 100);
                using var pngStream = new MemoryStream(encoded.ToArray());
                image = Bitmap(pngStream);
            }
            else
                image = Bitmap(stream);
            // At 64 entries, the key that dictionary enumeration gives first is removed before the
            // new image is added, so the count stays at or below 64.
            if (Images.Count >= 64)
                Images.Remove(Images.Keys.First());
            Images[full] = image;
            return image;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException or FormatException or System.Runtime.InteropServices.ExternalException or DllNotFoundException or TypeInitializationException)
        {
            // Only the listed failures return null, and nothing is cached for them. Any other
            // exception reaches the caller.
            return null;
        }
    }

    /// <summary>
    /// OnLoad reads the whole stream during EndInit, so the caller may dispose it afterwards.
    /// DecodePixelWidth of 64 decodes to 64 pixels wide with height scaled to keep the aspect
    /// ratio. Freezing makes the image immutable and usable from other threads.
    /// </summary>
    private static BitmapImage Bitmap(Stream stream)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = 64;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
