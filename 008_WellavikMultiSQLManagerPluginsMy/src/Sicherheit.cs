/*
 * Builds and applies the property dialogs for MySQL and MariaDB user accounts and roles.
 * ErzeugeAsync first reads the account state, then the server's roles and which of them are
 * dangerous, then the account's privileges, and assembles pages whose layout Spezifikation
 * mirrors. AnwendenAsync checks a returned model against that specification and compares each
 * field's original value with its current one. It turns the differences into CREATE, ALTER, GRANT,
 * REVOKE and SET DEFAULT ROLE statements, which Skriptbau collects. Skriptbau orders them by
 * phase, refuses comment markers and keeps any password out of the displayed text. Granting
 * dangerous server roles, roles or memberships needs an explicit confirmation switch.
 */
using System.Data;
using System.Globalization;
using System.Text;
using Wellavik.Data.MySql;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Die Eigenschaftsdialoge von Benutzern und Rollen. Die Seite Allgemein nennt den Namen und
/// bei einem Benutzer Rechner, Kennwort, Sperre, Verbindungsgrenze und Standardrolle. Die Seite
/// Serverrollen nennt die festen Serverrollen und die Rollen des Kontos. Bei einer Rolle folgen
/// die Mitglieder, dann die Seite der sicherungsfaehigen Elemente.
/// Das Skript schreibt CREATE/ALTER USER bzw. CREATE ROLE sowie GRANT, REVOKE und
/// SET DEFAULT ROLE. Namen und Rechner gehen als Text in die Anweisungen ein und werden darum
/// streng geprueft. Die Bildschirmfassung zeigt das Kennwort als <c>'********'</c>; nur die
/// Ausfuehrungsfassung enthaelt das Kennwort selbst.
/// </summary>
internal static class Sicherheit
{
    /// <summary>
    /// Stands in the display text where the quoted password literal goes. Ergebnis refuses a
    /// display text that Kennwortregel.Schwaerze would still change, so every script with a
    /// password relies on this placeholder passing that redaction unchanged.
    /// </summary>
    internal const string Platzhalter = "'********'";
    /// <summary>
    /// Key of the securables page. Spezifikation and BerechtigungsseiteAsync both use it, so
    /// Dialoge.Pruefe finds the page under the name the dialog built.
    /// </summary>
    internal const string Seitenkennung = "sicherungsfaehige";

    // Die Spalten der Berechtigungstabelle.
    private const int ZKlasse = 0, ZElement = 1, ZRecht = 2, ZErteilen = 3, ZMit = 4, ZVerweigern = 5;

    // Hoechstzahl der gelesenen Rollen und Rollenkanten.
    private const int MaxRollen = 10000;
    /// <summary>
    /// Upper length for a host name; Rechnername refuses anything longer with this number in its
    /// message.
    /// </summary>
    private const int MaxRechner = 255;

    /// <summary>
    /// Message of the exception RollenAsync throws when the role query reaches MaxRollen.
    /// ErzeugeAsync recognises the case by comparing the message text, then locks the role switches
    /// instead of failing.
    /// </summary>
    internal const string GrundZuVieleRollen =
        "Der Server hat 10 000 Rollen oder mehr; der Dialog liest höchstens so viele und ändert darum keine Rollen (sonst fehlten welche still).";

    // Der Grund fuer die gesperrten Serverrollen, wenn die Rechte auf *.* nicht lesbar sind.
    internal const string GrundMerkmaleUnlesbar =
        "Die Rechte des Kontos auf *.* lassen sich nicht lesen; ob es sysadmin, dbcreator oder securityadmin ist, ist darum unbekannt";

    /// <summary>
    /// Der Grantee einer Rolle ohne Rechner (MariaDB) ohne den Teil <c>@…</c>; sonst der
    /// Grantee unveraendert.
    /// </summary>
    internal static string GranteeOhneRechner(Sicherheit.Konto konto, string grantee) =>
        konto.Rolle && konto.Rechner.Length == 0 ? grantee[..grantee.LastIndexOf('@')] : grantee;

    /// <summary>
    /// Hat die auf <c>*.*</c> erteilte Rechteliste alle Kernrechte? (REPLICATION CLIENT gilt
    /// auch als BINLOG MONITOR.)
    /// </summary>
    internal static bool HatKernrechte(HashSet<string> global)
    {
        // Every entry of Kernrechte must be present, so an empty set yields false. Example: a set
        // holding all core rights except REPLICATION CLIENT, but with BINLOG MONITOR, still
        // passes; a set lacking EVENT fails at that entry.
        foreach (var r in Kernrechte)
        {
            if (!global.Contains(r)
                && !(r == "REPLICATION CLIENT" && global.Contains("BINLOG MONITOR")))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Das Konto als <c>'Name'@'Rechner'</c>; eine Rolle ohne Rechner bei MariaDB als Name allein.
    /// </summary>
    internal static string Text(Sicherheit.Konto k, bool mariaDb) =>
        k.Rolle && mariaDb && k.Rechner.Length == 0
            ? MyText.Zeichenkette(k.Name)
            : $"{MyText.Zeichenkette(k.Name)}@{MyText.Zeichenkette(k.Rechner)}";

    /// <summary>
    /// Der Schluessel, unter dem eine Rolle im Dialog steht (<c>rolle:&lt;schluessel&gt;</c>):
    /// bei MariaDB der Name allein, bei MySQL <c>Name@Rechner</c>.
    /// </summary>
    internal static string Schluessel(Sicherheit.Konto rolle, bool mariaDb) =>
        mariaDb ? rolle.Name : $"{rolle.Name}@{rolle.Rechner}";

    /// <summary>
    /// Das Konto als Grantee <c>'Name'@'Rechner'</c>, wie ihn information_schema schreibt.
    /// Mit einem Apostroph oder Rueckstrich in Name oder Rechner ist diese Schreibweise nicht
    /// festgelegt, darum <c>null</c> – dann zeigt der Dialog die Rechte dieses Kontos nicht,
    /// statt falsche.
    /// </summary>
    internal static string? Grantee(Sicherheit.Konto k)
        => k.Name.AsSpan().IndexOfAny('\'', '\\') < 0 && k.Rechner.AsSpan().IndexOfAny('\'', '\\') < 0
            ? $"'{k.Name}'@'{k.Rechner}'"
            : null;

    /// <summary>
    /// Zerlegt einen Grantee wie <c>'root'@'localhost'</c>; bei MariaDB eine Rolle ohne Rechner
    /// (<c>'r1'</c>). Formen mit anderem Zitat oder mit weiteren Teilen ergeben <c>null</c>.
    /// </summary>
    internal static (string Name, string Rechner)? LiesGrantee(string? text)
    {
        // Walks the text with one cursor i that both Zitat calls share. Example: 'o''b'@'%' yields
        // the name o'b with i on the @, then the host %, and i at the end accepts the pair.
        // root@localhost fails at once because it does not start with an apostrophe, and 'a'@'b'x
        // fails because i stops before the x.
        if (string.IsNullOrEmpty(text)) { return null; }
        var i = 0;
        var name = Zitat(text, ref i);
        if (name is null) { return null; }
        if (i == text.Length) { return (name, string.Empty); }   // Name ohne Rechner (Rolle)
        if (text[i] != '@') { return null; }
        i++;
        var rechner = Zitat(text, ref i);
        return rechner is null || i != text.Length ? null : (name, rechner);
    }

    /// <summary>
    /// Reads one apostrophe-quoted part starting at i and leaves i just after its closing
    /// apostrophe. Returns null when i is not on an apostrophe or when the quote never closes, as
    /// in 'abc.
    /// </summary>
    private static string? Zitat(string text, ref int i)
    {
        if (i >= text.Length || text[i] != '\'') { return null; }
        var b = new StringBuilder();
        i++;
        while (i < text.Length)
        {
            // Any character other than an apostrophe is copied as it is, backslashes included;
            // here they carry no escape meaning.
            if (text[i] != '\'') { b.Append(text[i++]); continue; }
            if (i + 1 < text.Length && text[i + 1] == '\'') { b.Append('\''); i += 2; continue; }   // die Verdopplung des Apostrophs
            i++;
            return b.ToString();
        }
        return null;   // nicht geschlossen
    }

    /// <summary>
    /// Prueft einen Kontonamen: nicht leer, höchstens 32 (MySQL) bzw. 128 (MariaDB) Zeichen,
    /// keine Steuerzeichen, kein Rueckstrich; eine Rolle heisst nicht NONE oder PUBLIC.
    /// </summary>
    internal static string Kontoname(string kennung, string name, bool mariaDb, bool rolle)
    {
        // The length limit is 128 for MariaDB and 32 for MySQL, counted in UTF-16 characters as
        // string.Length counts them. A null name gets the same message as an empty one.
        var grenze = mariaDb ? 128 : 32;
        if (string.IsNullOrEmpty(name)) { throw Dialoge.Feldfehler(kennung, "braucht einen Namen."); }
        if (name.Length > grenze)
        {
            throw Dialoge.Feldfehler(kennung, $"darf höchstens {grenze} Zeichen lang sein.");
        }
        PruefeZeichen(kennung, name);
        // The comparison ignores case, so none or Public are refused as well. The check applies
        // only when rolle is true; user names may use these words.
        if (rolle && (string.Equals(name, "NONE", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "PUBLIC", StringComparison.OrdinalIgnoreCase)))
        {
            throw Dialoge.Feldfehler(kennung,
                "nennt NONE oder PUBLIC; das ist keine Rolle, sondern eine besondere Angabe, und wird nicht geschrieben.");
        }
        return name;
    }

    /// <summary>
    /// Prueft einen Rechner: nicht leer, höchstens 255 Zeichen, kein @, keine Steuerzeichen,
    /// kein Rueckstrich.
    /// </summary>
    internal static string Rechnername(string kennung, string rechner)
    {
        // A null host, as when the field is missing, gets the same message as an empty one. The
        // checks run in this order: empty, length, characters, then @. Mitglieder also calls this
        // for grid rows, and then kennung is the grid's field id.
        if (string.IsNullOrEmpty(rechner)) { throw Dialoge.Feldfehler(kennung, "braucht einen Rechner (% für jeden)."); }
        if (rechner.Length > MaxRechner)
        {
            throw Dialoge.Feldfehler(kennung, $"darf höchstens {MaxRechner} Zeichen lang sein.");
        }
        PruefeZeichen(kennung, rechner);
        if (rechner.Contains('@', StringComparison.Ordinal))
        {
            throw Dialoge.Feldfehler(kennung, "darf kein @ enthalten.");
        }
        return rechner;
    }

    /// <summary>
    /// Shared by Kontoname and Rechnername. char.IsControl covers the C0 and C1 control ranges.
    /// U+2028 and U+2029 are line and paragraph separators rather than control characters, so they
    /// are listed separately. A backslash is refused because the text goes into a literal whose
    /// reading depends on NO_BACKSLASH_ESCAPES.
    /// </summary>
    private static void PruefeZeichen(string kennung, string text)
    {
        foreach (var c in text)
        {
            if (char.IsControl(c) || c is '\u0085' or '\u2028' or '\u2029')
            {
                throw Dialoge.Feldfehler(kennung, "darf keine Steuerzeichen (auch keinen Zeilenumbruch) enthalten.");
            }
            if (c == '\\')
            {
                throw Dialoge.Feldfehler(kennung,
                    "darf keinen Rückstrich enthalten: er wird je nach NO_BACKSLASH_ESCAPES der ausführenden Sitzung verschieden gelesen.");
            }
        }
    }

    /// <summary>
    /// Tells whether this class serves a dialog for the node. A properties dialog opens only on a
    /// user or role node; a new dialog also opens from the two folder nodes. Every other dialog
    /// kind is refused.
    /// </summary>
    internal static bool Gehoert(Knotenart knoten, Dialogart art) =>
        art switch
        {
            Dialogart.Eigenschaften => knoten is Knotenart.Benutzer or Knotenart.Rolle,
            Dialogart.Neu => knoten is Knotenart.Benutzerordner or Knotenart.Benutzer
                or Knotenart.Rollenordner or Knotenart.Rolle,
            _ => false,
        };

    // Ein Benutzer (Anmeldung) und nicht eine Rolle.
    private static bool IstAnmeldung(Knoten knoten) =>
        knoten.Art is Knotenart.Benutzer or Knotenart.Benutzerordner;

    /// <summary>
    /// Describes the shape the returned model must have: its pages, its fields and their kinds.
    /// Name and host are editable only for a new account. The standard role field appears only when
    /// rollen is true, as in ErzeugeAsync, which adds it only when the server supports roles.
    /// Dynamic entries accept any merkmal: or rolle: switch on the server roles page, because their
    /// number depends on the server.
    /// </summary>
    private static Dialoge.Spezifikation Spezifikation(bool anmeldung, bool neu, bool rollen)
    {
        var spez = new Dialoge.Spezifikation();
        var stil = neu ? Feldart.Text : Feldart.Nurlesen;
        if (anmeldung)
        {
            var felder = new List<(string, Feldart)>
            {
                ("name", stil), ("rechner", stil), ("kennwort", Feldart.Kennwort),
                ("gesperrt", Feldart.Wahrheit), ("verbindungsgrenze", Feldart.Zahl),
            };
            // Die Standardrolle nur, wenn der Server Rollen kennt.
            if (rollen) { felder.Add(("standardrolle", Feldart.Auswahl)); }
            // The field list is built first so that the optional standard role field can be
            // appended before the page is added.
            spez.Seite("allgemein", felder.ToArray());
        }
        else
        {
            // A role has only its name on the general page, followed by a members page with its
            // own confirmation switch.
            spez.Seite("allgemein", ("name", stil));
            spez.Seite("mitglieder", ("mitglieder", Feldart.Raster),
                ("bestaetigung_gefaehrlich", Feldart.Wahrheit));
        }
        // The pages and fields must match those ErzeugeAsync builds. Dialoge.Pruefe compares the
        // returned model against this specification; "rollen" is the locked field shown in place
        // of the role switches when the roles cannot be read.
        return spez.Seite("serverrollen", ("bestaetigung_gefaehrlich", Feldart.Wahrheit), ("rollen", Feldart.Nurlesen))
            .Dynamisch("serverrollen", "merkmal:", Feldart.Wahrheit)
            .Dynamisch("serverrollen", "rolle:", Feldart.Wahrheit)
            .Seite(Seitenkennung,
                ("berechtigungen", Feldart.Raster), ("moegliche_rechte", Feldart.Raster),
                ("nicht_angezeigt", Feldart.Nurlesen), ("verweigern", Feldart.Nurlesen),
                ("bestaetigung_gefaehrlich", Feldart.Wahrheit));
    }

    /// <summary>
    /// Wirft, wenn der Server die Faehigkeit nicht hat; nennt der Server einen Grund, steht
    /// dieser in der Meldung.
    /// </summary>
    private static void Verlange(Sitzungskontext k, Faehigkeit f)
    {
        // Both ErzeugeAsync and AnwendenAsync call this before any query: users need Anmeldungen,
        // roles need Serverrollen. A missing or blank server reason falls back to the generic
        // text.
        if (!k.Faehigkeiten.Hat(f))
        {
            throw new NotSupportedException(k.Faehigkeiten.Gruende.TryGetValue(f, out var g)
                && !string.IsNullOrWhiteSpace(g)
                    ? g
                    : $"Der Server unterstützt {f} nicht.");
        }
    }

    /// <summary>
    /// The account name comes from the node's object name and must not be empty. The host comes
    /// from the object's parent and is empty when absent, as for a MariaDB role. The role flag
    /// follows the node kind, folder nodes included.
    /// </summary>
    private static Konto KontoVon(Knoten knoten)
    {
        var name = knoten.Objekt?.Name is { Length: > 0 }
            ? knoten.Objekt.Name
            : throw new ArgumentException("Dem Knoten \"" + knoten.Kennung + "\" fehlt der Name des Kontos.", nameof(knoten));
        return new(name, knoten.Objekt?.Eltern ?? string.Empty,
            knoten.Art is Knotenart.Rolle or Knotenart.Rollenordner);
    }

    /// <summary>
    /// Liest die Zeilen einer Abfrage ueber die Verbindung der Sitzung.
    /// </summary>
    private static async ValueTask<List<string[]>> LiesAsync(Sitzungskontext k, string text,
        CancellationToken ct, params (string Name, string Wert)[] parameter)
    {
        // Skripte.LiesAsync returns a pair; only its second item, the rows as string arrays, is
        // passed on to callers.
        return (await Skripte.LiesAsync(k.Verbindung, text, parameter, ct).ConfigureAwait(false)).Item2;
    }

    /// <summary>
    /// Ein Fehler, den der Server bei offener Verbindung gemeldet hat.
    /// </summary>
    private static bool Serverfehler(Exception e, Sitzungskontext k)
        => e is MySqlException { IsServerError: true } && k.Verbindung.State == ConnectionState.Open;

    /// <summary>Die Rollen des Servers aus <c>mysql.user</c> (Name, Rechner).</summary>
    internal static async ValueTask<List<Konto>> RollenAsync(Sitzungskontext k, CancellationToken ct)
    {
        var mariaDb = k.Faehigkeiten.Server.IstMariaDb;
        var liste = new List<Konto>();
        // Without role support the list is empty. ErzeugeAsync then shows no role switches, and
        // GefaehrlicheRollenAsync returns an empty set for it.
        if (!k.Faehigkeiten.Hat(Faehigkeit.Serverrollen))
        {
            // Der Server kennt keine Rollen.
            return liste;
        }
        // MySQL fuehrt eine Rolle als gesperrtes Konto ohne Kennwort, MariaDB markiert sie mit is_role.
        var rolle = mariaDb
            ? "SELECT User, Host FROM mysql.user WHERE is_role = 'Y' ORDER BY User LIMIT " + MaxRollen.ToString(CultureInfo.InvariantCulture)
            : "SELECT User, Host FROM mysql.user WHERE account_locked = 'Y' AND authentication_string = '' ORDER BY User, Host LIMIT " + MaxRollen.ToString(CultureInfo.InvariantCulture);
        var q = await LiesAsync(k, rolle, ct).ConfigureAwait(false);
        // LIMIT caps the rows at MaxRollen, so a count equal to it cannot be told apart from a
        // longer list. Exactly 10 000 roles are therefore refused as well.
        if (q.Count >= MaxRollen)
        {
            // Eine abgeschnittene Liste liesse Rollen still fehlen.
            throw new InvalidOperationException(GrundZuVieleRollen);
        }
        foreach (var z in q)
        {
            var name = Dialoge.Zelle(z, 0);
            // Rows with a null, empty or over-long name are skipped rather than failing the
            // dialog; a null host becomes empty.
            if (name is null || name.Length == 0 || name.Length > 128) { continue; }
            liste.Add(new(name, Dialoge.Zelle(z, 1) ?? string.Empty, true));
        }
        return liste;
    }

    /// <summary>
    /// Die Schluessel der gefaehrlichen Rollen: Rollen mit serverweiten Rechten (ausser USAGE
    /// und SHOW DATABASES), mit einer Weitergabe oder mit Rechten auf die Datenbank
    /// <c>mysql</c>, auch ueber Rollen, deren Mitglied sie sind. Laesst sich ein Teil nicht
    /// lesen, gilt jede Rolle als gefaehrlich. Die Schluessel entsprechen
    /// <see cref="Schluessel"/>.
    /// </summary>
    internal static async ValueTask<HashSet<string>> GefaehrlicheRollenAsync(
        Sitzungskontext k, List<Konto> rollen, CancellationToken ct)
    {
        // Collects dangerous accounts as (name, host) pairs from several sources and spreads the
        // mark along role edges. Only at the end are the given roles mapped to their dialog keys.
        // A pair may belong to any account, not only a role; only the final filter limits the
        // result to rollen.
        var mariaDb = k.Faehigkeiten.Server.IstMariaDb;
        var gefaehrlich = new HashSet<(string Name, string Rechner)>();
        var unlesbar = false;

        // Serverweite Rechte, Weitergaben und Rechte auf die Datenbank mysql.
        var direkt = await LiesAsync(k,
            "SELECT GRANTEE FROM information_schema.USER_PRIVILEGES" +
            " WHERE PRIVILEGE_TYPE NOT IN ('USAGE', 'SHOW DATABASES') OR IS_GRANTABLE = 'YES'" +
            " UNION SELECT GRANTEE FROM information_schema.SCHEMA_PRIVILEGES WHERE TABLE_SCHEMA = 'mysql'" +
            " UNION SELECT GRANTEE FROM information_schema.TABLE_PRIVILEGES WHERE TABLE_SCHEMA = 'mysql'" +
            " UNION SELECT GRANTEE FROM information_schema.COLUMN_PRIVILEGES WHERE TABLE_SCHEMA = 'mysql'",
            ct).ConfigureAwait(false);
        foreach (var zeile in direkt)
        {
            // A grantee that LiesGrantee cannot parse cannot be linked to any account. Instead of
            // being ignored, it makes the whole result unknown, and then every role counts as
            // dangerous.
            if (LiesGrantee(Dialoge.Zelle(zeile, 0)) is { } grantee) { gefaehrlich.Add(grantee); } else { unlesbar = true; }
        }

        // Datenbankrechte mit einem Muster, das auf mysql passt.
        var namenszuege = await LiesAsync(k,
            "SELECT GRANTEE, TABLE_SCHEMA FROM information_schema.SCHEMA_PRIVILEGES" +
            " WHERE TABLE_SCHEMA <> 'mysql'" +
            " AND (LOCATE('%', TABLE_SCHEMA) > 0 OR LOCATE('_', TABLE_SCHEMA) > 0)",
            ct).ConfigureAwait(false);
        // The query only preselects schema names containing % or _; TrifftMysql decides whether
        // the pattern reaches mysql. Example: a grant on my% or m_sql counts, while one on my\_sql
        // does not, because the escaped underscore is compared literally.
        foreach (var zeile in namenszuege)
        {
            var datenbank = Dialoge.Zelle(zeile, 1);
            if (datenbank is null || !TrifftMysql(datenbank)) { continue; }
            if (LiesGrantee(Dialoge.Zelle(zeile, 0)) is { } grantee) { gefaehrlich.Add(grantee); } else { unlesbar = true; }
        }
        var routinen = await LiesAsync(k,
            "SELECT User, Host FROM mysql.procs_priv WHERE Db = 'mysql'", ct).ConfigureAwait(false);
        // Routine privileges on mysql come straight from mysql.procs_priv as raw User and Host.
        // That is the same unquoted form LiesGrantee returns, so pairs from both kinds of source
        // compare equal.
        foreach (var zeile in routinen)
        {
            gefaehrlich.Add((Dialoge.Zelle(zeile, 0) ?? string.Empty, Dialoge.Zelle(zeile, 1) ?? string.Empty));
        }

        // Bei MariaDB zaehlt auch die Rechtemaske in mysql.global_priv (ohne das Bit 16384).
        // Fehlt die Tabelle, bleibt es bei den anderen Quellen; jeder andere Serverfehler macht
        // die Rechte unbekannt.
        if (mariaDb)
        {
            // Error 1146 is caught on its own and leaves the other sources in force. Any other
            // server error marks the result unknown. Errors raised while the connection is not
            // open are not caught here and propagate.
            try
            {
                var serverweit = await LiesAsync(k,
                    "SELECT User, Host FROM mysql.global_priv" +
                    " WHERE (CAST(JSON_VALUE(Priv, '$.access') AS UNSIGNED) & ~16384) <> 0",
                    ct).ConfigureAwait(false);
                foreach (var zeile in serverweit)
                {
                    gefaehrlich.Add((Dialoge.Zelle(zeile, 0) ?? string.Empty, Dialoge.Zelle(zeile, 1) ?? string.Empty));
                }
            }
            catch (MySqlException e) when (e.Number == 1146 && Serverfehler(e, k))
            {
                // Die Tabelle fehlt.
            }
            catch (MySqlException e) when (Serverfehler(e, k))
            {
                unlesbar = true;
            }
        }

        // Die Kanten von der Rolle zum Mitglied; bei MariaDB hat die Rolle keinen Rechner.
        var kanten = new List<((string Name, string Rechner), (string Name, string Rechner))>();
        // Reads at most MaxRollen edges. MariaDB selects an empty string literal in place of the
        // role's host, so both servers fill the same four columns: role name and host, then member
        // name and host.
        var mitgliedschaft = await LiesAsync(k, mariaDb
            ? $"SELECT Role, '', User, Host FROM mysql.roles_mapping LIMIT {MaxRollen}"
            : $"SELECT FROM_USER, FROM_HOST, TO_USER, TO_HOST FROM mysql.role_edges LIMIT {MaxRollen}",
            ct).ConfigureAwait(false);
        foreach (var zeile in mitgliedschaft)
        {
            kanten.Add(((Dialoge.Zelle(zeile, 0) ?? string.Empty, Dialoge.Zelle(zeile, 1) ?? string.Empty),
                (Dialoge.Zelle(zeile, 2) ?? string.Empty, Dialoge.Zelle(zeile, 3) ?? string.Empty)));
        }
        if (kanten.Count >= MaxRollen)
        {
            // Abgeschnittene Kanten liessen Rollen harmlos erscheinen: dann gilt alles als unbekannt.
            unlesbar = true;
            // Clearing the edges changes nothing in the result, because unlesbar is now set and
            // the final loop then adds every role regardless.
            kanten.Clear();
        }
        // Mitglieder gefaehrlicher Rollen werden gefaehrlich, bis sich nichts mehr aendert
        // (höchstens so viele Durchgaenge, wie es Kanten gibt).
        for (var runde = 0; runde <= kanten.Count; runde++)
        {
            // A round that changes something marks at least one new pair; a round without change
            // ends the loop. Example: with edges A to B and then B to C, and A holding SUPER, the
            // first round marks B and then C, because B is already marked when its edge comes up.
            // The second round finds nothing new and stops.
            var geaendert = false;
            foreach (var (von, zu) in kanten)
            {
                if (gefaehrlich.Contains(von) && gefaehrlich.Add(zu)) { geaendert = true; }
            }
            if (!geaendert) { break; }
        }

        // Keys are built with Schluessel: only the role name on MariaDB, name@host on MySQL.
        // ErzeugeAsync and AnwendenAsync look up rolle: field keys in this set.
        var ergebnis = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in rollen)
        {
            if (unlesbar || gefaehrlich.Contains((r.Name, r.Rechner))) { ergebnis.Add(Schluessel(r, mariaDb)); }
        }
        return ergebnis;
    }

    /// <summary>
    /// Trifft ein Datenbankmuster (LIKE mit <c>%</c>, <c>_</c> und Rueckstrich als Escape) auf
    /// den Namen <c>mysql</c>?
    /// </summary>
    internal static bool TrifftMysql(string muster)
    {
        // Zu tief verschachtelte Muster gelten vorsichtshalber als treffend.
        return Trifft(muster, 0, "mysql", 0, 0);

        // Recursive matcher over pattern position i and name position j. A % tries every remaining
        // split of the name, starting with zero characters. Example for %sql: the split at j=2
        // leaves sql against sql, so it returns true. Depth counts only nested % calls; beyond 64
        // the answer is true, which counts the pattern as reaching mysql.
        static bool Trifft(string m, int i, string t, int j, int tiefe)
        {
            if (tiefe > 64) { return true; }
            while (i < m.Length)
            {
                var c = m[i];
                if (c == '%')
                {
                    for (var weiter = j; weiter <= t.Length; weiter++)
                    {
                        if (Trifft(m, i + 1, t, weiter, tiefe + 1)) { return true; }
                    }
                    return false;
                }
                // Reached when pattern characters remain but the name is used up. A trailing % is
                // handled above because it may match nothing.
                if (j >= t.Length) { return false; }   // der Name ist zu Ende
                // A backslash makes the next pattern character literal. A backslash as the last
                // character is compared literally and so never matches a letter. An underscore
                // consumes exactly one name character without comparing it.
                if (c == '\\' && i + 1 < m.Length) { c = m[++i]; }
                else if (c == '_') { i++; j++; continue; }
                // Ohne Unterscheidung von Gross- und Kleinschreibung.
                if (char.ToLowerInvariant(c) != t[j]) { return false; }
                i++; j++;
            }
            // Once the pattern is used up, the match holds only if the name is too, so my alone
            // does not match mysql.
            return j == t.Length;
        }
    }

    /// <summary>
    /// Der Dialog eines Kontos oder einer Rolle: Zustand, Rollen und Berechtigungsseite werden
    /// der Reihe nach vom Server gelesen.
    /// </summary>
    internal static async ValueTask<Dialogmodell> ErzeugeAsync(Sitzungskontext k, Knoten knoten,
        Dialogart art, CancellationToken ct)
    {
        // The steps run in order: capability check, then the account data (only for an existing
        // account, and this throws if the account has gone), then roles and dangerous roles, then
        // the securables page. The global rights returned by that page decide the server role
        // switches.
        var anmeldung = IstAnmeldung(knoten);
        Verlange(k, anmeldung ? Faehigkeit.Anmeldungen : Faehigkeit.Serverrollen);
        var mariaDb = k.Faehigkeiten.Server.IstMariaDb;
        var kannRollen = k.Faehigkeiten.Hat(Faehigkeit.Serverrollen);
        var neu = art == Dialogart.Neu;
        // konto stays null for a new dialog. The later steps rely on that null to skip the account
        // queries and to start from an empty set of global rights.
        var konto = neu ? null : KontoVon(knoten);

        var daten = konto is null ? null : await KontodatenAsync(k, konto, ct).ConfigureAwait(false);
        var rollen = new List<Konto>();
        var gefaehrlich = new HashSet<string>();
        string? rollenGrund = null;
        // Failures while reading roles do not abort the dialog. A server error or too many roles
        // only set rollenGrund, which later replaces the role switches with a locked field. Other
        // exceptions propagate.
        try
        {
            rollen = await RollenAsync(k, ct).ConfigureAwait(false);
            // Runs only after RollenAsync succeeded, since it needs the role list to build its
            // keys.
            gefaehrlich = await GefaehrlicheRollenAsync(k, rollen, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (Serverfehler(e, k))
        {
            rollenGrund = "Die Rollen lassen sich nicht lesen (Fehler "
                + ((MySqlException)e).Number.ToString(CultureInfo.InvariantCulture) + ").";
        }
        catch (InvalidOperationException e) when (e.Message == GrundZuVieleRollen)
        {
            rollenGrund = GrundZuVieleRollen;
        }

        var (berechtigungsseite, globalRechte) = await BerechtigungsseiteAsync(k, konto, ct).ConfigureAwait(false);
        var feldernInReihe = new List<Dialogfeld>();
        // When the global rights amount to sysadmin, the other server roles are shown unchecked,
        // each with a note that sysadmin contains it. Example: an account holding all Kernrechte
        // shows sysadmin on, and dbcreator off with that note.
        var globalMischStand = globalRechte is not null && Merkmal("sysadmin", globalRechte);
        foreach (var serverrolle in Rechteabbildung.Serverrollen)
        {
            var abSysadmin = globalMischStand && serverrolle != "sysadmin";
            var titel = $"{serverrolle} ({Rechteabbildung.Merkmal(serverrolle)} ON *.*)"
                + (Rechteabbildung.GefaehrlicheServerrolle(serverrolle) ? " – gefährlich, nur mit Bestätigung" : string.Empty)
                + (abSysadmin ? " – in sysadmin enthalten (geht beim Abwählen von sysadmin mit)" : string.Empty);
            // With unreadable global rights (null) each switch is built locked and off, carrying
            // GrundMerkmaleUnlesbar. AnwendenAsync skips locked merkmal: fields, so these never
            // produce statements.
            feldernInReihe.Add(globalRechte is null
                ? new($"merkmal:{serverrolle}", titel, Feldart.Wahrheit, "0", "0", null, null, null, false, true, GrundMerkmaleUnlesbar)
                : Dialoge.Schalter($"merkmal:{serverrolle}", titel, !abSysadmin && Merkmal(serverrolle, globalRechte)));
        }
        foreach (var rolle in rollen)
        {
            var schluessel = Schluessel(rolle, mariaDb);
            if (!anmeldung && konto is { Rolle: true } && rolle.Name == konto.Name && rolle.Rechner == konto.Rechner)
            {
                // Eine Rolle kann nicht in sich selbst aufgenommen werden.
                continue;
            }
            var titel = gefaehrlich.Contains(schluessel)
                ? $"{schluessel} – gefährlich (serverweite Rechte oder Rechte auf mysql), nur mit Bestätigung"
                : schluessel;
            // A switch is on when the account's current roles contain its key. KontodatenAsync
            // builds those keys in the same form as Schluessel.
            feldernInReihe.Add(Dialoge.Schalter($"rolle:{schluessel}", titel, daten?.Rollen.Contains(schluessel) is true));
        }
        // This confirmation switch sits on the server roles page. AnwendenAsync reads it for both
        // dangerous server roles and dangerous roles.
        feldernInReihe.Add(Dialoge.Schalter("bestaetigung_gefaehrlich",
            "Gefährliche Serverrolle oder Rolle ausdrücklich erteilen (Bestätigung)", false));

        var felder = new List<Dialogfeld>
        {
            neu ? Dialoge.Textfeld("name", anmeldung ? "Benutzer" : "Name", null, true)
                : Dialoge.Lesen("name", anmeldung ? "Benutzer" : "Name", konto!.Name),
        };
        if (anmeldung)
        {
            felder.Add(neu ? Dialoge.Textfeld("rechner", "Rechner (% für jeden)", "%", true)
                : Dialoge.Lesen("rechner", "Rechner", konto!.Rechner));
            // The password field never carries the current password; it starts empty.
            // AnwendenAsync writes IDENTIFIED BY only when the field is not empty.
            felder.Add(new("kennwort", neu ? "Kennwort" : "Neues Kennwort (leer: unverändert)", Feldart.Kennwort, null, null, null, null, null, false, false));
            // A new account, or an existing one whose lock could be read, gets a normal switch. An
            // existing account whose lock read gave null gets a locked field, which AnwendenAsync
            // ignores.
            felder.Add(daten is null || daten.Gesperrt is not null
                ? Dialoge.Schalter("gesperrt", "Gesperrt (ACCOUNT LOCK)", daten?.Gesperrt is true)
                : new("gesperrt", "Gesperrt (ACCOUNT LOCK)", Feldart.Wahrheit, null, null, null, null, null, false, true, "Die Sperre lässt sich nicht lesen"));
            // For a new account or an unreadable limit the shown value is 0; only the unreadable
            // case locks the field. The range 0 to int.MaxValue matches the bounds AnwendenAsync
            // passes to Dialoge.Ganzzahl.
            var grenze = (daten?.Grenze).GetValueOrDefault().ToString(CultureInfo.InvariantCulture);
            var grenzeUnlesbar = daten is not null && daten.Grenze is null;
            felder.Add(new("verbindungsgrenze",
                "Gleichzeitige Verbindungen (MAX_USER_CONNECTIONS, 0 = keine Grenze)",
                Feldart.Zahl, grenze, grenze, null, 0m, int.MaxValue, false, grenzeUnlesbar,
                grenzeUnlesbar ? "Die Grenze lässt sich nicht lesen" : null));
            if (kannRollen)
            {
                // The first option, the empty string, means no default role; every server role key
                // follows.
                var optionen = new List<string> { string.Empty };
                foreach (var r in rollen)
                {
                    optionen.Add(Schluessel(r, mariaDb));
                }
                var standard = daten?.Standardrollen.Count == 1 ? daten.Standardrollen[0] : string.Empty;
                // Mehrere Standardrollen werden gesperrt gezeigt, statt still nur die erste zu
                // nennen; Speichern setzt nur eine.
                felder.Add(daten?.Standardrollen.Count > 1
                    ? new("standardrolle", "Standardrolle", Feldart.Auswahl, string.Join(", ", daten.Standardrollen),
                        string.Join(", ", daten.Standardrollen), optionen, null, null, false, true,
                        "Mehrere Standardrollen; das Plugin setzt nur eine")
                    : new("standardrolle", "Standardrolle (SET DEFAULT ROLE; leer: keine)",
                        Feldart.Auswahl, standard, standard, optionen, null, null, false, false));
            }
        }

        var seiten = new List<Dialogseite>
        {
            new("allgemein", "Allgemein", felder),
        };
        // When roles cannot be read, every rolle: switch is dropped from the page and a locked
        // rollen field gives the reason. The merkmal: switches and the confirmation stay.
        seiten.Add(rollenGrund is not null
            ? new Dialogseite("serverrollen", "Serverrollen",
                [.. feldernInReihe.FindAll(static f => !f.Kennung.StartsWith("rolle:", StringComparison.Ordinal)),
                    Dialoge.Gesperrt("rollen", "Rollen", null, rollenGrund)])
            : new Dialogseite("serverrollen", "Serverrollen", feldernInReihe));
        if (!anmeldung)
        {
            var mitglieder = new List<IReadOnlyList<string>>();
            foreach (var m in daten?.Mitglieder ?? [])
            {
                mitglieder.Add([m.Name, m.Rechner]);
            }
            // Ist die Rolle selbst gefaehrlich, braucht jedes neue Mitglied die Bestaetigung.
            var neueMitglieder = konto is { Rolle: true } && gefaehrlich.Contains(Schluessel(konto, mariaDb));
            // The neueMitglieder flag changes only the switch label. AnwendenAsync decides again,
            // from fresh server data, whether a confirmation is needed.
            seiten.Add(new Dialogseite("mitglieder", "Mitglieder",
            [
                Dialoge.Raster("mitglieder", "Mitglieder (Benutzer und Rechner; eine Rolle bei MariaDB ohne Rechner)",
                    MitgliedKoepfe, mitglieder, false),
                Dialoge.Schalter("bestaetigung_gefaehrlich", neueMitglieder
                    ? "Neue Mitglieder der gefährlichen Rolle ausdrücklich aufnehmen (Bestätigung)"
                    : "Neue Mitglieder einer gefährlichen Rolle ausdrücklich aufnehmen (Bestätigung; nur bei einer gefährlichen Rolle nötig)", false),
            ]));
        }
        seiten.Add(berechtigungsseite);

        // Schluessel gets mariaDb only for a role, so a MariaDB user still shows name@host in the
        // title.
        var titelDialog = neu
            ? (anmeldung ? "Neuer Benutzer" : "Neue Rolle")
            : $"{(anmeldung ? "Benutzereigenschaften" : "Rolleneigenschaften")} – {Schluessel(konto!, mariaDb && konto!.Rolle)}";
        return new(art, titelDialog, knoten, seiten);
    }

    /// <summary>
    /// Die Eigenschaften des Kontos aus dem Server; <c>null</c> je Feld, wenn der Teil nicht
    /// lesbar ist.
    /// </summary>
    private sealed record Kontodaten(bool? Gesperrt, long? Grenze, List<string> Standardrollen,
        HashSet<string> Rollen, List<Konto> Mitglieder);

    /// <summary>
    /// Ein Konto oder eine Rolle; eine Rolle bei MariaDB hat keinen Rechner.
    /// </summary>
    internal sealed record Konto(string Name, string Rechner, bool Rolle);

    /// <summary>
    /// Sammelt die Anweisungen des Skripts nach Phasen, dazu die Hinweise; jede Anweisung wird
    /// gegen Einschleusung geprueft.
    /// </summary>
    internal sealed class Skriptbau(bool wellavikSql = false)
    {
        // Ob ein Schritt ein Kennwort enthaelt.
        private bool _geheim;

        /// <summary>
        /// Der Zugang von WellavikSQL liest eine Anweisung hinter einem Kommentar anders; dann
        /// wird davor gewarnt.
        /// </summary>
        private readonly bool wellavikSql = wellavikSql;

        // Je Schritt: Phase, Bildschirmfassung, Ausfuehrungsfassung.
        private readonly List<(Skriptphase, string, string)> _schritte = [];
        /// <summary>
        /// Hints keep the order in which they were first added. Hinweis drops exact duplicates, so
        /// repeated role grants add HinweisRollen only once.
        /// </summary>
        private readonly List<string> _hinweise = [];

        /// <summary>Ein Hinweis zum Skript, jeder nur einmal.</summary>
        internal void Hinweis(string text) { if (!_hinweise.Contains(text)) { _hinweise.Add(text); } }

        /// <summary>
        /// A plain statement is stored as both display and execution version. Pruefe throws before
        /// anything is added if the text fails.
        /// </summary>
        internal void Anweisung(string text, Skriptphase phase)
        {
            _schritte.Add((phase, Pruefe(text), text));
        }

        /// <summary>
        /// Ein Schritt mit einem Kennwort: angezeigt mit dem Platzhalter, ausgefuehrt mit dem
        /// Kennwort.
        /// </summary>
        internal void Geheim(string vorher, string kennwort, string nachher, Skriptphase phase)
        {
            _geheim = true;
            // MyText.Zeichenkette quotes the password before it is joined. The display version
            // puts Platzhalter, which is already quoted, in place of that literal. Example: the
            // screen shows ALTER USER 'u'@'%' IDENTIFIED BY '********', while the real literal is
            // what gets executed.
            var vollstaendig = vorher + MyText.Zeichenkette(kennwort) + nachher;
            // Beide Fassungen pruefen.
            Pruefe(vollstaendig);
            _schritte.Add((phase, Pruefe(vorher + Platzhalter + nachher), vollstaendig));
        }

        /// <summary>
        /// Runs Skriptpruefung.Sicher, then refuses any comment outside quotes. It returns the text
        /// unchanged so callers can store it directly.
        /// </summary>
        private static string Pruefe(string text)
        {
            Skriptpruefung.Sicher(text, "Eine Anweisung der Sicherheit");
            if (Kommentar(text))
            {
                throw new InvalidOperationException("Eine Anweisung der Sicherheit enthält ausserhalb von Zitaten einen Kommentar; sie wird nicht geschrieben (KS1, Schutz vor Einschleusung).");
            }
            return text;
        }

        /// <summary>
        /// Steht ausserhalb von Text- und Bezeichner-Zitaten ein Kommentaranfang
        /// (<c>#</c>, <c>--</c> oder <c>/*</c>)?
        /// </summary>
        internal static bool Kommentar(string text)
        {
            // Scans once from left to right. On a quote character it skips to the matching closing
            // quote of the same kind, where a doubled quote counts as content. Example: GRANT
            // 'a--b' finds nothing, while a -- after the closing quote returns true. An unclosed
            // quote runs to the end and yields false. A single hyphen or slash is not a comment
            // start.
            for (var ziel = 0; ziel < text.Length; ziel++)
            {
                var c = text[ziel];
                if (c is '\'' or '"' or '`')
                {
                    // Server-Schreibweise: das Zitat wird verdoppelt, kein Rueckstrich.
                    for (ziel++; ziel < text.Length; ziel++)
                    {
                        if (text[ziel] != c) { continue; }
                        if (ziel + 1 < text.Length && text[ziel + 1] == c) { ziel++; continue; }
                        break;
                    }
                }
                else if (c == '#'
                    || (c == '-' && ziel + 1 < text.Length && text[ziel + 1] == '-')
                    || (c == '/' && ziel + 1 < text.Length && text[ziel + 1] == '*'))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Emits the statements phase by phase, Anlegen, then Einschraenkend, then Erweiternd, each
        /// followed by a semicolon and a newline; within a phase the order of adding is kept. So
        /// revocations and ACCOUNT LOCK run before grants and ACCOUNT UNLOCK, whatever order
        /// AnwendenAsync added them in.
        /// </summary>
        internal Aenderungsskript Ergebnis()
        {
            var sb = new StringBuilder();
            var ausfuehrung = new StringBuilder();
            var hinweise = new List<string>(_hinweise);
            foreach (var phase in new[] { Skriptphase.Anlegen, Skriptphase.Einschraenkend, Skriptphase.Erweiternd })
            {
                foreach (var (p, anzeigefassung, ausfuehrungFassung) in _schritte)
                {
                    if (p != phase) { continue; }
                    sb.Append(anzeigefassung).Append(';').Append('\n');
                    ausfuehrung.Append(ausfuehrungFassung).Append(';').Append('\n');
                }
            }
            // If Kennwortregel.Schwaerze would alter the display text, something in it looks like
            // a password, and the script is refused instead of being shown.
            var angezeigt = sb.ToString();
            // Die Bildschirmfassung darf kein Kennwort enthalten.
            if (!string.Equals(Kennwortregel.Schwaerze(angezeigt), angezeigt, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Der angezeigte Text enthält ein Kennwort; das Skript wird nicht gezeigt.");
            }
            if (_geheim)
            {
                hinweise.Add(Hinweiskennwort);
            }
            // The WellavikSQL warning is added only when the script has at least one statement.
            if (wellavikSql && _schritte.Count > 0)
            {
                hinweise.Add(HinweisKommentarWellavikSql);
            }
            // The execution text is returned only when a password step exists. Otherwise it is
            // null, and both versions are equal anyway.
            return new(angezeigt, hinweise, _geheim ? ausfuehrung.ToString() : null);
        }
    }

    /// <summary>Die Hinweise zum Skript.</summary>
    private const string Hinweiskennwort = "Das Skript enthält ein Kennwort: angezeigt wird ********, ausgeführt wird das Kennwort.";
    internal const string HinweisRollen = "Die Rechte einer Rolle gelten erst, wenn sie eingeschaltet ist: mit SET ROLE in der Sitzung oder als Standardrolle (SET DEFAULT ROLE) ab der nächsten Anmeldung.";
    internal const string HinweisKommentarWellavikSql = "Keine Kommentare (-- , # oder /* */) vor oder zwischen die Anweisungen einfügen: der MariaDB- und der MySQL-Zugang von WellavikSQL lesen eine Anweisung hinter einem Kommentar anders (KS1).";
    internal const string HinweisAlleEntzogen = "sysadmin abgewählt: REVOKE ALL PRIVILEGES ON *.* nimmt jedes serverweite Recht, eine Weitergabe auf *.* nimmt REVOKE GRANT OPTION mit. dbcreator und securityadmin waren in sysadmin enthalten und bleiben nur, wenn sie ausdrücklich gesetzt (und bestätigt) sind; Rechte auf einzelne Datenbanken und Objekte bleiben.";
    internal const string HinweisRestRollen = "sysadmin abgewählt, aber das Konto behält seine Rollen";
    internal const string HinweisRestMysql = "sysadmin abgewählt, aber das Konto behält Rechte auf die Datenbank mysql";

    /// <summary>
    /// sysadmin is judged by the whole Kernrechte set; every other server role by the single
    /// privilege that Rechteabbildung maps it to.
    /// </summary>
    private static bool Merkmal(string serverrolle, HashSet<string> global)
        => serverrolle == "sysadmin" ? HatKernrechte(global) : global.Contains(Rechteabbildung.Merkmal(serverrolle)!);

    private static async ValueTask<Kontodaten> KontodatenAsync(
        Sitzungskontext k, Konto konto, CancellationToken ct)
    {
        // Queries use the @u and @h parameters. MySQL returns account_locked from mysql.user.
        // MariaDB reads the lock from the JSON in mysql.global_priv, where a server error leaves
        // it unknown (null) and a missing row reads as not locked.
        var mariaDb = k.Faehigkeiten.Server.IstMariaDb;
        var parameter = new[] { ("@u", konto.Name), ("@h", konto.Rechner) };
        bool? gesperrt = null;
        var standard = new List<string>();
        var rollen = new HashSet<string>(StringComparer.Ordinal);
        var mitglieder = new List<Konto>();

        var konto1 = await LiesAsync(k, "SELECT User, max_user_connections"
            + (mariaDb ? string.Empty : ", account_locked")
            + " FROM mysql.user WHERE User = @u AND Host = @h", ct, parameter).ConfigureAwait(false);
        // No row means the account was dropped after the tree was loaded; this aborts the dialog.
        if (konto1.Count == 0)
        {
            throw new InvalidOperationException($"Das Konto {Dialoge.Zeige(konto.Name)}@{Dialoge.Zeige(konto.Rechner)} gibt es nicht (mehr); bitte den Baum aktualisieren.");
        }
        // Grenze may be null here; ErzeugeAsync then shows a locked limit field.
        long? grenze = Dialoge.Zahl(Dialoge.Zelle(konto1[0], 1));
        if (!mariaDb)
        {
            // A NULL column gives null, meaning unknown. Otherwise only Y, in any case, counts as
            // locked.
            gesperrt = Dialoge.Zelle(konto1[0], 2) is { } a ? string.Equals(a, "Y", StringComparison.OrdinalIgnoreCase) : null;
        }
        else
        {
            try
            {
                var wert = await LiesAsync(k,
                    "SELECT JSON_VALUE(Priv, '$.account_locked') FROM mysql.global_priv WHERE User = @u AND Host = @h",
                    ct, parameter).ConfigureAwait(false);
                // Only the text true or 1 counts as locked.
                gesperrt = wert.Count > 0 && Dialoge.Zelle(wert[0], 0) is var s
                    && (s == "true" || s == "1");
            }
            catch (Exception e) when (Serverfehler(e, k))
            {
                gesperrt = null;
            }
        }

        if (!k.Faehigkeiten.Hat(Faehigkeit.Serverrollen))
        {
            // Ohne Rollen: Grenze und Sperre, mehr nicht.
            return new(gesperrt, grenze, standard, rollen, mitglieder);
        }
        // Unlike the lock, a server error while reading roles is rethrown as an
        // InvalidOperationException with the error number, so the dialog is not built on partial
        // role data.
        var standardbez = mariaDb ? "mysql.user" : "mysql.default_roles";
        try
        {
            if (mariaDb)
            {
                // MariaDB fuehrt die Standardrolle in mysql.user.
                var std = await LiesAsync(k,
                    $"SELECT default_role FROM {standardbez} WHERE User = @u AND Host = @h", ct, parameter).ConfigureAwait(false);
                // Empty default_role values mean none. Granted role keys are bare names, matching
                // Schluessel on MariaDB.
                foreach (var z in std) { if (Dialoge.Zelle(z, 0) is { Length: > 0 } s1) { standard.Add(s1); } }
                var rol = await LiesAsync(k,
                    "SELECT Role FROM mysql.roles_mapping WHERE User = @u AND Host = @h", ct, parameter).ConfigureAwait(false);
                foreach (var z in rol) { if (Dialoge.Zelle(z, 0) is { Length: > 0 } r) { rollen.Add(r); } }
                if (konto.Rolle)
                {
                    // Members of a MariaDB role are looked up by role name alone, so only @u is
                    // passed. A member row without a host keeps an empty host.
                    var im = await LiesAsync(k,
                        "SELECT User, Host FROM mysql.roles_mapping WHERE Role = @u"
                        + " ORDER BY User, Host",
                        ct, ("@u", konto.Name)).ConfigureAwait(false);
                    foreach (var z in im)
                    {
                        if (Dialoge.Zelle(z, 0) is { Length: > 0 } name)
                        {
                            mitglieder.Add(new(name, Dialoge.Zelle(z, 1) ?? string.Empty, false));
                        }
                    }
                }
            }
            else
            {
                // MySQL fuehrt die Standardrollen in mysql.default_roles.
                var std = await LiesAsync(k,
                    $"SELECT DEFAULT_ROLE_USER, DEFAULT_ROLE_HOST FROM {standardbez}"
                    + " WHERE USER = @u AND HOST = @h", ct, parameter).ConfigureAwait(false);
                // MySQL default roles and granted roles become name@host keys, matching Schluessel
                // on MySQL. Example: role r on host % gives r@%.
                foreach (var z in std)
                {
                    if (Dialoge.Zelle(z, 0) is { Length: > 0 } name)
                    {
                        standard.Add($"{name}@{Dialoge.Zelle(z, 1) ?? string.Empty}");
                    }
                }
                var rol = await LiesAsync(k, "SELECT FROM_USER, FROM_HOST FROM mysql.role_edges WHERE TO_USER = @u AND TO_HOST = @h", ct, parameter).ConfigureAwait(false);
                foreach (var z in rol) { if (Dialoge.Zelle(z, 0) is { Length: > 0 } name) { rollen.Add($"{name}@{Dialoge.Zelle(z, 1) ?? string.Empty}"); } }
                if (konto.Rolle)
                {
                    // Members are the receiving side of edges whose granting side is this role.
                    // Sorting keeps the grid order the same on each read.
                    var im = await LiesAsync(k,
                        "SELECT TO_USER, TO_HOST FROM mysql.role_edges WHERE FROM_USER = @u AND FROM_HOST = @h"
                        + " ORDER BY TO_USER, TO_HOST",
                        ct, parameter).ConfigureAwait(false);
                    foreach (var z in im)
                    {
                        if (Dialoge.Zelle(z, 0) is { Length: > 0 } name)
                        {
                            mitglieder.Add(new(name, Dialoge.Zelle(z, 1) ?? string.Empty, false));
                        }
                    }
                }
            }
        }
        catch (Exception e) when (Serverfehler(e, k))
        {
            throw new InvalidOperationException("Die Rollen des Kontos lassen sich nicht lesen (Fehler "
                + ((MySqlException)e).Number + "); ohne sie zeigt der Dialog nichts, das sich ändern liesse.", e);
        }
        return new(gesperrt, grenze, standard, rollen, mitglieder);
    }

    /// <summary>
    /// Schreibt das Skript zum Dialog: ein neues Konto mit CREATE USER bzw. CREATE ROLE, sonst
    /// ALTER USER fuer Kennwort, Grenze und Sperre; dazu Serverrollen, Rollen, Standardrolle,
    /// Rechte und Mitglieder. Gefaehrliche Erteilungen brauchen die Bestaetigung. Mit
    /// <paramref name="standPruefen"/> wird der Stand des Dialogs gegen den Server geprueft.
    /// </summary>
    internal static async ValueTask<Aenderungsskript> AnwendenAsync(Sitzungskontext k, Dialogmodell m,
        bool standPruefen, CancellationToken ct)
    {
        // Mirrors ErzeugeAsync: the same capability check, then Dialoge.Pruefe against a
        // Spezifikation built with the same flags. A model from another dialog kind fails before
        // any statement is built.
        var bezug = m.Bezug;
        var anmeldung = IstAnmeldung(bezug);
        Verlange(k, anmeldung ? Faehigkeit.Anmeldungen : Faehigkeit.Serverrollen);
        var mariaDb = k.Faehigkeiten.Server.IstMariaDb;
        var kannRollen = k.Faehigkeiten.Hat(Faehigkeit.Serverrollen);
        var neu = m.Art == Dialogart.Neu;
        var felder = Dialoge.Pruefe(m, Spezifikation(anmeldung, neu, kannRollen));
        var konto = KontoAusModell(felder, bezug, neu, anmeldung, mariaDb);
        var text = Text(konto, mariaDb);
        var bau = new Skriptbau(k.Faehigkeiten.Server.IstWellavikSql);
        var kennwort = anmeldung ? felder.Hole("allgemein", "kennwort")?.Wert : null;
        // An empty password means unchanged for an existing user, and no IDENTIFIED BY clause for
        // a new one.
        if (!string.IsNullOrEmpty(kennwort)
            && (kennwort.Contains('\\', StringComparison.Ordinal) || kennwort.Contains('\0', StringComparison.Ordinal)))
        {
            throw Dialoge.Feldfehler("kennwort",
                "darf weder einen Rückstrich noch NUL enthalten: ein Rückstrich wird je nach NO_BACKSLASH_ESCAPES der ausführenden Sitzung verschieden gelesen, und das Kennwort wäre ein anderes.");
        }

        // Lock and limit are taken only from fields that are present and not locked. Otherwise
        // they count as false or 0 and unchanged, so an unreadable lock or limit never produces an
        // ALTER USER.
        var gesperrtFeld = felder.Hole("allgemein", "gesperrt");
        (bool Wert, bool Geaendert) gesperrt = gesperrtFeld is not null && !gesperrtFeld.Gesperrt
            ? (Dialoge.Wahrheit(gesperrtFeld), gesperrtFeld.Geaendert)
            : (false, false);
        var grenzFeld = felder.Hole("allgemein", "verbindungsgrenze");
        (long Wert, bool Geaendert) grenze = grenzFeld is not null && !grenzFeld.Gesperrt
            ? (Dialoge.Ganzzahl(grenzFeld, 0L, int.MaxValue), grenzFeld.Geaendert)
            : (0L, false);

        // A new user gets a single CREATE USER carrying limit, lock and password; a limit of 0 and
        // an unlocked state add nothing. Example: limit 5, locked, password set gives CREATE USER
        // 'u'@'%' IDENTIFIED BY '********' WITH MAX_USER_CONNECTIONS 5 ACCOUNT LOCK on screen.
        if (neu && anmeldung)
        {
            var zusatz = new StringBuilder();
            if (grenze.Wert > 0)
            {
                zusatz.Append(" WITH MAX_USER_CONNECTIONS ").Append(grenze.Wert.ToString(CultureInfo.InvariantCulture));
            }
            if (gesperrt.Wert)
            {
                zusatz.Append(" ACCOUNT LOCK");
            }
            if (!string.IsNullOrEmpty(kennwort))
            {
                bau.Geheim("CREATE USER " + text + " IDENTIFIED BY ", kennwort, zusatz.ToString(), Skriptphase.Anlegen);
            }
            else
            {
                bau.Anweisung("CREATE USER " + text + zusatz, Skriptphase.Anlegen);
            }
        }
        else if (neu)
        {
            bau.Anweisung("CREATE ROLE " + text, Skriptphase.Anlegen);
        }
        else if (anmeldung)
        {
            // An existing user gets one ALTER USER per changed part. Locking goes into the
            // restricting phase and unlocking into the widening phase.
            if (!string.IsNullOrEmpty(kennwort))
            {
                bau.Geheim("ALTER USER " + text + " IDENTIFIED BY ", kennwort, string.Empty, Skriptphase.Anlegen);
            }
            if (grenze.Geaendert)
            {
                bau.Anweisung("ALTER USER " + text + " WITH MAX_USER_CONNECTIONS "
                    + grenze.Wert.ToString(CultureInfo.InvariantCulture), Skriptphase.Anlegen);
            }
            if (gesperrt.Geaendert)
            {
                bau.Anweisung("ALTER USER " + text + (gesperrt.Wert ? " ACCOUNT LOCK" : " ACCOUNT UNLOCK"),
                    gesperrt.Wert ? Skriptphase.Einschraenkend : Skriptphase.Erweiternd);
            }
        }

        // The confirmation comes from the server roles page; the members page has its own switch,
        // read further down.
        var bestaetigungFeld = felder.Hole("serverrollen", "bestaetigung_gefaehrlich");
        var bestaetigt = bestaetigungFeld is not null && Dialoge.Wahrheit(bestaetigungFeld);
        var merkmale = new Dictionary<string, (bool Vorher, bool Nachher)>(StringComparer.Ordinal);
        // Locked merkmal: switches are skipped, so unreadable global rights never become
        // statements. Vorher is the field's original value, always false for a new account.
        foreach (var feld in felder.Seite("serverrollen"))
        {
            if (!feld.Kennung.StartsWith("merkmal:", StringComparison.Ordinal)) { continue; }
            var serverrolle = feld.Kennung["merkmal:".Length..];
            if (feld.Gesperrt) { continue; }
            // A switch for a fixed server role without a mapped privilege is refused, rather than
            // granted in some substitute form.
            if (Rechteabbildung.Merkmal(serverrolle) is null)
            {
                throw Dialoge.Feldfehler(feld.Kennung, "nennt die feste Serverrolle \"" + Dialoge.Zeige(serverrolle)
                    + "\"; sie hat bei MySQL und MariaDB kein Gegenstück (nur sysadmin, dbcreator und securityadmin) und wird nicht ersatzweise erteilt.");
            }
            merkmale[serverrolle] = (!neu && feld.Ursprung == "1", Dialoge.Wahrheit(feld));
        }
        // When sysadmin goes from on to off, REVOKE ALL PRIVILEGES ON *.* removes every global
        // privilege, and the loop below then skips sysadmin itself.
        var alleEntzogen = merkmale.TryGetValue("sysadmin", out var sysadmin) && sysadmin.Vorher && !sysadmin.Nachher;
        var wirdGefaehrlich = false;
        if (alleEntzogen)
        {
            bau.Anweisung("REVOKE ALL PRIVILEGES ON *.* FROM " + text, Skriptphase.Einschraenkend);
            bau.Hinweis(HinweisAlleEntzogen);
            var grantee = Grantee(konto);
            // GRANT OPTION on *.* is revoked only if USER_PRIVILEGES shows a grantable row. The
            // grantee is checked both with its host and, for a MariaDB role without a host, as the
            // bare quoted name. When Grantee is null, because the name or host holds an apostrophe
            // or backslash, the query and the revocation are skipped.
            var weitergabe = grantee is not null
                && (await LiesAsync(k,
                    "SELECT PRIVILEGE_TYPE FROM information_schema.USER_PRIVILEGES WHERE GRANTEE IN (@g, @r) AND IS_GRANTABLE = 'YES' LIMIT 1",
                    ct, ("@g", grantee), ("@r", GranteeOhneRechner(konto, grantee))).ConfigureAwait(false)).Count > 0;
            if (weitergabe)
            {
                bau.Anweisung("REVOKE GRANT OPTION ON *.* FROM " + text, Skriptphase.Einschraenkend);
            }
        }
        // Each server role whose value changed gives one GRANT or REVOKE of its mapped privilege
        // on *.*. A dangerous one throws unless confirmed. Any granted server role sets
        // wirdGefaehrlich, which later demands the confirmation for new members.
        foreach (var serverrolle in Rechteabbildung.Serverrollen)
        {
            if (!merkmale.TryGetValue(serverrolle, out var stand)
                || (serverrolle == "sysadmin" && alleEntzogen)
                || stand.Vorher == stand.Nachher)
            {
                continue;
            }
            var merkmal = Rechteabbildung.Merkmal(serverrolle);
            if (stand.Nachher)
            {
                if (Rechteabbildung.GefaehrlicheServerrolle(serverrolle))
                {
                    if (!bestaetigt)
                    {
                        throw Dialoge.Feldfehler("merkmal:" + serverrolle,
                            $"erteilt die feste Serverrolle {serverrolle} ({merkmal} ON *.*); sie ist gefährlich und braucht die ausdrückliche Bestätigung (Feld „bestaetigung_gefaehrlich“ auf der Seite „Serverrollen“).");
                    }
                    bau.Hinweis($"Die feste Serverrolle {serverrolle} ({merkmal} ON *.*) ist gefährlich: sie gibt Rechte über den ganzen Server.");
                }
                wirdGefaehrlich = true;
                bau.Anweisung("GRANT " + merkmal + " ON *.* TO " + text, Skriptphase.Erweiternd);
            }
            else
            {
                bau.Anweisung("REVOKE " + merkmal + " ON *.* FROM " + text, Skriptphase.Einschraenkend);
            }
        }

        // Rollen und gefaehrliche Rollen werden erst gelesen, wenn sie gebraucht werden.
        List<Konto>? vorratRollen = null;
        HashSet<string>? vorratGefaehrlich = null;
        // Local function that loads roles and dangerous roles at most once per call; later callers
        // reuse the cached results. A call that needs neither never runs these queries.
        async ValueTask<(List<Konto> Rollen, HashSet<string> Gefaehrlich)> VorratAsync()
        {
            vorratRollen ??= await RollenAsync(k, ct).ConfigureAwait(false);
            vorratGefaehrlich ??= await GefaehrlicheRollenAsync(k, vorratRollen, ct).ConfigureAwait(false);
            return (vorratRollen, vorratGefaehrlich);
        }

        // rollenNachher receives every checked role, changed or not, because the default role
        // check needs the full final set. A statement is made only for a checked role of a new
        // account, or for a switch whose value changed.
        var rollenNachher = new HashSet<string>(StringComparer.Ordinal);
        foreach (var feld in felder.Seite("serverrollen"))
        {
            if (!feld.Kennung.StartsWith("rolle:", StringComparison.Ordinal)) { continue; }
            var an = Dialoge.Wahrheit(feld);
            var schluessel = feld.Kennung["rolle:".Length..];
            if (an) { rollenNachher.Add(schluessel); }
            if (!(neu ? an : feld.Geaendert)) { continue; }
            var (vorrat, gefaehrlich) = await VorratAsync().ConfigureAwait(false);
            // The key must still name a role on the server. Find uses the same Schluessel form,
            // and a missing role is reported on its own field.
            var rolle = Text(vorrat.Find(r => Schluessel(r, mariaDb) == schluessel)
                ?? throw Dialoge.Feldfehler(feld.Kennung, "nennt die Rolle \"" + Dialoge.Zeige(schluessel) + "\", die es auf dem Server nicht (mehr) gibt."),
                mariaDb);
            if (an)
            {
                if (gefaehrlich.Contains(schluessel))
                {
                    if (!bestaetigt)
                    {
                        throw Dialoge.Feldfehler(feld.Kennung, "erteilt die gefährliche Rolle \"" + Dialoge.Zeige(schluessel)
                            + "\" (serverweite Rechte oder Rechte auf mysql, auch über andere Rollen); dafür braucht es die ausdrückliche Bestätigung (Feld „bestaetigung_gefaehrlich“ auf der Seite „Serverrollen“).");
                    }
                    // MyText.Entschaerfe is applied to the key before it goes into the hint text.
                    bau.Hinweis("Die Rolle \"" + MyText.Entschaerfe(schluessel) + "\" ist gefährlich: ihre Mitglieder erhalten serverweite Rechte oder Rechte auf die Datenbank mysql.");
                    wirdGefaehrlich = true;
                }
                bau.Anweisung("GRANT " + rolle + " TO " + text, Skriptphase.Erweiternd);
                bau.Hinweis(HinweisRollen);
            }
            else
            {
                bau.Anweisung("REVOKE " + rolle + " FROM " + text, Skriptphase.Einschraenkend);
            }
        }

        var standardFeld = felder.Hole("allgemein", "standardrolle");
        // The default role is written only when its field is present, not locked and changed, so a
        // locked field listing several default roles is left alone. MariaDB puts FOR before the
        // account, MySQL TO.
        if (standardFeld is not null && !standardFeld.Gesperrt && standardFeld.Geaendert)
        {
            var wort = mariaDb ? " FOR " : " TO ";
            if (string.IsNullOrEmpty(standardFeld.Wert))
            {
                // An empty selection writes SET DEFAULT ROLE NONE.
                bau.Anweisung("SET DEFAULT ROLE NONE" + wort + text, Skriptphase.Einschraenkend);
            }
            else
            {
                // The chosen default role must be checked on the server roles page in the final
                // state, which includes roles granted earlier in this same script.
                if (!rollenNachher.Contains(standardFeld.Wert))
                {
                    throw Dialoge.Feldfehler("standardrolle", "nennt \"" + Dialoge.Zeige(standardFeld.Wert)
                        + "\"; Standardrolle kann nur eine Rolle sein, die der Benutzer hat (Seite „Serverrollen“).");
                }
                var standard = (await VorratAsync().ConfigureAwait(false)).Rollen.Find(r => Schluessel(r, mariaDb) == standardFeld.Wert)
                    ?? throw Dialoge.Feldfehler("standardrolle", "nennt eine Rolle, die es nicht (mehr) gibt.");
                bau.Anweisung("SET DEFAULT ROLE " + Text(standard, mariaDb) + wort + text, Skriptphase.Erweiternd);
                bau.Hinweis(HinweisRollen);
            }
        }

        // Privilege changes go to Berechtigungen.SkriptAsync, which adds its statements to the
        // same builder and returns whether it grants something dangerous. That result feeds the
        // member confirmation below.
        wirdGefaehrlich |= await Berechtigungen.SkriptAsync(k, felder, text, alleEntzogen,
            merkmale.TryGetValue("sysadmin", out sysadmin) && sysadmin.Nachher, rollenNachher, bau, ct).ConfigureAwait(false);

        var mitgliederFeld = felder.Hole("mitglieder", "mitglieder");
        // Members are compared only for a new role or a changed grid. Removed members are revoked
        // first, then additions are granted. Original rows are read without the duplicate check,
        // current rows with it.
        if (mitgliederFeld is not null && (neu || Dialoge.RasterGeaendert(mitgliederFeld)))
        {
            var vorher = neu ? new List<Konto>() : Mitglieder(mitgliederFeld, true, mariaDb);
            var nachher = Mitglieder(mitgliederFeld, false, mariaDb);
            foreach (var alt in vorher)
            {
                if (!nachher.Contains(alt))
                {
                    bau.Anweisung("REVOKE " + text + " FROM " + Text(alt, mariaDb), Skriptphase.Einschraenkend);
                }
            }
            var mitgliedBestaetigung = felder.Hole("mitglieder", "bestaetigung_gefaehrlich");
            var mitgliedBestaetigt = mitgliedBestaetigung is not null && Dialoge.Wahrheit(mitgliedBestaetigung);
            foreach (var hinzu in nachher)
            {
                if (vorher.Contains(hinzu)) { continue; }
                var gefaehrlich = (await VorratAsync().ConfigureAwait(false)).Gefaehrlich;
                // An added member needs the members page confirmation when the role is already
                // dangerous on the server, or becomes dangerous through grants earlier in this
                // script.
                if (wirdGefaehrlich || gefaehrlich.Contains(Schluessel(konto, mariaDb)))
                {
                    if (!mitgliedBestaetigt)
                    {
                        throw Dialoge.Feldfehler("mitglieder",
                            $"nimmt \"{Dialoge.Zeige(hinzu.Name)}\" in die gefährliche Rolle \"{Dialoge.Zeige(konto.Name)}\" auf; dafür braucht es die ausdrückliche Bestätigung (Feld „bestaetigung_gefaehrlich“ auf der Seite „Mitglieder“).");
                    }
                    bau.Hinweis("Die Rolle \"" + MyText.Entschaerfe(konto.Name) + "\" ist gefährlich: ihre Mitglieder erhalten serverweite Rechte oder Rechte auf die Datenbank mysql.");
                }
                bau.Anweisung("GRANT " + text + " TO " + Text(hinzu, mariaDb), Skriptphase.Erweiternd);
                bau.Hinweis(HinweisRollen);
            }
        }

        // For an existing account the dialog is rebuilt from the server, and Dialoge.PruefeStand
        // compares it with the submitted model. This runs only after every statement is built, so
        // field errors are reported first.
        if (standPruefen && !neu)
        {
            var stand = await ErzeugeAsync(k, bezug, Dialogart.Eigenschaften, ct).ConfigureAwait(false);
            Dialoge.PruefeStand(m, stand, "Das Konto \"" + Dialoge.Zeige(konto.Name) + "\"");
        }
        return bau.Ergebnis();
    }

    /// <summary>
    /// Das Konto des Dialogs: bei einem bestehenden das des Bezugs (Name und Rechner muessen
    /// gleich geblieben sein), bei einem neuen aus den geprueften Feldern.
    /// </summary>
    private static Konto KontoAusModell(Dialoge.Felder felder, Knoten bezug, bool neu, bool anmeldung, bool mariaDb)
    {
        // For an existing account the name must equal the node's name exactly, and for a user the
        // host must match too, so a changed name or host is refused. A new role gets % as its host
        // on MySQL and an empty host on MariaDB.
        var name = felder.Hole("allgemein", "name")
            ?? throw Dialoge.Feldfehler("name", "fehlt auf der Seite \"allgemein\": das Dialogmodell stammt nicht vom Plugin.");
        if (!neu)
        {
            var bisher = KontoVon(bezug);
            if (!string.Equals(name.Wert, bisher.Name, StringComparison.Ordinal))
            {
                throw Dialoge.Feldfehler("name", $"nennt \"{Dialoge.Zeige(name.Wert)}\", der Bezug des Dialogs aber \"{Dialoge.Zeige(bisher.Name)}\".");
            }
            if (anmeldung)
            {
                Dialoge.Gleich(felder, "allgemein", "rechner", bisher.Rechner);
            }
            return bisher;
        }
        var kontoname = Kontoname("name", name.Wert, mariaDb, !anmeldung);
        if (!anmeldung)
        {
            return new(kontoname, mariaDb ? string.Empty : "%", true);
        }
        // A missing host field reaches Rechnername as null and is reported as empty.
        return new(kontoname, Rechnername("rechner", felder.Hole("allgemein", "rechner")?.Wert), false);
    }

    /// <summary>
    /// Die Mitglieder aus der Tabelle, im Ursprung oder im jetzigen Stand; ein Mitglied ohne
    /// Rechner (nur bei MariaDB) ist eine Rolle.
    /// </summary>
    private static List<Konto> Mitglieder(Dialogfeld feld, bool ursprung, bool mariaDb)
    {
        var liste = new List<Konto>();
        // Each row gives a name, then a host. On MariaDB an empty host is allowed and marks the
        // member as a role; on MySQL an empty host fails Rechnername. Example: rows (u1, %) and
        // (r1, empty) on MariaDB give one user and one role.
        foreach (var zeile in Dialoge.Zeilen(feld, MitgliedKoepfe.Length, ursprung))
        {
            var name = Kontoname(feld.Kennung, zeile[0], mariaDb, false);
            var rechner = string.IsNullOrEmpty(zeile[1]) && mariaDb ? string.Empty : Rechnername(feld.Kennung, zeile[1]);
            var mitglied = new Konto(name, rechner, rechner.Length == 0);
            if (!ursprung && liste.Contains(mitglied))
            {
                throw Dialoge.Feldfehler(feld.Kennung, "nennt \"" + Dialoge.Zeige(name) + "\" mehrfach.");
            }
            liste.Add(mitglied);
        }
        return liste;
    }

    /// <summary>
    /// Die Seite der sicherungsfaehigen Elemente: die vorhandenen Rechte des Kontos, die
    /// moeglichen Rechte und DENY (nicht unterstuetzt). Dazu die Rechte des Kontos auf
    /// <c>*.*</c>; <c>null</c>, wenn sie sich nicht lesen lassen.
    /// </summary>
    private static async ValueTask<(Dialogseite Seite, HashSet<string>? Global)> BerechtigungsseiteAsync(
        Sitzungskontext k, Konto? konto, CancellationToken ct)
    {
        // The possible-rights grid lists every class with each right Rechteabbildung gives for
        // this server kind. global starts as an empty set for a new account, so every server role
        // switch is open and off. For an existing account it stays null unless
        // Berechtigungen.VorhandeneAsync succeeds, and null locks the server role switches.
        var mariaDb = k.Faehigkeiten.Server.IstMariaDb;
        var kannBerechtigungen = k.Faehigkeiten.Hat(Faehigkeit.Berechtigungen);
        var moeglich = new List<IReadOnlyList<string>>();
        foreach (var klasse in Rechteabbildung.Klassen)
        {
            foreach (var recht in Rechteabbildung.Rechte(klasse, mariaDb))
            {
                moeglich.Add([klasse, recht]);
            }
        }
        var zeilen = new List<IReadOnlyList<string>>();
        string? nichtAngezeigt = null;
        var grund = kannBerechtigungen ? null : "Der Server unterstützt Berechtigungen nicht";
        HashSet<string>? global = konto is null ? new HashSet<string>() : null;
        if (kannBerechtigungen && konto is not null)
        {
            // A null grantee or a server error sets grund, which locks the privileges grid with
            // that reason; a missing capability does the same.
            var grantee = Grantee(konto);
            if (grantee is null)
            {
                grund = "Der Name oder Rechner enthält ein Apostroph oder einen Rückstrich; wie der Server ihn in information_schema schreibt, ist nicht festgelegt, darum zeigt der Dialog die Rechte nicht.";
            }
            else
            {
                try
                {
                    (zeilen, nichtAngezeigt, global) = await Berechtigungen.VorhandeneAsync(k, konto, grantee, ct).ConfigureAwait(false);
                }
                catch (Exception e) when (Serverfehler(e, k))
                {
                    grund = "Die Rechte lassen sich nicht lesen (Fehler "
                        + ((MySqlException)e).Number.ToString(CultureInfo.InvariantCulture) + ").";
                }
            }
        }
        // DENY is always shown locked, with the server's reason for Verweigern when one is given.
        var verweigern = k.Faehigkeiten.Gruende.TryGetValue(Faehigkeit.Verweigern, out var g) && !string.IsNullOrWhiteSpace(g)
            ? g
            : "MySQL und MariaDB kennen kein DENY.";
        return (new Dialogseite(Seitenkennung, "Sicherungsfähige Elemente",
        [
            Dialoge.Raster("berechtigungen", "Berechtigungen (SERVER *.*, DATABASE `db`, OBJECT `db`.`tabelle` bzw. `db`.`routine`())",
                Koepfe, zeilen, grund is not null, grund),
            Dialoge.Raster("moegliche_rechte", "Mögliche Rechte", RechteKoepfe, moeglich, true, "Nur zur Auswahl"),
            Dialoge.Lesen("nicht_angezeigt", "Nicht angezeigt", nichtAngezeigt),
            Dialoge.Gesperrt("verweigern", "Verweigern (DENY)", null, verweigern),
            Dialoge.Schalter("bestaetigung_gefaehrlich",
                "Gefährliche Rechte ausdrücklich erteilen (serverweite Rechte, Rechte auf mysql, Weitergabe auf *.*; Bestätigung)", false),
        ]), global);
    }

    /// <summary>
    /// Column heads of the privileges grid; their positions match the indexes ZKlasse to
    /// ZVerweigern.
    /// </summary>
    internal static readonly string[] Koepfe = ["Klasse", "Element", "Recht", "Erteilen", "Mit Erteilung", "Verweigern"];
    /// <summary>
    /// Heads of the read-only grid of possible rights: class, then right.
    /// </summary>
    private static readonly string[] RechteKoepfe = ["Klasse", "Recht"];
    /// <summary>
    /// Heads of the members grid; Mitglieder reads rows of this width, name first, then host.
    /// </summary>
    private static readonly string[] MitgliedKoepfe =
        ["Benutzer", "Rechner"];

    /// <summary>
    /// Die serverweiten Rechte, die zusammen sysadmin ausmachen.
    /// </summary>
    internal static readonly string[] Kernrechte =
    [
        "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "DROP", "RELOAD", "SHUTDOWN",
        "PROCESS", "FILE", "REFERENCES", "INDEX", "ALTER", "SHOW DATABASES", "SUPER",
        "CREATE TEMPORARY TABLES", "LOCK TABLES", "EXECUTE", "REPLICATION SLAVE",
        "REPLICATION CLIENT", "CREATE VIEW", "SHOW VIEW", "CREATE ROUTINE", "ALTER ROUTINE",
        "CREATE USER", "EVENT", "TRIGGER", "CREATE TABLESPACE",
    ];
}
