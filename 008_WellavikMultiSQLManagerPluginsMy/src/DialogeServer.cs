using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Die serverweiten Einstellungen, die das Plugin ändert — und nur diese, vollzählig.
/// </summary>
internal static class DialogeServer
{
    /// <summary>Ein änderbarer Punkt: Name im Katalog, Feldart, Beschriftung und — bei Zahlen — Grenzen.</summary>
    internal static readonly (string Name, Feldart Art, string Text, long Kleinst, long Grösst, string[]? Werte, Engine Nur)[] Aenderbar =
    [
        ("max_connections", Feldart.Zahl, "Höchstzahl der Verbindungen", 1L, 100000L, null, Engine.Beide),
        ("max_allowed_packet", Feldart.Zahl, "Grösstes Paket (Bytes)", 1024L, 1073741824L, null, Engine.Beide),
        ("wait_timeout", Feldart.Zahl, "Untätige Verbindung schliessen nach (s)", 1L, 31536000L, null, Engine.Beide),
        ("interactive_timeout", Feldart.Zahl, "Untätige interaktive Verbindung schliessen nach (s)", 1L, 31536000L, null, Engine.Beide),
        ("innodb_lock_wait_timeout", Feldart.Zahl, "Wartezeit auf eine Zeilensperre (s)", 1L, 1073741824L, null, Engine.Beide),
        ("table_open_cache", Feldart.Zahl, "Offene Tabellen im Cache", 1L, 524288L, null, Engine.Beide),
        ("max_execution_time", Feldart.Zahl, "Zeitlimit eines SELECT (ms, 0 = ohne)", 0L, 4294967295L, null, Engine.NurMySql),
        ("max_statement_time", Feldart.Zahl, "Zeitlimit einer Anweisung (s, 0 = ohne)", 0L, 31536000L, null, Engine.NurMariaDb),
        ("long_query_time", Feldart.Zahl, "Langsame Abfrage ab (s)", 0L, 31536000L, null, Engine.Beide),
        ("slow_query_log", Feldart.Wahrheit, "Protokoll langsamer Abfragen", 0L, 0L, null, Engine.Beide),
        ("general_log", Feldart.Wahrheit, "Allgemeines Anweisungsprotokoll", 0L, 0L, null, Engine.Beide),
        ("event_scheduler", Feldart.Auswahl, "Ereignisplaner", 0L, 0L, ["ON", "OFF"], Engine.Beide),
    ];

    /// <summary>Die Punkte mit Dezimalzahl; sie tragen wie die ganzen Zahlen <see cref="Feldart.Zahl"/>.</summary>
    private static readonly string[] Dezimal = ["max_statement_time", "long_query_time"];

    /// <summary>
    /// These run at type initialization and read Aenderbar, so Aenderbar must stay declared above
    /// them. Static fields initialize in text order, and an Aenderbar declared later would still be
    /// null here.
    /// </summary>
    private static readonly Dialoge.Spezifikation SpezifikationMySql = Spezifikation(false);
    private static readonly Dialoge.Spezifikation SpezifikationMariaDb = Spezifikation(true);

    /// <summary>
    /// Worauf ein Punkt zutrifft. <see cref="Engine.Beide"/> gilt für MySQL wie für MariaDB; <see cref="Engine.NurMySql"/> ist eine
    /// MySQL-Systemvariable, die MariaDB nicht kennt, und <see cref="Engine.NurMariaDb"/> eine, die MySQL nicht kennt.
    /// </summary>
    internal enum Engine { Beide, NurMySql, NurMariaDb }

    /// <summary>Die Hinweise, die einem Änderungsskript beigegeben werden.</summary>
    internal const string HinweisServerweit = "Serverweite Einstellung: die Änderung gilt sofort für alle Sitzungen des Servers (bestehende Sitzungen behalten ihre Sitzungswerte).";

    internal const string HinweisMariaDb = "MariaDB kennt SET PERSIST nicht: SET GLOBAL gilt bis zum Neustart des Servers; dauerhaft nur über die Konfigurationsdatei (my.cnf).";

    private static bool Gilt(Engine fuer, bool mariaDb) =>
        fuer == Engine.Beide || (fuer == Engine.NurMariaDb) == mariaDb;

    /// <summary>
    /// Die beiden Dialogseiten. Die Serverkennung kommt aus den Fähigkeiten der Sitzung; die Einstellungen werden einmal
    /// gelesen — ein Punkt, den der Server nicht meldet, erscheint nicht.
    /// </summary>
    internal static async ValueTask<Dialogmodell> ServerAsync(Sitzungskontext k, Knoten knoten, CancellationToken ct)
    {
        bool mariaDb = k.Faehigkeiten.Server.IstMariaDb;
        StringBuilder namen = new();
        // Builds a quoted list such as 'max_connections', 'max_allowed_packet' from the fixed
        // names only. Entries for both engines keep it non-empty, so the clause never becomes IN
        // ().
        foreach ((string name, Feldart _, string _, long _, long _, string[]? _, Engine nur) in Aenderbar)
        {
            if (Gilt(nur, mariaDb))
                namen.Append(namen.Length == 0 ? string.Empty : ", ").Append('\'').Append(name).Append('\'');
        }
        // Lookups by the names in Aenderbar match whatever case the server reports. A repeated
        // name keeps its last row.
        Dictionary<string, string> werte = new(StringComparer.OrdinalIgnoreCase);
        (_, List<string[]> zeilen) = await Skripte.LiesAsync(k.Verbindung, "SHOW GLOBAL VARIABLES WHERE Variable_name IN (" + namen + ")",
            [], ct).ConfigureAwait(false);
        foreach (string[] zeile in zeilen)
        {
            if (zeile.Length >= 2 && zeile[0]?.Length > 0)
                werte[zeile[0]] = zeile[1];
        }
        Serverkennung s = k.Faehigkeiten.Server;
        Dialogseite allgemein = new("allgemein", "Allgemein", [
            Lesen("produkt", "Produkt", s.Produkt),
            Lesen("fassung", "Fassung", s.Fassung),
            Lesen("benutzer", "Anmeldung", s.Merkmale.GetValueOrDefault("aktueller_benutzer")),
        ]);
        // The page and field identifiers here must match those declared in Spezifikation, which
        // Anwenden checks against.
        return new Dialogmodell(Dialogart.Eigenschaften, "Servereigenschaften", knoten, [allgemein, AendernSeite(werte, mariaDb)]);
    }

    private static Dialogfeld Lesen(string kennung, string text, string wert) =>
        new(kennung, text, Feldart.Text, wert, wert);

    /// <summary>Die Seite „Ändern“: nur die tatsächlich gesetzten, sämtlich änderbaren Punkte, nach Feldart.</summary>
    internal static Dialogseite AendernSeite(IReadOnlyDictionary<string, string> werte, bool mariaDb)
    {
        List<Dialogfeld> felder = [];
        foreach ((string name, Feldart art, string text, long kleinst, long grösst, string[]? weitere, Engine nur) in Aenderbar)
        {
            // An item the server did not report gets no field, so it can be neither shown nor
            // changed.
            if (!Gilt(nur, mariaDb) || !werte.TryGetValue(name, out string? wert))
                continue;
            string beschriftung = text + " (" + name + ")";
            switch (art)
            {
                case Feldart.Wahrheit:
                    // Der Server kennt ON/OFF und 1/0.
                    string einaus = string.Equals(wert, "ON", StringComparison.OrdinalIgnoreCase) || wert == "1" ? "1" : "0";
                    felder.Add(new Dialogfeld(name, beschriftung, art, einaus, einaus));
                    break;
                case Feldart.Auswahl:
                    // Ein Wert außerhalb der Wertliste kann nur angezeigt, nicht gewählt werden.
                    string gross = wert?.ToUpperInvariant();
                    // Every Wahl entry in Aenderbar must carry a value list. A null value, or one
                    // outside the list, sets andere to true.
                    bool andere = Array.IndexOf(weitere!, gross) < 0;
                    felder.Add(new Dialogfeld(name, beschriftung, art, gross, gross, weitere, null, null, false, andere,
                        andere ? "Der Wert „" + MyText.Entschaerfe(gross ?? string.Empty) + "“ lässt sich nur beim Start des Servers ändern." : null));
                    break;
                case Feldart.Zahl when Array.IndexOf(Dezimal, name) < 0:
                    felder.Add(new Dialogfeld(name, beschriftung, art, wert, wert, null, kleinst, grösst));
                    break;
                default:
                    // Covers the items in Dezimal. Keeps at most six fraction digits and drops trailing
                    // zeros: "10.000000" shows as "10" and "0.500000" as "0.5". A value that does
                    // not parse is shown unchanged.
                    string zahl = decimal.TryParse(wert, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal d)
                        ? d.ToString("0.######", CultureInfo.InvariantCulture) : wert;
                    felder.Add(new Dialogfeld(name, beschriftung, art, zahl, zahl));
                    break;
            }
        }
        return new Dialogseite("aendern", "Ändern (" + (mariaDb ? "SET GLOBAL" : "SET PERSIST") + ")", felder);
    }

    /// <summary>
    /// Lists every item for the engine in Aenderbar order, whether or not the server reported it.
    /// </summary>
    private static Dialoge.Spezifikation Spezifikation(bool mariaDb)
    {
        List<(string Kennung, Feldart Art)> aendern = [];
        foreach ((string name, Feldart art, _, _, _, _, Engine nur) in Aenderbar)
        {
            if (Gilt(nur, mariaDb))
                aendern.Add((name, art));
        }
        return new Dialoge.Spezifikation()
            .Seite("allgemein", ("produkt", Feldart.Text), ("fassung", Feldart.Text), ("benutzer", Feldart.Text))
            .Seite("aendern", [.. aendern]);
    }

    /// <summary>
    /// Das Änderungsskript: je geändertem Punkt ein „SET PERSIST“ (MariaDB: „SET GLOBAL“). Geprüft wird nach den Grenzen
    /// und Wertlisten in <see cref="Aenderbar"/>.
    /// </summary>
    internal static Aenderungsskript Anwenden(Dialogmodell m, bool mariaDb)
    {
        ArgumentNullException.ThrowIfNull(m);
        Dialoge.Felder ausgewertet = Dialoge.Pruefe(m, mariaDb ? SpezifikationMariaDb : SpezifikationMySql);
        StringBuilder skript = new();
        string beginn = mariaDb ? "SET GLOBAL " : "SET PERSIST ";
        foreach (Dialogfeld feld in ausgewertet.Seite("aendern"))
        {
            if (!feld.Geaendert)
                continue;
            // Relies on Pruefe having limited the page to names from Aenderbar that apply to this
            // engine. An index of -1 would throw IndexOutOfRangeException on the next line.
            int stelle = Array.FindIndex(Aenderbar, e => e.Name == feld.Kennung && Gilt(e.Nur, mariaDb));
            (string name, Feldart art, _, long kleinst, long grösst, string[]? weitere, _) = Aenderbar[stelle];
            // Links steht nur ein Name aus der geschlossenen Liste; rechts keine Zeichenkette, sondern die Zahl oder der
            // Festwert — jede Zahl über die invariante Kultur, mit Punkt als Dezimalzeichen.
            string text;
            switch (art)
            {
                case Feldart.Wahrheit:
                    text = feld.Wert switch { "1" => "ON", "0" => "OFF", _ => throw Dialoge.Feldfehler(name, "erlaubt nur 1 oder 0.") };
                    break;
                case Feldart.Auswahl:
                    // The value must equal a list entry exactly, including case, which is why the
                    // displayed value was uppercased.
                    if (Array.IndexOf(weitere!, feld.Wert) < 0)
                        throw Dialoge.Feldfehler(name, "erlaubt nur " + string.Join(", ", weitere!) + ".");
                    text = feld.Wert!;
                    break;
                case Feldart.Zahl when Array.IndexOf(Dezimal, name) < 0:
                    // Accepts 1 to 20 characters of plain digits: no sign, spaces or separators. A
                    // 20-digit number overflows long and fails parsing. Bounds are inclusive, so
                    // max_allowed_packet takes 1024 through 1073741824.
                    if (feld.Wert is not { Length: > 0 and <= 20 } wert || !long.TryParse(wert, NumberStyles.None, CultureInfo.InvariantCulture, out long ganz) || ganz < kleinst || ganz > grösst)
                        throw Dialoge.Feldfehler(name, "erlaubt nur eine ganze Zahl von " + kleinst.ToString(CultureInfo.InvariantCulture) + " bis " + grösst.ToString(CultureInfo.InvariantCulture) + ".");
                    text = ganz.ToString(CultureInfo.InvariantCulture);
                    break;
                default:
                    // Allows digits with at most one point and no sign or exponent: "0.5" passes,
                    // while "1,5" and "-1" fail. Bounds compare as decimals, so long_query_time
                    // allows 0 through 31536000.
                    if (feld.Wert is not { Length: > 0 and <= 20 } dezimalwert || !decimal.TryParse(dezimalwert, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal dezimal) || dezimal < kleinst || dezimal > grösst)
                        throw Dialoge.Feldfehler(name, "erlaubt nur eine Zahl von " + kleinst.ToString(CultureInfo.InvariantCulture) + " bis " + grösst.ToString(CultureInfo.InvariantCulture) + " (Punkt als Dezimalzeichen).");
                    // Keeps the typed scale, so "2.50" stays "2.50" in the statement.
                    text = dezimal.ToString(CultureInfo.InvariantCulture);
                    break;
            }
            // Writes one statement per changed field, e.g. "SET PERSIST max_connections = 500;\n".
            skript.Append(beginn).Append(name).Append(" = ").Append(text).Append(";\n");
        }
        // With no changed field the result is an empty script without notes.
        if (skript.Length == 0)
            return new Aenderungsskript(string.Empty, [], null);
        return new Aenderungsskript(skript.ToString(), mariaDb ? [HinweisServerweit, HinweisMariaDb] : [HinweisServerweit], null);
    }
}
