using System.Text.Json.Serialization;

namespace Needle.Audio;

/// <summary>One application's audio session as the mixer shows it: its level, whether it is muted,
/// the output it is routed to (null: the default) and whether it is playing now.</summary>
public sealed record AppAudio(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("icon")] string? IconPath,
    [property: JsonPropertyName("volume")] double Volume,
    [property: JsonPropertyName("muted")] bool Muted,
    [property: JsonPropertyName("output")] string? OutputId = null,
    [property: JsonPropertyName("active")] bool Active = true);

/// <summary>One audio endpoint the sound can go to.</summary>
public sealed record OutputDevice(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("kind")] OutputKind Kind);
