using Needle.Settings;

namespace Needle.Desktop;

/// The scene on the desktop, as far as the turntable asks.
public static class DesktopScenes
{
    /// Whether there is a scene to draw: the switch on, allowed, and music playing - or the Live style kept up always.
    public static bool Shows(bool on, DesktopStyle style, bool liveAlways, bool music, bool allowed) => on && allowed && (music || liveAlways && style == DesktopStyle.Live);

    /// The same, from the settings as they are now.
    public static bool Shows(NeedleSettings s, bool music, bool allowed) => Shows(s.DesktopTurntable, DesktopStyles.Parse(s.DesktopStyle), s.LiveAlways, music, allowed);
}
