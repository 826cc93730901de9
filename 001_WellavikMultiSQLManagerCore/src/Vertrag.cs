/*
 * Defines the contract between a host and database server plugins: enums that name object-tree
 * node kinds, dialog, script and plan kinds, field and option types, plus a 64-bit flag set of
 * capabilities. IServerPlugin is the core interface. It builds a DbConnection from a
 * Verbindungsprofil and a password, detects Faehigkeiten on that connection, splits script text
 * into Stapel batches and subscribes to server messages. It also lists child Knoten and produces
 * commands, scripts, dialogs and change scripts for them. The smaller interfaces that follow are
 * separate from IServerPlugin and cover extra behaviour such as renaming, foreign keys, live
 * statistics, profiling and execution plans.
 */
namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Members have no explicit values, so they are numbered by position from 0. Inserting a member
/// anywhere except the end renumbers every member after it.
/// </summary>
public enum Knotenart
{
    Server, Datenbankordner, Systemdatenbankordner, Datenbank,
    Schemaordner, Schema,
    Tabellenordner, Systemtabellenordner, Tabelle, Spaltenordner, Spalte,
    Schluesselordner, Schluessel, Einschraenkungsordner, Einschraenkung,
    Triggerordner, Trigger, Indexordner, Index, Statistikordner, Statistik,
    Sichtenordner, Sicht, Programmierbarkeitsordner,
    Prozedurordner, Prozedur, Funktionsordner, Funktion, Sequenzordner, Sequenz,
    Synonymordner, Synonym, Typordner, Typ,
    Sicherheitsordner, Anmeldungsordner, Anmeldung, Serverrollenordner, Serverrolle,
    Benutzerordner, Benutzer, Rollenordner, Rolle,
    Verwaltungsordner, Agentordner, Jobordner, Job,
    Erweiterungsordner, Zugang, Einstellungsgruppe, Einstellung, Erweiterungsschema,
    Sicherungsverlauf, Sicherungseintrag, Prozess,
    Serverobjekteordner, Sicherungsmedienordner, Sicherungsmedium,
    Endpunktordner, Endpunkt, Verbindungsserverordner, Verbindungsserver,
    Servertriggerordner, Servertrigger,
    Replikationsordner, Hochverfuegbarkeitsordner,
    Profilerordner, Profilersitzung,
    Bereichsordner, Bereichsobjekt,
    Ereignisordner, Ereignis, Systemtabelle,
}

public enum Dialogart
{
    Eigenschaften, Neu, Entwerfen, Sichern, Wiederherstellen,
    Berechtigungen, Aktivitaet, Verlauf, Loeschen,
    Wartung,
}

public enum Skriptart
{
    Erstellen, Aendern, Loeschen, LoeschenUndErstellen,
    Auswaehlen, Einfuegen, Aktualisieren, Entfernen, Ausfuehren, ErsteZeilen,
    ZeilenBearbeiten, Starten, Beenden,
}

public enum Planart { Geschaetzt, Tatsaechlich, Analysieren }

/// <summary>Sortierrichtung.</summary>
public enum Sortierung { Keine, Aufsteigend, Absteigend }

/// <summary>Wie die Zeilen einer Abfrage begrenzt werden.</summary>
public enum Zeilenbegrenzung { Top, Limit }

/// <summary>Art eines Vorschlags.</summary>
public enum Vorschlagsart { Spalte, Tabelle, Schema, Routine, Variable }

/// <summary>Art einer Tabellenverknüpfung.</summary>
public enum Verknuepfungsart { Innen, Links, Rechts, Voll }

/// <summary>Gruppierungsfunktion einer Ergebnisspalte.</summary>
public enum Gruppierung { Keine, GruppierenNach, Anzahl, Summe, Minimum, Maximum, Mittelwert }

/// <summary>Feldart eines Eingabefelds.</summary>
public enum Feldart { Text, Zahl, Wahrheit, Auswahl, Kennwort, Raster, Nurlesen, Aktion }

/// <summary>
/// Declares fewer kinds than Feldart, which also has text, password, grid, read-only and action
/// fields.
/// </summary>
public enum Optionsart { Wahrheit, Zahl, Auswahl }

/// <summary>
/// Backed by long, so 64 bits are available for independent capabilities, which are combined with
/// bitwise OR.
/// </summary>
[Flags]
public enum Faehigkeit : long
{
    /// <summary>
    /// The empty set. HasFlag(Keine) is true for every value, so a membership test for Keine says
    /// nothing.
    /// </summary>
    Keine = 0,
    /// <summary>
    /// The 1L operand keeps every shift in long arithmetic. Example: Tabellen | Sichten is 4 | 8 =
    /// 12, and (12 &amp; Tabellen) != 0 confirms that Tabellen is set.
    /// </summary>
    Datenbanken = 1L << 0, Schemas = 1L << 1, Tabellen = 1L << 2, Sichten = 1L << 3,
    Prozeduren = 1L << 4, Funktionen = 1L << 5, Sequenzen = 1L << 6, Synonyme = 1L << 7,
    Trigger = 1L << 8, Indizes = 1L << 9, Statistiken = 1L << 10,
    Anmeldungen = 1L << 11, Serverrollen = 1L << 12, Datenbankrollen = 1L << 13, Berechtigungen = 1L << 14,
    Verweigern = 1L << 15,
    Sicherung = 1L << 16, Wiederherstellung = 1L << 17, Wartung = 1L << 18,
    Aktivitaet = 1L << 19, SitzungBeenden = 1L << 20,
    AgentJobs = 1L << 21, Ledger = 1L << 22, Vektor = 1L << 23, JsonIndex = 1L << 24,
    /// <summary>
    /// Bits 0 to 29 are taken. A new flag takes the next free bit, 1L &lt;&lt; 30, because reusing
    /// a bit would make two capabilities indistinguishable.
    /// </summary>
    Tabellendesigner = 1L << 25, AgentLaeuft = 1L << 26,
    Abfragen = 1L << 27, Objektbaum = 1L << 28, Ausfuehrungsplan = 1L << 29,
}

public interface IServerPlugin
{
    PluginInfo Info { get; }
    /// <summary>
    /// The password is passed separately from the profile, so the profile itself does not carry it
    /// into the call.
    /// </summary>
    System.Data.Common.DbConnection ErzeugeVerbindung(Verbindungsprofil profil, string kennwort);
    /// <summary>
    /// Detection works on an already created connection, so ErzeugeVerbindung comes first.
    /// </summary>
    ValueTask<Faehigkeiten> ErkenneAsync(System.Data.Common.DbConnection verbindung, CancellationToken ct);
    IReadOnlyList<Stapel> TeileInStapel(string text);
    /// <summary>
    /// The caller owns the returned IDisposable that represents the subscription. Each Meldung is
    /// handed to ziel.
    /// </summary>
    IDisposable MeldungenAbonnieren(System.Data.Common.DbConnection verbindung, Action<Meldung> ziel);
    /// <summary>
    /// eltern is nullable, so a call with no parent node is part of the contract.
    /// </summary>
    ValueTask<IReadOnlyList<Knoten>> KinderAsync(Sitzungskontext kontext, Knoten? eltern, CancellationToken ct);
    IReadOnlyList<Befehl> Befehle(Sitzungskontext kontext, Knoten knoten);
    ValueTask<string> SkriptAsync(Sitzungskontext kontext, Knoten objekt, Skriptart art, CancellationToken ct);
    ValueTask<Dialogmodell> DialogAsync(Sitzungskontext kontext, Knoten knoten, Dialogart art, CancellationToken ct);
    /// <summary>
    /// Takes a Dialogmodell, typically the one from DialogAsync after editing, and returns the
    /// Aenderungsskript for it.
    /// </summary>
    ValueTask<Aenderungsskript> AnwendenAsync(Sitzungskontext kontext, Dialogmodell geaendert, CancellationToken ct);
}

public interface IFehlerverhalten { bool BeiFehlerWeiter { get; } }
public interface IZeilenzuordnung { int ZeileImSkript(Stapel stapel, Meldung meldung); }
/// <summary>
/// The nullable return lets an implementation produce no Meldung for an exception.
/// </summary>
public interface IAusnahmemeldung { Meldung? MeldungAus(Stapel stapel, Exception ausnahme); }
public interface IUmbenennen
{
    /// <summary>
    /// Nullable here, whereas LiveGrund in ILivestatistik returns a non-nullable string.
    /// </summary>
    string? UmbenennenGrund(Sitzungskontext kontext, Knoten knoten);
    ValueTask<Aenderungsskript> UmbenennenAsync(Sitzungskontext kontext, Knoten knoten, string neuerName, CancellationToken ct);
}
public interface IFremdschluessel
{
    ValueTask<IReadOnlyList<Fremdschluessel>> FremdschluesselAsync(Sitzungskontext kontext, Knoten tabelle, CancellationToken ct);
}
public interface ILivestatistik
{
    string LiveGrund(Sitzungskontext kontext);
    /// <summary>
    /// The nullable int allows the result to have no session number. LiesLiveAsync takes a plain
    /// int, so a null has to be handled before that call.
    /// </summary>
    ValueTask<int?> SitzungsnummerAsync(Sitzungskontext kontext, CancellationToken ct);
    ValueTask<IReadOnlyList<Ausfuehrungsplan>> LiesLiveAsync(Sitzungskontext kontext, int sitzung, CancellationToken ct);
}
public interface IProfiler
{
    string? ProfilerGrund(Sitzungskontext kontext);
    Profilerbeschreibung Profilerbeschreibung(Sitzungskontext kontext);
    ValueTask<IProfilerlauf> StarteProfilerAsync(Sitzungskontext kontext, Profileroptionen optionen, CancellationToken ct);
}
/// <summary>
/// A run is asynchronously disposable, so whoever starts it via StarteProfilerAsync disposes it,
/// for example with await using.
/// </summary>
public interface IProfilerlauf : IAsyncDisposable
{
    string Name { get; }
    ValueTask<IReadOnlyList<Profilerereignis>> LiesAsync(CancellationToken ct);
}
/// <summary>Zustandsprüfung nach dem Lauf.</summary>
public interface IZustandspruefung
{
    ValueTask<string?> PruefeNachLaufAsync(System.Data.Common.DbConnection verbindung, CancellationToken ct);
}

public interface IAusfuehrungsplan
{
    string? PlanGrund(Sitzungskontext kontext, Planart art);
    /// <summary>
    /// Plane is synchronous and returns a Planlauf. LiesPlan then turns an Ergebnismenge into plans
    /// for a given Planart.
    /// </summary>
    Planlauf Plane(Sitzungskontext kontext, string text, Planart art);
    IReadOnlyList<Ausfuehrungsplan> LiesPlan(Ergebnismenge menge, Planart art);
}

public interface IAbfrageoptionen
{
    IReadOnlyList<Abfrageoption> Abfrageoptionen(Sitzungskontext kontext);
    /// <summary>
    /// Builds script text from option values keyed by string.
    /// </summary>
    string Skript(Sitzungskontext kontext, IReadOnlyDictionary<string, string> werte);
}
