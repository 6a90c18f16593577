/*
 * Closes an encounter, turns confirmed NPC deaths into one summary per target life, and projects a
 * live progress snapshot for the own character's current target. End fixes the finish time no
 * earlier than the last event and builds the encounter evidence once. TakeCompletedNpcAttempts
 * takes entries that ConfirmNpcDeath queued in _pendingNpcAttempts once they are at least
 * NpcAttemptSettlement old. It groups party hits by owner-resolved target and emits each life at
 * most once, tracked in _emittedNpcAttempts. ReadProgress is throttled: it reuses its snapshot
 * within a second of the last rebuild, or while the hit-plus-heal count is unchanged, and rebuilds
 * after InvalidateProgress or a new event.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace BelleVio.Own;

public sealed partial class FightEngine
{
    /// <summary>
    /// Uses the newest event time as the end; an engine with no events returns null without
    /// freezing a finish time.
    /// </summary>
    public CombatView? End(EncounterEndReason reason = EncounterEndReason.Unknown)
        => _last is {} ending ? End(ending, reason) : null;

    /// <summary>Freezes the final projection and directly attachable attempt readings.</summary>
    public CombatView? End(DateTimeOffset ending, EncounterEndReason reason = EncounterEndReason.Unknown)
    {
        // Pending attempts are discarded before the empty check, and once _finished is set
        // TakeCompletedNpcAttempts returns nothing.
        _pendingNpcAttempts.Clear();
        if (_last is null) return null;
        // The finish time is fixed on the first call only, so repeated End calls return the same
        // projection window.
        if (_finished is null)
        {
            // Example: an ending 12 s after start with the last event at 15 s finishes at 15 s, so
            // the window never cuts off recorded data.
            var finishing = ending < _last.Value ? _last.Value : ending;
            if (_first is {} first && finishing < first) finishing = first;
            _finished = finishing;
        }
        // With _finished set, Read measures elapsed up to the frozen finish and RecentTotals
        // returns empty recent rates.
        var view = Read(_finished.Value, false);
        // Evidence is built once and cached, so the reason passed to a later End is ignored until
        // Reset clears _evidence.
        _evidence ??= BuildEvidence(reason);
        return view with { Encounter = _evidence };
    }

    /// <summary>
    /// Returns summaries for confirmed NPC deaths that have aged at least NpcAttemptSettlement by
    /// the caller's clock, skipping lives that were already emitted.
    /// </summary>
    internal IReadOnlyList<FightSummary> TakeCompletedNpcAttempts(DateTimeOffset now)
    {
        if (_finished is not null || _pendingNpcAttempts.Count == 0)
        {
            return [];
        }
        // Emission also needs no recorded problems, an unchanged own identity and an own actor
        // whose server id lies in the same 1000–2999 range that Identify accepts.
        if (_problems.Count > 0 || _ownIdentityChanged
            || OwnIdentity() is not { IsOwn: true, ServerId: >= 1000 and <= 2999 } own)
        {
            // A changed character may still have candidate targets in memory. Once
            // the final event timestamp is available, its ordinary settlement path
            // will finish the attempt; immediate emission here could publish a life
            // belonging to the previous character before the binding warning appears.
            return [];
        }
        // Example: a death queued at 20.0 s is settled at now = 20.5 s but not at 20.4 s, because
        // its age must reach the settlement delay.
        var settled = _pendingNpcAttempts
            .Where(entry => now - entry.Value >= NpcAttemptSettlement)
            .Select(entry => entry.Key)
            .ToHashSet();
        if (settled.Count == 0)
        {
            return [];
        }

        // Settled keys leave the queue before their evidence is judged, so a target that fails the
        // kill test below is not retried on a later call.
        foreach (var key in settled)
        {
            _pendingNpcAttempts.Remove(key);
        }

        // Only party-damage hits whose resolved victim was just settled are grouped, each paired
        // with its owner-resolved source.
        var grouped = new Dictionary<ulong, List<(Hit Hit, ulong Source)>>();
        foreach (var hit in _hits)
        {
            if (settled.Contains(ResolveOwner(hit.Target)) && CountsAsPartyDamage(hit, out var source))
            {
                if (!grouped.TryGetValue(ResolveOwner(hit.Target), out var hits))
                {
                    grouped[ResolveOwner(hit.Target)] = hits = [];
                }
                hits.Add((hit, source));
            }
        }

        var completed = new List<FightSummary>();
        // Exact-window workloads isolate discrete-damage identities for discriminative calibration.
        var workloads = BuildTargetWorkloads(grouped, own);
        // Targets are handled in ascending key order, so reservations against the shared progress
        // budget are made in a deterministic order.
        foreach (var (target, hits) in grouped.OrderBy(entry => entry.Key))
        {
            // Skips lives already emitted and victims never passed to DescribeTarget, because
            // BuildTargetEvidence indexes _targets directly.
            if (_emittedNpcAttempts.Contains(target) || !_targets.ContainsKey(target))
            {
                continue;
            }
            // Retain enough budget for every still-reachable write while retried UI
            // requests or cleared engines attempt to reduce summaries.
            var availableProgress = !_progressReservations.TryGetValue(target, out var reserved)
                ? CombatProgressLimits.MaximumArchiveSamples - _reservedProgressSamples : reserved;
            // A target that already holds a reservation gets exactly its reserved sample count;
            // any other target gets what remains of the archive budget after all reservations.
            var attempt = BuildTargetEvidence(target, hits, own, false, workloads.GetValueOrDefault(target), availableProgress);
            // A healing-only contribution counts when the workload was scoped to a single victim
            // and the own character healed with at least three ticks inside that window.
            var healingCohortExact = attempt.Workload is
            {
                HealingTargetScoped: true, Healing: > 0m, HealingTicks: >= 3,
            };
            // Spell identity is independent of surviving the attempt. Busy party fields can
            // exhaust another life; count death and retention as measured outcomes instead.
            if (attempt.Killed && !attempt.ReusedIdentity && (attempt.OwnDamage > 0m || healingCohortExact)
                && (attempt.OwnDamage <= 0m || attempt.Elapsed <= TimeSpan.Zero || attempt.Dps > 0m))
            {
                // Reached only for a confirmed kill of a non-reused life with own damage or scoped
                // healing, and with positive DPS whenever own damage spans elapsed time; marking
                // the target keeps later calls from emitting it again.
                _emittedNpcAttempts.Add(target);
                // The first emitted progress length is reserved for this target and added to the
                // global total, so later budgets subtract it; ResetCommentaryTargetLife releases
                // it.
                if (attempt.Progress is { Count: > 0 } committed && !_progressReservations.ContainsKey(target))
                {
                    _progressReservations[target] = committed.Count;
                    _reservedProgressSamples += committed.Count;
                }
                // The summary is marked reliable and closed as a defeat, because the checks above
                // already excluded problems and identity changes.
                completed.Add(FightSummary.FromEvidence(attempt, own, MapId, true, EncounterEndReason.TargetsDefeated));
            }
        }
        return completed;
    }
    /// <summary>
    /// Drops an NPC classification only for keys that are not described targets, then rebuilds
    /// running totals, because party-damage and healing filters read _npcTypes.
    /// </summary>
    internal void ForgetNpcType(ulong key)
    {
        if (_targets.ContainsKey(key) || !_npcTypes.Remove(key))
        {
            return;
        }
        if (_finished is null && (_hits.Count > 0 || _heals.Count > 0))
        {
            RebuildTotals();
        }
    }

    /// <summary>
    /// Returns the own actor with its displayed role merged in, or null when no own key is set or
    /// no actor record exists for it.
    /// </summary>
    private KnownActor? OwnIdentity()
        => _ownActor is { } key && _actors.TryGetValue(key, out var actor)
            ? actor with { Role = DisplayRole(key, actor) } : null;

    /// <summary>
    /// Only sets a flag: within a second of the last rebuild ReadProgress then returns null instead
    /// of the cache, and after that it rebuilds.
    /// </summary>
    private void InvalidateProgress() => _progressInvalidated = true;

    /// <summary>
    /// Progress needs a described target that is not at zero health, not confirmed defeated, not a
    /// reused key and not a player; unknown health counts as alive.
    /// </summary>
    private bool ProgressTargetAvailable(ulong key)
        => _targets.TryGetValue(key, out var target) && target.Health is not <= 0
            && !_defeatedTargets.Contains(key) && !_reusedTargets.Contains(key)
            && !IsPlayer(key);

    /// <summary>Projects only the commentary-selected life's post-begin POSE deltas; ten Hz reads reuse one tick.</summary>
    private CombatProgressSnapshot? ReadProgress(DateTimeOffset now)
    {
        // Progress needs an unfinished fight, an own actor and no identity change; focus-copy
        // engines also set _skipProgress.
        if (_skipProgress || _finished is not null || _ownIdentityChanged
            || OwnIdentity() is not { IsOwn: true } own)
        {
            return null;
        }
        // The commentary-selected target is used only while it is still available; otherwise
        // target stays null and a single damaged victim is looked for below.
        ulong? target = _commentaryOwnTarget is {} selected && ProgressTargetAvailable(selected) ? selected : null;
        // The cached snapshot becomes invalid when its target died or was reused, when another
        // target is now selected, or when the map changed.
        if (_progressSnapshot is not null && (!ProgressTargetAvailable(_progressSnapshot.Attempt.TargetKey)
            || target is {} current && current != _progressSnapshot.Attempt.TargetKey
            || _progressSnapshot.Attempt.MapId != MapId))
        {
            InvalidateProgress();
        }
        if (_progressReadAt is {} lastRead)
        {
            if (now < lastRead)
            {
                // Replay and annotation can provide a non-monotonic clock. Reject an
                // old hit now rather than returning its cached future-acting summary.
                _progressReadAt = null;
                _progressSnapshot = null;
                InvalidateProgress();
            }
        }
        // Hits and heals are only appended between resets, so their combined count works as a
        // revision number.
        var revision = _hits.Count + _heals.Count;
        // Overlay can vary near-now; newest damage can still act until completion.
        if (_progressReadAt is {} readAt && now - readAt < TimeSpan.FromSeconds(1))
        {
            // Inside the one-second window an invalidated cache yields null rather than stale
            // data, and a valid cache is returned with live health and name.
            return _progressInvalidated ? null : ReadCachedProgress();
        }
        // The ten-Hz overlay should not repeatedly filter and bucket every event.
        // Equal revision means no event can have changed the sampled result.
        if (!_progressInvalidated && _progressReadRevision == revision)
        {
            return ReadCachedProgress();
        }
        // A rebuild records its time and revision and clears the invalidation before scanning the
        // events.
        _progressReadAt = now;
        _progressReadRevision = revision;
        _progressSnapshot = null;
        _progressInvalidated = false;
        var participants = new HashSet<ulong>();
        var events = new List<(Hit Hit, ulong Source)>();
        // Example without a selection: hits on A and then on B collect A's hits, clear them when B
        // appears, and ignore every later hit, so a second victim always ends in a null read.
        foreach (var hit in _hits)
        {
            // Hits stamped after the reader's clock are ignored, so a replayed clock does not
            // count future events.
            if (hit.Time <= now && CountsAsPartyDamage(hit, out var source))
            {
                var victim = ResolveOwner(hit.Target);
                participants.Add(victim);
                if (target is {} key ? victim == key : participants.Count == 1)
                {
                    events.Add((hit, source));
                }
                if (target is null && participants.Count > 1)
                {
                    events.Clear();
                }
            }
        }
        if (target is null)
        {
            // An unselected read needs exactly one victim, and that victim must still be
            // available.
            if (participants.Count != 1 || events.Count == 0
                || !ProgressTargetAvailable(participants.Single()))
            {
                return null;
            }
            target = participants.Single();
            var first = events.Min(entry => entry.Hit.Time);
            var last = events.Max(entry => entry.Hit.Time);
            // The fallback victim also needs at least three own heals on non-NPC targets between
            // its first and last counted hit.
            if (_heals.Count(heal => ResolveOwner(heal.Source) == own.Key && !_npcTypes.Contains(ResolveOwner(heal.Target))
                && heal.Time >= first && heal.Time <= last) < 3)
            {
                return null;
            }
        }
        if (events.Count == 0)
        {
            return null;
        }
        // The workload is built for this one victim only; the dead flag comes from current combat
        // activity, and the sample count is capped at MaximumRotation.
        var grouped = new Dictionary<ulong, List<(Hit Hit, ulong Source)>> { [target.Value] = events };
        var workload = BuildTargetWorkloads(grouped, own).GetValueOrDefault(target.Value);
        var evidence = BuildTargetEvidence(target.Value, events, own, ReadCombatActivity()?.OwnDead == true, workload,
            MaximumRotation);
        // The live summary is reliable only while no problem is recorded and the own identity is
        // unchanged.
        var summary = FightSummary.FromEvidence(evidence, own, MapId,
            _problems.Count == 0 && !_ownIdentityChanged,
            EncounterEndReason.Unknown);
        // The snapshot keeps the rebuild time, the last event time and the revision that the
        // caching checks above compare.
        return _progressSnapshot = new(summary, now, evidence.Finished, revision);

        // Returns the cached snapshot with live health and name overlaid and reliability lowered
        // once any problem exists, or null when its target is no longer available.
        CombatProgressSnapshot? ReadCachedProgress()
        {
            if (_progressSnapshot is not {} cached || !ProgressTargetAvailable(cached.Attempt.TargetKey))
            {
                return null;
            }
            var knownTarget = _targets[cached.Attempt.TargetKey];
            return cached with
            {
                Attempt = cached.Attempt with
                {
                    Health = knownTarget.Health,
                    Name = knownTarget.Name,
                    Reliable = cached.Attempt.Reliable && _problems.Count == 0,
                },
            };
        }
    }
}
