/*
 * Renders one PNG screenshot per entry in a fixed table of Mini-app poses, optionally narrowed by
 * the NEEDLE_POSES environment variable. For each pose it builds a UiMessage from State, applies
 * page defaults, then the pose's own Set overrides, then a few state fields keyed on the pose
 * name. It hands that state to App.Pose and the theme flag to the static MiniShell.PosedDark, and
 * shows a fresh MiniShell on the shared stage. It then opens the page, spot and any overlays after
 * fixed delays, saves the image and unhooks the shell. The static PosedDark and PosedConflicts
 * stay set between poses and are cleared to null only after the loop.
 */
namespace Needle.Ui;

using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Needle.Ipc;
using Needle.Keys;
using Needle.Settings;
using Needle.Ui.Mini;
using Page = Needle.Ui.MiniShell.Page;


internal static partial class RenderCli
{
  // Screenshots of the Mini-app: every page in dark and light, across screen layouts, window
  // sizes, licence states, tour steps and search queries.
  private static async Task MiniApp(Stage stage, string folder)
  {
    // Each positional entry gives Name, dark flag, Page and the theme string copied into
    // MiniTheme; optional named values add Spot, Set, Screens, Licence, Width, Height, Step,
    // Search, Open and LivePick. Name is load-bearing: it becomes the file name
    // miniapp-{Name}.png, it is what NEEDLE_POSES prefixes match, and the loop gives special state
    // to a few exact names such as "taskbar-conflict", "lyrics-own" and "island-noplace". Renaming
    // one of those entries silently drops its special state, and two entries sharing a Name would
    // target the same output path.
    MiniPose[] poses =
    [
      new("light", false, Page.Home, "album"),
      new("dark", true, Page.Home, "album"),
      new("island", true, Page.Island, "album"),
      new("island-light", false, Page.Island, "album"),
      new("lock", true, Page.LockScreen, "album"),
      new("desktop", true, Page.Desktop, "album"),
      new("desktop-clock", true, Page.Desktop, "album", Spot: "desktopClock",
        Set: s => s.DesktopClock = true),
      new("desktop-clock-light", false, Page.Desktop, "album", Spot: "desktopClock",
        Set: s => { s.DesktopClock = true; s.DesktopClockMonitor = "all"; s.DesktopClockColor = "black"; s.DesktopClockTransparent = true; s.DesktopClockPosition = "top"; },
        Screens: ThreeScreens),
      new("desktop-clock-position", true, Page.Desktop, "album", Spot: "clockPosition",
        Set: s => { s.DesktopClock = true; s.DesktopClockPosition = "top"; }, Screens: OneScreen),
      new("desktop-clock-position-two", true, Page.Desktop, "album", Spot: "clockPosition",
        Set: s => { s.DesktopClock = true; s.DesktopClockMonitor = "primary"; s.DesktopClockPosition = "center"; }, Screens: TwoScreens),
      new("desktop-clock-position-laptop", true, Page.Desktop, "album", Spot: "clockPosition",
        Set: s => { s.DesktopClock = true; s.DesktopClockMonitor = @"\\.\DISPLAY1"; s.DesktopClockPosition = "bottom"; }, Screens: TwoScreens),
      new("desktop-clock-position-all", false, Page.Desktop, "album", Spot: "clockPosition",
        Set: s => { s.DesktopClock = true; s.DesktopClockMonitor = "all"; s.DesktopClockPosition = "bottom"; }, Screens: TwoScreens),
      new("desktop-clock-off", true, Page.Desktop, "album", Spot: "desktopClock"),
      new("desktop-player", true, Page.Desktop, "album", Spot: "desktopPlayer",
        Set: s => s.DesktopPlayer = true),
      new("desktop-player-light", false, Page.Desktop, "album", Spot: "desktopPlayer",
        Set: s => { s.DesktopPlayer = true; s.DesktopPlayerMonitor = "all"; s.DesktopPlayerPosition = "bottom"; s.DesktopPlayerOpacity = 1; s.DesktopPlayerSize = 1.4; },
        Screens: TwoScreens),
      new("desktop-player-off", true, Page.Desktop, "album", Spot: "desktopPlayer"),
      new("lock-player", true, Page.LockScreen, "album", Spot: "lockPlayer",
        Set: s => { s.LockPlayerOpacity = 0.5; s.LockPlayerSize = 1.2; }),
      new("lock-player-bare-light", false, Page.LockScreen, "album", Spot: "lockPlayer",
        Set: s => { s.LockRecord = false; s.LockGlass = "frosted"; s.LockPlayerSize = 0.8; },
        Screens: OneScreen16),
      new("lock-player-whole", true, Page.LockScreen, "album", Spot: "lockPlayer",
        Width: 760, Screens: OneScreen16),
      new("lock-clock", true, Page.LockScreen, "album", Spot: "lockClock",
        Set: s => { s.LockClockFont = "serif"; s.LockClockSize = 1.25; }),
      new("lock-clock-light", false, Page.LockScreen, "album", Spot: "lockClock",
        Set: s => { s.LockClockFont = "mond"; s.LockClockGlass = true; s.LockClockSize = 0.5; }),
      new("lock-clock-whole", true, Page.LockScreen, "album", Spot: "lockClock",
        Width: 760, Screens: OneScreen16),
      new("example-lock", true, Page.LockScreen, "album", Screens: OneScreen16),
      new("example-lock-background-light", false, Page.LockScreen, "album", Spot: "lockBackgroundPreview", Screens: OneScreen16),
      new("example-lock-player", true, Page.LockScreen, "album", Spot: "lockPlayerPreview", Screens: OneScreen16),
      new("example-lock-clock", true, Page.LockScreen, "album", Spot: "lockClockPreview", Screens: OneScreen16),
      new("example-desktop-clock", true, Page.Desktop, "album", Spot: "desktopClockPreview", Screens: OneScreen16,
        Set: s => { s.DesktopClock = true; s.DesktopPlayer = true; }),
      new("example-desktop-player-light", false, Page.Desktop, "album", Spot: "desktopPlayerPreview", Screens: OneScreen16,
        Set: s => { s.DesktopClock = true; s.DesktopPlayer = true; }),
      // Wallpaper effects.
      new("wallpaper-effects-trial", true, Page.WallpaperEffects, "album", Screens: OwnersDesk,
        Licence: new LicenceState("trial", 2), Set: s =>
        { s.WallpaperParallax = true; s.WallpaperWeather = true; s.WallpaperSpan = true; }),
      new("example-wallpaper-effects", true, Page.WallpaperEffects, "album", Screens: OneScreen16,
        Set: s => { s.WallpaperParallax = true; s.WallpaperWeather = true; s.Weather = true; s.WeatherCity = "Valencia"; }),
      new("example-wallpaper-effects-span", true, Page.WallpaperEffects, "album", Screens: OwnersDesk,
        Set: s => { s.WallpaperParallax = true; s.WallpaperSpan = true; }),
      new("example-wallpaper-effects-span3-light", false, Page.WallpaperEffects, "album", Screens: ThreeScreens,
        Set: s => { s.WallpaperSpan = true; s.WallpaperWeather = true; s.Weather = true; s.WeatherCity = "Valencia"; }),
      // Live desktop scenes.
      new("desktop-live", true, Page.Desktop, "album", Licence: new LicenceState("activated", 0, ACode), Spot: "livePicker",
        Set: s => { s.DesktopTurntable = true; s.DesktopStyle = "live"; s.LiveScene = "moonsea"; }),
      new("desktop-live-trial-light", false, Page.Desktop, "album", Licence: new LicenceState("trial", 5), Spot: "livePicker",
        Set: s => { s.DesktopTurntable = true; s.DesktopStyle = "live"; s.LiveReaction = 1.4; s.LiveSpeed = 0.7; }),
      new("desktop-live-trial-picked", true, Page.Desktop, "album", Licence: new LicenceState("trial", 5), Spot: "livePicker",
        Set: s => { s.DesktopTurntable = true; s.DesktopStyle = "live"; s.LiveScene = "sea"; }),
      new("desktop-live-software", true, Page.Desktop, "album", Licence: new LicenceState("activated", 0, ACode), Spot: "livePicker",
        Set: s => { s.DesktopTurntable = true; s.DesktopStyle = "live"; s.LiveScene = "wall"; }),
      new("desktop-live-always-off", true, Page.Desktop, "album", Licence: new LicenceState("activated", 0, ACode), Spot: "livePicker",
        Set: s => { s.DesktopTurntable = true; s.DesktopStyle = "live"; s.LiveScene = "orb"; }),
      new("desktop-live-always-on", true, Page.Desktop, "album", Licence: new LicenceState("activated", 0, ACode), Spot: "livePicker",
        Set: s => { s.DesktopTurntable = true; s.DesktopStyle = "live"; s.LiveScene = "orb"; s.LiveAlways = true; }),
      new("desktop-live-always-off-light", false, Page.Desktop, "album", Licence: new LicenceState("activated", 0, ACode), Spot: "livePicker",
        Set: s => { s.DesktopTurntable = true; s.DesktopStyle = "live"; s.LiveScene = "tide"; }),
      new("desktop-live-always-on-light", false, Page.Desktop, "album", Licence: new LicenceState("activated", 0, ACode), Spot: "livePicker",
        Set: s => { s.DesktopTurntable = true; s.DesktopStyle = "live"; s.LiveScene = "tide"; s.LiveAlways = true; }),
      new("desktop-live-always-page", true, Page.Desktop, "album", Licence: new LicenceState("activated", 0, ACode),
        Set: s => { s.DesktopTurntable = true; s.DesktopStyle = "live"; s.LiveScene = "orb"; s.LiveAlways = true; }),
      // Island.
      new("island-shape", true, Page.Island, "album", Spot: "shape"),
      new("island-notifications", true, Page.Island, "album", Spot: "islandNotifications",
        Set: s => s.IslandNotifications = true),
      new("island-noplace", true, Page.Island, "album", Spot: "islandPages",
        Set: s => { s.Weather = true; s.WeatherCity = ""; }),
      new("island-place", true, Page.Island, "album", Spot: "islandPages",
        Set: s => { s.Weather = true; s.WeatherCity = "Valencia"; }),
      new("island-place-light", false, Page.Island, "album", Spot: "islandPages",
        Set: s => { s.Weather = true; s.WeatherCity = "Valencia"; }),
      new("glow", true, Page.BeatGlow, "album"),
      new("general", true, Page.General, "album"),
      new("general-trial", true, Page.General, "album", Licence: new LicenceState("trial", 5)),
      new("general-yours", true, Page.General, "album", Licence: new LicenceState("activated", 0, ACode)),
      // Lyrics.
      new("lyrics", true, Page.Lyrics, "album"),
      new("lyrics-own", true, Page.Lyrics, "album"),
      new("lyrics-live", true, Page.Lyrics, "album",
        Set: s => { s.LyricsBackdrop = "live"; s.LyricsLiveScene = "aurora"; }),
      new("lyrics-live-row", true, Page.Lyrics, "album", Spot: "lyricsBackground",
        Set: s => { s.LyricsBackdrop = "live"; s.LyricsLiveScene = "aurora"; }),
      new("lyrics-live-trial-light", false, Page.Lyrics, "album", Licence: new LicenceState("trial", 5), Spot: "lyricsBackground",
        Set: s => { s.LyricsBackdrop = "live"; s.LyricsLiveScene = "sea"; }),
      new("lyrics-live-pick", true, Page.Lyrics, "album",
        Set: s => { s.LyricsBackdrop = "live"; s.LyricsLiveScene = "aurora"; }, LivePick: true),
      new("lyrics-live-pick-trial-light", false, Page.Lyrics, "album", Licence: new LicenceState("trial", 5),
        Set: s => { s.LyricsBackdrop = "live"; s.LyricsLiveScene = "sea"; }, LivePick: true),
      new("lyrics-live-pick-glass", true, Page.Lyrics, "glass",
        Set: s => { s.LyricsBackdrop = "live"; s.LyricsLiveScene = "moonsea"; }, LivePick: true),
      new("wide-lyrics-live-pick", true, Page.Lyrics, "album", Width: 1280, Height: 800,
        Set: s => { s.LyricsBackdrop = "live"; s.LyricsLiveScene = "aurora"; }, LivePick: true),
      new("small-408-lyrics-live-pick", true, Page.Lyrics, "album", Width: 408,
        Set: s => { s.LyricsBackdrop = "live"; s.LyricsLiveScene = "aurora"; }, LivePick: true),
      new("lyrics-style", true, Page.Lyrics, "album", Spot: "lyricsStyle",
        Set: s => s.LyricsStyle = "hologram"),
      new("lyrics-style-light", false, Page.Lyrics, "album", Spot: "lyricsStyle",
        Set: s => s.LyricsStyle = "poster"),
      new("lyrics-style-terminal", true, Page.Lyrics, "album", Spot: "lyricsStyle",
        Set: s => s.LyricsStyle = "terminal"),
      new("lyrics-style-trial", true, Page.Lyrics, "album", Licence: new LicenceState("trial", 5), Spot: "lyricsStyle",
        Set: s => s.LyricsStyle = "stars"),
      new("lyrics-style-trial-picked-light", false, Page.Lyrics, "album", Licence: new LicenceState("trial", 5), Spot: "lyricsStyle",
        Set: s => s.LyricsStyle = "hologram"),
      new("small-408-lyrics-style", true, Page.Lyrics, "album", Spot: "lyricsStyle", Width: 408,
        Set: s => s.LyricsStyle = "glow"),
      new("small-408-lyrics-style-light", false, Page.Lyrics, "album", Spot: "lyricsStyle", Width: 408,
        Set: s => s.LyricsStyle = "flyThrough"),
      new("mid-lyrics-style", true, Page.Lyrics, "album", Spot: "lyricsStyle", Width: 900, Height: 640,
        Set: s => s.LyricsStyle = "shatter"),
      new("wide-lyrics-style", true, Page.Lyrics, "album", Width: 1280, Height: 800,
        Set: s => s.LyricsStyle = "glass"),
      new("wide-lyrics-style-light", false, Page.Lyrics, "album", Width: 1280, Height: 800,
        Set: s => s.LyricsStyle = "chrome"),
      new("lyrics-movement-glass", true, Page.Lyrics, "album", Spot: "lyricsMovement",
        Set: s => { s.LyricsStyle = "glass"; s.LyricsBulge = 0.9; }),
      new("lyrics-movement-lens-light", false, Page.Lyrics, "album", Spot: "lyricsMovement",
        Set: s => s.LyricsStyle = "lens"),
      new("lyrics-movement-hologram", true, Page.Lyrics, "album", Spot: "lyricsMovement",
        Set: s => { s.LyricsStyle = "hologram"; s.LyricsTilt = 0.8; }),
      new("lyrics-movement-poster", true, Page.Lyrics, "album", Spot: "lyricsMovement",
        Set: s => { s.LyricsStyle = "poster"; s.LyricsBackdrop = "black"; }),
      new("lyrics-movement-glow", true, Page.Lyrics, "album", Spot: "lyricsBackground",
        Set: s => s.LyricsStyle = "glow"),
      // Keys and sound.
      new("keys", true, Page.Keys, "album"),
      new("keys-speed", false, Page.Keys, "album",
        Set: s => { s.SpeedShown = true; s.SpeedColor = "sage"; s.SpeedBest = 87; }),
      new("keys-on", true, Page.Keys, "album",
        Set: s => { s.KeySounds = true; s.KeyVolume = 0.6; }),
      new("sound", true, Page.Sound, "album"),
      new("sound-light", false, Page.Sound, "album"),
      new("general-sound", true, Page.General, "album", Spot: "generalSound"),
      new("general-sound-taken", true, Page.General, "album", Spot: "generalSound"),
      new("general-sound-typing", true, Page.General, "album", Spot: "generalSound",
        Set: s => s.MixerHotkey = "Ctrl+Alt+M"),
      new("general-screensaver", true, Page.General, "album", Spot: "generalScreenSaver",
        Set: s => { s.ScreenSaver = true; s.ScreenSaverMinutes = 10; }),
      new("general-screensaver-light", false, Page.General, "album", Spot: "generalScreenSaver",
        Set: s => { s.ScreenSaver = true; s.ScreenSaverMinutes = 10; }),
      new("general-screensaver-policy", true, Page.General, "album", Spot: "generalScreenSaver",
        Set: s => s.ScreenSaver = true),
      new("general-screensaver-fuse", true, Page.General, "album", Spot: "generalScreenSaver",
        Set: s => (s.Other ??= new Dictionary<string, JsonElement>())["screenSaverFuse"] = JsonSerializer.SerializeToElement("start")),
      // Taskbar.
      new("taskbar", true, Page.Taskbar, "album"),
      new("taskbar-light", false, Page.Taskbar, "album"),
      new("taskbar-when", true, Page.Taskbar, "album", Spot: "taskbarWhen"),
      new("taskbar-conflict", true, Page.Taskbar, "black"),
      new("taskbar-hide", true, Page.Taskbar, "album", Spot: "taskbarHide",
        Set: s => s.Taskbar.Hide = true),
      new("taskbar-hidden", true, Page.Taskbar, "album",
        Set: s => s.Taskbar.Hide = true),
      // Looks.
      new("look-album", true, Page.General, "album"),
      new("look-black", true, Page.General, "black"),
      new("look-white", false, Page.General, "white"),
      new("look-glass", true, Page.General, "glass"),
      // Tour steps.
      new("tour-1", true, Page.Home, "album", Step: 1),
      new("tour-2", true, Page.Home, "album", Step: 2),
      new("tour-3", true, Page.Home, "album", Step: 3),
      new("tour-4", true, Page.Island, "album", Step: 4),
      new("tour-5", true, Page.Island, "album", Step: 5),
      new("tour-6", true, Page.Home, "album", Step: 6),
      new("tour-7", true, Page.Desktop, "album", Step: 7, Licence: new LicenceState("activated", 0, ACode)),
      new("tour-7-trial", true, Page.Desktop, "album", Step: 7, Licence: new LicenceState("trial", 5)),
      new("tour-8", true, Page.Desktop, "album", Step: 8),
      new("tour-9", true, Page.Sound, "album", Step: 9),
      new("tour-13", true, Page.Home, "album", Step: 13),
      new("tour-0-light", false, Page.Home, "album", Step: 0),
      new("tour-2-light", false, Page.Home, "album", Step: 2),
      new("wallpaper-effects", true, Page.WallpaperEffects, "album", Screens: TwoScreens,
        Set: s => { s.WallpaperParallax = true; s.WallpaperWeather = true; s.WallpaperSpan = true; s.Weather = false; }),
      new("wallpaper-effects-light", false, Page.WallpaperEffects, "album", Screens: OneScreen),
      new("wallpaper-effects-span-fuse", true, Page.WallpaperEffects, "album", Screens: TwoScreens,
        Set: s => (s.Other ??= new Dictionary<string, JsonElement>())["wallpaperSpanFuse"] = JsonSerializer.SerializeToElement("set")),
      new("wallpaper-effects-show-on", true, Page.WallpaperEffects, "album", Spot: "wallpaperFxDisplays", Screens: OwnersDesk,
        Set: s => { s.WallpaperParallax = true; s.WallpaperSpan = true; s.WallpaperFxMonitor = @"\\.\DISPLAY2"; }),
      new("desktop-wallpaper-effects", true, Page.Desktop, "album", Spot: "desktopClock",
        Set: s => { s.DesktopClock = false; }),
      // Multi-screen.
      new("displays", true, Page.Displays, "album", Screens: TwoScreens),
      new("displays-light", false, Page.Displays, "album", Screens: TwoScreens, Set: s => s.IslandMonitor = "cursor"),
      new("displays-3", true, Page.Displays, "album", Screens: ThreeScreens,
        Set: s => { s.IslandMonitor = "all"; s.DesktopMonitor = @"\\.\DISPLAY3"; s.GlowMonitor = "all"; }),
      new("displays-lock", true, Page.Displays, "album", Spot: "displaysLock", Screens: ThreeScreens),
      new("displays-away", true, Page.Displays, "black", Screens: ThreeScreens,
        Set: s => { s.DesktopMonitor = @"\\.\DISPLAY7"; s.GlowMonitor = @"\\.\DISPLAY4"; }),
      new("light-displays", false, Page.Home, "album", Screens: TwoScreens),
      new("glow-displays", true, Page.BeatGlow, "album", Screens: ThreeScreens),
      new("island-displays", true, Page.Island, "album", Spot: "islandScreen", Screens: TwoScreens,
        Set: s => s.IslandMonitor = "all"),
      new("island-glass", true, Page.Island, "album",
        Set: s => { s.IslandLook = "glass"; s.GlassTint = 0.3; }),
      new("island-big-light", false, Page.Island, "album",
        Set: s => s.IslandBig = true),
      new("island-scale-light", false, Page.Island, "album",
        Set: s => s.IslandScale = 1.12),
      // Lock screen.
      new("lock-glass", true, Page.LockScreen, "album", Spot: "lockGlass"),
      new("lock-background", true, Page.LockScreen, "album", Spot: "lockBackground"),
      new("lock-background-picture-light", false, Page.LockScreen, "album", Spot: "lockBackground",
        Set: s =>
        {
          // The picture background pose sets a wallpaper path and a partial blur, while the
          // "-none" pose below keeps the picture background with no path and a blur of 0.
          s.LockBackground = "picture";
          s.LockWallpaper = @"C:\Users\Public\Pictures\Golden Hour.jpg";
          // Set runs after the page defaults, so these values are the ones the shell sees for this
          // pose.
          s.LockBlur = 0.35;
        }),
      new("lock-background-picture-none", true, Page.LockScreen, "album", Spot: "lockBackground",
        Set: s => { s.LockBackground = "picture"; s.LockBlur = 0; }),
      new("lock-background-live", true, Page.LockScreen, "album", Spot: "lockBackground",
        Licence: new LicenceState("trial", 5),
        Set: s =>
        {
          // This is the only lock background pose that also carries a trial licence state, so it
          // shows the live background together with the trial licence.
          s.LockBackground = "live";
          s.LockLiveScene = "tide";
          // LockScreenCover is set only here among the lock background poses.
          s.LockScreenCover = true;
        }),
      new("lock-glass-light", false, Page.LockScreen, "album", Spot: "lockGlass", Set: s => s.LockGlass = "frosted"),
      new("general-light", false, Page.General, "album", Licence: new LicenceState("trial", 1)),
      new("general-over", true, Page.General, "black",
        Licence: new LicenceState("trialOver", 0)),
      // Narrow widths.
      new("small-440", true, Page.Home, "album", Width: 440),
      new("small-440-island", true, Page.Island, "album", Width: 440),
      new("small-440-general-light", false, Page.General, "album", Width: 440),
      new("small-440-displays", true, Page.Displays, "album", Screens: ThreeScreens, Width: 440),
      new("small-408-displays-light", false, Page.Displays, "album", Screens: ThreeScreens, Width: 408),
      // Wide and maximized sizes.
      new("wide-home", true, Page.Home, "album", Width: 1280, Height: 800),
      new("wide-general", true, Page.General, "album", Width: 1280, Height: 800),
      new("wide-island", true, Page.Island, "album", Width: 1280, Height: 800),
      new("wide-displays-light", false, Page.Displays, "album", Width: 1280, Height: 800,
        Screens: ThreeScreens),
      new("wide-lock", true, Page.LockScreen, "album", Width: 1280, Height: 800),
      new("wide-lyrics", true, Page.Lyrics, "album", Width: 1280, Height: 800),
      new("max-home", true, Page.Home, "album", Width: 1920, Height: 1032),
      new("max-island-light", false, Page.Island, "album", Width: 1920, Height: 1032),
      // Search.
      new("search", true, Page.Home, "album", Search: "glass"),
      new("search-light", false, Page.Home, "album", Search: "timer"),
      new("search-none", true, Page.Home, "album", Search: "equalizer"),
      new("search-none-light", false, Page.General, "white", Search: "diary"),
      new("search-glass-look", true, Page.Island, "glass", Search: "lock"),
      new("search-open", true, Page.Home, "album", Search: "timer", Open: true),
      new("search-open-light", false, Page.Home, "album", Search: "taskbar", Open: true),
      new("search-open-group", true, Page.Home, "album", Search: "clock", Open: true),
      new("search-open-unlock", true, Page.Home, "album", Search: "unlock", Open: true),
      new("search-open-card", true, Page.Home, "album", Search: "card", Open: true),
      new("search-open-card-glass", true, Page.Home, "album", Search: "card glass", Open: true),
      new("search-open-style", true, Page.Home, "album", Search: "hologram", Open: true),
      new("search-displays", true, Page.Home, "album", Screens: ThreeScreens, Search: "display"),
      new("wide-search", true, Page.Home, "album", Width: 1280, Height: 800, Search: "sound"),
      new("small-440-search-light", false, Page.Island, "album", Width: 440, Search: "s"),
    ];
    // A null result (variable unset) or an empty array (for example "" or ",,", emptied by
    // RemoveEmptyEntries) leaves every pose selected. TrimEntries lets " lock , tour-7 " give the
    // filters "lock" and "tour-7".
    string[]? only = System.Environment.GetEnvironmentVariable("NEEDLE_POSES")?.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
    // Poses run strictly one after another on the same stage. Each iteration awaits its show,
    // delays and save before the next one starts, so the static MiniShell flags set below always
    // belong to the current pose.
    foreach (MiniPose pose in poses)
    {
      // Matching is an ordinal, case-sensitive prefix test. For example, "lock,tour-7" selects
      // "lock", "lock-player", "lock-glass-light", "tour-7" and "tour-7-trial", but not
      // "example-lock" and not "Lock".
      if (only is { Length: > 0 } && !System.Linq.Enumerable.Any(only, o => pose.Name.StartsWith(o, System.StringComparison.Ordinal))) continue; // NEEDLE_POSES=a,b picks poses
      // Poses that give no Licence pass the record's default value into State. Everything below
      // then edits this state object before it is posed.
      UiMessage state = State(pose.Licence);
      // The theme string ("album", "black", "white" or "glass" in the table) is applied before
      // Set, so a pose's Set could still replace it.
      state.Settings.MiniTheme = pose.Theme;
      // Taskbar page defaults are written before pose.Set. That order lets "taskbar-hide" and
      // "taskbar-hidden" add Hide = true on top of them instead of being overwritten.
      if (pose.Page == Page.Taskbar)
      {
        // The feature is enabled for every taskbar pose except "taskbar-conflict", which also uses
        // the "black" theme.
        state.Settings.Taskbar.Enabled = pose.Name != "taskbar-conflict";
        state.Settings.Taskbar.Mode = "album";
        state.Settings.Taskbar.Color = "#66000000";
        // Only "taskbar-when" turns on the visible-window option, matching its "taskbarWhen" spot.
        if (pose.Name == "taskbar-when")
        {
          state.Settings.Taskbar.VisibleWindow.Enabled = true;
        }
        // Only taskbar poses assign PosedConflicts: one entry for "taskbar-conflict" and an empty
        // array for the others. Poses on other pages keep whatever the most recent taskbar pose
        // left, until the reset after the loop.
        MiniShell.PosedConflicts = pose.Name == "taskbar-conflict" ? new[] { "ExplorerPatcher" } : [];
      }
      // Every lyrics pose starts from the "stars" style with the "cover" backdrop. Poses such as
      // "lyrics-style" or "lyrics-movement-poster" then change these through Set.
      if (pose.Page == Page.Lyrics)
      {
        state.Settings.LyricsStyle = "stars";
        state.Settings.LyricsBackdrop = "cover";
        // "lyrics" and "lyrics-own" are otherwise identical. This value, 3 against -1, is the only
        // difference between their screenshots.
        state.Settings.LyricsInk = pose.Name == "lyrics-own" ? 3 : -1;
      }
      // Set runs after all page defaults and before the name-keyed state below. For example,
      // "lyrics-movement-poster" ends with LyricsStyle "poster" and LyricsBackdrop "black", not
      // "stars" and "cover".
      pose.Set?.Invoke(state.Settings);
      // Poses without Screens keep whatever Displays State produced. The others replace it with
      // their own screen layout, such as ThreeScreens or OneScreen16.
      if (pose.Screens is not null) state.Displays = [.. pose.Screens];
      // "general-sound-taken" has no Set, so the entry is built from the default MixerHotkey that
      // State supplied, prefixed with "mixer:".
      if (pose.Name == "general-sound-taken") state.HotkeysTaken = new[] { "mixer:" + state.Settings.MixerHotkey };
      // This line must stay after pose.Set. The key is built from the MixerHotkey value,
      // "Ctrl+Alt+M" that Set just wrote for this pose, and the pose maps that key to a
      // one-character typed string.
      if (pose.Name == "general-sound-typing") state.HotkeysTyping = new() { [ShortcutTyping.Key("mixer", state.Settings.MixerHotkey)] = "µ" };
      // These name-keyed fields live on the message, not on Settings, so they cannot go in Set.
      // "island-noplace" pairs this weather status with the empty WeatherCity that its Set wrote.
      if (pose.Name == "island-noplace") state.Weather = "noLocation";
      // Only "general-screensaver-policy" gets a blocked reason. The other screen saver poses show
      // the same page with no block.
      if (pose.Name == "general-screensaver-policy") state.ScreenSaverBlocked = "policy";
      // Only "desktop-live-software" reports a live-scene trouble value. The other live desktop
      // poses differ from it only in the scene and the always-on flag chosen in Set.
      if (pose.Name == "desktop-live-software") state.LiveTrouble = "software";
      // App.Pose and PosedDark are both set before the MiniShell is constructed. Moving them after
      // construction would change what the shell can read while it is being built.
      App.Pose(state);
      MiniShell.PosedDark = pose.Dark;
      // A new shell is created for every pose and unhooked after its save, so no page, spot,
      // search or tour state carries over between screenshots.
      MiniShell shell = new();
      // The window size defaults to 620 by 540 when Width or Height is missing. For example,
      // "wide-home" shows at 1280 by 800, and "small-440" shows at 440 by 540. The backdrop gray
      // is 0.16 for dark poses and 0.95 for light ones.
      await stage.Show(shell, pose.Width ?? 620, pose.Height ?? 540, Look.Brush(Look.Gray(pose.Dark ? 0.16 : 0.95)));
      // Spot is null for many poses. Those open the page without targeting any named section.
      shell.Pose(pose.Page, pose.Spot);
      // The overlays open in a fixed order: live picker, then search, then tour, then sound peaks.
      // Each waits on its own fixed delay rather than on any completion signal, so a pose using
      // several of them waits for the sum.
      if (pose.LivePick)
      {
        await Task.Delay(300);
        // Only poses flagged LivePick reach this point. All of them are on the Lyrics page, with a
        // live backdrop already chosen in Set.
        shell.PoseLivePicker();
      }
      if (pose.Search is { } typed)
      {
        // Search uses a shorter 200 ms pause than the other overlays.
        await Task.Delay(200);
        // Open decides whether the typed query is also opened, as in "search-open-card-glass", or
        // only shown, as in "search-none".
        shell.PoseSearch(typed, pose.Open);
      }
      // Tour poses open their tour step; their shots are saved at 1.4x.
      if (pose.Step is { } step)
      {
        // The test is on null, not zero, so "tour-0-light" with Step 0 still opens step 0 and is
        // saved at the tour scale.
        await Task.Delay(300);
        shell.PoseTour(step, true);
      }
      // This applies to every Sound page pose, including "tour-9". That pose waits 300 ms for its
      // tour step and another 300 ms before the peaks are posed.
      if (pose.Page == Page.Sound)
      {
        await Task.Delay(300);
        // Peaks go through App rather than the shell and are posed after the page is open.
        App.PosePeaks(PosedPeaks);
      }
      // The output scale is 1.4 for any pose with a Step and 0.8 for the rest. For example,
      // "tour-2" saves at 1.4 and "search" saves at 0.8, each to folder/miniapp-{Name}.png.
      await stage.Save(System.IO.Path.Combine(folder, $"miniapp-{pose.Name}.png"), pose.Step is not null ? 1.4 : 0.8);
      // Unhooking follows the save, so the image is taken while the shell is still attached.
      shell.Unhook();
    }
    // Both statics are cleared only once every selected pose has rendered, so code running after
    // this method does not inherit the last pose's theme or conflict list.
    MiniShell.PosedDark = null;
    MiniShell.PosedConflicts = null;
  }
}
