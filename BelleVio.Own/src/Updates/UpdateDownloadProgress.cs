/*
 * Download progress; Percent is 0 when the total is unknown, otherwise clamped to 0–100.
 */
namespace BelleVio.Own.Updates;

public sealed record UpdateDownloadProgress(UpdateDownloadPhase Phase, long ReceivedBytes, long TotalBytes)
{
    public int Percent =>
        TotalBytes <= 0 ? 0 : (int)Math.Clamp((decimal)ReceivedBytes * 100m / TotalBytes, 0, 100);
}
