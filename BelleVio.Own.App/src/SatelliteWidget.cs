/*
 * A small HUD window whose content is a StackPanel that callers fill. It keeps its enabled flag,
 * width and per-screen positions in the entry of Host.Settings.Widgets named by its id. It
 * overrides the HudWindow placement hooks so stored positions are read from and written to that
 * entry, and it uses the placement delegate from its creator to compute a position from a screen
 * area when the default placement is asked for.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO.Compression;
using System.IO.Packaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Drawing = System.Drawing;
using InputMouse = System.Windows.Input.Mouse;
using Media = System.Windows.Media;
using NativeCallingConvention = System.Runtime.InteropServices.CallingConvention;
using NativeCharSet = System.Runtime.InteropServices.CharSet;
using NativeDllImport = System.Runtime.InteropServices.DllImportAttribute;
using NativeFieldOffset = System.Runtime.InteropServices.FieldOffsetAttribute;
using NativeLayout = System.Runtime.InteropServices.LayoutKind;
using NativeMarshalAs = System.Runtime.InteropServices.MarshalAsAttribute;
using NativeStructLayout = System.Runtime.InteropServices.StructLayoutAttribute;
using NativeUnmanagedType = System.Runtime.InteropServices.UnmanagedType;
using SkiaSharp;
using Shapes = System.Windows.Shapes;
using UserControl = System.Windows.Controls.UserControl;
using WindowsApplication = System.Windows.Application;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingIcon = System.Drawing.Icon;
using DrawingIconExtractor = System.Drawing.Icon;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingSmoothing = System.Drawing.Drawing2D.SmoothingMode;

namespace BelleVio.Own.App;

public sealed class SatelliteWidget : HudWindow
{
    readonly string _id;
    readonly string _name;
    readonly Func<Rect, Point> _place;

    /// <summary>
    /// If the entry is missing, a new one is stored on first access, so every member below reads
    /// and writes the same settings object.
    /// </summary>
    WidgetState State => Host.Settings.Widgets.TryGetValue(_id, out var state)
        ? state : Host.Settings.Widgets[_id] = new WidgetState();

    public bool Enabled => State.Enabled;
    public StackPanel Body { get; } = new();

    public override string PartName => _name;

    public SatelliteWidget(App host, string id, string name, double width, Func<Rect, Point> place)
        : base(host, "BelleVio · " + name, 220, 40, new Thickness(12, 9, 12, 9))
    {
        _id = id;
        _name = name;
        _place = place;
        SizeToContent = SizeToContent.Height;
        // A stored width is clamped to the window's size limits; without one, the width given by
        // the creator is used.
        Width = State.Width > 0 ? Math.Clamp(State.Width, MinWidth, MaxWidth) : width;
        Frame.Background = DarkFantasyHud.Glass(host.Settings.BackgroundAlpha);
        Frame.Child = Body;
        Body.Background = Media.Brushes.Transparent;
        Body.MouseLeftButtonDown += (_, e) => DragFrom(e);
        // This runs last, once the body and width are set.
        RestorePlacement();
    }

    public void SetEnabled(bool enabled)
    {
        State.Enabled = enabled;
        // The enabled flag is saved right away; placement changes below only update the settings
        // object.
        Host.SaveSettings();
    }

    protected override (IReadOnlyDictionary<string, double[]>, string) LoadPlacement()
        => (State.Placements, State.Screen);

    protected override void StorePlacement(string screen, double[] point, double width, double height)
    {
        var state = State;
        // At most 16 screens are remembered: when a new screen would be added to a full set, all
        // stored positions are cleared first.
        if (state.Placements.Count >= 16 && !state.Placements.ContainsKey(screen))
            state.Placements.Clear();
        state.Placements[screen] = point;
        state.Screen = screen;
        state.Width = width;
    }

    protected override void DefaultPlacement(Rect area)
    {
        var point = _place(area);
        Left = point.X;
        Top = point.Y;
    }
}
