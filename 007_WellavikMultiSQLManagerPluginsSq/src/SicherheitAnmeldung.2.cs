/*
 * Builds the login properties dialog for a SQL Server connection and turns the edited dialog back
 * into a change script. ErzeugeAsync reads the login, its server role memberships, its CONNECT SQL
 * state and, for each reachable database, the user found by the login's SID. From these it fills
 * five pages; for a new login it fills defaults instead. AnwendenAsync checks the returned model
 * against Spezifikation, then NeuAnlegen or Aendern writes the server-level statements, and
 * NeuerBenutzer or ZuordnungAendern adds the per-database user statements. Role lists inside the
 * mapping grid travel as one escaped text per row, written by RollenText and split again by
 * RollenTeile.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using Wellavik.Data.Tds;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

// Die Anmeldung (Ordner Sicherheit → Anmeldungen, Eigenschaften): Name, Art, Kennwortfelder,
// Serverrollen, Erweiterte Berechtigungen, Zuordnung zu Datenbanken und Status. Das Kennwort
// erreicht die Skripte, die den Bericht zeigen, nie: die Anweisungen tragen Platzhalter, und erst
// beim Ausführen kommen die Werte. Die Zuordnung liest der Server je Datenbank
// (sys.database_principals mit SID-Vergleich); die Anweisungen rechnet der Vergleich zum Ursprung
// auf dieselbe Datenbank aus.
internal static class SicherheitAnmeldung
{
    // Jede Serverrollen-Spalte kommt als "rolle:<Name>"; der Vorsatz hält die Kennungen eindeutig.
    private const string VorsatzRolle = "rolle:";

    /// <summary>
    /// Upper bound PruefeKennwort puts on the password length; 128 characters pass, 129 are
    /// rejected.
    /// </summary>
    private const int MaxKennwort = 128;

    /// <summary>
    /// Serves twice: as the TOP limit on the list of databases ZuordnungAsync visits, and as the
    /// length argument handed to Skripte.Text when reading names.
    /// </summary>
    internal const int MaxDatenbanken = 512;

    /// <summary>
    /// Column order of the mapping grid; EintragAsync returns its four values in this order, and
    /// LiesZuordnung reads zeile[0] to zeile[3] by it.
    /// </summary>
    internal static readonly string[] Zuordnungskopf = ["Datenbank", "Benutzer", "Standardschema", "Rollen"];

    /// <summary>
    /// Index 0 is the default kind for a new login and matches the "SQL" text ArtVon yields; index
    /// 1 selects the CREATE LOGIN … FROM WINDOWS path in NeuAnlegen.
    /// </summary>
    private static readonly string[] Arten = ["SQL", "Windows"];

    /// <summary>
    /// Index 0 stands for granting CONNECT SQL and index 1 for denying it; both the status page and
    /// the script code compare against these two entries.
    /// </summary>
    private static readonly string[] Verbindungen = ["Erteilen", "Verweigern"];

    /// <summary>
    /// Field kinds AnwendenAsync validates against; name and kind are editable only for a new login
    /// and become locked fields when editing an existing one, and the server role switches are
    /// matched by the VorsatzRolle prefix instead of being listed.
    /// </summary>
    private static Dialoge.Spezifikation Spezifikation(bool neu) =>
        SicherheitBerechtigungen.Erweitere(new Dialoge.Spezifikation()
            .Seite("allgemein",
                ("name", neu ? Feldart.Text : Feldart.Gesperrt),
                ("art", neu ? Feldart.Auswahl : Feldart.Gesperrt),
                ("kennwort", Feldart.Geheim),
                ("kennwort_bestaetigung", Feldart.Geheim),
                ("muss_aendern", Feldart.Schalter),
                ("richtlinie", Feldart.Schalter),
                ("ablauf", Feldart.Schalter),
                ("standarddatenbank", Feldart.Text),
                ("standardsprache", Feldart.Text))
            .Dynamisch("serverrollen", VorsatzRolle, Feldart.Schalter)
            .Seite("zuordnung", ("zuordnung", Feldart.Raster))
            .Seite("status", ("verbindung", Feldart.Auswahl), ("aktiviert", Feldart.Schalter)));

    // Die Rollen im Raster trennt ein Text zur Spalte: Verkettung mit |, in der Rolle wörtlich kommt
    // ein | mit vorangehendem Rückstrich (\|) und der Rückstrich mit doppeltem (\\).
    // Die beiden Richtungen sind getrennt prüfbar.
    internal static string RollenText(IEnumerable<string> rollen)
    {
        // Example: ["a|b", "c\d"] becomes a\|b|c\\d, which RollenTeile splits back into the same
        // two names.
        StringBuilder text = new();
        bool erste = true;
        foreach (string rolle in rollen)
        {
            // The separator goes before every name except the first, so one name produces no | at
            // all.
            if (!erste)
            {
                text.Append('|');
            }
            erste = false;
            foreach (char zeichen in rolle)
            {
                // Escaping only these two characters is enough for RollenTeile to tell a separator
                // from a literal |.
                if (zeichen is '\\' or '|')
                {
                    text.Append('\\');
                }
                text.Append(zeichen);
            }
        }
        return text.ToString();
    }

    /// <summary>
    /// An empty list and a list holding one empty name both produce the empty text in RollenText;
    /// this method reads that text as no roles at all.
    /// </summary>
    internal static List<string> RollenTeile(string? text)
    {
        List<string> ergebnis = [];
        if (string.IsNullOrEmpty(text))
        {
            return ergebnis;
        }
        StringBuilder aktuell = new();
        for (int i = 0; i < text.Length; i++)
        {
            char zeichen = text[i];
            // Only \\ and \| are escape pairs; a backslash before any other character, or a
            // trailing one, is kept as it is, so "a\b" stays "a\b".
            if (zeichen == '\\' && i + 1 < text.Length && text[i + 1] is '\\' or '|')
            {
                aktuell.Append(text[++i]);
            }
            else if (zeichen == '|')
            {
                ergebnis.Add(aktuell.ToString());
                aktuell.Clear();
            }
            else
            {
                aktuell.Append(zeichen);
            }
        }
        // The last part is added after the loop because no separator follows it; "a|" therefore
        // gives ["a", ""].
        ergebnis.Add(aktuell.ToString());
        return ergebnis;
    }

    /// <summary>
    /// Runs a server-level query and collects the first column of each row, dropping null and empty
    /// names.
    /// </summary>
    private static async ValueTask<List<string>> RollenAsync(Sitzungskontext k, string abfrage, CancellationToken ct)
    {
        List<string> namen = [];
        foreach (object?[] zeile in await Skripte.LiesServerAsync(k.Verbindung, abfrage, ct).ConfigureAwait(false))
        {
            string? name = Skripte.Text(Dialoge.Zelle(zeile, 0), MaxDatenbanken);
            if (name is { Length: > 0 })
            {
                namen.Add(name);
            }
        }
        return namen;
    }

    /// <summary>
    /// Maps the one-letter principal type from sys.server_principals to the displayed kind; "S" →
    /// "SQL", "G" → "Windows-Gruppe", and null or any other code, such as "E", falls to "Extern".
    /// </summary>
    internal static string ArtVon(string? typ) => typ switch
    {
        "S" => "SQL",
        "U" => "Windows",
        "G" => "Windows-Gruppe",
        _ => "Extern",
    };

    /// <summary>
    /// Returns a copy of the field marked as locked with a reason; with false the field comes back
    /// unchanged.
    /// </summary>
    private static Dialogfeld Gesperrt(Dialogfeld feld, bool gesperrt) =>
        gesperrt ? feld with { Gesperrt = true, Grund = "Gilt nur für SQL-Anmeldungen" } : feld;

    // Die Umschalter je Serverrolle kommen dynamisch; die Kennung trägt den Vorsatz, die
    // Bedienoberfläche zeigt den Namen.
    internal static async ValueTask<Dialogmodell> ErzeugeAsync(Sitzungskontext k, Knoten knoten, bool neu, CancellationToken ct)
    {
        // Lists every server role except public, sorted by name; both modes build one switch per
        // role from this list.
        List<string> alleRollen = await RollenAsync(k,
                "SELECT p.name FROM sys.server_principals AS p WHERE p.type = 'R' AND p.name <> N'public' ORDER BY p.name", ct)
            .ConfigureAwait(false);
        // Password and confirmation fields start empty in both modes, so an existing password is
        // never loaded into the dialog.
        Dialogfeld kennwort = new("kennwort", "Kennwort", Feldart.Geheim, null, null, null, null, null, neu);
        Dialogfeld bestaetigung = new("kennwort_bestaetigung", "Kennwort bestätigen", Feldart.Geheim, null, null, null, null, null, neu);
        // New login: the name is editable, the kind defaults to SQL, policy and expiration start
        // on, and no databases are mapped yet.
        if (neu)
        {
            Dialogseite allgemein = new("allgemein", "Allgemein",
            [
                Dialoge.Textfeld("name", "Name", null, true),
                new Dialogfeld("art", "Art", Feldart.Auswahl, Arten[0], Arten[0], Arten),
                kennwort,
                bestaetigung,
                Dialoge.Schalter("muss_aendern", "Benutzer muss das Kennwort bei der nächsten Anmeldung ändern", "0"),
                Dialoge.Schalter("richtlinie", "Kennwortrichtlinie erzwingen", "1"),
                Dialoge.Schalter("ablauf", "Kennwortablauf erzwingen", "1"),
                Dialoge.Textfeld("standarddatenbank", "Standarddatenbank", "master", false),
                Dialoge.Textfeld("standardsprache", "Standardsprache", null, false),
            ]);
            Dialogseite serverrollen = new("serverrollen", "Serverrollen",
            [
                .. alleRollen.Select(r => Dialoge.Schalter(VorsatzRolle + r, r, "0")),
            ]);
            Dialogseite zuordnung = ZuordnungSeite([]);
            Dialogseite status = StatusSeite(Verbindungen[0], true);
            Dialogseite berechtigungen = await SicherheitBerechtigungen.SeiteAsync(k, true, null, null, ct).ConfigureAwait(false);
            return new Dialogmodell(Dialogart.NeuesObjekt, "Neue Anmeldung", knoten,
            [
                allgemein,
                serverrollen,
                zuordnung,
                status,
                berechtigungen,
            ]);
        }
        // The properties mode needs the login name from the node; without it the dialog cannot be
        // built at all.
        string name = knoten.Objekt?.Name is { Length: > 0 } anzeige
            ? anzeige
            : throw new ArgumentException($"Dem Knoten \"{knoten.Kennung}\" fehlt der Name der Anmeldung.", nameof(knoten));
        string literal = TsqlText.Literal(name);
        // The LEFT JOIN keeps Windows and external logins, whose policy and expiration columns
        // then come back as null.
        List<object?[]> anmeldung = await Skripte.LiesServerAsync(k.Verbindung,
                "SELECT p.name, p.type, p.is_disabled, p.default_database_name, p.default_language_name,"
                + " l.is_policy_checked, l.is_expiration_checked"
                + " FROM sys.server_principals AS p LEFT JOIN sys.sql_logins AS l ON l.principal_id = p.principal_id"
                + " WHERE p.type IN ('S', 'U', 'G', 'E', 'X') AND p.name = " + literal, ct)
            .ConfigureAwait(false);
        if (anmeldung.Count == 0)
        {
            throw new InvalidOperationException($"Die Anmeldung \"{Dialoge.Kuerze(name)}\" gibt es nicht.");
        }
        object?[] zeile = anmeldung[0];
        // Type is trimmed before comparison, and only "S" unlocks the password, must-change,
        // policy and expiration fields below.
        string? typ = Skripte.Text(Dialoge.Zelle(zeile, 1), 8)?.Trim();
        bool sql = typ == "S";
        string art = ArtVon(typ);
        string? db = Skripte.Text(Dialoge.Zelle(zeile, 3), MaxDatenbanken);
        string? sprache = Skripte.Text(Dialoge.Zelle(zeile, 4), MaxDatenbanken);
        // Membership is checked case-insensitively when the switches for the roles in alleRollen
        // are set.
        HashSet<string> mitglied = new(await RollenAsync(k,
                "SELECT r.name FROM sys.server_role_members AS rm"
                + " JOIN sys.server_principals AS r ON r.principal_id = rm.role_principal_id"
                + " JOIN sys.server_principals AS m ON m.principal_id = rm.member_principal_id"
                + " WHERE m.name = " + literal, ct)
            .ConfigureAwait(false), StringComparer.OrdinalIgnoreCase);
        // Reads server-level CONNECT SQL rows for this grantee; class 100 restricts them to the
        // server scope.
        List<object?[]> verbindungsrecht = await Skripte.LiesServerAsync(k.Verbindung, "SELECT p.state FROM sys.server_permissions AS p"
                + " JOIN sys.server_principals AS g ON g.principal_id = p.grantee_principal_id"
                + " WHERE g.name = " + literal + " AND p.class = 100 AND p.permission_name = N'CONNECT SQL'", ct)
            .ConfigureAwait(false);
        // A single row in state D is enough to show the connection as denied; no row at all shows
        // it as granted.
        bool verweigert = verbindungsrecht.Exists(r => Skripte.Text(Dialoge.Zelle(r, 0), 4)?.Trim() == "D");
        // One grid row per database that holds a user with the login's SID.
        List<IReadOnlyList<string>> zuordnungen = await ZuordnungAsync(k, name, ct).ConfigureAwait(false);
        string titel = $"Anmeldungseigenschaften – {name}";
        Dialogseite allgemeinSeite = new("allgemein", "Allgemein",
        [
            Dialoge.Lesen("name", "Name", name),
            Dialoge.Lesen("art", "Art", art),
            Gesperrt(kennwort, !sql),
            Gesperrt(bestaetigung, !sql),
            Gesperrt(Dialoge.Schalter("muss_aendern", "Benutzer muss das Kennwort bei der nächsten Anmeldung ändern", "0"), !sql),
            Gesperrt(Dialoge.Schalter("richtlinie", "Kennwortrichtlinie erzwingen", Dialoge.Ja(Dialoge.Zelle(zeile, 5)) ?? "0"), !sql),
            Gesperrt(Dialoge.Schalter("ablauf", "Kennwortablauf erzwingen", Dialoge.Ja(Dialoge.Zelle(zeile, 6)) ?? "0"), !sql),
            Dialoge.Textfeld("standarddatenbank", "Standarddatenbank", db, false),
            Dialoge.Textfeld("standardsprache", "Standardsprache", sprache, false),
        ]);
        Dialogseite serverrollenseite = new("serverrollen", "Serverrollen",
        [
            .. alleRollen.Select(r => Dialoge.Schalter(VorsatzRolle + r, r, mitglied.Contains(r) ? "1" : "0")),
        ]);
        Dialogseite zuordnungsseite = ZuordnungSeite(zuordnungen);
        // A null or zero is_disabled shows the login as enabled.
        Dialogseite statusseite = StatusSeite(verweigert ? Verbindungen[1] : Verbindungen[0], Skripte.Zahl(Dialoge.Zelle(zeile, 2)) is null or 0);
        Dialogseite berechtigungenseite = await SicherheitBerechtigungen.SeiteAsync(k, true, null, name, ct).ConfigureAwait(false);
        return new Dialogmodell(Dialogart.Eigenschaften, titel, knoten,
        [
            allgemeinSeite,
            serverrollenseite,
            zuordnungsseite,
            statusseite,
            berechtigungenseite,
        ]);
    }

    /// <summary>
    /// The grid text built from the rows is passed together with the rows and the Zuordnungskopf
    /// header.
    /// </summary>
    private static Dialogseite ZuordnungSeite(List<IReadOnlyList<string>> zeilen)
    {
        string text = Dialogfeld.RasterText(zeilen);
        return new Dialogseite("zuordnung", "Benutzerzuordnung",
        [
            new Dialogfeld("zuordnung", "Zuordnung zu Datenbanken", Feldart.Raster, text, text, null, null, null, false, false, null, Zuordnungskopf, zeilen),
        ]);
    }

    /// <summary>
    /// Builds the status page from the connection choice, which must be one of Verbindungen, and
    /// the enabled flag.
    /// </summary>
    private static Dialogseite StatusSeite(string verbindung, bool aktiviert) =>
        new("status", "Status",
        [
            new Dialogfeld("verbindung", "Berechtigung zum Herstellen einer Verbindung mit der Datenbank-Engine",
                Feldart.Auswahl, verbindung, verbindung, Verbindungen),
            Dialoge.Schalter("aktiviert", "Anmeldung aktiviert", aktiviert ? "1" : "0"),
        ]);

    // Die Anmeldung je Datenbank: der Server sucht den Benutzer per SID (einer je Datenbank); die
    // Rollen kommen als ein Text je Zeile, den das Rasterfeld nachher auflöst. Unzugängliche
    // Datenbanken bleiben außen vor.
    private static async ValueTask<List<IReadOnlyList<string>>> ZuordnungAsync(Sitzungskontext k, string anmeldung, CancellationToken ct)
    {
        // The SID is sent as a subquery text rather than a value, so each database query resolves
        // it on the server.
        List<IReadOnlyList<string>> ergebnis = [];
        string sid = "(SELECT l.sid FROM sys.server_principals AS l WHERE l.name = " + TsqlText.Literal(anmeldung) + ")";
        // Skips databases whose state is not 0 and those HAS_DBACCESS rejects; a null in either
        // column counts as usable.
        List<object?[]> datenbanken = await Skripte.LiesServerAsync(k.Verbindung,
                "SELECT TOP (" + MaxDatenbanken.ToString(CultureInfo.InvariantCulture) + ") d.name FROM sys.databases AS d"
                + " WHERE ISNULL(d.state, 0) = 0 AND ISNULL(HAS_DBACCESS(d.name), 1) = 1 ORDER BY d.name", ct)
            .ConfigureAwait(false);
        foreach (object?[] zeile in datenbanken)
        {
            string? db = Skripte.Text(Dialoge.Zelle(zeile, 0), MaxDatenbanken);
            // A row without a usable name is skipped instead of being queried.
            if (db is not { Length: > 0 })
            {
                continue;
            }
            // A database that fails with one of the errors DatenbankFort accepts, or with
            // InvalidOperationException, is left out of the grid and the loop goes on with the
            // next one.
            try
            {
                IReadOnlyList<string>? eintrag = await EintragAsync(k, db, sid, ct).ConfigureAwait(false);
                if (eintrag is not null)
                {
                    ergebnis.Add(eintrag);
                }
            }
            catch (InvalidOperationException)
            {
                continue;
            }
            catch (DbException fehler) when (DatenbankFort(fehler))
            {
                // Checks for cancellation before moving on, so a cancelled request raised inside
                // the caught database error still ends the loop.
                ct.ThrowIfCancellationRequested();
                continue;
            }
        }
        return ergebnis;
    }

    // Nach der Datenbank gegangen: verschwunden, offline oder ohne Zugriff. Alles andere sind Fehler.
    internal static bool DatenbankFort(DbException e) => e is TdsException { Errors: var fehlzeilen }
        && Enumerable.Range(0, fehlzeilen.Count).Any(i => fehlzeilen[i].Number is 208 or 911 or 916 or 924 or 942 or 952 or 4060);

    /// <summary>
    /// Returns null when the database holds no user with the SID or the name is empty; otherwise
    /// the four grid values database, user, default schema and escaped role text.
    /// </summary>
    private static async ValueTask<IReadOnlyList<string>?> EintragAsync(Sitzungskontext k, string db, string sid, CancellationToken ct)
    {
        string basis = TsqlText.Klammer(db);
        List<object?[]> benutzer = await Skripte.LiesAsync(k.Verbindung, db,
                "SELECT p.name, p.default_schema_name FROM " + basis + ".sys.database_principals AS p"
                + " WHERE p.type IN ('S', 'U', 'G', 'E', 'X') AND p.sid = " + sid, ct)
            .ConfigureAwait(false);
        // Only the first matching row counts, since a SID maps to at most one user per database.
        if (benutzer.Count == 0 || Skripte.Text(Dialoge.Zelle(benutzer[0], 0), MaxDatenbanken) is not { Length: > 0 } name)
        {
            return null;
        }
        // A missing default schema becomes the empty string, which LiesZuordnung later reads as no
        // schema.
        string schema = Skripte.Text(Dialoge.Zelle(benutzer[0], 1), MaxDatenbanken) ?? string.Empty;
        List<string> rollen = [];
        // Role membership is looked up by the user name found above, sorted by role name.
        foreach (object?[] zeile in await Skripte.LiesAsync(k.Verbindung, db,
                "SELECT r.name FROM " + basis + ".sys.database_role_members AS rm"
                + " JOIN " + basis + ".sys.database_principals AS r ON r.principal_id = rm.role_principal_id"
                + " JOIN " + basis + ".sys.database_principals AS m ON m.principal_id = rm.member_principal_id"
                + " WHERE m.name = " + TsqlText.Literal(name) + " ORDER BY r.name", ct).ConfigureAwait(false))
        {
            if (Skripte.Text(Dialoge.Zelle(zeile, 0), MaxDatenbanken) is { Length: > 0 } rolle)
            {
                rollen.Add(rolle);
            }
        }
        return [db, name, schema, RollenText(rollen)];
    }

    /// <summary>
    /// The ursprung flag is passed on to Sicherheit.Zeilen; ZuordnungAendern reads once with false
    /// and once with true to compare the grid's two states.
    /// </summary>
    private static List<Eintrag> LiesZuordnung(Dialogfeld feld, bool ursprung)
    {
        List<Eintrag> einträge = [];
        // Database names are compared case-insensitively, so "Sales" and "sales" count as the same
        // database.
        HashSet<string> gesehen = new(StringComparer.OrdinalIgnoreCase);
        foreach (IReadOnlyList<string> zeile in Sicherheit.Zeilen(feld, Zuordnungskopf.Length, ursprung))
        {
            string datenbank = Sicherheit.PruefeName("zuordnung", zeile[0]);
            string benutzer = Sicherheit.PruefeName("zuordnung", zeile[1]);
            string? schema = string.IsNullOrWhiteSpace(zeile[2]) ? null : Sicherheit.PruefeName("zuordnung", zeile[2]);
            List<string> rollen = [];
            // Repeated roles within one row are dropped case-insensitively, keeping the first
            // spelling; "db_owner|DB_OWNER" yields one role.
            HashSet<string> schonda = new(StringComparer.OrdinalIgnoreCase);
            foreach (string teil in RollenTeile(zeile[3]))
            {
                string rolle = Sicherheit.PruefeName("zuordnung", teil);
                if (schonda.Add(rolle))
                {
                    rollen.Add(rolle);
                }
            }
            // Every name in the row is validated before the duplicate check, so an invalid name is
            // reported first.
            if (!gesehen.Add(datenbank))
            {
                throw Dialoge.Feldfehler("zuordnung", $"nennt die Datenbank \"{Dialoge.Kuerze(datenbank)}\" mehrfach (ein Benutzer je Datenbank).");
            }
            einträge.Add(new Eintrag(datenbank, benutzer, schema, rollen));
        }
        return einträge;
    }

    private static void PruefeKennwort(string kennwort)
    {
        // Both conditions share one message; an NUL character anywhere rejects the password
        // regardless of its length.
        if (kennwort.Length > MaxKennwort || kennwort.Contains('\0', StringComparison.Ordinal))
        {
            throw Dialoge.Feldfehler("kennwort",
                $"darf höchstens {MaxKennwort.ToString(CultureInfo.InvariantCulture)} Zeichen haben und kein NUL-Zeichen enthalten.");
        }
    }

    // Beim Anlegen ist das Kennwort Pflicht; leer lassen ändert es in der Änderung nicht.
    private static string? Kennwortpaar(Dialoge.Felder felder, bool pflicht)
    {
        // Either field may be missing from the model; a missing field counts as empty.
        string? kennwort = felder.Hole("allgemein", "kennwort")?.Wert;
        string? bestaetigung = felder.Hole("allgemein", "kennwort_bestaetigung")?.Wert;
        // Empty password: an error when creating, an error if only the confirmation was typed, and
        // otherwise null meaning leave unchanged.
        if (string.IsNullOrEmpty(kennwort))
        {
            if (pflicht)
            {
                throw Dialoge.Feldfehler("kennwort", "braucht ein Kennwort.");
            }
            if (!string.IsNullOrEmpty(bestaetigung))
            {
                throw Dialoge.Feldfehler("kennwort", "fehlt: die Bestätigung allein genügt nicht.");
            }
            return null;
        }
        PruefeKennwort(kennwort);
        // The comparison is ordinal, so passwords differing only in case or culture-equal forms do
        // not match.
        if (!string.Equals(kennwort, bestaetigung, StringComparison.Ordinal))
        {
            throw Dialoge.Feldfehler("kennwort_bestaetigung", "stimmt nicht mit dem Kennwort überein.");
        }
        return kennwort;
    }

    /// <summary>
    /// A switch absent from the submitted fields falls back to the given default instead of
    /// counting as off.
    /// </summary>
    private static bool Wahr(Dialoge.Felder felder, string feld, bool vorgabe) =>
        felder.Hole("allgemein", feld) is { } wert ? Dialoge.Wahrheit(wert) : vorgabe;

    internal static ValueTask<Aenderungsskript> AnwendenAsync(
        Sitzungskontext k, Dialogmodell m, Knoten? bezug, bool neu, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Validates the model against the field kinds for the current mode before any statement is
        // built.
        Dialoge.Felder felder = Dialoge.Pruefe(m, Spezifikation(neu));
        string name = Sicherheit.Namensfeld(felder, bezug, neu);
        string login = TsqlText.Klammer(name);
        Sicherheit.Skriptbau b = new();
        // The script starts at server level; later InDatenbank calls switch to a database.
        b.AufServerebene();
        // Each tuple tells whether a server role switch is on now and whether it was on before.
        List<(string Rolle, bool Jetzt, bool Frueher)> rollen = SicherheitBenutzer.Wahrheiten(felder, "serverrollen", VorsatzRolle);
        Dialogfeld? zuordnung = felder.Hole("zuordnung", "zuordnung");
        Dialogfeld? verbindung = felder.Hole("status", "verbindung");
        Dialogfeld? aktiviert = felder.Hole("status", "aktiviert");
        if (neu)
        {
            NeuAnlegen(felder, b, name, login);
            // A new login gets a DENY only when Verweigern was chosen; granting needs no statement
            // here.
            if (verbindung is not null && Dialoge.AusListe(verbindung, Verbindungen) == Verbindungen[1])
            {
                b.Anweisung("DENY CONNECT SQL TO " + login, Skriptphase.Einschraenkend);
            }
            if (aktiviert is not null && !Dialoge.Wahrheit(aktiviert))
            {
                b.Anweisung("ALTER LOGIN " + login + " DISABLE", Skriptphase.Einschraenkend);
            }
            foreach (var (rolle, jetzt, _) in rollen)
            {
                if (jetzt)
                {
                    b.Anweisung("ALTER SERVER ROLE " + TsqlText.Klammer(rolle) + " ADD MEMBER " + login, Skriptphase.Erweiternd);
                }
            }
            // Server-level permission statements are added before the mapping loop, so they come
            // before any InDatenbank switch.
            SicherheitBerechtigungen.Anweisungen(k, felder, true, null, name, b);
            if (zuordnung is not null)
            {
                // Every mapping row is new for a new login, so the earlier grid state is not read.
                foreach (Eintrag e in LiesZuordnung(zuordnung, false))
                {
                    NeuerBenutzer(b, e, login);
                }
            }
        }
        else
        {
            Aendern(felder, b, name, login, rollen);
            SicherheitBerechtigungen.Anweisungen(k, felder, true, null, name, b);
            // Mapping statements are built only when the grid changed; otherwise both grid states
            // are left unread.
            if (zuordnung is not null && Sicherheit.RasterGeaendert(zuordnung))
            {
                ZuordnungAendern(zuordnung, b, login);
            }
        }
        // All statements are built synchronously, so a completed ValueTask carries the script.
        return ValueTask.FromResult(b.Ergebnis());
    }

    /// <summary>
    /// Writes the CREATE LOGIN statement; a Windows login rejects any password or must-change
    /// input, and a SQL login enforces the rules among policy, expiration and must-change.
    /// </summary>
    private static void NeuAnlegen(Dialoge.Felder felder, Sicherheit.Skriptbau b, string name, string login)
    {
        Dialogfeld? artFeld = felder.Hole("allgemein", "art");
        // Without a kind field the login is created as a SQL login.
        string art = artFeld is not null ? Dialoge.AusListe(artFeld, Arten) : Arten[0];
        // Default database and language are added as options only when given.
        string? db = Sicherheit.NameOderNull("standarddatenbank", felder.Hole("allgemein", "standarddatenbank"));
        string? sprache = Sicherheit.NameOderNull("standardsprache", felder.Hole("allgemein", "standardsprache"));
        List<string> optionen = new(4);
        if (db is not null)
        {
            optionen.Add("DEFAULT_DATABASE = " + TsqlText.Klammer(db));
        }
        if (sprache is not null)
        {
            optionen.Add("DEFAULT_LANGUAGE = " + TsqlText.Klammer(sprache));
        }
        // Policy and expiration switches are not checked on this path and never reach the Windows
        // statement.
        if (art == Arten[1])
        {
            if (!string.IsNullOrEmpty(felder.Hole("allgemein", "kennwort")?.Wert))
            {
                throw Dialoge.Feldfehler("kennwort", "gilt nur für SQL-Anmeldungen.");
            }
            if (!string.IsNullOrEmpty(felder.Hole("allgemein", "kennwort_bestaetigung")?.Wert))
            {
                throw Dialoge.Feldfehler("kennwort_bestaetigung", "gilt nur für SQL-Anmeldungen.");
            }
            if (Wahr(felder, "muss_aendern", false))
            {
                throw Dialoge.Feldfehler("muss_aendern", "gilt nur für SQL-Anmeldungen.");
            }
            b.Anweisung("CREATE LOGIN " + login + " FROM WINDOWS" + (optionen.Count == 0 ? string.Empty : " WITH " + string.Join(", ", optionen)),
                Skriptphase.Anlegen);
            return;
        }
        // Kennwortpaar with pflicht true throws on an empty password, so the result here is never
        // null.
        string kennwort = Kennwortpaar(felder, true)!;
        bool richtlinie = Wahr(felder, "richtlinie", true);
        bool ablauf = Wahr(felder, "ablauf", true);
        bool musswechseln = Wahr(felder, "muss_aendern", false);
        // Example: policy off with expiration on is rejected, as expiration needs the policy.
        if (ablauf && !richtlinie)
        {
            throw Dialoge.Feldfehler("ablauf", "verlangt die Kennwortrichtlinie (ohne Richtlinie gibt es keinen Ablauf).");
        }
        // Must-change is accepted only with both policy and expiration on; with defaults and the
        // switch on all three conditions hold.
        if (musswechseln && !(richtlinie && ablauf))
        {
            throw Dialoge.Feldfehler("muss_aendern", "verlangt Richtlinie und Ablauf.");
        }
        // Both check options are always added, so the options list is never empty and the leading
        // comma below always has an option to join.
        optionen.Add("CHECK_EXPIRATION = " + (ablauf ? "ON" : "OFF"));
        optionen.Add("CHECK_POLICY = " + (richtlinie ? "ON" : "OFF"));
        // The password goes in as a separate value rather than into the statement text, with
        // MUST_CHANGE right after it and the options after a comma.
        b.Geheim("CREATE LOGIN " + login + " WITH PASSWORD = ", kennwort,
            (musswechseln ? " MUST_CHANGE" : string.Empty) + ", " + string.Join(", ", optionen), Skriptphase.Anlegen);
    }

    // Der Benutzer je ausgewählter Datenbank, samt Standardschema und Rollen.
    private static void NeuerBenutzer(Sicherheit.Skriptbau b, Eintrag e, string login)
    {
        // Switches the script to the row's database before creating the user there.
        b.InDatenbank(e.Datenbank);
        string benutzer = TsqlText.Klammer(e.Benutzer);
        // Without a schema the CREATE USER statement carries no DEFAULT_SCHEMA clause.
        b.Anweisung("CREATE USER " + benutzer + " FOR LOGIN " + login + (e.Schema is null ? string.Empty : " WITH DEFAULT_SCHEMA = " + TsqlText.Klammer(e.Schema)),
            Skriptphase.Anlegen);
        // Role additions go into the widening phase, apart from the CREATE USER in the creation
        // phase.
        foreach (string rolle in e.Rollen)
        {
            b.Anweisung("ALTER ROLE " + TsqlText.Klammer(rolle) + " ADD MEMBER " + benutzer, Skriptphase.Erweiternd);
        }
    }

    /// <summary>
    /// Writes only what changed: policy and expiration, password, defaults, server roles,
    /// connection permission and enabled state, with restricting statements in one phase and
    /// widening ones in another.
    /// </summary>
    private static void Aendern(Dialoge.Felder felder, Sicherheit.Skriptbau b, string name, string login, List<(string Rolle, bool Jetzt, bool Frueher)> rollen)
    {
        Dialogfeld? Hole(string kennung) => felder.Hole("allgemein", kennung);
        // A missing kind field or the value "SQL" counts as a SQL login; any other displayed kind
        // does not.
        bool sql = Hole("art")?.Wert is null or "SQL";
        Dialogfeld? richtlinie = Hole("richtlinie");
        Dialogfeld? ablauf = Hole("ablauf");
        bool richtlinieAnJetzt = richtlinie is not null && Dialoge.Wahrheit(richtlinie);
        bool ablaufAnJetzt = ablauf is not null && Dialoge.Wahrheit(ablauf);
        // Policy and expiration statements depend on whether the switch changed, while the checks
        // use its current value.
        bool richtlinieWechselt = richtlinie is { Geaendert: true };
        bool ablaufWechselt = ablauf is { Geaendert: true };
        // Changing policy or expiration on a non-SQL login is rejected, naming the policy field
        // first when both changed.
        if (!sql && (richtlinieWechselt || ablaufWechselt))
        {
            throw Dialoge.Feldfehler(richtlinieWechselt ? "richtlinie" : "ablauf", "gilt nur für SQL-Anmeldungen.");
        }
        // Example: expiration changed to on while policy stays off is rejected; with neither
        // switch changed, this state is not checked.
        if ((richtlinieWechselt || ablaufWechselt) && ablaufAnJetzt && !richtlinieAnJetzt)
        {
            throw Dialoge.Feldfehler("ablauf", "verlangt die Kennwortrichtlinie (ohne Richtlinie gibt es keinen Ablauf).");
        }
        // Der Ablauf geht vor der Richtlinie aus und nach ihr an: CHECK_EXPIRATION = ON verlangt
        // CHECK_POLICY = ON.
        if (ablaufWechselt && !ablaufAnJetzt)
        {
            b.Anweisung("ALTER LOGIN " + login + " WITH CHECK_EXPIRATION = OFF", Skriptphase.Anlegen);
        }
        if (richtlinieWechselt)
        {
            b.Anweisung("ALTER LOGIN " + login + " WITH CHECK_POLICY = " + (richtlinieAnJetzt ? "ON" : "OFF"), Skriptphase.Anlegen);
        }
        if (ablaufWechselt && ablaufAnJetzt)
        {
            b.Anweisung("ALTER LOGIN " + login + " WITH CHECK_EXPIRATION = ON", Skriptphase.Anlegen);
        }
        // Must-change needs a new password here, and then both current switch values on; with no
        // password the switch alone is an error.
        bool musswechseln = Wahr(felder, "muss_aendern", false);
        // Null means both password fields were left empty, and the password stays as it is.
        string? kennwort = Kennwortpaar(felder, false);
        if (kennwort is not null)
        {
            if (!sql)
            {
                throw Dialoge.Feldfehler("kennwort", "gilt nur für SQL-Anmeldungen.");
            }
            if (musswechseln && !(richtlinieAnJetzt && ablaufAnJetzt))
            {
                throw Dialoge.Feldfehler("muss_aendern", "verlangt Richtlinie und Ablauf.");
            }
            b.Geheim("ALTER LOGIN " + login + " WITH PASSWORD = ", kennwort,
                (musswechseln ? " MUST_CHANGE" : string.Empty), Skriptphase.Anlegen);
        }
        else if (musswechseln)
        {
            throw Dialoge.Feldfehler("muss_aendern", "braucht ein neues Kennwort.");
        }
        // An emptied default database or language is an error rather than a reset.
        Dialogfeld? db = Hole("standarddatenbank");
        if (db is { Geaendert: true })
        {
            string datenbank = Sicherheit.NameOderNull("standarddatenbank", db) ?? throw Dialoge.Feldfehler("standarddatenbank", "braucht den Namen einer Datenbank.");
            b.Anweisung("ALTER LOGIN " + login + " WITH DEFAULT_DATABASE = " + TsqlText.Klammer(datenbank), Skriptphase.Anlegen);
        }
        Dialogfeld? sprache = Hole("standardsprache");
        if (sprache is { Geaendert: true })
        {
            string verzeichnis = Sicherheit.NameOderNull("standardsprache", sprache) ?? throw Dialoge.Feldfehler("standardsprache", "braucht den Namen einer Sprache.");
            b.Anweisung("ALTER LOGIN " + login + " WITH DEFAULT_LANGUAGE = " + TsqlText.Klammer(verzeichnis), Skriptphase.Anlegen);
        }
        // Server role removals are added in the restricting phase, before the connection and
        // enabled changes.
        foreach (var (rolle, jetzt, frueher) in rollen)
        {
            if (frueher && !jetzt)
            {
                b.Anweisung("ALTER SERVER ROLE " + TsqlText.Klammer(rolle) + " DROP MEMBER " + login, Skriptphase.Einschraenkend);
            }
        }
        // Connection and enabled state produce statements only if their fields changed; an
        // untouched page leaves both as they are.
        Dialogfeld? verbindungFeld = felder.Hole("status", "verbindung");
        Dialogfeld? verbindung = verbindungFeld is { Geaendert: true } ? verbindungFeld : null;
        bool verweigert = verbindung is not null && Dialoge.AusListe(verbindung, Verbindungen) == Verbindungen[1];
        if (verbindung is not null && verweigert)
        {
            b.Anweisung("DENY CONNECT SQL TO " + login, Skriptphase.Einschraenkend);
        }
        Dialogfeld? aktiviertFeld = felder.Hole("status", "aktiviert");
        Dialogfeld? aktiviert = aktiviertFeld is { Geaendert: true } ? aktiviertFeld : null;
        // A changed enabled switch turned off yields DISABLE here; turned on it yields ENABLE
        // among the widening statements.
        bool soll = aktiviert is not null && Dialoge.Wahrheit(aktiviert);
        if (aktiviert is not null && !soll)
        {
            b.Anweisung("ALTER LOGIN " + login + " DISABLE", Skriptphase.Einschraenkend);
        }
        // Role additions follow in the widening phase, apart from the removals above.
        foreach (var (rolle, jetzt, frueher) in rollen)
        {
            if (!frueher && jetzt)
            {
                b.Anweisung("ALTER SERVER ROLE " + TsqlText.Klammer(rolle) + " ADD MEMBER " + login, Skriptphase.Erweiternd);
            }
        }
        // A changed connection choice of Erteilen produces an explicit GRANT, which lifts an
        // earlier DENY.
        if (verbindung is not null && !verweigert)
        {
            b.Anweisung("GRANT CONNECT SQL TO " + login, Skriptphase.Erweiternd);
        }
        if (aktiviert is not null && soll)
        {
            b.Anweisung("ALTER LOGIN " + login + " ENABLE", Skriptphase.Erweiternd);
        }
    }

    // Die Zuordnung folgt zeilenweise dem ganzen Vergleich: eine neue Datenbank legt den Benutzer
    // an, eine verschwundene löscht ihn, ein anderer Name benennt um, ein anderes Schema setzt um,
    // die Rollen rücken um.
    private static void ZuordnungAendern(Dialogfeld feld, Sicherheit.Skriptbau b, string login)
    {
        // Compares the current grid with its original state, row by row, keyed by database name.
        List<Eintrag> jetzt = LiesZuordnung(feld, false);
        // Duplicate databases are already rejected by LiesZuordnung, so each key holds one earlier
        // row.
        Dictionary<string, Eintrag> frueher = new(StringComparer.OrdinalIgnoreCase);
        foreach (Eintrag e in LiesZuordnung(feld, true))
        {
            frueher[e.Datenbank] = e;
        }
        // Collects the current databases so the final loop can find the ones that were removed.
        HashSet<string> vorhanden = new(StringComparer.OrdinalIgnoreCase);
        foreach (Eintrag e in jetzt)
        {
            vorhanden.Add(e.Datenbank);
            // A database with no earlier row gets a new user with its roles, just as for a new
            // login.
            if (!frueher.TryGetValue(e.Datenbank, out Eintrag? vorher))
            {
                NeuerBenutzer(b, e, login);
                continue;
            }
            string benutzer = e.Benutzer;
            // The name comparison is ordinal, so a change only in case counts as a rename.
            bool umbenannt = !string.Equals(vorher.Benutzer, e.Benutzer, StringComparison.Ordinal);
            bool schemaAnders = !string.Equals(vorher.Schema, e.Schema, StringComparison.Ordinal);
            // Roles are compared case-insensitively; example: earlier [r1], now [R1, r2] gives
            // dazu = [r2] and weg empty.
            List<string> dazu = e.Rollen.Where(r => !vorher.Rollen.Contains(r, StringComparer.OrdinalIgnoreCase)).ToList();
            List<string> weg = vorher.Rollen.Where(r => !e.Rollen.Contains(r, StringComparer.OrdinalIgnoreCase)).ToList();
            // Unchanged rows produce no statements and no switch into their database.
            if (!umbenannt && !schemaAnders && dazu.Count == 0 && weg.Count == 0)
            {
                continue;
            }
            // Clearing a schema that was set is rejected, as there is no statement to unset it.
            if (schemaAnders && e.Schema is null)
            {
                throw Dialoge.Feldfehler("zuordnung",
                    $"braucht für den Benutzer \"{Dialoge.Kuerze(benutzer)}\" ein Standardschema (dbo setzt es zurück); SQL Server kennt kein DEFAULT_SCHEMA = NULL.");
            }
            // Example: earlier user u1, now u2 with role r2 added gives ALTER USER [u1] WITH NAME
            // = [u2], then ALTER ROLE [r2] ADD MEMBER [u2].
            b.InDatenbank(e.Datenbank);
            string kennung = TsqlText.Klammer(benutzer);
            // The rename comes first, so the schema and role statements below can already use the
            // new name.
            if (umbenannt)
            {
                b.Anweisung("ALTER USER " + TsqlText.Klammer(vorher.Benutzer) + " WITH NAME = " + kennung, Skriptphase.Anlegen);
            }
            if (schemaAnders)
            {
                b.Anweisung("ALTER USER " + kennung + " WITH DEFAULT_SCHEMA = " + TsqlText.Klammer(e.Schema), Skriptphase.Anlegen);
            }
            foreach (string rolle in weg)
            {
                b.Anweisung("ALTER ROLE " + TsqlText.Klammer(rolle) + " DROP MEMBER " + kennung, Skriptphase.Einschraenkend);
            }
            foreach (string rolle in dazu)
            {
                b.Anweisung("ALTER ROLE " + TsqlText.Klammer(rolle) + " ADD MEMBER " + kennung, Skriptphase.Erweiternd);
            }
        }
        // A database present before and now missing from the grid gets its user dropped.
        foreach (Eintrag vorher in frueher.Values)
        {
            if (!vorhanden.Contains(vorher.Datenbank))
            {
                b.InDatenbank(vorher.Datenbank);
                b.Anweisung("DROP USER " + TsqlText.Klammer(vorher.Benutzer), Skriptphase.Einschraenkend);
                // Each drop also adds a note warning that the drop fails if the user owns schemas
                // or objects.
                b.Hinweise.Add($"Der Benutzer {TsqlText.Klammer(vorher.Benutzer)} wird in der Datenbank {TsqlText.Klammer(vorher.Datenbank)} gelöscht; besitzt er Schemas oder Objekte, scheitert das.");
            }
        }
    }

    /// <summary>
    /// One mapping row; a null schema means the grid cell was empty or blank.
    /// </summary>
    private sealed record Eintrag(string Datenbank, string Benutzer, string? Schema, List<string> Rollen);
}
