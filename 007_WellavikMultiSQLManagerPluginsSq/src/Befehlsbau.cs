/*
 * Builds the context-menu commands of the SQL Server plugin's object tree and the text of its "top
 * n rows" query. Fuer switches on the node kind and adds entries in menu order. Ein adds an
 * enabled entry, and Mit adds one that is enabled only when the server's capabilities contain the
 * required capability; otherwise the entry is disabled with the reason from GrundVon. Some kinds
 * are handed to BaumSsms, BaumInflux, BaumRedis, Agent, Aktivitaet or Zugangssprachen, which
 * append to the same list. AuswahlTextAsync reads an object's columns from the catalog of its own
 * database and builds a SELECT TOP statement from them.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Die Befehle der Kontextmenüs je Knoten. Die Fähigkeiten des Servers steuern, welche Befehle gehen;
/// ein Befehl ohne Fähigkeit steht abgeschaltet mit seinem Grund im Menü.
/// </summary>
internal static class Befehlsbau
{
    /// <summary>
    /// The order added here is the menu order. Node kinds without a case get only the refresh entry
    /// when the node has children.
    /// </summary>
    internal static IReadOnlyList<Befehl> Fuer(Sitzungskontext kontext, Knoten knoten)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentNullException.ThrowIfNull(knoten);

        // Read once, so every Mit call in this pass checks the same capability set.
        var f = kontext.Faehigkeiten;
        // Sixteen is only the starting capacity; the list grows if a case adds more.
        var liste = new List<Befehl>(16);

        // C# takes the first case whose pattern and when clause both match. So each guarded case
        // must stay above the plain case for the same kind.
        switch (knoten.Art)
        {
            case Knotenart.Server:
                // An empty query text; the same entry opens the database-level query further down.
                liste.Add(Ein("abfrage.neu", "Neue Abfrage", new AbfrageZiel(string.Empty, false)));
                liste.Add(Mit(f, Faehigkeit.Aktivitaet, "dialog.aktivitaet", "Aktivitätsmonitor", new DialogZiel(Dialogart.Aktivitaet)));
                liste.Add(Ein("dialog.eigenschaften", "Eigenschaften", new DialogZiel(Dialogart.Eigenschaften)));
                // BaumSsms appends its server entries after Eigenschaften, so they appear below it
                // in the menu.
                BaumSsms.Server(liste);
                break;

            case Knotenart.Datenbankordner:
                liste.Add(Mit(f, Faehigkeit.Datenbanken, "dialog.neu", "Neue Datenbank…", new DialogZiel(Dialogart.Neu)));
                break;

            // Datenbanken des InfluxDB-Baums haben die Befehle ihrer Abfragesprachen.
            case Knotenart.Datenbank when BaumInflux.Ist(knoten):
                BaumInflux.Befehle(knoten, liste);
                break;

            // Reached only when BaumInflux.Ist is false, because the guarded case above is tried
            // first.
            case Knotenart.Datenbank:
                liste.Add(Ein("abfrage.neu", "Neue Abfrage", new AbfrageZiel(string.Empty, false)));
                // Script entries sit between "Neue Abfrage" and the backup entries and are gated
                // by Datenbanken, not by Sicherung.
                SkriptBefehle(f, Faehigkeit.Datenbanken, "Datenbank", knoten, liste);
                liste.Add(Mit(f, Faehigkeit.Sicherung, "dialog.sichern", "Sichern…", new DialogZiel(Dialogart.Sichern)));
                liste.Add(Mit(f, Faehigkeit.Wiederherstellung, "dialog.wiederherstellen", "Wiederherstellen…",
                    new DialogZiel(Dialogart.Wiederherstellen)));
                liste.Add(Ein("dialog.eigenschaften", "Eigenschaften", new DialogZiel(Dialogart.Eigenschaften)));
                break;

            case Knotenart.Tabellenordner:
                liste.Add(Mit(f, Faehigkeit.Tabellendesigner, "dialog.neu", "Neue Tabelle…", new DialogZiel(Dialogart.Neu)));
                break;

            case Knotenart.Tabelle:
                // Both row entries depend on Tabellen; only the design entry needs
                // Tabellendesigner.
                liste.Add(Mit(f, Faehigkeit.Tabellen, "abfrage.top1000", "Oberste 1000 Zeilen auswählen", new SkriptAbfrageZiel(Skriptart.ErsteZeilen, true)));
                liste.Add(Mit(f, Faehigkeit.Tabellen, "abfrage.top200", "Oberste 200 Zeilen bearbeiten", new SkriptAbfrageZiel(Skriptart.ZeilenBearbeiten, true)));
                liste.Add(Mit(f, Faehigkeit.Tabellendesigner, "dialog.entwerfen", "Entwerfen", new DialogZiel(Dialogart.Entwerfen)));
                SkriptBefehle(f, Faehigkeit.Tabellen, "Tabelle", knoten, liste);
                liste.Add(Mit(f, Faehigkeit.Tabellen, "dialog.loeschen", "Löschen…", new DialogZiel(Dialogart.Loeschen)));
                liste.Add(Ein("dialog.eigenschaften", "Eigenschaften", new DialogZiel(Dialogart.Eigenschaften)));
                break;

            case Knotenart.Sicht:
                liste.Add(Mit(f, Faehigkeit.Sichten, "abfrage.top1000", "Oberste 1000 Zeilen auswählen", new SkriptAbfrageZiel(Skriptart.ErsteZeilen, true)));
                SkriptBefehle(f, Faehigkeit.Sichten, "Sicht", knoten, liste);
                liste.Add(Mit(f, Faehigkeit.Sichten, "dialog.loeschen", "Löschen…", new DialogZiel(Dialogart.Loeschen)));
                break;

            case Knotenart.Prozedur:
                SkriptBefehle(f, Faehigkeit.Prozeduren, "Prozedur", knoten, liste);
                break;

            case Knotenart.Funktion:
                SkriptBefehle(f, Faehigkeit.Funktionen, "Funktion", knoten, liste);
                break;

            case Knotenart.Trigger:
                SkriptBefehle(f, Faehigkeit.Trigger, "Trigger", knoten, liste);
                break;

            case Knotenart.Index:
                SkriptBefehle(f, Faehigkeit.Indizes, "Index", knoten, liste);
                break;

            case Knotenart.Schema:
                SkriptBefehle(f, Faehigkeit.Schemas, "Schema", knoten, liste);
                break;

            case Knotenart.Synonym:
                SkriptBefehle(f, Faehigkeit.Synonyme, "Synonym", knoten, liste);
                break;

            case Knotenart.Sequenz:
                SkriptBefehle(f, Faehigkeit.Sequenzen, "Sequenz", knoten, liste);
                break;

            case Knotenart.Typ:
                // Types and linked servers pass Faehigkeit.Keine, so whether their entries are
                // enabled depends on what f.Hat returns for that value.
                SkriptBefehle(f, Faehigkeit.Keine, "Typ", knoten, liste);
                break;

            case Knotenart.Verbindungsserver:
                SkriptBefehle(f, Faehigkeit.Keine, "Verbindungsserver", knoten, liste);
                break;

            case Knotenart.Anmeldungsordner:
                liste.Add(Mit(f, Faehigkeit.Anmeldungen, "dialog.neu", "Neue Anmeldung…", new DialogZiel(Dialogart.Neu)));
                break;

            case Knotenart.Serverrollenordner:
                liste.Add(Mit(f, Faehigkeit.Serverrollen, "dialog.neu", "Neue Serverrolle…", new DialogZiel(Dialogart.Neu)));
                break;

            case Knotenart.Benutzerordner:
                liste.Add(Mit(f, Faehigkeit.Datenbankrollen, "dialog.neu", "Neuer Benutzer…", new DialogZiel(Dialogart.Neu)));
                break;

            case Knotenart.Rollenordner:
                liste.Add(Mit(f, Faehigkeit.Datenbankrollen, "dialog.neu", "Neue Datenbankrolle…", new DialogZiel(Dialogart.Neu)));
                break;

            case Knotenart.Anmeldung:
                liste.Add(Mit(f, Faehigkeit.Anmeldungen, "dialog.eigenschaften", "Eigenschaften", new DialogZiel(Dialogart.Eigenschaften)));
                SkriptBefehle(f, Faehigkeit.Anmeldungen, "Anmeldung", knoten, liste);
                break;

            case Knotenart.Serverrolle:
                liste.Add(Mit(f, Faehigkeit.Serverrollen, "dialog.eigenschaften", "Eigenschaften", new DialogZiel(Dialogart.Eigenschaften)));
                break;

            case Knotenart.Benutzer:
            case Knotenart.Rolle:
                liste.Add(Mit(f, Faehigkeit.Datenbankrollen, "dialog.eigenschaften", "Eigenschaften", new DialogZiel(Dialogart.Eigenschaften)));
                // Users and roles share the same entries; only the label in the script text
                // differs.
                SkriptBefehle(f, Faehigkeit.Datenbankrollen, knoten.Art == Knotenart.Benutzer ? "Benutzer" : "Rolle", knoten, liste);
                break;

            // Der Sicherheitsordner des Servers; der einer Datenbank trägt sie in Objekt.Datenbank.
            case Knotenart.Sicherheitsordner when knoten.Objekt?.Datenbank is null:
                // Reached only for the server's security folder. A database's security folder
                // carries Objekt.Datenbank, matches no case, and gets at most the refresh entry.
                BaumSsms.Sicherheit(liste);
                break;

            case Knotenart.Serverobjekteordner:
                BaumSsms.Serverobjekte(liste);
                break;

            case Knotenart.Replikationsordner:
                BaumSsms.Replikation(liste);
                break;

            case Knotenart.Agentordner:
                BaumSsms.Agent(liste);
                break;

            case Knotenart.Job:
                // Agent gets only the capabilities, while Aktivitaet below gets the whole session
                // context.
                Agent.Befehle(f, knoten, liste);
                break;

            case Knotenart.Prozess:
                Aktivitaet.Befehle(kontext, knoten, liste);
                break;

            case Knotenart.Sicherungseintrag:
                liste.Add(Mit(f, Faehigkeit.Wiederherstellung, "dialog.wiederherstellen", "Wiederherstellen…",
                    new DialogZiel(Dialogart.Wiederherstellen)));
                break;

            case Knotenart.Zugang:
                // Language entries come first, then the switch entries, with Eigenschaften last.
                Zugangssprachen.Befehle(knoten, liste);
                BaumErweiterung.Schalter(knoten, liste);
                liste.Add(Ein("dialog.eigenschaften", "Eigenschaften", new DialogZiel(Dialogart.Eigenschaften)));
                break;

            case Knotenart.Einstellung:
                liste.Add(Ein("dialog.eigenschaften", "Eigenschaften", new DialogZiel(Dialogart.Eigenschaften)));
                break;

            // Only Redis objects match here. Every other Bereichsobjekt falls through to
            // BaumSsms.Bereich below.
            case Knotenart.Bereichsobjekt when BaumRedis.Ist(knoten):
                BaumRedis.Befehle(knoten, liste);
                break;

            case Knotenart.Bereichsordner:
            case Knotenart.Bereichsobjekt:
                BaumSsms.Bereich(knoten, liste);
                break;
        }

        // Added after whichever case ran, and also for kinds without a case, so refresh is always
        // the last entry.
        if (knoten.HatKinder)
            liste.Add(Ein("aktualisieren", "Aktualisieren", new AktualisierenZiel()));

        // Empty when the kind has no case and the node has no children.
        return liste;
    }

    /// <summary>
    /// Der Text „Oberste n Zeilen“ einer Tabelle oder Sicht: SELECT TOP (n) mit allen Spalten in ihrer
    /// Reihenfolge und dem dreiteiligen Namen.
    /// </summary>
    internal static async ValueTask<string> AuswahlTextAsync(DbConnection verbindung, Knoten knoten, int n, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(verbindung);
        // The pattern fails when Objekt is null or any of the three name parts is null or empty.
        if (knoten.Art is not (Knotenart.Tabelle or Knotenart.Sicht)
            || knoten.Objekt is not { Datenbank.Length: > 0, Schema.Length: > 0, Name.Length: > 0 } o)
        {
            throw new NotSupportedException($"Für {knoten.Art} gibt es keine Auswahl der obersten Zeilen.");
        }
        // The same three-part name resolves the object in OBJECT_ID and is the FROM target of the
        // result.
        var name = TsqlText.Dreiteilig(o.Datenbank, o.Schema, o.Name);
        var spalten = new List<string>();
        await using (var befehl = verbindung.CreateCommand())
        {
            // Prefixing sys.columns with the database reads that database's catalog rather than
            // the connection's current one; ORDER BY column_id keeps the columns in their defined
            // order.
            befehl.CommandText = "SELECT c.name FROM " + TsqlText.Klammer(o.Datenbank)
                + ".sys.columns AS c WHERE c.object_id = OBJECT_ID(@o) ORDER BY c.column_id";
            var p = befehl.CreateParameter();
            p.ParameterName = "@o";
            // The name goes in as a parameter value, not as part of the command text.
            p.Value = name;
            befehl.Parameters.Add(p);
            await using var leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await leser.ReadAsync(ct).ConfigureAwait(false))
                spalten.Add(leser.GetString(0));
        }
        // OBJECT_ID gives NULL for an object that is missing or not visible to the login, so no
        // rows match; that case is reported here rather than producing a SELECT with no columns.
        if (spalten.Count == 0)
            throw new InvalidOperationException($"Die Spalten von {name} lassen sich nicht lesen.");
        // Invariant culture keeps n free of culture-specific formatting; n = 1000 starts the text
        // as "SELECT TOP (1000) ".
        var b = new StringBuilder("SELECT TOP (").Append(n.ToString(CultureInfo.InvariantCulture)).Append(") ");
        for (var i = 0; i < spalten.Count; i++)
            b.Append(i == 0 ? string.Empty : "\r\n      ,").Append(TsqlText.Klammer(spalten[i]));
        return b.Append("\r\n  FROM ").Append(name).ToString();
    }

    /// <summary>
    /// Enabled entries carry no reason.
    /// </summary>
    private static Befehl Ein(string kennung, string text, Befehlsziel ziel)
        => new(kennung, text, ziel, true, null);

    /// <summary>
    /// Internal so other builders can add entries that are always disabled, with a reason of their
    /// own.
    /// </summary>
    internal static Befehl Aus(string kennung, string text, Befehlsziel ziel, string grund)
        => new(kennung, text, ziel, false, grund);

    /// <summary>
    /// Picks Ein or Aus by f.Hat(fh); the key, text and target stay the same either way.
    /// </summary>
    internal static Befehl Mit(Faehigkeiten f, Faehigkeit fh, string kennung, string text, Befehlsziel ziel)
        => f.Hat(fh) ? Ein(kennung, text, ziel) : Aus(kennung, text, ziel, GrundVon(f, fh));

    /// <summary>
    /// Uses the server's reported reason when it is not blank, otherwise builds one. For example,
    /// Sicherung without a reported reason gives "Der Server unterstützt die Datensicherung nicht."
    /// </summary>
    internal static string GrundVon(Faehigkeiten f, Faehigkeit fh)
        => f.Gruende.TryGetValue(fh, out var grund) && !string.IsNullOrWhiteSpace(grund)
            ? grund : "Der Server unterstützt " + LesbarerName(fh) + " nicht.";

    /// <summary>Der Name einer Fähigkeit, wie ihn die Meldungen zeigen; ohne eigenen Namen der des Werts.</summary>
    internal static string LesbarerName(Faehigkeit f) => f switch
    {
        Faehigkeit.Datenbanken => "Datenbanken",
        Faehigkeit.Tabellen => "Tabellen",
        Faehigkeit.Sichten => "Sichten",
        Faehigkeit.Anmeldungen => "Anmeldungen",
        Faehigkeit.Serverrollen => "Serverrollen",
        Faehigkeit.Datenbankrollen => "Datenbankbenutzer und -rollen",
        Faehigkeit.Berechtigungen => "Berechtigungen",
        Faehigkeit.Verweigern => "das Verweigern von Berechtigungen",
        Faehigkeit.Sicherung => "die Datensicherung",
        Faehigkeit.Wiederherstellung => "die Wiederherstellung",
        Faehigkeit.Aktivitaet => "den Aktivitätsmonitor",
        Faehigkeit.SitzungBeenden => "das Beenden von Prozessen",
        Faehigkeit.AgentJobs => "SQL Server-Agent-Aufträge",
        Faehigkeit.AgentLaeuft => "den laufenden SQL Server-Agent",
        Faehigkeit.Ledger => "Ledger",
        Faehigkeit.Vektor => "den Vektortyp",
        Faehigkeit.JsonIndex => "den JSON-Index",
        Faehigkeit.Tabellendesigner => "den Tabellendesigner",
        _ => f.ToString(),
    };

    /// <summary>
    /// Every Skriptart not listed, including any added later, is labelled as EXECUTE.
    /// </summary>
    private static string Name(Skriptart art) => art switch
    {
        Skriptart.Erstellen => "Erstellen (CREATE)",
        Skriptart.Aendern => "Ändern (ALTER)",
        Skriptart.Loeschen => "Löschen (DROP)",
        Skriptart.LoeschenUndErstellen => "Löschen und Erstellen (DROP und CREATE)",
        Skriptart.Auswaehlen => "Auswählen (SELECT)",
        Skriptart.Einfuegen => "Einfügen (INSERT)",
        Skriptart.Aktualisieren => "Aktualisieren (UPDATE)",
        Skriptart.Entfernen => "Entfernen (DELETE)",
        _ => "Ausführen (EXECUTE)",
    };

    /// <summary>
    /// One command per script kind that Skripte.Unterstuetzt allows for the node, in enum order; a
    /// scalar function (FN, FS) is executed, any other function is selected from. The command key
    /// comes from the lowercased enum name, for example Skriptart.LoeschenUndErstellen gives
    /// "skript.loeschenunderstellen".
    /// </summary>
    private static void SkriptBefehle(Faehigkeiten f, Faehigkeit fh, string objektart, Knoten knoten, List<Befehl> liste)
    {
        // A missing Merkmale or a missing "objekttyp" key gives null, which matches neither code,
        // so the node counts as non-scalar; Trim lets padded type codes such as "FN " still match.
        var skalar = knoten.Merkmale?.GetValueOrDefault("objekttyp")?.Trim() is "FN" or "FS";
        // All entries share the capability fh, so one missing capability disables every script
        // entry with the same reason. The label for Tabelle and Erstellen reads "Skript für
        // Tabelle als > Erstellen (CREATE)".
        foreach (var art in Enum.GetValues<Skriptart>())
            if (Skripte.Unterstuetzt(knoten.Art, art, skalar))
                liste.Add(Mit(f, fh, "skript." + art.ToString().ToLowerInvariant(),
                    $"Skript für {objektart} als > {Name(art)}", new SkriptZiel(art)));
    }
}
