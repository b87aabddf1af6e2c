/*
 * A horizontal slider draws a translucent track, an accent fill up to the knob's centre and a
 * white knob moved by a translate transform. A press captures the pointer and starts a drag. While
 * dragging, each move goes through Drag, which clamps to 0..1, skips tiny changes, calls Set and
 * raises Changed. Calling Set from outside moves the knob without raising Changed. A size change
 * re-applies the current value so the layout follows the width.
 */
namespace Needle.Ui.Mini;

using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

/// The transport slider of the playback panel: an accent fill inside a translucent track and
/// a white knob at its end, dragged along the bar. `Changed` fires while dragging.
public sealed class MacSlider : Grid, ISlide
{
    readonly Rectangle fill;
    readonly Ellipse knob;
    readonly TranslateTransform at = new();
    /// <summary>
    /// The knob's diameter; the usable span is the width minus this.
    /// </summary>
    const double Knob = 15;

    public double Value { get; private set; }
    public bool Dragging { get; private set; }
    public event Action<double>? Changed;

    public MacSlider(Look look, double width, double value)
    {
        if (!double.IsNaN(width)) Width = width;
        Height = 18;
        // A transparent background lets presses on empty parts of the bar reach the grid.
        Background = new SolidColorBrush(Colors.Transparent);
        Children.Add(new Rectangle { Height = 4, RadiusX = 2, RadiusY = 2, Fill = look.PrimaryBrush(look.Dark ? 0.16 : 0.1), VerticalAlignment = VerticalAlignment.Center });
        Children.Add(fill = new Rectangle { Height = 4, RadiusX = 2, RadiusY = 2, Fill = Look.Brush(look.Accent), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center });
        Children.Add(knob = new Ellipse { Width = Knob, Height = Knob, Fill = new SolidColorBrush(Colors.White), Stroke = Look.Brush(Look.Black(0.12)), StrokeThickness = 0.5, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, RenderTransform = at });
        // Without a fixed width Span is 0 here, so the knob sits at the start until SizeChanged
        // calls Set again.
        Set(value);
        SizeChanged += (_, _) => Set(Value);
        PointerPressed += (_, e) => { Dragging = true; CapturePointer(e.Pointer); Drag(e.GetCurrentPoint(this).Position.X); e.Handled = true; };
        PointerMoved += (_, e) => { if (Dragging) Drag(e.GetCurrentPoint(this).Position.X); };
        PointerReleased += (_, e) => { Dragging = false; ReleasePointerCaptures(); e.Handled = true; };
        // Losing capture ends the drag without a final Changed.
        PointerCaptureLost += (_, _) => Dragging = false;
    }

    /// <summary>
    /// Example: width 200 gives a span of 185.
    /// </summary>
    double Span => Math.Max(0, (double.IsNaN(Width) ? ActualWidth : Width) - Knob);

    /// The knob's center runs from its left stop to its right one.
    void Drag(double x) 
    {
        if (Span <= 0) return;
        // Subtracting half the knob centres it under the pointer: x = 100 with a span of 185 gives
        // (100 - 7.5) / 185 = 0.5.
        var fraction = Math.Clamp((x - Knob / 2) / Span, 0, 1);
        // Moves under a thousandth of the span neither redraw nor raise Changed.
        if (Math.Abs(fraction - Value) < 0.001) return;
        Set(fraction);
        Changed?.Invoke(fraction);
    }

    public void Set(double v)
    {
        Value = v;
        // v is not clamped here. Example: 0.5 on a 185 span puts the knob at 92.5 and makes the
        // fill 100 wide, reaching the knob's centre.
        var position = v * Span;
        at.X = position;
        fill.Width = position + Knob / 2;
    }
}
