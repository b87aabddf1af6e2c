using System.Text.Json.Serialization;

namespace Needle.Wallpapers;

[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(SpanPictures))]
internal sealed partial class SpanJson : JsonSerializerContext;
