namespace Needle.Settings;

using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;

[JsonSourceGenerationOptionsAttribute(WriteIndented = true)]
[JsonSerializableAttribute(typeof(global::Needle.Settings.NeedleSettings))]
internal sealed partial class SettingsJson : JsonSerializerContext, IJsonTypeInfoResolver
{
}
