using System.Text.Json;
using System.Text.Json.Serialization;

namespace Needle.Ipc;

/// <summary>
/// NDJSON over a named pipe. A message is one JSON object per line — no
/// length framing: the line itself is the frame. Built on System.Text.Json
/// only (this is the IPC type vocabulary; there is no third-party dependency).
/// </summary>
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(UiMessage))]
internal sealed partial class UiJson : JsonSerializerContext
{
}
