/*
 * Builds the ordered list of context-menu commands for one tree node, each either enabled or
 * disabled with a reason. Fuer switches on the node kind and appends entries through Ein, Aus and
 * Mit. Mit enables an entry only if the session's capabilities contain the required one, and
 * otherwise asks Grund for the reason text. SkriptBefehle turns a Skriptart array into one script
 * command per entry. For tables, views and indexes, the message from Unvollstaendig disables the
 * entries that need the node's database, schema and name.
 */
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Die Fähigkeiten des Knotens steuern, welche Befehle zählen.
/// </summary>
internal static class Befehlsbau
{
    /// <summary>
    /// Both arguments must be non-null. Entries appear in the order they are added here. A node
    /// kind with no case gets an empty list, or only the refresh entry if it has children.
    /// </summary>
    internal static IReadOnlyList<Befehl> Fuer(Sitzungskontext kontext, Knoten knoten)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentNullException.ThrowIfNull(knoten);

        var f = kontext.Faehigkeiten;
        var liste = new List<Befehl>(16);

        switch (knoten.Art)
        {
            case Knotenart.Server:
                liste.Add(Ein("dialog.eigenschaften", "Eigenschaften", new DialogZiel(Dialogart.Eigenschaften)));
                liste.Add(Mit(f, Faehigkeit.Aktivitaet, "dialog.aktivitaet", "Aktivitätsmonitor", new DialogZiel(Dialogart.Aktivitaet)));
                liste.Add(Ein("abfrage.neu", "Neue Abfrage", new AbfrageZiel(string.Empty, false)));
                break;

            case Knotenart.Datenbank:
                Datenbank(f, knoten, liste);
                break;

            case Knotenart.Tabellenordner:
                liste.Add(Mit(f, Faehigkeit.Tabellendesigner, "dialog.neu", "Neue Tabelle…", new DialogZiel(Dialogart.Neu)));
                break;

            case Knotenart.Tabelle:
                Tabelle(f, knoten, liste);
                break;

            case Knotenart.Sicht:
                // Zeilen disables this entry with the incompleteness message if one exists;
                // otherwise the Sichten capability decides.
                liste.Add(Zeilen(f, Faehigkeit.Sichten, Unvollstaendig(knoten), "abfrage.top1000", "Erste 1000 Zeilen auswählen",
                    Skriptart.ErsteZeilen));
                // Materialized views get MatSichtSkripte, which has no Aendern (CREATE OR REPLACE)
                // entry; plain views get SichtSkripte.
                SkriptBefehle(f, Faehigkeit.Sichten, "Sicht",
                    Skripte.IstMaterialisiert(knoten) ? MatSichtSkripte : SichtSkripte, liste);
                liste.Add(Mit(f, Faehigkeit.Sichten, "dialog.eigenschaften", "Eigenschaften", new DialogZiel(Dialogart.Eigenschaften)));
                break;

            case Knotenart.Prozedur:
                SkriptBefehle(f, Faehigkeit.Prozeduren, "Prozedur", ProzedurSkripte, liste);
                break;

            case Knotenart.Funktion:
                // The last of the five script entries depends on Skripte.LiefertMenge: a function
                // that returns a set gets Auswaehlen (SELECT), any other gets Ausfuehren.
                SkriptBefehle(f, Faehigkeit.Funktionen, "Funktion",
                    new[]
                    {
                        Skriptart.Erstellen, Skriptart.Aendern, Skriptart.Loeschen,
                        Skriptart.LoeschenUndErstellen,
                        Skripte.LiefertMenge(knoten) ? Skriptart.Auswaehlen : Skriptart.Ausfuehren,
                    }, liste);
                break;

            case Knotenart.Trigger:
                SkriptBefehle(f, Faehigkeit.Trigger, "Trigger", ErstellenLoeschen, liste);
                break;

            case Knotenart.Index:
                SkriptBefehle(f, Faehigkeit.Indizes, "Index", ErstellenLoeschen, liste);
                // Index maintenance receives the incompleteness message, so it can be disabled for
                // the same reason as the view and table entries.
                Wartung.Index(f, knoten, Unvollstaendig(knoten), liste);
                break;

            case Knotenart.Prozess:
                // Process nodes are handled by Aktivitaet.Befehle, which receives the whole
                // context rather than only the capabilities.
                Aktivitaet.Befehle(kontext, knoten, liste);
                break;

            case Knotenart.Sequenz:
                SkriptBefehle(f, Faehigkeit.Sequenzen, "Sequenz", ErstellenLoeschen, liste);
                liste.Add(Mit(f, Faehigkeit.Sequenzen, "dialog.eigenschaften", "Eigenschaften", new DialogZiel(Dialogart.Eigenschaften)));
                break;

            case Knotenart.Typ:
                SkriptBefehle(f, Faehigkeit.Keine, "Typ", ErstellenLoeschen, liste);
                break;

            case Knotenart.Schema:
                SkriptBefehle(f, Faehigkeit.Schemas, "Schema", ErstellenLoeschen, liste);
                break;

            case Knotenart.Anmeldungsordner:
            case Knotenart.Rollenordner:
            {
                // The two folder kinds share one case; the node kind picks both the capability and
                // the label of the single "new" entry.
                var neuFaehigkeit = knoten.Art == Knotenart.Anmeldungsordner
                    ? Faehigkeit.Anmeldungen
                    : Faehigkeit.Datenbankrollen;

                liste.Add(Mit(f, neuFaehigkeit, "dialog.neu", knoten.Art == Knotenart.Anmeldungsordner
                    ? "Neue Anmeldung…" : "Neue Rolle…", new DialogZiel(Dialogart.Neu)));
                break;
            }

            case Knotenart.Anmeldung:
            case Knotenart.Rolle:
            {
                // Properties and "new" are both gated by the same capability, so both are enabled
                // together or disabled with the same reason.
                var faehigkeit = knoten.Art == Knotenart.Anmeldung
                    ? Faehigkeit.Anmeldungen : Faehigkeit.Datenbankrollen;

                liste.Add(Mit(f, faehigkeit, "dialog.eigenschaften", "Eigenschaften", new DialogZiel(Dialogart.Eigenschaften)));
                liste.Add(Mit(f, faehigkeit, "dialog.neu", knoten.Art == Knotenart.Anmeldung
                    ? "Neue Anmeldung…" : "Neue Rolle…", new DialogZiel(Dialogart.Neu)));
                break;
            }
        }

        // The refresh entry goes last for any kind with children and is never gated by a
        // capability.
        if (knoten.HatKinder)
            liste.Add(Ein("aktualisieren", "Aktualisieren", new AktualisierenZiel()));

        return liste;
    }

    /// <summary>
    /// Creates an enabled command with no reason.
    /// </summary>
    private static Befehl Ein(string kennung, string text, Befehlsziel ziel)
        => new(kennung, text, ziel, true, null);

    /// <summary>
    /// Creates a disabled command that carries the reason shown to the user.
    /// </summary>
    private static Befehl Aus(string kennung, string text, Befehlsziel ziel, string grund)
        => new(kennung, text, ziel, false, grund);

    /// <summary>
    /// The only place where capabilities decide between enabled and disabled.
    /// </summary>
    private static Befehl Mit(Faehigkeiten f, Faehigkeit fh, string kennung, string text, Befehlsziel ziel)
        => f.Hat(fh) ? Ein(kennung, text, ziel) : Aus(kennung, text, ziel, Grund(f, fh));

    /// <summary>
    /// Uses the reason stored in f.Gruende when it is present and not blank; otherwise it builds a
    /// generic sentence from the capability's name. For example, Sicherung with no stored reason
    /// gives "Der Server unterstützt Sicherung nicht.".
    /// </summary>
    private static string Grund(Faehigkeiten f, Faehigkeit fh)
        => f.Gruende.TryGetValue(fh, out var grund) && !string.IsNullOrWhiteSpace(grund)
            ? grund : $"Der Server unterstützt {fh} nicht.";

    /// <summary>
    /// The default arm covers Ausfuehren and every value not listed, such as ErsteZeilen.
    /// </summary>
    private static string Name(Skriptart art) => art switch
    {
        Skriptart.Erstellen => "Erstellen (CREATE)",
        Skriptart.Aendern => "Ändern (CREATE OR REPLACE)",
        Skriptart.Loeschen => "Löschen (DROP)",
        Skriptart.LoeschenUndErstellen => "Löschen und Erstellen (DROP und CREATE)",
        Skriptart.Auswaehlen => "Auswählen (SELECT)",
        Skriptart.Einfuegen => "Einfügen (INSERT)",
        Skriptart.Aktualisieren => "Aktualisieren (UPDATE)",
        Skriptart.Entfernen => "Entfernen (DELETE)",
        _ => "Ausführen (CALL bzw. SELECT)",
    };

    /// <summary>
    /// Every entry is gated by the same capability fh, so the whole group is either enabled or
    /// disabled. For example, LoeschenUndErstellen on a table gives the id
    /// "skript.loeschenunderstellen" and the text "Skript für Tabelle als &gt; Löschen und
    /// Erstellen (DROP und CREATE)".
    /// </summary>
    private static void SkriptBefehle(Faehigkeiten f, Faehigkeit fh, string objektart, Skriptart[] arten, List<Befehl> liste)
    {
        foreach (var art in arten)
            liste.Add(Mit(f, fh, "skript." + art.ToString().ToLowerInvariant(),
                $"Skript für {objektart} als > {Name(art)}", new SkriptZiel(art)));
    }

    /// <summary>
    /// Tables have the data scripts (SELECT, INSERT, UPDATE, DELETE) but no Aendern entry.
    /// </summary>
    private static readonly Skriptart[] TabellenSkripte =
    {
        Skriptart.Erstellen, Skriptart.Loeschen, Skriptart.LoeschenUndErstellen,
        Skriptart.Auswaehlen, Skriptart.Einfuegen, Skriptart.Aktualisieren, Skriptart.Entfernen,
    };

    /// <summary>Sequenzen, Typen, Trigger, Indizes, Schemata und Datenbanken.</summary>
    private static readonly Skriptart[] ErstellenLoeschen =
    {
        Skriptart.Erstellen, Skriptart.Loeschen, Skriptart.LoeschenUndErstellen,
    };

    /// <summary>
    /// View scripts, including Aendern as CREATE OR REPLACE.
    /// </summary>
    private static readonly Skriptart[] SichtSkripte =
    {
        Skriptart.Erstellen, Skriptart.Aendern, Skriptart.Loeschen,
        Skriptart.LoeschenUndErstellen, Skriptart.Auswaehlen,
    };

    /// <summary>
    /// The same as SichtSkripte but without Aendern.
    /// </summary>
    private static readonly Skriptart[] MatSichtSkripte =
    {
        Skriptart.Erstellen, Skriptart.Loeschen,
        Skriptart.LoeschenUndErstellen, Skriptart.Auswaehlen,
    };

    /// <summary>
    /// Procedures end with Ausfuehren, which Name labels as CALL or SELECT.
    /// </summary>
    private static readonly Skriptart[] ProzedurSkripte =
    {
        Skriptart.Erstellen, Skriptart.Aendern, Skriptart.Loeschen,
        Skriptart.LoeschenUndErstellen, Skriptart.Ausfuehren,
    };

    // ------------------------------------------------------------------ Datenbank
    private static void Datenbank(Faehigkeiten f, Knoten knoten, List<Befehl> liste)
    {
        // Die Datenbank, in der die neue Abfrage läuft. Fehlt der Name im Objekt, auf den
        // Anzeigenamen zurückfallen.
        var datenbank = knoten.Objekt?.Datenbank ?? knoten.Anzeigename;
        // Whether the node has children is taken as the sign that the database can be reached;
        // without children, the query and maintenance entries are disabled.
        var erreichbar = knoten.HatKinder;

        // The new query starts with a SQL line comment naming the database. The name passes
        // through PgText.Bezeichner and PgText.Entschaerfe before it is inserted, and the line
        // ends with a newline.
        var vonHier = new AbfrageZiel("-- Datenbank: " + PgText.Entschaerfe(PgText.Bezeichner(datenbank)) + "\n", false);
        // A non-empty subtitle is added in parentheses. For example, the subtitle "offline" gives
        // "Die Datenbank ist nicht verfügbar (offline).".
        var grund   = "Die Datenbank ist nicht verfügbar" + (string.IsNullOrEmpty(knoten.Untertitel) ? "." : " (" + knoten.Untertitel + ").");

        liste.Add(erreichbar ? Ein("abfrage.neu", "Neue Abfrage", vonHier)
                             : Aus("abfrage.neu", "Neue Abfrage", vonHier, grund));
        // Properties stay enabled even when the database cannot be reached.
        liste.Add(Ein("dialog.eigenschaften", "Eigenschaften", new DialogZiel(Dialogart.Eigenschaften)));
        liste.Add(Mit(f, Faehigkeit.Sicherung, "dialog.sichern", "Sichern…", new DialogZiel(Dialogart.Sichern)));
        liste.Add(Mit(f, Faehigkeit.Wiederherstellung, "dialog.wiederherstellen", "Wiederherstellen…", new DialogZiel(Dialogart.Wiederherstellen)));

        // Maintenance receives null when the database is reachable and the reason text when it is
        // not.
        Wartung.Datenbank(f, datenbank, erreichbar ? null : grund, liste);

        // Database script entries are always enabled, with no capability check, unlike those built
        // by SkriptBefehle.
        foreach (var art in ErstellenLoeschen)
            liste.Add(Ein("skript." + art.ToString().ToLowerInvariant(),
                $"Skript für Datenbank als > {Name(art)}", new SkriptZiel(art)));
    }

    // ------------------------------------------------------------------ Tabelle
    private static void Tabelle(Faehigkeiten f, Knoten knoten, List<Befehl> liste)
    {
        // Computed once and reused, so every table entry reports the same reason.
        var unvollstaendig = Unvollstaendig(knoten);

        liste.Add(Zeilen(f, Faehigkeit.Tabellen, unvollstaendig, "abfrage.top1000",
            "Erste 1000 Zeilen auswählen", Skriptart.ErsteZeilen));
        liste.Add(Zeilen(f, Faehigkeit.Tabellen, unvollstaendig, "abfrage.bearbeiten200",
            "Erste 200 Zeilen bearbeiten", Skriptart.ZeilenBearbeiten));

        // Der Entwurfsdialog ändert Spalten (ALTER TABLE).
        var entwurf = new DialogZiel(Dialogart.Entwerfen);

        // An incomplete node disables the designer with its own message before the
        // Tabellendesigner capability is checked.
        liste.Add(unvollstaendig is null
            ? Mit(f, Faehigkeit.Tabellendesigner, "dialog.entwerfen", "Entwerfen", entwurf)
            : Aus("dialog.entwerfen", "Entwerfen", entwurf, unvollstaendig));

        // Script entries ignore incompleteness; only the Tabellen capability decides them.
        SkriptBefehle(f, Faehigkeit.Tabellen, "Tabelle", TabellenSkripte, liste);
        Wartung.Tabelle(f, knoten, unvollstaendig, liste);
        // The same precedence as for Entwerfen: incompleteness first, then capability.
        liste.Add(unvollstaendig is null
            ? Mit(f, Faehigkeit.Tabellen, "dialog.eigenschaften", "Eigenschaften", new DialogZiel(Dialogart.Eigenschaften))
            : Aus("dialog.eigenschaften", "Eigenschaften", new DialogZiel(Dialogart.Eigenschaften), unvollstaendig));
    }

    /// <summary>Eine Abfrage, die vom Knoten aufgebaut wird, braucht Schema und Name.</summary>
    private static Befehl Zeilen(Faehigkeiten f, Faehigkeit fh, string? unvollstaendig,
        string kennung, string text, Skriptart art)
    {
        var ziel = new SkriptAbfrageZiel(art, true);
        return unvollstaendig is null ? Mit(f, fh, kennung, text, ziel) : Aus(kennung, text, ziel, unvollstaendig);
    }

    /// <summary>
    /// The checks run in order and the first gap wins. A null object counts as a missing database.
    /// For example, a database of "db" with a null schema and an empty name reports the schema, not
    /// the name. It returns null only when all three values are non-empty.
    /// </summary>
    private static string? Unvollstaendig(Knoten knoten) => knoten.Objekt switch
    {
        null or { Datenbank: "" or null } => "Der Knoten nennt keine Datenbank.",
        { Schema: "" or null }          => "Der Knoten nennt kein Schema.",
        { Name: "" or null }            => "Der Knoten nennt keinen Namen.",
        _                               => null,
    };
}
