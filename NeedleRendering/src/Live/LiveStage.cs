namespace Needle.Rendering.Live;

using System.Diagnostics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.DXGI;
using global::Windows.UI.Composition;
using WinRT;
using Needle.Live;
using Needle.Platform;
using Log = Needle.Diagnostics.Log;
using ResultCode = Vortice.DXGI.ResultCode;

public sealed partial class LiveStage : IDisposable
{
	/// <param name="name">A short name for this display, in the switch log.</param>
	public LiveStage(Func<LiveLevels> levels, int monitorWidth, int monitorHeight, Action<LiveStage> ready, Action<LiveStage, LiveStageEnd> ended, Action<LiveStage>? pictured = null, string? name = null)
	{
		this.levels = levels;
		this.ready = ready;
		this.ended = ended;
		this.pictured = pictured;
		this.name = name;
		var size = Needle.Settings.Performance.LiveCapped(monitorWidth, monitorHeight);
		wantedWidth = size.Width;
		wantedHeight = size.Height;
		thread = new Thread(Run) { IsBackground = true, Name = "Needle live wallpaper" };
		thread.Start();
	}

	/// Whether the graphics device draws in software, known once the thread has made it.
	public bool Software => Volatile.Read(ref software);

	/// The drawing, made on the UI's own thread: WinRT's rules.
	public CompositionSurfaceBrush? Brush(Compositor compositor)
	{
		nint surface;
		lock (gate)
		{
			if (gone || closing || this.swapChain is null)
				return null;
			// The surface is made under the gate so Release, which sets gone under the same gate,
			// can't free the swap chain partway through. The brush is built outside the gate.
			WinRT.CastExtensions.As<ICompositorInterop>(compositor).CreateCompositionSurfaceForSwapChain(swapChain!.NativePointer, out surface);
		}
		try
		{
			var brush = SurfaceBrush(compositor, surface);
			brush.Stretch = CompositionStretch.Fill;
			return brush;
		}
		finally { Marshal.Release(surface); }
	}

	/// A brush over a composition surface given as its raw pointer; the caller keeps its own reference.
	private static CompositionSurfaceBrush SurfaceBrush(Compositor compositor, nint surface) =>
		compositor.CreateSurfaceBrush(MarshalInterface<ICompositionSurface>.FromAbi(surface));

	/// Letting go of a brush, swallowing the already gone.
	public static void Drop(CompositionSurfaceBrush? brush)
	{
		if (brush is null) return;
		// Clearing the surface first drops the brush's hold on the swap chain even if Dispose
		// throws.
		try { brush.Surface = null; }
		catch (Exception ex) when (ex is ObjectDisposedException or COMException) { }
		try { brush.Dispose(); }
		catch (ObjectDisposedException) { }
	}

	/// The swap chain's buffers change size on the next frame.
	public void Resize(int monitorWidth, int monitorHeight)
	{
		var size = Needle.Settings.Performance.LiveCapped(monitorWidth, monitorHeight);
		lock (gate)
		{
			wantedWidth = size.Width;
			wantedHeight = size.Height;
			Poke();
		}
	}

	/// Off is parked: no frames, the last one still shown.
	public bool Visible
	{
		get { lock (gate) return visible; }
		set { lock (gate) { visible = value; Poke(); } }
	}

	/// The frame rate's low end: Needle.Settings.Performance.LiveFrameRate.
	public bool LowPower { set { lock (gate) lowPower = value; } }

	/// What shows, how busy it is, how fast. A new kind's shaders start from the thread that draws with them, so this returns at once: the picture goes on as it is.
	public void Set(LiveSceneKind kind, double reaction, double speed)
	{
		lock (gate)
		{
			// Only a real change of kind restarts the switch timer, so repeated calls with the
			// same kind keep the first time.
			if (kind != wantedKind)
				switchedAt = Stopwatch.GetTimestamp();
			wantedKind = kind;
			this.reaction = (float)LiveCatalog.Reaction(reaction);
			this.speed = (float)LiveCatalog.Speed(speed);
			Poke();
		}
	}

	/// The palette its scenes take, whichever one. The thread picks it up as it draws. Only what the user picks: a song's cover is SetCover's.
	public void SetPalette(LivePalette p)
	{
		lock (gate) { palette = p; paletteNew = true; }
	}

	/// The artwork of what's playing, or none. Whether the song's that was shown goes with it: LiveCoverSong.Merged on several displays.
	public void SetCover(Artwork? art, bool sameSong = false)
	{
		lock (gate)
		{
			// Setting the same artwork again keeps the pending same-song state. The reference
			// equality makes a repeat a no-op.
			if (cover == art) return;
			// Flags are merged while an earlier cover is still unread, so a quick run of covers on
			// several displays keeps the right same-song answer.
			coverSameSong = LiveCoverSong.Merged(coverNew, coverSameSong, sameSong);
			cover = art;
			coverNew = true;
		}
	}

	/// Frames shown.
	public int Presented => Volatile.Read(ref presented);

	/// The drawing thread's own CPU time.
	public TimeSpan Cpu => TimeSpan.FromTicks(Volatile.Read(ref cpuTicks));

	[DllImport("kernel32.dll")] static extern uint WaitForSingleObject(nint handle, int ms);
	[DllImport("kernel32.dll")] static extern bool CloseHandle(nint handle);
	[DllImport("kernel32.dll")] static extern nint GetCurrentThread();
	[DllImport("kernel32.dll")] static extern bool GetThreadTimes(nint thread, out long creation, out long exit, out long kernel, out long user);

	// a waitable clock behind the swap chain's frames
	const SwapChainFlags Flags = SwapChainFlags.FrameLatencyWaitableObject;
	/// The clock's at most the monitor's, so each frame waits this long at most: a snag turns into a long frame, not none.
	const int ReadyTimeoutMs = 100;

	void Poke()
	{
		// once the thread's gone nothing waits on it, and it's disposed
		if (!gone) poke.Set();
	}

	void Run()
	{
		LiveStageEnd? ending = null;
		try
		{
			ending = Make();
			// A close that arrives during Make skips the frame loop, and Frames then never touches
			// a half-made stage.
			if (ending is null && !Closing) ending = Frames();
		}
		catch (Exception ex) { Log.Error("live wallpaper: the stage stopped", ex); ending = LiveStageEnd.Failed; }
		finally { Release(); }
		// ended is skipped when closing, because the owner asked for the stop and needs no report.
		if (ending is { } end && !Closing)
			try { ended(this, end); } catch (Exception ex) { Log.Error("live wallpaper: stopped", ex); }
	}

	/// null once the stage is ready, or closing; otherwise why it couldn't be made.
	LiveStageEnd? Make()
	{
		try { gpu = new LiveGpu(); }
		catch (SharpGenException ex) when (ex.ResultCode == ResultCode.Unsupported)
		{
			Log.Warn("live wallpaper: the graphics chip can't do Direct3D 11 (feature level 11); no live wallpaper here");
			return LiveStageEnd.Unsupported;
		}
		catch (Exception ex) { Log.Error("live wallpaper: no graphics device", ex); return LiveStageEnd.Failed; }
		try
		{
			Volatile.Write(ref software, gpu!.Software);
			film = new LiveFilm(gpu!);
			int w, h;
			lock (gate) { w = wantedWidth; h = wantedHeight; }
			this.width = w; this.height = h;
			using var dxgi = gpu!.Device.QueryInterface<IDXGIDevice>();
			using var adapter = dxgi.GetAdapter();
			using var factory = adapter.GetParent<IDXGIFactory2>();
			var description = new SwapChainDescription1((uint)width, (uint)height, Format.B8G8R8A8_UNorm, false,
				Usage.RenderTargetOutput, 2, Scaling.Stretch, SwapEffect.FlipSequential, AlphaMode.Premultiplied, Flags);
			swapChain = factory.CreateSwapChainForComposition(gpu.Device, description);
			if (swapChain.QueryInterfaceOrNull<IDXGISwapChain2>() is { } sc2)
				using (sc2)
				{
					// A latency of 1 keeps at most one frame queued, so the waitable object
					// signals once per shown frame.
					sc2.MaximumFrameLatency = 1;
					frameReady = sc2.FrameLatencyWaitableObject;
				}
			if (gpu.Software)
			{
				Log.Warn($"live wallpaper: drawn by the processor ({gpu.AdapterName}): 15 frames a second, half the pixels");
				WatchAdapters(factory);
			}
		}
		catch (Exception ex) { Log.Error("live wallpaper: the stage couldn't be made", ex); return LiveStageEnd.Failed; }
		// Dispose may have run while the device was made. Skipping ready keeps a brush off a stage
		// that Release is about to free.
		if (Closing) return null;  // the UI gave up while we were making. Release has the rest.
		try { ready(this); } catch (Exception ex) { Log.Error("live wallpaper: ready", ex); }
		return null;
	}

	bool Closing { get { lock (gate) return closing; } }

	/// A software device watches for graphics adapters coming and going: a change ends the stage.
	void WatchAdapters(IDXGIFactory2 factory)
	{
		adapterFactory = factory.QueryInterfaceOrNull<IDXGIFactory7>();
		if (adapterFactory is null) return;
		try
		{
			adapterEvent = new AutoResetEvent(false);
			adapterCookie = adapterFactory.RegisterAdaptersChangedEvent(adapterEvent.SafeWaitHandle!.DangerousGetHandle());
			adapterWait = ThreadPool.RegisterWaitForSingleObject(adapterEvent, (_, _) =>
			{
				lock (gate) { adaptersChanged = true; Poke(); }              // the thread that draws lets go
			}, null, -1, true);  // only once: the first change ends the stage
		}
		catch (Exception ex) { Log.Warn($"live wallpaper: adapter changes not watched ({ex.Message})"); adapterFactory.Dispose(); adapterFactory = null; }
	}

	/// null once closing; otherwise why the stage ended.
	LiveStageEnd? Frames()
	{
		var gpu = this.gpu!;
		var film = this.film!;
		var swapChain = this.swapChain!;
		var clock = Stopwatch.Frequency;
		var placed = 0L;
		var debt = 0L;
		long? due = null;
		DisplayClock.Refresh? refresh = null;
		var readClock = 0L;
		var hasClock = false;
		var waited = false;            // the swap chain has taken a frame since the last Present
		var woken = false;             // poked before the frame was due
		while (true)
		{
			// A due time means the stage is showing. Without one it waits for a poke alone.
			if ((due is { } waitTo ? waitTo : (long?)null) is { } wait)
			{
				if (wait > Stopwatch.GetTimestamp())
					// whichever comes first, a poke or its time
					timer.Wait(wait, poke);
			}
			else poke.WaitOne();           // nothing shows: park until something's said
			LivePalette? newPalette = null;
			Artwork? newCover = null; var coverSame = false; var coverSet = false;
			bool drawVisible, drawLow;
			int drawWidth, drawHeight;
			LiveSceneKind drawKind;
			long drawSwitch;
			float drawReaction, drawSpeed;
			lock (gate)
			{
				if (closing) break;
				// Returning here skips the frame, and Release in Run still frees the device.
				if (adaptersChanged) return LiveStageEnd.AdaptersChanged;   // this swap chain's adapter may be gone
				drawVisible = visible;
				drawLow = lowPower;
				drawWidth = wantedWidth;
				drawHeight = wantedHeight;
				drawKind = wantedKind;
				drawSwitch = switchedAt;
				drawReaction = reaction;
				drawSpeed = speed;
				// Woken means poked more than half a millisecond before the frame was due. A wake
				// that close to due counts as on time, so a timer that fires a hair early still
				// draws.
				woken = due is { } t ? Stopwatch.GetTimestamp() < t - clock / 2000 : false;
				// A palette or cover taken while parked or woken early would be lost, so the flags
				// stay set until a frame that will draw reads them.
				if (drawVisible && !woken)      // remembered either way: shown later, not now
				{
					if (paletteNew) { newPalette = palette; paletteNew = false; }
					if (coverNew) { newCover = cover; coverSame = coverSameSong; coverSet = true; coverNew = false; }
				}
			}
			if (!drawVisible)
			{
				// a parked stage lets go of what it drew with
				if (!trimmed) { film.Trim(); gpu.Context.ClearState(); gpu.Context.Flush(); trimmed = true; }
				// Pacing starts over after a park, so the first frame back doesn't see the parked
				// gap as elapsed time.
				placed = 0;
				debt = 0;
				due = null;
				continue;
			}
			// poked early: the frame isn't due yet
			if (woken) continue;
			// readClock is read only after a first Read, so hasClock guards the first pass.
			if (!hasClock || Stopwatch.GetTimestamp() - readClock > clock)
			{
				// the display's clock, read again at most once a second
				refresh = DisplayClock.Read();
				readClock = Stopwatch.GetTimestamp();
				hasClock = true;
			}
			var sync = refresh?.Period ?? 1d / 60;
			var interval = (long)Math.Round(sync * clock);
			try
			{
				if (drawWidth != width || drawHeight != height)
				{
					var resized = swapChain.ResizeBuffers(2, (uint)drawWidth, (uint)drawHeight, Format.B8G8R8A8_UNorm, Flags);
					// Only a failure throws. Other success codes pass through.
					if (resized != Result.Ok) resized.CheckError();
					width = drawWidth; height = drawHeight;
				}
				if (scene is null || drawKind != kind)
				{
					// the switch log: how long the new kind took to make, its shaders' share too
					var startedMaking = Stopwatch.GetTimestamp();
					var compiledBefore = gpu.ShaderTicks;
					timing = null;
					// making is set across LiveScenes.Make so that a device lost in the middle can
					// still log the switch that got stuck.
					making = (LiveCatalog.Raw(drawKind), !madeOne, madeOne ? drawSwitch : this.startedAt);
					scene?.Dispose();
					scene = null;
					var next = LiveScenes.Make(drawKind, gpu);
					making = null;
					scene = next;
					kind = drawKind;
					// The new scene is stored before this check, so Release disposes it even when
					// the loop leaves here.
					if (Closing) break;
					{
						// The first scene, or one made after a missed update, takes the current
						// values under the gate. The new scene needs them either way.
						next.SetPalette(newPalette ?? CurrentPalette());
						next.SetCover(coverSet ? newCover : CurrentCover());
						// Both were applied above, so they are cleared to stop a second apply
						// below.
						newPalette = null;
						coverSet = false;
						timing = new LiveSwitchTiming(LiveCatalog.Raw(drawKind), name, !madeOne,
							madeOne ? drawSwitch : this.startedAt, startedMaking, Stopwatch.GetTimestamp(), gpu.ShaderTicks - compiledBefore);
						madeOne = true;
					}
				}
				if (newPalette is { } freshPalette) scene!.SetPalette(freshPalette);
				if (coverSet) scene!.SetCover(newCover, coverSame);
				var budget = software ? Needle.Settings.Performance.LiveSoftware : Needle.Settings.Performance.Current;
				var frameRate = budget.LiveFrameRate(drawLow);
				// wait for the swap chain to take a frame, at most ReadyTimeoutMs
				if (frameReady is not 0 && !waited) waited = WaitForSingleObject(frameReady, ReadyTimeoutMs) == 0;
				// the frame's time is the display's next refresh, when known
				var paced = Stopwatch.GetTimestamp();
				var target = refresh?.NextAfter(paced) ?? paced;
				// The first frame after parking has no earlier target, so it takes one frame at
				// the frame rate. After that the step is the real gap between targets, capped at
				// 0.1 s. At 60 Hz that is about 0.0167 s, and a two-second stall still counts as
				// only 0.1 s.
				var frameSeconds = placed == 0 ? 1f / frameRate : (float)Math.Clamp((target - placed) / (double)clock, 0, 0.1);
				placed = target;
				scene!.Reaction = drawReaction;      // every frame
				scene.Speed = drawSpeed;
				scene.Step(levels(), frameSeconds);
				var render = budget.LiveDrawSize(width, height, scene.Look.RenderScale);
				using (var bb = swapChain.GetBuffer<ID3D11Texture2D>(0))
				using (var rtv = gpu.Device.CreateRenderTargetView(bb))
					film!.Frame(scene, rtv, width, height, render.Width, render.Height, budget.LiveSamples);
				trimmed = false;
				// A Present after Dispose asked to close would run on a device that Release is
				// about to free.
				if (Closing) break;     // outside the gate like every device call
				var presentation = swapChain.Present(1, 0);  // vsync
				var shown = timing is null ? 0L : Stopwatch.GetTimestamp();
				waited = false;
				if (Lost(presentation))
				{
					if (timing is { } bad) Log.Info(bad.Line(shown, clock, true));
					return LiveStageEnd.Lost;
				}
				// pictured fires only on the first frame shown.
				if (Interlocked.Increment(ref presented) == 1 && pictured is not null)
					try { pictured(this); } catch (Exception ex) { Log.Error("live wallpaper: pictured", ex); }
				if (timing is { } made) { timing = null; Log.Info(made.Line(shown, clock, false)); }
				// this thread's CPU time
				if (GetThreadTimes(GetCurrentThread(), out _, out _, out var kernel, out var user))
					Volatile.Write(ref cpuTicks, kernel + user);
				// Only the first error of a run is logged. A frame that succeeds lets the next
				// failure log again.
				this.failing = false;
				var frame = clock / frameRate;
				if (refresh is not null)
				{
					// on the clock's edges, as many periods on as the pacing says
					long frames;
					(frames, debt) = LivePacing.Next(target, debt, interval, frame);
					// Waking one eighth of a period past the edge keeps the wake on the right side
					// of the refresh. With a 60 Hz interval of 16.7 ms and frames = 2, due is
					// target + 16.7 + 2.1 ms.
					due = target + (frames - 1) * interval + interval / 8;   // just past the edge
				}
				else due = paced + frame;                                    // no clock: the frame rate's own cadence
			}
			catch (Exception ex)
			{
				// A stale due in the past would skip the wait and spin. With no due, the loop
				// parks on poke until something is said.
				due = null;                 // a failed render must not turn into a wait that's already over
				var when = timing is not null || making is not null ? Stopwatch.GetTimestamp() : 0L;
				var stuck = making;
				making = null;
				// a device pulled while drawing is the same loss as one found at Present
				if (Lost(ex is SharpGenException sharpGen ? sharpGen.ResultCode : default))
				{
					if (timing is { } bad) Log.Info(bad.LostLine(when, clock));
					else if (stuck is { } stuckMaking) Log.Info(LiveSwitchTiming.LostMaking(stuckMaking.Raw, name, stuckMaking.First, stuckMaking.Switched, when, clock));
					return LiveStageEnd.Lost;
				}
				if (!failing) Log.Error("live wallpaper frame", ex);
				failing = true;
			}
		}
		return null;
	}

	LivePalette CurrentPalette() { lock (gate) return palette; }
	Artwork? CurrentCover() { lock (gate) return cover; }

	bool Lost(Result hr)
	{
		// gpu.Removed catches a removal that shows up with another result code, such as a failed
		// draw.
		if (hr != ResultCode.DeviceRemoved && hr != ResultCode.DeviceReset && !gpu!.Removed) return false;
		Log.Warn($"live wallpaper: the graphics device was lost (0x{hr.Code:X8})");
		return true;
	}

	/// No shader, no buffer, no surface is live past the thread.
	void Release()
	{
		// gone is set first so that Poke stops touching poke before it is disposed below.
		lock (gate) gone = true;
		Quietly(() => adapterWait?.Unregister(null));
		Quietly(() => { if (adapterFactory is not null && adapterCookie is not 0) adapterFactory.UnregisterAdaptersChangedEvent(adapterCookie); });
		Quietly(() => adapterFactory?.Dispose());
		Quietly(() => adapterEvent?.Dispose());
		Quietly(() => scene?.Dispose());
		Quietly(() => film?.Dispose());
		// The handle is closed before the swap chain that gave it is disposed.
		if (frameReady is not 0) Quietly(() => CloseHandle(frameReady));
		Quietly(() => swapChain?.Dispose());
		Quietly(() => gpu?.Dispose());
		Quietly(timer.Dispose);
		Quietly(poke.Dispose);
		scene = null;
		film = null;
		swapChain = null;
		gpu = null;
		frameReady = 0;
	}

	static void Quietly(Action a)
	{
		try { a(); }
		catch (Exception ex) { Log.Warn("live wallpaper: letting go: " + ex.Message); }
	}

	/// The thread finishes on its own.
	public void Dispose()
	{
		lock (gate)
		{
			// A second Dispose does nothing. The thread does the freeing itself, so Dispose never
			// blocks on it.
			if (closing) return;
			closing = true;
			Poke();
		}
	}

	static readonly Guid CompositorIid = new("B403CA50-7F8C-4E83-985F-CC45060036D8");

	readonly Func<LiveLevels> levels;
	readonly Action<LiveStage> ready;
	readonly Action<LiveStage, LiveStageEnd> ended;
	readonly Action<LiveStage>? pictured;
	readonly string? name;
	readonly Thread thread;
	readonly AutoResetEvent poke = new(false);
	readonly Needle.Rendering.Lyrics.LyricsStage.FrameTimer timer = new();
	readonly object gate = new();
	readonly long startedAt = Stopwatch.GetTimestamp();       // what the first log row's hold measures from
	int wantedWidth, wantedHeight;
	float reaction = 1f, speed = 1f;
	LivePalette palette = LivePalette.Plain;
	bool visible, closing, trimmed = true, lowPower;
	bool paletteNew, coverNew;
	LiveSceneKind wantedKind;
	long switchedAt;
	Artwork? cover;
	bool coverSameSong;
	bool gone;
	bool adaptersChanged;
	LiveGpu? gpu;
	LiveFilm? film;
	IDXGISwapChain1? swapChain;
	nint frameReady;
	IDXGIFactory7? adapterFactory;
	int adapterCookie;
	AutoResetEvent? adapterEvent;
	RegisteredWaitHandle? adapterWait;
	int width, height;
	LiveScene? scene;
	LiveSceneKind kind;
	bool failing, software, madeOne;
	LiveSwitchTiming? timing;
	(string Raw, bool First, long Switched)? making;
	int presented;
	long cpuTicks;
}
