/*
 * Converts drop counter reads into samples that flag when counter continuity breaks.
 */
namespace BelleVio.Own.Network;

public readonly record struct CaptureDropSample(uint? ReportedDrops, bool ResetContinuity);

public sealed class CaptureDropMonitor
{
    private uint _lastKnown;
    private bool _unavailable;

    public CaptureDropSample Read(Func<uint> read)
    {
        ArgumentNullException.ThrowIfNull(read);
        uint value;
        try
        {
            value = read();
        }
        catch (IOException)
        {
            // Only the first failure in a run of failures signals a reset; a later successful read
            // resets only if its value differs from the last value read, which starts at zero.
            var reset = !_unavailable;
            _unavailable = true;
            return new(null, reset);
        }
        var resetContinuity = value != _lastKnown;
        _lastKnown = value;
        _unavailable = false;
        return new(value, resetContinuity);
    }
}
