using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Needle.Taskbar;

namespace Needle.Settings
{
    // settings.json: known keys for the settings Needle uses, plus the
    // keys it doesn't, carried in Other and written back untouched.
    public class NeedleSettings
    {
        /// <summary>
        /// Stays null when the file has no Taskbar key, so readers must handle a missing section.
        /// </summary>
        public TaskbarSettings? Taskbar { get; set; }

        public string? LockClockFont { get; set; }

        // whether the lock time gets its layered glass.
        public bool LockClockGlass { get; set; }

        // the small lock-card hint about cover mode has been seen.
        public bool LockCoverHintSeen { get; set; }

        // same, for the first time a lock has words to sing.
        public bool LockLyricsHintSeen { get; set; }

        public string? NeedleLockHotkey { get; set; }
        /// <summary>
        /// A missing key deserializes to 0, just like an explicit 0, so the two cannot be told
        /// apart.
        /// </summary>
        public int NeedleLockIdle { get; set; }
        public bool LockScreenCover { get; set; }

        /// <summary>
        /// Serialized as its own "Other" property. It starts empty rather than null, so code can
        /// add or look up entries without a null check.
        /// </summary>
        public Dictionary<string, JsonElement> Other { get; set; } = [];

        // Desktop-clock position, kept across restarts.
        public double? DesktopClockX { get; set; }
        public double? DesktopClockY { get; set; }

        /// <summary>
        /// Nullable so that "never placed" stays distinct from a real position at 0,0. A missing
        /// key reads as null, not as the screen origin.
        /// </summary>
        public double? DesktopPlayerX { get; set; }
        public double? DesktopPlayerY { get; set; }
        public bool DesktopPlayerUnderClock { get; set; }
        public string? DesktopMonitor { get; set; }

        // Wallpaper engine — the last monitor the user dragged the Needle
        // glow onto. Empty/absent falls back to the first monitor.
        public string? GlowMonitor { get; set; }

        public string? IslandCircle { get; set; }
        public string? IslandReadout { get; set; }

        public string? LiveScene { get; set; }
        /// <summary>
        /// Both read as 0 when absent. A consumer multiplying by LiveSpeed would freeze the scene
        /// unless it substitutes a default.
        /// </summary>
        public double LiveReaction { get; set; }
        public double LiveSpeed { get; set; }

        // play the live wallpaper even while an actual wallpaper is set.
        public bool LiveAlways { get; set; }

        /// <summary>
        /// A missing key leaves this at 0 rather than any default size. Callers must treat 0 as
        /// unset or clamp it.
        /// </summary>
        public double LockClockSize { get; set; }

        public string? LockBackground { get; set; }
        public double LockBlur { get; set; }
        public string? LockWallpaper { get; set; }
        public string? LockLiveScene { get; set; }

        /// <summary>
        /// Opacity and size read as 0 when absent, which would draw the player invisible or at zero
        /// size unless a consumer substitutes a default.
        /// </summary>
        public double LockPlayerOpacity { get; set; }
        public double LockPlayerSize { get; set; }

        // Desktop mode — the free-floating music player panel on the
        // wallpaper. Off by default.
        public bool DesktopPlayer { get; set; }
        public double DesktopPlayerOpacity { get; set; }
        public double DesktopPlayerSize { get; set; }
        public string? DesktopPlayerPosition { get; set; }
        public string? DesktopPlayerMonitor { get; set; }

        // Wallpaper engine ambiance settings. WallpaperParallaxAmount scales
        // the parallax effect; WallpaperWeather toggles the full-screen
        // weather layer; WallpaperFxMonitor pins the ambient effect layer
        // to one monitor. All default off.
        public bool WallpaperParallax { get; set; }
        public double WallpaperParallaxAmount { get; set; }
        public bool WallpaperWeather { get; set; }
        public bool WallpaperSpan { get; set; }
        public string? WallpaperFxMonitor { get; set; }

        // keycaps' mechanical key sounds: KeySounds is the on/off, KeyProfile
        // the active sound profile, KeyRelease adds the release sample.
        public bool KeySounds { get; set; }
        public string? KeyProfile { get; set; }
        public double KeyVolume { get; set; }
        public bool KeyRelease { get; set; }

        // Speed — the taskbar speed readout; SpeedColor is #RRGGBB.
        public bool SpeedShown { get; set; }
        public string? SpeedColor { get; set; }
        /// <summary>
        /// Whole number, and 0 when the key is missing.
        /// </summary>
        public int SpeedBest { get; set; }

        // Bunny buddy's resting spot — remembered across restarts; absent
        // means the centered default.
        public double[]? BuddyOrigin { get; set; }

        // Weather widget — the last-typed city (empty/absent = auto-locate).
        public string? WeatherCity { get; set; }

        // Island circle area — the timer's work-phase length in minutes.
        public double IslandTimer { get; set; }

        // Island circle area — Notes: the free-text pad's saved contents.
        public string? IslandNotes { get; set; }

        // Island circle area — Lists: the saved to-do items.
        public List<IslandTaskItem> IslandTasks { get; set; } = [];

        /// <summary>
        /// Like the desktop player position, null means no saved spot on the lock screen.
        /// </summary>
        public double? LockPlayerX { get; set; }
        public double? LockPlayerY { get; set; }
        public string? LockPlayerPosition { get; set; }
        public string? LockPlayerMonitor { get; set; }
    }
}
