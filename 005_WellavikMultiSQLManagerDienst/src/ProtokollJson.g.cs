#pragma warning disable CS0618 // Suppresses warnings about obsolete members being used, such as JsonSerializerOptions.IgnoreReadOnlyFields

namespace Wellavik.MultiSQLManager.Dienst
{
    using System;
    using System.Buffers;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Converters;
    using System.Text.Json.Serialization.Metadata;

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        UseStringEnumConverter = true,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 32)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Wellavik.MultiSQLManager.Dienst.PluginBeschreibung[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Wellavik.MultiSQLManager.Core.Verbindungsprofil))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Wellavik.MultiSQLManager.Core.Verbindungsprofil[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Wellavik.MultiSQLManager.Dienst.Verbindungsergebnis))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Wellavik.MultiSQLManager.Core.Knoten))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Wellavik.MultiSQLManager.Core.Knoten[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Wellavik.MultiSQLManager.Dienst.BefehlBeschreibung[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Wellavik.MultiSQLManager.Dienst.Dialogergebnis))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Wellavik.MultiSQLManager.Dienst.Anwendeergebnis))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Wellavik.MultiSQLManager.Dienst.Laufergebnis))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Wellavik.MultiSQLManager.Dienst.Tabellenergebnis))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Wellavik.MultiSQLManager.Core.Abfrageentwurf))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Wellavik.MultiSQLManager.Dienst.Katalogergebnis))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Wellavik.MultiSQLManager.Core.Abfrageoption[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(string))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(bool))]
    internal sealed partial class ProtokollJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>? _Boolean;

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Boolean
        {
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "The fast-path serializer always takes precedence before this can be called.")]
            get => _Boolean ?? (_Boolean = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> Create_NullableBoolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<bool>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?>? _NullableBoolean;

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> NullableBoolean
        {
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "The fast-path serializer always takes precedence before this can be called.")]
            get => _NullableBoolean ?? (_NullableBoolean = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal> Create_Decimal(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<decimal>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<decimal>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DecimalConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal>? _Decimal;

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal> Decimal
        {
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "The fast-path serializer always takes precedence before this can be called.")]
            get => _Decimal ?? (_Decimal = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal>)Options.GetTypeInfo(typeof(decimal)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal?> Create_NullableDecimal(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<decimal?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal?> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<decimal>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<decimal?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal?>? _NullableDecimal;

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal?> NullableDecimal
        {
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "The fast-path serializer always takes precedence before this can be called.")]
            get => _NullableDecimal ?? (_NullableDecimal = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<decimal?>)Options.GetTypeInfo(typeof(decimal?)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Wellavik.MultiSQLManager.Core.Abfrageentwurf> Create_Abfrageentwurf(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Wellavik.MultiSQLManager.Core.Abfrageentwurf>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Wellavik.MultiSQLManager.Core.Abfrageentwurf> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Wellavik.MultiSQLManager.Core.Abfrageentwurf>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Wellavik.MultiSQLManager.Core.Abfrageentwurf((global::System.Collections.Generic.IReadOnlyList<global::Wellavik.MultiSQLManager.Core.Entwurfspalte>)args[0], (bool)args[1], (int?)args[2], (bool)args[3]),
                    PropertyMetadataInitializer = _ => AbfrageentwurfPropInit(options),
                    ConstructorParameterMetadataInitializer = AbfrageentwurfCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Wellavik.MultiSQLManager.Core.Abfrageentwurf).GetConstructor(InstanceMemberBindingFlags, binder: null, [typeof(global::System.Collections.Generic.IReadOnlyList<global::Wellavik.MultiSQLManager.Core.Entwurfspalte>), typeof(bool), typeof(int?), typeof(bool)], null),
                    SerializeHandler = AbfrageentwurfSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Wellavik.MultiSQLManager.Core.Abfrageentwurf>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AbfrageentwurfPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Wellavik.MultiSQLManager.Core.Entwurfspalte>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Wellavik.MultiSQLManager.Core.Abfrageentwurf),
                Converter = null,
                Getter = static obj => ((global::Wellavik.MultiSQLManager.Core.Abfrageentwurf)obj).Spalten,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Spalten",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Wellavik.MultiSQLManager.Core.Abfrageentwurf).GetProperty("Spalten", InstanceMemberBindingFlags, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::Wellavik.MultiSQLManager.Core.Entwurfspalte>), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Wellavik.MultiSQLManager.Core.Abfrageentwurf),
                Converter = null,
                Getter = static obj => ((global::Wellavik.MultiSQLManager.Core.Abfrageentwurf)obj).Gruppieren,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Gruppieren",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Wellavik.MultiSQLManager.Core.Abfrageentwurf).GetProperty("Gruppieren", InstanceMemberBindingFlags, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Wellavik.MultiSQLManager.Core.Abfrageentwurf),
                Converter = null,
                Getter = static obj => ((global::Wellavik.MultiSQLManager.Core.Abfrageentwurf)obj).Zeilen,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Zeilen",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Wellavik.MultiSQLManager.Core.Abfrageentwurf).GetProperty("Zeilen", InstanceMemberBindingFlags, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Wellavik.MultiSQLManager.Core.Abfrageentwurf),
                Converter = null,
                Getter = static obj => ((global::Wellavik.MultiSQLManager.Core.Abfrageentwurf)obj).Eindeutig,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Eindeutig",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Wellavik.MultiSQLManager.Core.Abfrageentwurf).GetProperty("Eindeutig", InstanceMemberBindingFlags, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            return properties;
        }

        private void AbfrageentwurfSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Wellavik.MultiSQLManager.Core.Abfrageentwurf? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            global::System.Collections.Generic.IReadOnlyList<global::Wellavik.MultiSQLManager.Core.Entwurfspalte> __value_Spalten = value.Spalten;
            if (__value_Spalten is null)
            {
                ThrowPropertyNullException("spalten");
            }

            writer.WritePropertyName(PropName_spalten);
            IReadOnlyListEntwurfspalteSerializeHandler(writer, __value_Spalten);

            writer.WriteBoolean(PropName_gruppieren, value.Gruppieren);
            writer.WritePropertyName(PropName_zeilen);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Zeilen, NullableInt32);

            writer.WriteBoolean(PropName_eindeutig, value.Eindeutig);

            writer.WriteEndObject();

            static void ThrowPropertyNullException(string propertyName)
            {
                throw new global::System.Text.Json.JsonException($"The property or field '{propertyName}' on type '{"Abfrageentwurf"}' doesn't allow getting null values. Consider updating its nullability annotation.");
            }
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AbfrageentwurfCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Spalten",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Wellavik.MultiSQLManager.Core.Entwurfspalte>),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Gruppieren",
                ParameterType = typeof(bool),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Zeilen",
                ParameterType = typeof(int?),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Eindeutig",
                ParameterType = typeof(bool),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Wellavik.MultiSQLManager.Core.Abfrageentwurf>? _Abfrageentwurf;

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Wellavik.MultiSQLManager.Core.Abfrageentwurf> Abfrageentwurf
        {
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "The fast-path serializer always takes precedence before this can be called.")]
            get => _Abfrageentwurf ?? (_Abfrageentwurf = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Wellavik.MultiSQLManager.Core.Abfrageentwurf>)Options.GetTypeInfo(typeof(global::Wellavik.MultiSQLManager.Core.Abfrageentwurf)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Wellavik.MultiSQLManager.Core.Abfrageoption>? _Abfrageoption;

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Wellavik.MultiSQLManager.Core.Abfrageoption> Abfrageoption
        {
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "The fast-path serializer always takes precedence before this can be called.")]
            get => _Abfrageoption ?? (_Abfrageoption = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Wellavik.MultiSQLManager.Core.Abfrageoption>)Options.GetTypeInfo(typeof(global::Wellavik.MultiSQLManager.Core.Abfrageoption)));
        }

        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags =
            global::System.Reflection.BindingFlags.Instance |
            global::System.Reflection.BindingFlags.Public |
            global::System.Reflection.BindingFlags.NonPublic;
    }
}
#pragma warning restore CS0618
