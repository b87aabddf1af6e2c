using System.Text.Json.Serialization;

namespace Needle.Lyrics
{
    /// <summary>
    /// Source-generated, AOT-safe cache json context for persistent lyrics cache entries.
    /// </summary>
    [JsonSerializable(typeof(LyricsCache.Entry))]
    internal sealed partial class CacheJson : JsonSerializerContext
    {
    }
}
