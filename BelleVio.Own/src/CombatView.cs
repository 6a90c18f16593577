/*
 * Immutable records holding one combat summary (timing, damage, healing, participants, optional
 * extras) and one monster's loot table, whose drops carry optional minimum and maximum
 * percentages.
 */
namespace BelleVio.Own;

public sealed record CombatView(
    DateTimeOffset? Started,
    DateTimeOffset? Finished,
    TimeSpan Elapsed,
    decimal Damage,
    decimal Dps,
    bool Complete,
    string Notice,
    KnownTarget? Target,
    IReadOnlyList<ParticipantTotals> Participants,
    HealingView? Healing = null,
    decimal RecentDps = 0,
    decimal RecentHps = 0,
    string Problems = "",
    double TimelineStep = 0,
    EncounterEvidence? Encounter = null,
    CombatActivity? Activity = null,
    CombatProgressSnapshot? Progress = null)
{
    /// <summary>
    /// True when damage or the healing total is positive; a null Healing counts as zero.
    /// </summary>
    public bool HasActivity
        => Damage > 0 || (Healing?.Total ?? 0) > 0;

    /// <summary>
    /// Sums hits over damage participants plus ticks over healing participants; hits of 3 and 4
    /// with no Healing give 7.
    /// </summary>
    public int EventCount
        => Participants.Sum(p => p.Hits) + (Healing?.Participants.Sum(p => p.Ticks) ?? 0);
}

public sealed record LootMonster(
    int Id,
    int Level,
    string Name);

public sealed record LootDrop(
    int Id,
    string Name,
    string Rarity,
    decimal? MinimumPercent,
    decimal? MaximumPercent,
    string IconPath);

public sealed record LootProfile(
    LootMonster Monster,
    string Source,
    string Caveat,
    IReadOnlyList<LootDrop> Drops);
