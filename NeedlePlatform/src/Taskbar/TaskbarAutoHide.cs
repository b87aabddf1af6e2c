using System.Runtime.InteropServices;
using Needle.Taskbar;

namespace Needle.Platform.Taskbar;

/// <summary>Windows' own taskbar auto-hide (ABM_GETSTATE / ABM_SETSTATE: ABS_AUTOHIDE 1, ABS_ALWAYSONTOP 2).</summary>
public sealed class TaskbarAutoHide : IAutoHide
{
	const uint ABM_GETSTATE = 4, ABM_SETSTATE = 10;

	public int? State
	{
		get
		{
			var data = Data();
			return data.hWnd == 0 ? null : (int)Native.SHAppBarMessage(ABM_GETSTATE, ref data);
		}
	}

	public bool Set(int state)
	{
		var data = Data();
		if (data.hWnd == 0) return false;
		data.lParam = state;
		Native.SHAppBarMessage(ABM_SETSTATE, ref data);
		return State == state;
	}

	static Native.APPBARDATA Data() => new() { cbSize = Marshal.SizeOf<Native.APPBARDATA>(), hWnd = Native.FindWindow("Shell_TrayWnd", null) };
}
