namespace BelleVio.Own.Network;

public sealed partial class CombatDecoder
{
    /// <summary>
    /// Takes one decoded event into the decoder's state and the engine. A fight idle past its
    /// timeout is closed first, and an ally's hit or heal after a close starts the next fight.
    /// Metadata the engine refuses is counted in MetadataFailures by its message.
    /// </summary>
    private void Apply(object recognized, DateTimeOffset time)
    {
        CloseIfIdle(time);
        switch (recognized)
        {
            case Hit hit:
                Hits++;
                TakeCombat(hit.Source, hit.Ability, hit.Periodic);
                _engine.Accept(hit);
                break;
            case Heal heal:
                Heals++;
                TakeCombat(heal.Source, heal.Ability, heal.Periodic);
                _engine.AcceptHealing(heal);
                break;
            case SkillCast cast:
                _engine.AcceptCast(cast);
                break;
            default:
                try
                {
                    ApplyMetadata(recognized, time);
                    Metadata++;
                }
                catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
                {
                    _metadataFailures[exception.Message] = _metadataFailures.GetValueOrDefault(exception.Message) + 1;
                }
                break;
        }
        Decoded?.Invoke(recognized);
    }

    /// <summary>
    /// Class skills name their source a player or bind an ownerless summon. After a close, an
    /// ally's hit or heal starts the next fight, which keeps identities and class evidence as
    /// ResetFight does.
    /// </summary>
    private void TakeCombat(ulong source, uint ability, bool periodic)
    {
        ReclaimPlayer(source, ability);
        BindByClass(source, ability, periodic);
        if (_closed is not null && !_npcTypes.Contains((uint)ResolveOwner(source)))
        {
            RebuildEngine(true);
            _closed = null;
        }
    }

    private void ApplyMetadata(object recognized, DateTimeOffset time)
    {
        switch (recognized)
        {
            case KnownActor actor:
                Identify(actor, time);
                break;
            case WireSpawn { Summon: true } summon:
                _summons[summon.Entity] = summon.NpcId;
                _unreadSpawns.Remove(summon.Entity);
                if (_npcTypes.Remove(summon.Entity) && _closed is null) _engine.ForgetNpcType(summon.Entity);
                if (summon.Ownerless && !_ownership.ContainsKey(summon.Entity))
                {
                    _ownerless.Add(summon.Entity);
                    if (_closed is null) BindOrphan(summon.Entity);
                }
                break;
            case WireSpawn spawn:
                // A spawn on a key that died before is a new life of that key.
                if (_dead.Remove(spawn.Entity)) _engine.ReviveTarget(spawn.Entity);
                _unreadSpawns.Remove(spawn.Entity);
                _classed.Remove(spawn.Entity);
                var target = new KnownTarget(spawn.Entity, spawn.NpcId, null, spawn.Name ?? "NPC #" + spawn.NpcId,
                    spawn.CurrentHealth, spawn.MaximumHealth);
                _engine.DescribeTarget(target);
                _npcTypes.Add(spawn.Entity);
                _npcs[spawn.Entity] = target;
                break;
            case WireOwner owner:
                _summons.TryAdd(owner.Entity, 0);
                Bind(owner);
                _ownership[owner.Entity] = owner;
                _ownerless.Remove(owner.Entity);
                break;
            case WireDeath death:
                _dead.Add(death.Entity);
                if (_players.ContainsKey(death.Entity) || _classed.ContainsKey(death.Entity))
                    _engine.RecordPlayerDeath(death.Entity, time);
                else if (!death.AlreadyDead && _npcTypes.Contains(death.Entity))
                {
                    // A described target is kept at zero health, which the kill evidence needs.
                    if (_npcs.TryGetValue(death.Entity, out var killed))
                    {
                        _engine.DescribeTarget(killed = killed with { Health = 0 });
                        _npcs[death.Entity] = killed;
                        NpcDied?.Invoke(killed, time);
                    }
                    if (_closed is null && _engine.ConfirmNpcDeath(death.Entity, time))
                        Close("Бой завершён: все цели повержены.", time, EncounterEndReason.TargetsDefeated);
                }
                break;
            case WireZone zone when zone.Map != _map:
                if (_map is not null) Close("Бой завершён: смена зоны.", reasonKind: EncounterEndReason.ZoneChanged);
                _map = zone.Map;
                _engine.MapId = zone.Map;
                break;
            case WireNpcHealth health when _npcs.TryGetValue(health.Entity, out var known):
                var updated = known with { Health = health.CurrentHealth };
                _engine.DescribeTarget(updated);
                _npcs[health.Entity] = updated;
                break;
            case WireRoster roster:
                _roster = roster.Members;
                MatchRoster();
                break;
        }
    }
}
