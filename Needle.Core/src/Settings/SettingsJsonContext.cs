using System.Text.Json.Serialization;

namespace Needle.Settings
{
    // Source-generated metadata for reading and writing settings.json.
    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(NeedleSettings))]
    internal sealed partial class SettingsJson : JsonSerializerContext;
}
