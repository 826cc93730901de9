/*
 * Computes the direct children of a node in the MySQL plugin's object tree, without depending on
 * any UI. KinderAsync dispatches on the parent's kind. A null parent yields the single root node.
 * Fixed folders are built here as constant lists. Catalog folders are loaded through BaumKataloge,
 * and table, view and table-part nodes go to BaumTabellenteile. Folders below a database carry an
 * Objektname holding only the database name, which DatenbankVon reads back when their own children
 * are loaded. The session's capabilities decide whether sequence and role folders appear.
 */
using System.Globalization;
using Wellavik.Data.MySql;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// UI-neutrale Baumlogik: welche Unterknoten ein Knoten
/// hat, und wie ein Objektknoten beschrieben wird.
/// </summary>
internal static class Baum
{
    // Kennung der Baumwurzel.
    internal const string ServerKennung = "server";

    /// <summary>
    /// Die direkten Unterknoten von
    /// <paramref name="eltern"/>; <c>null</c> ist die Wurzel.
    /// Die Ordner unterhalb einer Datenbank tragen ein
    /// <c>Objekt</c> mit der <c>Datenbank</c>.
    /// </summary>
    public static async ValueTask<IReadOnlyList<Knoten>> KinderAsync(
        Sitzungskontext kontext,
        Knoten? eltern,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);

        if (eltern is null)
        {
            // The root is returned as a one-element list, so callers treat it like any other child
            // set.
            return [Wurzel(kontext)];
        }

        var f = kontext.Faehigkeiten;

        switch (eltern.Art)
        {
            case Knotenart.Server:
                // The server node always has exactly these two folders with the fixed identifiers
                // "dbs" and "sec" and no object, so neither needs a database.
                return
                [
                    new Knoten(
                        Knotenart.Datenbankordner, "dbs", "Datenbanken", null, true
                    ),
                    new Knoten(
                        Knotenart.Sicherheitsordner,
                        "sec",
                        "Sicherheit",
                        null,
                        true
                    ),
                ];

            case Knotenart.Datenbankordner:
                // The system database folder is placed first and the loaded databases follow it.
                var ergebnis = new List<Knoten>
                {
                    new(Knotenart.Systemdatenbankordner, "dbs/sys",
                        "Systemdatenbanken", null, true)
                };

                // The same loader is called with false here and with true under the system folder,
                // so the two folders receive different database lists.
                ergebnis.AddRange(
                    await BaumKataloge
                        .LadeDatenbankenAsync(
                            kontext, false, ct)
                        .ConfigureAwait(false));

                return ergebnis;

            case Knotenart.Systemdatenbankordner:
                return await BaumKataloge
                    .LadeDatenbankenAsync(
                        kontext, true, ct)
                    .ConfigureAwait(false);

            case Knotenart.Datenbank:
                // DatenbankVon throws an ArgumentException if the database node carries no
                // database name.
                return DatenbankKinder(DatenbankVon(eltern));

            case Knotenart.Programmierbarkeitsordner:
                return ProgrammierbarkeitKinder(
                    f, DatenbankVon(eltern));

            case Knotenart.Tabellenordner:
                return await LadeAsync(
                    kontext, eltern,
                    Katalog.Tabellen, ct)
                    .ConfigureAwait(false);

            case Knotenart.Sichtenordner:
                return await LadeAsync(
                    kontext, eltern,
                    Katalog.Sichten, ct)
                    .ConfigureAwait(false);

            case Knotenart.Prozedurordner:
                return await LadeAsync(
                    kontext, eltern,
                    Katalog.Prozeduren, ct)
                    .ConfigureAwait(false);

            case Knotenart.Funktionsordner:
                return await LadeAsync(
                    kontext, eltern,
                    Katalog.Funktionen, ct)
                    .ConfigureAwait(false);

            case Knotenart.Ereignisordner:
                return await LadeAsync(
                    kontext, eltern,
                    Katalog.Ereignisse, ct)
                    .ConfigureAwait(false);

            case Knotenart.Sequenzordner:
                // Without the sequence capability the folder yields an empty list and no catalog
                // query is made.
                return f.Hat(Faehigkeit.Sequenzen)
                    ? await LadeAsync(
                        kontext, eltern,
                        Katalog.Sequenzen, ct)
                        .ConfigureAwait(false)
                    : [];

            case Knotenart.Triggerordner:
                // Ohne Objektnamen ist es der Triggerordner einer
                // Datenbank; sonst entscheiden die Tabellenteile.
                if (string.IsNullOrEmpty(eltern.Objekt?.Name))
                {
                    return await LadeAsync(
                        kontext, eltern,
                        Katalog.Trigger, ct)
                        .ConfigureAwait(false);
                }
                // A trigger folder that carries an object name leaves the switch and is resolved
                // as a table part below.
                break;

            case Knotenart.Sicherheitsordner:
                // The roles folder appears only where the server knows roles; the users folder is
                // always present.
                return f.Hat(Faehigkeit.Serverrollen)
                    ? [Benutzerordner(), new Knoten(
                        Knotenart.Rollenordner, "sec/roles",
                        "Rollen", null, true)]
                    : [Benutzerordner()];

            // The same account loader serves users with false and roles with true.
            case Knotenart.Benutzerordner:
                return await BaumKataloge
                    .LadeKontenAsync(kontext, false, ct)
                    .ConfigureAwait(false);

            case Knotenart.Rollenordner:
                return await BaumKataloge
                    .LadeKontenAsync(kontext, true, ct)
                    .ConfigureAwait(false);

            // Tables and views get their part folders directly from the capabilities, without an
            // await.
            case Knotenart.Tabelle
                or Knotenart.Sicht:
                return BaumTabellenteile.Ordner(
                    eltern, f);
        }

        // Every kind not handled in the switch ends up here, including a trigger folder with an
        // object name. A node that TeilVon does not recognise as a table part gets an empty list.
        var teil = BaumTabellenteile.TeilVon(eltern);

        if (teil is Tabellenteil t)
        {
            return await BaumTabellenteile
                .LadeAsync(
                    kontext, eltern, t, ct)
                .ConfigureAwait(false);
        }

        return [];
    }

    /// <summary>
    /// The users folder has the fixed identifier "sec/logins" and a second line describing the
    /// account format.
    /// </summary>
    private static Knoten Benutzerordner() => new(
        Knotenart.Benutzerordner,
        "sec/logins",
        "Benutzer",
        null,
        true,
        "Konten 'name'@'rechner'"
    );

    /// <summary>
    /// Only the connection and the database name taken from the folder are passed on. A folder
    /// without a database therefore throws before any query runs.
    /// </summary>
    private static async ValueTask<IReadOnlyList<Knoten>> LadeAsync(
        Sitzungskontext kontext,
        Knoten ordner,
        Katalog katalog,
        CancellationToken ct) => await BaumKataloge
            .LadeObjekteAsync(
                kontext.Verbindung,
                DatenbankVon(ordner),
                katalog,
                ct)
            .ConfigureAwait(false);

    internal static string DatenbankVon(Knoten eltern)
    {
        var db = eltern.Objekt?.Datenbank;

        // The property pattern rejects both a null and an empty database name.
        if (db is not { Length: > 0 })
        {
            throw new ArgumentException(
                $"Der Knoten \"{eltern.Kennung}\" " +
                $"({eltern.Art}) trägt keine Datenbank " +
                "in Objekt.Datenbank.",
                nameof(eltern));
        }

        return db;
    }

    // Ein Ordner je Datenbank; das Objekt traegt nur die
    // Datenbank.
    private static Knoten Ordner(
        Knotenart art,
        string datenbank,
        string ende,
        string anzeigename)
    {
        // The identifier is built by DatenbankKennung from the database and the suffix, so each
        // folder kind under one database needs its own suffix to keep identifiers distinct.
        return new Knoten(
            art,
            BaumKataloge.DatenbankKennung(
                datenbank, ende),
            anzeigename,
            new Objektname(datenbank),
            true);
    }

    // Die Baumwurzel hat kein Objekt.
    // Der Anzeigename ist der Datenbankserver selbst: der Host
    // und der Port der Verbindung, nicht die Softwarekennung.
    // Die Softwarekennung traegt die Zweitzeile, ergaenzt um den
    // aktuellen Benutzer, falls bekannt. Nur eine
    // MySQL-Verbindung kennt den Port; ein anderer Treiber faellt
    // auf die Datenquelle zurueck. Ist diese leer, lautet der
    // Anzeigename "(Server)".
    private static Knoten Wurzel(
        Sitzungskontext kontext)
    {
        var kennung = kontext.Faehigkeiten.Server;
        var anzeige = kontext.Verbindung
            .DataSource;

        if (kontext.Verbindung is
            MySqlConnection mysql)
        {
            try
            {
                // For a data source "db1" and port 3306 the label becomes "db1:3306". If the
                // connection string builder throws an ArgumentException, the plain DataSource is
                // kept.
                anzeige = $"{mysql.DataSource}:"
                    + new MySqlConnectionStringBuilder(
                        mysql.ConnectionString)
                    .Port.ToString(
                        CultureInfo.InvariantCulture);
            }
            catch (ArgumentException)
            {
            }
        }

        // Trim removes the separating space when product or version is empty, so a product "MySQL"
        // with an empty version gives "MySQL".
        var untertitel = (
            kennung.Produkt + " " + kennung.Fassung
        ).Trim();
        // The current user is appended only when the key exists and its value is non-empty, for
        // example "MySQL – root".
        var erweitert = kennung.Merkmale.TryGetValue(
            "aktueller_benutzer", out var b)
            && b.Length > 0;
        return new Knoten(
            Knotenart.Server,
            ServerKennung,
            anzeige.Length == 0 ? "(Server)" : anzeige,
            null,
            true,
            erweitert ? untertitel + " – " + b : untertitel
        );
    }

    // Jede Datenbank — auch eine Systemdatenbank — hat diese
    // Ordner in festgelegter Reihenfolge.
    private static List<Knoten> DatenbankKinder(string db)
    {
        // These four folders are the same for every database, and triggers, procedures and
        // functions live below the programmability folder rather than here.
        return
        [
            Ordner(Knotenart.Tabellenordner,
                db, "/tabs", "Tabellen"),
            Ordner(Knotenart.Sichtenordner,
                db, "/views", "Sichten"),
            Ordner(Knotenart.Programmierbarkeitsordner,
                db, "/prog", "Programmierbarkeit"),
            Ordner(Knotenart.Ereignisordner,
                db, "/events", "Ereignisse"),
        ];
    }

    // Prozeduren, Funktionen, Trigger und, wo der Server sie
    // kennt, Sequenzen.
    private static List<Knoten> ProgrammierbarkeitKinder(
        Faehigkeiten f, string db)
    {
        // The capacity of four leaves room for the optional sequence folder without growing the
        // list.
        var ergebnis = new List<Knoten>(4)
        {
            Ordner(Knotenart.Prozedurordner,
                db, "/prog/procs", "Prozeduren"),
            Ordner(Knotenart.Funktionsordner,
                db, "/prog/funcs", "Funktionen"),
            Ordner(Knotenart.Triggerordner,
                db, "/prog/trigs", "Trigger"),
        };

        // The same capability check guards the sequence folder's loading in KinderAsync, so the
        // folder only appears where its contents can be loaded.
        if (f.Hat(Faehigkeit.Sequenzen))
        {
            ergebnis.Add(Ordner(Knotenart.Sequenzordner,
                db, "/prog/seqs", "Sequenzen"));
        }

        return ergebnis;
    }
}
