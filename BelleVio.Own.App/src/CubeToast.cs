/*
 * Builds a borderless, transparent, topmost WPF card for a cube notice: a header with the found-at
 * text and a close button, a badge with title and status, a navigation card, coordinates and a
 * thin countdown bar along the bottom. ShowMessage stores the work area, fills the text through
 * UpdateContent, places the card, shows it without activation and restarts a stopwatch and a
 * timer. Each timer tick shrinks the bar, and after twelve seconds Dismiss hides the window so it
 * can be shown again later. When the native handle appears, a window hook and extended styles stop
 * mouse clicks from activating the card. Once the window is closed, a flag turns the public
 * methods and positioning into no-ops.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Path = System.Windows.Shapes.Path;

namespace BelleVio.Own.App;

/// <summary>
/// Topmost notice card shown when a cube is found. It never takes focus from the game window,
/// stays out of the taskbar and hides itself once its lifetime has run out.
/// </summary>
internal sealed class CubeToast : Window
{
    /// <summary>
    /// Win32 values for the extended-style index and flags used by MakePassive, and the
    /// mouse-activation message and reply used by WindowProcedure.
    /// </summary>
    private const int GwlExStyle = -20;
    private const int WsExNoActivate = 0x08000000;
    private const int WsExToolWindow = 0x00000080;
    private const int WmMouseActivate = 0x0021;
    private const int MaNoActivate = 3;

    /// <summary>
    /// The tick handler compares elapsed time against this value and also divides by it to size the
    /// countdown bar.
    /// </summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(12d);
    private static readonly Brush Mint = Solid(164, 219, 199);
    private static readonly Brush FineLine = Solid(135, 181, 169, 44);
    private static readonly Brush QuietInk = Solid(150, 167, 170);

    private readonly TextBlock _foundAt;
    private readonly TextBlock _title;
    private readonly TextBlock _status;
    private readonly TextBlock _navigation;
    private readonly TextBlock _detail;
    private readonly TextBlock _coordinates;
    /// <summary>
    /// Scale on the countdown bar fill: ScaleX 1 is a full bar and 0 an empty one.
    /// </summary>
    private readonly ScaleTransform _remaining;
    /// <summary>
    /// Measures how long the current notice has been visible; ShowMessage restarts it and
    /// StopLifetime stops it, so elapsed time freezes while the card is hidden.
    /// </summary>
    private readonly Stopwatch _visibleFor = new();
    /// <summary>
    /// Background priority lets input and layout run before each countdown tick.
    /// </summary>
    private readonly DispatcherTimer _timer = new(DispatcherPriority.Background);
    private readonly Border _navigationCard;
    /// <summary>
    /// ShowMessage replaces this whenever it receives a valid area; Position reads only this field.
    /// </summary>
    private Rect _workArea = SystemParameters.WorkArea;
    /// <summary>
    /// Kept so the Closed handler can remove the hook it added.
    /// </summary>
    private HwndSource? _source;
    /// <summary>
    /// Set once by the Closed handler and never reset.
    /// </summary>
    private bool _closed;

    public CubeToast()
    {
        _foundAt = Text(string.Empty, 10.5, QuietInk);
        _title = Text(string.Empty, 22, DarkFantasyHud.Ink);
        _status = Text(string.Empty, 12.5, Mint);
        _navigation = Text(string.Empty, 18, Mint);
        _detail = Text(string.Empty, 12.5, DarkFantasyHud.Muted);
        _coordinates = Text(string.Empty, 11, QuietInk);
        _remaining = new ScaleTransform(1, 1);

        Width = 440;
        // Height follows content, and each size change re-runs Position so Top is worked out again
        // for the new height.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.Manual;
        ShowActivated = false;
        ShowInTaskbar = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        // WPF requires WindowStyle.None when AllowsTransparency is true; the transparent
        // background lets the rounded outer border show its corners.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        FontFamily = new FontFamily("Segoe UI");
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        AutomationProperties.SetAutomationId(this, "CubeDiscoveryToast");
        // Pairs with the LiveRegionChanged event raised in UpdateContent.
        AutomationProperties.SetLiveSetting(this, AutomationLiveSetting.Polite);

        var root = new StackPanel { Margin = new Thickness(22, 17, 22, 18) };
        var header = new Grid();
        // Three header columns: the wordmark takes the remaining width, while the found-at text
        // and close button size to their content.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var wordmark = Text("BELLEVIO", 10.5, DarkFantasyHud.Muted);
        wordmark.FontWeight = FontWeights.SemiBold;
        header.Children.Add(wordmark);

        _foundAt.TextWrapping = TextWrapping.NoWrap;
        // Capped at 154 with an ellipsis; UpdateContent puts the full text in the tooltip.
        _foundAt.MaxWidth = 154;
        _foundAt.TextTrimming = TextTrimming.CharacterEllipsis;
        _foundAt.VerticalAlignment = VerticalAlignment.Center;
        _foundAt.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(_foundAt, 1);
        header.Children.Add(_foundAt);

        var close = CloseButton();
        // Negative top and bottom margins let the 30-high button take only 24 of the row's height,
        // and the right margin pulls it 5 into the panel padding.
        close.Margin = new Thickness(10, -3, -5, -3);
        Grid.SetColumn(close, 2);
        header.Children.Add(close);
        root.Children.Add(header);

        var body = new Grid { Margin = new Thickness(0, 15, 0, 0) };
        // The 68-wide column holds the 54-wide badge and leaves about 14 of space before the text.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(68) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.Children.Add(CubeBadge());
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        _title.FontWeight = FontWeights.SemiBold;
        _status.Margin = new Thickness(0, 5, 0, 0);
        text.Children.Add(_title);
        text.Children.Add(_status);
        Grid.SetColumn(text, 1);
        body.Children.Add(text);
        root.Children.Add(body);

        var navigationContent = new StackPanel();
        _navigation.FontWeight = FontWeights.SemiBold;
        // Tabular numerals give every digit the same width, so changing numbers do not shift the
        // line.
        Typography.SetNumeralAlignment(_navigation, FontNumeralAlignment.Tabular);
        _detail.Margin = new Thickness(0, 6, 0, 0);
        navigationContent.Children.Add(_navigation);
        navigationContent.Children.Add(_detail);
        _navigationCard = new Border
        {
            Background = Solid(112, 184, 157, 12),
            BorderBrush = FineLine,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 11, 14, 12),
            Margin = new Thickness(0, 16, 0, 0),
            Child = navigationContent
        };
        // UpdateContent collapses this card when both navigation and detail are blank.
        root.Children.Add(_navigationCard);

        _coordinates.Margin = new Thickness(1, 12, 0, 0);
        Typography.SetNumeralAlignment(_coordinates, FontNumeralAlignment.Tabular);
        root.Children.Add(_coordinates);

        // The star row holds the scrolling content and the auto row the countdown bar; once
        // Position caps MaxHeight below the content height, the ScrollViewer scrolls and the bar
        // stays visible.
        var panel = new Grid();
        panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.Children.Add(new ScrollViewer
        {
            Content = root,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false
        });
        // A 2-high track that takes no clicks; a faint background border sits under the fill
        // border.
        var lifetimeTrack = new Grid
        {
            Height = 2,
            Margin = new Thickness(18, 0, 18, 0),
            IsHitTestVisible = false
        };
        lifetimeTrack.Children.Add(new Border
        {
            Background = Solid(164, 219, 199, 18),
            CornerRadius = new CornerRadius(1)
        });
        // The fill is scaled by _remaining; with its origin at (0,0) it shrinks toward the left
        // edge.
        lifetimeTrack.Children.Add(new Border
        {
            Background = Mint,
            CornerRadius = new CornerRadius(1),
            RenderTransform = _remaining,
            RenderTransformOrigin = new Point(0, 0),
            Opacity = 0.8
        });
        Grid.SetRow(lifetimeTrack, 1);
        panel.Children.Add(lifetimeTrack);

        var background = new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(Color.FromArgb(250, 12, 20, 25), 0),
            new GradientStop(Color.FromArgb(246, 10, 16, 21), 1)
        }, new Point(0, 0), new Point(1, 1));
        background.Freeze();
        Content = new Border
        {
            Margin = new Thickness(6),
            Background = background,
            BorderBrush = FineLine,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(19),
            Child = panel
        };

        // ScaleX is 1 minus elapsed over lifetime, clamped to 0 to 1; after 3 s it is 1 -
        // 3000/12000 = 0.75. Once elapsed reaches 12 s the bar is at 0 and the card hides.
        _timer.Tick += (_, _) =>
        {
            _remaining.ScaleX = Math.Clamp(1 - _visibleFor.Elapsed.TotalMilliseconds / Lifetime.TotalMilliseconds, 0, 1);
            if (_visibleFor.Elapsed >= Lifetime)
            {
                Dismiss();
            }
        };
        // Runs once the native handle exists and before the first display, so the no-activate
        // styles are in place from the start.
        SourceInitialized += (_, _) => MakePassive();
        SizeChanged += (_, _) => Position();
        // Any hide, whether from Dismiss or from a Hide call elsewhere, stops the countdown.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
            {
                StopLifetime();
            }
        };
        // Marks the window closed, stops the countdown and detaches the hook from the window
        // source.
        Closed += (_, _) =>
        {
            _closed = true;
            StopLifetime();
            _source?.RemoveHook(WindowProcedure);
            _source = null;
        };
    }

    /// <summary>
    /// Can be called while the card is already visible: the content is replaced and the countdown
    /// restarts, but the fade-in runs only on first show.
    /// </summary>
    public void ShowMessage(CubeNoticeContent notice, Rect workArea)
    {
        ArgumentNullException.ThrowIfNull(notice);
        if (_closed)
        {
            return;
        }

        // An empty, zero-sized or non-finite area falls back to the system work area.
        _workArea = ValidArea(workArea) ? workArea : SystemParameters.WorkArea;
        UpdateContent(notice);
        // Positioning before Show makes the first frame appear at the target place; the
        // SizeChanged handler corrects Top after the height is measured.
        Position();

        var newlyShown = !IsVisible;
        if (newlyShown)
        {
            Show();
        }

        // Clears any running opacity animation so the local value of 1 takes effect.
        BeginAnimation(OpacityProperty, null);
        Opacity = 1;
        // Fades from 0.65 to 1 over 180 ms only when the card was hidden and client-area animation
        // is enabled; FillBehavior.Stop returns Opacity to its local value of 1 afterwards.
        if (newlyShown && SystemParameters.ClientAreaAnimation)
        {
            BeginAnimation(OpacityProperty, new DoubleAnimation(0.65, 1, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop
            });
        }

        _remaining.ScaleX = 1;
        _visibleFor.Restart();
        _timer.Stop();
        // At 80 ms the bar moves smoothly; at 1 s, with animation off, it steps down by 1/12 each
        // second.
        _timer.Interval = SystemParameters.ClientAreaAnimation ? TimeSpan.FromMilliseconds(80) : TimeSpan.FromSeconds(1);
        _timer.Start();
    }

    /// <summary>
    /// Refreshes text, visibility and the automation name without touching the timer, so the
    /// countdown keeps running.
    /// </summary>
    public void UpdateContent(CubeNoticeContent notice)
    {
        ArgumentNullException.ThrowIfNull(notice);
        if (_closed)
        {
            return;
        }

        SetText(_title, notice.Title);
        SetText(_status, notice.Status);
        SetText(_foundAt, notice.FoundAt);
        SetText(_navigation, notice.Navigation);
        SetText(_detail, notice.Detail);
        SetText(_coordinates, notice.Coordinates);
        // Navigation text is mint when CanNavigate is true and plain ink otherwise.
        _navigation.Foreground = notice.CanNavigate ? Mint : DarkFantasyHud.Ink;
        _navigationCard.Visibility = string.IsNullOrWhiteSpace(notice.Navigation) && string.IsNullOrWhiteSpace(notice.Detail)
            ? Visibility.Collapsed
            : Visibility.Visible;
        _foundAt.ToolTip = notice.FoundAt;
        _coordinates.ToolTip = notice.Coordinates;
        Title = notice.Title;
        // The window is a polite live region, so screen readers announce this name without
        // interrupting once the live-region change is raised.
        AutomationProperties.SetName(this, $"BELLEVIO. {notice.Title}. {notice.Status}");
        // The help text carries the remaining fields; then the existing automation peer, or a
        // newly created one, raises the live-region event.
        AutomationProperties.SetHelpText(this, $"{notice.Navigation}. {notice.Detail}. {notice.Coordinates}. {notice.FoundAt}");
        (UIElementAutomationPeer.FromElement(this) ?? UIElementAutomationPeer.CreatePeerForElement(this))
            ?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    /// <summary>
    /// Hides rather than closes, so the same window can be reused by ShowMessage; called by the
    /// timer and the close button.
    /// </summary>
    private void Dismiss()
    {
        StopLifetime();
        if (!_closed && IsVisible)
        {
            Hide();
        }
    }

    /// <summary>
    /// Also resets Opacity to 1 so the next show does not start partly faded; called from Dismiss,
    /// the visibility handler and Closed.
    /// </summary>
    private void StopLifetime()
    {
        _timer.Stop();
        _visibleFor.Stop();
        BeginAnimation(OpacityProperty, null);
        Opacity = 1;
    }

    /// <summary>
    /// Places the card near the top-left of the stored work area. For 1920x1040 at (0,0): inset
    /// min(28, 41.6) = 28, MaxHeight 1040 - 28 - 12 = 1000 and Left 16; with a height of 300, Top
    /// is max(0, min(28, 740)) = 28.
    /// </summary>
    private void Position()
    {
        if (_closed)
        {
            return;
        }

        var area = _workArea;
        var verticalInset = Math.Min(28, area.Height * 0.04);
        // MaxWidth is the smaller of the area width minus a gap of up to 24 and
        // CubeGuidePlacement.NoticeWidth, and never below 1.
        MaxWidth = Math.Max(1, Math.Min(area.Width - Math.Min(24, area.Width * 0.08), CubeGuidePlacement.NoticeWidth(area.Width)));
        Width = Math.Min(440, MaxWidth);
        MaxHeight = Math.Max(1, area.Height - verticalInset - Math.Min(12, area.Height * 0.02));
        Left = area.Left + Math.Min(16, area.Width * 0.02);
        // Top stays at the inset unless the card would run past the bottom, and it never goes
        // above the area top.
        Top = Math.Max(area.Top, Math.Min(area.Top + verticalInset, area.Bottom - Math.Min(ActualHeight, MaxHeight)));
    }

    /// <summary>
    /// A custom template replaces the default button chrome with a rounded border bound to the
    /// button's Background and BorderBrush, so the triggers below recolor it.
    /// </summary>
    private Button CloseButton()
    {
        var close = new Button
        {
            Width = 30,
            Height = 30,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(1),
            ToolTip = Tr.T("Закрыть уведомление о кубе"),
            Content = new Path
            {
                Data = Geometry.Parse("M 1,1 L 9,9 M 9,1 L 1,9"),
                Width = 10,
                Height = 10,
                Stroke = DarkFantasyHud.Muted,
                StrokeThickness = 1.5,
                Stretch = Stretch.Uniform,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            }
        };
        var template = new ControlTemplate(typeof(Button));
        var root = new FrameworkElementFactory(typeof(Border));
        root.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
        root.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        root.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
        root.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        root.AppendChild(content);
        template.VisualTree = root;
        // Triggers added later win, so the pressed shade (alpha 38) overrides the hover shade
        // (alpha 22) while both apply.
        template.Triggers.Add(new Trigger
        {
            Property = IsMouseOverProperty,
            Value = true,
            Setters = { new Setter(BackgroundProperty, Solid(164, 219, 199, 22)) }
        });
        template.Triggers.Add(new Trigger
        {
            Property = ButtonBase.IsPressedProperty,
            Value = true,
            Setters = { new Setter(BackgroundProperty, Solid(164, 219, 199, 38)) }
        });
        template.Triggers.Add(new Trigger
        {
            Property = IsKeyboardFocusedProperty,
            Value = true,
            Setters = { new Setter(BorderBrushProperty, Mint) }
        });
        close.Template = template;
        // Clicking only hides the card; the window stays open for reuse.
        close.Click += (_, _) => Dismiss();
        // The automation name uses the same Tr.T key as the tooltip.
        AutomationProperties.SetName(close, Tr.T("Закрыть уведомление о кубе"));
        return close;
    }

    /// <summary>
    /// Draws three gold-outlined faces in a 50x54 canvas: top, left and right, meeting at (25,27).
    /// Their fill alphas of 46, 14 and 29 shade the faces differently.
    /// </summary>
    private static UIElement CubeBadge()
    {
        var cube = new Canvas { Width = 50, Height = 54, IsHitTestVisible = false };
        foreach (var (data, fill) in new[]
                 {
                     ("M 25,5 L 44,16 L 25,27 L 6,16 Z", Solid(224, 190, 121, 46)),
                     ("M 6,16 L 25,27 L 25,49 L 6,38 Z", Solid(224, 190, 121, 14)),
                     ("M 25,27 L 44,16 L 44,38 L 25,49 Z", Solid(224, 190, 121, 29))
                 })
        {
            cube.Children.Add(new Path
            {
                Data = Geometry.Parse(data),
                Fill = fill,
                Stroke = DarkFantasyHud.Gold,
                StrokeThickness = 1.15,
                StrokeLineJoin = PenLineJoin.Round
            });
        }
        return new Border
        {
            Width = 54,
            Height = 60,
            CornerRadius = new CornerRadius(16),
            Background = Solid(224, 190, 121, 7),
            BorderBrush = Solid(224, 190, 121, 30),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = cube
        };
    }

    /// <summary>
    /// Wraps by default; callers switch off wrapping where a single line is needed.
    /// </summary>
    private static TextBlock Text(string value, double size, Brush foreground) => new()
    {
        Text = value,
        FontSize = size,
        Foreground = foreground,
        TextWrapping = TextWrapping.Wrap,
        TextTrimming = TextTrimming.None,
        VerticalAlignment = VerticalAlignment.Center
    };

    private static void SetText(TextBlock block, string value)
    {
        // Assigning the same string on each game event would re-measure every visible line without
        // changing the observable state. Empty lines are collapsed.
        if (block.Text != value)
        {
            block.Text = value;
        }

        block.Visibility = string.IsNullOrWhiteSpace(value) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Frozen brushes cannot be changed and can be shared across the static fields and threads;
    /// alpha defaults to fully opaque.
    /// </summary>
    private static Brush Solid(byte red, byte green, byte blue, byte alpha = 255)
    {
        var brush = new SolidColorBrush(Color.FromArgb(alpha, red, green, blue));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Rect.Empty has infinite negative size, so it is rejected here along with zero, negative, NaN
    /// and infinite values.
    /// </summary>
    private static bool ValidArea(Rect area) =>
        !area.IsEmpty && area.Width > 0 && area.Height > 0 &&
        double.IsFinite(area.Left) && double.IsFinite(area.Top) && double.IsFinite(area.Width) && double.IsFinite(area.Height);

    /// <summary>
    /// Hooks the window procedure, then ORs the no-activate and tool-window flags into the existing
    /// extended style so other style bits are kept. The Ptr entry points are used only in 64-bit
    /// processes, because 32-bit user32 does not export them.
    /// </summary>
    private void MakePassive()
    {
        var handle = new WindowInteropHelper(this).Handle;
        _source = HwndSource.FromHwnd(handle);
        _source?.AddHook(WindowProcedure);
        if (IntPtr.Size == 8)
        {
            _ = SetWindowLongPtrW(handle, GwlExStyle,
                new IntPtr(GetWindowLongPtrW(handle, GwlExStyle).ToInt64() | WsExNoActivate | WsExToolWindow));
        }
        else
        {
            _ = SetWindowLongW(handle, GwlExStyle, GetWindowLongW(handle, GwlExStyle) | WsExNoActivate | WsExToolWindow);
        }
    }

    /// <summary>
    /// Only WM_MOUSEACTIVATE is answered; every other message returns zero with handled left false,
    /// so WPF processes it as usual.
    /// </summary>
    private static IntPtr WindowProcedure(IntPtr window, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message != WmMouseActivate)
        {
            return IntPtr.Zero;
        }

        // Clicks reach the card without taking focus away from the game.
        handled = true;
        return new IntPtr(MaNoActivate);
    }

    /// <summary>
    /// user32 imports for reading and writing the extended window style, chosen by pointer size in
    /// MakePassive.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", ExactSpelling = true)]
    private static extern IntPtr GetWindowLongPtrW(IntPtr window, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", ExactSpelling = true)]
    private static extern IntPtr SetWindowLongPtrW(IntPtr window, int index, IntPtr value);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW", ExactSpelling = true)]
    private static extern int GetWindowLongW(IntPtr window, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW", ExactSpelling = true)]
    private static extern int SetWindowLongW(IntPtr window, int index, int value);
}
