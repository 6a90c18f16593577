/*
 * Draws the meter part of the overlay window. Render resolves the layout, drops the row bindings
 * on a new fight or on a change of metric, columns, compact rows or archive view, and rebuilds the
 * static elements only when its snapshot of their inputs differs from the previous frame; rows,
 * live texts, healing and fade are refreshed on every call. RenderRows keeps one binding per
 * participant key in _participants, lays the row panel out again only when the ranked key order
 * changes, and offsets each row by its BarMotion so it slides to its new index. The details
 * helpers build their content into one reused window placed beside the overlay.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BelleVio.Own.App;

public sealed partial class Overlay : HudWindow
{
    /// <summary>
    /// Holds the participant row buttons; each static rebuild empties it and adds it back under the
    /// column header, and RenderRows refills it.
    /// </summary>
    private readonly StackPanel _rows = new();
    /// <summary>
    /// The placeholder RenderRows puts into the empty row panel when nothing is ranked.
    /// </summary>
    private readonly TextBlock _waiting = DarkFantasyHud.Text("", 12, DarkFantasyHud.Muted);

    /// <summary>
    /// Rebuilds the static part only when what it shows changes (layout, metric, columns, lock,
    /// history, target, loot, timers, widgets), then updates the rows and live texts of every frame.
    /// "Auto" shows the combat layout during a fight and the full one outside it; a collapsed meter
    /// keeps only its header and totals.
    /// </summary>
    private void Render()
    {
        // A fight counts as live only while it has activity, has no finish time and no archived
        // fight is being viewed.
        var view = CurrentView();
        var combat = view.HasActivity && view.Finished is null && !IsArchive;
        _inFight = combat;
        // Auto resolves to Combat or Full on every frame, so Auto never produces the Mini layout;
        // any other setting is used as it stands.
        var layout = _app.Settings.OverlayLayout is OverlayLayout.Auto
            ? combat ? OverlayLayout.Combat : OverlayLayout.Full
            : _app.Settings.OverlayLayout;
        ApplyMini(layout == OverlayLayout.Mini);
        // A new fight starts the rows, their bars and their slides afresh.
        if (view.Started != _fightStart)
        {
            _fightStart = view.Started;
            ClearRows();
            _barMotions.Clear();
            _rowMotions.Clear();
        }
        // The metric, the column set, the compact flag and the archive flag shape every row, so a
        // change in any of them rebuilds the columns and drops the bindings; the key is also part
        // of the state below, so the static part rebuilds too.
        var layoutKey = string.Join("|", _app.Metric, _app.Settings.OverlayColumns, _app.Settings.CompactRows, IsArchive);
        if (!Equals(layoutKey, _layoutKey))
        {
            _layoutKey = layoutKey;
            _columns = Columns();
            ClearRows();
        }
        var full = layout == OverlayLayout.Full;
        var collapsed = _app.Settings.MeterCollapsed;
        // Timer identities are computed only when the Full layout lists the timers itself;
        // otherwise the list is empty and timer changes cause no rebuild.
        var timers = full && _app.TimersWidget?.Enabled != true ? TimerIdentities() : [];
        // Compared element by element through SequenceEqual with each value's Equals, so an entry
        // without value equality compares by reference; the order of entries must stay the same
        // from frame to frame.
        object[] state =
        [
            layout, combat, collapsed, layoutKey, Locked, Arranging, _historyIndex, _app.Mode, _app.FocusTarget,
            view.Target?.Key ?? 0, view.HasActivity, _app.Loot ?? (object)"", _app.LootVariants.Count, _app.LootCaption,
            _app.Settings.TimersExpanded, _app.Settings.HideTimersInCombat, _app.ShowEuBossCalendar, _app.LastAlert,
            _app.TargetWidget?.Enabled == true, _app.TimersWidget?.Enabled == true, _app.LootWidget?.Enabled == true,
            _app.Settings.DiscordWebhook.Length > 0, HotkeyHelp, Tr.Language, _app.Settings.BackgroundAlpha, _app.Settings.OverlayScale,
        ];
        // On the first frame _staticState is null, which forces the first build.
        if (_staticState is null || !_staticState.SequenceEqual(state) || !_timerIdentity.SequenceEqual(timers))
        {
            _staticState = state;
            _timerIdentity = timers;
            // The saved or profile look reaches the meter as it reaches the widgets.
            SetLook(_app.Settings.BackgroundAlpha, _app.Settings.OverlayScale);
            _content.Children.Clear();
            _chrome.Clear();
            _timers.Clear();
            _timerDetails.Clear();
            _rows.Children.Clear();
            _rowIdentity = [];
            _sink = _content;
            // Mini builds only its bar; the other layouts add header and summary, and the
            // telemetry, column header and rows only when not collapsed.
            if (layout == OverlayLayout.Mini) AddMini();
            else
            {
                AddHeader(combat);
                if (!collapsed) AddTelemetry();
                AddSummary(view, view.Participants.Count);
                if (!collapsed)
                {
                    _content.Children.Add(ColumnHeader());
                    _content.Children.Add(_rows);
                    // The target section appears once there is a target or any activity, unless
                    // the target widget shows it instead; loot and timers likewise appear only in
                    // Full with their widgets off.
                    if ((view.Target is not null || view.HasActivity) && _app.TargetWidget?.Enabled != true)
                        AddTarget(view);
                    if (full && _app.LootWidget?.Enabled != true)
                    {
                        _content.Children.Add(Separator());
                        AddLoot();
                    }
                    if (full && _app.TimersWidget?.Enabled != true) AddTimers();
                }
            }
            // The cube banner is added in every layout, after the rest of the static part.
            AddCubeBanner();
            RenderParts(view, combat);
            UpdateChrome();
        }
        // Ranking runs on every frame, even in Mini or collapsed, because the live text needs the
        // visible count.
        var ranked = RowSelection.Visible(RowSelection.Project(view, _app.Metric));
        if (layout != OverlayLayout.Mini && !collapsed) RenderRows(view, ranked);
        UpdateLiveText(view, ranked.Count);
        RenderHealing(view);
        UpdateFade();
    }

    /// <summary>The timers the full layout lists; a change in them rebuilds the static part.</summary>
    private TimerIdentity[] TimerIdentities()
    {
        var now = DateTimeOffset.UtcNow;
        var feed = _app.FieldBossSnapshot;
        return
        [
            .. _app.Upcoming().Select(item => new TimerIdentity(item.Rule.IsBoss ? "calendar-boss" : "event", item.Rule.Key + item.Rule.Enabled, item.At)),
            .. _app.UpcomingFieldBosses(now).Select(boss => new TimerIdentity("field", boss.Key + boss.State, boss.ExpectedAt,
                feed is not null && BossFeedAlerts.IsObservationFresh(feed, boss, now))),
            .. _app.UpcomingBosses().Select(boss => new TimerIdentity("own", boss.Rule.NpcId.ToString(), boss.RespawnsAt)),
        ];
    }

    /// <summary>
    /// Keeps one binding per participant; when the order changes the rows are laid out anew and
    /// each slides from its old place to the new one. The own row is pinned below the list when
    /// it is scrolled out of view.
    /// </summary>
    private void RenderRows(CombatView view, IReadOnlyList<RankedParticipant> ranked)
    {
        // Healing totals are matched only under the HPS metric; when no healer entry matches,
        // FirstOrDefault yields null and the null-forgiving operator passes that null into
        // RowPresentation.
        var healers = _app.Metric == MeterMetric.Hps ? view.Healing?.Participants : null;
        // The largest damage among the ranked rows, or zero when none are ranked; every row update
        // below receives it.
        var leader = ranked.Count > 0 ? ranked.Max(row => row.Participant.Damage) : 0m;
        // A reloaded catalogue may hold other icons under the same paths.
        if (!ReferenceEquals(_imageCatalog, _app.Catalog))
        {
            _imageCatalog = _app.Catalog;
            Ui.ClearImageCache();
        }
        // One identity per ranked row; only its keys decide below whether the rows are laid out
        // again.
        var identity = new RowIdentity[ranked.Count];
        for (var index = 0; index < ranked.Count; index++)
        {
            var row = ranked[index];
            var person = row.Participant;
            var role = DisplayedRole(person.Key, person.Name, person.Role, person.Identified, person.Abilities.Select(ability => ability.Key));
            identity[index] = new(person.Key, person.Name, person.Role, role, person.IsOwn, person.Identified);
            var presentation = new RowPresentation(row, healers?.FirstOrDefault(healer => healer.Key == person.Key)!, role);
            // A binding is made once per key and reused on later frames until ClearRows drops it.
            if (!_participants.TryGetValue(person.Key, out var binding))
                _participants[person.Key] = binding = Bind(person.Key);
            var icon = RoleIcon(role);
            UpdateParticipant(binding, presentation, leader, icon, true);
            // The own participant is also drawn into a second binding in the pinned host, made
            // anew only when the pinned key differs from this one.
            if (person.IsOwn)
            {
                if (_pinned?.Player?.Key != person.Key)
                {
                    _pinned = Bind(person.Key);
                    _pinnedHost.Child = _pinned.Button;
                }
                UpdateParticipant(_pinned, presentation, leader, icon, true);
            }
        }
        // With no own row ranked, the pinned copy is removed.
        if (!ranked.Any(row => row.Participant.IsOwn))
        {
            _pinned = null;
            _pinnedHost.Child = null;
        }
        // Same keys in the same order only update the existing buttons; any change of order,
        // addition or removal rebuilds the panel.
        if (!identity.Select(row => row.Key).SequenceEqual(_rowIdentity.Select(row => row.Key)))
        {
            // Maps each old key to its old index; ToDictionary needs the keys of _rowIdentity to
            // be distinct.
            var previous = _rowIdentity.Select((row, index) => (row.Key, index)).ToDictionary(pair => pair.Key, pair => pair.index);
            _rows.Children.Clear();
            _rowBindings.Clear();
            for (var index = 0; index < identity.Length; index++)
            {
                var binding = _participants[identity[index].Key];
                // Row motions survive relayouts and are kept per key, so a row's slide continues
                // from where it stands; Render clears them at a new fight.
                if (!_rowMotions.TryGetValue(identity[index].Key, out var motion))
                    _rowMotions[identity[index].Key] = motion = new BarMotion(4096);
                // A row seen before slides from its old place; a new row appears where it belongs.
                motion.SetTarget(index);
                if (!previous.ContainsKey(identity[index].Key)) motion.Advance(0, false);
                // The row is drawn at its motion's value rather than its index: a row moved from
                // index 3 to 1 whose motion still stands at 3 is shifted down by 2 × RowPitch and
                // closes the gap as the value reaches 1.
                var translate = new TranslateTransform(0, (motion.Value - index) * RowPitch);
                binding.Button.RenderTransform = translate;
                // The transform, the target index and the motion are recorded afresh with each
                // relayout.
                _rowBindings.Add((translate, index, motion));
                _rows.Children.Add(binding.Button);
            }
        }
        // Stored even when unchanged, so the next frame compares against this one.
        _rowIdentity = identity;
        // When the ranking turns empty, the key lists differ, the panel is cleared above and the
        // placeholder is added; while it stays empty, the placeholder is already the panel's only
        // child and is not added twice.
        if (ranked.Count == 0)
        {
            _waiting.Text = view.HasActivity ? "" : _app.CaptureDetail;
            if (_rows.Children.Count == 0) _rows.Children.Add(_waiting);
        }
        StartAnimation();
        UpdatePinned();
    }

    /// <summary>A participant row whose fill bar takes part in the animation.</summary>
    private ParticipantBinding Bind(ulong key)
    {
        // CreateParticipant builds the row; its bar layers and fill are paired with the key's bar
        // motion for the animation.
        var binding = CreateParticipant(key);
        _barBindings.Add((binding.Layers, binding.Fill, _barMotions[key]));
        return binding;
    }

    /// <summary>Drops the row bindings, so the next frame builds them for the current columns.</summary>
    private void ClearRows()
    {
        // Leaves the row panel and the row motions alone; emptying _rowIdentity makes the next
        // RenderRows with any ranked row lay the panel out again.
        _participants.Clear();
        _barBindings.Clear();
        _rowIdentity = [];
        _pinned = null;
        _pinnedHost.Child = null;
    }

    /// <summary>
    /// The app's icon for the role is preferred, the bundled one is the fallback, and an empty path
    /// is tried when either is missing.
    /// </summary>
    private ImageSource? RoleIcon(CombatRole role)
        => Ui.LoadImage(_app.ClassIcon(role) ?? "") ?? Ui.LoadImage(_app.BundledClassIcon(role) ?? "");

    /// <summary>The details window beside the overlay, reused for every details view.</summary>
    private void ShowDetails(string title, UIElement content, double width)
    {
        // One details window is kept; closing it clears the field, so the next call creates a new
        // one.
        if (_details is null)
        {
            _details = new Window
            {
                Owner = this, ShowInTaskbar = false, ResizeMode = ResizeMode.CanResize,
                Background = new SolidColorBrush(Color.FromRgb(14, 17, 20)), Foreground = DarkFantasyHud.Ink,
                Icon = Icon,
            };
            _details.Closed += (_, _) => _details = null;
        }
        _details.Title = title;
        _details.Width = width;
        // At most 720 units tall, and 40 less than the work area on smaller screens.
        _details.Height = Math.Min(720, SystemParameters.WorkArea.Height - 40);
        _details.Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The window opens beside the overlay, on the side with room.
        var area = CurrentArea();
        // The left side is taken when the window fits there with an 8-unit gap; otherwise it goes
        // 8 units right of the overlay, held so its right edge stays inside the work area.
        _details.Left = Left - width - 8 >= area.Left ? Left - width - 8 : Math.Min(Left + ActualWidth + 8, area.Right - width);
        // The top follows the overlay's top, clamped so the whole window stays between the work
        // area's top and bottom.
        _details.Top = Math.Max(area.Top, Math.Min(Top, area.Bottom - _details.Height));
        _details.Show();
        _details.Activate();
    }

    /// <summary>A sortable read-only table; each column binds one property, with an optional format.</summary>
    private static UIElement Table<T>(IEnumerable<T> rows, params (string Header, string Property, string? Format, double Width)[] columns)
    {
        // The rows are copied into a list at once, so the grid works on a fixed set.
        var grid = new DataGrid
        {
            ItemsSource = rows.ToList(), AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            Background = Brushes.Transparent, RowBackground = Brushes.Transparent, Foreground = DarkFantasyHud.Ink,
            HorizontalGridLinesBrush = DarkFantasyHud.Edge, BorderThickness = new(0), Margin = new(0, 8, 0, 0),
        };
        // SortMemberPath is the bound property itself, so a column sorts by the raw value and not
        // by its formatted text.
        foreach (var column in columns)
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = column.Header, Width = column.Width, SortMemberPath = column.Property,
                Binding = new Binding(column.Property) { StringFormat = column.Format },
            });
        return grid;
    }

    /// <summary>The rate over the fight, one point per timeline bucket, scaled to its peak.</summary>
    private static UIElement Graph(IReadOnlyList<decimal> timeline, double step)
    {
        const double width = 660, height = 110;
        // The timeline must not be empty, as Max throws on an empty list; a peak of at least 1
        // keeps an all-zero fight from dividing by zero.
        var peak = Math.Max(1d, (double)timeline.Max());
        var line = new Polyline { Stroke = DarkFantasyHud.Gold, StrokeThickness = 1.5 };
        for (var index = 0; index < timeline.Count; index++)
            line.Points.Add(new Point(index * width / (timeline.Count - 1), height - (double)timeline[index] / peak * height));
        var canvas = new Canvas { Width = width, Height = height, Background = DarkFantasyHud.Track, Margin = new(0, 8, 0, 0) };
        canvas.Children.Add(line);
        var panel = new StackPanel();
        panel.Children.Add(canvas);
        // The covered time is the step times the number of gaps between buckets.
        panel.Children.Add(DarkFantasyHud.Text(Tr.F("Пик {0} в секунду · шаг {1:0} с · {2}", RowSelection.Short((decimal)peak), step,
            Ui.Duration(TimeSpan.FromSeconds(step * (timeline.Count - 1)))), 11, DarkFantasyHud.Muted));
        return panel;
    }

    /// <summary>The order of skill uses, each with its second of the fight.</summary>
    private static UIElement Rotation(IReadOnlyList<SkillUse> skills)
    {
        var panel = new WrapPanel { Margin = new(0, 10, 0, 0) };
        panel.Children.Add(DarkFantasyHud.Text(Tr.T("Порядок применений · "), 12, DarkFantasyHud.Gold));
        foreach (var use in skills)
        {
            // Each chip shows the second of use to one decimal before the skill name.
            var chip = DarkFantasyHud.Text($"{use.At:0.0} · {SkillName(use.Ability)}", 11, DarkFantasyHud.Muted);
            chip.Margin = new(0, 0, 10, 2);
            panel.Children.Add(chip);
        }
        return panel;
    }

    private void HealingDetails(HealerTotals healer)
    {
        var panel = Ui.Stack();
        panel.Margin = new(16);
        panel.Children.Add(DarkFantasyHud.Text(healer.Name + " · " + Ui.RoleName(healer.Role), 16));
        // Healing on others is the total less the self-healing.
        panel.Children.Add(DarkFantasyHud.Text(Tr.F("{0} лечения · {1} HPS за бой · {2} событий · себе {3} · другим {4}",
            Ui.Number(healer.Healing), Ui.Number(healer.Hps), healer.Ticks, Ui.Number(healer.SelfHealing),
            Ui.Number(healer.Healing - healer.SelfHealing)), 13));
        AddNcProfile(panel, healer.Key, healer.Name, healer.Identified);
        // Each skill's share is its percentage of the healer's total, or 0 when the total is zero.
        panel.Children.Add(Table(healer.Abilities.Select(ability => new HealingRow(SkillName(ability.Key),
                healer.Healing > 0 ? ability.Healing * 100 / healer.Healing : 0, ability.Healing, ability.Hps,
                ability.SelfHealing, ability.Healing - ability.SelfHealing, ability.Ticks)),
            (Tr.T("Навык"), nameof(HealingRow.Skill), null, 170),
            (Tr.T("Доля"), nameof(HealingRow.Share), "{0:0.0}%", 60),
            (Tr.T("Лечение"), nameof(HealingRow.Healing), "{0:N0}", 95),
            ("HPS", nameof(HealingRow.Hps), "{0:N0}", 75),
            (Tr.T("Себе"), nameof(HealingRow.Self), "{0:N0}", 85),
            (Tr.T("Другим"), nameof(HealingRow.Others), "{0:N0}", 85),
            (Tr.T("Тики"), nameof(HealingRow.Ticks), null, 55)));
        panel.Children.Add(Wrapped(RowSelection.HealingDisclosure, DarkFantasyHud.Muted));
        ShowDetails(Tr.T("Лечение · ") + healer.Name, panel, 640);
    }

    /// <summary>Every possible drop of the profile with its rarity and chance, filtered by the typed text.</summary>
    private void LootDetails(LootProfile profile)
    {
        // Rows are built once per profile and ordered by their Sort value, then by their Weight,
        // both descending.
        var rows = profile.Drops.Select(drop =>
        {
            var rarity = RowSelection.Rarity(drop.Rarity);
            return new LootRow(Ui.LoadImage(drop.IconPath ?? ""), drop.Name, Chance(drop), rarity.Order, RarityInk(rarity.Order),
                RowSelection.ChanceValue(drop), rarity.Label, (drop.Name + " " + rarity.Label).ToLowerInvariant());
        }).OrderByDescending(row => row.Sort).ThenByDescending(row => row.Weight).ToList();
        var panel = Ui.Stack();
        panel.Margin = new(16);
        var title = DarkFantasyHud.Text(profile.Monster.Name + Tr.T(" · ур. ") + profile.Monster.Level, 16, DarkFantasyHud.Gold);
        title.ToolTip = "NPC ID " + profile.Monster.Id + "\n" + profile.Source + "\n" + profile.Caveat;
        panel.Children.Add(title);
        var filter = Ui.Input("", 240);
        filter.ToolTip = Tr.T("Фильтр по названию и редкости");
        panel.Children.Add(filter);
        var list = new ListBox { Background = Brushes.Transparent, BorderThickness = new(0), Foreground = DarkFantasyHud.Ink, Margin = new(0, 8, 0, 0) };
        // Refills the list from the prepared rows on every change of the filter; the search text
        // and the filter are both lower-cased with invariant rules, and an empty filter matches
        // every row.
        void Fill()
        {
            var text = filter.Text.Trim().ToLowerInvariant();
            list.Items.Clear();
            foreach (var row in rows.Where(row => row.Search.Contains(text, StringComparison.Ordinal)))
            {
                var line = new Grid { ToolTip = row.Detail };
                line.ColumnDefinitions.Add(new() { Width = new(26) });
                line.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                line.ColumnDefinitions.Add(new() { Width = new(90) });
                if (row.Image is { } image) line.Children.Add(new Image { Source = image, Width = 20, Height = 20 });
                AddCell(line, row.Name, 1, 13, row.Accent);
                AddCell(line, row.Chance, 2, 12, DarkFantasyHud.Muted, true);
                list.Items.Add(line);
            }
        }
        filter.TextChanged += (_, _) => Fill();
        Fill();
        panel.Children.Add(list);
        // The note is added only when the profile holds no drops at all, not when the filter hides
        // them.
        if (rows.Count == 0) panel.Children.Add(Wrapped(Tr.T("В источнике нет добычи для этого NPC ID. Это не означает, что предметы не выпадают."), DarkFantasyHud.Muted));
        ShowDetails(Tr.T("Возможная добыча · ") + profile.Monster.Name, panel, 460);
    }

    /// <summary>The level, combat power, item level and guild of the official NC profile, when one was found.</summary>
    private void AddNcProfile(Panel panel, ulong key, string name, bool identified)
    {
        // Nothing is shown for an unidentified participant or when no NC profile is known for the
        // key and name.
        if (!identified || _app.NcProfile(key, name) is not { } profile) return;
        var line = DarkFantasyHud.Text(Tr.F("NC · ур. {0} · CP {1}", profile.Level, profile.CombatPower.ToString("N0"))
            + (profile.ItemLevel is { } item ? " · GS " + item.ToString("0.##") : "")
            + (profile.Guild.Length > 0 ? " · " + profile.Guild : ""), 12, DarkFantasyHud.Accent);
        line.ToolTip = profile.ProfileUrl.ToString();
        panel.Children.Add(line);
    }

    /// <summary>The colour of a drop's rarity, by RowSelection.Rarity's order.</summary>
    private static Brush RarityInk(int order) => order switch
    {
        2 => Brushes.DeepSkyBlue,
        3 => Brushes.Orange,
        4 => DarkFantasyHud.Gold,
        5 => Brushes.MediumPurple,
        6 => DarkFantasyHud.Healing,
        1 => DarkFantasyHud.Ink,
        _ => DarkFantasyHud.Muted,
    };
}
