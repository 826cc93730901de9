/*
 * Finds out which server engine an open connection talks to and derives the capability set from
 * its version, settings and the user's privileges. ErkenneAsync sends one query, reads the eight
 * result columns through Text with per-column length caps, and hands them to Ableiten. If the
 * query fails with a DbException, the failure text becomes the server comment, and the version
 * falls back to the driver's ServerVersion. Ableiten turns the version string into a number
 * through FassungsnummerAus and starts from the fixed base set. It then adds version- and
 * privilege-gated capabilities and records a German reason for each capability it leaves out.
 * Rechteliste, Hat and Sortiert normalise, query and order the privilege lists; all members are
 * static and share no mutable state.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.MultiSQLManager.Core;
using Wellavik.Data.MySql;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Erkennt die Engine einer geöffneten Verbindung und leitet aus der Kennung
/// und den Rechten des Benutzers die <see cref="Faehigkeiten"/> ab.
/// </summary>
/// <remarks>
/// <para>Die Erkennung setzt nur eine <c>SELECT</c>-Abfrage ab. Scheitert sie am Server,
/// bleibt der Grundumfang, und die Ursache steht im Kommentar der Serverkennung.</para>
/// </remarks>
internal static class Erkennung
{
    /// <summary>
    /// Die Abfrage der Erkennung: Fassung, Kommentar, <c>lower_case_table_names</c>, <c>sql_mode</c>,
    /// aktueller Benutzer, <c>event_scheduler</c> sowie die genannten Server- und Schemarechte
    /// des Benutzers aus <c>information_schema</c>.
    /// </summary>
    internal const string Abfrage =
        "SELECT @@version, @@version_comment, @@lower_case_table_names, @@sql_mode, k.benutzer, @@event_scheduler,\r\n" +
        "       (SELECT GROUP_CONCAT(DISTINCT p.PRIVILEGE_TYPE SEPARATOR ',') FROM information_schema.USER_PRIVILEGES p\r\n" +
        "        WHERE p.GRANTEE = k.grantee AND p.PRIVILEGE_TYPE IN ('CONNECTION ADMIN', 'CONNECTION_ADMIN', 'CREATE USER', 'EVENT', 'PROCESS', 'SUPER')),\r\n" +
        "       (SELECT GROUP_CONCAT(DISTINCT s.PRIVILEGE_TYPE SEPARATOR ',') FROM information_schema.SCHEMA_PRIVILEGES s\r\n" +
        "        WHERE s.GRANTEE = k.grantee AND s.PRIVILEGE_TYPE IN ('EVENT'))\r\n" +
        "FROM (SELECT CURRENT_USER() AS benutzer,\r\n" +
        "             CONCAT('''', SUBSTRING(CURRENT_USER(), 1, CHAR_LENGTH(CURRENT_USER()) - CHAR_LENGTH(SUBSTRING_INDEX(CURRENT_USER(), '@', -1)) - 1),\r\n" +
        "                    '''@''', SUBSTRING_INDEX(CURRENT_USER(), '@', -1), '''') AS grantee) AS k";

    // Grenzen des Lesens, nicht des Servers.
    private const int MaxFassung = 256;
    /// <summary>
    /// MaxKurz caps the short switch values lower_case_table_names and event_scheduler.
    /// </summary>
    private const int MaxKurz = 16;
    private const int MaxBenutzer = 512;
    private const int MaxSqlMode = 4096;
    private const int MaxRechtsname = 64;
    private const int MaxRechtetext = 4096;
    private const int MaxGrund = 500;

    // Fähigkeiten, die jede Engine und Fassung hat.
    private const Faehigkeit Immer =
        Faehigkeit.Datenbanken | Faehigkeit.Tabellen | Faehigkeit.Sichten |
        Faehigkeit.Prozeduren | Faehigkeit.Funktionen | Faehigkeit.Trigger |
        Faehigkeit.Ereignisse | Faehigkeit.Indizes | Faehigkeit.Benutzer |
        Faehigkeit.Rechte | Faehigkeit.Sitzungen | Faehigkeit.Abfrageplan |
        Faehigkeit.Wartung;

    // Die genannten Rechte in fester Reihenfolge und Schreibweise.
    internal static readonly string[] Rechtenamen =
    {
        "CONNECTION ADMIN", "CONNECTION_ADMIN",
        "CREATE USER", "EVENT",
        "PROCESS", "SUPER",
    };

    /// <summary>Liest Name, Fassung, Schalter, Benutzer und Rechte des Servers einer geöffneten Verbindung.</summary>
    /// <param name="verbindung">Geöffnete Verbindung des Benutzers.</param>
    /// <param name="ct">Abbruch.</param>
    /// <returns>Die abgeleiteten <see cref="Faehigkeiten"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="verbindung"/> ist null.</exception>
    public static async ValueTask<Faehigkeiten> ErkenneAsync(DbConnection verbindung, CancellationToken ct)
    {
        // The cancellation check runs before a command is created, so a cancelled token sends
        // nothing to the server.
        ArgumentNullException.ThrowIfNull(verbindung);
        ct.ThrowIfCancellationRequested();
        // Every value starts as null so that a failed query or an empty result reaches Ableiten as
        // "unknown" rather than as an empty reading.
        string? fassung = null, kommentar = null, lower = null, sqlMode = null, benutzer = null, scheduler = null,
            rechteText = null, schemaRechteText = null;
        try
        {
            await using (DbCommand befehl = verbindung.CreateCommand())
            {
                befehl.CommandText = Abfrage;
                await using (DbDataReader leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false))
                {
                    // The column count is read once so Text can return null for a column the
                    // reader does not supply instead of throwing on an out-of-range index.
                    int spalten = leser.FieldCount;
                    // Only the first row is read; if the server returns no row, all values stay
                    // null.
                    if (await leser.ReadAsync(ct).ConfigureAwait(false))
                    {
                        fassung = Text(leser, 0, spalten, MaxFassung);
                        kommentar = Text(leser, 1, spalten, MaxFassung);
                        lower = Text(leser, 2, spalten, MaxKurz);
                        sqlMode = Text(leser, 3, spalten, MaxSqlMode);
                        benutzer = Text(leser, 4, spalten, MaxBenutzer);
                        scheduler = Text(leser, 5, spalten, MaxKurz);
                        rechteText = Text(leser, 6, spalten, MaxRechtetext);
                        schemaRechteText = Text(leser, 7, spalten, MaxRechtetext);
                    }
                }
            }
        }
        catch (DbException e)
        {
            // Scheitert die Abfrage am Server, bleibt der Grundumfang; die Ursache steht im Kommentar.
            kommentar = Grund(e);
        }

        // When no version was read, it comes from the driver connection if it is a
        // MySqlConnection, otherwise it is empty. The last argument is true when the connection's
        // type lives in the Wellavik.Data.MySql namespace.
        return Ableiten(new Erkennungseingaben(
            fassung ?? VersionDerVerbindung(verbindung as MySqlConnection), kommentar,
            lower, sqlMode, scheduler, benutzer,
            Rechteliste(rechteText), Rechteliste(schemaRechteText),
            verbindung.GetType().Namespace == "Wellavik.Data.MySql"));
    }

    /// <summary>Leitet die Fähigkeiten aus den mitgelieferten Eingaben ab; ohne Verbindung testbar.</summary>
    /// <param name="e">Kennung und Rechte des Benutzers.</param>
    /// <returns>Die abgeleiteten <see cref="Faehigkeiten"/>.</returns>
    internal static Faehigkeiten Ableiten(Erkennungseingaben e)
    {
        // A result of 0 means the version was not recognised; every version-gated check below then
        // fails and its reason says the version is unknown.
        int nr = Erkennung.FassungsnummerAus(e.Fassung);
        string server = nr > 0 ? "der Server hat die Fassung " + e.Fassung + "." : "die Fassung des Servers ist unbekannt.";
        Faehigkeit bits = Immer;
        Dictionary<Faehigkeit, string> gruende = new Dictionary<Faehigkeit, string>
        {
            [Faehigkeit.Verweigern] = "MySQL und MariaDB kennen kein DENY: ein Recht wird nur vergeben (GRANT) oder entzogen (REVOKE).",
            [Faehigkeit.Schemas] = "Bei MySQL und MariaDB fällt ein Schema mit der Datenbank zusammen; Schemas zeigt das Plugin nicht eigens.",
            [Faehigkeit.Sichern] = "Sichern ist bei MySQL und MariaDB ein eigener späterer Punkt (mysqldump bzw. mariadb-dump).",
            [Faehigkeit.Wiederherstellen] = "Wiederherstellen ist bei MySQL und MariaDB ein eigener späterer Punkt.",
            [Faehigkeit.Synonyme] = "MySQL und MariaDB kennen keine Synonyme.",
            [Faehigkeit.LedgerTabellen] = "MySQL und MariaDB kennen keine Ledger-Tabellen.",
            [Faehigkeit.JsonIndizes] = "MySQL und MariaDB haben keinen eigenen JSON-Index; JSON wird über generierte Spalten bzw. mehrwertige Indizes indiziert (unter Indizes).",
            [Faehigkeit.Statistiken] = "Statistiken pflegen MySQL und MariaDB mit ANALYZE TABLE (unter Wartung); eigene Statistikobjekte zeigt das Plugin nicht.",
            [Faehigkeit.Datenbankrollen] = "Rollen gelten bei MySQL und MariaDB serverweit (unter Serverrollen); Rollen je Datenbank gibt es nicht.",
        };
        // Version numbers use two digits each for minor and patch, so MariaDB 10.0.5 is 100005 and
        // MySQL 8.0.0 is 80000.
        if (e.IstMariaDb ? nr >= 100005 : nr >= 80000)
            bits |= Faehigkeit.Serverrollen;
        else
            gruende[Faehigkeit.Serverrollen] = (e.IstMariaDb ? "Rollen gibt es ab MariaDB 10.0.5; " : "Rollen gibt es ab MySQL 8.0; ") + server;
        // Sequences are only granted to MariaDB; for MySQL the reason is fixed and does not
        // mention the version.
        if (e.IstMariaDb && nr >= 100300)
            bits |= Faehigkeit.Sequenzen;
        else
            gruende[Faehigkeit.Sequenzen] = e.IstMariaDb
                ? "Sequenzen (CREATE SEQUENCE) gibt es ab MariaDB 10.3; " + server
                : "MySQL kennt keine Sequenzen (fortlaufende Nummern über AUTO_INCREMENT).";
        // MariaDB 11.7.1 is 110701 and MySQL 9.0.0 is 90000.
        if (e.IstMariaDb ? nr >= 110701 : nr >= 90000)
            bits |= Faehigkeit.Vektoren;
        else
            gruende[Faehigkeit.Vektoren] = "Den Typ VECTOR gibt es ab MySQL 9.0 bzw. MariaDB 11.7; " + server;
        // On MariaDB, SUPER only counts when the version is known and below 11.0, so nr 1 to
        // 109999. An unknown version (0) with only SUPER is refused. On MySQL either privilege is
        // enough.
        bool superRecht = Erkennung.Hat(e.Rechte, "SUPER");
        if (e.IstMariaDb
            ? Erkennung.Hat(e.Rechte, "CONNECTION ADMIN") || (superRecht && nr > 0 && nr < 110000)
            : Erkennung.Hat(e.Rechte, "CONNECTION_ADMIN") | superRecht)
            bits |= Faehigkeit.SitzungenBeenden;
        else
            gruende[Faehigkeit.SitzungenBeenden] = e.IstMariaDb
                ? "Fremde Sitzungen beenden braucht bei MariaDB das Recht CONNECTION ADMIN (vor MariaDB 11.0 genügt auch SUPER)."
                : "Fremde Sitzungen beenden braucht bei MySQL das Recht CONNECTION_ADMIN oder SUPER.";
        // The switch is trimmed and upper-cased, so " on " and "1" both count. A null value stays
        // null, falls into the else branch and is reported as "unbekannt".
        string? schalter = e.Ereignisplaner?.Trim().ToUpperInvariant();
        if (schalter == "ON" || schalter == "1")
            bits |= Faehigkeit.Ereignisplaner;
        else
            gruende[Faehigkeit.Ereignisplaner] = "Der Ereignisplaner läuft nicht (event_scheduler = "
                + (string.IsNullOrEmpty(e.Ereignisplaner) ? "unbekannt" : e.Ereignisplaner) + "); Ereignisse werden nicht ausgeführt.";
        // Null inputs become empty strings, so all nine keys are present in every result.
        Dictionary<string, string> schluessel = new Dictionary<string, string>(9, StringComparer.Ordinal)
        {
            ["fassungsnummer"] = nr.ToString(CultureInfo.InvariantCulture),
            ["ist_mariadb"] = Erkennung.Ziffer(e.IstMariaDb),
            ["ist_kuonensql"] = Erkennung.Ziffer(e.IstWellavikSql),
            ["lower_case_table_names"] = e.LowerCaseTableNames ?? string.Empty,
            ["sql_mode"] = e.SqlMode ?? string.Empty,
            ["aktueller_benutzer"] = e.Benutzer ?? string.Empty,
            ["event_scheduler"] = e.Ereignisplaner ?? string.Empty,
            ["rechte"] = Erkennung.Sortiert(e.Rechte),
            ["rechte_schema"] = Erkennung.Sortiert(e.SchemaRechte),
        };
        // The major version is nr / 10000, e.g. 101104 gives 10. An empty comment is passed as
        // null.
        return new Faehigkeiten(
            new Serverkennung(e.IstWellavikSql ? "WellavikSQL" : e.IstMariaDb ? "MariaDB" : "MySQL",
                e.Fassung ?? string.Empty, nr / 10000, string.IsNullOrEmpty(e.Kommentar) ? null : e.Kommentar,
                schluessel),
            bits, gruende, Array.Empty<Zusatzbereich>());
    }

    /// <summary>
    /// Fassungsnummer aus Major, Minor und Patch einer MySQL- bzw. MariaDB-Kennung.
    /// Bei MariaDB steht die maßgebliche Zahl nach dem Präfix <c>5.5.5-</c>.
    /// </summary>
    /// <param name="fassung">Kennung wie <c>10.11.4-MariaDB</c> oder <c>8.0.42</c>.</param>
    /// <returns>z. B. 101104 bzw. 80042; 0 bedeutet nicht erkannt.</returns>
    internal static int FassungsnummerAus(string? fassung)
    {
        // Returns 0 for null or empty input, and for any text that does not start with a digit.
        if (string.IsNullOrEmpty(fassung))
            return 0;
        // The "5.5.5-" prefix is stripped only when the text also mentions MariaDB, e.g.
        // "5.5.5-10.11.4-MariaDB" becomes "10.11.4-MariaDB", which yields 101104.
        if (fassung.StartsWith("5.5.5-", StringComparison.Ordinal)
            && fassung.Contains("MariaDB", StringComparison.OrdinalIgnoreCase))
            fassung = fassung.Substring(6);
        Span<int> teile = stackalloc int[3];
        int i = 0;
        for (int n = 0; n < 3; n++)
        {
            int anfang = i;
            long wert = 0;
            // Reading stops once the value exceeds 100000, so the long cannot overflow on long
            // digit runs; the check below then rejects anything above 10000.
            for (; i < fassung.Length && char.IsAsciiDigit(fassung[i]) && wert <= 100000; i++)
                wert = wert * 10 + (fassung[i] - '0');
            // A missing first number returns 0. A missing later number ends parsing after the
            // parts already read.
            if (i == anfang)
            {
                if (n == 0)
                    return 0;
                break;
            }
            if (wert > 10000)
                return 0;
            teile[n] = (int)wert;
            // Parsing stops at the first character after a number that is not a dot, so suffixes
            // such as "-MariaDB" are ignored. For "8.0.42" the parts are 8, 0 and 42.
            if (i >= fassung.Length || fassung[i] != '.')
                break;
            i++;
        }
        // A major above 200 is rejected. Minor and patch are capped at 99 so they cannot spill
        // into the next field, e.g. "8.0.142" gives 80099 and "8.0.42" gives 80042.
        return teile[0] <= 200 ? teile[0] * 10000 + Math.Min(teile[1], 99) * 100 + Math.Min(teile[2], 99) : 0;
    }

    /// <summary>Zerlegt die Kommaliste des Servers, nur genannte Rechte in der Schreibweise von <see cref="Rechtenamen"/>.</summary>
    /// <param name="text">Kommaliste wie <c>SUPER,EVENT</c> oder null.</param>
    /// <returns>Genannte Rechte in einheitlicher Schreibweise; nie null.</returns>
    private static List<string> Rechteliste(string? text)
    {
        // The list is never null; empty or null input yields an empty list.
        List<string> ergebnis = new List<string>();
        if (string.IsNullOrEmpty(text))
            return ergebnis;
        ReadOnlySpan<char> rest = text.AsSpan();
        while (!rest.IsEmpty)
        {
            int komma = rest.IndexOf(',');
            // Each piece is trimmed. A piece that is empty or longer than MaxRechtsname is skipped
            // without comparing.
            ReadOnlySpan<char> teil = (komma < 0 ? rest : rest.Slice(0, komma)).Trim();
            // With no comma left, rest becomes empty and the loop ends after this piece.
            rest = komma < 0 ? default : rest.Slice(komma + 1);
            if (teil.IsEmpty || teil.Length > (int)MaxRechtsname)
                continue;
            foreach (string n in Erkennung.Rechtenamen)
            {
                // Pieces are matched case-insensitively but stored in the spelling from
                // Rechtenamen, and only once. For example "super, event,SUPER" gives SUPER, EVENT
                // in order of first appearance.
                if (teil.Equals(n.AsSpan(), StringComparison.OrdinalIgnoreCase) && !ergebnis.Contains(n))
                    ergebnis.Add(n);
            }
        }
        return ergebnis;
    }

    /// <summary>
    /// Case-insensitive linear search; an empty list always gives false.
    /// </summary>
    private static bool Hat(IReadOnlyList<string> rechte, string name)
    {
        foreach (string r in rechte)
        {
            if (string.Equals(r, name, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>Fest geordnete Kommaliste der Rechte, unabhängig von der vom Server gelieferten Reihenfolge.</summary>
    private static string Sortiert(IReadOnlyList<string> rechte)
    {
        // A copy is sorted so the caller's list keeps its order; ordinal sorting makes the key
        // stable, e.g. SUPER, EVENT becomes "EVENT,SUPER".
        List<string> liste = new List<string>(rechte);
        liste.Sort(StringComparer.Ordinal);
        return string.Join(',', liste);
    }

    /// <summary>ServerVersion der Verbindung, "" ohne.</summary>
    private static string VersionDerVerbindung(MySqlConnection? my)
    {
        // Returns an empty string when there is no MySqlConnection or when reading ServerVersion
        // throws InvalidOperationException. Longer values are cut to MaxFassung, like the query
        // column.
        try { string s = my?.ServerVersion ?? string.Empty; return s.Length <= (int)MaxFassung ? s : s.Substring(0, MaxFassung); }
        catch (InvalidOperationException) { return string.Empty; }
    }

    /// <summary>
    /// Booleans are stored as "1" or "0" in the key map.
    /// </summary>
    private static string Ziffer(bool wert) => wert ? "1" : "0";

    /// <summary>Text einer Spalte, auf <paramref name="max"/> Zeichen gekürzt; null bei NULL oder fehlender Spalte.</summary>
    private static string? Text(DbDataReader leser, int spalte, int spalten, int max)
    {
        // Unlike a null result, overlong text is cut to max characters rather than discarded.
        if (spalte >= spalten || leser.IsDBNull(spalte))
            return null;
        object wert = leser.GetValue(spalte);
        // Byte arrays are decoded as UTF-8; all other values are converted with the invariant
        // culture.
        string? text = wert is byte[] bytes
            ? Encoding.UTF8.GetString(bytes)
            : Convert.ToString(wert, CultureInfo.InvariantCulture);
        return text is not null && text.Length > max ? text.Substring(0, max) : text;
    }

    /// <summary>Ursache einer gescheiterten Erkennungsabfrage.</summary>
    /// <param name="e">Fehler der Abfrage; die Meldung wird auf eine feste Länge gekürzt.</param>
    /// <returns>Text ab <c>Die Erkennungsabfrage scheiterte …</c>.</returns>
    private static string Grund(Exception e)
    {
        // The fixed prefix counts toward MaxGrund, so the server message gets what is left of the
        // 500 characters.
        string g = "Die Erkennungsabfrage scheiterte, die Fähigkeiten sind nur der Grundumfang: " + e.Message;
        return g.Length <= (int)MaxGrund ? g : g.Substring(0, MaxGrund);
    }
}
