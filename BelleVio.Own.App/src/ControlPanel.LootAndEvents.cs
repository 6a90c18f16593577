/*
 * Builds the control panel's character dialog, loot search page and reminder page, and refreshes
 * the field-boss and EU-boss status text on demand. Each control hands user input to a method on
 * _app, which validates it, stores settings and reports problems through Report. The pages fill
 * shared fields such as _monsters, _drops, _calendarEditors, _automaticBossEditors, _bossServer
 * and _euBossSection, which UpdateFieldBosses and UpdateAutomaticBosses later read. So those
 * update methods only have something to refresh after the sections have been built. Calendar
 * editors keep an Initial baseline, so a refresh never overwrites a checkbox the user has changed
 * but not saved.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BelleVio.Own.App;

public sealed partial class ControlPanel
{
    /// <summary>
    /// Shows a modal dialog for the player's nickname and server and closes it only when
    /// _app.SetOwnCharacter accepts the input.
    /// </summary>
    private void EditCharacter()
    {
        var current = _app.Settings.LastOwnCharacter;
        // The combo box items come from this same sorted array with one extra leading entry, so
        // combo index i maps to servers[i - 1].
        var servers = _app.BossFeedServers
            .OrderBy(item => item.Region)
            .ThenBy(item => item.Name)
            .ToArray();
        // The box opens with the saved nickname, or empty when no character is stored yet.
        var name = Ui.Input(current?.Name ?? "", 260);
        name.MaxLength = 16;
        var server = new ComboBox
        {
            ItemsSource = new[] { Tr.T("Не указан") }.Concat(servers.Select(item => item.Name + " · " + item.Region)).ToArray(),
            Width = 260,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 8)
        };
        // The preselected server is the saved character's server id, or else the active boss-feed
        // server's GameId.
        var currentServer = current?.ServerId ?? _app.ActiveBossFeedServer?.GameId;
        // When a feed server is active, a match must also share its region, so a GameId listed
        // under several regions resolves to that region's entry.
        var currentIndex = Array.FindIndex(servers, item => item.GameId == currentServer
            && (_app.ActiveBossFeedServer is null || item.Region == _app.ActiveBossFeedServer.Region));
        // FindIndex returns -1 when nothing matches, so the selection falls on index 0, the "not
        // specified" entry; a match at array index 2 selects combo index 3.
        server.SelectedIndex = currentIndex + 1;
        var error = Ui.Text("", 12, Ui.Gold);
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(Wrap(Tr.T("Игра присылает ваш ник только на экране загрузки. Укажите его один раз — после телепорта или входа в локацию игра подтвердит его сама."), 12));
        panel.Children.Add(Ui.Text(Tr.T("Ник"), 13));
        panel.Children.Add(name);
        panel.Children.Add(Ui.Text(Tr.T("Сервер"), 13));
        panel.Children.Add(server);
        panel.Children.Add(error);
        var window = new Window
        {
            Title = Tr.T("Ваш персонаж"),
            Width = 420,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            Content = panel,
            Background = Ui.Canvas,
            Foreground = Ui.Ink,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // The buttons are added after the window exists so both handlers can close it.
        panel.Children.Add(Flow(Primary(Tr.T("Сохранить"), () =>
        {
            // Index 0 (not specified) or -1 (no selection) both give a null server id.
            int? gameId = server.SelectedIndex <= 0 ? null : servers[server.SelectedIndex - 1].GameId;
            // Validation lives in SetOwnCharacter; when it returns false the dialog stays open and
            // only the error text changes.
            if (_app.SetOwnCharacter(name.Text, gameId)) { window.Close(); return; }
            error.Text = Tr.T("Ник — от 1 до 16 букв и цифр, как в игре.");
        }), Button(Tr.T("Отмена"), window.Close)));
        window.Loaded += (_, _) => name.Focus();
        // Merging Ui.Theme gives the dialog the same resources as the main window.
        window.Resources.MergedDictionaries.Add(Ui.Theme);
        window.ShowDialog();
    }

    /// <summary>
    /// Builds the loot page: data-root buttons, a search box feeding _monsters, a manual NPC/level
    /// loader, and the _drops list. Choosing a result or loading by hand calls _app.LoadLoot.
    /// </summary>
    private UIElement LootPage()
    {
        var panel = Page(Tr.T("Поиск по базе добычи. При нескольких уровнях NPC выберите точный профиль в списке."));
        // The search action is declared before it is assigned so the data-root buttons above can
        // capture it.
        // Their null-conditional calls do nothing until the assignment below runs.
        Action? search = null;
        // The first two buttons change the data root and then re-run the search so the results
        // reflect the new catalog.
        var roots = Flow(Button(Tr.T("Внешняя база…"), () =>
        {
            var dialog = new OpenFolderDialog
            {
                Title = Tr.T("Каталог данных добычи и class-icons"),
                Multiselect = false
            };
            // The folder picker starts in the current data root only when that folder still
            // exists.
            if (Directory.Exists(_app.Settings.DataRoot)) dialog.InitialDirectory = _app.Settings.DataRoot;
            if (dialog.ShowDialog(this) == true)
            {
                _app.SetDataRoot(dialog.FolderName);
                search?.Invoke();
            }
        }), Button(Tr.T("Встроенная база"), () => { _app.SetDataRoot(""); search?.Invoke(); }),
        Button(Tr.T("Источник профиля"), () =>
        {
            var loot = _app.Loot;
            // The source window needs a loaded profile; without one the user is told to pick an
            // exact profile first.
            if (loot is null) { _app.Report(Tr.T("Сначала выберите точный профиль добычи.")); return; }
            var text = NotesBox();
            // Lifting the height cap lets the notes box grow to fill the 640×480 window.
            text.MaxHeight = double.PositiveInfinity;
            text.Text = loot.Source + "\n\n" + loot.Caveat;
            var window = new Window
            {
                Title = Tr.T("Источник добычи · ") + loot.Monster.Name,
                Width = 640,
                Height = 480,
                Content = text,
                Background = Ui.Canvas,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            window.Resources.MergedDictionaries.Add(Ui.Theme);
            // Show is non-modal, so the source window can stay open while the panel is used.
            window.Show();
        }));
        panel.Children.Add(roots);
        panel.Children.Add(_data);
        var query = Ui.Input("", 290);
        query.ToolTip = Tr.T("Название монстра или NPC ID");
        search = () =>
        {
            // Without a catalog the result list is cleared and the app's data notice is reported
            // instead of searching.
            if (_app.Catalog is null)
            {
                _monsters.ItemsSource = null;
                _app.Report(_app.DataNotice);
                return;
            }
            try
            {
                // A positive integer is treated as an NPC id: "1234" calls FindNpc(1234), while
                // "0", "-5" or "wolf" go to the text search.
                var matches = int.TryParse(query.Text.Trim(), out var identifier) && identifier > 0
                    ? _app.Catalog.FindNpc(identifier)
                    : _app.Catalog.Search(query.Text.Trim(), 100);
                var options = matches.Select(monster => new MonsterOption(monster)).ToArray();
                _monsters.ItemsSource = options;
                if (options.Length == 0) _app.Report(Tr.T("NPC не найден."));
            }
            catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
            {
                // Only the listed exception types are turned into a report; any other exception is
                // not caught here.
                _app.Report(Tr.T("Поиск недоступен: ") + error.Message);
            }
        };
        // Pressing Enter in the query box runs the same search as the button.
        query.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) search?.Invoke(); };
        panel.Children.Add(Flow(query, Button(Tr.T("Найти NPC"), () => search?.Invoke())));
        panel.Children.Add(_monsters);
        _monsters.SelectionChanged += (_, _) =>
        {
            // Selecting a result loads the loot profile for that monster's exact id and level.
            if (_monsters.SelectedItem is MonsterOption option)
                _app.LoadLoot(option.Monster.Id, option.Monster.Level);
        };
        var npc = Ui.Input("", 110);
        var level = Ui.Input("", 90);
        panel.Children.Add(Flow(Field("NPC ID", npc), Field(Tr.T("Точный уровень"), level),
            Button(Tr.T("Загрузить"), () =>
            {
                // Manual loading requires a positive id and a level from 1 to 1000; for example id
                // 500 with level 0 is rejected with a message.
                if (!int.TryParse(npc.Text, out var id) || id <= 0 ||
                    !int.TryParse(level.Text, out var exact) || exact is < 1 or > 1000)
                    _app.Report(Tr.T("Введите положительный NPC ID и точный уровень 1–1000."));
                else _app.LoadLoot(id, exact);
            })));
        panel.Children.Add(Ui.Text(Tr.T("Предметы профиля"), 15));
        panel.Children.Add(_drops);
        // When a catalog is already available, the page opens with a search for the current, empty
        // query.
        if (_app.Catalog is not null) search?.Invoke();
        return panel;
    }

    /// <summary>
    /// Builds the reminder page: summary, preview button, field-boss and EU-boss sections, and a
    /// collapsed area with one editor per non-boss calendar rule.
    /// </summary>
    private UIElement ReminderPage()
    {
        var panel = Page(Tr.T("Два сигнала: за 5 минут и за 1 минуту. Время событий отображается в часовом поясе Windows."));
        panel.Children.Add(_reminderSummary);
        panel.Children.Add(Flow(Button(Tr.T("Проверить уведомление"), _app.PreviewReminder)));
        panel.Children.Add(FieldBossSection());
        panel.Children.Add(AutomaticBossSection());
        var advanced = new StackPanel();
        advanced.Children.Add(BossReminderSection());
        var calendar = new StackPanel();
        calendar.Children.Add(_reminderNotice);
        calendar.Children.Add(Wrap(Tr.T("Включите нужное правило и нажмите «Сохранить». Календарь требует проверки для вашего региона."), 12));
        calendar.Children.Add(Wrap(Tr.T("Расписание: HH:mm в часовом поясе правила, несколько времён через запятую. Пустое время не запускает уведомления."), 12));
        // Each non-boss rule gets a checkbox and a times box, registered as a CalendarEditor so
        // its state can be compared with the saved baseline.
        foreach (var rule in _app.ReminderRules.Where(rule => !rule.IsBoss))
        {
            var box = new StackPanel();
            var enabled = Check(rule.Name);
            enabled.IsChecked = rule.Enabled;
            box.Children.Add(enabled);
            // Each minute-of-day value is shown as HH:mm; for example 1110 becomes 18:30.
            var times = Ui.Input(string.Join(", ", rule.UtcMinutesOfDay.Select(minute => $"{minute / 60:00}:{minute % 60:00}")), 220);
            times.MaxLength = ReminderDrafts.MaximumTimesLength;
            var editor = new CalendarEditor(rule.Key, enabled, times);
            _calendarEditors.Add(editor);
            // A stored draft for this rule replaces the rule's current values, restoring edits
            // that were not saved.
            if (_app.Settings.CalendarReminderDrafts.TryGetValue(rule.Key, out var draft))
            {
                enabled.IsChecked = draft.Enabled;
                times.Text = draft.UtcTimes;
            }
            times.ToolTip = Tr.T("Время HH:mm через запятую · ") + rule.TimeZoneId;
            box.Children.Add(Wrap(Tr.T("Уведомления за 5 минут и за 1 минуту"), 11));
            box.Children.Add(Flow(Field(Tr.T("Время · ") + rule.TimeZoneId, times), Button(Tr.T("Сохранить"), () =>
            {
                // Invalid input stops here, before anything is applied or the draft is touched.
                if (!ScheduleInput.TryParse(times.Text, out var schedule))
                {
                    _app.Report(Tr.T("Время должно иметь формат HH:mm, например 09:00, 18:30. Часовой пояс: ") + rule.TimeZoneId + ".");
                    return;
                }
                // ApplyCalendar receives the configure call as a callback; only when it reports
                // success does the editor's baseline move to the saved state.
                if (ReminderDrafts.ApplyCalendar(_app.Settings, rule.Key, () => _app.ConfigureReminder(
                    rule, enabled.IsChecked == true, 5, schedule)))
                {
                    editor.Initial = editor.Read();
                    _app.Report(Tr.T("Личное расписание сохранено."));
                }
            })));
            _reminders.Children.Add(Section(rule.Name, box));
        }
        calendar.Children.Add(_reminders);
        advanced.Children.Add(Section(Tr.T("События по календарю"), calendar));
        panel.Children.Add(new Expander
        {
            Header = Tr.T("Дополнительно · свои интервалы и расписания"),
            IsExpanded = false,
            Content = advanced
        });
        return panel;
    }

    /// <summary>
    /// Builds one block per boss rule, each with a notify checkbox and a "next time" text. Every
    /// pair is recorded in _automaticBossEditors for UpdateAutomaticBosses, and the section is kept
    /// in _euBossSection so UpdateFieldBosses can show or hide it.
    /// </summary>
    private UIElement AutomaticBossSection()
    {
        var panel = new StackPanel();
        panel.Children.Add(Wrap(Tr.T("Готовое расписание EU. Отметка смерти и свой интервал не нужны. Календарь не подтверждает появление босса на сервере."), 12));
        foreach (var rule in _app.ReminderRules.Where(rule => rule.IsBoss))
        {
            var box = new StackPanel();
            var title = Ui.Text(rule.Name, 14);
            title.FontWeight = FontWeights.SemiBold;
            box.Children.Add(title);
            var next = Wrap("", 12);
            box.Children.Add(next);
            var enabled = Check(Tr.T("Уведомлять"));
            enabled.IsChecked = rule.Enabled;
            // Boss rules have no editable times, so the editor holds only the checkbox.
            var editor = new CalendarEditor(rule.Key, enabled, null);
            _calendarEditors.Add(editor);
            _automaticBossEditors.Add((editor, next));
            // As with calendar rules, a stored draft overrides the rule's enabled state.
            if (_app.Settings.CalendarReminderDrafts.TryGetValue(rule.Key, out var draft)) enabled.IsChecked = draft.Enabled;
            box.ToolTip = _app.ReminderNotice + Tr.T("\nЧасовой пояс расписания: ") + rule.TimeZoneId;
            box.Children.Add(Wrap(Tr.T("Уведомления за 5 минут и за 1 минуту"), 11));
            box.Children.Add(Flow(enabled, Button(Tr.T("Сохранить"), () =>
            {
                // The editor's baseline is reset only when ApplyCalendar reports success.
                if (ReminderDrafts.ApplyCalendar(_app.Settings, rule.Key, () => _app.ConfigureReminderAlert(rule, enabled.IsChecked == true, 5)))
                    editor.Initial = editor.Read();
            })));
            panel.Children.Add(new Border
            {
                Child = box,
                BorderBrush = Ui.LineBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 8, 0, 12),
                Margin = new Thickness(0, 0, 0, 8)
            });
        }
        // If no boss rule produced an editor, the section shows an "unavailable" message instead.
        if (_automaticBossEditors.Count == 0)
            panel.Children.Add(Wrap(Tr.T("Расписание боссов EU недоступно."), 12));
        _euBossSection = Section(Tr.T("Боссы EU · по расписанию"), panel);
        return _euBossSection;
    }

    /// <summary>
    /// Builds the field-boss section; its server list starts with an "automatic by own character"
    /// entry followed by the feed servers sorted by region and name.
    /// </summary>
    private UIElement FieldBossSection()
    {
        var panel = new StackPanel();
        _bossServer.Items.Add(new ServerOption("", Tr.T("Автоматически по своему персонажу")));
        foreach (var server in _app.BossFeedServers.OrderBy(server => server.Region).ThenBy(server => server.Name))
            _bossServer.Items.Add(new ServerOption(server.Key, server.Name + " · " + server.Region));
        _bossServer.SelectionChanged += (_, _) =>
        {
            // The flag suppresses this handler while UpdateFieldBosses sets the selection from
            // settings, so that refresh does not re-send the configuration.
            if (_updatingBossFeed || _bossServer.SelectedItem is not ServerOption option) return;
            _app.ConfigureBossFeedServer(option.Key);
            UpdateFieldBosses();
        };
        _fieldBossAlerts.Click += (_, _) =>
        {
            // The alerts checkbox writes its state straight to the app and then refreshes the
            // display.
            _app.ConfigureBossFeedAlerts(_fieldBossAlerts.IsChecked == true);
            UpdateFieldBosses();
        };
        panel.Children.Add(Field(Tr.T("Сервер"), _bossServer));
        panel.Children.Add(_fieldBossAlerts);
        panel.Children.Add(_fieldBossNotice);
        panel.Children.Add(_fieldBossNext);
        panel.Children.Add(Wrap(Tr.T("Отсчёты обновляются сами. Видны источник и возраст отметки; «≈» — приблизительный прогноз. Канал источника неизвестен, появление на вашем канале не подтверждено. Старые отчёты не запускают звук."), 11));
        return Section(Tr.T("Полевые боссы · автоматически"), panel);
    }

    /// <summary>
    /// Syncs the field-boss controls with settings and rewrites the countdown text from the latest
    /// feed snapshot.
    /// </summary>
    private void UpdateFieldBosses()
    {
        // The try/finally clears the guard flag even if setting the selection throws.
        _updatingBossFeed = true;
        try
        {
            // When no option has the stored key, FirstOrDefault gives null and the selection is
            // cleared.
            _bossServer.SelectedItem = _bossServer.Items.Cast<ServerOption>().FirstOrDefault(option => option.Key == _app.Settings.BossFeedServer);
            _fieldBossAlerts.IsChecked = _app.Settings.BossFeedAlerts;
        }
        finally { _updatingBossFeed = false; }
        if (_euBossSection is not null) _euBossSection.Visibility = _app.ShowEuBossCalendar
            ? Visibility.Visible : Visibility.Collapsed;
        _fieldBossNotice.Text = _app.BossFeedNotice;
        var snapshot = _app.FieldBossSnapshot;
        // With no snapshot yet, a waiting message is shown and the countdown lines are not built.
        if (snapshot is null) { _fieldBossNext.Text = Tr.T("Ожидаем сведения сервера."); return; }
        var now = DateTimeOffset.UtcNow;
        // Countdowns and observation ages are measured against this server-side time derived from
        // the snapshot rather than the local clock.
        var sourceNow = BossFeedAlerts.ServerTime(snapshot, now);
        var lines = _app.UpcomingFieldBosses(now).Select(boss =>
        {
            var approximate = boss.Estimated ? "≈ " : "";
            var fresh = BossFeedAlerts.IsObservationFresh(snapshot, boss, now);
            // A boss reported as "up" says so; a past expected time shows "expected" with the
            // date; a future one shows the remaining duration, for example 1h later, plus the
            // local date; no time gives a "no appearance time" note.
            var status = boss.State == "up"
                ? Tr.T("сообщалось о появлении")
                : boss.ExpectedAt is { } appearance
                    ? appearance <= sourceNow
                        ? Tr.T("ожидается · ") + approximate + appearance.ToLocalTime().ToString("dd.MM HH:mm")
                        : approximate + Ui.Duration(appearance - sourceNow) + " · " + appearance.ToLocalTime().ToString("dd.MM HH:mm")
                    : Tr.T("нет времени появления");
            // The age is clamped at zero, so an observation stamped after sourceNow reads as zero
            // instead of negative.
            var observed = BossFeedAlerts.ObservationAt(boss) is { } observedAt
                ? Tr.T("отметка ") + Ui.Duration(TimeSpan.FromSeconds(Math.Max(0, (sourceNow - observedAt).TotalSeconds))) + Tr.T(" назад")
                : Tr.T("возраст отметки неизвестен");
            return boss.Name + " · " + status + "\nAion2Timers · " + observed + Tr.T(" · канал неизвестен") + (fresh ? "" : Tr.T(" · без оповещений"));
        });
        // Only the first four upcoming bosses are shown.
        _fieldBossNext.Text = string.Join("\n", lines.Take(4));
        _fieldBossNext.ToolTip = snapshot.Source + Tr.T("\nЗагрузка: ") + snapshot.FetchedAt.ToLocalTime().ToString("HH:mm:ss");
    }

    /// <summary>
    /// Refreshes every EU-boss block built by AutomaticBossSection from the current rules and
    /// upcoming schedule.
    /// </summary>
    private void UpdateAutomaticBosses()
    {
        var upcoming = _app.Upcoming();
        foreach (var (editor, notice) in _automaticBossEditors)
        {
            var rule = _app.ReminderRules.FirstOrDefault(value => value.Key == editor.Key);
            if (rule is null) { notice.Text = Tr.T("Расписание недоступно."); continue; }
            // The checkbox is reset from the rule only when the user has no unsaved change, then
            // the baseline is updated to match.
            if (editor.Read() == editor.Initial)
            {
                editor.Enabled.IsChecked = rule.Enabled;
                editor.Initial = editor.Read();
            }
            // When no upcoming entry matches, FirstOrDefault returns a default tuple whose Rule
            // is null, which selects the "unavailable" text.
            var item = upcoming.FirstOrDefault(value => value.Rule.Key == editor.Key);
            // Found times are shown in local time as dd.MM HH:mm.
            notice.Text = item.Rule is null ? Tr.T("Ближайшее время недоступно.") : Tr.T("По расписанию: ") + item.At.ToLocalTime().ToString("dd.MM HH:mm") + Tr.T(" · местное время");
            notice.ToolTip = _app.ReminderNotice + Tr.T("\nЧасовой пояс расписания: ") + rule.TimeZoneId;
        }
    }

}
