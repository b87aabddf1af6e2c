namespace Needle.Platform.Taskbar;

/// <summary>Hides the taskbar windows themselves (Shell_TrayWnd and the secondary bars), and shows them again.</summary>
public sealed class TaskbarVanish : IDisposable
{
	const int SW_HIDE = 0, SW_SHOWNA = 8, SW_SHOW = 5;

	public bool Hidden { get; private set; }

	/// <summary>Hides or shows the bars of Explorer <paramref name="explorerPid"/>.</summary>
	public void Set(bool hidden, int explorerPid)
	{
		foreach (var bar in Bars(explorerPid, secondary: true)) Native.ShowWindow(bar, hidden ? SW_HIDE : SW_SHOWNA);
		Hidden = hidden;
	}

	/// <summary>A new Explorer brings its bars back: they are hidden again while hidden.</summary>
	public void ExplorerBack(int explorerPid)
	{
		if (Hidden) Set(true, explorerPid);
	}

	/// <summary>Shows every taskbar window, whoever hid it: the main bar, the secondary ones too when asked, activating them when asked.</summary>
	public static void ShowAll(bool secondary, bool activate)
	{
		foreach (var bar in Bars(0, secondary)) Native.ShowWindow(bar, activate ? SW_SHOW : SW_SHOWNA);
	}

	static List<nint> Bars(int explorerPid, bool secondary)
	{
		var bars = new List<nint>();
		Native.EnumWindows((hwnd, _) =>
		{
			var cls = Native.ClassOf(hwnd);
			if (cls == "Shell_TrayWnd" || secondary && cls == "Shell_SecondaryTrayWnd")
			{
				int pid = 0;
				Native.GetWindowThreadProcessId(hwnd, ref pid);
				if (explorerPid == 0 || pid == explorerPid) bars.Add(hwnd);
			}
			return true;
		}, 0);
		return bars;
	}

	public void Dispose()
	{
		if (Hidden) Set(false, 0);
	}
}
