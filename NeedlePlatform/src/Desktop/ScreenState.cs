using Needle.Platform.Display;
using Needle.Platform.Lock;

namespace Needle.Platform.Desktop;

/// <summary>Whether anyone can see the screen: the display on or off, the session locked, and battery saver (low power).</summary>
public sealed class ScreenState : NativeWindow
{
	const uint WM_POWERBROADCAST = 0x0218, PBT_POWERSETTINGCHANGE = 0x8013, WM_WTSSESSION_CHANGE = 0x02B1;
	const int WTS_SESSION_LOCK = 7, WTS_SESSION_UNLOCK = 8;
	static readonly Guid ConsoleDisplayState = new("6FE69556-704A-47A0-8F24-C28D936FDA47");
	static readonly Guid PowerSavingStatus = new("E00958C0-C213-4ACE-AC77-FECCED2EEEA5");
	readonly nint display, saver;

	public ScreenState()
	{
		// A hidden message window: the power and session notifications registered below arrive at
		// its handle.
		Create("Needle.ScreenState", 0, 0, 0, 0, 0, 0);
		display = DisplayNative.RegisterPowerSettingNotification(Handle, in ConsoleDisplayState, 0);
		saver = DisplayNative.RegisterPowerSettingNotification(Handle, in PowerSavingStatus, 0);
		LockNative.WTSRegisterSessionNotification(Handle, 0);
	}

	public event Action? Changed;

	/// <summary>
	/// Starts true, so the screen counts as visible until a notification says otherwise.
	/// </summary>
	public bool DisplayOn { get; private set; } = true;

	public bool Locked { get; private set; }

	public bool LowPower { get; private set; }

	protected override unsafe nint? OnMessage(uint msg, nint wParam, nint lParam)
	{
		if (msg == WM_WTSSESSION_CHANGE && (int)wParam is WTS_SESSION_LOCK or WTS_SESSION_UNLOCK)
		{
			Locked = (int)wParam == WTS_SESSION_LOCK;
			Changed?.Invoke();
			return 0;
		}
		// Only setting changes that carry a payload are read; other power broadcasts are left
		// unhandled.
		if (msg != WM_POWERBROADCAST || wParam != PBT_POWERSETTINGCHANGE || lParam == 0) return null;
		var setting = (Native.POWERBROADCAST_SETTING*)lParam;
		if (setting->PowerSetting == ConsoleDisplayState) DisplayOn = setting->Data != 0;   // 0 off, 1 on, 2 dimmed
		else if (setting->PowerSetting == PowerSavingStatus) LowPower = setting->Data != 0;
		else return null;
		Changed?.Invoke();
		// Reached only for the two registered settings, after the matching property was updated.
		return 1;
	}

	public override void Dispose()
	{
		// Unregisters only while a window handle exists, and before base.Dispose.
		if (Handle != 0)
		{
			LockNative.WTSUnRegisterSessionNotification(Handle);
			DisplayNative.UnregisterPowerSettingNotification(display);
			DisplayNative.UnregisterPowerSettingNotification(saver);
		}
		base.Dispose();
	}
}
