/*
 * Supplies System.Text.Json metadata for nullable Dialogart values and for Dialogfeld objects
 * within the ProtokollJson context. Each public property caches its metadata after the first
 * lookup through Options. Each Create_ method first defers to a converter registered at runtime in
 * the options. Only if none exists does it build a nullable converter or object metadata.
 */
#pragma warning disable CS0162, CS0219, CS1591, SYSLIB1223

using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Dienst
{
    internal sealed partial class ProtokollJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        public JsonTypeInfo<Dialogart?> NullableDialogart
        {
            // Lazy cache: the first read resolves through Options and stores the result. Later
            // reads reuse the stored result.
            get => _NullableDialogart ?? (_NullableDialogart = (JsonTypeInfo<Dialogart?>)Options.GetTypeInfo(typeof(Dialogart?)));
        }

        private JsonTypeInfo<Dialogart?> Create_NullableDialogart(JsonSerializerOptions options)
        {
            // A runtime-registered converter for Dialogart? takes precedence. Otherwise the
            // nullable wrapper around Dialogart's converter maps JSON null to a null value.
            if (!TryGetTypeInfoForRuntimeCustomConverter<Dialogart?>(options, out JsonTypeInfo<Dialogart?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<Dialogart>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<Dialogart?>(options, converter);
            }

            // Records this context as the resolver that produced the metadata.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<Dialogfeld> Dialogfeld
        {
            get => _Dialogfeld ?? (_Dialogfeld = (JsonTypeInfo<Dialogfeld>)Options.GetTypeInfo(typeof(Dialogfeld)));
        }

        private JsonTypeInfo<Dialogfeld> Create_Dialogfeld(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<Dialogfeld>(options, out JsonTypeInfo<Dialogfeld> jsonTypeInfo))
            {
                // With ObjectCreator null, reading builds Dialogfeld only through its 13-argument
                // constructor. The args indices follow constructor parameter order: args[2] is the
                // Feldart, args[6] and args[7] are nullable decimals, and args[12] is the nested
                // string lists. The attribute provider locates that constructor by exactly this
                // type list.
                JsonObjectInfoValues<Dialogfeld> objectInfo = new JsonObjectInfoValues<Dialogfeld>(){ObjectCreator = null, ObjectWithParameterizedConstructorCreator = args => new Dialogfeld((string)args[0], (string)args[1], (Feldart)args[2], (string?)args[3], (string?)args[4], (global::System.Collections.Generic.IReadOnlyList<string>?)args[5], (decimal?)args[6], (decimal?)args[7], (bool)args[8], (bool)args[9], (string?)args[10], (global::System.Collections.Generic.IReadOnlyList<string>?)args[11], (global::System.Collections.Generic.IReadOnlyList<global::System.Collections.Generic.IReadOnlyList<string>>?)args[12]), PropertyMetadataInitializer = _ => DialogfeldPropInit(options), ConstructorParameterMetadataInitializer = DialogfeldCtorParamInit, ConstructorAttributeProviderFactory = static () => typeof(Dialogfeld).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, types: [typeof(string), typeof(string), typeof(Feldart), typeof(string), typeof(string), typeof(global::System.Collections.Generic.IReadOnlyList<string>), typeof(decimal?), typeof(decimal?), typeof(bool), typeof(bool), typeof(string), typeof(global::System.Collections.Generic.IReadOnlyList<string>), typeof(global::System.Collections.Generic.IReadOnlyList<global::System.Collections.Generic.IReadOnlyList<string>>)], modifiers: null), SerializeHandler = DialogfeldSerializeHandler};
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // default leaves number handling for Dialogfeld to the options.
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
