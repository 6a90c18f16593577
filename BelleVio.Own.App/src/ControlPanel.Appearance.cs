/*
 * Builds the control panel's appearance page. It also adds the profile and hotkey editors to
 * _keysPage and the boss time-limit and Discord sections to _fightPage. AppearancePage groups
 * controls into Sections. Each control reads its starting value from _app or _app.Settings once,
 * when it is built. Most handlers write the new value back to Settings, call SaveSettings, and
 * then update the overlay with Refresh, SetLook, UpdateFade or UpdateChrome. ProfileEditor and
 * HotkeyEditor return finished panels that AppearancePage places. _keysPage and _fightPage must
 * already exist when AppearancePage runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BelleVio.Own.App;

public sealed partial class ControlPanel : Window
{
    private UIElement AppearancePage()
    {
        // Page returns the root stack; every appearance section below is appended to it in order,
        // and it is the value returned.
        StackPanel appear = Page(Tr.T("Размер строк и цвет класса сохраняются для DPS и HPS."));

        var overlayBox = new StackPanel();
        overlayBox.Children.Add(_show);
        overlayBox.Children.Add(_lock);
        // Showing the overlay uses Hidden rather than Collapsed. Both directions persist through
        // TrySave, not SaveSettings.
        _show.Checked += (_, _) => { _app.Overlay.Visibility = Visibility.Visible; TrySave(); };
        _show.Unchecked += (_, _) => { _app.Overlay.Visibility = Visibility.Hidden; TrySave(); };
        // While _sync is set, toggling the lock box does not reach the app. This lets code set the
        // box to match the app's state without locking again or re-saving.
        _lock.Checked += (_, _) => { if (!_sync) { _app.SetLocked(true); _app.SaveSettings(); } };
        _lock.Unchecked += (_, _) => { if (!_sync) { _app.SetLocked(false); _app.SaveSettings(); } };
        overlayBox.Children.Add(Flow(Button(Tr.T("DPS · урон"), () => _app.SetMetric(MeterMetric.Dps)),
            Button(Tr.T("HPS · лечение"), () => _app.SetMetric(MeterMetric.Hps))));
        overlayBox.Children.Add(Wrap(Tr.T(
            "Перетащите оверлей за заголовок — у края экрана он прилипнет; размер меняйте за любой край. " +
            "Положение запоминается для каждого монитора. Ваша строка выделена золотым и закрепляется внизу, если ушла за прокрутку."), 12));
        // The method group is passed directly, so the button calls the overlay's ResetPlacement
        // with no extra save or refresh here.
        overlayBox.Children.Add(Button(Tr.T("Вернуть оверлей на экран"), _app.Overlay.ResetPlacement));
        appear.Children.Add(Section(Tr.T("Положение и показатель"), overlayBox));

        var parts = new StackPanel();
        parts.Children.Add(Wrap(Tr.T(
            "Оверлей можно разделить: цель и таймеры — отдельными окнами, каждое со своим местом и шириной. «Расставить окна» показывает рамки всех частей: тащите за любое место, тяните за края, затем нажмите ещё раз, чтобы закрепить."), 12));
        var arrange = Primary(Tr.T("Расставить окна"), _app.ToggleArranging);
        // The tooltip is the Arrange hotkey text as it is when the page is built. A later save in
        // the hotkey editor does not change it.
        arrange.ToolTip = _app.HotkeyMap[HotkeyAction.Arrange];
        parts.Children.Add(Flow(arrange,
            Button(Tr.T("Справа столбцом"), () => _app.ApplyPreset(LayoutPreset.RightColumn)),
            Button(Tr.T("Снизу по центру"), () => _app.ApplyPreset(LayoutPreset.BottomCenter)),
            Button(Tr.T("Компактно в углу"), () => _app.ApplyPreset(LayoutPreset.CompactCorner)),
            Button(Tr.T("Раздельно"), () => _app.ApplyPreset(LayoutPreset.Separate))));
        parts.Children.Add(Wrap(Tr.T(
            "«Раздельно» включает все отдельные окна — урон, лечение, цель, добыча, таймеры — и расставляет их. " +
            "Вернуть всё в одно окно: снимите флажки ниже."), 12));
        parts.Children.Add(Wrap(Tr.T(
            "Части прилипают к краям экрана и друг к другу и помнят ближайший угол экрана, поэтому остаются на месте при смене разрешения. Двойной щелчок по заголовку счётчика сворачивает его до итога."), 12));
        // The widget properties may be null; "?.Enabled == true" maps a null widget to an
        // unchecked box instead of throwing.
        PartBox(Tr.T("Цель отдельным окном · HP, время до убийства, лимит и кнопка добычи"),
            _app.TargetWidget?.Enabled == true, on => _app.ToggleTargetWidget(on));
        PartBox(Tr.T("Таймеры событий и боссов отдельным окном"),
            _app.TimersWidget?.Enabled == true, on => _app.ToggleTimersWidget(on));
        PartBox(Tr.T("Лечение (HPS) отдельным окном · счётчик показывает урон, лечение — рядом"),
            _app.HealingWidget?.Enabled == true, on => _app.ToggleHealingWidget(on));
        PartBox(Tr.T("Добыча отдельным окном · список возможной добычи цели всегда на виду"),
            _app.LootWidget?.Enabled == true, on => _app.ToggleLootWidget(on));
        // Each of these toggles saves before updating the overlay. HoverControls also calls
        // UpdateChrome, and FadeOutOfCombat uses only UpdateFade with no Refresh.
        PartBox(Tr.T("Скрывать отдельные таймеры во время боя"), _app.Settings.HideTimersInCombat,
            on => { _app.Settings.HideTimersInCombat = on; _app.SaveSettings(); _app.Refresh(); });
        PartBox(Tr.T("Служебные кнопки оверлея — только при наведении курсора"), _app.Settings.HoverControls,
            on => { _app.Settings.HoverControls = on; _app.SaveSettings(); _app.Refresh(); _app.Overlay.UpdateChrome(); });
        PartBox(Tr.T("Приглушать оверлей вне боя"), _app.Settings.FadeOutOfCombat, on =>
        { _app.Settings.FadeOutOfCombat = on; _app.SaveSettings(); _app.Overlay.UpdateFade(); });
        PartBox(Tr.T("Компактные строки участников"), _app.Settings.CompactRows, on =>
        { _app.Settings.CompactRows = on; _app.SaveSettings(); _app.Refresh(); });
        appear.Children.Add(Section(Tr.T("Части оверлея и расстановка"), parts));

        var style = new StackPanel();
        // Items are the translated palette names in PanelPalette.All order, so a selected index
        // maps straight back to a palette. If the current palette Id is not in All, FindIndex
        // gives -1 and nothing is selected.
        var theme = new ComboBox
        {
            ItemsSource = PanelPalette.All.Select(palette => Tr.T(palette.Name)).ToArray(), Width = 300,
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 8),
            SelectedIndex = Array.FindIndex(PanelPalette.All, palette => palette.Id == Ui.Palette.Id)
        };
        theme.SelectionChanged += ThemeChanged;
        style.Children.Add(Ui.Text(Tr.T("Тема окна управления · оверлей в игре остаётся тёмным"), 13));
        style.Children.Add(theme);
        // The language labels are not passed through Tr.T. SelectedIndex maps "ru" to 1 and "en"
        // to 2; any other value, including an empty one, selects 0.
        var language = new ComboBox
        {
            ItemsSource = new[] { "Как в Windows · Like Windows", "Русский", "English" }, Width = 300,
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 8),
            SelectedIndex = _app.Settings.Language switch { "ru" => 1, "en" => 2, _ => 0 }
        };
        language.SelectionChanged += LanguageChanged;
        style.Children.Add(Ui.Text("Язык интерфейса · Language", 13));
        style.Children.Add(language);
        // The item order must match the OverlayLayout values. The current layout is cast straight
        // to an index, and the selection is cast straight back.
        var mode = new ComboBox
        {
            ItemsSource = new[] { Tr.T("Авто — «Бой» во время боя"), Tr.T("Бой — таблица и цель"), Tr.T("Полный — с добычей и таймерами"), Tr.T("Мини — одна строка с вашим DPS") },
            SelectedIndex = (int)_app.Settings.OverlayLayout, Width = 300,
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 8)
        };
        mode.SelectionChanged += (_, _) =>
        {
            // Math.Max turns a cleared selection (-1) into 0, the first layout.
            _app.Settings.OverlayLayout = (OverlayLayout)Math.Max(0, mode.SelectedIndex);
            _app.SaveSettings(); _app.Refresh();
        };
        style.Children.Add(mode);
        // The "0%" format multiplies by 100, so a scale of 1.15 shows as "115%".
        var scaleLabel = Ui.Text(_app.Settings.OverlayScale.ToString("0%"), 12, Ui.Accent);
        // Snapping to 0.05 ticks over 0.9–1.5 allows 13 positions: 0.9, 0.95 … 1.5.
        var scale = new Slider
        {
            Minimum = 0.9, Maximum = 1.5, Value = _app.Settings.OverlayScale,
            TickFrequency = 0.05, IsSnapToTickEnabled = true, Margin = new Thickness(0, 8, 0, 4)
        };
        // The handler runs on every snapped step while dragging. Each step saves settings and
        // reapplies both background alpha and scale.
        scale.ValueChanged += (_, _) =>
        {
            _app.Settings.OverlayScale = scale.Value;
            scaleLabel.Text = scale.Value.ToString("0%");
            _app.SaveSettings();
            _app.Overlay.SetLook(_app.Settings.BackgroundAlpha, _app.Settings.OverlayScale);
        };
        style.Children.Add(Ui.Text(Tr.T("Масштаб оверлея"), 13));
        style.Children.Add(scale);
        style.Children.Add(scaleLabel);
        style.Children.Add(Ui.Text(Tr.T("Колонки · средний DPS за бой показан всегда"), 13));
        (OverlayColumns flag, string labelText)[] columns =
        [
            (OverlayColumns.CurrentRate, Tr.T("Текущий DPS · последние 5 секунд")),
            (OverlayColumns.Total, Tr.T("Урон / лечение за бой")),
            (OverlayColumns.Share, Tr.T("Доля, %")),
            (OverlayColumns.Critical, Tr.T("Криты, %")),
            (OverlayColumns.Taken, Tr.T("Получено урона")),
            (OverlayColumns.Deaths, Tr.T("Смерти")),
            (OverlayColumns.Power, Tr.T("CP из профиля NC"))
        ];
        // Each iteration's lambdas capture their own column tuple, so every box toggles only its
        // own OverlayColumns flag. The initial state is a HasFlag test on the saved mask.
        foreach (var column in columns)
        {
            var box = Check(column.labelText);
            box.IsChecked = _app.Settings.OverlayColumns.HasFlag(column.flag);
            box.Checked += (_, _) => SetColumn(column.flag, true);
            box.Unchecked += (_, _) => SetColumn(column.flag, false);
            style.Children.Add(box);
        }
        var focus = Check(Tr.T("Только цель: DPS по текущей цели (босс) без аддов · живой бой"));
        focus.IsChecked = _app.FocusTarget;
        // Turning on target focus also pauses a running replay, because the focus view is for the
        // live fight. Turning it off leaves replay state alone.
        focus.Checked += (_, _) => { _app.FocusTarget = true; if (_app.CanControlReplay && !_app.ReplayPaused) _app.ToggleReplayPause(); };
        focus.Unchecked += (_, _) => _app.FocusTarget = false;
        style.Children.Add(focus);
        style.Children.Add(Wrap(Tr.T("Смерти считаются по игровому сообщению смерти; воскрешение того же игрока не разделяет бой."), 12));
        appear.Children.Add(Section(Tr.T("Режим, масштаб и колонки"), style));

        // The profile editor goes onto the keys page, not the appearance page. The hotkey section
        // inserted at index 0 further down ends up above it.
        _keysPage.Children.Add(Section(Tr.T("Профили · соло, группа, рейд"), ProfileEditor()));

        var fightBox = new StackPanel();
        fightBox.Children.Add(Wrap(Tr.T(
            "Свой лимит боя для NPC: оверлей покажет «лимит м:сс» рядом с HP цели. Источника таймеров ярости нет, поэтому значение задаёте вы — например, 8:30 или 10."), 12));
        // _limitTarget and _limitMinutes are shared fields, so LimitSet and LimitClear read and
        // write the same controls shown here.
        fightBox.Children.Add(_limitTarget);
        fightBox.Children.Add(Flow(
            Field(Tr.T("Лимит, минуты"), _limitMinutes),
            Button(Tr.T("Задать для текущей цели"), LimitSet),
            Button(Tr.T("Убрать"), LimitClear)));
        _fightPage.Children.Add(Section(Tr.T("Лимит времени босса"), fightBox));

        var discordBox = new StackPanel();
        discordBox.Children.Add(Wrap(Tr.T(
            "Кнопка ✉ в оверлее отправит итог боя (топ-5) в канал Discord. Создайте вебхук в настройках канала Discord → Интеграции и вставьте его адрес. Адрес хранится только в локальных настройках; без него кнопки нет."), 12));
        // A PasswordBox keeps the webhook address masked on screen. It starts with the saved
        // value.
        var webhook = new PasswordBox
        {
            Width = 420, Margin = new Thickness(0, 4, 6, 4), Password = _app.Settings.DiscordWebhook
        };
        discordBox.Children.Add(Flow(webhook, Button(Tr.T("Сохранить"), () =>
        {
            // Save trims the address before storing it. Refresh lets the overlay react to the new
            // value, such as showing or hiding the send button the note above describes.
            _app.Settings.DiscordWebhook = webhook.Password.Trim();
            _app.SaveSettings();
            _app.Refresh();
        }), Button(Tr.T("Удалить"), () =>
        {
            // Delete clears both the box and the stored address, so a later Save without typing
            // stores an empty address.
            webhook.Password = "";
            _app.Settings.DiscordWebhook = "";
            _app.SaveSettings();
            _app.Refresh();
        })));
        _fightPage.Children.Add(Section(Tr.T("Итог в Discord"), discordBox));

        // Index 0 puts hotkeys first on the keys page, ahead of the profiles section added earlier
        // and anything else already there.
        _keysPage.Children.Insert(0, Section(Tr.T("Горячие клавиши"), HotkeyEditor()));

        var glassBox = new StackPanel();
        glassBox.Children.Add(Ui.Text(Tr.T("Прозрачность фона"), 13));
        var alphaLabel = Ui.Text(_app.Settings.BackgroundAlpha.ToString("0.00"), 12, Ui.Accent);
        // Unlike the scale slider, alpha does not snap to ticks, so values are continuous in
        // 0.15–1.0. The label rounds for display; for example, 0.4372 shows as "0.44".
        var alpha = new Slider
        {
            Minimum = 0.15, Maximum = 1.0, Value = _app.Settings.BackgroundAlpha,
            TickFrequency = 0.05, Margin = new Thickness(0, 12, 0, 8)
        };
        alpha.ValueChanged += (_, _) =>
        {
            _app.Settings.BackgroundAlpha = alpha.Value;
            alphaLabel.Text = alpha.Value.ToString("0.00");
            _app.SaveSettings();
            _app.Overlay.SetLook(_app.Settings.BackgroundAlpha, _app.Settings.OverlayScale);
        };
        glassBox.Children.Add(alpha);
        glassBox.Children.Add(alphaLabel);
        glassBox.Children.Add(Wrap(Tr.T("Текст и иконки остаются чёткими."), 12));
        appear.Children.Add(Section(Tr.T("Прозрачность"), glassBox));

        var soundBox = new StackPanel();
        soundBox.Children.Add(Ui.Text(Tr.T("Громкость напоминаний"), 13));
        var volume = new Slider { Minimum = 0, Maximum = 1, Value = _app.Settings.Volume, TickFrequency = 0.1, Margin = new Thickness(0, 12, 0, 8) };
        // The sound plays on every value change, including each step of a drag. It plays after
        // Settings.Volume is updated and before the save.
        volume.ValueChanged += (_, _) =>
        {
            _app.Settings.Volume = volume.Value;
            _app.PlaySound();
            _app.SaveSettings();
        };
        soundBox.Children.Add(volume);
        soundBox.Children.Add(Button(Tr.T("Проверить звук"), _app.PlaySound));
        appear.Children.Add(Section(Tr.T("Звук"), soundBox));

        // The healing disclosure text is used as RowSelection provides it, without Tr.T, and
        // always closes the page.
        appear.Children.Add(Wrap(RowSelection.HealingDisclosure, 12));
        return appear;

        // This local function is declared after the return but is called earlier; each call
        // appends a checkbox to the parts panel. It must run before the parts Section is added for
        // its boxes to appear there.
        void PartBox(string text, bool isChecked, Action<bool> changed)
        {
            var box = Check(text);
            box.IsChecked = isChecked;
            box.Checked += (_, _) => changed(true);
            box.Unchecked += (_, _) => changed(false);
            parts.Children.Add(box);
        }
    }

    /// <summary>
    /// Builds one row per profile with Save and Apply, the auto-switch checkbox, and a summary
    /// line. After every action, ShowProfiles rewrites the summary from Settings.OverlayProfiles.
    /// </summary>
    private UIElement ProfileEditor()
    {
        var page = new StackPanel();
        page.Children.Add(Wrap(Tr.T(
            "Профиль запоминает колонки, масштаб, режим и размер оверлея. Настройте вид и сохраните его для нужного размера группы. После применения профиля флажки колонок и ползунок масштаба выше обновятся при следующем открытии управления; сам оверлей меняется сразу."), 12));
        var summary = Wrap("", 12);
        // Formats each profile as "title: layout, scale x", or the translated "not saved" when no
        // entry exists. The "0.##" format drops trailing zeros, so 1.0 gives "1x" and 1.25 gives
        // "1.25x".
        void ShowProfiles()
        {
            var lines = RowSelection.Profiles.Select(name =>
            {
                var profile = _app.Settings.OverlayProfiles.GetValueOrDefault(name);
                return RowSelection.ProfileTitle(name) + ": " + (profile is null ? Tr.T("не сохранён") :
                    profile.Layout + ", " + profile.Scale.ToString("0.##") + "x");
            });
            // Entries are joined with "; " in RowSelection.Profiles order, so the summary always
            // lists every profile, saved or not.
            summary.Text = Tr.T("Сохраненные профили") + ": " + string.Join("; ", lines);
        }
        // profileName is a per-iteration foreach variable, so each row's Save and Apply buttons
        // act on their own profile.
        foreach (var profileName in RowSelection.Profiles)
            page.Children.Add(Flow(Ui.Text(RowSelection.ProfileTitle(profileName), 13),
                Button(Tr.T("Сохранить текущий вид"), () =>
                {
                    // SaveProfile takes the profile from Settings and saves them together.
                    _app.SaveProfile(profileName);
                    _app.Report(RowSelection.ProfileTitle(profileName) + ": сохранен");
                    ShowProfiles();
                }),
                Button(Tr.T("Применить"), () =>
                {
                    // ApplyProfile copies the profile onto Settings and saves them; the view is then
                    // refreshed. The column checkboxes and scale slider on this page are built once
                    // and are not updated by this.
                    // An unsaved profile is not applied; ApplyProfile has reported it.
                    if (!_app.ApplyProfile(profileName)) return;
                    _app.Refresh();
                    _app.Report(RowSelection.ProfileTitle(profileName) + ": применен");
                    ShowProfiles();
                })));
        var auto = Check(Tr.T("Переключать автоматически по числу участников: 1 — соло, 2–4 — группа, 5 и больше — рейд"));
        auto.IsChecked = _app.Settings.AutoProfile;
        // Checking the box stores AutoProfile first, then switches by the current participant
        // count. For example, 3 participants would select the group profile, per the label's
        // ranges.
        auto.Checked += (_, _) =>
        {
            _app.Settings.AutoProfile = true;
            // Switching on runs an immediate check against the current party size: SwitchProfileFor
            // applies the saved profile for it, which refreshes the overlay.
            _app.SwitchProfileFor(_app.View.Participants.Count);
            _app.SaveSettings(); _app.Report(Tr.T("Автопрофиль включен")); ShowProfiles();
        };
        // Unchecking only clears the flag and saves; the profile already applied stays in place.
        auto.Unchecked += (_, _) => { _app.Settings.AutoProfile = false; _app.SaveSettings(); ShowProfiles(); };
        page.Children.Add(auto);
        page.Children.Add(summary);
        ShowProfiles();
        return page;
    }

    /// <summary>
    /// Creates one read-only box per HotkeyAction that records a pressed combination. Save
    /// validates all boxes together before anything is stored. A confirmation is reported only when
    /// RegisterHotkeys returns an empty array.
    /// </summary>
    private UIElement HotkeyEditor()
    {
        var page = new StackPanel();
        page.Children.Add(Wrap(Tr.T("Щёлкните поле и нажмите сочетание: Ctrl, Alt или Win плюс буква, цифра или F-клавиша (F1–F24 можно без них). Ctrl+Alt на польской, немецкой и других раскладках работает как AltGr — там лучше выбрать Ctrl+Shift или F-клавиши."), 12));
        var boxes = new Dictionary<HotkeyAction, TextBox>();
        foreach (var action in Enum.GetValues<HotkeyAction>())
        {
            var box = Ui.Input(_app.HotkeyMap[action], 170);
            // Read-only stops typed characters from entering the box, so its text changes only
            // through the key handler below.
            box.IsReadOnly = true;
            box.ToolTip = Tr.T("Нажмите новое сочетание");
            box.PreviewKeyDown += (_, args) =>
            {
                // Alt combinations arrive as Key.System with the real key in SystemKey. For
                // example, Alt+K yields Key.System with SystemKey K.
                Key key = args.Key == Key.System ? args.SystemKey : args.Key;
                // The recorded key is limited to letters, top-row digits and F1–F24. D7 gives "7"
                // through the offset from D0, and F5 gives "F5". Numpad keys, modifiers alone and
                // other keys give null.
                string? final = key is >= Key.A and <= Key.Z ? key.ToString()
                    : key is >= Key.D0 and <= Key.D9 ? ((int)key - (int)Key.D0).ToString()
                    : key is >= Key.F1 and <= Key.F24 ? key.ToString() : null;
                // Every key is consumed, including ones that are not recorded, so they neither
                // edit the box nor reach other handlers.
                args.Handled = true;
                // Pressing only a modifier, or an unsupported key, leaves the previous text
                // unchanged until a recordable key arrives.
                if (final is null) return;
                var modifiers = Keyboard.Modifiers;
                // Modifiers are always written in the order Ctrl, Alt, Shift, Win; for example,
                // "Ctrl+Shift+F5". A key with no modifiers is stored bare, and HotkeyText.Validate
                // decides at Save whether that is allowed.
                box.Text = (modifiers.HasFlag(ModifierKeys.Control) ? "Ctrl+" : "")
                         + (modifiers.HasFlag(ModifierKeys.Alt) ? "Alt+" : "")
                         + (modifiers.HasFlag(ModifierKeys.Shift) ? "Shift+" : "")
                         + (modifiers.HasFlag(ModifierKeys.Windows) ? "Win+" : "") + final;
            };
            boxes[action] = box;
            // The label is the action's name from HotkeyText.Names with its first character
            // upper-cased.
            var label = char.ToUpper(HotkeyText.Names[action][0]) + HotkeyText.Names[action][1..];
            page.Children.Add(Flow(Field(label, box)));
        }
        page.Children.Add(Flow(
            Button(Tr.T("Сохранить"), () =>
            {
                // If Validate returns a message, only that message is reported and nothing is
                // saved or re-registered.
                Dictionary<HotkeyAction, string> values = boxes.ToDictionary(pair => pair.Key, pair => pair.Value.Text.Trim());
                string? conflict = HotkeyText.Validate(values);
                if (conflict != null) _app.Report(conflict);
                else
                {
                    // The map is stored under each action's enum name, such as "Arrange". The
                    // overlay then re-registers from the saved settings.
                    _app.Settings.Hotkeys = values.ToDictionary(pair => pair.Key.ToString(), pair => pair.Value);
                    _app.SaveSettings();
                    if (_app.Overlay.RegisterHotkeys().Length == 0)
                        _app.Report(Tr.T("Горячие клавиши сохранены: ") + HotkeyText.Help(_app.HotkeyMap));
                    _app.Refresh();
                }
            }),
            Button(Tr.T("По умолчанию"), () =>
            {
                // Defaults clears Settings.Hotkeys to an empty map instead of storing the default
                // strings. The boxes are refilled from HotkeyText.Defaults so they show the
                // default combinations.
                _app.Settings.Hotkeys = new();
                _app.SaveSettings();
                foreach (var (action, box) in boxes) box.Text = HotkeyText.Defaults[action];
                if (_app.Overlay.RegisterHotkeys().Length == 0)
                    _app.Report(Tr.T("Восстановлены стандартные горячие клавиши."));
                _app.Refresh();
            })));
        return page;
    }
}
