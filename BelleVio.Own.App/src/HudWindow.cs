using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Screen = System.Windows.Forms.Screen;

namespace BelleVio.Own.App;

/// <summary>
/// Borderless, topmost glass window of one HUD part. Locked parts let clicks through to the game;
/// while arranging they can be dragged and resized from any edge. Placement is kept per monitor,
/// relative to the nearest corner of its work area, and snaps to the edges when close.
/// </summary>
public abstract class HudWindow : Window
{
    const double SnapDistance = 12, ResizeBorder = 6;
    bool _locked;

    protected HudWindow(App host, string title, double minWidth, double minHeight, Thickness framePadding)
    {
        Host = host;
        Title = title;
        Float(this);
        MinWidth = minWidth;
        MinHeight = minHeight;
        MaxWidth = 1600;
        MaxHeight = 1400;
        Frame = new Border
        {
            Padding = framePadding,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = DarkFantasyHud.Edge,
            Background = DarkFantasyHud.Glass(host.Settings.BackgroundAlpha),
            LayoutTransform = Scale,
        };
        Content = Frame;
        MouseEnter += (_, _) => SetHovered(true);
        MouseLeave += (_, _) => SetHovered(false);
        SourceInitialized += (_, _) =>
        {
            HwndSource.FromHwnd(Handle)?.AddHook(OnWindowMessage);
            ApplyClickThrough();
        };
    }

    protected App Host { get; }
    protected Border Frame { get; }
    protected ScaleTransform Scale { get; } = new(1, 1);
    public abstract string PartName { get; }
    public bool Arranging { get; private set; }
    protected bool Hovered { get; private set; }

    /// <summary>Clicks pass through a locked part to the game, unless the parts are being arranged.</summary>
    public bool Locked { get => _locked; set => SetLocked(value); }

    public Box Bounds => new(Left, Top, ActualWidth > 0 ? ActualWidth : Width, PartHeight);

    /// <summary>The rendered height, else the set height, else the minimum: a part sized to its content has no set height.</summary>
    double PartHeight => ActualHeight > 0 ? ActualHeight : double.IsFinite(Height) ? Height : MinHeight;

    nint Handle => new WindowInteropHelper(this).Handle;

    public void SetLocked(bool locked)
    {
        _locked = locked;
        ApplyClickThrough();
    }

    public void SetArranging(bool arranging)
    {
        Arranging = arranging;
        ResizeMode = arranging ? ResizeMode.CanResize : ResizeMode.NoResize;
        Frame.BorderBrush = arranging ? DarkFantasyHud.Gold : DarkFantasyHud.Edge;
        ApplyClickThrough();
        OnHoverChanged(Hovered);
    }

    protected virtual void OnHoverChanged(bool hovered)
    {
    }

    public void SetLook(double alpha, double scale)
    {
        Frame.Background = DarkFantasyHud.Glass(alpha);
        Scale.ScaleX = Scale.ScaleY = scale;
    }

    /// <summary>Points per monitor key, and the key of the monitor last used.</summary>
    protected abstract (IReadOnlyDictionary<string, double[]> Points, string Preferred) LoadPlacement();

    protected abstract void StorePlacement(string screen, double[] point, double width, double height);

    /// <summary>Places the part inside a monitor work area that has no stored point.</summary>
    protected abstract void DefaultPlacement(Rect area);

    protected void DragFrom(MouseButtonEventArgs e)
    {
        if (Locked && !Arranging || e.ButtonState != MouseButtonState.Pressed) return;
        DragMove();
        SavePlacement();
    }

    /// <summary>Moves and stores the part; the caller saves the settings once for all parts.</summary>
    public void MoveTo(double left, double top)
    {
        Left = left;
        Top = top;
        SnapAndStorePlacement();
    }

    /// <summary>Puts the part back at its default place on the primary monitor.</summary>
    public void ResetPlacement()
    {
        DefaultPlacement(Area(Screen.PrimaryScreen!));
        SavePlacement();
        Show();
    }

    /// <summary>The work area of the monitor that holds most of the part.</summary>
    public Box CurrentArea()
    {
        var area = Area(CurrentScreen());
        return new(area.Left, area.Top, area.Width, area.Height);
    }

    /// <summary>
    /// The stored point is [corner, horizontal distance, vertical distance]: corner bit 1 measures
    /// from the right edge, bit 2 from the bottom edge.
    /// </summary>
    protected void RestorePlacement()
    {
        var (points, preferred) = LoadPlacement();
        var screen = Screen.AllScreens.FirstOrDefault(item => item.DeviceName == preferred) ?? Screen.PrimaryScreen!;
        var area = Area(screen);
        if (!points.TryGetValue(screen.DeviceName, out var point) || point is not [var corner, var x, var y]
            || !double.IsFinite(x) || !double.IsFinite(y) || corner is not (0 or 1 or 2 or 3))
        {
            DefaultPlacement(area);
            return;
        }
        var height = PartHeight;
        Left = ((int)corner & 1) == 0 ? area.Left + x : area.Right - x - Width;
        Top = ((int)corner & 2) == 0 ? area.Top + y : area.Bottom - y - height;
        Left = Math.Max(area.Left, Math.Min(Left, area.Right - Width));
        Top = Math.Max(area.Top, Math.Min(Top, area.Bottom - height));
        // Before the first show the height is not yet the rendered one (a widget, the Mini bar):
        // the part is placed again once it is, so it comes back with the height it was saved with.
        if (!IsLoaded) Loaded += (_, _) => RestorePlacement();
    }

    /// <summary>Snaps the part to near work-area edges, stores it from its nearest corner and saves the settings.</summary>
    protected void SavePlacement()
    {
        SnapAndStorePlacement();
        Host.SaveSettings();
    }

    /// <summary>Snaps the part to near work-area edges and stores it from its nearest corner in the settings.</summary>
    void SnapAndStorePlacement()
    {
        var screen = CurrentScreen();
        var area = Area(screen);
        var (width, height) = (Bounds.Width, Bounds.Height);
        if (Math.Abs(Left - area.Left) < SnapDistance) Left = area.Left;
        if (Math.Abs(area.Right - Left - width) < SnapDistance) Left = area.Right - width;
        if (Math.Abs(Top - area.Top) < SnapDistance) Top = area.Top;
        if (Math.Abs(area.Bottom - Top - height) < SnapDistance) Top = area.Bottom - height;
        var right = Left + width / 2 > area.Left + area.Width / 2;
        var bottom = Top + height / 2 > area.Top + area.Height / 2;
        StorePlacement(screen.DeviceName,
            [(right ? 1 : 0) + (bottom ? 2 : 0), right ? area.Right - Left - width : Left - area.Left,
                bottom ? area.Bottom - Top - height : Top - area.Top],
            width, height);
    }

    Screen CurrentScreen()
    {
        var scale = DevicePixels();
        return Screen.FromRectangle(new System.Drawing.Rectangle((int)(Left * scale), (int)(Top * scale),
            (int)(Bounds.Width * scale), (int)(Bounds.Height * scale)));
    }

    static Rect Area(Screen screen)
    {
        var scale = DevicePixels();
        var area = screen.WorkingArea;
        return new Rect(area.Left / scale, area.Top / scale, area.Width / scale, area.Height / scale);
    }

    /// <summary>Device pixels per WPF unit at the system DPI.</summary>
    static double DevicePixels() => Screen.PrimaryScreen!.Bounds.Width / SystemParameters.PrimaryScreenWidth;

    void SetHovered(bool hovered)
    {
        Hovered = hovered;
        OnHoverChanged(hovered);
    }

    void ApplyClickThrough() => PassClicks(this, Locked && !Arranging);

    /// <summary>WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW: a window that never takes the focus and stays off Alt+Tab.</summary>
    internal const nint Passive = 0x08000000 | 0x80;

    /// <summary>A borderless, transparent, topmost window outside the taskbar that does not activate when shown.</summary>
    internal static void Float(Window window)
    {
        window.WindowStyle = WindowStyle.None;
        window.AllowsTransparency = true;
        window.Background = Brushes.Transparent;
        window.ResizeMode = ResizeMode.NoResize;
        window.Topmost = true;
        window.ShowInTaskbar = false;
        window.ShowActivated = false;
    }

    /// <summary>WS_EX_TRANSPARENT on the extended style makes the layered window transparent to clicks; extra styles are added as they are.</summary>
    internal static void PassClicks(Window window, bool through, nint extra = 0)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == 0) return;
        const nint Transparent = 0x20;
        var style = Overlay.Native.GetStyle(handle) | extra;
        Overlay.Native.SetStyle(handle, through ? style | Transparent : style & ~Transparent);
    }

    /// <summary>While arranging, the edges resize the borderless window; the end of a move or resize saves it.</summary>
    nint OnWindowMessage(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        const int HitTest = 0x84, ExitSizeMove = 0x232;
        if (message == ExitSizeMove) SavePlacement();
        if (message != HitTest || !Arranging) return 0;
        var point = PointFromScreen(new Point((short)(lParam & 0xFFFF), (short)((lParam >> 16) & 0xFFFF)));
        var left = point.X < ResizeBorder;
        var right = point.X > ActualWidth - ResizeBorder;
        var top = point.Y < ResizeBorder;
        var bottom = point.Y > ActualHeight - ResizeBorder;
        int code = top ? left ? 13 : right ? 14 : 12 : bottom ? left ? 16 : right ? 17 : 15 : left ? 10 : right ? 11 : 0;
        if (code == 0) return 0;
        handled = true;
        return code;
    }
}
