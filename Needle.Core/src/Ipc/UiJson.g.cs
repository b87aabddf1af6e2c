#pragma warning disable CS8669

namespace Needle.Ipc
{
    internal sealed partial class UiJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void UiMessageSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Needle.Ipc.UiMessage? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();

            string? valueType = value.Type;
            if (valueType != null)
            {
                writer.WriteString(PropName_type, valueType);
            }

            string? valueName = value.Name;
            if (valueName != null)
            {
                writer.WriteString(PropName_name, valueName);
            }

            double? valueArg = value.Arg;
            if (valueArg != null)
            {
                writer.WritePropertyName(PropName_arg);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueArg, NullableDouble);
            }

            string? valueText = value.Text;
            if (valueText != null)
            {
                writer.WriteString(PropName_text, valueText);
            }

            int[]? valueAnchor = value.Anchor;
            if (valueAnchor != null)
            {
                writer.WritePropertyName(PropName_anchor);
                Int32ArraySerializeHandler(writer, valueAnchor);
            }

            global::Needle.Settings.NeedleSettings? valueSettings = value.Settings;
            if (valueSettings != null)
            {
                writer.WritePropertyName(PropName_settings);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueSettings, NeedleSettings);
            }

            global::Needle.Ipc.TrackState? valueTrack = value.Track;
            if (valueTrack != null)
            {
                writer.WritePropertyName(PropName_track);
                TrackStateSerializeHandler(writer, valueTrack);
            }

            bool? valueIslandMusic = value.IslandMusic;
            if (valueIslandMusic != null)
            {
                writer.WritePropertyName(PropName_islandMusic);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueIslandMusic, NullableBoolean);
            }

            byte[]? valueArtwork = value.Artwork;
            if (valueArtwork != null)
            {
                writer.WriteBase64String(PropName_artwork, valueArtwork);
            }

            uint? valueTint = value.Tint;
            if (valueTint != null)
            {
                writer.WritePropertyName(PropName_tint);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueTint, NullableUInt32);
            }

            global::Needle.Ipc.UpdateState? valueUpdate = value.Update;
            if (valueUpdate != null)
            {
                writer.WritePropertyName(PropName_update);
                UpdateStateSerializeHandler(writer, valueUpdate);
            }

            global::Needle.Ipc.LicenceState? valueLicence = value.Licence;
            if (valueLicence != null)
            {
                writer.WritePropertyName(PropName_licence);
                LicenceStateSerializeHandler(writer, valueLicence);
            }

            long? valueSaleEndsMs = value.SaleEndsMs;
            if (valueSaleEndsMs != null)
            {
                writer.WritePropertyName(PropName_saleEndsMs);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueSaleEndsMs, NullableInt64);
            }

            long? valueSeq = value.Seq;
            if (valueSeq != null)
            {
                writer.WritePropertyName(PropName_seq);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueSeq, NullableInt64);
            }

            global::Needle.Audio.MixerState? valueMixer = value.Mixer;
            if (valueMixer != null)
            {
                writer.WritePropertyName(PropName_mixer);
                MixerStateSerializeHandler(writer, valueMixer);
            }

            global::System.Collections.Generic.Dictionary<string, double>? valuePeaks = value.Peaks;
            if (valuePeaks != null)
            {
                writer.WritePropertyName(PropName_peaks);
                DictionaryStringDoubleSerializeHandler(writer, valuePeaks);
            }

            string? valueTarget = value.Target;
            if (valueTarget != null)
            {
                writer.WriteString(PropName_target, valueTarget);
            }

            bool? valueLogin = value.Login;
            if (valueLogin != null)
            {
                writer.WritePropertyName(PropName_login);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueLogin, NullableBoolean);
            }

            bool? valueGlowDeaf = value.GlowDeaf;
            if (valueGlowDeaf != null)
            {
                writer.WritePropertyName(PropName_glowDeaf);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueGlowDeaf, NullableBoolean);
            }

            string? valueNotifications = value.Notifications;
            if (valueNotifications != null)
            {
                writer.WriteString(PropName_notifications, valueNotifications);
            }

            bool? valueNotificationsBanners = value.NotificationsBanners;
            if (valueNotificationsBanners != null)
            {
                writer.WritePropertyName(PropName_notificationsBanners);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueNotificationsBanners, NullableBoolean);
            }

            string[]? valueHotkeysTaken = value.HotkeysTaken;
            if (valueHotkeysTaken != null)
            {
                writer.WritePropertyName(PropName_hotkeysTaken);
                StringArraySerializeHandler(writer, valueHotkeysTaken);
            }

            global::System.Collections.Generic.Dictionary<string, string>? valueHotkeysTyping = value.HotkeysTyping;
            if (valueHotkeysTyping != null)
            {
                writer.WritePropertyName(PropName_hotkeysTyping);
                DictionaryStringStringSerializeHandler(writer, valueHotkeysTyping);
            }

            string? valueWeather = value.Weather;
            if (valueWeather != null)
            {
                writer.WriteString(PropName_weather, valueWeather);
            }

            global::System.Collections.Generic.List<global::Needle.Displays.DisplayInfo>? valueDisplays = value.Displays;
            if (valueDisplays != null)
            {
                writer.WritePropertyName(PropName_displays);
                ListDisplayInfoSerializeHandler(writer, valueDisplays);
            }

            string? valueScreenSaverBlocked = value.ScreenSaverBlocked;
            if (valueScreenSaverBlocked != null)
            {
                writer.WriteString(PropName_screenSaverBlocked, valueScreenSaverBlocked);
            }

            string? valueLiveTrouble = value.LiveTrouble;
            if (valueLiveTrouble != null)
            {
                writer.WriteString(PropName_liveTrouble, valueLiveTrouble);
            }

            long? valueWallpaper = value.Wallpaper;
            if (valueWallpaper != null)
            {
                writer.WritePropertyName(PropName_wallpaper);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueWallpaper, NullableInt64);
            }

            global::Needle.Wallpapers.OwnWallpaperSet? valueWallpaperSet = value.WallpaperSet;
            if (valueWallpaperSet != null)
            {
                writer.WritePropertyName(PropName_wallpaperSet);
                OwnWallpaperSetSerializeHandler(writer, valueWallpaperSet);
            }

            string? valueWallpaperTarget = value.WallpaperTarget;
            if (valueWallpaperTarget != null)
            {
                writer.WriteString(PropName_wallpaperTarget, valueWallpaperTarget);
            }

            double? valueMs = value.Ms;
            if (valueMs != null)
            {
                writer.WritePropertyName(PropName_ms);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueMs, NullableDouble);
            }

            global::Needle.Ipc.PreviewMessage? valuePreview = value.Preview;
            if (valuePreview != null)
            {
                writer.WritePropertyName(PropName_preview);
                PreviewMessageSerializeHandler(writer, valuePreview);
            }

            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Needle.Ipc.UpdateState> UpdateState
        {
            get => _UpdateState ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Needle.Ipc.UpdateState>)Options.GetTypeInfo(typeof(global::Needle.Ipc.UpdateState));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Needle.Ipc.UpdateState> Create_UpdateState(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Needle.Ipc.UpdateState>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Needle.Ipc.UpdateState> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Needle.Ipc.UpdateState> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Needle.Ipc.UpdateState((string)args[0], (string)args[1], (global::Needle.Updates.NeedleRelease)args[2], (long)args[3], (long)args[4], (string)args[5], (long?)args[6], (bool)args[7]),
                    PropertyMetadataInitializer = _ => UpdateStatePropInit(options),
                    ConstructorParameterMetadataInitializer = UpdateStateCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Needle.Ipc.UpdateState).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, [typeof(string), typeof(string), typeof(global::Needle.Updates.NeedleRelease), typeof(long), typeof(long), typeof(string), typeof(long?), typeof(bool)], modifiers: null),
                    SerializeHandler = UpdateStateSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Needle.Ipc.UpdateState>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] UpdateStatePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[8];

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Needle.Ipc.UpdateState),
                Converter = null,
                Getter = static obj => ((global::Needle.Ipc.UpdateState)obj).Phase,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Phase",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Needle.Ipc.UpdateState).GetProperty("Phase", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            var property0 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            property0.IsGetNullable = false;
            property0.IsSetNullable = false;
            properties[0] = property0;

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Needle.Ipc.UpdateState),
                Converter = null,
                Getter = static obj => ((global::Needle.Ipc.UpdateState)obj).Current,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Current",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Needle.Ipc.UpdateState).GetProperty("Current", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            var property1 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            property1.IsGetNullable = false;
            property1.IsSetNullable = false;
            properties[1] = property1;

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Needle.Updates.NeedleRelease?> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Needle.Ipc.UpdateState),
                Converter = null,
                Getter = static obj => ((global::Needle.Ipc.UpdateState)obj).Release,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Release",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Needle.Ipc.UpdateState).GetProperty("Release", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::Needle.Updates.NeedleRelease), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            var property2 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Needle.Updates.NeedleRelease?>(options, info2);
            properties[2] = property2;

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Needle.Ipc.UpdateState),
                Converter = null,
                Getter = static obj => ((global::Needle.Ipc.UpdateState)obj).Received,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Received",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Needle.Ipc.UpdateState).GetProperty("Received", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(long), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            var property3 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info3);
            properties[3] = property3;

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Needle.Ipc.UpdateState),
                Converter = null,
                Getter = static obj => ((global::Needle.Ipc.UpdateState)obj).Total,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Total",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Needle.Ipc.UpdateState).GetProperty("Total", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(long), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            var property4 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info4);
            properties[4] = property4;

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?> info5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Needle.Ipc.UpdateState),
                Converter = null,
                Getter = static obj => ((global::Needle.Ipc.UpdateState)obj).Problem,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Problem",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Needle.Ipc.UpdateState).GetProperty("Problem", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            var property5 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info5);
            properties[5] = property5;

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long?> info6 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Needle.Ipc.UpdateState),
                Converter = null,
                Getter = static obj => ((global::Needle.Ipc.UpdateState)obj).LastCheckedMs,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LastCheckedMs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Needle.Ipc.UpdateState).GetProperty("LastCheckedMs", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(long?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            var property6 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long?>(options, info6);
            properties[6] = property6;

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info7 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Needle.Ipc.UpdateState),
                Converter = null,
                Getter = static obj => ((global::Needle.Ipc.UpdateState)obj).AutoCheck,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AutoCheck",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Needle.Ipc.UpdateState).GetProperty("AutoCheck", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            var property7 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info7);
            properties[7] = property7;

            return properties;
        }

        private void UpdateStateSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Needle.Ipc.UpdateState? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            string valuePhase = value.Phase;
            if (valuePhase != null)
            {
                writer.WriteString(PropName_Phase, valuePhase);
            }

            string valueCurrent = value.Current;
            if (valueCurrent != null)
            {
                writer.WriteString(PropName_Current, valueCurrent);
            }

            global::Needle.Updates.NeedleRelease? valueRelease = value.Release;
            if (valueRelease != null)
            {
                writer.WritePropertyName(PropName_Release);
                NeedleReleaseSerializeHandler(writer, valueRelease);
            }

            writer.WriteNumber(PropName_Received, value.Received);

            writer.WriteNumber(PropName_Total, value.Total);

            string? valueProblem = value.Problem;
            if (valueProblem != null)
            {
                writer.WriteString(PropName_Problem, valueProblem);
            }

            long? valueLastCheckedMs = value.LastCheckedMs;
            if (valueLastCheckedMs != null)
            {
                writer.WritePropertyName(PropName_LastCheckedMs);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueLastCheckedMs, NullableInt64);
            }

            writer.WriteBoolean(PropName_AutoCheck, value.AutoCheck);

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] UpdateStateCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Phase",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Current",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Release",
                ParameterType = typeof(global::Needle.Updates.NeedleRelease),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Received",
                ParameterType = typeof(long),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Total",
                ParameterType = typeof(long),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Problem",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "LastCheckedMs",
                ParameterType = typeof(long?),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "AutoCheck",
                ParameterType = typeof(bool),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Needle.Media.Track> Track
        {
            get => _Track ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Needle.Media.Track>)Options.GetTypeInfo(typeof(global::Needle.Media.Track));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Needle.Media.Track> Create_Track(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Needle.Media.Track>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Needle.Media.Track> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Needle.Media.Track> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Needle.Media.Track((string?)args[0], (string?)args[1], (string?)args[2], (bool)args[3], (double)args[4], (double)args[5], (string)args[6], (string)args[7], (string?)args[8], (bool)args[9], (string)args[10], (bool)args[11], (bool?)args[12], (bool)args[13]),
                    PropertyMetadataInitializer = _ => TrackPropInit(options),
                    ConstructorParameterMetadataInitializer = TrackCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Needle.Media.Track).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, [typeof(string), typeof(string), typeof(string), typeof(bool), typeof(double), typeof(double), typeof(string), typeof(string), typeof(string), typeof(bool), typeof(string), typeof(bool), typeof(bool?), typeof(bool)], modifiers: null),
                    SerializeHandler = TrackSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Needle.Media.Track>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
