/*
 * Declares a display-list struct and the page enum for MiniShell, and defines KeyVolumeLine, a
 * volume bar driven by the pointer. A press captures the pointer, thickens the bar and maps the
 * pointer's x position to a value. While Dragging is set, each move updates that value and raises
 * Changed for it. Releasing drops the capture, and the capture-lost handler ends the drag, thins
 * the bar and raises Released. Set redraws the fill from Value and the current width, so it runs
 * again whenever the control resizes.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Input;
using Microsoft.Win32;
using Windows.Foundation;
using Windows.Graphics;
using Windows.System;
using Windows.UI;
using Needle.Displays;
using Needle.Ui.Mini;
using static Needle.Symbols.Glyph;
using static Needle.Ui.Mini.Kit;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using Rectangle = Microsoft.UI.Xaml.Shapes.Rectangle;
using Slider = Microsoft.UI.Xaml.Controls.Slider;

namespace Needle.Ui;

public sealed partial class MiniShell : UserControl
{
    /// <summary>
    /// Holds a read-only list of DisplayInfo entries.
    /// </summary>
    struct ScreenSet
    {
        public IReadOnlyList<DisplayInfo> screens;
    }

    public enum Page { Home, Island, LockScreen, Desktop, Lyrics, Sound, Taskbar, BeatGlow, Keys, Displays, General, WallpaperEffects }
}

/// One Keys volume bar: a primary-tinted track with the Keys gradient as its fill, 4px high and
/// thickening to 6px while dragged.
internal sealed class KeyVolumeLine : Grid
{
    private readonly Border track;
    private readonly Border fill;

    public double Value { get; private set; }
    public bool Dragging { get; private set; }

    public event Action<double>? Changed;
    public event Action? Released;

    /// <summary>
    /// The value goes to Set unclamped. Before layout ActualWidth is 0, so the fill starts at its
    /// 4px minimum until SizeChanged redraws it.
    /// </summary>
    public KeyVolumeLine(Look look, double value)
    {
        Height = 16;
        Background = new SolidColorBrush(Colors.Transparent); // transparent, but a Background so it hit-tests
        track = new Border { Height = 4, CornerRadius = new CornerRadius(3), Background = look.PrimaryBrush(0.15), VerticalAlignment = VerticalAlignment.Center };
        fill = new Border { Height = 4, CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Background = MiniShell.KeysGradient };
        Children.Add(track);
        Children.Add(fill);
        Set(value);
        SizeChanged += (_, _) => Set(Value);
        PointerPressed += (_, e) =>
        {
            Dragging = true; Thick(true);
            CapturePointer(e.Pointer); Drag(e.GetCurrentPoint(this).Position.X);
            e.Handled = true;
        };
        PointerMoved += (_, e) =>
        {
            if (Dragging) Drag(e.GetCurrentPoint(this).Position.X);
        };
        PointerReleased += (_, e) => { e.Handled = true; ReleasePointerCaptures(); }; // CaptureLost ends the drag
        PointerCaptureLost += (_, _) => End();
    }

    private void End()
    {
        // Capture can only be lost after a press has set Dragging, and this guard makes Released
        // fire once per drag.
        if (!Dragging)
            return;
        Dragging = false;
        Thick(false);
        Released?.Invoke();
    }

    private void Thick(bool held)
    {
        // Track and fill animate together so they keep the same height. Height is a layout
        // property, so the animation needs EnableDependentAnimation to run.
        foreach (var bar in new Border[] { track, fill })
        {
            var a = new DoubleAnimation
            {
                To = held ? 6 : 4,
                Duration = TimeSpan.FromSeconds(0.15),
                EnableDependentAnimation = true,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            };
            Storyboard.SetTarget(a, bar);
            Storyboard.SetTargetProperty(a, nameof(FrameworkElement.Height));
            var sb = new Storyboard();
            sb.Children.Add(a);
            sb.Begin();
        }
    }

    private void Drag(double x)
    {
        // With no width yet there is nothing to map x against, and the division would give
        // infinity or NaN.
        if (ActualWidth <= 0)
            return;
        // Example: on a 200px bar, x = 5 gives 0.025, which clamps to 0.05 and draws a 10px fill;
        // x = 250, past the right edge, clamps to 1.
        var v = Math.Clamp(x / ActualWidth, 0.05, 1);
        // Steps under 0.001 are dropped, so pointer jitter doesn't flood Changed listeners.
        if (Math.Abs(v - Value) < 0.001)
            return;
        Set(v);
        Changed?.Invoke(v);
    }

    public void Set(double v)
    {
        Value = v;
        // The fill is never narrower than the bar is high (6px while dragging, 4px otherwise), so
        // even the lowest value still shows a visible dot.
        fill.Width = Math.Max(Dragging ? 6 : 4, ActualWidth * v);
    }
}
