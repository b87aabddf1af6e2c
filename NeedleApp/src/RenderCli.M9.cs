/*
 * Renders offscreen pictures and films for command-line flags, and times how long drawing takes.
 * LiveFilmFrames drives a live scene with the synthetic levels from SongAt at a fixed 60 Hz step.
 * It reads each rendered frame back through Read and crossfades the extra tail frames into the
 * start so the film loops. GpuTime brackets a caller's draw callback with GPU timestamp queries
 * and a stopwatch. NotchM9 builds a fresh IslandState for each wanted pose, renders it through
 * Scene and writes it with Save.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Needle.Audio;
using Needle.Island;
using Needle.Live;
using Needle.Media;
using Needle.Rendering;
using Needle.Rendering.Live;
using Needle.Rendering.M9;
using Needle.Settings;
using Needle.Weather;
using Vortice.Direct3D11;
using Windows.UI.Composition;

namespace Needle.App;

public static partial class RenderCli
{
	private static string? Argument(string name)
	{
		string[] args = Environment.GetCommandLineArgs();
		// Only the first occurrence of the flag counts. For args [exe, "--out", "dir"] and name
		// "--out", at is 1 and "dir" is returned; if "--out" is the last argument, the result is
		// null.
		int at = Array.IndexOf(args, name);
		if (at < 0 || at + 1 >= args.Length)
			return null;
		return args[at + 1];
	}

	/// <summary>A made-up song: silent for the first second, then a beat every
	/// half second with a level that falls off after it.</summary>
	private static LiveLevels SongAt(float t, LiveLevels levels)
	{
		// phase is the time since the latest half-second beat. At t = 1.25, phase is 0.25 and
		// 1.1·e^-2.25 ≈ 0.12, so level is held at the 0.15 floor; at phase 0 it peaks at 1.1.
		float phase = t % 0.5f;
		bool playing = t > 1f;
		float level = t > 1f ? MathF.Max(0.15f, 1.1f * MathF.Exp(-phase * 9f)) : 0f;
		// Bass rests near 0.45 and steps up to about 0.85 after ten seconds, with a ±0.1 wobble on
		// top.
		float bass = playing ? (t > 10f ? 0.85f : 0.45f) + 0.1f * MathF.Sin(t * 3f) : 0f;
		float treble = playing ? 0.5f + 0.4f * MathF.Sin(t * 11f) : 0f;
		int beats = levels.Beats;
		float strength = levels.BeatStrength;
		// Callers step by 1/60 s, so the window phase < 1/60 is about one step wide and normally
		// adds one beat per half second. Between beats, strength is carried forward unchanged from
		// the previous levels.
		if (playing && phase < 1 / 60f)
		{
			beats++;
			strength = 0.8f;
		}
		return new(level, bass, treble, beats, strength);
	}

	private static async Task LiveFilmFrames(LiveGpu gpu, LiveSceneKind kind, LivePalette palette, Artwork art,
		ID3D11Texture2D output, ID3D11RenderTargetView outputView, ID3D11Texture2D staging,
		int width, int height, double seconds, string folder)
	{
		System.IO.Directory.CreateDirectory(folder);
		// The film runs at 30 fps with a floor of 16 frames, so 2 seconds gives 60 frames.
		int count = Math.Max(16, (int)Math.Round(seconds * 30));
		using LiveScene scene = LiveScenes.Make(kind, gpu);
		using var film = new LiveFilm(gpu);
		scene.SetPalette(palette);
		scene.SetCover(art, false);
		LiveLevels levels = LiveLevels.Silent;
		int step = 0;
		(int drawW, int drawH) = Performance.Best.LiveDrawSize(width, height, scene.Look.RenderScale);
		// The frames past the end are blended into the first ones, so the film loops.
		byte[][] frames = new byte[count + 15][];
		for (int f = 0; f < frames.Length; f++)
		{
			// The simulation runs at 60 Hz after a 6-second lead-in, so frame 0 is taken once step
			// reaches 360, and each later frame adds two steps. step persists across frames, so
			// the scene and the beat count evolve continuously.
			for (int until = (int)Math.Round((6 + f / 30d) * 60); step < until; step++)
			{
				levels = SongAt(step / 60f, levels);
				scene.Step(levels, 1 / 60f);
			}
			// The scene is drawn at the performance draw size and written to the full output size;
			// Read then copies that output back to the CPU.
			film.Frame(scene, outputView, width, height, drawW, drawH, Performance.Best.LiveSamples);
			frames[f] = Read(gpu, output, staging, width, height);
		}
		for (int i = 0; i < count; i++)
		{
			byte[] pixels = frames[i];
			// Output frame i is blended from the tail frame count+i toward frame i, with weight
			// along = i/15. At i = 0 it is the tail frame alone, which follows frame count-1
			// without a jump. At i = 5 it is one third frame 5 and two thirds frame count+5.
			if (i < 15)
			{
				byte[] tail = frames[count + i];
				float along = i / 15f;
				// The blend goes into a new array because the loop still reads the untouched
				// frames[i].
				pixels = new byte[pixels.Length];
				for (int p = 0; p < pixels.Length; p++)
					pixels[p] = (byte)Math.Round(tail[p] + (frames[i][p] - tail[p]) * along);
			}
			// Files are numbered with four zero-padded digits, such as f0007.png, so they sort in
			// playback order.
			await VisualCapture.WritePngAsync(pixels, width, height, System.IO.Path.Combine(folder, $"f{i:0000}.png"));
		}
		Console.WriteLine($"wrote {count} frames to {folder}");
	}

	private static byte[] Read(LiveGpu gpu, ID3D11Texture2D output, ID3D11Texture2D staging, int width, int height)
	{
		// The GPU output is copied into the staging texture, which the CPU can map; CopyResource
		// needs both textures to share size and format.
		gpu.Context.CopyResource(staging, output);
		MappedSubresource mapped = gpu.Context.Map(staging, 0, MapMode.Read, MapFlags.None);
		byte[] pixels = new byte[width * height * 4];
		// Rows are copied one by one because RowPitch can be wider than width·4 bytes. Widening
		// the row offset to long keeps it from overflowing on large textures.
		for (int row = 0; row < height; row++)
			Marshal.Copy(mapped.DataPointer + (nint)(row * (long)mapped.RowPitch),
				pixels, row * width * 4, width * 4);
		// The staging texture stays mapped only for the copy and is unmapped before the next frame
		// copies into it.
		gpu.Context.Unmap(staging, 0);
		return pixels;
	}

	/// <summary>
	/// How long a frame takes, once on the GPU's clock and once on the
	/// stopwatch, both divided by the same number of frames. The GPU time is
	/// NaN when the GPU's clock changed while it was measured.
	/// </summary>
	private static (double Gpu, double Cpu) GpuTime(LiveGpu gpu, int frames, Action<int> draw)
	{
		ID3D11DeviceContext context = gpu.Context;
		// One warm-up draw with index 0 is flushed before timing starts, so its cost is not in the
		// averages.
		draw(0);
		context.Flush();
		using ID3D11Query fence = gpu.Device.CreateQuery(new QueryDescription(QueryType.TimestampDisjoint, QueryFlags.None));
		var ended = new List<(ID3D11Query Start, ID3D11Query End)>();
		long cpu = 0;
		context.Begin(fence);
		for (int i = 0; i < frames; i++)
		{
			ID3D11Query start = gpu.Device.CreateQuery(new QueryDescription(QueryType.Timestamp, QueryFlags.None));
			ID3D11Query end = gpu.Device.CreateQuery(new QueryDescription(QueryType.Timestamp, QueryFlags.None));
			// The timestamp pair wraps only the commands issued by draw(i + 1), so timed draws get
			// indices 1 through frames.
			context.End(start);
			long t = System.Diagnostics.Stopwatch.GetTimestamp();
			draw(i + 1);
			// The stopwatch measures only the CPU time spent issuing draw commands, not the GPU
			// finishing them.
			cpu += System.Diagnostics.Stopwatch.GetTimestamp() - t;
			context.End(end);
			ended.Add((start, end));
		}
		context.End(fence);
		QueryDataTimestampDisjoint disjoint;
		// GetData returns false until the GPU has finished, so this waits in 1 ms sleeps until the
		// disjoint query resolves.
		while (!context.GetData<QueryDataTimestampDisjoint>(fence, out disjoint))
			System.Threading.Thread.Sleep(1);
		double gpuMs = 0;
		foreach (var (start, end) in ended)
		{
			ulong a;
			while (!context.GetData<ulong>(start, out a)) System.Threading.Thread.Sleep(1);
			ulong b;
			while (!context.GetData<ulong>(end, out b)) System.Threading.Thread.Sleep(1);
			// Ticks become milliseconds through the disjoint frequency; 2,000,000 ticks at
			// 1,000,000,000 Hz is 2 ms. Each query pair is disposed once it has been read.
			gpuMs += (b - a) * 1000.0 / disjoint.Frequency;
			start.Dispose();
			end.Dispose();
		}
		double cpuMs = cpu * 1000.0 / System.Diagnostics.Stopwatch.Frequency / frames;
		// Both times are per-frame averages; only the GPU time becomes NaN when the clock was
		// disjoint.
		return ((bool)disjoint.Disjoint ? double.NaN : gpuMs / frames, cpuMs);
	}

	private static string[] M9Flags => ["--render-speed", "--render-michael"];

	private static async Task M9(Graphics g, string flag, string folder)
	{
		// Flags other than the two listed in M9Flags are ignored.
		switch (flag)
		{
			case "--render-speed": await Speed(g, folder); break;
			case "--render-michael": await Garnono(g, folder); break;
			default: break;
		}
	}

	/// <summary>One picture of the island for each pose it can take, in the
	/// notch and, where the pose floats too, floating.</summary>
	private static async Task NotchM9(Graphics g, Fonts fonts, string folder, Track song, Artwork cover)
	{
		// The AirPods sheet is loaded once, before any pose is drawn.
		await AirPodsSheet.LoadAsync();
		// now is taken once, so the forecast, the ticked task and every timer clock share the same
		// instant and render the same way each time.
		DateTimeOffset now = DateTimeOffset.Now;
		Forecast forecast = Forecast.Demo(now);
		HeadphonesInfo airpods = new("AirPods Pro", "airpodspro", 64, 64, 71, 88);
		(string Name, Action<IslandState> Set, bool Floats, float Width, float Height)[] poses =
		[
			("weather", s => { s.HasMusic = false; s.IdleWeather = true; s.Weather = forecast; }, true, 560, 220),
			("weather-peek", s => { s.HasMusic = false; s.IdleWeather = true; s.Weather = forecast; s.Hovered = true; }, false, 560, 220),
			("weather-open", s => { s.HasMusic = false; s.IdleWeather = true; s.Weather = forecast; s.Hovered = true; s.Open = true; }, true, 560, 220),
			("player-weather", s => { s.Weather = forecast; s.Hovered = true; s.Open = true; }, false, 560, 220),
			("player-forecast", s => { s.Weather = forecast; s.Hovered = true; s.Open = true; s.Page = IslandPage.Weather; }, false, 560, 220),
			("player-timer", s => { s.Hovered = true; s.Open = true; s.Page = IslandPage.Timer; }, false, 560, 220),
			("player-timer-alarm", s => { s.Hovered = true; s.Open = true; s.Page = IslandPage.Timer; OpenAlarm(s); }, false, 560, 220),
			("player-timer-gear", s => { s.Hovered = true; s.Open = true; s.Page = IslandPage.Timer; ReadyAlarmSounds(s); }, false, 560, 220),
			("player-notes", s => { s.Hovered = true; s.Open = true; s.Page = IslandPage.Notes; }, false, 560, 220),
			("player-forecast-scale-085", s => { s.Weather = forecast; s.Hovered = true; s.Open = true; s.Page = IslandPage.Weather; s.Scale = 0.85; }, false, 560, 220),
			("player-forecast-scale-120", s => { s.Weather = forecast; s.Hovered = true; s.Open = true; s.Page = IslandPage.Weather; s.Scale = 1.2; }, false, 560, 240),
			("player-timer-scale-120", s => { s.Hovered = true; s.Open = true; s.Page = IslandPage.Timer; s.Scale = 1.2; }, false, 560, 240),
			("player-notes-scale-120", s => { s.Hovered = true; s.Open = true; s.Page = IslandPage.Notes; s.Scale = 1.2; }, false, 560, 240),
			("headphones-pinned-open-scale-120", s => { s.IdleHeadphones = airpods; s.PinnedHeadphones = true; s.Hovered = true; s.Open = true; s.Scale = 1.2; }, false, 560, 240),
			("player-output-scale-120", s =>
			{
				s.Hovered = true;
				s.Open = true;
				s.ShowDevices = true;
				s.Scale = 1.2;
				// Two outputs are offered with the speakers marked current, so the device list
				// shows a selected entry and an unselected one.
				s.Outputs = [new OutputDevice("sp", "Speakers", OutputKind.Speakers), new OutputDevice("hd", "Headphones", OutputKind.Headphones)];
				s.CurrentOutput = "sp";
			}, false, 560, 240),
			("airpods", s => { s.Headphones = airpods with { Battery = 76, Left = null, Right = null, Case = null }; }, false, 560, 220),
			("headphones-other", s => { s.Headphones = new HeadphonesInfo("WH-1000XM4", "headphones", 80, null, null, null); }, false, 560, 220),
			("notification", s => { s.Notification = NotificationRules.Demo[0]; }, false, 560, 220),
			("notification-notext", s => { s.Notification = NotificationRules.Demo[1] with { Text = "" }; }, false, 560, 220),
			("notification-floating", s => { s.Notification = NotificationRules.Demo[1]; }, true, 560, 220),
			("notification-scale-120", s => { s.Notification = NotificationRules.Demo[0]; s.Scale = 1.2; }, false, 560, 240),
			("notification-long", s =>
			{
				s.Notification = new IslandNotification("Demo.Messages", "A Messenger With a Long Name",
					"The Saturday Vinyl Swap Group — Everyone Who Signed Up",
					"Somebody brought a whole crate of first pressings and nobody knows where to put them all", 0u);
			}, false, 560, 220),
			("player-airpods", s =>
			{
				s.Hovered = true;
				s.Open = true;
				s.Outputs = [new OutputDevice("ap", "AirPods Pro", OutputKind.Bluetooth)];
				s.CurrentOutput = "ap";
			}, false, 560, 220),
			("player-airpods-output", s =>
			{
				s.Hovered = true;
				s.Open = true;
				s.ShowDevices = true;
				s.Outputs = [new OutputDevice("ap", "AirPods Pro", OutputKind.Bluetooth), new OutputDevice("sp", "Speakers", OutputKind.Speakers)];
				s.CurrentOutput = "ap";
			}, false, 560, 220),
			("headphones-pinned", s => { s.IdleHeadphones = airpods; s.PinnedHeadphones = true; }, false, 560, 220),
			("headphones-pinned-open", s => { s.IdleHeadphones = airpods; s.PinnedHeadphones = true; s.Hovered = true; s.Open = true; }, false, 560, 220),
			("headphones-idle-open", s => { s.HasMusic = false; s.IdleHeadphones = airpods; s.ForceHeadphones = true; s.Hovered = true; s.Open = true; }, false, 560, 220),
			("headphones-idle-weather-open", s => { s.HasMusic = false; s.IdleHeadphones = airpods; s.ForceHeadphones = true; s.Weather = forecast; s.Hovered = true; s.Open = true; }, false, 560, 220),
			("headphones-idle-forecast-open", s => { s.HasMusic = false; s.IdleHeadphones = airpods; s.ForceHeadphones = true; s.Weather = forecast; s.Hovered = true; s.Open = true; s.Page = IslandPage.Weather; }, false, 560, 220),
			("hud-charging", s => { s.Hud = new LevelHud(LevelKind.Charging, 0.84, false, "bolt.fill", false); }, false, 560, 120),
			("big-calendar", s => { ShowWidget(s, BigWidget.Calendar); }, false, 780, 250),
			("big-weather", s => { ShowWidget(s, BigWidget.Weather); s.Weather = forecast; }, false, 780, 250),
			("big-weather-nolocation", s => { ShowWidget(s, BigWidget.Weather); s.WeatherState = WeatherStatus.NoLocation; }, false, 780, 250),
			("big-weather-off", s => { ShowWidget(s, BigWidget.Weather); }, false, 780, 250),
			("big-notes", s => { ShowWidget(s, BigWidget.Notes); }, false, 780, 250),
			("big-timer", s => { ShowWidget(s, BigWidget.Timer); }, false, 780, 250),
			("big-timer-settings", s => { ShowWidget(s, BigWidget.Timer); OpenAlarm(s); }, false, 780, 250),
			("big-timer-gear", s => { ShowWidget(s, BigWidget.Timer); ReadyAlarmSounds(s); }, false, 780, 250),
			("big-tasks", s =>
			{
				ShowWidget(s, BigWidget.Tasks);
				// Only the second task has a tick time, so the list mixes done and open items.
				s.Tasks =
				[
					new IslandTaskItem { Id = "1", Title = "Call Mum" },
					new IslandTaskItem { Id = "2", Title = "Book the train", Ticked = now },
					new IslandTaskItem { Id = "3", Title = "Water the plants" },
				];
			}, false, 780, 250),
			("big-ley", s => { ShowShelf(s, [FromBase(["Assets", "M9", "airpods-spin.png"]), FromBase(["Assets", "WhatsNew.json"]), FromBase(["Needle.exe"])]); }, false, 780, 250),
			("big-ley-many", s =>
			{
				ShowShelf(s, ["Screenshot_2026-11-14-19-30-12-845_com.android.chrome.png", FromBase(["Needle.exe"]), "Needle-source-1.0.8",
					"U0123456789abcdef0123456789abcdef.jpg", ".env", "Set list.docx", "Invoice 0412.pdf"]);
			}, false, 780, 250),
			("big-ley-empty", s => { ShowShelf(s, []); }, false, 780, 250),
			("big-ley-drop", s => { ShowShelf(s, [FromBase(["Needle.exe"]), FromBase(["Assets", "WhatsNew.json"])]); s.FileDrag = true; }, false, 780, 250),
			("big-ley-drop-keep", s => { ShowShelf(s, [FromBase(["Needle.exe"]), FromBase(["Assets", "WhatsNew.json"])]); s.FileDrag = true; s.DropTarget = LeyZone.Keep; }, false, 780, 250),
			("big-ley-drop-glass", s => { ShowShelf(s, [FromBase(["Needle.exe"]), FromBase(["Assets", "WhatsNew.json"])]); s.FileDrag = true; s.DropTarget = LeyZone.Keep; }, false, 780, 250),
			("big-ley-hover", s => { ShowShelf(s, [FromBase(["Assets", "M9", "airpods-spin.png"]), FromBase(["Assets", "WhatsNew.json"]), FromBase(["Needle.exe"])]); }, false, 780, 250),
		];

		foreach ((string name, Action<IslandState> set, bool floats, float w0, float h0) in poses)
		{
			// PoseWanted decides which poses are rendered, so a run can produce a subset of these
			// pictures.
			if (!PoseWanted(name))
				continue;
			// A pose whose Floats flag is set is rendered twice, first in the notch and then
			// floating.
			foreach (bool floating in floats ? new[] { false, true } : new[] { false })
			{
				// Each picture starts from a new state, so one pose's setup never carries into the
				// next.
				IslandState state = NewState();
				set(state);
				// The timer is created only when the setup did not supply one. Its clock is pinned
				// to now, so a timer set to 45 shows the same remaining time in every picture.
				state.Timer ??= new IslandTimer(() => now);
				if (name is "player-timer" or "player-timer-scale-120" or "big-timer")
					state.Timer.Set(45);
				IslandShapeChoice shape = floating ? IslandShapeChoice.Floating : IslandShapeChoice.Classic;
				float width = w0;
				// Floating pictures always use a height of 240, whatever height the pose lists.
				float height = floating ? 240 : h0;
				// Only the "big-ley-hover" pose, poses ending in "-gear" and "player-weather" get
				// a hover callback; every other pose is rendered with none.
				Action<IslandView>? hover = name == "big-ley-hover" ? v => v.LeyPointer(53, 90)
					: name.EndsWith("-gear", StringComparison.Ordinal) ? v => CheckGearHits(v, state)
					: name == "player-weather" ? v => CheckCoverHits(v, state)
					: null;
				ContainerVisual visual = Scene(g, fonts, width, height, NotchGeometry.For(width, shape, 0), state, song, cover,
					floating ? 24 : 0, name.EndsWith("-glass"), hover, 0.3, false, null);
				// The file name is the placement joined to the pose name, such as
				// notch-weather.png and floating-weather.png.
				await Save(g, visual, (int)width, (int)height,
					System.IO.Path.Combine(folder, (floating ? "floating" : "notch") + "-" + name + ".png"));
			}
		}
	}
}
