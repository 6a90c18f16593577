/*
 * Holds calendar reminder settings as entered, with lead minutes and UTC times kept as raw text.
 */
namespace BelleVio.Own.App;

public sealed record CalendarReminderDraft(
    bool Enabled,
    string LeadMinutes,
    string UtcTimes);
