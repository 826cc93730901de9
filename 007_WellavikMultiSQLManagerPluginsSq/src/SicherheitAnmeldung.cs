/*
 * Builds the SQL Server login dialog from the catalog views and turns the edited dialog back into
 * a T-SQL change script. ErzeugeAsync queries server roles, databases and languages. For an
 * existing login it also reads the principal row, its role memberships, its CONNECT SQL state and,
 * per reachable database, the mapped user. AnwendenAsync checks the fields against Spezifikation,
 * then emits statements through one Skriptbau, each tagged with a phase. The page and field keys
 * used in ErzeugeAsync must match Spezifikation and the Hole calls. The mapping grid stores role
 * lists as escaped text via RollenText and RollenTeile.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Wellavik.Data.Tds;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Der Dialog einer SQL-Server-Anmeldung: Eigenschaften, Serverrollen, Verbindungsoption und die Zuordnung zu
/// vorhandenen Datenbanken mit Benutzer, Standardschema und Rollen.
/// </summary>
internal static class SicherheitAnmeldung
{
    /// <summary>Der Vorsatz eines Rollenfelds; so kollidiert keine Serverrolle mit einem Seitenfeld.</summary>
    private const string VorsatzRolle = "rolle:";

    /// <summary>
    /// Upper bound on password length enforced by PruefeKennwort; 129 characters or more are
    /// rejected.
    /// </summary>
    private const int MaxKennwort = 128;

    /// <summary>Die größte Zahl an Datenbanken, die die Zuordnung liest; zugleich die Längengrenze gelesener Namen.</summary>
    internal const int MaxDatenbanken = 512;

    /// <summary>
    /// Placeholder entry in the language list meaning "no explicit DEFAULT_LANGUAGE". NeuAnlegen
    /// turns it into no option at all, while Aendern rejects it once the field was changed.
    /// </summary>
    internal const string StandardSprache = "<Standard>";
    /// <summary>
    /// Column headers of the mapping grid. Their count (4) is also the column count LiesZuordnung
    /// requests, and their order matches the row EintragAsync returns.
    /// </summary>
    internal static readonly string[] Zuordnungskopf = ["Datenbank", "Benutzer", "Standardschema", "Rollen"];

    /// <summary>
    /// Choices for a new login. NeuAnlegen compares only against "Windows"; every other result
    /// takes the SQL password path.
    /// </summary>
    private static readonly string[] Arten = ["SQL", "Windows"];
    /// <summary>
    /// Choices of the status page; only "Verweigern" leads to DENY, and in Aendern any other
    /// changed value leads to GRANT.
    /// </summary>
    private static readonly string[] Verbindungen = ["Erteilen", "Verweigern"];

#pragma warning disable CA1812
    /// <summary>
    /// One parsed grid row: Schema is null for a blank cell and Rollen holds each role once,
    /// compared case-insensitively.
    /// </summary>
    private sealed record Eintrag(string Datenbank, string Benutzer, string? Schema, List<string> Rollen);
#pragma warning restore CA1812

    /// <summary>
    /// Der Aufbau des Dialogs; Name und Art sind nur bei einer <paramref name="neu"/>en Anmeldung eingebbar.
    /// </summary>
    private static Dialoge.Spezifikation Spezifikation(bool neu) => SicherheitBerechtigungen.Erweitere(new Dialoge.Spezifikation()
        .Seite("allgemein",
        ("name", neu ? Feldart.Text : Feldart.Nurlesen),
        ("art", neu ? Feldart.Auswahl : Feldart.Nurlesen),
        // Nur SQL-Anmeldungen brauchen ein Kennwort; bei Windows-Anmeldungen entscheidet Windows über die Anmeldung.
        ("kennwort", Feldart.Kennwort),
        ("kennwort_bestaetigung", Feldart.Kennwort),
        ("muss_aendern", Feldart.Wahrheit),
        ("richtlinie", Feldart.Wahrheit),
        ("ablauf", Feldart.Wahrheit),
        ("standarddatenbank", Feldart.Auswahl),
        ("standardsprache", Feldart.Auswahl))
        .Dynamisch("serverrollen", VorsatzRolle, Feldart.Wahrheit)
        .Seite("zuordnung", ("zuordnung", Feldart.Raster))
        .Seite("status", ("verbindung", Feldart.Auswahl), ("aktiviert", Feldart.Wahrheit)));

    /// <summary>Die Namen einer Liste in ihrer Anzeigeform (Mehrfachwerte getrennt).</summary>
    internal static string RollenText(IEnumerable<string> rollen)
    {
        // Names are joined with '|', and any backslash or '|' inside a name gets a backslash
        // before it. For example, ["db_owner", "a|b"] becomes "db_owner|a\|b", and an empty
        // sequence gives "".
        var sb = new System.Text.StringBuilder();
        var erster = true;
        foreach (var rolle in rollen) {
            // The separator goes only between names, never before the first one.
            if (erster) erster = false; else sb.Append('|');
            foreach (var c in rolle) {
                if (c is '\\' or '|') sb.Append('\\');
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>Die Namen aus dem Anzeigetext; Vorgängertexte ohne Trennzeichen bleiben ein einziger Name.</summary>
    internal static List<string> RollenTeile(string? text)
    {
        // Null or "" yields no names at all, whereas a non-empty text without '|' yields exactly
        // one name.
        var teile = new List<string>();
        if (string.IsNullOrEmpty(text)) return teile;
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < text.Length; i++) {
            var c = text[i];
            // A backslash escapes only a following backslash or '|': the next character is taken
            // literally and skipped. A backslash before any other character, or at the end, stays
            // as it is. For example, "a\|b|c" gives ["a|b", "c"].
            if (c == '\\' && i + 1 < text.Length && text[i + 1] is '\\' or '|') sb.Append(text[++i]);
            else if (c == '|') { teile.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(c);
        }
        // The last segment is always added, so "a|" gives ["a", ""] and the empty name reaches
        // whoever reads the list.
        teile.Add(sb.ToString());
        return teile;
    }

    /// <summary>Liest das Ergebnis einer einspaltigen Server-Abfrage; leere Werte werden übergangen.</summary>
    private static async ValueTask<List<string>> RollenAsync(Sitzungskontext k, string abfrage, System.Threading.CancellationToken ct)
    {
        // Single-column reader shared by all name lists: it takes cell 0 of each row, bounded by
        // MaxDatenbanken, and drops null or empty values.
        var namen = new List<string>();
        foreach (var zeile in await Skripte.LiesServerAsync(k.Verbindung, abfrage, ct, Skripte.MaxText).ConfigureAwait(false)) {
            var name = Skripte.Text(Dialoge.Zelle(zeile, 0), MaxDatenbanken);
            if (name is not null && name.Length > 0) namen.Add(name);
        }
        return namen;
    }

    /// <summary>
    /// Maps the type code of sys.server_principals to the shown kind: S is a SQL login, U a Windows
    /// user, G a Windows group; every other code, including null, becomes "Extern".
    /// </summary>
    internal static string ArtVon(string? typ) => typ switch {
        "S" => "SQL",
        "U" => "Windows",
        "G" => "Windows-Gruppe",
        _ => "Extern"
    };

    /// <summary>Die Sprachen des Servers; scheitert die Abfrage, bleibt die Liste leer.</summary>
    private static async ValueTask<List<string>> SprachenAsync(Sitzungskontext k, System.Threading.CancellationToken ct)
    {
        // Only a DbException is caught. The dialog then offers just the placeholder (new login) or
        // the login's current language added by Mit.
        try {
            return await RollenAsync(k, "SELECT l.name FROM sys.syslanguages AS l ORDER BY l.name", ct).ConfigureAwait(false);
        }
        catch (DbException) { return []; }
    }

    /// <summary>
    /// Puts a missing current value in front so it stays selectable. For example, ["a","b"] with
    /// "master" gives ["master","a","b"]; null, "" or an already listed value (ordinal) returns the
    /// list unchanged.
    /// </summary>
    private static List<string> Mit(List<string> liste, string? wert) =>
        wert is { Length: > 0 } && !liste.Contains(wert, StringComparer.Ordinal) ? [wert, .. liste] : liste;

    /// <summary>Sperrt ein Feld, das nur für SQL-Anmeldungen gilt.</summary>
    private static Dialogfeld Gesperrt(Dialogfeld feld, bool gesperrt) =>
        gesperrt ? feld with { Gesperrt = true, Grund = "Gilt nur für SQL-Anmeldungen" } : feld;

    /// <summary>
    /// Builds the dialog pages. Both branches share the role, database and language lists read
    /// here. The new branch uses fixed defaults, while the properties branch fills every field from
    /// the server.
    /// </summary>
    internal static async ValueTask<Dialogmodell> ErzeugeAsync(Sitzungskontext k, Knoten knoten, bool neu, System.Threading.CancellationToken ct)
    {
        // The public role is excluded by the query, so no switch is offered for it.
        var alleRollen = await RollenAsync(k, "SELECT p.name FROM sys.server_principals AS p WHERE p.type = 'R' AND p.name <> N'public' ORDER BY p.name", ct).ConfigureAwait(false);
        var datenbanken = await RollenAsync(k,
            "SELECT d.name FROM sys.databases AS d ORDER BY d.name", ct).ConfigureAwait(false);
        var sprachen = await SprachenAsync(k, ct).ConfigureAwait(false);
        // Both password fields are created once and reused by both branches. They differ only in
        // the last constructor argument, which is set from neu.
        var kennwort = new Dialogfeld("kennwort", "Kennwort", Feldart.Kennwort, null, null, null, null, null, neu);
        var bestaetigung = new Dialogfeld("kennwort_bestaetigung", "Kennwort bestätigen", Feldart.Kennwort, null, null, null, null, null, neu);

        // Defaults of a new login: master as default database (kept in the list by Mit), the
        // placeholder language, policy and expiration on, must-change off, connect granted and the
        // login enabled.
        if (neu) {
            var allgemein = new Dialogseite("allgemein", "Allgemein", new[] {
                Dialoge.Textfeld("name", "Name", "", pflicht: true),
                new Dialogfeld("art", "Art", Feldart.Auswahl, "SQL", "SQL", Arten),
                kennwort, bestaetigung,
                Dialoge.Schalter("muss_aendern", "Benutzer muss das Kennwort bei der nächsten Anmeldung ändern", "0"),
                Dialoge.Schalter("richtlinie", "Kennwortrichtlinie erzwingen", "1"),
                Dialoge.Schalter("ablauf", "Kennwortablauf erzwingen", "1"),
                Dialoge.Auswahl("standarddatenbank", "Standarddatenbank", "master", Mit(datenbanken, "master")),
                Dialoge.Auswahl("standardsprache", "Standardsprache", StandardSprache, [StandardSprache, .. sprachen])});
            // Switch keys are VorsatzRolle plus the role name, which is the prefix Spezifikation's
            // Dynamisch entry and SicherheitBenutzer.Wahrheiten use to find them again.
            var neuRollen = new Dialogseite("serverrollen", "Serverrollen", alleRollen.Select(r => Dialoge.Schalter(VorsatzRolle + r, r, "0")).ToArray());
            var neuZuordnung = ZuordnungSeite([]);
            var neuStatus = StatusSeite("Erteilen", aktiviert: true);
            // The security page for a new login gets no principal name.
            var neuSicherheit = await SicherheitBerechtigungen.SeiteAsync(k, server: true, null, null, ct).ConfigureAwait(false);
            return new Dialogmodell(Dialogart.Neu, "Neue Anmeldung", knoten, [allgemein, neuRollen, neuZuordnung, neuStatus, neuSicherheit]);
        }

        // The name comes from the node's object; a node without one is rejected before any query
        // runs.
        var name = knoten.Objekt?.Name;
        if (name is not { Length: > 0 })
            throw new ArgumentException($"Dem Knoten \"{knoten.Kennung}\" fehlt der Name der Anmeldung.", nameof(knoten));

        // The quoted literal is reused in every name filter below.
        var literal = TsqlText.Literal(name);
        // The LEFT JOIN keeps Windows logins, which have no sys.sql_logins row; their policy and
        // expiration cells come back null. Cells: 0 name, 1 type, 2 is_disabled, 3 default
        // database, 4 default language, 5 policy, 6 expiration.
        var stamm = await Skripte.LiesServerAsync(k.Verbindung,
            "SELECT p.name, p.type, p.is_disabled, p.default_database_name, p.default_language_name, " +
            "l.is_policy_checked, l.is_expiration_checked " +
            "FROM sys.server_principals AS p LEFT JOIN sys.sql_logins AS l ON l.principal_id = p.principal_id " +
            "WHERE p.type IN ('S', 'U', 'G', 'E', 'X') AND p.name = " + literal, ct, Skripte.MaxText).ConfigureAwait(false);
        // An empty result means no login of the listed types has this name.
        if (stamm.Count == 0) throw new InvalidOperationException($"Die Anmeldung \"{Dialoge.Kuerze(name)}\" gibt es nicht.");
        var z = stamm[0];
        // Only type "S" counts as a SQL login; it decides whether the password and policy fields
        // are locked.
        var typ = Skripte.Text(Dialoge.Zelle(z, 1), 8)?.Trim();
        var sql = typ == "S";
        var art = ArtVon(typ);
        var db = Skripte.Text(Dialoge.Zelle(z, 3), MaxDatenbanken);
        var sprache = Skripte.Text(Dialoge.Zelle(z, 4), MaxDatenbanken);
        // Membership is compared case-insensitively, so a role switch is on even if the catalog
        // spells the name differently.
        var mitglied = new HashSet<string>(await RollenAsync(k,
            "SELECT r.name FROM sys.server_role_members AS rm " +
            "JOIN sys.server_principals AS r ON r.principal_id = rm.role_principal_id " +
            "JOIN sys.server_principals AS m ON m.principal_id = rm.member_principal_id " +
            "WHERE m.name = " + literal, ct).ConfigureAwait(false), StringComparer.OrdinalIgnoreCase);
        // Reads the server-level CONNECT SQL permission rows of the login.
        var verbindung = await Skripte.LiesServerAsync(k.Verbindung,
            "SELECT p.state FROM sys.server_permissions AS p " +
            "JOIN sys.server_principals AS g ON g.principal_id = p.grantee_principal_id " +
            "WHERE g.name = " + literal + " AND p.class = 100 AND p.permission_name = N'CONNECT SQL'", ct, Skripte.MaxText).ConfigureAwait(false);
        // Any row with state "D" shows "Verweigern"; no rows or only grant rows show "Erteilen".
        var verweigert = verbindung.Exists(r => Skripte.Text(Dialoge.Zelle(r, 0), 4)?.Trim() == "D");

        // Per-database user rows; unreachable databases are skipped inside ZuordnungAsync.
        var zuordnung = await ZuordnungAsync(k, name, ct).ConfigureAwait(false);
        var eigenschaften = new Dialogseite("allgemein", "Allgemein", new[] {
            Dialoge.Lesen("name", "Name", name),
            Dialoge.Lesen("art", "Art", art),
            // Kennwort, Richtlinie und Ablauf haben nur SQL-Anmeldungen; bei Windows-Anmeldungen stehen sie gesperrt da.
            Gesperrt(kennwort, !sql),
            Gesperrt(bestaetigung, !sql),
            Gesperrt(Dialoge.Schalter("muss_aendern", "Benutzer muss das Kennwort bei der nächsten Anmeldung ändern", "0"), !sql),
            Gesperrt(Dialoge.Schalter("richtlinie", "Kennwortrichtlinie erzwingen", Dialoge.Ja(Dialoge.Zelle(z, 5)) ?? "0"), !sql),
            Gesperrt(Dialoge.Schalter("ablauf", "Kennwortablauf erzwingen", Dialoge.Ja(Dialoge.Zelle(z, 6)) ?? "0"), !sql),
            Dialoge.Auswahl("standarddatenbank", "Standarddatenbank", db, Mit(datenbanken, db)),
            Dialoge.Auswahl("standardsprache", "Standardsprache", sprache, Mit(sprachen, sprache))});
        // A switch starts at "1" exactly when the login is already a member of that role.
        var rollen = new Dialogseite("serverrollen", "Serverrollen",
            alleRollen.Select(r => Dialoge.Schalter(VorsatzRolle + r, r, mitglied.Contains(r) ? "1" : "0")).ToArray());
        var seitenZuordnung = ZuordnungSeite(zuordnung);
        // is_disabled null or 0 means enabled; any other number shows the login as disabled.
        var status = StatusSeite(verweigert ? "Verweigern" : "Erteilen", aktiviert: Skripte.Zahl(Dialoge.Zelle(z, 2)) is null or 0);
        var sicherheit = await SicherheitBerechtigungen.SeiteAsync(k, server: true, null, name, ct).ConfigureAwait(false);
        return new Dialogmodell(Dialogart.Eigenschaften, $"Anmeldungseigenschaften – {name}", knoten, [eigenschaften, rollen, seitenZuordnung, status, sicherheit]);
    }

    /// <summary>
    /// The serialized grid text is passed in both value positions together with the rows, so a
    /// later RasterGeaendert check has the loaded state to compare with.
    /// </summary>
    private static Dialogseite ZuordnungSeite(List<IReadOnlyList<string>> zeilen)
    {
        var text = Dialogfeld.RasterText(zeilen);
        return new Dialogseite("zuordnung", "Benutzerzuordnung",
            [new Dialogfeld("zuordnung", "Zuordnung zu Datenbanken", Feldart.Raster, text, text, null, null, null, false, false, null, Zuordnungskopf, zeilen)]);
    }

    /// <summary>
    /// Status page with the connect choice and the enabled switch; the connect value is passed in
    /// both value positions.
    /// </summary>
    private static Dialogseite StatusSeite(string verbindung, bool aktiviert) => new("status", "Status", new[] {
        new Dialogfeld("verbindung", "Berechtigung zum Herstellen einer Verbindung mit der Datenbank-Engine",
            Feldart.Auswahl, verbindung, verbindung, Verbindungen),
        Dialoge.Schalter("aktiviert", "Anmeldung aktiviert", aktiviert ? "1" : "0")});

    /// <summary>
    /// Die Zuordnung der Anmeldung: je erreichbarer Datenbank Benutzer, Standardschema und Rollen.
    /// </summary>
    private static async ValueTask<List<IReadOnlyList<string>>> ZuordnungAsync(Sitzungskontext k, string anmeldung, System.Threading.CancellationToken ct)
    {
        // The sid subquery is plain SQL text, so every per-database query resolves the login's sid
        // on the server instead of in the client.
        var ergebnis = new List<IReadOnlyList<string>>();
        var sid = "(SELECT l.sid FROM sys.server_principals AS l WHERE l.name = " + TsqlText.Literal(anmeldung) + ")";
        // Nur Datenbanken online und mit Zugriff; HAS_DBACCESS als Vorauswahl, damit die Ergebnisgrenze
        // erreichbare Datenbanken trifft.
        var db = (await Skripte.LiesServerAsync(k.Verbindung,
            "SELECT TOP (" + MaxDatenbanken.ToString(CultureInfo.InvariantCulture) + ") d.name FROM sys.databases AS d " +
            "WHERE ISNULL(d.state, 0) = 0 AND ISNULL(HAS_DBACCESS(d.name), 1) = 1 ORDER BY d.name", ct, Skripte.MaxText).ConfigureAwait(false))
            .Select(z => Skripte.Text(Dialoge.Zelle(z, 0), MaxDatenbanken))
            .Where(n => n is { Length: > 0 }).Cast<string>().ToList();
        // Databases are queried one at a time. One that throws InvalidOperationException, or a
        // DbException that DatenbankFort accepts, is skipped; any other exception ends the whole
        // read.
        foreach (var datenbank in db) {
            try {
                var eintrag = await EintragAsync(k, datenbank, sid, ct).ConfigureAwait(false);
                if (eintrag is not null) ergebnis.Add(eintrag);
            }
            catch (InvalidOperationException) { continue; }
            // Die Datenbank ist nicht lesbar oder nicht erreichbar: sie wird übergangen.
            catch (DbException e) when (DatenbankFort(e)) { ct.ThrowIfCancellationRequested(); }
        }
        // Rows come in database name order, as the listing query sorted them.
        return ergebnis;
    }

    /// <summary>Meldet der Server, dass die Datenbank nicht erreichbar oder nicht lesbar ist?</summary>
    internal static bool DatenbankFort(DbException e) => e is TdsException serverfehler && Enumerable.Range(0, serverfehler.Errors.Count)
        .Select(i => serverfehler.Errors[i].Number).Any(nummer => nummer is 208 or 911 or 916 or 924 or 942 or 952 or 4060);

    /// <summary>
    /// Finds the database principal whose sid equals the login's. It returns null when there is
    /// none or its name is empty; otherwise it returns [database, user, schema, roles text] in
    /// Zuordnungskopf order.
    /// </summary>
    private static async ValueTask<IReadOnlyList<string>?> EintragAsync(Sitzungskontext k, string db, string sid, System.Threading.CancellationToken ct)
    {
        // The bracketed database name builds the three-part catalog names of both queries.
        var q = TsqlText.Klammer(db);
        var zeilen = await Skripte.LiesAsync(k.Verbindung, db,
            "SELECT p.name, p.default_schema_name FROM " + q + ".sys.database_principals AS p " +
            "WHERE p.type IN ('S', 'U', 'G', 'E', 'X') AND p.sid = " + sid, ct, Skripte.MaxText).ConfigureAwait(false);
        // No matching principal means the login has no user in this database, so no grid row.
        if (zeilen.Count == 0) return null;
        var name = Skripte.Text(Dialoge.Zelle(zeilen[0], 0), MaxDatenbanken);
        if (name is not { Length: > 0 }) return null;
        // A null schema becomes "", and LiesZuordnung turns a blank cell back into null.
        var schema = Skripte.Text(Dialoge.Zelle(zeilen[0], 1), MaxDatenbanken) ?? string.Empty;
        var rollen = new List<string>();
        foreach (var zeile in await Skripte.LiesAsync(k.Verbindung, db,
            "SELECT r.name FROM " + q + ".sys.database_role_members AS rm JOIN " + q + ".sys.database_principals AS r ON r.principal_id = rm.role_principal_id " +
            "JOIN " + q + ".sys.database_principals AS m ON m.principal_id = rm.member_principal_id " +
            "WHERE m.name = " + TsqlText.Literal(name) + " ORDER BY r.name", ct, Skripte.MaxText).ConfigureAwait(false)) {
            // Empty role names are dropped before RollenText joins the list.
            var rolle = Skripte.Text(Dialoge.Zelle(zeile, 0), MaxDatenbanken);
            if (rolle is { Length: > 0 }) rollen.Add(rolle);
        }
        return [db, name, schema, RollenText(rollen)];
    }

    /// <summary>
    /// Reads the grid as entered (ursprung false) or as loaded (ursprung true). Every name passes
    /// Sicherheit.PruefeName, blank schemas become null, and repeated roles in a row are kept once.
    /// For example, "db_datareader|DB_DATAREADER" gives one role.
    /// </summary>
    private static List<Eintrag> LiesZuordnung(Dialogfeld feld, bool ursprung)
    {
        var ergebnis = new List<Eintrag>();
        var benutzt = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var zeile in Sicherheit.Zeilen(feld, Zuordnungskopf.Length, ursprung)) {
            var db = Sicherheit.PruefeName("zuordnung", zeile[0]);
            var benutzer = Sicherheit.PruefeName("zuordnung", zeile[1]);
            var schema = string.IsNullOrWhiteSpace(zeile[2]) ? null : Sicherheit.PruefeName("zuordnung", zeile[2]);
            var rollen = new List<string>();
            var gesehen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var teil in RollenTeile(zeile[3])) {
                var rolle = Sicherheit.PruefeName("zuordnung", teil);
                if (gesehen.Add(rolle)) rollen.Add(rolle);
            }
            // One user per database: a second row naming the same database (case-insensitive)
            // fails the field after the row is parsed.
            if (!benutzt.Add(db)) throw Dialoge.Feldfehler("zuordnung", $"nennt die Datenbank \"{Dialoge.Kuerze(db)}\" mehrfach (ein Benutzer je Datenbank).");
            ergebnis.Add(new Eintrag(db, benutzer, schema, rollen));
        }
        return ergebnis;
    }

    private static void PruefeKennwort(string kennwort)
    {
        // Both a length above MaxKennwort and any NUL character are rejected with the same
        // message.
        if (kennwort.Length > MaxKennwort || kennwort.Contains('\0'))
            throw Dialoge.Feldfehler("kennwort", $"darf höchstens {MaxKennwort.ToString(CultureInfo.InvariantCulture)} Zeichen haben und kein NUL-Zeichen enthalten.");
    }

    /// <summary>
    /// Returns null when no password was entered and none is required. It fails if the password is
    /// required but empty, if only the confirmation is filled, or if the two differ (ordinal, so
    /// case counts).
    /// </summary>
    private static string? Kennwortpaar(Dialoge.Felder felder, bool pflicht)
    {
        var kennwort = felder.Hole("allgemein", "kennwort")?.Wert;
        var bestaetigung = felder.Hole("allgemein", "kennwort_bestaetigung")?.Wert;
        if (string.IsNullOrEmpty(kennwort)) {
            if (pflicht) throw Dialoge.Feldfehler("kennwort", "braucht ein Kennwort.");
            if (!string.IsNullOrEmpty(bestaetigung)) throw Dialoge.Feldfehler("kennwort", "fehlt: die Bestätigung allein genügt nicht.");
            return null;
        }
        // Length and NUL check only run when a password is present.
        PruefeKennwort(kennwort);
        if (!string.Equals(kennwort, bestaetigung, StringComparison.Ordinal))
            throw Dialoge.Feldfehler("kennwort_bestaetigung", "stimmt nicht mit dem Kennwort überein.");
        return kennwort;
    }

    /// <summary>
    /// A field that is absent from the page yields the default.
    /// </summary>
    private static bool Wahr(Dialoge.Felder felder, string feld, bool vorgabe)
    {
        var f = felder.Hole("allgemein", feld);
        return f is null ? vorgabe : Dialoge.Wahrheit(f);
    }

    /// <summary>
    /// Runs synchronously and returns a completed ValueTask. Checking against Spezifikation(neu)
    /// makes name and kind editable only for a new login.
    /// </summary>
    internal static ValueTask<Aenderungsskript> AnwendenAsync(Sitzungskontext k, Dialogmodell m, Knoten? bezug, bool neu, System.Threading.CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var felder = Dialoge.Pruefe(m, Spezifikation(neu));
        var name = Sicherheit.Namensfeld(felder, bezug, neu);
        var login = TsqlText.Klammer(name);
        var b = new Sicherheit.Skriptbau();
        // The builder starts at server level; later InDatenbank calls switch it to individual
        // databases.
        b.AufServerebene();
        var rollen = SicherheitBenutzer.Wahrheiten(felder, "serverrollen", VorsatzRolle);
        var zuordnung = felder.Hole("zuordnung", "zuordnung");
        var verbindung = felder.Hole("status", "verbindung");
        var aktiviert = felder.Hole("status", "aktiviert");

        // New login: the CREATE comes first, then deny or disable, role additions, permissions and
        // one user per grid row, each statement tagged with its phase.
        if (neu) {
            NeuAnlegen(felder, b, name, login);
            // Only the refusal emits a statement; with "Erteilen" nothing is added.
            if (verbindung is not null && Dialoge.AusListe(verbindung, Verbindungen) == "Verweigern")
                b.Anweisung("DENY CONNECT SQL TO " + login, Skriptphase.Einschraenkend);
            if (aktiviert is not null && !Dialoge.Wahrheit(aktiviert)) b.Anweisung("ALTER LOGIN " + login + " DISABLE", Skriptphase.Einschraenkend);
            foreach (var (rolle, aktiv, _) in rollen)
                if (aktiv) b.Anweisung("ALTER SERVER ROLE " + TsqlText.Klammer(rolle) + " ADD MEMBER " + login, Skriptphase.Erweiternd);
            SicherheitBerechtigungen.Anweisungen(k, felder, server: true, null, name, b);
            // For a new login every grid row becomes a CREATE USER; LiesZuordnung runs only on the
            // entered state.
            if (zuordnung is not null)
                foreach (var e in LiesZuordnung(zuordnung, ursprung: false)) NeuerBenutzer(b, e, login);
        }
        else {
            // Existing login: only fields marked as changed produce statements.
            Aendern(felder, b, name, login, rollen);
            SicherheitBerechtigungen.Anweisungen(k, felder, server: true, null, name, b);
            // The mapping is compared only when the grid differs from its loaded text.
            if (zuordnung is not null && Sicherheit.RasterGeaendert(zuordnung)) ZuordnungAendern(zuordnung, b, login);
        }
        return ValueTask.FromResult(b.Ergebnis());
    }

    private static void NeuAnlegen(Dialoge.Felder felder, Sicherheit.Skriptbau b, string name, string login)
    {
        // A missing kind field is treated as SQL.
        var art = felder.Hole("allgemein", "art") is { } a ? Dialoge.AusListe(a, Arten) : "SQL";
        var standarddb = Sicherheit.NameOderNull("standarddatenbank", felder.Hole("allgemein", "standarddatenbank"));
        // The placeholder leads to no DEFAULT_LANGUAGE option; any other value must pass
        // NameOderNull.
        var sprache = felder.Hole("allgemein", "standardsprache") is { } sp && sp.Wert == StandardSprache ? null
            : Sicherheit.NameOderNull("standardsprache", felder.Hole("allgemein", "standardsprache"));
        var optionen = new List<string>(4);
        if (standarddb is not null) optionen.Add("DEFAULT_DATABASE = " + TsqlText.Klammer(standarddb));
        if (sprache is not null) optionen.Add("DEFAULT_LANGUAGE = " + TsqlText.Klammer(sprache));
        // A Windows login rejects a password, a confirmation and must-change; the policy and
        // expiration switches are not read on this path.
        if (art == "Windows") {
            if (!string.IsNullOrEmpty(felder.Hole("allgemein", "kennwort")?.Wert))
                throw Dialoge.Feldfehler("kennwort", "gilt nur für SQL-Anmeldungen.");
            if (!string.IsNullOrEmpty(felder.Hole("allgemein", "kennwort_bestaetigung")?.Wert))
                throw Dialoge.Feldfehler("kennwort_bestaetigung", "gilt nur für SQL-Anmeldungen.");
            if (Wahr(felder, "muss_aendern", false)) throw Dialoge.Feldfehler("muss_aendern", "gilt nur für SQL-Anmeldungen.");
            b.Anweisung("CREATE LOGIN " + login + " FROM WINDOWS" + (optionen.Count == 0 ? string.Empty : " WITH " + string.Join(", ", optionen)), Skriptphase.Anlegen);
            return;
        }
        // With pflicht true, Kennwortpaar either returns a password or throws, hence the
        // null-forgiving operator.
        var kennwort = Kennwortpaar(felder, pflicht: true)!;
        var richtlinie = Wahr(felder, "richtlinie", true);
        var ablauf = Wahr(felder, "ablauf", true);
        var aendern = Wahr(felder, "muss_aendern", false);
        // Expiration needs policy, and must-change needs both. With the defaults (policy on,
        // expiration on, must-change off) both checks pass; policy off with expiration on fails on
        // "ablauf".
        if (ablauf && !richtlinie) throw Dialoge.Feldfehler("ablauf", "verlangt die Kennwortrichtlinie (ohne Richtlinie gibt es keinen Ablauf).");
        if (aendern && !(richtlinie && ablauf))
            throw Dialoge.Feldfehler("muss_aendern", "verlangt Richtlinie und Ablauf.");
        optionen.Add("CHECK_EXPIRATION = " + (ablauf ? "ON" : "OFF"));
        optionen.Add("CHECK_POLICY = " + (richtlinie ? "ON" : "OFF"));
        // The password goes to Geheim separately from the surrounding text. The statement reads
        // CREATE LOGIN [name] WITH PASSWORD = <secret>, then optionally MUST_CHANGE, then the
        // default database and language options, then CHECK_EXPIRATION and CHECK_POLICY.
        b.Geheim("CREATE LOGIN " + login + " WITH PASSWORD = ", kennwort, (aendern ? " MUST_CHANGE" : string.Empty) + ", " + string.Join(", ", optionen), Skriptphase.Anlegen);
    }

    /// <summary>
    /// Switches the builder to the row's database, creates the user for the login and adds it to
    /// each listed role.
    /// </summary>
    private static void NeuerBenutzer(Sicherheit.Skriptbau b, Eintrag e, string login)
    {
        b.InDatenbank(e.Datenbank);
        var benutzer = TsqlText.Klammer(e.Benutzer);
        b.Anweisung("CREATE USER " + benutzer + " FOR LOGIN " + login + (e.Schema is null ? string.Empty : " WITH DEFAULT_SCHEMA = " + TsqlText.Klammer(e.Schema)), Skriptphase.Anlegen);
        foreach (var rolle in e.Rollen) b.Anweisung("ALTER ROLE " + TsqlText.Klammer(rolle) + " ADD MEMBER " + benutzer, Skriptphase.Erweiternd);
    }

    private static void Aendern(Dialoge.Felder felder, Sicherheit.Skriptbau b, string name, string login, List<(string Rolle, bool Aktiv, bool Geaendert)> rollen)
    {
        Dialogfeld? Hole(string kennung) => felder.Hole("allgemein", kennung);
        // In the properties dialog the kind field holds ArtVon's text, so only "SQL" (or no field)
        // counts as a SQL login.
        var sql = Hole("art")?.Wert is null or "SQL";
        var richtlinie = Hole("richtlinie");
        var ablauf = Hole("ablauf");
        var rl = richtlinie is not null && Dialoge.Wahrheit(richtlinie);
        var ab = ablauf is not null && Dialoge.Wahrheit(ablauf);
        var richtlinieGeaendert = richtlinie?.Geaendert == true;
        var ablaufGeaendert = ablauf?.Geaendert == true;
        // Policy or expiration changes on a non-SQL login are refused, naming the policy field
        // first if both changed.
        if (!sql && (richtlinieGeaendert || ablaufGeaendert))
            throw Dialoge.Feldfehler(richtlinieGeaendert ? "richtlinie" : "ablauf", "gilt nur für SQL-Anmeldungen.");
        // The combination is checked only when one of the two switches changed.
        if ((richtlinieGeaendert || ablaufGeaendert) && ab && !rl)
            throw Dialoge.Feldfehler("ablauf", "verlangt die Kennwortrichtlinie (ohne Richtlinie gibt es keinen Ablauf).");
        // Expiration OFF is issued before the policy statement and expiration ON after it. No step
        // therefore has expiration on while policy is off, the combination rejected just above.
        // For example, turning both off gives expiration OFF, then policy OFF.
        if (ablaufGeaendert && !ab) b.Anweisung("ALTER LOGIN " + login + " WITH CHECK_EXPIRATION = OFF", Skriptphase.Anlegen);
        if (richtlinieGeaendert) b.Anweisung("ALTER LOGIN " + login + " WITH CHECK_POLICY = " + (rl ? "ON" : "OFF"), Skriptphase.Anlegen);
        if (ablaufGeaendert && ab) b.Anweisung("ALTER LOGIN " + login + " WITH CHECK_EXPIRATION = ON", Skriptphase.Anlegen);

        // Must-change uses the current policy and expiration values, changed or not, and without a
        // new password it is refused.
        var aendern = Wahr(felder, "muss_aendern", false);
        var kennwort = Kennwortpaar(felder, pflicht: false);
        if (kennwort is not null) {
            if (!sql) throw Dialoge.Feldfehler("kennwort", "gilt nur für SQL-Anmeldungen.");
            if (aendern && !(rl && ab))
                throw Dialoge.Feldfehler("muss_aendern", "verlangt Richtlinie und Ablauf.");
            b.Geheim("ALTER LOGIN " + login + " WITH PASSWORD = ", kennwort, aendern ? " MUST_CHANGE" : string.Empty, Skriptphase.Anlegen);
        }
        else if (aendern) throw Dialoge.Feldfehler("muss_aendern", "braucht ein neues Kennwort.");
        // A changed default database must name one; clearing it is an error.
        var db = Hole("standarddatenbank");
        if (db is not null && db.Geaendert) {
            var neu = Sicherheit.NameOderNull("standarddatenbank", db) ?? throw Dialoge.Feldfehler("standarddatenbank", "braucht den Namen einer Datenbank.");
            b.Anweisung("ALTER LOGIN " + login + " WITH DEFAULT_DATABASE = " + TsqlText.Klammer(neu), Skriptphase.Anlegen);
        }
        var sp = Hole("standardsprache");
        // A changed language cannot return to the placeholder, since that yields null and throws.
        if (sp is not null && sp.Geaendert) {
            var neu = (sp.Wert == StandardSprache ? null : Sicherheit.NameOderNull("standardsprache", sp))
                ?? throw Dialoge.Feldfehler("standardsprache", "braucht den Namen einer Sprache.");
            b.Anweisung("ALTER LOGIN " + login + " WITH DEFAULT_LANGUAGE = " + TsqlText.Klammer(neu), Skriptphase.Anlegen);
        }
        // Role removals are tagged Einschraenkend and additions Erweiternd, in two separate loops
        // over the same changed switches.
        foreach (var (rolle, aktiver, geaendert) in rollen)
            if (geaendert && !aktiver) b.Anweisung("ALTER SERVER ROLE " + TsqlText.Klammer(rolle) + " DROP MEMBER " + login, Skriptphase.Einschraenkend);
        // Connect is touched only when the choice changed: DENY for "Verweigern", GRANT otherwise.
        var verbindung = felder.Hole("status", "verbindung") is { Geaendert: true } vb ? vb : null;
        var verweigert = verbindung is not null && Dialoge.AusListe(verbindung, Verbindungen) == "Verweigern";
        if (verbindung is not null && verweigert) b.Anweisung("DENY CONNECT SQL TO " + login, Skriptphase.Einschraenkend);
        // Enable or disable is emitted only when the switch changed.
        var aktiviert = felder.Hole("status", "aktiviert") is { Geaendert: true } ak ? ak : null;
        var aktiv = aktiviert is not null && Dialoge.Wahrheit(aktiviert);
        if (aktiviert is not null && !aktiv) b.Anweisung("ALTER LOGIN " + login + " DISABLE", Skriptphase.Einschraenkend);
        foreach (var (rolle, aktiver, geaendert) in rollen)
            if (geaendert && aktiver) b.Anweisung("ALTER SERVER ROLE " + TsqlText.Klammer(rolle) + " ADD MEMBER " + login, Skriptphase.Erweiternd);
        if (verbindung is not null && !verweigert) b.Anweisung("GRANT CONNECT SQL TO " + login, Skriptphase.Erweiternd);
        if (aktiviert is not null && aktiv) b.Anweisung("ALTER LOGIN " + login + " ENABLE", Skriptphase.Erweiternd);
    }

    /// <summary>
    /// Diffs the grid as entered against the grid as loaded, keyed by database name,
    /// case-insensitive. A new database gets NeuerBenutzer, a kept one gets rename, schema and role
    /// changes, and a removed one gets DROP USER.
    /// </summary>
    private static void ZuordnungAendern(Dialogfeld feld, Sicherheit.Skriptbau b, string login)
    {
        var neu = LiesZuordnung(feld, ursprung: false);
        var bisher = LiesZuordnung(feld, ursprung: true).ToDictionary(e => e.Datenbank, StringComparer.OrdinalIgnoreCase);
        var vorhanden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in neu) {
            vorhanden.Add(e.Datenbank);
            // A database absent from the loaded grid gets a full new user.
            if (!bisher.TryGetValue(e.Datenbank, out var frueher)) { NeuerBenutzer(b, e, login); continue; }
            var benutzer = e.Benutzer;
            // The name comparison is ordinal, so a change in case alone counts as a rename.
            var umbenannt = !string.Equals(frueher.Benutzer, e.Benutzer, StringComparison.Ordinal);
            var schemaGeaendert = !string.Equals(frueher.Schema, e.Schema, StringComparison.Ordinal);
            // Role differences are case-insensitive, unlike the user name.
            var dazu = e.Rollen.Where(r => !frueher.Rollen.Contains(r, StringComparer.OrdinalIgnoreCase)).ToList();
            var weg = frueher.Rollen.Where(r => !e.Rollen.Contains(r, StringComparer.OrdinalIgnoreCase)).ToList();
            // Unchanged rows produce no InDatenbank switch and no statements.
            if (!umbenannt && !schemaGeaendert && dazu.Count == 0 && weg.Count == 0) continue;
            // Clearing the schema cell is refused because ALTER USER cannot set DEFAULT_SCHEMA to
            // NULL.
            if (schemaGeaendert && e.Schema is null)
                throw Dialoge.Feldfehler("zuordnung", $"braucht für den Benutzer \"{Dialoge.Kuerze(benutzer)}\" ein Standardschema (dbo setzt es zurück); SQL Server kennt kein DEFAULT_SCHEMA = NULL.");
            b.InDatenbank(e.Datenbank);
            var konto = TsqlText.Klammer(benutzer);
            // The statements after the rename address the user by its new name, so the rename is
            // added first.
            if (umbenannt) b.Anweisung("ALTER USER " + TsqlText.Klammer(frueher.Benutzer) + " WITH NAME = " + konto, Skriptphase.Anlegen);
            if (schemaGeaendert) b.Anweisung("ALTER USER " + konto + " WITH DEFAULT_SCHEMA = " + TsqlText.Klammer(e.Schema!), Skriptphase.Anlegen);
            foreach (var rolle in weg) b.Anweisung("ALTER ROLE " + TsqlText.Klammer(rolle) + " DROP MEMBER " + konto, Skriptphase.Einschraenkend);
            foreach (var rolle in dazu) b.Anweisung("ALTER ROLE " + TsqlText.Klammer(rolle) + " ADD MEMBER " + konto, Skriptphase.Erweiternd);
        }
        // Every loaded database missing from the entered grid loses its user.
        foreach (var (datenbank, frueher) in bisher)
            if (!vorhanden.Contains(datenbank)) {
                // Each drop switches the builder to the database the loaded row came from.
                b.InDatenbank(datenbank);
                b.Anweisung("DROP USER " + TsqlText.Klammer(frueher.Benutzer), Skriptphase.Einschraenkend);
                // Der Benutzer wird gelöscht; besitzt er Schemas oder Objekte, scheitert das am Server.
                b.Hinweise.Add($"Der Benutzer {TsqlText.Klammer(frueher.Benutzer)} wird in der Datenbank {TsqlText.Klammer(datenbank)} gelöscht; besitzt er Schemas oder Objekte, scheitert das.");
            }
    }
}
