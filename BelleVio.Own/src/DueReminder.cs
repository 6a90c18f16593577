/*
 * Carries one upcoming reminder's timing and source, and derives its lead label.
 */
using System;

namespace BelleVio.Own;

public sealed record DueReminder(
    string Key,
    string Name,
    DateTimeOffset StartsAt,
    string Source,
    int LeadSeconds = 300)
{
    /// <summary>
    /// Only 60 and 300 get minute wording; any other lead, such as 120, falls back to seconds.
    /// </summary>
    public string PhaseLabel => LeadSeconds switch
    {
        60 => "через 1 минуту",
        300 => "через 5 минут",
        _ => $"через {LeadSeconds} секунд"
    };
}
