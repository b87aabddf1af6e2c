using System.Text.Json;
using System.Text.Json.Serialization;

namespace Needle.Settings;

// One place for settings so the file always uses the same naming.
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(NeedleSettings))]
// Our own settings types must be listed here too. WhenWritingNull keeps a fresh
// install's settings.json free of nulls (dates and player positions stay absent).
[JsonSerializable(typeof(Taskbar.TaskbarSettings))]
[JsonSerializable(typeof(IslandTaskItem))]
[JsonSerializable(typeof(List<IslandTaskItem>))]
public partial class SettingsJson : JsonSerializerContext;

// Everything you can change, in one object.
public sealed class NeedleSettings
{
    // Marks a file that has already had weather turned on once, so the
    // upgrade runs a single time and turning it off is remembered after that.
    public const string WeatherOnKey = "weatherOnByDefault";

    // Island size on a slider: 85% to 120%.
    public const double IslandScaleMin = 0.85;
    /// <summary>
    /// These limits only hold through IslandScaleClamped. IslandScale itself can hold anything that
    /// is in the file.
    /// </summary>
    public const double IslandScaleMax = 1.2;

    // The mixer chords that came with an install: Win, then Win with
    // Ctrl, then where it first shipped.
    public static readonly string[] MixerHotkeyDefaults =
        ["Win+Alt+M", "Win+Ctrl+Alt+M", "Ctrl+Alt+M"];

    /// <summary>
    /// Must stay equal to MixerHotkey's default and to the first entry of MixerHotkeyDefaults.
    /// </summary>
    public const string DefaultMixerHotkey = "Win+Alt+M";
    public const string OldMixerHotkey = "Ctrl+Alt+M";
    public const string SpareMixerHotkey = "Win+Ctrl+Alt+M";

    // Which trial offers have been shown: the trial's end key and how many.
    public const string TrialOffersKey = "trialOffers";

    // Which sale slots have been shown: the sale's id and how many.
    public const string SaleShownKey = "saleShown";

    /// <summary>
    /// Reads the sale slot count, which is stored as one string "id:count" under SaleShownKey. The
    /// id is taken up to the last colon, so an id that has colons in it still matches. For example,
    /// "spring:2" gives 2 for "spring" and 0 for any other id.
    /// </summary>
    public int SaleSlotsShownFor(string id)
    {
        // TryGetValue needs a local it can write to. Setting it to default keeps the value-kind
        // check well defined when Other is null or the key is missing.
        JsonElement element = default;
        // A missing dictionary, a missing key, or a value that is not a string all count as
        // nothing shown, so the result is 0.
        if (Other?.TryGetValue(SaleShownKey, out element) != true
            || element.ValueKind != JsonValueKind.String)
            return 0;

        string text = element.GetString() ?? "";
        int colon = text.LastIndexOf(':');
        // colon > 0 turns away an empty id. A count that is not an integer, or a text with no
        // colon at all, also gives 0.
        return colon > 0 && text[..colon] == id
            && int.TryParse(text[(colon + 1)..], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int shown)
            ? shown
            : 0;
    }

    /// <summary>
    /// Holds only one sale at a time. Writing a new id replaces the count kept for the old one.
    /// </summary>
    public void SetSaleSlotsShown(string id, int shown)
    {
        Other ??= new Dictionary<string, JsonElement>();
        // The id is JSON-escaped before it is wrapped in quotes. An id with a quote or backslash
        // in it would otherwise make the literal that gets parsed invalid.
        string encoded = JsonEncodedText.Encode(string.Create(
            System.Globalization.CultureInfo.InvariantCulture, $"{id}:{shown}")).ToString();
        using var value = JsonDocument.Parse($"\"{encoded}\"");
        // Clone is required because the document is disposed at the end of this method, and an
        // element that is not cloned would point into freed memory.
        Other[SaleShownKey] = value.RootElement.Clone();
    }

    [JsonPropertyName("desktopClock")]
    public bool DesktopClock { get; set; }

    [JsonPropertyName("desktopClockTransparent")]
    public bool DesktopClockTransparent { get; set; }

    // Where the clock lives, named the way every other monitor setting on
    // the page is: "primary" for the taskbar's screen. Settings that
    // predate this take the desktop's monitor on the first load.
    [JsonPropertyName("desktopClockMonitor")]
    public string? DesktopClockMonitor { get; set; }

    /// <summary>
    /// Empty counts the same as missing. The clock follows the desktop's monitor, or falls back to
    /// "primary" when that is empty too.
    /// </summary>
    private void UpgradeClockMonitor()
    {
        if (DesktopClockMonitor is not { Length: > 0 })
            DesktopClockMonitor = DesktopMonitor is { Length: > 0 } ? DesktopMonitor : "primary";
    }



    /// <summary>
    /// Returns true when any old clock key was taken out, so the caller knows the file should be
    /// saved again.
    /// </summary>
    private bool UpgradeClockKeys()
    {
        if (Other is null) return false;
        bool changed = false;
        if (Other.Remove("desktopClockStyle", out JsonElement style))
        {
            // Only the old "playing" style has a counterpart, which is the cover colour. Any other
            // style value is just dropped.
            if (style.ValueKind == JsonValueKind.String && style.GetString() == "playing")
                DesktopClockColor = "cover";
            changed = true;
        }
        changed |= Other.Remove("desktopClockSeconds");
        changed |= Other.Remove("desktopClockBeat");
        changed |= UpgradeClockPlace();
        return changed;
    }

    // The clock's old place keys held x/y points. A point whose height is
    // a real number names the nearest named position, written to the
    // single position key the page uses now.
    private bool UpgradeClockPlace()
    {
        // Both keys are removed before anything is read from them, so a file with a bad point
        // still loses them. When a key is absent, the out element is default (Undefined), and
        // Height gives null for it.
        bool old = Other!.Remove("desktopClockPlace", out JsonElement place);
        bool newOnes = Other.Remove("desktopClockPlaces", out JsonElement places);

        // Gives the y of an [x, y] pair only when y is a finite number. Anything else, including
        // NaN or an overflowing number, gives null.
        static double? Height(JsonElement xy) =>
            xy.ValueKind == JsonValueKind.Array
            && xy.GetArrayLength() == 2
            && xy[1].ValueKind == JsonValueKind.Number
            && xy[1].TryGetDouble(out double y)
            && double.IsFinite(y)
                ? y
                : null;

        // The single old key wins. Otherwise the first usable point from the per-screen map is
        // used, in the file's own order.
        double? y = Height(place);
        if (y is null && places.ValueKind == JsonValueKind.Object)
            foreach (JsonProperty one in places.EnumerateObject())
                if (Height(one.Value) is double value) { y = value; break; }

        // With no usable height, the current position stays as it is. The keys are still reported
        // as removed.
        if (y is double height)
            DesktopClockPosition = Desktop.ClockPositions.Key(
                Desktop.ClockPositions.Nearest(height));
        return old || newOnes;
    }

    // Always on; it has no switch and is never saved.
    [JsonIgnore]
    public bool HeadphonesMoment { get => true; }

    [JsonPropertyName("beatGlow")]
    public bool BeatGlow { get; set; }

    [JsonPropertyName("glowOwnColors")]
    public bool GlowOwnColors { get; set; }

    [JsonPropertyName("desktopTurntable")]
    public bool DesktopTurntable { get; set; }

    [JsonPropertyName("islandBig")]
    public bool IslandBig { get; set; }

    // Never trust a hand-edited file to be numeric, let alone in
    // range: NaN slips past Math.Clamp into a zero-size window, and a
    // zero scale strands you with the island nowhere to click.
    // Everything that uses the value reads this instead.
    [JsonIgnore]
    public double IslandScaleClamped =>
        double.IsFinite(IslandScale)
            ? Math.Clamp(IslandScale, IslandScaleMin, IslandScaleMax)
            : 1.0;

    [JsonPropertyName("lyricsOpenOnLock")]
    public bool LyricsOpenOnLock { get; set; }

    [JsonPropertyName("lyricsCoverInWords")]
    public bool LyricsCoverInWords { get; set; }

    [JsonPropertyName("hideSystemVolume")]
    public bool HideSystemVolume { get; set; }

    [JsonPropertyName("discordStatus")]
    public bool DiscordStatus { get; set; }

    // Window alerts in the island. Off by default.
    [JsonPropertyName("islandNotifications")]
    public bool IslandNotifications { get; set; }

    [JsonPropertyName("lockClockGlass")]
    public bool LockClockGlass { get; set; }

    // The lock screen's hints, once seen.
    [JsonPropertyName("lockCoverHintSeen")]
    public bool LockCoverHintSeen { get; set; }

    [JsonPropertyName("lockLyricsHintSeen")]
    public bool LockLyricsHintSeen { get; set; }

    [JsonPropertyName("needleLockIdle")]
    public int NeedleLockIdle { get; set; }

    [JsonPropertyName("lockScreenCover")]
    public bool LockScreenCover { get; set; }

    // key → JsonElement for every setting not listed above: a file
    // from any version, or a hand edit. Carried forward rather than
    // deleted; a few bookkeeping keys also live here.
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Other { get; set; }

    /// <summary>
    /// Runs after every load, and on a fresh or broken file too. The return value says whether a
    /// saved setting changed. The weather marker and UpgradeDesktopPlaces change values without
    /// setting this flag.
    /// </summary>
    public bool UpgradeOldKeys()
    {
        UpgradeClockMonitor();
        bool changed = false;
        // Other is created here so the weather marker has somewhere to live on a file that has no
        // unknown keys.
        Other ??= new Dictionary<string, JsonElement>();

        if (!Other.ContainsKey(WeatherOnKey))
        {
            // Weather is turned on once; the marker keeps it from
            // happening again.
            Other[WeatherOnKey] = JsonDocument.Parse("true").RootElement.Clone();
            // Turns both weather switches on only the first time. After that the marker is
            // present, so a user's choice to turn them off is not overruled.
            if (!Weather || !IdleWeather)
            {
                Weather = true;
                IdleWeather = true;
                changed = true;
            }
        }
        // Island volume's old key was "sideVolume": on meant always show.
        // A key nothing listens to is no longer written at all.
        if (Other.Remove("sideVolume", out JsonElement side))
        {
            // Only a true value carries over. A false "sideVolume" leaves Levels at its current
            // value.
            if (side.ValueKind == JsonValueKind.True) Levels = true;
            changed = true;
        }
        changed |= Other.Remove("sideVolumeMonitor");
        // The window alerts' app list is no longer read.
        changed |= Other.Remove("islandNotificationApps");
        changed |= UpgradeClockKeys();
        UpgradeDesktopPlaces();
        return changed;
    }

    // Where the clock and clock-player sit. A file saved before these
    // keys gets the places worked out for it on load.
    [JsonPropertyName("desktopClockX")]
    public double? DesktopClockX { get; set; }

    [JsonPropertyName("desktopClockY")]
    public double? DesktopClockY { get; set; }

    [JsonPropertyName("desktopPlayerX")]
    public double? DesktopPlayerX { get; set; }

    [JsonPropertyName("desktopPlayerY")]
    public double? DesktopPlayerY { get; set; }

    /// <summary>
    /// Fills in only what is missing, so places the user has already set are never moved. It must
    /// run after the clock keys are upgraded, because the places are worked out from the current
    /// settings.
    /// </summary>
    private void UpgradeDesktopPlaces()
    {
        if (DesktopClockX is null || DesktopClockY is null)
        {
            Desktop.ClockPlace clock = Desktop.DesktopPlaces.Clock(this);
            DesktopClockX = clock.X;
            DesktopClockY = clock.Y;
        }

        if (!Desktop.DesktopPlaces.HasOwnPlace(this))
        {
            DesktopPlayerUnderClock = Desktop.DesktopPlaces.PlayerUnderClock(this);
            Desktop.ClockPlace player = Desktop.DesktopPlaces.Player(this);
            // When the player sits under the clock, its own coordinates are cleared.
            // WhenWritingNull then leaves them out of the file.
            if (DesktopPlayerUnderClock)
            {
                DesktopPlayerX = null;
                DesktopPlayerY = null;
            }
            else
            {
                DesktopPlayerX = player.X;
                DesktopPlayerY = player.Y;
            }
        }
    }

    [JsonPropertyName("liveAlways")]
    public bool LiveAlways { get; set; }

    // A live wallpaper's background when the lock opens over it.
    [JsonPropertyName("lockWallpaper")]
    public string? LockWallpaper { get; set; }

    [JsonPropertyName("desktopPlayer")]
    public bool DesktopPlayer { get; set; }

    [JsonPropertyName("desktopPlayerOpacity")]
    public double DesktopPlayerOpacity { get; set; }

    [JsonPropertyName("desktopPlayerMonitor")]
    public string? DesktopPlayerMonitor { get; set; }

    // The wallpaper drifts against the cursor.
    [JsonPropertyName("wallpaperParallax")]
    public bool WallpaperParallax { get; set; }

    [JsonPropertyName("wallpaperWeather")]
    public bool WallpaperWeather { get; set; }

    // One image across every screen instead of one each.
    [JsonPropertyName("wallpaperSpan")]
    public bool WallpaperSpan { get; set; }

    // Which screen the wallpaper effects go on: a screen's name, or "all".
    [JsonPropertyName("wallpaperFxMonitor")]
    public string? WallpaperFxMonitor { get; set; }

    // Key sounds. Off by default.
    [JsonPropertyName("keySounds")]
    public bool KeySounds { get; set; }

    // The speed tester: shown or not, and the best result.
    [JsonPropertyName("speedShown")]
    public bool SpeedShown { get; set; }

    [JsonPropertyName("speedBest")]
    public int SpeedBest { get; set; }

    [JsonPropertyName("buddyOrigin")]
    public double[]? BuddyOrigin { get; set; }

    // The screen saver, and after how many minutes it starts.
    [JsonPropertyName("screenSaver")]
    public bool ScreenSaver { get; set; }

    [JsonPropertyName("screenSaverMinutes")]
    public int ScreenSaverMinutes { get; set; }

    /// <summary>
    /// Same form as the sale count, "endKey:count". There must be exactly two parts, and the key
    /// must match numerically, so a different trial reads as 0.
    /// </summary>
    public int TrialOffersShownFor(long endKey)
    {
        JsonElement element = default;
        if (Other?.TryGetValue(TrialOffersKey, out element) != true
            || element.ValueKind != JsonValueKind.String)
            return 0;

        string[] parts = (element.GetString() ?? "").Split(':');
        return parts.Length == 2
            && long.TryParse(parts[0], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out long key)
            && key == endKey
            && int.TryParse(parts[1], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int shown)
            ? shown
            : 0;
    }

    public void SetTrialOffersShown(long endKey, int shown)
    {
        Other ??= new Dictionary<string, JsonElement>();
        // No escaping is needed here, because both values are numbers formatted with the invariant
        // culture and cannot hold quotes.
        using var value = JsonDocument.Parse(string.Create(
            System.Globalization.CultureInfo.InvariantCulture, $"\"{endKey}:{shown}\""));
        Other[TrialOffersKey] = value.RootElement.Clone();
    }

    // Clock: date and time are choices (both on is the clock).
    [JsonPropertyName("desktopClockDate")]
    public bool DesktopClockDate { get; set; } = true;

    [JsonPropertyName("desktopClockTime")]
    public bool DesktopClockTime { get; set; } = true;

    [JsonPropertyName("desktopClockColor")]
    public string DesktopClockColor { get; set; } = "white";

    [JsonPropertyName("desktopClockCustomColor")]
    public string DesktopClockCustomColor { get; set; } = "#FF8FB0";

    [JsonPropertyName("desktopClockSize")]
    public double DesktopClockSize { get; set; } = 1.0;

    [JsonPropertyName("desktopClockGlow")]
    public bool DesktopClockGlow { get; set; } = true;

    // The clock's spot on the screen DesktopClockMonitor names.
    [JsonPropertyName("desktopClockPosition")]
    public string DesktopClockPosition { get; set; } = "center";

    // On: locking shows the lock screen over the desktop. Off: your desktop stays and locks are Windows'.
    [JsonPropertyName("lockScreen")]
    public bool LockScreen { get; set; } = true;

    [JsonPropertyName("islandEnabled")]
    public bool Island { get; set; } = true;

    // Island volume: the levels line.
    [JsonPropertyName("levelsInIsland")]
    public bool Levels { get; set; } = true;

    [JsonPropertyName("focusInIsland")]
    public bool Focus { get; set; } = true;

    [JsonPropertyName("chargingInIsland")]
    public bool Charging { get; set; } = true;

    [JsonPropertyName("islandLook")]
    public string IslandLook { get; set; } = "black";

    [JsonPropertyName("islandShape")]
    public string IslandShape { get; set; } = "classic";

    // Pages the island offers: timer and notes, on or off.
    [JsonPropertyName("islandTimerPage")]
    public bool TimerPage { get; set; } = true;

    [JsonPropertyName("islandNotesPage")]
    public bool NotesPage { get; set; } = true;

    [JsonPropertyName("islandWeather")]
    public bool Weather { get; set; } = true;

    [JsonPropertyName("idleWeather")]
    public bool IdleWeather { get; set; } = true;

    [JsonPropertyName("glassTint")]
    public double GlassTint { get; set; } = 0.30;

    [JsonPropertyName("lockGlass")]
    public string LockGlass { get; set; } = "liquid";

    [JsonPropertyName("turningHeadphones")]
    public bool TurningHeadphones { get; set; } = true;

    [JsonPropertyName("lockRecord")]
    public bool LockRecord { get; set; } = true;

    [JsonPropertyName("lockSounds")]
    public bool LockSounds { get; set; } = true;

    [JsonPropertyName("unlockSound")]
    public bool UnlockSound { get; set; } = true;

    [JsonPropertyName("miniTheme")]
    public string MiniTheme { get; set; } = "album";

    [JsonPropertyName("browserVideos")]
    public bool BrowserVideos { get; set; } = true;

    // The ring around the screen's edge.
    [JsonPropertyName("beatGlowStyle")]
    public string BeatGlowStyle { get; set; } = "rim";

    [JsonPropertyName("glowThickness")]
    public double GlowThickness { get; set; } = 0.35;

    [JsonPropertyName("glowBrightness")]
    public double GlowBrightness { get; set; } = 0.60;

    [JsonPropertyName("glowMotion")]
    public string GlowMotion { get; set; } = "music";

    [JsonPropertyName("glowOnLock")]
    public bool GlowOnLock { get; set; } = true;

    // The ring's two colour picks.
    [JsonPropertyName("glowFirst")]
    public int GlowFirst { get; set; } = 6;

    [JsonPropertyName("glowSecond")]
    public int GlowSecond { get; set; } = 3;

    [JsonPropertyName("desktopStyle")]
    public string DesktopStyle { get; set; } = "turntable";

    [JsonPropertyName("islandBigVinyl")]
    public bool IslandBigVinyl { get; set; } = true;

    // Whole-island scale on settings' one slider. 1.0 is full size; see
    // IslandScaleClamped for why a raw read is never used directly.
    [JsonPropertyName("islandScale")]
    public double IslandScale { get; set; } = 1.0;

    [JsonPropertyName("islandWidget")]
    public string IslandWidget { get; set; } = "calendar";

    [JsonPropertyName("lyricsStyle")]
    public string LyricsStyle { get; set; } = "bigWords";

    [JsonPropertyName("lyricsBackdrop")]
    public string LyricsBackdrop { get; set; } = "black";

    [JsonPropertyName("lyricsLiveScene")]
    public string LyricsLiveScene { get; set; } = "wall";

    // The words' ink as an ARGB.
    [JsonPropertyName("lyricsInk")]
    public int LyricsInk { get; set; } = unchecked((int)0xFFFFFFFF);

    [JsonPropertyName("lyricsPictures")]
    public bool LyricsPictures { get; set; } = true;

    [JsonPropertyName("lyricsKeepScreenOn")]
    public bool LyricsKeepScreenOn { get; set; } = true;

    [JsonPropertyName("lyricsScatter")]
    public double LyricsScatter { get; set; } = 0.35;

    [JsonPropertyName("lyricsTilt")]
    public double LyricsTilt { get; set; } = 0.15;

    [JsonPropertyName("lyricsBulge")]
    public double LyricsBulge { get; set; } = 0.55;

    // Which screen wears the island. A name, never the index the screen
    // had when the box was ticked: monitors come and go by name here.
    [JsonPropertyName("islandMonitor")]
    public string IslandMonitor { get; set; } = "primary";

    // Hide the island only while a game or movie window covers a whole
    // screen. Off simply leaves it showing.
    [JsonPropertyName("hideInFullScreen")]
    public bool HideInFullScreen { get; set; } = true;

    [JsonPropertyName("islandNotificationText")]
    public bool IslandNotificationText { get; set; } = true;

    [JsonPropertyName("mixerHotkey")]
    public string MixerHotkey { get; set; } = "Win+Alt+M";

    [JsonPropertyName("taskbar")]
    public Taskbar.TaskbarSettings Taskbar { get; set; } = new();

    [JsonPropertyName("lockClockFont")]
    public string LockClockFont { get; set; } = "rounded";

    [JsonPropertyName("needleLockHotkey")]
    public string NeedleLockHotkey { get; set; } = "Ctrl+Alt+L";

    [JsonPropertyName("desktopPlayerUnderClock")]
    public bool DesktopPlayerUnderClock { get; set; } = true;

    [JsonPropertyName("desktopMonitor")]
    public string DesktopMonitor { get; set; } = "primary";

    // Where the beat ring runs. Defaults to "island".
    [JsonPropertyName("glowMonitor")]
    public string GlowMonitor { get; set; } = "island";

    [JsonPropertyName("islandCircle")]
    public string IslandCircle { get; set; } = "mirror";

    [JsonPropertyName("islandReadout")]
    public string IslandReadout { get; set; } = "cpu";

    // The live background's scene, how much it reacts, and how fast it moves.
    [JsonPropertyName("liveScene")]
    public string LiveScene { get; set; } = "wall";

    [JsonPropertyName("liveReaction")]
    public double LiveReaction { get; set; } = 1.0;

    [JsonPropertyName("liveSpeed")]
    public double LiveSpeed { get; set; } = 1.0;

    // The lock screen's clock size, its background, and the blur.
    [JsonPropertyName("lockClockSize")]
    public double LockClockSize { get; set; } = 1.0;

    [JsonPropertyName("lockBackground")]
    public string LockBackground { get; set; } = "cover";

    [JsonPropertyName("lockBlur")]
    public double LockBlur { get; set; } = 1.0;

    [JsonPropertyName("lockLiveScene")]
    public string LockLiveScene { get; set; } = "wall";

    [JsonPropertyName("lockPlayerOpacity")]
    public double LockPlayerOpacity { get; set; } = 1.0;

    [JsonPropertyName("lockPlayerSize")]
    public double LockPlayerSize { get; set; } = 1.0;

    // The clock-player's size, and where it sits.
    [JsonPropertyName("desktopPlayerSize")]
    public double DesktopPlayerSize { get; set; } = 1.0;

    [JsonPropertyName("desktopPlayerPosition")]
    public string DesktopPlayerPosition { get; set; } = "underClock";

    // How far the wallpaper drifts against the mouse.
    [JsonPropertyName("wallpaperParallaxAmount")]
    public double WallpaperParallaxAmount { get; set; } = 0.5;

    [JsonPropertyName("keyProfile")]
    public string KeyProfile { get; set; } = "thocky";

    // Settings: how loud each key is, and whether lifting the key
    // adds a release sound to each press.
    [JsonPropertyName("keyVolume")]
    public double KeyVolume { get; set; } = 0.6;

    [JsonPropertyName("keyRelease")]
    public bool KeyRelease { get; set; } = true;

    [JsonPropertyName("speedColor")]
    public string SpeedColor { get; set; } = "graphite";

    [JsonPropertyName("weatherCity")]
    public string WeatherCity { get; set; } = "";

    [JsonPropertyName("islandTimer")]
    public double IslandTimer { get; set; } = 300.0;

    [JsonPropertyName("islandNotes")]
    public string IslandNotes { get; set; } = "";

    [JsonPropertyName("islandTasks")]
    public List<IslandTaskItem> IslandTasks { get; set; } = [];

    [JsonPropertyName("timerSound")]
    public string TimerSound { get; set; } = "Alarm01";

    [JsonPropertyName("timerVolume")]
    public double TimerVolume { get; set; } = 0.8;

    // How much screen drawing to do.
    [JsonPropertyName("performance")]
    public string Performance { get; set; } = "best";

    [JsonPropertyName("screenSaverPassword")]
    public bool ScreenSaverPassword { get; set; } = true;
}
