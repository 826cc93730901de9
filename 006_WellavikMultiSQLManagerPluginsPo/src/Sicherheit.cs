/*
 * Builds and applies the PostgreSQL role dialog. ErzeugeAsync reads a role's attributes, its
 * memberships with their grantors, and its ACL entries from the system catalogs, and lays them out
 * as pages of switches, grids and text fields. AnwendenAsync checks the edited model against
 * Spezifikation and turns each difference into CREATE ROLE, ALTER ROLE, GRANT or REVOKE
 * statements. All statements go into one Skriptbau, which orders them by phase, shows the password
 * only as a placeholder and attaches hints. Login and non-login roles share one code path and
 * differ only in the pages and fields they get. When asked to check the state, AnwendenAsync
 * rebuilds the model with ErzeugeAsync after the script is assembled and compares it with the
 * submitted model.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Sicherheit: Rollen (LOGIN bzw. NOLOGIN) und Rechte (GRANT und REVOKE).
/// Eine Anmeldung ist eine Rolle mit LOGIN; ihre Serverrollen sind Merkmale
/// der Rolle (CREATEDB und so) und Mitgliedschaften (GRANT Serverrolle TO Anmeldung).
/// <para>
/// Kennwörter erscheinen im angezeigten Skript nur als Platzhalter.
/// </para>
/// </summary>
internal static partial class Sicherheit
{
    /// <summary>
    /// Shown in the display script in place of the password literal. It is itself a quoted SQL
    /// literal, so the displayed statement keeps the shape of the executed one.
    /// </summary>
    internal const string Platzhalter = "'********'";
    /// <summary>
    /// Page id of the securables page. Spezifikation, BerechtigungsseiteAsync and
    /// BerechtigungenAsync must all use this same value, or felder.Hole would not find the page's
    /// fields.
    /// </summary>
    internal const string Seitenkennung = "sicherungsfaehige";

    /// <summary>
    /// Column positions within a row of the permissions grid. They follow the order of Koepfe and
    /// of the six-cell rows that VorhandeneAsync writes: class, element, right, grant, with grant
    /// option, deny.
    /// </summary>
    private const int ZKlasse = 0, ZElement = 1, ZRecht = 2, ZErteilen = 3,
        ZMit = 4, ZVerweigern = 5;

    /// <summary>
    /// Upper bound on the NOLOGIN roles offered as membership switches. Roles beyond it in name
    /// order get no switch.
    /// </summary>
    private const int MaxRollen = 1000;

    /// <summary>
    /// Length bound handed to Skripte.Text for every role, schema, object and grantor name read
    /// from the catalog.
    /// </summary>
    private const int NamenLaenge = 512;
    /// <summary>
    /// Length bound for the identity-argument text of a function, used both when listing rights and
    /// when resolving a grid element.
    /// </summary>
    private const int ArgumenteLaenge = 4096;
    /// <summary>
    /// Maximum length Rechtezeilen accepts for the element text of a grid row.
    /// </summary>
    private const int ElementLaenge = 2000;

    /// <summary>
    /// Appended to each ACL catalog query in VorhandeneAsync, so that one query returns at most
    /// 100000 rows.
    /// </summary>
    private const string Deckel = " LIMIT 100000";

    /// <summary>
    /// Added by Skriptbau.Ergebnis when at least one statement came in through Geheim.
    /// </summary>
    private const string Hinweiskennwort =
        "Das Skript enthält ein Kennwort: angezeigt wird ********, ausgeführt wird das Kennwort.";

    /// <summary>
    /// Added by Skriptbau.Ergebnis whenever a displayed statement begins with REVOKE.
    /// </summary>
    internal const string Hinweis01006 =
        "Ein REVOKE entzieht nur, was der Ausführende (als Superuser: der " +
        "Besitzer) erteilt hat. Meldet der Lauf WARNING 01006 („… not revoked“), " +
        "hat ein anderer das Recht erteilt; es bleibt bestehen.";

    /// <summary>
    /// Hinweis für den PostgreSQL-Zugang von WellavikSQL: dort übergeht er eine
    /// Anweisung hinter einem Kommentar, ohne es zu melden. Das Skript
    /// trägt den Hinweis nur, wenn es auf WellavikSQL läuft.
    /// </summary>
    internal const string HinweisKommentarWellavikSql =
        "Keine Kommentare (-- oder /* */) vor oder zwischen die Anweisungen einfügen: " +
        "der PostgreSQL-Zugang von WellavikSQL übergeht eine Anweisung hinter einem " +
        "Kommentar ohne Fehler (KS1).";

    /// <summary>
    /// Headers of the permissions grid. Their count also fixes how many columns Rechtezeilen reads
    /// per row, and the Z constants index into the same order.
    /// </summary>
    internal static readonly string[] Koepfe =
    [
        "Klasse", "Element", "Recht", "Erteilen", "Mit Erteilung", "Verweigern",
    ];

    /// <summary>
    /// Headers of the read-only grid of possible rights, which has one row per class and right.
    /// </summary>
    private static readonly string[] RechteKoepfe = ["Klasse", "Recht"];
    /// <summary>
    /// Single column of the members grid; Namen reads exactly this one cell per row.
    /// </summary>
    private static readonly string[] MitgliedKopf = ["Mitglied"];
    /// <summary>
    /// Columns of both grantor grids: group role, member, grantor. EntzieheMitgliedschaft matches
    /// the first two cells against the membership it revokes and takes the third for GRANTED BY.
    /// </summary>
    private static readonly string[] ErteilerKopf = ["Rolle", "Mitglied", "Erteiler"];

    // Rollen, die den Zugriff des Servers auf sein Dateisystem und seine
    // Programme freigeben: ihre Mitglieder dürfen, was der Server darf.
    // Entscheidend ist der feste Name, nicht der Fenstertitel.
    private static readonly string[] GefaehrlicheRollen =
    [
        "pg_execute_server_program", "pg_read_server_files", "pg_write_server_files",
    ];

    /// <summary>
    /// Keywords that PostgreSQL accepts where a role name goes. Rollenname rejects them in any
    /// letter case, so none of them becomes the target of CREATE ROLE, GRANT or REVOKE.
    /// </summary>
    private static readonly string[] Sondernamen =
        ["public", "none", "current_user", "session_user", "current_role"];

    /// <summary>
    /// The list match uses ordinal string equality, while the BUILTIN\ prefix is matched in any
    /// case. For example, pg_read_server_files and builtin\x are both dangerous, but
    /// PG_READ_SERVER_FILES is not.
    /// </summary>
    internal static bool Gefaehrlich(string rolle) =>
        Array.IndexOf(GefaehrlicheRollen, rolle) >= 0 ||
        rolle.StartsWith("BUILTIN\\", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Der PostgreSQL-Name einer Rolle; die besonderen Angaben (public, none,
    /// current_user …) sind keine Rollen und werden abgelehnt.
    /// </summary>
    internal static string Rollenname(string kennung, string name)
    {
        // Dialoge.Name validates the raw value first; the keyword check below runs only on the
        // value it returns.
        var wert = Dialoge.Name(kennung, name);
        foreach (var s in Sondernamen)
        {
            // Case-insensitive: "Public" or "CURRENT_USER" is rejected just like the lower-case
            // form.
            if (string.Equals(wert, s, StringComparison.OrdinalIgnoreCase))
            {
                throw Dialoge.Feldfehler(kennung, "nennt \"" + PgText.Entschaerfe(wert) +
                    "\"; das ist in PostgreSQL keine Rolle, sondern eine besondere " +
                    "Angabe, und wird nicht geschrieben.");
            }
        }

        return wert;
    }

    /// <summary>
    /// New is offered on both folder kinds and on role nodes, while Properties is offered only on
    /// the role nodes themselves. Every other dialog kind returns false.
    /// </summary>
    internal static bool Gehoert(Knotenart knoten, Dialogart art) =>
        art switch
        {
            Dialogart.Neu   => knoten is Knotenart.Anmeldungsordner or Knotenart.Anmeldung
                or Knotenart.Rollenordner or Knotenart.Rolle,
            Dialogart.Eigenschaften => knoten is Knotenart.Anmeldung or Knotenart.Rolle,
            _                 => false,
        };

    /// <summary>
    /// Login and non-login are told apart by the node kind. ErzeugeAsync cross-checks this against
    /// rolcanlogin for an existing role.
    /// </summary>
    private static bool IstAnmeldung(Knoten knoten) =>
        knoten.Art is Knotenart.Anmeldungsordner or Knotenart.Anmeldung;

    // --- Möglichkeiten -------------------------------------------------------

    /// <summary>
    /// Die Seiten: links das, was Spalten der Rolle sind, rechts die
    /// Serverrollen als Schalter (Merkmale der Rolle und Mitgliedschaften) und
    /// die sicherungsfähigen Elemente.
    /// </summary>
    private static Dialoge.Spezifikation Spezifikation(bool anmeldung, bool neu)
    {
        // The declared fields must match what ErzeugeAsync builds for the same login and new
        // combination. AnwendenAsync checks the submitted model against this specification before
        // it reads any field.
        var spezifikation = new Dialoge.Spezifikation();
        if (anmeldung)
        {
            // The name is editable only for a new role. For an existing role it is read-only, and
            // Namensfeld also requires it to equal the node's name.
            spezifikation.Seite("allgemein",
                ("name", neu ? Feldart.Text : Feldart.Nurlesen),
                ("kennwort", Feldart.Kennwort),
                ("gueltig_bis", Feldart.Text),
                ("verbindungsgrenze", Feldart.Zahl),
                ("erben", Feldart.Wahrheit));
        }
        else
        {
            // Non-login roles have no password, expiry or connection-limit fields.
            spezifikation.Seite("allgemein",
                ("name", neu ? Feldart.Text : Feldart.Nurlesen),
                ("erben", Feldart.Wahrheit));
            // The members page exists only for non-login roles, matching ErzeugeAsync, which
            // builds that page only when the node is not a login.
            spezifikation.Seite("mitglieder",
                ("mitglieder", Feldart.Raster),
                ("erteiler", Feldart.Raster),
                ("bestaetigung_gefaehrlich", Feldart.Wahrheit));
        }

        // Both Dynamisch entries admit any number of switch fields whose ids start with merkmal:
        // or rolle:. These are the per-attribute and per-group switches that ErzeugeAsync creates
        // from the catalog.
        spezifikation
            .Seite("serverrollen", ("bestaetigung_gefaehrlich", Feldart.Wahrheit),
                ("erteiler", Feldart.Raster))
            .Dynamisch("serverrollen", "merkmal:", Feldart.Wahrheit)
            .Dynamisch("serverrollen", "rolle:", Feldart.Wahrheit)
            .Seite(Seitenkennung,
                ("berechtigungen", Feldart.Raster),
                ("moegliche_rechte", Feldart.Raster),
                ("datenbank", Feldart.Nurlesen),
                ("nicht_angezeigt", Feldart.Nurlesen),
                ("verweigern", Feldart.Nurlesen));
        return spezifikation;
    }

    /// <summary>
    /// Builds the dialog model for a new or an existing role. For an existing role it loads the
    /// pg_roles row, the groups the role belongs to and, for non-login roles, its members. It then
    /// lists the NOLOGIN roles as membership switches and appends the securables page. Every
    /// catalog query passes the role name as a $1 parameter. AnwendenAsync calls this method again
    /// to compare states, so for an unchanged role its output must come out the same.
    /// </summary>
    internal static async ValueTask<Dialogmodell> ErzeugeAsync(
        Sitzungskontext k, Knoten knoten, Dialogart art, CancellationToken ct)
    {
        // Range of the connection-limit field. -1 stands for no limit, so the lower bound is -1
        // rather than 0.
        int grenzeMinimum = -1, grenzeMaximum = int.MaxValue;
        var anmeldung = IstAnmeldung(knoten);

        // Fehlt dem Server die Fähigkeit, meldet es das Fenster, bevor ein
        // Feld entsteht.
        Verlange(k, anmeldung ? Faehigkeit.Anmeldungen : Faehigkeit.Datenbankrollen);

        var neu = art == Dialogart.Neu;
        string? name = null;
        // Stays null for a new role; every later read of it then falls back to a default.
        object?[]? rolle = null;
        if (!neu)
        {
            // An existing-role dialog needs the node's object name. A null or empty name stops
            // here with ArgumentException.
            name = knoten.Objekt?.Name is { Length: > 0 } objektname
                ? objektname
                : throw new ArgumentException(
                    "Dem Knoten \"" + knoten.Kennung + "\" fehlt der Name der Rolle.", nameof(knoten));
            // Column order matters. Indexes 1 to 3 feed the attribute switches by position, 4 is
            // rolinherit, 5 is rolconnlimit, 6 is rolvaliduntil and 7 is rolcanlogin.
            var zeilen = await Skripte.LiesAsync(k.Verbindung,
                "SELECT r.rolname, r.rolsuper, r.rolcreatedb, r.rolcreaterole, r.rolinherit, " +
                "r.rolconnlimit, r.rolvaliduntil, r.rolcanlogin " +
                "FROM pg_catalog.pg_roles AS r WHERE r.rolname = $1",
                [name], ct).ConfigureAwait(false);
            // No row means that no role of this name exists any longer, for example after a drop
            // or a rename since the tree was loaded.
            if (zeilen.Count == 0)
            {
                throw new InvalidOperationException("Die Rolle \"" + PgText.Entschaerfe(Dialoge.Kuerze(name)) +
                    "\" gibt es nicht (mehr).");
            }

            // Only the first row is used; rolname is unique in pg_roles.
            rolle = zeilen[0];
            // Der Knoten muss zur Art der Rolle passen (mit oder ohne LOGIN).
            if (Dialoge.Wahr(rolle[7]) != anmeldung)
            {
                throw new InvalidOperationException("Die Rolle \"" +
                    PgText.Entschaerfe(Dialoge.Kuerze(name)) +
                    $"\" ist {(anmeldung ? "keine Anmeldung (ohne LOGIN)" : "eine Anmeldung (mit LOGIN)")}; " +
                    "bitte den Baum aktualisieren.");
            }
        }

        // Die Rollen, in denen die Rolle Mitglied ist. Die Erteiler werden
        // nur für REVOKE … GRANTED BY gebraucht, und das nur auf 16 und jünger.
        var mitglied = new HashSet<string>(StringComparer.Ordinal);
        // MitErteiler is true from server_version_num 160000 on, and never on WellavikSQL. Without
        // it the queries below leave out the grantor column, the grantor grids stay empty, and
        // EntzieheMitgliedschaft writes a plain REVOKE.
        var mitErteiler = MitErteiler(k);
        // Rows of the form [group, this role, grantor] for the serverrollen grantor grid, in
        // ErteilerKopf order.
        var erteilerVon = new List<IReadOnlyList<string>>();
        if (name is not null)
        {
            // Groups of which this role is a member: the query keeps pg_auth_members rows whose
            // member m is the role, and g is the group.
            var zeilen = await Skripte.LiesAsync(k.Verbindung,
                "SELECT g.rolname" + (mitErteiler ? ", pg_catalog.pg_get_userbyid(a.grantor)" : string.Empty) +
                " FROM pg_catalog.pg_auth_members AS a " +
                "JOIN pg_catalog.pg_roles AS g ON g.oid = a.roleid " +
                "JOIN pg_catalog.pg_roles AS m ON m.oid = a.member " +
                "WHERE m.rolname = $1", [name], ct).ConfigureAwait(false);
            // The same group can come back in several rows, one per grantor. The HashSet keeps the
            // group once, while each grantor still gets its own grid row.
            foreach (var zeile in zeilen)
            {
                // A row whose name Skripte.Text does not return as a non-empty string is skipped
                // without an error.
                if (Skripte.Text(Dialoge.Zelle(zeile, 0), NamenLaenge) is { Length: > 0 } gruppe)
                {
                    mitglied.Add(gruppe);
                    if (mitErteiler &&
                        Skripte.Text(Dialoge.Zelle(zeile, 1), NamenLaenge) is { Length: > 0 } erteilerName)
                    {
                        erteilerVon.Add([gruppe, name, erteilerName]);
                    }
                }
            }
        }

        var rollenfelder = new List<Dialogfeld>();
        // Switch i reads column 1 + i of the role row. Rechteabbildung.Serverrollen must therefore
        // list its entries in the column order rolsuper, rolcreatedb, rolcreaterole of the SELECT
        // above.
        for (var i = 0; i < Rechteabbildung.Serverrollen.Length; i++)
        {
            var merkmal = Rechteabbildung.Serverrollen[i];
            // A new role, or a null cell, leaves the switch off; only an explicit true turns it
            // on.
            var vor = rolle is not null && Dialoge.Wahr(rolle[1 + i]) == true;
            rollenfelder.Add(Dialoge.Schalter("merkmal:" + merkmal,
                merkmal + " (" + Rechteabbildung.Merkmal(merkmal) + ")", vor));
        }

        // Serverrollen sind die NOLOGIN-Rollen. Die eigenen Merkmale
        // (rolsuper, rolcreatedb, rolcreaterole) bleiben dem Merkmalsatz oben
        // vorbehalten; sie sind keine Mitgliedschaften.
        var rollen = await Skripte.LiesAsync(k.Verbindung,
            "SELECT r.rolname FROM pg_catalog.pg_roles AS r WHERE NOT r.rolcanlogin " +
            "ORDER BY r.rolname LIMIT " + MaxRollen.ToString(CultureInfo.InvariantCulture),
            [], ct).ConfigureAwait(false);
        // Each NOLOGIN role becomes a switch, pre-set when the role is already a member of it.
        foreach (var zeile in rollen)
        {
            // The role itself is left out, so no switch offers to make it a member of itself. For
            // a new role the name is null and nothing is excluded.
            if (Skripte.Text(Dialoge.Zelle(zeile, 0), NamenLaenge) is not { Length: > 0 } gruppe ||
                string.Equals(gruppe, name, StringComparison.Ordinal))
            {
                continue;
            }

            // Die gefährlichen Gruppen tragen im Fenstertitel, was sie tun.
            var anzeige = !Gefaehrlich(gruppe)
                ? gruppe
                : gruppe + " – gefährlich: Zugriff auf Dateien oder Programme des " +
                  "Servers bzw. Windows-Gruppe; nur mit Bestätigung";
            // The switch id carries the plain catalog name after rolle:. AnwendenAsync strips that
            // prefix and validates the name with Rollenname; the annotated text is only a label.
            rollenfelder.Add(Dialoge.Schalter("rolle:" + gruppe,
                anzeige, mitglied.Contains(gruppe)));
        }

        // Always starts off, so granting a dangerous group needs a fresh confirmation on each
        // apply.
        rollenfelder.Add(Dialoge.Schalter("bestaetigung_gefaehrlich",
            "Gefährliche Rolle ausdrücklich erteilen (Bestätigung)", false));
        // Read-only. Its rows only supply grantors for REVOKE … GRANTED BY in
        // EntzieheMitgliedschaft.
        rollenfelder.Add(Dialoge.Raster("erteiler",
            "Erteiler der Mitgliedschaften (für REVOKE … GRANTED BY)",
            ErteilerKopf, erteilerVon, gesperrt: true, grund: "Nur zur Anzeige"));

        var allgemein = new List<Dialogfeld>
        {
            neu
                ? Dialoge.Textfeld("name", "Name", null)
                : Dialoge.Lesen("name", "Name", name),
        };
        if (anmeldung)
        {
            // -1 heißt „keine Grenze“.
            var grenzeVor = rolle is null ? "-1" : (Skripte.Zahl(rolle[5]) ?? -1L)
                .ToString(CultureInfo.InvariantCulture);
            // Zeitpunkt makes the catalog value usable as a VALID UNTIL literal. A DateTime in
            // year 9999 or later becomes infinity. A UTC DateTime such as 2030-12-31 23:59:59
            // becomes 2030-12-31 23:59:59+00. A DateTimeOffset keeps its offset, for example
            // +01:00. A string longer than 64 characters becomes null.
            var gueltigVor = rolle is null ? null : Zeitpunkt(rolle[6]);
            // The password field is never prefilled. On an existing login an empty value leaves
            // the stored password as it is.
            allgemein.Add(new("kennwort",
                neu ? "Kennwort" : "Neues Kennwort (leer: unverändert)", Feldart.Kennwort));
            allgemein.Add(Dialoge.Textfeld("gueltig_bis",
                "Gültig bis (VALID UNTIL; leer oder infinity: unbegrenzt)", gueltigVor, false));
            allgemein.Add(new("verbindungsgrenze",
                "Verbindungsgrenze (-1 = keine)", Feldart.Zahl,
                Wert: grenzeVor, Ursprung: grenzeVor, Minimum: grenzeMinimum, Maximum: grenzeMaximum));
        }

        // Inherit defaults to on for a new role. For an existing role it stays on unless
        // rolinherit is explicitly false.
        allgemein.Add(Dialoge.Schalter("erben",
            "Rechte der Rollen erben (INHERIT)", rolle is null || Dialoge.Wahr(rolle[4]) != false));

        var seiten = new List<Dialogseite>
        {
            new("allgemein", "Allgemein", allgemein),
            new("serverrollen", "Serverrollen", rollenfelder),
        };
        // Only non-login roles list their own members.
        if (!anmeldung)
        {
            var mitglieder = new List<IReadOnlyList<string>>();
            var erteilerAn = new List<IReadOnlyList<string>>();
            if (name is not null)
            {
                // The reverse of the earlier membership query: here the role is the group g, and m
                // names its members, sorted by name.
                var zeilen = await Skripte.LiesAsync(k.Verbindung,
                    "SELECT m.rolname" + (mitErteiler ? ", pg_catalog.pg_get_userbyid(a.grantor)" : string.Empty) +
                    " FROM pg_catalog.pg_auth_members AS a " +
                    "JOIN pg_catalog.pg_roles AS g ON g.oid = a.roleid " +
                    "JOIN pg_catalog.pg_roles AS m ON m.oid = a.member " +
                    "WHERE g.rolname = $1 ORDER BY m.rolname", [name], ct).ConfigureAwait(false);
                foreach (var zeile in zeilen)
                {
                    if (Skripte.Text(Dialoge.Zelle(zeile, 0), NamenLaenge) is not { Length: > 0 } mitgliedName)
                    {
                        continue;
                    }

                    // Several catalog rows for one member, for example one per grantor, collapse
                    // into a single grid row.
                    if (!mitglieder.Exists(x => x[0] == mitgliedName))
                    {
                        mitglieder.Add([mitgliedName]);
                    }

                    // Each grantor row keeps its own entry, even when the member itself was
                    // already listed.
                    if (mitErteiler &&
                        Skripte.Text(Dialoge.Zelle(zeile, 1), NamenLaenge) is { Length: > 0 } erteilerName)
                    {
                        // Grid rows use the layout [this role, member, grantor], the same pair
                        // order that EntzieheMitgliedschaft searches with.
                        erteilerAn.Add([name, mitgliedName, erteilerName]);
                    }
                }
            }

            var mitgliedfelder = new List<Dialogfeld>
            {
                Dialoge.Raster("mitglieder", "Mitglieder", MitgliedKopf, mitglieder,
                    gesperrt: false),
                Dialoge.Raster("erteiler",
                    "Erteiler der Mitgliedschaften (für REVOKE … GRANTED BY)",
                    ErteilerKopf, erteilerAn, gesperrt: true, grund: "Nur zur Anzeige"),
            };
            // The confirmation switch exists only when the edited role is itself dangerous. For
            // any other role felder.Hole finds no such field, and adding members needs no
            // confirmation.
            if (name is not null && Gefaehrlich(name))
            {
                mitgliedfelder.Add(Dialoge.Schalter("bestaetigung_gefaehrlich",
                    "Neue Mitglieder der gefährlichen Rolle ausdrücklich aufnehmen (Bestätigung)", false));
            }

            seiten.Add(new Dialogseite("mitglieder", "Mitglieder", mitgliedfelder));
        }

        // The securables page comes last. For a new role, where the name is null, its grid starts
        // empty.
        seiten.Add(await BerechtigungsseiteAsync(k, name, ct).ConfigureAwait(false));

        var titel = neu
            ? anmeldung ? "Neue Anmeldung" : "Neue Rolle"
            : (anmeldung ? "Anmeldungseigenschaften – " : "Rolleneigenschaften – ") + name;
        return new(art, titel, knoten, seiten);
    }

    /// <summary>
    /// Die Erteiler der Mitgliedschaften (REVOKE … GRANTED BY) von
    /// PostgreSQL 16 an, und nicht auf WellavikSQL.
    /// </summary>
    private static bool MitErteiler(Sitzungskontext k) =>
        k.Faehigkeiten.Server.Fassungsnummer >= 160000 && !k.Faehigkeiten.Server.IstWellavikSql;

    /// <summary>
    /// Writes the REVOKE for one membership of mitglied in gruppe. Each grantor row for that pair
    /// in the page's grantor grid yields its own REVOKE … GRANTED BY. For example, rows [g, m, a]
    /// and [g, m, b] give one REVOKE g FROM m GRANTED BY a and one GRANTED BY b. With no matching
    /// row with a grantor, a single plain REVOKE is written.
    /// </summary>
    private static void EntzieheMitgliedschaft(Skriptbau b, Dialoge.Felder felder,
        string seite, string gruppe, string mitglied)
    {
        var erteilt = false;
        var erteilerFeld = felder.Hole(seite, "erteiler");
        if (erteilerFeld is not null)
        {
            // Reads the current rows of the grid (ursprung false), three cells each.
            foreach (var zeile in Dialoge.Zeilen(erteilerFeld, 3, ursprung: false))
            {
                // The grantor name goes through Rollenname before it is quoted into the statement,
                // so an invalid or special name fails the apply.
                if (zeile[0] == gruppe && zeile[1] == mitglied && !string.IsNullOrEmpty(zeile[2]))
                {
                    b.Anweisung(
                        "REVOKE " + PgText.Bezeichner(gruppe) + " FROM " +
                        PgText.Bezeichner(mitglied) + " GRANTED BY " +
                        PgText.Bezeichner(Rollenname(erteilerFeld.Kennung, zeile[2])),
                        Skriptphase.Einschraenkend);
                    erteilt = true;
                }
            }
        }

        // Reached when the grid is absent, or when no row named a grantor for this pair.
        if (!erteilt)
        {
            b.Anweisung(
                "REVOKE " + PgText.Bezeichner(gruppe) + " FROM " +
                PgText.Bezeichner(mitglied), Skriptphase.Einschraenkend);
        }
    }

    /// <summary>Der VALID-UNTIL-Wert in der Form, die er ins Skript einsetzt.</summary>
    private static string? Zeitpunkt(object? wert) =>
        wert switch
        {
            null => null,
            DateTime t when t.Year >= 9999 => "infinity",
            DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) +
                (t.Kind == DateTimeKind.Utc ? "+00" : string.Empty),
            DateTimeOffset t when t.Year >= 9999 => "infinity",
            DateTimeOffset t => t.ToString("yyyy-MM-dd HH:mm:sszzz", CultureInfo.InvariantCulture),
            string s => s.Length <= 64 ? s : null,
            _ => Skripte.Text(wert, 64),
        };

    /// <summary>
    /// Throws NotSupportedException before any field is built or read. The message is the server's
    /// recorded reason for the missing capability when a non-blank one exists, otherwise a generic
    /// text.
    /// </summary>
    private static void Verlange(Sitzungskontext k, Faehigkeit f)
    {
        if (!k.Faehigkeiten.Hat(f))
        {
            throw new NotSupportedException(
                k.Faehigkeiten.Gruende.TryGetValue(f, out var grund) && !string.IsNullOrWhiteSpace(grund)
                    ? grund
                    : $"Der Server unterstützt {f} nicht.");
        }
    }

    /// <summary>
    /// Turns a submitted dialog model into the change script. The model is validated against
    /// Spezifikation and the name is checked by Namensfeld. Then attributes, server-role
    /// memberships, members and object rights are written, in that order, into one Skriptbau. For
    /// an existing role only changed fields produce statements; for a new role every set value
    /// does. Nothing is executed here; the caller gets the Aenderungsskript from
    /// Skriptbau.Ergebnis.
    /// </summary>
    internal static async ValueTask<Aenderungsskript> AnwendenAsync(
        Sitzungskontext k, Dialogmodell m, bool standPruefen, CancellationToken ct)
    {
        var bezug = m.Bezug;
        // Login or not is taken from the node the dialog was opened on, so the same Spezifikation
        // shape as in ErzeugeAsync is checked.
        var anmeldung = IstAnmeldung(bezug);
        Verlange(k, anmeldung ? Faehigkeit.Anmeldungen : Faehigkeit.Datenbankrollen);

        var neu = m.Art == Dialogart.Neu;
        var felder = Dialoge.Pruefe(m, Spezifikation(anmeldung, neu));

        var name = Namensfeld(felder, bezug, neu);
        // The quoted identifier is used in every statement below. The plain name stays for
        // comparisons, for Gefaehrlich and for EntzieheMitgliedschaft.
        var rd = PgText.Bezeichner(name);

        // The WellavikSQL flag only decides whether Ergebnis adds the comment hint.
        var b = new Skriptbau(k.Faehigkeiten.Server.IstWellavikSql);
        // This confirmation, on the serverrollen page, covers dangerous groups granted to this
        // role. The one on the members page is read separately further down.
        var gefahrBestaetigt = felder.Hole("serverrollen", "bestaetigung_gefaehrlich")
            is { } bestaetigung && Dialoge.Wahrheit(bestaetigung);

        // Only logins read a password. For other roles kennwort stays null and no PASSWORD clause
        // is written.
        var kennwort = anmeldung ? felder.Hole("allgemein", "kennwort")?.Wert : null;
        // A NUL character is rejected before it reaches the SQL literal, because PostgreSQL text
        // values cannot hold NUL.
        if (!string.IsNullOrEmpty(kennwort) && kennwort.Contains('\0', StringComparison.Ordinal))
        {
            throw Dialoge.Feldfehler("kennwort", "darf das Zeichen NUL nicht enthalten.");
        }

        // Each setting is read as a pair of value and changed. A missing field falls back to the
        // default with Geaendert false, so for an existing role it writes no statement.
        var erben = felder.Hole("allgemein", "erben") is { } erbenFeld
            ? (Wert: Dialoge.Wahrheit(erbenFeld), erbenFeld.Geaendert)
            : (Wert: true, Geaendert: false);

        // Ganzzahl keeps the value within -1 to int.MaxValue, where -1 means no limit.
        var grenze = felder.Hole("allgemein", "verbindungsgrenze") is { } grenzeFeld
            ? (Wert: Dialoge.Ganzzahl(grenzeFeld, -1, int.MaxValue), grenzeFeld.Geaendert)
            : (Wert: -1L, Geaendert: false);

        // Gueltig returns null for empty input, "infinity", or the validated timestamp text.
        var gueltigBis = felder.Hole("allgemein", "gueltig_bis") is { } gueltigFeld
            ? (Wert: Gueltig(gueltigFeld), gueltigFeld.Geaendert)
            : (Wert: (string?)null, Geaendert: false);

        // A new role becomes one CREATE ROLE carrying all options. An existing role gets one ALTER
        // ROLE per changed option.
        if (neu)
        {
            // Das Kennwort erscheint im angezeigten Skript nur als
            // Platzhalter (Skriptbau.Geheim).
            var erster = new StringBuilder("CREATE ROLE ")
                .Append(rd).Append(anmeldung ? " LOGIN" : " NOLOGIN");
            // rest holds the options that follow PASSWORD, so Geheim can put the secret literal
            // between erster and rest. Example: a login with NOINHERIT and limit 5 is displayed as
            // CREATE ROLE rd LOGIN PASSWORD '********' NOINHERIT CONNECTION LIMIT 5, while the
            // executed text carries the real literal.
            var rest = new StringBuilder();
            if (!erben.Wert)
            {
                rest.Append(" NOINHERIT");
            }

            // -1 is PostgreSQL's default of no limit, so the clause is left out.
            if (grenze.Wert != -1)
            {
                rest.Append(" CONNECTION LIMIT ").Append(grenze.Wert.ToString(CultureInfo.InvariantCulture));
            }

            // Null, from empty input, leaves out VALID UNTIL. Both infinity and a timestamp go in
            // as a quoted literal.
            if (gueltigBis.Wert is { } gueltig)
            {
                rest.Append(" VALID UNTIL ").Append(PgText.Literal(gueltig));
            }

            if (!string.IsNullOrEmpty(kennwort))
            {
                b.Geheim(erster.Append(" PASSWORD ").ToString(), kennwort, rest.ToString(), Skriptphase.Anlegen);
            }
            else
            {
                // Without a password the statement goes through Anweisung, and the displayed text
                // equals the executed one.
                b.Anweisung(erster.ToString() + rest, Skriptphase.Anlegen);
            }
        }
        else
        {
            // Only a non-empty entry writes ALTER ROLE … PASSWORD; an empty field leaves the
            // stored password alone.
            if (!string.IsNullOrEmpty(kennwort))
            {
                b.Geheim("ALTER ROLE " + rd + " PASSWORD ", kennwort, string.Empty,
                    Skriptphase.Anlegen);
            }

            // Only a changed limit is written. A value of -1 is written as is and removes the
            // limit.
            if (grenze.Geaendert)
            {
                b.Anweisung("ALTER ROLE " + rd + " CONNECTION LIMIT " + grenze.Wert.ToString(CultureInfo.InvariantCulture),
                    Skriptphase.Anlegen);
            }

            // ALTER ROLE kennt kein „ohne“: VALID UNTIL 'infinity' hebt die
            // Grenze auf.
            if (gueltigBis.Geaendert)
            {
                // A cleared field (null) is written as 'infinity'.
                b.Anweisung("ALTER ROLE " + rd + " VALID UNTIL " + PgText.Literal(gueltigBis.Wert ?? "infinity"),
                    Skriptphase.Anlegen);
            }

            if (erben.Geaendert)
            {
                // Turning inheritance on goes into the Erweiternd phase and turning it off into
                // Einschraenkend, so it is ordered together with the other grants or revokes.
                b.Anweisung("ALTER ROLE " + rd +
                    (erben.Wert ? " INHERIT" : " NOINHERIT"),
                    erben.Wert ? Skriptphase.Erweiternd : Skriptphase.Einschraenkend);
            }
        }

        // Die Merkmale: je ein ALTER ROLE.
        foreach (var feld in felder.Seite("serverrollen"))
        {
            // Both loops over this page pick their fields by id prefix; this one takes only the
            // merkmal: switches.
            if (!feld.Kennung.StartsWith("merkmal:", StringComparison.Ordinal))
            {
                continue;
            }

            // The id suffix is the server-role name as listed in Rechteabbildung.Serverrollen;
            // Merkmal maps it to the PostgreSQL attribute keyword.
            var kennzeichen = feld.Kennung["merkmal:".Length..];
            // Eine feste Serverrolle ohne Gegenstück wird nicht ersatzweise erteilt.
            var merkmal = Rechteabbildung.Merkmal(kennzeichen)
                ?? throw Dialoge.Feldfehler(feld.Kennung, "nennt die feste Serverrolle \"" +
                    PgText.Entschaerfe(Dialoge.Kuerze(kennzeichen)) +
                    "\"; sie hat in PostgreSQL kein Gegenstück (nur sysadmin, dbcreator und securityadmin) " +
                    "und wird nicht ersatzweise erteilt.");
            // A new role writes only the attributes that are switched on, since CREATE ROLE leaves
            // them off by default. An existing role writes every switch that changed, in either
            // direction.
            if (neu ? Dialoge.Wahrheit(feld) : feld.Geaendert)
            {
                var an = Dialoge.Wahrheit(feld);
                // Off puts NO in front of the keyword, so CREATEDB becomes NOCREATEDB.
                b.Anweisung("ALTER ROLE " + rd + " " + (an ? merkmal : "NO" + merkmal),
                    an ? Skriptphase.Erweiternd : Skriptphase.Einschraenkend);
            }
        }

        // Die Rollenmitgliedschaften: GRANT Serverrolle TO Rolle.
        foreach (var feld in felder.Seite("serverrollen"))
        {
            if (!feld.Kennung.StartsWith("rolle:", StringComparison.Ordinal))
            {
                continue;
            }

            // The role name comes from the field id, not from the label, and goes through
            // Rollenname, so an id naming public or current_user is rejected.
            var rolle = Rollenname(feld.Kennung, feld.Kennung["rolle:".Length..]);
            var gruppe = PgText.Bezeichner(rolle);
            var an = Dialoge.Wahrheit(feld);
            // Same rule as for attributes: a new role grants only switches that are on, and an
            // existing role acts on every changed switch.
            if (neu ? an : feld.Geaendert)
            {
                if (an)
                {
                    // A dangerous group needs the confirmation switch on the same submit. Without
                    // it the whole apply fails with a field error and no script is returned.
                    if (Gefaehrlich(rolle))
                    {
                        if (!gefahrBestaetigt)
                        {
                            throw Dialoge.Feldfehler(feld.Kennung,
                                "erteilt die gefährliche Rolle \"" + PgText.Entschaerfe(Dialoge.Kuerze(rolle)) +
                                "\" (Zugriff auf Dateien oder Programme des Servers bzw. eine Windows-Gruppe); " +
                                "dafür braucht es die ausdrückliche Bestätigung (Feld „bestaetigung_gefaehrlich“).");
                        }

                        b.Hinweis("Die Rolle \"" + PgText.Entschaerfe(rolle) +
                            "\" ist gefährlich: ihre Mitglieder erreichen Dateien oder Programme des Servers bzw. die Rechte einer Windows-Gruppe.");
                    }

                    b.Anweisung("GRANT " + gruppe + " TO " + rd, Skriptphase.Erweiternd);
                }
                else
                {
                    // Reached only for an existing role, because a new role acts only on switches
                    // that are on, so name is set. The grantor grid on serverrollen holds rows of
                    // the form [group, this role, grantor].
                    EntzieheMitgliedschaft(b, felder, "serverrollen", rolle, name!);
                }
            }
        }

        // For a new role the grid is applied whenever it is present; for an existing role only
        // when its rows differ from the original ones.
        if (felder.Hole("mitglieder", "mitglieder") is { } mitgliederFeld &&
            (neu || Dialoge.RasterGeaendert(mitgliederFeld)))
        {
            // soll is the edited member list and ist the original one. Namen validates and
            // deduplicates both, and fails on a repeated name.
            var soll = Namen(mitgliederFeld, false);
            var ist = neu ? [] : Namen(mitgliederFeld, true);
            // Original members missing from the edited list lose their membership, with grantors
            // taken from the members page grantor grid.
            foreach (var alt in ist)
            {
                if (!soll.Contains(alt))
                {
                    EntzieheMitgliedschaft(b, felder, "mitglieder", name, alt);
                }
            }

            // Adding members to a dangerous role needs the confirmation on the members page;
            // removing members never does.
            var neueGefahr = Gefaehrlich(name!);
            var felderGefahr = felder.Hole("mitglieder", "bestaetigung_gefaehrlich")
                is { } gefahr && Dialoge.Wahrheit(gefahr);
            var gefahrAngezeigt = false;
            foreach (var neuer in soll)
            {
                if (!ist.Contains(neuer))
                {
                    if (neueGefahr)
                    {
                        if (!felderGefahr)
                        {
                            throw Dialoge.Feldfehler("mitglieder",
                                $"nimmt \"{PgText.Entschaerfe(Dialoge.Kuerze(neuer))}\" in die gefährliche Rolle " +
                                $"\"{PgText.Entschaerfe(Dialoge.Kuerze(name!))}\" auf (Zugriff auf Dateien oder " +
                                "Programme des Servers bzw. eine Windows-Gruppe); dafür braucht es die ausdrückliche " +
                                "Bestätigung (Feld „bestaetigung_gefaehrlich“ auf der Seite „Mitglieder“).");
                        }

                        // The hint is added once per apply, however many members join.
                        if (!gefahrAngezeigt)
                        {
                            b.Hinweis("Die Rolle \"" + PgText.Entschaerfe(name!) +
                                "\" ist gefährlich: ihre Mitglieder erreichen Dateien oder Programme des Servers bzw. die Rechte einer Windows-Gruppe.");
                            gefahrAngezeigt = true;
                        }
                    }

                    // Grants this role to the new member, the reverse direction of the
                    // serverrollen grants.
                    b.Anweisung("GRANT " + rd + " TO " + PgText.Bezeichner(neuer), Skriptphase.Erweiternd);
                }
            }
        }

        // Object rights come last. They can set b.Datenbank, which makes Ergebnis add the hint to
        // run the script in that database.
        await BerechtigungenAsync(k, felder, name!, b, ct).ConfigureAwait(false);

        // The state check rebuilds the model from the catalog and lets Dialoge.PruefeStand compare
        // it with the submitted one, after all statements are built. A new role has no earlier
        // state to compare.
        if (standPruefen && !neu)
        {
            var erwartet = await ErzeugeAsync(k, bezug, Dialogart.Eigenschaften, ct).ConfigureAwait(false);
            Dialoge.PruefeStand(m, erwartet, "Die Rolle \"" + PgText.Entschaerfe(Dialoge.Kuerze(name!)) + "\"");
        }

        return b.Ergebnis();
    }

    private static string Namensfeld(Dialoge.Felder felder, Knoten bezug, bool neu)
    {
        // A model without the name field was not built by ErzeugeAsync. It is rejected instead of
        // being treated as empty.
        var feld = felder.Hole("allgemein", "name")
            ?? throw Dialoge.Feldfehler("name", "fehlt auf der Seite \"allgemein\": das Dialogmodell stammt nicht vom Plugin.");
        // Eine neue Rolle: die besonderen Angaben wären keine Rolle und
        // schrieben kein CREATE ROLE.
        var name = neu ? Rollenname("name", feld.Wert) : Dialoge.Name("name", feld.Wert);
        // The pg_ prefix is checked case-insensitively, so PG_x is refused as well.
        if (neu && name.StartsWith("pg_", StringComparison.OrdinalIgnoreCase))
        {
            throw Dialoge.Feldfehler("name", "darf nicht mit pg_ beginnen (PostgreSQL reserviert diese Namen).");
        }

        // The read-only name must match the node's object name exactly (ordinal comparison), so
        // the statements cannot be aimed at a different role from the one the dialog was opened
        // on.
        if (!neu && !string.Equals(name, bezug.Objekt?.Name, StringComparison.Ordinal))
        {
            throw Dialoge.Feldfehler("name", $"nennt \"{PgText.Entschaerfe(Dialoge.Kuerze(name))}\", " +
                $"der Bezug des Dialogs aber \"{PgText.Entschaerfe(Dialoge.Kuerze(bezug.Objekt?.Name ?? string.Empty))}\".");
        }

        return name;
    }

    /// <summary>
    /// Der Zeitpunkt des Ablaufs: leer oder „infinity“ sind unbegrenzt,
    /// sonst ein Zeitpunkt, den PostgreSQL als timestamptz nimmt (der Wert
    /// kommt als Literal in ALTER ROLE … VALID UNTIL).
    /// </summary>
    private static string? Gueltig(Dialogfeld feld)
    {
        // Leading and trailing blanks are dropped; the trimmed text is what ends up in the
        // literal.
        var wert = feld.Wert?.Trim();
        if (string.IsNullOrEmpty(wert))
        {
            return null;
        }

        // infinity in any letter case is returned in lower case.
        if (string.Equals(wert, "infinity", StringComparison.OrdinalIgnoreCase))
        {
            return "infinity";
        }

        // Two checks apply: the regex fixes the shape and TryParseExact the calendar date. So
        // 2030-02-30 passes the regex but fails here. The time and offset parts are only checked
        // for shape.
        var treffer = ZeitpunktMuster().Match(wert);
        if (!treffer.Success ||
            !DateTime.TryParseExact(treffer.Groups["d"].Value, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
        {
            throw Dialoge.Feldfehler(feld.Kennung,
                "erlaubt nur leer, infinity oder einen Zeitpunkt wie 2030-12-31 23:59:59+01.");
        }

        // Returned as typed, apart from trimming, so the given format and offset reach PostgreSQL
        // unchanged.
        return wert;
    }

    /// <summary>
    /// Matches yyyy-MM-dd, optionally followed by a space and HH:mm, an optional :ss with up to 6
    /// fraction digits, and an optional offset +HH or +HH[:]mm (or -) with or without a leading
    /// space. For example, 2030-12-31, 2030-12-31 23:59 and 2030-12-31 23:59:59.5 +01:00 all match.
    /// </summary>
    [GeneratedRegex(@"\A(?<d>[0-9]{4}-[0-9]{2}-[0-9]{2})( [0-9]{2}:[0-9]{2}(:[0-9]{2}(\.[0-9]{1,6})?)?)?( ?[+-][0-9]{2}(:?[0-9]{2})?)?\z", RegexOptions.CultureInvariant)]
    private static partial Regex ZeitpunktMuster();

    /// <summary>Die eingegebenen Namen einer Raster-Seite: jeder genau einmal.</summary>
    private static List<string> Namen(Dialogfeld feld, bool ursprung)
    {
        // Every row goes through Rollenname, so an empty, invalid or special name fails the whole
        // apply. The duplicate check is ordinal, so "a" and "A" count as different names.
        var namen = new List<string>();
        foreach (var zeile in Dialoge.Zeilen(feld, 1, ursprung))
        {
            var wert = Rollenname(feld.Kennung, zeile[0]);
            if (namen.Contains(wert))
            {
                throw Dialoge.Feldfehler(feld.Kennung, "nennt \"" + PgText.Entschaerfe(Dialoge.Kuerze(wert)) + "\" mehrfach.");
            }

            namen.Add(wert);
        }

        return namen;
    }

    // --- Berechtigungen ------------------------------------------------------

    private static async ValueTask<Dialogseite> BerechtigungsseiteAsync(
        Sitzungskontext k, string? rolle, CancellationToken ct)
    {
        // Without the Berechtigungen capability the grid is still built, but it is locked and
        // empty.
        var erlaubt = k.Faehigkeiten.Hat(Faehigkeit.Berechtigungen);

        // Every class and right the model knows, listed as reference rows.
        var moeglich = new List<IReadOnlyList<string>>();
        foreach (var klasse in Rechteabbildung.Klassen)
        {
            foreach (var recht in Rechteabbildung.Rechte(klasse))
            {
                moeglich.Add([klasse, recht]);
            }
        }

        var vorhanden = new List<IReadOnlyList<string>>();
        string? nichtAngezeigt = null;
        // A new role has no rights yet, so nothing is read.
        if (erlaubt && rolle is not null)
        {
            (vorhanden, nichtAngezeigt) = await VorhandeneAsync(k, rolle, ct).ConfigureAwait(false);
        }

        // DENY is always shown as disabled, explained by the server's reason if one is recorded.
        var keine = k.Faehigkeiten.Gruende.TryGetValue(Faehigkeit.Verweigern, out var grund) &&
            !string.IsNullOrWhiteSpace(grund) ? grund : "PostgreSQL kennt kein DENY.";

        // The page id and field ids must agree with the securables page in Spezifikation.
        return new(Seitenkennung, "Sicherungsfähige Elemente",
        [
            Dialoge.Raster("berechtigungen", "Berechtigungen", Koepfe, vorhanden, gesperrt: !erlaubt,
                grund: erlaubt ? null : "Der Server unterstützt Berechtigungen nicht"),
            Dialoge.Raster("moegliche_rechte", "Mögliche Rechte", RechteKoepfe, moeglich,
                gesperrt: true, grund: "Nur zur Auswahl"),
            Dialoge.Lesen("datenbank", "Rechte auf Objekte in der Datenbank", k.Verbindung.Database),
            Dialoge.Lesen("nicht_angezeigt", "Nicht angezeigt", nichtAngezeigt),
            Dialoge.Gesperrt("verweigern", "Verweigern (DENY)", string.Empty, keine),
        ]);
    }

    /// <summary>
    /// Wer der Rolle welches Recht erteilt hat. Die ACL-Listen sind der
    /// Bestand (nicht ausgewertete Rechtswörter landen in „nicht_angezeigt“).
    /// </summary>
    private static async ValueTask<(List<IReadOnlyList<string>> Zeilen, string? NichtAngezeigt)> VorhandeneAsync(
        Sitzungskontext k, string rolle, CancellationToken ct)
    {
        var verbindung = k.Verbindung;
        var fassung = k.Faehigkeiten.Server.Fassungsnummer;
        var vorhanden = new List<IReadOnlyList<string>>();
        // unbekannt counts rights that cannot be shown: an unreadable element or ACL, or a right
        // with no model counterpart. mehrere counts rights where the role has several ACL entries
        // on one object. fremd and fremdeRechte collect rights granted by someone other than the
        // owner or the current user.
        var unbekannt = 0;
        var mehrere = 0;
        var fremd = new SortedSet<string>(StringComparer.Ordinal);
        var fremdeRechte = 0;

        // The current user is read once; rights granted by that user are shown, because a REVOKE
        // run as that user removes them.
        var wer = await Skripte.LiesAsync(verbindung, "SELECT current_user", [], ct).ConfigureAwait(false);
        var aktuell = Skripte.Text(
            wer is { Count: > 0 } && wer[0] is { } ersteZeile ? Dialoge.Zelle(ersteZeile, 0) : null, NamenLaenge);

        // Der eigene Eintrag der Rolle in einer ACL: die Rechte, die das
        // Rechtemodell kennt, werden Zeilen; die übrigen zählen im
        // „nicht angezeigt“-Hinweis.
        void Ablegen(Pgobjektart art, string? element, object? aclWert, object? besitzerWert)
        {
            if (element is null)
            {
                unbekannt++;
                return;
            }

            // LiesAcl parses the aclitem text. null means it could not be parsed, and then that
            // object adds one to unbekannt, just like an element that could not be read.
            var posten = Rechteabbildung.LiesAcl(Skripte.Text(aclWert, 1000000));
            if (posten is null)
            {
                unbekannt++;
                return;
            }

            Aclposten? eigener = null;
            var anzahl = 0;
            // Collects the entries whose grantee equals the role exactly; eigener ends up as the
            // last such entry.
            foreach (var p in posten)
            {
                if (string.Equals(p.Empfaenger, rolle, StringComparison.Ordinal))
                {
                    eigener = p;
                    anzahl++;
                }
            }

            if (eigener is null)
            {
                return;
            }

            // Several entries for the role on one object mean several grantors. Those rights are
            // counted and left out, since a grid row has no grantor column.
            if (anzahl > 1)
            {
                mehrere += eigener.Rechte.Count;
                return;
            }

            var besitzer = Skripte.Text(besitzerWert, NamenLaenge);
            // The entry is kept only if its grantor is the object owner or the current user;
            // otherwise the grantor's name goes into the hint.
            if (!string.Equals(eigener.Erteiler, besitzer, StringComparison.Ordinal) &&
                !string.Equals(eigener.Erteiler, aktuell, StringComparison.Ordinal))
            {
                fremd.Add(eigener.Erteiler);
                fremdeRechte += eigener.Rechte.Count;
                return;
            }

            // ZuModell maps the entry's rights to model rights for this server version and reports
            // how many had no counterpart. Each mapped right becomes a row with Erteilen 1, the
            // grant option as 1 or 0, and Verweigern 0.
            var (rechte, ohneGegenstueck) = Rechteabbildung.ZuModell(art, eigener.Rechte, fassung);
            unbekannt += ohneGegenstueck;
            foreach (var (recht, weiter) in rechte)
            {
                vorhanden.Add([Rechteabbildung.Klasse(art), element, recht, "1", weiter ? "1" : "0", "0"]);
            }
        }

        // Only objects with a non-null ACL are read. Objects still on default privileges have a
        // null ACL and show no rows.
        var datenbanken = await Skripte.LiesAsync(verbindung,
            "SELECT d.datname, d.datacl::text, pg_catalog.pg_get_userbyid(d.datdba) " +
            "FROM pg_catalog.pg_database AS d WHERE d.datacl IS NOT NULL ORDER BY 1" + Deckel,
            [], ct).ConfigureAwait(false);
        foreach (var zeile in datenbanken)
        {
            // Database and schema elements are single quoted identifiers. A name that Skripte.Text
            // rejects gives null and counts as unknown.
            var element = Skripte.Text(zeile[0], NamenLaenge) is { } datname
                ? PgText.Bezeichner(datname) : null;
            Ablegen(Pgobjektart.Datenbank, element, zeile[1], zeile[2]);
        }

        var schemas = await Skripte.LiesAsync(verbindung,
            "SELECT n.nspname, n.nspacl::text, pg_catalog.pg_get_userbyid(n.nspowner) " +
            "FROM pg_catalog.pg_namespace AS n WHERE n.nspacl IS NOT NULL ORDER BY 1" + Deckel,
            [], ct).ConfigureAwait(false);
        foreach (var zeile in schemas)
        {
            var element = Skripte.Text(zeile[0], NamenLaenge) is { } nspname
                ? PgText.Bezeichner(nspname) : null;
            Ablegen(Pgobjektart.Schema, element, zeile[1], zeile[2]);
        }

        // Tabellen, Sichten und Sequenzen.
        var tabellen = await Skripte.LiesAsync(verbindung,
            "SELECT n.nspname, c.relname, c.relkind, c.relacl::text, " +
            "pg_catalog.pg_get_userbyid(c.relowner) " +
            "FROM pg_catalog.pg_class AS c JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace " +
            "WHERE c.relacl IS NOT NULL AND c.relkind IN ('r', 'p', 'v', 'm', 'f', 'S') " +
            "ORDER BY 1, 2" + Deckel, [], ct).ConfigureAwait(false);
        foreach (var zeile in tabellen)
        {
            var element = Skripte.Text(zeile[0], NamenLaenge) is { } schema &&
                Skripte.Text(zeile[1], NamenLaenge) is { } tabelle
                ? PgText.Zweiteilig(schema, tabelle) : null;
            // relkind S is a sequence. The other selected kinds (table, partitioned table, view,
            // materialized view, foreign table) are all handled as tables.
            var otyp = Skripte.Text(zeile[2], 8)?.Trim() == "S" ? Pgobjektart.Sequenz : Pgobjektart.Tabelle;
            Ablegen(otyp, element, zeile[3], zeile[4]);
        }

        // Routine elements carry their identity arguments, so overloads such as s.f(integer) and
        // s.f(text) stay apart.
        var routinen = await Skripte.LiesAsync(verbindung,
            "SELECT n.nspname, p.proname, pg_catalog.pg_get_function_identity_arguments(p.oid), " +
            "p.proacl::text, pg_catalog.pg_get_userbyid(p.proowner) " +
            "FROM pg_catalog.pg_proc AS p JOIN pg_catalog.pg_namespace AS n ON n.oid = p.pronamespace " +
            "WHERE p.proacl IS NOT NULL ORDER BY 1, 2" + Deckel, [], ct).ConfigureAwait(false);
        foreach (var zeile in routinen)
        {
            var element = Funktionselement(
                Skripte.Text(zeile[0], NamenLaenge), Skripte.Text(zeile[1], NamenLaenge),
                Skripte.Text(zeile[2], ArgumenteLaenge));
            Ablegen(Pgobjektart.Routine, element, zeile[3], zeile[4]);
        }

        var typen = await Skripte.LiesAsync(verbindung,
            "SELECT n.nspname, t.typname, t.typacl::text, pg_catalog.pg_get_userbyid(t.typowner) " +
            "FROM pg_catalog.pg_type AS t JOIN pg_catalog.pg_namespace AS n ON n.oid = t.typnamespace " +
            "WHERE t.typacl IS NOT NULL ORDER BY 1, 2" + Deckel, [], ct).ConfigureAwait(false);
        foreach (var zeile in typen)
        {
            var element = Skripte.Text(zeile[0], NamenLaenge) is { } schema &&
                Skripte.Text(zeile[1], NamenLaenge) is { } typ
                ? PgText.Zweiteilig(schema, typ) : null;
            Ablegen(Pgobjektart.Typ, element, zeile[2], zeile[3]);
        }

        // Each non-zero counter becomes one sentence, joined with spaces. When all counters are
        // zero the result is null and the field stays empty.
        var nichtAngezeigt = new StringBuilder();
        if (unbekannt > 0)
        {
            nichtAngezeigt.Append(unbekannt.ToString(CultureInfo.InvariantCulture)).Append(" Recht(e) ohne Gegenstück im Rechtemodell (etwa TEMPORARY oder ein Teil von ALTER) werden nicht angezeigt und nicht geändert.");
        }

        if (mehrere > 0)
        {
            nichtAngezeigt.Append(nichtAngezeigt.Length == 0 ? string.Empty : " ")
                .Append(mehrere.ToString(CultureInfo.InvariantCulture)).Append(" Recht(e) mit mehreren Erteilern werden nicht angezeigt und nicht geändert.");
        }

        // Ein REVOKE entzieht nur, was der Ausführende erteilt hat (als
        // Superuser: der Besitzer). Ein Recht eines anderen Erteilers bliebe
        // bestehen: angezeigt und änderbar, wäre die Rücknahme ohne Wirkung.
        if (fremdeRechte > 0)
        {
            nichtAngezeigt.Append(nichtAngezeigt.Length == 0 ? string.Empty : " ")
                .Append(fremdeRechte.ToString(CultureInfo.InvariantCulture)).Append(" Recht(e) sind nicht entziehbar (Erteiler ")
                .Append(PgText.Entschaerfe(string.Join(", ", fremd)))
                .Append(", weder Besitzer noch Ausführender) und werden nicht angezeigt.");
        }

        return (vorhanden, nichtAngezeigt.Length == 0 ? null : nichtAngezeigt.ToString());
    }

    /// <summary>
    /// Das Element einer Funktion: schema.name(argumente); null, wenn ein Teil
    /// fehlt oder die Argumente nicht sicher sind.
    /// </summary>
    private static string? Funktionselement(string? schema, string? name, string? argumente)
    {
        // Any missing part yields null, which Ablegen counts as unknown.
        if (schema is null || name is null || argumente is null)
        {
            return null;
        }

        // Skripte.Sicher throws InvalidOperationException for argument text it refuses. That
        // routine is then counted as unknown, and the rest of the page is still built.
        try
        {
            return PgText.Zweiteilig(schema, name) + "(" + Skripte.Sicher(argumente, "Die Argumente der Funktion") + ")";
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Compares the original and the edited permission grids and writes one GRANT or REVOKE per
    /// changed class, element and right. Each distinct element is resolved once through ZielAsync,
    /// which also confirms that it exists in the connected database.
    /// </summary>
    private static async ValueTask BerechtigungenAsync(
        Sitzungskontext k, Dialoge.Felder felder, string rolle, Skriptbau b, CancellationToken ct)
    {
        var feld = felder.Hole(Seitenkennung, "berechtigungen");
        // An absent or unchanged grid leaves the script untouched.
        if (feld is null || !Dialoge.RasterGeaendert(feld))
        {
            return;
        }

        // Die Rechte auf Objekte gelten in der verbundenen Datenbank.
        if (felder.Hole(Seitenkennung, "datenbank") is not null)
        {
            // The read-only database field is compared with the connected database, where
            // ZielAsync resolves every element.
            Dialoge.Gleich(felder, Seitenkennung, "datenbank", k.Verbindung.Database);
        }

        // alt holds the state when the dialog opened and neu the edited state. Rows without
        // Erteilen are absent from both maps and count as Nichts.
        var alt = Rechtezeilen(k, feld, ursprung: true);
        var neu = Rechtezeilen(k, feld, ursprung: false);

        // Union of the keys: the original order comes first, then the rows found only in the
        // edited grid.
        var vereint = new List<(string Klasse, string Element, string Recht)>(alt.Keys);
        foreach (var z in neu.Keys)
        {
            if (!alt.ContainsKey(z))
            {
                vereint.Add(z);
            }
        }

        var empfaenger = PgText.Bezeichner(rolle);
        var fassung = k.Faehigkeiten.Server.Fassungsnummer;

        // Je ein Ziel pro (Klasse, Element).
        var ziele = new Dictionary<(string Klasse, string Element), (Pgobjektart Art, string Text)>();
        var objektrechte = false;
        foreach (var zeile in vereint)
        {
            var vorher = alt.GetValueOrDefault(zeile, Zustand.Nichts);
            var nachher = neu.GetValueOrDefault(zeile, Zustand.Nichts);
            if (vorher == nachher)
            {
                continue;
            }

            // Cached by class and element, so several rights on one object cost a single catalog
            // lookup.
            if (!ziele.TryGetValue((zeile.Klasse, zeile.Element), out var ziel))
            {
                ziel = await ZielAsync(k, zeile.Klasse, zeile.Element, ct).ConfigureAwait(false);
                ziele[(zeile.Klasse, zeile.Element)] = ziel;
            }

            // Ein Recht ohne Gegenstück wird nicht ersatzweise erteilt.
            var rechte = Rechteabbildung.ZuPostgreSql(ziel.Art, zeile.Recht, fassung)
                ?? throw Dialoge.Feldfehler("berechtigungen",
                    $"nennt das Recht \"{zeile.Recht}\" auf {PgText.Entschaerfe(Dialoge.Kuerze(zeile.Element))}; " +
                    $"es hat für {Artname(ziel.Art)} in PostgreSQL kein Gegenstück und wird nicht ersatzweise erteilt.");

            // Any target other than a database makes the script specific to the connected
            // database.
            objektrechte |= ziel.Art != Pgobjektart.Datenbank;

            var wort = string.Join(", ", rechte);
            var auf = " ON " + ziel.Text;

            // Each pair of different states has exactly one case. Nichts to Erteilt grants. Any
            // state to MitErteilung grants WITH GRANT OPTION. MitErteilung to Erteilt revokes only
            // the grant option. Losing the right revokes it. CASCADE is added whenever a grant
            // option is withdrawn, which also removes rights passed on from it. Example: a row at
            // Erteilen 1 and Mit 1 that is edited to Mit 0 gives REVOKE GRANT OPTION FOR …
            // CASCADE.
            switch (vorher, nachher)
            {
                case (Zustand.Nichts, Zustand.Erteilt):
                    b.Anweisung("GRANT " + wort + auf + " TO " + empfaenger, Skriptphase.Erweiternd);
                    break;
                case (_, Zustand.MitErteilung):
                    b.Anweisung("GRANT " + wort + auf + " TO " + empfaenger + " WITH GRANT OPTION",
                        Skriptphase.Erweiternd);
                    break;
                case (Zustand.MitErteilung, Zustand.Erteilt):
                    b.Anweisung("REVOKE GRANT OPTION FOR " + wort + auf + " FROM " + empfaenger + " CASCADE",
                        Skriptphase.Einschraenkend);
                    break;
                case (Zustand.Erteilt, Zustand.Nichts):
                    b.Anweisung("REVOKE " + wort + auf + " FROM " + empfaenger, Skriptphase.Einschraenkend);
                    break;
                case (Zustand.MitErteilung, Zustand.Nichts):
                    b.Anweisung("REVOKE " + wort + auf + " FROM " + empfaenger + " CASCADE",
                        Skriptphase.Einschraenkend);
                    break;
            }
        }

        // Makes Ergebnis add the hint to run the script in this database.
        if (objektrechte)
        {
            b.Datenbank = k.Verbindung.Database;
        }
    }

    private static string Artname(Pgobjektart art) => art switch
    {
        Pgobjektart.Datenbank => "eine Datenbank",
        Pgobjektart.Schema    => "ein Schema",
        Pgobjektart.Tabelle   => "eine Tabelle oder Sicht",
        Pgobjektart.Sequenz   => "eine Sequenz",
        Pgobjektart.Routine   => "eine Funktion oder Prozedur",
        _                     => "einen Typ",
    };

    /// <summary>
    /// Die Rechtezeilen eines Rasters: je (Klasse, Element, Recht) der
    /// Zustand – erteilt oder mit Erteilung.
    /// </summary>
    private static Dictionary<(string Klasse, string Element, string Recht), Zustand> Rechtezeilen(
        Sitzungskontext k, Dialogfeld feld, bool ursprung)
    {
        // A map keyed by class, element and right, so TryAdd detects duplicate rows.
        var zeilen = new Dictionary<(string, string, string), Zustand>();
        foreach (var zeile in Dialoge.Zeilen(feld, Koepfe.Length, ursprung))
        {
            // Parses a 0/1 cell. Empty or null count as 0; anything else fails, naming the
            // column's header.
            bool Schalter(int p) => zeile[p] switch
            {
                "1" => true,
                "0" or ""  or null => false,
                _ => throw Dialoge.Feldfehler(feld.Kennung, "erlaubt in der Spalte \"" + Koepfe[p] + "\" nur 1 oder 0."),
            };

            // Null cells become empty strings, which the checks below reject.
            var klasse = zeile[ZKlasse] ?? string.Empty;
            var element = zeile[ZElement] ?? string.Empty;
            var recht = zeile[ZRecht] ?? string.Empty;

            // A row asking for deny fails the apply, with the server's reason if one is recorded.
            if (Schalter(ZVerweigern))
            {
                var mit = k.Faehigkeiten.Gruende.TryGetValue(Faehigkeit.Verweigern, out var grund) &&
                    !string.IsNullOrWhiteSpace(grund) ? grund : "PostgreSQL kennt kein DENY.";
                throw Dialoge.Feldfehler(feld.Kennung,
                    "verlangt Verweigern (DENY), das ist deaktiviert: " + mit);
            }

            // Checking "with grant option" without "grant" is refused rather than read as a grant.
            var erteilen = Schalter(ZErteilen);
            var mitErteilung = Schalter(ZMit);
            if (mitErteilung && !erteilen)
            {
                throw Dialoge.Feldfehler(feld.Kennung, "verlangt „Mit Erteilung“ ohne „Erteilen“.");
            }

            // Das Recht muss gültig sein und zur Klasse gehören.
            if (!Rechteabbildung.Gueltig(recht) || !Rechteabbildung.Rechte(klasse).Contains(recht))
            {
                throw Dialoge.Feldfehler(feld.Kennung, $"nennt das Recht \"{PgText.Entschaerfe(Dialoge.Kuerze(recht))}\" der Klasse \"{PgText.Entschaerfe(Dialoge.Kuerze(klasse))}\"; es hat in PostgreSQL kein Gegenstück und wird nicht ersatzweise erteilt.");
            }

            // The element text must be 1 to 2000 characters long and free of control characters.
            // The SQL target is rebuilt later by ZielAsync, not taken from this text.
            if (element.Length > ElementLaenge || element.Length == 0 || element.Any(char.IsControl))
            {
                throw Dialoge.Feldfehler(feld.Kennung, "nennt ein leeres oder ungültiges Element.");
            }

            // Rows with Erteilen 0 add nothing and so stand for Nichts. A second Erteilen row for
            // the same class, element and right fails.
            if (erteilen)
            {
                if (!zeilen.TryAdd((klasse, element, recht), mitErteilung ? Zustand.MitErteilung : Zustand.Erteilt))
                {
                    throw Dialoge.Feldfehler(feld.Kennung, $"nennt das Recht \"{recht}\" auf {PgText.Entschaerfe(Dialoge.Kuerze(element))} mehrfach.");
                }
            }
        }

        return zeilen;
    }

    /// <summary>
    /// Die Art und der SQL-Text eines Elements; ein Element, das es in der
    /// verbundenen Datenbank nicht gibt, wird abgelehnt.
    /// </summary>
    private static async ValueTask<(Pgobjektart Art, string Text)> ZielAsync(
        Sitzungskontext k, string klasse, string element, CancellationToken ct)
    {
        // Elementname splits the text into unquoted parts and optional argument text. null means
        // it could not be parsed.
        var quelle = Elementname(element)
            ?? throw Dialoge.Feldfehler("berechtigungen", "nennt das Element " + PgText.Entschaerfe(Dialoge.Kuerze(element)) + ", das sich nicht lesen lässt.");
        var (teile, argumente) = quelle;

        var verbindung = k.Verbindung;

        // Builds the not-found error, which names the element, its class and the connected
        // database.
        ArgumentException Fehlt() =>
            Dialoge.Feldfehler("berechtigungen", $"nennt das Element {PgText.Entschaerfe(Dialoge.Kuerze(element))} der Klasse {klasse}, " +
                $"das es in der Datenbank \"{PgText.Entschaerfe(Dialoge.Kuerze(verbindung.Database))}\" nicht gibt.");

        // The class, the number of parts and whether arguments are present pick the case. DATABASE
        // and SCHEMA take one part, OBJECT and TYPE take two, and only OBJECT with arguments is a
        // routine. Anything else, such as SCHEMA a.b, falls through to the default error.
        switch (klasse)
        {
            case "DATABASE" when teile.Count == 1 && argumente is null:
                {
                    // Names go in as parameters, and the statement text is rebuilt from the parsed
                    // parts with PgText quoting.
                    var zeile = await Skripte.LiesAsync(verbindung,
                        "SELECT 1 FROM pg_catalog.pg_database AS d WHERE d.datname = $1", [teile[0]], ct).ConfigureAwait(false);
                    return zeile.Count > 0
                        ? (Pgobjektart.Datenbank, "DATABASE " + PgText.Bezeichner(teile[0]))
                        : throw Fehlt();
                }

            case "SCHEMA" when teile.Count == 1 && argumente is null:
                {
                    var zeile = await Skripte.LiesAsync(verbindung,
                        "SELECT 1 FROM pg_catalog.pg_namespace AS n WHERE n.nspname = $1", [teile[0]], ct).ConfigureAwait(false);
                    return zeile.Count > 0
                        ? (Pgobjektart.Schema, "SCHEMA " + PgText.Bezeichner(teile[0]))
                        : throw Fehlt();
                }

            case "OBJECT" when teile.Count == 2 && argumente is null:
                {
                    var art = await Skripte.LiesAsync(verbindung,
                        "SELECT c.relkind FROM pg_catalog.pg_class AS c " +
                        "JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace " +
                        "WHERE n.nspname = $1 AND c.relname = $2 AND c.relkind IN ('r', 'p', 'v', 'm', 'f', 'S')",
                        [teile[0], teile[1]], ct).ConfigureAwait(false);
                    if (art.Count == 0)
                    {
                        throw Fehlt();
                    }

                    // S gives SEQUENCE and every other listed relkind gives TABLE; GRANT … ON
                    // TABLE also covers views and foreign tables.
                    var sequenz = Skripte.Text(art[0][0], 8)?.Trim() == "S";
                    return (sequenz ? Pgobjektart.Sequenz : Pgobjektart.Tabelle,
                        (sequenz ? "SEQUENCE " : "TABLE ") + PgText.Zweiteilig(teile[0], teile[1]));
                }

            case "OBJECT" when teile.Count == 2 && argumente is not null:
                {
                    // All overloads of the name are read and matched on the trimmed
                    // identity-argument text (ordinal comparison). The grid must therefore spell
                    // the arguments as pg_get_function_identity_arguments does, for example
                    // integer, text.
                    var zeilen = await Skripte.LiesAsync(verbindung,
                        "SELECT p.prokind, pg_catalog.pg_get_function_identity_arguments(p.oid) FROM pg_catalog.pg_proc AS p " +
                        "JOIN pg_catalog.pg_namespace AS n ON n.oid = p.pronamespace WHERE n.nspname = $1 AND p.proname = $2",
                        [teile[0], teile[1]], ct).ConfigureAwait(false);
                    foreach (var zeile in zeilen)
                    {
                        if (Skripte.Text(zeile[1], ArgumenteLaenge) is { } a &&
                            string.Equals(a.Trim(), argumente.Trim(), StringComparison.Ordinal))
                        {
                            // prokind p is a procedure; any other kind is written as FUNCTION.
                            var p = Skripte.Text(zeile[0], 8)?.Trim() == "p";
                            return (Pgobjektart.Routine,
                                (p ? "PROCEDURE " : "FUNCTION ") + PgText.Zweiteilig(teile[0], teile[1]) +
                                "(" + Skripte.Sicher(a, "Die Argumente der Funktion") + ")");
                        }
                    }

                    throw Fehlt();
                }

            case "TYPE" when teile.Count == 2 && argumente is null:
                {
                    var ly = await Skripte.LiesAsync(verbindung,
                        "SELECT t.typtype FROM pg_catalog.pg_type AS t " +
                        "JOIN pg_catalog.pg_namespace AS n ON n.oid = t.typnamespace " +
                        "WHERE n.nspname = $1 AND t.typname = $2",
                        [teile[0], teile[1]], ct).ConfigureAwait(false);
                    // typtype d is a domain and gets DOMAIN; every other type gets TYPE.
                    return ly.Count > 0
                        ? (Pgobjektart.Typ,
                            (Skripte.Text(ly[0][0], 8)?.Trim() == "d" ? "DOMAIN " : "TYPE ")
                            + PgText.Zweiteilig(teile[0], teile[1]))
                        : throw Fehlt();
                }

            default:
                throw Dialoge.Feldfehler("berechtigungen", $"nennt das Element {PgText.Entschaerfe(Dialoge.Kuerze(element))}, das zur Klasse " +
                    $"{klasse} nicht passt (Datenbank und Schema: ein Name; Objekt und Typ: schema.name).");
        }
    }

    /// <summary>Die Teile und die Argumente eines Elementtexts; null bei einem Text, der den Rahmen verlässt.</summary>
    internal static (List<string> Teile, string? Argumente)? Elementname(string text)
    {
        var teile = new List<string>();
        var i = 0;
        while (true)
        {
            var wort = new StringBuilder();
            // A quoted part keeps its case, reads a doubled quote as one quote, and must be closed
            // and non-empty. For example, "My""Tab" gives My"Tab.
            if (i < text.Length && text[i] == '"')
            {
                i++;
                var geschlossen = false;
                while (i < text.Length)
                {
                    if (text[i] == '"')
                    {
                        if (i + 1 < text.Length && text[i + 1] == '"')
                        {
                            wort.Append('"');
                            i += 2;
                            continue;
                        }

                        i++;
                        geschlossen = true;
                        break;
                    }

                    wort.Append(text[i++]);
                }

                if (!geschlossen || wort.Length == 0)
                {
                    return null;
                }
            }
            else
            {
                // An unquoted part takes ASCII letters and digits, $, _ and any character from 128
                // on, folded with ToLowerInvariant. It must not be empty or start with a digit or
                // $. For example, Public.Orders gives public and orders.
                while (i < text.Length &&
                    (char.IsAsciiLetterOrDigit(text[i]) || text[i] is '$' or '_' || text[i] >= 128))
                {
                    wort.Append(char.ToLowerInvariant(text[i++]));
                }

                if (wort.Length == 0 || char.IsAsciiDigit(wort[0]) || wort[0] == '$')
                {
                    return null;
                }
            }

            teile.Add(wort.ToString());
            // More than two parts, as in a.b.c, is refused.
            if (teile.Count > 2)
            {
                return null;
            }

            if (i == text.Length)
            {
                return (teile, null);
            }

            // A dot starts the next part. A trailing dot leaves an empty part and fails.
            if (text[i] == '.')
            {
                i++;
                continue;
            }

            // Anything else must be an opening parenthesis, with the whole text ending in a
            // closing one; the text between them is returned as the arguments. For example,
            // s.f(integer, text) gives [s, f] and "integer, text". A space before the parenthesis
            // fails.
            return text[i] == '(' && text[^1] == ')'
                ? (teile, text[(i + 1)..^1])
                : null;
        }
    }

    /// <summary>
    /// Sammelt die Anweisungen nach Phasen (Anlegen, Einschränkend,
    /// Erweiternd) und die Hinweise; ein Kennwort erscheint in der Anzeige
    /// nur als Platzhalter.
    /// </summary>
    internal sealed class Skriptbau
    {
        /// <summary>
        /// Only decides whether Ergebnis adds the WellavikSQL comment hint.
        /// </summary>
        private readonly bool _wellavikSql;
        /// <summary>
        /// Each step keeps its phase, its display text and its executed text. The two texts differ
        /// only for steps added through Geheim.
        /// </summary>
        private readonly List<(Skriptphase Phase, string Anzeige, string Ausfuehrung)> _schritte = [];
        private readonly List<string> _hinweise = [];
        /// <summary>
        /// Set once any Geheim step is added. Ergebnis then returns the executed text as well and
        /// adds the password hint.
        /// </summary>
        private bool _geheim;

        public Skriptbau(bool wellavikSql = false)
        {
            _wellavikSql = wellavikSql;
        }

        /// <summary>
        /// When this is set and the script is not empty, Ergebnis adds a hint to run the script in
        /// this database.
        /// </summary>
        internal string? Datenbank { get; set; }

        /// <summary>
        /// Deduplicates by exact text, so a repeated warning appears once.
        /// </summary>
        internal void Hinweis(string text)
        {
            if (!_hinweise.Contains(text))
            {
                _hinweise.Add(text);
            }
        }

        /// <summary>
        /// The display text passes through Skripte.Sicher, which can throw. The executed text is
        /// the same statement.
        /// </summary>
        internal void Anweisung(string text, Skriptphase phase) =>
            _schritte.Add((phase, Skripte.Sicher(text, "Eine Anweisung der Sicherheit"), text));

        /// <summary>
        /// The password literal exists only in the executed text. The display text, checked by
        /// Skripte.Sicher, shows Platzhalter in its place.
        /// </summary>
        internal void Geheim(string vorher, string kennwort, string nachher, Skriptphase phase)
        {
            _geheim = true;
            var ausfuehrung = vorher + PgText.Literal(kennwort) + nachher;
            _schritte.Add((phase,
                Skripte.Sicher(vorher + Platzhalter + nachher, "Eine Anweisung der Sicherheit"),
                ausfuehrung));
        }

        internal Aenderungsskript Ergebnis()
        {
            var anzeige = new StringBuilder();
            var ausfuehrung = new StringBuilder();
            // A copy, so calling Ergebnis more than once does not make the stored hints grow.
            var hinweise = new List<string>(_hinweise);
            if (Datenbank is { } datenbank && _schritte.Count > 0)
            {
                hinweise.Add("Die Rechte auf Objekte gelten in der Datenbank \"" + PgText.Entschaerfe(datenbank) +
                    "\"; das Skript dort ausführen.");
            }

            // Output order is Anlegen, then Einschraenkend, then Erweiternd, keeping insertion
            // order within a phase. So the CREATE and ALTER ROLE options come first, and all
            // revokes precede all grants. Each statement ends with a semicolon and a newline.
            foreach (var phase in new[] { Skriptphase.Anlegen, Skriptphase.Einschraenkend, Skriptphase.Erweiternd })
            {
                foreach (var schritt in _schritte)
                {
                    if (schritt.Phase == phase)
                    {
                        anzeige.Append(schritt.Anzeige).Append(';').Append('\n');
                        ausfuehrung.Append(schritt.Ausfuehrung).Append(';').Append('\n');
                    }
                }
            }

            if (_geheim)
            {
                hinweise.Add(Hinweiskennwort);
            }

            // Keyed on the display text, which starts with REVOKE for every revoke this class
            // writes, including REVOKE GRANT OPTION.
            if (_schritte.Exists(x => x.Anzeige.StartsWith("REVOKE ", StringComparison.Ordinal)))
            {
                hinweise.Add(Hinweis01006);
            }

            if (_wellavikSql && _schritte.Count > 0)
            {
                hinweise.Add(HinweisKommentarWellavikSql);
            }

            // The executed script is passed only when a password was set and it differs from the
            // display; otherwise it is null.
            return new Aenderungsskript(anzeige.ToString(), hinweise, _geheim ? ausfuehrung.ToString() : null);
        }
    }

    /// <summary>
    /// Nichts is the default for keys missing from a Rechtezeilen map. States are only compared for
    /// equality and matched by pattern.
    /// </summary>
    private enum Zustand
    {
        Nichts = 0,
        Erteilt = 1,
        MitErteilung = 2,
    }
}
