using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
namespace Needle.Settings;
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(NeedleSettings))]
internal sealed partial class SettingsJson : JsonSerializerContext;
