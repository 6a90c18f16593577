/*
 * Builds a capture readiness report from a fixed sequence of checks, each recorded as a code,
 * status and message. Read records the OS and architecture, then on Windows x64 tries the Npcap
 * library, adapter enumeration and the game's TCP connections. It attempts automatic adapter
 * selection only when both adapters and connections were found. Summarize validates the checks and
 * derives the readiness flag from the five prerequisite codes.
 */
using System.Runtime.InteropServices;

namespace BelleVio.Own.Network;

public sealed record CaptureDiagnosticCheck(string Code, string Status, string Message);

public sealed record CaptureDiagnosticReport(
    bool PrerequisitesReady,
    bool CaptureVerified,
    bool GameCodecVerified,
    IReadOnlyList<CaptureDiagnosticCheck> Checks);

public static class CaptureDiagnostics
{
    /// <summary>
    /// These codes decide PrerequisitesReady; adapter_selection, capture and codec results do not
    /// affect it.
    /// </summary>
    private static readonly string[] Prerequisites = ["os", "architecture", "npcap", "adapters", "game_tcp"];

    public static CaptureDiagnosticReport Read()
    {
        var checks = new List<CaptureDiagnosticCheck>();
        var windows = OperatingSystem.IsWindows();
        var x64 = RuntimeInformation.OSArchitecture == Architecture.X64 && RuntimeInformation.ProcessArchitecture == Architecture.X64;
        checks.Add(new("os", windows ? "ok" : "unsupported", windows
            ? "Windows: поддержанная ОС для диагностики захвата."
            : "Захват Npcap поддержан только на Windows; нативные проверки не выполнялись."));
        checks.Add(new("architecture", x64 ? "ok" : "unsupported", $"ОС: {RuntimeInformation.OSArchitecture}; процесс: {RuntimeInformation.ProcessArchitecture}. Нужны x64/x64."));
        // Native calls are not attempted off Windows x64, but the three native codes are still
        // recorded as skipped, so each prerequisite keeps exactly one entry.
        if (!windows || !x64)
        {
            foreach (var code in new[] { "npcap", "adapters", "game_tcp" })
                checks.Add(new(code, "skipped", "Нативная проверка пропущена: необходима Windows x64 и процесс x64."));
        }
        else
        {
            var npcapReady = false;
            var adaptersReady = false;
            var gameTcpReady = false;
            try
            {
                checks.Add(new("npcap", "ok", Npcap.LibraryVersion()));
                npcapReady = true;
            }
            catch (Exception error) when (Expected(error))
            {
                // A missing library file is reported as missing and any other expected failure as
                // error; exception types not listed by Expected propagate out of Read.
                checks.Add(new("npcap", error is FileNotFoundException or DllNotFoundException ? "missing" : "error", "Npcap недоступен: " + error.Message));
            }
            // Adapter enumeration depends on the Npcap API, whereas the game TCP check below runs
            // whatever the Npcap result was.
            if (!npcapReady) checks.Add(new("adapters", "skipped", "Перечисление адаптеров не выполнялось: Npcap API недоступен."));
            else try
            {
                var adapters = CapturePump.ListAdapters().Count;
                // Zero adapters raises no exception, but it still leaves adaptersReady false and
                // sets the status to missing.
                adaptersReady = adapters > 0;
                checks.Add(new("adapters", adapters > 0 ? "ok" : "missing", adapters > 0
                    ? $"Npcap перечислил адаптеры: {adapters}."
                    : "Npcap не перечислил адаптеры. Доступность драйвера и права захвата не подтверждены."));
            }
            catch (Exception error) when (Expected(error))
            {
                checks.Add(new("adapters", "error", "Перечисление адаптеров: " + error.Message));
            }
            try
            {
                var connections = GameConnections.Find(false).Count;
                gameTcpReady = connections > 0;
                checks.Add(new("game_tcp", connections > 0 ? "ok" : "missing", connections > 0
                    ? $"Установленные TCP-соединения AION2.exe: {connections}."
                    : "TCP-соединения AION2.exe не найдены. Запустите игру и войдите в неё."));
            }
            catch (Exception error) when (Expected(error))
            {
                checks.Add(new("game_tcp", "error", "Проверка TCP-соединений игры: " + error.Message));
            }
            // A failed automatic selection is recorded as manual, not error, and it cannot block
            // readiness because adapter_selection is not a prerequisite.
            if (adaptersReady && gameTcpReady)
            {
                try
                {
                    var adapter = CapturePump.ResolveAdapter(null);
                    checks.Add(new("adapter_selection", "ok", "Автоопределён адаптер: " + (adapter.InterfaceName ?? adapter.Description) + ". Получение пакетов ещё не проверялось."));
                }
                catch (Exception error) when (Expected(error))
                {
                    checks.Add(new("adapter_selection", "manual", error.Message));
                }
            }
            else checks.Add(new("adapter_selection", "skipped", "Автовыбор ожидает доступные адаптеры Npcap и TCP-соединения игры."));
        }
        // These two checks are always added as unverified, whatever happened above.
        checks.Add(new("capture", "unverified", "Диагностика не запускает захват. Успешное получение пакетов и выбор адаптера ещё не проверены."));
        checks.Add(new("codec", "unverified", "Свой декодер проверен на записи игрового боя; полнота текущего сеанса не подтверждена."));
        return Summarize(checks);
    }

    public static CaptureDiagnosticReport Summarize(IEnumerable<CaptureDiagnosticCheck> checks)
    {
        ArgumentNullException.ThrowIfNull(checks);
        var snapshot = checks.ToArray();
        if (snapshot.Any(check => check is null || string.IsNullOrWhiteSpace(check.Code) || string.IsNullOrWhiteSpace(check.Status) || string.IsNullOrWhiteSpace(check.Message)))
            throw new ArgumentException("Диагностическая проверка должна содержать code/status/message.", nameof(checks));
        // Each prerequisite code must occur exactly once, and that entry must be ok; for example,
        // two os entries, or os marked unsupported, yields false. This method always sets both
        // verification flags to false.
        return new(
            Prerequisites.All(code => snapshot.Count(check => check.Code == code) == 1 && snapshot.Any(check => check.Code == code && check.Status == "ok")),
            false,
            false,
            Array.AsReadOnly(snapshot));
    }

    /// <summary>
    /// These exception types become recorded check failures; any other type, such as
    /// OutOfMemoryException, escapes the catch filters.
    /// </summary>
    private static bool Expected(Exception error) => error is IOException
        or UnauthorizedAccessException or ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException
        or DllNotFoundException or EntryPointNotFoundException or BadImageFormatException;
}
