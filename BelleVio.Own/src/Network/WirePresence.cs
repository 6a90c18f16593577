using System.Collections.Generic;

namespace BelleVio.Own.Network;

// Presence payloads: actor spawn, owner binding, death, zone context and the
// member roster an owner reports to its peers.

/// <summary>Actor spawn: who exists on the map (<c>WireSpawn</c>).</summary>
/// <param name="Summon">True when the spawned actor is a summon.</param>
/// <param name="Name">The in-game display name, if known.</param>
/// <param name="Ownerless">True when no owner name is known at spawn.</param>
/// <param name="OwnerName">The owner's character name, if known.</param>
/// <param name="CurrentHealth">The health reported at spawn, if known.</param>
internal sealed record WireSpawn(uint Entity, int NpcId, long? MaximumHealth,
  bool Summon, string? Name = null, bool Ownerless = false, string? OwnerName = null,
  long? CurrentHealth = null);

/// <summary>Owner bind: which master a summoned module obeys (<c>WireOwner</c>).</summary>
internal sealed record WireOwner(uint Entity, uint Owner, string? Name, int ServerId);

/// <summary>Entity death (<c>WireDeath</c>).</summary>
internal sealed record WireDeath(uint Entity, bool AlreadyDead);

/// <summary>Zone context: current map (<c>WireZone</c>).</summary>
internal sealed record WireZone(int Map);

/// <summary>The member roster the owner reports on, each member paired with
/// the combat role the owner classified for it.</summary>
internal sealed record WireRoster(IReadOnlyList<(string Name, CombatRole Role)> Members);
