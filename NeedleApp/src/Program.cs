/*
 * Renders lyrics views to PNG files for a --render-words run, so each drawing style can be judged
 * on every backdrop. Words decodes the optional cover and builds one LyricsEngine and one
 * LyricsViewState, which every shot shares and settles before drawing. It then renders scenes at
 * chosen playback positions, styles and backdrops; given --style it draws only that style plus a
 * 90-frame film, and for Lines it also calls LinesExtras. Live backdrops get a background from
 * LiveUnder, which tries a GPU frame (LiveFrame), then a preview still (LivePreview and Filled),
 * then Gradient, and Over lays the lyrics picture onto that background.
 */
using System.Linq;
using Needle.Settings;
using Needle.Rendering;
using Needle.Rendering.Lyrics;
using Needle.Rendering.Live;
using Needle.Live;
using Needle.Lyrics;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Needle.App;

internal static class LyricsRenders
{
	// The ink the demo renders with.
	private const int Ink = 0;
	/// <summary>
	/// Size of every main shot; the film frames use exactly half of it, 735 by 478.
	/// </summary>
	private const int PictureWidth = 1470;
	private const int PictureHeight = 956;

	/// <summary>The cover a --render-words run was given, or none.</summary>
	public static string CoverArgument()
	{
		// Expects the folder and then the cover after --render-words, so the cover is the second
		// value after the flag. For "app --render-words out cover.jpg" the flag is at index 1 and
		// index 3 is returned. The result is null when the flag is absent, when fewer than two
		// values follow it, or when that value starts with "--" and so is another flag.
		var args = Environment.GetCommandLineArgs();
		int i = Array.IndexOf(args, "--render-words");
		if (i < 0 || i + 2 >= args.Length || args[i + 2].StartsWith("--", StringComparison.Ordinal))
			return null;
		return args[i + 2];
	}

	/// <summary>The style a --render-words run was asked to draw, or none.</summary>
	public static string StyleArgument()
	{
		var args = Environment.GetCommandLineArgs();
		// Returns whatever argument follows --style, and null when the flag is absent or is the
		// last argument.
		int i = Array.IndexOf(args, "--style");
		return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
	}

		/// <summary>
		/// The cover is decoded only when a path was given and the file exists; otherwise image
		/// stays null and the shots that want a cover use the Aura backdrop instead.
		/// </summary>
		public static async Task Words(string folder, string coverPath, Rendering.Fonts fonts)
		{
			Artwork image = null;
			if (coverPath != null && System.IO.File.Exists(coverPath))
			{
				byte[] bytes = await System.IO.File.ReadAllBytesAsync(coverPath);
				image = await Artwork.DecodeAsync(bytes, "cover:" + coverPath);
			}
			// One lyric on every backdrop, each at an instant the app would show
			// it, so a word picture is judged where it sits.
			var words = WordDemo.Words;
			// Counts the word-picture groups whose symbol (Item1) has no picture according to
			// LyricsEngine.HasPicture, and prints that count with the total word and symbol counts
			// before any rendering.
			int without = Lyrics.WordPictures.Groups.Count(g => !LyricsEngine.HasPicture(g.Item1));
			Console.WriteLine($"pictures: {Lyrics.WordPictures.Groups.Sum(g => g.Item2.Length)} words, {Lyrics.WordPictures.Groups.Length} symbols, without a Windows picture: {without}");
			using var engine = new LyricsEngine(fonts);
			using var state = new LyricsViewState();
			var palette = LyricsScene.Palette(image);
			// Resolves the backdrop the style really uses through LyricsLook.Effective, renders at
			// full size, lays the result over the under picture when one is given, and writes
			// name.png into the folder. Unless overridden, time is 10.0, status Synced and film
			// 0.32.
			async Task Shot(string name, LyricsStyle style, LyricsBackdrop backdrop, double position, bool fill = false, double time = 10.0, LyricsStatus status = LyricsStatus.Synced, byte[] under = null, double film = 0.32)
			{
				var effective = LyricsLook.Effective(style, backdrop);
				var scene = new LyricsScene(words, position, 0.56, style, WordInks.Current(palette, Ink, effective), true, effective, image, time, 0.35f, 0.15f, 0.55f, fill) { Status = status, LiveFilm = (float)film };
				state.Settle();
				byte[] pixels = engine.Picture(scene, state, PictureWidth, PictureHeight);
				if (under != null)
					Over(pixels, under);
				string path = System.IO.Path.Combine(folder, name + ".png");
				await VisualCapture.WritePngAsync(pixels, PictureWidth, PictureHeight, path);
				Console.WriteLine("wrote " + path);
			}
			// Offsets from the start of the first word with exactly this text, so Time("needle",
			// -1.2) is 1.2 seconds before that word begins; First throws if no word has the text.
			double Time(string text, double after) => words.First(w => w.Text == text).Start + after;
			double lights = Time("lights", 0.32);
			double needle = Time("needle", 0.33);
			double song = Time("song", 0.3);
			if (StyleArgument() is string one)
			{
				// One style and its backdrops, repeatable while the drawing changes.
				var style = LyricsLook.Style(one);
				string key = LyricsLook.Key(style);
				// Seven positions on the black backdrop, from just after "lights" starts to well
				// into "morning"; each shot also gets its own time, 10.0 + i * 0.7, so the last
				// one uses 14.2.
				var moments = new[] { Time("lights", 0.05), lights, Time("needle", 0.12), needle, song, Time("time", 0.3), Time("morning", 0.6) };
				for (int i = 0; i < moments.Length; i++)
					await Shot($"{key}-black-{i}", style, LyricsBackdrop.Black, moments[i], time: 10.0 + i * 0.7);
				await Shot(key + "-white", style, LyricsBackdrop.White, needle);
				await Shot(key + "-cover", style, image != null ? LyricsBackdrop.Cover : LyricsBackdrop.Aura, song);
				// One moon-sea background serves both live shots, so they differ only in playback
				// position.
				var sea = await LiveUnder(LiveSceneKind.MoonSea, image, PictureWidth, PictureHeight);
				await Shot(key + "-live-moonsea", style, LyricsBackdrop.Live, song, false, 10.0, LyricsStatus.Synced, sea, LiveCatalog.LyricsFilm(LiveSceneKind.MoonSea));
				await Shot(key + "-live-moonsea-2", style, LyricsBackdrop.Live, needle, false, 10.0, LyricsStatus.Synced, sea, LiveCatalog.LyricsFilm(LiveSceneKind.MoonSea));
				// Three seconds around the needle word, thirty frames a second.
				string film = System.IO.Path.Combine(folder, "film-" + key);
				System.IO.Directory.CreateDirectory(film);
				double from = Time("needle", -1.2);
				// Frame n sits n/30 seconds after the start, so the 90 frames span 1.2 seconds
				// before "needle" to about 1.77 seconds after it, with time advancing by the same
				// step. The files are f0000 to f0089.
				for (int frame = 0; frame < 90; frame++)
				{
					double position = from + frame / 30.0;
					var backdrop = LyricsLook.Effective(style, LyricsBackdrop.Black);
					var alive = new LyricsScene(words, position, 0.56, style, WordInks.Current(palette, Ink, backdrop), true, backdrop, image, 10.0 + frame / 30.0, 0.35f, 0.15f, 0.55f, false);
					state.Settle();
					await VisualCapture.WritePngAsync(engine.Picture(alive, state, 735, 478), 735, 478, System.IO.Path.Combine(film, $"f{frame:0000}.png"));
				}
				Console.WriteLine("wrote " + film + " (90 frames)");
				// Only the Lines style gets the extra line-mode shots; the return then skips the
				// full set below.
				if (style == LyricsStyle.Lines)
					await LinesExtras(engine, state, folder, image, palette);
				return;
			}
			// Takes the fourth word by index, so the demo words must hold at least four.
			await Shot("s1-stars", LyricsStyle.Stars, LyricsBackdrop.Black, words[3].Start + 0.3);
			await Shot("s2-stars", LyricsStyle.Stars, LyricsBackdrop.Black, needle);
			await Shot("s3-stars", LyricsStyle.Stars, LyricsBackdrop.Black, song);
			await Shot("s4-stars", LyricsStyle.Stars, LyricsBackdrop.Black, Time("time", 0.3));
			await Shot("s5-stars", LyricsStyle.Stars, LyricsBackdrop.Black, Time("morning", 0.3));
			await Shot("s6-stars", LyricsStyle.Stars, LyricsBackdrop.White, song);
			await Shot("a-lens-black", LyricsStyle.Lens, LyricsBackdrop.Black, lights);
			await Shot("b-lens-white", LyricsStyle.Lens, LyricsBackdrop.White, needle);
			await Shot("c-lens-moving", LyricsStyle.Lens, LyricsBackdrop.Black, lights - 0.2);
			// These four shots share one playback position and vary only the time (0, 7, 14, 21),
			// so any change between them comes from time alone.
			await Shot("d-big-cover", LyricsStyle.BigWords, LyricsBackdrop.Cover, song, time: 0.0);
			await Shot("d2-big-cover", LyricsStyle.BigWords, LyricsBackdrop.Cover, song, time: 7.0);
			await Shot("d3-big-cover", LyricsStyle.BigWords, LyricsBackdrop.Cover, song, time: 14.0);
			await Shot("d4-big-cover", LyricsStyle.BigWords, LyricsBackdrop.Cover, song, time: 21.0);
			await Shot("e-big-aura", LyricsStyle.BigWords, LyricsBackdrop.Aura, song);
			await Shot("f-big-inside", LyricsStyle.BigWords, LyricsBackdrop.Black, song, fill: true);
			await Shot("t-terminal", LyricsStyle.Terminal, LyricsBackdrop.Black, 9.0);
			await Shot("t2-terminal-white", LyricsStyle.Terminal, LyricsBackdrop.White, Time("needle", 0.1));
			await Shot("l-lines", LyricsStyle.Lines, LyricsBackdrop.Black, needle);
			// Position 0.0 with a Loading or Unavailable status shows how each status is drawn
			// rather than any lyric.
			await Shot("m-loading", LyricsStyle.BigWords, LyricsBackdrop.Black, 0.0, status: LyricsStatus.Loading);
			await Shot("m-unavailable", LyricsStyle.BigWords, LyricsBackdrop.Black, 0.0, status: LyricsStatus.Unavailable);
			// Three styles over each live scene shown, then the stage with nothing under it.
			foreach (var kind in LiveScenesShown)
			{
				string raw = LiveCatalog.Raw(kind);
				byte[] sea = await LiveUnder(kind, image, PictureWidth, PictureHeight);
				double film = LiveCatalog.LyricsFilm(kind);
				await Shot($"words-{LyricsLook.Key(LyricsStyle.BigWords)}-live-{raw}", LyricsStyle.BigWords, LyricsBackdrop.Live, song, false, 10.0, LyricsStatus.Synced, sea, film);
				await Shot($"words-{LyricsLook.Key(LyricsStyle.Lens)}-live-{raw}", LyricsStyle.Lens, LyricsBackdrop.Live, lights, false, 10.0, LyricsStatus.Synced, sea, film);
				await Shot($"words-{LyricsLook.Key(LyricsStyle.Stars)}-live-{raw}", LyricsStyle.Stars, LyricsBackdrop.Live, song, false, 10.0, LyricsStatus.Synced, sea, film);
			}
			// No under picture is passed, so the engine's pixels are written as drawn, alpha
			// included.
			await Shot($"words-{LyricsLook.Key(LyricsStyle.BigWords)}-live-stage", LyricsStyle.BigWords, LyricsBackdrop.Live, song, false, 10.0, LyricsStatus.Synced);
		}

		// The lyrics screen's line mode: one song as a list of lines, the active
		// one carrying the motion.
		private static async Task LinesExtras(LyricsEngine engine, LyricsViewState state
			, string folder, Artwork image, CoverPalette palette)
		{
			// Builds a longer song from LyricLine values (line index, start seconds, text) and
			// lets WordTiming.Words split it into timed words.
			var longer = WordTiming.Words(new[]
			{
				new LyricLine(0, 0.5, "Turn the lights down low"),
				new LyricLine(1, 3.8, "And let the needle find the song we used to know by heart"),
				new LyricLine(2, 9.2, "Every word arrives on time"),
				new LyricLine(3, 12.4, "Stay until the morning light comes falling through the window"),
				new LyricLine(4, 34.0, "Stay"),
			});
			// Unlike Time in Words, share is a fraction of the word's own duration: 0.5 is its
			// midpoint and 1.0 its end.
			double Time(string text, double share)
			{
				var word = longer.First(w => w.Text == text);
				return word.Start + (word.End - word.Start) * share;
			}
			// Each shot picks its own size and ink; unlike Shot in Words, the backdrop is used as
			// given, without LyricsLook.Effective.
			async Task Shot(string name, int w, int h, LyricsBackdrop backdrop, double position
				, int ink = Ink, bool column = false, byte[] under = null
				, IReadOnlyList<LyricWord> list = null)
			{
				var scene = new LyricsScene(list ?? longer, position, 0.56, LyricsStyle.Lines
					, WordInks.Current(palette, ink, backdrop), true, backdrop, image
					, 10.0, 0.35f, 0.15f, 0.55f, false) { LinesColumn = column };
				state.Settle();
				byte[] pixels = engine.Picture(scene, state, w, h);
				if (under != null)
					Over(pixels, under);
				string path = System.IO.Path.Combine(folder, name + ".png");
				await VisualCapture.WritePngAsync(pixels, w, h, path);
				Console.WriteLine("wrote " + path);
			}
			await Shot("lines-long", PictureWidth, PictureHeight, LyricsBackdrop.Black, Time("know", 0.5));
			await Shot("lines-long-cover", PictureWidth, PictureHeight, image != null ? LyricsBackdrop.Cover : LyricsBackdrop.Aura, Time("light", 0.6));
			await Shot("lines-aura", PictureWidth, PictureHeight, LyricsBackdrop.Aura, Time("song", 0.4));
			// Ink -1 and ink 7 are passed in place of the default so the lines are also shown in
			// other inks.
			await Shot("lines-album-ink", PictureWidth, PictureHeight, LyricsBackdrop.Black, Time("needle", 0.55), -1);
			await Shot("lines-white-ink", PictureWidth, PictureHeight, LyricsBackdrop.White, Time("arrives", 0.5), 7);
			await Shot("lines-portrait", 540, 960, LyricsBackdrop.Black, Time("know", 0.5));
			await Shot("lines-21x9", 1146, 480, LyricsBackdrop.Black, Time("know", 0.5));
			// The needle between two lines, after one ends and before the next starts.
			await Shot("lines-gap", PictureWidth, PictureHeight, LyricsBackdrop.Black, Time("window", 1.0) + 2.4);
			// 33.5 is half a second before the last line, which starts at 34.0.
			await Shot("lines-gap-2", PictureWidth, PictureHeight, LyricsBackdrop.Black, 33.5);
			await Shot("lines-mini", 440, 220, image != null ? LyricsBackdrop.Cover : LyricsBackdrop.Aura, Time("know", 0.5));
			// The column over a flat backdrop laid under it.
			byte[] grey = new byte[640 * 880 * 4];
			for (int i = 0; i < grey.Length; i += 4)
			{
				grey[i] = 92; grey[i + 1] = 70; grey[i + 2] = 150; grey[i + 3] = 255;
			}
			await Shot("lines-column", 640, 880, LyricsBackdrop.Black, Time("know", 0.5), column: true, under: grey);
			await Shot("lines-column-2", 640, 880, LyricsBackdrop.Black, Time("light", 0.4), column: true, under: grey);
			// Lines in other scripts, alone and mixed with English.
			var world = WordTiming.Words(new[]
			{
				new LyricLine(0, 0.5, "הלילה הזה שייך רק לנו"),
				new LyricLine(1, 4.0, "ניסע עד New York בלי לעצור"),
				new LyricLine(2, 8.0, "نغني معا حتى يطلع الصباح"),
				new LyricLine(3, 12.0, "君の声が聞こえる夜にずっと歌っていたい"),
				new LyricLine(4, 16.0, "我们一起唱到天亮"),
				new LyricLine(5, 20.0, "שלום, עולם יפה מאוד?"),
				new LyricLine(6, 24.0, "مرحبا ٢٠٢٤ يا، صديقي"),
				new LyricLine(7, 28.0, "I sang שלום, all night"),
				new LyricLine(8, 32.0, "Stay"),
			});
			// Picks the word-th word (counting from zero) of the given line, in list order, and
			// returns a share of its duration; ElementAt throws if the line has fewer words.
			double Line(int line, int word, double share)
			{
				var found = world.Where(x => x.Line == line).ElementAt(word);
				return found.Start + (found.End - found.Start) * share;
			}
			await Shot("lines-hebrew", PictureWidth, PictureHeight, LyricsBackdrop.Black, Line(0, 2, 0.5), list: world);
			await Shot("lines-hebrew-english", PictureWidth, PictureHeight, LyricsBackdrop.Black, Line(1, 3, 0.5), list: world);
			await Shot("lines-arabic", PictureWidth, PictureHeight, LyricsBackdrop.Black, Line(2, 2, 0.5), list: world);
			await Shot("lines-japanese", PictureWidth, PictureHeight, LyricsBackdrop.Black, Line(3, 6, 0.5), list: world);
			await Shot("lines-column-hebrew", 640, 880, LyricsBackdrop.Black, Line(1, 3, 0.5), column: true, under: grey, list: world);
			await Shot("lines-column-japanese", 640, 880, LyricsBackdrop.Black, Line(3, 9, 0.5), column: true, under: grey, list: world);
			await Shot("lines-hebrew-signs", PictureWidth, PictureHeight, LyricsBackdrop.Black, Line(5, 1, 0.5), list: world);
			await Shot("lines-arabic-number", PictureWidth, PictureHeight, LyricsBackdrop.Black, Line(6, 1, 0.5), list: world);
			await Shot("lines-english-hebrew-sign", PictureWidth, PictureHeight, LyricsBackdrop.Black, Line(7, 3, 0.5), list: world);
			await Shot("lines-column-hebrew-signs", 640, 880, LyricsBackdrop.Black, Line(5, 1, 0.5), column: true, under: grey, list: world);
		}

		// Lays the stage's pixels over the picture under it, by the stage's alpha.
		private static void Over(byte[] stage, byte[] under)
		{
			// The formula treats the stage's colours as already scaled by its alpha: each channel
			// becomes stage plus under times (1 minus alpha), capped at 255, and the pixel becomes
			// opaque. With stage alpha 128, a stage channel of 100 and under 200, alpha is about
			// 0.498 and the result is 199.6, rounded to 200. The loop stops at the end of the
			// shorter buffer.
			for (int o = 0; o + 3 < stage.Length && o + 3 < under.Length; o += 4)
			{
				float alpha = 1f - stage[o + 3] / 255f;
				for (int c = 0; c < 3; c++)
					stage[o + c] = (byte)MathF.Min(255f, MathF.Round(stage[o + c] + under[o + c] * alpha));
				stage[o + 3] = 255;
			}
		}

	/// <summary>The scenes a lyrics run shows, one of each way a scene can be drawn.</summary>
	private static readonly LiveSceneKind[] LiveScenesShown =
	{
		LiveSceneKind.MoonSea, LiveSceneKind.Fall, LiveSceneKind.Snow,
		LiveSceneKind.BlackHole, LiveSceneKind.Manhattan,
	};

	// One live scene rendered here, or its preview still, or a dark gradient.
	private static async Task<byte[]> LiveUnder(LiveSceneKind kind, Artwork cover
		, int width, int height)
	{
		// Tries the fallbacks in order: a GPU frame, then a decoded preview still scaled to fill,
		// then a gradient. The caller always gets a width-by-height buffer of four bytes per
		// pixel.
		byte[] rendered = LiveFrame(kind, cover, width, height);
		if (rendered != null)
			return rendered;
		string preview = LivePreview(LiveCatalog.Raw(kind));
		// The { } pattern lets a null decode result fall through to the gradient.
		if (preview != null && (await Artwork.DecodeAsync(await System.IO.File.ReadAllBytesAsync(preview), "live-still:" + preview)) is { } still)
			return Filled(still, width, height);
		Console.WriteLine($"live {LiveCatalog.Raw(kind)}: no frame and no still; a dark gradient instead");
		return Gradient(width, height);
	}

	/// <summary>A kind rendered on the graphics chip, or null when it cannot be.</summary>
	private static byte[] LiveFrame(LiveSceneKind kind, Artwork cover, int width
		, int height)
	{
		try
		{
			// Any exception while creating the device, rendering or reading back is caught below,
			// logged, and turned into null, so LiveUnder moves on to its fallbacks.
			using var gpu = new LiveGpu();
			var device = gpu.Device;
			using var target = device.CreateTexture2D(new Vortice.Direct3D11.Texture2DDescription
			{
				Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
				Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
				SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
				BindFlags = Vortice.Direct3D11.BindFlags.ShaderResource | Vortice.Direct3D11.BindFlags.RenderTarget,
			});
			using var rtv = gpu.Device.CreateRenderTargetView(target);
			// The render target cannot be read by the CPU, so the frame is copied into this
			// staging texture with read access and mapped from there.
			using var staging = device.CreateTexture2D(new Vortice.Direct3D11.Texture2DDescription
			{
				Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
				Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
				SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
				Usage = Vortice.Direct3D11.ResourceUsage.Staging,
				CPUAccessFlags = Vortice.Direct3D11.CpuAccessFlags.Read,
			});
			using var scene = LiveScenes.Make(kind, gpu);
			using var film = new LiveFilm(gpu);
			scene.SetPalette(cover?.LivePalette ?? LivePalette.Plain);
			scene.SetCover(cover);
			// Fourteen seconds of the song, advanced at sixty steps a second, so
			// the frame shows the scene as it stands after them.
			var levels = LiveLevels.Silent;
			// 840 steps at 1/60 second each give the fourteen seconds; every step feeds the
			// previous levels into SongAt so the beat count builds up.
			for (int frame = 0; frame < 840; frame++)
			{
				levels = SongAt(frame / 60f, levels);
				scene.Step(levels, 1f / 60);
			}
			// The scene is drawn at the size LiveDrawSize gives for its render scale and then
			// filmed into the full width-by-height target.
			var (drawn, drawnHeight) = Performance.Best.LiveDrawSize(width, height, scene.Look.RenderScale);
			film.Frame(scene, rtv, width, height, drawn, drawnHeight
				, Performance.Best.LiveSamples);
			gpu.Context.CopyResource(staging, target);
			var map = gpu.Context.Map(staging, 0, Vortice.Direct3D11.MapMode.Read);
			var pixels = new byte[width * height * 4];
			try
			{
				// Rows are copied one at a time because the mapped RowPitch can be wider than
				// width * 4; the long product keeps the row offset from overflowing int.
				for (int y = 0; y < height; y++)
					System.Runtime.InteropServices.Marshal.Copy(
						map.DataPointer + (nint)(y * (long)map.RowPitch), pixels
						, y * (width * 4), width * 4);
			}
			finally
			{
				// Unmapping in finally releases the staging texture even when a copy throws.
				gpu.Context.Unmap(staging, 0);
			}
			return pixels;
		}
		catch (Exception error)
		{
			Console.WriteLine($"live {LiveCatalog.Raw(kind)}: no frame from the graphics chip ({error.Message})");
			return null;
		}
	}

	/// <summary>One tick of the simulated song, the motion's own step.</summary>
	private static LiveLevels SongAt(float t, LiveLevels levels)
	{
		// Beats fall every half second. Up to t = 1 every level is zero; after that drops decay
		// from 1.1 at each beat down to a floor of 0.15, sweep moves around 0.45 and then 0.85
		// after ten seconds, and energy swings from 0.1 to 0.9.
		float beat = t % 0.5f;
		bool chorus = t > 1f;
		float drops = chorus ? MathF.Max(0.15f, 1.1f * MathF.Exp(-beat * 9f)) : 0f;
		float sweep = chorus ? (t > 10 ? 0.85f : 0.45f) + 0.1f * MathF.Sin(t * 3)
			: 0f;
		float energy = chorus ? 0.5f + 0.4f * MathF.Sin(t * 11f) : 0f;
		int count = levels.Beats;
		float kick = levels.BeatStrength;
		// A step whose phase falls within the first 1/60 second of a beat counts one more beat and
		// sets the kick to 0.8; on other steps the kick keeps the value it had. At t = 1.5 the
		// phase is 0, so drops is 1.1 and a beat is counted.
		if (chorus && beat < 1f / 60)
		{
			count += 1;
			kick = 0.8f;
		}
		return new LiveLevels(drops, sweep, energy, count, kick);
	}

	/// <summary>The preview still for one raw scene name, next to the app or in a
	/// folder above it.</summary>
	private static string LivePreview(string raw)
	{
		// First looks for Assets/Live/Previews/raw.jpg beside the app, then checks
		// assets/live/previews in the base directory and in each folder above it, nearest first,
		// and returns null if none is found.
		string file = raw + ".jpg";
		string[] beside =
		{
			AppContext.BaseDirectory, "Assets", "Live", "Previews", file,
		};
		string path = System.IO.Path.Combine(beside);
		if (System.IO.File.Exists(path))
			return path;
		for (var core = new System.IO.DirectoryInfo(AppContext.BaseDirectory); core != null; core = core.Parent)
		{
			string candidate = System.IO.Path.Combine(core.FullName, "assets"
				, "live", "previews", file);
			if (System.IO.File.Exists(candidate))
				return candidate;
		}
		return null;
	}

	/// <summary>A still scaled to fill the stage, cropped at its centre.</summary>
	private static byte[] Filled(Artwork art, int width, int height)
	{
		byte[] pixels = new byte[width * height * 4];
		byte[] src = art.Pixels;
		int sw = art.Width, sh = art.Height;
		// The larger ratio makes both sides reach the stage, and the overflow is cropped equally
		// from both ends. A 1000 by 1000 still on a 1470 by 956 stage scales by 1.47 to 1470 by
		// 1470, and y0 = (1470 - 956) / 2 = 257 rows are dropped from the top.
		double scale = Math.Max(width / (double)sw, height / (double)sh);
		double x0 = (sw * scale - width) / 2, y0 = (sh * scale - height) / 2;
		for (int y = 0; y < height; y++)
		{
			// Maps the stage pixel's centre back into the still and clamps it to the edges; the
			// two rows around it are blended by wy.
			double fy = Math.Clamp((y + 0.5 + y0) / scale - 0.5, 0, sh - 1);
			int y1 = (int)fy, y2 = Math.Min(y1 + 1, sh - 1);
			double wy = fy - y1;
			for (int x = 0; x < width; x++)
			{
				double fx = Math.Clamp((x + 0.5 + x0) / scale - 0.5, 0, sw - 1);
				int x1 = (int)fx, x2 = Math.Min(x1 + 1, sw - 1);
				double wx = fx - x1;
				int d = (y * width + x) * 4;
				for (int c = 0; c < 3; c++)
				{
					// Bilinear blend of the four neighbouring source pixels for this channel,
					// assuming four bytes per source pixel; the still's alpha is ignored and every
					// output pixel is opaque.
					double top = src[(y1 * sw + x1) * 4 + c] * (1 - wx) + src[(y1 * sw + x2) * 4 + c] * wx;
					double low = src[(y2 * sw + x1) * 4 + c] * (1 - wx) + src[(y2 * sw + x2) * 4 + c] * wx;
					pixels[d + c] = (byte)Math.Round(top * (1 - wy) + low * wy);
				}
				pixels[d + 3] = 255;
			}
		}
		return pixels;
	}

	/// <summary>A dark vertical gradient, for when no live frame or still is there.</summary>
	private static byte[] Gradient(int width, int height)
	{
		byte[] pixels = new byte[width * height * 4];
		for (int y = 0; y < height; y++)
		{
			// t runs from 0 on the top row to 1 on the bottom row; Max keeps a one-row picture
			// from dividing by zero.
			double t = y / (double)Math.Max(height - 1, 1);
			// The channels fall linearly from 70, 40, 52 on the top row to 24, 14, 16 on the
			// bottom row.
			byte red = (byte)Math.Round(70 - 46 * t), green = (byte)Math.Round(40 - 26 * t), blue = (byte)Math.Round(52 - 36 * t);
			for (int x = 0; x < width; x++)
			{
				int d = (y * width + x) * 4;
				pixels[d] = red; pixels[d + 1] = green; pixels[d + 2] = blue; pixels[d + 3] = 255;
			}
		}
		return pixels;
	}
}
