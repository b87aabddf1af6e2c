namespace Needle.Platform.Display;

/// <summary>
/// Keeps Windows' own volume flyout away while Needle shows the volume itself. The flyout is Explorer's
/// "NativeHWNDHost" window holding a "DirectUIHWND"; it exists once the volume has changed once, and
/// minimising it keeps it from showing until it is restored. Windows 11 draws the flyout elsewhere.
/// </summary>
public sealed class SystemVolumeHider : IDisposable
{
	const int SW_MINIMIZE = 6, SW_RESTORE = 9;
	bool enabled;
	nint flyout;

	public static bool Supported => OperatingSystem.IsWindows() && !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000);

	public bool Enabled
	{
		get => enabled;
		set
		{
			if (value == enabled) return;
			enabled = value;
			Apply();
		}
	}

	/// <summary>The volume moved: the flyout may only now exist, so it is looked for again.</summary>
	public void VolumeChanged()
	{
		if (enabled) Apply();
	}

	void Apply()
	{
		if (!Supported) return;
		if (flyout == 0 || !Native.IsWindow(flyout)) flyout = Find();
		if (flyout != 0) Native.ShowWindow(flyout, enabled ? SW_MINIMIZE : SW_RESTORE);
	}

	static nint Find()
	{
		for (nint host = 0; (host = Native.FindWindowEx(0, host, "NativeHWNDHost", null)) != 0;)
			if (Native.FindWindowEx(host, 0, "DirectUIHWND", null) != 0) return host;
		return 0;
	}

	public void Dispose() => Enabled = false;
}
