namespace Needle.ScreenSaver;

/// <summary>The named part sets both processes assemble.</summary>
public static class NeedleRun
{
	/// <summary>The parts the lock screen runs.</summary>
	public const NeedleParts Lock =
		  NeedleParts.MediaSessions | NeedleParts.Covers | NeedleParts.Lyrics | NeedleParts.Outputs
		| NeedleParts.NeedleLock | NeedleParts.LockSounds;

	/// <summary>Every part the app runs.</summary>
	public const NeedleParts App =
		  NeedleParts.SingleInstance | NeedleParts.TrayIcons | NeedleParts.Island | NeedleParts.Hotkeys | NeedleParts.Taskbar
		| NeedleParts.Updater | NeedleParts.UiProcess | NeedleParts.DesktopScene | NeedleParts.Mixer
		| NeedleParts.LicenceWrites | NeedleParts.SettingsWrites | NeedleParts.ScreenSaverSetup | NeedleParts.RestoreAtExit
		| NeedleParts.LockScreenPicture | NeedleParts.SignInTile | NeedleParts.IdleLock | NeedleParts.SessionSounds
		| NeedleParts.BeatGlow
		| NeedleParts.MediaSessions | NeedleParts.Covers | NeedleParts.Lyrics | NeedleParts.Outputs
		| NeedleParts.NeedleLock | NeedleParts.LockSounds;

	/// <summary>What the screen saver host runs: the lock screen's parts, and the beat glow when both settings ask for it.</summary>
	public static NeedleParts ScreenSaverHost(bool beatGlow, bool glowOnLock)
		=> Lock
		   | (beatGlow && glowOnLock ? NeedleParts.BeatGlow : 0);

	/// <summary>
	/// True only when every bit of part is set. Lock.Has(MediaSessions | BeatGlow) is false, and
	/// any set Has((NeedleParts)0) is true.
	/// </summary>
	public static bool Has(this NeedleParts parts, NeedleParts part) => (parts & part) == part;
}
