using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace BelleVio.Own.App;

/// <summary>
/// A remark over the game: the mood's picture, its label and the phrase, placed clear of the cube
/// guide. It takes neither the focus nor the mouse and closes itself once its time has run out.
/// </summary>
public sealed class VerdictToast : Window
{
    public VerdictToast(BossVerdict verdict, Box area, Box? guide, TimeSpan shown)
    {
        HudWindow.Float(this);
        Focusable = false;
        IsHitTestVisible = false;

        var phrase = new CommentaryText();
        phrase.SetPhrase(verdict.Phrase, Brushes.White, 36);
        var label = new TextBlock
        {
            Text = Tr.T(CommentaryVisual.Label(verdict.Mood, verdict.IsBoss)),
            Foreground = (Brush)new BrushConverter().ConvertFromString(CommentaryVisual.Accent(verdict.Mood))!,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(8, 0, 8, 0),
        };
        var art = new Image
        {
            Width = 112,
            Height = 112,
            VerticalAlignment = VerticalAlignment.Top,
            Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Commentary/" + (verdict.Artwork ?? CommentaryVisual.Asset(verdict.Mood)))),
        };
        var text = new DockPanel();
        DockPanel.SetDock(label, Dock.Top);
        text.Children.Add(label);
        text.Children.Add(phrase);
        var content = new DockPanel();
        DockPanel.SetDock(art, Dock.Left);
        content.Children.Add(art);
        content.Children.Add(text);
        Content = content;

        content.Measure(new Size(Math.Min(620, area.Width), double.PositiveInfinity));
        var place = CommentaryPlacement.Build(area, content.DesiredSize.Height, guide);
        (Left, Top, Width, Height) = (place.Left, place.Top, place.Width, place.Height);

        var timer = new DispatcherTimer { Interval = shown };
        timer.Tick += (_, _) => Close();
        // Clicks pass to the game, which keeps the focus.
        SourceInitialized += (_, _) => HudWindow.PassClicks(this, true, HudWindow.Passive);
        Loaded += (_, _) => timer.Start();
        Closed += (_, _) => timer.Stop();
    }
}
