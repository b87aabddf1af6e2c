using Needle.Desktop;

namespace Needle.Platform.Desktop;

/// <summary>Where a window went on the desktop: in the icons' WorkerW, in Progman (24H2's raised desktop), at the bottom of the z-order, or nowhere.</summary>
public enum DesktopLayer { None, Below, Icon, Progman, WallpaperBehind = Below }

/// <summary>
/// Parents Needle's desktop windows under Explorer's desktop (Progman and its WorkerW windows), so they
/// sit between the wallpaper and the icons. The fuse counts each parenting until it is seen to hold, so
/// an Explorer that keeps falling over puts the windows at the bottom instead.
/// </summary>
public static class DesktopLayerHost
{
	const int GWL_STYLE = -16;
	const long WS_CHILD = 0x40000000, WS_POPUP = 0x80000000;
	const uint SWP_NOZORDER = 0x0004, SWP_NOMOVE = 0x0002, SWP_NOSIZE = 0x0001, SWP_NOACTIVATE = 0x0010, SWP_SHOWWINDOW = 0x0040;
	const uint SpawnWorkerW = 0x052C, GW_HWNDPREV = 3;
	static readonly TimeSpan Healthy = TimeSpan.FromSeconds(10);
	static (HackFuse Fuse, DateTime At, bool Blown)? armed;

	/// <summary>Puts <paramref name="window"/> on the desktop over <paramref name="bounds"/> (screen pixels); <paramref name="above"/> picks the tree over the icons.</summary>
	public static DesktopLayer Attach(nint window, Native.RECT bounds, HackFuse fuse, bool above)
	{
		if (!Native.IsWindow(window)) return DesktopLayer.None;
		var look = Look();
		int build = Environment.OSVersion.Version.Build;
		bool blown = armed?.Blown ?? fuse.Blown;
		var (layer, parent) = above ? DesktopTreeAbove.Choose(look, build, blown) : DesktopTreeChoice.Choose(look, build, blown);
		if (parent == 0)
		{
			Native.SetWindowPos(window, 1 /* HWND_BOTTOM */, bounds.Left, bounds.Top, bounds.Width, bounds.Height, SWP_NOACTIVATE | SWP_SHOWWINDOW);
			return DesktopLayer.Below;
		}
		// Windows attaching together are one try: the fuse read once (above, before arming), counted once, and settled once it has lasted.
		if (armed is null) { fuse.Arm(); armed = (fuse, DateTime.UtcNow, blown); Lasted(window, armed.Value.At); }
		var style = (long)Native.GetWindowLongPtr(window, GWL_STYLE);
		Native.SetWindowLongPtr(window, GWL_STYLE, (nint)((style & ~WS_POPUP) | WS_CHILD));
		if (Native.SetParent(window, (nint)parent) == 0 && Native.GetParent(window) != (nint)parent) return DesktopLayer.None;
		// A child is placed in its parent's client coordinates.
		var origin = new Native.RECT();
		Native.GetWindowRect((nint)parent, ref origin);
		// In Progman the icons' DefView is a sibling: the window goes just below it, not over the icons where SetParent puts it.
		var icons = layer == Needle.Desktop.DesktopLayer.Raised ? Native.FindWindowEx((nint)parent, 0, "SHELLDLL_DefView", null) : 0;
		Native.SetWindowPos(window, icons, bounds.Left - origin.Left, bounds.Top - origin.Top, bounds.Width, bounds.Height, (icons == 0 ? SWP_NOZORDER : 0) | SWP_NOACTIVATE | SWP_SHOWWINDOW);
		return layer == Needle.Desktop.DesktopLayer.Raised ? DesktopLayer.Progman : DesktopLayer.Icon;
	}

	/// <summary>Takes the window off the desktop: a top-level popup again, hidden.</summary>
	public static void Detach(nint window, DesktopLayer layer)
	{
		if (!Native.IsWindow(window)) return;
		if (layer is DesktopLayer.Icon or DesktopLayer.Progman)
		{
			Settle(Native.GetParent(window), true);
			Native.SetParent(window, 0);
			var style = (long)Native.GetWindowLongPtr(window, GWL_STYLE);
			Native.SetWindowLongPtr(window, GWL_STYLE, (nint)((style & ~WS_CHILD) | WS_POPUP));
		}
		Native.ShowWindow(window, 0);
	}

	/// <summary>The window to the bottom of its siblings, under whatever else shares its layer.</summary>
	public static void Lowest(nint window, DesktopLayer layer)
	{
		// In Progman the bottom sibling is the wallpaper's WorkerW, which would hide it: the lowest goes just above that.
		var wallpaper = layer == DesktopLayer.Progman ? Native.FindWindowEx(Native.GetParent(window), 0, "WorkerW", null) : 0;
		var after = wallpaper == 0 ? 1 /* HWND_BOTTOM */ : Native.GetWindow(wallpaper, GW_HWNDPREV);
		if (after != window) Native.SetWindowPos(window, after, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
	}

	/// <summary>Whether the desktop window it was parented to has gone (Explorer restarted).</summary>
	public static bool Orphaned(nint window, DesktopLayer layer)
	{
		if (layer is not (DesktopLayer.Icon or DesktopLayer.Progman)) return false;
		var parent = Native.GetParent(window);
		bool gone = parent == 0 || !Native.IsWindow(parent) || Native.ClassOf(parent) is not ("WorkerW" or "Progman");
		if (!gone) Settle(parent);
		return gone;
	}

	/// <summary>The desktop's windows now. Progman is first asked to make its WorkerW (message 0x052C).</summary>
	public static DesktopWindows Look()
	{
		var progman = Native.FindWindow("Progman", null);
		if (progman == 0) return new DesktopWindows(0, false, 0, 0, 0);
		Native.SendMessageTimeout(progman, SpawnWorkerW, 0, 0, 0, 1000, out _);
		bool iconsInProgman = Native.FindWindowEx(progman, 0, "SHELLDLL_DefView", null) != 0;
		var progmanWorker = Native.FindWindowEx(progman, 0, "WorkerW", null);
		nint iconsWorker = 0, wallpaperWorker = 0;
		Native.EnumWindows((hwnd, _) =>
		{
			if (Native.ClassOf(hwnd) != "WorkerW") return true;
			if (Native.FindWindowEx(hwnd, 0, "SHELLDLL_DefView", null) != 0)
			{
				iconsWorker = hwnd;
				// The WorkerW after the icons' one is where the wallpaper is drawn.
				wallpaperWorker = Native.FindWindowEx(0, hwnd, "WorkerW", null);
			}
			return true;
		}, 0);
		return new DesktopWindows(progman, iconsInProgman, progmanWorker, iconsWorker, wallpaperWorker);
	}

	/// <summary>A parenting that has held a while under a living parent counts as healthy, and clears the fuse; a detach Needle <paramref name="asked"/> for under a living parent holds at once.</summary>
	static void Settle(nint parent, bool asked = false)
	{
		if (armed is not var (fuse, at, _) || parent == 0 || !Native.IsWindow(parent) || !asked && DateTime.UtcNow - at < Healthy) return;
		fuse.Held();
		armed = null;
	}

	/// <summary>The try ends once it has lasted <see cref="Healthy"/>: still under a living parent it clears the fuse, and either way the next attach counts anew.</summary>
	static async void Lasted(nint window, DateTime at)
	{
		// A second over, so Settle's own clock sees it lasted; resumes on the attaching thread's context, where the fuse is written.
		await Task.Delay(Healthy + TimeSpan.FromSeconds(1));
		if (armed?.At != at) return; // settled already on a detach, or another try's
		Settle(Native.GetParent(window));
		armed = null;
	}
}
