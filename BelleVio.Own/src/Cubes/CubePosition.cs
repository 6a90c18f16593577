/*
 * Three-coordinate position whose IsFinite checks that no component is NaN or infinite.
 */
namespace BelleVio.Own.Cubes;

public readonly record struct CubePosition (double X, double Y, double Z)
{
    public bool IsFinite => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z);
}
