/*
 * Builds a text key for one settings-window section. The settings are serialised to JSON, and the
 * name=value pairs of the matching properties are joined in serializer order. Equal keys mean the
 * section's thumbnail can be reused.
 */
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Text.Json;
namespace Needle.Settings;
/// <summary>
/// 设置窗口各块的签名 —— 拿来判断缩略图能不能复用。
///
/// 一块的签名由名字以它那几个前缀开头的设置字段（及其值）拼成，
/// 列在 <see cref="Ignored"/> 里的字段不算。
/// </summary>
public static class PreviewSignature
{
    // 块 → 它所认的字段名前缀
    static readonly Dictionary<string, string[]> Starts = new()
    {
        ["lock"] = ["lock", "desktopStyle", "desktopTurntable", "liveScene"],
        ["desktop"] = ["desktopClock", "desktopPlayer", "desktopMonitor"],
        ["wallpaperFx"] = ["wallpaper", "weather"],
    };

    // 这些字段改了签名不动
    static readonly HashSet<string> Ignored = ["lockSounds", "lockCoverHintSeen", "lockLyricsHintSeen", "lockScreenCover", "weatherCity"];

    public static string Of(NeedleSettings s, string kind)
    {
        // Unknown section names return an empty string, so all unknown names compare equal.
        if (!Starts.TryGetValue(kind, out string[]? starts)) return "";
        // Each value's raw JSON text is used, so nested objects and arrays count in full.
        var json = JsonSerializer.SerializeToElement(s, SettingsJson.Default.NeedleSettings);
        var key = new StringBuilder();
        // Prefix matching is ordinal, so "weather" would also take in weatherCity if the ignore
        // list did not remove it.
        foreach (JsonProperty p in json.EnumerateObject())
            if (!Ignored.Contains(p.Name)
                && starts.Any(x => p.Name.StartsWith(x, System.StringComparison.Ordinal)))
                key.Append(p.Name).Append('=').Append(p.Value.GetRawText()).Append(';');
        return key.ToString();
    }
}
