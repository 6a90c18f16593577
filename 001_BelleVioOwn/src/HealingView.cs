namespace BelleVio.Own;

/// <summary>Accumulated healing within a single encounter, keyed by healer.</summary>
public sealed record HealingView(decimal Total, decimal Hps,
    IReadOnlyList<HealerTotals> Participants);
