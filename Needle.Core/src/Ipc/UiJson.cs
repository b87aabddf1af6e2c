using System.Text.Json.Serialization;

namespace Needle.Ipc;

/// <summary>
/// The single source-generated context for the Needle IPC wire format.
/// </summary>
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(UiMessage))]
sealed partial class UiJson : JsonSerializerContext;
