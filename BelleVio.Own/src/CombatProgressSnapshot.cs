using System;

namespace BelleVio.Own;

/// <summary>
/// Damage/action state of the attempt currently displayed by the combat engine.
/// </summary>
public sealed record CombatProgressSnapshot(
    FightSummary Attempt,
    DateTimeOffset ObservedAt,
    DateTimeOffset LastPartyDamageAt,
    int Revision);
