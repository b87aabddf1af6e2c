using System;
using Vortice.Mathematics;
using Needle.Platform.Taskbar;
using Windows.System;

namespace Needle.App.Desktop;

/// Whether anything has come over a monitor's own desktop — a maximised app, or a covered taskbar — and when it comes away (PUB-301299, PUB-301311).
/// Each pass of the desktop is what Windows reports once, and a repeat of what it already said is not news.
/// A scan at once would ask a question whose answer the window need not have yet, so changes settle for a moment first.
sealed class DesktopCovered : IDisposable
{
	readonly DispatcherQueueTimer settle;
	readonly TaskbarScan scan = new();
	nint monitor;
	public bool Covered { get; private set; }
	public Action<bool>? Changed { get; set; }

	public DesktopCovered(DispatcherQueue queue)
	{
		settle = queue.CreateTimer(); settle.Interval = TimeSpan.FromMilliseconds(30); settle.IsRepeating = false;
		settle.Tick += (_, _) => { settle.Stop(); Guard.Run("desktop covered", Look); };
		// Scan changes start the timer only if it is not already running, so a burst of changes
		// leads to one look after 30 ms.
		scan.Changed += () => { if (monitor != 0 && !settle.IsRunning) settle.Start(); };
	}
	/// Look at what monitor now, which may be none — a product with Windows Mode off is watching nothing, and the clock there has nothing to be over.
	public void Watch(nint monitorHandle)
	{
		if (monitorHandle == monitor) return;
		monitor = monitorHandle;
		// Watching nothing also clears Covered, raising Changed if it was set.
		if (monitor == 0) { settle.Stop(); scan.Watch(false, false); if (Covered) { Covered = false; Changed?.Invoke(false); } return; }
		// The first look runs at once, so a new monitor does not wait for a change to report its
		// state.
		scan.Watch(true, true); Look();
	}
	void Look()
	{
		if (monitor == 0) return;
		// Our own page is what Windows counts as the wallpaper once it is there — the clock is still in plain sight.
		var over = TaskbarScan.DesktopInFront()
			? false
			: scan.Look().Monitors.TryGetValue(monitor, out var r) && r.Item2;
		// Only a change is passed on; a repeat of the current state raises nothing.
		if (over == Covered) return;
		Covered = over; Changed?.Invoke(over);
	}
	public void Dispose() { settle.Stop(); scan.Dispose(); }
}
