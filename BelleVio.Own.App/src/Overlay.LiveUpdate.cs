/*
 * Refreshes the overlay's live text from a CombatView on each update and drives smooth bar and row
 * motion. UpdateLiveText writes timers, clock, own character, telemetry, meter totals and target
 * details into whichever text cells exist. StartAnimation hooks AnimateBars to
 * CompositionTarget.Rendering, and the two share the _animating and _lastFrame state. AnimateBars
 * advances every motion and unhooks itself once all motions have settled or the window is hidden.
 * The file also holds a lazily loaded skill-name map, the loot summary builder and user32 wrappers
 * for extended window styles and hotkeys.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Input;
using SkiaSharp;
using System.Text.Json;

namespace BelleVio.Own.App;

public sealed partial class Overlay : HudWindow
{
    /// <summary>
    /// Each cell is written only when its field is non-null, so a layout without that cell simply
    /// skips it; count is the participant figure in the total line.
    /// </summary>
    private void UpdateLiveText(CombatView view, int count)
    {
        UpdateCubeBanner();
        var now = DateTimeOffset.UtcNow;
        foreach (var binding in _timers)
        {
            // Example: Due 12:00:30, now 12:00:00 and ClockOffset 5 s give 25 s remaining.
            var remaining = binding.Due - now - binding.ClockOffset;
            // A boss timer at or past zero shows a translated waiting label instead of a duration,
            // and estimated timers get a "≈ " prefix.
            var value = (binding.Estimated ? "≈ " : "") + (binding.Boss && remaining <= TimeSpan.Zero ? Tr.T("Ожидается") : Ui.Duration(remaining));
            if (binding.Text.Text != value)
            {
                binding.Text.Text = value;
            }
        }
        // Every detail action receives the same now, so all of them render against one time
        // snapshot.
        foreach (var action in _timerDetails)
        {
            action(now);
        }
        if (_clockText is not null)
        {
            // The clock shows local time, while the timers above are computed in UTC.
            _clockText.Text = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
            AutomationProperties.SetName(_clockText, Tr.T("Местное время игрока: ") + _clockText.Text);
        }
        if (_ownText is not null)
        {
            var value = _app.OwnCharacterLabel ?? "";
            if (_ownText.Text != value)
            {
                _ownText.Text = value;
            }
        }
        if (_telemetryText is not null)
        {
            // A dash stands in when there is no frame rate or latency measurement yet.
            var fps = _app.Performance.FramesPerSecond?.ToString("0") ?? "—";
            var ping = _app.Latency?.Milliseconds.ToString("0") ?? "—";
            _telemetryText.Text = Tr.F("FPS {0}    ·    Пинг {1} мс", fps, ping);
            // The tooltip joins the performance message, a fixed note on how ping is estimated,
            // and either the measured peer or a prompt to start capture.
            _telemetryText.ToolTip = _app.Performance.Message + Tr.T("\nПинг — оценка по подтверждениям TCP ACK, включая задержку подтверждения сервера. Это не ICMP-пинг и не значение клиента игры. ") + (_app.Latency is { } latency ? Tr.T("Соединение: ") + latency.Peer : Tr.T("Начните захват; подтверждённых измерений пока нет."));
            AutomationProperties.SetName(_telemetryText, Tr.F("Частота кадров {0}, оценка пинга {1} миллисекунд", fps, ping));
        }
        // Only the Hps metric is labelled HPS, and every other metric shows DPS.
        var unit = _app.Metric == MeterMetric.Hps ? "HPS" : "DPS";
        if (_miniText is not null)
        {
            SetCell(_miniText, MiniLine(view));
        }
        if (_totalText is not null)
        {
            // The line has elapsed time, short rate, unit and participant count, plus a target
            // suffix only when focus-target mode is on in a live view.
            SetCell(_totalText, $"{Ui.Duration(view.Elapsed)} · {RowSelection.Short(RowSelection.Rate(view, _app.Metric))} {unit} · {count}{Tr.T(" уч.")}{(_app.FocusTarget && !IsArchive ? Tr.T(" · цель") : "")}");
        }
        if (_currentText is not null)
        {
            // The recent rate is blanked for archives and finished fights.
            _currentText.Text = IsArchive || view.Finished is not null ? "" : Tr.T("сейчас ") + RowSelection.Short(RowSelection.RecentRate(view, _app.Metric));
        }
        if (_targetText is not null)
        {
            SetCell(_targetText, view.Target is { } target ? _app.TargetLabel(target) : Tr.T("Цель не определена"));
        }
        if (_targetInfo is not null)
        {
            var details = new List<string>();
            if (view.Target?.Health is { } health && view.Target.MaximumHealth is { } maximum && maximum > 0)
            {
                // Example: health 4500 of maximum 6000 gives "75%", and a maximum of 0 is skipped
                // to avoid dividing by zero.
                details.Add($"{health * 100m / maximum:0.#}%");
            }
            // Time to kill is shown only while the fight is live and unfinished.
            if (!IsArchive && view.Finished is null && RowSelection.TimeToKill(view.Target, view) is { } ttk)
            {
                details.Add($"≈ {Ui.Duration(ttk)}{Tr.T(" до убийства")}");
            }
            if (RowSelection.LimitLeft(view, _app.Settings.BossTimeLimits) is { } left)
            {
                // A negative remaining limit is negated for display, so -12 s reads as exceeded by
                // 12 s.
                details.Add(left >= TimeSpan.Zero ? Tr.T("лимит ") + Ui.Duration(left) : Tr.T("лимит превышен на ") + Ui.Duration(-left));
            }
            _targetInfo.Text = string.Join(" · ", details);
        }
        if (_targetHealth is not null)
        {
            // When health is unknown, the bar keeps its last values.
            if (view.Target?.Health is { } health && view.Target.MaximumHealth is { } maximum && maximum > 0)
            {
                _targetHealth.Maximum = maximum;
                _targetHealth.Value = health;
                _targetHealth.ToolTip = $"HP {health:N0} / {maximum:N0}";
            }
        }
    }

    private void StartAnimation()
    {
        // Skips the hook when the loop is already running or when nothing would move, so the
        // handler is never subscribed twice.
        if (_animating || (_barBindings.All(binding => binding.Motion.IsSettled) && _rowBindings.All(binding => binding.Motion.IsSettled)))
        {
            return;
        }
        _animating = true;
        // Clearing _lastFrame makes the first frame advance by 0 s, so motions don't jump by the
        // idle time.
        _lastFrame = null;
        CompositionTarget.Rendering += AnimateBars;
    }

    private void StopAnimation()
    {
        if (!_animating)
        {
            return;
        }
        _animating = false;
        CompositionTarget.Rendering -= AnimateBars;
    }

    private void AnimateBars(object? sender, EventArgs args)
    {
        if (args is not RenderingEventArgs rendering)
        {
            return;
        }
        // Frames under 30 ms apart are dropped without updating _lastFrame, which caps updates at
        // about 33 per second while keeping the time that passed.
        if (_lastFrame is { } last && rendering.RenderingTime - last < TimeSpan.FromMilliseconds(30))
        {
            return;
        }
        // The step is clamped to 0–0.1 s, so a stall moves each motion by at most 100 ms worth.
        var elapsed = _lastFrame is { } previous ? Math.Clamp((rendering.RenderingTime - previous).TotalSeconds, 0, .1) : 0;
        _lastFrame = rendering.RenderingTime;
        // A hidden window ends the loop, and StartAnimation must be called again to resume.
        if (!IsVisible)
        {
            StopAnimation();
            return;
        }
        var animating = false;
        // The system client-area animation setting is passed to Advance, letting motions honour
        // it.
        var animate = SystemParameters.ClientAreaAnimation;
        foreach (var binding in _barBindings)
        {
            binding.Motion.Advance(elapsed, animate);
            // Motion.Value is a fraction of the host width, so a 200 px host at 0.35 gives a 70 px
            // bar.
            var width = binding.Host.ActualWidth * binding.Motion.Value;
            // Changes under 0.01 px are not written, which avoids needless layout work.
            if (Math.Abs(binding.Bar.Width - width) > .01)
            {
                binding.Bar.Width = width;
            }
            animating |= !binding.Motion.IsSettled;
        }
        foreach (var binding in _rowBindings)
        {
            binding.Motion.Advance(elapsed, animate);
            // Rows are laid out at TargetIndex and then shifted by the gap in rows, so Value 2.5
            // with target 4 gives −1.5 × RowPitch.
            binding.Translate.Y = (binding.Motion.Value - binding.TargetIndex) * RowPitch;
            animating |= !binding.Motion.IsSettled;
        }
        UpdatePinned();
        // The loop stops only after a frame in which every bar and row reported settled.
        if (!animating)
        {
            StopAnimation();
        }
    }

    internal sealed record SkillRow(string Skill, decimal Share, decimal Damage, decimal Dps, int Hits, decimal Critical, long MaxHit, int Casts);
    internal sealed record HealingRow(string Skill, decimal Share, decimal Healing, decimal Hps, decimal Self, decimal Others, int Ticks);

    /// <summary>
    /// Built once on first access. A missing file or one over 4 MiB yields an empty map. Entries
    /// with non-numeric keys or with names that are empty or over 64 characters are dropped. IO,
    /// access and JSON errors also give an empty map.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<uint, string>> SkillNames = new(() =>
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "data", "skill-names.json");
            if (!File.Exists(path) || new FileInfo(path).Length > 4 * 1024 * 1024)
            {
                return new Dictionary<uint, string>();
            }
            var raw = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>();
            return raw.Where(pair => uint.TryParse(pair.Key, out _) && pair.Value is { Length: > 0 and <= 64 })
                .ToDictionary(pair => uint.Parse(pair.Key), pair => pair.Value.Trim());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new Dictionary<uint, string>();
        }
    });

    internal sealed partial record LootRow(
        System.Windows.Media.ImageSource? Image,
        string Name,
        string Chance,
        int Sort,
        System.Windows.Media.Brush Accent,
        decimal Weight,
        string Detail,
        string Search);

    private static readonly HttpClient Discord = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Appends the loot summary to _sink, which must already be set. At most three drop rows are
    /// shown, followed by a button opening the full table when there are more and a note when there
    /// are none.
    /// </summary>
    private void AddLootSummary(LootProfile profile)
    {
        foreach (var drop in profile.Drops.Take(3))
        {
            var row = new Grid { Height = 26, Margin = new Thickness(0, 2, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(74) });
            var picture = Ui.LoadImage(drop.IconPath);
            // An icon that fails to load becomes a muted "?" with a tooltip explaining why.
            FrameworkElement icon = picture is null
                ? DarkFantasyHud.Text("?", 13, DarkFantasyHud.Muted)
                : new System.Windows.Controls.Image { Source = picture, Width = 20, Height = 20 };
            icon.ToolTip = picture is null ? Tr.T("Иконка предмета недоступна") : drop.Name;
            row.Children.Add(icon);
            // The name colour follows the rarity's order value, and the chance text is drawn
            // smaller and muted.
            AddCell(row, drop.Name, 1, 13, RarityInk(RowSelection.Rarity(drop.Rarity).Order), false);
            AddCell(row, Chance(drop), 2, 11, DarkFantasyHud.Muted, true);
            row.ToolTip = drop.Name + " · " + RowSelection.Rarity(drop.Rarity).Label + "\n" + profile.Source + "\n" + profile.Caveat;
            _sink!.Children.Add(row);
        }
        // Example: five drops give three rows plus a button whose label ends in "5".
        if (profile.Drops.Count > 3)
        {
            var button = DarkFantasyHud.Button(Tr.T("Все предметы · ") + profile.Drops.Count, () => LootDetails(profile));
            button.ToolTip = Tr.T("Таблица рядом с оверлеем: иконка, редкость, шанс, сортировка и фильтр");
            button.FontSize = 11; button.MinHeight = 22; button.Padding = new Thickness(5, 1, 5, 1);
            button.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _sink!.Children.Add(button);
        }
        if (profile.Drops.Count == 0)
        {
            _sink!.Children.Add(Wrapped(Tr.T("В источнике нет добычи для этого NPC ID. Это не означает, что предметы не выпадают."), DarkFantasyHud.Muted));
        }
    }

    internal static class Native
    {
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint Get64(nint window, int index);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int Get32(nint window, int index);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint Set64(nint window, int index, nint value);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongW")] private static extern int Set32(nint window, int index, int value);
        /// <summary>
        /// SetLastError lets a caller read the Win32 error code when registration fails.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)] public static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool UnregisterHotKey(nint window, int id);
        /// <summary>
        /// IntPtr.Size 8 selects the pointer-sized 64-bit entry point, and index -20 is
        /// GWL_EXSTYLE, so these read and write the extended window style.
        /// </summary>
        public static nint GetStyle(nint window) => IntPtr.Size == 8 ? Get64(window, -20) : new nint(Get32(window, -20));
        /// <summary>
        /// On 32-bit the value fits in an int, so ToInt32 passes it through to SetWindowLongW.
        /// </summary>
        public static void SetStyle(nint window, nint value) { if (IntPtr.Size == 8) Set64(window, -20, value); else Set32(window, -20, value.ToInt32()); }
    }
}
