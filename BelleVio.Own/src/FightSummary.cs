/*
 * Turns a finished combat view into one summary per own attempt on a target, and decides which of
 * those summaries can be compared. FromAll checks the encounter, fills in a healing workload from
 * the view when an attempt has none, and drops attempts with no own damage, healing or tanking
 * evidence. Each attempt that passes goes through FromEvidence. On the record,
 * HasComparisonContext checks identity and metadata, and IsComparable adds per-duty thresholds;
 * Mixed duty uses the healing rule. From picks the attempt with the most damage; on a tie the
 * earlier target wins, and an empty result gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelleVio.Own;

/// <summary>
/// An immutable summary of one own attempt on one target; init-only properties let callers make
/// changed copies with `with`.
/// </summary>
public sealed record FightSummary
{
    /// <summary>
    /// Only the first seven parameters are required. The defaults leave Reliable false and Player
    /// empty, so a summary built from those seven alone always fails HasComparisonContext.
    /// </summary>
    public FightSummary(
        int NpcId, string Name, DateTimeOffset Started, TimeSpan Elapsed,
        decimal Dps, decimal Share, bool Killed,
        string Player = "", int? Server = null,
        CombatRole Role = CombatRole.Unknown, int? MapId = null,
        long? MaximumHealth = null, decimal Damage = 0, int Deaths = 0,
        string? Cohort = null, bool Reliable = false,
        bool FullStart = false, bool ReusedIdentity = false,
        bool OwnDeadAtEnd = false,
        EncounterEndReason EndReason = EncounterEndReason.Unknown,
        ulong TargetKey = 0, long? Health = null,
        DateTimeOffset? IdentityStarted = null,
        CombatWorkload? Workload = null,
        IReadOnlyList<CombatProgressSample>? Progress = null)
    {
        this.NpcId = NpcId;
        this.Name = Name;
        this.Started = Started;
        this.Elapsed = Elapsed;
        this.Dps = Dps;
        this.Share = Share;
        this.Killed = Killed;
        this.Player = Player;
        this.Server = Server;
        this.Role = Role;
        this.MapId = MapId;
        this.MaximumHealth = MaximumHealth;
        this.Damage = Damage;
        this.Deaths = Deaths;
        this.Cohort = Cohort;
        this.Reliable = Reliable;
        this.FullStart = FullStart;
        this.ReusedIdentity = ReusedIdentity;
        this.OwnDeadAtEnd = OwnDeadAtEnd;
        this.EndReason = EndReason;
        this.TargetKey = TargetKey;
        this.Health = Health;
        this.IdentityStarted = IdentityStarted;
        this.Workload = Workload;
        this.Progress = Progress;
    }

    public int NpcId { get; init; }
    public string Name { get; init; }
    public DateTimeOffset Started { get; init; }
    public TimeSpan Elapsed { get; init; }
    public decimal Dps { get; init; }
    public decimal Share { get; init; }
    public bool Killed { get; init; }
    public string Player { get; init; }
    public int? Server { get; init; }
    public CombatRole Role { get; init; }
    public int? MapId { get; init; }
    public long? MaximumHealth { get; init; }
    public decimal Damage { get; init; }
    public int Deaths { get; init; }
    public string? Cohort { get; init; }
    public bool Reliable { get; init; }
    public bool FullStart { get; init; }
    public bool ReusedIdentity { get; init; }
    public bool OwnDeadAtEnd { get; init; }
    public EncounterEndReason EndReason { get; init; }
    public ulong TargetKey { get; init; }
    public long? Health { get; init; }
    public DateTimeOffset? IdentityStarted { get; init; }
    public CombatWorkload? Workload { get; init; }
    public IReadOnlyList<CombatProgressSample>? Progress { get; init; }
    /// <summary>
    /// Uses IdentityStarted when present and Started otherwise, and takes its UtcTicks so that
    /// equal instants with different offsets give the same key. For example, server 1001, NpcId 42
    /// and target key 7 give "…|1001|&lt;ticks&gt;|42|7"; a null Server leaves its segment empty.
    /// </summary>
    public string Id =>
        $"{Player}|{Server}|{(IdentityStarted ?? Started).UtcTicks}|{NpcId}|{TargetKey}";

    // A mob fight counts at one second; a boss needs five.
    public bool Comparable => IsComparable(true);
    /// <summary>
    /// Comparable passes true, so it applies the stricter five-second boss threshold. The limit is
    /// inclusive, so exactly 5.0 seconds passes, and any zero Damage fails.
    /// </summary>
    public bool IsComparable(bool isBoss)
        => HasComparisonContext &&
            Elapsed >= TimeSpan.FromSeconds(isBoss ? 5 : 1) && Damage > 0;

    // Healing needs at least three ticks of target-scoped healing and tanking
    // at least three incoming hits before either is compared.
    public bool IsComparable(bool isBoss, CommentaryDuty duty) => duty switch
    {
        CommentaryDuty.Healing or CommentaryDuty.Mixed => HasComparisonContext &&
            Elapsed >= TimeSpan.FromSeconds(isBoss ? 5 : 3) &&
            Workload is { HealingTargetScoped: true, Healing: > 0 } healing &&
            healing.HealingTicks >= 3,
        CommentaryDuty.Tanking => HasComparisonContext &&
            Elapsed >= TimeSpan.FromSeconds(isBoss ? 5 : 1) &&
            Workload is { DamageTaken: > 0 } threat &&
            threat.IncomingHits >= 3,
        _ => IsComparable(isBoss)
    };
    /// <summary>
    /// Null Server, MapId or MaximumHealth fail, because the pattern and the lifted comparisons
    /// give false on null. Servers 1000 and 2999 pass; 3000 fails.
    /// </summary>
    private bool HasComparisonContext =>
        Reliable && FullStart && !ReusedIdentity &&
        Server is >= 1000 and <= 2999 && Role != CombatRole.Unknown &&
        MapId > 0 && MaximumHealth > 0 && !string.IsNullOrWhiteSpace(Player);

    // Own death at the end of a reliable fight that closed through inactivity
    // while the target still had health left.
    public bool Defeated =>
        !Killed && Reliable && !ReusedIdentity && OwnDeadAtEnd && Health is > 0 &&
        EndReason == EncounterEndReason.Inactivity;

    /// Highest-damage own encounter in the view.
    public static FightSummary? From(CombatView view)
        => FromAll(view).OrderByDescending(f => f.Damage).FirstOrDefault();

    /// <summary>
    /// Every comparable own target attempt exposed by the view.
    /// </summary>
    public static IEnumerable<FightSummary> FromAll(CombatView view)
    {
        // The checks run lazily, on the first enumeration. The view needs a Finished value, an
        // encounter with schema exactly 1, and an own actor flagged IsOwn; otherwise it yields
        // nothing.
        if (view.Finished is null || view.Encounter is null or { Schema: not 1 } ||
            view.Encounter.Own is not { IsOwn: true } own)
            yield break;
        foreach (var raw in view.Encounter.Targets)
        {
            // Backfills only when the attempt has no workload; the `with` copy leaves the
            // encounter's own record unchanged.
            var attempt = raw.Workload is null
                ? raw with { Workload = LegacyWorkload(view, view.Encounter, own) }
                : raw;
            // The `or` pattern accepts either target-scoped healing with at least three ticks, or
            // damage taken over at least three incoming hits. A null workload passes only through
            // positive own damage.
            var comparable = attempt.OwnDamage > 0 ||
                attempt.Workload is { HealingTargetScoped: true, Healing: > 0, HealingTicks: >= 3 } or
                { DamageTaken: > 0, IncomingHits: >= 3 };
            // Negative elapsed time is excluded. Zero is accepted only for a kill, such as a
            // target that dies at once. This is a coarse first filter; IsComparable applies the
            // duration thresholds later.
            if (comparable && (attempt.Elapsed > TimeSpan.Zero || (attempt.Elapsed == TimeSpan.Zero && attempt.Killed)))
                yield return FromEvidence(
                    attempt, own, view.Encounter.MapId, view.Encounter.Reliable,
                    view.Encounter.EndReason);
        }
    }

    /// <summary>
    /// Builds a healing-only workload for attempts that lack one, from the view's healing
    /// participants.
    /// </summary>
    private static CombatWorkload? LegacyWorkload(
        CombatView view, EncounterEvidence evidence, KnownActor own)
    {
        // The null-conditional gives null when the view has no healing data, and that then fails
        // the check below.
        var healing = view.Healing?.Participants.FirstOrDefault(
            p => p.IsOwn && p.Key == own.Key);
        // Both total healing and tick count must be positive, or no workload is made.
        if (healing is not { Healing: > 0, Ticks: > 0 })
            return null;
        // Healing counts as target-scoped only when the encounter has exactly one target and the
        // view's start, finish and total damage all match that target. With two targets it stays
        // unscoped, so FromAll's healing branch rejects it.
        var target = evidence.Targets.Count == 1 ? evidence.Targets[0] : null;
        var targetScoped = target is not null && view.Started == target.Started &&
            view.Finished == target.Finished && view.Damage == target.TotalDamage;
        return new(healing.Healing, healing.Ticks, 0, 0, targetScoped);
    }

    /// <summary>
    /// Map, reliability and end reason come from the encounter, so every summary from one view
    /// shares them; the other values come from the attempt and the own actor.
    /// </summary>
    internal static FightSummary FromEvidence(
        TargetAttemptEvidence target, KnownActor own, int? mapId,
        bool reliable, EncounterEndReason reason) => new(
        target.Target.NpcId, target.Target.Name, target.Started, target.Elapsed,
        target.Dps, target.Share, target.Killed,
        own.Name, own.ServerId, own.Role, mapId, target.Target.MaximumHealth,
        target.OwnDamage, target.OwnDeaths, target.Cohort, reliable,
        target.FullStart, target.ReusedIdentity, target.OwnDeadAtEnd, reason,
        target.Target.Key, target.Target.Health, target.IdentityStarted,
        target.Workload, target.Progress);

    /// <summary>
    /// The out parameters follow the constructor's order, so positional deconstruction mirrors
    /// positional construction.
    /// </summary>
    public void Deconstruct(
        out int NpcId, out string Name, out DateTimeOffset Started, out TimeSpan Elapsed,
        out decimal Dps, out decimal Share, out bool Killed,
        out string Player, out int? Server,
        out CombatRole Role, out int? MapId,
        out long? MaximumHealth, out decimal Damage, out int Deaths,
        out string? Cohort, out bool Reliable,
        out bool FullStart, out bool ReusedIdentity,
        out bool OwnDeadAtEnd,
        out EncounterEndReason EndReason,
        out ulong TargetKey, out long? Health,
        out DateTimeOffset? IdentityStarted,
        out CombatWorkload? Workload,
        out IReadOnlyList<CombatProgressSample>? Progress)
    {
        NpcId = this.NpcId;
        Name = this.Name;
        Started = this.Started;
        Elapsed = this.Elapsed;
        Dps = this.Dps;
        Share = this.Share;
        Killed = this.Killed;
        Player = this.Player;
        Server = this.Server;
        Role = this.Role;
        MapId = this.MapId;
        MaximumHealth = this.MaximumHealth;
        Damage = this.Damage;
        Deaths = this.Deaths;
        Cohort = this.Cohort;
        Reliable = this.Reliable;
        FullStart = this.FullStart;
        ReusedIdentity = this.ReusedIdentity;
        OwnDeadAtEnd = this.OwnDeadAtEnd;
        EndReason = this.EndReason;
        TargetKey = this.TargetKey;
        Health = this.Health;
        IdentityStarted = this.IdentityStarted;
        Workload = this.Workload;
        Progress = this.Progress;
    }
}
