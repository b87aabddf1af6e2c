using Needle.Settings;
using System.Text.Json.Serialization;

namespace Needle.Ipc;

[JsonSerializable(typeof(UiMessage))]
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
internal sealed partial class UiJson : JsonSerializerContext;
