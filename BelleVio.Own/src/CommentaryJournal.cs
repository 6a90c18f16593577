/*
 * Persists one JSON record per attempt ID inside a caller-chosen directory, so a later Contains
 * call can tell whether that attempt was already recorded. Save first validates the entry and then
 * writes it through a temporary file and a rename, so the final name appears only with complete
 * content. An existing record is left untouched. Validate enforces schema 1, size bounds, defined
 * enum values and the rules tying activity comments to their situation and mood, throwing
 * InvalidDataException on any breach. IsLivePace is shared with CommentaryQueue so both apply one
 * live-pace rule.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelleVio.Own;

/// <summary>
/// Durable, attempt-keyed record that a sidecar has (permanently) consumed an
/// authoritative result for its AI context. Backed by its own directory so it
/// survives restarts.
/// </summary>
public static class CommentaryJournal
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and the converter
    /// writes enums as their names rather than numbers.
    /// </summary>
    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Hashing keeps whatever characters the ID holds out of the path and fixes the length: any ID
    /// becomes 64 lowercase hex digits. The same ID always maps to the same file, which both
    /// Contains and the skip in Save rely on.
    /// </summary>
    static string FileName(string id) =>
        "reaction-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(id))) + ".json";

    /// <summary>
    /// Only checks that the file exists; its content is not read or validated.
    /// </summary>
    public static bool Contains(string directory, string id)
        => File.Exists(Path.Combine(directory, FileName(id)));

    public static void Save(string directory, CommentaryEntry entry)
    {
        Validate(entry);
        System.IO.Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, FileName(entry.AttemptId));
        // The filename is the ID hash. An existing record is never overwritten.
        if (File.Exists(path)) return;
        // The temporary file sits next to the target so the move below is a rename within one
        // directory, and the GUID keeps concurrent writers apart.
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        // After a successful move the temporary path no longer exists and File.Delete does
        // nothing; after any failure it removes the leftover file.
        try
        {
            // CreateNew refuses an existing file, and flushToDisk pushes the bytes to the device
            // before the file takes its final name.
            using (var stream = new FileStream(temporary, FileMode.CreateNew,
                   FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, entry, Options);
                stream.Flush(flushToDisk: true);
            }
            // Move without overwrite throws if the target exists; the filter swallows only that
            // case, and other I/O errors still propagate.
            try { File.Move(temporary, path); }
            catch (IOException) when (File.Exists(path))
            {
                // Another process won the original file name immediately after
                // the preceding Exists check; the valid record remains present.
            }
        }
        finally { File.Delete(temporary); }
    }

    static void Validate(CommentaryEntry entry)
    {
        // The pattern yields null both for a null entry and for any schema other than 1, so both
        // fail the first check.
        var verdict = entry is { Schema: 1 } ? entry.Verdict : null;
        if (verdict is null || string.IsNullOrWhiteSpace(entry.AttemptId)
            || entry.AttemptId.Length > 512
            || !Enum.IsDefined(verdict.Mood) || string.IsNullOrWhiteSpace(verdict.Phrase)
            || verdict.Phrase.Length > 100)
            throw new InvalidDataException("Некорректная запись комментатора.");
        // Confidence is optional; when present its Samples must lie in 0..10000, so 10001 is
        // rejected.
        if (verdict.Confidence is { } confidence
            && (!Enum.IsDefined(confidence.Level) || confidence.Reasons is null
                || confidence.Reasons.Length > 16
                || confidence.Reasons.Any(r => r is null || r.Length > 512)
                || confidence.Samples is < 0 or > 10_000))
            throw new InvalidDataException("Некорректная запись комментатора.");
        // Previews are never stored, farm and boss flags exclude each other, and an Artwork must
        // appear in CommentaryVisual's list for the mood: "roast-02.png" passes only with Roast.
        if (!Enum.IsDefined(verdict.Reason) || !Enum.IsDefined(verdict.Duty)
            || verdict.Reasons is not null && (verdict.Reasons.Count > 32
                                               || verdict.Reasons.Any(reason => !Enum.IsDefined(reason)))
            || verdict.Detail is null || verdict.Detail.Length > 8192
            || verdict.IsPreview
            || verdict.IsFarmComment && verdict.IsBoss
            || verdict.Artwork is not null
               && !CommentaryVisual.Assets(verdict.Mood).Contains(verdict.Artwork))
            throw new InvalidDataException("Некорректная запись комментатора.");
        // An activity comment must echo the attempt ID as its ActivityId (1 to 256 chars), carry
        // no comparison, boss or farm flag, and either satisfy IsLivePace or use the Roast or
        // Learning mood.
        if (verdict.IsActivityComment
            && (verdict.Comparison is not null || verdict.IsBoss || verdict.IsFarmComment
                || verdict.ActivityId is not { Length: > 0 and <= 256 } || verdict.ActivityId != entry.AttemptId
                || (verdict.Situation == "live-pace"
                    ? !IsLivePace(verdict)
                    : verdict.Mood is not (VerdictMood.Roast or VerdictMood.Learning))))
            throw new InvalidDataException("Некорректная запись комментатора.");
        // Since && binds tighter than ||, this reads: non-activity verdicts carry neither
        // ActivityId nor Situation, and activity verdicts allow only null, "action-pause" or
        // "live-pace".
        if (!verdict.IsActivityComment && (verdict.ActivityId is not null || verdict.Situation is not null)
            || verdict.IsActivityComment
               && verdict.Situation is not (null or "action-pause" or "live-pace"))
            throw new InvalidDataException("Некорректная запись комментатора.");
    }

    /// <summary>
    /// A null Confidence fails the property pattern. Damage gains need the Damage duty, while
    /// healing gains accept Healing or Mixed.
    /// </summary>
    internal static bool IsLivePace(BossVerdict verdict) => verdict is
    {
        Situation: "live-pace",
        Mood: VerdictMood.Progress,
        Confidence.Level: CommentaryConfidenceLevel.High,
    } && ((verdict.Reason == CommentaryReason.LivePaceGain && verdict.Duty == CommentaryDuty.Damage)
          || (verdict.Reason == CommentaryReason.LiveHealingGain
              && verdict.Duty is CommentaryDuty.Healing or CommentaryDuty.Mixed));
}
