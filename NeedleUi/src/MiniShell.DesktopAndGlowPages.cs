using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Automation;
using Windows.Foundation;

namespace Needle.Ui;

public sealed partial class MiniShell : UserControl
{
	/// <summary>A colour on this panel</summary>
	private Windows.UI.Color ClockInkColor(Needle.Desktop.ClockInk ink) => ink switch {
		Needle.Desktop.ClockInk.Black => Needle.Ui.Mini.Look.Rgba(
			Needle.Desktop.ClockInks.Black.R, Needle.Desktop.ClockInks.Black.G, Needle.Desktop.ClockInks.Black.B),
		//the player accent, which is what surprises you: the digits already match the buttons
		Needle.Desktop.ClockInk.Cover => Windows.UI.Color.FromArgb(255, tint.R, tint.G, tint.B),
		Needle.Desktop.ClockInk.Custom => Needle.Desktop.ClockInks.Hex(s.DesktopClockCustomColor) is { } custom
			? Needle.Ui.Mini.Look.Rgba(custom.R, custom.G, custom.B)
			: Needle.Ui.Mini.Look.Rgba(
				Needle.Desktop.ClockInks.CustomDefault.R, Needle.Desktop.ClockInks.CustomDefault.G, Needle.Desktop.ClockInks.CustomDefault.B),
		_ => Needle.Ui.Mini.Look.White()
	};

	/// <summary>The dots are circles on purpose</summary>
	private Microsoft.UI.Xaml.Controls.Grid ClockColorRow()
	{
		var dots = new Microsoft.UI.Xaml.Controls.StackPanel {
			Orientation = Orientation.Horizontal, Spacing = 6
		};
		foreach (var ink in Needle.Desktop.ClockInks.All) {
			var dot = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 18, Height = 18 };
			dot.StrokeThickness = 0.5;
			dot.Stroke = look.PrimaryBrush(0.3);
			FrameworkElement inside = dot;
			if (ink == Needle.Desktop.ClockInk.Wallpaper) {
				var photo = Needle.Ui.Mini.Kit.Icon(
					"photo.fill", 9,
					Needle.Ui.Mini.Look.Brush(Needle.Ui.Mini.Look.White(0.95)));
				photo.HorizontalAlignment = HorizontalAlignment.Center;
				photo.VerticalAlignment = VerticalAlignment.Center;
				photo.IsHitTestVisible = false;
				// The artwork dot is wrapped in an 18×18 grid so the photo icon sits centred on
				// it; the ring's child becomes that grid, not the bare ellipse.
				inside = new Microsoft.UI.Xaml.Controls.Grid {
					Width = 18, Height = 18,
					Children = { dot, photo }
				};
				//and it wears a gradient rather than one ink
				dot.Fill = new Microsoft.UI.Xaml.Media.LinearGradientBrush {
					StartPoint = new Point(0, 0),
					EndPoint = new Point(1, 1),
					GradientStops = {
						new() { Color = Needle.Ui.Mini.Look.Rgba(0.42, 0.60, 0.95), Offset = 0 },
						new() { Color = Needle.Ui.Mini.Look.Rgba(0.62, 0.50, 0.86), Offset = 0.5 },
						new() { Color = Needle.Ui.Mini.Look.Rgba(0.98, 0.64, 0.50), Offset = 1 }
					}
				};
			}
			var ring = new Microsoft.UI.Xaml.Controls.Border {
				Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
				BorderThickness = new Thickness(2), Child = inside
			};
			var named = L("Clock.Color" + Needle.Desktop.ClockInks.Key(ink));
			ToolTipService.SetToolTip(ring, named);
			AutomationProperties.SetName(ring, named);
			// Rings are matched by key, so only the ring whose key equals the saved colour carries
			// the primary border; the rest stay transparent.
			binds.Add(() => ring.BorderBrush = s.DesktopClockColor == Needle.Desktop.ClockInks.Key(ink)
				? look.PrimaryBrush()
				: Needle.Ui.Mini.Look.Brush(Microsoft.UI.Colors.Transparent));
			Needle.Ui.Mini.Kit.Tap(ring, () => {
				//the custom dot opens the wheel instead of switching: a second tap on it edits the
				//colour already chosen, which is what built-in dots can do by being switched with
				if (ink == Needle.Desktop.ClockInk.Custom && s.DesktopClockColor == Needle.Desktop.ClockInks.Key(ink)) {
					PickClockColor(ring);
				} else {
					Change(x => x.DesktopClockColor = Needle.Desktop.ClockInks.Key(ink));
					//a colour choice implies wanting one, and the overlay only repaints while on
					if (!s.DesktopClock) {
						// The clock is switched on only when it was off.
						Change(x => x.DesktopClock = true);
					}
				}
			});
			dots.Children.Add(ring);
		}
		return Needle.Ui.Mini.Kit.Row(look, L("Clock.Color"), null, "paintpalette.fill", dots);
	}

	/// <summary>A live colour wheel</summary>
	private void PickClockColor(FrameworkElement at)
	{
		// An unreadable or absent saved colour falls back to the custom default, so the wheel
		// always opens on a valid colour.
		var current = Needle.Desktop.ClockInks.Hex(s.DesktopClockCustomColor);
		var start = current ?? Needle.Desktop.ClockInks.CustomDefault;
		var picker = new Microsoft.UI.Xaml.Controls.ColorPicker {
			Color = Needle.Ui.Mini.Look.Rgba(start.R, start.G, start.B),
			IsAlphaEnabled = false,
			IsMoreButtonVisible = false,
			IsColorSliderVisible = true,
			IsColorChannelTextInputVisible = false,
			IsHexInputVisible = true,
			ColorSpectrumShape = Microsoft.UI.Xaml.Controls.ColorSpectrumShape.Ring,
			Width = 260
		};
		// One debounce timer serves every opening of the wheel; it is made once and reused, so
		// reopening never stacks a second Tick handler.
		if (colorSend is null) {
			colorSend = DispatcherQueue.CreateTimer();
			colorSend.Interval = TimeSpan.FromMilliseconds(100);
			colorSend.IsRepeating = false;
			colorSend.Tick += (_, _) => SendClockColor();
		}
		// Each drag move only records the newest hex; the non-repeating timer sends it at most
		// once per 100 ms, so a fast drag saves roughly ten colours a second, not one per move.
		picker.ColorChanged += (_, e) => {
			// Alpha is off on the picker, so the colour is written as "#RRGGBB"; pure red becomes
			// "#FF0000".
			colorPending = $"#{e.NewColor.R:X2}{e.NewColor.G:X2}{e.NewColor.B:X2}";
			if (!colorSend.IsRunning) {
				colorSend.Start();
			}
		};
		var flyout = new Microsoft.UI.Xaml.Controls.Flyout { Content = picker, Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.Bottom };
		//a drag can close the flyout before its last move is sent, so close is a commit
		flyout.Closed += (_, _) => {
			// Stop first so a pending tick cannot send the same colour again after the close has
			// already sent it.
			colorSend.Stop();
			SendClockColor();
		};
		flyout.ShowAt(at);
	}

	/// <summary>Save the wheel's last colour as the custom ink</summary>
	private void SendClockColor()
	{
		// Take and clear the pending value before saving, so the timer and the close handler never
		// both save one colour; with nothing pending, it returns without a change.
		var hex = colorPending;
		if (hex is null) {
			return;
		}
		colorPending = null;
		// Saving a wheel colour also selects the custom ink, so a colour picked from the wheel is
		// always the one shown.
		Change(x => {
			x.DesktopClockCustomColor = hex;
			x.DesktopClockColor = Needle.Desktop.ClockInks.Key(Needle.Desktop.ClockInk.Custom);
		});
	}

	// ──────────────────────── Desktop · on the desktop ────────────────────────

	/// <summary>Where it goes and what it wears; the three Live and photo knobs follow when chosen</summary>
	private Microsoft.UI.Xaml.Controls.StackPanel ClockPosition()
	{
		var body = new Microsoft.UI.Xaml.Controls.StackPanel();
		//a one-screen machine never sees the choice lines, so it never sees the divider either
		body.Children.Add(ShownWhen(Rows([ClockShowOnRow(), Needle.Ui.Mini.Kit.Divider(look)]), () => ManyDisplays));
		body.Children.Add(MoveRow(L("Clock.Position"), L("Clock.MoveDetail"), L("Clock.Move"), "clock"));
		spots["clockPosition"] = body;
		return body;
	}

	/// <summary>One of Needle's two open-each-time moves, for a panel of its own</summary>
	private Microsoft.UI.Xaml.Controls.Grid MoveRow(string title, string detail, string button, string what)
		=> Needle.Ui.Mini.Kit.Row(look, title, detail, "location.fill",
			Needle.Ui.Mini.Kit.Button(look, button, () => {
				// With -1 any process may take the foreground, so the picker opened by the arrange
				// command can come to the front.
				Needle.Platform.Native.AllowSetForegroundWindow(-1);
				Command("desktop.arrange", null, what);   // a picker opens beside the click
			}, true));

	/// <summary>Next to Position, where it found its place: the display its turntable and its clock follow</summary>
	private Microsoft.UI.Xaml.Controls.Grid ClockShowOnRow()
		// The clock's display is a plain choice: the pick is written once, when made, and the
		// label follows DesktopClockMonitor on every refresh.
		=> ChoiceRow(L("Clock.ShowOn"), "display", () => s.DesktopClockMonitor ?? "primary", v => s.DesktopClockMonitor = v,
			["primary"], false, v => Where(v, "Displays.DesktopMain", "Displays.DesktopOne"));

	// ──────────────────────── Desktop · on the desktop ────────────────────────

	private Microsoft.UI.Xaml.Controls.StackPanel DesktopPage()
	{
		var p = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 14 };
		p.Children.Add(PageSwitch(L("Desktop.Switch"), L("Desktop.SwitchDetail"), "opticaldisc.fill",
			() => s.DesktopTurntable, v => s.DesktopTurntable = v));
		var per = new Microsoft.UI.Xaml.Controls.Grid { Padding = new Thickness(0, 12, 0, 12) };
		foreach (var style in DesktopStyles) {
			var column = new Microsoft.UI.Xaml.Controls.ColumnDefinition();
			per.ColumnDefinitions.Add(column);
			var choice = DesktopStyleChoice(style);
			// Each style gets the column just added, so the cards run left to right in the order
			// of DesktopStyles.
			Microsoft.UI.Xaml.Controls.Grid.SetColumn(choice, per.ColumnDefinitions.Count - 1);
			per.Children.Add(choice);
			if (style == "live") spots["liveStyle"] = choice;
		}
		p.Children.Add(Needle.Ui.Mini.Kit.Group(look, L("Desktop.Style"), null, per));
		p.Children.Add(LiveGroup());
		p.Children.Add(ClockGroup());
		p.Children.Add(Needle.Ui.Mini.Kit.Group(look, null, null, WallpaperFxLink()));
		p.Children.Add(DesktopPlayerGroup());
		return p;
	}

	/// <summary>One of the picture-changing looks, previewed in miniature</summary>
	private Microsoft.UI.Xaml.Controls.StackPanel DesktopStyleChoice(string style)
	{
		var color = style switch {
			"turntable" => Needle.Ui.Mini.Look.Orange,
			"sleeve" => Needle.Ui.Mini.Look.Blue,
			"aura" => Needle.Ui.Mini.Look.Rgba(0.75, 0.35, 1),
			"live" => Needle.Ui.Mini.Look.Rgba(0.2, 0.72, 0.8),
			_ => Needle.Ui.Mini.Look.Pink
		};
		string sf = style switch {
			"turntable" => "opticaldisc", "sleeve" => "square.on.circle", "aura" => "sparkles",
			"live" => Needle.Desktop.DesktopStyles.Symbol(Needle.Desktop.DesktopStyle.Live),
			_ => "textformat.size"
		};
		var stack = new Microsoft.UI.Xaml.Controls.StackPanel {
			Spacing = 5, HorizontalAlignment = HorizontalAlignment.Center
		};
		if (style == "live") {
			ToolTipService.SetToolTip(stack, L("DesktopStyle.liveHint"));
		}
		var tile = new Microsoft.UI.Xaml.Controls.Border {
			Width = 40, Height = 40, CornerRadius = new CornerRadius(11),
			HorizontalAlignment = HorizontalAlignment.Center
		};
		stack.Children.Add(tile);
		var name = Needle.Ui.Mini.Kit.Text(L("DesktopStyle." + style), 11, Needle.Ui.Mini.Kit.Regular, look.Label, false);
		name.HorizontalAlignment = HorizontalAlignment.Center;
		stack.Children.Add(name);
		binds.Add(() => {
			// Unselected tiles mix their own colour 55% toward a light tint on dark schemes and a
			// dark tint on light ones.
			tile.Background = s.DesktopStyle == style
				? look.PrimaryBrush()
				: Needle.Ui.Mini.Look.Brush(Mix(color, look.Dark
					? Needle.Ui.Mini.Look.White(0.45)
					: Needle.Ui.Mini.Look.Rgba(0, 0, 0, 0.25), 0.55));
			tile.Child = Needle.Ui.Mini.Kit.Icon(sf, 18, Needle.Ui.Mini.Look.Brush(
				s.DesktopStyle == style ? (look.Dark ? Needle.Ui.Mini.Look.Black() : Needle.Ui.Mini.Look.White()) : Needle.Ui.Mini.Look.White()));
		});
		// The page follows the style through its binds (the live group shows only for "live"),
		// so a pick is one settings change.
		return Needle.Ui.Mini.Kit.Tap(stack, () => Change(x => x.DesktopStyle = style));
	}

	/// <summary>
	/// Linear blend per channel, alpha included: with t = 0.55, a red of 200 mixed toward 0 gives
	/// 200 + (0 − 200)·0.55 = 90.
	/// </summary>
	private static Windows.UI.Color Mix(Windows.UI.Color a, Windows.UI.Color b, double t) => Windows.UI.Color.FromArgb(
		(byte)(a.A + (b.A - a.A) * t), (byte)(a.R + (b.R - a.R) * t),
		(byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

	private Microsoft.UI.Xaml.Controls.StackPanel BeatGlowPage()
	{
		var p = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 14 };
		p.Children.Add(PageSwitch(L("BeatGlow.Switch"), L("BeatGlow.SwitchDetail"), "waveform",
			() => s.BeatGlow, v => s.BeatGlow = v));
		// The deaf hint shows only while the glow is on and the state reports it deaf; an unknown
		// state counts as not deaf.
		p.Children.Add(ShownWhen(DeafHint(), () => s.BeatGlow && App.State.GlowDeaf.GetValueOrDefault()));
		var grid = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 10, Padding = new Thickness(12) };
		foreach (var style in GlowStyles) {
			grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition());
			var choice = GlowChoice(style);
			Microsoft.UI.Xaml.Controls.Grid.SetColumn(choice, grid.ColumnDefinitions.Count - 1);
			grid.Children.Add(choice);
		}
		p.Children.Add(Needle.Ui.Mini.Kit.Group(look, L("BeatGlow.Style"), L("BeatGlow.StyleCaption"), grid));
		p.Children.Add(GlowLight());
		var hint = Needle.Ui.Mini.Kit.Text(L("BeatGlow.Listens"), 10.5, Needle.Ui.Mini.Kit.Regular, look.Secondary, true);
		hint.Margin = new Thickness(6, 0, 6, 0);
		p.Children.Add(hint);
		return p;
	}

	/// <summary>One preview card, with a lock overlaid when the glow is off</summary>
	private Microsoft.UI.Xaml.Controls.StackPanel GlowChoice(string style)
	{
		var stack = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 5 };
		var pic = new Microsoft.UI.Xaml.Controls.Grid { Height = 64 };
		pic.Children.Add(new Microsoft.UI.Xaml.Controls.Border {
			CornerRadius = new CornerRadius(9), Child = GlowPicture(style, Needle.Ui.Mini.Look.Pink)
		});
		// The edge sits above the picture so the selection border is drawn over it; its brush and
		// margin are set by the bind below.
		Microsoft.UI.Xaml.Controls.Border edge = new() { CornerRadius = new CornerRadius(9) };   // set just below
		pic.Children.Add(edge);
		Microsoft.UI.Xaml.Controls.Border padlock = new() {
			Height = 18, CornerRadius = new CornerRadius(9),
			Padding = new Thickness(5, 0, 5, 0), Margin = new Thickness(5),
			HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
			Background = Needle.Ui.Mini.Look.Brush(Needle.Ui.Mini.Look.Rgba(0, 0, 0, 0.6)),
			IsHitTestVisible = false,
			Child = Needle.Ui.Mini.Kit.Icon("lock.fill", 10, Needle.Ui.Mini.Look.Brush(Needle.Ui.Mini.Look.White(0.95)))
		};
		pic.Children.Add(padlock);
		stack.Children.Add(pic);
		var label = Needle.Ui.Mini.Kit.Text(L("GlowStyle." + style), 11.5, Needle.Ui.Mini.Kit.Regular, look.Label, false);
		stack.Children.Add(label);
		var about = Needle.Ui.Mini.Kit.Text(L("GlowStyle." + style + "About"), 10, Needle.Ui.Mini.Kit.Regular, look.Secondary, true);
		about.MaxLines = 2;
		about.TextTrimming = TextTrimming.CharacterEllipsis;
		stack.Children.Add(about);
		binds.Add(() => {
			label.FontWeight = s.BeatGlowStyle == style ? Needle.Ui.Mini.Kit.Semibold : Needle.Ui.Mini.Kit.Regular;
			edge.BorderBrush = s.BeatGlowStyle == style ? look.PrimaryBrush() : null;
			edge.BorderThickness = new Thickness(2);
			// The selected card's 2-pixel border reaches the edge; unselected cards keep a 2-pixel
			// margin so they take the same space.
			edge.Margin = s.BeatGlowStyle == style ? new Thickness(0) : new Thickness(2);
			// The "wall" card never changes its padlock's visibility here, so it keeps whatever it
			// was built with.
			if (style != "wall") {
				padlock.Visibility = s.BeatGlow ? Visibility.Collapsed : Visibility.Visible;
			}
		});
		return Needle.Ui.Mini.Kit.Tap(stack, () => Change(x => x.BeatGlowStyle = style));
	}
}
