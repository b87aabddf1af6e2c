namespace Needle.Platform;

/// <summary>Tells when the charger is plugged in (WM_POWERBROADCAST), with the battery's level then (0–1).</summary>
public sealed class PowerWatcher : NativeWindow
{
	const uint WM_POWERBROADCAST = 0x0218, PBT_APMPOWERSTATUSCHANGE = 0x000A;
	bool onMains;

	public PowerWatcher()
	{
		Create("Needle.Power", 0, 0, 0, 0, 0, 0);
		onMains = Native.GetSystemPowerStatus(out var s) && s.ACLineStatus == 1;
	}

	public Action<double>? Plugged { get; set; }

	protected override nint? OnMessage(uint msg, nint wParam, nint lParam)
	{
		if (msg != WM_POWERBROADCAST || wParam != PBT_APMPOWERSTATUSCHANGE || !Native.GetSystemPowerStatus(out var s)) return null;
		bool was = onMains;
		onMains = s.ACLineStatus == 1;
		// 255 is an unknown level; a machine without a battery has nothing to show.
		if (onMains && !was && s.BatteryLifePercent <= 100) Plugged?.Invoke(s.BatteryLifePercent / 100.0);
		return 1;
	}
}
