using System.Globalization;
using Needle.App.Lock;
using Needle.Desktop;
using Needle.Lock;
using Needle.Media;
using Needle.Rendering;
using Needle.Rendering.Desktop;
using Needle.Settings;
using Needle.Weather;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using RectangleF = System.Drawing.RectangleF;

namespace Needle.App.Preview;

/// <summary>
/// The launch handler for <c>--render-previews</c>: it writes the preview captures to a folder.
/// </summary>
internal static class PreviewRenders
{
	/// <summary>The command-line flag that runs the captures.</summary>
	public const string Flag = "--render-previews";

	/// <summary>The width of the full-screen captures, in pixels.</summary>
	public const int Wide = 750;

	/// <summary>The width of the captures cropped to one part.</summary>
	public const int GroupWide = 710;

	/// <summary>The width-to-height ratio of the captures cropped to one part.</summary>
	public const double GroupAspect = 2.2;

	/// <summary>Every capture, under <paramref name="folder"/>: the backgrounds, each clock
	/// face, the player, and the wallpaper effects. It takes the Direct2D device.</summary>
	public static async Task Run(Graphics g, string folder)
	{
		using var fonts = new Fonts(g.DWrite);
		using var painter = new LockPainter(g, fonts);

		var cover = DemoCover.Make(g, fonts);
		var landscape = Landscape(g, warm: true);
		var own = Landscape(g, warm: false);
		// A fixed moment keeps every capture the same from run to run.
		var now = new DateTime(2026, 11, 12, 9, 41, 0);
		var song = Track.Demo;
		// 750*9/16 = 421.875, rounded to 422; this matches what RenderLock derives for a 1920x1080
		// screen.
		int wideH = (int)Math.Round(Wide * 9.0 / 16);        // the lock screen is 16:9
		// 710/2.2 = 322.7, rounded to 323.
		int groupH = (int)Math.Round(GroupWide / GroupAspect);

		// The default card is built once and reused by every capture below that takes no changes.
		var card = Card(null);

		// --- THE LOCK SCREEN, as the shipped build draws it -------------------------------
		await RenderLock("lock.png", card);
		await RenderLock("lock-background.png", card, part: "background");
		await RenderLock("lock-clock.png", card, part: "clock");
		await RenderLock("lock-player.png", card, part: "player");
		await RenderLock("lock-picture-sharp.png",
			Card(s => s.LockBlur = 0, LockBackdropKind.Picture, own));
		await RenderLock("lock-bare.png", Card(Bare));
		await RenderLock("lock-bare-player.png", Card(Bare), part: "player");
		await RenderLock("lock-weekday-glass.png",
			Card(s => { s.LockBlur = 0.4; s.LockClockFont = "mond"; s.LockClockGlass = true; s.LockGlass = "dark"; }, LockBackdropKind.Picture, landscape));
		// The ultra-wide shot, next to the 16:9 one.
		await RenderLock("lock-ultrawide.png", card, screenW: 3440, screenH: 1440);

		// --- THE CLOCK, in the faces it is offered in, at three sizes ---------------------
		var widest = new DateTime(2026, 11, 18, 10, 58, 0);
		// The first name is used in the file name, the second is the settings key the face is
		// chosen by.
		foreach (var (face, key) in new[] { ("rounded", "rounded"), ("weekday", "mond") })
		foreach (var size in new[] { 0.5, 1.0, 1.5 })
		{
			// The full-screen and cropped clock captures differ only by one hyphen in their names.
			await RenderLock($"lock-clocksize{Percent(size)}-{face}.png", Clock(key, size));
			await RenderLock($"lock-clock-size{Percent(size)}-{face}.png", Clock(key, size), part: "clock");
		}

		// Every bundled face in its own hand, each at the largest size.
		foreach (var font in LockClockFonts.All)
			await RenderLock($"lock-clock-size150-{LockClockFonts.Key(font)}.png", Clock(LockClockFonts.Key(font), 1.5), part: "clock");
		// Widest face at the largest size on a 3440x1440 screen.
		await RenderLock("lock-clock-size150-weekday-ultrawide.png", Clock("mond", 1.5),
			part: "clock", screenW: 3440, screenH: 1440);

		// --- THE PLAYER, at its own three sizes, record on and off -------------------------
		// and at the standing clock size as well as the larger one
		foreach (var clock in new[] { 1.0, 1.5 })
		foreach (var record in new[] { true, false })
		foreach (var size in new[] { 0.6, 1.0, 1.6 })
			await RenderLock($"lock-player-size{Percent(size)}-{(record ? "record" : "bare")}{(clock == 1 ? "" : "-clock150")}.png",
				Card(s => { s.LockRecord = record; s.LockPlayerSize = size; s.LockClockSize = clock; }), part: "player");

		// --- THE DESKTOP SCREEN ------------------------------------------------------------
		var monitor = new PreviewMonitor(1920, 1080, new SceneRect(0, 0, 1920, 1032));
		var desk = new DeskLook(
			Wallpaper: landscape,
			Clock: ClockLook.Default,
			ClockAt: ClockPositions.Place(ClockPosition.Center), ClockShown: true, ClockFaint: false,
			PlayerShown: true, PlayerFaint: false,
			PlayerUnderClock: true, PlayerAt: DesktopPlaces.OfPosition(DesktopPlayerPlace.UnderClock),
			PlayerOpacity: 1, PlayerSize: 0,
			Track: song, Art: cover,
			Now: new DateTime(2026, 7, 31, 22, 10, 0), Region: CultureInfo.GetCultureInfo("en-GB"));

		await Still("desktop-clock.png", Wide, wideH, () => PreviewPainter.DesktopScreen(g, painter, desk, monitor, null, Wide, wideH));
		await Still("desktop-player.png", GroupWide, groupH,
			() => PreviewPainter.DesktopScreen(g, painter, desk, monitor, part: "player", GroupWide, groupH));
		await Still("desktop-player-card.png", GroupWide, groupH,
			() => PreviewPainter.DesktopScreen(g, painter,
				desk with { PlayerOpacity = 1, PlayerSize = 1.4, PlayerUnderClock = false, PlayerAt = DesktopPlaces.OfPosition(DesktopPlayerPlace.Center) },
				monitor, part: "player", GroupWide, groupH));
		await Still("desktop-clock-off.png", Wide, wideH, () => PreviewPainter.DesktopScreen(g, painter,
			desk with { ClockFaint = true, PlayerShown = false }, monitor, null, Wide, wideH));

		// --- THE WALLPAPER EFFECTS, applied to the landscape, as the app paints them -------
		var rain = new Precip(PrecipKind.Rain, 0.7, false);
		var one = new FxLook(
			new[] { new FxMonitor(new FxRect(0, 0, 1920, 1080), 1, true, landscape, Covered: true) },
			null, Span: false, Parallax: true, Amount: 1, rain);
		await Still("wallpaperFx.png", Wide, wideH, () => PreviewPainter.WallpaperFx(g, one, Wide, wideH));

		var owners = new[]
		{
			new FxMonitor(new FxRect(-1920, 0, 1920, 1080), 1, false, null, Covered: true),
			new FxMonitor(new FxRect(0, 0, 2560, 1440), 1, true, null, Covered: true),
		};
		// The height follows the bounding aspect of both screens together, so the span keeps its
		// proportions at the fixed width.
		int spanH = (int)Math.Round(Wide / DeskLayout.Aspect(owners.Select(m => new SceneRect(m.Bounds.X, m.Bounds.Y, m.Bounds.Width, m.Bounds.Height)).ToList()));
		await Still("wallpaperFx-span.png", Wide, spanH, () => PreviewPainter.WallpaperFx(g,
			new FxLook(owners, landscape, Span: true, Parallax: true, Amount: 0.5), Wide, spanH));

		// Three screens: one scaled up, one primary, one upright and raised.
		var three = new[]
		{
			new FxMonitor(new FxRect(-2560, 0, 2560, 1440), 1.25, false, null, Covered: true),
			new FxMonitor(new FxRect(0, 0, 2560, 1440), 1, true, null, Covered: true),
			new FxMonitor(new FxRect(2560, -260, 1080, 1920), 1, false, null, Covered: true),
		};
		// The raised upright screen starts at -260, so the span's height reaches above the
		// primary's top edge.
		int threeH = (int)Math.Round(Wide / DeskLayout.Aspect(three.Select(m => new SceneRect(m.Bounds.X, m.Bounds.Y, m.Bounds.Width, m.Bounds.Height)).ToList()));
		await Still("wallpaperFx-span3.png", Wide, threeH, () => PreviewPainter.WallpaperFx(g,
			new FxLook(three, landscape, Span: true, Parallax: false, Amount: 0.5,
				new Precip(PrecipKind.Snow, 0.7, false)), Wide, threeH));

		// The rain on a two-screen span where only one screen is covered.
		var left = new[] { owners[0], owners[1] with { Covered = false } };
		await Still("wallpaperFx-span-one.png", Wide, spanH, () => PreviewPainter.WallpaperFx(g,
			new FxLook(left, landscape, Span: true, Parallax: true, Amount: 0.5, rain), Wide, spanH));

		// Draws once — throwaway, loading fonts and filling device buffers — then again on the clock.
		async Task Still(string name, int w, int h, Func<byte[]> draw)
		{
			// The first draw's output is dropped; it only warms fonts and device buffers so the
			// timed draw below measures steady-state cost.
			draw();
			var sw = System.Diagnostics.Stopwatch.StartNew();
			// Only this second draw is timed and written, so the logged milliseconds exclude
			// one-time loading.
			var bgra = draw();
			long ms = sw.ElapsedMilliseconds;

			string path = Path.Combine(folder, name);
			await VisualCapture.WritePngAsync(bgra, w, h, path);
			Console.WriteLine($"wrote {path} ({w}x{h}, drawn in {ms} ms)");
		}

		// ── lock cards ───────────────────────────────────────────────────────────────

		// The lock look for default settings, changed by set, over the given backdrop.
		LockLook Card(Action<NeedleSettings>? set,
			LockBackdropKind kind = LockBackdropKind.Picture, Artwork? picture = null)
		{
			var settings = new NeedleSettings();
			// Each card starts from fresh default settings, so one capture's changes never leak
			// into the next.
			set?.Invoke(settings);
			// With no picture given, the demo cover doubles as the backdrop; the same cover is
			// also the track's artwork.
			return LockLook.From(settings, kind, picture ?? cover, song, cover, now);
		}

		// One lock capture — the whole screen, or the card cropped out of its own spot.
		Task RenderLock(string name, LockLook look, string? part = null,
			float screenW = 1920, float screenH = 1080)
		{
			// A cropped part always uses the group size, whatever screen size is passed.
			int w = part == null ? Wide : GroupWide;
			// Full-screen captures keep the screen's own aspect: 1920x1080 gives 750*1080/1920 =
			// 421.875, rounded to 422; 3440x1440 gives 314.
			int h = part == null ? (int)Math.Round(Wide * screenH / screenW) : groupH;
			return Still(name, w, h, () => PreviewPainter.LockScreen(g, painter, look, screenW, screenH, part, w, h));
		}

		// The lock look at one clock face and one size, at the widest time of day.
		LockLook Clock(string key, double size)
			=> Card(s => { s.LockClockFont = key; s.LockClockSize = size; }) with { Now = widest };
	}

	/// <summary>The bare player: no record, half opacity, a little larger, on frosted glass.</summary>
	internal static void Bare(NeedleSettings s) { s.LockRecord = false; s.LockPlayerOpacity = 0.5; s.LockPlayerSize = 1.3; s.LockGlass = "frosted"; }

	/// <summary>A size, as the pictures are named: 1.5 → <c>"150"</c>.</summary>
	internal static string Percent(double size) => $"{(int)Math.Round(size * 100)}";

	// ── the artwork ────────────────────────────────────────────────────────────────

	private static Color4 C(double r, double g, double b, double a = 1)
		=> new((float)r, (float)g, (float)b, (float)a);

	/// <summary>A wide mountain range at blue hour, warm if asked, drawn straight with Direct2D.</summary>
	static Artwork Landscape(Graphics g, bool warm)
	{
		// Drawn at 2400x1500 so it can be cropped or scaled down for every capture without
		// upscaling.
		byte[] bgra = SceneStill.Draw(g, 2400, 1500, 1, ctx =>
		{
			var full = new RectangleF(0, 0, 2400, 1500);

			// Sky: deepest at the top, bright towards the horizon.
			using (var sky = LockPainter.UnitGradient(ctx, full, System.Numerics.Vector2.Zero, new(0, 0.75f),
				(0, warm ? C(0.10, 0.13, 0.30) : C(0.03, 0.12, 0.16)),
				(0.6f, warm ? C(0.62, 0.38, 0.52) : C(0.10, 0.36, 0.40)),
				(1.0f, warm ? C(0.98, 0.66, 0.42) : C(0.55, 0.75, 0.70))))
				ctx.FillRectangle(full, sky);

			using (var sun = ctx.CreateSolidColorBrush(warm ? C(1, 0.88, 0.62) : C(0.92, 0.96, 0.9)))
				ctx.FillEllipse(new Vortice.Direct2D1.Ellipse(new(2400 * (warm ? 0.68f : 0.25f), 1500 * (warm ? 0.55f : 0.30f)), 110, 110), sun);

			// Three ridges, one behind the other.
			var rng = new Random(warm ? 7 : 11);
			for (int m = 0; m < 3; m++)
			{
				// Each ridge sits 8% lower than the one behind: 52%, 60% and 68% of the height.
				float baseY = 1500 * (0.52f + m * 0.08f);
				// Nearer ridges are flatter: amplitudes 140, 110 and 80.
				float amp = 140 - m * 30;
				using var path = ctx.Factory.CreatePathGeometry();
				using (var sink = path.Open())
				{
					sink.BeginFigure(new(0, 1500), FigureBegin.Filled);
					// The phase runs 0 to 6 radians, close to a full sine period, so ridges do not
					// line up.
					float phase = rng.NextSingle() * 6;
					float freq = 0.002f + m * 0.0015f;
					// Steps of 24 px give 101 points; since 2400 is a multiple of 24, the last
					// point lands on the right edge.
					for (int x = 0; x <= 2400; x += 24)
						sink.AddLine(new(x, baseY - amp * (0.55f + 0.30f * MathF.Sin(x * freq + phase)
							+ 0.15f * MathF.Sin(x * freq * 3.1f + phase * 2))));
					sink.AddLine(new(2400, 1500));
					sink.EndFigure(FigureEnd.Closed);
					sink.Close();
				}
				// t runs 0, 0.5, 1 across the ridges, stepping the shade from back to front.
				double t = m / 2.0;
				using var shade = ctx.CreateSolidColorBrush(warm
					? C(0.36 - 0.24 * t, 0.27 - 0.17 * t, 0.42 - 0.24 * t)
					: C(0.06 + 0.02 * t, 0.20 - 0.10 * t, 0.22 - 0.10 * t));
				ctx.FillGeometry(path, shade);
			}

			// And the water in front of them, dark at the foot.
			using (var water = LockPainter.UnitGradient(ctx, new RectangleF(0, 1500 * 0.76f, 2400, 1500 * 0.24f),
				System.Numerics.Vector2.Zero, new(0, 1),
				(0, warm ? C(0.55, 0.36, 0.45) : C(0.10, 0.30, 0.32)),
				(1, warm ? C(0.06, 0.07, 0.14) : C(0.01, 0.04, 0.06))))
				ctx.FillRectangle(new RectangleF(0, 1500 * 0.76f, 2400, 1500 * 0.24f), water);

			// Bare tree trunks in the foreground, against the light.
			using var trunk = ctx.CreateSolidColorBrush(C(0.05, 0.05, 0.09));
			// 13 trunks at 190 px spacing span x 40 to 2330; heights cycle 90, 70, 50.
			for (int t = 0; t < 13; t++)
				ctx.FillRectangle(new RectangleF(40 + t * 190, 1080, 10, 90 - (t % 3) * 20), trunk);
		});

		// The two variants have different keys so they are told apart wherever artwork is keyed.
		return new Artwork
		{
			Key = warm ? "render:preview-landscape" : "render:preview-own",
			Width = 2400, Height = 1500, Pixels = bgra
		};
	}
}
