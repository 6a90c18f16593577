using System.Globalization;
using System.IO;
using System.Text.Json;

namespace BelleVio.Own.App;

// Русский исходный текст одновременно служит ключом английского словаря.
public static class Tr
{
    private static IReadOnlyDictionary<string, string> _english = new Dictionary<string, string>();
    public static bool English { get; private set; }
    public static string Language => English ? "en" : "ru";

    public static string Resolve(string setting)
        => setting is "ru" or "en" ? setting : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? "ru" : "en";

    public static void Use(string language, string dictionaryPath)
    {
        // Any language other than "en" selects Russian, which needs no dictionary.
        English = language == "en";
        if (!English) return;
        try { _english = Load(File.ReadAllText(dictionaryPath)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidDataException) { English = false; }
    }

    // Проверяемая граница контракта словаря без обращения к WPF.
    public static IReadOnlyDictionary<string, string> Load(string json)
    {
        var values = JsonSerializer.Deserialize<Dictionary<string, string>>(json)
            ?? throw new InvalidDataException("Empty dictionary.");
        // Null values are rejected so that T and F can never return null in place of a
        // translation.
        if (values.Count > 20_000 || values.Any(pair => pair.Key.Length > 4_000 || pair.Value == null || pair.Value.Length > 4_000))
            throw new InvalidDataException("Dictionary entries are too large.");
        return values;
    }

    internal static void UseForTests(IReadOnlyDictionary<string, string>? english)
    {
        _english = english ?? new Dictionary<string, string>();
        English = english != null;
    }

    public static string T(string text)
    {
        string Part(string part)
        {
            if (_english.TryGetValue(part, out var translated)) return translated;
            var separator = part.IndexOf(": ", StringComparison.Ordinal);
            // For "Prefix: rest", the key includes the ": " separator, and the rest is translated
            // separately or kept as is, so text with a variable tail still gets its label
            // translated.
            return separator > 0 && _english.TryGetValue(part[..(separator + 2)], out var prefix)
                ? prefix + (_english.TryGetValue(part[(separator + 2)..], out translated) ? translated : part[(separator + 2)..])
                : part;
        }

        // Returns an empty string, never null, even when the input text is null.
        if (!English || string.IsNullOrEmpty(text)) return text ?? "";
        if (_english.TryGetValue(text, out var value)) return value;
        // Each line is translated on its own with the full T, so a line can also be split on " ·
        // ".
        if (text.Contains('\n')) return string.Join("\n", text.Split('\n').Select(T));
        if (text.Contains(" · ")) return string.Join(" · ", text.Split(" · ").Select(Part));
        return Part(text);
    }

    public static string F(string template, params object[] values)
        => string.Format(English ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture,
            English && _english.TryGetValue(template, out var translated) ? translated : template, values);
}
