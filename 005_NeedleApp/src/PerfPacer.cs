using System.Runtime.InteropServices;

namespace Needle.App;

/// <summary>
/// Sleeps the --render-perf loops between frames on a high-resolution waitable timer, as the glow's
/// frame thread does, falling back to Thread.Sleep where the timer can't be had.
/// </summary>
sealed class PerfPacer : IDisposable
{
	[DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern nint CreateWaitableTimerExW(nint attributes, string? name, uint flags, uint access);
	[DllImport("kernel32.dll")] static extern bool SetWaitableTimer(nint timer, ref long due, int period, nint routine, nint arg, bool resume);
	[DllImport("kernel32.dll")] static extern uint WaitForSingleObject(nint handle, uint ms);
	[DllImport("kernel32.dll")] static extern bool CloseHandle(nint handle);

	// CREATE_WAITABLE_TIMER_HIGH_RESOLUTION, TIMER_ALL_ACCESS
	readonly nint timer = CreateWaitableTimerExW(0, null, 2u, 0x001F0003u);

	public void Sleep(double seconds)
	{
		// A negative due time is relative, in 100 ns units.
		long due = -(long)(seconds * 1e7);
		if (timer != 0 && SetWaitableTimer(timer, ref due, 0, 0, 0, false)) { WaitForSingleObject(timer, 1000); return; }
		Thread.Sleep(Math.Max(1, (int)Math.Round(seconds * 1000)));
	}

	public void Dispose()
	{
		if (timer != 0) CloseHandle(timer);
	}
}
