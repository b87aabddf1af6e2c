using System.Text.Json.Serialization;

namespace Needle.Ipc;

/// <summary>
/// Carries both an ask and its answer; an answer has either Path or Problem set.
/// </summary>
public sealed class PreviewMessage
{
    /// Chosen by whoever asks, and echoed back untouched, so an answer that comes late is known and dropped.
    [JsonPropertyName("number")] public long Number { get; set; }

    /// <summary>
    /// One of Previews.Lock, Desktop or WallpaperFx.
    /// </summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";

    /// The sub-part; null for a whole appearance.
    [JsonPropertyName("part")] public string? Part { get; set; }

    [JsonPropertyName("width")] public int Width { get; set; }

    [JsonPropertyName("height")] public int Height { get; set; }

    /// The answer: where the rendered PNG is.
    [JsonPropertyName("path")] public string? Path { get; set; }

    /// Set instead of Path when the preview could not be rendered.
    [JsonPropertyName("problem")] public string? Problem { get; set; }
}
