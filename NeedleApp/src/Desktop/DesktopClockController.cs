using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Numerics; using System.Runtime.InteropServices; using System.Threading; using System.Threading.Tasks; using Needle.Animation; using Needle.App.Lock; using Needle.Desktop; using Needle.Diagnostics; using Needle.Platform; using Needle.Platform.Desktop; using Needle.Platform.Taskbar; using Needle.Rendering; using Vortice.Direct2D1; using Vortice.Mathematics;
using NativeRect = Needle.Platform.Native.RECT;
using DesktopLayer = Needle.Platform.Desktop.DesktopLayer;
using Windows.UI.Composition; using Windows.UI.Composition.Desktop; using Windows.System;

namespace Needle.App.Desktop;

/// The clock on the desktop — Pro's feature stands on the wallpaper and the icons. The clock belongs to the wallpaper, so the moment something comes over the desktop it steps back (ＡＤＲ-040926).
sealed class DesktopClockController : IDisposable
{
	/// <summary>
	/// The clock draws through LockPainter with the same graphics and fonts as the lock screen, and
	/// disposes it with itself.
	/// </summary>
	readonly Graphics g; readonly Compositor c; readonly DispatcherQueue queue; readonly HackFuse fuse; readonly LockPainter paint;
	readonly DispatcherQueueTimer next, hideDone, reattach; SceneWindow? window; DesktopWindowTarget? target; ContainerVisual? root; DesktopLayer layer;
	MonitorInfo? monitor; bool shown, underLock, ownOnLayer; DesktopSceneController? wantScene, inScene;
	ClockFrame? frame; int explorerTries;
	const int ExplorerTries = 3;
	const uint GwHwndPrev = 3, SwpNoSizeMoveActivate = 0x0013;

	[DllImport("user32.dll", ExactSpelling = true)] static extern nint GetParent(nint h);
	[DllImport("user32.dll", ExactSpelling = true)] static extern nint GetWindow(nint h, uint cmd);

	public DesktopClockController(Graphics graphics, Fonts fonts, DispatcherQueue queue, HackFuse fuse)
	{
		g = graphics; c = graphics.Compositor; this.queue = queue; this.fuse = fuse; paint = new LockPainter(graphics, fonts);
		// Every timer is one-shot, so the minute tick must re-arm itself after each refresh, or
		// the clock stops after one update.
		next = Timer(TimeSpan.FromMinutes(1), () => { OnItsOwn(() => Refresh(null)); Arm(); });
		hideDone = Timer(DesktopLayout.FadeOut, Park);
		// Reattach rebuilds from scratch: detaching and setting shown false first makes
		// SetShown(true) run Appear again instead of returning early.
		reattach = Timer(TimeSpan.FromSeconds(2), () => { if (shown) OnItsOwn(() => { Detach(); shown = false; SetShown(true); }); });
	}
	// In Windows Mode there is no desktop window of our own to carry the clock — the clock is drawn over the live wallpaper, and DrawIn places it there (PUB-301401).
	readonly ContainerVisual? host; readonly MonitorInfo? hostMonitor; bool fresh;
	/// Asks the live wallpaper to draw the clock over it; asking again with the same page is a no-op.
	public void DrawIn(DesktopSceneController scene) => Safely("draw in", () =>
	{
		// A clock built on a host visual is already inside the page's window, so a scene request
		// has nothing to move.
		if (host is not null) return;
		wantScene = scene; if (shown && root is not null) Place();
	});

	// The clock ends up where it is asked for, from wherever it was last asked (PUB-301422).
	void Place()
	{
		// Leaving the own window before handing root to the scene keeps one visual from having two
		// parents; the early return makes a repeat request with the same scene free.
		if (wantScene is { } scene) { if (ReferenceEquals(inScene, scene) && scene.Guest == root) return; LeaveOwn(); LeaveScene(); scene.Guest = root!; inScene = scene; Log.Info("desktop clock: drawn over the live wallpaper, in the scene's window"); }
		else { if (inScene is not null) Log.Info("desktop clock: back in a window of its own"); LeaveScene(); EnterOwn(); }
	}

	/// One window, one clock: the visual moves between windows, never out onto its own (PUB-301422).
	void EnterOwn()
	{
		var to = monitor!;
		if (window is null)
		{
			// Lost can fire off the dispatcher, so it is queued back, and the identity check drops
			// news about a window already replaced.
			var made = new SceneWindow(); made.Lost = () => queue.TryEnqueue(() => Safely("window lost", () => { if (ReferenceEquals(window, made)) WindowLost(); }));
			window = made; target = CompositionHost.Attach(c, window.Handle, root!);
		}
		else if (target!.Root != root) target.Root = root;
		if (!ownOnLayer)
		{
			// Attach reports which layer it landed on; Below means the window sits at the bottom
			// rather than between the wallpaper and the icons.
			layer = DesktopLayerHost.Attach(window.Handle, to.Bounds, fuse, false);
			window.Bottom = layer == DesktopLayer.Below;
			// ownOnLayer is set before AfterExplorer, which may schedule a reattach that detaches
			// this very layer.
			ownOnLayer = true; AfterExplorer();
		}
		// Zero means no scene window is known, and RaiseAbove then does nothing.
		RaiseAbove(SceneWindow?.Invoke() ?? 0);
	}
	/// explorer.exe came back partway. Report whether the clock had to come back unprompted: it then wakes the wallpaper's player (ＡＬＬ-212344).
	public bool ExplorerRestarted()
	{
		var moves = false;
		Safely("explorer restarted", () =>
		{
			if (host is not null || window is null || !ownOnLayer) return;
			if (DesktopLayerHost.Orphaned(window.Handle, layer))
			{
				Log.Info($"desktop clock: explorer restarted and the window stayed on its old desktop ({layer}) — back on the new one in a moment");
				// The old window is kept until WindowLost has cleared the fields, then abandoned
				// rather than disposed, since it belongs to a desktop that is gone.
				moves = true; var old = window; WindowLost();
				// Three more attempts at the next attach, one per AfterExplorer pass, while it
				// keeps landing Below.
				explorerTries = ExplorerTries; old.Abandon();
				return;
			}
			// The hop can fail before the first try, and nothing reruns it — best-effort, so the OS's own step stays whatever it was. A hop is not the moment to rebuild the whole tree the wallpaper's player sits in (PUB-311626)
			if (layer == DesktopLayer.Below && !fuse.Blown && !reattach.IsRunning) { Log.Info("desktop clock: explorer is back — the desktop layer tried again in a moment"); moves = true; explorerTries = 1; reattach.Start(); }
		});
		return moves;
	}
	/// Explorer just brought its icon desktop back, and explorer is who writes it: our attach is likely to come before it exists and be refused, where the same attach a fraction later sticks. So one more, a beat later — only while there is still something to lose ourselves in.
	void AfterExplorer()
	{
		if (explorerTries <= 0) return;
		// Each retry that lands Below spends one try; landing anywhere else, or a blown fuse, ends
		// the retries.
		if (layer == DesktopLayer.Below && !fuse.Blown) { explorerTries--; Log.Info("desktop clock: explorer's new desktop isn't ready yet — at the bottom for now, tried again in a moment"); reattach.Start(); }
		else explorerTries = 0;
	}
	// The two stages, undone in place — the window here is the clock's own; a page's stays with the page (PUB-301422).
	void LeaveOwn()
	{
		if (window is not null && ownOnLayer) DesktopLayerHost.Detach(window.Handle, layer);
		ownOnLayer = false; if (target is not null && target.Root is not null) target.Root = null;
	}
	void LeaveScene()
	{
		// The guest is cleared only if it is still our root, so a scene that has since taken
		// another guest keeps it.
		if (inScene is null) return; if (inScene.Guest == root) inScene.Guest = null; inScene = null;
	}

	/// In Windows Mode the clock is drawn over the live wallpaper, which belongs to no desktop window of our own: the page's window carries it instead (PUB-301401).
	public DesktopClockController(Graphics graphics, Fonts fonts, DispatcherQueue queue, ContainerVisual host, MonitorInfo monitor, Func<DateTime> now) : this(graphics, fonts, queue, new HackFuse(1, () => 0, _ => { })) { this.host = host; hostMonitor = monitor; this.now = now; }
	/// Where the Windows-Mode clock’s window is, for the scene to stand it over the point (PUB-301422).
	public Func<nint>? SceneWindow { get; set; }
	/// Where the clock ends now, for the draw supervisor to give back to the scene — zero while the clock is away (PUB-301479).
	public double SceneTop => shown && monitor is not null && frame is not null ? frame.SceneTop(state.Width, state.Height) : 0;
	public double SceneBottom => shown && monitor is not null && frame is not null ? frame.SceneBottom(state.Width, state.Height) : 0;

	/// Where the clock ends now, for the scene to roll into it (PUB-301425).
	public ClockBlock? Block => shown && monitor is not null && frame is { Pieces.Count: > 0 } f ? new(f.Left, f.Top, f.Right, f.Bottom, f.Cap) : null;
	public Action? BlockChanged { get; set; }

	/// An update on the clock's own timer only counts when it moved something the scene shows (PUB-301425).
	void OnItsOwn(Action change)
	{
		// Compares the block before and after, so BlockChanged fires only when the scene-visible
		// edges moved; ClockBlock equality decides what counts.
		var was = Block; change(); var now = Block;
		if (now != was) BlockChanged?.Invoke();
	}

	DispatcherQueueTimer Timer(TimeSpan interval, Action action)
	{ var t = queue.CreateTimer(); t.Interval = interval; t.IsRepeating = false; t.Tick += (_, _) => { t.Stop(); Safely("timer", action); }; return t; }
	static void Safely(string what, Action action) => Guard.Run("desktop clock: " + what, action); readonly ClockState state = new();
	ClockPlace place = ClockPlace.Default; readonly Dictionary<string, Live> visuals = new();
	readonly Func<DateTime> now = () => DateTime.Now;

	public string MonitorChoice { get; set; } = "primary";

	/// The Windows Mode wallpaper's own matter, under our clock — nothing but the wallpaper, from the same read the matter material works on (PUB-292305).
	public WallpaperSample? Wallpaper => state.Wallpaper;
	int wallpaperAsk;
	void WantWallpaper()
	{
		if (state.Look.Ink != ClockInk.Wallpaper || !shown || monitor is null || host is not null) return;
		// Each request takes a new number, and an answer older than the latest is dropped so slow
		// reads cannot overwrite newer ones.
		var mine = ++wallpaperAsk;
		WallpaperSamples.For(monitor.Bounds, DesktopWallpaper.OwnSet).ContinueWith(t => queue.TryEnqueue(() => Safely("wallpaper colour", () =>
		{
			// A failed or cancelled read is stored as null, which draws no stroke.
			if (mine != wallpaperAsk) return; var sample = t.IsCompletedSuccessfully ? t.Result : null;
			if (ReferenceEquals(sample, state.Wallpaper)) return;
			state.Wallpaper = sample;
			if (shown && state.Look.Ink == ClockInk.Wallpaper) OnItsOwn(() => Refresh(null));
		})), TaskScheduler.Default);
	}

	/// The artwork under the clock changed; only a clock inked from the artwork draws again.
	public void SetArtwork(Artwork? art) => Safely("artwork", () =>
	{
		if (ReferenceEquals(art, state.Art)) return;
		state.Art = art; if (shown && state.Look.Ink == ClockInk.Cover) Refresh(null);
	});
	/// The system clock or time zone moved.
	public void TimeChanged() => Safely("time changed", () =>
	{
		if (!shown) return; OnItsOwn(() => Refresh(null)); Arm();
	});
	/// The lock is up over the desktop, or came away.
	public void UnderLock(bool up) => Safely("under needle lock", () =>
	{
		if (up == underLock) return; underLock = up;
		if (!up && shown) OnItsOwn(() => Refresh(null));
		Arm();
	});
	/// The monitors changed: shown again from scratch on whatever is there now.
	public void DisplayChanged() => Safely("display change", () =>
	{
		if (!shown || root is null) return;
		Detach(); shown = false; SetShown(true);
	});
	/// The wallpaper changed. Our own window is let go, and the bounds it stood on come back when the clock is still showing.
	public NativeRect? WallpaperChanged()
	{
		NativeRect? stepped = null;
		Safely("wallpaper change", () =>
		{
			WantWallpaper();
			if (window is null || !ownOnLayer) return;
			var bounds = monitor?.Bounds;
			// The minute timer stops first so no tick refreshes into a window that is being
			// released.
			next.Stop(); DesktopLayerHost.Detach(window.Handle, layer); ownOnLayer = false;
			var old = window; WindowLost();
			try { old.Dispose(); } catch (Exception e) { Log.Warn("desktop clock: letting go of the window (" + e.Message + ")"); }
			// Bounds are read before WindowLost clears state, and come back only while the clock
			// is still meant to show.
			if (shown && bounds.HasValue) stepped = bounds.Value;
		});
		return stepped;
	}
	public bool HasWindow => window is not null;
	/// Stands our window directly over the scene's, when both share a parent.
	public void RaiseAbove(nint scene) => Safely("z-order", () =>
	{
		// SetWindowPos only orders siblings, so windows under different parents are left alone.
		if (window is null || scene == 0 || GetParent(window.Handle) != GetParent(scene)) return;
		// GW_HWNDPREV gives the window just above the scene; inserting after it puts ours directly
		// over the scene.
		var above = GetWindow(scene, GwHwndPrev);
		if (above == window.Handle) return;
		// 0x0013 is SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE: only the z-order changes.
		Native.SetWindowPos(window.Handle, above, 0, 0, 0, 0, SwpNoSizeMoveActivate);
	});

	/// The clock's look changed, or it was shown and hidden. Takes effect at once (ＡＬＬ-903232, ＡＬＬ-103221). Turning on does not wait for the wallpaper to do something.
	public void Update(ClockLook look, Artwork? art, bool allowed, ClockPlace at) => Safely("update", () =>
	{
		var was = shown; var prev = state.Look.Ink;
		state.Look = look; state.Art = art; place = at; SetShown(look.On && allowed);
		// fresh is true only inside Appear, so a clock that was just painted at once is not slid
		// again.
		if (shown && !fresh) Refresh(new Spring(0.32, 1)); // A sliding change reads as the clock moving about rather than changing (ＡＬＬ-121646)
		// The wallpaper is asked for again only when an already-shown clock changed ink; a newly
		// shown one asks from Appear.
		if (prev != look.Ink && was) WantWallpaper();
		Arm();
	});
	void SetShown(bool show)
	{
		if (show == shown) return; shown = show;
		if (show)
		{
			hideDone.Stop(); // A fresh spell of showing is cancelled in the middle of (PUB-271443)
			// Revealing is best-effort: a failure leaves the clock as if switched off again. An escaped exception here comes out of the loop's processing of some other command (PUB-272834)
			try { Appear(); } catch (Exception e) { Log.Error("desktop clock: showing", e); shown = false; }
		}
		// It fades off before anything changes underneath it (PUB-272834)
		else if (root is not null) { next.Stop(); Fade(root, 0, DesktopLayout.FadeOut); hideDone.Start(); }
	}

	void Appear()
	{
		// A host monitor is fixed for Windows Mode; otherwise the monitor is picked again each
		// time the clock appears.
		var m = monitor = hostMonitor ?? Monitors.Pick(MonitorChoice); var scale = m.Scale;
		// State is in points: a 3840-pixel-wide monitor at scale 2 gives a width of 1920.
		state.Width = m.Bounds.Width / scale; state.Height = m.Bounds.Height / scale;
		// Work area is made relative to the monitor's top-left, then scaled to points like the
		// bounds.
		state.Work = new SceneRect((m.Work.Left - m.Bounds.Left) / scale, (m.Work.Top - m.Bounds.Top) / scale, m.Work.Width / scale, m.Work.Height / scale);
		if (host is not null)
		{
			if (root is null) host.Children.InsertAtTop(root = c.CreateContainerVisual());
			root.Size = new(m.Bounds.Width, m.Bounds.Height); root.StopAnimation("Opacity"); root.Opacity = 1;
			// Hosted clocks show with no fade and no minute timer; Arm returns early whenever host
			// is set.
			Clear(); fresh = true; Refresh(null); fresh = false; // coming back on
			return;
		}
		root ??= c.CreateContainerVisual(); root.Size = new(m.Bounds.Width, m.Bounds.Height); root.Opacity = 0; // faded in above whatever is underneath it (PUB-272830)
		Clear(); fresh = true; Refresh(null); fresh = false; // Revealing, not a change of value — painted at once rather than faded in (ＡＬＬ-453219)
		Fade(root, 1, DesktopLayout.FadeIn);
		Place();
		WantWallpaper(); // The wallpaper's matter is read for the stroke under the figures — absence of it draws nothing (PUB-292305)
		Arm();
	}
	void Park()
	{
		if (shown) return; // Turned back on before the fade ended — still in use (PUB-271443)
		Detach(); LeaveScene(); Clear(); explorerTries = 0;
	}
	void Detach()
	{
		next.Stop(); LeaveOwn();
	}
	void WindowLost()
	{
		// could is true only if the lost window was still showing our root; only then is root
		// dropped and a rebuild scheduled.
		var could = target is not null && root is not null && target.Root == root; window = null; ownOnLayer = false; // What was being moved has left us (PUB-222101)
		if (could) { next.Stop(); Clear(); }
		// The target may already be gone with its window, so disposal failures are ignored.
		try { target?.Dispose(); } catch { } target = null;
		if (!could) return; root = null;
		// Only when the clock was still there — Park has let go already when it was not.
		reattach.Start();
	}
	void Clear()
	{
		foreach (var v in visuals.Values) { try { root?.Children.Remove(v.Visual); } catch (ObjectDisposedException) { } Release(v.Visual); } visuals.Clear();
	}
	void Arm()
	{
		// Re-arming always stops first, so repeated calls never leave two pending ticks.
		next.Stop(); if (!shown || underLock || root is null || host is not null) return; // Under the lock the sign-in clock is the one in use
		// ClockTiming.Wait works out the interval from both UTC and local time and the look's time
		// setting.
		next.Interval = ClockTiming.Wait(DateTime.UtcNow, DateTime.Now, state.Look.Time); next.Start();
	}
	float Px(double points) => (float)(points * (monitor?.Scale ?? 1));
	/// Settles the drawn pieces on the figures now. With a spring it travels along the curve; without one, at once.
	/// A piece that is gone fades out, and goes when it has finished. No removal at once — the vacated composition becomes a black pane in the wallpaper (ＲＣＯＭＨＳＴＹ-282452).
	void Refresh(Spring? move)
	{
		if (root is null || monitor is null) return;
		state.Now = now(); state.Region = CultureInfo.CurrentCulture; state.Place = place;
		frame = ClockPieces.For(state, paint);
		var seen = new HashSet<string>();
		foreach (var piece in frame.Pieces)
		{
			// Pieces are keyed by name; a name missing from this frame is retired below.
			seen.Add(piece.Name); var to = new Vector2(Px(piece.X), Px(piece.Y));
			if (!visuals.TryGetValue(piece.Name, out var existing))
			{
				existing = Make(piece);
				root.Children.InsertAtTop(existing.Visual);
				visuals[piece.Name] = existing; existing.Visual.Opacity = fresh ? 1 : 0; if (!fresh) Fade(existing.Visual, 1, TimeSpan.FromSeconds(0.35));
			}
			else if (existing.Key != piece.Key) existing = Swap(existing, piece);
			if (existing.At != to) { Move(existing.Visual, to, move); existing.At = to; }
		}
		// ToList copies the keys because the loop removes from the dictionary.
		foreach (var name in visuals.Keys.Where(k => !seen.Contains(k)).ToList())
		{
			var v = visuals[name]; visuals.Remove(name); Retire(v.Visual, TimeSpan.FromSeconds(0.35));
		}
	}
	sealed class Live { public required SpriteVisual Visual; public required string Key; public Vector2 At; }
	Live Make(ClockPiece piece)
	{
		var at = new Vector2(Px(piece.X), Px(piece.Y));
		var visual = c.CreateSpriteVisual(); visual.Size = new(Px(piece.Width), Px(piece.Height)); visual.Offset = new(at, 0);
		var brush = c.CreateSurfaceBrush(Draw(piece.Width, piece.Height, piece.Paint)); brush.Stretch = CompositionStretch.Fill; visual.Brush = brush;
		return new() { Visual = visual, Key = piece.Key, At = at };
	}
	/// Each piece is drawn at its own size, not one frame's: a letter at 64 against its 48 is soft (PUB-241246).
	CompositionDrawingSurface Draw(double w, double h, Action<ID2D1DeviceContext> draw)
	{
		var m = monitor!; var scale = m.Scale;
		// Sizes round up to whole pixels and are never below 1: 10.2 points at scale 1.5 becomes
		// 16 pixels.
		var size = new Vector2((float)Math.Max(1d, Math.Ceiling(w * scale)), (float)Math.Max(1d, Math.Ceiling(h * scale)));
		return g.Surface(size, ctx =>
		{
			// The surface's translation arrives in pixels; dividing by scale keeps it correct once
			// DPI is raised below.
			var at = ctx.Transform.Translation / (float)scale;
			ctx.Dpi = new Size((float)(96 * scale), (float)(96 * scale)); ctx.Transform = Matrix3x2.CreateTranslation(at); ctx.TextAntialiasMode = TextAntialiasMode.Grayscale;
			try { draw(ctx); }
			finally { ctx.Dpi = new Size(96, 96); }
		}, "DesktopClockController");
	}
	/// What was showing fades out while this one fades in over it (PUB-211437 Ｆ).
	Live Swap(Live old, ClockPiece piece)
	{
		// The new visual takes the old one's position so a swap never jumps while a move is under
		// way.
		var created = Make(piece); created.At = old.At; created.Visual.Offset = new(old.At, 0);
		// Above what it replaces, which fades out beneath it (PUB-302612).
		root!.Children.InsertAbove(created.Visual, old.Visual); visuals[piece.Name] = created;
		var ease = TimeSpan.FromSeconds(0.3); created.Visual.Opacity = 0; Fade(created.Visual, 1, ease);
		Retire(old.Visual, ease); return created;
	}
	// A move starts from wherever the visual is now, so one that arrives partway through another carries on from there (PUB-271203).
	void Move(Visual v, Vector2 to, Spring? spring)
	{
		// Without a spring, any running animation is stopped so it cannot pull the visual back.
		if (!spring.HasValue) { v.StopAnimation("Offset"); v.Offset = new(to, 0); return; }
		var spr = spring.Value; var from = new Vector2(v.Offset.X, v.Offset.Y);
		// The spring's settle time is capped at 1.5 seconds.
		var duration = Math.Min(spr.SettleTime(1, 0), 1.5);
		var a = c.CreateVector3KeyFrameAnimation();
		// Stepped and linear: the keyframes are the sampled spring itself, not a curve traced again through the compositor's bezier (ＲＣＯＭＨＳＴＹ-252451).
		var step = c.CreateLinearEasingFunction();
		for (var i = 0; i <= 40; i++)
		{
			// At is taken from -1 to rest at 0, so 1 + offset runs 0 to 1 and can overshoot past
			// 1, which Lerp carries beyond the target.
			var distance = (float)(1 + spr.At(duration * i / 40, -1, 0).Item1);
			a.InsertKeyFrame(i / 40f, new(Vector2.Lerp(from, to, distance), 0), step);
		}
		// Offset is set to the target as well, so reading it later gives the destination, not the
		// value at the start.
		a.Duration = TimeSpan.FromSeconds(duration); v.StartAnimation("Offset", a); v.Offset = new(to, 0);
	}
	void Fade(Visual v, double to, TimeSpan duration)
	{
		// The final opacity is also set directly, so the stored value matches the end of the fade.
		var a = c.CreateScalarKeyFrameAnimation(); a.InsertKeyFrame(1, (float)to, c.CreateCubicBezierEasingFunction(new(0.42f, 0), new(0.58f, 1))); a.Duration = duration; v.StartAnimation("Opacity", a); v.Opacity = (float)to;
	}
	/// Never disposed the moment it leaves its parent — the composition can still be drawing it for a few frames, and a disposed brush in a visual that is still on screen is what takes the wallpaper down behind it (PUB-222101).
	void Retire(SpriteVisual v, TimeSpan fade) { if (fade > TimeSpan.Zero) Fade(v, 0, fade); Timer(fade + TimeSpan.FromSeconds(0.05), () => { try { root?.Children.Remove(v); } catch (ObjectDisposedException) { } Release(v); }).Start(); }
	/// Let go of what a visual drew with, its brush and the brush's surface with it.
	static void Release(CompositionObject? o)
	{
		try
		{
			switch (o)
			{
				// The surface is disposed before the brush that holds it.
				case CompositionSurfaceBrush b: (b.Surface as IDisposable)?.Dispose(); b.Dispose(); break;
				case SpriteVisual s: Release(s.Brush); s.Dispose(); break;
			}
		}
		catch (ObjectDisposedException) { }
		catch (Exception e) { Log.Warn("desktop clock: letting a picture go: " + e.Message); }
	}
	/// <summary>
	/// Timers stop first so none fires into state this teardown is releasing.
	/// </summary>
	public void Dispose() { foreach (var t in new[] { next, hideDone, reattach }) t.Stop(); Detach(); LeaveScene(); Clear(); try { target?.Dispose(); } catch (ObjectDisposedException) { } window?.Dispose(); paint.Dispose(); }
}
