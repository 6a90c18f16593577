/*
 * Defines the display records behind the panel's lists and combo boxes, the per-rule calendar
 * editor, and the main part of the control panel window: its shared fields, its constructor and
 * the settings handlers of several pages. The constructor builds every button and page, assembles
 * the navigation rail and the header, fills the adapter list and history, records the initial boss
 * draft, and only then subscribes to the app's Changed event so that Update repaints from app
 * state. Most handlers write straight into the app's Settings and then save, and some also refresh
 * the overlay. The _sync flag is shared state that keeps handlers from saving while controls are
 * being filled from that state.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BelleVio.Own.App;

/// <summary>One server of the boss feed in the server list.</summary>
internal sealed record ServerOption(string Key, string Label);

internal sealed record BossOption(BossReminderRule Rule)
{
    /// <summary>
    /// The list boxes built by List use DisplayMemberPath "Label", so this string is what the boss
    /// list shows. For a rule named X with NpcId 123 and RespawnMinutes 60 it reads "X · NPC 123 ·
    /// 60 мин" (with the translated unit), and the translated "выключено" suffix is appended only
    /// when the rule is disabled.
    /// </summary>
    public string Label => Rule.Name + " · NPC " + Rule.NpcId + " · " + Rule.RespawnMinutes + Tr.T(" мин") + (Rule.Enabled ? "" : Tr.T(" · выключено"));
}

internal sealed record HistoryOption(CombatView View, string Target)
{
    /// <summary>
    /// The start time is converted to local time and shown as day.month hours:minutes, or as the
    /// translated "без даты" when Started is null. The duration and the shortened DPS come from
    /// shared formatting helpers.
    /// </summary>
    public string Label => (View.Started?.ToLocalTime().ToString("dd.MM HH:mm") ?? Tr.T("без даты")) + " · " + Target + " · "
        + Ui.Duration(View.Elapsed) + " · DPS " + RowSelection.Short(View.Dps);
}

internal sealed record MonsterOption(LootMonster Monster)
{
    public string Label => Monster.Name + Tr.T(" · ур. ") + Monster.Level + " · NPC " + Monster.Id;
}

internal sealed record DropOption(LootDrop Drop)
{
    public string Label => Drop.Name + " · " + RowSelection.Rarity(Drop.Rarity).Label + " · " + Overlay.Chance(Drop);
}

/// <summary>The controls of one calendar rule; Initial is what was last loaded or saved, so a difference is an unsaved draft.</summary>
internal sealed class CalendarEditor(string key, CheckBox enabled, TextBox? times)
{
    public string Key { get; } = key;
    public CheckBox Enabled { get; } = enabled;
    /// <summary>
    /// The reminder lead value is the constant "5" both here and in Read, so a draft can differ
    /// from Initial only by the enabled box or the times text. A null times box reads as an empty
    /// string on both sides.
    /// </summary>
    public CalendarReminderDraft Initial { get; set; } = new(enabled.IsChecked == true, "5", times?.Text ?? "");

    public CalendarReminderDraft Read() => new(Enabled.IsChecked == true, "5", times?.Text ?? "");
}

public sealed partial class ControlPanel : Window
{
    /// <summary>
    /// This is the dot colour for the playing state in UpdateCharacter, used by both the card dot
    /// and the quick-status dot.
    /// </summary>
    private static readonly Brush Playing = Ui.Healing;
    private readonly App _app;
    /// <summary>
    /// _sync suppresses handler writes while controls are filled from app state. _closed is set
    /// when the window closes so that a pending recording stop opens no folder. _refreshingAdapters
    /// keeps programmatic adapter selections from being saved.
    /// </summary>
    private bool _sync, _closed, _refreshingAdapters, _updatingBossFeed, _historyLoading, _wasCapturing;
    /// <summary>
    /// This starts as null, and a null nullable tuple never equals a real tuple, so the first
    /// UpdateCharacter call always builds the portrait.
    /// </summary>
    private (CombatRole Role, string? Name)? _shownPortrait;
    private LootProfile? _shownLoot;
    private BossReminderRule[] _shownBossRules = [];
    private BossReminderDraft _bossDraftInitial;
    private readonly List<Button> _navigation = [];
    private readonly List<CalendarEditor> _calendarEditors = [];
    private readonly List<(CalendarEditor Editor, TextBlock Notice)> _automaticBossEditors = [];
    private readonly ContentControl _pageHost = new();
    private readonly TextBlock _pageTitle = Ui.Text("", 22), _quickStatus = Ui.Text("", 12, Ui.Muted);
    private readonly TextBlock _mode = Ui.Text("", 12, Ui.Muted), _headline = Ui.Text("", 22), _detail = Wrap(""),
        _historyNotice = Wrap(""), _status = Wrap(""), _ncProfileNotice = Wrap(""), _adapterNotice = Wrap(""),
        _replayProgress = Wrap(""), _performance = Wrap(""), _limitTarget = Wrap(""), _data = Wrap(""),
        _reminderSummary = Wrap(""), _reminderNotice = Wrap(""), _fieldBossNotice = Wrap(""), _fieldBossNext = Wrap(""),
        _bossEstimate = Wrap(""), _historyLoadNotice = Wrap(""), _localNotesLabel = Wrap(""), _latestNotesLabel = Wrap(""),
        _interactionNotice = Ui.Text("", 12, Ui.Ink), _characterName = Ui.Text("", 14), _characterServer = Ui.Text("", 12, Ui.Muted),
        _characterStatus = Ui.Text("", 11, Ui.Muted), _characterInitial = Ui.Text("", 16, Ui.Ink);
    private readonly Ellipse _quickDot = Dot(10), _characterDot = Dot(10), _characterPortrait = Dot(44);
    private readonly Border _interactionStrip = new() { Background = Ui.Surface, Padding = new(12, 6, 12, 6), CornerRadius = new(6) };
    private readonly Border _characterCard = new() { Padding = new(10), CornerRadius = new(10), Cursor = Cursors.Hand, Margin = new(0, 0, 0, 14) };
    private Border? _euBossSection;
    /// <summary>
    /// Both fields are assigned in the constructor before any page code reads them.
    /// </summary>
    private UIElement _overview = null!, _itemObservation = null!;
    private readonly StackPanel _keysPage = Page(""), _fightPage = Page(""), _reminders = new();
    private readonly CheckBox _autoCapture = Check(Tr.T("Подключаться к игре автоматически")),
        _ncProfiles = Check(Tr.T("Профили персонажей NC · класс, CP и GS")), _record = Check(Tr.T("Записывать пакеты этого измерения")),
        _show = Check(Tr.T("Показывать оверлей")), _lock = Check(Tr.T("Клики проходят в игру (блокировка)")),
        _fieldBossAlerts = Check(Tr.T("Уведомлять о полевых боссах")), _bossEnabled = Check(Tr.T("Уведомлять")),
        _autoUpdate = Check(Tr.T("Обновлять автоматически после выхода из игры"));
    private readonly TextBox _region = Ui.Input(), _clientVersion = Ui.Input(), _observedDamage = Ui.Input("", 140),
        _observedItem = Ui.Input(), _observedQuantity = Ui.Input("", 80), _limitMinutes = Ui.Input("", 110),
        _bossNpc = Ui.Input("", 110), _bossName = Ui.Input("", 220), _bossInterval = Ui.Input("", 110),
        _localNotes = NotesBox(), _latestNotes = NotesBox();
    /// <summary>
    /// The adapter combo box shows each CaptureAdapter's Description, while RefreshAdapters matches
    /// entries by Name.
    /// </summary>
    private readonly ComboBox _adapters = new() { Width = 420, HorizontalAlignment = HorizontalAlignment.Left, DisplayMemberPath = nameof(Network.CaptureAdapter.Description) },
        _captureAction = new() { Width = 240 }, _bossServer = new() { Width = 320, DisplayMemberPath = nameof(ServerOption.Label) };
    private readonly ListBox _monsters = List(180), _drops = List(200), _bosses = List(140), _history = List(320);
    private readonly UpdateCard _updateCard = new(), _overviewUpdate = new();
    /// <summary>
    /// These readonly buttons are created in the constructor because their actions refer to
    /// instance methods and to _app.
    /// </summary>
    private readonly Button _primary, _quickCapture, _saveFight, _refreshAdapters, _checkCapture, _pcap, _replay, _demo,
        _pauseReplay, _finishReplay, _startRecording, _stopRecording, _markCapture, _checkUpdates, _installUpdate;
    private Button? _refreshHistory;
    private readonly TextBlock _cubeStatus = Wrap(""), _cubeDiscovery = Wrap(""), _cubeCamera = Wrap(""),
        _commentaryState = Wrap(""), _commentaryLast = Wrap(""), _commentaryDecisions = Wrap("");

    public ControlPanel(App app)
    {
        _app = app;
        Title = "BelleVio · " + Tr.T("Управление");
        Width = 1080;
        Height = 760;
        MinWidth = 760;
        MinHeight = 480;
        Background = Ui.Canvas;
        Foreground = Ui.Ink;
        Resources.MergedDictionaries.Add(Ui.Theme);
        // The primary button and the quick header button run the same toggle, and Navigate hides
        // the quick one on the overview page.
        _primary = Primary(Tr.T("Начать измерение"), ToggleCapture);
        _quickCapture = Button(Tr.T("Начать измерение"), ToggleCapture);
        _saveFight = Button(Tr.T("Сохранить снимок боя"), _app.SaveFight);
        _refreshAdapters = Button(Tr.T("Обновить список"), RefreshAdapters);
        // The check runs without being awaited, and the app reports its own outcome, as with the
        // other fire-and-forget buttons below.
        _checkCapture = Button(Tr.T("Проверить захват"), () => _ = _app.CheckCaptureAsync());
        _pcap = Button(Tr.T("Открыть запись PCAP"), OpenPcap);
        _replay = Button(Tr.T("Открыть JSONL событий"), OpenReplay);
        _demo = Button(Tr.T("Демонстрация"), _app.Demo);
        _pauseReplay = Button(Tr.T("Пауза"), _app.ToggleReplayPause);
        _finishReplay = Button(Tr.T("Завершить воспроизведение"), _app.FinishReplay);
        _startRecording = Button(Tr.T("Начать запись"), () => _ = _app.StartRecordingAsync());
        _stopRecording = Button(Tr.T("Остановить и открыть запись"), () => _ = StopAndOpenRecordingAsync());
        _markCapture = Button(Tr.T("Поставить отметку"), MarkCapture);
        _checkUpdates = Button(Tr.T("Проверить обновления"), () => _ = _app.CheckUpdatesAsync());
        _installUpdate = Primary(Tr.T("Обновить"), () => _ = _app.InstallUpdateAsync());
        _itemObservation = Flow(Field(Tr.T("Предмет"), _observedItem), Field(Tr.T("Количество"), _observedQuantity));
        _characterCard.Child = CharacterCard();
        // Clicking anywhere on the character card opens the character editor.
        _characterCard.MouseLeftButtonUp += (_, _) => EditCharacter();
        _interactionStrip.Child = _interactionNotice;

        // The appearance page also fills the fight and keys pages, so it is built before them.
        _overview = OverviewPage();
        // The order of this array is the order of the rail, and its first entry is the page shown
        // at startup.
        var sections = new (string Glyph, string Title, UIElement Page)[]
        {
            ("⌂", Tr.T("Обзор"), _overview), ("◐", Tr.T("Оформление"), AppearancePage()), ("⚔", Tr.T("Бой"), _fightPage),
            ("⌨", Tr.T("Клавиши и профили"), _keysPage), ("◆", Tr.T("Добыча"), LootPage()), ("⏰", Tr.T("События"), ReminderPage()),
            ("▣", Tr.T("Кубы"), CubesPage()), ("✦", Tr.T("Комментатор"), CommentatorPage()), ("☰", Tr.T("История"), HistoryPage()),
            ("⟳", Tr.T("Обновления"), AboutPage()),
        };
        var rail = new StackPanel { Margin = new(14) };
        var brand = Ui.Text("BELLEVIO", 16, Ui.Gold);
        brand.Margin = new(4, 4, 0, 16);
        rail.Children.Add(brand);
        rail.Children.Add(_characterCard);
        foreach (var (glyph, title, page) in sections)
        {
            // The variable is declared before the call so the click lambda can capture it. The
            // lambda runs only on a click, after the assignment, so item! is never null there.
            Button? item = null;
            item = NavigationButton(glyph, title, () => Navigate(item!, title, page));
            // ShowSection finds a button by comparing this tag to a title with an ordinal
            // comparison, so the tag has to be the same translated title.
            item.Tag = title;
            _navigation.Add(item);
            rail.Children.Add(item);
        }
        var header = new DockPanel { Margin = new(24, 18, 24, 8) };
        var quick = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _quickDot.Margin = new(0, 0, 8, 0);
        quick.Children.Add(_quickDot);
        quick.Children.Add(_quickStatus);
        quick.Children.Add(_quickCapture);
        _quickStatus.Margin = new(0, 0, 12, 0);
        // The quick status is docked right before the title is added. The DockPanel's last child,
        // the title, then takes the remaining width.
        DockPanel.SetDock(quick, Dock.Right);
        header.Children.Add(quick);
        header.Children.Add(_pageTitle);
        var body = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        body.Children.Add(header);
        _interactionStrip.Margin = new(24, 0, 24, 8);
        DockPanel.SetDock(_interactionStrip, Dock.Top);
        body.Children.Add(_interactionStrip);
        _pageHost.Margin = new(24, 8, 24, 24);
        // The scroll viewer is the last child of the body, so it fills the space below the header
        // and the interaction strip.
        body.Children.Add(new ScrollViewer { Content = _pageHost, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var root = new Grid();
        // The rail keeps a fixed width of 250 and the page area takes all the remaining width.
        root.ColumnDefinitions.Add(new() { Width = new(250) });
        root.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        root.Children.Add(new Border { Background = Ui.Rail, Child = new ScrollViewer { Content = rail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        Grid.SetColumn(body, 1);
        root.Children.Add(body);
        Content = root;

        // The adapter list, the history and the boss draft baseline are prepared before the
        // Changed subscription, so the first Update finds them filled.
        RefreshAdapters();
        RefreshHistory();
        _bossDraftInitial = ReadBossDraft();
        _app.Changed += Update;
        // _closed is set first so an in-flight StopAndOpenRecordingAsync sees it after its await.
        // The handler is removed so the app no longer calls Update on a closed window.
        Closed += (_, _) =>
        {
            _closed = true;
            CaptureReminderDrafts();
            _app.Changed -= Update;
        };
        // The overview is selected explicitly, and then one Update fills all the bound texts
        // before any Changed event arrives.
        Navigate(_navigation[0], sections[0].Title, _overview);
        Update();
    }

    private void ToggleCapture()
    {
        // The "record packets" box is read only when a capture starts, so changing it during a
        // capture has no effect until the next start.
        if (_app.IsCapturing) _app.StopCapture();
        else _ = _app.StartCaptureAsync(_record.IsChecked == true);
    }

    private UIElement CharacterCard()
    {
        var portrait = new Grid { Width = 44, Height = 44, Margin = new(0, 0, 10, 0) };
        portrait.Children.Add(_characterPortrait);
        _characterInitial.HorizontalAlignment = HorizontalAlignment.Center;
        portrait.Children.Add(_characterInitial);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var line = new StackPanel { Orientation = Orientation.Horizontal };
        _characterDot.Margin = new(0, 0, 6, 0);
        line.Children.Add(_characterDot);
        line.Children.Add(_characterName);
        text.Children.Add(line);
        text.Children.Add(_characterServer);
        text.Children.Add(_characterStatus);
        return new StackPanel { Orientation = Orientation.Horizontal, Children = { portrait, text } };
    }

    private static Ellipse Dot(double size) => new() { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center, Fill = Ui.LineBrush };

    /// <summary>A navigation label: the glyph, then the title.</summary>
    private static object IconLabel(string glyph, string title)
    {
        var icon = Ui.Text(glyph, 15, null);
        icon.Width = 26;
        // The glyphs are symbol characters, so a symbol font is set to render them.
        icon.FontFamily = new FontFamily("Segoe UI Symbol");
        return new StackPanel { Orientation = Orientation.Horizontal, Children = { icon, Ui.Text(title, 13, null) } };
    }

    private void TrySave()
    {
        // Handlers that call this while the window is copying state into the controls do not save.
        if (!_sync) _app.SaveSettings();
    }

    private void SetColumn(OverlayColumns flag, bool on)
    {
        // The columns are bit flags. With A|B set, SetColumn(B, false) leaves A, and SetColumn(C,
        // true) gives A|B|C.
        _app.Settings.OverlayColumns = on ? _app.Settings.OverlayColumns | flag : _app.Settings.OverlayColumns & ~flag;
        _app.SaveSettings();
        _app.Refresh();
    }

    private void ThemeChanged(object sender, SelectionChangedEventArgs e)
    {
        // A selection index of -1 means nothing is selected and is ignored. Any other index is
        // used directly on PanelPalette.All, so the combo items have to follow that list's order.
        if (sender is not ComboBox { SelectedIndex: >= 0 } box) return;
        var palette = PanelPalette.All[box.SelectedIndex];
        Ui.ApplyPalette(palette);
        _app.Settings.PanelTheme = palette.Id;
        _app.SaveSettings();
    }

    /// <summary>The language is read once at start, so the choice takes effect after a restart.</summary>
    private void LanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox box) return;
        // Index 1 maps to "ru" and index 2 to "en". Index 0, and any other value, stores an empty
        // string.
        _app.Settings.Language = box.SelectedIndex switch { 1 => "ru", 2 => "en", _ => "" };
        // The restart notice is shown only when SaveSettings reports success.
        if (_app.SaveSettings()) _app.Report(Tr.T("Язык интерфейса сменится после перезапуска BelleVio."));
    }

    private void LimitSet()
    {
        // Limits are keyed by the target's NPC id formatted with the invariant culture, so NpcId
        // 12345 is stored under "12345" on every locale.
        if (_app.View.Target is not { } target) { _app.Report(Tr.T("Текущей цели нет.")); return; }
        // A null result from ParseLimit means the text was rejected, and the format and range hint
        // is shown instead of saving.
        if (RowSelection.ParseLimit(_limitMinutes.Text) is not { } seconds)
        {
            _app.Report(Tr.T("Лимит — от 10 секунд до 2 часов: минуты (8,5) или м:сс (8:30)."));
            return;
        }
        _app.Settings.BossTimeLimits[target.NpcId.ToString(CultureInfo.InvariantCulture)] = seconds;
        _app.SaveSettings();
        _app.Refresh();
    }

    private void LimitClear()
    {
        if (_app.View.Target is not { } target) { _app.Report(Tr.T("Текущей цели нет.")); return; }
        // Removing a key that is not present changes nothing, but the settings are still saved and
        // the overlay refreshed.
        _app.Settings.BossTimeLimits.Remove(target.NpcId.ToString(CultureInfo.InvariantCulture));
        _app.SaveSettings();
        _app.Refresh();
    }

    private void MarkCapture()
    {
        // An empty label is sent when nothing is selected in the event list.
        var label = _captureAction.SelectedItem as string ?? "";
        // An item is sent only while the item field is visible, which happens only for the
        // item-received event, and only when its trimmed text is not empty.
        var item = _itemObservation.Visibility == Visibility.Visible && _observedItem.Text.Trim().Length > 0 ? _observedItem.Text.Trim() : null;
        // Text that does not parse as a long becomes null, so "abc" sends no damage. The quantity
        // is parsed only when an item is present, so an item-less mark never carries a quantity.
        _app.MarkCapture(label, long.TryParse(_observedDamage.Text.Trim(), out var damage) ? damage : null, item,
            item is not null && long.TryParse(_observedQuantity.Text.Trim(), out var quantity) ? quantity : null);
    }

    private UIElement CubesPage()
    {
        var page = Page(Tr.T("Кубы ищутся во время измерения по сообщениям игры. Найденный куб показывается уведомлением, баннером оверлея и указателем."));
        page.Children.Add(_cubeStatus);
        page.Children.Add(_cubeDiscovery);
        page.Children.Add(Flow(Button(Tr.T("Проверить уведомление"), _app.PreviewCubeNotice),
            Button(Tr.T("Вернуть указатель на место"), _app.ResetCubeGuidePosition)));
        page.Children.Add(Section(Tr.T("Стрелка по камере"), new StackPanel
        {
            Children =
            {
                _cubeCamera,
                Flow(Button(Tr.T("Камера на север"), _app.AnchorCubeCameraNorth),
                    Button(Tr.T("Калибровка поворота"), _app.ToggleCubeCameraCalibration)),
            }
        }));
        return page;
    }

    private void UpdateCubes()
    {
        _cubeStatus.Text = _app.CubeSearchStatus;
        _cubeDiscovery.Text = _app.LastCubeDiscoveryText ?? Tr.T("Кубы в этом сеансе ещё не найдены.");
        // The navigation status, when the app has one, is added on its own line under the camera
        // help.
        _cubeCamera.Text = _app.CubeCameraHelp + (_app.CubeNavigationStatus is { } status ? "\n" + status : "");
    }

    private UIElement CommentatorPage()
    {
        var page = Page(Tr.T("Комментатор отмечает заметные моменты боя: победы, рекорды, рост и спад вашего вклада. Сравнение идёт только с вашими прошлыми попытками."));
        var options = new StackPanel();
        var enabled = Check(Tr.T("Комментировать бои"));
        enabled.IsChecked = _app.Settings.BossCommentary;
        // The enabled box saves and refreshes at once, unlike the sound and comparison boxes
        // below, which only save.
        enabled.Click += (_, _) => { _app.Settings.BossCommentary = enabled.IsChecked == true; _app.SaveSettings(); _app.Refresh(); };
        options.Children.Add(enabled);
        options.Children.Add(Choice(Tr.T("Характер"), [Tr.T("Поддержка"), Tr.T("Подколы"), Tr.T("Без фильтра")],
            (int)_app.Settings.CommentaryTone, index => _app.Settings.CommentaryTone = (CommentaryTone)index));
        options.Children.Add(Choice(Tr.T("Частота"), [Tr.T("Редко"), Tr.T("Обычно"), Tr.T("Часто")],
            (int)_app.Settings.CommentaryFrequency, index => _app.Settings.CommentaryFrequency = (CommentaryFrequency)index));
        options.Children.Add(Choice(Tr.T("Ваша роль"), [Tr.T("Определять по бою"), Tr.T("Урон"), Tr.T("Лечение"), Tr.T("Смешанная"), Tr.T("Танк")],
            (int)_app.Settings.CommentaryDutyPreference, index => _app.Settings.CommentaryDutyPreference = (CommentaryDuty)index));
        // Each entry pairs a label with a getter and a setter, so one loop builds a checkbox that
        // starts from the setting and writes it back on every click.
        foreach (var (text, get, set) in new (string, Func<bool>, Action<bool>)[]
        {
            (Tr.T("Звук реплик"), () => _app.Settings.CommentarySound, on => _app.Settings.CommentarySound = on),
            (Tr.T("Реакции на паузы в ваших действиях"), () => _app.Settings.CommentaryPauseReactions, on => _app.Settings.CommentaryPauseReactions = on),
            (Tr.T("Сравнение хода боя с прошлыми попытками"), () => _app.Settings.CommentaryLiveComparison, on => _app.Settings.CommentaryLiveComparison = on),
        })
        {
            var box = Check(text);
            box.IsChecked = get();
            box.Click += (_, _) => { set(box.IsChecked == true); _app.SaveSettings(); };
            options.Children.Add(box);
        }
        page.Children.Add(Section(Tr.T("Настройки"), options));
        page.Children.Add(Flow(Button(Tr.T("Показать пример реплики"), _app.PreviewCommentary)));
        page.Children.Add(_commentaryState);
        page.Children.Add(_commentaryLast);
        page.Children.Add(Section(Tr.T("Последние решения"), _commentaryDecisions));
        return page;

        // The selected index is cast straight to the enum, so the items have to be listed in the
        // enum's value order. SelectedIndex is set in the initializer before the handler is
        // attached, so filling the box does not save.
        UIElement Choice(string label, string[] items, int selected, Action<int> set)
        {
            var box = new ComboBox { ItemsSource = items, SelectedIndex = selected, Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
            // An index of -1 appears when the selection is cleared, and it is skipped so that no
            // invalid enum value is stored.
            box.SelectionChanged += (_, _) => { if (box.SelectedIndex >= 0) { set(box.SelectedIndex); _app.SaveSettings(); } };
            return Field(label, box);
        }
    }

    private void UpdateCommentator()
    {
        // The state text is translated and followed by the count of bosses the commentator knows.
        _commentaryState.Text = Tr.T(_app.CommentaryState) + Tr.F(" Известных боссов: {0}.", _app.CommentaryBossCount);
        _commentaryLast.Text = _app.LastCommentaryText ?? "";
        // Only the first eight decisions the app returns are shown, one per line, each with its
        // local time, target, outcome and explanation.
        _commentaryDecisions.Text = string.Join("\n", _app.RecentCommentaryDecisions.Take(8).Select(decision =>
            $"{decision.At.ToLocalTime():HH:mm:ss} · {decision.Target} · {Tr.T(decision.Outcome)} · {Tr.T(decision.Explanation)}"));
    }
}
