using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BelleVio.Own.App;

/// <summary>
/// The cube pointer over the game window: the compass arrow with the distance, the height and the
/// hint, placed by CubeGuidePlacement at the saved offset. Clicks pass through to the game, except
/// while the HUD is arranged, when it can be dragged to a new offset.
/// </summary>
internal sealed class CubeNavigationWindow : Window
{
    private const double GuideWidth = 260;
    private readonly App _app;
    private readonly CubeCompassView _compass = new();
    private readonly TextBlock _distance = DarkFantasyHud.Text("", 17);
    private readonly TextBlock _height = DarkFantasyHud.Text("", 12, DarkFantasyHud.Gold);
    private readonly TextBlock _hint = DarkFantasyHud.Text("", 11, DarkFantasyHud.Muted);
    private readonly Border _frame;
    private IntPtr _game;
    private bool _arranging, _dragging;

    public CubeNavigationWindow(App app)
    {
        _app = app;
        Title = "BelleVio";
        HudWindow.Float(this);
        Width = GuideWidth;
        SizeToContent = SizeToContent.Height;
        _hint.TextWrapping = TextWrapping.Wrap;
        var texts = new StackPanel { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(_distance);
        texts.Children.Add(_height);
        texts.Children.Add(_hint);
        var row = new DockPanel();
        DockPanel.SetDock(_compass, Dock.Left);
        row.Children.Add(_compass);
        row.Children.Add(texts);
        _frame = new Border
        {
            Child = row,
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = DarkFantasyHud.Edge,
            Background = DarkFantasyHud.Glass(app.Settings.BackgroundAlpha),
        };
        Content = _frame;
        MouseLeftButtonDown += (_, e) =>
        {
            if (!_arranging || e.ButtonState != MouseButtonState.Pressed) return;
            _dragging = true;
            try { DragMove(); }
            finally { _dragging = false; }
            SaveOffset();
        };
        SourceInitialized += (_, _) => ApplyClickThrough();
    }

    /// <summary>The client area of the game window in screen units; empty until the game window is found.</summary>
    public Box GameArea { get; private set; }

    /// <summary>Why the pointer cannot stand over the game, or null.</summary>
    public string? Status { get; private set; }

    public void Update(CubeGuidanceDisplay? guide, bool arranging, bool calibrating)
    {
        MeasureGame();
        if (_arranging != arranging)
        {
            _arranging = arranging;
            _frame.BorderBrush = arranging ? DarkFantasyHud.Gold : DarkFantasyHud.Edge;
            ApplyClickThrough();
        }
        // A stale position dims the arrow; with the camera known it turns with the view.
        _compass.SetDirection(guide?.Flight, guide is { Stale: true } ? Colors.Gray : null, guide?.Turn is not null);
        _distance.Text = guide?.Distance ?? Tr.T("Указатель куба");
        _height.Text = guide?.Height ?? "";
        _hint.Text = calibrating ? _app.CubeCameraHelp
            : arranging ? Tr.T("Перетащите указатель мышью; место сохранится.")
            : guide?.Turn is { } turn ? CubeGuidancePresentation.Heat(turn) + "\n" + guide.Hint
            : guide?.Hint ?? "";
        if (!IsVisible) Show();
        if (_dragging) return;
        _frame.Measure(new Size(GuideWidth, double.PositiveInfinity));
        var place = CubeGuidePlacement.Place(Area, GuideWidth, _frame.DesiredSize.Height,
            _app.Settings.CubeGuideOffsetX, _app.Settings.CubeGuideOffsetY);
        (Left, Top) = (place.Left, place.Top);
    }

    private Box Area => GameArea.Width > 0 ? GameArea : _app.Overlay.CurrentArea();

    /// <summary>The offset from the centred place, as CubeGuidePlacement.Place applies it.</summary>
    private void SaveOffset()
    {
        var area = Area;
        _app.Settings.CubeGuideOffsetX = Left - (area.Left + (area.Width - ActualWidth) / 2);
        _app.Settings.CubeGuideOffsetY = Top - (area.Top + (area.Height - ActualHeight) / 2);
        _app.SaveSettings();
    }

    private void MeasureGame()
    {
        if (_game == IntPtr.Zero || !IsWindow(_game))
        {
            _game = IntPtr.Zero;
            foreach (var process in Process.GetProcessesByName("AION2"))
                using (process)
                    if (_game == IntPtr.Zero) _game = process.MainWindowHandle;
        }
        var origin = new NativePoint();
        if (_game != IntPtr.Zero && GetClientRect(_game, out var client) && client.Right > 0 && ClientToScreen(_game, ref origin))
        {
            // Window pixels become WPF units at this window's scale.
            var dpi = VisualTreeHelper.GetDpi(this);
            GameArea = new Box(origin.X / dpi.DpiScaleX, origin.Y / dpi.DpiScaleY, client.Right / dpi.DpiScaleX, client.Bottom / dpi.DpiScaleY);
            Status = null;
        }
        else
        {
            GameArea = default;
            Status = Tr.T("Окно AION 2 не найдено или свёрнуто: указатель стоит над оверлеем.");
        }
    }

    /// <summary>Never takes the focus; clicks pass to the game unless arranging.</summary>
    private void ApplyClickThrough() => HudWindow.PassClicks(this, !_arranging, HudWindow.Passive);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(IntPtr window, out NativeRect rect);

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(IntPtr window, ref NativePoint point);
}
