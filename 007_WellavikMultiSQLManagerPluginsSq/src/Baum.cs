/*
 * Builds the children of one node in an SQL Server object tree. A null parent yields only the
 * server root. Every other node kind is dispatched either to a fixed list of folder nodes or to
 * the loaders in BaumKataloge, BaumSicherheit, BaumSsms, BaumServerobjekte, BaumErweiterung,
 * BaumTabellenteile, BaumRedis and BaumInflux. Which folders appear depends on the session's
 * Faehigkeiten, so the same parent kind can produce different child lists on different servers.
 * Database-level folders carry their database name in Objekt.Datenbank, and DatenbankVon reads it
 * back when their own children are requested.
 */
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>Baum-Ebene: Serverknoten mit den Wurzelordnern, Datenbanken mit ihren Ordnern.</summary>
internal static class Baum
{
    /// <summary>
    /// Identifier of the root node that WurzelAsync builds.
    /// </summary>
    internal const string ServerKennung = "server";

    /// <summary>
    /// Throws ArgumentNullException for a null kontext. Cases are tested top to bottom, so a
    /// guarded case with a `when` clause has to sit above the general case for the same kind, or it
    /// is never reached.
    /// </summary>
    public static async ValueTask<IReadOnlyList<Knoten>> KinderAsync(Sitzungskontext kontext, Knoten? eltern, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        // No parent means the caller wants the top of the tree, which is a one-element list
        // holding the server node.
        if (eltern is null)
        {
            return [await WurzelAsync(kontext, ct).ConfigureAwait(false)];
        }
        switch (eltern.Art)
        {
            case Knotenart.Server:
                return ServerKinder(kontext.Faehigkeiten);

            case Knotenart.Datenbankordner:
            {
                // The system databases folder comes first, followed by the user databases. The
                // same loader called with true fills that folder in the Systemdatenbankordner case
                // below.
                List<Knoten> datenbanken = [new Knoten(Knotenart.Systemdatenbankordner, "dbs/sys", "Systemdatenbanken", null, HatKinder: true)];
                datenbanken.AddRange(await BaumKataloge.LadeDatenbankenAsync(kontext.Verbindung, false, ct).ConfigureAwait(false));
                return datenbanken;
            }

            case Knotenart.Systemdatenbankordner:
                return await BaumKataloge.LadeDatenbankenAsync(kontext.Verbindung, true, ct).ConfigureAwait(false);

            // Die Knoten des InfluxDB-Baums tragen die Art Datenbank und ihre Ebene als Merkmal.
            case Knotenart.Datenbank when BaumInflux.Ist(eltern):
                return await BaumInflux.KinderAsync(kontext.Verbindung, eltern, ct).ConfigureAwait(false);

            // Influx databases have already been taken by the guarded case above. A plain database
            // node with HatKinder false gets an empty list instead of its folders.
            case Knotenart.Datenbank:
                return eltern.HatKinder ? DatenbankKinder(kontext.Faehigkeiten, DatenbankVon(eltern)) : [];

            case Knotenart.Tabellenordner:
            {
                var db = DatenbankVon(eltern);
                List<Knoten> tabellen = [Ordner(Knotenart.Systemtabellenordner, db, "/tabs/sys", "Systemtabellen", true)];
                var (objekte, geladen) = await BaumKataloge.LadeObjekteAsync(kontext.Verbindung, db, Katalog.Tabellen, ct).ConfigureAwait(false);
                // If the table load reports failure, the whole folder is shown empty, so the
                // system tables subfolder is dropped along with it.
                if (!geladen)
                {
                    return [];
                }
                tabellen.AddRange(objekte);
                return tabellen;
            }

            case Knotenart.Systemtabellenordner:
                // Only Item1 is used here and in the similar folder cases below, so their loaded
                // flag is ignored, unlike in the Tabellenordner case.
                return (await BaumKataloge.LadeObjekteAsync(kontext.Verbindung, DatenbankVon(eltern), Katalog.Systemtabellen, ct).ConfigureAwait(false)).Item1;

            case Knotenart.Sichtenordner:
                return (await BaumKataloge.LadeObjekteAsync(kontext.Verbindung, DatenbankVon(eltern), Katalog.Sichten, ct).ConfigureAwait(false)).Item1;

            case Knotenart.Synonymordner:
                return (await BaumKataloge.LadeObjekteAsync(kontext.Verbindung, DatenbankVon(eltern), Katalog.Synonyme, ct).ConfigureAwait(false)).Item1;

            case Knotenart.Programmierbarkeitsordner:
                return ProgrammierbarkeitKinder(kontext.Faehigkeiten, DatenbankVon(eltern));

            case Knotenart.Prozedurordner:
                return (await BaumKataloge.LadeObjekteAsync(kontext.Verbindung, DatenbankVon(eltern), Katalog.Prozeduren, ct).ConfigureAwait(false)).Item1;

            case Knotenart.Funktionsordner:
                return (await BaumKataloge.LadeObjekteAsync(kontext.Verbindung, DatenbankVon(eltern), Katalog.Funktionen, ct).ConfigureAwait(false)).Item1;

            case Knotenart.Typordner:
                return (await BaumKataloge.LadeObjekteAsync(kontext.Verbindung, DatenbankVon(eltern), Katalog.Typen, ct).ConfigureAwait(false)).Item1;

            case Knotenart.Sequenzordner:
                return (await BaumKataloge.LadeObjekteAsync(kontext.Verbindung, DatenbankVon(eltern), Katalog.Sequenzen, ct).ConfigureAwait(false)).Item1;

            case Knotenart.Sicherheitsordner:
                // The Sicherheitsordner kind is used at two levels. DatenbankKinder gives it an
                // Objekt holding the database name, which leads to the database security folders.
                // ServerKinder gives it a null Objekt, which leads to the server-level folders
                // followed by the BaumSsms security folders.
                if (eltern.Objekt?.Datenbank is { } sichtDb)
                {
                    return BaumSicherheit.DatenbankOrdner(sichtDb);
                }
                return [.. BaumSicherheit.ServerOrdner(kontext.Faehigkeiten), .. BaumSsms.SicherheitOrdner()];

            case Knotenart.Anmeldungsordner:
                return await BaumSicherheit.LadeAnmeldungenAsync(kontext.Verbindung, ct).ConfigureAwait(false);

            case Knotenart.Serverrollenordner:
                return await BaumSicherheit.LadeServerrollenAsync(kontext.Verbindung, ct).ConfigureAwait(false);

            case Knotenart.Schemaordner:
            case Knotenart.Rollenordner:
            case Knotenart.Benutzerordner:
                // These three kinds share one loader, and eltern.Art tells it which list to fetch
                // for the database.
                return await BaumSicherheit.LadeDatenbankAsync(kontext.Verbindung, eltern.Art, DatenbankVon(eltern), ct).ConfigureAwait(false);

            case Knotenart.Verwaltungsordner:
                return [.. BaumSsms.VerwaltungKinder(), .. BaumSicherheit.VerwaltungKinder()];

            case Knotenart.Replikationsordner:
                return BaumSsms.ReplikationOrdner();

            case Knotenart.Endpunktordner:
                return BaumSsms.EndpunktOrdner();

            case Knotenart.Verbindungsserverordner:
            {
                // A fixed "Anbieter" folder is always the first child, followed by the linked
                // servers loaded for this folder kind.
                var anbieter = BaumSsms.Ordner("srvobj/linkedservers/providers", "Anbieter", true);
                return
                [
                    anbieter,
                    .. await BaumServerobjekte.LadeAsync(kontext.Verbindung, eltern.Art, ct).ConfigureAwait(false),
                ];
            }

            // This Redis guard must stay above the general Zugang case below, or Redis-dialect
            // endpoints would be handed to the Influx loader. A Zugang node without children
            // matches neither case and falls through to default.
            case Knotenart.Zugang when eltern.HatKinder && string.Equals(eltern.Merkmale?.GetValueOrDefault("dialekt"), "redis", StringComparison.Ordinal):
                return await BaumRedis.KinderAsync(kontext.Verbindung, eltern, ct).ConfigureAwait(false);

            // Every endpoint with children that is not Redis-dialect goes to the Influx
            // loader.
            case Knotenart.Zugang when eltern.HatKinder:
                return await BaumInflux.KinderAsync(kontext.Verbindung, eltern, ct).ConfigureAwait(false);

            case Knotenart.Bereichsobjekt:
                // Redis is checked before Influx. Nodes matching neither go to BaumSsms, the same
                // loader used for Bereichsordner.
                if (BaumRedis.Ist(eltern))
                {
                    return await BaumRedis.KinderAsync(kontext.Verbindung, eltern, ct).ConfigureAwait(false);
                }
                if (BaumInflux.Ist(eltern))
                {
                    return await BaumInflux.KinderAsync(kontext.Verbindung, eltern, ct).ConfigureAwait(false);
                }
                return await BaumSsms.KinderAsync(kontext, eltern, ct).ConfigureAwait(false);

            case Knotenart.Bereichsordner:
                return await BaumSsms.KinderAsync(kontext, eltern, ct).ConfigureAwait(false);

            case Knotenart.Serverobjekteordner:
                return BaumServerobjekte.Ordner();

            case Knotenart.Sicherungsmedienordner:
            case Knotenart.Servertriggerordner:
                return await BaumServerobjekte.LadeAsync(kontext.Verbindung, eltern.Art, ct).ConfigureAwait(false);

            case Knotenart.Profilerordner:
                return BaumServerobjekte.ProfilerSitzungen();

            // A history node with HatKinder false does not match this case and falls through to
            // default.
            case Knotenart.Sicherungsverlauf when eltern.HatKinder:
                return await Sicherung.LadeVerlaufAsync(kontext.Verbindung, null, ct).ConfigureAwait(false);

            case Knotenart.Agentordner:
                return BaumSicherheit.AgentKinder();

            case Knotenart.Jobordner:
                return await BaumSicherheit.LadeJobsAsync(kontext.Verbindung, ct).ConfigureAwait(false);

            case Knotenart.Erweiterungsordner:
                return await BaumErweiterung.OrdnerKinderAsync(kontext, ct).ConfigureAwait(false);

            case Knotenart.Einstellungsgruppe when eltern.HatKinder:
                return await BaumErweiterung.LadeEinstellungenAsync(kontext.Verbindung, eltern, ct).ConfigureAwait(false);

            case Knotenart.Erweiterungsschema:
                return await BaumErweiterung.LadeSchemaAsync(kontext.Verbindung, eltern, ct).ConfigureAwait(false);

            case Knotenart.Tabelle:
            case Knotenart.Sicht:
                return BaumTabellenteile.Ordner(eltern, kontext.Faehigkeiten);

            default:
                // Table parts, the children of the folders that BaumTabellenteile.Ordner creates
                // under a table or view, are recognised through TeilVon. Any other kind gets no
                // children.
                if (BaumTabellenteile.TeilVon(eltern.Art) is { } teil)
                {
                    return await BaumTabellenteile.LadeAsync(kontext.Verbindung, eltern, teil, kontext.Faehigkeiten, ct).ConfigureAwait(false);
                }
                return [];
        }
    }

    /// <summary>
    /// Returns the database name stored on a database-level node. It throws ArgumentException when
    /// that name is null or empty, which is the case for a server-level Sicherheitsordner, whose
    /// Objekt is null.
    /// </summary>
    private static string DatenbankVon(Knoten eltern)
    {
        var db = eltern.Objekt?.Datenbank;
        return string.IsNullOrEmpty(db)
            ? throw new ArgumentException($"Der Knoten \"{eltern.Kennung}\" ({eltern.Art}) trägt keine Datenbank in Objekt.Datenbank.", nameof(eltern))
            : db;
    }

    /// <summary>Ordner-Knoten einer Datenbank mit der benannten Unterkennung.</summary>
    private static Knoten Ordner(Knotenart art, string datenbank, string ende, string anzeigename, bool hatKinder) =>
        new(art, BaumKataloge.DatenbankKennung(datenbank, ende), anzeigename, new Objektname(datenbank), hatKinder);

    /// <summary>
    /// Builds the single root node. Its label is the connection's DataSource, or "(Server)" when
    /// that is empty. Its subtitle names the product and, when the query succeeds, the current
    /// login.
    /// </summary>
    private static async ValueTask<Knoten> WurzelAsync(Sitzungskontext kontext, CancellationToken ct)
    {
        var server = kontext.Faehigkeiten.Server;
        // Eigene Anmeldung unter Schutz abfragen – ein Fehler dabei darf die Wurzel nicht umwerfen.
        string? benutzer = null;
        // Looking up the login is optional. A DbException or InvalidOperationException leaves
        // benutzer null, and the root is still built.
        try
        {
            await using var befehl = kontext.Verbindung.CreateCommand();
            befehl.CommandText = "SELECT SUSER_SNAME()";
            await using var leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
            if (await leser.ReadAsync(ct).ConfigureAwait(false))
            {
                // Reads only the first column of the first row.
                benutzer = Leserhilfen.Text(leser, 0, leser.FieldCount, 512);
            }
        }
        catch (Exception ausnahme) when (ausnahme is System.Data.Common.DbException or InvalidOperationException)
        {
            // If the failure came from cancellation, this raises OperationCanceledException
            // instead of carrying on without the login.
            ct.ThrowIfCancellationRequested();
        }
        string beschriftung;
        // Example: with IstWellavikSql set and an empty WellavikSqlFassung, the subtitle starts
        // with "WellavikSQL". With a non-empty value, that value follows after a space.
        if (server.IstWellavikSql)
        {
            beschriftung = string.IsNullOrEmpty(server.WellavikSqlFassung) ? "WellavikSQL" : "WellavikSQL " + server.WellavikSqlFassung;
        }
        else
        {
            // A Produkt of "Microsoft SQL Server" or an empty string is shortened to "SQL Server".
            // Any other name is kept as it is, and Fassung is appended after a space when present.
            var produkt = server.Produkt is "Microsoft SQL Server" or "" ? "SQL Server" : server.Produkt;
            beschriftung = string.IsNullOrEmpty(server.Fassung) ? produkt : produkt + " " + server.Fassung;
        }
        var rechner = kontext.Verbindung.DataSource;
        // Example subtitle: the product label followed by " – " and the login. With no login it is
        // the product label alone.
        return new Knoten(Knotenart.Server, ServerKennung,
            string.IsNullOrEmpty(rechner) ? "(Server)" : rechner,
            null, HatKinder: true,
            Untertitel: benutzer is null ? beschriftung : beschriftung + " – " + benutzer);
    }

    /// <summary>
    /// Six folders are always present, and Hochverfuegbarkeitsordner is created with HatKinder
    /// false, so it never expands. The agent, profiler and extension entries bring the list to at
    /// most nine nodes.
    /// </summary>
    private static List<Knoten> ServerKinder(Faehigkeiten faehigkeiten)
    {
        var ergebnis = new List<Knoten>(10)
        {
            new(Knotenart.Datenbankordner, "dbs", "Datenbanken", null, HatKinder: true),
            new(Knotenart.Sicherheitsordner, "sec", "Sicherheit", null, HatKinder: true),
            new(Knotenart.Serverobjekteordner, "srvobj", "Serverobjekte", null, HatKinder: true),
            new(Knotenart.Replikationsordner, "repl", "Replikation", null, HatKinder: true),
            new(Knotenart.Hochverfuegbarkeitsordner, "hadr", "Hochverfügbarkeit mit Always On", null, HatKinder: false),
            new(Knotenart.Verwaltungsordner, "adm", "Verwaltung", null, HatKinder: true),
        };
        // The agent folder appears only when the AgentJobs capability is present. Its subtitle
        // flags a disabled 'Agent XPs' setting.
        if (faehigkeiten.Hat(Faehigkeit.AgentJobs))
        {
            ergebnis.Add(new Knoten(Knotenart.Agentordner, "agent", "SQL Server-Agent", null, HatKinder: true,
                Untertitel: faehigkeiten.Server.AgentXpsAus ? "'Agent XPs' deaktiviert" : null));
        }
        ergebnis.Add(new Knoten(Knotenart.Profilerordner, "xeprofiler", "XEvent Profiler", null, HatKinder: true));
        // The WellavikSQL extension folder is added only when Zusatz has at least one entry.
        if (faehigkeiten.Zusatz.Count > 0)
        {
            ergebnis.Add(new Knoten(Knotenart.Erweiterungsordner, "ext", "WellavikSQL", null, HatKinder: true));
        }
        return ergebnis;
    }

    /// <summary>
    /// Child folders of one database. Each identifier is built by DatenbankKennung from the
    /// database name and a suffix such as "/tabs", and each folder carries the name in
    /// Objekt.Datenbank so that DatenbankVon can find it later. Tables, views and synonyms depend
    /// on capabilities.
    /// </summary>
    private static List<Knoten> DatenbankKinder(Faehigkeiten faehigkeiten, string db)
    {
        var ergebnis = new List<Knoten>(5);
        if (faehigkeiten.Hat(Faehigkeit.Tabellen))
        {
            ergebnis.Add(Ordner(Knotenart.Tabellenordner, db, "/tabs", "Tabellen", true));
        }
        if (faehigkeiten.Hat(Faehigkeit.Sichten))
        {
            ergebnis.Add(Ordner(Knotenart.Sichtenordner, db, "/views", "Sichten", true));
        }
        if (faehigkeiten.Hat(Faehigkeit.Synonyme))
        {
            ergebnis.Add(Ordner(Knotenart.Synonymordner, db, "/syns", "Synonyme", true));
        }
        // Programmierbarkeit and Sicherheit are added for every database, whatever its
        // capabilities.
        ergebnis.Add(Ordner(Knotenart.Programmierbarkeitsordner, db, "/prog", "Programmierbarkeit", true));
        ergebnis.Add(Ordner(Knotenart.Sicherheitsordner, db, "/sec", "Sicherheit", true));
        return ergebnis;
    }

    /// <summary>
    /// Children of the Programmierbarkeit folder, whose suffixes nest under "/prog". The Typen
    /// folder is always included. Procedures, functions and sequences each depend on their own
    /// capability, so the list holds between one and four folders.
    /// </summary>
    private static List<Knoten> ProgrammierbarkeitKinder(Faehigkeiten faehigkeiten, string db)
    {
        var ergebnis = new List<Knoten>(4);
        if (faehigkeiten.Hat(Faehigkeit.Prozeduren))
        {
            ergebnis.Add(Ordner(Knotenart.Prozedurordner, db, "/prog/procs", "Gespeicherte Prozeduren", true));
        }
        if (faehigkeiten.Hat(Faehigkeit.Funktionen))
        {
            ergebnis.Add(Ordner(Knotenart.Funktionsordner, db, "/prog/funcs", "Funktionen", true));
        }
        ergebnis.Add(Ordner(Knotenart.Typordner, db, "/prog/types", "Typen", true));
        if (faehigkeiten.Hat(Faehigkeit.Sequenzen))
        {
            ergebnis.Add(Ordner(Knotenart.Sequenzordner, db, "/prog/seqs", "Sequenzen", true));
        }
        return ergebnis;
    }

}
