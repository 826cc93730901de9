using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.Data.PostgreSql;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Die Serverkennung der PostgreSQL-Seite.
/// </summary>
/// <remarks>
/// <para>
/// Es kommt eine Abfrage.
/// Die Funktionen aus <c>pg_catalog</c> sind vollständig qualifiziert aufgeschrieben. Ein
/// präparierter <c>search_path</c> greift darum nicht. Angerührt ist kein Stand der Sitzung,
/// kein Katalog wird verändert, es gibt kein Zurückschreiben.
/// </para>
/// <para>
/// Ist die Abfrage gescheitert, etwa mit einem beschnittenen Konto, bleibt es beim Grundumfang.
/// </para>
/// <para>
/// Der Name der Datenbank wird nicht mit abgefragt.
/// </para>
/// </remarks>
internal static class Erkennung
{
    /// <summary>
    /// Die Abfrage der Kennung: eine Zeile mit neun Spalten.
    /// </summary>
    internal const string Abfrage = """
        SELECT pg_catalog.current_setting('server_version_num'),
               pg_catalog.current_setting('server_version'),
               pg_catalog.current_setting('is_superuser'),
               r.rolsuper,
               pg_catalog.has_database_privilege(pg_catalog.current_database(), 'CREATE'),
               r.rolcreaterole,
               r.rolcreatedb,
               EXISTS (SELECT 1 FROM pg_catalog.pg_roles g WHERE g.rolname = 'pg_signal_backend' AND pg_catalog.pg_has_role(r.rolname, g.rolname, 'USAGE')),
               (SELECT pg_catalog.string_agg(e.extname, ',') FROM pg_catalog.pg_extension e)
        FROM (SELECT 1) AS eins LEFT JOIN pg_catalog.pg_roles r ON r.rolname = current_user
        """;

    /// <summary>Obergrenze der Erweiterungsliste in Zeichen.</summary>
    internal const int MaxErweiterungstext = 4096;

    /// <summary>
    /// MaxName is the longest extension name kept, MaxText caps version and setting texts, and
    /// MaxGrund caps the failure reason in characters.
    /// </summary>
    private const int MaxName = 63, MaxText = 256, MaxGrund = 500;

    /// <summary>
    /// Was jede Verbindung kann, unabhängig von Fassung, Rechten und Erweiterungen.
    /// </summary>
    private const Faehigkeit Immer =
        Faehigkeit.Abfragen
        | Faehigkeit.Objektbaum
        | Faehigkeit.Tabellen
        | Faehigkeit.Sichten
        | Faehigkeit.Funktionen
        | Faehigkeit.Trigger
        | Faehigkeit.Indizes
        | Faehigkeit.Sequenzen
        | Faehigkeit.Schemas
        | Faehigkeit.Datenbankrollen
        | Faehigkeit.Anmeldungen
        | Faehigkeit.Berechtigungen
        | Faehigkeit.Wartung
        | Faehigkeit.Aktivitaet
        | Faehigkeit.Ausfuehrungsplan
        | Faehigkeit.Tabellendesigner;

    /// <summary>
    /// Erkennt die brauchbaren Fähigkeiten.
    /// </summary>
    /// <param name="verbindung">Eine geöffnete Verbindung zu einer Datenbank des Servers.</param>
    /// <param name="ct">Das Abbruchzeichen.</param>
    /// <remarks>
    /// Scheitert die Abfrage, gelten die Fassung der Verbindung und der Grundumfang.
    /// </remarks>
    public static async ValueTask<Faehigkeiten> ErkenneAsync(DbConnection verbindung, CancellationToken ct)
    {
        // Every value starts out unknown or false, so a failed or empty query leaves only the base
        // set plus whatever the connection's own version unlocks.
        string? nummer = null, fassung = null, superuserEinstellung = null, erweiterungen = null;
        bool superuser = false, signalBackend = false;
        bool datenbankCreate = false, createRole = false, createDb = false;
        string? grund = null;

        // Only a DbException is caught here; cancellation and other exceptions reach the caller.
        try
        {
            await using var befehl = verbindung.CreateCommand();
            befehl.CommandText = Abfrage;

            await using var einleser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);

            // The LEFT JOIN on a one-row source always yields one row, even when current_user has
            // no row in pg_roles; the role columns are then NULL and read as false.
            if (await einleser.ReadAsync(ct).ConfigureAwait(false))
            {
                // Each read checks the column count, so a server that returns fewer columns yields
                // nulls and false instead of an exception.
                var spalten = einleser.FieldCount;

                nummer = Text(einleser, 0, spalten, MaxText);
                fassung = Text(einleser, 1, spalten, MaxText);
                superuserEinstellung = Text(einleser, 2, spalten, MaxText);
                superuser = Wahr(einleser, 3, spalten);
                datenbankCreate = Wahr(einleser, 4, spalten);
                createRole = Wahr(einleser, 5, spalten);
                createDb = Wahr(einleser, 6, spalten);
                signalBackend = Wahr(einleser, 7, spalten);
                erweiterungen = Text(einleser, 8, spalten, MaxErweiterungstext);
            }
        }
        catch (DbException fehler)
        {
            grund = Grund(fehler);
        }

        // An empty or missing server_version falls back to the version the connection itself
        // reports, which may also be empty.
        if (string.IsNullOrEmpty(fassung))
        {
            fassung = VersionDerVerbindung(verbindung as PgConnection);
        }

        // server_version_num is preferred; NumberStyles.None rejects signs and spaces, so "-1" or
        // " 150004" fall back to parsing the version text.
        var versionsnummer = int.TryParse(nummer, NumberStyles.None, CultureInfo.InvariantCulture, out var zahl) && zahl > 0
            ? zahl
            : FassungsnummerAus(fassung);

        return Ableiten(new Erkennungseingaben(
            Fassungsnummer: versionsnummer,
            Fassung: fassung,
            IstWellavikSql: fassung.Contains("WellavikSQL", StringComparison.OrdinalIgnoreCase),
            Superuser: superuser || Wahr(superuserEinstellung),
            SignalBackend: signalBackend,
            DatenbankCreate: datenbankCreate,
            CreateRole: createRole,
            CreateDb: createDb,
            Erweiterungen: Erweiterungsliste(erweiterungen ?? string.Empty),
            Grund: grund));
    }

    /// <summary>
    /// Die Ableitung aus der Kenntnis des Servers, ohne Fremdzugriff.
    /// </summary>
    internal static Faehigkeiten Ableiten(Erkennungseingaben e)
    {
        var faehigkeiten = Immer;
        var grunde = new Dictionary<Faehigkeit, string>()
        {
            [Faehigkeit.Verweigern] = "PostgreSQL kennt kein DENY: ein Recht wird nur vergeben (GRANT) oder entzogen (REVOKE).",
            [Faehigkeit.Sicherung] =
                "Sichern braucht bei PostgreSQL pg_dump; das ist ein eigener späterer Punkt.",
            [Faehigkeit.Wiederherstellung] =
                "Wiederherstellen braucht bei PostgreSQL pg_dump bzw. pg_restore; das ist ein eigener späterer Punkt.",
            [Faehigkeit.AgentJobs] = "PostgreSQL hat keinen Agent für zeitgesteuerte Aufträge.",
            [Faehigkeit.AgentLaeuft] = "PostgreSQL hat keinen Agent für zeitgesteuerte Aufträge.",
            [Faehigkeit.Synonyme] = "PostgreSQL kennt keine Synonyme.",
            [Faehigkeit.Ledger] = "PostgreSQL kennt keine Ledger-Tabellen.",
            [Faehigkeit.JsonIndex] =
                "PostgreSQL hat keinen eigenen JSON-Index; jsonb wird über GIN-Indizes indiziert (unter Indizes).",
            [Faehigkeit.Statistiken] = "Statistiken pflegt PostgreSQL mit ANALYZE (unter Wartung); eigene Statistikobjekte zeigt das Plugin nicht.",
        };

        // 110000 is PostgreSQL 11 in server_version_num form, the first release with CREATE
        // PROCEDURE.
        if (e.Fassungsnummer >= 110000)
        {
            faehigkeiten |= Faehigkeit.Prozeduren;
        }
        else
        {
            // A version number of 0 means the version could not be found, so the reason says the
            // version is unknown instead of naming it.
            grunde[Faehigkeit.Prozeduren] =
                e.Fassungsnummer > 0
                    ? $"Prozeduren (CREATE PROCEDURE) gibt es ab PostgreSQL 11; der Server hat die Fassung {e.Fassung}."
                    : "Prozeduren (CREATE PROCEDURE) gibt es ab PostgreSQL 11; die Fassung des Servers ist unbekannt.";
        }

        if (e.Superuser || e.SignalBackend)
        {
            faehigkeiten |= Faehigkeit.SitzungBeenden;
        }
        else
        {
            grunde[Faehigkeit.SitzungBeenden] =
                "Fremde Sitzungen beenden braucht Superuser oder die Mitgliedschaft in pg_signal_backend.";
        }

        var hatVektor = false;

        // The match is exact and case-sensitive, so only the extension named exactly "vector"
        // counts.
        foreach (var erweiterung in e.Erweiterungen)
        {
            hatVektor |= string.Equals(erweiterung, "vector", StringComparison.Ordinal);
        }

        if (hatVektor)
        {
            faehigkeiten |= Faehigkeit.Vektor;
        }
        else
        {
            grunde[Faehigkeit.Vektor] =
                "Der Vektortyp braucht die Erweiterung vector (pgvector); sie ist in dieser Datenbank nicht installiert.";
        }

        // The list is sorted on a copy, so the key value is the same whatever order the server
        // returned the extensions in.
        var erweiterungsliste = new List<string>(e.Erweiterungen);

        erweiterungsliste.Sort(StringComparer.Ordinal);

        var schluessel = new Dictionary<string, string>(7, StringComparer.Ordinal)
        {
            ["server_version_num"] = e.Fassungsnummer.ToString(CultureInfo.InvariantCulture),
            ["ist_kuonensql"] = Ziffer(e.IstWellavikSql),
            ["superuser"] = Ziffer(e.Superuser),
            ["createrole"] = Ziffer(e.CreateRole),
            ["createdb"] = Ziffer(e.CreateDb),
            ["datenbank_create"] = Ziffer(e.DatenbankCreate),
            ["erweiterungen"] = string.Join(',', erweiterungsliste),
        };

        // The major number is the version number divided by 10000, so 150004 gives 15; a negative
        // number is clamped to 0 first.
        return new Faehigkeiten(
            new Serverkennung(
                e.IstWellavikSql ? "WellavikSQL" : "PostgreSQL",
                e.Fassung ?? string.Empty,
                Math.Max(e.Fassungsnummer, 0) / 10000,
                null,
                schluessel),
            faehigkeiten,
            grunde,
            []);
    }

    /// <summary>
    /// Die Fassungsnummer wie der Server sie nennt: <c>18.5</c> wird <c>180005</c>,
    /// <c>10.16</c> wird <c>100016</c>, ab Fassung 10 gibt es nur noch Haupt- und Nebennummer.
    /// Kein Sonderzeichen, keine Erweiterung.
    /// </summary>
    internal static int FassungsnummerAus(string fassung)
    {
        if (string.IsNullOrEmpty(fassung))
        {
            return 0;
        }

        var stellen = new int[3];
        var je = 0;

        for (var stelle = 0; stelle < stellen.Length; stelle++)
        {
            var anfang = je;
            long wert = 0;

            // The wert <= 100_000 check stops the digit loop once a part is too large, so long
            // runs of digits cannot overflow; that part is then rejected below.
            while (je < fassung.Length && char.IsAsciiDigit(fassung[je]) && wert <= 100_000)
            {
                wert = wert * 10 + (fassung[je] - '0');
                je++;
            }

            // No digits at the start means the text is not a version, so 0 is returned; no digits
            // later means a trailing dot, and the parts read so far are kept.
            if (je == anfang)
            {
                if (stelle == 0)
                {
                    return 0;
                }

                break;
            }

            // A part above 10000 is rejected so that the result stays within int range.
            if (wert > 10_000)
            {
                return 0;
            }

            stellen[stelle] = (int)wert;

            if (je < fassung.Length && fassung[je] == '.')
            {
                je++;
            }
            else
            {
                break;
            }
        }

        // Before version 10 there are three parts of two digits each, so "9.6.24" gives 90624;
        // from 10 on, "16.2" gives 160002.
        return stellen[0] < 10
            ? (stellen[0] * 100 + Math.Min(stellen[1], 99)) * 100 + Math.Min(stellen[2], 99)
            : stellen[0] * 10_000 + Math.Min(stellen[1], 9_999);
    }

    /// <summary>
    /// Die Erweiterungsliste zerlegt: getrennt mit Komma, von Leerzeichen befreit,
    /// je Name höchstens 63 Zeichen, bis zum Feldende. Das, was nicht mehr ganz in das
    /// Umschlagformat passt, entfällt als Ganzes.
    /// </summary>
    private static List<string> Erweiterungsliste(string text)
    {
        var liste = new List<string>();

        if (string.IsNullOrEmpty(text))
        {
            return liste;
        }

        var rest = text.AsSpan();
        var genutzt = 0;

        while (!rest.IsEmpty)
        {
            var komma = rest.IndexOf(',');
            var abschnitt = komma < 0 ? rest : rest[..komma];

            rest = komma < 0 ? [] : rest[(komma + 1)..];

            var name = abschnitt.Trim();

            // Empty pieces, for example from ",,", and names longer than 63 characters are skipped
            // and use none of the budget.
            if (name.IsEmpty || name.Length > MaxName)
            {
                continue;
            }

            // The separating comma counts toward the budget for every name after the first,
            // matching the length of the joined text.
            genutzt += name.Length + (liste.Count > 0 ? 1 : 0);

            // Once the budget is passed the rest of the list is dropped, so no name is ever cut
            // part way.
            if (genutzt > MaxErweiterungstext)
            {
                break;
            }

            var wort = name.ToString();

            // A name that appears twice is kept once; the second one has still been counted in
            // genutzt.
            if (!liste.Contains(wort))
            {
                liste.Add(wort);
            }
        }

        return liste;
    }

    /// <summary>
    /// Die Fassung, die die Verbindung selbst meldet, gekürzt; ohne Verbindung oder bei einem
    /// Fehler leer.
    /// </summary>
    private static string VersionDerVerbindung(PgConnection? pg)
    {
        // Reading ServerVersion on a connection that is not open throws InvalidOperationException,
        // and this gives an empty version.
        try
        {
            var text = pg?.ServerVersion ?? string.Empty;

            return text.Length <= MaxText ? text : text[..MaxText];
        }
        catch (InvalidOperationException)
        {
            return string.Empty;
        }
    }

    private static string Ziffer(bool wert) => wert ? "1" : "0";

    /// <summary>
    /// Der Text einer Spalte, gekürzt auf <paramref name="max"/> Zeichen; <c>null</c>, wenn die
    /// Spalte fehlt oder leer ist.
    /// </summary>
    private static string? Text(DbDataReader leser, int spalte, int spalten, int max)
    {
        if (spalte >= spalten || leser.IsDBNull(spalte))
        {
            return null;
        }

        var text = Convert.ToString(leser.GetValue(spalte), CultureInfo.InvariantCulture);

        return text is not null && text.Length > max ? text[..max] : text;
    }

    /// <summary>
    /// Das Flag einer Spalte: als Wahrheitswert oder als Text <c>t</c>/<c>true</c>/<c>on</c>/<c>1</c>/<c>yes</c>
    /// in beliebiger Schreibung, alles daneben ist Nein.
    /// </summary>
    private static bool Wahr(DbDataReader leser, int spalte, int spalten)
    {
        if (spalte >= spalten || leser.IsDBNull(spalte))
        {
            return false;
        }

        return leser.GetValue(spalte) switch
        {
            bool ja => ja,
            string text => Wahr(text),
            _ => false,
        };
    }

    /// <summary>
    /// The comparison ignores case and surrounding spaces, so " On " counts as true and anything
    /// unrecognised, including null, counts as false.
    /// </summary>
    private static bool Wahr(string? text) =>
        text?.Trim().ToUpperInvariant()
            is "T" or "TRUE" or "ON" or "1" or "YES";

    /// <summary>
    /// Der Grund, wenn die Erkennungsabfrage gescheitert ist, gekürzt auf 500 Zeichen.
    /// </summary>
    private static string Grund(Exception e)
    {
        var grund =
            $"Die Erkennungsabfrage scheiterte, die Fähigkeiten sind nur der Grundumfang: {e.Message}";

        return grund.Length <= MaxGrund ? grund : grund[..MaxGrund];
    }
}
