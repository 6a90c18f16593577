/*
 * Parses, normalizes and checks the hotkey strings used in settings. TryParse turns text such as
 * "alt+ctrl+l" into modifier bits, a key code and the canonical "Ctrl+Alt+L". Effective builds the
 * working map from saved strings keyed by action name and falls back to Defaults for each missing
 * or unparseable entry. Validate rejects a map with unparseable or duplicate entries, and Help
 * formats a map with Names for display.
 */
namespace BelleVio.Own.App;

// Текст сочетаний в настройках. Модификаторы — 1/2/4/8, клавиша — A–Z, 0–9 или F1–F24.
public static class HotkeyText
{
    /// <summary>
    /// Modifier bits combine by OR, e.g. Ctrl+Alt is 0x3.
    /// </summary>
    public const uint Alt = 0x1, Control = 0x2, Shift = 0x4, Win = 0x8;

    public static readonly IReadOnlyDictionary<HotkeyAction, string> Defaults =
        new Dictionary<HotkeyAction, string>
        {
            [HotkeyAction.Lock] = "Ctrl+Alt+L",
            [HotkeyAction.Reset] = "Ctrl+Alt+R",
            [HotkeyAction.Hide] = "Ctrl+Alt+H",
            [HotkeyAction.Metric] = "Ctrl+Alt+M",
            [HotkeyAction.Layout] = "Ctrl+Alt+B",
            [HotkeyAction.Arrange] = "Ctrl+Alt+E",
            [HotkeyAction.CubeNorth] = "Ctrl+Alt+N",
            [HotkeyAction.CubeCalibrate] = "Ctrl+Alt+K"
        };

    public static readonly IReadOnlyDictionary<HotkeyAction, string> Names =
        new Dictionary<HotkeyAction, string>
        {
            [HotkeyAction.Lock] = "блокировка кликов",
            [HotkeyAction.Reset] = "сбросить бой",
            [HotkeyAction.Hide] = "скрыть/показать",
            [HotkeyAction.Metric] = "DPS/HPS",
            [HotkeyAction.Layout] = "режим оверлея",
            [HotkeyAction.Arrange] = "расставить окна",
            [HotkeyAction.CubeNorth] = "стрелка куба: камера на север",
            [HotkeyAction.CubeCalibrate] = "стрелка куба: калибровка поворота"
        };

    /// <summary>
    /// Example: " alt + ctrl + l " gives modifiers 0x3, key 76 ('L') and normalized "Ctrl+Alt+L";
    /// on failure normalized stays empty.
    /// </summary>
    public static bool TryParse(string text, out uint modifiers, out uint key, out string normalized)
    {
        modifiers = 0;
        key = 0;
        normalized = "";
        string[] tokens = (text ?? "").Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Every token but the last must be a distinct modifier, so five tokens means all four
        // modifiers plus the key; null or empty text yields no tokens and fails.
        if (tokens.Length is < 1 or > 5) return false;
        foreach (string token in tokens[..^1])
        {
            uint bit = token.ToLowerInvariant() switch
            {
                "ctrl" or "control" => Control,
                "alt" => Alt,
                "shift" => Shift,
                "win" => Win,
                _ => 0
            };
            if (bit == 0 || (modifiers & bit) != 0) return false;
            modifiers |= bit;
        }
        string name = tokens[^1].ToUpperInvariant();
        bool function = false;
        if (name.Length == 1 && name[0] is >= 'A' and <= 'Z' or >= '0' and <= '9')
            key = name[0];
        else if (name.Length is 2 or 3 && name[0] == 'F' && int.TryParse(name[1..], out int f)
            && f is >= 1 and <= 24)
        {
            // F1–F24 map to consecutive codes starting at 0x70, e.g. F5 becomes 0x74; letters and
            // digits use their uppercase character code.
            key = (uint)(0x70 + f - 1);
            function = true;
        }
        else return false;
        // A letter or digit needs Ctrl, Alt or Win, so "Shift+A" fails while "F5" alone passes.
        if (!function && (modifiers & (Control | Alt | Win)) == 0) return false;
        uint held = modifiers;
        // Modifiers are written in the fixed order Ctrl, Alt, Shift, Win whatever the input order,
        // and the key keeps its uppercased name.
        normalized = string.Concat((new[]
        {
            (Control, "Ctrl+"), (Alt, "Alt+"), (Shift, "Shift+"), (Win, "Win+")
        }).Where(pair => (held & pair.Item1) != 0).Select(pair => pair.Item2)) + name;
        return true;
    }

    // Рабочий список: заполненная запись либо умолчание; нерабочей делать нечего.
    public static IReadOnlyDictionary<HotkeyAction, string> Effective(IReadOnlyDictionary<string, string>? saved) =>
        Enum.GetValues<HotkeyAction>().ToDictionary(action => action, action =>
            saved is not null && saved.TryGetValue(action.ToString(), out string? text)
            && TryParse(text, out _, out _, out string normalized) ? normalized : Defaults[action]);

    // null — сочетания пригодны к сохранению; иначе причина.
    public static string? Validate(IReadOnlyDictionary<HotkeyAction, string> map)
    {
        // Normalized text is compared ordinally, so "alt+ctrl+l" and "Ctrl+Alt+L" clash; the first
        // bad entry in the map's enumeration order is reported and the rest go unchecked.
        var seen = new Dictionary<string, HotkeyAction>(StringComparer.Ordinal);
        foreach (var (action, text) in map)
        {
            if (!TryParse(text, out _, out _, out string normalized))
                return Tr.F("«{0}» для «{1}»: нужна клавиша A–Z, 0–9 или F1–F24 с Ctrl, Alt или Win (F-клавиши можно без них).", text, Names[action]);
            if (seen.TryGetValue(normalized, out HotkeyAction other))
                return Tr.F("{0} назначена и на «{1}», и на «{2}».", normalized, Names[other], Names[action]);
            seen[normalized] = action;
        }
        return null;
    }

    /// <summary>
    /// Lists every action in enum order, e.g. "Ctrl+Alt+L — блокировка кликов", so the map needs an
    /// entry for each action, as Effective's result has.
    /// </summary>
    public static string Help(IReadOnlyDictionary<HotkeyAction, string> map) =>
        string.Join(" · ", Enum.GetValues<HotkeyAction>().Select(action => map[action] + " — " + Names[action]));
}
