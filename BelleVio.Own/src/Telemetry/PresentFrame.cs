/*
 * Data records for one FPS reading with its status message, and for one presented frame.
 */
namespace BelleVio.Own.Telemetry;

public sealed record FpsReading(double? FramesPerSecond, string Message);

public readonly record struct PresentFrame(int ProcessId, ulong SwapChain, double TimeSeconds, double IntervalMilliseconds);
