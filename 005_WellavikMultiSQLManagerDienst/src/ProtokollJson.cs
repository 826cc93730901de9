#nullable enable

namespace Wellavik.MultiSQLManager.Dienst
{
    using System;
    using System.Collections.Generic;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Converters;
    using System.Text.Json.Serialization.Metadata;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    [JsonSerializable(typeof(PluginBeschreibung[]))]
    [JsonSerializable(typeof(global::Wellavik.MultiSQLManager.Core.Verbindungsprofil))]
    [JsonSerializable(typeof(global::Wellavik.MultiSQLManager.Core.Verbindungsprofil[]))]
    [JsonSerializable(typeof(Verbindungsergebnis))]
    [JsonSerializable(typeof(global::Wellavik.MultiSQLManager.Core.Knoten))]
    [JsonSerializable(typeof(global::Wellavik.MultiSQLManager.Core.Knoten[]))]
    [JsonSerializable(typeof(BefehlBeschreibung[]))]
    [JsonSerializable(typeof(Dialogergebnis))]
    [JsonSerializable(typeof(Anwendeergebnis))]
    [JsonSerializable(typeof(Laufergebnis))]
    [JsonSerializable(typeof(Tabellenergebnis))]
    [JsonSerializable(typeof(global::Wellavik.MultiSQLManager.Core.Abfrageentwurf))]
    [JsonSerializable(typeof(Katalogergebnis))]
    [JsonSerializable(typeof(global::Wellavik.MultiSQLManager.Core.Abfrageoption[]))]
    [JsonSerializable(typeof(string))]
    [JsonSerializable(typeof(bool))]
    [JsonSourceGenerationOptions(JsonSerializerDefaults.General, MaxDepth = 32, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true, UseStringEnumConverter = true)]
    internal sealed partial class ProtokollJson : JsonSerializerContext
    {
        private JsonTypeInfo<global::Wellavik.MultiSQLManager.Core.Abfrageoption> Create_Abfrageoption(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Wellavik.MultiSQLManager.Core.Abfrageoption>(options, out JsonTypeInfo<global::Wellavik.MultiSQLManager.Core.Abfrageoption>? jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Wellavik.MultiSQLManager.Core.Abfrageoption> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Wellavik.MultiSQLManager.Core.Abfrageoption((string)args[0]!, (string)args[1]!, (string)args[2]!, (global::Wellavik.MultiSQLManager.Core.Optionsart)args[3]!, (string)args[4]!, (IReadOnlyList<string>?)args[5], (long?)args[6], (long?)args[7], (string?)args[8]),
                    PropertyMetadataInitializer = _ => AbfrageoptionPropInit(options),
                    ConstructorParameterMetadataInitializer = AbfrageoptionCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Wellavik.MultiSQLManager.Core.Abfrageoption).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(global::Wellavik.MultiSQLManager.Core.Optionsart), typeof(string), typeof(IReadOnlyList<string>), typeof(long?), typeof(long?), typeof(string) }, modifiers: null),
                    SerializeHandler = AbfrageoptionSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Wellavik.MultiSQLManager.Core.Abfrageoption>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] AbfrageoptionPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[9];
            JsonPropertyInfoValues<string> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Wellavik.MultiSQLManager.Core.Abfrageoption),
                Converter = null,
                Getter = static obj => ((global::Wellavik.MultiSQLManager.Core.Abfrageoption)obj).Schluessel,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Schluessel",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Wellavik.MultiSQLManager.Core.Abfrageoption).GetProperty("Schluessel", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            JsonPropertyInfoValues<string> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Wellavik.MultiSQLManager.Core.Abfrageoption),
                Converter = null,
                Getter = static obj => ((global::Wellavik.MultiSQLManager.Core.Abfrageoption)obj).Seite,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Seite",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Wellavik.MultiSQLManager.Core.Abfrageoption).GetProperty("Seite", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            JsonPropertyInfoValues<string> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Wellavik.MultiSQLManager.Core.Abfrageoption),
                Converter = null,
                Getter = static obj => ((global::Wellavik.MultiSQLManager.Core.Abfrageoption)obj).Text,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Text",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Wellavik.MultiSQLManager.Core.Abfrageoption).GetProperty("Text", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            JsonPropertyInfoValues<global::Wellavik.MultiSQLManager.Core.Optionsart> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Wellavik.MultiSQLManager.Core.Abfrageoption),
                Converter = null,
                Getter = static obj => ((global::Wellavik.MultiSQLManager.Core.Abfrageoption)obj).Art,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Art",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Wellavik.MultiSQLManager.Core.Abfrageoption).GetProperty("Art", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::Wellavik.MultiSQLManager.Core.Optionsart), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<global::Wellavik.MultiSQLManager.Core.Optionsart>(options, info3);
            JsonPropertyInfoValues<string> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Wellavik.MultiSQLManager.Core.Abfrageoption),
                Converter = null,
                Getter = static obj => ((global::Wellavik.MultiSQLManager.Core.Abfrageoption)obj).Vorgabe,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Vorgabe",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Wellavik.MultiSQLManager.Core.Abfrageoption).GetProperty("Vorgabe", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;
            JsonPropertyInfoValues<IReadOnlyList<string>?> info5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Wellavik.MultiSQLManager.Core.Abfrageoption),
                Converter = null,
                Getter = static obj => ((global::Wellavik.MultiSQLManager.Core.Abfrageoption)obj).Werte,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Werte",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Wellavik.MultiSQLManager.Core.Abfrageoption).GetProperty("Werte", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<IReadOnlyList<string>?>(options, info5);
            JsonPropertyInfoValues<long?> info6 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Wellavik.MultiSQLManager.Core.Abfrageoption),
                Converter = null,
                Getter = static obj => ((global::Wellavik.MultiSQLManager.Core.Abfrageoption)obj).Minimum,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Minimum",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Wellavik.MultiSQLManager.Core.Abfrageoption).GetProperty("Minimum", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(long?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<long?>(options, info6);
            JsonPropertyInfoValues<long?> info7 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Wellavik.MultiSQLManager.Core.Abfrageoption),
                Converter = null,
                Getter = static obj => ((global::Wellavik.MultiSQLManager.Core.Abfrageoption)obj).Maximum,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Maximum",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Wellavik.MultiSQLManager.Core.Abfrageoption).GetProperty("Maximum", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(long?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo<long?>(options, info7);
            JsonPropertyInfoValues<string?> info8 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Wellavik.MultiSQLManager.Core.Abfrageoption),
                Converter = null,
                Getter = static obj => ((global::Wellavik.MultiSQLManager.Core.Abfrageoption)obj).Hilfe,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Hilfe",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Wellavik.MultiSQLManager.Core.Abfrageoption).GetProperty("Hilfe", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info8);
            return properties;
        }
        private void AbfrageoptionSerializeHandler(Utf8JsonWriter writer, global::Wellavik.MultiSQLManager.Core.Abfrageoption? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            string valueSchluessel = value.Schluessel;
            if (valueSchluessel is null)
            {
                ThrowPropertyNullException("schluessel");
            }
            else
            {
                writer.WriteString(PropName_schluessel, valueSchluessel);
            }
            string valueSeite = value.Seite;
            if (valueSeite is null)
            {
                ThrowPropertyNullException("seite");
            }
            else
            {
                writer.WriteString(PropName_seite, valueSeite);
            }
            string valueText = value.Text;
            if (valueText is null)
            {
                ThrowPropertyNullException("text");
            }
            else
            {
                writer.WriteString(PropName_text, valueText);
            }
            writer.WritePropertyName(PropName_art);
            JsonSerializer.Serialize(writer, value.Art, Optionsart);
            string valueVorgabe = value.Vorgabe;
            if (valueVorgabe is null)
            {
                ThrowPropertyNullException("vorgabe");
            }
            else
            {
                writer.WriteString(PropName_vorgabe, valueVorgabe);
            }
            writer.WritePropertyName(PropName_werte);
            IReadOnlyListStringSerializeHandler(writer, value.Werte);
            writer.WritePropertyName(PropName_minimum);
            JsonSerializer.Serialize(writer, value.Minimum, NullableInt64);
            writer.WritePropertyName(PropName_maximum);
            JsonSerializer.Serialize(writer, value.Maximum, NullableInt64);
            writer.WriteString(PropName_hilfe, value.Hilfe);
            writer.WriteEndObject();
            static void ThrowPropertyNullException(string propertyName)
            {
                throw new JsonException(string.Format("The property or field '{0}' on type '{1}' doesn't allow getting null values. Consider updating its nullability annotation.", propertyName, "Abfrageoption"));
            }
        }
        private static JsonParameterInfoValues[] AbfrageoptionCtorParamInit()
        {
            return new JsonParameterInfoValues[]
            {
                new()
                {
                    Name = "Schluessel",
                    ParameterType = typeof(string),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new()
                {
                    Name = "Seite",
                    ParameterType = typeof(string),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new()
                {
                    Name = "Text",
                    ParameterType = typeof(string),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new()
                {
                    Name = "Art",
                    ParameterType = typeof(global::Wellavik.MultiSQLManager.Core.Optionsart),
                    Position = 3,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new()
                {
                    Name = "Vorgabe",
                    ParameterType = typeof(string),
                    Position = 4,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new()
                {
                    Name = "Werte",
                    ParameterType = typeof(IReadOnlyList<string>),
                    Position = 5,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "Minimum",
                    ParameterType = typeof(long?),
                    Position = 6,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "Maximum",
                    ParameterType = typeof(long?),
                    Position = 7,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "Hilfe",
                    ParameterType = typeof(string),
                    Position = 8,
                    HasDefaultValue = true,
                    DefaultValue = null,
                    IsNullable = true,
                },
            };
        }
        public JsonTypeInfo<global::Wellavik.MultiSQLManager.Core.Abfrageoption[]> AbfrageoptionArray => this._AbfrageoptionArray ??= (JsonTypeInfo<global::Wellavik.MultiSQLManager.Core.Abfrageoption[]>)Options.GetTypeInfo(typeof(global::Wellavik.MultiSQLManager.Core.Abfrageoption[]));
        private JsonTypeInfo<global::Wellavik.MultiSQLManager.Core.Abfrageoption[]> Create_AbfrageoptionArray(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Wellavik.MultiSQLManager.Core.Abfrageoption[]>(options, out JsonTypeInfo<global::Wellavik.MultiSQLManager.Core.Abfrageoption[]>? jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::Wellavik.MultiSQLManager.Core.Abfrageoption[]> arrayInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = AbfrageoptionArraySerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<global::Wellavik.MultiSQLManager.Core.Abfrageoption>(options, arrayInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void AbfrageoptionArraySerializeHandler(Utf8JsonWriter writer, global::Wellavik.MultiSQLManager.Core.Abfrageoption[]? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                AbfrageoptionSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }
        public JsonTypeInfo<global::Wellavik.MultiSQLManager.Core.Anmeldeart> Anmeldeart => this._Anmeldeart ??= (JsonTypeInfo<global::Wellavik.MultiSQLManager.Core.Anmeldeart>)Options.GetTypeInfo(typeof(global::Wellavik.MultiSQLManager.Core.Anmeldeart));
        private JsonTypeInfo<global::Wellavik.MultiSQLManager.Core.Anmeldeart> Create_Anmeldeart(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Wellavik.MultiSQLManager.Core.Anmeldeart>(options, out JsonTypeInfo<global::Wellavik.MultiSQLManager.Core.Anmeldeart>? jsonTypeInfo))
            {
                JsonConverter converter = ExpandConverter(typeof(global::Wellavik.MultiSQLManager.Core.Anmeldeart), new JsonStringEnumConverter<global::Wellavik.MultiSQLManager.Core.Anmeldeart>(), options, true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Wellavik.MultiSQLManager.Core.Anmeldeart>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public JsonTypeInfo<global::Wellavik.MultiSQLManager.Core.Dialogart> Dialogart => this._Dialogart ??= (JsonTypeInfo<global::Wellavik.MultiSQLManager.Core.Dialogart>)Options.GetTypeInfo(typeof(global::Wellavik.MultiSQLManager.Core.Dialogart));
        private JsonTypeInfo<global::Wellavik.MultiSQLManager.Core.Dialogart> Create_Dialogart(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Wellavik.MultiSQLManager.Core.Dialogart>(options, out JsonTypeInfo<global::Wellavik.MultiSQLManager.Core.Dialogart>? jsonTypeInfo))
            {
                JsonConverter converter = ExpandConverter(typeof(global::Wellavik.MultiSQLManager.Core.Dialogart), new JsonStringEnumConverter<global::Wellavik.MultiSQLManager.Core.Dialogart>(), options, true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Wellavik.MultiSQLManager.Core.Dialogart>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
