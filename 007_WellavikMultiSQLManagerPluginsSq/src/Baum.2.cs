/*
 * Builds the object tree of a SQL Server connection one level at a time: KinderAsync takes a
 * parent node, or null for the top, and returns that node's children. Fixed folders are built
 * locally and gated by the session's capability set, while catalog contents are loaded over the
 * session's connection by BaumKataloge, BaumSicherheit, BaumErweiterung, BaumTabellenteile and
 * Sicherung. Database-scoped folders carry their database in Objekt.Datenbank, and their children
 * read it back through DatenbankVon. The root node queries the current login once and folds it
 * into its description.
 */
using System.Data.Common;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
///     Der Baum des SQL Servers.
/// </summary>
internal static class Baum
{
    /// <summary>
    /// Identifier of the single root node returned for a null parent; it is internal, so other code
    /// in the assembly can refer to it.
    /// </summary>
    internal const string ServerKennung = "server";

    /// <summary>
    ///     Die Kinder eines Knotens.
    /// </summary>
    public static async ValueTask<IReadOnlyList<Knoten>> KinderAsync(
        Sitzungskontext kontext, Knoten? eltern, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);

        // A null parent asks for the top level, which is a one-element list holding the server
        // node.
        if (eltern is null)
        {
            return [await WurzelAsync(kontext, ct).ConfigureAwait(false)];
        }

        // Each case either builds fixed folders without touching the database or loads rows over
        // the connection. Cases that break, and kinds with no case, fall through to the table part
        // check after the switch.
        switch (eltern.Art)
        {
            case Knotenart.Server:
                return ServerKinder(kontext.Faehigkeiten);

            case Knotenart.Datenbanken:
                {
                    // The system databases folder comes first, ahead of the user databases.
                    // LadeDatenbankenAsync gets false here and true under Systemdatenbanken, so
                    // the two folders split the database list by that flag.
                    List<Knoten> ergebnis =
                    [
                        new(
                            Knotenart.Systemdatenbanken,
                            "dbs/sys",
                            "Systemdatenbanken",
                            hatKinder: true)
                    ];
                    List<Knoten> kataloge = await BaumKataloge
                        .LadeDatenbankenAsync(kontext.Verbindung, false, ct)
                        .ConfigureAwait(false);
                    ergebnis.AddRange(kataloge);
                    return ergebnis;
                }

            case Knotenart.Systemdatenbanken:
                {
                    // Die Systemdatenbanken.
                    return await BaumKataloge
                        .LadeDatenbankenAsync(kontext.Verbindung, true, ct)
                        .ConfigureAwait(false);
                }

            // A database node whose HatKinder is false gets an empty list before any capability is
            // checked.
            case Knotenart.Datenbank:
                {
                    // Eine Datenbank wächst in ihre Ordner.
                    return eltern.HatKinder
                        ? DatenbankKinder(kontext.Faehigkeiten, DatenbankVon(eltern))
                        : [];
                }

            case Knotenart.Tabellen:
                {
                    // The Systemtabellen subfolder is placed before the loaded tables and gets its
                    // identifier from the database name and "/tabs/sys".
                    string datenbank = DatenbankVon(eltern);
                    List<Knoten> ergebnis =
                    [
                        Ordner(Knotenart.Systemtabellen, datenbank, "/tabs/sys", "Systemtabellen", true)
                    ];
                    (IReadOnlyList<Knoten> kinder, bool ok) = await BaumKataloge
                        .LadeObjekteAsync(kontext.Verbindung, datenbank, Katalog.Tabellen, ct)
                        .ConfigureAwait(false);
                    // If the load reports failure, the whole folder is empty, including the
                    // Systemtabellen subfolder.
                    if (!ok)
                    {
                        return [];
                    }

                    ergebnis.AddRange(kinder);
                    return ergebnis;
                }

            case Knotenart.Systemtabellen:
                {
                    (IReadOnlyList<Knoten> kinder, bool ok) = await BaumKataloge
                        .LadeObjekteAsync(
                            kontext.Verbindung,
                            DatenbankVon(eltern),
                            Katalog.Systemtabellen,
                            ct)
                        .ConfigureAwait(false);
                    // The ok flag is ignored here and in the object folders below, so whatever
                    // list came back is returned as is.
                    return kinder;
                }

            case Knotenart.Sichten:
                {
                    (IReadOnlyList<Knoten> kinder, bool ok) = await BaumKataloge
                        .LadeObjekteAsync(kontext.Verbindung, DatenbankVon(eltern), Katalog.Sichten, ct)
                        .ConfigureAwait(false);
                    return kinder;
                }

            case Knotenart.Synonyme:
                {
                    (IReadOnlyList<Knoten> kinder, bool ok) = await BaumKataloge
                        .LadeObjekteAsync(kontext.Verbindung, DatenbankVon(eltern), Katalog.Synonyme, ct)
                        .ConfigureAwait(false);
                    return kinder;
                }

            case Knotenart.Programmierbarkeit:
                return ProgrammierbarkeitKinder(
                    kontext.Faehigkeiten,
                    DatenbankVon(eltern));

            case Knotenart.Prozeduren:
                {
                    (IReadOnlyList<Knoten> kinder, bool ok) = await BaumKataloge
                        .LadeObjekteAsync(kontext.Verbindung, DatenbankVon(eltern), Katalog.Prozeduren, ct)
                        .ConfigureAwait(false);
                    return kinder;
                }

            case Knotenart.Funktionen:
                {
                    (IReadOnlyList<Knoten> kinder, bool ok) = await BaumKataloge
                        .LadeObjekteAsync(kontext.Verbindung, DatenbankVon(eltern), Katalog.Funktionen, ct)
                        .ConfigureAwait(false);
                    return kinder;
                }

            case Knotenart.Typen:
                {
                    (IReadOnlyList<Knoten> kinder, bool ok) = await BaumKataloge
                        .LadeObjekteAsync(kontext.Verbindung, DatenbankVon(eltern), Katalog.Typen, ct)
                        .ConfigureAwait(false);
                    return kinder;
                }

            case Knotenart.Sequenzen:
                {
                    (IReadOnlyList<Knoten> kinder, bool ok) = await BaumKataloge
                        .LadeObjekteAsync(kontext.Verbindung, DatenbankVon(eltern), Katalog.Sequenzen, ct)
                        .ConfigureAwait(false);
                    return kinder;
                }

            case Knotenart.Sicherheit:
                {
                    // Sicherheit serves two levels. The server folder from ServerKinder has no
                    // Objekt, so it gets the server security folders. The database folder built by
                    // Ordner carries the database, so it gets the database security folders.
                    string? datenbank = eltern.Objekt?.Datenbank;
                    return datenbank is null
                        ? BaumSicherheit.ServerOrdner(kontext.Faehigkeiten)
                        : BaumSicherheit.DatenbankOrdner(datenbank);
                }

            case Knotenart.Anmeldungen:
                return await BaumSicherheit.LadeAnmeldungenAsync(kontext.Verbindung, ct).ConfigureAwait(false);

            case Knotenart.Serverrollen:
                return await BaumSicherheit.LadeServerrollenAsync(kontext.Verbindung, ct).ConfigureAwait(false);

            // All three database security folders share one loader, which is passed the parent's
            // kind to tell them apart.
            case Knotenart.DatenbankBenutzer:
            case Knotenart.Datenbankrollen:
            case Knotenart.DatenbankSchemas:
                return await BaumSicherheit
                    .LadeDatenbankAsync(kontext.Verbindung, eltern.Art, DatenbankVon(eltern), ct)
                    .ConfigureAwait(false);

            case Knotenart.Verwaltung:
                return BaumSicherheit.VerwaltungKinder();

            // Without HatKinder this breaks out of the switch and goes on to the table part check.
            case Knotenart.Sicherungsverlauf:
                if (eltern.HatKinder)
                {
                    // The second argument is passed as null at this level.
                    return await Sicherung.LadeVerlaufAsync(kontext.Verbindung, null, ct).ConfigureAwait(false);
                }

                break;

            case Knotenart.Agent:
                return BaumSicherheit.AgentKinder();

            case Knotenart.Auftraege:
                return await BaumSicherheit.LadeJobsAsync(kontext.Verbindung, ct).ConfigureAwait(false);

            case Knotenart.Erweiterung:
                return await BaumErweiterung.OrdnerKinderAsync(kontext, ct).ConfigureAwait(false);

            // Like Sicherungsverlauf, this loads only when HatKinder is set; otherwise it falls
            // through to the check after the switch.
            case Knotenart.Einstellungen:
                if (eltern.HatKinder)
                {
                    return await BaumErweiterung.LadeEinstellungenAsync(kontext.Verbindung, eltern, ct).ConfigureAwait(false);
                }

                break;

            case Knotenart.Schema:
                return await BaumErweiterung.LadeSchemaAsync(kontext.Verbindung, eltern, ct).ConfigureAwait(false);

            // Tables and views expand into fixed part folders chosen by the capability set, with
            // no query at this level.
            case Knotenart.Tabelle:
            case Knotenart.View:
                return BaumTabellenteile.Ordner(eltern, kontext.Faehigkeiten);
        }

        // Remaining kinds are asked whether they name a table part. If so, that part's entries are
        // loaded; otherwise the node has no children.
        if (BaumTabellenteile.TeilVon(eltern.Art) is { } teil)
        {
            return await BaumTabellenteile
                .LadeAsync(kontext.Verbindung, eltern, teil, kontext.Faehigkeiten, ct)
                .ConfigureAwait(false);
        }

        return [];
    }

    /// <summary>
    /// Requires a non-empty Objekt.Datenbank. A null Objekt, a null database or "" all throw an
    /// ArgumentException naming the node's identifier and kind, so no catalog query runs without a
    /// database.
    /// </summary>
    private static string DatenbankVon(Knoten eltern)
        => eltern.Objekt?.Datenbank is { Length: > 0 } db
            ? db
            : throw new ArgumentException(
                $"Der Knoten \"{eltern.Kennung}\" ({eltern.Art}) trägt keine Datenbank in Objekt.Datenbank.",
                nameof(eltern));

    /// <summary>
    /// Builds a database-scoped folder whose Objektname holds only the database, which lets
    /// DatenbankVon work on it when it is expanded. For example, Ordner(Tabellen, "Lager", "/tabs",
    /// "Tabellen", true) gives a node with Objekt.Datenbank "Lager" and the identifier
    /// BaumKataloge.DatenbankKennung("Lager", "/tabs").
    /// </summary>
    private static Knoten Ordner(
        Knotenart art, string datenbank, string ende, string anzeigename, bool hatKinder)
        => new(
            art,
            BaumKataloge.DatenbankKennung(datenbank, ende),
            anzeigename,
            new Objektname(datenbank, null, null, null),
            hatKinder);

    // ================================================================= Wurzel

    private static async ValueTask<Knoten> WurzelAsync(Sitzungskontext kontext, CancellationToken ct)
    {
        Serverkennung server = kontext.Faehigkeiten.Server;
        string? benutzer = null;

        // The login lookup may fail with a DbException or InvalidOperationException. That leaves
        // benutzer null, and the description then omits the login. Any other exception propagates.
        try
        {
            await using DbCommand befehl = kontext.Verbindung.CreateCommand();
            befehl.CommandText = "SELECT SUSER_SNAME()";
            await using DbDataReader leser = await befehl
                .ExecuteReaderAsync(ct)
                .ConfigureAwait(false);
            // Only the first row's first column is read; with no row, benutzer stays null.
            if (await leser.ReadAsync(ct).ConfigureAwait(false))
            {
                benutzer = Leserhilfen.Text(leser, 0, leser.FieldCount, 512);
            }
        }
        catch (Exception ex) when (ex is DbException or InvalidOperationException)
        {
            // A failure caused by cancellation is rethrown as cancellation rather than swallowed.
            ct.ThrowIfCancellationRequested();
        }

        // Die Beschreibung nennt Produkt und Fassung.
        string anzeige;
        // The WellavikSQL flag takes precedence over Produkt; its version is appended after a
        // space only when non-empty.
        if (server.IstWellavikSql)
        {
            anzeige = string.IsNullOrEmpty(server.WellavikSqlFassung)
                ? "WellavikSQL"
                : $"WellavikSQL {server.WellavikSqlFassung}";
        }
        else
        {
            // "Microsoft SQL Server" and "" are both shortened to "SQL Server", and any other
            // product name is kept. For example, Produkt "" with an empty Fassung gives "SQL
            // Server".
            String produkt = server.Produkt is "Microsoft SQL Server" or "" ? "SQL Server" : server.Produkt;
            anzeige = string.IsNullOrEmpty(server.Fassung) ? produkt : $"{produkt} {server.Fassung}";
        }

        // The connection's DataSource becomes the label, with "(Server)" when empty. The
        // description joins the product text and login with an en dash, or is the product text
        // alone when no login was read.
        string name = kontext.Verbindung.DataSource;
        return new Knoten(
            Knotenart.Server,
            ServerKennung,
            string.IsNullOrEmpty(name) ? "(Server)" : name,
            hatKinder: true,
            beschreibung: benutzer is null ? anzeige : $"{anzeige} – {benutzer}");
    }

    // ================================================================= Ordner

    private static List<Knoten> ServerKinder(Faehigkeiten faehigkeiten)
    {
        // Die Bereiche, die jeder SQL Server kennt.
        List<Knoten> ergebnis =
        [
            new(Knotenart.Datenbanken, "dbs", "Datenbanken", hatKinder: true, beschreibung: null),
            new(Knotenart.Sicherheit, "sec", "Sicherheit", hatKinder: true),
            new(Knotenart.Verwaltung, "adm", "Verwaltung", hatKinder: true)
        ];

        // Den Agent gibt es nur, wo der Server Aufträge kennt.
        if (faehigkeiten.Hat(Faehigkeit.Auftraege))
        {
            // The Agent folder appears only when the capability set includes Auftraege.
            ergebnis.Add(new Knoten(Knotenart.Agent, "agent", "Agent", hatKinder: true));
        }

        // Die Erweiterungen eines WellavikSQL bekommen einen eigenen Ordner.
        if (faehigkeiten.Zusatz.Count > 0)
        {
            // Any Zusatz entry adds the extension folder, whose label is always "WellavikSQL".
            ergebnis.Add(new Knoten(
                Knotenart.Erweiterung, "ext", "WellavikSQL", hatKinder: true));
        }

        return ergebnis;
    }

    private static List<Knoten> DatenbankKinder(Faehigkeiten faehigkeiten, string db)
    {
        // The capacity 5 matches the most folders this method can add. Programmierbarkeit and
        // Sicherheit always appear last, while tables, views and synonyms depend on capabilities.
        List<Knoten> ergebnis = new(5);

        if (faehigkeiten.Hat(Faehigkeit.Tabellen))
        {
            ergebnis.Add(Ordner(Knotenart.Tabellen, db, "/tabs", "Tabellen", true));
        }

        if (faehigkeiten.Hat(Faehigkeit.Sichten))
        {
            ergebnis.Add(Ordner(Knotenart.Sichten, db, "/views", "Sichten", true));
        }

        if (faehigkeiten.Hat(Faehigkeit.Synonyme))
        {
            ergebnis.Add(Ordner(Knotenart.Synonyme, db, "/syns", "Synonyme", true));
        }

        ergebnis.Add(Ordner(Knotenart.Programmierbarkeit, db, "/prog", "Programmierbarkeit", true));
        ergebnis.Add(Ordner(Knotenart.Sicherheit, db, "/sec", "Sicherheit", true));
        return ergebnis;
    }

    private static List<Knoten> ProgrammierbarkeitKinder(
        Faehigkeiten faehigkeiten, string db)
    {
        // The capacity 4 matches the most folders added here. Typen is always present, while
        // procedures, functions and sequences depend on capabilities.
        List<Knoten> ergebnis = new(4);
        if (faehigkeiten.Hat(Faehigkeit.Programme))
        {
            ergebnis.Add(Ordner(Knotenart.Prozeduren, db, "/prog/procs", "Gespeicherte Prozeduren", true));
        }

        if (faehigkeiten.Hat(Faehigkeit.Funktionen))
        {
            ergebnis.Add(Ordner(Knotenart.Funktionen, db, "/prog/funcs", "Funktionen", true));
        }

        // Typen is added without a capability check, between Funktionen and Sequenzen in display
        // order.
        ergebnis.Add(Ordner(Knotenart.Typen, db, "/prog/types", "Typen", true));
        if (faehigkeiten.Hat(Faehigkeit.Sequenzen))
        {
            ergebnis.Add(Ordner(Knotenart.Sequenzen, db, "/prog/seqs", "Sequenzen", true));
        }

        return ergebnis;
    }
}
