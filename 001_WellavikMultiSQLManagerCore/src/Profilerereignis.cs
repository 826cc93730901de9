using System.Text.Json.Serialization;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Für die Ansicht aufbereitete Spalten eines Profilerereignisses.
/// </summary>
public sealed record Profilerereignis(
    [property: JsonPropertyName("ereignis")] string Ereignis,
    [property: JsonPropertyName("zeit")] DateTimeOffset Zeit,
    [property: JsonPropertyName("sitzung")] long? Sitzung,
    [property: JsonPropertyName("datenbank")] string? Datenbank,
    [property: JsonPropertyName("benutzer")] string? Benutzer,
    [property: JsonPropertyName("anwendung")] string? Anwendung,
    [property: JsonPropertyName("rechner")] string? Rechner,
    [property: JsonPropertyName("text")] string? Text,
    [property: JsonPropertyName("dauerMs")] double? DauerMs,
    [property: JsonPropertyName("cpuMs")] double? CpuMs,
    [property: JsonPropertyName("lesevorgaenge")] long? Lesevorgaenge,
    [property: JsonPropertyName("schreibvorgaenge")] long? Schreibvorgaenge,
    [property: JsonPropertyName("zeilen")] long? Zeilen,
    [property: JsonPropertyName("ergebnis")] string? Ergebnis,
    [property: JsonPropertyName("weitere")] IReadOnlyList<Planeigenschaft> Weitere);

/// <summary>
/// Eine Ereignisart, die ein Profiler aufzeichnen kann.
/// </summary>
/// <param name="Standard">Wird aufgezeichnet, wenn der Aufrufer keine Arten wählt.</param>
public sealed record Profilerereignisart(string Kennung, string Anzeigename, bool Standard, string Beschreibung);

/// <summary>
/// Was ein Profiler eines Plugins anbietet.
/// </summary>
/// <param name="Arten">Die aufzeichenbaren Ereignisarten.</param>
/// <param name="ManuellAnhalten">Ob der Lauf von Hand angehalten werden muss.</param>
/// <param name="Hinweis">Hinweis für die Anzeige.</param>
public sealed record Profilerbeschreibung(IReadOnlyList<Profilerereignisart> Arten, bool ManuellAnhalten, string Hinweis);
