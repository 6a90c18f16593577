/*
 * Builds the control panel's overview, diagnostics and recording pages and keeps the character
 * card and adapter list in step with the App. Pages are assembled from small styled factories
 * (Button, Primary, Wrap, Flow, Field, Section) and hosted through Navigate, which swaps the page
 * content and restyles the navigation buttons. Control handlers write back to the App only while
 * _sync is false, so values set from code are not echoed back as user choices. RefreshAdapters
 * sets _refreshingAdapters around its list rebuilds for the same reason, so rebuilding the list
 * never overwrites the saved adapter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using BelleVio.Own.Network;
using BelleVio.Own.Updates;
using Microsoft.Win32;

namespace BelleVio.Own.App;

public sealed partial class ControlPanel : Window
{
	/// <summary>
	/// Called on status updates. Text and dot colour come from OwnCharacterInfo.Card: Playing uses
	/// the Playing brush, Waiting uses gold, and any other state uses the line brush.
	/// </summary>
	private void UpdateCharacter()
	{
		var current = _app.OwnCharacter;
		var (name, server, status, state) = OwnCharacterInfo.Card(current, _app.IsCapturing);
		_characterName.Text = name;
		_characterServer.Text = server;
		_characterStatus.Text = status;
		_characterName.Foreground = current is null ? Ui.Muted : Ui.Ink;
		var dot = state switch
		{
			OwnCharacterInfo.State.Playing => Playing,
			OwnCharacterInfo.State.Waiting => Ui.Gold,
			_ => Ui.LineBrush
		};
		// The quick-status dot and the card dot share one brush, so both always show the same
		// state.
		_quickDot.Fill = _characterDot.Fill = dot;
		_quickStatus.Text = state switch
		{
			OwnCharacterInfo.State.Playing => current is null ? status : $"{current.Name} · {server}",
			OwnCharacterInfo.State.Waiting => current is null ? Tr.T("Измерение идёт") : $"{current.Name} · {server}",
			_ => Tr.T("Измерение остановлено")
		};
		// A character detected from traffic (not Remembered) gets an explanatory tooltip; a
		// missing or remembered one invites the user to enter the name and server by hand.
		_characterCard.ToolTip = current is not null && !current.Remembered
			? Tr.T("Ваш персонаж и сервер — определены по трафику игры")
			: Tr.T("Нажмите, чтобы указать ник и сервер. Игра присылает свой ник только на экране загрузки.");
		// With no character the role is Unknown, and the cache key below pairs it with a null
		// name.
		var role = current?.Role ?? CombatRole.Unknown;
		// The portrait is rebuilt only when the role or the character changes. This avoids reloading
		// the class icon and allocating a brush on every status update.
		if (_shownPortrait == (role, current?.Name))
		{
			return;
		}
		// Stored before the image is built, so the next call with the same role and name returns
		// early above.
		_shownPortrait = (role, current?.Name);
		// An Unknown role skips the icon lookup; if no image is loaded, the portrait falls back to
		// the role's flat fill.
		var image = role == CombatRole.Unknown ? null : Ui.LoadImage(_app.ClassIcon(role));
		_characterPortrait.Fill = image is not null ? new ImageBrush(image) { Stretch = Stretch.UniformToFill } : Ui.RoleFill(role);
		_characterPortrait.Stroke = Ui.LineBrush;
		_characterPortrait.StrokeThickness = 1;
		// The initial shows only without an image: a character named "abc" shows "A", and no
		// character shows "?"; with an image the text is empty.
		_characterInitial.Text = image is null && current is not null
			? current.Name[..1].ToUpperInvariant() : image is null ? "?" : "";
	}
	/// <summary>
	/// Navigation buttons are transparent until hovered or selected. The automation name is set
	/// explicitly because the content is an icon plus a label rather than plain text.
	/// </summary>
	private static Button NavigationButton(string glyph, string title, Action action)
	{
		// Starts from Ui.Button and then replaces its content with the icon plus label.
		var button = Ui.Button(title, action);
		button.Content = IconLabel(glyph, title);
		button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
		button.Background = Brushes.Transparent;
		button.BorderBrush = Brushes.Transparent;
		button.Foreground = Ui.Muted;
		button.MinHeight = 36;
		button.Padding = new Thickness(13, 6, 10, 6);
		button.Margin = new Thickness(0, 2, 0, 2);
		AutomationProperties.SetName(button, title);
		return button;
	}
	/// <summary>
	/// Each navigation button is restyled on every call, so exactly the selected one looks active
	/// and reports "Выбрано" as its automation item status.
	/// </summary>
	private void Navigate(Button selected, string title, UIElement page)
	{
		foreach (var button in _navigation)
		{
			var active = button == selected;
			button.Background = active ? Ui.Selected : Brushes.Transparent;
			button.BorderBrush = active ? Ui.SelectedEdge : Brushes.Transparent;
			button.Foreground = active ? Ui.Accent : Ui.Muted;
			AutomationProperties.SetItemStatus(button, active ? Tr.T("Выбрано") : "");
		}
		_pageTitle.Text = title;
		_pageHost.Content = page;
		// The quick capture button is hidden only while the overview page is shown; that page
		// already holds the _primary button.
		_quickCapture.Visibility = page == _overview ? Visibility.Collapsed : Visibility.Visible;
	}
	/// <summary>Opens the named control-panel section.</summary>
	public void ShowSection(string title) =>
		_navigation.FirstOrDefault(item => string.Equals(item.Tag as string, title, StringComparison.Ordinal))
			?.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
	/// <summary>
	/// Shared base style for the panel's buttons; Primary builds on it.
	/// </summary>
	private static Button Button(string text, Action action)
	{
		var button = Ui.Button(text, action);
		button.MinHeight = 36;
		button.Padding = new Thickness(12, 8, 12, 8);
		button.FontSize = 13;
		button.Margin = new Thickness(0, 3, 10, 3);
		return button;
	}
	private static Button Primary(string text, Action action)
	{
		// Same base, with accent colours and a taller minimum height (42 instead of 36).
		var button = Button(text, action);
		button.Background = Ui.Accent;
		button.Foreground = Ui.OnAccent;
		button.BorderBrush = Ui.Accent;
		button.FontWeight = FontWeights.SemiBold;
		button.MinHeight = 42;
		return button;
	}
	/// <summary>
	/// The label is a wrapping TextBlock so long option texts break across lines; the text is used
	/// as given, without Tr.T.
	/// </summary>
	private static CheckBox Check(string text) => new()
	{
		Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
		Foreground = Ui.Ink,
		Margin = new Thickness(0, 6, 0, 8)
	};
	/// <summary>
	/// Items display their Label property.
	/// </summary>
	private static ListBox List(double height) => new() { Height = height, Margin = new Thickness(0, 8, 0, 12), DisplayMemberPath = "Label" };
	/// <summary>
	/// Passes its text through Tr.T before showing it.
	/// </summary>
	private static TextBlock Wrap(string text, double size = 12) => new()
	{
		Text = Tr.T(text),
		FontSize = size,
		Foreground = Ui.Muted,
		TextWrapping = TextWrapping.Wrap,
		TextTrimming = TextTrimming.None,
		Margin = new Thickness(0, 4, 0, 8)
	};
	/// <summary>
	/// An empty intro adds no text block, leaving the page empty.
	/// </summary>
	private static StackPanel Page(string intro)
	{
		var page = new StackPanel();
		if (intro.Length > 0)
		{
			page.Children.Add(Wrap(intro, 13));
		}
		return page;
	}
	private static WrapPanel Flow(params UIElement[] children)
	{
		var panel = new WrapPanel { Margin = new Thickness(0, 4, 0, 8) };
		foreach (var child in children)
		{
			panel.Children.Add(child);
		}
		return panel;
	}
	/// <summary>
	/// Places a small muted label above its input.
	/// </summary>
	private static UIElement Field(string label, UIElement input) => new StackPanel
	{
		Margin = new Thickness(0, 0, 16, 8),
		Children = { Ui.Text(label, 12, Ui.Muted), input }
	};
	private static Border Section(string title, UIElement content)
	{
		var heading = Ui.Text(title, 15, null);
		heading.FontWeight = FontWeights.SemiBold;
		heading.Margin = new Thickness(0, 0, 0, 12);
		return new()
		{
			Background = Ui.Surface,
			BorderBrush = Ui.LineBrush,
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(10),
			Padding = new Thickness(20),
			Margin = new Thickness(0, 0, 0, 20),
			Child = new StackPanel { Children = { heading, content } }
		};
	}
	/// <summary>
	/// The status card holds mode, headline, detail, the primary action, the overlay button and the
	/// auto-capture box.
	/// </summary>
	private UIElement OverviewPage()
	{
		var page = Page("");
		_headline.Margin = new Thickness(0, 8, 0, 7);
		var panel = new StackPanel { Children = { _mode, _headline, _detail, Flow(_primary, Button(Tr.T("Показать оверлей"), _app.ShowOverlay)), _autoCapture } };
		panel.Children.Add(_historyNotice);
		// Only user changes reach AutoCaptureEnabled; ticks set while _sync is true are ignored.
		_autoCapture.Checked += (_, _) => { if (!_sync) _app.AutoCaptureEnabled = true; };
		_autoCapture.Unchecked += (_, _) => { if (!_sync) _app.AutoCaptureEnabled = false; };
		page.Children.Add(new Border { Background = Ui.Surface, BorderBrush = Ui.LineBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(22), Margin = new Thickness(0, 0, 0, 20), Child = panel });
		page.Children.Add(_overviewUpdate);
		var options = new StackPanel();
		options.Children.Add(Wrap(Tr.T("Переключайте DPS/HPS и настраивайте прозрачность в разделе «Оформление». Завершённые бои появляются в истории."), 13));
		options.Children.Add(Flow(_saveFight, Button(Tr.T("Сбросить бой"), _app.ResetFight)));
		options.Children.Add(_ncProfiles);
		options.Children.Add(Wrap(Tr.T("Имя персонажа и сервер отправляются в NC. Боевые записи не отправляются."), 11));
		_ncProfiles.Click += (_, _) =>
		{
			// If the App refuses the change, the box is reset to the stored NcProfiles setting so
			// it never shows an unapplied state.
			if (!_sync && !_app.ConfigureNcProfiles(_ncProfiles.IsChecked ?? false))
			{
				_ncProfiles.IsChecked = _app.Settings.NcProfiles;
			}
		};
		page.Children.Add(Section(Tr.T("Ваш оверлей"), options));
		// Diagnostics start collapsed.
		page.Children.Add(new Expander { Header = Tr.T("Диагностика"), IsExpanded = false, Content = Diagnostics() });
		return page;
	}
	private UIElement Diagnostics()
	{
		var page = new StackPanel();
		page.Children.Add(Ui.Text(Tr.T("Сеть игры"), 14, null));
		page.Children.Add(_adapters);
		page.Children.Add(_adapterNotice);
		// The choice is saved only when it came from the user and no capture or other work is
		// running, so the placeholder lists built by RefreshAdapters do not replace the stored
		// adapter.
		_adapters.SelectionChanged += (_, _) =>
		{
			if (!_sync && !_refreshingAdapters && !_app.IsCapturing && !_app.Busy
				&& _adapters.SelectedItem is CaptureAdapter adapter)
			{
				_app.Settings.Adapter = adapter.Name;
				_app.SaveSettings();
			}
		};
		page.Children.Add(Flow(_refreshAdapters, _checkCapture, Button(Tr.T("Скопировать диагностику"), CopyDiagnostics)));
		page.Children.Add(_status);
		page.Children.Add(_ncProfileNotice);
		page.Children.Add(new Expander { Header = Tr.T("Запись пакетов и ручные отметки"), Margin = new Thickness(0, 12, 0, 12), Content = RecordingControls() });
		var records = new StackPanel();
		records.Children.Add(Flow(_pcap, _replay, _demo));
		records.Children.Add(Flow(_pauseReplay, _finishReplay));
		records.Children.Add(_replayProgress);
		records.Children.Add(Wrap(Tr.T("PCAP — запись сети. JSONL — собственный формат событий. Демонстрация содержит вымышленные имена, урон и лечение."), 12));
		page.Children.Add(Section(Tr.T("Записи и демонстрация"), records));
		page.Children.Add(_performance);
		page.Children.Add(Button(Tr.T("Перезапустить измерение FPS"), _app.StartPerformance));
		page.Children.Add(Wrap(Tr.T("Предварительная версия: полнота подсчёта на текущем клиенте игры требует проверки")
			+ Tr.T(". Поддерживаются распознанные сообщения урона и лечения; захват не подтверждает полноту боя."), 12));
		return page;
	}
	private UIElement RecordingControls()
	{
		var page = new StackPanel();
		page.Children.Add(Flow(_startRecording, _stopRecording));
		page.Children.Add(Wrap(Tr.T("«Начать запись» само завершает текущее измерение и сохраняет бой, затем начинает отдельную запись. Перезаходить в игру не нужно. Запись и отметки остаются на вашем компьютере."), 12));
		page.Children.Add(_record);
		page.Children.Add(Flow(Field(Tr.T("Регион"), _region), Field(Tr.T("Версия клиента"), _clientVersion)));
		// Region and client version go into Settings on every keystroke, trimmed; nothing here
		// calls SaveSettings.
		_region.TextChanged += (_, _) => _app.Settings.CaptureRegion = _region.Text.Trim();
		_clientVersion.TextChanged += (_, _) => _app.Settings.ClientVersion = _clientVersion.Text.Trim();
		_captureAction.ItemsSource = new[]
		{
			Tr.T("Начало видео"), Tr.T("Смена цели"), Tr.T("Одиночный удар"), Tr.T("Критическое попадание"),
			Tr.T("Прямое лечение союзника"), Tr.T("Самолечение"), Tr.T("Получение предмета"),
			Tr.T("Открытие инвентаря без получения"), Tr.T("Призыв"), Tr.T("Групповой бой"), Tr.T("Конец боя")
		};
		// The item panel is shown only for the translated "Получение предмета" entry, because the
		// comparison is made against the translated string.
		_captureAction.SelectionChanged += (_, _) =>
			_itemObservation.Visibility = _captureAction.SelectedItem as string == Tr.T("Получение предмета")
				? Visibility.Visible : Visibility.Collapsed;
		// Set after the handler is attached, so the handler runs once and sets the item panel's
		// visibility for the first entry.
		_captureAction.SelectedIndex = 0;
		_observedDamage.ToolTip = Tr.T("Урон или лечение, видимое в игре или видео. Это только отметка для сверки, она не меняет DPS/HPS.");
		page.Children.Add(Flow(Field(Tr.T("Событие"), _captureAction),
			Field(Tr.T("Урон / лечение · необязательно"), _observedDamage), _markCapture));
		page.Children.Add(_itemObservation);
		page.Children.Add(Wrap(Tr.T("Запишите 30–60 секунд боя, лечения или получения предмета. «Остановить и открыть запись» дождётся сохранения traffic.pcap и session.json и откроет именно папку этой записи. Измерение будет остановлено."), 12));
		page.Children.Add(Button(Tr.T("Открыть папку записей"), () =>
		{
			try
			{
				// The folder is created first, so opening it works even before any recording
				// exists; any failure is reported instead of thrown.
				Directory.CreateDirectory(SettingsStore.CapturePath);
				Process.Start(new ProcessStartInfo(SettingsStore.CapturePath) { UseShellExecute = true });
			}
			catch (Exception exception)
			{
				_app.Report(Tr.T("Не удалось открыть папку: ") + exception.Message);
			}
		}));
		page.Children.Add(Wrap(Tr.T("Ручные отметки не меняют DPS. Записи содержат игровые сообщения и сохраняются локально: ")
			+ SettingsStore.CapturePath, 12));
		return page;
	}
	private async Task StopAndOpenRecordingAsync()
	{
		// Waits for the recording to stop before reading LastRecordingDirectory, which BeginStudy
		// sets when a recording study starts.
		await _app.StopRecordingAsync();
		// Nothing is opened if this window or the application closed while waiting, or if no
		// recording folder is known.
		if (_closed || _app.ClosingApplication || _app.LastRecordingDirectory is not { } directory)
		{
			return;
		}
		try { Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true }); }
		catch (Exception exception) { _app.Report(Tr.T("Не удалось открыть запись: ") + exception.Message); }
	}
	private void CopyDiagnostics()
	{
		try
		{
			// Five lines: product version, mode, capture headline, capture detail and status;
			// settings and game records are not included.
			Clipboard.SetText("BelleVio " + ProductInfo.VersionText + "\n" + _app.ModeLabel + "\n" + _app.CaptureHeadline + "\n" + _app.CaptureDetail + "\n" + _app.Status);
			_app.Report(Tr.T("Диагностика скопирована. Настройки и игровые записи в неё не включены."));
		}
		catch (Exception exception) when (exception is ExternalException or InvalidOperationException)
		{
			_app.Report(Tr.T("Не удалось скопировать диагностику: ") + exception.Message);
		}
	}
	private void RefreshAdapters()
	{
		// Adapters are not enumerated during a capture or other work; a placeholder list is built
		// only if none exists yet.
		if (_app.IsCapturing || _app.Busy)
		{
			if (_adapters.ItemsSource is null)
			{
				_refreshingAdapters = true;
				try
				{
					List<CaptureAdapter> cached =
					[
						new("", Tr.T("Автоматически · сеть игры"))
					];
					// During a capture the adapter actually in use is shown, falling back to the
					// saved setting.
					var selected = _app.IsCapturing ? _app.ActiveCaptureAdapter ?? _app.Settings.Adapter : _app.Settings.Adapter;
					// An empty name means the automatic entry, which is already present, so First
					// always finds a match.
					if (!string.IsNullOrEmpty(selected))
					{
						cached.Add(new CaptureAdapter(selected, _app.IsCapturing ? Tr.T("Текущий адаптер захвата") : Tr.T("Выбранный адаптер")));
					}
					_adapters.ItemsSource = cached;
					_adapters.SelectedItem = cached.First(adapter => adapter.Name == selected);
				}
				finally
				{
					_refreshingAdapters = false;
				}
			}
			return;
		}
		// Guards the SelectionChanged handler while ItemsSource and SelectedItem change below.
		_refreshingAdapters = true;
		try
		{
			var available = CapturePump.ListAdapters();
			List<CaptureAdapter> adapters =
			[
				new("", Tr.T("Автоматически · сеть игры")),
				.. available
			];
			var requested = _app.Settings.Adapter;
			// A saved adapter that is no longer listed is appended as unavailable, so it stays
			// selected and the setting is kept.
			if (!string.IsNullOrEmpty(requested) && !adapters.Any(adapter => adapter.Name == requested))
			{
				adapters.Add(new(requested, Tr.T("Выбранный адаптер недоступен")));
			}
			_adapters.ItemsSource = adapters;
			_adapters.SelectedItem = adapters.First(adapter => adapter.Name == requested);
			// An empty enumeration points the user to installing Npcap.
			_adapterNotice.Text = available.Count == 0
				? Tr.T("Адаптеры не найдены. Установите Npcap и обновите список.")
				: Tr.T("Автоматический выбор использует сеть игры; ручной выбор сохраняется только после вашего действия.");
		}
		catch (Exception exception)
		{
			// When enumeration throws, the list falls back to the automatic entry plus the saved
			// adapter, and the error text is shown.
			CaptureAdapter auto = new("", Tr.T("Автоматически · сеть игры"));
			List<CaptureAdapter> fallback = [auto];
			if (!string.IsNullOrEmpty(_app.Settings.Adapter))
			{
				fallback.Add(new(_app.Settings.Adapter, Tr.T("Выбранный адаптер недоступен")));
			}
			_adapters.ItemsSource = fallback;
			_adapters.SelectedItem = fallback.First(adapter => adapter.Name == _app.Settings.Adapter);
			_adapterNotice.Text = Tr.T("Список адаптеров недоступен: ") + exception.Message;
		}
		finally
		{
			_refreshingAdapters = false;
		}
	}
	private void OpenReplay()
	{
		OpenFileDialog dialog = new()
		{
			Title = Tr.T("Открыть JSONL событий"),
			Filter = Tr.T("События JSONL|*.jsonl|Все файлы|*.*"),
			CheckFileExists = true,
			InitialDirectory = Path.Combine(AppContext.BaseDirectory, "data")
		};
		// The replay is started without being awaited; the dialog opens in the data folder next to
		// the executable.
		if (dialog.ShowDialog(this) == true)
		{
			_ = _app.ReplayAsync(dialog.FileName);
		}
	}
	private void OpenPcap()
	{
		OpenFileDialog dialog = new()
		{
			Title = Tr.T("Открыть запись PCAP"),
			Filter = Tr.T("Записи PCAP|*.pcap|Все файлы|*.*"),
			CheckFileExists = true,
			InitialDirectory = SettingsStore.CapturePath
		};
		if (dialog.ShowDialog(this) == true)
		{
			// Opens in the capture folder, where this app writes its own recordings.
			_ = _app.OpenPcapAsync(dialog.FileName);
		}
	}
}
