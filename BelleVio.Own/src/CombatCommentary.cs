/*
 * Declares the closed value sets used by combat commentary. They cover the episode state, how
 * often and in what tone to comment, whether a line is spoken, deferred or skipped, how confident
 * the evidence is, why a line was chosen and the player's duty.
 */
namespace BelleVio.Own;

public enum CommentaryEpisodeState
{
    Idle,
    Farming,
    BossFight,
    ActionPause,
    Dead,
    Returned,
    Uncertain,
}

public enum CommentaryFrequency
{
    Rare,
    Normal,
    Chatty,
}

public enum CommentaryTone
{
    Support,
    Banter,
    Unfiltered,
}

public enum CommentaryDelivery
{
    Speak,
    Defer,
    Skip,
}

public enum CommentaryConfidenceLevel
{
    Insufficient,
    Limited,
    High,
}

public enum CommentaryReason
{
    /// <summary>
    /// Unspecified is the zero value, so a default CommentaryReason reads as Unspecified.
    /// </summary>
    Unspecified,
    InsufficientEvidence,
    OrdinaryVictory,
    FirstVictory,
    DpsRecord,
    DpsProgress,
    DpsDecline,
    NearDpsRecord,
    Comeback,
    PersonalDefeat,
    FasterVictory,
    SurvivalImproved,
    HealingRecord,
    HealingProgress,
    HealingParticipation,
    TankingSurvival,
    LongFarm,
    ActionPause,
    LivePaceGain,
    LiveHealingGain,
    EpisodeRecovery,
    Achievement,
}

public enum CommentaryDuty
{
    Unknown,
    Damage,
    Healing,
    Mixed,
    Tanking
}
