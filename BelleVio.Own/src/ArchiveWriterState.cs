namespace BelleVio.Own;

/// <summary>Immutable history snapshot.</summary>
public sealed record ArchiveWriterState(
    long Saved,
    IReadOnlyList<CombatView> Unsaved,
    long Unretained,
    string? Failure,
    CombatView? LastEncounter,
    int Pending,
    IReadOnlyList<ArchiveRecovery>? Recovery = null,
    string? RecoveryFailure = null);
