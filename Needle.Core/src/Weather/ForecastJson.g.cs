#pragma warning disable CS0162 // Unreachable code detected.
#pragma warning disable CS1591 // Compensate for https://github.com/dotnet/roslyn/issues/54103
#pragma warning disable IDE0161 // Namespace can be file-scoped

using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ForecastNamespace = Needle.Weather;

namespace Needle.Weather
{
    /// <summary>
    /// JSON serialization context for the ForecastJson types.
    /// </summary>
    [JsonSerializable(typeof(Forecast))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    internal sealed class ForecastJson : JsonSerializerContext, IJsonTypeInfoResolver
    {

        /// <summary>
        /// The source-generated options associated with this context.
        /// </summary>
        protected override JsonSerializerOptions? GeneratedSerializerOptions { get; } = s_defaultOptions;

        private JsonTypeInfo<bool>? _Boolean;
        private JsonTypeInfo<double>? _Double;
        private JsonTypeInfo<ForecastNamespace.Forecast>? _Forecast;
        private JsonTypeInfo<ForecastNamespace.ForecastHour>? _ForecastHour;
        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ForecastNamespace.ForecastHour>>? _IReadOnlyListForecastHour;
        private JsonTypeInfo<global::System.DateTimeOffset>? _DateTimeOffset;
        private JsonTypeInfo<string>? _String;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        private const System.Reflection.BindingFlags InstanceMemberBindingFlags =
            System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.Public |
            System.Reflection.BindingFlags.NonPublic;

        /// <summary>
        /// The <see cref = "global::System.Text.Json.Serialization.Metadata.JsonTypeInfo&lt;TValue&gt;"/> for <see cref = "global::System.Boolean"/>.
        /// </summary>
        public JsonTypeInfo<bool> Boolean => _Boolean ??= (JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));

        private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The <see cref = "global::System.Text.Json.Serialization.Metadata.JsonTypeInfo&lt;TValue&gt;"/> for <see cref = "global::System.Double"/>.
        /// </summary>
        public JsonTypeInfo<double> Double => _Double ??= (JsonTypeInfo<double>)Options.GetTypeInfo(typeof(double));

        private JsonTypeInfo<double> Create_Double(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<double>(options, out JsonTypeInfo<double> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<double>(options, JsonMetadataServices.DoubleConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The <see cref = "global::System.Text.Json.Serialization.Metadata.JsonTypeInfo&lt;TValue&gt;"/> for <see cref = "global::Needle.Weather.Forecast"/>.
        /// </summary>
        public JsonTypeInfo<ForecastNamespace.Forecast> Forecast => _Forecast ??= (JsonTypeInfo<ForecastNamespace.Forecast>)Options.GetTypeInfo(typeof(ForecastNamespace.Forecast));

        private JsonTypeInfo<ForecastNamespace.Forecast> Create_Forecast(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<ForecastNamespace.Forecast>(options, out JsonTypeInfo<ForecastNamespace.Forecast> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<ForecastNamespace.Forecast>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new ForecastNamespace.Forecast((string?)args[0], (global::System.DateTimeOffset)args[1], (global::System.Collections.Generic.IReadOnlyList<ForecastNamespace.ForecastHour>)args[2]),
                    PropertyMetadataInitializer = _ => ForecastPropInit(options),
                    ConstructorParameterMetadataInitializer = ForecastCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(ForecastNamespace.Forecast).GetConstructor(InstanceMemberBindingFlags, binder: null, new global::System.Type[] { typeof(string), typeof(global::System.DateTimeOffset), typeof(global::System.Collections.Generic.IReadOnlyList<ForecastNamespace.ForecastHour>) }, modifiers: null),
                    SerializeHandler = ForecastSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<ForecastNamespace.Forecast>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] ForecastPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];

            var info0 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ForecastNamespace.Forecast),
                Converter = null,
                Getter = static obj => ((ForecastNamespace.Forecast)obj).Place,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Place",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ForecastNamespace.Forecast).GetProperty("Place", InstanceMemberBindingFlags, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info0);

            var info1 = new JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ForecastNamespace.Forecast),
                Converter = null,
                Getter = static obj => ((ForecastNamespace.Forecast)obj).Fetched,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Fetched",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ForecastNamespace.Forecast).GetProperty("Fetched", InstanceMemberBindingFlags, binder: null, returnType: typeof(global::System.DateTimeOffset), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info1);

            var info2 = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<ForecastNamespace.ForecastHour>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ForecastNamespace.Forecast),
                Converter = null,
                Getter = static obj => ((ForecastNamespace.Forecast)obj).Hours,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Hours",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ForecastNamespace.Forecast).GetProperty("Hours", InstanceMemberBindingFlags, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyList<ForecastNamespace.ForecastHour>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<ForecastNamespace.ForecastHour>>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            return properties;
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        private void ForecastSerializeHandler(Utf8JsonWriter writer, global::Needle.Weather.Forecast? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_Place, value.Place);
            writer.WriteString(PropName_Fetched, value.Fetched);
            writer.WritePropertyName(PropName_Hours);
            IReadOnlyListForecastHourSerializeHandler(writer, value.Hours);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] ForecastCtorParamInit()
        {
            return new JsonParameterInfoValues[]
            {
                new JsonParameterInfoValues
                {
                    Name = "Place",
                    ParameterType = typeof(string),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new JsonParameterInfoValues
                {
                    Name = "Fetched",
                    ParameterType = typeof(global::System.DateTimeOffset),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new JsonParameterInfoValues
                {
                    Name = "Hours",
                    ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<ForecastNamespace.ForecastHour>),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                }
            };
        }

        /// <summary>
        /// The <see cref = "global::System.Text.Json.Serialization.Metadata.JsonTypeInfo&lt;TValue&gt;"/> for <see cref = "global::Needle.Weather.ForecastHour"/>.
        /// </summary>
        public JsonTypeInfo<ForecastNamespace.ForecastHour> ForecastHour => _ForecastHour ??= (JsonTypeInfo<ForecastNamespace.ForecastHour>)Options.GetTypeInfo(typeof(ForecastNamespace.ForecastHour));

        private JsonTypeInfo<ForecastNamespace.ForecastHour> Create_ForecastHour(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<ForecastNamespace.ForecastHour>(options, out JsonTypeInfo<ForecastNamespace.ForecastHour> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<ForecastNamespace.ForecastHour>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new ForecastNamespace.ForecastHour((global::System.DateTimeOffset)args[0], (double)args[1], (string)args[2], (double)args[3]),
                    PropertyMetadataInitializer = _ => ForecastHourPropInit(options),
                    ConstructorParameterMetadataInitializer = ForecastHourCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(ForecastNamespace.ForecastHour).GetConstructor(InstanceMemberBindingFlags, binder: null, new global::System.Type[] { typeof(global::System.DateTimeOffset), typeof(double), typeof(string), typeof(double) }, modifiers: null),
                    SerializeHandler = ForecastHourSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<ForecastNamespace.ForecastHour>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] ForecastHourPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[5];

            var info0 = new JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ForecastNamespace.ForecastHour),
                Converter = null,
                Getter = static obj => ((ForecastNamespace.ForecastHour)obj).Time,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Time",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ForecastNamespace.ForecastHour).GetProperty("Time", InstanceMemberBindingFlags, binder: null, returnType: typeof(global::System.DateTimeOffset), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info0);

            var info1 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ForecastNamespace.ForecastHour),
                Converter = null,
                Getter = static obj => ((ForecastNamespace.ForecastHour)obj).Temp,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Temp",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ForecastNamespace.ForecastHour).GetProperty("Temp", InstanceMemberBindingFlags, binder: null, returnType: typeof(double), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<double>(options, info1);

            var info2 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ForecastNamespace.ForecastHour),
                Converter = null,
                Getter = static obj => ((ForecastNamespace.ForecastHour)obj).Symbol,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Symbol",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ForecastNamespace.ForecastHour).GetProperty("Symbol", InstanceMemberBindingFlags, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ForecastNamespace.ForecastHour),
                Converter = null,
                Getter = static obj => ((ForecastNamespace.ForecastHour)obj).Rain,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Rain",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ForecastNamespace.ForecastHour).GetProperty("Rain", InstanceMemberBindingFlags, binder: null, returnType: typeof(double), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo<double>(options, info3);

            var info4 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ForecastNamespace.ForecastHour),
                Converter = null,
                Getter = static obj => ((ForecastNamespace.ForecastHour)obj).Wet,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Wet",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ForecastNamespace.ForecastHour).GetProperty("Wet", InstanceMemberBindingFlags, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

            return properties;
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        private void ForecastHourSerializeHandler(Utf8JsonWriter writer, global::Needle.Weather.ForecastHour? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_Time, value.Time);
            writer.WriteNumber(PropName_Temp, value.Temp);
            writer.WriteString(PropName_Symbol, value.Symbol);
            writer.WriteNumber(PropName_Rain, value.Rain);
            writer.WriteBoolean(PropName_Wet, value.Wet);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] ForecastHourCtorParamInit()
        {
            return new JsonParameterInfoValues[]
            {
                new JsonParameterInfoValues
                {
                    Name = "Time",
                    ParameterType = typeof(global::System.DateTimeOffset),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new JsonParameterInfoValues
                {
                    Name = "Temp",
                    ParameterType = typeof(double),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new JsonParameterInfoValues
                {
                    Name = "Symbol",
                    ParameterType = typeof(string),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new JsonParameterInfoValues
                {
                    Name = "Rain",
                    ParameterType = typeof(double),
                    Position = 3,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                }
            };
        }

        /// <summary>
        /// The <see cref = "global::System.Text.Json.Serialization.Metadata.JsonTypeInfo&lt;TValue&gt;"/> for <see cref = "global::System.Collections.Generic.IReadOnlyList{T}"/> where <c>T</c> is <see cref = "global::Needle.Weather.ForecastHour"/>.
        /// </summary>
        public JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ForecastNamespace.ForecastHour>> IReadOnlyListForecastHour => _IReadOnlyListForecastHour ??= (JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ForecastNamespace.ForecastHour>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<ForecastNamespace.ForecastHour>));

        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ForecastNamespace.ForecastHour>> Create_IReadOnlyListForecastHour(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<ForecastNamespace.ForecastHour>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<ForecastNamespace.ForecastHour>> jsonTypeInfo))
            {
                var collectionInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<ForecastNamespace.ForecastHour>>
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListForecastHourSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<ForecastNamespace.ForecastHour>, ForecastNamespace.ForecastHour>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
        private void IReadOnlyListForecastHourSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<ForecastNamespace.ForecastHour>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            foreach (global::Needle.Weather.ForecastHour element in value)
            {
                ForecastHourSerializeHandler(writer, element);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// The <see cref = "global::System.Text.Json.Serialization.Metadata.JsonTypeInfo&lt;TValue&gt;"/> for <see cref = "global::System.DateTimeOffset"/>.
        /// </summary>
        public JsonTypeInfo<global::System.DateTimeOffset> DateTimeOffset => _DateTimeOffset ??= (JsonTypeInfo<global::System.DateTimeOffset>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset));

        private JsonTypeInfo<global::System.DateTimeOffset> Create_DateTimeOffset(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTimeOffset>(options, out JsonTypeInfo<global::System.DateTimeOffset> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset>(options, JsonMetadataServices.DateTimeOffsetConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The <see cref = "global::System.Text.Json.Serialization.Metadata.JsonTypeInfo&lt;TValue&gt;"/> for <see cref = "global::System.String"/>.
        /// </summary>
        public JsonTypeInfo<string> String => _String ??= (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));

        private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ForecastJson"/> class.
        /// </summary>
        public ForecastJson() : base(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ForecastJson"/> class.
        /// </summary>
        public ForecastJson(JsonSerializerOptions? options) : base(options)
        {
        }

        private static readonly JsonSerializerOptions s_defaultOptions = new();

        /// <summary>
        /// The default associated JsonSerializerContext.
        /// </summary>
        public static ForecastJson Default { get; } = new ForecastJson(new JsonSerializerOptions(s_defaultOptions));

        private static readonly JsonEncodedText PropName_Place = JsonEncodedText.Encode("Place");
        private static readonly JsonEncodedText PropName_Fetched = JsonEncodedText.Encode("Fetched");
        private static readonly JsonEncodedText PropName_Hours = JsonEncodedText.Encode("Hours");
        private static readonly JsonEncodedText PropName_Time = JsonEncodedText.Encode("Time");
        private static readonly JsonEncodedText PropName_Temp = JsonEncodedText.Encode("Temp");
        private static readonly JsonEncodedText PropName_Symbol = JsonEncodedText.Encode("Symbol");
        private static readonly JsonEncodedText PropName_Rain = JsonEncodedText.Encode("Rain");
        private static readonly JsonEncodedText PropName_Wet = JsonEncodedText.Encode("Wet");

        /// <inheritdoc/>
        public override JsonTypeInfo? GetTypeInfo(Type type)
        {
            Options.TryGetTypeInfo(type, out JsonTypeInfo? jsonTypeInfo);
            return jsonTypeInfo;
        }

        JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
        {
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }

            if (type == typeof(double))
            {
                return Create_Double(options);
            }

            if (type == typeof(global::Needle.Weather.Forecast))
            {
                return Create_Forecast(options);
            }

            if (type == typeof(global::Needle.Weather.ForecastHour))
            {
                return Create_ForecastHour(options);
            }

            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<ForecastNamespace.ForecastHour>))
            {
                return Create_IReadOnlyListForecastHour(options);
            }

            if (type == typeof(global::System.DateTimeOffset))
            {
                return Create_DateTimeOffset(options);
            }

            if (type == typeof(string))
            {
                return Create_String(options);
            }

            return null;
        }

        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            jsonTypeInfo = null!;
            return false;
        }

        private static JsonConverter? GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter? converter = options.Converters[i];
                if (converter?.CanConvert(type) == true)
                {
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options)!;
                if (converter is null || converter is JsonConverterFactory)
                {
                    throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            return converter;
        }
    }
}
#pragma warning restore CS0162 // Unreachable code detected.
#pragma warning restore CS1591 // Compensate for https://github.com/dotnet/roslyn/issues/54103
#pragma warning restore IDE0161 // Namespace can be file-scoped
