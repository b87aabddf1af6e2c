using System;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Needle.Ui;
using Needle.Ui.Mini;
using Windows.Foundation;
using static Needle.Ui.Mini.Kit;

namespace Needle.Ui;

public sealed partial class MiniShell
{
	private Grid MichaelSays(TourStep step, bool lookUp, double width)
	{
		// The last step trades the skip link for a closing label on the next button.
		var last = tourStep == tour.Count - 1;
		// A step with an action is only practised before the tour is done; afterwards the same
		// card just reads as finished.
		var practice = step.Action != null && !tourDone;
		// Once the tour is done, a step's Done text replaces its Text, falling back to Text when
		// Done is null.
		var text = !tourDone ? step.Text : step.Done ?? step.Text;

		var row = new Grid { Width = width, ColumnSpacing = 8 };
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		row.ColumnDefinitions.Add(new ColumnDefinition());

		// MARK: The aura. Behind every mood, white at three opacities stepped a grid apart, so a
		// pose that is drawn on transparency (the pencil's taper, the question mark, the thumbs) is
		// picked out against the card the same way the kaomoji tile is; the poses with their own
		// written background sit on the halo and then simply cover it.
		var face = Keycap.Make(Keycap.Graphite, 54, tourDone ? BuddyMood.Celebrating : step.Mood, new Point(1.2, lookUp ? -1.2 : 0.6));
		var glow = new Grid { Width = 54, Height = 54 };
		// Each ring reaches further out at a lower opacity: 4.5 at 0.035, 3.0 at 0.06, 1.5 at
		// 0.09, and the corner radius grows by the same amount so every ring stays concentric with
		// the tile.
		foreach (var (grow, opacity) in new[] { (4.5, 0.035), (3.0, 0.06), (1.5, 0.09) })
			glow.Children.Add(new Border
			{
				Margin = new Thickness(-grow),
				CornerRadius = new CornerRadius(12.96 + grow),
				Background = Look.Brush(Look.White(opacity)),
			});
		// The face is added last so it draws above the halo rings.
		glow.Children.Add(face);
		var lift = new TranslateTransform();
		glow.RenderTransform = lift;

		var character = new Grid { VerticalAlignment = VerticalAlignment.Bottom, Children = { glow } };
		// The hop plays once per run, when Michael FIRST arrives on a card: not while the bubble
		// types, and not again when he switches to the transparent celebrating pose -- restarting it
		// on those swapped the tiled background for a degree-scale jitter.
		var hopped = !michaelHopped;
		// The flag is set before the hop runs, so any rebuild during it counts as already hopped.
		michaelHopped = true;
		row.Children.Add(character);

		// MARK: The bob is one loop handle, replaced or stopped whole -- never a second Begin
		// on an earlier board (that surfaces the second board's old, square-fitted step: Michael
		// teleports to his box's bottom corner).
		bob?.Stop();
		// The half period is pi / rate / 2 seconds: about 0.65 s for a 2 px bob during the tour,
		// about 0.22 s for a 6 px bob once it is done; AutoReverse doubles that into the full
		// cycle.
		var loop = new DoubleAnimation { From = 0, To = tourDone ? -6.0 : -2.0, Duration = TimeSpan.FromSeconds(Math.PI / (tourDone ? 7.0 : 2.4) / 2), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut } };
		Storyboard.SetTarget(loop, lift);
		Storyboard.SetTargetProperty(loop, "Y");
		var bobbing = new Storyboard();
		bobbing.Children.Add(loop);
		bob = bobbing;
		// Without a hop the bob starts at once on the transform made above.
		if (!hopped)
		{
			bobbing.Begin();
		}
		else
		{
			HopIn(character, () =>
			{
				// MARK: Only when no newer card replaced this bob during the hop; the bob then
				// starts on a fresh transform.
				if (bob != bobbing) return;
				// A new transform is made because the hop may have left the old one displaced; the
				// loop is retargeted to it before Begin.
				var liftNow = new TranslateTransform();
				glow.RenderTransform = liftNow;
				Storyboard.SetTarget(loop, liftNow);
				bobbing.Begin();
			});
		}

		var card = new StackPanel { Spacing = 9, Padding = new Thickness(12) };
		if (practice)
			card.Children.Add(Mark(T("TryIt"), "hand.point.up.left.fill", KeysAccent, 0.14));
		else if (tourDone)
			card.Children.Add(Mark(T("Done"), "checkmark.circle.fill", Look.Rgba(0.20, 0.84, 0.40, 1), 0.16));

		var words = Text("", 12.5, Regular, Look.Brush(Look.Black(0.85)), true);
		// The full text is laid out invisibly under the visible words, so the bubble takes its
		// final size at once and does not grow as letters appear.
		var typed = Text(text, 12.5, Regular, Look.Brush(Colors.Transparent), true);
		var textbox = new Grid();
		textbox.Children.Add(typed);
		textbox.Children.Add(words);
		card.Children.Add(textbox);

		var controls = new Grid { ColumnSpacing = 8 };
		controls.ColumnDefinitions.Add(new ColumnDefinition());
		controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

		// Tabular numerals keep the counter from shifting width as the digits change.
		var count = Text(string.Format(T("Of"), tourStep + 1, tour.Count), 10.5, Medium, Look.Brush(Look.Black(0.40)), false);
		count.VerticalAlignment = VerticalAlignment.Center;
		Typography.SetNumeralAlignment(count, FontNumeralAlignment.Tabular);
		controls.Children.Add(count);

		if (!last)
		{
			var skipTour = Text(T("SkipTour"), 11, Regular, Look.Brush(Look.Black(0.45)), false);
			skipTour.VerticalAlignment = VerticalAlignment.Center;
			var quit = Tap(new Border { Child = skipTour }, FinishTour);
			Grid.SetColumn(quit, 1);
			controls.Children.Add(quit);
		}

		// On a practice step the next button reads as skipping, with a faint fill and dark label
		// instead of the dark pill.
		var nextLabel = Text(last ? T("LetsGo") : practice ? T("SkipStep") : T("Next"), 12, Semibold, practice ? Look.Brush(Look.Black(0.6)) : Look.Brush(Colors.White), false);
		nextLabel.VerticalAlignment = VerticalAlignment.Center;
		var next = Tap(new Border { Height = 26, Padding = new Thickness(14, 0, 14, 0), CornerRadius = new CornerRadius(13), Background = Look.Brush(Look.Black(practice ? 0.08 : 0.85)), Child = nextLabel }, NextTourStep);
		Grid.SetColumn(next, 2);
		controls.Children.Add(next);
		card.Children.Add(controls);

		var bubble = new Grid { VerticalAlignment = VerticalAlignment.Bottom };
		bubble.Children.Add(Bubble());
		bubble.Children.Add(card);
		Grid.SetColumn(bubble, 1);
		row.Children.Add(bubble);

		// Typing: the residue reveals from wherever the last line stopped (a finished line stays
		// finished).
		typing?.Stop();
		// Typing resumes only when the card is rebuilt for the same step and the same done state;
		// any other step or state starts from zero. The count is clamped in case the text is now
		// shorter.
		var shown = typedFor is { } seen && seen.Step == tourStep && seen.Done == tourDone ? Math.Min(typedCount, text.Length) : 0;
		typedFor = (tourStep, tourDone);
		typedCount = shown;
		words.Text = text[..shown];
		typing = DispatcherQueue.GetForCurrentThread().CreateTimer();
		typing.Interval = TimeSpan.FromMilliseconds(16);
		typing.Tick += (t, _) =>
		{
			// One character per 16 ms tick, about sixty a second; the timer stops itself at the
			// end.
			shown = Math.Min(text.Length, shown + 1);
			typedCount = shown;
			words.Text = text[..shown];
			if (shown >= text.Length) t.Stop();
		};
		// A text that is already fully shown, including an empty one, never starts the timer.
		if (shown < text.Length) typing.Start();
		return row;
	}

	// MARK: The tour's marks are flat, never a button: the wash behind the letters is a pill of
	// the same hue at a low opacity (14% / 16%), tight around the label.
	private static Border Mark(string title, string sf, Windows.UI.Color color, double wash) =>
		new()
		{
			CornerRadius = new CornerRadius(8),
			Padding = new Thickness(7, 2.5, 7, 2.5),
			Background = Look.Brush(Windows.UI.Color.FromArgb((byte)Math.Round(wash * 255), color.R, color.G, color.B)),
			HorizontalAlignment = HorizontalAlignment.Left,
			Child = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 4,
				Children =
				{
					Icon(sf, 9, Look.Brush(color)),
					Text(title, 10, Kit.Bold, Look.Brush(color), false),
				},
			},
		};

	// MARK: A rounded rectangle as path geometry; the corner radius is capped at half the
	// shorter side.
	private static PathGeometry RoundedRect(Rect r, double radius)
	{
		// A radius larger than half the shorter side would let the arcs overlap; with a 20 by 10
		// rect and radius 8, rad becomes 5.
		var rad = Math.Min(radius, Math.Min(r.Width, r.Height) / 2);
		var corner = new Size(rad, rad);
		var figure = new PathFigure { StartPoint = new Point(r.X + rad, r.Y), IsClosed = true, IsFilled = true };
		figure.Segments.Add(new LineSegment { Point = new Point(r.X + r.Width - rad, r.Y) });
		// Every arc sweeps clockwise so the figure runs top, right, bottom, left around the
		// rectangle.
		figure.Segments.Add(new ArcSegment { Point = new Point(r.X + r.Width, r.Y + rad), Size = corner, SweepDirection = SweepDirection.Clockwise });
		figure.Segments.Add(new LineSegment { Point = new Point(r.X + r.Width, r.Y + r.Height - rad) });
		figure.Segments.Add(new ArcSegment { Point = new Point(r.X + r.Width - rad, r.Y + r.Height), Size = corner, SweepDirection = SweepDirection.Clockwise });
		figure.Segments.Add(new LineSegment { Point = new Point(r.X + rad, r.Y + r.Height) });
		figure.Segments.Add(new ArcSegment { Point = new Point(r.X, r.Y + r.Height - rad), Size = corner, SweepDirection = SweepDirection.Clockwise });
		figure.Segments.Add(new LineSegment { Point = new Point(r.X, r.Y + rad) });
		figure.Segments.Add(new ArcSegment { Point = new Point(r.X + rad, r.Y), Size = corner, SweepDirection = SweepDirection.Clockwise });
		var path = new PathGeometry();
		path.Figures.Add(figure);
		return path;
	}

	// MARK: Michael's speech bubble -- a white rounded panel with the tail at its bottom-left
	// corner.
	public static Grid Bubble()
	{
		var bubble = new Grid { Children = { new Border { CornerRadius = new CornerRadius(14), Background = Look.Brush(Colors.White) } } };
		// Shape: the tail points down-left, toward Michael.
		bubble.Children.Add(new Polygon
		{
			Points = { new Point(2, 0), new Point(-7, 13), new Point(9, 10) },
			Fill = Look.Brush(Colors.White),
			VerticalAlignment = VerticalAlignment.Bottom,
			HorizontalAlignment = HorizontalAlignment.Left,
			Margin = new Thickness(0, 0, 0, 9),
			Height = 13,
		});
		return bubble;
	}

	// A one-shot timer on the window's dispatcher.
	private void After(double seconds, Action action)
	{
		// The lambda keeps the timer alive until it fires; it stops first, so the action runs once
		// even if it is slow.
		var timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
		timer.Interval = TimeSpan.FromSeconds(seconds);
		timer.IsRepeating = false;
		timer.Tick += (_, _) =>
		{
			timer.Stop();
			action();
		};
		timer.Start();
	}
}
