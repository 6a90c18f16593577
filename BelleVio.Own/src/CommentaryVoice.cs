using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BelleVio.Own;

/// <summary>
/// Offline Qwen3-TTS clips, keyed by the normalized commentary text. A text without
/// a valid audio clip remains visible, but silent.
/// </summary>
public sealed class CommentaryVoicePack
{
    private readonly Dictionary<string, CommentaryVoiceClip> _clips;

    private CommentaryVoicePack(Dictionary<string, CommentaryVoiceClip> clips)
    {
        _clips = clips;
    }

    public int Count => _clips.Count;

    /// <summary>Canonical key: SHA-256 of the trimmed, FormC-normalized text.</summary>
    public static string Key(string text) =>
        Convert.ToHexStringLower(SHA256.HashData(
            Encoding.UTF8.GetBytes(text.Trim().Normalize(NormalizationForm.FormC))));

    /// <summary>All utterances that the release commentary can produce.</summary>
    public static IEnumerable<string> RequiredTexts =>
        CommentaryCatalog.Lines.Select(l => l.Text)
            .Concat(CommentaryCatalog.Lines.Select(l => CommentaryCatalog.ForTarget(l.Text, false)))
            .Concat(FarmCommentary.Lines.Select(l => l.Text))
            .Concat(ContextualCommentary.RequiredTexts)
            .Distinct(StringComparer.Ordinal);

    public CommentaryVoiceClip? Find(string text) =>
        _clips.TryGetValue(Key(text), out var clip) && File.Exists(clip.Path) ? clip : null;

    public static CommentaryVoicePack Load(string directory)
    {
        var document = JsonSerializer.Deserialize<Document>(
            File.ReadAllText(Path.Combine(directory, "manifest.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException("Каталог голоса комментатора повреждён.");
        // Only this schema and voice are accepted, with 1 to 2048 entries; anything else is
        // treated as corrupt.
        if (document is not { Schema: 1, Voice: "qwen3-goblin-ru-v1" } || document.Entries is not { Length: > 0 and <= 2048 })
            throw new InvalidDataException("Каталог голоса комментатора повреждён.");

        var clips = new Dictionary<string, CommentaryVoiceClip>(StringComparer.Ordinal);
        foreach (var entry in document.Entries)
        {
            // Any single bad entry fails the whole load instead of being skipped.
            if (entry is null || string.IsNullOrWhiteSpace(entry.Text) || entry.Text.Length > 200 ||
                !double.IsFinite(entry.Seconds) || entry.Seconds is < .25 or > 30)
                throw new InvalidDataException("Некорректная запись голоса комментатора.");
            var key = Key(entry.Text);
            // The file name must equal the hash of the text plus ".mp3", so a renamed or
            // mismatched clip rejects the whole manifest; TryAdd also rejects two entries whose
            // texts normalize to the same key.
            if (entry.File != $"{key}.mp3" ||
                !clips.TryAdd(key, new(Path.Combine(directory, entry.File), TimeSpan.FromSeconds(entry.Seconds))))
                throw new InvalidDataException("Некорректный файл или повтор в каталоге голоса комментатора.");
        }
        return new(clips);
    }

    private sealed record Document(
        int Schema,
        string Voice,
        Entry[] Entries);

    private sealed record Entry(string Text, string File, double Seconds);
}

/// <summary>
/// Retries a newly completed pre-render without starting another scan every
/// broadcast frame after a miss for the current line.
/// </summary>
public sealed class CommentaryVoiceCache
{
    private readonly string _directory;
    private readonly Func<string, CommentaryVoicePack> _load;
    private CommentaryVoicePack? _pack;
    private DateTimeOffset? _retryAt;
    private double _retrySeconds = 5;

    public CommentaryVoiceCache(string directory, Func<string, CommentaryVoicePack>? loader = null)
    {
        _directory = directory;
        _load = loader ?? CommentaryVoicePack.Load;
    }

    public CommentaryVoiceClip? Find(string text, DateTimeOffset now, out string? error)
    {
        error = null;
        // A loaded pack is reused only while it has the clip; a miss falls through so a newly
        // rendered file can appear after a reload.
        if (_pack?.Find(text) is { } loaded) return loaded;
        // During the backoff window a miss returns null with no error, so callers see the message
        // only on the attempt that rescanned.
        if (_retryAt is { } retryAt && now < retryAt) return null;
        try
        {
            _pack = _load(_directory);
            var clip = _pack.Find(text);
            if (clip is not null)
            {
                _retryAt = null;
                _retrySeconds = 5;
                return clip;
            }
            error = "Нет точной записи голоса для этой реплики. Каталог будет проверен повторно.";
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            error = ex.Message;
        }
        ScheduleRetry(now);
        return null;
    }

    /// <summary>Rescan after the one-shot workflow says a pending render ended.</summary>
    public void Invalidate(DateTimeOffset now)
    {
        _pack = null;
        // Outside a pending window the next Find rescans at once. An invalidation inside a pending
        // window keeps that window, so repeated signals cannot push the retry later or double the
        // delay twice.
        if (_retryAt is not { } retryAt || now >= retryAt) _retryAt = null;
    }

    private void ScheduleRetry(DateTimeOffset now)
    {
        _retryAt = now.AddSeconds(_retrySeconds);
        // Delays run 5, 10, 20, 40, then stay at 60 seconds until a successful find resets them to
        // 5.
        _retrySeconds = Math.Min(60, _retrySeconds * 2);
    }
}
