using System.Threading;
using BelleVio.Own.Network;
using BelleVio.Own.Telemetry;

namespace BelleVio.Own.App;

/// <summary>What a live capture hands back to the App: the recording, resets, ended fights, cube and NC state, and FPS.</summary>
public sealed partial class App
{
    private CaptureViewModels? _viewModels;
    private CaptureViewModels ViewModels => _viewModels ??= new(this);

    /// <summary>A recording capture writes its PCAP and marks into the study's folder.</summary>
    internal void BeginStudy(CaptureStudy? study) => Dispatcher.Invoke(() =>
    {
        _study = study;
        _captureRecording = study is not null;
        if (study is not null) LastRecordingDirectory = study.DirectoryPath;
        Changed?.Invoke();
    });

    internal void EndStudy(CaptureStudy? study) => Dispatcher.Invoke(() =>
    {
        if (_study == study) _study = null;
        _captureRecording = false;
    });

    /// <summary>«Сбросить бой» during capture is taken once by the capture thread.</summary>
    internal bool TakeResetRequest() => Interlocked.Exchange(ref _resetRequested, 0) == 1;

    /// <summary>Finished fights of this session, newest last, for the overlay's history before they are saved.</summary>
    internal void RememberRecentFight(CombatView view)
    {
        if (!view.HasActivity || view.Finished is null
            || _recentFights.Any(fight => fight.Started == view.Started && fight.Finished == view.Finished)) return;
        _recentFights.Enqueue(view);
        while (_recentFights.Count > 50) _recentFights.TryDequeue(out _);
    }

    /// <summary>The capture status: its transport, the players it knows and its cube search.</summary>
    private void ApplyTransportStatus(CombatView view, TransportStatus status)
    {
        _transport = status;
        RefreshNcActors(status.Actors);
        if (status.Cubes is { } cubes) UpdateCubeSearch(cubes);
    }

    private Task MeasurePerformanceAsync(string presentMonExe, CancellationToken cancellation)
        => PresentMon.RunAsync(presentMonExe, reading => Dispatcher.InvokeAsync(() => Performance = reading), cancellation);

    /// <summary>
    /// Per-update state of the capture view: whether the update may raise verdicts, and the
    /// capture's last fight kept among the recent fights with its history notice.
    /// </summary>
    private sealed class CaptureViewModels(App app)
    {
        public bool AllowVerdicts { get; private set; }

        public void Reset(bool allowVerdicts)
        {
            AllowVerdicts = allowVerdicts;
            app.CombatChanged?.Invoke();
        }

        public void AppendHistoryLine(CombatView view, string? notice)
            => app.RememberRecentFight(notice is null ? view : view with { Notice = (view.Notice + "\n" + notice).Trim() });
    }
}
