using System.Text.Json;
using System.Text.Json.Serialization;
using Needle.Audio;
using Needle.Displays;
using Needle.Ipc;

namespace Needle.Ipc;

[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(UiMessage))]
internal sealed partial class UiJson : JsonSerializerContext;
