using System.Text.Json;
using System.Text.Json.Serialization;
using Wellavik.MultiSQLManager.Core;
using Wellavik.MultiSQLManager.Plugins.MySql.Plugin;
using Wellavik.MultiSQLManager.Plugins.PostgreSql.Plugin;
using Wellavik.MultiSQLManager.Plugins.SqlServer;

namespace Wellavik.MultiSQLManager.Dienst;

[JsonSourceGenerationOptions(
	PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
	// Enum als lesbaren String serialisieren.
	UseStringEnumConverter = true,
	// record mit "string? Untertitel = null" wird nullable + optional erzeugt.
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
internal sealed partial class ProtokollJson : JsonSerializerContext
{
}
