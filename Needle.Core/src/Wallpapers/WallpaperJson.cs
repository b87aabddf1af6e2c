using System.Text.Json.Serialization;

namespace Needle.Wallpapers;

[JsonSerializable(typeof(WallpaperCatalog))]
internal sealed partial class WallpaperJson : JsonSerializerContext;
