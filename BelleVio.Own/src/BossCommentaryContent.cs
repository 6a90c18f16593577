/*
 * Lazily loads an embedded Russian JSON catalog of commentary lines, rejecting it unless every
 * count and field rule holds, then serves random lines for a given mood and tone. The selector
 * skips lines named in a caller-supplied recent-id history but always leaves at least one
 * candidate. ForTarget separately rewrites the Russian boss noun to the mob noun for non-boss
 * targets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace BelleVio.Own;

/// <summary>One classified boss-pressure phrase.</summary>
public sealed record CommentaryLine(string Id, VerdictMood Mood, CommentaryTone Tone, string Text);

/// <summary>Reviewed, audience-wide commentary phrases. They explain configured duties only.</summary>
public static class CommentaryCatalog
{
    /// <summary>
    /// Load accepts a catalog only if every mood-tone pair has exactly LinesPerPool lines and the
    /// total is TotalLines, so the two enums must form exactly 27 pairs (1080 / 40).
    /// </summary>
    public const int TotalLines = 1080;
    public const int LinesPerPool = 40;
    /// <summary>
    /// The first access to Lines runs Load. With the default Lazy mode, a failed load rethrows on
    /// every later access.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<CommentaryLine>> Content = new(Load);
    // Replaces the human title only; Aion monster ids remain untouched.
    private static readonly Regex BossWord = new(@"\bбосс(а|у|ом|е|ы|ов|ам|ами|ах)?\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>All 1,080 reviewed lines exactly once in the committed catalog order.</summary>
    public static IReadOnlyList<CommentaryLine> Lines => Content.Value;

    /// <summary>Makes user targets human without rewriting Aion monster ids.</summary>
    public static string ForTarget(string text, bool isBoss)
        => isBoss
            ? text
            : BossWord.Replace(text, match =>
            {
                // The case ending is carried over, so "Боссом" becomes "Мобом", "БОССА" becomes
                // "МОБА" and "босс" becomes "моб".
                var replacement = "моб" + match.Groups[1].Value.ToLowerInvariant();
                if (match.Value == match.Value.ToUpperInvariant()) return replacement.ToUpperInvariant();
                if (!char.IsUpper(match.Value[0])) return replacement;
                var first = char.ToUpperInvariant(replacement[0]);
                return first + replacement[1..];
            });

    /// <summary>Random supportive line of the mood, with no recent lines to avoid.</summary>
    public static CommentaryLine Next(VerdictMood mood, Random? random = null)
        => Next(mood, CommentaryTone.Support, [], random);

    /// <summary>Random selector that avoids the latest spoken lines in the pool.</summary>
    public static CommentaryLine Next(VerdictMood mood, CommentaryTone tone,
        IEnumerable<string> recent, Random? random = null)
    {
        var pool = Lines.Where(l => l.Mood == mood && l.Tone == tone).ToArray();
        if (pool.Length == 0) throw new InvalidDataException("Нет реплик для выбранного настроения и характера.");
        // Only the last pool.Length - 1 recent ids that belong to this pool are excluded, so fresh
        // is never empty. With a 40-line pool, at most 39 ids are blocked.
        var last = recent.Where(id => pool.Any(l => l.Id == id)).TakeLast(Math.Max(0, pool.Length - 1))
            .ToHashSet(StringComparer.Ordinal);
        var fresh = pool.Where(l => !last.Contains(l.Id)).ToArray();
        return fresh[(random ?? Random.Shared).Next(fresh.Length)];
    }

    private static IReadOnlyList<CommentaryLine> Load()
    {
        // A missing embedded resource fails here, before any parsing starts.
        using var stream = typeof(CommentaryCatalog).Assembly.GetManifestResourceStream(
            "BelleVio.BossCommentary.ru.json") ?? throw new InvalidDataException(
            "Каталог комментатора отсутствует.");
        // Web defaults match camelCase property names case-insensitively, and the converter reads
        // mood and tone as enum names.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        options.Converters.Add(new JsonStringEnumConverter());
        var doc = JsonSerializer.Deserialize<Document>(stream, options);
        // Any single violation rejects the whole catalog: wrong schema or language, wrong count,
        // blank or overlong fields, undefined enums, duplicate ids, case-insensitive duplicate
        // texts, or a pool not holding exactly 40 lines.
        if (doc is null || doc.Schema != 1 || doc.Language != "ru" || doc.Entries?.Length != TotalLines ||
            doc.Entries.Any(l => l is null || string.IsNullOrWhiteSpace(l.Id) || l.Id.Length > 80 ||
                string.IsNullOrWhiteSpace(l.Text) || l.Text.Length > 100 || !Enum.IsDefined(l.Mood) || !Enum.IsDefined(l.Tone)) ||
            doc.Entries.Select(l => l.Id).Distinct(StringComparer.Ordinal).Count() != TotalLines ||
            doc.Entries.Select(l => l.Text).Distinct(StringComparer.OrdinalIgnoreCase).Count() != TotalLines ||
            Enum.GetValues<VerdictMood>().Any(m => Enum.GetValues<CommentaryTone>().Any(t => doc.Entries.Count(l =>
                l.Mood == m && l.Tone == t) != LinesPerPool)))
            throw new InvalidDataException("Каталог комментатора повреждён.");
        return Array.AsReadOnly(doc.Entries);
    }

    /// <summary>
    /// Shape of the embedded JSON root: the schema number, the language code and the entry array.
    /// </summary>
    private sealed record Document(int Schema, string Language, CommentaryLine[] Entries);
}

/// <summary>Decision already made by typed state/rules; tone never changes this record.</summary>
public sealed record CommentaryDecision(
    DateTimeOffset At, string AttemptId, string Target, CommentaryReason Reason, CommentaryDuty Duty,
    string Outcome, string Explanation, CommentaryConfidence? Confidence = null);
