/*
 * Records for a known participant and a known NPC target. The pause observer treats null Health as
 * unconfirmed.
 */
namespace BelleVio.Own;

public sealed record KnownActor(
    ulong Key,
    string Name,
    CombatRole Role = CombatRole.Unknown,
    bool IsOwn = false,
    int? ServerId = null);

public sealed record KnownTarget(
    ulong Key,
    int NpcId,
    int? Level,
    string Name,
    long? Health = null,
    long? MaximumHealth = null);
