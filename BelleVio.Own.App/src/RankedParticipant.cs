namespace BelleVio.Own.App;

/// <summary>One ranked participant line.</summary>
/// <param name="Rank">Position in the ranking.</param>
/// <param name="Participant">Participant totals.</param>
public sealed record RankedParticipant(int Rank, ParticipantTotals Participant);
