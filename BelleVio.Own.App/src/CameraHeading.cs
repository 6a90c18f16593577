/*
 * Tracks a virtual yaw in degrees from horizontal mouse counts, readable only after anchoring to
 * north, and can measure degrees per count by summing counts over one full turn.
 */
namespace BelleVio.Own.App;

/// <summary>
/// Изолированное состояние виртуального взгляда. Yaw не является игровым направлением:
/// freelook меняет только визуализацию клиента.
/// </summary>
internal sealed partial class CameraHeading
{
    private double _yaw;
    private bool _anchored;
    private long? _calibration;

    public bool Anchored => _anchored;
    /// <summary>A full turn is being measured.</summary>
    public bool Calibrating => _calibration is not null;

    public double? Yaw(double degreesPerCount)
        => _anchored && !Calibrating
            && degreesPerCount != 0d && double.IsFinite(degreesPerCount)
            ? _yaw : null;

    public void Move(int dx, double degreesPerCount)
    {
        // While calibrating, counts are summed raw and the yaw does not change.
        if (_calibration is { } value) { _calibration = value + dx; return; }
        if (degreesPerCount == 0d || !double.IsFinite(degreesPerCount)) return;
        // The double modulo keeps yaw in [0, 360) for negative moves: 10 + (−20) gives −10, then
        // 350.
        _yaw = ((_yaw + dx * degreesPerCount) % 360d + 360d) % 360d;
    }

    public void AnchorNorth()
    {
        _yaw = 0d;
        _anchored = true;
    }

    public void StartCalibration() => _calibration = 0;

    public double? FinishCalibration()
    {
        long? measured = _calibration;
        _calibration = null;
        AnchorNorth();
        // Finishing always re-anchors to north; turns under 200 counts give null, 3600 counts give
        // 0.1 degrees per count, and a negative count gives a negative scale.
        return measured is { } dx && Math.Abs(dx) >= 200
            ? 360d / dx : null;
    }
}
