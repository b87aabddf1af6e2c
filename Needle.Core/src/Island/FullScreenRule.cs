using System;

namespace Needle.Island;

/// <summary>
/// Which foreground full-screen window the island should yield to.
/// </summary>
public static class FullScreenRule
{
	/// <summary>QUNS_BUSY.</summary>
	public const int Busy = 2;

	/// <summary>QUNS_RUNNING_D3D_FULL_SCREEN.</summary>
	public const int Direct3D = 3;

	/// <summary>QUNS_PRESENTATION_MODE.</summary>
	public const int Presentation = 4;

	/// <summary>EVENT_SYSTEM_FOREGROUND: another window came to the front.</summary>
	public const uint EventForeground = 3;

	/// <summary>EVENT_OBJECT_LOCATIONCHANGE, to see the switch into and out of a
	/// full-screen run.</summary>
	public const uint EventLocationChange = 0x800B;

	/// <summary>
	/// OBJID_WINDOW: the window's own event, as opposed to one of its
	/// controls'.
	/// </summary>
	private const int ObjectWindow = 0;

	/// <summary>CHILDID_SELF: the event is about the window itself.</summary>
	private const int ChildSelf = 0;

	/// <summary>
	/// What a SHQueryUserNotificationState answer means about hiding: a
	/// Direct3D full-screen run always hides the island, busy and presentation
	/// only when the foreground window covers its monitor.
	/// </summary>
	/// <param name="notificationState"><c>QUERY_USER_NOTIFICATION_STATE</c>,
	/// or null when it could not be read.</param>
	public static bool InFront(int? notificationState, bool foregroundCovers) => notificationState switch
	{
		Direct3D => true,
		Busy or Presentation => foregroundCovers,
		_ => false,
	};

	/// <summary>
	/// Whether a window covers its whole monitor.
	/// <para>
	/// <paramref name="window"/> is left, top, right, bottom in physical pixels,
	/// the same frame <paramref name="monitor"/> is given in.  Desktop and
	/// taskbar are exempted by class.
	/// </para>
	/// </summary>
	public static bool Covers(
		string windowClass, long style, (int Left, int Top, int Right, int Bottom) window,
		(int Left, int Top, int Right, int Bottom) monitor)
	{
		// Desktop and taskbar windows span the monitor but are never something to yield to.
		if (windowClass is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd")
			return false;
		// WS_MAXIMIZE with WS_CAPTION: an ordinary maximised window, not a
		// full-screen one.
		if ((style & 0x1000000) != 0 && (style & 0xC0_0000) == 0xC0_0000) return false;
		// A window larger than its monitor still counts, since only containment is tested.
		return window.Left <= monitor.Left && window.Top <= monitor.Top
			&& window.Right >= monitor.Right && window.Bottom >= monitor.Bottom;
	}

	/// <summary>
	/// Whether an accessibility event can change that answer: a new
	/// foreground window, or the foreground window moving or resizing.
	/// </summary>
	public static bool Matters(uint ev, nint hwnd, int idObject, int idChild, nint foreground)
		=> ev switch
		{
			// Any foreground window: its geometry is what the test is about.
			EventForeground => true,
			// A move or a resize of the foreground window itself, nothing about
			// its controls or other windows.
			EventLocationChange => hwnd != 0 && hwnd == foreground
								   && idObject == ObjectWindow && idChild == ChildSelf,
			_ => false,
		};

	/// <summary>
	/// How long the foreground window's geometry is left to settle before it
	/// is checked again: 400 ms.
	/// </summary>
	public static readonly TimeSpan SecondLook = TimeSpan.FromMilliseconds(400);
}
