namespace BelleVio.Own;

/// <summary>Boss-death reminder configuration and persisted reminder progress.</summary>
/// <param name="NpcId">Catalog NPC identity.</param>
/// <param name="Name">Boss display name.</param>
/// <param name="RespawnMinutes">Respawn interval, measured from the last tracked death.</param>
/// <param name="LeadMinutes">Reminder lead time in minutes.</param>
/// <param name="LastDeathAt">Most recently observed tracked boss death.</param>
/// <param name="LastNotifiedDeathAt">Last respawn death that already produced a "Prepare" reminder.</param>
/// <param name="LastOneMinuteNotifiedDeathAt">Last respawn death that produced the optional one-minute warning.</param>
public sealed record BossReminderRule(int NpcId, string Name, int RespawnMinutes, int LeadMinutes = 5, bool Enabled = true, DateTimeOffset? LastDeathAt = null, DateTimeOffset? LastNotifiedDeathAt = null, DateTimeOffset? LastOneMinuteNotifiedDeathAt = null);

/// <summary>A computed respawn time for one boss-death rule.</summary>
/// <param name="Rule">The rule whose last death was observed.</param>
/// <param name="RespawnsAt">Computed as LastDeathAt + RespawnMinutes.</param>
public sealed record BossRespawn(BossReminderRule Rule, DateTimeOffset RespawnsAt);
