/*
 * Holds one boss reminder's editable fields, with respawn and lead minutes kept as unparsed text.
 */
namespace BelleVio.Own.App;

public sealed record BossReminderDraft(
    string NpcId,
    string Name,
    string RespawnMinutes,
    string LeadMinutes,
    bool Enabled);
