/*
 * Builds the ordered list of context-menu commands for one tree node, branching on the node's
 * kind. Each command comes out either enabled or disabled with a reason. Mit checks a server
 * capability, while Dialog and Zeilen first check that the node names a database and an object and
 * only then fall back to the capability check. Script commands come from fixed arrays of script
 * kinds, one command per entry. Some kinds hand the shared list to Aktivitaet, Wartung or
 * Ereignisse to append their own commands, and nodes with children get a refresh command last.
 */
using System;
using System.Collections.Generic;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Baut die Befehle für das Kontextmenü eines Knotens. Fehlt dem Server eine
/// Fähigkeit oder dem Knoten ein Name, wird der Befehl nicht ausgeblendet,
/// sondern gedimmt und mit seinem Grund gezeigt.
/// </summary>
internal static class Befehlsbau
{
    /// <summary>
    /// Returns a new list per call, and the order in which commands are added is the menu order. A
    /// node kind with no case here adds nothing, so such a node gets an empty list or only the
    /// refresh command.
    /// </summary>
    internal static IReadOnlyList<Befehl> Fuer(Sitzungskontext kontext, Knoten knoten)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentNullException.ThrowIfNull(knoten);
        var f = kontext.Faehigkeiten;
        // 12 is only the starting capacity; the list grows if a case adds more.
        var liste = new List<Befehl>(12);

        switch (knoten.Art)
        {
            case Knotenart.Server:
                // The server-level query starts with empty text, unlike the database case, which
                // prefills a USE statement.
                liste.Add(Ein("abfrage.neu", "Neue Abfrage", new AbfrageZiel(string.Empty, false)));
                liste.Add(Ein("dialog.eigenschaften", "Eigenschaften",
                    new DialogZiel(Dialogart.Eigenschaften)));
                liste.Add(Mit(f, Faehigkeit.Aktivitaet, "dialog.aktivitaet", "Aktivitätsmonitor",
                    new DialogZiel(Dialogart.Aktivitaet)));
                break;

            case Knotenart.Prozess:
                // Aktivitaet appends the process node's commands into the same list; for this case
                // the switch has added nothing before them.
                Aktivitaet.Befehle(kontext, knoten, liste);
                break;

            case Knotenart.Datenbank:
                Datenbank(f, knoten, liste);
                break;

            case Knotenart.Tabellenordner:
                liste.Add(Mit(f, Faehigkeit.Tabellendesigner, "dialog.neu", "Neue Tabelle…",
                    new DialogZiel(Dialogart.Neu)));
                break;

            case Knotenart.Tabelle:
                {
                    // Computed once and shared by the row and dialog commands below, which are
                    // dimmed with this reason even when the server has the capability. The script
                    // commands depend only on the capability. The database is checked before the
                    // name, so a node lacking both reports the missing database.
                    var fehlt = Unvollstaendig(knoten);
                    liste.Add(Zeilen(f, Faehigkeit.Tabellen, fehlt,
                        "abfrage.top1000", "Erste 1000 Zeilen auswählen", Skriptart.ErsteZeilen));
                    liste.Add(Zeilen(f, Faehigkeit.Tabellen, fehlt,
                        "abfrage.bearbeiten200", "Erste 200 Zeilen bearbeiten", Skriptart.ZeilenBearbeiten));
                    liste.Add(Dialog(f, Faehigkeit.Tabellendesigner, fehlt,
                        "dialog.entwerfen", "Entwerfen", Dialogart.Entwerfen));
                    // Adds seven script commands, one per entry of TabellenSkripte, in array
                    // order.
                    SkriptBefehle(f, Faehigkeit.Tabellen, "Tabelle", TabellenSkripte, liste);
                    // Wartung appends into the list between the script commands and Eigenschaften
                    // and is given the same incompleteness reason.
                    Wartung.Tabelle(f, knoten, fehlt, liste);
                    liste.Add(Dialog(f, Faehigkeit.Tabellen, fehlt,
                        "dialog.eigenschaften", "Eigenschaften", Dialogart.Eigenschaften));
                    break;
                }

            case Knotenart.Sicht:
                liste.Add(Zeilen(f, Faehigkeit.Sichten, Unvollstaendig(knoten),
                    "abfrage.top1000", "Erste 1000 Zeilen auswählen", Skriptart.ErsteZeilen));
                SkriptBefehle(f, Faehigkeit.Sichten, "Sicht", SichtSkripte, liste);
                liste.Add(Dialog(f, Faehigkeit.Sichten, Unvollstaendig(knoten),
                    "dialog.eigenschaften", "Eigenschaften", Dialogart.Eigenschaften));
                break;

            case Knotenart.Prozedur:
                SkriptBefehle(f, Faehigkeit.Prozeduren, "Prozedur", RoutinenSkripte, liste);
                break;

            case Knotenart.Funktion:
                SkriptBefehle(f, Faehigkeit.Funktionen, "Funktion", RoutinenSkripte, liste);
                break;

            case Knotenart.Trigger:
                SkriptBefehle(f, Faehigkeit.Trigger, "Trigger", ErstellenLoeschen, liste);
                break;

            case Knotenart.Index:
                SkriptBefehle(f, Faehigkeit.Indizes, "Index", ErstellenLoeschen, liste);
                break;

            case Knotenart.Ereignis:
                // Ereignisse adds its commands before the scripts and gets the node's
                // incompleteness reason; the event script commands are checked against the
                // AgentJobs capability.
                Ereignisse.Befehle(f, knoten, Unvollstaendig(knoten), liste);
                SkriptBefehle(f, Faehigkeit.AgentJobs, "Ereignis", ErstellenLoeschen, liste);
                break;

            case Knotenart.Sequenz:
                SkriptBefehle(f, Faehigkeit.Sequenzen, "Sequenz", ErstellenLoeschen, liste);
                break;

            case Knotenart.Benutzerordner:
                liste.Add(Mit(f, Faehigkeit.Anmeldungen, "dialog.neu", "Neuer Benutzer…",
                    new DialogZiel(Dialogart.Neu)));
                break;

            case Knotenart.Rollenordner:
                liste.Add(Mit(f, Faehigkeit.Serverrollen, "dialog.neu", "Neue Rolle…",
                    new DialogZiel(Dialogart.Neu)));
                break;

            case Knotenart.Benutzer:
            case Knotenart.Rolle:
                {
                    // Users and roles share the same two commands; only the capability checked and
                    // the label of the Neu command differ by kind.
                    var faehigkeit = knoten.Art == Knotenart.Benutzer ? Faehigkeit.Anmeldungen : Faehigkeit.Serverrollen;
                    liste.Add(Mit(f, faehigkeit, "dialog.eigenschaften", "Eigenschaften",
                        new DialogZiel(Dialogart.Eigenschaften)));
                    liste.Add(Mit(f, faehigkeit, "dialog.neu",
                        knoten.Art == Knotenart.Benutzer ? "Neuer Benutzer…" : "Neue Rolle…",
                        new DialogZiel(Dialogart.Neu)));
                    break;
                }
        }

        // Appended after the switch, so for any node kind with children refresh is the last entry,
        // and it is never dimmed.
        if (knoten.HatKinder)
        {
            liste.Add(Ein("aktualisieren", "Aktualisieren", new AktualisierenZiel()));
        }

        return liste;
    }

    private static Befehl Ein(string kennung, string text, Befehlsziel ziel)
        => new(kennung, text, ziel, Aktiv: true);

    /// <summary>
    /// A disabled command keeps its id and target, so the menu can show it dimmed with its Grund
    /// instead of hiding it.
    /// </summary>
    private static Befehl Aus(string kennung, string text, Befehlsziel ziel, string grund)
        => new(kennung, text, ziel, Aktiv: false, Grund: grund);

    /// <summary>
    /// Sieht der Server die Fähigkeit nicht, ist der Befehl zu zeigen und zu
    /// dimmen. Der Grund kommt von dort, wo die Fähigkeit bewiesen wird.
    /// </summary>
    private static Befehl Mit(Faehigkeiten f, Faehigkeit fahigkeit, string kennung, string text,
        Befehlsziel ziel)
        => f.Hat(fahigkeit) ? Ein(kennung, text, ziel) : Aus(kennung, text, ziel, Grund(f, fahigkeit));

    /// <summary>
    /// Uses the reason recorded where the capability was checked. A missing, empty or whitespace
    /// reason falls back to a generic text built from the enum name, e.g. Faehigkeit.Sicherung
    /// gives "Der Server unterstützt Sicherung nicht."
    /// </summary>
    private static string Grund(Faehigkeiten f, Faehigkeit fahigkeit)
        => f.Gruende.TryGetValue(fahigkeit, out var grund) && !string.IsNullOrWhiteSpace(grund)
            ? grund
            : $"Der Server unterstützt {fahigkeit} nicht.";

    /// <summary>
    /// The order of each array is the order of its script commands in the menu.
    /// </summary>
    private static readonly Skriptart[] TabellenSkripte =
    [
        Skriptart.Erstellen, Skriptart.Loeschen, Skriptart.LoeschenUndErstellen,
        Skriptart.Auswaehlen, Skriptart.Einfuegen, Skriptart.Aktualisieren, Skriptart.Entfernen,
    ];

    private static readonly Skriptart[] ErstellenLoeschen =
    [
        Skriptart.Erstellen, Skriptart.Loeschen, Skriptart.LoeschenUndErstellen,
    ];

    private static readonly Skriptart[] SichtSkripte =
    [
        Skriptart.Erstellen, Skriptart.Aendern, Skriptart.Loeschen,
        Skriptart.LoeschenUndErstellen, Skriptart.Auswaehlen,
    ];

    private static readonly Skriptart[] RoutinenSkripte =
    [
        Skriptart.Erstellen, Skriptart.Loeschen, Skriptart.LoeschenUndErstellen,
        Skriptart.Ausfuehren,
    ];

    /// <summary>
    /// Je ein Skriptbefehl pro Skriptart. Was der Server nicht nennt, ist zu
    /// zeigen und zu dimmen.
    /// </summary>
    private static void SkriptBefehle(
        Faehigkeiten f,
        Faehigkeit    fahigkeit,
        string        objektart,
        Skriptart[]   arten,
        List<Befehl>  liste
    )
    {
        foreach (var art in arten)
        {
            // The id is the lower-cased enum name: LoeschenUndErstellen on a table gives id
            // "skript.loeschenunderstellen" and text "Skript für Tabelle als > Löschen und
            // Erstellen (DROP und CREATE)". Every entry is checked against the same capability, so
            // all of one node's script commands are enabled or dimmed together.
            liste.Add(Mit(f, fahigkeit, $"skript.{art.ToString().ToLowerInvariant()}",
                $"Skript für {objektart} als > {Name(art)}", new SkriptZiel(art)));
        }
    }

    /// <summary>
    /// Ausfuehren, and any kind not listed above, falls to the last arm.
    /// </summary>
    private static string Name(Skriptart art) => art switch
    {
        Skriptart.Erstellen           => "Erstellen (CREATE)",
        Skriptart.Aendern             => "Ändern (CREATE OR REPLACE)",
        Skriptart.Loeschen            => "Löschen (DROP)",
        Skriptart.LoeschenUndErstellen => "Löschen und Erstellen (DROP und CREATE)",
        Skriptart.Auswaehlen          => "Auswählen (SELECT)",
        Skriptart.Einfuegen           => "Einfügen (INSERT)",
        Skriptart.Aktualisieren       => "Aktualisieren (UPDATE)",
        Skriptart.Entfernen           => "Entfernen (DELETE)",
        _                             => "Ausführen (CALL bzw. SELECT)",
    };

    private static void Datenbank(Faehigkeiten f, Knoten knoten, List<Befehl> liste)
    {
        // The name comes from the node's object when it is non-empty and otherwise from the
        // display name, e.g. a node with no object shown as "shop" yields "shop".
        var db = knoten.Objekt?.Datenbank is { Length: > 0 } d ? d : knoten.Anzeigename;
        // A non-null result from UseSperre is taken as the reason and dims the query, whose text
        // stays empty. Otherwise the query is prefilled with USE, the name passed through
        // MyText.Bezeichner, a semicolon and a newline.
        liste.Add(Skripte.UseSperre(db) is { } grund
            ? Aus("abfrage.neu", "Neue Abfrage", new AbfrageZiel(string.Empty, false), grund)
            : Ein("abfrage.neu", "Neue Abfrage", new AbfrageZiel($"USE {MyText.Bezeichner(db)};\n", false)));
        liste.Add(Ein("dialog.eigenschaften", "Eigenschaften",
            new DialogZiel(Dialogart.Eigenschaften)));
        liste.Add(Mit(f, Faehigkeit.Sicherung, "dialog.sichern", "Sichern…",
            new DialogZiel(Dialogart.Sichern)));
        liste.Add(Mit(f, Faehigkeit.Wiederherstellung, "dialog.wiederherstellen", "Wiederherstellen…",
            new DialogZiel(Dialogart.Wiederherstellen)));
        SkriptBefehle(f, Faehigkeit.Datenbanken, "Datenbank", ErstellenLoeschen, liste);
    }

    /// <summary>
    /// An incompleteness reason wins over the capability: the command is dimmed with it even when
    /// the server has the capability, and only a complete node reaches Mit.
    /// </summary>
    private static Befehl Dialog(Faehigkeiten f, Faehigkeit fahigkeit, string? unvollstaendig,
        string kennung, string text, Dialogart art)
        => unvollstaendig is null ? Mit(f, fahigkeit, kennung, text, new DialogZiel(art))
            : Aus(kennung, text, new DialogZiel(art), unvollstaendig);

    /// <summary>
    /// Same precedence as Dialog, but the target is a SkriptAbfrageZiel for the given script kind.
    /// </summary>
    private static Befehl Zeilen(Faehigkeiten f, Faehigkeit fahigkeit, string? unvollstaendig,
        string kennung, string text, Skriptart art)
        => unvollstaendig is null ? Mit(f, fahigkeit, kennung, text, new SkriptAbfrageZiel(art, true))
            : Aus(kennung, text, new SkriptAbfrageZiel(art, true), unvollstaendig);

    /// <summary>
    /// Liefert den Grund, weshalb der Knoten keine Datenbank oder keinen Namen
    /// nennt, oder null, wenn beides vorhanden ist.
    /// </summary>
    private static string? Unvollstaendig(Knoten knoten)
        => knoten.Objekt is { Datenbank.Length: > 0, Name.Length: > 0 } ? null
            : knoten.Objekt?.Datenbank is not { Length: > 0 } ? "Der Knoten nennt keine Datenbank."
            : "Der Knoten nennt keinen Namen.";
}
