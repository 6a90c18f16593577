using System.Globalization;

namespace BelleVio.Own.App;

internal static class TimeText
{
    public static string Duration(TimeSpan value)
    {
        // Negative spans are shown as 00:00.
        if (value < TimeSpan.Zero) value = TimeSpan.Zero;
        // From one hour on, hours are not wrapped at 24: 26 h 5 min 3 s gives "26:05:03"; below an
        // hour, "mm:ss" such as "07:09".
        return value.TotalHours >= 1
            ? string.Create(CultureInfo.InvariantCulture, $"{(long)value.TotalHours}{value:\\:mm\\:ss}")
            : value.ToString("mm\\:ss", CultureInfo.InvariantCulture);
    }
}
