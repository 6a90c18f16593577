/*
 * Turns PresentMon CSV text into frames, and frames into one FPS reading. PresentMonCsv splits
 * each line with a bounded quoted-field parser and learns column positions from a header line. It
 * then yields a PresentFrame only for a valid AION2.exe row, and drops rows seen before a usable
 * header. PresentMonAccumulator holds frames per process and swap chain under one lock. It trims
 * each chain to its last second, evicts chains idle for three seconds, and on Read reports the FPS
 * of the busiest chain.
 */
namespace BelleVio.Own.Telemetry;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

/// <summary>PresentMon 2.x CSV. <c>MsBetweenPresents</c> is the real present-to-present
/// interval; <c>MsUntilDisplayed</c>/<c>MsBetweenDisplayChange</c> belong to display latency.</summary>
public sealed class PresentMonCsv
{
    /// <summary>
    /// An empty line, or one longer than this, is rejected before splitting; each field is further
    /// capped at 1024 characters.
    /// </summary>
    public const int MaximumLineLength = 16_384;
    /// <summary>
    /// This is non-null only after a header names all five needed columns without duplicates, and
    /// the index fields below are meaningful only then.
    /// </summary>
    private volatile string[]? _header;
    private int _application, _process, _chain, _time, _interval;

    public bool HasHeader => _header is not null;

    /// <summary>Parses a source line. Header-only lines replace the layout. Only a measured
    /// AION2.exe row is promoted to a frame.</summary>
    public bool Accept(string line, out PresentFrame frame)
    {
        frame = default;
        // A leading byte-order mark is stripped so that the first header field can still match.
        if (!TryFields(line.TrimStart('\uFEFF'), out var values)) return false;
        // Any line with an Application field counts as a header, and the layout is cleared first.
        // An incomplete or duplicated header therefore leaves every later row rejected until a
        // good header arrives.
        if (values.Contains("Application", StringComparer.OrdinalIgnoreCase))
        {
            _header = null;
            if (values.Distinct(StringComparer.OrdinalIgnoreCase).Count() != values.Length) return false;
            _application = Find(values, "Application"); _process = Find(values, "ProcessID");
            _chain = Find(values, "SwapChainAddress"); _time = Find(values, "TimeInSeconds");
            _interval = Find(values, "msBetweenPresents");
            if (_application >= 0 && _process >= 0 && _chain >= 0 && _time >= 0 && _interval >= 0) _header = values;
            return false;
        }
        // A row must match the header's width. The swap chain is read as hex with an optional 0x
        // prefix, so "0x1A" gives 26. The interval must lie in (0, 60000] ms.
        if (_header is null || values.Length != _header.Length
            || !values[_application].Equals("AION2.exe", StringComparison.OrdinalIgnoreCase)
            || !int.TryParse(values[_process], NumberStyles.None, CultureInfo.InvariantCulture, out var process) || process <= 0
            || !ulong.TryParse(values[_chain].StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? values[_chain][2..] : values[_chain],
                NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var swapChain)
            || !double.TryParse(values[_time], NumberStyles.Float, CultureInfo.InvariantCulture, out var time)
            || !double.IsFinite(time) || time < 0
            || !double.TryParse(values[_interval], NumberStyles.Float, CultureInfo.InvariantCulture, out var interval)
            || !double.IsFinite(interval) || interval <= 0 || interval > 60_000) return false;
        frame = new(process, swapChain, time, interval);
        return true;
    }

    private static int Find(string[] values, string name) => Array.FindIndex(values,
        value => value.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>RFC4180 record parser with explicit limits for a concurrently-written file.</summary>
    private static bool TryFields(string line, out string[] fields)
    {
        fields = Array.Empty<string>();
        if (line.Length > MaximumLineLength || line.Length == 0) return false;
        var result = new List<string>();
        var current = new StringBuilder();
        var quoted = false; var closedQuote = false;
        for (var index = 0; index < line.Length; index++)
        {
            var value = line[index];
            if (quoted)
            {
                if (value == '"')
                {
                    if (index + 1 < line.Length && line[index + 1] == '"') { current.Append('"'); index++; }
                    else { quoted = false; closedQuote = true; }
                }
                else current.Append(value);
            }
            else if (value == ',')
            {
                // A record fails when a comma brings the field count to 64, so a record holds at
                // most 64 fields.
                result.Add(current.ToString().Trim()); current.Clear(); closedQuote = false;
                if (result.Count >= 64) return false;
            }
            else if (value == '"')
            {
                // A quote may only open a field; a quote after text, or after a closed quote,
                // makes the line malformed.
                if (current.Length > 0 || closedQuote) return false;
                quoted = true;
            }
            else
            {
                // Only whitespace may follow a closing quote, and the Trim at the comma removes
                // it.
                if (closedQuote && !char.IsWhiteSpace(value)) return false;
                current.Append(value);
            }
            if (current.Length > 1024) return false;
        }
        // An unterminated quote, as in a partly written line, rejects the whole record.
        if (quoted) return false;
        result.Add(current.ToString().Trim());
        fields = result.ToArray();
        return true;
    }
}

/// <summary>Konsistent FPS-rekonstruktion: den swapchain som presenterat flest bilder senaste sekunden,
/// med summerad frame-tid som nämnare.</summary>
public sealed class PresentMonAccumulator
{
    public const int MaximumChains = 32, MaximumSamplesPerChain = 2048;
    public const double StaleAfterSeconds = 3;
    private readonly Dictionary<(int Process, ulong SwapChain), Chain> _chains = new();
    private readonly object _gate = new();
    /// <summary>
    /// This is set on the first stored frame and never cleared; Read uses it to choose between the
    /// waiting text and the no-fresh-frames text.
    /// </summary>
    private bool _received;
    private sealed class Chain
    {
        public readonly Queue<PresentFrame> Samples = new();
        public double Arrival;
        /// <summary>
        /// This starts at -1 so that a first frame stamped at time 0 is still accepted.
        /// </summary>
        public double Latest = -1;
    }

    public void Accept(PresentFrame frame, double arrivalSeconds)
    {
        if (frame.ProcessId <= 0 || !double.IsFinite(frame.TimeSeconds) || frame.TimeSeconds < 0
            || !double.IsFinite(frame.IntervalMilliseconds) || frame.IntervalMilliseconds <= 0 || frame.IntervalMilliseconds > 60_000
            || !double.IsFinite(arrivalSeconds) || arrivalSeconds < 0) return;
        lock (_gate)
        {
            RemoveStale(arrivalSeconds);
            var key = (frame.ProcessId, frame.SwapChain);
            if (!_chains.TryGetValue(key, out var chain))
            {
                // Once 32 chains are tracked, frames for a new chain are dropped until stale
                // chains are evicted.
                if (_chains.Count >= MaximumChains) return;
                _chains[key] = chain = new();
            }
            // A frame that is not newer than the chain's last timestamp is ignored, which drops
            // duplicate and reordered rows.
            if (frame.TimeSeconds <= chain.Latest) return;
            chain.Latest = frame.TimeSeconds; chain.Arrival = arrivalSeconds; chain.Samples.Enqueue(frame);
            _received = true;
            // Keeps at most 2048 samples within one second of the newest one. The just-added frame
            // always survives, so Peek never sees an empty queue.
            while (chain.Samples.Count > MaximumSamplesPerChain || chain.Samples.Peek().TimeSeconds < frame.TimeSeconds - 1)
                chain.Samples.Dequeue();
        }
    }

    public FpsReading Read(double nowSeconds, IReadOnlySet<int>? activeProcesses = null)
    {
        lock (_gate)
        {
            RemoveStale(nowSeconds);
            // Picks the chain with the most samples, and prefers the latest arrival on a tie.
            var active = _chains.Where(pair => activeProcesses is null || activeProcesses.Contains(pair.Key.Process))
                .Select(pair => pair.Value).Where(value => value.Samples.Count > 0)
                .OrderByDescending(value => value.Samples.Count).ThenByDescending(value => value.Arrival).FirstOrDefault();
            if (active is null) return new(null, _received ? "Нет свежих кадров AION2.exe" : "Ожидание кадров AION2.exe");
            // For example, 120 samples that total 1000 ms give 1000*120/1000 = 120 FPS; the sum is
            // positive because every interval is.
            var frameTime = active.Samples.Sum(frame => frame.IntervalMilliseconds);
            return new(1000.0 * active.Samples.Count / frameTime, "AION2.exe · FPS по вызовам Present, активный swapchain");
        }
    }

    private void RemoveStale(double nowSeconds)
    {
        // Keys are copied first so that the dictionary is not changed while it is enumerated.
        foreach (var key in _chains.Where(pair => nowSeconds - pair.Value.Arrival >= StaleAfterSeconds).Select(pair => pair.Key).ToArray())
            _chains.Remove(key);
    }
}
