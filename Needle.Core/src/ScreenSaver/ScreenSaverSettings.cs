/*
 * Declares two interfaces over screen saver state and a flags enum of Needle parts:
 * IScreenSaverMemory keeps a ScreenSaverBefore value, while IScreenSaverSystem gets and sets
 * settings by name.
 */
namespace Needle.ScreenSaver;

/// <summary>What the screen saver settings were before Needle touched them.</summary>
public interface IScreenSaverMemory
{
    ScreenSaverBefore Before { get; set; }
}

/// <summary>The system's screen saver settings, read and written by name.</summary>
public interface IScreenSaverSystem
{
    string Get(string name);
    void Set(string name, string value);
    ScreenSaverLive Live();
    bool SetLive(ScreenSaverLive live, bool persist, bool broadcast);
    string ShortPath(string path);
    bool PolicySets(string name);
}

/// <summary>
/// Each member is one bit of a long, so parts combine with bitwise OR and None, at zero, means no
/// part at all.
/// </summary>
[Flags]
public enum NeedleParts : long
{
    None = 0,
    SingleInstance = 1L << 0,
    TrayIcons = 1L << 1,
    Island = 1L << 2,
    Hotkeys = 1L << 3,
    Taskbar = 1L << 4,
    Updater = 1L << 5,
    UiProcess = 1L << 6,
    DesktopScene = 1L << 7,
    Mixer = 1L << 8,
    LicenceWrites = 1L << 9,
    SettingsWrites = 1L << 10,
    ScreenSaverSetup = 1L << 11,
    RestoreAtExit = 1L << 12,
    LockScreenPicture = 1L << 13,
    SignInTile = 1L << 14,
    IdleLock = 1L << 15,
    SessionSounds = 1L << 16,
    /// <summary>
    /// Values jump from bit 16 to bit 24, leaving bits 17 to 23 free; BeatGlow at bit 30 still fits
    /// comfortably.
    /// </summary>
    MediaSessions = 1L << 24,
    Covers = 1L << 25,
    Lyrics = 1L << 26,
    Outputs = 1L << 27,
    NeedleLock = 1L << 28,
    LockSounds = 1L << 29,
    BeatGlow = 1L << 30
}
