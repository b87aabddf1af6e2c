using System;
using System.Runtime.CompilerServices;
using Needle.Animation;
using Needle.Symbols;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Needle.Ui.Mini
{

/// <summary>
/// Shared equipment for the popover panels: faces, glyphs, cards, rows and controls.
/// </summary>
public static class Kit
{

	public static readonly FontFamily Inter = new("ms-appx:///Assets/Fonts/Inter.ttf#Inter");

	public static readonly FontFamily IconsFilled =
		new("ms-appx:///Assets/Fonts/FluentSystemIcons-Filled.ttf#FluentSystemIcons-Filled");

	public static readonly FontFamily IconsRegular =
		new("ms-appx:///Assets/Fonts/FluentSystemIcons-Regular.ttf#FluentSystemIcons-Regular");

	public static readonly FontWeight Regular = W(400);
	public static readonly FontWeight Medium = W(500);
	public static readonly FontWeight Semibold = W(600);
	public static readonly FontWeight Bold = W(700);

	/// <summary>
	/// Weights outside 0 to 65535 wrap when cast to ushort.
	/// </summary>
	public static FontWeight W(int weight) => new() { Weight = (ushort)weight };

	public static TextBlock Text(string s, double size, FontWeight weight, Brush color, bool wrap = false)
		=> new()
		{
			Text = wrap ? NoLoneWord(s) : s,
			FontFamily = Inter,
			FontSize = size,
			FontWeight = weight,
			Foreground = color,
			TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
			TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
			TextLineBounds = TextLineBounds.Full,
			IsTextScaleFactorEnabled = false,
		};

	/// <summary>
	/// Ties the last two words of each line of three or more words with a no-break space, so
	/// wrapped text does not end on a lone word, as long as the tied tail is short.
	/// </summary>
	public static string NoLoneWord(string s)
	{
		// Text with no space has nothing to tie, so it comes back unchanged without being split.
		if (s.IndexOf(' ') < 0) return s;
		var lines = s.Split('\n');
		for (var i = 0; i < lines.Length; i++)
		{
			var line = lines[i];
			var end = line.Length;
			while (end > 0 && char.IsWhiteSpace(line[end - 1])) end--;
			// Lines shorter than three characters after trimming cannot hold two words and a
			// space.
			if (end < 3) continue;
			var last = line.LastIndexOf(' ', end - 1);
			// A space at the start of the line or just before its trimmed end leaves no real last
			// word to tie.
			if (last <= 0 || last >= end - 1) continue;
			var prev = line.LastIndexOf(' ', last - 1);
			// Fewer than three words: tying the only two would leave nothing to wrap before them.
			if (prev <= 0) continue;
			if (line.AsSpan(0, prev).Trim().Length == 0 || end - prev - 1 > 24) continue;
			lines[i] = line[..last] + "\u00A0" + line[(last + 1)..];
		}
		return string.Join('\n', lines);
	}

	/// <summary>
	/// A named symbol: a glyph from the icon fonts where one exists, otherwise drawn in vector.
	/// </summary>
	public static FrameworkElement Icon(string sf, double size, Brush color)
	{
		var g = Icons.For(sf);
		if (g == null) return Drawn(sf, size, color);

		var glyph = new FontIcon
		{
			FontFamily = g.Value.Filled ? IconsFilled : IconsRegular,
			Glyph = g.Value.Text ?? "",
			FontSize = size * 1.15,
			Foreground = color,
			IsTextScaleFactorEnabled = false,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
		};
		return glyph;
	}

	public static FrameworkElement Icon(Glyph g, double size, Brush color)
	{
		var glyph = new FontIcon
		{
			FontFamily = g.Filled ? IconsFilled : IconsRegular,
			Glyph = g.Text,
			FontSize = size * 1.15,
			Foreground = color,
			IsTextScaleFactorEnabled = false,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
		};
		return glyph;
	}

	/// <summary>
	/// The symbols the icon fonts do not carry, drawn from shapes.
	/// </summary>
	private static FrameworkElement Drawn(string sf, double size, Brush color)
	{
		// Drawn shapes use the same 1.15 scale as FontIcon glyphs, so both kinds of icon sit
		// alike.
		var side = size * 1.15; // the FontIcon size, so the two kinds sit alike

		// capsule.fill: a pill
		if (sf == "capsule.fill")
			return new Border
			{
				Width = side,
				Height = side * 0.6,
				CornerRadius = new CornerRadius(side * 0.3),
				Background = color,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
			};

		// rectangle.topthird.inset.filled: an outlined rectangle with its top third filled
		if (sf == "rectangle.topthird.inset.filled")
		{
			var w = side;
			var h = side * 0.78;
			var line = Math.Max(1.0, side * 0.09);
			// Four line widths leave room for the outline on both sides and the matching inset gap
			// above and below the fill. At side 16.1: h is 12.56, line 1.45, third about 2.25.
			var third = (h - 4 * line) / 3;
			return new Grid
			{
				Width = w,
				Height = h,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
				Children =
				{
					new Border { BorderBrush = color, BorderThickness = new Thickness(line), CornerRadius = new CornerRadius(side * 0.16) },
					new Border
					{
						Background = color,
						Height = third,
						Margin = new Thickness(2 * line, 2 * line, 2 * line, 0),
						VerticalAlignment = VerticalAlignment.Top,
						CornerRadius = new CornerRadius(side * 0.06),
					},
				},
			};
		}

		// opticaldisc, outlined or filled
		if (sf == "opticaldisc" || sf == "opticaldisc.fill")
			return Disc(side, color, sf == "opticaldisc.fill");

		// rectangle.fill: a plain rounded rectangle
		if (sf == "rectangle.fill")
			return new Border
			{
				Width = side,
				Height = side * 0.72,
				CornerRadius = new CornerRadius(side * 0.14),
				Background = color,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
			};

		if (sf == "slider.vertical.3")
			return Sliders(size, color);

		// anything unknown keeps its place as an empty square
		if (sf != "waveform")
			return new Grid { Width = side, Height = side };

		// waveform: rounded bars of varying height
		var stroke = Math.Max(size * 0.08, 1.1);
		// Pitch is the centre-to-centre distance; spacing subtracts the bar width, floored at 0.5
		// so thick bars never touch.
		var pitch = size * 0.175;
		var bars = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = Math.Max(pitch - stroke, 0.5),
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
		};
		double[] heights = [0.23, 0.66, 1.0, 0.52, 0.8, 0.35];
		foreach (var rel in heights)
			bars.Children.Add(new Rectangle
			{
				Width = stroke,
				Height = Math.Max(size * 1.07 * rel, stroke),
				RadiusX = stroke / 2,
				RadiusY = stroke / 2,
				Fill = color,
				VerticalAlignment = VerticalAlignment.Center,
			});
		return bars;
	}

	/// <summary>
	/// A disc: an outer circle, a centre hole and two arc slots. Filled, it is one even-odd
	/// shape; otherwise the parts are strokes.
	/// </summary>
	private static FrameworkElement Disc(double side, Brush color, bool filled)
	{
		var cx = side / 2;
		var outer = side * 0.46;
		var inner = side * (filled ? 0.1 : 0.13);
		var line = Math.Max(0.8, side * 0.085);
		var bar = side * 0.29; // radius of the slots

		// the two slots, as angle ranges in degrees
		(double From, double To)[] slots = [(200, 250), (20, 70)];

		var path = new Path { Width = side, Height = side, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
		if (filled)
		{
			var group = new GeometryGroup { FillRule = FillRule.EvenOdd };
			group.Children.Add(new EllipseGeometry { Center = new Point(cx, cx), RadiusX = outer, RadiusY = outer });
			group.Children.Add(new EllipseGeometry { Center = new Point(cx, cx), RadiusX = inner, RadiusY = inner });
			var slot = new PathGeometry();
			foreach (var (from, to) in slots)
				slot.Figures.Add(Arc(from, to, bar + line * 0.45, closeTo: true, inner: bar - line * 0.45, cx: cx));
			group.Children.Add(slot);
			path.Data = group;
			path.Fill = color;
		}
		else
		{
			var group = new GeometryGroup();
			// Outlined, the stroke is centred on the geometry, so the outer circle shrinks by half
			// a line to keep its outside edge at the filled disc's radius.
			group.Children.Add(new EllipseGeometry { Center = new Point(cx, cx), RadiusX = outer - line / 2, RadiusY = outer - line / 2 });
			group.Children.Add(new EllipseGeometry { Center = new Point(cx, cx), RadiusX = inner, RadiusY = inner });
			var slot = new PathGeometry();
			foreach (var (from, to) in slots)
				slot.Figures.Add(Arc(from, to, bar, cx: cx));
			group.Children.Add(slot);
			path.Data = group;
			path.Stroke = color;
			path.StrokeThickness = line;
			path.StrokeStartLineCap = PenLineCap.Round;
			path.StrokeEndLineCap = PenLineCap.Round;
		}

		return path;
	}

	/// <summary>
	/// Three vertical tracks, each with a round knob, the middle one raised.
	/// </summary>
	private static FrameworkElement Sliders(double size, Brush color)
	{
		var height = size * 0.92;
		var stroke = Math.Max(height * 0.075, 1.0);
		var knob = height * 0.1;
		var pitch = height * 0.39;
		// Room for the two side knobs plus half a stroke each way, so the outer knobs are not
		// clipped by the path's width.
		var width = 2 * pitch + 2 * (knob + stroke / 2);
		var top = stroke / 2;
		var bottom = height - stroke / 2;

		var group = new GeometryGroup();
		(double X, double At)[] tracks = [(width / 2 - pitch, 0.68), (width / 2, 0.34), (width / 2 + pitch, 0.68)];
		foreach (var (x, at) in tracks)
		{
			var y = height * at;
			// Each track is split at its knob, leaving a gap of the knob's radius above and below,
			// so the line does not run through the circle.
			group.Children.Add(new LineGeometry { StartPoint = new Point(x, top), EndPoint = new Point(x, y - knob) });
			group.Children.Add(new LineGeometry { StartPoint = new Point(x, y + knob), EndPoint = new Point(x, bottom) });
			group.Children.Add(new EllipseGeometry { Center = new Point(x, y), RadiusX = knob, RadiusY = knob });
		}

		return new Path
		{
			Data = group,
			Width = width,
			Height = height,
			Stroke = color,
			StrokeThickness = stroke,
			StrokeStartLineCap = PenLineCap.Round,
			StrokeEndLineCap = PenLineCap.Round,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
		};
	}

	/// <summary>
	/// An arc from one angle to another (0 at three o'clock, clockwise: y runs down); closed it is
	/// the filled wedge's outline, one side to the other at the inner radius.
	/// </summary>
	private static PathFigure Arc(double from, double to, double radius, bool closeTo = false, double inner = 0, double cx = 50)
	{
		var figure = new PathFigure { StartPoint = Pt(cx, radius, from), IsClosed = closeTo, IsFilled = closeTo };
		figure.Segments.Add(new ArcSegment
		{
			Point = Pt(cx, radius, to),
			Size = new Size(radius, radius),
			SweepDirection = SweepDirection.Clockwise,
		});
		if (closeTo)
		{
			figure.Segments.Add(new LineSegment { Point = Pt(cx, inner, to) });
			figure.Segments.Add(new ArcSegment
			{
				Point = Pt(cx, inner, from),
				Size = new Size(inner, inner),
				SweepDirection = SweepDirection.Counterclockwise,
			});
		}
		return figure;
	}

	internal static Point Pt(double cx, double rr, double deg)
		=> new(cx + rr * Math.Cos(deg * Math.PI / 180), cx + rr * Math.Sin(deg * Math.PI / 180));

	/// <summary>
	/// Content card: a veil with a hairline edge. tint adds a floor over the veil; alert, when
	/// set, lays a faint wash of that colour instead.
	/// </summary>
	public static Border Card(Look look, UIElement content, Thickness padding, bool tint = false, Color? alert = null)
	{
		var tintColor = look.Dark ? Look.White(0.08) : Look.White(0.55);
		// The alert wash overrides tint; its alpha is 0.2 of full in dark looks and 0.14 in light
		// ones, about 51 and 36, ignoring the alert colour's own alpha.
		var floor = alert != null
			? Windows.UI.Color.FromArgb((byte)(255 * (look.Dark ? 0.2 : 0.14)), alert.Value.R, alert.Value.G, alert.Value.B)
			: tint ? (look.Dark ? Look.White(0.06) : Look.White(0.25)) : Microsoft.UI.Colors.Transparent;
		// the floor sits in its own layer so SetTint can ease it without touching the veil
		return new Border
		{
			CornerRadius = new CornerRadius(16),
			Background = Look.Brush(tintColor),
			Child = new Grid
			{
				Children =
				{
					new Border { CornerRadius = new CornerRadius(16), Background = Look.Brush(floor), Padding = padding, Child = content },
					new Border // one hairline round the card
					{
						CornerRadius = new CornerRadius(16),
						BorderBrush = Look.Brush(look.Dark ? Look.White(0.08) : Look.Black(0.05)),
						BorderThickness = new Thickness(0.5),
						IsHitTestVisible = false,
					},
				},
			},
		};
	}

	/// <summary>Sets a tinted card's standing floor, easing the change so a tint fades rather than jumps.</summary>
	public static void SetTint(Look look, Border card, bool tint, double seconds = 0)
	{
		// Relies on the layout Card builds: the first child of the card's grid is the floor
		// border, the second the hairline; a border not made by Card throws here.
		var floor = (Border)((Grid)card.Child).Children[0];
		var color = !tint ? Microsoft.UI.Colors.Transparent
			: look.Dark ? Look.White(0.06) : Look.White(0.25);
		// A floor made by Card always has a solid brush; the else path only covers a background
		// replaced elsewhere.
		if (floor.Background is SolidColorBrush brush) EaseColor(brush, color, seconds);
		else floor.Background = Look.Brush(color);
	}

	/// <summary>A settings row's glyph tile: a tinted rounded square behind the row's symbol.</summary>
	public static Border SettingIcon(Look look, string sf, double size = 22)
		=> new()
		{
			Width = size,
			Height = size,
			CornerRadius = new CornerRadius(size * 0.27),
			Background = Look.Brush(look.Dark ? Look.White(0.12) : Look.Black(0.06)),
			BorderBrush = Look.Brush(look.Dark ? Look.White(0.1) : Look.Black(0.06)),
			BorderThickness = new Thickness(0.5),
			Child = Icon(sf, size * 0.48, Look.Brush(look.Dark ? Look.White(0.92) : Look.Black(0.72))),
		};

	/// <summary>
	/// The group a settings pane is built from: an uppercase header, the rows on one card with
	/// no gap between them, and a footer caption.
	/// </summary>
	public static StackPanel Group(Look look, string title, string caption, params UIElement[] rows)
	{
		var stack = new StackPanel { Spacing = 6 };
		if (title != null)
		{
			var t = Text(title.ToUpperInvariant(), 10, Semibold, look.Secondary);
			t.CharacterSpacing = 50;
			t.Margin = new Thickness(6, 0, 0, 0);
			stack.Children.Add(t);
		}

		var rowsPanel = new StackPanel();
		foreach (var r in rows) rowsPanel.Children.Add(r);
		stack.Children.Add(Card(look, rowsPanel, new Thickness(0)));

		if (caption != null)
		{
			var c = Text(caption, 10.5, Regular, look.Secondary, wrap: true);
			c.Margin = new Thickness(6, 0, 6, 0);
			stack.Children.Add(c);
		}

		return stack;
	}

	/// <summary>A 0.5 rule between rows that share a card, inset past the glyph tile.</summary>
	public static Rectangle Divider(Look look) => new()
	{
		Height = 0.5,
		Fill = look.PrimaryBrush(0.1),
		Margin = new Thickness(44, 0, 0, 0),
	};

	/// <summary>
	/// A settings row: glyph tile, title over a wrapping detail line, and a trailing control.
	/// </summary>
	public static Grid Row(Look look, string title, string detail, string sf, UIElement control, out TextBlock detailText)
	{
		var grid = new Grid
		{
			MinHeight = detail == null ? 34 : 42, Padding = new Thickness(12, 0, 12, 0),
			Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), // the whole line is the tap target
			ColumnSpacing = 10,
		};
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

		var icon = SettingIcon(look, sf);
		icon.VerticalAlignment = VerticalAlignment.Center;
		grid.Children.Add(icon);

		var labels = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
		labels.Children.Add(Text(title, 12.5, Regular, look.Label));
		detailText = Text(detail ?? "", 10.5, Regular, look.Secondary);
		detailText.TextWrapping = TextWrapping.WrapWholeWords;
		detailText.MaxLines = 2;
		// The detail block is always created and returned so callers can later fill it and show
		// it.
		detailText.Visibility = detail == null ? Visibility.Collapsed : Visibility.Visible;
		labels.Children.Add(detailText);
		Grid.SetColumn(labels, 1);
		grid.Children.Add(labels);

		// A control that is not a FrameworkElement is not added at all.
		if (control is FrameworkElement fe)
		{
			fe.VerticalAlignment = VerticalAlignment.Center;
			Grid.SetColumn(fe, 2);
			grid.Children.Add(fe);
		}

		return grid;
	}

	public static Grid Row(Look look, string title, string detail, string sf, UIElement control = null)
		=> Row(look, title, detail, sf, control, out _);

	/// <summary>A link row: the chevron trails; for navigating away (an acknowledgement, for instance).</summary>
	public static Grid LinkRow(Look look, string title, string detail, string sf, Action action,
		UIElement? trailing = null)
	{
		var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
		if (trailing != null) right.Children.Add(trailing);
		right.Children.Add(Icon("chevron.right", 10, look.Tertiary));
		var grid = Row(look, title, detail, sf, right);
		Tap(grid, action);
		return grid;
	}

	/// <summary>Status badge: a pill tinted with the primary colour.</summary>
	public static Border Badge(Look look, string text)
	{
		var c = look.Primary(0.65);
		return new Border
		{
			CornerRadius = new CornerRadius(20),
			Padding = new Thickness(4.5, 1.5, 4.5, 1.5),
			Background = Look.Brush(Color.FromArgb((byte)(c.A * 0.18), c.R, c.G, c.B)),
			VerticalAlignment = VerticalAlignment.Center,
			Child = Text(text, 8.5, Bold, Look.Brush(c)),
		};
	}

	/// <summary>A small text button.</summary>
	public static Border Button(Look look, string title, Action action, bool enabled = true)
		=> Tap(new Border
		{
			Height = 20,
			Padding = new Thickness(9, 0, 9, 0),
			CornerRadius = new CornerRadius(5),
			Background = look.PrimaryBrush(look.Dark ? 0.16 : 0.07),
			BorderBrush = look.PrimaryBrush(look.Dark ? 0.06 : 0.1),
			BorderThickness = new Thickness(0.5),
			VerticalAlignment = VerticalAlignment.Center,
			Opacity = enabled ? 1 : 0.45,
			IsHitTestVisible = enabled,
			Child = new TextBlock
			{
				Text = title,
				FontFamily = Inter,
				FontSize = 11.5,
				Foreground = look.Label,
				VerticalAlignment = VerticalAlignment.Center,
				IsTextScaleFactorEnabled = false,
			},
		}, action);

	/// <summary>A tile whose on state is one treatment everywhere: a strong fill with inverted
	/// ink when on, a faint fill when off. The ink brush is kept in Tag for SetLit.</summary>
	public static Border LitIcon(Look look, string sf, double side, double symbol, double corner, bool on)
	{
		var ink = new SolidColorBrush(LitInk(look, on));
		return new Border
		{
			Width = side,
			Height = side,
			CornerRadius = new CornerRadius(corner),
			Background = new SolidColorBrush(LitFill(look, on)),
			Child = Icon(sf, symbol, ink),
			Tag = ink,
		};
	}

	private static Color LitFill(Look look, bool on) => look.Primary(on ? 0.9 : 0.1);
	private static Color LitInk(Look look, bool on)
	{
		if (!on) return look.Primary(0.8);
		// on the strong fill the ink takes the opposite pole
		if (!look.Dark) return Microsoft.UI.Colors.White;
		return Microsoft.UI.Colors.Black;
	}

	/// <summary>Sets a lit treatment's state, easing the change when asked.</summary>
	public static void SetLit(Look look, Border b, bool on, double seconds = 0)
	{
		if (b.Background is SolidColorBrush fill) EaseColor(fill, LitFill(look, on), seconds);
		// Ink is eased through the brush kept in Tag; a border not made by LitIcon keeps its ink.
		if (b.Tag is SolidColorBrush ink) EaseColor(ink, LitInk(look, on), seconds);
	}

	/// <summary>
	/// Moves a solid brush's colour to another over the given time with an ease-in-out spline;
	/// with no time the colour is set at once.
	/// </summary>
	public static void EaseColor(SolidColorBrush brush, Color to, double seconds)
	{
		// One ease record per brush, created on first use; it carries the current target and the
		// storyboard in flight.
		var ease = colorEases.GetOrCreateValue(brush);
		// a change to the colour the brush already has or is already easing toward sets nothing,
		// so a setter called repeatedly does not restart the ease every time
		if (ease.Running == null ? brush.Color == to : ease.To == to) return;
		var from = brush.Color;
		ease.Running?.Stop();
		ease.Running = null;
		ease.To = to;
		if (seconds <= 0) { brush.Color = to; return; }
		// Stopping the storyboard can drop the brush back to its base value, so the colour read
		// before the stop is written back here and the new ease starts from what was on screen.
		brush.Color = from; // the ease starts from the colour shown when it was asked for
		var animation = new ColorAnimationUsingKeyFrames { EnableDependentAnimation = true };
		animation.KeyFrames.Add(new SplineColorKeyFrame
		{
			KeyTime = TimeSpan.FromSeconds(seconds),
			Value = to,
			KeySpline = new KeySpline { ControlPoint1 = new Point(0.42, 0), ControlPoint2 = new Point(0.58, 1) },
		});
		Storyboard.SetTarget(animation, brush);
		Storyboard.SetTargetProperty(animation, "Color");
		var sb = new Storyboard();
		sb.Children.Add(animation);
		// only the storyboard still current lands its target
		sb.Completed += (_, _) =>
		{
			// A superseded storyboard may still raise Completed after a newer one began; without
			// this check it would stop the newer ease and write a stale colour.
			if (ease.Running != sb) return;
			// The final colour is set as a local value and the storyboard stopped, so the brush
			// holds the target without an animation left holding the property.
			brush.Color = to;
			sb.Stop();
			ease.Running = null;
		};
		ease.Running = sb;
		sb.Begin();
	}

	private sealed class ColorEase
	{
		public Color To;
		public Storyboard? Running;
	}

	/// <summary>
	/// Keyed weakly by brush, so the ease state lives exactly as long as the brush and needs no
	/// cleanup.
	/// </summary>
	private static readonly ConditionalWeakTable<SolidColorBrush, ColorEase> colorEases = [];

	/// <summary>The spring a pressed plate follows.</summary>
	private static readonly Spring PressSpring = new(0.28, 0.55);

	/// <summary>
	/// A tap target: opacity dip on press, action on a release inside the bounds. A lost capture
	/// cancels the press.
	/// </summary>
	public static T Tap<T>(T e, Action action) where T : FrameworkElement
	{
		// A panel or border with no background takes no hits in its empty area; give it a clear one.
		if (e is Panel p && p.Background == null) p.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
		// Only a Border or Panel gets a clear background; other elements are left as given.
		if (e is Border b && b.Background == null) b.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
		var down = false;
		// Capturing the pointer keeps the release coming here even if it ends outside, so the
		// bounds test can refuse it.
		e.PointerPressed += (_, ev) => { down = true; e.Opacity = 0.7; e.CapturePointer(ev.Pointer); ev.Handled = true; };
		e.PointerReleased += (_, ev) =>
		{
			bool inside;
			if (down)
			{
				var pt = ev.GetCurrentPoint(e).Position;
				// Release position is tested against the element's own bounds, so dragging off
				// before letting go cancels the action.
				inside = pt.X >= 0 && pt.Y >= 0 && pt.X <= e.ActualWidth && pt.Y <= e.ActualHeight;
			}
			else inside = false;
			down = false;
			e.Opacity = 1;
			e.ReleasePointerCaptures();
			ev.Handled = true;
			// The action runs last, after opacity and capture are restored, so it may rebuild or
			// remove the element safely.
			if (inside) action();
		};
		// Capture lost (for instance to another window) resets the press without running the
		// action.
		e.PointerCaptureLost += (_, _) => { down = false; e.Opacity = 1; };
		return e;
	}

	/// <summary>
	/// Content that grows on press, with a round light behind it centred on the content; the
	/// action runs on a release inside the bounds.
	/// </summary>
	public static Grid PressGrow(FrameworkElement content, double glow, Color ink, Action action)
	{
		Storyboard? running = null;
		var down = false;
		var light = new Ellipse
		{
			Width = glow,
			Height = glow,
			Fill = Look.Brush(Color.FromArgb((byte)Math.Round(0.13 * ink.A), ink.R, ink.G, ink.B)),
			Opacity = 0,
			IsHitTestVisible = false,
		};
		// The light sits in a zero-size canvas centred on the content, so it grows out from the
		// centre while the layout stays just the content's.
		Canvas.SetLeft(light, -glow / 2);
		Canvas.SetTop(light, -glow / 2);
		var holder = new Canvas
		{
			Width = 0,
			Height = 0,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			IsHitTestVisible = false,
			Children = { light },
		};
		var grow = new ScaleTransform { ScaleX = 1, ScaleY = 1 };
		var g = new Grid
		{
			Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
			RenderTransform = grow,
			RenderTransformOrigin = new Point(0.5, 0.5),
			Children = { holder, content },
		};

		// The target scale is not used; the grow always follows Bounce's fixed curve, and on
		// release the bounce plays again.
		void Move(double target, bool on)
		{
			Light(on);
			Bounce(grow);
		}

		void Light(bool on)
		{
			const double seconds = 0.12;
			// Stopping the previous fade lets a quick release reverse the light without two
			// storyboards fighting over opacity.
			running?.Stop();
			var plate = new DoubleAnimation { To = on ? 1 : 0, Duration = TimeSpan.FromSeconds(seconds), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
			Storyboard.SetTarget(plate, light);
			Storyboard.SetTargetProperty(plate, "Opacity");
			var sb = new Storyboard();
			sb.Children.Add(plate);
			running = sb;
			sb.Begin();
		}

		Point Pos(PointerRoutedEventArgs ev) => ev.GetCurrentPoint(g).Position;
		g.PointerPressed += (_, ev) =>
		{
			down = true;
			g.CapturePointer(ev.Pointer);
			Move(1.14, true);
			ev.Handled = true;
		};
		g.PointerReleased += (_, ev) =>
		{
			bool inside;
			if (down)
			{
				var pt = Pos(ev);
				inside = pt.X >= 0 && pt.Y >= 0 && pt.X <= g.ActualWidth && pt.Y <= g.ActualHeight;
			}
			else inside = false;
			down = false;
			g.ReleasePointerCaptures();
			Move(1.0, false);
			ev.Handled = true;
			if (inside) action();
		};
		g.PointerCaptureLost += (_, _) =>
		{
			// Only a live press is undone, so the capture loss that ReleasePointerCaptures raises
			// after a release does not bounce twice.
			if (down) { down = false; Move(1.0, false); }
		};
		return g;
	}

	/// <summary>
	/// Pops a scale transform: up to 1.2 by 0.12s, then back to 1 by 0.32s with a slight
	/// overshoot, after an optional delay.
	/// </summary>
	public static void Bounce(ScaleTransform grow, double delay = 0)
	{
		// Each call builds its own storyboard, and the first key frame pins the scale to 1, so
		// overlapping bounces restart from rest.
		var sb = new Storyboard { BeginTime = TimeSpan.FromSeconds(delay) };
		foreach (var property in new[] { "ScaleX", "ScaleY" })
		{
			var animation = new DoubleAnimationUsingKeyFrames();
			animation.KeyFrames.Add(new EasingDoubleKeyFrame { KeyTime = TimeSpan.Zero, Value = 1 });
			animation.KeyFrames.Add(new EasingDoubleKeyFrame { KeyTime = TimeSpan.FromSeconds(0.12), Value = 1.2, EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
			animation.KeyFrames.Add(new EasingDoubleKeyFrame { KeyTime = TimeSpan.FromSeconds(0.32), Value = 1, EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.4 } });
			Storyboard.SetTarget(animation, grow);
			Storyboard.SetTargetProperty(animation, property);
			sb.Children.Add(animation);
		}
		sb.Begin();
	}

	/// <summary>Interpolates opacity; never switches visibility.</summary>
	public static void Fade(UIElement e, double to, double seconds = 0.18)
	{
		// No From is set, so the fade starts from the current, possibly mid-animation, opacity.
		var a = new DoubleAnimation { To = to, Duration = TimeSpan.FromSeconds(seconds), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
		Storyboard.SetTarget(a, e);
		Storyboard.SetTargetProperty(a, "Opacity");
		var sb = new Storyboard();
		sb.Children.Add(a);
		sb.Begin();
	}

	/// <summary>A small spinner: eight ticks of rising opacity, stepping an eighth of a turn every 0.1s.</summary>
	public static Grid Spinner(bool dark = false)
	{
		var grid = new Grid { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center, RenderTransformOrigin = new Point(0.5, 0.5) };
		for (var i = 0; i < 8; i++)
			grid.Children.Add(new Rectangle
			{
				Width = 2, Height = 4.5, RadiusX = 1, RadiusY = 1,
				Fill = Look.Brush(dark ? Look.Black(0.2 + 0.6 * i / 7) : Look.White(0.2 + 0.6 * i / 7)),
				VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center,
				RenderTransformOrigin = new Point(0.5, 8 / 4.5),
				RenderTransform = new RotateTransform { Angle = 45 * i },
			});

		var rotation = new RotateTransform();
		grid.RenderTransform = rotation;
		var k = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
		// Nine frames from 0 to 360 degrees: the last lands at 0.8s on a full turn, equal to 0, so
		// the repeat shows no jump.
		for (var i = 0; i <= 8; i++)
			k.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = TimeSpan.FromSeconds(0.1 * i), Value = 45 * i });
		Storyboard.SetTarget(k, rotation);
		Storyboard.SetTargetProperty(k, "Angle");
		var board = new Storyboard();
		board.Children.Add(k);
		// Started on load and stopped on unload, so a spinner taken off screen does not keep
		// animating.
		grid.Loaded += (_, _) => board.Begin();
		grid.Unloaded += (_, _) => board.Stop();
		return grid;
	}
}

}
