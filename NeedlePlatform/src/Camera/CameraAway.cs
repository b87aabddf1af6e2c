using Needle.Platform.Lock;

namespace Needle.Platform.Camera;

/// <summary>
/// Invisible window that notices the machine going away: sleep, the session being
/// switched away, the screen being locked, or the session ending.
/// </summary>
public sealed class CameraAway : NativeWindow
{
	const uint WM_POWERBROADCAST = 0x0218;
	const uint PBT_APMSUSPEND = 4;
	const uint WTS_CONSOLE_DISCONNECT = 0x2;
	const uint WTS_REMOTE_DISCONNECT = 0x4;
	const uint WM_ENDSESSION = 0x0016;
	const uint WM_WTSSESSION_CHANGE = 0x02B1;
	const uint WTS_SESSION_LOCK = 0x7;

	/// <summary>
	/// Called with a short reason
	/// </summary>
	public System.Action<string>? Away { get; set; }

	readonly bool registered;

	public CameraAway()
	{
		Create("Needle.CameraAway", 0, 0, 0, 0, 0, 0, "Needle camera");
		// The window is up before the session callbacks are handed to it
		registered = LockNative.WTSRegisterSessionNotification(Handle, 0);
	}

	protected override nint? OnMessage(uint msg, nint wParam, nint lParam)
	{
		switch (msg)
		{
			// Only the suspend notice reports away; other power broadcasts fall through to the
			// default handling. Returning 1 grants the request on systems that ask.
			case WM_POWERBROADCAST when wParam == PBT_APMSUSPEND:
				Away?.Invoke("sleep");
				return 1;

			case WM_WTSSESSION_CHANGE:
				if (wParam == (nint)WTS_SESSION_LOCK)
				{
					Away?.Invoke("screen locked");
				}
				else if ((uint)wParam is WTS_CONSOLE_DISCONNECT or WTS_REMOTE_DISCONNECT)
				{
					Away?.Invoke("session switched away");
				}
				return 0;

			// A zero wParam means the end of the session was cancelled, so nothing is reported.
			case WM_ENDSESSION when wParam != 0:
				Away?.Invoke("session ending");
				return 0;
		}
		return null;
	}

	public override void Dispose()
	{
		// Cleared first so no message arriving during teardown reports away.
		Away = null;
		// Unregister only what the constructor registered, and before the base class drops the
		// handle.
		if (registered && Handle != 0)
			LockNative.WTSUnRegisterSessionNotification(Handle);
		base.Dispose();
	}
}
