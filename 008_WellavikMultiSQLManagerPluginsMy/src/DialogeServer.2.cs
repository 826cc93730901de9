using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Die Dialoge «Servereigenschaften»: der Reiter «Allgemein» zeigt Produkt, Fassung und Anmeldung, der Reiter
/// «Ändern» eine feste Reihe serverweiter Einstellungen. Vorbelegt ist der heutige Wert aus
/// <c>SHOW GLOBAL VARIABLES</c>. Geänderte Werte werden bei MySQL über «SET PERSIST», bei MariaDB über
/// «SET GLOBAL» geschrieben; bei MariaDB gilt die Änderung damit nur bis zum Neustart des Servers.
/// </summary>
internal static class DialogeServer
{
    /// <summary>Der Hinweis auf dem Dialog: Jede Änderung gilt für alle Sitzungen des Servers.</summary>
    internal const string HinweisServerweit = "Serverweite Einstellung: die Änderung gilt sofort für alle Sitzungen des Servers (bestehende Sitzungen behalten ihre Sitzungswerte).";

    /// <summary>Der zusätzliche Hinweis für MariaDB: der Befehl zur Laufzeit gilt, bis der Server neu startet.</summary>
    internal const string HinweisMariaDb = "MariaDB kennt SET PERSIST nicht: SET GLOBAL gilt bis zum Neustart des Servers; dauerhaft nur über die Konfigurationsdatei (my.cnf).";

    /// <summary>Für welche Engine eine Einstellung gilt: für beide oder nur für eine.</summary>
    internal enum Engine
    {
        Beide,

        NurMySql,

        NurMariaDb,
    }

    /// <summary>
    /// Die änderbaren Einstellungen (je: Kennung = Name der Variablen, Art, Bezeichnung, unterer und oberer Rand
    /// bei einem Zahlenfeld — beide <c>0</c> bei der Schalterart oder der Aufstellung —, die zulässigen Werte bei
    /// der Aufstellungsart, die Engine) in der Reihenfolge des Dialoges.
    /// </summary>
    internal static readonly (string Kennung, Feldart Art, string Bezeichnung, long Untergrenze, long Obergrenze, string[]? Werte, Engine BynaProfil)[] Aenderbar =
    [
        ("max_connections", Feldart.Ganzzahl, "Höchstzahl der Verbindungen", 1L, 100_000L, null, Engine.Beide),
        ("max_allowed_packet", Feldart.Ganzzahl, "Grösstes Paket (Bytes)", 1_024L, 1_073_741_824L, null, Engine.Beide),
        ("wait_timeout", Feldart.Ganzzahl, "Untätige Verbindung schliessen nach (s)", 1L, 31_536_000L, null, Engine.Beide),
        ("interactive_timeout", Feldart.Ganzzahl, "Untätige interaktive Verbindung schliessen nach (s)", 1L, 31_536_000L, null, Engine.Beide),
        ("innodb_lock_wait_timeout", Feldart.Ganzzahl, "Wartezeit auf eine Zeilensperre (s)", 1L, 1_073_741_824L, null, Engine.Beide),
        ("table_open_cache", Feldart.Ganzzahl, "Offene Tabellen im Cache", 1L, 524_288L, null, Engine.Beide),
        ("max_execution_time", Feldart.Ganzzahl, "Zeitlimit eines SELECT (ms, 0 = ohne)", 0L, 4_294_967_295L, null, Engine.NurMySql),
        ("max_statement_time", Feldart.Zahl, "Zeitlimit einer Anweisung (s, 0 = ohne)", 0L, 31_536_000L, null, Engine.NurMariaDb),
        ("long_query_time", Feldart.Zahl, "Langsame Abfrage ab (s)", 0L, 31_536_000L, null, Engine.Beide),
        ("slow_query_log", Feldart.Schalter, "Protokoll langsamer Abfragen", 0L, 0L, null, Engine.Beide),
        ("general_log", Feldart.Schalter, "Allgemeines Anweisungsprotokoll", 0L, 0L, null, Engine.Beide),
        ("event_scheduler", Feldart.Aufstellung, "Ereignisplaner", 0L, 0L, ["ON", "OFF"], Engine.Beide),
    ];

    /// <summary>
    /// True for Beide, and otherwise only when the NurMariaDb flag matches the engine, so NurMySql
    /// applies only when mariaDb is false.
    /// </summary>
    private static bool Gilt(Engine fuer, bool mariaDb)
        => fuer == Engine.Beide || (fuer == Engine.NurMariaDb) == mariaDb;

    /// <summary>Der Dialog S1: die Servereigenschaften — der Reiter «Allgemein» (nur lesbar) und der Reiter «Ändern».</summary>
    internal static async ValueTask<Dialogmodell> ServerAsync(Sitzungskontext k, Knoten knoten, CancellationToken ct)
    {
        var mariaDb = k.Faehigkeiten.Server.IstMariaDb;
        var namen = new StringBuilder();
        foreach (var (einstellung, _, _, _, _, _, engine) in Aenderbar)
        {
            if (!Gilt(engine, mariaDb)) continue;
            // The names come only from the constant table, so quoting them into the IN list needs
            // no escaping; the list is never empty, because every engine has settings in the
            // table.
            namen.Append(namen.Length == 0 ? string.Empty : ", ").Append('\'').Append(einstellung).Append('\'');
        }

        var werte = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var (_, zeilen) = await Skripte.LiesAsync(k.Verbindung, "SHOW GLOBAL VARIABLES WHERE Variable_name IN (" + namen + ")", [], ct).ConfigureAwait(false);
        foreach (var zeile in zeilen)
        {
            // Rows with fewer than two columns or an empty name are skipped; the dictionary
            // ignores case to match how the server spells the names.
            if (zeile.Length >= 2 && zeile[0] is { Length: > 0 } kennung) werte[kennung] = zeile[1];
        }

        var serverkennung = k.Faehigkeiten.Server;
        var allgemein = new Dialogseite("allgemein", "Allgemein",
        [
            Lesen("produkt", "Produkt", serverkennung.Produkt),
            Lesen("fassung", "Fassung", serverkennung.Fassung),
            Lesen("benutzer", "Anmeldung", serverkennung.Merkmale.GetValueOrDefault("aktueller_benutzer")),
        ]);
        return new Dialogmodell(Dialogart.Eigenschaften, "Servereigenschaften", knoten,
        [
            allgemein,
            AendernSeite(werte, mariaDb),
        ]);
    }

    private static Dialogfeld Lesen(string kennung, string text, string? wert)
        => new(kennung, text, Feldart.NurLesen, wert!, wert!, null, null, null, false, false, null, null, null);

    /// <summary>
    /// Die Seite «Ändern» aus den gelesenen Werten der Variablen: je gültige Einstellung, deren Wert gelesen
    /// wurde, ein Feld; Ganzzahlfelder tragen ihre Spanne, Aufstellungsfelder ihre zulässigen Werte.
    /// </summary>
    internal static Dialogseite AendernSeite(IReadOnlyDictionary<string, string> werte, bool mariaDb)
    {
        var felder = new List<Dialogfeld>();
        foreach (var (einstellung, feldart, bezeichnung, untergrenze, obergrenze, werte0, engine) in Aenderbar)
        {
            // A setting the server did not report gets no field, so the page can hold fewer fields
            // than the table.
            if (!Gilt(engine, mariaDb) || !werte.TryGetValue(einstellung, out var wert)) continue;
            var text = bezeichnung + " (" + einstellung + ")";
            switch (feldart)
            {
                case Feldart.Schalter:
                    // The server may report a switch as ON/OFF or 1/0; both forms map to "1" or
                    // "0", and any other value reads as "0".
                    var schalter = string.Equals(wert, "ON", StringComparison.OrdinalIgnoreCase) || wert == "1" ? "1" : "0";
                    felder.Add(new Dialogfeld(einstellung, text, Feldart.Schalter, schalter, schalter, null, null, null, false, false, null, null, null));
                    break;
                case Feldart.Aufstellung:
                    var gross = wert?.ToUpperInvariant();
                    // A read value outside the permitted list, such as DISABLED, locks the field,
                    // and Anwenden then refuses a change to it.
                    var gesperrt = Array.IndexOf(werte0!, gross) < 0; // bewusst: «event_scheduler»=DISABLED lässt sich nur beim Start des Servers ändern
                    felder.Add(new Dialogfeld(einstellung, text, feldart, gross!, gross!, werte0, null, null, false,
                        gesperrt, gesperrt ? "Der Wert „" + MyText.Entschaerfe(gross ?? string.Empty) + "“ lässt sich nur beim Start des Servers ändern." : null, null, null));
                    break;
                case Feldart.Ganzzahl:
                    felder.Add(new Dialogfeld(einstellung, text, feldart, wert!, wert!, null, untergrenze, obergrenze, false, false, null, null, null));
                    break;
                default: // Zahl
                    // Shows at most six decimal places with no trailing zeros, so "10.000000"
                    // becomes "10"; an unparseable value is shown unchanged.
                    var anzeige = decimal.TryParse(wert, NumberStyles.Float, CultureInfo.InvariantCulture, out var dezimal)
                        ? dezimal.ToString("0.######", CultureInfo.InvariantCulture) : wert!;
                    felder.Add(new Dialogfeld(einstellung, text, feldart, anzeige, anzeige, null, null, null, false, false, null, null, null));
                    break;
            }
        }
        return new Dialogseite("aendern", "Ändern (" + (mariaDb ? "SET GLOBAL" : "SET PERSIST") + ")", felder);
    }

    /// <summary>
    /// The name is cut to 64 characters plus an ellipsis and escaped before it goes into the
    /// message.
    /// </summary>
    private static ArgumentException Feldfehler(string kennung, string text)
        => new("Das Feld \"" + MyText.Entschaerfe(kennung.Length <= 64 ? kennung : kennung[..64] + "…") + "\" " + text, kennung);

    /// <summary>
    /// Aus den Dialogfeldern, in denen etwas geändert worden ist: das Skript — je Zeile <c>SET PERSIST x = …;</c>
    /// oder bei MariaDB <c>SET GLOBAL x = …;</c>. Jeder Wert wird gegen die Art, die Spanne oder die zulässigen
    /// Werte der Einstellung geprüft; nur lesbare, gesperrte oder unbekannte Felder führen zu einem Fehler.
    /// </summary>
    internal static Aenderungsskript Anwenden(Dialogmodell m, bool mariaDb)
    {
        ArgumentNullException.ThrowIfNull(m);
        var sql = new StringBuilder();
        var umgebung = mariaDb ? "SET GLOBAL " : "SET PERSIST ";
        foreach (var seite in m.Seiten ?? throw new ArgumentException("Dem Dialogmodell fehlen die Seiten.", nameof(m)))
        {
            foreach (var f in seite.Felder ?? throw new ArgumentException("Der Seite fehlen die Felder.", nameof(m)))
            {
                // The three read-only fields on "allgemein" pass only when unchanged; anything
                // else on that page falls through to the unknown-field error.
                if (seite.Kennung == "allgemein" && f.Kennung is "produkt" or "fassung" or "benutzer" && f.Art == Feldart.NurLesen)
                {
                    if (f.Geaendert) throw Feldfehler(f.Kennung, "ist nur lesbar und lässt sich nicht ändern.");
                    continue;
                }
                // An Aenderbar entry is looked up only on the page "aendern" and only when it
                // applies to this engine, so a max_statement_time field sent for MySQL counts as
                // unknown.
                var i = seite.Kennung == "aendern" ? Array.FindIndex(Aenderbar, a => a.Kennung == f.Kennung && Gilt(a.BynaProfil, mariaDb)) : -1;
                // The kind must match the table too; otherwise a Schalter field named like a
                // Ganzzahl setting would skip the range check.
                if (i < 0 || Aenderbar[i].Art != f.Art) throw Feldfehler(f.Kennung, "kennt das Plugin nicht: das Dialogmodell stammt nicht von ihm.");
                // The unknown-field check runs before this test, so an unchanged foreign field
                // still rejects the whole model.
                if (!f.Geaendert) continue;
                if (f.Gesperrt) throw Feldfehler(f.Kennung, "ist gesperrt und lässt sich nicht ändern: " + f.Grund);
                var (einstellung, _, _, untergrenze, obergrenze, werte, _) = Aenderbar[i];
                string wert;
                switch (f.Art)
                {
                    case Feldart.Ganzzahl:
                        // NumberStyles.None admits digits only, so a sign, blank, thousands
                        // separator or exponent fails here; at most 20 characters covers every
                        // long, and overflow makes TryParse fail rather than wrap.
                        if (f.Wert is not { Length: > 0 and <= 20 } w || !long.TryParse(w, NumberStyles.None, CultureInfo.InvariantCulture, out var lang) || lang < untergrenze || lang > obergrenze)
                            throw Feldfehler(einstellung, "erlaubt nur eine ganze Zahl von " + untergrenze + " bis " + obergrenze + ".");
                        wert = lang.ToString(CultureInfo.InvariantCulture);
                        break;
                    case Feldart.Schalter:
                        // The dialog stores switches as "1"/"0"; they are written as ON/OFF.
                        wert = f.Wert switch { "1" => "ON", "0" => "OFF", _ => throw Feldfehler(einstellung, "erlaubt nur 1 oder 0.") };
                        break;
                    case Feldart.Aufstellung:
                        // The comparison is ordinal, so only the exact spellings "ON" and "OFF"
                        // pass.
                        if (Array.IndexOf(werte!, f.Wert) < 0) throw Feldfehler(einstellung, "erlaubt nur " + string.Join(", ", werte!) + ".");
                        wert = f.Wert;
                        break;
                    default: // Zahl
                        // AllowDecimalPoint alone rejects a sign and an exponent, so "1e3" or "-1"
                        // fail; "2.5" passes, and the output uses the invariant culture so the SET
                        // line always carries a dot.
                        if (f.Wert is not { Length: > 0 and <= 20 } d || !decimal.TryParse(d, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var dezimal) || dezimal < untergrenze || dezimal > obergrenze)
                            throw Feldfehler(einstellung, "erlaubt nur eine Zahl von " + untergrenze + " bis " + obergrenze + " (Punkt als Dezimalzeichen).");
                        wert = dezimal.ToString(CultureInfo.InvariantCulture);
                        break;
                }
                // The setting name always comes from Aenderbar and the value is rebuilt from a
                // parsed number or a table value, so user text never reaches the statement as
                // typed.
                _ = sql.Append(umgebung).Append(einstellung).Append(" = ").Append(wert).Append(";\n");
            }
        }
        // With no change the script is empty and carries no notes; MariaDB gets the extra note
        // that the change lasts only until restart.
        return sql.Length == 0 ? new Aenderungsskript(string.Empty, [], null) : new Aenderungsskript(sql.ToString(), mariaDb ? [HinweisServerweit, HinweisMariaDb] : [HinweisServerweit], null);
    }
}
