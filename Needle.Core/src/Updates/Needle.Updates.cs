using System.Text.Json.Serialization;

namespace Needle.Updates {
    [JsonSerializable(typeof(NeedleRelease))]
    internal sealed partial class ReleaseJson : JsonSerializerContext {
    }
}
