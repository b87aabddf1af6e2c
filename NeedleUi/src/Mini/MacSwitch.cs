/*
 * Draws an on/off switch as a rounded track with a knob that a TranslateTransform moves. Set
 * paints the track and places the knob, animating both over 0.15 seconds when asked and when the
 * state actually changes. A tap calls Set with animation and then raises Toggled with the new
 * state; calling Set directly raises nothing.
 */
namespace Needle.Ui.Mini;

using System;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;

/// <summary>A small switch: a pill the accent fills when on, a white knob that
/// slides across it.</summary>
public sealed class MacSwitch : Grid
{
	readonly Look look;
	readonly Border track;
	readonly Rectangle knob;
	readonly TranslateTransform shift = new();
	/// <summary>
	/// Knob travel in pixels. At full size the inset is 1.75 and the travel is 44 - 26 - 3.5 =
	/// 14.5; in mini form the inset is 1.25 and the travel is 36 - 21.5 - 2.5 = 12.
	/// </summary>
	readonly double travel;

	public bool IsOn { get; private set; }

	/// <summary>Raised with the state the control has just taken.</summary>
	public event Action<bool>? Toggled;

	public MacSwitch(Look look, bool on, bool mini = false)
	{
		this.look = look;
		var width = mini ? 36.0 : 44;
		var height = mini ? 16.0 : 20;
		var knobWidth = mini ? 21.5 : 26.0;
		var knobSize = mini ? 13.5 : 16.5;
		var inset = (height - knobSize) / 2;
		travel = width - knobWidth - 2 * inset;
		Width = width;
		Height = height;
		track = new Border { CornerRadius = new(height / 2), BorderThickness = new(0.5) };
		knob = new Rectangle
		{
			Width = knobWidth, Height = knobSize, RadiusX = knobSize / 2, RadiusY = knobSize / 2,
			Fill = new SolidColorBrush(Colors.White),
			HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
			Margin = new(inset, 0, 0, 0),
			RenderTransform = shift,
			Stroke = Look.Brush(Look.Black(0.12)), StrokeThickness = 0.5,
		};
		Children.Add(track);
		Children.Add(knob);
		Set(on, false);
		Kit.Tap(this, () => { Set(!IsOn, true); Toggled?.Invoke(IsOn); });
	}

	/// <summary>Paints the track in the colour of its state and slides the knob over.</summary>
	public void Set(bool on, bool animate)
	{
		var flip = on != IsOn;
		IsOn = on;
		// from holds the track colour for the new state: the accent when on, a faint theme tint
		// when off.
		var from = on ? look.Accent : look.Dark ? Look.White(0.17) : Look.Black(0.09);
		// The border changes at once, even when the rest animates.
		track.BorderBrush = Look.Brush(on ? Colors.Transparent : look.Dark ? Look.White(0.08) : Look.Black(0.08));
		var x = on ? travel : 0;
		// Snaps when not animating or when the state is unchanged; this also puts the
		// constructor's first Set straight into place.
		if (!animate || !flip)
		{
			track.Background = Look.Brush(from);
			shift.X = x;
			return;
		}
		// Reusing the current brush lets the colour animation start from the colour on screen; a
		// brush at the target colour is made only if the background isn't a SolidColorBrush.
		var brush = track.Background as SolidColorBrush ?? Look.Brush(from);
		track.Background = brush;
		var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
		var move = new DoubleAnimation { To = x, Duration = TimeSpan.FromSeconds(0.15), EasingFunction = ease };
		Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(move, shift);
		Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(move, "X");
		var paint = new ColorAnimation { To = from, Duration = TimeSpan.FromSeconds(0.15), EasingFunction = ease };
		Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(paint, brush);
		Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(paint, "Color");
		var story = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
		story.Children.Add(move);
		story.Children.Add(paint);
		story.Begin();
	}
}
