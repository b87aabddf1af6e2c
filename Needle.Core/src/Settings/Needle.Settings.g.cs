using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Needle.Settings
{
    /// <summary>Source-generated System.Text.Json context for <see cref="global::Needle.Settings.NeedleSettings"/>.</summary>
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(WriteIndented = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Needle.Settings.NeedleSettings))]
    internal sealed partial class SettingsJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
    }
}
