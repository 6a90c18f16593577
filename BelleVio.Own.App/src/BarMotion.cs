/*
 * Moves one bar value toward a target with a critically damped spring, so bars advanced with the
 * same frame times settle together; SetTarget picks the goal and Advance steps time.
 */
namespace BelleVio.Own.App;

/// <summary>
/// Pure shared motion so simultaneous bars move and stop on the same frame.
/// </summary>
public sealed class BarMotion
{
    /// <summary>
    /// Upper bound of Value and of any target.
    /// </summary>
    private readonly double _maximum;
    private double _velocity;
    private double _target;

    public double Value { get; private set; }
    public bool IsSettled => Value == _target && _velocity == 0d;

    public BarMotion(double maximum = 1d)
    {
        if (!double.IsFinite(maximum) || maximum <= 0d)
            throw new ArgumentOutOfRangeException(nameof(maximum));
        _maximum = maximum;
    }

    public void SetTarget(double target)
    {
        if (!double.IsFinite(target) || target < 0d || target > _maximum)
            throw new ArgumentOutOfRangeException(nameof(target));
        _target = target;
        // Velocity that points away from the new target is dropped, so the bar does not first
        // travel the wrong way.
        if (_velocity * (_target - Value) < 0d) _velocity = 0d;
    }

    public void Advance(double seconds, bool animate)
    {
        if (!double.IsFinite(seconds) || seconds < 0d)
            throw new ArgumentOutOfRangeException(nameof(seconds));
        if (!animate)
        {
            Value = _target;
            _velocity = 0d;
            return;
        }
        if (seconds == 0d) return;

        // Closed-form critically damped step with rate 10: x(t) = (x0 + (v0 + 10·x0)·t)·e^(−10t);
        // from 1 at rest, after 0.1 s x = 2·e^(−1) ≈ 0.74 and velocity ≈ −3.68.
        const double d = 10d;
        double x0 = Value - _target, v0 = _velocity;
        double b = v0 + d * x0;
        double e = Math.Exp(-d * seconds);
        double next = _target + (x0 + b * seconds) * e;
        _velocity = (v0 - d * b * seconds) * e;
        // Crossing the target, or dropping below tiny distance and speed thresholds, snaps exactly
        // to the target so IsSettled becomes true.
        if ((Value - _target) * (next - _target) < 0d ||
            (Math.Abs(next - _target) < 0.00001d && Math.Abs(_velocity) < 0.0001d))
        {
            Value = _target;
            _velocity = 0d;
        }
        else
        {
            Value = Math.Clamp(next, 0d, _maximum);
        }
    }
}
