using System.Text.Json;
using System.Text.Json.Serialization;
using Needle.Media;
using Needle.Ipc;

namespace Needle.Ipc;

/// <summary>
/// Source-generated, reflection-free JSON used for the NDJSON UI protocol.
/// </summary>
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(UiMessage))]
internal sealed partial class UiJson : JsonSerializerContext;
