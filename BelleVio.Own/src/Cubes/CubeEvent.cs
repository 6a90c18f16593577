namespace BelleVio.Own.Cubes;

/// <summary>
/// События в cube-окружении.
/// </summary>
public sealed record CubeEvent(
    CubeEventKind Kind,
    ulong Id,
    CubePosition Position,
    DateTimeOffset At,
    ulong Actor = 0,
    byte Reason = 0,
    uint Template = 0);
