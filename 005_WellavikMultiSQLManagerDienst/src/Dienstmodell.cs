/*
 * Declares the immutable result and description records and a source-generated System.Text.Json
 * context covering them, the listed core types, strings and booleans. The context writes camelCase
 * names and enums as strings, and caps nesting at 32 levels. It also declares an exception type
 * that only carries a message.
 */
using System.Buffers;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Dienst;

/// <summary>
/// None of the positional parameters has a default, so with RespectRequiredConstructorParameters,
/// deserializing any of these records fails when a property is missing from the JSON.
/// </summary>
public sealed record PluginBeschreibung(string Kennung, string Produkt, string Fassung, string Bezug, string Hilfe, int StandardPort, IReadOnlyList<string> Optionen, Verbindungsprofil Vorlage, Anmeldeart[] Anmeldearten);
public sealed record Verbindungsergebnis(bool Erfolgreich, string Meldung, IReadOnlyList<string> Hinweise);
public sealed record Dialogergebnis(IReadOnlyList<Dialogseite> Seiten, Dialogmodell Modell);
public sealed record Anwendeergebnis(IReadOnlyList<Dialogfeld> Felder);
/// <summary>
/// Under RespectNullableAnnotations, JSON null is rejected for non-nullable properties such as
/// Meldung, but Zeilen and BetroffeneZeilen may carry null.
/// </summary>
public sealed record Laufergebnis(bool Erfolgreich, bool Leer, bool Ausgabe, string Meldung, long Dauer, int? Zeilen, int? BetroffeneZeilen, IReadOnlyList<Tabellenspalte> Spalten, IReadOnlyList<IReadOnlyList<string?>> Tabelle, IReadOnlyDictionary<string, string?> Rueckgabewerte);
public sealed record BefehlBeschreibung(long Kennung, Skriptart Skriptart, string Text);
public sealed record Katalogergebnis(IReadOnlyList<Katalogspalte> Spalten, IReadOnlyList<Katalogroutine> Routinen);
public sealed record Tabellenergebnis(IReadOnlyList<Tabellenspalte> Spalten, IReadOnlyList<IReadOnlyList<string?>> Tabelle, bool Eindeutig);

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, UseStringEnumConverter = true, RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true, MaxDepth = 32)]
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
internal sealed partial class ProtokollJson : JsonSerializerContext;
/// <summary>
/// The primary constructor passes the message straight to Exception and adds no other members.
/// </summary>
internal sealed class Anfragefehler(string meldung) : Exception(meldung);
