using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Needle.Audio;
using Needle.Displays;
using Needle.Settings;
using Needle.Wallpapers;

namespace Needle.Ipc;

/// The wire format between the core and the app: one JSON object per line.
public sealed class UiMessage
{
    /// <summary>
    /// "command" for asks; answers use the message name, as Previews.Answer does.
    /// </summary>
    [JsonPropertyName("type")] public string Type { get; set; } = "";

    [JsonPropertyName("name")] public string? Name { get; set; }

    [JsonPropertyName("arg")] public double? Arg { get; set; }

    [JsonPropertyName("text")] public string? Text { get; set; }

    [JsonPropertyName("anchor")] public int[]? Anchor { get; set; }

    [JsonPropertyName("settings")] public NeedleSettings? Settings { get; set; }

    [JsonPropertyName("track")] public TrackState? Track { get; set; }

    /// Whether the music part is shown. Null from a peer that did not send it, in which case MusicIn
    /// goes by whether a track is there.
    [JsonPropertyName("islandMusic")] public bool? IslandMusic { get; set; }

    /// Album art.
    [JsonPropertyName("artwork")] public byte[]? Artwork { get; set; }

    [JsonPropertyName("tint")] public uint? Tint { get; set; }

    /// Where the update check stands.
    [JsonPropertyName("update")] public UpdateState? Update { get; set; }

    [JsonPropertyName("glowDeaf")] public bool? GlowDeaf { get; set; }

    [JsonPropertyName("licence")] public LicenceState? Licence { get; set; }

    /// When the sale ends, in Unix milliseconds.
    [JsonPropertyName("saleEndsMs")] public long? SaleEndsMs { get; set; }

    [JsonPropertyName("notifications")] public string? Notifications { get; set; }

    [JsonPropertyName("notificationsBanners")] public bool? NotificationsBanners { get; set; }

    [JsonPropertyName("hotkeysTaken")] public string[]? HotkeysTaken { get; set; }

    [JsonPropertyName("hotkeysTyping")] public Dictionary<string, string>? HotkeysTyping { get; set; }

    [JsonPropertyName("weather")] public string? Weather { get; set; }

    [JsonPropertyName("displays")] public List<DisplayInfo>? Displays { get; set; }

    [JsonPropertyName("screenSaverBlocked")] public string? ScreenSaverBlocked { get; set; }

    [JsonPropertyName("liveTrouble")] public string? LiveTrouble { get; set; }

    [JsonPropertyName("wallpaper")] public long? Wallpaper { get; set; }

    [JsonPropertyName("wallpaperSet")] public OwnWallpaperSet? WallpaperSet { get; set; }

    [JsonPropertyName("wallpaperTarget")] public string? WallpaperTarget { get; set; }

    [JsonPropertyName("ms")] public double? Ms { get; set; }

    /// A preview's answer, or its ask.
    [JsonPropertyName("preview")] public PreviewMessage? Preview { get; set; }

    [JsonPropertyName("login")] public bool? Login { get; set; }

    /// <summary>
    /// A number that counts up per message.
    /// </summary>
    [JsonPropertyName("seq")] public long? Seq { get; set; }

    [JsonPropertyName("mixer")] public MixerState? Mixer { get; set; }

    [JsonPropertyName("peaks")] public Dictionary<string, double>? Peaks { get; set; }

    [JsonPropertyName("target")] public string? Target { get; set; }

    /// Whether the music part is shown: IslandMusic when sent, otherwise whether a track is there.
    public static bool MusicIn(UiMessage state) => state.IslandMusic ?? state.Track != null;

    /// <summary>
    /// Goes through the generated UiJson context rather than reflection.
    /// </summary>
    public string ToLine() => JsonSerializer.Serialize(this, UiJson.Default.UiMessage);

    public static UiMessage? FromLine(string line)
    {
        // Bad JSON gives null rather than throwing, so one bad line does not stop the reader.
        // Other exceptions still escape.
        try { return JsonSerializer.Deserialize(line, UiJson.Default.UiMessage); }
        catch (JsonException) { return null; }
    }
}
