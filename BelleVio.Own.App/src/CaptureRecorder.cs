using System.Collections.Concurrent;
using System.IO;
using BelleVio.Own.Network;

namespace BelleVio.Own.App;

/// <summary>One capture status for the UI; Archive is a fight that ended since the previous update.</summary>
public sealed record CaptureUpdate(bool AllowVerdicts, CombatView View, TransportStatus Status, DateTimeOffset ObservedAt,
    CombatView? Archive, bool CommentaryEnabled, CaptureCommentaryMotion CommentaryMotion,
    IReadOnlyList<CombatEvent> CommentaryEvents);

/// <summary>What the commentator knows of the player's situation: the traffic carries no ground hazard; HasOwnTarget is true while there is an own target.</summary>
public sealed record CaptureCommentaryMotion(bool DangerousGround, bool HasOwnTarget);

public sealed record CaptureCommentaryObservation(CombatView View, CombatEvent Event, CaptureCommentaryMotion Motion, DateTimeOffset ObservedAt);

/// <summary>
/// Runs one live capture through CapturePump on a worker thread and publishes its status. It joins
/// to the pump what the App holds for it: the recording study, the reset request, target focus,
/// the player cache, and the decoder's ended fights, NPC deaths, own server and finished attempts.
/// </summary>
internal sealed class CaptureRecorder(App app, CancellationToken cancellation, LatestValuePublisher<CaptureUpdate> publisher)
{
    private readonly ConcurrentQueue<CombatView> _ended = new();
    private bool _archivePending;
    private long _hits, _heals;

    /// <summary>The PCAP this capture writes, when it records.</summary>
    public string? Recording { get; private set; }

    public async Task Run(string adapter, string region, string clientVersion, bool record, CancellationToken token)
    {
        // The study names the adapter the capture uses: the automatic one is resolved as the pump resolves it.
        var study = record ? CaptureStudy.Start(SettingsStore.CapturePath, region, clientVersion,
            adapter.Length == 0 ? CapturePump.ResolveAdapter(null).Name : adapter) : null;
        Recording = study?.RecordingPath;
        app.BeginStudy(study);
        TransportStatus? last = null;
        var outcome = "stopped";
        string? error = null;
        try
        {
            await CapturePump.RunAsync(adapter.Length == 0 ? null : adapter, Recording, status => Publish(last = status), token,
                encounterEnded: view => { _ended.Enqueue(view); app.RememberRecentFight(view); },
                npcDied: (target, at) => app.Dispatcher.InvokeAsync(() => app.MarkBossDeath(target.NpcId, at)),
                ownServerDetected: server => app.Dispatcher.InvokeAsync(() => app.OwnBossServerDetected(server)),
                resetRequested: app.TakeResetRequest,
                focusTarget: () => app.FocusTarget,
                playerCachePath: Path.Combine(SettingsStore.DirectoryPath, "players.json"),
                npcAttemptCompleted: summary => app.Dispatcher.InvokeAsync(() => app.QueueCompletedNpcAttempt(summary)));
            outcome = "finished";
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            outcome = "failed";
            error = failure.Message;
            throw;
        }
        finally
        {
            // Every ended fight reaches the UI before the history writer is completed.
            while (last is not null && (!_ended.IsEmpty || publisher.Pending))
            {
                if (!publisher.Pending) Publish(last);
                await Task.Delay(20, CancellationToken.None);
            }
            study?.Complete(outcome, last ?? new TransportStatus(0, 0, 0, 0, error ?? "", Recording ?? ""), error);
            app.EndStudy(study);
        }
    }

    /// <summary>An update that carries an ended fight is not replaced before the UI has applied it.</summary>
    private void Publish(TransportStatus status)
    {
        if (_archivePending && publisher.Pending) return;
        var archive = _ended.TryDequeue(out var fight) ? fight : null;
        _archivePending = archive is not null;
        var view = status.Combat!;
        var now = DateTimeOffset.UtcNow;
        IReadOnlyList<CombatEvent> events = status.Hits + status.Heals > _hits + _heals
            ? [new CombatEvent(now, status.Hits - _hits, status.Heals - _heals)] : [];
        (_hits, _heals) = (status.Hits, status.Heals);
        publisher.Publish(new CaptureUpdate(!cancellation.IsCancellationRequested, view, status, now, archive,
            app.Settings.BossCommentary, new CaptureCommentaryMotion(false, view.Activity?.OwnTarget is not null), events));
    }
}
