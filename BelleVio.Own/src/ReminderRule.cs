/*
 * Holds a named reminder schedule, disabled by default, with a five-minute default lead.
 */
using System;

namespace BelleVio.Own;

public sealed record ReminderRule(string Key, string Name, int[] UtcMinutesOfDay, int LeadMinutes = 5, bool Enabled = false, string TimeZoneId = "UTC", DayOfWeek[]? DaysOfWeek = null, bool IsBoss = false);
