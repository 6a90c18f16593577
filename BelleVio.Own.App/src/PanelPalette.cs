/*
 * Defines a fixed set of panel colour themes, each with an id, a display name and nineteen WPF
 * colours. Find picks a theme by id, and the helper C builds every colour from a packed 0xRRGGBB
 * value.
 */
using System.Linq;
using System.Windows.Media;

namespace BelleVio.Own.App;

internal sealed record PanelPalette(
    string Id, string Name, Color Canvas, Color Rail, Color Surface,
    Color Input, Color Border, Color Ink, Color Muted, Color Accent,
    Color OnAccent, Color Selected, Color SelectedEdge, Color Hover,
    Color Disabled, Color DisabledInk, Color Tint, Color Scroll,
    Color Gold, Color Button, Color ButtonEdge)
{
    /// <summary>
    /// The first entry is the fallback for Find. Arguments are positional, so each row must follow
    /// the record's colour order. Only Tint gets a reduced alpha.
    /// </summary>
    public static readonly PanelPalette[] All =
    [
        new("gold", "Золото Даэва",
            C(0x0F1216), C(0x0B0D10), C(0x171B21), C(0x12161B), C(0x2E333B),
            C(0xEEEAE1), C(0xA9A79D), C(0xE0BE79), C(0x1A1610), C(0x2A2418),
            C(0x6B5A3A), C(0x22262D), C(0x1A1D22), C(0x8E8C84),
            C(0xFFFFFF, 22), C(0x5A4E3A), C(0xFFD479), C(0x22262D), C(0x3A3F48)),
        new("abyss", "Бездна",
            C(0x0B0E1A), C(0x080A14), C(0x141A2E), C(0x0F1424), C(0x252E4A),
            C(0xE4EAFF), C(0x8D99BD), C(0x8FB3FF), C(0x0B1430), C(0x1A2446),
            C(0x3D5591), C(0x1A2138), C(0x131829), C(0x6F7896),
            C(0xFFFFFF, 22), C(0x34426B), C(0xFFD479), C(0x1B2238), C(0x2E3858)),
        new("arena", "Арена",
            C(0x110B0C), C(0x0C0708), C(0x1C1314), C(0x160E0F), C(0x3A2326),
            C(0xF3E6E3), C(0xB39C98), C(0xEC6A5E), C(0x2A0B08), C(0x3A1714),
            C(0x7A2E27), C(0x251819), C(0x1A1213), C(0x8C7774),
            C(0xFFFFFF, 22), C(0x5C2E2A), C(0xFFC266), C(0x251819), C(0x452B2E)),
        new("light", "Светлая",
            C(0xF2EFE8), C(0xE9E5DC), C(0xFFFFFF), C(0xFAF8F4), C(0xD6D0C3),
            C(0x1E1C18), C(0x6C675C), C(0x8A5E14), C(0xFFFFFF), C(0xF6E9CF),
            C(0xC9A15A), C(0xEEEAE0), C(0xECE8E0), C(0x9A958A),
            C(0x000000, 15), C(0xC9BFA8), C(0xA86F00), C(0xF2EFE8), C(0xCFC8BA))
    ];

    /// <summary>
    /// The id comparison is exact and case-sensitive. A null, empty or unknown id returns the
    /// "gold" palette, never null.
    /// </summary>
    public static PanelPalette Find(string id) =>
        All.FirstOrDefault(palette => palette.Id == id) ?? All[0];

    /// <summary>
    /// The byte casts truncate each shift, so 0xE0BE79 gives red 0xE0, green 0xBE and blue 0x79.
    /// Bits above the low 24 are dropped, and alpha defaults to opaque.
    /// </summary>
    private static Color C(uint rgb, byte alpha = 255) => Color.FromArgb(
        alpha,
        (byte)(rgb >> 16),
        (byte)(rgb >> 8),
        (byte)rgb);
}
