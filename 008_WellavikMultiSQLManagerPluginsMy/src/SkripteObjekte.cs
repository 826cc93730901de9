/*
 * Builds MySQL script text for catalog objects, either appending it to a caller's StringBuilder or
 * returning it as a string. DdlAsync writes DROP and/or CREATE parts. CREATE text comes from a
 * SHOW CREATE statement through Skripte.ZeigeAsync, except for an index, which is rebuilt from
 * information_schema.STATISTICS rows. VorlageAsync and ErsteZeilenAsync read the column list
 * through SpaltenAsync and turn it into SELECT, INSERT, UPDATE or DELETE templates. AufrufAsync
 * reads information_schema.PARAMETERS to build a CALL or SELECT for a routine. The class keeps no
 * state; every call works only from its Ziel, the connection and the builder it is given.
 */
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
/// Skripte für Datenbank, Tabelle, Sicht, gespeichertes Programm, Trigger, Ereignis, Sequenz und Index.
/// Die Vorgaben kommen aus <c>SHOW CREATE …</c> und aus dem Katalog (<c>information_schema</c>).
/// </summary>
internal static class SkripteObjekte
{
    private const string SpaltenAbfrage =
        "SELECT COLUMN_NAME, COLUMN_TYPE, EXTRA "
        + "FROM information_schema.COLUMNS "
        + "WHERE TABLE_SCHEMA = @db AND TABLE_NAME = @tab "
        + "ORDER BY ORDINAL_POSITION";

    /// <summary>
    /// The text deliberately ends after "ROUTINE_TYPE = "; AufrufAsync appends the quoted literal
    /// 'PROCEDURE' or 'FUNCTION' and then ParameterEnde.
    /// </summary>
    private const string ParameterAbfrage =
        "SELECT ORDINAL_POSITION, PARAMETER_MODE, PARAMETER_NAME, DTD_IDENTIFIER "
        + "FROM information_schema.PARAMETERS "
        + "WHERE SPECIFIC_SCHEMA = @db AND SPECIFIC_NAME = @name AND ROUTINE_TYPE = ";

    private const string ParameterEnde = " ORDER BY ORDINAL_POSITION";

    private const string IndexAbfrage =
        "SELECT COLUMN_NAME, SUB_PART, COLLATION, NON_UNIQUE, INDEX_TYPE "
        + "FROM information_schema.STATISTICS "
        + "WHERE TABLE_SCHEMA = @db AND TABLE_NAME = @tab AND INDEX_NAME = @name "
        + "ORDER BY SEQ_IN_INDEX";

    /// <summary>
    /// Kopf und <c>DROP</c> beim DROP-Skript, Kopf und Vorgabe beim CREATE-Skript und bei beiden alles nacheinander.
    /// Der Index an der Tabelle ist kein <c>DROP INDEX</c>, sondern ein <c>ALTER TABLE … DROP INDEX</c>
    /// bzw. <c>ALTER TABLE … DROP PRIMARY KEY</c>.
    /// </summary>
    internal static async ValueTask DdlAsync(
        StringBuilder b,
        DbConnection v,
        Knotenart art,
        Skripte.Ziel z,
        Skriptart skript,
        System.TimeProvider zeit,
        CancellationToken ct)
    {
        (string objektart, string kopfname) = Kopfangaben(art, z);

        // Each part writes its own header through Skripte.Kopf, so a drop-and-create script
        // carries two headers.
        if (skript is Skriptart.Loeschen or Skriptart.LoeschenUndErstellen)
        {
            Skripte.Kopf(b, objektart, kopfname, zeit);
            b.Append(Loeschen(art, z)).Append(';').Append('\n');
        }

        // Aendern takes the same path as Erstellen. Its flag only matters for views, where it
        // produces CREATE OR REPLACE; for every other kind the output is identical.
        if (skript is Skriptart.Erstellen or Skriptart.LoeschenUndErstellen or Skriptart.Aendern)
        {
            // The definition is fetched before its header is appended, so a failing query leaves
            // no header for the create part in b. A DROP part already written stays there.
            string vorgabe = await ErstellenAsync(v, art, z, skript == Skriptart.Aendern, ct).ConfigureAwait(false);
            Skripte.Kopf(b, objektart, kopfname, zeit);
            b.Append(vorgabe);
        }
    }

    /// <summary>
    /// Header names are the two-part name, plus " ON " and the table for triggers and indexes. The
    /// default arm also catches any kind not listed and labels it "Sequence".
    /// </summary>
    private static (string Objektart, string Kopfname) Kopfangaben(Knotenart art, Skripte.Ziel z) => art switch
    {
        Knotenart.Datenbank => ("Database", MyText.Bezeichner(z.Db)),
        Knotenart.Tabelle => ("Table", z.Zweiteilig),
        Knotenart.Sicht => ("View", z.Zweiteilig),
        Knotenart.Prozedur => ("Procedure", z.Zweiteilig),
        Knotenart.Funktion => ("Function", z.Zweiteilig),
        Knotenart.Trigger => ("Trigger", z.Zweiteilig + " ON " + MyText.Bezeichner(z.E)),
        Knotenart.Index => ("Index", z.Zweiteilig + " ON " + MyText.Bezeichner(z.E)),
        Knotenart.Ereignis => ("Event", z.Zweiteilig),
        _ => ("Sequence", z.Zweiteilig),
    };

    /// <summary>
    /// Mit <c>IF EXISTS</c>: das Skript soll auch laufen, wenn das Objekt schon fehlt oder ein anderer es weggenommen hat.
    /// </summary>
    internal static string Loeschen(Knotenart art, Skripte.Ziel z) => art switch
    {
        Knotenart.Datenbank => "DROP DATABASE IF EXISTS " + MyText.Bezeichner(z.Db),
        Knotenart.Tabelle => "DROP TABLE IF EXISTS " + MyText.Bezeichner(z.N),
        Knotenart.Sicht => "DROP VIEW IF EXISTS " + MyText.Bezeichner(z.N),
        Knotenart.Prozedur => "DROP PROCEDURE IF EXISTS " + MyText.Bezeichner(z.N),
        Knotenart.Funktion => "DROP FUNCTION IF EXISTS " + MyText.Bezeichner(z.N),
        Knotenart.Trigger => "DROP TRIGGER IF EXISTS " + MyText.Bezeichner(z.N),
        Knotenart.Ereignis => "DROP EVENT IF EXISTS " + MyText.Bezeichner(z.N),
        Knotenart.Sequenz => "DROP SEQUENCE IF EXISTS " + MyText.Bezeichner(z.N),
        _ => "ALTER TABLE " + MyText.Bezeichner(z.E)
            + (z.N == "PRIMARY" ? " DROP PRIMARY KEY" : " DROP INDEX " + MyText.Bezeichner(z.N)),
    };

    /// <summary>
    /// Each branch names the result column to read from the SHOW statement. The sequence branch
    /// reads "Create Table", the same column as the table branch, and the trigger branch reads "SQL
    /// Original Statement".
    /// </summary>
    private static async ValueTask<string> ErstellenAsync(
        DbConnection v,
        Knotenart art,
        Skripte.Ziel z,
        bool aendern,
        CancellationToken ct)
    {
        // Single statements go through Einzeln and get a plain semicolon. Procedures, functions,
        // triggers and events go through Programm because their bodies contain semicolons.
        switch (art)
        {
            case Knotenart.Datenbank:
                return Einzeln(
                    await Skripte.ZeigeAsync(v, "SHOW CREATE DATABASE " + MyText.Bezeichner(z.Db), "Create Database", MyText.Bezeichner(z.Db), ct).ConfigureAwait(false),
                    "Die Definition der Datenbank");
            case Knotenart.Tabelle:
                return Einzeln(
                    await Skripte.ZeigeAsync(v, "SHOW CREATE TABLE " + z.Zweiteilig, "Create Table", z.Zweiteilig, ct).ConfigureAwait(false),
                    "Die Definition der Tabelle");
            case Knotenart.Sequenz:
                return Einzeln(
                    await Skripte.ZeigeAsync(v, "SHOW CREATE SEQUENCE " + z.Zweiteilig, "Create Table", z.Zweiteilig, ct).ConfigureAwait(false),
                    "Die Definition der Sequenz");
            case Knotenart.Sicht:
                return Einzeln(
                    Sicht(await Skripte.ZeigeAsync(v, "SHOW CREATE VIEW " + z.Zweiteilig, "Create View", z.Zweiteilig, ct).ConfigureAwait(false), z, aendern),
                    "Die Definition der Sicht");
            case Knotenart.Prozedur:
                return Programm(
                    await Skripte.ZeigeAsync(v, "SHOW CREATE PROCEDURE " + z.Zweiteilig, "Create Procedure", z.Zweiteilig, ct).ConfigureAwait(false),
                    Programmart.Routine, "Die Definition der Prozedur");
            case Knotenart.Funktion:
                return Programm(
                    await Skripte.ZeigeAsync(v, "SHOW CREATE FUNCTION " + z.Zweiteilig, "Create Function", z.Zweiteilig, ct).ConfigureAwait(false),
                    Programmart.Routine, "Die Definition der Funktion");
            case Knotenart.Trigger:
                return Programm(
                    await Skripte.ZeigeAsync(v, "SHOW CREATE TRIGGER " + z.Zweiteilig, "SQL Original Statement", z.Zweiteilig, ct).ConfigureAwait(false),
                    Programmart.Trigger, "Die Definition des Triggers");
            case Knotenart.Ereignis:
                return Programm(
                    await Skripte.ZeigeAsync(v, "SHOW CREATE EVENT " + z.Zweiteilig, "Create Event", z.Zweiteilig, ct).ConfigureAwait(false),
                    Programmart.Ereignis, "Die Definition des Ereignisses");
            // Index, and any kind not matched above, is rebuilt from the catalog instead of a SHOW
            // statement.
            default:
                return await IndexAsync(v, z, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The text and the description go through Skriptpruefung.Anweisung first. Only its result gets
    /// the terminating ";\n".
    /// </summary>
    private static string Einzeln(string text, string was)
        => Skriptpruefung.Anweisung(text, was) + ";\n";

    /// <summary>
    /// Ein gespeichertes Programm braucht ein eigenes Trennzeichen, weil es selbst Semikolons enthält.
    /// Das <c>DELIMITER ;</c> am Ende stellt das Zeichen für den nächsten Block zurück.
    /// </summary>
    private static string Programm(string text, Programmart art, string was)
    {
        // The delimiter is chosen from the statement returned by SicherProgramm, so it is matched
        // against the exact text that will be written.
        string anweisung = Skriptpruefung.SicherProgramm(text, art, was);
        string trennzeichen = Skriptpruefung.Trennzeichen(anweisung);
        // If Trennzeichen returned "$$", the result reads "DELIMITER $$", the statement, "$$"
        // alone on a line, then "DELIMITER ;".
        return "DELIMITER " + trennzeichen + "\n" + anweisung + "\n" + trennzeichen + "\nDELIMITER ;\n";
    }

    /// <summary>
    /// Den zweiteiligen Sichtnamen hinter <c>VIEW</c> durch den Namen des Knotens ersetzen.
    /// Mit Änderung wird aus <c>CREATE …</c> ein <c>CREATE OR REPLACE …</c>: einer bestehenden Sicht gäbe das sonst einen Fehler.
    /// </summary>
    internal static string Sicht(string text, Skripte.Ziel z, bool aendern)
    {
        // The marker includes the surrounding " VIEW " and " AS ", so only the exact two-part name
        // in the view header matches, not the same text inside the query body.
        string merk = " VIEW " + z.Zweiteilig + " AS ";
        int zl = text.IndexOf(merk, System.StringComparison.Ordinal);
        // When the marker is not found, the text keeps its two-part name unchanged. When it is
        // found, only the first occurrence is replaced with the single quoted name from z.N, so
        // the created view lands in the current database.
        if (zl >= 0)
        {
            text = text[..zl] + " VIEW " + MyText.Bezeichner(z.N) + " AS " + text[(zl + merk.Length)..];
        }

        // The rewrite happens only with aendern, a case-insensitive "CREATE " prefix and no
        // existing OR REPLACE. For example, "CREATE ALGORITHM=UNDEFINED … VIEW" becomes "CREATE OR
        // REPLACE ALGORITHM=UNDEFINED … VIEW". The first seven characters are dropped and the rest
        // is kept as is.
        return aendern
            && text.StartsWith("CREATE ", System.StringComparison.OrdinalIgnoreCase)
            && !text.StartsWith("CREATE OR REPLACE ", System.StringComparison.OrdinalIgnoreCase)
                ? "CREATE OR REPLACE " + text["CREATE ".Length..]
                : text;
    }

    /// <summary>
    /// Einen Index aus den Angaben des Katalogs aufbauen: Spalten, Präfixlänge, Reihenfolge.
    /// Ein ausdrucksgestützter Index hat im Katalog keinen <c>COLUMN_NAME</c>; dann bricht die Funktion ab und verweist
    /// auf das Skript der Tabelle.
    /// </summary>
    private static async ValueTask<string> IndexAsync(DbConnection v, Skripte.Ziel z, CancellationToken ct)
    {
        (_, List<string[]> an) = await Skripte.LiesAsync(
            v,
            IndexAbfrage,
            new[] { ("@db", z.Db), ("@tab", z.E), ("@name", z.N) },
            ct).ConfigureAwait(false);
        // No rows means no index of that name on table z.E in database z.Db; names in the message
        // pass through Entschaerfe.
        if (an.Count == 0)
        {
            throw new InvalidOperationException(
                "Den Index " + MyText.Entschaerfe(MyText.Bezeichner(z.N)) + " an " + MyText.Entschaerfe(MyText.Bezeichner(z.E)) + " gibt es nicht (mehr).");
        }

        var spalten = new StringBuilder();
        foreach (string[] blatt in an)
        {
            string feld = blatt[0];
            // An empty or null COLUMN_NAME marks an expression key part. The whole script is
            // refused rather than written with that part left out.
            if (feld is null || feld.Length <= 0)
            {
                throw new InvalidOperationException(
                    "Der Index " + MyText.Entschaerfe(MyText.Bezeichner(z.N))
                    + " geht über einen Ausdruck; das Plugin errät ihn nicht. Bitte das Skript der Tabelle verwenden (SHOW CREATE TABLE).");
            }

            // The ", " separator is added only once the builder already holds a column.
            spalten.Append(spalten.Length == 0 ? string.Empty : ", ").Append(MyText.Bezeichner(feld));
            string praefix = blatt[1];
            // SUB_PART is filled only for prefix keys. NumberStyles.None rejects signs, spaces and
            // decimals, so for example "10" on column name yields name(10).
            if (praefix is not null && praefix.Length > 0)
            {
                if (!long.TryParse(praefix, NumberStyles.None, CultureInfo.InvariantCulture, out long laenge))
                {
                    throw new InvalidOperationException("Der Katalog nennt eine unlesbare Präfixlänge.");
                }

                spalten.Append('(').Append(Skripte.Zahl(laenge)).Append(')');
            }

            // Only collation "D" adds DESC; "A" or null writes nothing, which leaves the server
            // default of ascending.
            if (string.Equals(blatt[2], "D", System.StringComparison.OrdinalIgnoreCase))
            {
                spalten.Append(" DESC");
            }
        }

        // Index type and uniqueness are read from the first row only and apply to the whole index.
        string[] merkmal = an[0];
        string art = merkmal[4]?.ToUpperInvariant();
        // The checks run in order. The name PRIMARY wins, then FULLTEXT, then SPATIAL; NON_UNIQUE
        // "0" gives UNIQUE, and everything else is a plain INDEX.
        string erste = z.N == "PRIMARY"
            ? "PRIMARY KEY"
            : art == "FULLTEXT" ? "FULLTEXT INDEX " + MyText.Bezeichner(z.N)
            : art == "SPATIAL" ? "SPATIAL INDEX " + MyText.Bezeichner(z.N)
            : merkmal[3] == "0" ? "UNIQUE INDEX " + MyText.Bezeichner(z.N)
            : "INDEX " + MyText.Bezeichner(z.N);

        // For keys kunde and datum DESC on table orders, the result reads ALTER TABLE orders ADD
        // INDEX ix (kunde, datum DESC); with identifiers as Bezeichner quotes them.
        return "ALTER TABLE " + MyText.Bezeichner(z.E) + " ADD " + erste + " (" + spalten + ");\n";
    }

    /// <summary>
    /// Die Spalten einer Tabelle in der Reihenfolge des Katalogs, mit dem Typnamen und der Angabe, ob die Spalte
    /// beschreibbar ist — eine berechnete Spalte (<c>GENERATED</c>) nimmt MySQL nicht als Wert entgegen.
    /// </summary>
    internal static async ValueTask<List<Spalte>> SpaltenAsync(DbConnection v, Skripte.Ziel z, CancellationToken ct)
    {
        (_, List<string[]> er) = await Skripte.LiesAsync(
            v,
            SpaltenAbfrage,
            new[] { ("@db", z.Db), ("@tab", z.N) },
            ct).ConfigureAwait(false);

        // The list keeps the catalog order from ORDINAL_POSITION.
        var spalten = new List<Spalte>(er.Count);
        foreach (string[] blatt in er)
        {
            string name = blatt[0];
            // A row without a name aborts the whole read instead of skipping the column.
            if (name is null || name.Length <= 0)
            {
                throw new InvalidOperationException("Der Katalog liefert eine Spalte ohne Namen.");
            }

            // A missing type falls back to "?". Any EXTRA containing GENERATED, whether VIRTUAL or
            // STORED, marks the column as not writable; an expression default's DEFAULT_GENERATED does not.
            spalten.Add(new Spalte(name, blatt[1] ?? "?", !Tabellenbearbeitung.Generiert(blatt[2] ?? string.Empty)));
        }

        // An unknown table yields an empty list. VorlageAsync turns that into an error, while
        // Auswahl falls back to SELECT *.
        return spalten;
    }

    /// <summary>
    /// Typ holds the catalog COLUMN_TYPE and feeds Skripte.Platzhalter. Beschreibbar is false for
    /// generated columns.
    /// </summary>
    internal sealed record Spalte(string Name, string Typ, bool Beschreibbar);

    /// <summary>
    /// Vorlagen für SELECT, INSERT, UPDATE und DELETE an einer Tabelle oder Sicht. INSERT und UPDATE nehmen nur
    /// die beschreibbaren Spalten auf.
    /// </summary>
    internal static async ValueTask VorlageAsync(
        StringBuilder b,
        DbConnection v,
        Knotenart art,
        Skripte.Ziel z,
        Skriptart skript,
        System.TimeProvider zeit,
        CancellationToken ct)
    {
        List<Spalte> spalten = await SpaltenAsync(v, z, ct).ConfigureAwait(false);
        bool sicht = art == Knotenart.Sicht;
        // This check runs before the header, so a missing object leaves b untouched.
        if (spalten.Count == 0)
        {
            throw new InvalidOperationException(
                "Die " + (sicht ? "Sicht" : "Tabelle") + " " + MyText.Entschaerfe(z.Zweiteilig) + " gibt es nicht (mehr) oder sie hat keine Spalten.");
        }

        Skripte.Kopf(b, sicht ? "View" : "Table", z.Zweiteilig, zeit);
        // The templates use the single quoted name, so they run against the current database.
        // ErsteZeilenAsync uses the two-part name instead.
        string tabelle = MyText.Bezeichner(z.N);
        // FindAll keeps the catalog order, so INSERT and UPDATE list columns in table order.
        List<Spalte> beschreibbar = spalten.FindAll(s => s.Beschreibbar);

        switch (skript)
        {
            case Skriptart.Auswaehlen:
                // SELECT lists every column, generated ones included, since reading them is
                // allowed.
                b.Append(Auswahl(spalten, tabelle, null)).Append(';').Append('\n');
                break;
            case Skriptart.Einfuegen:
                // With nothing writable, INSERT INTO t () VALUES () lets the server fill every
                // column from defaults and generation expressions.
                if (beschreibbar.Count == 0)
                {
                    b.Append("INSERT INTO ").Append(tabelle).Append(" () VALUES ();").Append('\n');
                    break;
                }

                b.Append("INSERT INTO ").Append(tabelle).Append('\n');
                // Comma-first layout: the first column opens the parenthesis, later ones start
                // with a comma, and the last closes it. Columns a and b give "(a" and ",b)" on
                // indented lines.
                for (int i = 0; i < beschreibbar.Count; i++)
                {
                    b.Append(i == 0 ? "           (" : "           ,")
                        .Append(MyText.Bezeichner(beschreibbar[i].Name))
                        .Append(i == beschreibbar.Count - 1 ? ")" : string.Empty)
                        .Append('\n');
                }

                b.Append("     VALUES").Append('\n');
                // Placeholders follow the same layout, and the last one closes with ");".
                for (int i = 0; i < beschreibbar.Count; i++)
                {
                    b.Append(i == 0 ? "           (" : "           ,")
                        .Append(Skripte.Platzhalter(beschreibbar[i].Name, beschreibbar[i].Typ))
                        .Append(i == beschreibbar.Count - 1 ? ");" : string.Empty)
                        .Append('\n');
                }

                break;
            case Skriptart.Aktualisieren:
                // An UPDATE without a SET clause would not be valid, so the method throws. The
                // message says Tabelle even when a view was asked for.
                if (beschreibbar.Count == 0)
                {
                    throw new InvalidOperationException(
                        "Die Tabelle " + MyText.Entschaerfe(z.Zweiteilig) + " hat keine Spalte, die sich ändern lässt.");
                }

                b.Append("UPDATE ").Append(tabelle).Append('\n');
                for (int i = 0; i < beschreibbar.Count; i++)
                {
                    b.Append(i == 0 ? "   SET " : "      ,")
                        .Append(MyText.Bezeichner(beschreibbar[i].Name))
                        .Append(" = ")
                        .Append(Skripte.Platzhalter(beschreibbar[i].Name, beschreibbar[i].Typ))
                        .Append('\n');
                }

                // The WHERE condition is left as an angle-bracket placeholder for the user to
                // replace.
                b.Append(" WHERE <Suchbedingungen,,>;").Append('\n');
                break;
            default:
                // Every Skriptart not handled above, including Loeschen, produces the DELETE
                // template.
                b.Append("DELETE FROM ").Append(tabelle).Append('\n').Append("      WHERE <Suchbedingungen,,>;").Append('\n');
                break;
        }
    }

    /// <summary>
    /// Ein <c>SELECT</c> mit den Spalten namentlich untereinander; ohne Spalten ein <c>SELECT *</c>.
    /// Mit <paramref name="zeilen"/> folgt ein <c>LIMIT</c>.
    /// </summary>
    internal static string Auswahl(IReadOnlyList<Spalte> spalten, string tabelle, int? zeilen)
    {
        var b = new StringBuilder(128).Append("SELECT ");
        // With no columns, "*" is written and the loop below does not run, giving "SELECT *".
        if (spalten.Count == 0)
        {
            b.Append('*');
        }

        // Columns go on separate lines with a leading comma after the first.
        for (int i = 0; i < spalten.Count; i++)
        {
            if (i > 0)
            {
                b.Append('\n').Append("      ,");
            }

            b.Append(MyText.Bezeichner(spalten[i].Name));
        }

        b.Append('\n').Append("  FROM ").Append(tabelle);
        // No semicolon is added here; VorlageAsync appends it. With zeilen 100 and columns a and
        // b, the text reads SELECT a, then ,b, then FROM t, then LIMIT 100, each on its own line.
        if (zeilen is int n)
        {
            b.Append('\n').Append(" LIMIT ").Append(Skripte.Zahl(n));
        }

        return b.ToString();
    }

    internal static async ValueTask<string> ErsteZeilenAsync(Sitzungskontext kontext, Knoten knoten, int zeilen, CancellationToken ct)
    {
        Skripte.Ziel z = Skripte.Ziel.Von(knoten);
        // The two-part name is passed as the table, so this query works whatever the current
        // database is. No header is written.
        return Auswahl(await SpaltenAsync(kontext.Verbindung, z, ct).ConfigureAwait(false), z.Zweiteilig, zeilen);
    }

    /// <summary>
    /// Aufruf einer Prozedur (<c>CALL</c>) oder einer Funktion (<c>SELECT</c>) mit den Parametern aus <c>PARAMETERS</c>.
    /// Ausgabeparameter einer Prozedur werden als Benutzervariablen <c>@p…</c> übergeben, alle anderen als Platzhalter.
    /// </summary>
    internal static async ValueTask AufrufAsync(
        StringBuilder b,
        DbConnection v,
        Knotenart art,
        Skripte.Ziel z,
        System.TimeProvider zeit,
        CancellationToken ct)
    {
        // Any kind other than Prozedur is treated as a function, both for the ROUTINE_TYPE literal
        // and for the header.
        bool prozedur = art == Knotenart.Prozedur;
        (_, List<string[]> er) = await Skripte.LiesAsync(
            v,
            prozedur
                ? ParameterAbfrage + "'PROCEDURE'" + ParameterEnde
                : ParameterAbfrage + "'FUNCTION'" + ParameterEnde,
            new[] { ("@db", z.Db), ("@name", z.N) },
            ct).ConfigureAwait(false);

        // The header is written even when no parameter rows come back; the call then has empty
        // parentheses.
        Skripte.Kopf(b, prozedur ? "Procedure" : "Function", z.Zweiteilig, zeit);

        var angabe = new List<string>(er.Count);
        foreach (string[] blatt in er)
        {
            // Stufe 0 ist der Rückgabewert der Funktion: keine Eingabe.
            if (!long.TryParse(blatt[0], NumberStyles.None, CultureInfo.InvariantCulture, out long stelle) || stelle == 0)
            {
                continue;
            }

            // Rows whose position does not parse are skipped like the return value. For a
            // procedure, OUT and INOUT parameters become user variables named from their position,
            // so an OUT parameter in second position becomes @p2 and can be read afterwards. A
            // null name falls back to "Wert" and a null type to "?".
            string richtung = blatt[1]?.ToUpperInvariant();
            angabe.Add(prozedur && (richtung == "OUT" || richtung == "INOUT")
                ? "@p" + Skripte.Zahl(stelle)
                : Skripte.Platzhalter(blatt[2] ?? "Wert", blatt[3] ?? "?"));
        }

        // A procedure gives CALL name(…); a function gives SELECT name(…). Both use the single
        // quoted name, so they resolve in the current database.
        b.Append(prozedur ? "CALL " : "SELECT ")
            .Append(MyText.Bezeichner(z.N))
            .Append('(')
            .Append(string.Join(", ", angabe))
            .Append(");")
            .Append('\n');
    }
}
