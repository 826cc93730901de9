#pragma warning disable

namespace Wellavik.MultiSQLManager.Dienst
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    using SYSLib = global::System;
    using SYSText_Json = global::System.Text.Json;
    using TBefehlBeschreibung = global::Wellavik.MultiSQLManager.Dienst.BefehlBeschreibung;
    using TAnwendeergebnis = global::Wellavik.MultiSQLManager.Dienst.Anwendeergebnis;
    using T3 = global::System.Boolean;
    using T4 = global::System.String;

    /// <summary>
    /// Provides source generated contracts for a given serialization configuration.
    /// </summary>
    internal sealed partial class ProtokollJson : JsonSerializerContext
    {
        private JsonTypeInfo<TAnwendeergebnis> Create_Anwendeergebnis(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<TAnwendeergebnis>(options, out JsonTypeInfo<TAnwendeergebnis> jsonTypeInfo))
            {
                JsonObjectInfoValues<TAnwendeergebnis> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new TAnwendeergebnis((T4?)args[0], (T4)args[1], (IReadOnlyList<T4>)args[2], (T3)args[3]),
                    PropertyMetadataInitializer = _ => AnwendeergebnisPropInit(options),
                    ConstructorParameterMetadataInitializer = AnwendeergebnisCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(TAnwendeergebnis).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new global::System.Type[]{typeof(T4), typeof(T4), typeof(IReadOnlyList<T4>), typeof(T3)}, null),
                    SerializeHandler = AnwendeergebnisSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<TAnwendeergebnis>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] AnwendeergebnisPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[4];
            JsonPropertyInfoValues<T4?> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(TAnwendeergebnis),
                Converter = null,
                Getter = static obj => ((TAnwendeergebnis)obj).Skript,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Skript",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(TAnwendeergebnis).GetProperty("Skript", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(T4), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<T4?>(options, info0);

            JsonPropertyInfoValues<T4> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(TAnwendeergebnis),
                Converter = null,
                Getter = static obj => ((TAnwendeergebnis)obj).Text,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Text",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(TAnwendeergebnis).GetProperty("Text", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(T4), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<T4>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            JsonPropertyInfoValues<IReadOnlyList<T4>> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(TAnwendeergebnis),
                Converter = null,
                Getter = static obj => ((TAnwendeergebnis)obj).Hinweise,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Hinweise",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(TAnwendeergebnis).GetProperty("Hinweise", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(IReadOnlyList<T4>), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<IReadOnlyList<T4>>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            JsonPropertyInfoValues<T3> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(TAnwendeergebnis),
                Converter = null,
                Getter = static obj => ((TAnwendeergebnis)obj).Leer,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Leer",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(TAnwendeergebnis).GetProperty("Leer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(T3), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<T3>(options, info3);
            return properties;
        }

        private void AnwendeergebnisSerializeHandler(Utf8JsonWriter writer, TAnwendeergebnis value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            static void ThrowPropertyNullException(string propertyName) { throw new SYSText_Json.JsonException(SYSLib.String.Format("The property or field '{0}' on type '{1}' doesn't allow getting null values. Consider updating its nullability annotation.", propertyName, "Anwendeergebnis")); }

            writer.WriteStartObject();
            writer.WriteString(PropName_skript, value.Skript);
            {
                var __value_Text = value.Text;
                if (__value_Text is null)
                {
                    ThrowPropertyNullException("text");
                }

                writer.WriteString(PropName_text, __value_Text);
            }

            {
                var __value_Hinweise = value.Hinweise;
                if (__value_Hinweise is null)
                {
                    ThrowPropertyNullException("hinweise");
                }

                writer.WritePropertyName(PropName_hinweise);
                IReadOnlyListStringSerializeHandler(writer, __value_Hinweise);
            }

            writer.WriteBoolean(PropName_leer, value.Leer);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] AnwendeergebnisCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Skript",
                ParameterType = typeof(T4),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Text",
                ParameterType = typeof(T4),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Hinweise",
                ParameterType = typeof(IReadOnlyList<T4>),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Leer",
                ParameterType = typeof(T3),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            }
        };

        public JsonTypeInfo<TBefehlBeschreibung> BefehlBeschreibung => _BefehlBeschreibung ??= (JsonTypeInfo<TBefehlBeschreibung>)Options.GetTypeInfo(typeof(TBefehlBeschreibung));

        private JsonTypeInfo<TBefehlBeschreibung> Create_BefehlBeschreibung(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<TBefehlBeschreibung>(options, out JsonTypeInfo<TBefehlBeschreibung> jsonTypeInfo))
            {
                JsonObjectInfoValues<TBefehlBeschreibung> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new TBefehlBeschreibung((T4)args[0], (T4)args[1], (T3)args[2], (T4)args[3], (T4)args[4], (global::Wellavik.MultiSQLManager.Core.Skriptart?)args[5], (global::Wellavik.MultiSQLManager.Core.Dialogart?)args[6], (T4?)args[7], (bool?)args[8]),
                    PropertyMetadataInitializer = _ => BefehlBeschreibungPropInit(options),
                    ConstructorParameterMetadataInitializer = BefehlBeschreibungCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(TBefehlBeschreibung).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new global::System.Type[]{typeof(T4), typeof(T4), typeof(T3), typeof(T4), typeof(T4), typeof(global::Wellavik.MultiSQLManager.Core.Skriptart?), typeof(global::Wellavik.MultiSQLManager.Core.Dialogart?), typeof(T4), typeof(bool?)}, null),
                    SerializeHandler = BefehlBeschreibungSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<TBefehlBeschreibung>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
