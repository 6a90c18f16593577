/*
 * Keeps four concerns of the app shell in step: throttled NC character-profile lookups for
 * identified participants, stopping and restarting capture for recording, the update workflow, and
 * commentary bookkeeping. The update workflow checks the feed, downloads and verifies the
 * installer, revalidates it, saves fights and settings, writes a handoff receipt, launches the
 * installer and exits. A background loop drives that workflow every five seconds. The
 * cancellation-source fields `_updateCheck` and `_updateDownload` double as in-progress markers
 * that gate `CanCheckUpdates` and `CanInstallUpdate`. `_ncGeneration` lets a stop discard lookups
 * that are still running. Most state changes end with `Changed` so the UI can refresh.
 */
using System;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Packaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using BelleVio.Own.Updates;
using Microsoft.Win32;

namespace BelleVio.Own.App;

public sealed partial class App : Application
{
	/// <summary>
	/// Starts at most one profile lookup per call, and only once a second has passed and the
	/// previous lookup has finished. It scans up to 32 distinct identified participants from the
	/// main view and the healing view. It fetches the first one whose key resolves and whose cache
	/// entry is missing or expired, and the break keeps a single request in flight.
	/// </summary>
	void TickNcProfiles()
    {
        var now = DateTimeOffset.UtcNow;
        if (_closing || Mode != DataMode.Capture || !Settings.NcProfiles || now < _ncNextRead
            || _ncWork is { IsCompleted: false })
            return;
        // Distinct on the (Key, Name) tuple drops a participant listed in both views, so that
        // participant is considered once.
        foreach (var item in View.Participants.Where(p => p.Identified).Select(p => (p.Key, p.Name))
            .Concat((View.Healing?.Participants ?? []).Where(p => p.Identified).Select(p => (p.Key, p.Name)))
            .Distinct().Take(32))
        {
            var identity = NcKey(item.Key, item.Name);
            if (identity is { } key && (!_ncProfiles.TryGetValue(key, out var cached) || cached.ExpiresAt <= now))
            {
                // The next-read time is set before the request starts, so even a lookup that
                // finishes immediately cannot trigger another within the same second.
                _ncNextRead = now.AddSeconds(1);
                _ncWork = ReadNcProfileAsync(key);
                break;
            }
        }
    }
    /// <summary>
    /// Captures the generation first, so that a StopNcProfiles during the await makes the result be
    /// dropped. `_ncRequest` exposes the 10-second timeout source so StopNcProfiles can cancel it
    /// early.
    /// </summary>
    async Task ReadNcProfileAsync((string Region, int ServerId, string Name) identity)
    {
        var generation = _ncGeneration;
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        _ncRequest = cancellation;
        try
        {
            // The client is created lazily with redirects disabled, and is created again after
            // StopNcProfiles disposes and clears it.
            _ncHttp ??= new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false });
            _ncClient ??= new NcCharacterClient(_ncHttp);
            var profile = await _ncClient.LookupAsync(
                identity.Region, identity.ServerId, identity.Name, cancellation.Token);
            // Discards the result if the app is closing, lookups were stopped or turned off, or
            // the player is no longer a current participant.
            if (_closing || generation != _ncGeneration || !Settings.NcProfiles || !IsCurrentNcIdentity(identity)) return;
            // A found profile is cached for 15 minutes and a miss for 5. A lookup finishing at
            // 12:00 therefore expires at 12:15 or 12:05, and TickNcProfiles refetches it only
            // after that.
            RememberNcProfile(identity, profile, DateTimeOffset.UtcNow.AddMinutes(profile is null ? 5 : 15));
            NcProfileNotice = profile is null ? Tr.T("NC: точный профиль не найден. Класс определяется по игре и навыкам.") :
                Tr.T("Профили NC обновлены. Уровень и экипировка — сведения сайта NC, урон и лечение — данные игры.");
            Changed?.Invoke();
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or
            System.Net.Http.HttpRequestException or OperationCanceledException or
            System.Text.Json.JsonException or ArgumentException)
        {
            // Combat accounting must stay usable when NC is unavailable.
            if (!_closing && generation == _ncGeneration && Settings.NcProfiles && IsCurrentNcIdentity(identity))
            {
                // Failures are cached as an empty entry for 5 minutes, so the one-second tick does
                // not hammer an unavailable service.
                RememberNcProfile(identity, null, DateTimeOffset.UtcNow.AddMinutes(5));
                NcProfileNotice = Tr.T("Профили NC временно недоступны. Подсчёт боя продолжается.");
                Changed?.Invoke();
            }
        }
        finally
        {
            // The source is disposed when the method leaves its using scope, so the field is
            // cleared only if it still points to this request.
            if (ReferenceEquals(_ncRequest, cancellation)) _ncRequest = null;
        }
    }
    /// <summary>
    /// Bounds the cache at 256 entries. Adding a new key to a full cache first evicts the entry
    /// with the earliest expiry (a linear scan), so the count stays at 256. Refreshing an existing
    /// key never evicts anything.
    /// </summary>
    void RememberNcProfile((string Region, int ServerId, string Name) identity, NcCharacterProfile? profile,
        DateTimeOffset expires)
    {
        if (_ncProfiles.Count >= 256 && !_ncProfiles.ContainsKey(identity))
            _ncProfiles.Remove(_ncProfiles.MinBy(pair => pair.Value.ExpiresAt).Key);
        _ncProfiles[identity] = (profile, expires);
    }
    /// <summary>
    /// Bumping the generation makes any in-flight lookup fail its checks and skip caching. The HTTP
    /// client is disposed and both clients are cleared so the next read builds fresh ones. Cached
    /// profiles are left in place.
    /// </summary>
    void StopNcProfiles()
    {
        _ncGeneration++;
        _ncRequest?.Cancel();
        _ncHttp?.Dispose();
        _ncHttp = null;
        _ncClient = null;
    }
    /// <summary>
    /// Busy blocks re-entry and also makes CanInstallUpdate false while capture restarts. The
    /// current capture is stopped and awaited, then capture starts again in recording mode.
    /// </summary>
    public async Task StartRecordingAsync()
    {
        if (Busy || _closing || IsRecording) return;
        // Recording owns white-box combat only. Pinned raw traffic remains
        // available for comparison, but recording must not force trace capture.
        Busy = true;
        Changed?.Invoke();
        try
        {
            // The completion task is read before StopCapture, so the await targets the capture run
            // that is being stopped.
            var finished = _captureFinished?.Task;
            StopCapture();
            if (finished is not null) await finished;
        }
        finally { if (!_closing) { Busy = false; Changed?.Invoke(); } }
        // The restart is not awaited, so its errors are not observed here.
        if (!_closing) _ = StartCaptureAsync(record: true);
    }
    /// <summary>
    /// Runs the same stop-and-wait sequence as StartRecordingAsync but does not restart capture,
    /// which leaves the app without a running capture.
    /// </summary>
    public async Task StopRecordingAsync()
    {
        if (Busy || _closing || !IsRecording) return;
        Busy = true;
        Changed?.Invoke();
        try
        {
            var finished = _captureFinished?.Task;
            StopCapture();
            if (finished is not null) await finished;
        }
        finally { if (!_closing) { Busy = false; Changed?.Invoke(); } }
    }
	/// <summary>
	/// Written just before the installer is launched and read by RestoreUpdateResult on the next
	/// start to confirm the handoff.
	/// </summary>
	static string UpdateReceiptPath => Path.Combine(SettingsStore.DirectoryPath, "update-receipt.json");
    public AppRelease? LatestRelease { get; private set; }
    public string? UpdateStatus { get; private set; }
    public string? UpdateDetail { get; private set; }
    public string? UpdatePhase { get; private set; }
    public int? UpdatePercent { get; private set; }
    /// <summary>
    /// A check is refused while a check or download runs, and also once an installer is already
    /// downloaded.
    /// </summary>
    public bool CanCheckUpdates => !_closing && _updateCheck is null && _updateDownload is null
        && _downloadedInstaller is null;
    /// <summary>
    /// Requires a known newer release but not a downloaded installer, because InstallUpdateAsync
    /// downloads one when needed.
    /// </summary>
    public bool CanInstallUpdate => !_closing && !Busy && _updateCheck is null
        && _updateDownload is null && LatestRelease is { } release && ReleaseUpdater.IsNewer(release);
    public bool AutoUpdateEnabled
    {
        get => Settings.AutoUpdate;
        set
        {
            Settings.AutoUpdate = value;
            SaveSettings();
            // Turning auto-update on with nothing downloaded resets the schedule, so the
            // background loop checks on its next pass, within about five seconds.
            if (value && _downloadedInstaller is null) _nextUpdateCheck = DateTimeOffset.MinValue;
            Changed?.Invoke();
        }
    }
    /// <summary>
    /// Phase values used in this file are checking, idle, downloading, verifying, waiting,
    /// installing, ready and error. Updates after closing has begun are ignored.
    /// </summary>
    void SetUpdate(string phase, string title, string detail, int? percent = null)
    {
        if (_closing) return;
        UpdatePhase = phase;
        UpdateStatus = title;
        UpdateDetail = detail;
        UpdatePercent = percent;
        Changed?.Invoke();
    }
    /// <summary>
    /// Complete returns false when there is no handoff to report. On success, the next check is
    /// scheduled one minute later, the update page and a notification are shown, and cache pruning
    /// starts. Any exception shows an error and pushes the next check out by an hour.
    /// </summary>
    void RestoreUpdateResult(string[] arguments)
    {
        try
        {
            if (!UpdateHandoff.Complete(UpdateReceiptPath, ProductInfo.Version,
                arguments.Contains("--update-complete")))
                return;
            SetUpdate("ready", Tr.T("Готово. BelleVio обновлён"),
                Tr.T("Установлена версия ") + ProductInfo.VersionText +
                Tr.T(". Настройки и история сохранены."));
            _nextUpdateCheck = DateTimeOffset.UtcNow.AddMinutes(1);
            // A completed handoff explains why the previous process stopped,
            // so the update page is shown to the user.
            OpenControls(Tr.T("Обновления"));
            ShowNotification(Tr.T("BELLEVIO · ОБНОВЛЕНО"),
                Tr.T("Готово. Установлена версия ") + ProductInfo.VersionText);
            _updateCacheCleanup = ClearConfirmedUpdateCacheAsync();
        }
        catch (Exception exception)
        {
            SetUpdate("error", Tr.T("Обновление не подтверждено"), exception.Message);
            _nextUpdateCheck = DateTimeOffset.UtcNow.AddHours(1);
            OpenControls(Tr.T("Обновления"));
        }
    }
    /// <summary>
    /// Prunes cached installers relative to the running version. Cancellation from the
    /// automatic-update token and every other failure are swallowed.
    /// </summary>
    async Task ClearConfirmedUpdateCacheAsync()
    {
        try
        {
            await UpdateCache.PruneConfirmedAsync(_releaseUpdater ??= new ReleaseUpdater(_updateClient),
                Path.Combine(SettingsStore.DirectoryPath, "updates"),
                ProductInfo.Version, _automaticUpdates.Token);
        }
        catch (OperationCanceledException) when (_automaticUpdates.IsCancellationRequested)
        { }
        catch (Exception)
        { } // The verified current executable remains installed even if cleanup cannot run.
    }
    /// <summary>
    /// A 15-second timeout source is stored in `_updateCheck`, which makes CanCheckUpdates false
    /// and so prevents a second concurrent check.
    /// </summary>
    public async Task CheckUpdatesAsync()
    {
        if (!CanCheckUpdates) return;
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        _updateCheck = cancellation;
        SetUpdate("checking", Tr.T("Проверяем обновления"), Tr.F("Соединяемся с {0}…", ProductInfo.FeedUri.Host));
        var download = false;
        try
        {
            var updater = _releaseUpdater ??= new ReleaseUpdater(_updateClient);
            _updateCheckWork = Task.Run(() => updater.CheckAsync(cancellation.Token));
            // The check runs off the WPF thread so the window stays responsive.
            var release = await _updateCheckWork;
            if (_closing) return;
            LatestRelease = release;
            // A successful check clears the failure flag, which lets TryInstallUpdateAsync run
            // again in the background.
            _updateFailed = false;
            // The download decision is only recorded here, because it is started after the finally
            // block.
            download = ReleaseUpdater.IsNewer(release) && AutoUpdateEnabled;
            SetUpdate("idle",
                ReleaseUpdater.IsNewer(release) ? Tr.T("Доступна версия ") + release.Version
                    : Tr.T("У вас актуальная версия"),
                ReleaseUpdater.IsNewer(release) ? Tr.T("Изменения перечислены ниже.")
                    : "BelleVio " + ProductInfo.VersionText);
        }
        catch (OperationCanceledException)
        { SetUpdate("error", Tr.T("Не удалось проверить обновления"), Tr.T("Нет ответа за 15 секунд. Можно повторить проверку.")); }
        catch (Exception exception) { SetUpdate("error", Tr.T("Обновления недоступны"), exception.Message); }
        finally
        {
            // The next automatic check is one hour away whether the check succeeded or failed.
            _nextUpdateCheck = DateTimeOffset.UtcNow.AddHours(1);
            if (ReferenceEquals(_updateCheck, cancellation))
            {
                _updateCheck = null;
                _updateCheckWork = null;
            }
            cancellation.Dispose();
            if (!_closing) Changed?.Invoke();
        }
        // Runs after the markers are cleared, because DownloadUpdateAsync requires
        // CanInstallUpdate, which needs `_updateCheck` to be null.
        if (download && !_closing) await DownloadUpdateAsync();
    }
    /// <summary>
    /// The manual flag makes TryInstallUpdateAsync skip the game-running and auto-update checks. A
    /// failed download sets `_updateFailed`, so the install attempt then returns at once.
    /// </summary>
    public async Task InstallUpdateAsync()
    {
        if (!CanInstallUpdate) return;
        _manualUpdateRequested = true;
        _updateFailed = false;
        if (_downloadedInstaller is null) await DownloadUpdateAsync();
        await TryInstallUpdateAsync();
        // A manual attempt that did not restart the app leaves later installs to the background rules.
        _manualUpdateRequested = false;
    }
    /// <summary>
    /// Uses a 10-minute timeout stored in `_updateDownload`, which blocks checks and further
    /// downloads while it runs.
    /// </summary>
    async Task DownloadUpdateAsync()
    {
        if (!CanInstallUpdate || LatestRelease is not { } release) return;
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        _updateDownload = cancellation;
        SetUpdate("downloading", Tr.T("Загружаем ") + release.Version,
            Tr.T("Можно продолжать играть."), 0);
        // Progress is constructed on the calling thread and posts reports through that thread's
        // synchronization context. Reports that arrive after this download ended or was replaced
        // are ignored.
        var progress = new Progress<UpdateDownloadProgress>(value =>
        {
            if (_closing || !ReferenceEquals(_updateDownload, cancellation)) return;
            // Sizes are converted with 1048576 bytes per MB, so 5242880 of 20971520 bytes shows as
            // 5.0 / 20.0.
            if (value.Phase == UpdateDownloadPhase.Downloading)
                SetUpdate("downloading", Tr.T("Загружаем ") + release.Version,
                    Tr.F("{0:0.0} / {1:0.0} МБ · можно продолжать играть", value.ReceivedBytes / 1048576.0,
                        value.TotalBytes / 1048576.0),
                    value.Percent);
            else if (value.Phase == UpdateDownloadPhase.Verifying)
                SetUpdate("verifying", Tr.T("Проверяем обновление"),
                    Tr.T("Проверяем целостность и формат установщика…"));
        });
        try
        {
            var updater = _releaseUpdater ??= new ReleaseUpdater(_updateClient);
            // Download and verification run off the WPF thread.
            var directory = Path.Combine(SettingsStore.DirectoryPath, "updates");
            _updateDownloadWork = Task.Run(() => UpdateCache.GetOrDownloadAsync(
                updater, release, directory, progress, cancellation.Token));
            var path = await _updateDownloadWork;
            if (_closing) return;
            // The path and release are stored together, because TryInstallUpdateAsync needs both.
            _downloadedInstaller = path;
            _downloadedRelease = release;
            SetUpdate("waiting", Tr.T("Обновление загружено"),
                Tr.T("Нажмите «Обновить» — перезапустится только BelleVio. Фоновая установка дождётся выхода из игры."));
        }
        catch (OperationCanceledException)
        {
            // A failed download blocks background installs until a successful check or a manual
            // install clears the flag.
            _updateFailed = true;
            SetUpdate("error", Tr.T("Загрузка не завершена"), Tr.T("Превышено время ожидания. Нажмите «Обновить», чтобы повторить."));
        }
        catch (Exception exception)
        {
            _updateFailed = true;
            SetUpdate("error", Tr.T("Обновление не загружено"), exception.Message);
        }
        finally
        {
            if (ReferenceEquals(_updateDownload, cancellation))
            {
                _updateDownload = null;
                _updateDownloadWork = null;
            }
            cancellation.Dispose();
            if (!_closing) Changed?.Invoke();
        }
    }
    /// <summary>
    /// Looks for processes named AION2 and disposes every returned Process object after the count
    /// is read.
    /// </summary>
    static bool GameRunning()
    {
        var processes = Process.GetProcessesByName("AION2");
        try { return processes.Length > 0; }
        finally { foreach (var process in processes) process.Dispose(); }
    }
    /// <summary>
    /// Runs in stages: preconditions and policy, installed-copy check, revalidation of the cached
    /// file, saving of fights, and a final policy check. Only then does it save settings, write the
    /// receipt, launch the installer and exit. Any stage can stop it with a waiting or error state
    /// that leaves the app running.
    /// </summary>
    async Task TryInstallUpdateAsync()
    {
        // After a failure the flag keeps the five-second background loop from retrying until it is
        // cleared.
        if (_closing || Busy || _updateDownload is not null || _updateFailed
            || _downloadedInstaller is not { } path || _downloadedRelease is not { } release)
            return;
        if (!AutoUpdateEnabled && !_manualUpdateRequested)
        {
            SetUpdate("waiting", Tr.T("Обновление готово к установке"),
                Tr.T("Нажмите «Обновить» или включите автоматическое обновление."));
            return;
        }
        try
        {
            if (!_manualUpdateRequested && GameRunning())
            {
                SetUpdate("waiting", Tr.T("Можно обновить сейчас"),
                    Tr.T("Нажмите «Обновить» без выхода из игры. Или продолжайте играть — обновим после выхода автоматически."));
                return;
            }
            // The presence of Uninstall.exe beside the executable is taken as the sign of an
            // installed copy; without it the attempt fails and is marked failed.
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "Uninstall.exe")))
                throw new InvalidOperationException(Tr.F("Эта копия запущена без установки. Установите новую версию с {0}.", ProductInfo.FeedUri.Host));
        }
        catch (Exception exception)
        {
            _updateFailed = true;
            SetUpdate("error", Tr.T("Установка отложена"), exception.Message);
            return;
        }
        Busy = true;
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        // Reusing the download marker makes CanCheckUpdates and CanInstallUpdate false for the
        // whole preparation.
        _updateDownload = cancellation;
        SetUpdate("verifying", Tr.T("Готовим установку"),
            Tr.T("Повторно проверяем загруженный файл…"));
        try
        {
            // The cached installer may have been created by an older build.
            // Revalidate it from its content before any shutdown path.
            var updater = _releaseUpdater ??= new ReleaseUpdater(_updateClient);
            _updateDownloadWork = Task.Run(async () =>
            {
                await updater.ValidateDownloadedAsync(release, path, cancellation.Token);
                return path;
            });
            try { await _updateDownloadWork; }
            catch
            {
                // A file that fails validation is forgotten, so the next manual install downloads
                // it again.
                _downloadedInstaller = null;
                _downloadedRelease = null;
                throw;
            }
            if (_closing) return;
            // The game may have started during validation, so background installs re-check before
            // touching capture.
            if (!_manualUpdateRequested && GameRunning())
            {
                SetUpdate("waiting", Tr.T("Можно обновить сейчас"),
                    Tr.T("Фоновая установка дождётся выхода из игры. По кнопке перезапустится только BelleVio."));
                return;
            }
            if (!AutoUpdateEnabled && !_manualUpdateRequested)
            {
                SetUpdate("waiting", Tr.T("Автоматическая установка выключена"),
                    Tr.T("Обновление останется готовым к установке по кнопке."));
                return;
            }
            SetUpdate("verifying", Tr.T("Сохраняем данные"),
                Tr.T("Сохраним бой, запись и настройки. Ничего нажимать не нужно."));
            var finished = _captureFinished?.Task;
            _capture?.Cancel(); // The updater owns shutdown; normal close remains conservative.
            // A completed capture task that returns false means capture could not finish cleanly,
            // and the stored problem text becomes the error.
            if (finished is not null && !await finished.WaitAsync(cancellation.Token))
                throw new IOException(Tr.T("Не удалось завершить запись: ") + _captureProblem);
            if (_closing) return;
            // Unsaved capture fights, pcap fights beyond the saved count, and a replay advanced to
            // its end are each saved. Any failed save throws so the installer is not started.
            if (_captureUnsaved.Count > 0 && !await SaveFightsAsync(DataMode.Capture))
                throw new IOException(Tr.T("Данные остались в приложении. ") + Status);
            if (Mode == DataMode.Pcap && _pcapSavedCount < _pcapFights.Count
                && !await SaveFightsAsync(DataMode.Pcap))
                throw new IOException(Tr.T("Данные остались в приложении. ") + Status);
            if (_replay is not null)
            {
                AdvanceReplay(_replay.Duration);
                if (View.HasActivity && !await SaveFightsAsync(DataMode.Replay))
                    throw new IOException(Tr.T("Данные остались в приложении. ") + Status);
            }
            if (_closing) return;
            // Policy is checked again because saving can take a while and the game or settings may
            // have changed.
            if (!_manualUpdateRequested && (!AutoUpdateEnabled || GameRunning()))
            {
                SetUpdate("waiting", Tr.T("Можно обновить сейчас"),
                    Tr.T("Данные сохранены. Нажмите «Обновить» или дождитесь выхода из игры с включённым автообновлением."));
                return;
            }
            // The timeout is checked once more before the irreversible steps.
            cancellation.Token.ThrowIfCancellationRequested();
            _panel?.CaptureReminderDrafts();
            if (!SaveSettings()) throw new IOException(Tr.T("Настройки остались в приложении. ") + Status);
            // The receipt is deleted if the installer cannot be launched, so the next start does
            // not report an update that never ran.
            new UpdateHandoff(ProductInfo.VersionText, release.Version).Save(UpdateReceiptPath);
            try
            {
                using var started = Process.Start(new ProcessStartInfo(path)
                {
                    UseShellExecute = true,
                    Arguments = UpdateHandoff.InstallerArguments(AppContext.BaseDirectory)
                });
                if (started is null) throw new InvalidOperationException(Tr.T("Windows не подтвердил запуск установщика."));
            }
            catch { File.Delete(UpdateReceiptPath); throw; }
            SetUpdate("installing", Tr.T("Устанавливаем обновление"),
                Tr.T("BelleVio сейчас перезапустится. Настройки и история сохранены."));
            // The app exits only after the installer process has been confirmed as started.
            ExitApp();
        }
        catch (OperationCanceledException)
        {
            _updateFailed = true;
            SetUpdate("error", Tr.T("Установка отложена"),
                Tr.T("Подготовка не завершилась вовремя. Приложение осталось открытым. Нажмите «Обновить», чтобы повторить."));
        }
        catch (Exception exception)
        {
            _updateFailed = true;
            SetUpdate("error", Tr.T("Обновление не запущено"), exception.Message);
        }
        finally
        {
            if (ReferenceEquals(_updateDownload, cancellation))
            {
                _updateDownload = null;
                _updateDownloadWork = null;
            }
            cancellation.Dispose();
            if (!_closing)
            {
                Busy = false;
                Changed?.Invoke();
            }
        }
    }
    /// <summary>
    /// Each pass checks for updates when one is due, then attempts an install, then waits five
    /// seconds. Cancellation of this loop's own token during the wait ends it quietly.
    /// </summary>
    async Task AutomaticUpdatesAsync(CancellationToken cancellation)
    {
        try
        {
            while (!_closing)
            {
                if (DateTimeOffset.UtcNow >= _nextUpdateCheck && CanCheckUpdates)
                    await CheckUpdatesAsync();
                await TryInstallUpdateAsync();
                await Task.Delay(TimeSpan.FromSeconds(5), cancellation);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
    }
	/// <summary>
	/// Returns a copy, so callers do not see later inserts.
	/// </summary>
	public IReadOnlyList<CommentaryDecision> RecentCommentaryDecisions => _commentaryDecisions.ToArray();
    /// <summary>
    /// Keeps a newest-first list of at most 40 decisions. A decision is skipped when it repeats the
    /// newest entry's attempt, outcome and explanation; only that newest entry is compared. Each
    /// recorded decision bumps the revision.
    /// </summary>
    void RecordCommentaryDecision(BossVerdict verdict, string outcome, string explanation)
    {
        var created = CommentaryNow;
        var id = verdict.Id;
        // Without a comparison name, the situation picks a label, and any unlisted situation falls
        // back to the last one.
        var name = verdict.Comparison?.Current.Name ?? verdict.Situation switch
        {
            "action-pause" => "Пауза в действиях",
            "live-pace" => "Ход боя",
            _ => "Долгий фарм"
        };
        var decision = new CommentaryDecision(created, id, name,
            ContextualCommentary.ResolveReason(verdict), verdict.Duty, outcome,
            explanation, verdict.Confidence);
        var last = _commentaryDecisions.FirstOrDefault();
        if (last is not null && last.AttemptId == decision.AttemptId &&
            last.Outcome == outcome && last.Explanation == explanation) return;
        _commentaryDecisions.Insert(0, decision);
        // After an insert the list can hold 41 entries, and removing index 40 drops the oldest.
        if (_commentaryDecisions.Count > 40) _commentaryDecisions.RemoveAt(40);
        CommentaryRevision++;
    }
    DateTimeOffset CommentaryNow => _commentaryTime.GetUtcNow();
    /// <summary>
    /// Commentary needs the setting on, live capture mode, an active capture and no pending
    /// cancellation of it.
    /// </summary>
    bool CanCommentaryCapture => !_closing && Settings.BossCommentary && Mode == DataMode.Capture
        && IsCapturing && _capture?.IsCancellationRequested != true;
    /// <summary>
    /// Reports the first condition that holds, in this order: setting, overlay, capture, voice,
    /// queue, then the detailed tracker states.
    /// </summary>
    public string CommentaryState => !Settings.BossCommentary ? "Автоматические комментарии выключены." :
        !Overlay.IsVisible ? "Показ приостановлен: оверлей скрыт." :
        !CanCommentaryCapture ? "Жду автоматического подключения к игре." :
        CommentaryNow < _commentaryVoiceUntil ? "Говорю. Следующая реплика подождёт окончания голоса." :
        _commentaryQueue.Count > 0 ? $"Реакций в очереди: {_commentaryQueue.Count}. Соблюдаю выбранную частоту." :
        _commentaryEpisode.StateText + " " + (Settings.CommentaryLiveComparison ? _commentaryLive.StateText : "Сравнение хода боя выключено.") + " " + _commentaryRelevance.LastReason;
    public long CommentaryRevision { get; private set; }
    public string? LastCommentaryText { get; private set; }
    public IReadOnlyList<CommentaryEntry> RecentCommentary => _commentaryEntries.ToArray();
    static string CommentaryPath => Path.Combine(SettingsStore.DirectoryPath, "commentator");
    /// <summary>
    /// Rebuilt on every call from the built-in catalog, the feed catalog, clock rules and the
    /// time-limit keys in settings. A non-numeric key maps to 0 and is then filtered out, so the
    /// keys "123" and "abc" contribute only 123.
    /// </summary>
    HashSet<int> CommentaryBossIds()
    {
        return BossNpcCatalog.Ids
            .Concat(_bossFeedCatalog?.Bosses.SelectMany(b => b.NpcIds) ?? [])
            .Concat(_bossClock.Rules.Select(r => r.NpcId))
            .Concat(Settings.BossTimeLimits.Keys.Select(s => int.TryParse(s, out var id) ? id : 0))
            .Where(id => id > 0).ToHashSet();
    }
    public int CommentaryBossCount => CommentaryBossIds().Count;
    /// <summary>
    /// Attempts are keyed by fight id, so a repeated report replaces the earlier one. The due time
    /// is set only by the first queued attempt, so later arrivals do not postpone judging.
    /// </summary>
    internal void QueueCompletedNpcAttempt(FightSummary fight)
    {
        if (!CanCommentaryCapture || !Overlay.IsVisible || fight.Started < _commentaryNotBefore
            || !CommentaryFresh(fight, CommentaryNow)) return;
        // Live detection can arrive after another fight has already finished.
        // Keep every finished attempt and judge them together once the short delay has passed.
        _completedNpcAttempts[fight.Id] = fight;
        _liveNpcAttemptIds.Add(fight.Id);
        _completedNpcDue ??= CommentaryNow.AddMilliseconds(250);
        // At 128 pending attempts the batch is judged at once, which keeps the pending set
        // bounded.
        if (_completedNpcAttempts.Count >= 128) FlushCompletedNpcAttempts(force: true);
    }
    /// <summary>
    /// Does nothing when no batch is pending, or when the batch is not yet due and force is false.
    /// The pending set is cleared before judging, so attempts queued during judging start a new
    /// batch.
    /// </summary>
    void FlushCompletedNpcAttempts(bool force = false)
    {
        if (_completedNpcDue is not { } due || !force && CommentaryNow < due) return;
        var fights = _completedNpcAttempts.Values.ToArray();
        _completedNpcAttempts.Clear();
        _completedNpcDue = null;
        JudgeNpcAttempts(fights, catchUp: false, allowSelected: true);
    }
}
