/*
 * Builds the boss reminder editor, the fight history page and the about/update page, and refreshes
 * every control from application state in Update. The boss form's text boxes are shared fields:
 * the buttons, the list-selection handler, ReadBossDraft and UpdateBossReminders all read or write
 * the same boxes. _bossDraftInitial holds the form as it was last loaded or saved, so
 * CaptureReminderDrafts can hand ReminderDrafts both the current form and that baseline. Update
 * sets _sync while it writes controls, and the selection and check handlers return early while it
 * is set, so programmatic changes are not treated as user edits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BelleVio.Own.Updates;

namespace BelleVio.Own.App;

public sealed partial class ControlPanel : Window
{
    /// <summary>
    /// Wires the handlers once, while the section is built. The NPC and interval boxes share one
    /// length cap, and the checkbox defaults to enabled unless a stored draft later overrides it.
    /// </summary>
    private UIElement BossReminderSection()
    {
        var panel = new StackPanel();
        panel.Children.Add(Wrap(Tr.T(
            "Задайте свой интервал. Отсчёт начнётся после «Убит сейчас» или распознанной смерти NPC в живом захвате. Время возрождения — прогноз, появление босса не подтверждено."), 12));
        panel.Children.Add(_bosses);
        panel.Children.Add(_bossEstimate);
        _bossName.MaxLength = ReminderDrafts.MaximumNameLength;
        _bossEnabled.IsChecked = true;
        foreach (var box in new[] { _bossNpc, _bossInterval })
            box.MaxLength = ReminderDrafts.MaximumNumberLength;
        _bossInterval.ToolTip = Tr.T("Ваш интервал возрождения: 1–10080 минут");
        _bosses.SelectionChanged += (_, _) =>
        {
            // Update replaces ItemsSource and SelectedItem while _sync is true, so this guard
            // keeps a list rebuild from overwriting what the user is typing.
            if (_sync || _bosses.SelectedItem is not BossOption option) return;
            var rule = option.Rule;
            _bossNpc.Text = rule.NpcId.ToString(CultureInfo.InvariantCulture);
            _bossName.Text = rule.Name;
            _bossInterval.Text = rule.RespawnMinutes.ToString(CultureInfo.InvariantCulture);
            _bossEnabled.IsChecked = rule.Enabled;
            // Loading a rule makes the baseline equal to the form, and the stored draft is cleared
            // so it cannot be restored over the chosen rule.
            _bossDraftInitial = ReadBossDraft();
            _app.Settings.BossReminderDraft = null;
        };
        panel.Children.Add(Flow(new[]
        {
            Field("NPC ID", _bossNpc), Field(Tr.T("Название"), _bossName),
            Button(Tr.T("Из текущей цели"), () =>
            {
                var target = _app.View.Target;
                // An NPC id of zero or below is treated the same as having no target.
                if (target is null || target.NpcId <= 0)
                {
                    _app.Report(Tr.T("Текущая цель NPC неизвестна. Введите NPC ID и название вручную."));
                    return;
                }
                _bossNpc.Text = target.NpcId.ToString(CultureInfo.InvariantCulture);
                _bossName.Text = _app.TargetName(target);
            })
        }));
        panel.Children.Add(Field(Tr.T("Интервал, минут"), _bossInterval));
        panel.Children.Add(Wrap(Tr.T("Уведомления за 5 минут и за 1 минуту"), 11));
        panel.Children.Add(_bossEnabled);
        panel.Children.Add(Flow(new[]
        {
            Button(Tr.T("Сохранить босса"), () =>
            {
                // ReadBossId already reports its own message, so a bad id only needs an early
                // return.
                if (!ReadBossId(out var id)) return;
                // The interval must parse as an integer from 1 to 10080 minutes. For example, "0",
                // "10081" and "abc" are all rejected with one message. The lead time is fixed at 5
                // and matches the "5" stored by ReadBossDraft.
                if (string.IsNullOrWhiteSpace(_bossName.Text) || !int.TryParse(_bossInterval.Text, out var interval)
                    || interval is < 1 or > 10_080)
                {
                    _app.Report(Tr.T("Укажите название и интервал 1–10080 минут."));
                    return;
                }
                // The configure call is passed to ApplyBoss as a delegate. The baseline and the
                // success message change only when ApplyBoss returns true.
                if (ReminderDrafts.ApplyBoss(_app.Settings, () => _app.ConfigureBossReminder(id,
                        _bossName.Text, interval, 5, _bossEnabled.IsChecked == true)))
                {
                    _bossDraftInitial = ReadBossDraft();
                    _app.Report(Tr.T("Напоминание о боссе сохранено. Для начала отсчёта отметьте смерть; прежняя отметка при редактировании сохраняется."));
                }
            }),
            Button(Tr.T("Убит сейчас"), () => { if (ReadBossId(out var id)) _app.MarkBossDeath(id, DateTimeOffset.Now, true); }),
            Button(Tr.T("Сбросить отсчёт"), () =>
            {
                // Reset and Delete need a rule already saved for this NPC id. Save and "Killed
                // now" accept any positive id.
                if (!ReadConfiguredBossId(out var id)) return;
                if (_app.ResetBossReminder(id))
                    _app.Report(Tr.T("Отсчёт сброшен. Настройки босса сохранены; ожидается новая отметка смерти."));
            }),
            Button(Tr.T("Удалить"), () =>
            {
                if (!ReadConfiguredBossId(out var id)) return;
                if (ReminderDrafts.ApplyBoss(_app.Settings, () => _app.RemoveBossReminder(id)))
                {
                    // The chained assignment empties all three text boxes. The enabled checkbox
                    // keeps its state.
                    _bossNpc.Text = _bossName.Text = _bossInterval.Text = "";
                    _bossDraftInitial = ReadBossDraft();
                    _app.Report(Tr.T("Напоминание о боссе удалено."));
                }
            })
        }));
        // A draft stored in settings is applied after the handlers are wired and replaces the
        // empty defaults. Setting text here does not touch the list selection.
        if (_app.Settings.BossReminderDraft is { } bossDraft)
        {
            _bossNpc.Text = bossDraft.NpcId;
            _bossName.Text = bossDraft.Name;
            _bossInterval.Text = bossDraft.RespawnMinutes;
            _bossEnabled.IsChecked = bossDraft.Enabled;
        }
        return Section(Tr.T("Боссы · свой интервал"), panel);
    }

    /// <summary>
    /// Mirrors the form as strings so that unparsable input can still be kept as a draft. A null
    /// checkbox state reads as disabled.
    /// </summary>
    private BossReminderDraft ReadBossDraft() =>
        new(_bossNpc.Text, _bossName.Text, _bossInterval.Text,
            "5", _bossEnabled.IsChecked == true);

    /// <summary>
    /// For every calendar editor and for the boss form, passes the current values and the baseline
    /// to ReminderDrafts, which decides what to store in settings.
    /// </summary>
    internal void CaptureReminderDrafts()
    {
        foreach (var editor in _calendarEditors)
            ReminderDrafts.CaptureCalendar(_app.Settings, editor.Key, editor.Read(), editor.Initial);
        ReminderDrafts.CaptureBoss(_app.Settings, ReadBossDraft(), _bossDraftInitial);
    }

    private bool ReadBossId(out int id)
    {
        // Only strictly positive integers pass. For example, "", "0" and "-3" all report and
        // return false.
        if (int.TryParse(_bossNpc.Text, out id) && id > 0) return true;
        _app.Report(Tr.T("Введите положительный NPC ID босса."));
        return false;
    }
    private bool ReadConfiguredBossId(out int id)
    {
        if (!ReadBossId(out id)) return false;
        // Copied to a local because an out parameter cannot be captured by the lambda below.
        var requested = id;
        if (_app.BossReminders.Any(rule => rule.NpcId == requested)) return true;
        _app.Report(Tr.T("Сначала сохраните или выберите напоминание о боссе."));
        return false;
    }


    /// <summary>
    /// Called from Update on each refresh.
    /// </summary>
    private void UpdateBossReminders()
    {
        var rules = _app.BossReminders;
        // SequenceEqual compares the last shown snapshot with the current rules element by
        // element, so the list is rebuilt only when they differ. Selection is then restored by
        // NpcId. If that id is gone, FirstOrDefault returns null and the selection clears.
        if (!_shownBossRules.SequenceEqual(rules))
        {
            var selectedId = (_bosses.SelectedItem as BossOption)?.Rule.NpcId;
            // ToArray stores a separate array as the snapshot for the next comparison.
            _shownBossRules = rules.ToArray();
            var options = rules.Select(rule => new BossOption(rule)).ToArray();
            _bosses.ItemsSource = options;
            _bosses.SelectedItem = options.FirstOrDefault(option => option.Rule.NpcId == selectedId);
        }

        // The estimate follows the id typed in the form, not the list selection. Text that does
        // not parse counts as 0, which ReadBossId never accepts.
        var formId = int.TryParse(_bossNpc.Text, out var value) ? value : 0;
        var selected = rules.FirstOrDefault(rule => rule.NpcId == formId);
        if (rules.Count == 0)
            _bossEstimate.Text = Tr.T("Боссы ещё не настроены. Добавьте NPC и свой интервал возрождения.");
        else if (selected is null)
            _bossEstimate.Text = Tr.F("Настроено боссов: {0}. Выберите правило для изменения или добавьте новое.",
                rules.Count);
        else if (selected.LastDeathAt is not { } death)
            _bossEstimate.Text = Tr.T("Ожидается отметка смерти. Интервал сам по себе не запускает отсчёт.");
        else
        {
            // Worked example: death at 12:00 with a 90-minute interval gives a respawn at 13:30.
            // At 13:00 the remaining 30 minutes are appended. At 13:45 the rest is negative, so
            // the text says the forecast has passed.
            var respawn = death.AddMinutes(selected.RespawnMinutes);
            var rest = respawn - DateTimeOffset.Now;
            _bossEstimate.Text =
                Tr.F("Смерть: {0:dd.MM HH:mm}. Ожидается: {1:dd.MM HH:mm}", death.ToLocalTime(), respawn.ToLocalTime())
                + (rest > TimeSpan.Zero ? Tr.T(" · через ") + Ui.Duration(rest) : Tr.T(" · прогноз прошёл, нужна новая отметка смерти"))
                + ".";
        }
    }

    private UIElement HistoryPage()
    {
        var panel = Page(Tr.T("Сохранённые бои находятся только на этом компьютере. Время местное."));
        panel.Children.Add(_historyLoadNotice);
        panel.Children.Add(_history);
        // Kept in a field so RefreshHistory can disable it while a load is running.
        _refreshHistory = Button(Tr.T("Обновить"), RefreshHistory);
        panel.Children.Add(Flow(new[]
        {
            _refreshHistory,
            Button(Tr.T("Показать бой"), () => { if (_history.SelectedItem is HistoryOption option) _app.ShowHistory(option.View); })
        }));
        return panel;
    }

    /// <summary>
    /// Creates a read-only, wrapping text box that scrolls vertically when needed, with its height
    /// kept between 110 and 220.
    /// </summary>
    private static TextBox NotesBox()
    {
        var box = Ui.Input("");
        box.IsReadOnly = true;
        box.TextWrapping = TextWrapping.Wrap;
        box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        box.MinHeight = 110;
        box.MaxHeight = 220;
        box.Margin = new Thickness(0, 8, 0, 18);
        box.Padding = new Thickness(12);
        box.FontSize = 12;
        return box;
    }

    private UIElement AboutPage()
    {
        var panel = Page("BelleVio " + ProductInfo.VersionText + Tr.T(" · независимая версия."));
        panel.Children.Add(_updateCard);
        panel.Children.Add(_autoUpdate);
        // Update assigns IsChecked under _sync, so these handlers write back only changes made by
        // the user.
        _autoUpdate.Checked += (_, _) => { if (!_sync) _app.AutoUpdateEnabled = true; };
        _autoUpdate.Unchecked += (_, _) => { if (!_sync) _app.AutoUpdateEnabled = false; };
        panel.Children.Add(Flow(new[] { _checkUpdates, _installUpdate }));
        panel.Children.Add(Wrap(
            Tr.T("Кнопка «Обновить» устанавливает новую версию и перезапускает счётчик одним действием; игру закрывать не нужно. Данные и черновики напоминаний сохраняются автоматически. Во время перезапуска измерение ненадолго приостановится. Автоматическое обновление выполняется после выхода из игры."), 12));
        panel.Children.Add(Ui.Text(Tr.T("Что изменилось"), 16));
        panel.Children.Add(_localNotesLabel);
        panel.Children.Add(_localNotes);
        panel.Children.Add(_latestNotesLabel);
        panel.Children.Add(_latestNotes);
        panel.Children.Add(Wrap(Tr.T("Источник обновлений: ") + ProductInfo.FeedUri, 12));
        panel.Children.Add(Wrap(Tr.T("Локальные данные: ") + SettingsStore.DirectoryPath, 12));
        return panel;
    }


    /// <summary>
    /// async void, so re-entry is blocked by _historyLoading instead of by awaiting callers. The
    /// finally block clears the flag and re-enables the button on every path that gets past the
    /// guard.
    /// </summary>
    private async void RefreshHistory()
    {
        if (_historyLoading || _closed || _app.ClosingApplication)
            return;
        _historyLoading = true;
        if (_refreshHistory is { })
            _refreshHistory.IsEnabled = false;
        _historyLoadNotice.Text = Tr.T("Загрузка истории…");
        try
        {
            IReadOnlyList<CombatView> views;
            try
            {
                views = await _app.HistoryAsync();
                // The window or the application may have closed during the await, so no controls
                // are touched after that.
                if (_closed || _app.ClosingApplication)
                    return;
                // Captured before ItemsSource is replaced. The new options hold new view objects,
                // so the old selection is found again by matching both Started and Finished.
                var selected = (_history.SelectedItem as HistoryOption)?.View;
                var options = views
                    .OrderByDescending(view => view.Started)
                    .Select(view => new HistoryOption(view,
                        view.Target is { } target ? _app.TargetName(target) : Tr.T("Цель неизвестна")))
                    .ToArray();
                _history.ItemsSource = options;
                _history.SelectedItem = selected is null ? null :
                    options.FirstOrDefault(option => option.View.Started == selected.Started && option.View.Finished == selected.Finished);
                _historyLoadNotice.Text = Tr.T("Загружено боёв: ") + options.Length;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException
                                          or ArgumentException or InvalidOperationException)
            {
                if (!_closed && !_app.ClosingApplication)
                {
                    // ItemsSource is not touched on failure, so the earlier list stays visible.
                    _historyLoadNotice.Text = Tr.T("Не удалось обновить историю. Предыдущий список сохранён.");
                    _app.Report(error.Message);
                }
            }
        }
        finally
        {
            _historyLoading = false;
            if (!_closed && _refreshHistory is { })
                _refreshHistory.IsEnabled = true;
        }
    }
    private void Update()
    {
        // Stays true until the last line, covering every control write in between.
        _sync = true;
        _mode.Text = _app.ModeLabel;
        _headline.Text = _app.CaptureHeadline;
        _headline.Foreground = _app.CaptureNeedsAttention ? Ui.Gold : Ui.Ink;
        _detail.Text = _app.CaptureDetail;
        var interaction = _app.InteractionNotice;
        // Caps the shown notice at 300 characters. A 301-character notice becomes its first 297
        // characters plus an ellipsis. The tooltip keeps the full text.
        _interactionNotice.Text = interaction.Length <= 300 ? interaction : interaction[..297] + "…";
        _interactionStrip.ToolTip = interaction;
        _interactionStrip.Visibility = interaction.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Only the first line is shown here. The full notice is appended to _status further down.
        var historyNotice = (_app.CaptureHistoryNotice ?? "").Split('\n')[0];
        _historyNotice.Text = historyNotice;
        _historyNotice.Visibility = historyNotice.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        _autoCapture.IsChecked = _app.AutoCaptureEnabled;
        _autoCapture.IsEnabled = !_app.Busy && !_app.ClosingApplication;
        _ncProfiles.IsChecked = _app.Settings.NcProfiles;
        _ncProfiles.IsEnabled = !_app.ClosingApplication;
        _ncProfileNotice.Text = _app.NcProfileNotice;
        _primary.Content = _app.IsCapturing ? Tr.T("Остановить измерение") : Tr.T("Начать измерение");
        _primary.IsEnabled = !_app.Busy && !_app.ClosingApplication;
        _quickCapture.Content = _primary.Content;
        _quickCapture.IsEnabled = _primary.IsEnabled;
        UpdateCharacter();
        _updateCard.Render(_app.UpdatePhase, _app.UpdateStatus, _app.UpdateDetail, _app.UpdatePercent);
        // The overview copy of the update card appears only in these phases.
        _overviewUpdate.Visibility = _app.UpdatePhase is "downloading" or "verifying" or "waiting"
            or "installing" or "ready" or "error" ? Visibility.Visible : Visibility.Collapsed;
        if (_overviewUpdate.Visibility == Visibility.Visible)
            _overviewUpdate.Render(_app.UpdatePhase, _app.UpdateStatus, _app.UpdateDetail, _app.UpdatePercent);
        _autoUpdate.IsChecked = _app.AutoUpdateEnabled;
        _autoUpdate.IsEnabled = !_app.ClosingApplication;
        _localNotesLabel.Text = _app.LocalNotesNotice;
        var localRelease = _app.LocalRelease;
        var localText = localRelease is null
            ? _app.LocalNotesNotice
            : string.Join("\n\n", localRelease.Notes.Select(note => "• " + note));
        // Assigns only when the text differs, so an unchanged notes box is not rewritten on every
        // refresh.
        if (_localNotes.Text != localText)
            _localNotes.Text = localText;
        var latest = _app.LatestRelease;
        _latestNotesLabel.Text = latest is null ? "" :
            Tr.F("Последняя опубликованная версия {0} · {1:dd.MM.yyyy}", latest.Version, latest.ReleasedAt.ToLocalTime());
        var latestText = latest is null ? "" : string.Join("\n\n", latest.Notes.Select(note => "• " + note));
        if (_latestNotes.Text != latestText)
            _latestNotes.Text = latestText;
        _latestNotes.Visibility = latest is null ? Visibility.Collapsed : Visibility.Visible;
        _checkUpdates.IsEnabled = _app.CanCheckUpdates;
        _installUpdate.IsEnabled = _app.CanInstallUpdate;
        _installUpdate.ToolTip = Tr.T("Обновить и перезапустить счётчик одним действием; игру закрывать не нужно, данные и черновики сохранятся");
        // The target version appears in the label only when ReleaseUpdater.IsNewer reports the
        // latest release as newer.
        _installUpdate.Content = latest is not null && ReleaseUpdater.IsNewer(latest)
            ? Tr.T("Обновить до ") + latest.Version : Tr.T("Обновить");
        _status.Text = Tr.T(_app.ModeLabel + "\n" + _app.Status);
        // Time limits are keyed by the NPC id written as an invariant-culture string, and the
        // stored value is used as seconds.
        _limitTarget.Text = _app.View.Target is { } limitTarget
            ? Tr.T("Текущая цель: ") + limitTarget.Name + " · NPC " + limitTarget.NpcId +
              (_app.Settings.BossTimeLimits.TryGetValue(limitTarget.NpcId.ToString(CultureInfo.InvariantCulture), out var limit)
                  ? Tr.T(" · лимит ") + Ui.Duration(TimeSpan.FromSeconds(limit)) : Tr.T(" · лимит не задан"))
            : Tr.T("Текущей цели нет.") +
              (_app.Settings.BossTimeLimits.Count > 0 ? Tr.T(" Сохранено лимитов: ") + _app.Settings.BossTimeLimits.Count + "." : "");
        if (_app.View.Notice.Length > 0) _status.Text += Tr.T("\nДанные боя: ") + _app.View.Notice;
        if (_app.CaptureHistoryNotice is { Length: > 0 } historyDetail) _status.Text += "\n" + historyDetail;
        _performance.Text = _app.Performance.Message + Tr.T("\nПинг — оценка по подтверждениям TCP ACK, включая задержку подтверждения сервера. Это не ICMP-пинг и не значение клиента игры; без свежих пакетов значение скрывается.");
        var dataNotice = _app.DataNotice.Split('\n')[0];
        // Keeps the first line only and cuts it to 500 characters plus an ellipsis.
        _data.Text = dataNotice.Length <= 500 ? dataNotice : dataNotice[..500] + "…";
        _reminderSummary.Text = _app.ReminderSummary;
        _reminderNotice.Text = _app.ReminderNotice;
        UpdateFieldBosses();
        UpdateAutomaticBosses();
        UpdateBossReminders();
        UpdateCubes();
        UpdateCommentator();
        _show.IsChecked = _app.Overlay.IsVisible;
        _lock.IsChecked = _app.Overlay.Locked;
        var idle = !_app.Busy && !_app.IsCapturing;
        // Replay, pcap and demo start only when nothing is busy and no capture is running.
        _replay.IsEnabled = _pcap.IsEnabled = _demo.IsEnabled = idle;
        _pauseReplay.IsEnabled = _finishReplay.IsEnabled = _app.CanControlReplay;
        _pauseReplay.Content = _app.ReplayPaused ? Tr.T("Продолжить") : Tr.T("Пауза");
        _saveFight.IsEnabled = _app.CanSaveFight;
        _saveFight.Content = _app.SaveFightLabel;
        _replayProgress.Text = _app.ReplayProgress;
        _record.IsEnabled = _adapters.IsEnabled = !_app.IsCapturing && !_app.Busy;
        // While capturing, the record box mirrors the live recording state. On the first refresh
        // after capture stops it is cleared once, then left to the user, because _wasCapturing
        // holds the previous state.
        if (_app.IsCapturing) _record.IsChecked = _app.IsRecording;
        else if (_wasCapturing) _record.IsChecked = false;
        _wasCapturing = _app.IsCapturing;
        _refreshAdapters.IsEnabled = _checkCapture.IsEnabled = !_app.Busy && !_app.IsCapturing;
        _region.IsEnabled = _clientVersion.IsEnabled = !_app.IsCapturing && !_app.Busy;
        _markCapture.IsEnabled = _observedDamage.IsEnabled = _captureAction.IsEnabled = _app.CanMarkCapture;
        _observedItem.IsEnabled = _observedQuantity.IsEnabled = _app.CanMarkCapture;
        _startRecording.IsEnabled = !_app.Busy && !_app.ClosingApplication && !_app.IsRecording;
        _stopRecording.IsEnabled = !_app.Busy && !_app.ClosingApplication && _app.IsRecording;
        // Drops are rebuilt only when the application exposes a different loot object, not on
        // every refresh.
        if (!ReferenceEquals(_shownLoot, _app.Loot))
        {
            _shownLoot = _app.Loot;
            // A null loot object sets ItemsSource to null, which empties the list.
            _drops.ItemsSource = _shownLoot?.Drops.Select(drop => new DropOption(drop)).ToArray();
        }
        _sync = false;
    }
}
