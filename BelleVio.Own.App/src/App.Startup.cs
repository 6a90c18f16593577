/*
 * Startup, shutdown and settings actions for the App class. Main runs self-checks, picks the
 * language, hooks crash logging and runs the app. OnStartup builds the rest in order: the
 * single-instance check, release notes, settings, catalogs, overlay, widgets, tray menu and the
 * 250 ms timer, then the background loops. The other methods change the shared Settings, persist
 * them through SaveSettings and raise Changed so windows redraw. Report sets the status line and a
 * notice that lasts 12 seconds. Work that continues after an await checks _closing first, so
 * nothing touches the UI once shutdown has begun.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BelleVio.Own.App;
public sealed partial class App : Application {
    /// <summary>
    /// Copies the saved profile's columns, scale and layout into Settings, marks it active, resizes
    /// the overlay, then persists and notifies. An unknown name is reported and returns false, and
    /// nothing changes.
    /// </summary>
    public bool ApplyProfile(string name) {
        OverlayProfile? profile;
        if (!Settings.OverlayProfiles.TryGetValue(name, out profile)) {
            Report(Tr.T("Профиль «") + RowSelection.ProfileTitle(name) + Tr.T("» ещё не сохранён.")); return false; }
        Settings.OverlayColumns = profile.Columns;
        Settings.OverlayScale = profile.Scale;
        Settings.OverlayLayout = profile.Layout;
        Settings.ActiveProfile = name;
        Overlay.ApplySize(profile.Width, profile.Height);
        SaveSettings(); Changed?.Invoke();
        return true;
    }
    /// <summary>
    /// The cheap checks run on the calling thread. The apply step is posted to the dispatcher, so
    /// this method can be called off the UI thread. AutoProfile and ActiveProfile are checked again
    /// when the posted call runs, so a second queued request for the same profile does nothing.
    /// </summary>
    public void SwitchProfileFor(int participants) {
        string wanted = RowSelection.ProfileFor(participants);
        if (wanted == Settings.ActiveProfile || !Settings.OverlayProfiles.ContainsKey(wanted)) return;
        Dispatcher.BeginInvoke(() => {
            if (Settings.AutoProfile && Settings.ActiveProfile != wanted) ApplyProfile(wanted);
        });
    }
    /// <summary>
    /// Capture mode has three states: measuring while capturing, waiting when _waitingForGame is
    /// set, and otherwise the last fight. Any mode value not listed falls to the plain waiting
    /// label.
    /// </summary>
    public string ModeLabel => Mode switch {
        DataMode.Demo => Tr.T("Демонстрация"),
        DataMode.Capture => IsCapturing ? Tr.T("Измерение") : _waitingForGame ? Tr.T("Ожидание игры") : Tr.T("Последний бой"),
        DataMode.Pcap => Tr.T("PCAP · загруженная запись"),
        DataMode.Replay => Tr.T("Наш JSONL · воспроизведение"),
        DataMode.History => Tr.T("История · снимок"),
        _ => Tr.T("Ожидание")
    };
    /// <summary>Creates what the readonly fields need; the timer drives Tick four times a second.</summary>
    public App() {
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _cubeAlerts = new();
        // ReleaseUpdater limits each request by the client's timeout.
        _updateClient = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        _commentaryTime = TimeProvider.System;
        // Read by the overlay and the panel before PresentMon reports.
        Performance = new(null, Tr.T("Ожидание кадров AION2.exe"));
        // Status starts as the protocol notice, and OnStartup replaces it when loading the
        // settings produced a notice.
        Status = ProtocolNotice;
    }
    /// <summary>
    /// Needs _tray and its context menu to exist first, because of the null-forgiving operators.
    /// The item is returned so callers can restyle it.
    /// </summary>
    private System.Windows.Forms.ToolStripMenuItem AddTrayItem(string text, Action action) {
        var item = new System.Windows.Forms.ToolStripMenuItem(text, null, (_, _) => action());
        _tray!.ContextMenuStrip!.Items.Add(item);
        return item;
    }
    /// <summary>
    /// WPF needs an STA main thread, and so do the WinForms tray components.
    /// </summary>
    [STAThread]
    public static void Main() {
        // Both self-checks run before any window or setting exists.
        RowSelection.SelfCheck();
        ScheduleInput.SelfCheck();
        // The language is read straight from the settings store before App is built, so every Tr.T
        // call, including the ones in the constructor, already uses it.
        Tr.Use(Tr.Resolve(SettingsStore.LoadLanguage()), Path.Combine(AppContext.BaseDirectory, "data", "i18n", "en.json"));
        // The AppDomain handler logs exceptions from any thread, and the dispatcher handler logs
        // UI-thread ones. Neither sets Handled, so logging does not keep a failing process alive.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => WriteCrash(e.ExceptionObject);
        // With OnExplicitShutdown, closing windows never ends the process; only a Shutdown call
        // does.
        var application = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        application.DispatcherUnhandledException += (_, e) => WriteCrash(e.Exception);
        application.Run();
    }
    /// <summary>
    /// Appends an ISO round-trip timestamp, the version and the OS, then the exception text. I/O
    /// and access errors are swallowed so the log itself cannot throw inside a crash handler.
    /// </summary>
    private static void WriteCrash(object error) {
        try {
            Directory.CreateDirectory(SettingsStore.DirectoryPath);
            File.AppendAllText(Path.Combine(SettingsStore.DirectoryPath, "crash.log"), $"{DateTimeOffset.Now:O} · {Own.Updates.ProductInfo.VersionText} · {Environment.OSVersion}\n{error}\n\n");
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {}
    }
    /// <summary>
    /// The single-instance check comes first, so a second copy shuts down before loading anything.
    /// Settings are loaded before the palette, clocks and windows that read them.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e) {
        base.OnStartup(e);
        if (!AcquireInstance()) {
            Shutdown();
            return;
        }
        try {
            // A missing or malformed notes file only changes the notice; startup continues.
            LocalRelease = LocalReleaseNotes.Read(Path.Combine(AppContext.BaseDirectory, "data", "release-notes.json"));
            LocalNotesNotice = Tr.T("Заметки установленной версии · ") + LocalRelease.ReleasedAt.ToLocalTime().ToString("dd.MM.yyyy");
        } catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or ArgumentException) {
            LocalNotesNotice = Tr.T("Локальные заметки недоступны: ") + ex.Message;
        }
        Settings = SettingsStore.Load(out string? loadNotice);
        _focusTarget = Settings.FocusTarget;
        Ui.ApplyPalette(PanelPalette.Find(Settings.PanelTheme));
        LoadBossFeedCatalog();
        // The boss clock starts from the saved rules; later edits replace it whole through
        // CommitBossClock.
        _bossClock = new BossReminderClock(Settings.BossReminders);
        // Mirrors AutoStartCapture so that ModeLabel shows the waiting state until capture begins.
        _waitingForGame = Settings.AutoStartCapture;
        if (loadNotice is not null)
            Status = loadNotice;
        ReloadCatalog();
        ReloadReminders();
        Overlay = new Overlay(this) { Title = "BelleVio " + Own.Updates.ProductInfo.VersionText, Icon = BrandIcon() };
        MainWindow = Overlay;
        // Each widget gets a key, a title, a width and a function that maps the work area to its
        // default top-left corner. For a work area 1920 wide starting at 0, the target widget is
        // centred at left (1920 − 380) / 2 = 770, 40 below the top.
        TargetWidget = new(this, "target", Tr.T("Цель"), 380, area => new(area.Left + (area.Width - 380) / 2, area.Top + 40)) { Icon = BrandIcon() };
        TimersWidget = new(this, "timers", Tr.T("Таймеры"), 320, area => new(area.Left + 24, area.Top + 140)) { Icon = BrandIcon() };
        // Right-aligned with a 24 margin: on the same 1920-wide area the left edge is 1920 − 340 −
        // 24 = 1556.
        HealingWidget = new(this, "healing", Tr.T("Лечение"), 340, area => new(area.Right - 340 - 24, area.Top + 640)) { Icon = BrandIcon() };
        LootWidget = new(this, "loot", Tr.T("Добыча"), 340, area => new(area.Left + (area.Width - 340) / 2, area.Top + 80 + 70)) { Icon = BrandIcon() };
        Overlay.Show();
        try {
            // Uses the executable's own icon when possible. If there is no path or extraction
            // throws, the tray falls back to the system application icon.
            if (Environment.ProcessPath is { } executable) _trayIcon = System.Drawing.Icon.ExtractAssociatedIcon(executable);
        } catch (Exception ex) when (ex is IOException or ArgumentException or System.ComponentModel.Win32Exception) {}
        _tray = new() {
            Icon = _trayIcon ?? System.Drawing.SystemIcons.Application,
            Text = "BelleVio " + Own.Updates.ProductInfo.VersionText,
            Visible = true };
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Renderer = new System.Windows.Forms.ToolStripProfessionalRenderer(new TrayColors());
        menu.ShowImageMargin = false;
        menu.BackColor = System.Drawing.Color.FromArgb(23, 27, 33);
        menu.ForeColor = System.Drawing.Color.FromArgb(238, 234, 225);
        menu.Font = new("Segoe UI", 9.75f);
        menu.Padding = new(2, 4, 2, 4);
        _tray.ContextMenuStrip = menu;
        // An empty placeholder for the character's name. It is filled in each time the menu opens,
        // and clicking it opens the controls.
        var character = AddTrayItem("", OpenControls);
        character.Font = new(menu.Font, System.Drawing.FontStyle.Bold);
        character.ForeColor = System.Drawing.Color.FromArgb(224, 190, 121);
        var characterSeparator = new System.Windows.Forms.ToolStripSeparator();
        menu.Items.Add(characterSeparator);
        // The name comes from the last saved own character, otherwise from the current one. When
        // neither is known, the item and its separator are both hidden.
        menu.Opening += (_, _) => {
            string? name = Settings.LastOwnCharacter?.Name ?? OwnCharacter?.Name;
            character.Text = name is null ? "" : Tr.T("Текущий: ") + name;
            characterSeparator.Visible = character.Visible = name is not null;
        };
        AddTrayItem(Tr.T("Показать оверлей"), ShowOverlay);
        AddTrayItem(Tr.T("Разблокировать оверлей"), () => SetLocked(false));
        AddTrayItem(Tr.T("Вернуть оверлей на экран"), Overlay.ResetPlacement);
        AddTrayItem(Tr.T("Расставить окна"), ToggleArranging);
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        var controlsItem = AddTrayItem(Tr.T("Управление"), OpenControls);
        controlsItem.Font = new(menu.Font, System.Drawing.FontStyle.Bold);
        AddTrayItem(Tr.T("Мастер первого запуска"), ShowWelcome);
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        AddTrayItem(Tr.T("Выйти"), ExitApp);
        _tray.DoubleClick += (_, _) => ShowOverlay();
        _sound.MediaFailed += (_, _) => Report(Tr.T("Системный звук недоступен."));
        // In English mode, string tooltips on every FrameworkElement are passed through Tr.T as
        // they open, and the result is stored back on the element.
        if (Tr.English)
            EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.ToolTipOpeningEvent, new System.Windows.Controls.ToolTipEventHandler((object sender, System.Windows.Controls.ToolTipEventArgs _) => {
                if (sender is FrameworkElement element && element.ToolTip is string text) element.ToolTip = Tr.T(text);
            }));
        // The timer can still tick during shutdown; Tick is skipped once close begins.
        _timer.Tick += (_, _) => { if (!_closing) Tick(); };
        _timer.Start();
        // The control panel opens on every start. The wizard shows unless WelcomeDone is exactly
        // true, so null counts as not done.
        OpenControls();
        StartPerformance();
        if (Settings.WelcomeDone != true) ShowWelcome();
        RestoreUpdateResult(e.Args);
        // Busy covers the history retry. If unsaved captures remain afterwards, the mode switches
        // to Capture. If closing began during the await, the method returns without clearing Busy
        // or starting the loops.
        Busy = true;
        await RetryCaptureHistoryAsync();
        if (_captureUnsaved.Count > 0) Mode = DataMode.Capture;
		if (_closing) return;
		Busy = false;
		// The update and capture loops start last, each with its own cancellation token. Their
		// tasks are kept in fields.
		Changed?.Invoke();		_automaticUpdatesWork = AutomaticUpdatesAsync(_automaticUpdates.Token);		_automaticCaptureWork = AutomaticCaptureAsync(_automaticCapture.Token);
    }
    /// <summary>
    /// The mutex lives in the per-session Local namespace, and WaitOne(0) never blocks. An
    /// abandoned mutex means the previous owner ended without releasing it; ownership passes here
    /// and counts as acquired. Any other result, including an error, shows a message box and
    /// returns false.
    /// </summary>
    private bool AcquireInstance() {
        try {
            _instanceMutex = new(false, "Local\\BelleVioIndependent");
            try { _ownsInstanceMutex = _instanceMutex.WaitOne(0); }
            catch (AbandonedMutexException) { _ownsInstanceMutex = true; }
            if (_ownsInstanceMutex) return true;
            MessageBox.Show(Tr.T("BelleVio уже запущен. Управление доступно через значок в трее."), "BelleVio " + Own.Updates.ProductInfo.VersionText, MessageBoxButton.OK, MessageBoxImage.Information);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or WaitHandleCannotBeOpenedException) {
            MessageBox.Show(Tr.T("Не удалось проверить запущенную копию: ") + ex.Message, "BelleVio", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        return false;
    }
    /// <summary>
    /// Stops the verdicts, notices, boss feed and profiles, and disposes the HTTP client. The
    /// nested finally releases the mutex only if it is owned, then always clears the flag and
    /// disposes it, even when the release throws.
    /// </summary>
    protected override void OnExit(ExitEventArgs e) {
        try {
            CloseVerdicts();
            CloseCubeNotices();
            StopBossFeed();
            StopNcProfiles();
			_updateClient.Dispose();
            base.OnExit(e);
        } finally { try { if (_ownsInstanceMutex) _instanceMutex?.ReleaseMutex(); } finally { _ownsInstanceMutex = false; _instanceMutex?.Dispose(); _instanceMutex = null; } }
    }
    /// <summary>
    /// A single panel is reused while it is open. Closed clears the field, so the next call builds
    /// a fresh window, since a closed WPF window cannot be shown again.
    /// </summary>
    public void OpenControls() {
        if (_panel is null) {
            _panel = new(this) { Icon = BrandIcon() };
            _panel.Closed += (_, _) => _panel = null;
        }
        _panel.Show();
        _panel.Activate();
    }
    public void OpenControls(string section) {
        OpenControls();
        // The null-conditional call guards the case where the panel closed again during
        // OpenControls.
        _panel?.ShowSection(section);
    }
    /// <summary>
    /// Uses the same reuse-until-closed pattern as the control panel.
    /// </summary>
    public void ShowWelcome() {
        if (_welcome is null) {
            _welcome = new(this) { Icon = BrandIcon() };
            _welcome.Closed += (_, _) => _welcome = null;
        }
        _welcome.Show();
        _welcome.Activate();
    }
    /// <summary>
    /// Each call creates a new frame from the embedded icon resource.
    /// </summary>
    private static System.Windows.Media.ImageSource BrandIcon() => System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/Assets/BelleVio.ico"));
    public void ShowOverlay() { Overlay.Show(); Changed?.Invoke(); }
    public void SetLocked(bool locked) {
        // Applies the lock state to every window in Parts, then notifies once.
        foreach (var window in Parts) window.SetLocked(locked);
        Changed?.Invoke();
    }
    public void Refresh() => Changed?.Invoke();     

    public void SetMetric(MeterMetric metric) {
        // Rejects values outside the enum, such as an integer cast, before anything is saved.
        if (!Enum.IsDefined(metric)) return;
        Settings.Metric = metric;
        SaveSettings(); Changed?.Invoke();
    }
    public bool SaveSettings() {
        // Only I/O and access errors are reported and turned into false; other exceptions reach
        // the caller.
        try { SettingsStore.Save(Settings); return true; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Report(Tr.T("Не удалось сохранить настройки: ") + ex.Message); return false; }
    }
    public void Report(string message) {
        // Every message passes through Tr.T here, including ones the caller already translated.
        message = Tr.T(message);
        Status = message;
        _interactionNotice = message; _noticeUntil = DateTimeOffset.UtcNow.AddSeconds(12);
        Changed?.Invoke();
    }
    /// <summary>
    /// Does nothing while busy or capturing. The diagnostics run on the thread pool, and the task
    /// is kept in _diagnosticsWork until it finishes. Any exception is reported, and after the
    /// await the _closing checks keep the UI untouched during shutdown.
    /// </summary>
    public async Task CheckCaptureAsync() {
        if (Busy || IsCapturing) return;
        Busy = true;
        Report(Tr.T("Проверка Windows, Npcap, адаптеров и соединений игры…"));
        try {
            _diagnosticsWork = Task.Run(() => Network.CaptureDiagnostics.Read());
            Network.CaptureDiagnosticReport report = await _diagnosticsWork;
            if (!_closing) Report(string.Join("\n", report.Checks.Select(check => check.Message)));
        } catch (Exception ex) { if (!_closing) Report(Tr.T("Проверка захвата не выполнена: ") + ex.Message); } finally { _diagnosticsWork = null; if (!_closing) { Busy = false; Changed?.Invoke(); } }
    }
    public void MarkCapture(string label, long? observedDamage, string? observedItem = null, long? observedQuantity = null) {
        // Needs both CanMarkCapture and an active study; otherwise the call does nothing.
        if (!CanMarkCapture || _study is null) return;
        try {
            Network.CaptureMark mark = _study.Mark(label, observedDamage, observedItem, observedQuantity);
            // Elapsed time uses three decimals, so 12.3456 s shows as 12.346. The quantity is
            // appended as "× n" only when an item is present.
            Report(Tr.F("Отметка {0:0.000} с · {1}", mark.ElapsedSeconds, mark.Label)
                + (mark.ObservedDamage is { } value ? Tr.F(" · {0} по наблюдению", value) : "")
                + (mark.ObservedItem is { } item ? " · " + item + (mark.ObservedQuantity is { } quantity ? $" × {quantity}" : "") : ""));
        } catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or InvalidOperationException) {
            Report(Tr.T("Отметка не сохранена: ") + ex.Message);
        }
    }
    /// <summary>
    /// _fps doubles as the running flag, so a second call returns while a run is active.
    /// Cancellation ends quietly. Any other error becomes a reading with no value and the error
    /// text.
    /// </summary>
    public async void StartPerformance() {
        if (_closing || _fps is not null) return;
        var cancellation = new CancellationTokenSource();
        _fps = cancellation;
        try {
            string executable = Path.Combine(AppContext.BaseDirectory, "vendor", "PresentMon", Telemetry.PresentMon.FileName);
            _fpsWork = Task.Run(() => MeasurePerformanceAsync(executable, cancellation.Token), cancellation.Token);
            await _fpsWork;
        } catch (OperationCanceledException) {
        } catch (Exception ex) {
            Performance = new Telemetry.FpsReading(null, Tr.T("FPS недоступен: ") + ex.Message);
        } finally {
            // Clears the fields only if they still hold this run's source, so a newer run that
            // started after a stop is not wiped.
            if (_fps == cancellation) { _fps = null; _fpsWork = null; }
            cancellation.Dispose();
            Changed?.Invoke();
        }
    }
    /// <summary>
    /// An empty or whitespace path selects the built-in catalog on the next reload.
    /// </summary>
    public void SetDataRoot(string path) {
        Settings.DataRoot = path;
        ReloadCatalog();
        SaveSettings();
        Changed?.Invoke();
    }
    private void ReloadCatalog() {
        // State is cleared before loading, so a failed load leaves Catalog null instead of keeping
        // the previous root.
        InvalidateCaptureLoot();
        Catalog = null;
        Loot = null;
        _lastLootTarget = null;
        bool builtIn = string.IsNullOrWhiteSpace(Settings.DataRoot);
        string root = builtIn ? Path.Combine(AppContext.BaseDirectory, "data", "loot") : Settings.DataRoot!;
        try {
            Catalog = new(root);
            DataNotice = builtIn ? Tr.T("Встроенная база добычи. Найдите NPC по названию или ID и выберите точный профиль.") : Tr.T("Внешняя база добычи: ") + root;
        } catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or InvalidOperationException) {
            DataNotice = Tr.T("Каталог недоступен: ") + ex.Message;
        }
    }
    public string? ClassIcon(CombatRole role) {
        try {
            // The catalog's icon comes first. The bundled file is used when there is no catalog or
            // it returns null. Errors set DataNotice and return null.
            return Catalog?.GetClassIconPath(role) ?? BundledClassIcon(role);
        } catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException) {
            DataNotice = Tr.T("Иконка класса недоступна: ") + ex.Message;
            return null;
        }
    }
    public string? BundledClassIcon(CombatRole role) {
        // Unknown or undefined roles have no icon. The file name is the lowercased role name with
        // .webp, and null is returned if that file is missing.
        if (role == CombatRole.Unknown || !Enum.IsDefined(role)) return null;
        string path = Path.Combine(AppContext.BaseDirectory, "vendor", "class-icons", role.ToString().ToLowerInvariant() + ".webp");
        return File.Exists(path) ? path : null;
    }
    public void ReloadReminders() {
        try {
            string path = Path.Combine(AppContext.BaseDirectory, "data", "reminders.json");
            // Files over 1 MiB (1,048,576 bytes) are rejected before they are read. A missing file
            // also lands in the catch as an IOException.
            if (new FileInfo(path).Length > 1024 * 1024) throw new InvalidDataException(Tr.T("Расписание слишком большое."));
            var document = JsonSerializer.Deserialize<ReminderDocument>(File.ReadAllText(path), SettingsStore.Json) ?? throw new InvalidDataException(Tr.T("Пустое расписание."));
            // At most 100 rules, none null, and the source text must be non-empty.
            if (document.Rules is null || document.Rules.Length > 100 || document.Rules.Any(rule => rule is null) || string.IsNullOrWhiteSpace(document.Source))
                throw new InvalidDataException(Tr.T("Некорректное расписание."));
            _reminderSource = document.Source;
            // A saved preference for a rule's key overrides Enabled and the lead time, clamped to
            // 0–30 (45 becomes 30, −5 becomes 0). The times of day are replaced only when the
            // preference holds them.
            ReminderRules = document.Rules.Select(rule => Settings.Reminders.TryGetValue(rule.Key, out var preference)
                ? rule with { Enabled = preference.Enabled, LeadMinutes = Math.Clamp(preference.LeadMinutes, 0, 30), UtcMinutesOfDay = preference.UtcMinutesOfDay ?? rule.UtcMinutesOfDay }
                : rule).ToArray();
            // The previous clock's last poll and marks carry over, so a reload keeps its state. On
            // the first load, the marks come from settings.
            _clock = new ReminderClock(ReminderRules, _reminderSource, _clock?.LastPoll, _clock?.Marks ?? Settings.CalendarReminderMarks);
            ReminderNotice = ReminderRules.Any(rule => rule.UtcMinutesOfDay.Length > 0) ? _reminderSource : Tr.T("Время событий не подтверждено. Заполните своё расписание UTC в управлении.");
        } catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or ArgumentException) {
            // On failure, both the clock and the rules are emptied. Changed is raised either way.
            _clock = null; ReminderRules = [];
            ReminderNotice = Tr.T("Расписание недоступно: ") + ex.Message;
        }
        Changed?.Invoke();
    }
    public bool ConfigureReminder(ReminderRule rule, bool enabled, int leadMinutes, int[] minutes) {
        // The minutes array is cloned, so later changes by the caller do not reach the saved
        // preference. The rules reload only after a successful save.
        if (!ReminderPreferenceSave.TrySave(Settings, rule.Key, new(enabled, leadMinutes, (int[])minutes.Clone()), SaveSettings)) return false;
        ReloadReminders(); return true;
    }
    public bool ConfigureReminderAlert(ReminderRule rule, bool enabled, int leadMinutes) {
        if (!ReminderPreferenceSave.TrySaveAlert(Settings, rule.Key, enabled, leadMinutes, SaveSettings)) return false;
        ReloadReminders(); return true;
    }
    /// <summary>
    /// Rules are persisted first. _bossClock is replaced only when the save succeeds, so a failed
    /// save leaves the current clock in place.
    /// </summary>
    private bool CommitBossClock(BossReminderClock proposed) {
        if (!ReminderPreferenceSave.TrySaveBoss(Settings, proposed.Rules.ToArray(), SaveSettings)) return false;
        _bossClock = proposed; Changed?.Invoke(); return true;
    }
    public bool ConfigureBossReminder(int npcId, string name, int respawnMinutes, int leadMinutes, bool enabled) {
        // Keeps every other NPC's rule and appends the edited one, which moves it to the end.
        // EditBoss receives null when the NPC has no rule yet.
        try { return CommitBossClock(new(_bossClock.Rules.Where(rule => rule.NpcId != npcId).Append(ReminderPreferenceSave.EditBoss(_bossClock.Rules.FirstOrDefault(rule => rule.NpcId == npcId), npcId, name, respawnMinutes, leadMinutes, enabled)))); }
        catch (ArgumentException ex) { Report(Tr.T("Напоминание о боссе не сохранено: ") + ex.Message); return false; }
    }
    public bool RemoveBossReminder(int npcId) => CommitBossClock(new(_bossClock.Rules.Where(rule => rule.NpcId != npcId)));
    /// <summary>
    /// Clears that NPC's death and notification times but keeps its interval and lead time.
    /// </summary>
    public bool ResetBossReminder(int npcId) => CommitBossClock(new(_bossClock.Rules.Select(rule => rule.NpcId != npcId ? rule : rule with {
        LastDeathAt = null, LastNotifiedDeathAt = null, LastOneMinuteNotifiedDeathAt = null })));
    public bool MarkBossDeath(int npcId, DateTimeOffset at, bool manual = false) {
        // Works on a copy, so a rejected mark or a failed save leaves the live clock unchanged.
        var proposed = new BossReminderClock(_bossClock.Rules);
        if (!proposed.MarkDeath(npcId, at)) {
            if (manual) Report(Tr.T("Сначала сохраните и включите напоминание для этого NPC. Отметка должна быть новее предыдущей."));
            return false;
        }
        if (!CommitBossClock(proposed)) return false;
        if (manual) Report(Tr.T("Смерть отмечена. Возрождение рассчитано по вашему интервалу; появление босса не подтверждено."));
        return true;
    }
    public BossRespawn[] UpcomingBosses() => _bossClock.Upcoming(DateTimeOffset.Now);
    public void PreviewReminder() {
        if (_closing) return;
        // The wording depends on whether the volume is at or below zero.
        Report(Settings.Volume <= 0
            ? Tr.T("Проверка уведомления: сообщение в оверлее и всплывающей карточке; громкость 0, звук выключен.")
            : Tr.T("Проверка уведомления: сообщение в оверлее, всплывающая карточка и звук."));
        // The test message goes through the normal queue and is flushed at once.
        DeliverReminder(Tr.T("Проверка уведомления · ") + DateTimeOffset.Now.ToString("dd.MM HH:mm"));
        FlushReminders();
        Changed?.Invoke();
    }
    private void DeliverReminder(string message) {
        // Identical text already pending is not queued twice, and nothing is queued once closing
        // has begun.
        if (!_closing && !_pendingReminders.Contains(message)) _pendingReminders.Add(message);
    }
    private void FlushReminders() {
        // Joins all pending lines into LastAlert, clears the queue, then shows one toast and plays
        // one sound.
        if (_pendingReminders.Count == 0) return;
        LastAlert = string.Join("\n", _pendingReminders);
        _pendingReminders.Clear();
        ShowNotification(Tr.T("BELLEVIO · СОБЫТИЯ"), LastAlert);
        PlaySound();
    }
    private void ShowNotification(string title, string message) {
        if (_closing) return;
        try {
            if (_notification is null) {
                var notification = new ReminderToast();
                // A single toast is reused. Its Closed handler clears the field only if it still
                // points to this instance.
                notification.Closed += (_, _) => { if (_notification == notification) _notification = null; };
                _notification = notification;
            }
            _notification.ShowMessage(title, message);
        } catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or InvalidOperationException) {
            Report(Tr.T("Уведомление недоступно: ") + ex.Message);
        }
    }
    /// <summary>
    /// Returns an empty array when there is no clock. Boss rules are hidden unless
    /// ShowEuBossCalendar is set.
    /// </summary>
    public (ReminderRule Rule, DateTimeOffset At)[] Upcoming() => (_clock?.Upcoming(DateTimeOffset.Now) ?? [])
        .Where(value => !value.Rule.IsBoss || ShowEuBossCalendar).ToArray();
}
