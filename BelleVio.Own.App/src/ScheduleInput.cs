/*
 * Parses a comma-separated list of 24-hour times into minutes after midnight, sorted with
 * duplicates removed, and rejects the whole input if any entry is bad.
 */
using System.Globalization;

namespace BelleVio.Own.App;

public static class ScheduleInput
{
    /// <summary>
    /// Пустой ввод — пустое расписание; иное — строгое
    /// «HH:mm, …»: мусор не превращается в полночь.
    /// </summary>
    public static bool TryParse(string? text, out int[] minutes)
    {
        minutes = [];
        if (string.IsNullOrWhiteSpace(text))
            return true;
        // Oversized input is refused before it is split.
        if (text.Length > 16384)
            return false;
        // Entries are trimmed, but an empty entry such as the one in "09:00,,10:00" still fails
        // the exact "HH:mm" parse; on any failure the output stays empty.
        var parts = text.Split(',', StringSplitOptions.TrimEntries);
        var parsed = new int[parts.Length];
        for (var index = 0; index < parts.Length; index++)
        {
            if (!TimeOnly.TryParseExact(parts[index], "HH:mm",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
                return false;
            parsed[index] = time.Hour * 60 + time.Minute;
        }
        // For example "23:59, 00:00, 00:00" gives [0, 1439].
        minutes = parsed.Distinct().Order().ToArray();
        return true;
    }

    public static void SelfCheck()
    {
        if (!TryParse("23:59, 00:00, 00:00", out var ok)
            || !ok.SequenceEqual(new[] { 0, 23 * 60 + 59 })
            || !TryParse("", out var empty) || empty.Length != 0
            || TryParse("24:00", out _) || TryParse("09:00,,10:00", out _)
            || TryParse("nine", out _))
        {
            throw new InvalidOperationException(Tr.T("Проверка ввода расписания не пройдена."));
        }
    }
}
