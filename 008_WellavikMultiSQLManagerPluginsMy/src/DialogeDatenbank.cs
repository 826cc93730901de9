using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.Data.MySql;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Eigenschafts-Dialoge für die MySQL-Tabellen, -Sichten und Datenbanken.
/// </summary>
/// <remarks>
/// Gelesen wird aus der System-Datenbank <c>information_schema</c>. Tabellen und Sichten sind nur
/// zu lesen; Zeichensatz und Kollation einer Datenbank werden als <c>ALTER DATABASE …</c> geändert.
/// </remarks>
internal static class DialogeDatenbank
{
    /// <summary>
    /// Der Hinweis zum Zeichensatz: <c>ALTER DATABASE</c> ändert die Vorgaben neuer Tabellen,
    /// nicht die der vorhandenen.
    /// </summary>
    internal const string HinweisZeichensatz =
        "Zeichensatz und Kollation der Datenbank sind die Vorgaben für neue Tabellen; "
        + "bestehende Tabellen und Spalten behalten ihre (Referenzhandbuch 8.4, „ALTER DATABASE Statement“).";

    /// <summary>Die Eigenschaften einer Tabelle oder Sicht aus <c>information_schema.TABLES</c>.</summary>
    private const string ObjektAbfrage =
        "SELECT TABLE_TYPE, ENGINE, TABLE_ROWS, DATA_LENGTH, INDEX_LENGTH, "
        + "TABLE_COLLATION, TABLE_COMMENT, CREATE_TIME, AUTO_INCREMENT, ROW_FORMAT "
        + "FROM information_schema.TABLES WHERE TABLE_SCHEMA = @db "
        + "AND TABLE_NAME = @t";

    /// <summary>Die Eigenschaften einer Sicht aus <c>information_schema.VIEWS</c>.</summary>
    private const string SichtAbfrage =
        "SELECT CHECK_OPTION, IS_UPDATABLE, DEFINER, SECURITY_TYPE "
        + "FROM information_schema.VIEWS WHERE TABLE_SCHEMA = @db "
        + "AND TABLE_NAME = @t";

    /// <summary>Zeichensatz und Kollation einer Datenbank aus <c>information_schema.SCHEMATA</c>.</summary>
    private const string SchemaAbfrage =
        "SELECT SCHEMA_NAME, DEFAULT_CHARACTER_SET_NAME, DEFAULT_COLLATION_NAME "
        + "FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = @db";

    /// <summary>Die Grösse der Datenbank aus der Summe der Tabellenspeicher in <c>TABLES</c>.</summary>
    private const string GroessenAbfrage =
        "SELECT SUM(DATA_LENGTH + INDEX_LENGTH), COUNT(*) "
        + "FROM information_schema.TABLES WHERE TABLE_SCHEMA = @db";

    /// <summary>Die Zeichensätze des Servers aus <c>information_schema.CHARACTER_SETS</c>.</summary>
    internal const string ZeichensatzAbfrage =
        "SELECT CHARACTER_SET_NAME FROM information_schema.CHARACTER_SETS ORDER BY CHARACTER_SET_NAME";

    /// <summary>Die Kollationen zum Zeichensatz aus <c>information_schema.COLLATION_CHARACTER_SET_APPLICABILITY</c>.</summary>
    internal const string KollationsAbfrage =
        "SELECT COLLATION_NAME, CHARACTER_SET_NAME "
        + "FROM information_schema.COLLATION_CHARACTER_SET_APPLICABILITY ORDER BY COLLATION_NAME";

    /// <summary>Wie <see cref="KollationsAbfrage"/>, auf einem MariaDB-Server mit <c>FULL_COLLATION_NAME</c>.</summary>
    internal const string KollationsAbfrageMariaDb =
        "SELECT FULL_COLLATION_NAME, CHARACTER_SET_NAME "
        + "FROM information_schema.COLLATION_CHARACTER_SET_APPLICABILITY ORDER BY FULL_COLLATION_NAME";

    /// <summary>
    /// Liest die Eigenschaften einer Tabelle oder Sicht.
    /// </summary>
    /// <param name="k">Der Sitzungskontext.</param>
    /// <param name="knoten">Der Tabellen- oder Sicht-Knoten.</param>
    /// <param name="ct">Das Signal zum Abbruch.</param>
    /// <returns>Ein unveränderliches <see cref="Dialogmodell"/> mit den Seiten Allgemein, Speicher und Sicht.</returns>
    /// <exception cref="InvalidOperationException">Wenn die Tabelle nicht (mehr) vorhanden ist.</exception>
    internal static async ValueTask<Dialogmodell> ObjektAsync(Sitzungskontext k, Knoten knoten, CancellationToken ct)
    {
        var z = Skripte.Ziel.Von(knoten);
        (string Name, string Wert)[] p = [("@db", z.Db), ("@t", z.N)];
        // The same parameters serve ObjektAbfrage and SichtAbfrage, which both use @db and @t.
        var o = await Skripte.LiesAsync(k.Verbindung, ObjektAbfrage, p, ct).ConfigureAwait(false);
        if (o.Zeilen.Count == 0)
        {
            throw new InvalidOperationException(MyText.Entschaerfe(z.Zweiteilig) + " gibt es nicht (mehr).");
        }
        var it = o.Zeilen[0];
        // Only a TABLE_TYPE of exactly "VIEW", in any case, triggers the second query.
        var sicht = string.Equals(Dialoge.Zelle(it, 0), "VIEW", StringComparison.OrdinalIgnoreCase);
        // Four nulls, one per column of SichtAbfrage. The view page is therefore always built:
        // empty for tables, and empty when VIEWS returns no row.
        string?[] sichtwerte = new string?[4];
        if (sicht)
        {
            var sichtzeilen = (await Skripte.LiesAsync(k.Verbindung, SichtAbfrage, p, ct).ConfigureAwait(false)).Zeilen;
            if (sichtzeilen.Count > 0)
            {
                sichtwerte = sichtzeilen[0];
            }
        }
        // The indices passed to Dialoge.Zelle are column positions in ObjektAbfrage, from 0 =
        // TABLE_TYPE to 9 = ROW_FORMAT. Reordering the SELECT shifts every field. The page and
        // field keys must stay in step with ObjektSpezifikation, which ObjektAnwenden checks
        // against.
        return new Dialogmodell(
            Art: Dialogart.Eigenschaften,
            Titel: (sicht ? "Sichteigenschaften – " : "Tabelleneigenschaften – ") + z.Zweiteilig,
            Bezug: knoten,
            Seiten:
            [
                new Dialogseite("allgemein", "Allgemein",
                    [
                        Dialoge.Lesen("datenbank", "Datenbank", z.Db),
                        Dialoge.Lesen("name", "Name", z.N),
                        Dialoge.Lesen("art", "Art (TABLE_TYPE)", Dialoge.Zelle(it, 0)),
                        Dialoge.Lesen("kommentar", "Kommentar", Dialoge.Zelle(it, 6)),
                        Dialoge.Lesen("erstellt", "Erstellt", Dialoge.Zelle(it, 7)),
                    ]),
                new Dialogseite("speicher", "Speicher",
                    [
                        Dialoge.Lesen("engine", "Engine", Dialoge.Zelle(it, 1)),
                        Dialoge.Lesen("zeilen", "Zeilen (Schätzung aus TABLE_ROWS)", Dialoge.Zelle(it, 2)),
                        Dialoge.Lesen("groesse_daten", "Grösse der Daten", Dialoge.Megabyte(Dialoge.Zahl(Dialoge.Zelle(it, 3)))),
                        Dialoge.Lesen("groesse_indizes", "Grösse der Indizes", Dialoge.Megabyte(Dialoge.Zahl(Dialoge.Zelle(it, 4)))),
                        Dialoge.Lesen("kollation", "Kollation", Dialoge.Zelle(it, 5)),
                        Dialoge.Lesen("auto_increment", "Nächster Wert von AUTO_INCREMENT", Dialoge.Zelle(it, 8)),
                        Dialoge.Lesen("zeilenformat", "Zeilenformat", Dialoge.Zelle(it, 9)),
                    ]),
                new Dialogseite("sicht", "Sicht",
                    [
                        Dialoge.Lesen("check_option", "CHECK OPTION", sichtwerte[0]),
                        Dialoge.Lesen("aktualisierbar", "Aktualisierbar", sichtwerte[1]),
                        Dialoge.Lesen("definer", "DEFINER", sichtwerte[2]),
                        Dialoge.Lesen("sicherheit", "SQL SECURITY", sichtwerte[3]),
                    ]),
            ]);
    }

    /// <summary>
    /// Bringt die Datenbank-Eigenschaften als <c>ALTER DATABASE</c> auf den Server.
    /// </summary>
    /// <remarks>
    /// Gesetzt wird nur, wenn sich Zeichensatz oder Kollation geändert hat. Der Zeichensatz muss ein
    /// Zeichensatz des Servers sein; eine geänderte Kollation muss zum gewählten Zeichensatz gehören.
    /// </remarks>
    /// <param name="k">Der Sitzungskontext mit der offenen Verbindung.</param>
    /// <param name="m">Das geänderte Dialogmodell.</param>
    /// <param name="standPruefen">True liest den Stand der Datenbank nach und vergleicht ihn mit dem Modell.</param>
    /// <param name="ct">Das Signal zum Abbruch.</param>
    /// <returns>Die Skriptfassung; ohne Änderung das Leerskript.</returns>
    internal static async ValueTask<Aenderungsskript> DatenbankAnwendenAsync(Sitzungskontext k, Dialogmodell m, bool standPruefen, CancellationToken ct)
    {
        var bezug = m.Bezug;
        var b = Dialoge.Pruefe(m, DatenbankSpezifikation);
        var db = Datenbankname(bezug);
        // The name field of the model must match the database of the node, so a model cannot be
        // redirected to another database.
        Dialoge.Gleich(b, "allgemein", "name", db);
        var zsFeld = b.Hole("allgemein", "zeichensatz")
            ?? throw Dialoge.Feldfehler("zeichensatz", "fehlt: das Dialogmodell stammt nicht vom Plugin.");
        var koFeld = b.Hole("allgemein", "kollation")
            ?? throw Dialoge.Feldfehler("kollation", "fehlt: das Dialogmodell stammt nicht vom Plugin.");
        // A model without changes is validated but causes no catalog read and yields the empty
        // script.
        if (!zsFeld.Geaendert && !koFeld.Geaendert)
        {
            // Ohne Änderung wird der Server nicht angefragt.
            return Dialoge.Leer;
        }
        var (zeichensaetze, kollationen) =
            await KatalogAsync(k, ct).ConfigureAwait(false);
        // A missing value becomes the empty string. It never matches, because SichererName rejects
        // length 0, so it ends in a field error.
        var zs = zsFeld.Wert ?? string.Empty;
        // This check also runs when only the collation changed. The current character set must
        // then still be in the catalog. DatenbankAsync offers it even when the catalog lacks it,
        // but applying it here fails.
        if (!zeichensaetze.Contains(zs))
        {
            throw Dialoge.Feldfehler("zeichensatz", "nennt \"" + Dialoge.Zeige(zs) + "\"; erlaubt sind nur die Zeichensätze des Servers (information_schema.CHARACTER_SETS).");
        }
        // The character set and collation are written without quotes. That works only because both
        // were checked against the catalog, and KatalogAsync keeps only names that pass
        // SichererName. The database name, which is not checked that way, goes through
        // MyText.Bezeichner. CHARACTER SET is always written, even when only the collation
        // changed, because the collation is checked against this same character set.
        var skript = new StringBuilder("ALTER DATABASE ").Append(MyText.Bezeichner(db)).Append(" CHARACTER SET = ").Append(zs);
        if (koFeld.Geaendert)
        {
            var ko = koFeld.Wert ?? string.Empty;
            if (!kollationen.TryGetValue(ko, out var zu))
            {
                throw Dialoge.Feldfehler("kollation", "nennt \"" + Dialoge.Zeige(ko) + "\"; erlaubt sind nur die Kollationen des Servers (information_schema.COLLATION_CHARACTER_SET_APPLICABILITY).");
            }
            // An ordinal comparison with the owner from COLLATION_CHARACTER_SET_APPLICABILITY. A
            // collation of another character set fails here instead of on the server.
            if (!string.Equals(zu, zs, StringComparison.Ordinal))
            {
                throw Dialoge.Feldfehler("kollation", $"nennt \"{Dialoge.Zeige(ko)}\"; sie gehört zum Zeichensatz {zu}, nicht zu {zs}.");
            }
            // ko is a key of the catalog dictionary, so it passed SichererName and needs no
            // quoting. An unchanged collation is left out, so the server applies the default
            // collation of the named character set.
            skript.Append(" COLLATE = ").Append(ko);
        }
        // Each statement ends with a semicolon and a newline.
        skript.Append(';').Append('\n');
        // The current state is read only after all field checks, so invalid input fails without
        // the extra server round trips.
        if (standPruefen)
        {
            var stand = await DatenbankAsync(k, bezug, ct).ConfigureAwait(false);
            Dialoge.PruefeStand(m, stand, "Die Datenbank \"" + Dialoge.Zeige(db) + "\"");
        }
        var anweisung = skript.ToString();
        Skriptpruefung.Sicher(anweisung, "Die Anweisung der Datenbankeigenschaften");
        return new Aenderungsskript(anweisung, [HinweisZeichensatz]);
    }

    /// <summary>Die Spezifikation des Datenbank-Dialogs.</summary>
    private static readonly Dialoge.Spezifikation DatenbankSpezifikation = new Dialoge.Spezifikation()
        .Seite("allgemein", ("name", Feldart.Nurlesen), ("zeichensatz", Feldart.Auswahl), ("kollation", Feldart.Auswahl),
            ("groesse", Feldart.Nurlesen), ("tabellen", Feldart.Nurlesen));

    /// <summary>
    /// Die Spezifikation des Objekt-Dialogs.
    /// </summary>
    private static readonly Dialoge.Spezifikation ObjektSpezifikation = new Dialoge.Spezifikation()
        .Seite("allgemein", ("datenbank", Feldart.Nurlesen), ("name", Feldart.Nurlesen),
            ("art", Feldart.Nurlesen), ("kommentar", Feldart.Nurlesen),
            ("erstellt", Feldart.Nurlesen))
        .Seite("speicher", ("engine", Feldart.Nurlesen), ("zeilen", Feldart.Nurlesen),
            ("groesse_daten", Feldart.Nurlesen), ("groesse_indizes", Feldart.Nurlesen),
            ("kollation", Feldart.Nurlesen), ("auto_increment", Feldart.Nurlesen),
            ("zeilenformat", Feldart.Nurlesen))
        .Seite("sicht", ("check_option", Feldart.Nurlesen), ("aktualisierbar", Feldart.Nurlesen),
            ("definer", Feldart.Nurlesen), ("sicherheit", Feldart.Nurlesen));

    /// <summary>
    /// Prüft das Modell des Objekt-Dialogs; da alle Felder nur zu lesen sind, gibt es nichts anzuwenden.
    /// </summary>
    /// <param name="m">Das Dialogmodell.</param>
    /// <returns>Immer das Leerskript.</returns>
    internal static Aenderungsskript ObjektAnwenden(Dialogmodell m)
    {
        // All fields are read-only. The check only makes sure the model matches the object spec
        // and the node, and nothing is ever sent to the server.
        var bezug = m.Bezug;
        var b = Dialoge.Pruefe(m, ObjektSpezifikation);
        Dialoge.Gleich(b, "allgemein", "datenbank", bezug.Objekt?.Datenbank);
        Dialoge.Gleich(b, "allgemein", "name", bezug.Objekt?.Name);
        return Dialoge.Leer;
    }

    /// <summary>
    /// Nimmt den Namen der Datenbank aus dem Knoten.
    /// </summary>
    private static string Datenbankname(Knoten knoten)
    {
        // Both null and the empty string are rejected, so every query and statement gets a
        // non-empty database name.
        var db = knoten.Objekt?.Datenbank;
        if (string.IsNullOrEmpty(db))
        {
            throw new ArgumentException(
                $"Dem Knoten \"{knoten.Kennung}\" fehlt die Datenbank.", nameof(knoten));
        }
        return db;
    }

    /// <summary>
    /// Liest die Eigenschaften einer Datenbank: Zeichensatz und Kollation aus <c>SCHEMATA</c> sowie
    /// die Grösse und Zahl der Tabellen aus <c>TABLES</c> von <c>information_schema</c>.
    /// </summary>
    /// <param name="k">Der Sitzungskontext mit der offenen Verbindung.</param>
    /// <param name="knoten">Der Datenbank-Knoten.</param>
    /// <param name="ct">Das Signal zum Abbruch.</param>
    /// <returns>Ein unveränderliches <see cref="Dialogmodell"/> mit der Seite Allgemein.</returns>
    /// <exception cref="ArgumentException">Wenn dem Knoten die Datenbank fehlt.</exception>
    /// <exception cref="InvalidOperationException">Wenn die Datenbank nicht (mehr) vorhanden ist.</exception>
    /// <seealso cref="DatenbankAnwendenAsync"/>
    internal static async ValueTask<Dialogmodell> DatenbankAsync(Sitzungskontext k, Knoten knoten, CancellationToken ct)
    {
        var db = Datenbankname(knoten);
        (string Name, string Wert)[] p = [("@db", db)];
        var s = await Skripte.LiesAsync(k.Verbindung, SchemaAbfrage, p, ct).ConfigureAwait(false);
        if (s.Zeilen.Count == 0)
        {
            throw new InvalidOperationException("Die Datenbank \"" + Dialoge.Zeige(db) + "\" gibt es nicht.");
        }
        var z = s.Zeilen[0];
        var g = await Skripte.LiesAsync(k.Verbindung, GroessenAbfrage, p, ct).ConfigureAwait(false);
        var (zeichensaetze, kollationen) = await KatalogAsync(k, ct).ConfigureAwait(false);
        // Die aktuellen Werte stehen immer in der Auswahl, auch wenn der Katalog sie nicht führt.
        var zw = Dialoge.Zelle(z, 1);
        var koll = Dialoge.Zelle(z, 2);
        // Copies into new lists, because the current values may be inserted below. The collation
        // list holds the collations of every character set, not just the current one.
        var zeichensaetzeF = new List<string>(zeichensaetze);
        var kollationenF = new List<string>(kollationen.Keys);
        // The current value goes to the front when the catalog lacks it, so the selection can
        // always show what the server reports.
        if (zw != null && !zeichensaetzeF.Contains(zw))
        {
            zeichensaetzeF.Insert(0, zw);
        }
        if (koll != null && !kollationenF.Contains(koll))
        {
            kollationenF.Insert(0, koll);
        }
        return new Dialogmodell(
            Art: Dialogart.Eigenschaften,
            Titel: "Datenbankeigenschaften – " + db,
            Bezug: knoten,
            Seiten:
            [
                new Dialogseite("allgemein", "Allgemein",
                    [
                        Dialoge.Lesen("name", "Name", db),
                        new Dialogfeld("zeichensatz", "Zeichensatz (Vorgabe für neue Tabellen)",
                            Feldart.Auswahl, zw, zw, zeichensaetzeF),
                        new Dialogfeld("kollation", "Kollation (Vorgabe für neue Tabellen)",
                            Feldart.Auswahl, koll, koll, kollationenF),
                        // Ohne Tabellen liefert SUM keinen Wert; das zählt als 0.
                        Dialoge.Lesen("groesse", "Grösse (Daten und Indizes)",
                            Dialoge.Megabyte(g.Zeilen.Count > 0 ? Dialoge.Zahl(Dialoge.Zelle(g.Zeilen[0], 0)) ?? 0 : null)),
                        Dialoge.Lesen("tabellen", "Tabellen und Sichten",
                            g.Zeilen.Count > 0 ? Dialoge.Zelle(g.Zeilen[0], 1) : null),
                    ]),
            ]);
    }

    /// <summary>
    /// Die Zeichensätze und Kollationen des Servers: die Namen der Zeichensätze aus
    /// <c>CHARACTER_SETS</c>, die Kollationen mit ihrem Zeichensatz aus
    /// <c>COLLATION_CHARACTER_SET_APPLICABILITY</c>.
    /// </summary>
    /// <remarks>
    /// Auf einem MariaDB-Server wird <see cref="KollationsAbfrageMariaDb"/> gelesen; lehnt der Server
    /// sie ab und ist die Verbindung noch offen, wird <see cref="KollationsAbfrage"/> gelesen.
    /// Übernommen werden nur Namen, die <see cref="SichererName"/> besteht.
    /// </remarks>
    /// <param name="k">Der Sitzungskontext mit der offenen Verbindung.</param>
    /// <param name="ct">Das Signal zum Abbruch.</param>
    /// <returns>Die Namen der Zeichensätze und zu jeder Kollation den zugehörigen Zeichensatz.</returns>
    /// <seealso cref="DatenbankAsync"/>
    internal static async ValueTask<(List<string> Zeichensaetze, Dictionary<string, string> Kollationen)>
        KatalogAsync(Sitzungskontext k, CancellationToken ct)
    {
        var zeichensaetze = new List<string>();
        var z = await Skripte.LiesAsync(k.Verbindung, ZeichensatzAbfrage, [], ct).ConfigureAwait(false);
        foreach (var it in z.Zeilen)
        {
            var name = Dialoge.Zelle(it, 0);
            // Names that fail SichererName are dropped here, so they can never be chosen in
            // DatenbankAnwendenAsync, where they are written unquoted.
            if (name != null && SichererName(name))
            {
                zeichensaetze.Add(name);
            }
        }
        List<string[]> zeilen;
        try
        {
            // On MariaDB, FULL_COLLATION_NAME is read. Either query yields collation name in cell
            // 0 and character set in cell 1, which the loop below relies on.
            if (k.Faehigkeiten.Server.IstMariaDb)
            {
                zeilen = (await Skripte.LiesAsync(k.Verbindung, KollationsAbfrageMariaDb, [], ct).ConfigureAwait(false)).Zeilen;
            }
            else
            {
                zeilen = (await Skripte.LiesAsync(k.Verbindung, KollationsAbfrage, [], ct).ConfigureAwait(false)).Zeilen;
            }
        }
        catch (MySqlException u) when (u.IsServerError && k.Faehigkeiten.Server.IstMariaDb
            && k.Verbindung.State == ConnectionState.Open)
        {
            // The fallback applies only to a server error on MariaDB while the connection is still
            // open. Connection failures and errors on MySQL propagate unchanged.
            zeilen = (await Skripte.LiesAsync(k.Verbindung, KollationsAbfrage, [], ct).ConfigureAwait(false)).Zeilen;
        }
        // TryAdd keeps the first row for a duplicate collation name; the rows come sorted by
        // collation name. The comparison is ordinal, so names differing only in case stay
        // separate.
        var kollationen = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var it in zeilen)
        {
            var name = Dialoge.Zelle(it, 0);
            // Rows without a collation name are skipped; rows without a character set are dropped
            // by the check below.
            if (name == null) continue;
            var zeichensatz = Dialoge.Zelle(it, 1);
            if (zeichensatz != null && SichererName(name) && SichererName(zeichensatz))
            {
                kollationen.TryAdd(name, zeichensatz);
            }
        }
        return (zeichensaetze, kollationen);
    }

    /// <summary>True, wenn der Name aus 1 bis 64 ASCII-Buchstaben, Ziffern oder Unterstrichen besteht.</summary>
    /// <param name="name">Der zu prüfende Name.</param>
    /// <returns>True, wenn der Name ohne Quotierung in eine Anweisung gesetzt werden darf.</returns>
    internal static bool SichererName(string name)
    {
        // Example: "utf8mb4_general_ci" passes; "utf8-mb4", an empty name or one of 65 characters
        // fails. char.IsAsciiLetterOrDigit rejects non-ASCII letters as well.
        if (name.Length is > 64 or 0) return false;
        foreach (var c in name)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c != '_') return false;
        }
        return true;
    }
}
