/*
 * Drives the main meter window. It builds a scrolling content stack, with a cube banner docked at
 * the top and a pinned host docked at the bottom. App change events only set a dirty flag, and a
 * 100 ms clock renders at most once per tick. Rendering also fills the target, loot and timers
 * satellite widgets by pointing the shared _sink at each widget's body in turn and then restoring
 * it. Global hotkeys are registered through Win32 once a window handle exists, and WM_HOTKEY
 * messages are turned into app actions. The window also saves its position per screen and opens a
 * details window for one participant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BelleVio.Own.App;

namespace BelleVio.Own.App;

public sealed partial class Overlay : HudWindow
{
    /// <summary>
    /// The panel that the Add* helpers append to. It is normally _content, and RenderParts points
    /// it at a widget body only for the duration of one build.
    /// </summary>
    private Panel _sink;
    private bool _inFight;
    private bool _hooked;
    private readonly App _app;
    private readonly ScrollViewer _scroll;
    private readonly StackPanel _content = new();
    private readonly Dictionary<ulong, BarMotion> _barMotions = [];
    private readonly List<(Grid Host, Border Bar, BarMotion Motion)>
        _barBindings = [];
    private readonly Dictionary<ulong, BarMotion> _rowMotions = [];
    private readonly List<(TranslateTransform Translate, int TargetIndex, BarMotion Motion)>
        _rowBindings = [];
    private readonly Dictionary<ulong, ParticipantBinding> _participants = [];
    private RowIdentity[] _rowIdentity = [];
    private TimerIdentity[] _timerIdentity = [];
    private readonly List<TimerBinding> _timers = [];
    private readonly List<Action<DateTimeOffset>> _timerDetails = [];
    /// <summary>
    /// Changes arrive as bursts of events, so rendering is coalesced here: a burst of any size
    /// yields one Render on the next tick, at most ten per second.
    /// </summary>
    private readonly DispatcherTimer _frameClock = new(DispatcherPriority.Normal)
    {
        Interval = TimeSpan.FromMilliseconds(100)
    };
    private ParticipantBinding _pinned;
    /// <summary>
    /// Reset to null when the window becomes visible and after hotkeys are re-registered,
    /// discarding whatever Render kept in it.
    /// </summary>
    private object[] _staticState;
    private TextBlock _ownText;
    private TextBlock _clockText;
    private TextBlock _telemetryText;
    private TextBlock _totalText;
    private TextBlock _currentText;
    private TextBlock _targetText;
    private TextBlock _targetInfo;
    private ProgressBar _targetHealth;
    private LootCatalogReader _imageCatalog;
    private TimeSpan? _lastFrame;
    private bool _animating, _dirty;
    private object _layoutKey;
    private DateTimeOffset? _fightStart;
    /// <summary>
    /// A value of -1 means live data. Browsing also requires the index to fall inside _history.
    /// </summary>
    private int _historyIndex = -1;
    private IReadOnlyList<CombatView> _history;
    private (ColumnKind Kind, string Title, double Width, string Tooltip)[]
        _columns = [];
    private Window _details;
    private readonly List<Button> _chrome = [];
    private TextBlock _cubeBannerText;
    private readonly Border _cubePinnedHost = new() { Visibility = Visibility.Collapsed };
    private readonly Border _pinnedHost = new()
    {
        Visibility = Visibility.Collapsed,
        Margin = new Thickness(0, 4, 0, 0),
        BorderBrush = DarkFantasyHud.Edge,
        BorderThickness = new Thickness(0, 1, 0, 0),
        Padding = new Thickness(0, 3, 0, 0)
    };
    private string _healingKey;
    private TextBlock _miniText;
    /// <summary>
    /// While set, StorePlacement leaves the saved full height alone and EnsureCubeSpace does
    /// nothing.
    /// </summary>
    private bool _miniSized;

    public Overlay(App app) : base(app, "BelleVio", 320, 160, new Thickness(12, 11, 12, 8))
    {
        _app = app;
        // Clamping keeps an out-of-range saved size inside the window's size limits.
        Width = Math.Clamp(app.Settings.OverlayWidth, MinWidth, MaxWidth);
        Height = Math.Clamp(app.Settings.OverlayHeight, MinHeight, MaxHeight);
        RestorePlacement();
        _scroll = new(){Content = _content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Padding=new(0,0,0,6)};
        _scroll.ScrollChanged += (_, _) => UpdatePinned();
        DockPanel body=new();
        // A DockPanel gives its last child the remaining space, so both pinned hosts are added
        // before _scroll, which then fills the middle.
        DockPanel.SetDock(_cubePinnedHost, Dock.Top);
        body.Children.Add(_cubePinnedHost);
        // A taller or shorter banner changes how much height the window needs, so MinHeight is
        // recomputed.
        _cubePinnedHost.SizeChanged += (_,_) => EnsureCubeSpace();
        DockPanel.SetDock(_pinnedHost, Dock.Bottom);
        body.Children.Add(_pinnedHost);
        body.Children.Add(_scroll);
        Frame.Child = body;
        _sink = _content;
        // Hiding the overlay also hides all four satellite widgets and forgets the healing key.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
            {
                _app.TargetWidget?.Hide(); _app.TimersWidget?.Hide();
                _app.HealingWidget?.Hide(); _app.LootWidget?.Hide();
                _healingKey = null;
            }
        };
        app.Changed += MarkDirty; app.CombatChanged += MarkDirty;
        // Rendering happens only while the clock runs, that is, only while the window is visible.
        _frameClock.Tick += (_, _) => { if (_dirty) { _dirty = false; Render(); } };
        IsVisibleChanged += (_, _) =>
        {
            // On becoming visible the window renders immediately instead of waiting for a dirty
            // tick.
            if (IsVisible) { _staticState = null; Render(); _frameClock.Start(); }
            else _frameClock.Stop();
        };
        // RegisterHotkeys needs an HWND, which exists only from SourceInitialized onward; before
        // that it returns an empty result.
        SourceInitialized += (_, _) => RegisterHotkeys();
        Render();
        // Unsubscribing stops the App from calling MarkDirty on a closed window. The ids are
        // released with the same action+1 scheme used to register them.
        Closed += (_, _) =>
        {
            StopAnimation();
            _frameClock.Stop();
            app.Changed -= MarkDirty;
            app.CombatChanged -= MarkDirty;
            IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            foreach (HotkeyAction action in Enum.GetValues<HotkeyAction>())
                Native.UnregisterHotKey(handle, (int)action + 1);
        };
    }
    private void MarkDirty()
    {
        _dirty = true;
    }
    public override string PartName => Tr.T("Счётчик");
    /// <summary>
    /// Each widget follows the same cycle: clear its body; if it is enabled, the overlay is visible
    /// and its own condition holds, redirect _sink, build, restore _sink, apply the look and show
    /// it; otherwise hide it.
    /// </summary>
    private void RenderParts(CombatView view, bool combat)
    {
        var target = _app.TargetWidget;
        if (target is not null)
        {
            target.Body.Children.Clear();
            // The target widget appears when there is a target or activity, or during arranging,
            // where it shows only a placeholder.
            if (target.Enabled && IsVisible && (view.Target is not null || view.HasActivity || _app.Arranging))
            {
                _sink = target.Body;
                if (view.HasActivity || view.Target is not null)
                {
                    AddTarget(view, false);
                    SatelliteWidget lootWidget = _app.LootWidget;
                    // A loot button goes into the target widget only when no enabled loot widget
                    // exists to show loot itself.
                    if (lootWidget is null || !lootWidget.Enabled) AddLootButton();
                }
                else target.Body.Children.Add(DarkFantasyHud.Text(
                    Tr.T("Цель появится в бою"), 12, DarkFantasyHud.Muted));
                // Restoring _sink is required, otherwise later Add* calls in Render would land in
                // the widget instead of the overlay.
                _sink = _content;
                target.SetLook(_app.Settings.BackgroundAlpha, _app.Settings.OverlayScale);
                if (!target.IsVisible) target.Show();
            }
            else if (target.IsVisible) target.Hide();
        }

        var loot = _app.LootWidget;
        if (loot is not null)
        {
            loot.Body.Children.Clear();
            // Loot counts as available when the loot is known or at least one variant exists.
            bool available = _app.Loot is not null || _app.LootVariants.Count > 0;
            if (loot.Enabled && IsVisible)
            {
                _sink = loot.Body;
                if (available) AddLoot();
                else loot.Body.Children.Add(DarkFantasyHud.Text(
                    Tr.T("Добыча появится, когда будет известна цель"), 12, DarkFantasyHud.Muted));
                _sink = _content;
                loot.SetLook(_app.Settings.BackgroundAlpha, _app.Settings.OverlayScale);
                if (!loot.IsVisible) loot.Show();
            }
            else if (loot.IsVisible) loot.Hide();
        }

        var timers = _app.TimersWidget;
        if (timers is not null)
        {
            timers.Body.Children.Clear();
            // Timers hide during combat only when HideTimersInCombat is set, and arranging
            // overrides that so the widget can be positioned.
            if (timers.Enabled && IsVisible && (!combat
                || !_app.Settings.HideTimersInCombat || _app.Arranging))
            {
                _sink = timers.Body;
                AddTimers(false);
                _sink = _content;
                timers.SetLook(_app.Settings.BackgroundAlpha, _app.Settings.OverlayScale);
                if (!timers.IsVisible) timers.Show();
            }
            else if (timers.IsVisible) timers.Hide();
        }
    }

    protected override void OnHoverChanged(bool hovered)
    {
        UpdateChrome();
        UpdateFade();
    }
    public void UpdateChrome()
    {
        // Controls show when hover-only mode is off, on hover or while arranging. Opacity keeps
        // the buttons in the layout, so hovering causes no reflow.
        bool show = !_app.Settings.HoverControls || Hovered || Arranging;
        foreach (Button button in _chrome)
            button.Opacity = show ? 1 : 0;
    }
    public void UpdateFade()
    {
        // The window dims to 0.55 only out of fight, unhovered, not arranging and with no cube
        // text to show; any one of these keeps full opacity.
        Opacity = _app.Settings.FadeOutOfCombat && !_inFight && !Hovered && !Arranging
            && _app.CubeOverlayText is null
            ? 0.55 : 1;
    }
    protected override (IReadOnlyDictionary<string, double[]> Points, string Preferred) LoadPlacement()
        => (_app.Settings.OverlayPlacements, _app.Settings.OverlayScreen);
    protected override void StorePlacement(string screen, double[] point, double width, double height)
    {
        UserSettings settings = _app.Settings;
        // Мониторы подключают и меняют местами: ключи устройств не живут вечно,
        // поэтому таблица ограничена и при переполнении сворачивается в одну позицию.
        if (settings.OverlayPlacements.Count >= 16 && !settings.OverlayPlacements.ContainsKey(screen))
            settings.OverlayPlacements.Clear();
        settings.OverlayPlacements[screen] = point;
        settings.OverlayScreen = screen;
        settings.OverlayWidth = width;
        // Мини режим обязан оставаться крошечным и не трогает полную высоту.
        if (!_miniSized) settings.OverlayHeight = height;
    }
    /// <summary>
    /// Example with an area of 0,0 to 1920×1080 and a 320×160 window: the width cap is 1872, Left =
    /// 1920−320−24 = 1576, and Top = min(80, 1080−160) = 80.
    /// </summary>
    protected override void DefaultPlacement(Rect area)
    {
        // Старый «ровно по центру» примыкал к краю; небольшой запас сохраняет кольцо вокруг окна.
        Width = Math.Clamp(Width, MinWidth, Math.Max(MinWidth, area.Width - 48));
        Height = Math.Clamp(Height, MinHeight, Math.Max(MinHeight, area.Height - 100));
        Left = Math.Max(area.Left, area.Right - Width - 24);
        Top = Math.Max(area.Top, Math.Min(area.Top + 80, area.Bottom - Height));
    }
    /// <summary>
    /// Returns the gestures that failed to register. The message hook is added only once, however
    /// often this is called.
    /// </summary>
    public string[] RegisterHotkeys()
    {
        IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero) return [];
        if (!_hooked)
        {
            System.Windows.Interop.HwndSource.FromHwnd(handle)?.AddHook(OnMessage);
            _hooked = true;
        }
        List<string> failed = [];
        foreach ((HotkeyAction action, string gesture) in _app.HotkeyMap)
        {
            // Ids are action+1, and OnMessage subtracts 1 to recover the action.
            int id = (int)action + 1;
            // Unregistering first lets a remapped gesture replace the old binding under the same
            // id.
            Native.UnregisterHotKey(handle, id);
            // 0x4000 is MOD_NOREPEAT, so holding the key does not fire repeated hotkey messages.
            // An unparsable gesture counts as failed, just like one taken by another program.
            if (!HotkeyText.TryParse(gesture, out uint modifiers, out uint key, out _)
                || !Native.RegisterHotKey(handle, id, modifiers | 0x4000, key))
                failed.Add(gesture);
        }
        if (failed.Count > 0) _app.Report(Tr.T("Горячие клавиши заняты другой программой: ")
            + string.Join(", ", failed) + Tr.T(". Остальные работают; измените их в разделе «Клавиши и профили»."));
        _staticState = null;
        return failed.ToArray();
    }
    private IntPtr OnMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // 0x312 is WM_HOTKEY. Every other message returns with handled left unchanged.
        if (message != 0x312) return IntPtr.Zero;
        handled = true;
        switch ((HotkeyAction)(wParam.ToInt32() - 1))
        {
            case HotkeyAction.Lock: _app.SetLocked(!Locked); break;
            case HotkeyAction.Reset: _app.ResetFight(); break;
            // The same key toggles the overlay; after hiding, Refresh lets the app update.
            case HotkeyAction.Hide:
                if (IsVisible)
                {
                    Hide();
                    _app.Refresh();
                }
                else _app.ShowOverlay();
                break;
            // Only Dps switches to Hps; Hps or any other metric goes back to Dps.
            case HotkeyAction.Metric: _app.SetMetric(_app.Metric == MeterMetric.Dps ? MeterMetric.Hps : MeterMetric.Dps); break;
            case HotkeyAction.Layout:
                CycleLayout();
                break;
            case HotkeyAction.Arrange: _app.ToggleArranging(); break;
            case HotkeyAction.CubeNorth: _app.AnchorCubeCameraNorth(); break;
            case HotkeyAction.CubeCalibrate: _app.ToggleCubeCameraCalibration(); break;
        }
        return IntPtr.Zero;
    }
    private void CycleLayout()
    {
        // Авто → Боевой → Полный → Мини.
        UserSettings settings = _app.Settings;
        // The default arm catches Mini and any other value, closing the cycle back to Auto.
        settings.OverlayLayout = _app.Settings.OverlayLayout switch
        {
            OverlayLayout.Auto => OverlayLayout.Combat,
            OverlayLayout.Combat => OverlayLayout.Full,
            OverlayLayout.Full => OverlayLayout.Mini,
            _ => OverlayLayout.Auto,
        };
        _app.SaveSettings();
        _app.Refresh();
    }
    /// <summary>
    /// Compact rows are 26 px and normal rows 34 px; the pitch adds a 2 px gap, giving 28 or 36.
    /// </summary>
    private double RowHeight => _app.Settings.CompactRows ? 26 : 34;
    private double RowPitch => RowHeight + 2;
    private string HotkeyHelp => HotkeyText.Help(_app.HotkeyMap);
    private string Key(HotkeyAction action) => _app.HotkeyMap[action];
    private bool Browsing => _historyIndex >= 0 && _history is not null && _historyIndex < _history.Count;
    /// <summary>
    /// Covers both browsing a past fight here and an app running on history or replay data.
    /// </summary>
    private bool IsArchive => Browsing || _app.Mode is DataMode.History or DataMode.Replay;
    /// <summary>
    /// Builds the banner element once; UpdateCubeBanner then fills in the text and toggles
    /// visibility.
    /// </summary>
    private void AddCubeBanner()
    {
        _cubeBannerText = DarkFantasyHud.Text("", 12, DarkFantasyHud.Gold);
        _cubeBannerText.TextWrapping = TextWrapping.Wrap;
        _cubePinnedHost.Child=new Border
        {
            Child=_cubeBannerText,Background=DarkFantasyHud.RowBase,
            BorderBrush=DarkFantasyHud.Edge,
            BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(6),
            Padding=new Thickness(8),Margin=new Thickness(0,3,0,7)
        };
        UpdateCubeBanner();
    }
    /// <summary>
    /// Example: a 100 px banner with paddings totalling 19 at scale 1 needs (100+19+60)·1+10 = 189
    /// px of minimum height; a hidden banner uses 160. The result never drops below 160 or exceeds
    /// MaxHeight, and Height grows if it is now too small.
    /// </summary>
    private void EnsureCubeSpace()
    {
        if (_miniSized) return;
        double banner = _cubePinnedHost.Visibility==Visibility.Visible
            ? (_cubePinnedHost.ActualHeight+Frame.Padding.Top+Frame.Padding.Bottom+60)
                *Scale.ScaleY+10
            : 160;
        MinHeight = Math.Min(MaxHeight, Math.Max(160, banner));
        if (Height<MinHeight) Height=MinHeight;
    }
    private void UpdateCubeBanner()
    {
        TextBlock banner = _cubeBannerText;
        if (banner is null) return;
        string text = _app.CubeOverlayText;
        if (banner.Text != (text ?? "")) banner.Text = text ?? ""; // без лишних сигналов
        // A null text collapses the banner, while an empty string would keep it visible.
        _cubePinnedHost.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
        EnsureCubeSpace();
    }
    private static string SkillName(uint id) => RowSelection.SkillName(SkillNames.Value, id);
    /// <summary>
    /// Builds the participant's details window: headline stats, a profile, a DPS graph, rotation,
    /// skill table, death recaps, and a line of past attempts filled in asynchronously.
    /// </summary>
    private void Details(ParticipantTotals participant)
    {
        StackPanel panel = Ui.Stack();
        panel.Margin = new Thickness(16);
        CombatRole displayedRole = DisplayedRole(participant.Key, participant.Name,
            participant.Role, participant.Identified,
            participant.Abilities.Select(ability => ability.Key));
        TextBlock roleName = DarkFantasyHud.Text(participant.Name + " · "
            + Ui.RoleName(displayedRole), 16);
        roleName.ToolTip = ClassSource(participant.Role, displayedRole, participant.Identified);
        panel.Children.Add(roleName);
        // Zero hits gives a 0% critical rate instead of dividing by zero.
        decimal critical = participant.Hits > 0
            ? participant.CriticalHits * 100m / participant.Hits : 0;
        panel.Children.Add(DarkFantasyHud.Text(Tr.F("{0} урона · {1} DPS за бой · {2} попаданий · криты {3:0}%",
            Ui.Number(participant.Damage), Ui.Number(participant.Dps), participant.Hits, critical), 13));
        if (participant.DamageTaken > 0)
            panel.Children.Add(DarkFantasyHud.Text(
                Tr.F("Получено урона: {0}", Ui.Number(participant.DamageTaken)), 12, DarkFantasyHud.Muted));
        AddNcProfile(panel, participant.Key, participant.Name, participant.Identified);
        // A graph needs at least two timeline points; otherwise a short note is shown instead.
        if (participant.Timeline is { Count: > 1 } points)
            panel.Children.Add(Graph(points, ViewStep(participant)));
        else
            panel.Children.Add(Wrapped(
                Tr.T("Для графика DPS пока мало данных."), DarkFantasyHud.Muted));
        if (participant.Cadence is { } cadence)
        {
            // Ротация. Простои зависят от способности игрока (скорость каста, КД оружия) —
            // подписаны как наблюдение, не как ошибка. Длинная пауза — крайний случай.
            TextBlock rotation = DarkFantasyHud.Text(
                Tr.F("Ротация: {0} применений · {1:0.#} в минуту · простоев от {2:0} с: {3} ",
                    cadence.Casts, cadence.PerMinute, FightEngine.IdleGap, cadence.IdleGaps)
                + Tr.F("({0}) · самая длинная пауза {1:0.#} с", Ui.Duration(TimeSpan.FromSeconds(cadence.IdleSeconds)), cadence.LongestGap),
                12, cadence.IdleGaps > 0 ? DarkFantasyHud.Gold : DarkFantasyHud.Muted);
            rotation.TextWrapping = TextWrapping.Wrap;
            rotation.Margin = new Thickness(0, 6, 0, 0);
            rotation.ToolTip = Tr.T("Применение — удар не периодическим навыком; повтор того же навыка быстрее 1 с считается одним применением. Пауза — время между применениями.");
            panel.Children.Add(rotation);
        }
        // Share is the ability's percent of the participant's damage, and is 0 when the
        // participant has no damage.
        IEnumerable<SkillRow> rows = participant.Abilities.Select(ability => new SkillRow(
            SkillName(ability.Key),
            participant.Damage > 0 ? ability.Damage * 100 / participant.Damage : 0,
            ability.Damage,
            ability.Dps,
            ability.Hits,
            ability.Hits > 0 ? (decimal)ability.CriticalHits * 100 / ability.Hits : 0,
            ability.MaxHit, ability.Casts));
        panel.Children.Add(Table(rows,
            (Tr.T("Навык"), nameof(SkillRow.Skill), null, 170),
            (Tr.T("Доля"), nameof(SkillRow.Share), "{0:0.0}%", 60),
            (Tr.T("Урон"), nameof(SkillRow.Damage), "{0:N0}", 95),
            ("DPS", nameof(SkillRow.Dps), "{0:N0}", 75),
            (Tr.T("Удары"), nameof(SkillRow.Hits), null, 60),
            (Tr.T("Прим."), nameof(SkillRow.Casts), null, 55),
            (Tr.T("Криты"), nameof(SkillRow.Critical), "{0:0}%", 55),
            (Tr.T("Макс."), nameof(SkillRow.MaxHit), "{0:N0}", 85)));
        if (participant.Rotation is { Count: > 0 } rotationRows)
            panel.Children.Add(Rotation(rotationRows));
        if (participant.DeathRecaps is { Count: > 0 } recaps)
            panel.Children.Add(DeathRecaps(recaps));
        // Практика, а не цифра: какой была прошлая попытка и ближе ли эта к рекорду.
        TextBlock attempts = Wrapped(
            Tr.T("Прошлые попытки на эту цель: загрузка истории…"), DarkFantasyHud.Muted);
        // The attempts line is shown only for an identified participant in a view that has a
        // target. It starts as a loading text and is replaced once history has loaded.
        if (CurrentView() is { Target: { } attemptTarget } current && participant.Identified)
        {
            panel.Children.Add(attempts);
            // Not awaited, so the window opens at once and the TextBlock is updated when loading
            // finishes.
            _ = ShowAttemptsAsync(attempts, current, attemptTarget, participant.Name);
        }
        ShowDetails(Tr.T("Навыки · ") + participant.Name, panel, 715);
    }
    private static UIElement DeathRecaps(IReadOnlyList<DeathRecap> recaps)
    {
        StackPanel stack = new()
        {
            Margin = new Thickness(0, 10, 0, 0)
        };
        stack.Children.Add(DarkFantasyHud.Text(
            Tr.F("Смерти · {0} · последние удары за 10 секунд до смерти",
                recaps.Count), 12, DarkFantasyHud.Gold));
        foreach (DeathRecap recap in recaps)
        {
            // Max over the hits is reached only in the non-empty branch, so an empty recap never
            // calls it.
            stack.Children.Add(DarkFantasyHud.Text($"✝ {Ui.Duration(TimeSpan.FromSeconds(recap.At))}" + Tr.T(" боя")
                + (recap.Hits.Count == 0 ? Tr.T(" · ударов перед смертью не записано")
                    : Tr.F(" · {0} урона за последние {1:0.#} с",
                        Ui.Number(recap.Hits.Sum(hit => (decimal)hit.Amount)),
                        recap.Hits.Max(hit => hit.Before))), 12));
            foreach (RecapHit hit in recap.Hits)
                stack.Children.Add(DarkFantasyHud.Text(
                    Tr.F("   −{0:0.0} с · {1} · {2} · {3}", hit.Before, hit.Source,
                        SkillName(hit.Ability), Ui.Number(hit.Amount))
                    + (hit.Critical ? Tr.T(" крит") : ""), 11, DarkFantasyHud.Muted));
        }
        return stack;
    }
    /// <summary>
    /// Fills one line comparing this fight with earlier attempts on the same target by the same
    /// player. A null history load results in an "unavailable" message.
    /// </summary>
    private async Task ShowAttemptsAsync(TextBlock line, CombatView current,
        KnownTarget target, string player)
    {
        IReadOnlyList<CombatView> fights = await LoadFightsAsync();
        if (fights is null) { line.Text = Tr.T("Прошлые попытки: история недоступна."); return; }
        IReadOnlyList<Attempt> attempts = RowSelection.Attempts(current, fights, player);
        Attempt[] previous = attempts.Where(attempt => !attempt.Current).ToArray();
        if (previous.Length == 0)
        {
            line.Text = Tr.F("Прошлых попыток на «{0}» с этим игроком в истории нет.",
                target.Name);
            return;
        }
        // The record is the highest DPS among past attempts only; the current fight is excluded.
        Attempt best = previous.MaxBy(attempt => attempt.Dps);
        Attempt now = attempts.FirstOrDefault(attempt => attempt.Current);
        // The percent of record is shown only when a current attempt exists and the record is
        // positive. For example, 1500 now against 2000 gives 75%. The trend lists the last 8
        // attempts, with the current one marked.
        line.Text = Tr.F("Прошлые попытки на «{0}»: {1} · рекорд {2} DPS ({3:dd.MM})",
                target.Name, previous.Length, RowSelection.Short(best.Dps),
                best.Started?.ToLocalTime())
            + (now is null || best.Dps <= 0 ? "" : Tr.F(" · сейчас {0} — {1:0}% рекорда",
                RowSelection.Short(now.Dps), now.Dps * 100 / best.Dps))
            + Tr.T("\nТренд: ")
            + string.Join(" → ", attempts.TakeLast(8).Select(attempt =>
                RowSelection.Short(attempt.Dps) + (attempt.Current ? Tr.T(" (сейчас)") : "")));
        // Gold means the current fight has matched or beaten the record.
        line.Foreground = now is not null && now.Dps >= best.Dps
            ? DarkFantasyHud.Gold : DarkFantasyHud.Muted;
    }
    /// <summary>
    /// Uses the browsed history fight if there is one, otherwise the live view. It falls back to a
    /// step of 1 when the participant is not in that view or the step is not positive.
    /// </summary>
    private double ViewStep(ParticipantTotals participant)
    {
        CombatView view = Browsing ? _history[_historyIndex] : _app.View;
        return view.Participants.Any(row => row.Key == participant.Key)
            && view.TimelineStep > 0 ? view.TimelineStep : 1;
    }
}
