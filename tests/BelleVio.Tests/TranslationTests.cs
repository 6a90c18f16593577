/*
 * Tests the process-wide Tr translator. One test loads the shipped English dictionary and checks
 * whole texts, lines, ·-separated parts, a prefix before a colon and a format template. It then
 * checks the fallback to Russian when the file is missing. The other test scans the app's sources
 * for Tr.T and Tr.F literals with Cyrillic text and requires each to have a dictionary entry.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BelleVio.Own.App;

namespace BelleVio.Tests;

/// <summary>Tr is process-wide, so these tests run apart from the others, which expect Russian.</summary>
[CollectionDefinition(nameof(TranslationTests), DisableParallelization = true)]
[Collection(nameof(TranslationTests))]
public class TranslationTests : IDisposable
{
    static readonly string Dictionary = Path.Combine(AppContext.BaseDirectory, "data", "i18n", "en.json");

    /// <summary>
    /// CallerFilePath gives this file's compile-time path, so going two folders up from its folder
    /// reaches the level that holds BelleVio.Own.App/src.
    /// </summary>
    static string AppSource([CallerFilePath] string test = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(test)!, "../../BelleVio.Own.App/src"));

    public void Dispose() => Tr.UseForTests(null);

    [Fact]
    public void TheShippedDictionaryTranslatesTextsLinesPartsLabelsAndTemplates()
    {
        Tr.Use("en", Dictionary);
        Assert.True(Tr.English);
        Assert.Equal("Overview", Tr.T("Обзор"));
        Assert.Equal("Overview\nAppearance · Done", Tr.T("Обзор\nОформление · Готово"));
        // Only the part before the colon is translated; the text after it stays as given.
        Assert.Equal("Commentator unavailable: диск", Tr.T("Комментатор недоступен: диск"));
        Assert.Equal("Cube #42 found", Tr.F("Найден куб #{0}", 42));
        Assert.Equal("непереведённое", Tr.T("непереведённое"));

        Tr.Use("en", Path.Combine(AppContext.BaseDirectory, "missing.json"));
        Assert.False(Tr.English);
        Assert.Equal("Обзор", Tr.T("Обзор"));
    }

    [Fact]
    public void EveryRussianLiteralTheAppTranslatesHasAnEntry()
    {
        var english = Tr.Load(File.ReadAllText(Dictionary));
        // A key may be one literal or literals joined with +.
        var literal = new Regex("""Tr\.[TF]\(\s*(?:"((?:[^"\\]|\\.)*)"\s*\+?\s*)+[,)]""");
        var missing = Directory.GetFiles(AppSource(), "*.cs")
            .SelectMany(file => literal.Matches(File.ReadAllText(file))
                .Select(match => Regex.Unescape(string.Concat(match.Groups[1].Captures.Select(part => part.Value)))))
            .Where(key => Regex.IsMatch(key, "[А-Яа-яЁё]") && !english.ContainsKey(key))
            .Distinct().ToArray();
        Assert.Empty(missing);
    }
}
