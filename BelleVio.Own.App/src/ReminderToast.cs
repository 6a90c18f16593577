namespace BelleVio.Own.App;

using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

/// <summary>Top-right transient alert that never steals the keyboard or game focus.</summary>
internal sealed class ReminderToast : Window
{
    private readonly TextBlock _title = Ui.Text("BELLEVIO", 11, Ui.Accent);
    private readonly TextBlock _message = Ui.Text("", 14);
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(10) };

    /// <summary>Create once and reuse for the overlay lifetime.</summary>
    public ReminderToast()
    {
        Width = 380;
        SizeToContent = SizeToContent.Height;
        // ShowActivated false together with no taskbar entry keeps the game window focused when
        // the notice appears.
        ShowActivated = false; ShowInTaskbar = false; Topmost = true; ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        _message.TextWrapping = TextWrapping.Wrap;
        _message.Margin = new(0, 8, 0, 0);
        var stack = new StackPanel();
        var heading = new DockPanel();
        var close = Ui.Button("×", Hide);
        close.Margin = new(10, 0, 0, 0);
        close.MinHeight = 22;
        AutomationProperties.SetName(close, Tr.T("Закрыть уведомление"));
        DockPanel.SetDock(close, Dock.Right);
        heading.Children.Add(close);
        heading.Children.Add(_title);
        stack.Children.Add(heading);
        // Bounded scrolling keeps a small game viewport usable while still
        // exposing every line.
        stack.Children.Add(new ScrollViewer
        {
            Content = _message, MaxHeight = 240,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        Content = new Border { Background = Ui.Surface, BorderBrush = Ui.LineBrush, BorderThickness = new(1), CornerRadius = new(12), Padding = new(16), Child = stack };
        // One-shot: the timer stops itself so the notice hides once per ShowMessage.
        _timer.Tick += (_, _) => { _timer.Stop(); Hide(); };
        // Stop the dismissal timer instead of leaving a closed toast holding
        // the enclosing window's lifetime alive.
        Closed += (_, _) => _timer.Stop();
        // Moves the window again when wrapped text changes its height.
        SizeChanged += (_, _) => Position();
    }

    /// <summary>Replaces the content and restarts the 10-second dismissal interval.</summary>
    public void ShowMessage(string title, string message)
    {
        _title.Text = title;
        _message.Text = message;
        Title = title;
        // ShowActivated=false keeps focus out of Aion/PF2 while still exposing
        // the alert to keyboard and Narrator users through the UIA object name.
        AutomationProperties.SetName(this, $"{title}. {message}");
        Position();
        Show();
        // Stop then Start restarts the full ten seconds when a new message replaces one already
        // showing.
        _timer.Stop();
        _timer.Start();
    }

    private void Position()
    {
        var area = SystemParameters.WorkArea;
        // Width stays between 240 and 380, leaving a 16-pixel margin each side on narrow work
        // areas; e.g. a 300-wide area gives 268.
        Width = Math.Min(380, Math.Max(240, area.Width - 32));
        Left = area.Right - Width - 16;
        Top = area.Top + 16;
    }
}
