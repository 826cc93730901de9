using System.Text.Json.Serialization;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Dienst
{
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        UseStringEnumConverter = true,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 32)]
    [JsonSerializable(typeof(PluginBeschreibung[]))]
    [JsonSerializable(typeof(Verbindungsprofil))]
    [JsonSerializable(typeof(Verbindungsprofil[]))]
    [JsonSerializable(typeof(Verbindungsergebnis))]
    [JsonSerializable(typeof(Knoten))]
    [JsonSerializable(typeof(Knoten[]))]
    [JsonSerializable(typeof(BefehlBeschreibung[]))]
    [JsonSerializable(typeof(Dialogergebnis))]
    [JsonSerializable(typeof(Anwendeergebnis))]
    [JsonSerializable(typeof(Laufergebnis))]
    [JsonSerializable(typeof(Tabellenergebnis))]
    [JsonSerializable(typeof(Abfrageentwurf))]
    [JsonSerializable(typeof(Katalogergebnis))]
    [JsonSerializable(typeof(Abfrageoption[]))]
    [JsonSerializable(typeof(string))]
    [JsonSerializable(typeof(bool))]
    [JsonSerializable(typeof(Dialogmodell))]
    [JsonSerializable(typeof(Skriptart))]
    [JsonSerializable(typeof(Dialogart))]
    [JsonSerializable(typeof(Planart))]
    [JsonSerializable(typeof(Profileroptionen))]
    [JsonSerializable(typeof(IReadOnlyDictionary<string, string>))]
    [JsonSerializable(typeof(Ausfuehrungsplan))]
    [JsonSerializable(typeof(Profilerereignis[]))]
    internal sealed partial class ProtokollJson : JsonSerializerContext { }
}
