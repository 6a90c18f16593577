/*
 * Checks the PresentMon executable's SHA-256, then runs it as a child process on the game and
 * feeds each stdout line through PresentMonCsv into PresentMonAccumulator. A reading goes to the
 * caller at most once per second, together with the ids of live game processes. Stderr is drained
 * alongside stdout, so its last non-blank line can explain an unexpected exit. Every run ends in
 * StopAsync, which launches a second PresentMon to terminate the named ETW session and kills the
 * child if that fails.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace BelleVio.Own.Telemetry;

public static class PresentMon
{
    public const string FileName = "PresentMon-2.6.0-x64.exe";
    public const string Sha256 = "b2a706bc6ad475749e3b7e3409263aa1e6906d45bdcf993f6dbc0f660188f1af";

    /// <summary>
    /// Disposes each Process it enumerates; a process that ends between enumeration and HasExited
    /// throws InvalidOperationException and is left out.
    /// </summary>
    private static HashSet<int> GameProcesses()
    {
        var result = new HashSet<int>();
        foreach (Process process in Process.GetProcessesByName("AION2"))
        {
            using (process)
            {
                try
                {
                    if (!process.HasExited) result.Add(process.Id);
                }
                catch (InvalidOperationException)
                {
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Shell execution is off because redirecting stdout and stderr requires it; the working
    /// directory is the executable's own folder.
    /// </summary>
    private static ProcessStartInfo StartInfo(string path) => new(Path.GetFullPath(path))
    {
        UseShellExecute = false,
        CreateNoWindow = true,
        WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(path))
    };

    /// <summary>
    /// The session is ended first so the child exits, then its exit is awaited up to 8 seconds; a
    /// timeout surfaces as TimeoutException, which leads to a kill and a second termination
    /// attempt.
    /// </summary>
    private static async Task StopAsync(Process child, string path, string session)
    {
        try
        {
            await StopSessionAsync(path, session);
            if (!child.HasExited)
                await child.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(8));
        }
        catch (Exception exception) when (exception is IOException or System.ComponentModel.Win32Exception or InvalidOperationException or TimeoutException)
        {
            if (!child.HasExited) child.Kill();
            await child.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(3));
            await StopSessionAsync(path, session);
        }
    }

    /// <summary>
    /// Runs the pinned PresentMon on AION2.exe and reports its FPS about once a second until
    /// cancelled; an executable whose SHA-256 differs is refused, and the session is always ended.
    /// </summary>
    public static async Task RunAsync(string path, Action<FpsReading> report, CancellationToken cancellation)
    {
        // A hash mismatch throws before any process starts; lowercase hex is produced to match the
        // constant.
        await using (var file = File.OpenRead(path))
            if (Convert.ToHexStringLower(await System.Security.Cryptography.SHA256.HashDataAsync(file, cancellation)) != Sha256)
                throw new InvalidDataException("PresentMon не совпадает с проверенной версией.");
        // Deriving the name from this process id lets StopSessionAsync target the same session,
        // and --stop_existing_session replaces a leftover session with this name.
        var session = "BelleVio-" + Environment.ProcessId;
        var start = StartInfo(path);
        foreach (var argument in new[] { "--process_name", "AION2.exe", "--output_stdout", "--v1_metrics", "--session_name", session, "--stop_existing_session" })
            start.ArgumentList.Add(argument);
        start.RedirectStandardOutput = start.RedirectStandardError = true;
        using var child = Process.Start(start) ?? throw new IOException("PresentMon не запустился.");
        // Uses CancellationToken.None so stderr keeps draining after cancellation and cannot fill
        // its pipe and stall the child.
        var errors = ReadMessageAsync(child.StandardError, CancellationToken.None);
        var csv = new PresentMonCsv();
        var frames = new PresentMonAccumulator();
        var clock = Stopwatch.StartNew();
        var reported = TimeSpan.Zero;
        report(new FpsReading(null, "Ожидание кадров AION2.exe"));
        try
        {
            await foreach (var line in Lines(child.StandardOutput, cancellation))
            {
                // Frames are timestamped with this process's stopwatch, the same clock that Read
                // receives.
                if (csv.Accept(line, out var frame)) frames.Accept(frame, clock.Elapsed.TotalSeconds);
                // Reports happen only when a line arrives: lines at 0.4s and 1.2s give a report at
                // 1.2s, and the next one waits until at least 2.2s.
                if (clock.Elapsed - reported < TimeSpan.FromSeconds(1)) continue;
                reported = clock.Elapsed;
                report(frames.Read(reported.TotalSeconds, GameProcesses()));
            }
            // The output ends only when PresentMon stops on its own, which is a failure.
            throw new IOException("PresentMon завершился: " + await errors);
        }
        finally
        {
            // Runs on cancellation and on failure alike, so the ETW session is always ended.
            await StopAsync(child, path, session);
        }
    }

    /// <summary>Runs PresentMon once to end the named ETW session, waiting up to 8 seconds.</summary>
    private static async Task StopSessionAsync(string path, string session)
    {
        var start = StartInfo(path);
        foreach (var argument in new[] { "--session_name", session, "--terminate_existing_session" })
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("PresentMon не запустился.");
        await process.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(8));
    }

    /// <summary>
    /// Keeps only the last non-blank line, cut to 512 characters; a 600-character line keeps its
    /// first 512.
    /// </summary>
    private static async Task<string> ReadMessageAsync(StreamReader reader, CancellationToken cancellation)
    {
        string message = "";
        await foreach (string value in Lines(reader, cancellation))
            if (!string.IsNullOrWhiteSpace(value)) message = value.Length <= 512 ? value : value[..512];
        return message;
    }

    /// <summary>
    /// Reads 2048-character chunks and splits them on '\n', stripping trailing '\r'; a final line
    /// without a newline is still yielded when the stream ends.
    /// </summary>
    private static async IAsyncEnumerable<string> Lines(StreamReader reader, [EnumeratorCancellation] CancellationToken cancellation)
    {
        var buffer = new char[2048];
        var line = new System.Text.StringBuilder();
        int length;
        while ((length = await reader.ReadAsync(buffer.AsMemory(), cancellation)) != 0)
        {
            for (int i = 0; i < length; i++)
            {
                if (buffer[i] == '\n')
                {
                    yield return line.ToString().TrimEnd('\r');
                    line.Clear();
                    continue;
                }
                // The check comes before the append, so a line may hold exactly MaximumLineLength
                // characters, any '\r' included.
                if (line.Length >= PresentMonCsv.MaximumLineLength) throw new InvalidDataException("Слишком длинная строка PresentMon.");
                line.Append(buffer[i]);
            }
        }
        if (line.Length > 0) yield return line.ToString().TrimEnd('\r');
    }
}
