/*
 * Turns a minimum and maximum percentage into Russian-formatted text, shown as one value when both
 * ends format the same or as a dashed range.
 */
using System.Globalization;

namespace BelleVio.Own;

public static class ChanceText
{
    /// <summary>Formats a calculated probability without rounding rare or inevitable cases to zero or 100.</summary>
    public static string Format(decimal? minimum, decimal? maximum)
    {
        // Range checks run before the null check, so one out-of-range value throws even if the
        // other is null.
        if (minimum is < 0m or > 100m) throw new ArgumentOutOfRangeException(nameof(minimum));
        if (maximum is < 0m or > 100m) throw new ArgumentOutOfRangeException(nameof(maximum));
        if (minimum is null || maximum is null) return "неизвестно";
        if (minimum > maximum) throw new ArgumentException("Minimum percentage must not exceed maximum percentage.");

        static string Value(decimal percent)
        {
            // 0.004 becomes "<0,01%" instead of rounding to zero.
            if (percent > 0m && percent < 0.01m) return "<0,01%";
            var invariant = percent.ToString("0.######", CultureInfo.InvariantCulture);
            // 99.9999999 rounds to "100" at six decimals, so it is shown as "<100%".
            if (percent < 100m && invariant == "100") return "<100%";
            return percent.ToString("0.######", CultureInfo.GetCultureInfo("ru-RU")) + '%';
        }

        var lower = Value(minimum.Value);
        var upper = Value(maximum.Value);
        return lower == upper ? lower : $"{lower} – {upper}";
    }
}

/// <summary>Archive load result containing the requested encounter.</summary>
public sealed record ArchiveRecovery(Guid Id, CombatView View);
