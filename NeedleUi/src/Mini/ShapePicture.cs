/*
 * Draws a scaled desktop preview and provides a field for capturing keyboard shortcuts.
 * ShapePicture rebuilds its children on each size change. It awaits a wallpaper load that all
 * instances share through a static cached task, keyed by the desktop picture's key. It then lays
 * the wallpaper out at the primary monitor's logical size and overlays a black pill whose outline
 * IslandOutline traces into a PathSink. ShortcutField toggles listening on tap, turns key presses
 * into "Mod+Key" chords that the hotkey parser accepts, and raises Picked with the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Storage.Streams;
using Needle.Diagnostics;
using Needle.Island;
using Needle.Localization;
using Needle.Platform;
using Kit = Needle.Ui.Mini.Kit;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using Rect = Windows.Foundation.Rect;

namespace Needle.Ui.Mini;

/// <summary>
/// Desktop illustration: the user's own wallpaper at the monitor's scale, clipped to its box,
/// with the idle pill on top.
/// </summary>
public sealed class ShapePicture : Grid
{
	/// <summary>The parsed wallpaper and the key of the picture it came from.</summary>
	private static Task<BitmapImage?>? wallpaper;
	/// <summary>
	/// Stored together with the static wallpaper task and replaced with it in Wallpaper, so every
	/// instance reuses one load per desktop picture.
	/// </summary>
	private static string? wallpaperKey;
	/// <summary>
	/// Picks the Floating or Classic island shape when the pill geometry is computed.
	/// </summary>
	private readonly bool floating;

	public ShapePicture(bool floating)
	{
		this.floating = floating;
		// A backdrop that holds the pill legible wherever there's no photo.
		Background = new LinearGradientBrush
		{
			StartPoint = new Point(0, 0), EndPoint = new Point(0, 1),
			GradientStops =
			{
				new GradientStop { Color = Look.Rgba(0.36, 0.42, 0.56, 1.0), Offset = 0 },
				new GradientStop { Color = Look.Rgba(0.20, 0.20, 0.30, 1.0), Offset = 1 },
			},
		};
		// The composition depends on the box's size.
		SizeChanged += (_, _) => Draw();
	}

	/// <summary>
	/// Counts started draws; each Draw keeps its own number so that only the latest draw writes
	/// children after its await.
	/// </summary>
	private int draws;
	/// <summary>
	/// Key the last draw requested, set before the await, so even a draw that is later dropped
	/// records it; WallpaperChanged compares against it.
	/// </summary>
	private string? shownKey;

	/// <summary>
	/// Called without await from SizeChanged and WallpaperChanged, so several draws can be in
	/// flight at once.
	/// </summary>
	private async Task Draw()
	{
		double W = ActualWidth, H = ActualHeight;
		// Returns before bumping the counter, leaving a box that has no width yet untouched.
		if (W <= 0) return;
		int mine = ++draws;
		bool capture = Array.Exists(Environment.GetCommandLineArgs(), a => a.StartsWith("--render-", StringComparison.Ordinal));
		// A screenshot must take the gradient: the desktop changes between shots.
		BitmapImage? image = null;
		if (!capture)
		{
			var (source, key) = Wallpaper();
			shownKey = key;
			image = await source.ConfigureAwait(true);
		}
		// Example: two quick resizes start draws 1 and 2; when draw 1 resumes, draws is already 2,
		// so it returns and leaves the children to draw 2.
		if (mine != draws) return;
		Children.Clear();

		// What the box holds: the wallpaper at the monitor's real scale, clipped to the box.
		MonitorInfo monitor = Monitors.Primary();
		// Converts the monitor bounds to logical units, e.g. 2880x1800 at scale 1.5 gives
		// 1920x1200.
		double screenW = monitor.Bounds.Width / monitor.Scale, screenH = monitor.Bounds.Height / monitor.Scale;
		// A box 200 wide gives scale 0.5, so that 1920x1200 wallpaper is laid out 960x600 and the
		// clip trims the overflow.
		double scale = W / 400;
		Clip = new RectangleGeometry { Rect = new Rect(0, 0, W, H) };

		if (image is not null) Children.Add(new Image
		{
			Source = image, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
			Width = screenW * scale, Height = screenH * scale,
			HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
		});

		// The geometry is computed in unscaled logical units, including the top taskbar height,
		// and is only multiplied by scale when placed.
		var geo = NotchGeometry.For(screenW, floating ? IslandShapeChoice.Floating : IslandShapeChoice.Classic, monitor.TopTaskbar / monitor.Scale);
		bool notch = geo.HasNotch;
		var size = Needle.Island.Island.Size(geo.NotchSize, IslandMode.Closed, 0, BigTab.Need);
		double radius = Needle.Island.Island.Corner(IslandMode.Closed, notch, size.Height, scale: 1.0);
		double flare = Needle.Island.Island.Flare(IslandMode.Closed, notch);
		// Width adds the flare on both sides, e.g. width 200, flare 10, scale 0.5 gives
		// (200+20)*0.5 = 110.
		double iw = (size.Width + 2 * flare) * scale, ih = size.Height * scale;
		var pill = new Grid
		{
			Width = iw, Height = ih, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
			Margin = new Thickness(0, geo.Top * scale, 0, 0),
		};
		PathSink sink = new();
		// Only the notched outline receives the flare; the rounded outline still sits in a box
		// widened by 2*flare.
		if (notch) IslandOutline.Classic(sink, iw, ih, flare * scale, radius * scale);
		else IslandOutline.Rounded(sink, iw, ih, radius * scale);
		pill.Children.Add(new Path { Data = sink.Geometry, Fill = Look.Brush(Look.Black(1)) });
		double w = 15 * scale;
		// The dot is inset flare+12 units, scaled, so it starts inside the flared edge; the bars
		// mirror this on the right.
		pill.Children.Add(new Ellipse { Width = w, Height = w, Fill = Look.Brush(Look.Gray(0.28)), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness((flare + 12) * scale, 0, 0, 0) });
		// A "live" pill: five speaking bars.
		var live = new StackPanel
		{
			Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 1.6 * scale,
			HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, (flare + 12) * scale, 0), VerticalAlignment = VerticalAlignment.Center,
		};
		// Bar heights are in unscaled units and are multiplied by scale per bar.
		foreach (double h in new[] { 5.0, 9.0, 6.0, 8.0, 4.0 })
			live.Children.Add(new Border { Width = 2 * scale, Height = h * scale, CornerRadius = new CornerRadius(scale), Background = Look.Brush(Look.White(0.75)), VerticalAlignment = VerticalAlignment.Center });
		pill.Children.Add(live);
		Children.Add(pill);
	}

	/// <summary>Redraws when the desktop picture differs from the one last shown.</summary>
	public void WallpaperChanged()
	{
		// Skips the rebuild while the box is unlaid or the desktop key still matches what was last
		// requested.
		if (ActualWidth > 0 && DesktopPicture.Now()?.Item2 != shownKey) Draw();
	}

	/// <summary>The current desktop picture, loaded again only when its key changes.</summary>
	private static (Task<BitmapImage?> source, string? key) Wallpaper()
	{
		var now = DesktopPicture.Now();
		// A null key that matches the stored null key keeps the cached task, including one whose
		// result is null.
		if (wallpaper is null || now?.Item2 != wallpaperKey)
		{
			wallpaperKey = now?.Item2;
			wallpaper = LoadWallpaper(now?.Item1);
		}
		return (wallpaper, wallpaperKey);
	}

	/// <summary>
	/// Returns null for a missing path or any read or decode failure, which is logged, so Draw
	/// falls back to the gradient.
	/// </summary>
	private static async Task<BitmapImage?> LoadWallpaper(string? path)
	{
		try
		{
			if (path is null) return null;
			byte[] bytes = await System.IO.File.ReadAllBytesAsync(path);
			// Decodes at 900 pixels wide whatever the file's size.
			BitmapImage image = new() { DecodePixelWidth = 900 };
			using InMemoryRandomAccessStream stream = new();
			await stream.WriteAsync(bytes.AsBuffer());
			// Rewinds after writing; otherwise SetSourceAsync would start reading at the end of
			// the stream.
			stream.Seek(0);
			await image.SetSourceAsync(stream);
			return image;
		}
		catch (Exception ex) { Log.Error("mini: wallpaper", ex); return null; }
	}

	/// <summary>Collects the outline the shared code draws, into a geometry the mock shapes.</summary>
	private sealed class PathSink : IslandOutline.ISink
	{
		/// <summary>
		/// Expects Begin, then Line or Cubic calls, then End; each End appends the current figure,
		/// so one sink can collect several figures.
		/// </summary>
		public void Begin(Vector2 p) => figure = new PathFigure { StartPoint = new Point(p.X, p.Y), IsClosed = true, IsFilled = true };
		public void Line(Vector2 p) => figure.Segments.Add(new LineSegment { Point = new Point(p.X, p.Y) });
		public void Cubic(Vector2 c1, Vector2 c2, Vector2 end) =>
			figure.Segments.Add(new BezierSegment { Point1 = new Point(c1.X, c1.Y), Point2 = new Point(c2.X, c2.Y), Point3 = new Point(end.X, end.Y) });
		public void End() => Geometry.Figures.Add(figure);
		public PathGeometry Geometry { get; } = new();
		private PathFigure figure = new();
	}
}

/// <summary>Rebinds shortcuts: shows the chord and listens for the next one.</summary>
public sealed class ShortcutField : UserControl
{
	/// <summary>
	/// Raised with the new chord, or with an empty string when the binding is cleared.
	/// </summary>
	public event Action<string>? Picked;
	/// <summary>Another shortcut holds this chord: the field says so in red until the chord is changed.</summary>
	public bool Taken
	{
		get => taken;
		// Redraws only on an actual change, since Draw also resets colours and borders.
		set { if (taken == value) return; taken = value; Draw(null); }
	}
	private bool taken;

	public ShortcutField(Look look, string keys)
	{
		this.look = look;
		this.keys = keys;
		// Needed for the programmatic Focus on tap, which routes KeyDown here.
		IsTabStop = true;
		UseSystemFocusVisuals = false;
		text = Kit.Text("", 11.5, Kit.Regular, look.Label);
		text.VerticalAlignment = VerticalAlignment.Center;
		text.HorizontalAlignment = HorizontalAlignment.Center;
		box = new Border
		{
			Height = 20, MinWidth = 64,
			Padding = new Thickness(9, 0, 9, 0),
			CornerRadius = new CornerRadius(5),
			Child = text,
		};
		Content = box;
		// Tapping again while listening cancels; losing focus cancels as well.
		Kit.Tap(box, () => { listening = !listening; if (listening) Focus(FocusState.Programmatic); Draw(null); });
		KeyDown += Key;
		LostFocus += (_, _) => { if (listening) { listening = false; Draw(null); } };
		Draw(null);
	}

	/// <summary>
	/// While listening, only keys is updated, so the prompt stays until listening ends.
	/// </summary>
	public void Show(string now)
	{
		if (now == keys) return;
		keys = now;
		if (!listening) Draw(null);
	}

	private void Draw(string? partial)
	{
		// Shows, in order of priority: the partial modifiers or a prompt while listening, the none
		// text for an empty binding, otherwise the chord.
		text.Text = listening ? partial ?? Strings.Get("Mini.General.MixerHotkeyType") : keys.Length == 0 ? Strings.Get("Mini.General.MixerHotkeyNone") : keys;
		text.Foreground = listening || keys.Length == 0 ? look.Secondary : look.Label;
		box.Background = look.PrimaryBrush(look.Dark ? 0.16 : 0.07);
		// The red border is shown only for a non-empty binding outside listening.
		bool clash = taken && !listening && keys.Length > 0;
		box.BorderBrush = listening ? Look.Brush(look.Accent) : clash ? Look.Brush(Look.Red) : look.PrimaryBrush(look.Dark ? 0.06 : 0.10);
		box.BorderThickness = new Thickness(listening || clash ? 1.5 : 0.5);
	}

	/// <summary>
	/// Reads the live key state for the thread, so modifiers held down are seen when the main key
	/// arrives.
	/// </summary>
	private static bool Down(Windows.System.VirtualKey k) => Microsoft.UI.Input.InputKeyboardSource
		.GetKeyStateForCurrentThread(k).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

	private void Key(object sender, KeyRoutedEventArgs e)
	{
		if (!listening) return;
		e.Handled = true;
		var key = e.Key;
		if (key == Windows.System.VirtualKey.Escape) { listening = false; Draw(null); return; }
		if (key == Windows.System.VirtualKey.Back || key == Windows.System.VirtualKey.Delete) { Take(""); return; }
		var mods = new List<string>();
		if (Down(Windows.System.VirtualKey.LeftWindows) || Down(Windows.System.VirtualKey.RightWindows)) mods.Add("Win");
		if (Down(Windows.System.VirtualKey.Control)) mods.Add("Ctrl");
		if (Down(Windows.System.VirtualKey.Menu)) mods.Add("Alt");
		if (Down(Windows.System.VirtualKey.Shift)) mods.Add("Shift");
		string? name = KeyName(key);
		// Pressing a modifier alone shows e.g. "Ctrl+Shift+…" and keeps listening.
		if (name is null) { Draw(mods.Count > 0 ? string.Join("+", mods) + "+…" : null); return; }
		bool bare = (int)key is >= 112 and <= 135; // an F key is a hotkey by itself
		// Outside the F-key range, Shift alone is not enough: Shift+A is ignored and listening
		// continues with no redraw.
		if (!bare && !mods.Any(m => m is "Ctrl" or "Alt" or "Win")) return;
		mods.Add(name);
		string chord = string.Join("+", mods);
		// A rejected chord leaves the field listening, so the user can try another.
		if (Platform.Hotkey.Parse(chord) is null) return; // a chord the hotkey parser rejects
		Take(chord);
	}

	private void Take(string picked)
	{
		listening = false;
		keys = picked;
		Draw(null);
		Picked?.Invoke(picked);
	}

	/// <summary>The name a key goes by in a chord: letters, digits and punctuation spelled out, the rest by its enum name; null for modifiers.</summary>
	private static string? KeyName(Windows.System.VirtualKey k)
	{
		int n = (int)k;
		// These ranges cast straight to characters, e.g. 65 gives "A" and 48 gives "0".
		if (n is >= 65 and <= 90 or >= 48 and <= 57) return ((char)n).ToString();
		if (k is Windows.System.VirtualKey.Control or Windows.System.VirtualKey.Menu or Windows.System.VirtualKey.Shift
			or Windows.System.VirtualKey.LeftWindows or Windows.System.VirtualKey.RightWindows
			or Windows.System.VirtualKey.LeftControl or Windows.System.VirtualKey.RightControl
			or Windows.System.VirtualKey.LeftMenu or Windows.System.VirtualKey.RightMenu
			or Windows.System.VirtualKey.LeftShift or Windows.System.VirtualKey.RightShift) return null;
		string? name = n switch
		{
			186 => ";", 187 => "=", 188 => ",", 189 => "-", 190 => ".", 191 => "/", 192 => "`",
			219 => "[", 220 => "\\", 221 => "]", 222 => "'",
			_ => null,
		};
		if (name is not null) return name;
		string text = k.ToString();
		// A key without an enum name would print its number, so it is treated like a modifier and
		// never completes a chord.
		return int.TryParse(text, out _) ? null : text; // unnamed keys print as numbers
	}

	private readonly Look look;
	private readonly Border box;
	private readonly TextBlock text;
	private string keys;
	private bool listening;
}
