/*
 * Builds the command list for a tree node, chosen by its kind, with the capabilities deciding
 * through Mit whether each command is enabled or disabled. A disabled command's reason comes from
 * Faehigkeiten.Gruende when that holds non-blank text for the capability; otherwise a generic
 * sentence names the capability. Script commands come from fixed Skriptart arrays per object kind,
 * and every node with children also gets a refresh command at the end.
 */
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Die Befehle eines Baumknotens. Die Fähigkeiten entscheiden, was aktiv und was
/// ausgegraut ist. Ein ausgegrauter Befehl nennt seinen Grund — was fehlt, nicht bloß,
/// dass nichts geht.
/// </summary>
internal static class Befehlsbau
{
    /// <summary>Die Skriptarten, die der Befehlszweig je Objektart anbietet.</summary>
    private static readonly Skriptart[] TabellenSkripte = [Skriptart.Erstellen, Skriptart.Loeschen, Skriptart.ErstellenUndLoeschen, Skriptart.Auswaehlen, Skriptart.Einfuegen, Skriptart.Aktualisieren, Skriptart.Entfernen];
    /// <summary>
    /// Shared by triggers, indexes, events, sequences and databases, which offer only create and
    /// drop scripts.
    /// </summary>
    private static readonly Skriptart[] ErstellenLoeschen = [Skriptart.Erstellen, Skriptart.Loeschen, Skriptart.ErstellenUndLoeschen];
    private static readonly Skriptart[] SichtSkripte = [Skriptart.Erstellen, Skriptart.Aendern, Skriptart.Loeschen, Skriptart.ErstellenUndLoeschen, Skriptart.Auswaehlen];
    private static readonly Skriptart[] RoutinenSkripte = [Skriptart.Erstellen, Skriptart.Loeschen, Skriptart.ErstellenUndLoeschen, Skriptart.AusfuehrenSkript];

    /// <summary>
    /// Throws for a null context or node; a node kind without a case gets no kind-specific
    /// commands, only refresh when it has children.
    /// </summary>
    internal static IReadOnlyList<Befehl> Fuer(Sitzungskontext kontext, Knoten knoten)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentNullException.ThrowIfNull(knoten);
        var f = kontext.Faehigkeiten;
        var liste = new List<Befehl>(12);
        switch (knoten.Art)
        {
            case Knotenart.Server:
                liste.Add(Ein("abfrage.neu", "Neue Abfrage", new AbfrageZiel(string.Empty)));
                liste.Add(Ein("dialog.eigenschaften", "Eigenschaften", new DialogZiel(Dialogart.Server)));
                break;
            case Knotenart.Datenbank:
                Datenbank(f, knoten, liste);
                break;
            case Knotenart.Tabelle:
                {
                    // Computed once for both row commands, so a table missing its database or name
                    // disables both with the same reason.
                    var unvollstaendig = Unvollstaendig(knoten);
                    liste.Add(Zeilen(f, Faehigkeit.Tabellenzeilen, unvollstaendig, "abfrage.top1000", "Erste 1000 Zeilen auswählen", Skriptart.AuswaehlenBegrenzt1000));
                    liste.Add(Zeilen(f, Faehigkeit.Tabellenzeilen, unvollstaendig, "abfrage.bearbeiten200", "Erste 200 Zeilen bearbeiten", Skriptart.Auswaehlen200Bearbeiten));
                    // Table scripts are gated by the same Tabellenzeilen capability as the row
                    // commands, not by a capability of their own.
                    SkriptBefehle(f, Faehigkeit.Tabellenzeilen, "Tabelle", TabellenSkripte, liste);
                    break;
                }
            case Knotenart.Sicht:
                liste.Add(Zeilen(f, Faehigkeit.SichtZeilen, Unvollstaendig(knoten), "abfrage.top1000", "Erste 1000 Zeilen auswählen", Skriptart.AuswaehlenBegrenzt1000));
                SkriptBefehle(f, Faehigkeit.SichtZeilen, "Sicht", SichtSkripte, liste);
                break;
            case Knotenart.Prozedur:
                SkriptBefehle(f, Faehigkeit.Routinen, "Prozedur", RoutinenSkripte, liste);
                break;
            case Knotenart.Funktion:
                SkriptBefehle(f, Faehigkeit.Funktionen, "Funktion", RoutinenSkripte, liste);
                break;
            case Knotenart.TabellenTrigger:
                SkriptBefehle(f, Faehigkeit.Trigger, "Trigger", ErstellenLoeschen, liste);
                break;
            case Knotenart.TabellenIndex:
                SkriptBefehle(f, Faehigkeit.Indizes, "Index", ErstellenLoeschen, liste);
                break;
            case Knotenart.Ereignis:
                SkriptBefehle(f, Faehigkeit.Ereignisse, "Ereignis", ErstellenLoeschen, liste);
                break;
            case Knotenart.Sequenz:
                SkriptBefehle(f, Faehigkeit.Sequenzen, "Sequenz", ErstellenLoeschen, liste);
                break;
        }

        // Appended after the kind-specific commands, so whenever refresh is present it is the last
        // entry.
        if (knoten.HatKinder)
            liste.Add(Ein("aktualisieren", "Aktualisieren", new AktualisierenZiel()));

        return liste;
    }

    private static Befehl Ein(string kennung, string text, Befehlsziel ziel) => new(kennung, text, ziel, Aktiv: true);
    private static Befehl Aus(string kennung, string text, Befehlsziel ziel, string grund) => new(kennung, text, ziel, Aktiv: false, Grund: grund);
    /// <summary>
    /// The command is listed either way; only Aktiv and Grund differ.
    /// </summary>
    private static Befehl Mit(Faehigkeiten f, Faehigkeit fh, string kennung, string text, Befehlsziel ziel) => f.Hat(fh) ? Ein(kennung, text, ziel) : Aus(kennung, text, ziel, Grund(f, fh));
    /// <summary>
    /// With no entry, or only whitespace, for Trigger, the reason reads "Der Server unterstützt
    /// Trigger nicht.", the enum name inserted into the sentence.
    /// </summary>
    private static string Grund(Faehigkeiten f, Faehigkeit fh) => f.Gruende.TryGetValue(fh, out var g) && !string.IsNullOrWhiteSpace(g) ? g : $"Der Server unterstützt {fh} nicht.";

    /// <summary>
    /// AusfuehrenSkript and any other value not listed fall to the last label.
    /// </summary>
    private static string Name(Skriptart art) => art switch
    {
        Skriptart.Erstellen => "Erstellen (CREATE)",
        Skriptart.Aendern => "Ändern (CREATE OR REPLACE)",
        Skriptart.Loeschen => "Löschen (DROP)",
        Skriptart.ErstellenUndLoeschen => "Löschen und Erstellen (DROP und CREATE)",
        Skriptart.Auswaehlen => "Auswählen (SELECT)",
        Skriptart.Einfuegen => "Einfügen (INSERT)",
        Skriptart.Aktualisieren => "Aktualisieren (UPDATE)",
        Skriptart.Entfernen => "Entfernen (DELETE)",
        _ => "Ausführen (CALL bzw. SELECT)",
    };


    private static void SkriptBefehle(Faehigkeiten f, Faehigkeit fh, string objektart, Skriptart[] arten, List<Befehl> liste)
    {
        // The Kennung is "skript." plus the lowercased enum name, e.g.
        // "skript.erstellenundloeschen", and the label reads like "Skript für Tabelle als >
        // Löschen (DROP)".
        foreach (var art in arten)
            liste.Add(Mit(f, fh, "skript." + art.ToString().ToLowerInvariant(), "Skript für " + objektart + " als > " + Name(art), new SkriptZiel(art)));
    }

    private static void Datenbank(Faehigkeiten f, Knoten knoten, List<Befehl> liste)
    {
        // Ein Datenbankknoten trägt seinen Namen im Objektnamen; der Anzeigename ist
        // Rückfallwert, falls der Knoten noch keinen Namen mitliefert.
        var name = knoten.Objekt?.Datenbank is { Length: > 0 } aus ? aus : knoten.Anzeigename;
        // Ein Name, den USE nicht tragen kann, sperrt die neue Abfrage mit Grund.
        liste.Add(Skripte.UseSperre(name) is { } sperre ? Aus("abfrage.neu", "Neue Abfrage", new AbfrageZiel(string.Empty), sperre) : Ein("abfrage.neu", "Neue Abfrage", new AbfrageZiel("USE " + MyText.Bezeichner(name) + ";\n")));
        // Backup and restore each check their own capability, independently of the database script
        // commands below.
        liste.Add(Mit(f, Faehigkeit.Sichern, "dialog.sichern", "Sichern…", new DialogZiel(Dialogart.Sichern)));
        liste.Add(Mit(f, Faehigkeit.Wiederherstellen, "dialog.wiederherstellen", "Wiederherstellen…", new DialogZiel(Dialogart.Wiederherstellen)));
        SkriptBefehle(f, Faehigkeit.Datenbank, "Datenbank", ErstellenLoeschen, liste);
    }

    private static Befehl Zeilen(Faehigkeiten f, Faehigkeit fh, string? unvollstaendig, string kennung, string text, Skriptart art)
    {
        var ziel = new SkriptAbfrageZiel(art, Vorbereiten: true);
        // An incomplete node takes precedence over the capability check: even when the server has
        // the capability, the command is disabled with a reason naming what the node lacks.
        return unvollstaendig is null ? Mit(f, fh, kennung, text, ziel) : Aus(kennung, text, ziel, unvollstaendig);
    }

    /// <summary>
    /// Der Grund, aus dem ein Tabellen- oder Sichtknoten keine Zeilen abfragen kann:
    /// es fehlt die Datenbank oder der Name. Sonst null.
    /// </summary>
    private static string? Unvollstaendig(Knoten knoten) => knoten.Objekt switch
    {
        not { Datenbank: { Length: > 0 } } => "Der Knoten nennt keine Datenbank.",
        not { Name: { Length: > 0 } } => "Der Knoten nennt keinen Namen.",
        _ => null
    };
}
