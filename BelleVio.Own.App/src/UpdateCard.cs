/*
 * Shows one software update's state as a bordered card: an icon badge, heading, wrapped detail, a
 * percent label and a thin progress rail. Render is the single entry point: it normalizes the
 * phase and percent into _phase and _progress, then UpdateSuccess (badge icon or check mark) and
 * UpdateRail (fill or sweeping segment) draw from those fields. Animations run only while
 * ClientAreaAnimation is on and the card is loaded. Loaded replays the current state, and Unloaded
 * stops every running animation.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using FontFamily = System.Windows.Media.FontFamily;
using Path = System.Windows.Shapes.Path;

namespace BelleVio.Own.App;

internal sealed partial class UpdateCard : Border
{
    readonly TextBlock _heading;
    readonly TextBlock _detail;
    readonly TextBlock _percent;
    readonly Border _badge;
    readonly Image _icon;
    readonly Path _check;
    readonly ScaleTransform _checkScale;
    readonly Border _rail;
    readonly Grid _track;
    readonly Border _fill;
    readonly Border _segment;
    readonly TranslateTransform _segmentPosition;
    /// <summary>
    /// Starts at "idle", so the constructor's Render("idle") counts as no transition and leaves the
    /// rail collapsed and the badge border as built.
    /// </summary>
    string _phase = "idle";
    /// <summary>
    /// Non-null only in the "downloading" phase, clamped to 0–100.
    /// </summary>
    int? _progress;
    /// <summary>
    /// The animation setting as of the last render; a change forces state to be reapplied even when
    /// phase and percent are unchanged.
    /// </summary>
    bool _animate = SystemParameters.ClientAreaAnimation;

    public UpdateCard()
    {
        _heading = Ui.Text("", 18);
        _detail = Ui.Text("", 12, Ui.Muted);
        _percent = Ui.Text("", 12, Ui.Accent);
        _icon = new() { Width = 28, Height = 28 };
        _check = new()
        {
            Data = Geometry.Parse("M 3,10 L 8,15 L 18,5"), Width = 22, Height = 22,
            Stroke = Ui.Healing, StrokeThickness = 2.3, StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new(.5, .5), Opacity = 0
        };
        _checkScale = new(1, 1);
        // ClipToBounds hides the segment while it slides outside the track's edges.
        _track = new() { Height = 4, ClipToBounds = true };
        _fill = new() { Width = 0, Height = 4, CornerRadius = new(2), HorizontalAlignment = HorizontalAlignment.Left };
        _segment = new() { Width = 72, Height = 4, CornerRadius = new(2), HorizontalAlignment = HorizontalAlignment.Left };
        _segmentPosition = new();
        Background = Ui.Surface;
        BorderBrush = Ui.LineBrush;
        BorderThickness = new(1);
        CornerRadius = new(10);
        Padding = new(16);
        Margin = new(0, 8, 0, 18);
        TextElement.SetFontFamily(this, new FontFamily("Segoe UI"));
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;

        var root = new Grid();
        root.ColumnDefinitions.Add(new() { Width = new(40) });
        root.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var iconLayer = new Grid();
        iconLayer.Children.Add(_icon);
        iconLayer.Children.Add(_check);
        _check.RenderTransform = _checkScale;
        _badge = new() { Width = 40, Height = 40, CornerRadius = new(10), Background = Ui.Canvas, BorderBrush = Ui.LineBrush, BorderThickness = new(1), Child = iconLayer, VerticalAlignment = VerticalAlignment.Top };
        // The badge spans the heading and detail rows.
        Grid.SetRowSpan(_badge, 2);
        root.Children.Add(_badge);
        _heading.FontWeight = FontWeights.SemiBold;
        _heading.TextWrapping = TextWrapping.Wrap;
        _heading.LineHeight = 24;
        _heading.Margin = new(14, 0, 0, 0);
        Grid.SetColumn(_heading, 1);
        root.Children.Add(_heading);
        _percent.Margin = new(12, 2, 0, 0);
        _percent.VerticalAlignment = VerticalAlignment.Top;
        _percent.FontWeight = FontWeights.SemiBold;
        Grid.SetColumn(_percent, 2);
        root.Children.Add(_percent);
        _detail.TextWrapping = TextWrapping.Wrap;
        _detail.LineHeight = 18;
        // Four lines at the 18-unit line height; the tooltip set in Render carries the full text.
        _detail.MaxHeight = 72;
        _detail.Margin = new(14, 5, 0, 0);
        Grid.SetColumn(_detail, 1);
        Grid.SetColumnSpan(_detail, 2);
        Grid.SetRow(_detail, 1);
        root.Children.Add(_detail);
        _segment.RenderTransform = _segmentPosition;
        _track.Children.Add(_fill);
        _track.Children.Add(_segment);
        _rail = new() { Height = 4, CornerRadius = new(2), Background = Ui.Canvas, Margin = new(0, 15, 0, 0), Child = _track };
        // Collapsed until Render enters a phase that shows the rail.
        _rail.Visibility = Visibility.Collapsed;
        Grid.SetRow(_rail, 2);
        Grid.SetColumnSpan(_rail, 3);
        root.Children.Add(_rail);
        Child = root;
        // If the icon resource can't be loaded, the badge icon stays empty and construction does
        // not fail.
        try { _icon.Source = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/BelleVio.ico")); }
        catch (Exception exception) when (exception is IOException or NotSupportedException or ArgumentException) { }
        // The fill width is in absolute pixels, so a resize recomputes it immediately without
        // animation.
        _track.SizeChanged += (_, _) => UpdateRail(false);
        // Animations are skipped while unloaded, so loading re-reads the setting and redraws; a
        // card already "ready" then plays the check animation.
        Loaded += (_, _) => { _animate = SystemParameters.ClientAreaAnimation; UpdateRail(false); UpdateSuccess(_phase == "ready"); };
        Unloaded += (_, _) => StopAnimations();
        Render("idle", Tr.T("Обновления"));
    }

    public void Render(string phase, string title, string detail = "", int? percent = null)
    {
        // Any unknown phase falls back to "idle".
        phase = phase is "idle" or "checking" or "downloading" or "verifying" or "waiting" or "installing" or "ready" or "error"
            ? phase : "idle";
        // For example, 130 becomes 100 and -5 becomes 0; any percent passed with "verifying"
        // becomes null.
        int? normalizedPercent = phase == "downloading" && percent.HasValue
            ? Math.Clamp(percent.Value, 0, 100) : null;
        bool transition = phase != _phase;
        bool themeChanged = _animate != SystemParameters.ClientAreaAnimation;
        bool progressChanged = normalizedPercent != _progress;
        _animate = SystemParameters.ClientAreaAnimation;
        _phase = phase;
        _progress = normalizedPercent;
        // Heading and detail are written only when they change, and the automation name and help
        // text mirror them.
        if (_heading.Text != title) { _heading.Text = title; AutomationProperties.SetName(this, title); }
        if (_detail.Text != detail) { _detail.Text = detail; _detail.ToolTip = detail; AutomationProperties.SetHelpText(this, detail); }
        _detail.Visibility = string.IsNullOrWhiteSpace(detail) ? Visibility.Collapsed : Visibility.Visible;
        _percent.Text = normalizedPercent is int value ? value + "%" : "";
        _percent.Visibility = normalizedPercent is null ? Visibility.Collapsed : Visibility.Visible;
        // Limiting this to phase or setting changes keeps repeated renders of the same phase from
        // restarting the check animation.
        if (transition || themeChanged)
        {
            _badge.BorderBrush = phase == "ready" ? Ui.Healing : phase is "error" or "waiting" ? Ui.Gold : Ui.LineBrush;
            UpdateSuccess(transition && phase == "ready");
        }
        if (transition || progressChanged || themeChanged)
            UpdateRail(transition || progressChanged);
    }

    void UpdateSuccess(bool transition)
    {
        // Held animations override local values, so they are cleared before the end state is set
        // directly below.
        _check.BeginAnimation(OpacityProperty, null);
        _icon.BeginAnimation(OpacityProperty, null);
        _checkScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        _checkScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        bool ready = _phase == "ready";
        _check.Opacity = ready ? 1 : 0;
        _icon.Opacity = ready ? 0 : 1;
        _checkScale.ScaleX = _checkScale.ScaleY = 1;
        // The static end state is already in place, so returning here leaves a correct card; the
        // animation plays only on entering "ready" while loaded and with animations on.
        if (!ready || !_animate || !IsLoaded || !transition) return;
        _check.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)) { FillBehavior = FillBehavior.HoldEnd });
        // One animation drives both axes so the check grows evenly from 82% to full size.
        var ease = new DoubleAnimation(.82, 1, TimeSpan.FromMilliseconds(280))
        { FillBehavior = FillBehavior.HoldEnd, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        _checkScale.BeginAnimation(ScaleTransform.ScaleXProperty, ease);
        _checkScale.BeginAnimation(ScaleTransform.ScaleYProperty, ease);
        _icon.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(160)) { FillBehavior = FillBehavior.HoldEnd });
    }

    /// <summary>
    /// The rail shows while work runs: the download fills to its percent, checking, verifying and
    /// installing run a segment back and forth; other phases hide it.
    /// </summary>
    void UpdateRail(bool animate)
    {
        bool busy = _phase is "checking" or "verifying" or "installing";
        _rail.Visibility = busy || _phase == "downloading" ? Visibility.Visible : Visibility.Collapsed;
        _fill.Background = _segment.Background = Ui.Accent;
        _segment.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        _fill.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        // For example, a 300-pixel track at 40% gives 120; busy phases have no progress and give
        // 0.
        double width = _track.ActualWidth * (_progress ?? 0) / 100d;
        // Animates from the current width to the new one; passing null removes any running width
        // animation.
        _fill.BeginAnimation(WidthProperty, animate && _animate && IsLoaded
            ? new DoubleAnimation(width, TimeSpan.FromMilliseconds(240)) { FillBehavior = FillBehavior.HoldEnd } : null);
        // The local value holds the width once the animation is removed.
        _fill.Width = width;
        // The segment starts fully left of the track (-72) and runs to its right edge, reversing
        // each pass; non-busy phases remove the animation.
        _segmentPosition.BeginAnimation(TranslateTransform.XProperty, busy && _animate && IsLoaded
            ? new DoubleAnimation(-_segment.Width, _track.ActualWidth, TimeSpan.FromSeconds(1.4)) { RepeatBehavior = RepeatBehavior.Forever, AutoReverse = true }
            : null);
    }

    /// <summary>
    /// Releases every animation on unload, including the segment sweep that otherwise repeats
    /// forever.
    /// </summary>
    void StopAnimations()
    {
        _segmentPosition.BeginAnimation(TranslateTransform.XProperty, null);
        _fill.BeginAnimation(WidthProperty, null);
        _check.BeginAnimation(OpacityProperty, null);
        _icon.BeginAnimation(OpacityProperty, null);
        _checkScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        _checkScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
    }
}
