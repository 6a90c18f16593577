/*
 * Holds all combat state for one encounter and updates it as each event arrives. Identity calls
 * (Identify, DescribeTarget, RecognizeNpc, RecognizePlayer and BindSummon) sort keys into players,
 * NPCs and summons. Party-damage and healing filters depend on that sorting, so these calls often
 * replay the stored hits and heals through RebuildTotals. Accept and AcceptHealing validate,
 * deduplicate and cap events, append them and add them to running totals, while target starts,
 * reuse marks and commentary selection are tracked alongside. Evidence builders group hits per
 * target into attempts with workloads and cumulative progress samples, and Reset clears the
 * encounter, optionally with identities.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace BelleVio.Own;

public sealed partial class FightEngine
{
    /// <summary>
    /// Sum of progress samples reserved by emitted attempts; every new budget subtracts it from the
    /// archive limit.
    /// </summary>
    private int _reservedProgressSamples;
    private CombatProgressSnapshot? _progressSnapshot;
    private DateTimeOffset? _progressReadAt;
    /// <summary>
    /// Set on focus-copy engines so that their Read never builds progress.
    /// </summary>
    private bool _skipProgress;
    private EncounterEvidence? _evidence;
    /// <summary>
    /// Set when the own character changes or is renamed after events began; it blocks progress,
    /// activity and attempt emission until Reset.
    /// </summary>
    private bool _ownIdentityChanged;
    private bool _skipTimeline;
    /// <summary>
    /// Earliest and latest counted event times; AddToTotals only widens them, and RebuildTotals
    /// recomputes them.
    /// </summary>
    private DateTimeOffset? _first;
    private DateTimeOffset? _last;
    private DateTimeOffset? _finished;
    /// <summary>
    /// Victim of the own actor's latest counted hit, or of the latest hit on a described target
    /// while no own actor is known.
    /// </summary>
    private ulong? _target;
    private ulong? _ownActor;
    /// <summary>
    /// Commentary state: the own character's current target, when it was selected, and its latest
    /// action and damage times.
    /// </summary>
    private ulong? _commentaryOwnTarget;
    private DateTimeOffset? _commentaryOwnTargetAt;
    private DateTimeOffset? _commentaryOwnActionAt;
    private DateTimeOffset? _commentaryOwnDamageAt;
    private decimal _damage;
    private decimal _healing;
    private FocusCache? _focus;
    /// <summary>
    /// Bumped by RebuildTotals and Reset so that a focus cache built from older totals is
    /// discarded.
    /// </summary>
    private long _generation;
    internal static readonly TimeSpan NpcAttemptSettlement = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Marks a key that already had a start as a reused life and clears its death, pending attempt,
    /// defeat and encounter membership, so the next life starts fresh.
    /// </summary>
    internal void ReviveTarget(ulong key)
    {
        if (_targetStarts.ContainsKey(key))
        {
            _reusedTargets.Add(key);
        }
        ResetCommentaryTargetLife(key);
        _npcDeathTimes.Remove(key);
        _pendingNpcAttempts.Remove(key);
        _defeatedTargets.Remove(key);
        _encounterTargets.Remove(key);
    }

    internal void ConfirmPlayerAlive(ulong key, DateTimeOffset? at = null)
    {
        // Without a time and without any event there is nothing to compare, so the call does
        // nothing.
        if ((at ?? _last) is not {} observed)
        {
            return;
        }
        if (!_lastPlayerAlive.TryGetValue(key, out var alive) || observed > alive)
        {
            _lastPlayerAlive[key] = observed;
        }
        // An alive report at or after the latest death clears that death; only an actual removal
        // invalidates progress.
        if (!_lastPlayerDeaths.TryGetValue(key, out var death) || observed >= death)
        {
            if (_lastPlayerDeaths.Remove(key))
            {
                InvalidateProgress();
            }
        }
    }

    public void Identify(KnownActor actor)
    {
        const int MinimumServerId = 1000;
        const int MaximumServerId = 2999;
        // Rejects a zero key, a blank or over-long name, an undefined role, or a server id outside
        // 1000–2999.
        if (actor.Key == 0 || string.IsNullOrWhiteSpace(actor.Name) || actor.Name.Length > 128
            || !Enum.IsDefined(actor.Role) || actor.ServerId is < MinimumServerId or > MaximumServerId)
        {
            throw new ArgumentException("Некорректная запись игрока.", nameof(actor));
        }
        // At most 4096 actors; an existing key can always be updated.
        if (_actors.Count >= 4096 && !_actors.ContainsKey(actor.Key))
        {
            throw new InvalidOperationException("Лимит известных участников.");
        }
        var existed = _actors.TryGetValue(actor.Key, out var previous);
        // Any change to the stored record invalidates progress.
        if (!existed || previous != actor)
        {
            InvalidateProgress();
        }
        // A different trimmed name, or a different known server id, counts as a new identity and
        // drops the key's skill-derived role.
        var identityChanged = existed && previous!.Name != actor.Name.Trim()
            || existed && previous!.ServerId is {} previousServer && actor.ServerId is {} actorServer && previousServer != actorServer;
        if (identityChanged)
        {
            _skillRoles.Remove(actor.Key);
        }
        // A repeated identification may only widen the previously verified evidence.
        actor = existed && !identityChanged
            ? actor with { Role = actor.Role == CombatRole.Unknown ? previous!.Role : actor.Role, ServerId = actor.ServerId ?? previous!.ServerId }
            : actor;
        // Kept to detect below whether the own key moved.
        var previousOwn = _ownActor;
        // Existing observations carry no server identity. A name change or server ID
        // witness means we cannot prove they belonged to the selected character.
        if (_first is not null && ((actor.IsOwn && previousOwn is not null && previousOwn != actor.Key)
            || (identityChanged && previous?.IsOwn == true)))
        {
            // Earlier events stay recorded but can no longer be attributed to the selected
            // character.
            _ownIdentityChanged = true;
        }
        if (actor.IsOwn)
        {
            // Only one actor may carry the own flag, so every other own actor loses it.
            foreach (var duplicate in _actors.Where(p => p.Value.IsOwn && p.Key != actor.Key).Select(p => p.Key).ToArray())
            {
                _actors[duplicate] = _actors[duplicate] with { IsOwn = false };
            }
        }
        _actors[actor.Key] = actor with { Name = actor.Name.Trim() };
        _unnamedPlayers.Remove(actor.Key);
        if (actor.IsOwn)
        {
            _ownActor = actor.Key;
        }
        else if (_ownActor == actor.Key)
        {
            _ownActor = null;
        }
        // A player identity removes an NPC classification, unless the key is a described target.
        ForgetNpcType(actor.Key);
        // Totals are rebuilt when the own key moved or the actor is new, because own-target
        // selection and player classification shape them.
        if (previousOwn != _ownActor || !existed)
        {
            if (_finished is null && (_hits.Count > 0 || _heals.Count > 0))
            {
                RebuildTotals();
            }
            // A new actor's stored hits and heals are replayed so that its skill-class evidence
            // catches up.
            if (!existed && _finished is null)
            {
                foreach (var hit in _hits)
                {
                    if (hit.Source == actor.Key)
                    {
                        RecordSkillClass(hit.Source, hit.Ability, hit.Periodic);
                    }
                }
                foreach (var heal in _heals)
                {
                    if (heal.Source == actor.Key)
                    {
                        RecordSkillClass(heal.Source, heal.Ability, heal.Periodic);
                    }
                }
            }
        }
    }

    public void DescribeTarget(KnownTarget target)
    {
        // Rejects a zero key, a missing NPC id, a level outside 1–1000, a blank or over-long name,
        // negative health, non-positive maximum health, or health above maximum.
        if (target.Key == 0 || target.NpcId is not > 0 || target.Level is < 1 or > 1000
            || string.IsNullOrWhiteSpace(target.Name) || target.Name.Length > 256
            || target.Health is < 0 || target.MaximumHealth is <= 0
            || target.Health > target.MaximumHealth)
        {
            throw new ArgumentException("Некорректная запись цели.", nameof(target));
        }
        if (_targets.Count >= 4096 && !_targets.ContainsKey(target.Key))
        {
            throw new InvalidOperationException("Лимит известных целей.");
        }
        if (_npcTypes.Count >= 4096 && !_npcTypes.Contains(target.Key))
        {
            throw new InvalidOperationException("Лимит известных типов NPC.");
        }
        // A first description, or a changed NPC id or maximum health, invalidates progress.
        var first = !_targets.ContainsKey(target.Key);
        if (first || _targets.TryGetValue(target.Key, out var knownTarget) && (knownTarget.NpcId != target.NpcId || knownTarget.MaximumHealth != target.MaximumHealth))
        {
            InvalidateProgress();
        }
        // A maximum-health change for a started target makes its start inexact, because the
        // near-full-health check used the old maximum.
        if (_targetStarts.TryGetValue(target.Key, out var observedStart) && _targets.TryGetValue(target.Key, out var previousType) && previousType.MaximumHealth != target.MaximumHealth)
        {
            _targetStarts[target.Key] = observedStart with { Exact = false };
            InvalidateProgress();
        }
        // A started key that changes NPC id, or shows positive health after a recorded death, is a
        // new life: commentary resets and its death time and pending attempt are dropped.
        if (_targetStarts.ContainsKey(target.Key)
            && _targets.TryGetValue(target.Key, out var previousTarget)
            && (previousTarget.NpcId != target.NpcId || target.Health is > 0 && _npcDeathTimes.ContainsKey(target.Key)))
        {
            ResetCommentaryTargetLife(target.Key);
            _reusedTargets.Add(target.Key);
            _npcDeathTimes.Remove(target.Key);
            _pendingNpcAttempts.Remove(target.Key);
        }
        // Describing a target also classifies it as an NPC and removes any player-side role or
        // unnamed-player entry.
        _targets[target.Key] = target;
        _npcTypes.Add(target.Key);
        _skillRoles.Remove(target.Key);
        _unnamedPlayers.Remove(target.Key);
        // Totals are rebuilt only for a newly described key that already appears as a source,
        // healer, heal target or hit target.
        if (first && _finished is null && (_sums.ContainsKey(target.Key)
            || _healingSums.ContainsKey(target.Key) || _healingTargets.Contains(target.Key) || _hits.Any(hit => hit.Target == target.Key)))
        {
            RebuildTotals();
        }
    }
    // Attribute-only segments prove that an entity is an NPC without declaring
    // it destroyed. These are numeric IDs, not player names or addresses.
    public void RecognizeNpc(ulong key)
    {
        if (key == 0)
        {
            throw new ArgumentException("Некорректный сетевой ID NPC.", nameof(key));
        }
        // Repeated recognition is a no-op and does not count against the limit.
        if (_npcTypes.Contains(key))
        {
            return;
        }
        if (_npcTypes.Count >= 4096)
        {
            throw new InvalidOperationException("Лимит известных типов NPC.");
        }
        _npcTypes.Add(key);
        _skillRoles.Remove(key);
        _unnamedPlayers.Remove(key);
        // Rebuilds only when the key already affects totals as a source, healer, heal target or
        // victim.
        if (_finished is null && (_sums.ContainsKey(key) || _healingSums.ContainsKey(key)
            || _healingTargets.Contains(key) || _hits.Any(hit => hit.Target == key)))
        {
            RebuildTotals();
        }
    }

    // Keep a player key known from a class-skill cast available for owner resolution. This
    // provides neither a character name nor class evidence.
    public void RecognizePlayer(ulong key)
    {
        // Keys already known as actor, NPC, summon or unnamed player are left unchanged.
        if (key == 0 || _actors.ContainsKey(key) || _npcTypes.Contains(key) || _owners.ContainsKey(key)
            || _unnamedPlayers.Contains(key))
        {
            return;
        }
        if (_unnamedPlayers.Count >= 4096)
        {
            throw new InvalidOperationException("Лимит неназванных игроков.");
        }
        _unnamedPlayers.Add(key);
        // A completed encounter intentionally keeps its old snapshot. A late
        // identification witness must not rewrite sources, healers or noise rows.
        if (_finished is not null)
        {
            return;
        }
        // Hits on this key stop counting as party damage once it is a player, so totals are
        // rebuilt.
        if (_hits.Any(hit => ResolveOwner(hit.Target) == key))
        {
            RebuildTotals();
        }
        // Stored events from this key are replayed into skill-class evidence.
        foreach (var hit in _hits)
        {
            if (hit.Source == key)
            {
                RecordSkillClass(hit.Source, hit.Ability, hit.Periodic);
            }
        }
        foreach (var heal in _heals)
        {
            if (heal.Source == key)
            {
                RecordSkillClass(heal.Source, heal.Ability, heal.Periodic);
            }
        }
    }

    private bool IsPlayer(ulong key) => _actors.ContainsKey(key) || _unnamedPlayers.Contains(key);

    public void BindSummon(ulong summon, ulong owner)
    {
        // A summon must differ from its owner and both keys must be non-zero.
        if (summon == 0 || owner == 0 || summon == owner)
        {
            throw new ArgumentException("Некорректный владелец призыва.");
        }
        if (_owners.TryGetValue(summon, out var knownOwner) && knownOwner == owner)
        {
            return;
        }
        if (_owners.Count >= 4096 && !_owners.ContainsKey(summon))
        {
            throw new InvalidOperationException("Лимит призывов.");
        }
        // Walks the owner's chain up to 32 links; example: with B bound to A, binding A to B
        // reaches A again and throws as a cycle.
        var current = owner;
        for (var seen = 0; ; seen++)
        {
            if (current == summon || seen >= 32)
            {
                throw new ArgumentException("Циклическая или слишком длинная цепочка владельцев.");
            }
            if (!_owners.TryGetValue(current, out var next))
            {
                break;
            }
            current = next;
        }
        // A summon is no longer treated as an unnamed player, and while running the totals are
        // replayed so its damage moves to the owner.
        _owners[summon] = owner;
        _unnamedPlayers.Remove(summon);

        if (_finished is null)
        {
            RebuildTotals();
        }
    }

    public bool Accept(Hit hit)
    {
        // Invalid hits are counted as a problem, which marks the evidence incomplete.
        if (hit.Source == 0 || hit.Target == 0 || hit.Amount <= 0 || hit.Identity?.Length > 128)
        {
            MarkIncomplete("Некорректное событие урона отклонено.");
            return false;
        }
        if (_finished is not null)
        {
            MarkIncomplete("Событие после завершения боя отклонено; нужен новый бой.");
            return false;
        }
        // A repeated identity is dropped without a notice.
        if (hit.Identity is not null && _identities.Contains(hit.Identity))
        {
            return false;
        }
        // Hits and heals share one budget of MaximumHits events.
        if (_hits.Count + _heals.Count == MaximumHits)
        {
            MarkIncomplete("Достигнут лимит событий боя; новые события не учтены.");
            return false;
        }
        var source = ResolveOwner(hit.Source);
        // A new party source beyond 4096 is rejected; NPC-owned sources are exempt.
        if (!_npcTypes.Contains(source) && _sums.Count >= 4096 && !_sums.ContainsKey(source))
        {
            MarkIncomplete("Достигнут лимит участников боя; новый источник не учтён.");
            return false;
        }
        // The identity is recorded only after every check passed, so a rejected hit can be sent
        // again.
        if (hit.Identity is not null)
        {
            _identities.Add(hit.Identity);
        }
        // Appending before AddToTotals keeps _hits the source that RebuildTotals replays.
        _hits.Add(hit);
        ObserveTargetStart(hit);
        AddToTotals(hit);
        RecordSkillClass(hit.Source, hit.Ability, hit.Periodic);
        return true;
    }

    public void AcceptCast(SkillCast cast)
    {
        // Casts are stored only while running; once MaximumHits casts are stored, later ones are
        // dropped and _castsComplete is cleared, so BuildTimeline falls back to damage-derived
        // uses.
        if (_finished is not null || cast.Source == 0)
        {
            return;
        }
        if (_casts.Count == MaximumHits)
        {
            _castsComplete = false;
            return;
        }
        _casts.Add(cast);
    }

    public bool AcceptHealing(Heal heal)
    {
        // Same validation, duplicate and budget rules as Accept, with a separate identity set for
        // heals.
        if (heal.Source == 0 || heal.Target == 0 || heal.Amount <= 0 || heal.Identity?.Length > 128)
        {
            MarkIncomplete("Некорректное событие лечения отклонено.");
            return false;
        }
        if (_finished is not null)
        {
            MarkIncomplete("Событие после завершения боя отклонено; нужен новый бой.");
            return false;
        }
        if (heal.Identity is not null && _healIdentities.Contains(heal.Identity))
        {
            return false;
        }
        if (_hits.Count + _heals.Count == MaximumHits)
        {
            MarkIncomplete("Достигнут лимит событий боя; новые события не учтены.");
            return false;
        }
        // The 4096 healer cap applies only to heals that AddToTotals would count.
        var source = ResolveOwner(heal.Source);
        if (!_npcTypes.Contains(source) && !_npcTypes.Contains(ResolveOwner(heal.Target))
            && _healingSums.Count >= 4096 && !_healingSums.ContainsKey(source))
        {
            MarkIncomplete("Достигнут лимит участников лечения; новый источник не учтён.");
            return false;
        }
        if (heal.Identity is not null)
        {
            _healIdentities.Add(heal.Identity);
        }
        _heals.Add(heal);
        AddToTotals(heal);
        RecordSkillClass(heal.Source, heal.Ability, heal.Periodic);
        return true;
    }

    /// <summary>
    /// Follows summon links at most 32 times; a key with no owner resolves to itself.
    /// </summary>
    private ulong ResolveOwner(ulong key)
    {
        for (var depth = 0; depth < 32 && _owners.TryGetValue(key, out var owner); depth++)
        {
            key = owner;
        }
        return key;
    }

    /// <summary>
    /// Records when party damage first reached each victim; an earlier late-arriving hit moves the
    /// start back and marks it inexact.
    /// </summary>
    private void ObserveTargetStart(Hit hit)
    {
        if (!CountsAsPartyDamage(hit, out var source))
        {
            return;
        }
        var victim = ResolveOwner(hit.Target);
        if (_targetStarts.TryGetValue(victim, out var observed))
        {
            if (hit.Time < observed.At)
            {
                _targetStarts[victim] = (hit.Time, false);
                InvalidateProgress();
            }
            return;
        }
        // A new start is exact only if the described target was at 95 % health or more, e.g. 9,600
        // of 10,000.
        var exact = _targets.TryGetValue(victim, out var target)
            && target.Health is {} current && target.MaximumHealth is {} maximum
            && current >= maximum * 0.95m;
        _targetStarts[victim] = (hit.Time, exact);
        InvalidateProgress();
    }

    // Start NPC means an ally source against a non-player target.
    private bool CountsAsPartyDamage(Hit hit, out ulong owner)
    {
        // The owner is set even when the result is false, because callers use it for timelines.
        owner = ResolveOwner(hit.Source);
        return !_npcTypes.Contains(owner) && !IsPlayer(ResolveOwner(hit.Target));
    }

    private void AddToTotals(Hit hit)
    {
        // Damage taken is tallied for player victims before the party filter, so attacks from NPCs
        // count.
        var victim = ResolveOwner(hit.Target);
        if (IsPlayer(victim))
        {
            _taken[victim] = _taken.GetValueOrDefault(victim) + hit.Amount;
        }
        // Only non-periodic hits whose raw source is the own key move commentary state; summon
        // hits do not.
        if (_ownActor == hit.Source && !hit.Periodic)
        {
            RememberLatest(ref _commentaryOwnActionAt, hit.Time);
            // A completed attempt re-keys the same damage NPC. Its late prelude must not
            // prevent the player from selecting the next life.
            if (!_commentaryTargetReusedAt.TryGetValue(victim, out var overwritten) || hit.Time > overwritten)
            {
                // Commentary ignores damage stamped before the current target/fight. A
                // score-board target can therefore never become damage-active through a
                // stale own-action time.
                if (_commentaryOwnTargetAt is not {} selected || hit.Time >= selected)
                {
                    // Switching the commentary target invalidates progress.
                    if (_commentaryOwnTarget != victim)
                    {
                        InvalidateProgress();
                    }
                    _commentaryOwnTarget = victim;
                    _commentaryOwnTargetAt = hit.Time;
                }
            }
        }
        if (!CountsAsPartyDamage(hit, out var source))
        {
            return;
        }
        if (_ownActor == source)
        {
            RememberLatest(ref _commentaryOwnDamageAt, hit.Time);
        }
        else if (IsPlayer(source) && _targets.ContainsKey(victim))
        {
            // The latest hit by another player on a described target feeds the commentary's
            // foreign-damage time.
            if (!_commentaryOtherDamage.TryGetValue(victim, out var existing) || hit.Time > existing)
            {
                _commentaryOtherDamage[victim] = hit.Time;
            }
        }
        // A new source beyond 4096 is dropped from the tallies with a problem, but its hit remains
        // stored.
        if (_sums.Count >= 4096 && !_sums.ContainsKey(source))
        {
            MarkIncomplete("Достигнут лимит участников боя; новый источник не учтён.");
            return;
        }
        if (!_sums.TryGetValue(source, out var skills))
        {
            _sums[source] = skills = [];
        }
        if (!skills.TryGetValue(hit.Ability, out var tally))
        {
            skills[hit.Ability] = tally = new();
        }
        tally.Damage += hit.Amount;
        tally.Hits++;
        if (hit.Critical) tally.Critical++;
        tally.Max = Math.Max(tally.Max, hit.Amount);
        // Total damage sums only party damage, so it matches the sum of all participant rows.
        _damage += hit.Amount;
        var boss = ResolveOwner(hit.Target);
        // An NPC victim of party damage joins the encounter targets that defeat checks use.
        if (_npcTypes.Contains(boss)) _encounterTargets.Add(boss);
        // First and last times move only for counted party damage and player-side heals.
        _first = _first is null || hit.Time < _first ? hit.Time : _first;
        _last = _last is null || hit.Time > _last ? hit.Time : _last;
        // With an own actor, only its own hits move the focus target; otherwise any hit on a
        // described target does.
        if (_ownActor is {} own)
        {
            if (source == own) _target = hit.Target;
        }
        else if (_targets.ContainsKey(hit.Target)) _target = hit.Target;
    }

    private void AddToTotals(Heal heal)
    {
        var source = ResolveOwner(heal.Source);
        var target = ResolveOwner(heal.Target);
        // Heals involving an NPC as source or target are ignored.
        if (_npcTypes.Contains(source) || _npcTypes.Contains(target)) return;
        if (_ownActor == heal.Source && !heal.Periodic)
        {
            RememberLatest(ref _commentaryOwnActionAt, heal.Time);
        }
        if (_healingSums.Count >= 4096 && !_healingSums.ContainsKey(source))
        {
            MarkIncomplete("Достигнут лимит участников лечения; новый источник не учтён.");
            return;
        }
        if (!_healingSums.TryGetValue(source, out var skills))
        {
            _healingSums[source] = skills = [];
        }
        if (!skills.TryGetValue(heal.Ability, out var tally))
        {
            skills[heal.Ability] = tally = new();
        }
        tally.Healing += heal.Amount;
        if (source == target)
        {
            tally.SelfHealing += heal.Amount;
        }
        tally.Ticks++;
        _healing += heal.Amount;
        // Heal targets are remembered so that a later NPC classification of one of them triggers a
        // rebuild.
        _healingTargets.Add(target);
        _first = _first is null || heal.Time < _first ? heal.Time : _first;
        _last = _last is null || heal.Time > _last ? heal.Time : _last;
    }

    /// <summary>
    /// Clears every derived total and replays all hits and then all heals, so commentary selection
    /// and first and last times come from the replay; deaths, target starts and recaps are
    /// untouched.
    /// </summary>
    private void RebuildTotals()
    {
        InvalidateProgress();
        _sums.Clear();
        _healingSums.Clear();
        _healingTargets.Clear();
        _taken.Clear();
        _timeline = null;
        _generation++;
        _encounterTargets.Clear();
        _damage = _healing = 0m;
        _last = _first = null;
        _target = null;
        _commentaryOwnTarget = null;
        _commentaryOwnTargetAt = _commentaryOwnDamageAt = _commentaryOwnActionAt = null;
        _commentaryOtherDamage.Clear();
        foreach (var hit in _hits)
        {
            AddToTotals(hit);
        }
        foreach (var heal in _heals)
        {
            AddToTotals(heal);
        }
    }

    private void RecordSkillClass(ulong source, uint ability, bool periodic)
    {
        // Pet sources never carry a useful class in the packets. Otherwise later characters
        // who summon the same pet would inherit that pet's class and break reuse.
        if (!IsPlayer(source) || _npcTypes.Contains(source) || _owners.ContainsKey(source))
        {
            return;
        }
        // The first known class sets the role; a later conflicting class sets Unknown, which stays
        // until the role is removed.
        var role = SkillClassClassifier.Classify(ability, periodic);
        if (role == CombatRole.Unknown)
        {
            return;
        }
        if (!_skillRoles.TryGetValue(source, out var existing))
        {
            _skillRoles[source] = role;
        }
        else if (existing != role)
        {
            _skillRoles[source] = CombatRole.Unknown;
        }
    }

    /// <summary>
    /// Unknown for keys that are neither actors nor unnamed players; an actor's declared role wins;
    /// otherwise the skill-derived role applies, except for NPCs and summons.
    /// </summary>
    private CombatRole DisplayRole(ulong key, KnownActor? actor)
        => actor is null && !_unnamedPlayers.Contains(key)
            ? CombatRole.Unknown
            : actor is { Role: not CombatRole.Unknown } ? actor.Role
                : !_npcTypes.Contains(key) && !_owners.ContainsKey(key)
                    ? _skillRoles.GetValueOrDefault(key)
                    : CombatRole.Unknown;

    internal void ForgetClassEvidence(ulong key)
    {
        // Progress is invalidated only if evidence actually existed.
        if (_skillRoles.Remove(key))
        {
            InvalidateProgress();
        }
    }

    internal void RestoreClassEvidence(FightEngine previous)
    {
        // Copies a previous engine's skill roles for keys unnamed in both engines, or for actors
        // with the same name and no conflicting server id; NPCs and summons are skipped.
        foreach (var (key, role) in previous._skillRoles)
        {
            var fallback = _unnamedPlayers.Contains(key) && previous._unnamedPlayers.Contains(key);
            if (!fallback
                && (!_actors.TryGetValue(key, out var identity)
                    || !previous._actors.TryGetValue(key, out var previousIdentity)
                    || identity.Name != previousIdentity.Name
                    || identity.ServerId is {} newServer
                    && previousIdentity.ServerId is {} oldServer
                    && newServer != oldServer))
            {
                continue;
            }
            if (!_npcTypes.Contains(key) && !_owners.ContainsKey(key))
            {
                _skillRoles[key] = role;
            }
        }
    }

    // A problem marks an incomplete evidence set. A plain note may also record
    // a deliberately different calculation mode.
    public void MarkIncomplete(string reason, bool problem = true)
    {
        // A reason must be non-blank and at most 512 characters.
        if (string.IsNullOrWhiteSpace(reason) || reason.Length > 512)
        {
            throw new ArgumentException("Нужна причина неполных данных длиной до 512 символов.", nameof(reason));
        }
        // Both sets keep at most MaximumRecaps distinct reasons; later reasons are dropped once a
        // set is full.
        if (_notices.Count < MaximumRecaps)
        {
            _notices.Add(reason);
        }
        if (problem && _problems.Count < MaximumRecaps)
        {
            _problems.Add(reason);
        }
    }

    /// <summary>
    /// Keeps the later of the stored and new time.
    /// </summary>
    private static void RememberLatest(ref DateTimeOffset? previous, DateTimeOffset at)
    {
        if (previous is null || at > previous)
        {
            previous = at;
        }
    }

    // A repeated creature key represents a new NPC.
    private void ResetCommentaryTargetLife(ulong key)
    {
        // Returns the life's progress reservation to the shared budget.
        InvalidateProgress();
        if (_progressReservations.Remove(key, out var released))
        {
            _reservedProgressSamples -= released;
        }
        // The reuse time is the later of the death time and the last event, so own hits up to then
        // cannot reselect the old life.
        var reused = _npcDeathTimes.TryGetValue(key, out var death) && (_last is null || death > _last) ? death : _last;
        if (reused is {} reusedAt && (!_commentaryTargetReusedAt.TryGetValue(key, out var existing) || reusedAt > existing))
        {
            _commentaryTargetReusedAt[key] = reusedAt;
        }
        // Clearing the selection lets the player's next hit pick the new life.
        if (_commentaryOwnTarget == key)
        {
            _commentaryOwnTarget = null;
            _commentaryOwnTargetAt = null;
        }
    }

    private CombatActivity? ReadCombatActivity()
    {
        if (_ownIdentityChanged || OwnIdentity() is not { IsOwn: true } actor)
        {
            return null;
        }
        var activeTarget = _commentaryOwnTarget is {} selected && _targets.TryGetValue(selected, out var resolved) ? resolved : null;
        // A defeated target is reported at zero health even if its described health has not been
        // updated.
        if (activeTarget is not null && _defeatedTargets.Contains(activeTarget.Key))
        {
            activeTarget = activeTarget with { Health = 0 };
        }
        DateTimeOffset? targetDamage = activeTarget is not null && _commentaryOtherDamage.TryGetValue(activeTarget.Key, out var foreignAt)
            ? foreignAt : null;
        // Example: action at 10 s, death at 12 s and alive at 15 s give not dead; without an alive
        // report the own character would be dead.
        var ownDead = _lastPlayerDeaths.TryGetValue(actor.Key, out var death)
            && (_commentaryOwnActionAt is null || death >= _commentaryOwnActionAt)
            && (!_lastPlayerAlive.TryGetValue(actor.Key, out var alive) || death > alive);
        return new(activeTarget, _commentaryOwnActionAt, _commentaryOwnDamageAt, targetDamage, ownDead,
            actor.Key);
    }

    /// <summary>
    /// Builds the focus view from a private engine that mirrors identity state and replays only
    /// hits on the focused victim or on players, plus all heals.
    /// </summary>
    private CombatView ReadFocus(DateTimeOffset now, ulong focus)
    {
        var key = ResolveOwner(focus);
        var cache = _focus;
        // The copy is extended in place, and recreated when the victim or generation changed or
        // the stored lists became shorter than its counts.
        if (cache is null || cache.Victim != key || cache.Generation != _generation
            || cache.Hits > _hits.Count || cache.Heals > _heals.Count)
        {
            cache = new(new() { _skipTimeline = true, _skipProgress = true }, key, _generation, 0, 0);
        }
        var engine = cache.Engine;
        // Identity tables are copied on every call so that late identifications apply to the copy.
        Assign(_actors, engine._actors);
        Assign(_targets, engine._targets);
        Assign(_owners, engine._owners);
        Assign(_skillRoles, engine._skillRoles);
        Assign(_deaths, engine._deaths);
        Assign(_recaps, engine._recaps);
        engine._npcTypes.Clear();
        engine._npcTypes.UnionWith(_npcTypes);
        engine._unnamedPlayers.Clear();
        engine._unnamedPlayers.UnionWith(_unnamedPlayers);
        engine._notices.Clear();
        engine._notices.UnionWith(_notices);
        engine._problems.Clear();
        engine._problems.UnionWith(_problems);
        engine._ownActor = _ownActor;
        // Only events appended since the cached counts are replayed.
        for (var i = cache.Hits; i < _hits.Count; i++)
        {
            var hit = _hits[i];
            var victim = ResolveOwner(hit.Target);
            if (victim == key || IsPlayer(victim))
            {
                engine._hits.Add(hit);
                engine.AddToTotals(hit);
            }
        }
        for (var i = cache.Heals; i < _heals.Count; i++)
        {
            engine._heals.Add(_heals[i]);
            engine.AddToTotals(_heals[i]);
        }
        _focus = cache with { Hits = _hits.Count, Heals = _heals.Count };
        // Target, activity and progress come from this engine, not from the copy.
        return engine.Read(now, false) with { Target = _targets.GetValueOrDefault(focus), Activity = ReadCombatActivity(),
            Progress = ReadProgress(now) };
    }

    private TargetAttemptEvidence BuildTargetEvidence(ulong key, List<(Hit Hit, ulong Source)> hits,
        KnownActor? own, bool ownDead, CombatWorkload? workload, int progressLimit = MaximumRotation)
    {
        // Throws for an undescribed key, so callers first check that the target is described.
        var target = _targets[key];
        var first = hits.Min(entry => entry.Hit.Time);
        var finished = hits.Max(entry => entry.Hit.Time);
        var ownHits = hits.Where(entry => entry.Source == own?.Key).ToArray();
        // Only a confirmed completion owns the final damage-to-death window.
        // A damage pause, alternate encounter, or character exit must not shorten
        // the shared attempt boundary or manufacture an unrefreshed kill.
        var killed = !_reusedTargets.Contains(key)
            && target.Health is 0 && _npcDeathTimes.TryGetValue(key, out var defeat) && defeat >= finished;
        // A kill needs a non-reused life at zero health whose earliest death is not before the
        // last hit; own deaths count from the first hit and, for a kill, up to the death.
        var ownDeaths = own is null ? 0 : _playerDeathTimes.Count(entry =>
            entry.Player == own.Key && entry.At >= first
            && (!killed || entry.At <= _npcDeathTimes[key]));
        var sources = hits.Select(entry => entry.Source).Distinct().ToArray();
        // The start is exact only when the recorded first party hit is this window's first hit and
        // came near full health.
        var observedStart = _targetStarts.TryGetValue(key, out var start) && start.At == first && start.Exact;
        // The identity start is fixed by the first own hit seen and does not move on later calls.
        if (ownHits.Length > 0 && !_targetIdentityStarts.ContainsKey(key))
        {
            _targetIdentityStarts[key] = ownHits[0].Hit.Time;
        }
        // Without own hits, a scoped healing workload lets the first own heal on a non-NPC inside
        // the window stand in.
        if (!_targetIdentityStarts.ContainsKey(key) && own is not null && workload is
            { HealingTargetScoped: true, Healing: > 0m, HealingTicks: >= 3 })
        {
            var witness = _heals.FirstOrDefault(heal =>
                ResolveOwner(heal.Source) == own.Key
                && !_npcTypes.Contains(ResolveOwner(heal.Target))
                && heal.Time >= first && heal.Time <= finished);
            if (witness is not null)
            {
                _targetIdentityStarts[key] = witness.Time;
            }
        }
        // Progress is omitted without an own actor or for a reused life.
        return new(target, first, finished,
            ownHits.Sum(entry => entry.Hit.Amount), hits.Sum(entry => entry.Hit.Amount),
            ownHits.Length, ownDeaths, killed, ownDead, observedStart,
            _reusedTargets.Contains(key), sources.Length,
            ObservedCohort(sources), _targetIdentityStarts.TryGetValue(key, out var identityStart) ? identityStart : null,
            workload,
            own is null || _reusedTargets.Contains(key) ? null : BuildProgress(hits, own.Key, first, finished, workload, progressLimit));
    }

    private IReadOnlyList<CombatProgressSample>? BuildProgress(List<(Hit Hit, ulong Source)> events, ulong own,
        DateTimeOffset first, DateTimeOffset last, CombatWorkload? workload, int limit)
    {
        var stepTicks = TimeSpan.FromSeconds(CombatProgressLimits.StepSeconds).Ticks;
        // The sample count is the number of whole steps between the first and last hit, capped by
        // the limit and MaximumRotation; zero returns null.
        var count = (int)Math.Min(Math.Min(limit, MaximumRotation), (last - first).Ticks / stepTicks);
        if (count <= 0)
        {
            return null;
        }

        // Rounds up: an event exactly k steps after the first falls in bucket k−1, the first event
        // in bucket 0, and anything past count steps lands in bucket count and is dropped.
        int Bucket(DateTimeOffset at) => (int)Math.Clamp(((at - first).Ticks + stepTicks - 1) / stepTicks - 1, 0, count);
        var ownDamage = new decimal[count];
        var allDamage = new decimal[count];
        var ownHits = new int[count];
        var healing = new decimal[count];
        var healingTicks = new int[count];
        foreach (var (hit, source) in events)
        {
            var bucket = Bucket(hit.Time);
            if (bucket < count)
            {
                allDamage[bucket] += hit.Amount;
                if (source == own)
                {
                    ownDamage[bucket] += hit.Amount;
                    ownHits[bucket]++;
                }
            }
        }
        // Own heals on non-NPC targets go into the samples only for a scoped workload.
        if (workload?.HealingTargetScoped == true)
        {
            foreach (var heal in _heals)
            {
                if (ResolveOwner(heal.Source) == own && !_npcTypes.Contains(ResolveOwner(heal.Target))
                    && heal.Time >= first && heal.Time <= last)
                {
                    var bucket = Bucket(heal.Time);
                    if (bucket < count)
                    {
                        healing[bucket] += heal.Amount;
                        healingTicks[bucket]++;
                    }
                }
            }
        }
        var result = new CombatProgressSample[count];
        // Buckets become running totals, so sample i holds everything up to i + 1 steps.
        for (var index = 0; index < count; index++)
        {
            if (index > 0)
            {
                ownDamage[index] += ownDamage[index - 1];
                allDamage[index] += allDamage[index - 1];
                ownHits[index] += ownHits[index - 1];
                healing[index] += healing[index - 1];
                healingTicks[index] += healingTicks[index - 1];
            }
            result[index] = new(CombatProgressLimits.StepSeconds * (index + 1), ownDamage[index], allDamage[index], ownHits[index],
                healing[index], healingTicks[index]);
        }
        return Array.AsReadOnly(result);
    }

    private Dictionary<ulong, CombatWorkload> BuildTargetWorkloads(
        Dictionary<ulong, List<(Hit Hit, ulong Source)>> grouped, KnownActor? own)
    {
        if (own is null || grouped.Count == 0)
        {
            return [];
        }
        // Each window runs from the first hit to the last hit, extended to the death time for a
        // confirmed kill.
        var windows = grouped.ToDictionary(entry => entry.Key, entry =>
        {
            var start = entry.Value.Min(hit => hit.Hit.Time);
            var end = entry.Value.Max(hit => hit.Hit.Time);
            if (!_reusedTargets.Contains(entry.Key) && _targets[entry.Key].Health == 0
                && _npcDeathTimes.TryGetValue(entry.Key, out var killedAt) && killedAt >= end)
            {
                end = killedAt;
            }
            return (Start: start, End: end, LastDamage: entry.Value.Max(hit => hit.Hit.Time));
        });
        var victims = new HashSet<ulong>();
        var ownDamage = new Dictionary<ulong, (decimal Amount, int Hits)>();
        // Collects every party-damage victim of the fight, and the damage each grouped target
        // dealt to the own character inside its window.
        foreach (var hit in _hits)
        {
            if (CountsAsPartyDamage(hit, out _))
            {
                victims.Add(ResolveOwner(hit.Target));
            }
            var source = ResolveOwner(hit.Source);
            if (ResolveOwner(hit.Target) == own.Key && windows.TryGetValue(source, out var window)
                && hit.Time >= window.Start && hit.Time <= window.End)
            {
                var current = ownDamage.GetValueOrDefault(source);
                ownDamage[source] = (current.Amount + hit.Amount, current.Hits + 1);
            }
        }
        var ownHealing = _heals.Where(heal => ResolveOwner(heal.Source) == own.Key
            && !_npcTypes.Contains(ResolveOwner(heal.Target))).ToArray();
        // With more than one victim in the whole fight, healing cannot be scoped, so every target
        // gets all own healing and an unscoped flag.
        var singleVictim = victims.Count == 1;
        var workloads = new Dictionary<ulong, CombatWorkload>();
        if (!singleVictim)
        {
            var totalHealing = ownHealing.Sum(heal => heal.Amount);
            foreach (var (key, window) in windows)
            {
                var targetDamage = ownDamage.GetValueOrDefault(key);
                workloads[key] = new(totalHealing, ownHealing.Length,
                    targetDamage.Amount, targetDamage.Hits, false);
            }
            return workloads;
        }
        foreach (var (key, window) in windows)
        {
            // With a single victim, healing counts from the window start to the last damage, not
            // to the death.
            var healing = ownHealing.Where(heal => heal.Time >= window.Start && heal.Time <= window.LastDamage)
                .ToArray();
            var targetDamage = ownDamage.GetValueOrDefault(key);
            workloads[key] = new(healing.Sum(heal => heal.Amount), healing.Length,
                targetDamage.Amount, targetDamage.Hits, true);
        }
        return workloads;
    }

    private EncounterEvidence BuildEvidence(EncounterEndReason reason)
    {
        var own = OwnIdentity();
        var grouped = new Dictionary<ulong, List<(Hit Hit, ulong Source)>>();
        DateTimeOffset? ownAction = null;
        foreach (var hit in _hits)
        {
            if (CountsAsPartyDamage(hit, out var source))
            {
                // The own character's latest action is its latest party hit or heal, used to
                // decide whether a recorded death is still current.
                if (own?.Key == source)
                    ownAction = ownAction is null || hit.Time > ownAction ? hit.Time : ownAction;
                var target = ResolveOwner(hit.Target);
                if (_targets.ContainsKey(target))
                {
                    if (!grouped.TryGetValue(target, out var hits))
                    {
                        grouped[target] = hits = [];
                    }
                    hits.Add((hit, source));
                }
            }
        }
        foreach (var heal in _heals)
        {
            if (own?.Key == ResolveOwner(heal.Source))
                ownAction = ownAction is null || heal.Time > ownAction ? heal.Time : ownAction;
        }
        var ownDead = own is not null && ownAction is not null && _lastPlayerDeaths.TryGetValue(own.Key, out var death)
            && death >= ownAction && (!_lastPlayerAlive.TryGetValue(own.Key, out var alive) || death > alive);
        var workloads = BuildTargetWorkloads(grouped, own);
        var targets = new List<TargetAttemptEvidence>();
        // The budget left over after existing reservations is shared by unreserved targets in the
        // order below.
        var availableProgress = CombatProgressLimits.MaximumArchiveSamples - _reservedProgressSamples;
        // Batches of score rows should not claim the turn budget before a boss.
        foreach (var (target, hits) in grouped.OrderByDescending(entry => BossNpcCatalog.Ids.Contains(_targets[entry.Key].NpcId)).ThenBy(entry => entry.Key))
        {
            // Boss NPC ids sort first and take budget before other targets; reserved targets use
            // their reservation without reducing the shared budget.
            var reserved = _progressReservations.TryGetValue(target, out var reservedSamples);
            var evidence = BuildTargetEvidence(target, hits, own, ownDead, workloads.GetValueOrDefault(target),
                reserved ? reservedSamples : availableProgress);
            if (!reserved)
            {
                availableProgress -= evidence.Progress?.Count ?? 0;
            }
            targets.Add(evidence);
        }
        // Targets are stored in key order whatever the budget order was.
        return new(1, own, MapId, reason, [.. targets.OrderBy(target => target.Target.Key)],
        // False advertises a ruined observation, not an ordinary combat death.
            _problems.Count == 0 && !_ownIdentityChanged && targets.All(target => target.Elapsed.Ticks == 0 || target.OwnDamage == 0 || target.Dps > 0));
    }

    private string? ObservedCohort(IReadOnlyList<ulong> sources)
    {
        // Returns null if any source lacks an actor record, a server id or a known role.
        var players = new List<(string Name, int Server, CombatRole Role)>();
        foreach (var source in sources)
        {
            if (!_actors.TryGetValue(source, out var actor) || actor.ServerId is not {} server
                || DisplayRole(source, actor) == CombatRole.Unknown)
            {
                return null;
            }
            players.Add((actor.Name, server, DisplayRole(source, actor)));
        }
        // Two sources with identical name, server and role cannot be told apart, so no cohort is
        // reported.
        if (players.Distinct().Count() != sources.Count)
        {
            return null;
        }
        // Sorting by server, name and role makes the hash independent of source order.
        var canonical = JsonSerializer.Serialize(players.OrderBy(actor => actor.Server).ThenBy(actor => actor.Name, StringComparer.Ordinal)
            .ThenBy(actor => actor.Role).Select(actor => new { actor.Name, actor.Server, Role = (int)actor.Role }));
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canonical)));
    }

    /// <summary>
    /// Clears encounter state; identities, targets, NPC types and summons survive unless
    /// clearIdentities is set.
    /// </summary>
    public void Reset(bool clearIdentities = false)
    {
        _hits.Clear();
        _heals.Clear();
        _casts.Clear();
        _castsComplete = true;
        _sums.Clear();
        _healingSums.Clear();
        _healingTargets.Clear();
        _encounterTargets.Clear();
        _defeatedTargets.Clear();
        _targetStarts.Clear();
        _reusedTargets.Clear();
        _npcDeathTimes.Clear();
        _lastPlayerDeaths.Clear();
        _lastPlayerAlive.Clear();
        _playerDeathTimes.Clear();
        _evidence = null;
        _ownIdentityChanged = false;
        _pendingNpcAttempts.Clear();
        _emittedNpcAttempts.Clear();
        _targetIdentityStarts.Clear();
        _progressReservations.Clear();
        _reservedProgressSamples = 0;
        _progressSnapshot = null;
        _progressReadAt = null;
        // A revision of −1 never equals an event count, so the next progress read rebuilds.
        _progressReadRevision = -1;
        _progressInvalidated = true;
        _identities.Clear();
        _healIdentities.Clear();
        _notices.Clear();
        _problems.Clear();
        _taken.Clear();
        _deaths.Clear();
        _recaps.Clear();
        _timeline = null;
        _focus = null;
        // Bumping the generation discards any focus copy built before the reset.
        _generation++;
        _last = _first = _finished = null;
        _target = null;
        _damage = _healing = 0m;
        _commentaryOwnTarget = null;
        _commentaryOwnTargetAt = _commentaryOwnDamageAt = _commentaryOwnActionAt = null;
        _commentaryOtherDamage.Clear();
        _commentaryTargetReusedAt.Clear();
        if (clearIdentities)
        {
            _actors.Clear();
            _targets.Clear();
            _npcTypes.Clear();
            _owners.Clear();
            _skillRoles.Clear();
            _unnamedPlayers.Clear();
            _ownActor = null;
        }
    }
    // A replacement engine must accept terminal events for characters that were
    // recognised while monitoring, including peers excluded from results.
    private readonly Dictionary<ulong, KnownActor> _actors = [];
    /// <summary>
    /// Described targets by key; BuildTargetEvidence and the workloads index it directly.
    /// </summary>
    private readonly Dictionary<ulong, KnownTarget> _targets = [];
    private readonly HashSet<ulong> _npcTypes = [];
    /// <summary>
    /// Summon-to-owner links, bound without cycles and followed by ResolveOwner.
    /// </summary>
    private readonly Dictionary<ulong, ulong> _owners = [];
    private readonly Dictionary<ulong, CombatRole> _skillRoles = [];
    private readonly HashSet<ulong> _unnamedPlayers = [];
    /// <summary>
    /// Stored events in arrival order, the replay source for RebuildTotals and every evidence
    /// builder.
    /// </summary>
    private readonly List<Hit> _hits = [];
    private readonly List<Heal> _heals = [];
    private readonly List<SkillCast> _casts = [];
    // A cast queue overflow must not imply that every hit is a pulse.
    private bool _castsComplete = true;
    private readonly HashSet<ulong> _encounterTargets = [];
    private readonly HashSet<ulong> _defeatedTargets = [];
    /// <summary>
    /// First party-hit time per victim, and whether that hit came near full health.
    /// </summary>
    private readonly Dictionary<ulong, (DateTimeOffset At, bool Exact)> _targetStarts = [];
    /// <summary>
    /// Keys whose life was replaced; they are never counted as kills or given progress.
    /// </summary>
    private readonly HashSet<ulong> _reusedTargets = [];
    private readonly Dictionary<ulong, DateTimeOffset> _npcDeathTimes = [];
    /// <summary>
    /// Confirmed NPC deaths waiting for settlement, keyed by target with the death time.
    /// </summary>
    private readonly Dictionary<ulong, DateTimeOffset> _pendingNpcAttempts = [];
    /// <summary>
    /// Lives already emitted by TakeCompletedNpcAttempts.
    /// </summary>
    private readonly HashSet<ulong> _emittedNpcAttempts = [];
    /// <summary>
    /// First own hit, or standing-in own heal, per target, kept for later evidence builds.
    /// </summary>
    private readonly Dictionary<ulong, DateTimeOffset> _targetIdentityStarts = [];
    /// <summary>
    /// Progress samples reserved per emitted target.
    /// </summary>
    private readonly Dictionary<ulong, int> _progressReservations = [];
    private int _progressReadRevision = -1;
    private bool _progressInvalidated = true;
    /// <summary>
    /// Mutable per-ability damage tally; Max keeps the largest single hit.
    /// </summary>
    private sealed class Tally
    {
        public decimal Damage;
        public int Hits;
        public int Critical;
        public long Max;
    }

    /// <summary>
    /// Mutable per-ability healing tally; SelfHealing counts heals where the resolved source and
    /// target match.
    /// </summary>
    private sealed class HealingTally
    {
        public decimal Healing;
        public decimal SelfHealing;
        public int Ticks;
    }

    /// <summary>
    /// Focus copy with the victim, generation and event counts it has already replayed.
    /// </summary>
    private sealed record FocusCache(FightEngine Engine, ulong Victim, long Generation, int Hits, int Heals);

    /// <summary>
    /// Timeline snapshot with the finished flag, hit count and build time compared by ReadTimeline,
    /// plus the bucket width.
    /// </summary>
    private sealed record TimelineCache(bool Finished, int Hits, DateTimeOffset At, double Step,
        Dictionary<ulong, decimal[]> Lines, Dictionary<ulong, List<SkillUse>> Uses,
        Dictionary<ulong, Cadence> Cadences, Dictionary<(ulong, uint), int> Casts);

    /// <summary>Replaces the target dictionary's entries with those of the source.</summary>
    internal static void Assign<TKey, TValue>(Dictionary<TKey, TValue> from, Dictionary<TKey, TValue> to)
        where TKey : notnull
    {
        // The target is cleared first, so keys missing from the source do not remain.
        to.Clear();
        foreach (var (key, value) in from)
        {
            to[key] = value;
        }
    }
}
