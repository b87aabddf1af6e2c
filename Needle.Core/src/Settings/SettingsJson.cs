/*
 * Describes to System.Text.Json how to create, fill and write the taskbar settings types, with
 * indented output. Each public metadata property resolves its type once through
 * Options.GetTypeInfo and keeps the result in a backing field. The Create_ methods build that
 * metadata in one of two ways: from a custom converter registered on the options, or from object
 * info that pairs a parameterless constructor with a property list and a direct write handler.
 * Reading goes through the property list's setters, while writing can go through the handler. A
 * property added to a type must therefore appear in both its property list and its handler, or
 * reading and writing will disagree.
 */
#pragma warning disable CS0162, CS0219, CS1591, CS8073, CS8601, CS8602, CS8604, CS8618, SYSLIB1100, SYSLIB1101
namespace Needle.Settings
{
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(WriteIndented=true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Needle.Settings.NeedleSettings))]
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    internal sealed partial class SettingsJson : JsonSerializerContext, IJsonTypeInfoResolver
    {

        /// <summary>
        /// The ??= caches the first resolved metadata, so later reads skip the options lookup and
        /// return the same instance.
        /// </summary>
        public JsonTypeInfo<global::Needle.Taskbar.TaskbarLookSetting> TaskbarLookSetting => _TaskbarLookSetting ??= (JsonTypeInfo<global::Needle.Taskbar.TaskbarLookSetting>)Options.GetTypeInfo(typeof(global::Needle.Taskbar.TaskbarLookSetting));

        private JsonTypeInfo<global::Needle.Taskbar.TaskbarLookSetting> Create_TaskbarLookSetting(JsonSerializerOptions options)
        {
            // When the options carry a custom converter for this type, that converter's metadata
            // wins and none of the object info below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Needle.Taskbar.TaskbarLookSetting>(options, out JsonTypeInfo<global::Needle.Taskbar.TaskbarLookSetting> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Needle.Taskbar.TaskbarLookSetting> objectInfo = new JsonObjectInfoValues<global::Needle.Taskbar.TaskbarLookSetting>
                {
                    // Reading creates an empty instance with the parameterless constructor and
                    // then assigns each JSON member through the setters from
                    // TaskbarLookSettingPropInit.
                    ObjectCreator = static () => new global::Needle.Taskbar.TaskbarLookSetting(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => TaskbarLookSettingPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Needle.Taskbar.TaskbarLookSetting).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = TaskbarLookSettingSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Needle.Taskbar.TaskbarLookSetting>(options, objectInfo);
                // A null here leaves number handling to whatever the options specify.
                jsonTypeInfo.NumberHandling = null;
            }

            // Both branches stamp this context as the source, so the metadata is tied back to this
            // resolver even when a custom converter supplied it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] TaskbarLookSettingPropInit(JsonSerializerOptions options)
        {
            // Three slots, in the order mode, color, enabled, which is also the order the write
            // handler uses.
            var properties = new JsonPropertyInfo[3];

            // The C# name Mode is matched to the JSON name mode. The setter's ! only silences the
            // compiler; it does not stop a null from being assigned.
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Needle.Taskbar.TaskbarLookSetting),
                Converter = null,
                Getter = static obj => ((global::Needle.Taskbar.TaskbarLookSetting)obj).Mode,
                Setter = static (obj, value) => ((global::Needle.Taskbar.TaskbarLookSetting)obj).Mode = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Mode",
                JsonPropertyName = "mode",
                AttributeProviderFactory = static () => typeof(global::Needle.Taskbar.TaskbarLookSetting).GetProperty("Mode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // Marking get and set as non-nullable lets the serializer reject a null Mode when the
            // options ask it to respect nullable annotations.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Needle.Taskbar.TaskbarLookSetting),
                Converter = null,
                Getter = static obj => ((global::Needle.Taskbar.TaskbarLookSetting)obj).Color,
                Setter = static (obj, value) => ((global::Needle.Taskbar.TaskbarLookSetting)obj).Color = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Color",
                JsonPropertyName = "color",
                AttributeProviderFactory = static () => typeof(global::Needle.Taskbar.TaskbarLookSetting).GetProperty("Color", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Color follows the same pattern as Mode and maps to the JSON name color.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Needle.Taskbar.TaskbarLookSetting),
                Converter = null,
                Getter = static obj => ((global::Needle.Taskbar.TaskbarLookSetting)obj).Enabled,
                Setter = static (obj, value) => ((global::Needle.Taskbar.TaskbarLookSetting)obj).Enabled = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Enabled",
                JsonPropertyName = "enabled",
                AttributeProviderFactory = static () => typeof(global::Needle.Taskbar.TaskbarLookSetting).GetProperty("Enabled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            // The bool entry sets no nullability flags, since a bool value can never be null.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);

            return properties;
        }

        /// <summary>
        /// Writes the object without consulting the property array, so its names must stay in line
        /// with TaskbarLookSettingPropInit. For example, a setting whose Enabled is true ends with
        /// "enabled": true just before the closing brace.
        /// </summary>
        private void TaskbarLookSettingSerializeHandler(Utf8JsonWriter writer, global::Needle.Taskbar.TaskbarLookSetting? value)
        {
            // A null setting becomes the JSON literal null rather than an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Property names come from precomputed encoded names, so they are not escaped again on
            // each write.
            writer.WriteString(PropName_mode, value.Mode);
            writer.WriteString(PropName_color, value.Color);
            writer.WriteBoolean(PropName_enabled, value.Enabled);
            writer.WriteEndObject();
        }
        /// <summary>
        /// Same cached lookup as TaskbarLookSetting, here for the outer taskbar settings type.
        /// </summary>
        public JsonTypeInfo<global::Needle.Taskbar.TaskbarSettings> TaskbarSettings => _TaskbarSettings ??= (JsonTypeInfo<global::Needle.Taskbar.TaskbarSettings>)Options.GetTypeInfo(typeof(global::Needle.Taskbar.TaskbarSettings));

        private JsonTypeInfo<global::Needle.Taskbar.TaskbarSettings> Create_TaskbarSettings(JsonSerializerOptions options)
        {
            // As for TaskbarLookSetting, a custom converter registered for TaskbarSettings takes
            // precedence over the object info.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Needle.Taskbar.TaskbarSettings>(options, out JsonTypeInfo<global::Needle.Taskbar.TaskbarSettings> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Needle.Taskbar.TaskbarSettings> objectInfo = new JsonObjectInfoValues<global::Needle.Taskbar.TaskbarSettings>
                {
                    // Reading TaskbarSettings also starts from its parameterless constructor and
                    // fills members through TaskbarSettingsPropInit.
                    ObjectCreator = static () => new global::Needle.Taskbar.TaskbarSettings(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => TaskbarSettingsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Needle.Taskbar.TaskbarSettings).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = TaskbarSettingsSerializeHandler
                };

                // Number handling is again left to the options, and the resolver is stamped
                // afterwards on both branches.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Needle.Taskbar.TaskbarSettings>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
