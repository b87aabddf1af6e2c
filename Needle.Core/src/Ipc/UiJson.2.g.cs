#nullable enable
#pragma warning disable CS0219 // Variable is assigned but its value is never used
#pragma warning disable CS8601 // Possible null reference assignment
#pragma warning disable CS8603 // Possible null reference return
#pragma warning disable CS8604 // Possible null reference argument
#pragma warning disable CS8605 // Unboxing a possibly null value
#pragma warning disable CS8606 // Possible null reference assignment to iteration variable
#pragma warning disable CS8618 // Non-nullable field/property/member must contain a non-null value when exiting constructor
#pragma warning disable CS8619 // Nullability of value types doesn't match target type
#pragma warning disable CS8620 // Argument cannot be used for parameter due to differences in the nullability of reference types

namespace Needle.Ipc
{
    internal sealed partial class UiJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// The associated <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for <see cref="global::Needle.Taskbar.TaskbarLookSetting"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Needle.Taskbar.TaskbarLookSetting> TaskbarLookSetting
        {
            get => _TaskbarLookSetting ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Needle.Taskbar.TaskbarLookSetting>)Options.GetTypeInfo(typeof(global::Needle.Taskbar.TaskbarLookSetting));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Needle.Taskbar.TaskbarLookSetting> Create_TaskbarLookSetting(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Needle.Taskbar.TaskbarLookSetting>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Needle.Taskbar.TaskbarLookSetting> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Needle.Taskbar.TaskbarLookSetting> objectInfo = new()
                {
                    ObjectCreator = static () => new global::Needle.Taskbar.TaskbarLookSetting(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => TaskbarLookSettingPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Needle.Taskbar.TaskbarLookSetting).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = TaskbarLookSettingSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Needle.Taskbar.TaskbarLookSetting>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TaskbarLookSettingPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>()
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
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Mode",
                JsonPropertyName = "mode",
                AttributeProviderFactory = static () => typeof(global::Needle.Taskbar.TaskbarLookSetting).GetProperty("Mode", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>()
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
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Color",
                JsonPropertyName = "color",
                AttributeProviderFactory = static () => typeof(global::Needle.Taskbar.TaskbarLookSetting).GetProperty("Color", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>()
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
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Enabled",
                JsonPropertyName = "enabled",
                AttributeProviderFactory = static () => typeof(global::Needle.Taskbar.TaskbarLookSetting).GetProperty("Enabled", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(bool), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);
            return properties;

        }

        /// <summary>
        /// Serialization handler for type <see cref="global::Needle.Taskbar.TaskbarLookSetting"/>.
        /// </summary>
        /// <param name="writer">The <see cref="global::System.Text.Json.Utf8JsonWriter"/> to perform the serialization with.</param>
        /// <param name="value">The <see cref="global::Needle.Taskbar.TaskbarLookSetting"/> value to be serialized.</param>
        private void TaskbarLookSettingSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Needle.Taskbar.TaskbarLookSetting? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }


            writer.WriteStartObject();
            string? valueMode = value.Mode;
            if (valueMode != null)
            {
                writer.WriteString(PropName_mode, valueMode);
            }
            string? valueColor = value.Color;
            if (valueColor != null)
            {
                writer.WriteString(PropName_color, valueColor);
            }

            writer.WriteBoolean(PropName_enabled, value.Enabled);
            writer.WriteEndObject();
        }
        
        /// <summary>
        /// The associated <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for <see cref="global::Needle.Taskbar.TaskbarSettings"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Needle.Taskbar.TaskbarSettings> TaskbarSettings
        {
            get => _TaskbarSettings ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Needle.Taskbar.TaskbarSettings>)Options.GetTypeInfo(typeof(global::Needle.Taskbar.TaskbarSettings));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Needle.Taskbar.TaskbarSettings> Create_TaskbarSettings(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Needle.Taskbar.TaskbarSettings>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Needle.Taskbar.TaskbarSettings> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Needle.Taskbar.TaskbarSettings> objectInfo = new()
                {
                    ObjectCreator = static () => new global::Needle.Taskbar.TaskbarSettings(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => TaskbarSettingsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Needle.Taskbar.TaskbarSettings).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = TaskbarSettingsSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Needle.Taskbar.TaskbarSettings>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
