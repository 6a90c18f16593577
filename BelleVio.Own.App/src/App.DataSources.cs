/*
 * Switches the app between its data sources: live game capture, a demo battle, JSONL replay, PCAP
 * reading and saved history. Each source sets Mode, _snapshot, _engine and Status, then raises
 * Changed, and ClearPlayback runs first so no source inherits another's state. Tick is the refresh
 * pass that advances demo or replay, syncs loot, polls reminders and refreshes cube guidance. Live
 * capture runs a CaptureRecorder on the thread pool and applies its updates on the Dispatcher. A
 * BackgroundArchiveWriter saves the fights, and its final state is kept in the _capture* fields so
 * SaveFight and ExitApp can retry unsaved history. ExitApp cancels every background task, awaits
 * each one, retries history and only then shuts down.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Colors = System.Windows.Media.Colors;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Media;
using BelleVio.Own.Network;

namespace BelleVio.Own.App;

public sealed partial class App : Application
{
    /// <summary>
    /// One refresh pass. Demo and replay snapshots advance first, so the loot, reminder, cube and
    /// verdict steps see this pass's snapshot. Changed is raised last, so listeners see every
    /// update made in the pass.
    /// </summary>
    private void Tick()
    {
        // Demo advances by wall-clock time; replay advances by the elapsed time of its own replay
        // clock, so a paused replay stays where it is.
        if (Mode == DataMode.Demo && _demo != null) _snapshot = _demo.Advance(DateTimeOffset.Now);
        if (Mode == DataMode.Replay && _replayClock.IsRunning) AdvanceReplay(_replayClock.Elapsed);
        // In live capture, loot sync receives a delegate that posts its work to the Dispatcher;
        // every other mode syncs directly on the current thread.
        if (Mode == DataMode.Capture) SyncCaptureLoot(action => Dispatcher.InvokeAsync(action));
        else SyncLoot();
        TickBossFeed();
        TickNcProfiles();

        // The field is copied into a local so it can be passed by ref inside the null check; the
        // value PollCalendar leaves in it is written back below.
        var clock = _clock;
        if (clock != null)
        {
            ReminderPreferenceSave.PollCalendar(Settings, ref clock, DateTimeOffset.Now, SaveSettings, due =>
            {
                // A calendar reminder whose key matches a boss rule is dropped unless the EU boss
                // calendar is shown; a reminder matching no boss rule is always delivered.
                if (ShowEuBossCalendar || !ReminderRules.Any(rule => rule.Key == due.Key && rule.IsBoss))
                    DeliverReminder(ReminderPreferenceSave.FormatReminder(due, null));
            });
            _clock = clock;
        }
        // Boss reminders go through the same formatter but carry an extra label about the expected
        // respawn.
        ReminderPreferenceSave.PollBoss(Settings, ref _bossClock, DateTimeOffset.Now, SaveSettings, due =>
            DeliverReminder(ReminderPreferenceSave.FormatReminder(due, Tr.T("Ожидаемое возрождение"))));
        FlushReminders();
        RefreshCubeNotice();
        RefreshCubeNavigator();
        TickVerdicts();
        Changed?.Invoke();
    }

    /// <summary>
    /// Any current playback is stopped and the volume is applied before the volume check. A volume
    /// of 0 or less therefore silences the sound and returns without reopening the file. Only IO,
    /// unsupported-format and argument errors are reported; any other exception reaches the caller.
    /// </summary>
    public void PlaySound()
    {
        try
        {
            _sound.Stop();
            _sound.Volume = Settings.Volume;
            if (Settings.Volume <= 0) return;
            _sound.Open(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "reminder.wav")));
            _sound.Play();
        }
        catch (Exception error) when (error is IOException or NotSupportedException or ArgumentException)
        {
            Report(Tr.T("Звук недоступен: ") + error.Message);
        }
    }

    /// <summary>
    /// Background loop that starts a capture once a game connection is found. CanAutoConnect is
    /// checked again after the scan because state may change while it runs. The await of
    /// StartCaptureAsync returns only when that capture ends, so the loop does not rescan while a
    /// capture is active. Errors are stored in _captureProblem, which stretches the wait from 2 to
    /// 10 seconds until a scan finds no game and clears it.
    /// </summary>
    private async Task AutomaticCaptureAsync(CancellationToken cancellation)
    {
        try
        {
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();
                if (CanAutoConnect)
                {
                    try
                    {
                        bool gameIsAvailable = await Task.Run(() => GameConnections.Find(false).Count > 0, cancellation);
                        // Checked after the await so no capture starts once ExitApp has begun.
                        if (_closing) return;
                        if (CanAutoConnect)
                        {
                            _waitingForGame = !gameIsAvailable;
                            if (!gameIsAvailable) _captureProblem = null;
                            if (gameIsAvailable) await StartCaptureAsync(false, true);
                            Changed?.Invoke();
                        }
                    }
                    catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
                    catch (Exception error)
                    {
                        if (CanAutoConnect)
                        {
                            _captureProblem = error.Message;
                            _waitingForGame = false;
                            Report(Tr.T("Подключение недоступно: ") + error.Message);
                        }
                    }
                }
                // For example, after an exception the next scan waits 10_000 ms; after a clean
                // scan it waits 2000 ms.
                await Task.Delay(_captureProblem == null ? 2000 : 10_000, cancellation);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
    }

    /// <summary>
    /// Starts a live capture and returns only when it ends. A manual start clears the
    /// automatic-capture pause that Demo sets. Adapter, region and client version are copied before
    /// SaveSettings, so the recorder runs with the values in force at start. Per-capture state is
    /// reset, and a new cancellation source and completion source are published in fields. ExitApp
    /// uses these fields to cancel the capture and wait for its teardown.
    /// </summary>
    public async Task StartCaptureAsync(bool record, bool automatic = false)
    {
        if (Busy || IsCapturing || _closing) return;
        if (!automatic) _autoCapturePaused = false;
        string adapter = Settings.Adapter;
        string region = Settings.CaptureRegion;
        string clientVersion = Settings.ClientVersion;
        SaveSettings();
        ClearPlayback();
        _ownBossServerId = null;
        ResetNcActors();

        // The boss feed is reset only when no boss feed server is configured; otherwise the
        // existing feed continues across captures.
        if (Settings.BossFeedServer.Length == 0)
            ResetBossFeed();
        _engine = new FightEngine();
        _engine.MarkIncomplete(ProtocolNotice, false);
        _snapshot = null;
        _lastLootTarget = null;
        Latency = null;
        Mode = DataMode.Capture;
        _captureMaximumUiDelay = 0;
        _resetRequested = 0;
        _waitingForGame = false;
        _captureProblem = null;
        _transport = null;
        ResetCubeSearch();
        ResetCommentaryQueue();
        // Both timestamps start equal; _lastPacketAt later moves to each update's ObservedAt.
        _captureStarted = _lastPacketAt = DateTimeOffset.UtcNow;
        var cancellation = new CancellationTokenSource();
        var captureCancellation = cancellation.Token;
        _capture = cancellation;
        ActiveCaptureAdapter = adapter;
        // RunContinuationsAsynchronously keeps ExitApp's continuation from running inline inside
        // the TrySetResult call in the finally block below.
        var finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _captureFinished = finished;
        CombatView? last = null;
        // The writer is seeded with the unsaved views, unretained count, failure and recovery
        // entries left by earlier runs, so those are written again together with this capture's
        // fights.
        var historyWriter = new BackgroundArchiveWriter(
            SettingsStore.HistoryPath,
            _captureUnsaved,
            _captureUnretained,
            _captureHistoryFailure,
            null,
            _captureRecovery);
        // Filled in by Complete once the writer finishes; stays null until then.
        ArchiveWriterState? archiveState = null;
        // The first delegate posts each delivery to the Dispatcher without awaiting it; the second
        // applies one CaptureUpdate there, on the UI thread.
        var publication = new LatestValuePublisher<CaptureUpdate>(
            action => _ = Dispatcher.InvokeAsync(action),
            update =>
            {
                ViewModels.Reset(update.AllowVerdicts);
                ApplyTransportStatus(update.View, update.Status);
                // last keeps the most recent view so Complete can append the history notice to it.
                _snapshot = update.View; last = update.View;
                // Automatic profile switching uses the participant count and happens only once the
                // view shows activity.
                if (Settings.AutoProfile && update.View.HasActivity) SwitchProfileFor(update.View.Participants.Count);
                _lastPacketAt = update.ObservedAt;
                Latency = update.Status.Latency;
                if (update.Archive is { } archive)
                {
                    // Each archive carried by an update is queued on the history writer; the
                    // Status line appended depends on whether Enqueue accepted it.
                    if (historyWriter.Enqueue(archive))
                        Status += "\n" + Tr.T("Сохранение боя в историю…");
                    else
                        Status += "\n" + Tr.T("Бой просмотра закрыт; сохранение истории не прервано.");
                }
                // Mode is read when the update is applied on the Dispatcher, not when the recorder
                // produced it.
                if (Mode == DataMode.Capture) RecordAttemptsWithoutCommentary(update.View);
                if (Mode == DataMode.Capture && update.CommentaryEnabled)
                {
                    var motion = update.CommentaryMotion;
                    // Every commentary event in the update becomes its own observation that shares
                    // this update's view, motion and timestamp; completed commentary is queued
                    // after all of them.
                    foreach (Own.CombatEvent captured in update.CommentaryEvents)
                    {
                        CaptureCommentaryObservation observation = new(update.View, captured, motion, update.ObservedAt);
                        EnqueueCommentary(observation);
                    }
                    EnqueueCompletedCommentary(update.View);
                }
                Changed?.Invoke();
            });

        try
        {
            Status = Tr.T("Подключение к сети AION 2…");
            Changed?.Invoke();
            var recorder = new CaptureRecorder(this, captureCancellation, publication);
            // The recorder runs on the thread pool, and the task is kept in _captureWork so
            // ExitApp can wait for it.
            _captureWork = Task.Run(() => recorder.Run(adapter, region, clientVersion, record, captureCancellation));
            await _captureWork;
            Status = Tr.T("Подключение к игре закрыто. Состояние сохранения боёв доступно в диагностике.");
            // The recording's directory is appended only when the recorder actually wrote a
            // recording.
            if (recorder.Recording != null) Status += Tr.T("\nЗапись и отметки: ") + Path.GetDirectoryName(recorder.Recording);
        }
        catch (OperationCanceledException)
        {
            Status = Tr.T("Измерение остановлено.");
        }
        catch (Exception error)
        {
            _captureProblem = error.Message;
            Status = Tr.T("Подключение недоступно: ") + error.Message;
        }
        finally
        {
            // Complete touches UI-bound state, so it must run on the Dispatcher. Off the
            // Dispatcher, InvokeAsync yields an operation whose result is Complete's task, hence
            // the double await: first for dispatch, then for completion.
            if (Dispatcher.CheckAccess()) await Complete();
            else await await Dispatcher.InvokeAsync(Complete);
            // The capture has ended, so IsCapturing turns false unless a newer capture took over.
            if (_capture == cancellation) _capture = null;
            // Disposed only after _capture has been released, so the field never holds a disposed
            // source that this capture owns.
            cancellation.Dispose();
            // ExitApp awaits this task, so it always completes, with true only when the capture
            // ended without a recorded problem.
            finished.TrySetResult(_captureProblem == null);
            // Cleared only if no newer capture has installed its own completion source.
            if (_captureFinished == finished) _captureFinished = null;
            Changed?.Invoke();
        }

        // Waits for the history writer to drain and turns the result into CaptureHistoryNotice. If
        // CompleteAsync throws, a state is built that carries the error as both Failure and
        // RecoveryFailure, with fallback values for the remaining fields.
        async Task Complete()
        {
            try
            {
                archiveState = await historyWriter.CompleteAsync();
            }
            catch (Exception error)
            {
                archiveState = new ArchiveWriterState(archiveState?.Saved ?? 0, archiveState?.Unsaved ?? [],
                    archiveState?.Unretained ?? 0, Failure: error.Message, LastEncounter: null, Pending: 0,
                    RecoveryFailure: error.Message, Recovery: archiveState?.Recovery ?? []);
                _captureRecoveryFailure = error.Message;
            }
            if (archiveState.Saved > 0L)
            {
                CaptureHistoryNotice = Tr.T("История боя: ") + SettingsStore.HistoryPath + ".";
                // For example, if more fights were saved than CombatArchive.RetainLimit, the
                // notice says only the last RetainLimit fights are kept.
                if (archiveState.Saved > CombatArchive.RetainLimit) CaptureHistoryNotice += Tr.F(" Сохранены последние {0}; удалены старшие бои.", CombatArchive.RetainLimit);
                if (archiveState.Unretained > 0) CaptureHistoryNotice += Tr.F(" Не удержано снимков: {0}.", archiveState.Unretained);
            }
            else CaptureHistoryNotice = archiveState.Failure ?? Tr.T("Бои для сохранения не подтверждены декодером.");
            // Stored so that SaveFight in capture mode and ExitApp can pass the leftovers to a new
            // writer.
            RememberCaptureHistory(archiveState);
            // The notice is appended to the final view only if the app is still showing live
            // capture.
            if (Mode == DataMode.Capture && last != null) ViewModels.AppendHistoryLine(last, CaptureHistoryNotice);
        }
    }

    /// <summary>
    /// Starts a generated demo battle. It refuses while a capture or load is running. It sets
    /// _autoCapturePaused, which only a manual StartCaptureAsync clears again.
    /// </summary>
    public void Demo()
    {
        if (IsCapturing || Busy)
        {
            Report(Tr.T("Сначала остановите текущий захват."));
            return;
        }
        _autoCapturePaused = true;
        _waitingForGame = false;
        _captureProblem = null;
        ClearPlayback();
        var now = DateTimeOffset.Now;
        // The demo is seeded with the current time and provides its own engine; Tick then advances
        // it with the wall clock.
        _demo = new DemoBattle(now);
        _engine = _demo.Engine;
        _snapshot = _demo.Advance(now);
        Mode = DataMode.Demo;
        Status = Tr.T("Демонстрация · вымышленные имена, урон и периодическое лечение. Данные игры не используются.");
        Changed?.Invoke();
    }

    /// <summary>
    /// Loads a JSONL event file on the thread pool while Busy is set. The token sits in _replayLoad
    /// and the task in _replayWork so ExitApp can cancel and await it. If the app starts closing
    /// during the load, the result is discarded. The replay clock starts only when the playback is
    /// not already complete at position zero.
    /// </summary>
    public async Task ReplayAsync(string path)
    {
        if (Busy || IsCapturing)
        {
            Report(Tr.T("Сначала остановите текущий захват."));
            return;
        }
        var cancellation = new CancellationTokenSource();
        _replayLoad = cancellation;
        Busy = true;
        Report(Tr.T("Проверка нашего JSONL…"));
        try
        {
            _replayWork = Task.Run(() => EventReplay.LoadAsync(path, cancellation.Token), cancellation.Token);
            FightPlayback playback = await _replayWork;
            if (_closing) return;
            ClearPlayback();
            _replay = playback;
            _engine = playback.Engine;
            _snapshot = playback.Advance(TimeSpan.Zero);
            Mode = DataMode.Replay;
            _lastLootTarget = null;
            // A playback that is already complete never starts the clock, so Tick leaves its
            // snapshot alone.
            if (!playback.IsComplete) _replayClock.Start();
            Status = Tr.T("Собственные события JSONL: ") + Path.GetFileName(path);
        }
        catch (OperationCanceledException)
        {
            if (!_closing) Status = Tr.T("Загрузка JSONL отменена.");
        }
        catch (Exception error)
        {
            if (!_closing) Status = Tr.T("Воспроизведение отклонено: ") + error.Message;
        }
        finally
        {
            // The fields are cleared only if they still belong to this load.
            if (_replayLoad == cancellation) { _replayLoad = null; _replayWork = null; }
            cancellation.Dispose();
            if (!_closing) { Busy = false; Changed?.Invoke(); }
        }
    }

    /// <summary>
    /// Decodes a PCAP file on the thread pool with the same Busy, cancellation and ownership
    /// pattern as ReplayAsync, then shows the capture's combined combat view and remembers its
    /// separate fights for saving.
    /// </summary>
    public async Task OpenPcapAsync(string path)
    {
        if (_closing || Busy || IsCapturing)
        {
            if (!_closing) Report(Tr.T("Сначала остановите текущий захват."));
            return;
        }
        var cancellation = new CancellationTokenSource();
        _replayLoad = cancellation;
        Busy = true;
        Report(Tr.T("Чтение PCAP нашим декодером…"));
        try
        {
            _pcapWork = Task.Run(() => CombatPcap.Read(path, cancellation.Token), cancellation.Token);
            DecodedCapture capture = await _pcapWork;
            if (_closing) return;
            // Uses the decoder's fight list when present. Otherwise the combined combat counts as
            // one fight, but only if it has activity and has finished; any other case gives zero
            // fights.
            var fights = (capture.Fights ?? (capture.Combat.HasActivity && capture.Combat.Finished.HasValue
                ? new[] { capture.Combat }
                : Array.Empty<CombatView>())).ToArray();
            ClearPlayback();
            _engine = new FightEngine();
            _snapshot = capture.Combat;
            _lastLootTarget = null;
            Latency = null;
            // ClearPlayback has just reset _pcapSavedCount to 0, so every fight of this file is
            // still unsaved.
            _pcapFights = fights;
            Mode = DataMode.Pcap;
            Status = Tr.F("{0} · {1:N0} пакетов · {2:N0} сообщений · {3} боёв · {4:N0} разрывов\n", Path.GetFileName(path), capture.Packets, capture.Frames, _pcapFights.Count, capture.Gaps) +
                Tr.F("{0:N0} распознанных сетевых попаданий (включая исключённых NPC) · {1:N0} отклонено\n", capture.Hits, capture.RejectedHits) +
                Tr.F("Лечение: {0:N0} сетевых событий · {1:N0} отклонено\n", capture.Heals, capture.RejectedHeals) +
                Tr.F("Метаданные: {0:N0} распознано · {1:N0} отклонено\n", capture.Metadata, capture.RejectedMetadata) +
                ProtocolNotice;
        }
        catch (OperationCanceledException)
        {
            if (!_closing) Status = Tr.T("Загрузка PCAP отменена.");
        }
        catch (Exception error)
        {
            if (!_closing) Status = Tr.T("Запись PCAP не загружена: ") + error.Message;
        }
        finally
        {
            if (_replayLoad == cancellation) { _replayLoad = null; _pcapWork = null; }
            cancellation.Dispose();
            if (!_closing) { Busy = false; Changed?.Invoke(); }
        }
    }

    /// <summary>
    /// The clock stops once the playback reports completion, so later Ticks stop advancing it.
    /// </summary>
    private void AdvanceReplay(TimeSpan position)
    {
        if (_replay is null) return;
        _snapshot = _replay.Advance(position);
        if (_replay.IsComplete) _replayClock.Stop();
    }

    public void ToggleReplayPause()
    {
        if (!CanControlReplay) return;
        // Pausing first advances to the current elapsed time, so the shown snapshot matches the
        // moment of the pause.
        if (_replayClock.IsRunning) { AdvanceReplay(_replayClock.Elapsed); _replayClock.Stop(); }
        else _replayClock.Start();
        Changed?.Invoke();
    }

    public void FinishReplay()
    {
        if (!CanControlReplay || _replay is null) return;
        // Jumping to the full duration completes the playback, and AdvanceReplay stops the clock.
        AdvanceReplay(_replay.Duration);
        Changed?.Invoke();
    }

    /// <summary>
    /// Drops the state of every playback source (demo, replay, PCAP and loot), so the next source
    /// starts clean.
    /// </summary>
    private void ClearPlayback()
    {
        InvalidateCaptureLoot();
        _replayClock.Reset();
        _replay = null;
        _demo = null;
        ClearAutomaticLoot();
        _pcapFights = Array.Empty<CombatView>();
        _pcapSavedCount = 0;
    }

    /// <summary>
    /// The backing field uses Volatile reads and writes, so reads on other threads see the latest
    /// value. The setter also persists the choice and notifies listeners.
    /// </summary>
    public bool FocusTarget
    {
        get => Volatile.Read(ref _focusTarget);
        set
        {
            Volatile.Write(ref _focusTarget, value);
            Settings.FocusTarget = value;
            SaveSettings();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// The exception kinds a single CombatArchive.Save may throw here; SaveFightsAsync catches only
    /// these and stops the batch with their message.
    /// </summary>
    private static bool IsArchiveFailure(Exception error) => error is IOException or InvalidDataException or
        UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException;

    /// <summary>
    /// Fire-and-forget entry point that keeps Busy set for the whole save; Busy is released only if
    /// the app is not closing.
    /// </summary>
    public async void SaveFight()
    {
        if (!CanSaveFight)
        {
            Report(Tr.T("Нет несохранённых боёв. Живые бои сохраняются автоматически; PCAP сохраняется после полной проверки, JSONL — после завершения."));
            return;
        }
        Busy = true;
        try { await SaveFightsAsync(Mode); }
        finally { if (!_closing) { Busy = false; Changed?.Invoke(); } }
    }

    /// <summary>
    /// Capture mode retries the carried-over capture history. PCAP mode saves only the fights after
    /// _pcapSavedCount, and other modes save the current view. The loop stops at the first failure,
    /// and a fight with no start time counts as a failure. For example, with 5 PCAP fights and 2
    /// already saved, the indices 2, 3 and 4 are tried; if index 3 fails, one is saved and the
    /// count becomes 3, so a retry starts at index 3.
    /// </summary>
    private async Task<bool> SaveFightsAsync(DataMode mode)
    {
        if (mode == DataMode.Capture) return await RetryCaptureHistoryAsync();

        CombatView[] fights = mode == DataMode.Pcap
            ? _pcapFights.Skip(_pcapSavedCount).ToArray()
            : [View];
        string directory = SettingsStore.HistoryPath;
        Report(Tr.F("Сохранение {0} боёв в собственную историю…", fights.Length));
        Task<(int Saved, string? Failure)>? work = null;
        try
        {
            work = Task.Run<(int Saved, string? Failure)>(() => { int saved = 0; string? failure = null; foreach (var item in fights) { try { if (item.Started is null) failure = Tr.T("Бой без игрового содержимого не сохранён."); else { CombatArchive.Save(directory, item); saved++; } } catch (Exception error) when (IsArchiveFailure(error)) { failure = error.Message; } if (failure != null) break; } return (saved, failure); });
            // Published so ExitApp can wait for a running save.
            _historySaveWork = work;
            var result = await work;
            if (mode == DataMode.Pcap) _pcapSavedCount += result.Saved; // повтор сохранит только хвост, а не дублирует бои
            if (!_closing) Report(result.Failure == null
                ? mode == DataMode.Pcap
                    ? Tr.F("Все {0} боёв PCAP сохранены в собственную историю.", _pcapFights.Count)
                    : Tr.T("Снимки сохранены в собственную историю.")
                : Tr.F("Сохранено {0} боёв; осталось {1}. Ошибка записи: {2}",
                    result.Saved, fights.Length - result.Saved, result.Failure));
            // True only when every selected fight was saved.
            return result.Failure == null;
        }
        catch (Exception error)
        {
            if (!_closing) Report(Tr.T("Сохранение не завершено: ") + error.Message);
            return false;
        }
        finally
        {
            // Cleared only if a newer save has not replaced this task.
            if (_historySaveWork == work) _historySaveWork = null;
        }
    }

    /// <summary>
    /// Copies the writer's leftovers into the fields that seed the next BackgroundArchiveWriter.
    /// </summary>
    private void RememberCaptureHistory(ArchiveWriterState state)
    {
        _captureUnsaved = state.Unsaved;
        _captureRecovery = state.Recovery;
        _captureUnretained = state.Unretained;
        _captureHistoryFailure = state.Failure;
        _captureRecoveryFailure = state.RecoveryFailure;
    }

    /// <summary>
    /// Stores the task before anyone awaits it, so ExitApp can find a retry already in progress.
    /// </summary>
    private Task<bool> RetryCaptureHistoryAsync()
    {
        var work = RetryCaptureHistoryCoreAsync();
        _historySaveWork = work;
        return work;
    }

    /// <summary>
    /// Snapshots the leftover fields and runs a fresh writer that has no new fights on the thread
    /// pool, so it only retries the carried-over views and recovery entries. It returns true when
    /// nothing remains unsaved and recovery has no failure.
    /// </summary>
    private async Task<bool> RetryCaptureHistoryCoreAsync()
    {
        string directory = SettingsStore.HistoryPath;
        IReadOnlyList<CombatView> unsaved = _captureUnsaved;
        IReadOnlyList<ArchiveRecovery> recovery = _captureRecovery;
        long unretained = _captureUnretained;
        string? failure = _captureHistoryFailure;
        try
        {
            (ArchiveWriterState state, string? notice) = await Task.Run(async () =>
            {
                var writer = new BackgroundArchiveWriter(directory, unsaved, unretained, failure, null, recovery);
                ArchiveWriterState result = await writer.CompleteAsync();
                return (result, writer.Notice);
            });
            RememberCaptureHistory(state);
            CaptureHistoryNotice = notice;
            // The notice is reported only when something was saved or is still outstanding, so a
            // retry that had nothing to do stays silent.
            if (!_closing && (state.Saved > 0 || state.Unsaved.Count > 0 || state.RecoveryFailure != null)) Report(notice!);
            return state.Unsaved.Count == 0 && state.RecoveryFailure == null;
        }
        catch (Exception error)
        {
            _captureRecoveryFailure = error.Message;
            CaptureHistoryNotice = Tr.T("Восстановление истории не завершено: ") + error.Message;
            if (!_closing) Report(CaptureHistoryNotice);
            return false;
        }
    }

    /// <summary>
    /// Reads the history synchronously. Unreadable records are collected through the callback
    /// instead of aborting, and only their count and the first message are reported. A failure of
    /// the whole enumeration yields an empty list.
    /// </summary>
    public IReadOnlyList<CombatView> History()
    {
        var failures = new List<string>();
        try
        {
            var result = CombatArchive.Enumerate(SettingsStore.HistoryPath, failures.Add).ToArray();
            if (failures.Count > 0) Report(Tr.F("История: пропущено записей {0}; файлы сохранены. ", failures.Count) + failures[0]);
            return result;
        }
        catch (Exception error) { Report(Tr.T("История недоступна: ") + error.Message); return Array.Empty<CombatView>(); }
    }

    /// <summary>
    /// Enumerates on the thread pool. Unlike History, an exception thrown by the enumeration
    /// reaches the caller.
    /// </summary>
    public async Task<IReadOnlyList<CombatView>> HistoryAsync()
    {
        string directory = SettingsStore.HistoryPath;
        var result = await Task.Run(() =>
        {
            var failures = new List<string>();
            return (Fights: CombatArchive.Enumerate(directory, failures.Add).ToArray(), failures);
        });
        if (!_closing && result.failures.Count > 0) Report(Tr.F("История: пропущено записей {0}; файлы сохранены. ", result.failures.Count) + result.failures[0]);
        return result.Fights;
    }

    /// <summary>
    /// Shows one saved view. It is refused during capture or a load, and its start time is
    /// formatted as local dd.MM.yyyy HH:mm.
    /// </summary>
    public void ShowHistory(CombatView view)
    {
        if (Busy || IsCapturing)
        {
            Report(Tr.T("Остановите захват перед просмотром истории."));
            return;
        }
        ClearPlayback();
        _lastLootTarget = null;
        _snapshot = view;
        Mode = DataMode.History;
        Status = Tr.T("Сохранённый снимок · ") + (view.Started?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? Tr.T("без даты"));
        Changed?.Invoke();
    }

    /// <summary>
    /// Shutdown sequence, guarded against re-entry by _closing. Busy is set so StartCaptureAsync
    /// and the loaders return early. Every source is cancelled first, then each background task is
    /// awaited in turn so no writer is cut off. A final history retry runs once all writers have
    /// stopped, and the user is warned if fights are still unsaved.
    /// </summary>
    public async void ExitApp()
    {
        if (_closing) return;
        _panel?.CaptureReminderDrafts();
        _closing = true;
        Busy = true; // не запускаем новый захват или подключение к игре
        _automaticCapture.Cancel();
        _automaticUpdates.Cancel();
        _capture?.Cancel();
        _fps?.Cancel();
        _replayLoad?.Cancel();
        _updateCheck?.Cancel();
        _updateDownload?.Cancel();
        InvalidateCaptureLoot();
        StopBossFeed();
        StopNcProfiles();
        _timer.Stop();
        _replayClock.Stop();
        _sound.Close();
        Report(Tr.T("Завершение записи и закрытие захвата…"));

        var capture = _captureWork;
        if (capture != null)
        {
            // The capture task is awaited first, then its teardown source, because history
            // completion in StartCaptureAsync's finally block runs after _captureWork ends.
            try { await capture; } catch (Exception) { }
        }
        TaskCompletionSource<bool>? captureTeardown = _captureFinished;
        if (captureTeardown != null) await captureTeardown.Task;

        var automatic = _automaticCaptureWork;
        if (automatic != null)
        {
            try { await automatic; } catch (OperationCanceledException) { }
        }
        var fps = _fpsWork;
        if (fps != null)
        {
            try { await fps; } catch (Exception) { }
        }
        var replay = _replayWork;
        if (replay != null) { try { await replay; } catch (Exception) { } }
        var pcap = _pcapWork;
        if (pcap != null) { try { await pcap; } catch (Exception) { } }
        var historySave = _historySaveWork;
        if (historySave != null) { try { await historySave; } catch (Exception) { } }
        await _commentaryJournalWork;
        var diagnostics = _diagnosticsWork;
        if (diagnostics != null) { try { await diagnostics; } catch (Exception) { } }
        var updateCheck = _updateCheckWork;
        if (updateCheck != null) { try { await updateCheck; } catch (Exception) { } }
        var updateDownload = _updateDownloadWork;
        if (updateDownload != null) { try { await updateDownload; } catch (Exception) { } }
        var cleanup = _updateCacheCleanup;
        if (cleanup != null) await cleanup;
        var automaticUpdates = _automaticUpdatesWork;
        if (automaticUpdates != null) { try { await automaticUpdates; } catch (OperationCanceledException) { } }
        var bossFeed = _bossFeedWork;
        if (bossFeed != null) await bossFeed;
        var ncWork = _ncWork;
        if (ncWork != null) await ncWork;
        // The last retry of capture history, now that no other task can add to it.
        await RetryCaptureHistoryAsync();

        if (_captureUnsaved.Count > 0 || _captureUnretained > 0 || _captureRecoveryFailure != null)
        {
            // The count adds unsaved views to unretained snapshots, e.g. 2 unsaved and 1
            // unretained give 3.
            var remaining = Tr.F("Не сохранено в историю: {0} боёв.", _captureUnsaved.Count + _captureUnretained);
            if (_captureUnsaved.Count > 0)
                remaining += _captureRecoveryFailure == null
                    ? Tr.T("\nРезервные записи сохранены на диске. При следующем запуске приложение повторит сохранение.")
                    : Tr.T("\nРезервная запись не подтверждена. После выхода данные из памяти могут быть потеряны.");
            if (_captureUnretained > 0)
                remaining += Tr.F("\nНе удержано снимков: {0}. Эти данные восстановить нельзя.", _captureUnretained);
            if (_captureRecoveryFailure != null) remaining += "\n" + _captureRecoveryFailure;
            System.Windows.MessageBox.Show(remaining, "BelleVio", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        // Disposed only after the tasks that used these sources have finished.
        _automaticUpdates.Dispose();
        _automaticCapture.Dispose();
        _notification?.Close();
        _verdictToast?.Close();
        _tray?.Dispose();
        _trayIcon?.Dispose();
        SaveSettings();
        Shutdown();
    }

    public bool ClosingApplication => _closing;
    public BelleVio.Own.Cubes.CubeSearchSnapshot CubeSearch { get; private set; } = BelleVio.Own.Cubes.CubeSearchSnapshot.Empty;
    /// <summary>
    /// Shown only during a live capture with no capture problem and no cube search error.
    /// </summary>
    public string? CubeOverlayText => Mode == DataMode.Capture && IsCapturing && _captureProblem == null &&
        CubeSearch.Error == null ? _cubeAlerts.Banner(CubeSearch, DateTimeOffset.UtcNow) : null;
    /// <summary>
    /// The guide uses the camera yaw computed with the calibrated degrees-per-count setting.
    /// </summary>
    internal CubeGuidanceDisplay? CubeGuide => Mode == DataMode.Capture && IsCapturing && _captureProblem == null
        ? CubeGuidancePresentation.Build(CubeSearch, DateTimeOffset.UtcNow,
            _cubeCamera.Yaw(Settings.CubeCameraDegreesPerCount))
        : null;
    internal bool CubeCameraCalibrating => _cubeCamera.Calibrating;
    /// <summary>
    /// Instructions depend on state, checked in order: calibration in progress, no calibration yet
    /// (a setting of 0), then whether north has been anchored.
    /// </summary>
    internal string CubeCameraHelp
    {
        get
        {
            if (_cubeCamera.Calibrating)
                return Tr.F("Повернитесь камерой ровно на один круг вправо, снова на север, и нажмите {0}.",
                    HotkeyMap[HotkeyAction.CubeCalibrate]);
            if (Settings.CubeCameraDegreesPerCount == 0)
                return Tr.F("Стрелка по сторонам света. Чтобы она поворачивалась с камерой: посмотрите на север по миникарте и нажмите {0}.",
                    HotkeyMap[HotkeyAction.CubeCalibrate]);
            return _cubeCamera.Anchored
                ? Tr.F("Стрелка поворачивается с камерой. Если уплыла — посмотрите на север и нажмите {0}.",
                    HotkeyMap[HotkeyAction.CubeNorth])
                : Tr.F("Посмотрите камерой на север по миникарте и нажмите {0} — стрелка начнёт поворачиваться с камерой.",
                    HotkeyMap[HotkeyAction.CubeNorth]);
        }
    }
    /// <summary>
    /// Creates the mouse listener once. Each horizontal move counts toward calibration and turns
    /// the camera. The navigator redraw is throttled to at most one per 33 ms. If creation fails,
    /// _mouseLook stays null, so the next call tries again.
    /// </summary>
    private void StartMouseLook()
    {
        if (_mouseLook != null) return;
        try
        {
            _mouseLook = new MouseLook(dx =>
            {
                _mouseCounts++;
                _cubeCamera.Move(dx, Settings.CubeCameraDegreesPerCount);
                var now = DateTimeOffset.UtcNow;
                if (now - _mouseRefreshAt < TimeSpan.FromMilliseconds(33)) return;
                _mouseRefreshAt = now;
                RefreshCubeNavigator();
            });
        }
        catch (Exception error) when (error is ExternalException or InvalidOperationException)
        {
            Report(Tr.T("Поворот стрелки по камере недоступен: ") + error.Message);
        }
    }
    /// <summary>
    /// While calibrating, the north hotkey finishes calibration instead of anchoring; without a
    /// calibration, the help text is shown in place of a confirmation.
    /// </summary>
    public void AnchorCubeCameraNorth()
    {
        StartMouseLook();
        if (_cubeCamera.Calibrating) { ToggleCubeCameraCalibration(); return; }
        _cubeCamera.AnchorNorth();
        RefreshCubeNavigator();
        Report(Settings.CubeCameraDegreesPerCount == 0 ? CubeCameraHelp : Tr.T("Камера на север: стрелка выровнена."));
    }
    /// <summary>
    /// The first call resets the mouse counter and starts calibration; the second call finishes it.
    /// A null result keeps the old setting, and the message tells apart receiving no mouse input
    /// from turning too little for a full circle.
    /// </summary>
    public void ToggleCubeCameraCalibration()
    {
        StartMouseLook();
        if (!_cubeCamera.Calibrating)
        {
            _mouseCounts = 0;
            _cubeCamera.StartCalibration();
            RefreshCubeNavigator();
            Report(CubeCameraHelp);
            return;
        }

        if (_cubeCamera.FinishCalibration() is { } degreesPerCount)
        {
            Settings.CubeCameraDegreesPerCount = degreesPerCount;
            SaveSettings();
            Report(Tr.T("Калибровка сохранена: стрелка поворачивается вместе с камерой."));
        }
        else Report(_mouseCounts == 0
            ? Tr.T("Движения мыши в игре не получены. Если AION 2 запущена от администратора, запустите BelleVio тоже от администратора.")
            : Tr.T("Поворот слишком маленький для полного круга. Повторите калибровку."));
        RefreshCubeNavigator();
    }
    public string? LastCubeDiscoveryText => _cubeAlerts.Last is { } discovery
        ? CubeDiscoveryAlerts.Describe(CubeSearch, discovery, DateTimeOffset.UtcNow) : null;
    /// <summary>
    /// A guide error takes precedence over the navigator's own status.
    /// </summary>
    internal string? CubeNavigationStatus => _cubeGuideError ?? _cubeNavigator?.Status;

    /// <summary>
    /// Called at capture start to clear cube search results, alerts, the toast, the navigator,
    /// sound and guide retry state.
    /// </summary>
    private void ResetCubeSearch()
    {
        CubeSearch = BelleVio.Own.Cubes.CubeSearchSnapshot.Empty;
        OwnSelfId = null;
        _cubeAlerts.Reset();
        _cubeToast?.Hide();
        _cubeNavigator?.Hide();
        _cubeSound.Stop();
        _cubeNoticePreview = false;
        _cubeGuideError = null;
        _cubeGuideRetryAt = default;
    }

    /// <summary>
    /// Always stores the snapshot and refreshes the navigator. Alerts are raised only during live
    /// capture: a new discovery replaces the notice and ends any preview; otherwise the current
    /// notice is only refreshed.
    /// </summary>
    private void UpdateCubeSearch(BelleVio.Own.Cubes.CubeSearchSnapshot snapshot)
    {
        CubeSearch = snapshot;
        OwnSelfId = snapshot.SelfId;
        RefreshCubeNavigator();

        if (Mode != DataMode.Capture || !IsCapturing) return;
        var now = DateTimeOffset.UtcNow;
        if (_cubeAlerts.Observe(snapshot, now) is { } discovery)
        {
            _cubeNoticePreview = false;
            ShowCubeNotice(CubeNoticePresentation.Build(snapshot, discovery, now));
        }
        else RefreshCubeNotice();
    }

    /// <summary>
    /// Marks the notice as a preview; the next real discovery in UpdateCubeSearch clears this flag.
    /// </summary>
    public void PreviewCubeNotice()
    {
        _cubeNoticePreview = true;
        ShowCubeNotice(CubeNoticePresentation.Preview(DateTimeOffset.UtcNow));
    }
}
