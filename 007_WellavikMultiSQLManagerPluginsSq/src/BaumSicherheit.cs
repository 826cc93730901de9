/*
 * Builds the SQL Server object-tree nodes for logins, server roles, per-database users, roles and
 * schemas, the backup-history entry and Agent jobs. Fixed folder nodes are created directly, while
 * leaf nodes come from catalog queries that all start with the shared SELECT TOP prefix. Each
 * loader hands its query and a row mapper to BaumKataloge, and the mapper turns one reader row
 * into a Knoten or null when the name column is empty. Per-database queries are wrapped with
 * Verpacke and loaded with the database name, and the Agent job query does the same with msdb.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Die Objektbaum-Abschnitte von SQL Server fuer die Sicherheit (Anmeldungen, Serverrollen,
/// Datenbankbenutzer, Datenbankrollen, Schemas), die Verwaltung (Sicherungsverlauf)
/// und SQL Server Agent (Auftraege). Knoten je Datenbank tragen eine Kennung, die
/// die Datenbank enthaelt, und fuehren ihre Datenbank im Objektnamen.
/// </summary>
internal static class BaumSicherheit
{
    /// <summary>
    /// The property is rebuilt on each access. Invariant culture keeps the row limit's text
    /// independent of the thread culture.
    /// </summary>
    private static string Zeilen => "SELECT TOP (" + BaumKataloge.AbfrageDeckel.ToString(CultureInfo.InvariantCulture) + ") ";

    #region Anmeldungen und Serverrollen (sec/logins, sec/srvroles)

    internal static List<Knoten> ServerOrdner(Faehigkeiten faehigkeiten)
    {
        // Holds at most the two server folders. If neither capability is present, the list comes
        // back empty.
        var ordner = new List<Knoten>(2);
        if (faehigkeiten.Hat(Faehigkeit.Anmeldungen))
            ordner.Add(new Knoten(Knotenart.Anmeldungsordner, "sec/logins", "Anmeldungen", null, true, Untertitel: null));
        if (faehigkeiten.Hat(Faehigkeit.Serverrollen))
            ordner.Add(new Knoten(Knotenart.Serverrollenordner, "sec/srvroles", "Serverrollen", null, true, Untertitel: null));
        return ordner;
    }

    /// <summary>
    /// SQL- und Windows-Anmeldungen, Windows-Gruppen sowie externe Anmeldungen
    /// (Art <c>S</c>/<c>U</c>/<c>G</c>/<c>E</c>/<c>X</c>), ohne die internen
    /// Prinzipale der Form <c>##…##</c>.
    /// </summary>
    internal static string AnmeldungenAbfrage => Zeilen +
        "p.name, p.type, p.principal_id, p.is_disabled FROM sys.server_principals AS p " +
        "WHERE p.type IN ('S', 'U', 'G', 'E', 'X') AND p.name NOT LIKE N'##%##' " +
        "ORDER BY p.name";

    /// <summary>Feste und freie Serverrollen.</summary>
    internal static string ServerrollenAbfrage => Zeilen +
        "p.name, p.type, p.principal_id, p.is_fixed_role FROM sys.server_principals AS p " +
        "WHERE p.type = 'R' ORDER BY p.name";

    internal static ValueTask<List<Knoten>> LadeAnmeldungenAsync(DbConnection verbindung, CancellationToken ct)
    {
        // Column positions match AnmeldungenAbfrage: name 0, type 1, principal_id 2, is_disabled
        // 3.
        const int Art = 1, ID = 2, Deaktiv = 3;
        return BaumKataloge.LadeAsync(
            verbindung,
            AnmeldungenAbfrage,
            null,
            (l, n) =>
            {
                // A row with a null or empty name gives null instead of a node.
                var name = Leserhilfen.Text(l, 0, n, 512);
                if (name is not { Length: > 0 })
                    return null;
                // A null is_disabled counts as enabled. Only a non-zero value adds the
                // "deaktiviert" subtitle.
                var deaktiviert = Leserhilfen.Zahl(l, Deaktiv, n) is { } d && d != 0;
                return new Knoten(Knotenart.Anmeldung, "login:" + BaumKataloge.Kennungsteil(name),
                    name, new Objektname(null, null, name), false, Untertitel: deaktiviert ? "deaktiviert" : null,
                    Merkmale: PrinzipalMerkmale(l, n, Art, ID, -1));
            },
            ct);
    }

    internal static ValueTask<List<Knoten>> LadeServerrollenAsync(DbConnection verbindung, CancellationToken ct)
    {
        // Column positions match ServerrollenAbfrage, where column 3 is is_fixed_role.
        const int Art = 1, ID = 2, Fest = 3;
        return BaumKataloge.LadeAsync(
            verbindung,
            ServerrollenAbfrage,
            null,
            (l, n) =>
            {
                var name = Leserhilfen.Text(l, 0, n, 512);
                if (name is not { Length: > 0 })
                    return null;
                return new Knoten(Knotenart.Serverrolle, "srvrole:" + BaumKataloge.Kennungsteil(name),
                    name, new Objektname(null, null, name), false, Merkmale: PrinzipalMerkmale(l, n, Art, ID, Fest));
            },
            ct);
    }

    /// <summary>
    /// Typ (<c>type</c>), Prinzipalkennung und – wenn eine Spalte dafuer angegeben ist –
    /// der Merker fuer feste Rollen (<c>is_fixed_role</c>) eines Prinzipalknotens.
    /// </summary>
    private static Dictionary<string, string> PrinzipalMerkmale(DbDataReader l, int n, int art, int id, int fest)
    {
        const int Kapazitaet = 3;
        // Keys are compared ordinally. Each entry is added only when its column yields a value, so
        // the dictionary can be empty.
        var merkmale = new Dictionary<string, string>(Kapazitaet, System.StringComparer.Ordinal);
        if (Leserhilfen.Text(l, art, n, 64) is { } typ)
            merkmale["typ"] = typ;
        if (Leserhilfen.Zahl(l, id, n) is { } principalId)
            merkmale["principal_id"] = principalId.ToString(CultureInfo.InvariantCulture);
        // For example, is_fixed_role 1 gives "fest" = "1". Values 0 or null, or a negative column
        // index, leave the key out.
        if (fest >= 0 && Leserhilfen.Zahl(l, fest, n) is { } feststehend && feststehend != 0)
            merkmale["fest"] = "1";
        return merkmale;
    }

    #endregion

    #region Datenbanksicherheit je Datenbank (datenbank/sec/…)

    /// <summary>
    /// Die Ordner je Datenbank: Benutzer, Rollen und Schemas,
    /// mit einer Kennung, die die Datenbank enthaelt.
    /// </summary>
    internal static List<Knoten> DatenbankOrdner(string datenbank) =>
    [
        new(Knotenart.Benutzerordner, BaumKataloge.DatenbankKennung(datenbank, "/sec/users"), "Benutzer", new Objektname(datenbank), true, Untertitel: null),
        new(Knotenart.Rollenordner, BaumKataloge.DatenbankKennung(datenbank, "/sec/roles"), "Rollen", new Objektname(datenbank), true, Untertitel: null),
        new(Knotenart.Schemaordner, BaumKataloge.DatenbankKennung(datenbank, "/sec/schemas"), "Schemas", new Objektname(datenbank), true, Untertitel: null)
    ];

    /// <summary>
    /// Die Benutzerprinzipale, die Rollenprinzipale (<c>type IN ('R','A')</c>) oder die
    /// Schemas einer einzelnen Datenbank, je nach Ordnerart; <paramref name="datenbank"/>
    /// steht in Klammern gesetzt im Abfragetext.
    /// </summary>
    internal static string DatenbankAbfrage(Knotenart art, string datenbank)
    {
        // The database name is placed in brackets and used as the prefix of a three-part catalog
        // name, so every query reads that database's catalog views.
        var klammer = TsqlText.Klammer(datenbank);
        string innen;
        switch (art)
        {
            case Knotenart.Benutzerordner:
            // CAST(0 AS int) gives user rows the same four columns as role rows. Prinzipal can
            // then read column 3 for both, and a 0 there never sets "fest".
            innen = Zeilen + "p.name, p.type, p.principal_id, CAST(0 AS int) FROM " + klammer +
                ".sys.database_principals AS p WHERE p.type IN ('S', 'U', 'G', 'E', 'X', 'C', 'K') ORDER BY p.name";
            break;
            case Knotenart.Rollenordner:
            innen = Zeilen + "p.name, p.type, p.principal_id, p.is_fixed_role FROM " + klammer +
                ".sys.database_principals AS p WHERE p.type IN ('R', 'A') ORDER BY p.name";
            break;
            // Every ordner kind other than users and roles falls through to the schema query.
            // LadeDatenbankAsync picks Schema for the same cases, so the query and the mapper stay
            // in step.
            default:
            innen = Zeilen + "s.name, s.schema_id, s.principal_id FROM " + klammer +
                ".sys.schemas AS s ORDER BY s.name";
            break;
        }
        return BaumKataloge.Verpacke(innen);
    }

    internal static async ValueTask<List<Knoten>> LadeDatenbankAsync(
        DbConnection verbindung, Knotenart art, string datenbank, CancellationToken ct)
    {
        // The cast on the first arm gives the switch expression its delegate type, so the other
        // lambda arms convert to it.
        var zeile = art switch
        {
            Knotenart.Benutzerordner => (System.Func<DbDataReader, int, Knoten?>)
                ((l, n) => Prinzipal(l, n, Knotenart.Benutzer, "user:", datenbank)),
            Knotenart.Rollenordner => (l, n) => Prinzipal(l, n, Knotenart.Rolle, "role:", datenbank),
            _ => (l, n) => Schema(l, n, datenbank)
        };
        // The database name is passed along with the wrapped query, and only the Eintraege of the
        // result are returned.
        return (await BaumKataloge.LadeVerpacktAsync(
            verbindung, datenbank, DatenbankAbfrage(art, datenbank), zeile, ct).ConfigureAwait(false)).Eintraege;
    }

    private static Knoten? Prinzipal(DbDataReader l, int n, Knotenart art, string vorsatz, string datenbank)
    {
        const int Art = 1, ID = 2, Fest = 3;
        var name = Leserhilfen.Text(l, 0, n, 512);
        if (name is not { Length: > 0 })
            return null;
        var merkmale = PrinzipalMerkmale(l, n, Art, ID, Fest);
        string? zustand = null;
        // Only roles of type 'A' get the "Anwendungsrolle" subtitle. Database roles of type 'R'
        // and all users have none.
        if (art == Knotenart.Rolle && merkmale.TryGetValue("typ", out var typ) && typ == "A")
            zustand = "Anwendungsrolle";
        // The id embeds the prefix, for example "/sec/role:" plus the name part inside the
        // database's id. The object name carries the database and the principal name.
        return new Knoten(art, BaumKataloge.DatenbankKennung(datenbank, "/sec/" + vorsatz + BaumKataloge.Kennungsteil(name)),
            name, new Objektname(datenbank, null, name), false, Untertitel: zustand, Merkmale: merkmale);
    }

    private static Knoten? Schema(DbDataReader l, int n, string datenbank)
    {
        // The schema query has no type column, so schema_id sits at column 1.
        const int ID = 1;
        var name = Leserhilfen.Text(l, 0, n, 512);
        if (name is not { Length: > 0 })
            return null;
        var merkmale = new Dictionary<string, string>(1, System.StringComparer.Ordinal);
        if (Leserhilfen.Zahl(l, ID, n) is { } schemaId)
            merkmale["schema_id"] = schemaId.ToString(CultureInfo.InvariantCulture);
        // Unlike principals, a schema's Objektname holds the database and the schema name as its
        // first two parts.
        return new Knoten(Knotenart.Schema,
            BaumKataloge.DatenbankKennung(datenbank, "/sec/schema:" + BaumKataloge.Kennungsteil(name)),
            name, new Objektname(datenbank, name), false, Merkmale: merkmale);
    }

    #endregion

    #region Verwaltung (adm) und SQL Server Agent (agent)

    /// <summary>Die Kinder des Verwaltungsordners: der Sicherungsverlauf.</summary>
    internal static List<Knoten> VerwaltungKinder() =>
    [
        new(Knotenart.Sicherungsverlauf, "adm/backuphistory", "Sicherungsverlauf", null, true, Untertitel: null)
    ];

    internal static List<Knoten> AgentKinder() =>
    [
        new(Knotenart.Jobordner, "agent/jobs", "Aufträge", null, true, Untertitel: null)
    ];

    /// <summary>Die Agent-Auftraege aus <c>msdb</c>, nach Namen sortiert.</summary>
    internal static string JobsAbfrage => BaumKataloge.Verpacke(Zeilen +
        "j.name, j.job_id, j.enabled, j.date_created, j.date_modified FROM msdb.dbo.sysjobs AS j " +
        "ORDER BY j.name");

    internal static async ValueTask<List<Knoten>> LadeJobsAsync(DbConnection verbindung, CancellationToken ct)
    {
        // Column positions match JobsAbfrage: name, job_id, enabled, date_created, date_modified.
        const int Name = 0, KennungSpalte = 1, Aktiv = 2, Angelegt = 3, Geaendert = 4;
        return (await BaumKataloge.LadeVerpacktAsync(
            verbindung,
            "msdb",
            JobsAbfrage,
            (l, n) =>
            {
                var name = Leserhilfen.Text(l, Name, n, 512);
                if (name is not { Length: > 0 })
                    return null;
                // The job id is preferred over the name for the node id, so jobs with equal names
                // get distinct ids. The name is used only when job_id reads as null.
                var kennung = Leserhilfen.Text(l, KennungSpalte, n, 64) ?? name;
                // Unlike logins, a null enabled value here also counts as active, because null is
                // not 0. Only an explicit 0 adds "deaktiviert".
                var aktiv = Leserhilfen.Zahl(l, Aktiv, n) is not 0;
                var merkmale = new Dictionary<string, string>(3, System.StringComparer.Ordinal) { ["job_id"] = kennung };
                // Dates are added only when the reader returns a value for them. The "job_id" key
                // is always present.
                if (Leserhilfen.Datum(l, Angelegt, n) is { } angelegt)
                    merkmale["date_created"] = angelegt;
                if (Leserhilfen.Datum(l, Geaendert, n) is { } geaendert)
                    merkmale["date_modified"] = geaendert;
                return new Knoten(Knotenart.Job, "agent/job:" + BaumKataloge.Kennungsteil(kennung),
                    name, new Objektname(null, null, name), false, Untertitel: aktiv ? null : "deaktiviert", Merkmale: merkmale);
            },
            ct).ConfigureAwait(false)).Eintraege;
    }

    #endregion
}
