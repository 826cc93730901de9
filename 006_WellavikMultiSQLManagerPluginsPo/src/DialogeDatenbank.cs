/*
 * Builds and applies the PostgreSQL property dialogs for the server, for one database and for a
 * table-like object. ServerAsync, DatenbankAsync and ObjektAsync read the system catalogs into a
 * Dialogmodell of pages and fields. The matching apply methods check the returned model against a
 * fixed Dialoge.Spezifikation and turn changed fields into an Aenderungsskript of SQL text plus
 * hints. Server changes become ALTER SYSTEM statements limited to the Aenderbar table, and
 * database changes become ALTER DATABASE statements. The object dialog only reads, so its apply
 * step checks that the dialog still names the node's object and returns an empty script.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Dialoge dieser Datenbank (PostgreSQL): Servereigenschaften mit den serverweiten Einstellungen
/// (<c>ALTER SYSTEM</c>), Eigenschaften einer Datenbank mit ihren Einstellungen (<c>ALTER … SET</c>)
/// und – lesend – die Eigenschaften einer Tabelle oder Sicht.
/// </summary>
internal static class DialogeDatenbank
{
    // Obergrenzen für die Zahl der gelesenen Einstellungen und die Länge eines Werts.
    private const int MaxEinstellungen = 2000;
    /// <summary>
    /// Also caps each raw "name=value" entry of a database's settings before it is split, so name
    /// and value share this one limit there.
    /// </summary>
    private const int MaxWert = 1024;

    /// <summary>
    /// Column headers in the same order as the four cells ServerAsync builds per row: name,
    /// possibly masked value, unit, context.
    /// </summary>
    private static readonly string[] ServerKoepfe = ["Name", "Wert", "Einheit", "Kontext"];
    /// <summary>
    /// Two columns, matching the split at the first '=' in DatenbankAsync and the two cells per row
    /// that Liste reads back.
    /// </summary>
    private static readonly string[] EinstellungKoepfe = ["Name", "Wert"];

    /// <summary>
    /// Hinweis nach einer Änderung der Einstellungen einer Datenbank: <c>ALTER DATABASE … SET</c> gilt
    /// nur für neue Sitzungen.
    /// </summary>
    internal const string HinweisEinstellungen =
        "Einstellungen je Datenbank gelten für neue Sitzungen, nicht für schon offene.";

    /// <summary>
    /// Mit <c>ALTER SYSTEM</c> änderbare Einstellungen: Name, Feldart, Anzeige, Auswahl und ob sie erst
    /// nach einem Neustart wirken.
    /// </summary>
    internal static readonly (string Name, Feldart Art, string Anzeige, string[]? Wahl, bool ErstNachNeustart)[] Aenderbar =
    [
        ("max_connections", Feldart.Zahl, "Höchstzahl der Verbindungen", null, true),
        ("shared_buffers", Feldart.Zahl, "Gemeinsamer Puffer", null, true),
        ("work_mem", Feldart.Zahl, "Arbeitsspeicher je Sortierung", null, false),
        ("maintenance_work_mem", Feldart.Zahl, "Arbeitsspeicher für Wartung", null, false),
        ("effective_cache_size", Feldart.Zahl, "Angenommener Cache des Systems", null, false),
        ("max_parallel_workers_per_gather", Feldart.Zahl, "Parallele Arbeiter je Abfrage", null, false),
        ("random_page_cost", Feldart.Text, "Kosten eines zufälligen Seitenzugriffs", null, false),
        ("statement_timeout", Feldart.Zahl, "Zeitlimit einer Anweisung", null, false),
        ("idle_in_transaction_session_timeout", Feldart.Zahl, "Untätig in einer Transaktion", null, false),
        ("log_min_duration_statement", Feldart.Zahl, "Anweisungen protokollieren ab Dauer", null, false),
        ("log_statement", Feldart.Auswahl, "Anweisungen protokollieren", ["none", "ddl", "mod", "all"], false),
        ("autovacuum", Feldart.Wahrheit, "Autovacuum", null, false),
    ];

    /// <summary>
    /// Static initializers run in textual order, so Aenderbar must stay declared above this field;
    /// otherwise AendernSpezifikation would read a null array during type initialization and throw.
    /// </summary>
    private static readonly Dialoge.Spezifikation ServerSpezifikation = AendernSpezifikation(new Dialoge.Spezifikation()
        .Seite("allgemein", ("produkt", Feldart.Nurlesen), ("fassung", Feldart.Nurlesen), ("fassungsnummer", Feldart.Nurlesen), ("superuser", Feldart.Nurlesen))
        .Seite("einstellungen", ("serverweit", Feldart.Raster)));

    /// <summary>Ergänzt die Spezifikation um die Seite „Ändern" mit je einem Feld pro änderbarer Einstellung.</summary>
    private static Dialoge.Spezifikation AendernSpezifikation(Dialoge.Spezifikation spez)
    {
        // One (name, kind) pair per Aenderbar entry, at the same index, so the accepted "aendern"
        // fields and their kinds always mirror that table.
        var felder = new (string, Feldart)[Aenderbar.Length];
        for (var i = 0; i < felder.Length; i++)
            felder[i] = (Aenderbar[i].Name, Aenderbar[i].Art);
        // The "aendern" page is appended after the pages already on the passed specification, and
        // the result of Seite is returned.
        return spez.Seite("aendern", felder);
    }

    /// <summary>
    /// Seite „Ändern" des Serverdialogs: je gelesener Einstellung ein Feld, vorgegeben mit dem gelesenen
    /// Wert; ohne Superuser gesperrt.
    /// </summary>
    internal static Dialogseite AendernSeite(IReadOnlyList<Servereinstellung> zeilen, bool darf)
    {
        // Only settings the server actually reported get a field, so the page can hold fewer
        // entries than Aenderbar.
        var felder = new List<Dialogfeld>();
        // Walking Aenderbar rather than the query rows keeps the field order fixed, whatever order
        // pg_settings returns.
        foreach (var (name, art, anzeige, wahl, nachNeustart) in Aenderbar)
        {
            Servereinstellung? zeile = null;
            foreach (var z in zeilen)
            {
                // Exact, case-sensitive match on the setting name; with at most a dozen names the
                // nested scan stays small.
                if (string.Equals(z.Name, name, StringComparison.Ordinal))
                {
                    zeile = z;
                    break;
                }
            }
            // A listed setting missing from pg_settings gets no field; AendernSkript then finds no
            // field for it and skips it.
            if (zeile is null)
                continue;
            // Boolean settings are shown as "1"/"0": only the exact text "on" becomes "1", and any
            // other text, such as "off", becomes "0".
            var wert = art == Feldart.Wahrheit ? (zeile.Wert == "on" ? "1" : "0") : zeile.Wert;
            // Example: shared_buffers with unit "8kB" is labelled "Gemeinsamer Puffer
            // (shared_buffers, 8kB, wirkt nach Neustart)"; a setting with no unit and no restart
            // flag gets only its name in the brackets.
            var beschriftung = anzeige + " (" + name
                + (string.IsNullOrEmpty(zeile.Einheit) ? string.Empty : ", " + zeile.Einheit)
                + (nachNeustart ? ", wirkt nach Neustart" : string.Empty) + ")";
            // The read value fills both value positions, and the bounds come from Grenze, so a
            // non-numeric min_val or max_val gives no limit; without superuser rights every field
            // is locked and carries GrundOhneSuperuser as the reason.
            felder.Add(new Dialogfeld(name, beschriftung, art, wert, wert, wahl,
                Grenze(zeile.Minimum), Grenze(zeile.Maximum), false,
                Gesperrt: !darf,
                Grund: darf ? null : GrundOhneSuperuser));
        }
        // The page key "aendern" must match the page added by AendernSpezifikation, or the
        // submitted fields could not be found by Hole.
        return new Dialogseite("aendern", "Ändern (ALTER SYSTEM)", felder);
    }

    /// <summary>Grenze aus <c>pg_settings</c> als Zahl; ist sie keine, keine Grenze.</summary>
    private static decimal? Grenze(string text) =>
        decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var wert) ? wert : null;

    /// <summary>Warum die Felder der Seite „Ändern" ohne Superuser gesperrt bleiben.</summary>
    internal const string GrundOhneSuperuser = "ALTER SYSTEM braucht einen Superuser (ab PostgreSQL 15 auch"
        + " GRANT ALTER SYSTEM ON PARAMETER); diese Anmeldung ist keiner.";

    /// <summary>Hinweis zu jedem Skript mit <c>ALTER SYSTEM</c>.</summary>
    internal const string HinweisServerweit = "Serverweite Einstellung: ALTER SYSTEM schreibt"
        + " postgresql.auto.conf, pg_reload_conf() lädt sie; die Änderung gilt für alle Sitzungen"
        + " des Servers.";

    /// <summary>
    /// Anwenden: je geänderter Einstellung ein <c>ALTER SYSTEM SET &lt;Name&gt; = '&lt;Wert&gt;';</c>,
    /// ein Hinweis nennt die erst nach einem Neustart wirksamen, und <c>SELECT pg_reload_conf();</c>
    /// folgt genau einmal am Ende, sofern nicht <paramref name="ohneReload"/>.
    /// </summary>
    internal static Aenderungsskript AendernSkript(Dialoge.Felder felder, bool ohneReload = false)
    {
        // Only names from Aenderbar ever reach ALTER SYSTEM, and the statements follow that
        // table's order, not the order of the fields in the model.
        var skript = new StringBuilder();
        // Collects names of changed settings flagged ErstNachNeustart for the closing hint.
        var nachNeustart = new List<string>();
        foreach (var (name, art, _, wahl, nachNeu) in Aenderbar)
        {
            // A missing field (the setting was not read) and an unchanged field both produce no
            // statement.
            var feld = felder.Hole("aendern", name);
            if (feld is null || !feld.Geaendert)
                continue;
            // Each kind is normalized before quoting: Zahl is parsed as an integer within the
            // field's bounds, Wahrheit becomes "on"/"off", Auswahl must equal one of its choices
            // exactly (so "DDL" fails where "ddl" passes), and the Text case is parsed as a double
            // and written back in round-trip form, for example "1.10" becomes "1.1".
            var wert = art switch
            {
                Feldart.Zahl => Dialoge.Ganzzahl(feld, Begrenze(feld.Minimum, long.MinValue),
                    Begrenze(feld.Maximum, long.MaxValue)).ToString(CultureInfo.InvariantCulture),
                Feldart.Wahrheit => Dialoge.Wahrheit(feld) ? "on" : "off",
                Feldart.Auswahl => wahl!.Contains(feld.Wert)
                    ? feld.Wert
                    : throw Dialoge.Feldfehler(name, "erlaubt nur " + string.Join(", ", wahl!) + "."),
                // Kommazahl: endlich, ab 0, höchstens 32 Zeichen, mit Punkt als Dezimalzeichen.
                _ => feld.Wert is { Length: > 0 and <= 32 }
                        && double.TryParse(feld.Wert, NumberStyles.Float, CultureInfo.InvariantCulture, out var zahl)
                        && double.IsFinite(zahl) && zahl >= 0
                    ? zahl.ToString("R", CultureInfo.InvariantCulture)
                    : throw Dialoge.Feldfehler(name, "erlaubt nur eine Zahl ab 0 (mit Punkt als Dezimalzeichen)."),
            };
            // The name is a constant from Aenderbar and the normalized value goes through
            // PgText.Literal; each statement ends with ";" and a newline.
            skript.Append("ALTER SYSTEM SET ").Append(name).Append(" = ").Append(PgText.Literal(wert)).Append(';').Append('\n');
            if (nachNeu)
                nachNeustart.Add(name);
        }
        // Nothing changed: the empty result carries no hints and no reload call.
        if (skript.Length == 0)
            return Dialoge.Leer;
        // The server-wide hint always comes first in the hint list.
        var hinweise = new List<string> { HinweisServerweit };
        if (ohneReload)
        {
            hinweise.Add("WellavikSQL übernimmt ALTER SYSTEM sofort; pg_reload_conf() entfällt.");
        }
        else
        {
            // The reload call is added exactly once, after all ALTER SYSTEM statements, because it
            // must run after they have written their values.
            skript.Append("SELECT pg_reload_conf();").Append('\n');
        }
        // The restart list appears only when reload is not suppressed; with ohneReload the script
        // carries just the server-wide hint and the note that the reload is dropped.
        if (nachNeustart.Count > 0 && !ohneReload)
            hinweise.Add("Erst nach einem Neustart des Servers wirksam: " + string.Join(", ", nachNeustart) + ".");
        return new Aenderungsskript(skript.ToString(), hinweise);
    }

    /// <summary>Ganzzahlgrenze aus einer Kommazahlengrenze; fehlt sie, der sonstige Wert.</summary>
    private static long Begrenze(decimal? grenze, long sonst) =>
        grenze is { } g ? g >= long.MaxValue ? long.MaxValue : g <= long.MinValue ? long.MinValue : (long)Math.Floor(g) : sonst;

    /// <summary>
    /// Servereigenschaften: Produkt und Fassung, die Seite „Ändern" mit den änderbaren Einstellungen und
    /// alle Einstellungen aus <c>pg_settings</c>, wobei mögliche Kennwörter verdeckt bleiben.
    /// </summary>
    internal static async ValueTask<Dialogmodell> ServerAsync(Sitzungskontext k, Knoten knoten, CancellationToken ct)
    {
        // Raw rows for the read-only grid of all server settings.
        var zeilen = new List<IReadOnlyList<string>>();
        // The query asks for MaxEinstellungen + 1 rows, and the loop stops once MaxEinstellungen
        // rows are kept, so the grid never holds more than 2000 entries.
        foreach (var er in await Skripte.LiesAsync(k.Verbindung,
            $"SELECT s.name, s.setting, s.unit, s.context FROM pg_catalog.pg_settings AS s ORDER BY s.name LIMIT {MaxEinstellungen + 1}",
            Array.Empty<string>(), ct).ConfigureAwait(false))
        {
            if (zeilen.Count >= MaxEinstellungen)
                break;
            // Names are cut to 512 characters; rows whose name comes back null or empty are
            // skipped.
            var name = Skripte.Text(Dialoge.Zelle(er, 0), 512);
            if (name is { Length: > 0 })
            {
                var wert = Skripte.Text(Dialoge.Zelle(er, 1), MaxWert);
                // Any name that Kennwortregel flags as possibly holding a password shows
                // "********" in place of its value; unit and context are cut to 16 and 32
                // characters.
                zeilen.Add([name, Kennwortregel.KannKennwortEnthalten(name) ? "********" : wert,
                    Skripte.Text(Dialoge.Zelle(er, 2), 16), Skripte.Text(Dialoge.Zelle(er, 3), 32)]);
            }
        }
        // Second query, with min_val and max_val as well, for the editable settings only.
        var aenderbar = new List<Servereinstellung>();
        var namen = new StringBuilder();
        // Builds a quoted, comma-separated list of the Aenderbar names, such as 'max_connections',
        // 'shared_buffers', …, for the IN clause.
        foreach (var (name, _, _, _, _) in Aenderbar)
            namen.Append(namen.Length == 0 ? string.Empty : ", ").Append(PgText.Literal(name));
        // No ORDER BY is needed here, since AendernSeite matches rows to table entries by name.
        foreach (var er in await Skripte.LiesAsync(k.Verbindung,
            $"SELECT s.name, s.setting, s.unit, s.min_val, s.max_val, s.context FROM pg_catalog.pg_settings AS s WHERE s.name IN ({namen})",
            Array.Empty<string>(), ct).ConfigureAwait(false))
        {
            var name = Skripte.Text(Dialoge.Zelle(er, 0), 512);
            if (name is { Length: > 0 })
            {
                aenderbar.Add(new Servereinstellung(name, Skripte.Text(Dialoge.Zelle(er, 1), MaxWert),
                    Skripte.Text(Dialoge.Zelle(er, 2), 16), Skripte.Text(Dialoge.Zelle(er, 3), 64),
                    Skripte.Text(Dialoge.Zelle(er, 4), 64), Skripte.Text(Dialoge.Zelle(er, 5), 32)));
            }
        }
        // Product, version and the superuser flag come from the session's capabilities, not from
        // these queries.
        var f = k.Faehigkeiten.Server;
        // The Aendern page is editable only when the "superuser" feature is exactly "1"; a missing
        // or different value locks it.
        return new Dialogmodell(Dialogart.Eigenschaften, "Servereigenschaften", knoten,
            [
                new Dialogseite("allgemein", "Allgemein",
                [
                    Dialoge.Lesen("produkt", "Produkt", f.Produkt),
                    Dialoge.Lesen("fassung", "Fassung", f.Fassung),
                    Dialoge.Lesen("fassungsnummer", "server_version_num", f.Fassungsnummer.ToString(CultureInfo.InvariantCulture)),
                    Dialoge.Lesen("superuser", "Superuser", f.Merkmale.GetValueOrDefault("superuser")),
                ]),
                AendernSeite(aenderbar, f.Merkmale.GetValueOrDefault("superuser") == "1"),
                new Dialogseite("einstellungen", "Einstellungen", [Dialoge.Raster("serverweit", "Serverweite Einstellungen (pg_settings)", ServerKoepfe, zeilen, true, "Serverweite Einstellung, im Manager nur lesbar")]),
            ]);
    }

    /// <summary>Prüft die Felder des Serverdialogs und baut daraus das <c>ALTER SYSTEM</c>-Skript.</summary>
    internal static Aenderungsskript ServerAnwenden(Dialogmodell m, bool ohneReload = false) =>
        AendernSkript(Dialoge.Pruefe(m, ServerSpezifikation), ohneReload);

    /// <summary>
    /// Eigenschaften einer Tabelle oder Sicht, nur lesend: Art, Besitzer, Kommentar, geschätzte Zeilen,
    /// Größen, Persistenz, Optionen, Partitionierung und bei materialisierten Sichten, ob befüllt.
    /// </summary>
    internal static async ValueTask<Dialogmodell> ObjektAsync(Sitzungskontext k, Knoten knoten, CancellationToken ct)
    {
        // Splits the node into database, schema and name (Db, S, N) for the queries below.
        var z = Skripte.Ziel.Von(knoten);
        // All catalog reads run inside MitAsync for the node's database, through the connection v
        // and token c it hands in.
        return await Datenbankzugang.MitAsync(k, z.Db, async (v, c) =>
        {
            // The object is looked up by schema and name through bound parameters $1 and $2; no
            // row means the object does not exist, or no longer exists.
            var zeilen = await Skripte.LiesAsync(v,
                "SELECT pg_catalog.pg_get_userbyid(cl.relowner), cl.relkind, cl.reltuples, pg_catalog.obj_description(cl.oid, 'pg_class'), cl.reloptions::text, cl.relpersistence, cl.relispartition, cl.relispopulated FROM pg_catalog.pg_class AS cl WHERE cl.oid = (SELECT c.oid FROM pg_catalog.pg_class AS c JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace WHERE n.nspname = $1 AND c.relname = $2 LIMIT 1)",
                [z.S, z.N], c).ConfigureAwait(false);
            if (zeilen.Count == 0)
                throw new InvalidOperationException(PgText.Entschaerfe(z.Zweiteilig) + " gibt es nicht (mehr).");
            var zeile = zeilen[0];
            // relkind is trimmed and cut to 8 characters; "v" and "m" count as views for the title
            // and the size query.
            var art = Skripte.Text(zeile[1], 8)?.Trim();
            var sicht = art is "v" or "m";
            string? daten = null;
            string? indizes = null;
            // Sizes are read for every kind except plain views, because a materialized view stores
            // data like a table.
            if (!sicht || art == "m")
            {
                try
                {
                    // The oid subquery is repeated for each size function; a database error here
                    // leaves both sizes null and the dialog still opens.
                    var ab = await Skripte.LiesAsync(v,
                        "SELECT pg_catalog.pg_table_size((SELECT c.oid FROM pg_catalog.pg_class AS c JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace WHERE n.nspname = $1 AND c.relname = $2 LIMIT 1)), pg_catalog.pg_indexes_size((SELECT c.oid FROM pg_catalog.pg_class AS c JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace WHERE n.nspname = $1 AND c.relname = $2 LIMIT 1))",
                        [z.S, z.N], c).ConfigureAwait(false);
                    // No row or a non-numeric cell gives null, which the field shows as empty.
                    daten = Groesse(ab.Count > 0 ? ab[0][0] : null);
                    indizes = Groesse(ab.Count > 0 ? ab[0][1] : null);
                }
                // Ohne die Größen bleibt der Dialog mit den übrigen Merkmalen.
                catch (DbException) { }
            }
            string? partition = null;
            // Partitioned tables show their key, for example "PARTITION BY RANGE (id)"; a missing
            // row gives "?" and a database error gives the plain text "partitioniert".
            if (art == "p")
            {
                try
                {
                    var ab = await Skripte.LiesAsync(v,
                        "SELECT pg_catalog.pg_get_partkeydef((SELECT c.oid FROM pg_catalog.pg_class AS c JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace WHERE n.nspname = $1 AND c.relname = $2 LIMIT 1))",
                        [z.S, z.N], c).ConfigureAwait(false);
                    partition = "PARTITION BY " + (ab.Count > 0 ? Skripte.Text(ab[0][0], 4000) : "?");
                }
                catch (DbException) { partition = "partitioniert"; }
            }
            else if (Dialoge.Wahr(zeile[6]) == true)
            {
                // Tables that are themselves partitions (relispartition true) are marked as such
                // instead of showing a key.
                partition = "Partition einer anderen Tabelle";
            }
            // reltuples can arrive as double or float, so it is rounded to a whole number before
            // conversion, for example 1234.6 becomes 1235.
            var zahl = zeile[2] is double dd
                ? Math.Round(dd) : zeile[2] is float ff ? Math.Round(ff) : zeile[2];
            // A null or negative estimate, as for a table never analyzed, is shown as unknown
            // below.
            var zeilen1 = Skripte.Zahl(zahl);
            // The title prefix follows relkind: views, sequences ("S"), and everything else as a
            // table.
            return new Dialogmodell(Dialogart.Eigenschaften,
                (sicht ? "Sichteigenschaften – " : art == "S" ? "Sequenzeigenschaften – " : "Tabelleneigenschaften – ") + z.Zweiteilig, knoten,
            [
                new Dialogseite("allgemein", "Allgemein",
                [
                    Dialoge.Lesen("schema", "Schema", z.S),
                    Dialoge.Lesen("name", "Name", z.N),
                    Dialoge.Lesen("art", "Art", art switch { "p" => "partitionierte Tabelle", "f" => "Fremdtabelle", "v" => "Sicht", "m" => "materialisierte Sicht", "S" => "Sequenz", _ => "Tabelle" }),
                    Dialoge.Lesen("besitzer", "Besitzer", Skripte.Text(zeile[0], 512)),
                    Dialoge.Lesen("kommentar", "Kommentar", Skripte.Text(zeile[3], Skripte.MaxText)),
                ]),
                new Dialogseite("speicher", "Speicher und Optionen",
                [
                    Dialoge.Lesen("zeilen", "Zeilen (Schätzung aus reltuples)",
                        zeilen1 is null || zeilen1 < 0 ? "unbekannt (noch nicht analysiert)" : zeilen1.Value.ToString(CultureInfo.InvariantCulture)),
                    Dialoge.Lesen("groesse_daten", "Grösse der Daten", daten),
                    Dialoge.Lesen("groesse_indizes", "Grösse der Indizes", indizes),
                    Dialoge.Lesen("persistenz", "Persistenz", Skripte.Text(zeile[5], 8)?.Trim() switch { "u" => "UNLOGGED", "t" => "temporär", _ => "dauerhaft" }),
                    Dialoge.Lesen("optionen", "Optionen (reloptions)", Skripte.Text(zeile[4], 4000)),
                    Dialoge.Lesen("partitionierung", "Partitionierung", partition),
                    Dialoge.Lesen("befuellt", "Befüllt (materialisierte Sicht)", art != "m" ? null : Dialoge.Wahr(zeile[7]) == true ? "1" : "0"),
                ]),
            ]);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Bytezahl als Megabyte-Text; ohne Zahl <c>null</c>.</summary>
    private static string? Groesse(object? bytes)
    {
        // Non-numeric or null input yields null, so the size field stays empty.
        if (Skripte.Zahl(bytes) is not { } zahl)
            return null;
        // Example: 1572864 bytes give "1.5 MB", and 8192 bytes give "0.008 MB" because the format
        // keeps at most three decimals.
        return MegabyteText(zahl);
    }

    /// <summary>Bytes als Megabyte, mit Punkt als Dezimalzeichen.</summary>
    private static string MegabyteText(long bytes) =>
        ((decimal)bytes / 1048576).ToString("0.###", CultureInfo.InvariantCulture) + " MB";

    /// <summary>
    /// Objekteigenschaften sind nur lesbar: geprüft wird, dass der Dialog zum Knoten passt; das Skript
    /// bleibt leer.
    /// </summary>
    internal static Aenderungsskript ObjektAnwenden(Dialogmodell m)
    {
        // The node the dialog was opened for is the reference; the submitted field values are
        // checked against it.
        var knoten = m.Bezug;
        // Pruefe checks the model against the read-only specification before the identity
        // comparison.
        var felder = Dialoge.Pruefe(m, ObjektSpezifikation);
        // Schema und Name müssen zum Knoten passen.
        Dialoge.Gleich(felder, "allgemein", "schema", knoten.Objekt?.Schema);
        // A dialog whose schema or name differs from the node's object is rejected, even though no
        // SQL results from it.
        Dialoge.Gleich(felder, "allgemein", "name", knoten.Objekt?.Name);
        // Object properties never produce SQL, so the result is always the empty script.
        return Dialoge.Leer;
    }

    /// <summary>Name der Datenbank des Knotens; fehlt er, ein Fehler.</summary>
    private static string Datenbankname(Knoten knoten)
    {
        // Both the read and the apply path take the database name from the node, never from the
        // dialog fields.
        var db = knoten.Objekt?.Datenbank;
        // A null or empty name raises ArgumentException naming the node.
        return db is { Length: > 0 } ? db : throw new ArgumentException(
            $"Dem Knoten \"{knoten.Kennung}\" fehlt die Datenbank.", nameof(knoten));
    }

    /// <summary>
    /// Reads one database's owner, encoding, locale, connection options and per-database settings
    /// into a three-page dialog; DatenbankAnwendenAsync calls it again to compare the current
    /// state.
    /// </summary>
    internal static async ValueTask<Dialogmodell> DatenbankAsync(Sitzungskontext k, Knoten knoten, CancellationToken ct)
    {
        // Grenzen des Feldes Verbindungsgrenze; -1 heißt: keine Grenze.
        var verbindungsGrenze = -1;
        // The upper bound matches the range DatenbankAnwendenAsync accepts for CONNECTION LIMIT.
        var verbindungsHoechstgrenze = int.MaxValue;
        var db = Datenbankname(knoten);
        // Looks up the exact database name through parameter $1 on the session's own connection.
        var daten = await Skripte.LiesAsync(k.Verbindung,
            "SELECT d.datname, pg_catalog.pg_get_userbyid(d.datdba), pg_catalog.pg_encoding_to_char(d.encoding), d.datcollate, d.datctype, d.datconnlimit, d.datallowconn, d.datistemplate FROM pg_catalog.pg_database AS d WHERE d.datname = $1",
            [db], ct).ConfigureAwait(false);
        // The name in the error is shortened and passed through Entschaerfe before it is shown.
        if (daten.Count == 0)
            throw new InvalidOperationException($"Die Datenbank \"{PgText.Entschaerfe(Dialoge.Kuerze(db))}\" gibt es nicht.");
        var zeile = daten[0];
        var einstellungen = new List<IReadOnlyList<string>>();
        // setrole = 0 keeps only settings for the database as a whole, not role-specific ones;
        // unnest yields one "name=value" text per row.
        foreach (var er in await Skripte.LiesAsync(k.Verbindung,
            "SELECT pg_catalog.unnest(s.setconfig) FROM pg_catalog.pg_db_role_setting AS s JOIN pg_catalog.pg_database AS d ON d.oid = s.setdatabase WHERE s.setrole = 0 AND d.datname = $1",
            [db], ct).ConfigureAwait(false))
        {
            // At most 10000 settings are shown.
            if (einstellungen.Count >= 10000)
                break;
            var er1 = Skripte.Text(Dialoge.Zelle(er, 0), MaxWert);
            if (er1 is { Length: > 0 })
            {
                // Splits at the first '=', so "search_path=a,b" gives "search_path" and "a,b", and
                // any later '=' stays in the value; entries with no '=' or an empty name are
                // skipped.
                var e = er1.IndexOf('=', StringComparison.Ordinal);
                if (e > 0)
                    einstellungen.Add([er1.Substring(0, e), er1.Substring(e + 1)]);
            }
        }
        // A missing or non-numeric datconnlimit is shown as -1, meaning no limit.
        var grenze = Skripte.Zahl(Dialoge.Zelle(zeile, 5)) ?? -1;
        // Only owner, the three options and the settings grid are editable; name, encoding and the
        // locales are read-only.
        return new Dialogmodell(Dialogart.Eigenschaften, "Datenbankeigenschaften – " + db, knoten,
            [
                new Dialogseite("allgemein", "Allgemein",
                [
                    Dialoge.Lesen("name", "Name", db),
                    Dialoge.Textfeld("besitzer", "Besitzer", Skripte.Text(Dialoge.Zelle(zeile, 1), 512), false),
                    Dialoge.Lesen("kodierung", "Kodierung", Skripte.Text(Dialoge.Zelle(zeile, 2), 512)),
                    Dialoge.Lesen("sortierung", "Sortierung (LC_COLLATE)", Skripte.Text(Dialoge.Zelle(zeile, 3), 512)),
                    Dialoge.Lesen("zeichentyp", "Zeichentyp (LC_CTYPE)", Skripte.Text(Dialoge.Zelle(zeile, 4), 512)),
                ]),
                new Dialogseite("optionen", "Optionen",
                [
                    new Dialogfeld("verbindungsgrenze", "Verbindungsgrenze (-1 = keine)", Feldart.Zahl, grenze.ToString(CultureInfo.InvariantCulture), grenze.ToString(CultureInfo.InvariantCulture), Minimum: verbindungsGrenze, Maximum: verbindungsHoechstgrenze),
                    Dialoge.Schalter("verbindungen_erlaubt", "Verbindungen erlaubt (ALLOW_CONNECTIONS)", Dialoge.Wahr(Dialoge.Zelle(zeile, 6)) ?? true),
                    Dialoge.Schalter("vorlage", "Vorlage (IS_TEMPLATE)", Dialoge.Wahr(Dialoge.Zelle(zeile, 7)) ?? false),
                ]),
                new Dialogseite("einstellungen", "Einstellungen",
                [
                    Dialoge.Raster("einstellungen", "Einstellungen dieser Datenbank (ALTER DATABASE … SET)", EinstellungKoepfe, einstellungen),
                    Dialoge.Lesen("erlaubt", "Erlaubte Einstellungen", string.Join(", ", Einstellungsliste.Namen)),
                ]),
            ]);
    }

    /// <summary>
    /// Turns the changed fields of the database dialog into ALTER DATABASE statements, optionally
    /// after checking that the database has not changed since the dialog was read.
    /// </summary>
    internal static async ValueTask<Aenderungsskript> DatenbankAnwendenAsync(Sitzungskontext k, Dialogmodell m, bool standPruefen, CancellationToken ct)
    {
        var knoten = m.Bezug;
        // Pruefe checks the model against the database specification; the returned fields feed
        // every step below.
        var felder = Dialoge.Pruefe(m, DatenbankSpezifikation);
        var db = Datenbankname(knoten);
        // The dialog's name must equal the node's database, so the script cannot target a
        // different database.
        Dialoge.Gleich(felder, "allgemein", "name", db);
        // The quoted identifier is built once and used in every statement.
        var d = PgText.Bezeichner(db);
        var skript = new StringBuilder();
        // Statement order is fixed: owner, connection limit, allow connections, template, then the
        // settings.
        if (felder.Hole("allgemein", "besitzer") is { Geaendert: true } besitzer)
            skript.Append("ALTER DATABASE ").Append(d).Append(" OWNER TO ").Append(PgText.Bezeichner(Dialoge.Name("besitzer", besitzer.Wert))).Append(';').Append('\n');
        if (felder.Hole("optionen", "verbindungsgrenze") is { Geaendert: true } grenze)
            skript.Append("ALTER DATABASE ").Append(d).Append(" WITH CONNECTION LIMIT ").Append(Dialoge.Ganzzahl(grenze, -1L, 2147483647L).ToString(CultureInfo.InvariantCulture)).Append(';').Append('\n');
        if (felder.Hole("optionen", "verbindungen_erlaubt") is { Geaendert: true } erlaubt)
            skript.Append("ALTER DATABASE ").Append(d).Append(" WITH ALLOW_CONNECTIONS ").Append(Dialoge.Wahrheit(erlaubt) ? "true" : "false").Append(';').Append('\n');
        if (felder.Hole("optionen", "vorlage") is { Geaendert: true } vorlage)
            skript.Append("ALTER DATABASE ").Append(d).Append(" WITH IS_TEMPLATE ").Append(Dialoge.Wahrheit(vorlage) ? "true" : "false").Append(';').Append('\n');
        var mitEinstellungen = false;
        // The settings grid is compared only when RasterGeaendert reports a change;
        // mitEinstellungen turns on the new-sessions hint.
        if (felder.Hole("einstellungen", "einstellungen") is { } neu && Dialoge.RasterGeaendert(neu))
            mitEinstellungen = Einstellungen(neu, d, skript);
        if (standPruefen)
        {
            // The fresh read happens after the script is built; PruefeStand then compares the
            // submitted model with it, naming the database in its message.
            var aktuell = await DatenbankAsync(k, knoten, ct).ConfigureAwait(false);
            Dialoge.PruefeStand(m, aktuell, "Die Datenbank \"" + PgText.Entschaerfe(Dialoge.Kuerze(db)) + "\"");
        }
        // The hint about new sessions is attached only when a settings statement was written.
        return new Aenderungsskript(skript.ToString(),
            mitEinstellungen ? new[] { HinweisEinstellungen } : Array.Empty<string>());
    }

    /// <summary>
    /// Skript für die Einstellungen der Datenbank: <c>ALTER DATABASE … SET name = wert</c> für neue und
    /// geänderte, <c>ALTER DATABASE … RESET</c> für entfernte; nur Einstellungen aus der Liste. Liefert,
    /// ob etwas geändert wurde.
    /// </summary>
    private static bool Einstellungen(Dialogfeld feld, string d, StringBuilder skript)
    {
        // Both lists use case-insensitive keys, so "Work_Mem" and "work_mem" are the same setting.
        var neu = Liste(feld, ursprung: false);
        var alt = Liste(feld, ursprung: true);
        var geaendert = false;
        // Neue und geänderte Einstellungen: nur bekannte Namen, der Wert wird über die Liste geprüft.
        foreach (var (name, wert) in neu)
        {
            // Only new names or values that differ exactly produce a statement; an unchanged
            // entry, even with a name spelled in a different case, produces nothing.
            if (!alt.TryGetValue(name, out var alterWert) || !string.Equals(alterWert, wert, StringComparison.Ordinal))
            {
                // Bekannt gives the listed spelling of the name; the SQL uses that spelling, never
                // the text typed into the grid.
                var getreu = Einstellungsliste.Bekannt(name);
                if (getreu is null || !string.Equals(getreu, name, StringComparison.OrdinalIgnoreCase))
                    throw Dialoge.Feldfehler(feld.Kennung, $"nennt die Einstellung \"{PgText.Entschaerfe(Dialoge.Kuerze(name))}\"; gesetzt werden nur Einstellungen aus der Liste ({string.Join(", ", Einstellungsliste.Namen)}).");
                string literal;
                // A null value is treated as empty; Einstellungsliste.Wert builds the SQL literal,
                // and its ArgumentException becomes a field error.
                try { literal = Einstellungsliste.Wert(getreu, wert ?? string.Empty); }
                catch (ArgumentException ex) { throw Dialoge.Feldfehler(feld.Kennung, "– " + ex.Message); }
                skript.Append("ALTER DATABASE ").Append(d).Append(" SET ").Append(getreu).Append(" = ").Append(literal).Append(';').Append('\n');
                geaendert = true;
            }
        }
        // Entfernte Einstellungen: einzeln zurücksetzen.
        foreach (var name in alt.Keys)
        {
            if (!neu.ContainsKey(name))
            {
                // Removing a name that is not in the list is an error rather than being skipped.
                var getreu = Einstellungsliste.Bekannt(name)
                    ?? throw Dialoge.Feldfehler(feld.Kennung, $"entfernt die Einstellung \"{PgText.Entschaerfe(Dialoge.Kuerze(name))}\"; zurückgesetzt werden nur Einstellungen aus der Liste.");
                skript.Append("ALTER DATABASE ").Append(d).Append(" RESET ").Append(getreu).Append(';').Append('\n');
                geaendert = true;
            }
        }
        // False when no statement was appended.
        return geaendert;
    }

    /// <summary>
    /// Name/Wert-Zeilen des Rasters, neu oder ursprünglich; leere und doppelte Namen sind Fehler.
    /// </summary>
    private static Dictionary<string, string> Liste(Dialogfeld feld, bool ursprung)
    {
        // Case-insensitive keys make "work_mem" and "WORK_MEM" a duplicate in the same grid.
        var gefunden = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Reads two cells per row, from either the edited or the original grid contents.
        foreach (var er in Dialoge.Zeilen(feld, 2, ursprung))
        {
            // A null name counts as empty and is rejected.
            var er1 = er[0] ?? string.Empty;
            if (er1.Length == 0)
                throw Dialoge.Feldfehler(feld.Kennung, "enthält eine Zeile ohne Namen.");
            // TryAdd fails on the second occurrence, which turns a duplicate into a field error;
            // values may stay null.
            if (!gefunden.TryAdd(er1, er[1]))
                throw Dialoge.Feldfehler(feld.Kennung, "nennt die Einstellung \"" + PgText.Entschaerfe(Dialoge.Kuerze(er1)) + "\" mehrfach.");
        }
        return gefunden;
    }

    // Felder des Datenbankdialogs.
    private static readonly Dialoge.Spezifikation DatenbankSpezifikation = new Dialoge.Spezifikation()
        .Seite("allgemein", ("name", Feldart.Nurlesen), ("besitzer", Feldart.Text),
            ("kodierung", Feldart.Nurlesen), ("sortierung", Feldart.Nurlesen), ("zeichentyp", Feldart.Nurlesen))
        .Seite("optionen", ("verbindungsgrenze", Feldart.Zahl), ("verbindungen_erlaubt", Feldart.Wahrheit), ("vorlage", Feldart.Wahrheit))
        .Seite("einstellungen", ("einstellungen", Feldart.Raster), ("erlaubt", Feldart.Nurlesen));

    /// <summary>Felder des Objektdialogs, alle nur lesbar.</summary>
    private static readonly Dialoge.Spezifikation ObjektSpezifikation = new Dialoge.Spezifikation()
        .Seite("allgemein", ("schema", Feldart.Nurlesen), ("name", Feldart.Nurlesen), ("art", Feldart.Nurlesen), ("besitzer", Feldart.Nurlesen), ("kommentar", Feldart.Nurlesen))
        .Seite("speicher", ("zeilen", Feldart.Nurlesen), ("groesse_daten", Feldart.Nurlesen), ("groesse_indizes", Feldart.Nurlesen), ("persistenz", Feldart.Nurlesen), ("optionen", Feldart.Nurlesen), ("partitionierung", Feldart.Nurlesen), ("befuellt", Feldart.Nurlesen));

    /// <summary>Eine änderbare Einstellung aus <c>pg_settings</c> mit Einheit, Grenzen und Kontext.</summary>
    internal sealed record Servereinstellung(string Name, string Wert, string Einheit, string Minimum, string Maximum, string Kontext);
}
