/*
 * Builds the object tree of a PostgreSQL connection one level per call: KinderAsync takes a parent
 * node and returns its children, or the server root when the parent is null. Fixed folders are
 * created in memory and filtered by the session's capability flags. Lists of databases, roles,
 * schemas and catalog objects are loaded through BaumKataloge. Every folder made by Ordner stores
 * its database and schema in Objekt, and later calls read them back through DatenbankVon and
 * Bereich, so each returned folder can be expanded again.
 */
using Wellavik.MultiSQLManager.Core;
using Wellavik.Data.PostgreSql;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

internal static class Baum
{
    /// <summary>
    /// Identifier given to the root server node built by WurzelAsync.
    /// </summary>
    internal const string ServerKennung = "server";

    /// <summary>
    /// Dispatches on the parent's Art, and a null parent yields a one-element list holding the
    /// server root. Kinds not listed in the switch go to BaumTabellenteile.TeilVon, and a kind it
    /// does not map gives an empty list rather than an error.
    /// </summary>
    public static async ValueTask<IReadOnlyList<Knoten>> KinderAsync(Sitzungskontext kontext, Knoten? eltern, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);

        if (eltern is null)
            return [await WurzelAsync(kontext, ct).ConfigureAwait(false)];

        var f = kontext.Faehigkeiten;
        // The Prozeduren capability flag, passed unchanged as mitProkind to every catalog load
        // below.
        bool rechte = f.Hat(Faehigkeit.Prozeduren);

        switch (eltern.Art)
        {
            case Knotenart.Server:
                return
                [
                    new Knoten(Knotenart.Datenbankordner, "dbs", "Datenbanken"),
                    new Knoten(Knotenart.Sicherheitsordner, "sec", "Sicherheit"),
                ];

            case Knotenart.Datenbankordner:
            {
                // The system-database folder comes first, followed by the non-system databases
                // (false) loaded over the session connection.
                var ergebnis = new List<Knoten> { new(Knotenart.Systemdatenbankordner, "dbs/sys", "Systemdatenbanken") };
                ergebnis.AddRange(await BaumKataloge.LadeDatenbankenAsync(kontext.Verbindung, false, ct).ConfigureAwait(false));
                return ergebnis;
            }

            case Knotenart.Systemdatenbankordner:
                return await BaumKataloge.LadeDatenbankenAsync(kontext.Verbindung, true, ct).ConfigureAwait(false);

            case Knotenart.Datenbank:
                // A database node whose HatKinder is false returns no folders; otherwise the
                // folder list is built without any query.
                return eltern.HatKinder ? DatenbankKinder(f, DatenbankVon(eltern)) : [];

            case Knotenart.Schemaordner:
            {
                string db = DatenbankVon(eltern);
                return await Datenbankzugang.MitAsync(kontext, db,
                    (v, c) => BaumKataloge.LadeSchemasAsync(v, db, c), ct).ConfigureAwait(false);
            }

            case Knotenart.Schema:
            {
                string db = DatenbankVon(eltern);
                // The schema name must be non-empty, so a schema node without one is rejected with
                // ArgumentException instead of listing folders for a blank schema.
                return SchemaKinder(f, db, eltern.Objekt?.Schema is { Length: > 0 } s ? s
                    : throw new ArgumentException($"Der Knoten \"{eltern.Kennung}\" trägt kein Schema.", nameof(eltern)));
            }

            // The schema in Objekt decides the scope: a database-level folder has none and gets
            // the system branch plus user tables, while a folder under a schema lists only that
            // schema's tables.
            case Knotenart.Tabellenordner:
                // Einstieg: Benutzertabellen + eine Systemtabellen-Abzweigung.
                return eltern.Objekt?.Schema is null
                    ? [Ordner(Knotenart.Systemtabellenordner, DatenbankVon(eltern), null, "/tabs/sys", "Systemtabellen"),
                       .. await LadeAsync(kontext, eltern, Katalog.Tabellen, Schemabereich.Benutzer, rechte, ct).ConfigureAwait(false)]
                    : await LadeAsync(kontext, eltern, Katalog.Tabellen, Schemabereich.Eines, rechte, ct).ConfigureAwait(false);

            case Knotenart.Systemtabellenordner:
                return await LadeAsync(kontext, eltern, Katalog.Tabellen, Schemabereich.System, rechte, ct).ConfigureAwait(false);

            case Knotenart.Sichtenordner:
                return await LadeAsync(kontext, eltern, Katalog.Sichten, Bereich(eltern), rechte, ct).ConfigureAwait(false);

            case Knotenart.Programmierbarkeitsordner:
                return ProgrammierbarkeitKinder(f, DatenbankVon(eltern), null, "/prog");

            case Knotenart.Prozedurordner:
                // The capability is checked again here, so a procedure folder reached while
                // procedures are unsupported yields an empty list instead of a catalog query.
                return f.Hat(Faehigkeit.Prozeduren)
                    ? await LadeAsync(kontext, eltern, Katalog.Prozeduren, Bereich(eltern), rechte, ct).ConfigureAwait(false)
                    : [];

            case Knotenart.Funktionsordner:
                return await LadeAsync(kontext, eltern, Katalog.Funktionen, Bereich(eltern), rechte, ct).ConfigureAwait(false);

            case Knotenart.Typordner:
                return await LadeAsync(kontext, eltern, Katalog.Typen, Bereich(eltern), rechte, ct).ConfigureAwait(false);

            case Knotenart.Sequenzordner:
                return await LadeAsync(kontext, eltern, Katalog.Sequenzen, Bereich(eltern), rechte, ct).ConfigureAwait(false);

            case Knotenart.Sicherheitsordner:
                return
                [
                    new Knoten(Knotenart.Anmeldungsordner, "sec/logins", "Anmeldungen", null, true, "Rollen mit LOGIN"),
                    new Knoten(Knotenart.Rollenordner, "sec/roles", "Rollen", null, true, "Rollen ohne LOGIN"),
                ];

            // Logins and roles query the session connection directly, without Datenbankzugang, and
            // are told apart only by the boolean passed.
            case Knotenart.Anmeldungsordner:
                return await BaumKataloge.LadeRollenAsync(kontext.Verbindung, true, ct).ConfigureAwait(false);

            case Knotenart.Rollenordner:
                return await BaumKataloge.LadeRollenAsync(kontext.Verbindung, false, ct).ConfigureAwait(false);

            case Knotenart.Tabelle:
            case Knotenart.Sicht:
                return BaumTabellenteile.Ordner(eltern, f);

            default:
                // Covers the sub-parts of tables and views; TeilVon returns null for kinds it does
                // not handle, which then end in an empty list.
                var teil = BaumTabellenteile.TeilVon(eltern.Art);
                return teil is null
                    ? (IReadOnlyList<Knoten>)[]
                    : await BaumTabellenteile.LadeAsync(kontext, eltern, teil.Value, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A folder with a schema in Objekt lists that schema only (Eines); without one it covers user
    /// schemas (Benutzer).
    /// </summary>
    private static Schemabereich Bereich(Knoten ordner)
        => ordner.Objekt?.Schema is not null ? Schemabereich.Eines : Schemabereich.Benutzer;

    /// <summary>
    /// Reads the database and schema back from the folder node and runs the catalog query inside
    /// Datenbankzugang.MitAsync for that database; schema is null for database-level folders.
    /// </summary>
    private static async ValueTask<IReadOnlyList<Knoten>> LadeAsync(Sitzungskontext kontext, Knoten ordner,
        Katalog katalog, Schemabereich bereich, bool mitProkind, CancellationToken ct)
    {
        string db = DatenbankVon(ordner);
        string? schema = ordner.Objekt?.Schema;
        return await Datenbankzugang.MitAsync(kontext, db,
            (v, c) => BaumKataloge.LadeObjekteAsync(v, db, katalog, bereich, schema, mitProkind, c), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws when Objekt or its Datenbank is missing or empty, so every database-scoped branch
    /// fails early on a node built without one.
    /// </summary>
    internal static string DatenbankVon(Knoten eltern)
        => eltern.Objekt?.Datenbank is { Length: > 0 } db ? db
            : throw new ArgumentException($"Der Knoten \"{eltern.Kennung}\" ({eltern.Art}) trägt keine Datenbank in Objekt.Datenbank.", nameof(eltern));

    /// <summary>
    /// Example: with schema null and ende "/tabs" the identifier is DatenbankKennung(db, "/tabs"),
    /// and with schema "public" it is SchemaKennung(db, "public", "/tabs"). The Objektname stored
    /// here is what DatenbankVon and Bereich read when this folder is expanded.
    /// </summary>
    private static Knoten Ordner(Knotenart art, string datenbank, string? schema, string ende, string anzeigename) => new(
        art,
        schema is null ? BaumKataloge.DatenbankKennung(datenbank, ende) : BaumKataloge.SchemaKennung(datenbank, schema, ende),
        anzeigename,
        new Objektname(Datenbank: datenbank, Schema: schema));

    private static async ValueTask<Knoten> WurzelAsync(Sitzungskontext kontext, CancellationToken ct)
    {
        var server = kontext.Faehigkeiten.Server;

        string? benutzer = null;
        // Reading the current user is best effort: after a database or invalid-operation error the
        // label simply omits the user.
        try
        {
            await using var befehl = kontext.Verbindung.CreateCommand();
            befehl.CommandText = "SELECT current_user";
            await using var leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
            if (await leser.ReadAsync(ct).ConfigureAwait(false))
                benutzer = Leserhilfen.Text(leser, 0, leser.FieldCount, 512);
        }
        catch (Exception ex) when (ex is DbException or InvalidOperationException)
        {
            // If the token was cancelled, this throws OperationCanceledException instead of
            // swallowing the error; otherwise benutzer stays null.
            ct.ThrowIfCancellationRequested();
        }

        // Trim removes the stray space when one part is empty, e.g. Produkt "PostgreSQL" with an
        // empty Fassung gives "PostgreSQL".
        string titel = (server.Produkt + " " + server.Fassung).Trim();
        string host = kontext.Verbindung.DataSource;
        if (host.StartsWith("tcp://", StringComparison.Ordinal))
            host = host[6..];

        // The root always reports children, and its description is the title with " – " and the
        // user appended only when the query returned a row.
        return new Knoten(
            Knotenart.Server, ServerKennung, host.Length == 0 ? "(Server)" : host, null,
            true, benutzer is null ? titel : titel + " – " + benutzer);
    }

    /// <summary>
    /// Adds at most four folders in display order, and the programmability folder is added whatever
    /// the capabilities.
    /// </summary>
    private static List<Knoten> DatenbankKinder(Faehigkeiten f, string db)
    {
        var ergebnis = new List<Knoten>(4);
        if (f.Hat(Faehigkeit.Tabellen))
            ergebnis.Add(Ordner(Knotenart.Tabellenordner, db, null, "/tabs", "Tabellen"));
        if (f.Hat(Faehigkeit.Sichten))
            ergebnis.Add(Ordner(Knotenart.Sichtenordner, db, null, "/views", "Sichten"));

        ergebnis.Add(Ordner(Knotenart.Programmierbarkeitsordner, db, null, "/prog", "Programmierbarkeit"));

        if (f.Hat(Faehigkeit.Schemas))
            ergebnis.Add(Ordner(Knotenart.Schemaordner, db, null, "/schemas", "Schemas"));
        return ergebnis;
    }

    /// <summary>
    /// Under a schema the programmability folders are placed directly with no "/prog" segment, so
    /// their identifiers end in "/procs" rather than "/prog/procs"; capacity 6 is two folders plus
    /// the four possible programmability folders.
    /// </summary>
    private static List<Knoten> SchemaKinder(Faehigkeiten f, string db, string schema)
    {
        var ergebnis = new List<Knoten>(6);
        if (f.Hat(Faehigkeit.Tabellen))
            ergebnis.Add(Ordner(Knotenart.Tabellenordner, db, schema, "/tabs", "Tabellen"));
        if (f.Hat(Faehigkeit.Sichten))
            ergebnis.Add(Ordner(Knotenart.Sichtenordner, db, schema, "/views", "Sichten"));
        ergebnis.AddRange(ProgrammierbarkeitKinder(f, db, schema, string.Empty));
        return ergebnis;
    }

    /// <summary>
    /// vor is the identifier segment placed before each folder suffix, for example "/prog" gives
    /// "/prog/funcs"; the type folder is added whatever the capabilities.
    /// </summary>
    private static List<Knoten> ProgrammierbarkeitKinder(Faehigkeiten f, string db, string? schema, string vor)
    {
        var ergebnis = new List<Knoten>(4);
        if (f.Hat(Faehigkeit.Prozeduren))
            ergebnis.Add(Ordner(Knotenart.Prozedurordner, db, schema, vor + "/procs", "Prozeduren"));
        if (f.Hat(Faehigkeit.Funktionen))
            ergebnis.Add(Ordner(Knotenart.Funktionsordner, db, schema, vor + "/funcs", "Funktionen"));

        ergebnis.Add(Ordner(Knotenart.Typordner, db, schema, vor + "/types", "Typen"));

        if (f.Hat(Faehigkeit.Sequenzen))
            ergebnis.Add(Ordner(Knotenart.Sequenzordner, db, schema, vor + "/seqs", "Sequenzen"));
        return ergebnis;
    }
}
