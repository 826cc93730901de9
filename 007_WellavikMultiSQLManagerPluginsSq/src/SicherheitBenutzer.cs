/*
 * Builds the dialog for a SQL Server database user and turns the edited dialog back into a T-SQL
 * change script. ErzeugeAsync reads every candidate schema and role of the database. For an
 * existing user it also reads the principal row, the schemas the user owns and its role
 * memberships. It lays these out as a general page, two pages of boolean switches whose ids carry
 * the prefixes, and a permissions page. AnwendenAsync checks the returned fields against the same
 * Spezifikation, reads the switches back through Wahrheiten and emits CREATE USER or ALTER
 * statements into a Skriptbau, each with a phase, before appending the permission statements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer
{
    /// <summary>
    /// Die Seitenbausteine für einen Benutzer. Ein Benutzer trägt zwei Sammlungen – die Schemas, die er
    /// besitzt, und die Rollen, deren Mitglied er ist. Sie laufen auf eigenen Seiten („schemas“ und „rollen“)
    /// als Wahrheitswerte „besitz:&lt;Name&gt;“ und „rolle:&lt;Name&gt;“.
    ///
    /// Keinen Dialog gibt es für die Benutzer von Zertifikaten und Schlüsseln („C“ und „K“); ein sprechender
    /// Fehler weist darauf hin.
    /// </summary>
    internal static class SicherheitBenutzer
    {
        /// <summary>
        /// AnwendenAsync compares the chosen "art" value with these two strings by plain equality
        /// to decide between FOR LOGIN and WITHOUT LOGIN.
        /// </summary>
        internal const string MitAnmeldung = "Mit Anmeldung";
        internal const string OhneAnmeldung = "Ohne Anmeldung";

        /// <summary>
        /// These are the allowed choices of the "art" list, used both when building the field and
        /// by Dialoge.AusListe when reading it back.
        /// </summary>
        private static readonly string[] Arten = { MitAnmeldung, OhneAnmeldung };
        /// <summary>
        /// IndexOf compares case-sensitively, so only these exact spellings lock the login and
        /// default-schema fields in ErzeugeAsync.
        /// </summary>
        private static readonly string[] Besondere = { "dbo", "guest", "INFORMATION_SCHEMA", "sys" };

        /// <summary>
        /// Both the page builder and Wahrheiten use these constants, so a switch id
        /// "rolle:db_owner" maps back to the role name "db_owner".
        /// </summary>
        private const string VorsatzSchema = "besitz:";
        private const string VorsatzRolle = "rolle:";

        /// <summary>Die Eigenschaftenseite („allgemein“) wie die Sonderseiten mit Berechtigungen.</summary>
        private static Dialoge.Spezifikation Spezifikation(bool neu) =>
            SicherheitBerechtigungen.Erweitere(new Dialoge.Spezifikation()
                .Seite("allgemein",
                    ("name", neu ? Feldart.Text : Feldart.Nurlesen),
                    ("art", neu ? Feldart.Auswahl : Feldart.Nurlesen),
                    ("anmeldung", Feldart.Text),
                    ("standardschema", Feldart.Text))
                .Dynamisch("schemas", VorsatzSchema, Feldart.Wahrheit)
                .Dynamisch("rollen", VorsatzRolle, Feldart.Wahrheit));

        /// <summary>Namen aus einer einspaltigen Abfrage, ohne Leerwerte.</summary>
        private static async ValueTask<List<string>> NamenAsync(Sitzungskontext k, string db,
            string abfrage, CancellationToken ct)
        {
            List<string> namen = new();
            foreach (var zeile in await Skripte.LiesAsync(k.Verbindung, db, abfrage, ct).ConfigureAwait(false))
            {
                // Each cell is read as text limited by 512, and null or empty results are skipped;
                // the list keeps the query's ORDER BY order.
                var name = Skripte.Text(Dialoge.Zelle(zeile, 0), 512);
                if (name is { Length: > 0 })
                    namen.Add(name);
            }
            return namen;
        }

        /// <summary>
        /// Die Schemas der Datenbank ohne sys und INFORMATION_SCHEMA und ohne die Schemas, die einer fest
        /// eingebauten Datenbankrolle gehören.
        /// </summary>
        private static string SchemaAbfrage(string db) =>
            "SELECT s.name FROM " + TsqlText.Klammer(db) + ".sys.schemas AS s" +
            " JOIN " + TsqlText.Klammer(db) + ".sys.database_principals AS o ON o.principal_id = s.principal_id" +
            " WHERE s.name NOT IN (N'sys', N'INFORMATION_SCHEMA') AND o.is_fixed_role = 0 ORDER BY s.name";

        /// <summary>Die Rollen der Datenbank außer public.</summary>
        private static string RollenAbfrage(string db) =>
            "SELECT r.name FROM " + TsqlText.Klammer(db) + ".sys.database_principals AS r" +
            " WHERE r.type = 'R' AND r.name <> N'public' ORDER BY r.name";

        internal static async ValueTask<Dialogmodell> ErzeugeAsync(Sitzungskontext k, Knoten knoten, bool neu, CancellationToken ct)
        {
            string db = Sicherheit.Datenbank(knoten);
            string klammer = TsqlText.Klammer(db);
            // Both lists are loaded for either branch because the switch pages show every
            // candidate schema and role, not only the user's own.
            var schemas = await NamenAsync(k, db, SchemaAbfrage(db), ct).ConfigureAwait(false);
            var rollen = await NamenAsync(k, db, RollenAbfrage(db), ct).ConfigureAwait(false);

            if (neu)
            {
                Dialogseite neuAllgemein = new("allgemein", "Allgemein", new[]
                {
                    Dialoge.Textfeld("name", "Name", null, true),
                    new Dialogfeld("art", "Art", Feldart.Auswahl, MitAnmeldung, MitAnmeldung, Arten),
                    Dialoge.Textfeld("anmeldung", "Anmeldung", ""),
                    Dialoge.Textfeld("standardschema", "Standardschema", "dbo"),
                });
                Dialogseite neuBesessen = new("schemas", "Besessene Schemas",
                    [.. schemas.Select(s => Dialoge.Schalter(VorsatzSchema + s, s, "0"))]);
                Dialogseite neuRollen = new("rollen", "Mitglied von",
                    [.. rollen.Select(r => Dialoge.Schalter(VorsatzRolle + r, r, "0"))]);
                // There is no principal name yet, so the permissions page is built with null
                // instead of a user name.
                Dialogseite neuSicherheit = await SicherheitBerechtigungen.SeiteAsync(k, false, db, null, ct).ConfigureAwait(false);
                return new Dialogmodell(Dialogart.Neu, "Neuer Benutzer", knoten, new[] { neuAllgemein, neuBesessen, neuRollen, neuSicherheit });
            }

            // ArgumentException is thrown when the node has no object or an empty name.
            string name = knoten.Objekt?.Name is { Length: > 0 } n
                ? n
                : throw new System.ArgumentException("Dem Knoten \"" + knoten.Kennung + "\" fehlt der Name des Benutzers.", nameof(knoten));
            // The login is found by matching the user's sid against the server principals, and TOP
            // (1) keeps that subquery scalar. The type filter means a role with the same name
            // returns no row and so hits the not-found error below.
            var zeilen = await Skripte.LiesAsync(k.Verbindung, db,
                "SELECT p.name, p.type, p.authentication_type, p.default_schema_name," +
                " (SELECT TOP (1) l.name FROM sys.server_principals AS l WHERE l.sid = p.sid)" +
                " FROM " + klammer + ".sys.database_principals AS p" +
                " WHERE p.type IN ('S', 'U', 'G', 'E', 'X', 'C', 'K') AND p.name = " + TsqlText.Literal(name),
                ct).ConfigureAwait(false);
            if (zeilen.Count == 0)
                throw new InvalidOperationException("Den Benutzer \"" + Dialoge.Kuerze(name) + "\" gibt es in der Datenbank \"" +
                    Dialoge.Kuerze(db) + "\" nicht.");
            // The type code is trimmed before the comparison so surrounding spaces cannot defeat
            // the "C" or "K" match.
            string? art = Skripte.Text(Dialoge.Zelle(zeilen[0], 1), 8)?.Trim();
            if (art is "C" or "K")
                throw new NotSupportedException("Der Benutzer \"" + Dialoge.Kuerze(name) +
                    "\" gehört zu einem Zertifikat oder Schlüssel; für ihn gibt es noch keinen Dialog.");
            // An authentication_type of 0 marks the user as having no login; in that case the
            // login column is ignored and the field starts as null.
            bool ohneAnmeldung = Skripte.Zahl(Dialoge.Zelle(zeilen[0], 2)) == 0;
            string? schemaAlt = Skripte.Text(Dialoge.Zelle(zeilen[0], 3), 512);
            string? anmeldungAlt = ohneAnmeldung ? null : Skripte.Text(Dialoge.Zelle(zeilen[0], 4), 512);
            bool besonders = System.Array.IndexOf(Besondere, name) >= 0;

            // The sets compare case-insensitively, so the Contains checks on the switch pages
            // match names from the other queries regardless of case.
            HashSet<string> besitzt = new(System.StringComparer.OrdinalIgnoreCase);
            foreach (string s in await NamenAsync(k, db, "SELECT s.name FROM " + klammer + ".sys.schemas AS s" +
                        " JOIN " + klammer + ".sys.database_principals AS o ON o.principal_id = s.principal_id" +
                        " WHERE o.name = " + TsqlText.Literal(name), ct).ConfigureAwait(false))
                besitzt.Add(s);
            HashSet<string> mitglied = new(System.StringComparer.OrdinalIgnoreCase);
            foreach (string r in await NamenAsync(k, db, "SELECT r.name FROM " + klammer + ".sys.database_role_members AS rm" +
                        " JOIN " + klammer + ".sys.database_principals AS r ON r.principal_id = rm.role_principal_id" +
                        " JOIN " + klammer + ".sys.database_principals AS m ON m.principal_id = rm.member_principal_id" +
                        " WHERE m.name = " + TsqlText.Literal(name), ct).ConfigureAwait(false))
                mitglied.Add(r);

            // The login field is locked for built-in users and for users without a login, and the
            // built-in reason takes precedence when both apply.
            Dialogfeld anmeldungFeld = new("anmeldung", "Anmeldung", Feldart.Text, anmeldungAlt, anmeldungAlt,
                Gesperrt: besonders || ohneAnmeldung,
                Grund: besonders ? "Dieser Benutzer gehört zur Datenbank selbst" :
                    ohneAnmeldung ? "Der Benutzer hat keine Anmeldung" : null);
            Dialogfeld schemaFeld = new("standardschema", "Standardschema", Feldart.Text, schemaAlt, schemaAlt,
                Gesperrt: besonders, Grund: besonders ? "Dieser Benutzer gehört zur Datenbank selbst" : null);
            Dialogseite allgemein = new("allgemein", "Allgemein", new[]
            {
                Dialoge.Lesen("name", "Name", name),
                Dialoge.Lesen("art", "Art", ohneAnmeldung ? OhneAnmeldung : MitAnmeldung),
                anmeldungFeld,
                schemaFeld,
            });
            // Each switch starts as "1" when the user currently owns the schema or holds the role,
            // so the Geaendert flag later reflects a toggle away from this state.
            Dialogseite besessen = new("schemas", "Besessene Schemas",
                [.. schemas.Select(s => Dialoge.Schalter(VorsatzSchema + s, s, besitzt.Contains(s) ? "1" : "0"))]);
            Dialogseite rollenSeite = new("rollen", "Mitglied von",
                [.. rollen.Select(r => Dialoge.Schalter(VorsatzRolle + r, r, mitglied.Contains(r) ? "1" : "0"))]);
            // Unlike the new-user branch, the real user name is passed here, so the permissions
            // page can show this user's existing grants.
            Dialogseite sicherheit = await SicherheitBerechtigungen.SeiteAsync(k, false, db, name, ct).ConfigureAwait(false);
            return new Dialogmodell(Dialogart.Eigenschaften, "Benutzereigenschaften – " + name, knoten,
                new[] { allgemein, besessen, rollenSeite, sicherheit });
        }

        /// <summary>
        /// Die Wahrheitswerte einer Sammelseite mit dem Namen hinter dem Vorsatz, ihrem Wert und ob sie
        /// geändert wurden.
        /// </summary>
        internal static List<(string Name, bool Wahr, bool Geaendert)> Wahrheiten(Dialoge.Felder felder, string seite, string vorsatz)
        {
            // Fields without the prefix are skipped. Each remaining name is passed to
            // Sicherheit.PruefeName, keyed by its full field id, before it is collected together
            // with its value and changed flag.
            List<(string, bool, bool)> liste = new();
            foreach (var feld in felder.Seite(seite))
                if (feld.Kennung.StartsWith(vorsatz, System.StringComparison.Ordinal))
                {
                    string name = feld.Kennung[vorsatz.Length..];
                    Sicherheit.PruefeName(feld.Kennung, name);
                    liste.Add((name, Dialoge.Wahrheit(feld), feld.Geaendert));
                }
            return liste;
        }

        internal static ValueTask<Aenderungsskript> AnwendenAsync(Sitzungskontext k, Dialogmodell m, Knoten bezug, bool neu, CancellationToken ct)
        {
            // Cancellation is checked only here; everything after is synchronous, so the result
            // comes back as a completed ValueTask.
            ct.ThrowIfCancellationRequested();
            var felder = Dialoge.Pruefe(m, Spezifikation(neu));
            string db = Sicherheit.Datenbank(bezug);
            // The bare name "alt" goes to the permission statements, while "name" is the bracketed
            // form used inside every T-SQL statement here.
            string alt = Sicherheit.Namensfeld(felder, bezug, neu);
            string name = TsqlText.Klammer(alt);
            var skript = new Sicherheit.Skriptbau();
            var besitzAlt = Wahrheiten(felder, "schemas", VorsatzSchema);
            var mitgliedAlt = Wahrheiten(felder, "rollen", VorsatzRolle);

            if (neu)
            {
                // When the "art" field is missing, the default is "Mit Anmeldung", which then
                // requires a login name.
                string art = felder.Hole("allgemein", "art") is { } a ? Dialoge.AusListe(a, Arten) : MitAnmeldung;
                string? anmeldung = Sicherheit.NameOderNull("anmeldung", felder.Hole("allgemein", "anmeldung"));
                // "Mit Anmeldung" without a login and "Ohne Anmeldung" with a login are both
                // rejected as field errors on "anmeldung".
                if (art == MitAnmeldung && anmeldung == null)
                    throw Dialoge.Feldfehler("anmeldung", "braucht den Namen einer Anmeldung (Art \"" + MitAnmeldung + "\").");
                if (art == OhneAnmeldung && anmeldung != null)
                    throw Dialoge.Feldfehler("anmeldung", "gilt nur für die Art \"" + MitAnmeldung + "\".");
                string? schema = Sicherheit.NameOderNull("standardschema", felder.Hole("allgemein", "standardschema"));
                skript.InDatenbank(db);
                // For user x, login y and schema s this gives CREATE USER [x] FOR LOGIN [y] WITH
                // DEFAULT_SCHEMA = [s]; with neither login nor schema it gives CREATE USER [x]
                // WITHOUT LOGIN.
                skript.Anweisung("CREATE USER " + name + (anmeldung == null ? " WITHOUT LOGIN" : " FOR LOGIN " + TsqlText.Klammer(anmeldung)) +
                        (schema == null ? string.Empty : " WITH DEFAULT_SCHEMA = " + TsqlText.Klammer(schema)), Skriptphase.Anlegen);
                // For a new user only switches set to true produce statements; the changed flag is
                // ignored because nothing exists to revoke yet.
                foreach (var (s, wahr, geaendert) in besitzAlt)
                    if (wahr)
                        skript.Anweisung("ALTER AUTHORIZATION ON SCHEMA::" + TsqlText.Klammer(s) + " TO " + name, Skriptphase.Erweiternd);
                foreach (var (r, wahr, geaendert) in mitgliedAlt)
                    if (wahr)
                        skript.Anweisung("ALTER ROLE " + TsqlText.Klammer(r) + " ADD MEMBER " + name, Skriptphase.Erweiternd);
            }
            else
            {
                // The login is only touched when its field was changed, and a changed but empty
                // value raises an error; nothing here removes a login.
                string? anmeldung = felder.Hole("allgemein", "anmeldung") is { Geaendert: true } af
                    ? Sicherheit.NameOderNull("anmeldung", af) ?? throw Dialoge.Feldfehler("anmeldung", "braucht den Namen einer Anmeldung.")
                    : null;
                bool andererSchema = felder.Hole("allgemein", "standardschema") is { Geaendert: true };
                // A changed but empty default schema is an error, since resetting is done by
                // entering dbo explicitly.
                string? schema = andererSchema
                    ? Sicherheit.NameOderNull("standardschema", felder.Hole("allgemein", "standardschema")) ??
                      throw Dialoge.Feldfehler("standardschema", "braucht den Namen eines Schemas (dbo setzt das Standardschema zurück).")
                    : null;
                // The database switch is added only when at least one of the user changes above
                // exists.
                bool geaendert = anmeldung != null || andererSchema ||
                    besitzAlt.Exists(i => i.Geaendert) || mitgliedAlt.Exists(i => i.Geaendert);
                if (geaendert)
                    skript.InDatenbank(db);
                if (anmeldung != null)
                    skript.Anweisung("ALTER USER " + name + " WITH LOGIN = " + TsqlText.Klammer(anmeldung), Skriptphase.Anlegen);
                if (andererSchema)
                    skript.Anweisung("ALTER USER " + name + " WITH DEFAULT_SCHEMA = " + TsqlText.Klammer(schema!), Skriptphase.Anlegen);
                // Only toggled schemas are handled: a set switch gives ownership to the user,
                // while a cleared one hands the schema to [dbo] and adds a note saying so.
                foreach (var (s, wahr, geaendert2) in besitzAlt)
                    if (geaendert2)
                    {
                        skript.Anweisung("ALTER AUTHORIZATION ON SCHEMA::" + TsqlText.Klammer(s) +
                            " TO " + (wahr ? name : "[dbo]"), Skriptphase.Erweiternd);
                        if (!wahr)
                            skript.Hinweise.Add("Das Schema " + TsqlText.Klammer(s) + " gehört danach dbo.");
                    }
                // Removals and additions use separate loops so drops are tagged Einschraenkend and
                // adds Erweiternd.
                foreach (var (r, wahr, geaendert2) in mitgliedAlt)
                    if (geaendert2 && !wahr)
                        skript.Anweisung("ALTER ROLE " + TsqlText.Klammer(r) + " DROP MEMBER " + name, Skriptphase.Einschraenkend);
                foreach (var (r, wahr, geaendert2) in mitgliedAlt)
                    if (geaendert2 && wahr)
                        skript.Anweisung("ALTER ROLE " + TsqlText.Klammer(r) + " ADD MEMBER " + name, Skriptphase.Erweiternd);
            }
            // Both branches append the permission statements, keyed by the bare user name.
            SicherheitBerechtigungen.Anweisungen(k, felder, false, db, alt, skript);
            return ValueTask.FromResult(skript.Ergebnis());
        }
    }
}
