using System.Text.Json.Serialization;

namespace Needle.Ipc;

[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(UiMessage))]
internal sealed partial class UiJson : JsonSerializerContext
{
}
