#pragma warning disable CS0162 // Unreachable code detected
#pragma warning disable CS0219 // Variable is assigned but its value is never used
#pragma warning disable CS8625 // Cannot convert null literal to non-nullable reference type.

namespace Needle.Ipc
{
    internal sealed partial class UiJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns the property table the library uses for TaskbarSettings when it reads or writes
        /// through metadata rather than through the direct writer further down. Each entry fills a
        /// JsonPropertyInfoValues&lt;T&gt; for the property's type and passes it with the options
        /// to CreatePropertyInfo, so each property's converter comes from these options. The slot
        /// order is the order in which the properties are listed to the library.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TaskbarSettingsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // There are twelve slots, one for each entry filled below (indexes 0 to 11). Adding or
            // removing a property means changing this size and every later index; otherwise the
            // array keeps a null slot, or an assignment throws IndexOutOfRangeException.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[12];
            // Enabled is a bool, so its entry needs no nullability flags afterwards; its JSON key
            // is "enabled".
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                // These flags describe a public, non-virtual property. That matches how the getter
                // and setter lambdas reach it: by a direct cast of the boxed object to
                // TaskbarSettings.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Needle.Taskbar.TaskbarSettings),
                Converter = null,
                Getter = static obj => ((global::Needle.Taskbar.TaskbarSettings)obj).Enabled,
                Setter = static (obj, value) => ((global::Needle.Taskbar.TaskbarSettings)obj).Enabled = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Enabled",
                JsonPropertyName = "enabled",
                AttributeProviderFactory = static () => typeof(global::Needle.Taskbar.TaskbarSettings).GetProperty("Enabled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            // CreatePropertyInfo combines the filled values with the options into the entry stored
            // in slot 0.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Mode is a string property with key "mode". Unlike the bool entries, it is followed
            // by nullability flags.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Needle.Taskbar.TaskbarSettings),
                Converter = null,
                Getter = static obj => ((global::Needle.Taskbar.TaskbarSettings)obj).Mode,
                Setter = static (obj, value) => ((global::Needle.Taskbar.TaskbarSettings)obj).Mode = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Mode",
                JsonPropertyName = "mode",
                AttributeProviderFactory = static () => typeof(global::Needle.Taskbar.TaskbarSettings).GetProperty("Mode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Setting IsGetNullable and IsSetNullable to false marks Mode as non-nullable. When
            // the options enable RespectNullableAnnotations, writing a null Mode or reading a JSON
            // null into it throws instead of passing null through. Without that option, these
            // flags change nothing.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            // Color follows the same rules as Mode: a string with key "color", marked non-nullable
            // for both reading and writing.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Needle.Taskbar.TaskbarSettings),
                Converter = null,
                Getter = static obj => ((global::Needle.Taskbar.TaskbarSettings)obj).Color,
                Setter = static (obj, value) => ((global::Needle.Taskbar.TaskbarSettings)obj).Color = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Color",
                JsonPropertyName = "color",
                AttributeProviderFactory = static () => typeof(global::Needle.Taskbar.TaskbarSettings).GetProperty("Color", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            // HideLine is a bool with key "hideLine". It is a separate entry from Hide, so the two
            // keys must both be kept distinct.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Needle.Taskbar.TaskbarSettings),
                Converter = null,
                Getter = static obj => ((global::Needle.Taskbar.TaskbarSettings)obj).HideLine,
                Setter = static (obj, value) => ((global::Needle.Taskbar.TaskbarSettings)obj).HideLine = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "HideLine",
                JsonPropertyName = "hideLine",
                AttributeProviderFactory = static () => typeof(global::Needle.Taskbar.TaskbarSettings).GetProperty("HideLine", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            // Hide is a bool with key "hide". Because it is a value type, like Enabled, it gets no
            // nullability flags.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Needle.Taskbar.TaskbarSettings),
                Converter = null,
                Getter = static obj => ((global::Needle.Taskbar.TaskbarSettings)obj).Hide,
                Setter = static (obj, value) => ((global::Needle.Taskbar.TaskbarSettings)obj).Hide = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Hide",
                JsonPropertyName = "hide",
                AttributeProviderFactory = static () => typeof(global::Needle.Taskbar.TaskbarSettings).GetProperty("Hide", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            // AllowWithMods is a bool with key "allowWithMods", the last of the four bool entries.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Needle.Taskbar.TaskbarSettings),
                Converter = null,
                Getter = static obj => ((global::Needle.Taskbar.TaskbarSettings)obj).AllowWithMods,
                Setter = static (obj, value) => ((global::Needle.Taskbar.TaskbarSettings)obj).AllowWithMods = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "AllowWithMods",
                JsonPropertyName = "allowWithMods",
                AttributeProviderFactory = static () => typeof(global::Needle.Taskbar.TaskbarSettings).GetProperty("AllowWithMods", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
            // VisibleWindow is the first of five TaskbarLookSetting entries (slots 6 to 10).
            // Through this table they are read and written with whatever converter the options
            // give TaskbarLookSetting, while the direct writer below passes them to
            // TaskbarLookSettingSerializeHandler instead.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Needle.Taskbar.TaskbarLookSetting>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Needle.Taskbar.TaskbarSettings),
                Converter = null,
                Getter = static obj => ((global::Needle.Taskbar.TaskbarSettings)obj).VisibleWindow,
                Setter = static (obj, value) => ((global::Needle.Taskbar.TaskbarSettings)obj).VisibleWindow = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "VisibleWindow",
                JsonPropertyName = "visibleWindow",
                AttributeProviderFactory = static () => typeof(global::Needle.Taskbar.TaskbarSettings).GetProperty("VisibleWindow", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Needle.Taskbar.TaskbarLookSetting), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
            // As with the strings, a null VisibleWindow is rejected on write or read only when the
            // options respect nullable annotations.
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;
            // MaximisedWindow uses key "maximisedWindow", spelled with an s, so incoming JSON must
            // use that exact spelling to bind under case-sensitive matching.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Needle.Taskbar.TaskbarLookSetting>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Needle.Taskbar.TaskbarSettings),
                Converter = null,
                Getter = static obj => ((global::Needle.Taskbar.TaskbarSettings)obj).MaximisedWindow,
                Setter = static (obj, value) => ((global::Needle.Taskbar.TaskbarSettings)obj).MaximisedWindow = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "MaximisedWindow",
                JsonPropertyName = "maximisedWindow",
                AttributeProviderFactory = static () => typeof(global::Needle.Taskbar.TaskbarSettings).GetProperty("MaximisedWindow", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Needle.Taskbar.TaskbarLookSetting), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);
            properties[7].IsGetNullable = false;
            properties[7].IsSetNullable = false;
            // Start is a TaskbarLookSetting with key "start", under the same non-nullable rule.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Needle.Taskbar.TaskbarLookSetting>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Needle.Taskbar.TaskbarSettings),
                Converter = null,
                Getter = static obj => ((global::Needle.Taskbar.TaskbarSettings)obj).Start,
                Setter = static (obj, value) => ((global::Needle.Taskbar.TaskbarSettings)obj).Start = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Start",
                JsonPropertyName = "start",
                AttributeProviderFactory = static () => typeof(global::Needle.Taskbar.TaskbarSettings).GetProperty("Start", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Needle.Taskbar.TaskbarLookSetting), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);
            properties[8].IsGetNullable = false;
            properties[8].IsSetNullable = false;
            // Search is a TaskbarLookSetting with key "search", under the same non-nullable rule.
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Needle.Taskbar.TaskbarLookSetting>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Needle.Taskbar.TaskbarSettings),
                Converter = null,
                Getter = static obj => ((global::Needle.Taskbar.TaskbarSettings)obj).Search,
                Setter = static (obj, value) => ((global::Needle.Taskbar.TaskbarSettings)obj).Search = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Search",
                JsonPropertyName = "search",
                AttributeProviderFactory = static () => typeof(global::Needle.Taskbar.TaskbarSettings).GetProperty("Search", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Needle.Taskbar.TaskbarLookSetting), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);
            properties[9].IsGetNullable = false;
            properties[9].IsSetNullable = false;
            // TaskView is the last TaskbarLookSetting entry, with key "taskView".
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Needle.Taskbar.TaskbarLookSetting>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Needle.Taskbar.TaskbarSettings),
                Converter = null,
                Getter = static obj => ((global::Needle.Taskbar.TaskbarSettings)obj).TaskView,
                Setter = static (obj, value) => ((global::Needle.Taskbar.TaskbarSettings)obj).TaskView = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TaskView",
                JsonPropertyName = "taskView",
                AttributeProviderFactory = static () => typeof(global::Needle.Taskbar.TaskbarSettings).GetProperty("TaskView", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Needle.Taskbar.TaskbarLookSetting), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);
            properties[10].IsGetNullable = false;
            properties[10].IsSetNullable = false;
            // States is listed only so the library knows the member exists and always skips it.
            // IgnoreCondition.Always, with no getter, no setter and no JSON key, means its value
            // is never read or written. Its type is recorded here as object, so no other details
            // of the member are needed.
            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<object>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Needle.Taskbar.TaskbarSettings),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "States",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => null,
            };
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info11);
            properties[11].IsGetNullable = false;
            return properties;
        }

        /// <summary>
        /// Writes a TaskbarSettings directly to the writer without using the property table. It
        /// emits keys in the same order as TaskbarSettingsPropInit. The PropName_ fields hold those
        /// keys and must stay in step with the JsonPropertyName values above, or the two paths
        /// produce different JSON. States has no write step here, matching its always-ignored
        /// entry.
        /// </summary>
        private void TaskbarSettingsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Needle.Taskbar.TaskbarSettings? value)
        {
            // A null instance is written as the JSON literal null, not an empty object, whether it
            // is the top-level value or nested in another object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Opens the object. It is closed by the single WriteEndObject at the end, and there is
            // no early return between the two, so the output is always balanced.
            writer.WriteStartObject();

            // The four bools are always written, so every output carries enabled, hideLine, hide
            // and allowWithMods, even when all of them are false.
            writer.WriteBoolean(PropName_enabled, value.Enabled);
            {
                // Each value is read once into a local, so the getter runs a single time. A null
                // Mode leaves the key out entirely rather than writing "mode": null, so readers
                // must treat a missing key as null.
                var __value = value.Mode;
                if (__value != null)
                {
                    writer.WriteString(PropName_mode, __value);
                }
            }
            {
                // Color is handled like Mode: it is written only when it is not null.
                var __value = value.Color;
                if (__value != null)
                {
                    writer.WriteString(PropName_color, __value);
                }
            }
            writer.WriteBoolean(PropName_hideLine, value.HideLine);
            writer.WriteBoolean(PropName_hide, value.Hide);
            writer.WriteBoolean(PropName_allowWithMods, value.AllowWithMods);
            {
                // Each nested setting is written as its key followed by the object that
                // TaskbarLookSettingSerializeHandler writes. A null one leaves the key out. For
                // example, with only VisibleWindow and Start set, the object ends with
                // visibleWindow then start, and has no maximisedWindow, search or taskView keys.
                var __value = value.VisibleWindow;
                if (__value is not null)
                {
                    writer.WritePropertyName(PropName_visibleWindow);
                    TaskbarLookSettingSerializeHandler(writer, __value);
                }
            }
            {
                // MaximisedWindow follows the same skip-if-null rule as VisibleWindow.
                var __value = value.MaximisedWindow;
                if (__value is not null)
                {
                    writer.WritePropertyName(PropName_maximisedWindow);
                    TaskbarLookSettingSerializeHandler(writer, __value);
                }
            }
            {
                // Start follows the same skip-if-null rule.
                var __value = value.Start;
                if (__value is not null)
                {
                    writer.WritePropertyName(PropName_start);
                    TaskbarLookSettingSerializeHandler(writer, __value);
                }
            }
            {
                // Search follows the same skip-if-null rule.
                var __value = value.Search;
                if (__value is not null)
                {
                    writer.WritePropertyName(PropName_search);
                    TaskbarLookSettingSerializeHandler(writer, __value);
                }
            }
            {
                // TaskView is the last key written before the object is closed.
                var __value = value.TaskView;
                if (__value is not null)
                {
                    writer.WritePropertyName(PropName_taskView);
                    TaskbarLookSettingSerializeHandler(writer, __value);
                }
            }

            // Closes the object opened at the start of this method.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Needle.Updates.NeedleRelease> NeedleRelease
        {
            // The first read asks Options for the NeedleRelease metadata and stores the result in
            // _NeedleRelease; later reads return the stored value. The ??= is not locked, so
            // threads racing on the first read may each call GetTypeInfo, and one result
            // overwrites the other. The cast assumes the options return the typed
            // JsonTypeInfo<NeedleRelease>.
            get => _NeedleRelease ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Needle.Updates.NeedleRelease>)Options.GetTypeInfo(typeof(global::Needle.Updates.NeedleRelease));
        }

        /// <summary>
        /// Builds the NeedleRelease metadata for the given options. If the options carry a
        /// converter for NeedleRelease, TryGetTypeInfoForRuntimeCustomConverter returns metadata
        /// based on it and the object description is skipped. Otherwise, the type is described by
        /// an argument-array creator, the property table from NeedleReleasePropInit, the parameter
        /// list from NeedleReleaseCtorParamInit and the direct writer
        /// NeedleReleaseSerializeHandler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Needle.Updates.NeedleRelease> Create_NeedleRelease(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Needle.Updates.NeedleRelease>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Needle.Updates.NeedleRelease> jsonTypeInfo))
            {
                // The property table is built through a lambda that ignores its own argument and
                // uses the options captured from this call. The constructor attribute lookup
                // searches for a constructor with no parameters, even though values arrive through
                // the argument array.
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Needle.Updates.NeedleRelease>
                {
                    // ObjectCreator is null, so reading has no parameterless path. The library
                    // gathers the JSON values into an argument array and calls the creator below
                    // once for each object.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Needle.Updates.NeedleRelease()
                    {
                        // Each args slot sets one property, in the order
                        // NeedleReleaseCtorParamInit defines: 0 Version, 1 Build, 2 Date, and so
                        // on up to 9 Fixed. Build is unboxed to a plain int, while every other
                        // slot accepts null; Size, for example, is long?. Reordering these casts
                        // or the parameter list without changing the other misassigns values or
                        // throws InvalidCastException.
                        Version = (string?)args[0],
                        Build = (int)args[1],
                        Date = (string?)args[2],
                        Url = (string?)args[3],
                        Size = (long?)args[4],
                        Sha256 = (string?)args[5],
                        MinimumSystem = (string?)args[6],
                        Highlights = (global::System.Collections.Generic.List<global::Needle.Updates.NeedleRelease.Highlight>?)args[7],
                        Added = (global::System.Collections.Generic.List<string>?)args[8],
                        Fixed = (global::System.Collections.Generic.List<string>?)args[9],
                    },
                    PropertyMetadataInitializer = _ => NeedleReleasePropInit(options),
                    ConstructorParameterMetadataInitializer = NeedleReleaseCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Needle.Updates.NeedleRelease).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = NeedleReleaseSerializeHandler,
                };

                // CreateObjectInfo combines the creator, the initializers and the writer with the
                // options into the typed metadata.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Needle.Updates.NeedleRelease>(options, objectInfo);
                // A default NumberHandling sets no type-level rule for numbers, so how numbers in
                // NeedleRelease are read and written is left to the options.
                jsonTypeInfo.NumberHandling = default;
            }

            // This is set on both branches, including for metadata that came from a runtime
            // converter, so every result names this context as its source.
            jsonTypeInfo.OriginatingResolver = this;
            // The caller receives either the converter-based metadata or the object metadata built
            // above.
            return jsonTypeInfo;
        }
    }
}
