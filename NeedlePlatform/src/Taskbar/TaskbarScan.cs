using System.Diagnostics;
using Needle.Taskbar;

namespace Needle.Platform.Taskbar;

/// <summary>One taskbar: its window, the monitor it is on, and whether it is the primary one.</summary>
public sealed record TaskbarBar(nint Handle, nint Monitor, bool Primary, Native.RECT Bounds);

/// <summary>
/// One look at every top-level window: the taskbars, and per monitor whether a window shows on it and
/// whether one covers it (maximised or full size), with the shell surfaces (Start, Search, Task View) open.
/// </summary>
public sealed class TaskbarSnapshot(IReadOnlyList<TaskbarBar> bars, IReadOnlyDictionary<nint, (bool On, bool Hidden)> monitors,
	IReadOnlyDictionary<nint, TaskbarScene> scenes, nint primary)
{
	public IReadOnlyList<TaskbarBar> Bars => bars;

	/// <summary>Per monitor handle: a window shows on it, and a window covers it.</summary>
	public IReadOnlyDictionary<nint, (bool On, bool Hidden)> Monitors => monitors;

	public TaskbarScene PrimaryScene() => scenes.TryGetValue(primary, out var s) ? s : TaskbarScene.Desktop;

	public TaskbarScene SceneFor(TaskbarBar bar) => scenes.TryGetValue(bar.Monitor, out var s) ? s : TaskbarScene.Desktop;
}

/// <summary>Looks at the windows behind the taskbars, and watches them (WinEvents) while asked to.</summary>
public sealed class TaskbarScan : IDisposable
{
	const uint EVENT_SYSTEM_FOREGROUND = 0x0003, EVENT_SYSTEM_MINIMIZESTART = 0x0016, EVENT_SYSTEM_MINIMIZEEND = 0x0017,
		EVENT_OBJECT_SHOW = 0x8002, EVENT_OBJECT_HIDE = 0x8003, EVENT_OBJECT_LOCATIONCHANGE = 0x800B,
		EVENT_OBJECT_CLOAKED = 0x8017, EVENT_OBJECT_UNCLOAKED = 0x8018, WINEVENT_SKIPOWNPROCESS = 2;
	const int GWL_STYLE = -16, WS_MAXIMIZE = 0x01000000, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;
	readonly Native.WinEventProc proc;
	readonly List<nint> hooks = [];
	bool moves;

	public TaskbarScan() => proc = (_, ev, hwnd, obj, _, _, _) =>
	{
		// Only whole windows count, and a move only while windows are watched.
		if (obj != 0 || ev == EVENT_OBJECT_LOCATIONCHANGE && !moves) return;
		Changed?.Invoke();
	};

	public event Action? Changed;

	/// <summary>Watches the foreground, windows shown, hidden and minimised (<paramref name="on"/>), and their moves (<paramref name="windows"/>).</summary>
	public void Watch(bool on, bool windows)
	{
		moves = windows;
		if (on == hooks.Count > 0) return;
		if (!on) { Unhook(); return; }
		foreach (var (min, max) in new[] { (EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND), (EVENT_SYSTEM_MINIMIZESTART, EVENT_SYSTEM_MINIMIZEEND),
			(EVENT_OBJECT_SHOW, EVENT_OBJECT_HIDE), (EVENT_OBJECT_LOCATIONCHANGE, EVENT_OBJECT_LOCATIONCHANGE), (EVENT_OBJECT_CLOAKED, EVENT_OBJECT_UNCLOAKED) })
			hooks.Add(Native.SetWinEventHook(min, max, 0, proc, 0, 0, WINEVENT_SKIPOWNPROCESS));
	}

	public TaskbarSnapshot Look()
	{
		var bars = new List<TaskbarBar>();
		var monitors = new Dictionary<nint, (bool On, bool Hidden)>();
		var scenes = new Dictionary<nint, TaskbarScene>();
		var shell = new HashSet<ShellSurface>();
		var names = new Dictionary<int, string>();
		int own = Environment.ProcessId;
		nint primary = Native.MonitorFromPoint(default, Native.MONITOR_DEFAULTTOPRIMARY);
		Native.EnumWindows((hwnd, _) =>
		{
			var cls = Native.ClassOf(hwnd);
			var r = new Native.RECT();
			Native.GetWindowRect(hwnd, ref r);
			var monitor = Native.MonitorFromWindow(hwnd, Native.MONITOR_DEFAULTTONEAREST);
			if (cls is "Shell_TrayWnd" or "Shell_SecondaryTrayWnd")
			{
				bars.Add(new TaskbarBar(hwnd, monitor, cls == "Shell_TrayWnd", r));
				return true;
			}
			int pid = 0;
			Native.GetWindowThreadProcessId(hwnd, ref pid);
			var style = (long)Native.GetWindowLongPtr(hwnd, GWL_STYLE);
			var ex = (long)Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE);
			var info = new Native.MONITORINFOEX { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<Native.MONITORINFOEX>() };
			bool covers = Native.GetMonitorInfo(monitor, ref info) && r.Left <= info.rcMonitor.Left && r.Top <= info.rcMonitor.Top
				&& r.Right >= info.rcMonitor.Right && r.Bottom >= info.rcMonitor.Bottom;
			var facts = new WindowFacts(cls, ExeOf(pid, names), Native.IsWindowVisible(hwnd), Cloaked(hwnd), Native.IsIconic(hwnd),
				(style & WS_MAXIMIZE) != 0, (ex & WS_EX_TOOLWINDOW) != 0, (ex & WS_EX_NOACTIVATE) != 0, pid == own,
				r.Right - r.Left, r.Bottom - r.Top, covers);
			if (ShellSurfaces.Classify(facts) is var surface and not ShellSurface.None) shell.Add(surface);
			if (!ShellSurfaces.CountsAsWindow(facts)) return true;
			var (_, hidden) = monitors.GetValueOrDefault(monitor);
			monitors[monitor] = (true, hidden || ShellSurfaces.CountsAsMaximised(facts));
			return true;
		}, 0);
		foreach (var monitor in monitors.Keys.Concat(bars.Select(b => b.Monitor)).Append(primary).Distinct())
		{
			var (on, hidden) = monitors.GetValueOrDefault(monitor);
			scenes[monitor] = new TaskbarScene(on, hidden, shell.Contains(ShellSurface.Start), shell.Contains(ShellSurface.Search), shell.Contains(ShellSurface.TaskView));
		}
		return new TaskbarSnapshot(bars, monitors, scenes, primary);
	}

	/// <summary>The process of the taskbar's Explorer; 0 when there is none.</summary>
	public static int ExplorerPid()
	{
		int pid = 0;
		var bar = Native.FindWindow("Shell_TrayWnd", null);
		if (bar != 0) Native.GetWindowThreadProcessId(bar, ref pid);
		return pid;
	}

	/// <summary>The desktop itself (Progman or its WorkerW) has the foreground.</summary>
	public static bool DesktopInFront() => Native.ClassOf(Native.GetForegroundWindow()) is "Progman" or "WorkerW";

	static bool Cloaked(nint hwnd) => Native.DwmGetWindowAttribute(hwnd, 14, out int cloaked, sizeof(int)) >= 0 && cloaked != 0;   // DWMWA_CLOAKED

	static string ExeOf(int pid, Dictionary<int, string> names)
	{
		if (names.TryGetValue(pid, out var name)) return name;
		try { using var p = Process.GetProcessById(pid); name = p.ProcessName + ".exe"; }
		catch (Exception) { name = ""; }
		return names[pid] = name;
	}

	void Unhook()
	{
		foreach (var hook in hooks) if (hook != 0) Native.UnhookWinEvent(hook);
		hooks.Clear();
	}

	public void Dispose() => Unhook();
}
