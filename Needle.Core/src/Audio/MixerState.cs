using System.Text.Json.Serialization;
namespace Needle.Audio;
/// <summary>
/// The whole mixer as the panel reads it: what is playing, where, and how loud.
/// </summary>
public sealed record MixerState(
	[property: JsonPropertyName("outputs")] IReadOnlyList<OutputDevice> Outputs,
	[property: JsonPropertyName("default")] string DefaultId,
	[property: JsonPropertyName("volume")] double Volume,
	[property: JsonPropertyName("muted")] bool Muted,
	[property: JsonPropertyName("apps")] IReadOnlyList<AppAudio> Apps,
	[property: JsonPropertyName("perAppOutput")] bool PerAppOutput,
	[property: JsonPropertyName("brightness")] double? Brightness);
