/*
 * Keeps one session folder per capture, holding a JSON manifest that describes a packet recording,
 * along with time-stamped marks entered by hand. Start creates the folder and writes a first
 * manifest with outcome "recording". Each Mark adds to the list and rewrites the whole manifest.
 * Complete hashes the recording file if it exists, writes the final manifest and closes the
 * session, after which Mark throws. Mark and Complete share one lock, so the mark list, the
 * finished flag and the manifest on disk change together.
 */
namespace BelleVio.Own.Network;

/// <summary>Human-entered approximate timing mark inside a capture session.</summary>
public sealed record CaptureMark(
    DateTimeOffset TimeUtc,
    double ElapsedSeconds,
    string Label,
    long? ObservedDamage,
    string? ObservedItem = null,
    long? ObservedQuantity = null);

/// <summary>Local, bounded packet-capture session with human timing marks.</summary>
/// <remarks>
/// Marks are manual estimates and are never decoded game truth. This class performs no network I/O.
/// </remarks>
public sealed class CaptureStudy
{
    /// <summary>
    /// Guards _marks and _finished. Save reads _marks, so every call after construction runs under
    /// this lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly TimeProvider _time;
    private readonly List<CaptureMark> _marks = [];
    /// <summary>
    /// A raw TimeProvider timestamp used with GetElapsedTime, so elapsed seconds do not follow
    /// wall-clock changes the way _startedUtc would.
    /// </summary>
    private readonly long _started;
    private readonly DateTimeOffset _startedUtc;
    private readonly string _region;
    private readonly string _clientVersion;
    private readonly string _adapter;
    /// <summary>
    /// Set only after the final Save succeeds. If that save throws, the flag stays false and
    /// Complete can be called again.
    /// </summary>
    private bool _finished;

    /// <summary>
    /// Only root is checked for blank here. Region and client version may be blank but not null,
    /// while the adapter must be non-blank.
    /// </summary>
    private CaptureStudy(string root, string region, string clientVersion, string adapter, TimeProvider time)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        _region = Text(region, 64, true);
        _clientVersion = Text(clientVersion, 128, true);
        _adapter = Text(adapter, 512, false);
        _time = time;
        _started = time.GetTimestamp();
        _startedUtc = time.GetUtcNow().ToUniversalTime();
        // The start time is kept only to the second, so the GUID keeps sessions started in the
        // same second in separate folders.
        DirectoryPath = Path.Combine(root, $"study-{_startedUtc:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(DirectoryPath);
        Save("recording", null, null, null);
    }

    public string DirectoryPath { get; }
    /// <summary>
    /// Only a file name inside the folder. This class reads it in Complete but never writes it.
    /// </summary>
    public string RecordingPath => Path.Combine(DirectoryPath, "traffic.pcap");
    public string ManifestPath => Path.Combine(DirectoryPath, "session.json");

    public static CaptureStudy Start(string root, string region, string clientVersion, string adapter, TimeProvider? time = null)
        => new(root, region, clientVersion, adapter, time ?? TimeProvider.System);

    public CaptureMark Mark(string label, long? observedDamage = null, string? observedItem = null, long? observedQuantity = null)
    {
        label = Text(label, 128, false);
        // The pattern is false for null, so a missing damage value passes, while 0 or -5 throws.
        if (observedDamage is <= 0) { throw new ArgumentOutOfRangeException(nameof(observedDamage)); }
        if (observedItem is not null) { observedItem = Text(observedItem, 256, false); }
        // A quantity needs an item, so quantity 3 with no item throws. An item without a quantity
        // is allowed.
        if (observedQuantity is <= 0 || (observedQuantity is not null && observedItem is null)) { throw new ArgumentException("Количество предметов требует названия и положительного целого числа.", nameof(observedQuantity)); }
        lock (_gate)
        {
            if (_finished) { throw new InvalidOperationException("Запись уже завершена."); }
            // Checked before adding, so the 257th call throws and the list stays at 256.
            if (_marks.Count == 256) { throw new InvalidOperationException("Лимит 256 отметок записи."); }
            var mark = new CaptureMark(_time.GetUtcNow().ToUniversalTime(), _time.GetElapsedTime(_started).TotalSeconds, label, observedDamage, observedItem, observedQuantity);
            _marks.Add(mark);
            try { Save("recording", null, null, null); }
            catch
            {
                // Drops the new mark so the list in memory matches the last manifest that was
                // saved.
                _marks.RemoveAt(_marks.Count - 1);
                throw;
            }
            return mark;
        }
    }

    public void Complete(string outcome, TransportStatus transport, string? error = null)
    {
        // "recording" is rejected, since it marks a manifest still in progress and is the only
        // outcome that leaves completedUtc null.
        if (outcome is not ("finished" or "stopped" or "failed")) { throw new ArgumentException("Неизвестный итог захвата.", nameof(outcome)); }
        // A 3000-character error is cut to its first 2048 characters.
        if (error is { Length: > 2048 }) { error = error[..2048]; }
        lock (_gate)
        {
            // Once a Complete has succeeded, later calls do nothing and the first outcome stays.
            if (_finished) { return; }
            string? hash = null;
            long? bytes = null;
            if (File.Exists(RecordingPath))
            {
                using var stream = File.OpenRead(RecordingPath);
                bytes = stream.Length;
                hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));
            }
            Save(outcome, transport, error, hash, bytes);
            _finished = true;
        }
    }

    private void Save(string outcome, TransportStatus? transport, string? error, string? hash, long? bytes = null)
    {
        // The GUID gives each save its own temp name, and CreateNew below fails rather than
        // overwrite an existing file.
        var temp = ManifestPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var root = new
        {
            schema = "aion-own-study/v1",
            classification = "BelleVioIndependent",
            software = typeof(CaptureStudy).Assembly.GetName().Version?.ToString(),
            capture = "local Npcap capture filtered to the TCP connections of AION2.exe",
            region = _region,
            clientVersion = _clientVersion,
            adapter = _adapter,
            operatingSystem = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            architecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
            startedUtc = _startedUtc,
            completedUtc = outcome == "recording" ? (DateTimeOffset?)null : _time.GetUtcNow().ToUniversalTime(),
            durationSeconds = _time.GetElapsedTime(_started).TotalSeconds,
            outcome,
            recording = "traffic.pcap",
            recordingBytes = bytes,
            recordingSha256 = hash,
            transport,
            error,
            marks = _marks,
            rawCaptureContinuous = true,
            containsTimingEstimatesOnly = false,
            interpretation = "Отметки введены человеком и приблизительны. Они не являются декодированными ударами; сверяйте с видео. Нулевые потери Npcap не доказывают полноту боя."
        };
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                System.Text.Json.JsonSerializer.Serialize(stream, root, Json);
                // Flushing to disk before the move means the manifest is replaced only by fully
                // written content.
                stream.Flush(true);
            }
            File.Move(temp, ManifestPath, true);
        }
        finally
        {
            // After a successful move the temp file is gone, so this deletes only what a failed
            // write or move left behind.
            if (File.Exists(temp)) { File.Delete(temp); }
        }
    }

    private static string Text(string value, int limit, bool optional)
    {
        // Length is checked before trimming, so 130 characters with a limit of 128 throws even if
        // trimming would make it fit.
        if (value is null || value.Length > limit || (!optional && string.IsNullOrWhiteSpace(value))) { throw new ArgumentException("Некорректная подпись записи."); }
        return value.Trim();
    }

    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web) { WriteIndented = true };
}
