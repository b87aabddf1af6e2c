namespace Needle.Settings;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
[global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented = true)]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Needle.Settings.NeedleSettings))]
internal sealed partial class SettingsJson : global::System.Text.Json.Serialization.JsonSerializerContext
{
}
