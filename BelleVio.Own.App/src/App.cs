/*
 * Central application state for the meter, kept as fields and computed properties that the UI
 * reads and then refreshes on the Changed event. The field-boss feed works in stages. A catalog is
 * loaded from data/boss-feed.json. The active server comes from the saved key, or else from the id
 * the game client reports. TickBossFeed starts a read at most every 30 seconds, and
 * ReadBossFeedAsync stores a snapshot only if the feed generation and server still match when it
 * finishes. The capture, replay and PCAP properties derive headlines and button states from Mode,
 * the capture token source and the recorded problem text.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using BelleVio.Own.Network;
using BelleVio.Own.Updates;
using Point = System.Windows.Point;

namespace BelleVio.Own.App;

public sealed partial class App : System.Windows.Application
{
    /// <summary>
    /// Null until LoadBossFeedCatalog succeeds; BossFeedServers then returns an empty list and no
    /// server can resolve.
    /// </summary>
    private BossFeedCatalog? _bossFeedCatalog;
    /// <summary>
    /// Last parsed feed. It is not cleared on a failed read, and FieldBossSnapshot hides it
    /// whenever its ServerKey differs from the active server.
    /// </summary>
    private BossFeedSnapshot? _bossFeedSnapshot;
    /// <summary>
    /// Built from the saved alert states and passed by ref to PollFeed, which may replace the
    /// instance.
    /// </summary>
    private BossFeedAlerts? _fieldBossAlerts;
    /// <summary>
    /// Created lazily by the first read and disposed by StopBossFeed, so a later read builds a
    /// fresh client.
    /// </summary>
    private HttpClient? _bossFeedClient;
    /// <summary>
    /// Token source of the read in flight. Reset and stop cancel it, and the read clears it only if
    /// it is still the same instance.
    /// </summary>
    private CancellationTokenSource? _bossFeedRequest;
    /// <summary>
    /// TickBossFeed starts a new read only when this is null or completed, so at most one read runs
    /// at a time.
    /// </summary>
    private Task? _bossFeedWork;
    /// <summary>
    /// Earliest time for the next read; ResetBossFeed sets it to MinValue so the next tick reads at
    /// once.
    /// </summary>
    private DateTimeOffset _bossFeedNextRead;
    /// <summary>
    /// Incremented by reset and stop. A read captures it at start and drops its result or error if
    /// it has changed since.
    /// </summary>
    private int _bossFeedGeneration;
    /// <summary>
    /// Server id reported by the game client; it picks the server only while the saved server key
    /// is empty.
    /// </summary>
    private int? _ownBossServerId;

    /// <summary>
    /// Status text restored when ResetFight returns the app to Idle.
    /// </summary>
    public const string ProtocolNotice = "Предварительная версия: полнота подсчёта на текущем клиенте игры требует проверки";

    /// <summary>
    /// Replaced by ResetFight outside capture; View reads it live whenever no fixed snapshot is
    /// set.
    /// </summary>
    private FightEngine _engine = new();
    /// <summary>
    /// When set, View returns this fixed view instead of the engine's live reading.
    /// </summary>
    private CombatView? _snapshot;
    /// <summary>
    /// IsCapturing is true exactly while this is non-null; StopCapture only cancels it.
    /// </summary>
    private CancellationTokenSource? _capture;
    private Task? _captureWork;
    private TaskCompletionSource<bool>? _captureFinished;
    private readonly CancellationTokenSource _automaticCapture = new();
    private Task? _automaticCaptureWork;
    /// <summary>
    /// Set by StopCapture and by switching auto capture off; CanAutoConnect stays false while it is
    /// true.
    /// </summary>
    private bool _autoCapturePaused;
    private bool _waitingForGame;
    /// <summary>
    /// When non-null it takes priority in the live headline and detail and marks the capture as
    /// needing attention.
    /// </summary>
    private string? _captureProblem;
    private TransportStatus? _transport;
    /// <summary>
    /// Start and last-packet times are turned into elapsed spans for CaptureFeedback on every read
    /// of the capture properties.
    /// </summary>
    private DateTimeOffset _captureStarted;
    private DateTimeOffset _lastPacketAt;
    private CaptureStudy? _study;
    private bool _captureRecording;
    private Task<CaptureDiagnosticReport>? _diagnosticsWork;

    private CancellationTokenSource? _fps;
    private Task? _fpsWork;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private DemoBattle? _demo;
    private FightPlayback? _replay;
    private readonly Stopwatch _replayClock = new();
    private CancellationTokenSource? _replayLoad;
    private Task<FightPlayback>? _replayWork;
    private Task<DecodedCapture>? _pcapWork;
    private Task? _historySaveWork;
    private IReadOnlyList<CombatView>? _pcapFights;
    private int _pcapSavedCount;
    /// <summary>
    /// Starts as an empty list, so the Capture branches of CanSaveFight and SaveFightLabel can
    /// dereference it without a null check.
    /// </summary>
    private IReadOnlyList<CombatView>? _captureUnsaved = [];
    private IReadOnlyList<ArchiveRecovery>? _captureRecovery;
    private string? _captureRecoveryFailure;
    /// <summary>
    /// RecentFights copies the queue with ToArray, so readers get a snapshot while other threads
    /// enqueue.
    /// </summary>
    private readonly ConcurrentQueue<CombatView> _recentFights = new();
    private long _captureUnretained;
    private double _captureMaximumUiDelay;
    private string? _captureHistoryFailure;
    public string? LastRecordingDirectory { get; private set; }
    public string? ActiveCaptureAdapter { get; private set; }
    public IReadOnlyList<CombatView> RecentFights => _recentFights.ToArray();
    public UserSettings Settings { get; private set; }
    private readonly MediaPlayer _sound = new();
    private ReminderToast? _notification;
    private readonly List<string> _pendingReminders = [];

    public Overlay Overlay { get; private set; } = null!;
    public SatelliteWidget? TargetWidget { get; private set; }
    public SatelliteWidget? TimersWidget { get; private set; }
    public SatelliteWidget? HealingWidget { get; private set; }
    public SatelliteWidget? LootWidget { get; private set; }
    /// <summary>
    /// OfType drops widgets that were never created, so only existing windows are enumerated, with
    /// Overlay first.
    /// </summary>
    public IEnumerable<HudWindow> Parts => new HudWindow?[] {
        Overlay, TargetWidget, TimersWidget, HealingWidget, LootWidget }.OfType<HudWindow>();
    public bool Arranging { get; private set; }
    private NotifyIcon? _tray;
    private Icon? _trayIcon;
    private ControlPanel? _panel;
    private ReminderClock _clock = new([]);
    private BossReminderClock _bossClock = new([]);
    private bool _closing;
    private string? _reminderSource;
    private Mutex? _instanceMutex;
    private bool _ownsInstanceMutex;
    private string? _interactionNotice;
    private DateTimeOffset _noticeUntil;
    private WelcomeWindow? _welcome;
    /// <summary>Новый бой вытесняет прежний надёжной атомарной заявкой.</summary>
    private int _resetRequested;
    private bool _focusTarget;

    public DataMode Mode { get; private set; }
    public string Status { get; private set; }
    /// <summary>
    /// Returns an empty string, not null, once the notice time has passed.
    /// </summary>
    public string? InteractionNotice =>
        DateTimeOffset.UtcNow < _noticeUntil ? _interactionNotice : "";
    public string? CaptureHistoryNotice { get; private set; }
    public AppRelease? LocalRelease { get; private set; }
    public BelleVio.Own.Network.LatencyReading? Latency { get; private set; }
    public string? LocalNotesNotice { get; private set; }
    public string? ReminderNotice { get; private set; }
    public IReadOnlyList<ReminderRule> ReminderRules { get; private set; } = [];
    public string ReminderSummary
    {
        // Counts are built as follows. Enabled means reminder rules that are on and have at least
        // one time, plus boss rules that are on. Disabled counts both kinds. No schedule counts
        // only reminder rules that are on with no times. Example: one timed rule, one rule on with
        // no times, one rule off and one boss rule on gives enabled 2, disabled 1, no schedule 1.
        get
        {
            var bossRules = _bossClock.Rules;
            // With no rules of either kind the text points the user to the events section instead
            // of showing counts.
            if (ReminderRules.Count == 0 && bossRules.Count == 0)
                return Tr.T("Уведомления недоступны. Откройте раздел «События».");
            int enabledReminders = ReminderRules.Count(rule => rule.Enabled
                && rule.UtcMinutesOfDay.Length > 0);
            enabledReminders += bossRules.Count(rule => rule.Enabled);
            int disabled = ReminderRules.Count(rule => !rule.Enabled)
                + bossRules.Count(rule => !rule.Enabled);
            int scheduleMissing = ReminderRules.Count(rule => rule.Enabled
                && rule.UtcMinutesOfDay.Length == 0);
            string result = enabledReminders == 0
                ? Tr.T("Уведомления выключены.")
                : Tr.F("Включено уведомлений: {0}.", enabledReminders);
            if (disabled > 0)
                result += Tr.F(" Отключено: {0}.", disabled);
            if (scheduleMissing > 0)
                result += Tr.F(" Без расписания: {0}.", scheduleMissing);
            // A zero volume is appended as a warning even when some reminders are enabled.
            if (Settings.Volume <= 0)
                result += Tr.T(" Громкость 0: звук выключен.");
            return result;
        }
    }
    public string? LastAlert { get; private set; }
    public IReadOnlyList<BossReminderRule> BossReminders => _bossClock.Rules;
    public BelleVio.Own.Telemetry.FpsReading Performance { get; private set; }
    public bool Busy { get; private set; }
    public bool IsCapturing => _capture is not null;
    public bool AutoCaptureEnabled
    {
        get => Settings.AutoStartCapture;
        // Turning auto capture on clears the pause and waits for the game unless a capture is
        // already running; turning it off pauses it. The setting is saved before listeners are
        // notified.
        set
        {
            Settings.AutoStartCapture = value;
            _autoCapturePaused = !value;
            _waitingForGame = value && !IsCapturing;
            SaveSettings();
            Changed?.Invoke();
        }
    }
    /// <summary>
    /// Priority order: playback modes show their mode label, then a connection problem, then live
    /// capture feedback, then waiting for the game, else stopped.
    /// </summary>
    public string CaptureHeadline => Mode is DataMode.History or DataMode.Demo
        or DataMode.Pcap or DataMode.Replay ? ModeLabel
        : _captureProblem is not null ? Tr.T("Нужно проверить подключение")
        : IsCapturing ? CaptureFeedback.Read(_transport, DateTimeOffset.UtcNow - _captureStarted,
            DateTimeOffset.UtcNow - _lastPacketAt).Headline
        : _waitingForGame ? Tr.T("Ожидание AION 2")
        : Tr.T("Измерение остановлено");
    public string CaptureDetail => Mode is DataMode.History or DataMode.Demo
        or DataMode.Pcap or DataMode.Replay ? Status
        : _captureProblem is not null ? _captureProblem
        : IsCapturing ? CaptureFeedback.Read(_transport,
            DateTimeOffset.UtcNow - _captureStarted, DateTimeOffset.UtcNow - _lastPacketAt).Detail
        : _waitingForGame ? Tr.T("Войдите персонажем в игру. Сеть будет выбрана автоматически; запись пакетов выключена.")
        : Tr.T("Нажмите «Начать измерение», чтобы подключиться к игре.");
    /// <summary>
    /// Auto-connect needs the app to be open, enabled and unpaused, idle rather than busy, and in
    /// Idle or Capture mode with no capture running.
    /// </summary>
    private bool CanAutoConnect => !_closing && AutoCaptureEnabled && !_autoCapturePaused
        && !Busy && !IsCapturing && Mode is DataMode.Idle or DataMode.Capture;
    /// <summary>
    /// Only live modes can need attention: either a recorded problem or a warning from the current
    /// capture feedback.
    /// </summary>
    public bool CaptureNeedsAttention => Mode is DataMode.Idle or DataMode.Capture
        && (_captureProblem is not null
            || (IsCapturing && CaptureFeedback.Read(_transport,
                DateTimeOffset.UtcNow - _captureStarted, DateTimeOffset.UtcNow - _lastPacketAt).Warning));
    public bool IsRecording => IsCapturing && _captureRecording;
    public bool CanMarkCapture => _study is not null && IsCapturing && !Busy;
    public bool CanControlReplay => !Busy && Mode == DataMode.Replay
        && _replay is { IsComplete: false };
    public bool ReplayPaused => CanControlReplay && !_replayClock.IsRunning;
    /// <summary>
    /// Saving is never offered during capture. PCAP mode allows it until every decoded fight is
    /// saved, Capture mode while earlier saves are pending a retry, and Replay only once playback
    /// is complete and shows activity.
    /// </summary>
    public bool CanSaveFight => !Busy && !_closing && !IsCapturing && Mode switch
    {
        DataMode.Pcap => _pcapSavedCount < _pcapFights!.Count,
        DataMode.Capture => _captureUnsaved!.Count > 0,
        DataMode.Replay => _replay?.IsComplete == true && View.HasActivity,
        _ => false
    };
    public string SaveFightLabel => Mode switch
    {
        DataMode.Capture when _captureUnsaved!.Count > 0 => Tr.F("Повторить сохранение ({0})", _captureUnsaved.Count),
        DataMode.Pcap => Tr.F("Сохранить все бои PCAP ({0})", _pcapFights!.Count),
        _ => Tr.T("Сохранить снимок боя")
    };
    /// <summary>
    /// Format is position / duration followed by completed, paused or playing; the result is empty
    /// outside replay.
    /// </summary>
    public string ReplayProgress => Mode == DataMode.Replay && _replay is not null
        ? $"{Ui.Duration(_replay.Position)} / {Ui.Duration(_replay.Duration)} · " +
          (_replay.IsComplete ? Tr.T("Завершено") : ReplayPaused ? Tr.T("Пауза") : Tr.T("Воспроизведение"))
        : "";
    public event Action? Changed;
    public event Action? CombatChanged;
    public CombatView View => _snapshot ?? _engine.Read(DateTimeOffset.Now, FocusTarget);
    public MeterMetric Metric => Settings.Metric;
    public IReadOnlyDictionary<HotkeyAction, string> HotkeyMap =>
        HotkeyText.Effective(Settings.Hotkeys);

    public string? BossFeedNotice { get; private set; }
    public IReadOnlyList<BossFeedServer> BossFeedServers =>
        _bossFeedCatalog?.Servers ?? [];
    /// <summary>
    /// A saved server key wins, and an unknown key yields null with no fallback. Otherwise the
    /// detected id is resolved through the catalog. With neither, or with no catalog, there is no
    /// active server.
    /// </summary>
    public BossFeedServer? ActiveBossFeedServer =>
        Settings.BossFeedServer.Length > 0
            ? _bossFeedCatalog?.FindServer(Settings.BossFeedServer)
            : _ownBossServerId is { } id ? _bossFeedCatalog?.ResolveServerId(id) : null;
    /// <summary>
    /// Guards against showing a feed fetched for a server that is no longer active.
    /// </summary>
    public BossFeedSnapshot? FieldBossSnapshot => _bossFeedSnapshot is { } snapshot
        && snapshot.ServerKey == ActiveBossFeedServer?.Key
        ? snapshot
        : null;

    /// <summary>EU становится родным календарём, когда сам клиент не сообщил сервер.</summary>
    public bool ShowEuBossCalendar =>
        ActiveBossFeedServer is { } active
            ? active.Region == "EU"
            : _ownBossServerId is not { } id
                || _bossFeedCatalog?.Servers.Any(
                    server => server.GameId == id && server.Region != "EU") != true;

    /// <summary>
    /// The alert state is created before the catalog so it exists even when loading fails. Only the
    /// listed I/O, data and JSON errors are turned into a notice; other exceptions propagate.
    /// </summary>
    private void LoadBossFeedCatalog()
    {
        try
        {
            _fieldBossAlerts = new BossFeedAlerts(Settings.BossFeedAlertStates);
            _bossFeedCatalog = BossFeedCatalog.Load(
                Path.Combine(AppContext.BaseDirectory, "data", "boss-feed.json"));
            UpdateBossFeedNotice();
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException
            or UnauthorizedAccessException or ArgumentException or JsonException)
        {
            BossFeedNotice = Tr.T("Данные боссов недоступны: ") + exception.Message;
        }
    }

    /// <summary>
    /// An empty key is accepted and means the detected server is used. Unknown keys are rejected.
    /// An unchanged key returns true without saving or resetting. If saving fails the old key is
    /// restored and the feed is left untouched.
    /// </summary>
    public bool ConfigureBossFeedServer(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (key.Length > 0 && _bossFeedCatalog?.FindServer(key) is null)
        {
            Report(Tr.T("Сервер отсутствует в справочнике."));
            return false;
        }

        if (Settings.BossFeedServer == key)
            return true;
        string oldKey = Settings.BossFeedServer;
        Settings.BossFeedServer = key;
        if (!SaveSettings())
        {
            Settings.BossFeedServer = oldKey;
            return false;
        }

        ResetBossFeed();
        return true;
    }

    /// <summary>
    /// The previous value is restored if saving fails, so memory and the stored settings stay in
    /// step.
    /// </summary>
    public bool ConfigureBossFeedAlerts(bool enabled)
    {
        bool old = Settings.BossFeedAlerts;
        Settings.BossFeedAlerts = enabled;
        if (!SaveSettings())
        {
            Settings.BossFeedAlerts = old;
            return false;
        }

        Changed?.Invoke();
        return true;
    }

    /// <summary>Боссы источника в порядке ожидаемого появления.</summary>
    public BossFeedObservation[] UpcomingFieldBosses(DateTimeOffset now)
    {
        if (FieldBossSnapshot is not { } snapshot)
            return [];
        // Comparisons use the source server's clock derived from the snapshot rather than local
        // time.
        DateTimeOffset sourceNow = BossFeedAlerts.ServerTime(snapshot, now);
        return [.. snapshot.Bosses.OrderBy(
                boss => boss.State == "dead" && boss.ExpectedAt is { } expected
                    && expected >= sourceNow
                    ? 0 : 1)
            .ThenBy(boss => boss.ExpectedAt ?? DateTimeOffset.MaxValue)];
    }

    /// <summary>
    /// A repeated id is ignored. The feed is reset only when no server is saved, because otherwise
    /// the detected id does not change the active server.
    /// </summary>
    internal void OwnBossServerDetected(int id)
    {
        if (_ownBossServerId == id)
            return;
        _ownBossServerId = id;
        if (Settings.BossFeedServer.Length == 0)
            ResetBossFeed();
    }

    /// <summary>
    /// Bumping the generation and cancelling the request makes any read still in flight discard its
    /// result.
    /// </summary>
    private void ResetBossFeed()
    {
        _bossFeedGeneration++;
        _bossFeedRequest?.Cancel();
        _bossFeedSnapshot = null;
        _bossFeedNextRead = DateTimeOffset.MinValue;
        UpdateBossFeedNotice();
        Changed?.Invoke();
    }

    private void UpdateBossFeedNotice() =>
        BossFeedNotice = ActiveBossFeedServer is { } server
            ? Tr.T("Полевые боссы · ") + server.Name + " · " + server.Region
                + Tr.T(". Загружаем отчёты появления…")
            : Tr.T("Сервер ещё не определён. Можно выбрать любой сервер один раз; интервалы и смерть вводить не нужно.");

    /// <summary>
    /// A read starts only if the app is open, a server is active, the due time has passed and no
    /// read is running. The next due time is set before the read starts, so a failed read is not
    /// retried sooner than 30 seconds.
    /// </summary>
    private void TickBossFeed()
    {
        var now = DateTimeOffset.UtcNow;
        if (!_closing && ActiveBossFeedServer is not null
            && now >= _bossFeedNextRead && _bossFeedWork?.IsCompleted != false)
        {
            _bossFeedNextRead = now.AddSeconds(30);
            _bossFeedWork = ReadBossFeedAsync();
        }

        // Alerts are polled on every tick from the current snapshot, independent of whether a read
        // started.
        if (FieldBossSnapshot is { } snapshot)
        {
            ReminderPreferenceSave.PollFeed(
                Settings,
                ref _fieldBossAlerts,
                snapshot,
                now,
                Settings.BossFeedAlerts,
                SaveSettings,
                due => DeliverReminder(
                    ReminderPreferenceSave.FormatReminder(due)
                    + " · " + ActiveBossFeedServer!.Name));
        }
    }

    private async Task ReadBossFeedAsync()
    {
        if (_bossFeedCatalog is null || ActiveBossFeedServer is not { } server)
            return;
        int generation = _bossFeedGeneration;
        // The 10-second timeout covers the whole exchange, headers and body included.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        _bossFeedRequest = cancellation;
        try
        {
            // Redirects are disabled, so a redirect response fails EnsureSuccessStatusCode instead
            // of being followed.
            _bossFeedClient ??= new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
            });
            string url = BossFeedReader.Endpoint + "?action=feed&server="
                + Uri.EscapeDataString(server.Key);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.UserAgent.ParseAdd("BelleVio/" + ProductInfo.VersionText);
            using var response = await _bossFeedClient.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellation.Token);
            response.EnsureSuccessStatusCode();
            // A declared length above 1,048,576 bytes is rejected before any body is read.
            if (response.Content.Headers.ContentLength is > 1_048_576)
                throw new InvalidDataException(Tr.T("Ответ боссов превышает 1 МиБ."));
            using var stream = await response.Content.ReadAsStreamAsync(cancellation.Token);
            // The buffer is one byte larger than the limit, so an oversized body without a
            // Content-Length fills all 1,048,577 bytes and is caught by the check below.
            var bytes = new byte[1_048_577];
            int length = 0;
            while (length < bytes.Length)
            {
                int read = await stream.ReadAsync(
                    bytes.AsMemory(length), cancellation.Token);
                if (read == 0)
                    break;
                length += read;
            }
            if (length > 1_048_576)
                throw new InvalidDataException(Tr.T("Ответ боссов превышает 1 МиБ."));
            var snapshot = BossFeedReader.Read(
                bytes.AsSpan(0, length), _bossFeedCatalog, server.Key, DateTimeOffset.UtcNow);
            // State may have changed during the awaits; the result is dropped if closing, if the
            // generation moved on, or if the active server changed.
            if (_closing || generation != _bossFeedGeneration
                || server.Key != ActiveBossFeedServer?.Key)
            {
                return;
            }
            _bossFeedSnapshot = snapshot;
            BossFeedNotice = Tr.T("Полевые боссы · ") + server.Name + " · "
                + server.Region
                + Tr.T(" · Aion2Timers. «≈» — расчёт источника.");
            Changed?.Invoke();
        }
        catch (Exception exception) when (exception is IOException
            or InvalidDataException or HttpRequestException
            or OperationCanceledException or JsonException or ArgumentException)
        {
            // Errors from stale reads are ignored. The previous snapshot is kept, and only the
            // notice changes.
            if (!_closing && generation == _bossFeedGeneration)
            {
                BossFeedNotice = Tr.T("Источник боссов недоступен. Последние сведения помечены отдельно. ")
                    + exception.Message;
                Changed?.Invoke();
            }
        }
        finally
        {
            // A newer read may already have replaced the field, so it is cleared only when it
            // still holds this read's source.
            if (ReferenceEquals(_bossFeedRequest, cancellation))
                _bossFeedRequest = null;
        }
    }

    /// <summary>
    /// Also bumps the generation so a cancelled read reports nothing while closing.
    /// </summary>
    private void StopBossFeed()
    {
        _bossFeedGeneration++;
        _bossFeedRequest?.Cancel();
        _bossFeedClient?.Dispose();
        _bossFeedClient = null;
    }

    /// <summary>
    /// Marking the capture as paused keeps automatic capture from reconnecting right after the user
    /// stops.
    /// </summary>
    public void StopCapture()
    {
        ResetCommentaryQueue();
        _autoCapturePaused = true;
        _waitingForGame = false;
        _capture?.Cancel();
        Changed?.Invoke();
    }

    public void ResetFight()
    {
        // Outside capture, a running load blocks the reset entirely.
        if (!IsCapturing && Busy)
        {
            Report(Tr.T("Дождитесь завершения загрузки перед сбросом."));
            return;
        }
        ResetCommentaryQueue();
        // During capture the engine is not touched here; only the atomic request flag is set.
        if (IsCapturing)
        {
            Interlocked.Exchange(ref _resetRequested, 1);
            Report(Tr.T("Бой сброшен; он сохранён в истории."));
            return;
        }
        if (Busy)
        { Report(Tr.T("Дождитесь завершения загрузки перед сбросом.")); return; }
        ClearPlayback();
        _engine = new FightEngine();
        _snapshot = null;
        Mode = DataMode.Idle;
        Status = ProtocolNotice;
        Changed?.Invoke();
    }

    /// <summary>
    /// CompactCorner forces the mini layout. Separate enables every existing widget, leaves a mini
    /// layout for Auto and switches the metric to DPS. LayoutMath receives a default Box for any
    /// widget that does not exist.
    /// </summary>
    public void ApplyPreset(LayoutPreset preset)
    {
        if (preset == LayoutPreset.CompactCorner)
            Settings.OverlayLayout = OverlayLayout.Mini;
        if (preset == LayoutPreset.Separate)
        {
            foreach (var widget in new[] { TargetWidget, TimersWidget, HealingWidget, LootWidget })
                widget?.SetEnabled(true);
            if (Settings.OverlayLayout == OverlayLayout.Mini)
                Settings.OverlayLayout = OverlayLayout.Auto;
            Settings.Metric = MeterMetric.Dps;
        }

        ShowOverlay();
        Box area = Overlay.CurrentArea();
        var (meter, target, timers) = LayoutMath.Preset(preset, area, Overlay.Bounds,
            TargetWidget?.Bounds ?? default(Box), TimersWidget?.Bounds ?? default(Box));
        var (healing, loot) = LayoutMath.Extras(area, meter, target,
            HealingWidget?.Bounds ?? default(Box), LootWidget?.Bounds ?? default(Box));
        Overlay.MoveTo(meter.Left, meter.Top);
        TargetWidget?.MoveTo(target.Left, target.Top);
        TimersWidget?.MoveTo(timers.Left, timers.Top);
        HealingWidget?.MoveTo(healing.Left, healing.Top);
        LootWidget?.MoveTo(loot.Left, loot.Top);
        SaveSettings();
        Changed?.Invoke();
    }

    /// <summary>
    /// Arranging mode is applied to every existing HUD window; the hint names the current Arrange
    /// hotkey from the effective hotkey map.
    /// </summary>
    public void ToggleArranging()
    {
        Arranging = !Arranging;
        foreach (HudWindow part in Parts)
            part.SetArranging(Arranging);
        if (Arranging)
        {
            ShowOverlay();
            Report(Tr.T("Расстановка: перетащите части оверлея и потяните за края. ")
                + HotkeyMap[HotkeyAction.Arrange] + Tr.T(" — закрепить."));
        }
        else
        {
            Report(Tr.T("Расстановка сохранена."));
        }
        Changed?.Invoke();
    }

    public void ToggleTargetWidget(bool on) => ToggleWidget(TargetWidget, on);
    public void ToggleTimersWidget(bool on) => ToggleWidget(TimersWidget, on);
    public void ToggleHealingWidget(bool on) => ToggleWidget(HealingWidget, on);
    public void ToggleLootWidget(bool on) => ToggleWidget(LootWidget, on);

    /// <summary>
    /// Refresh runs even when the widget is null.
    /// </summary>
    private void ToggleWidget(SatelliteWidget? widget, bool on)
    {
        widget?.SetEnabled(on);
        Refresh();
    }

    /// <summary>
    /// A profile with the same name is overwritten, and the saved profile becomes the active one.
    /// </summary>
    public void SaveProfile(string name)
    {
        Settings.OverlayProfiles[name] = new OverlayProfile(Settings.OverlayColumns,
            Settings.OverlayScale, Settings.OverlayLayout, Overlay.Width, Overlay.Height);
        Settings.ActiveProfile = name;
        SaveSettings();
        Changed?.Invoke();
    }

    private readonly CubeDiscoveryAlerts _cubeAlerts;
    private readonly MediaPlayer _cubeSound = new();
    private CubeToast? _cubeToast;
    private CubeNavigationWindow? _cubeNavigator;
    private bool _cubeSoundReady;
    private bool _cubeNoticePreview;
    private readonly CameraHeading _cubeCamera = new();
    private MouseLook? _mouseLook;
    private long _mouseCounts;
    private DateTimeOffset _mouseRefreshAt;
    private string? _cubeGuideError;
    private DateTimeOffset _cubeGuideRetryAt;

    private const int MaximumLootVariants = 4;
    private string? _lastLootTarget, _manualLootTarget;
    private DateTimeOffset _nextLootRead;
    private LootCatalogReader? _lootVariantCatalog;
    private IReadOnlyList<LootVariant> _lootVariants = [];
    private int _lootVariantCount;
    private LootCatalogReader? _targetCatalog;
    private int? _targetCatalogId;
    private int? _targetCatalogLevel;
    private IReadOnlyList<LootMonster> _targetCandidates = [];
    private AutomaticLootLoader? _automaticLoot;
    private AutomaticLootRequest? _captureLootRequest;
    private bool _captureLootLoading;

    private readonly Dictionary<ulong, KnownActor> _ncActors = [];
    /// <summary>
    /// Cache keyed by region, server id and name; it stores the profile, possibly null, together
    /// with an expiry time.
    /// </summary>
    private readonly Dictionary<(string Region, int ServerId, string Name), (NcCharacterProfile? Profile, DateTimeOffset ExpiresAt)> _ncProfiles = [];
    private HttpClient? _ncHttp;
    private NcCharacterClient? _ncClient;
    private CancellationTokenSource? _ncRequest;
    private Task? _ncWork;
    private DateTimeOffset _ncNextRead;
    private int _ncGeneration;
    private readonly HttpClient _updateClient;
    private readonly CancellationTokenSource _automaticUpdates = new();
    private Task? _automaticUpdatesWork;
    private ReleaseUpdater? _releaseUpdater;
    private CancellationTokenSource? _updateCheck;
    private Task<AppRelease>? _updateCheckWork;
    private CancellationTokenSource? _updateDownload;
    private Task<string>? _updateDownloadWork;
    private Task? _updateCacheCleanup;
    private string? _downloadedInstaller;
    private AppRelease? _downloadedRelease;
    private bool _manualUpdateRequested;
    private bool _updateFailed;
    private DateTimeOffset _nextUpdateCheck;

    private Task<BossAttemptHistory>? _attemptHistory;
    /// <summary>
    /// Single-slot gate: only one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _verdictGate = new(1, 1);
    private readonly CommentaryQueue _commentaryQueue = new();
    private readonly MobFarmStreak _mobFarm = new();
    private readonly CombatCommentaryActivity _commentaryActivity = new();
    private readonly CommentaryRelevance _commentaryRelevance = new();
    private readonly CombatCommentaryContext _commentaryContext = new();
    private readonly CommentaryEpisodeMemory _commentaryEpisode = new();
    private readonly LiveCombatCommentary _commentaryLive = new();
    private DateTimeOffset _commentaryHistoryRetryAt;
    private readonly List<CommentaryDecision> _commentaryDecisions = [];
    private readonly List<string> _previewCommentaryIds = [];
    private readonly List<string> _previewCommentaryArt = [];
    private Own.App.VerdictToast? _verdictToast;
    private MediaPlayer? _verdictSound;
    private int _commentaryGeneration;
    private bool _verdictIsPreview;
    private readonly CommentaryVoiceCache _commentaryVoice = new(Path.Combine(SettingsStore.DirectoryPath, "voice"));
    private readonly Dictionary<string, FightSummary> _completedNpcAttempts = [];
    private readonly HashSet<string> _liveNpcAttemptIds = [];
    private int _npcEncounterGeneration;
    private bool _commentaryOverlayWasVisible;
    private DateTimeOffset? _completedNpcDue;
    private DateTimeOffset _commentaryNotBefore;
    private DateTimeOffset _commentaryPresentationRetryAt;
    private TimeProvider? _commentaryTime;
    private DateTimeOffset _commentaryVoiceUntil;
    private readonly List<CommentaryEntry> _commentaryEntries = [];
    /// <summary>
    /// Starts completed so the first wait on the journal task does not block.
    /// </summary>
    private Task _commentaryJournalWork = Task.CompletedTask;
    private bool _commentaryEntriesLoaded;
}
