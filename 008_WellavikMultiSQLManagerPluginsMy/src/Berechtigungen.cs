/*
 * Reads the privileges an account holds on MySQL or MariaDB and turns edits of the privilege grid
 * into REVOKE and GRANT statements. VorhandeneAsync queries information_schema and
 * mysql.procs_priv, groups the rows per target and passes each group through Nimm. Nimm maps the
 * rights into grid rows and counts those without a model counterpart; these counts become a note.
 * SkriptAsync compares the original and the edited grid per class and element, resolves each
 * changed target on the server via ZielAsync, and emits statements through the Skriptbau. Wirkung
 * and Rest then add notes, and Elementname, OhneMuster and MitMaske convert between quoted names
 * and the wildcard-escaped database names used at db.* level.
 */
using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Die Berechtigungen eines Kontos auf MySQL und MariaDB: die vorhandenen Rechte als Rasterzeilen
/// lesen und Änderungen des Rasters als GRANT und REVOKE ins Skript schreiben.
///
/// Server-, Datenbank- und Tabellenrechte kommen aus information_schema, Routinenrechte aus
/// mysql.procs_priv. Spaltenrechte und Rechte auf ein Muster von Datenbanknamen werden nur gezählt
/// und nicht geändert.
/// </summary>
internal static class Berechtigungen {
    /// <summary>
    /// Spaltenmuster und Deckel der Zeilenauswertung.
    /// </summary>
    private const int ZKlasse = 0, ZElement = 1, ZRecht = 2, ZErteilen = 3, ZMit = 4, ZVerweigern = 5;

    /// <summary>
    /// Appended to every list query so that each read returns at most 100000 rows; the COUNT query
    /// needs no cap.
    /// </summary>
    private const string Deckel = " LIMIT 100000";

    /// <summary>
    /// Die vorhandenen Berechtigungen als Zeilen, dazu ein Hinweis auf die nicht angezeigten Rechte
    /// und die Server-Rechte des Kontos.
    /// </summary>
    internal static async ValueTask<(List<IReadOnlyList<string>> Zeilen, string? Hinweis, HashSet<string> Global)> VorhandeneAsync(Sitzungskontext k, Sicherheit.Konto konto, string grantee,
    CancellationToken ct) {
        // Chooses the MariaDB or MySQL variant of every privilege mapping used below.
        var mariaDb = k.Faehigkeiten.Server.IstMariaDb;
        var zeilen = new List<IReadOnlyList<string>>();
        var unbekannt = 0;
        var muster = 0;
        // Each query matches the account under two grantee forms, the given string as @g and the
        // form from Sicherheit.GranteeOhneRechner as @r.
        var g = new[] { ("@g", grantee), ("@r", Sicherheit.GranteeOhneRechner(konto, grantee)) };
        // Server-Rechte und GRANT OPTION aus derselben Tabelle.
        var global = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // MySQL stores GRANT OPTION per row, so one grantable server row marks the whole server
        // target as grantable.
        var globalMit = false;
        var a = await Skripte.LiesAsync(k.Verbindung,
            "SELECT PRIVILEGE_TYPE, IS_GRANTABLE FROM information_schema.USER_PRIVILEGES WHERE GRANTEE IN (@g, @r)" + Deckel, g, ct).ConfigureAwait(false);
        foreach (var z in a.Item2) {
            // USAGE ist der Weg zum Server und hat kein Gegenstück im Modell.
            var r = Dialoge.Zelle(z, 0);
            // The pattern skips null and empty cells along with USAGE.
            if (r is { Length: > 0 } && !string.Equals(r, "USAGE", StringComparison.OrdinalIgnoreCase)) {
                // Upper-casing lets the later check against "CREATE" and "CREATE USER" work, and
                // the case-insensitive set merges duplicates that both grantee forms return.
                global.Add(r.ToUpperInvariant());
            }
            globalMit |= string.Equals(Dialoge.Zelle(z, 1), "YES", StringComparison.OrdinalIgnoreCase);
        }
        // Mit den Kernrechten zählen alle Server-Rechte als ohne Gegenstück; sonst bleiben CREATE
        // und CREATE USER außen vor.
        if (Sicherheit.HatKernrechte(global)) {
            // No server rows are produced in this branch, but the set is still returned to the
            // caller.
            unbekannt += global.Count;
        }
        else {
            var ohne = new List<string>();
            foreach (var r in global) {
                // These two rights produce neither a row nor a count toward the note.
                if (r is "CREATE" or "CREATE USER")
                    continue;
                ohne.Add(r);
            }
            unbekannt += Nimm(zeilen, Myobjektart.Server, "*.*", ohne, globalMit, mariaDb);
        }
        // Datenbank-Rechte, je Datenbank zusammengefasst; Rechte auf ein Muster werden nur gezählt.
        var schemas = new SortedDictionary<string, (List<string> Rechte, bool Mit)>(StringComparer.Ordinal);
        a = await Skripte.LiesAsync(k.Verbindung,
            "SELECT TABLE_SCHEMA, PRIVILEGE_TYPE, IS_GRANTABLE FROM information_schema.SCHEMA_PRIVILEGES WHERE GRANTEE IN (@g, @r)" + Deckel, g, ct).ConfigureAwait(false);
        foreach (var z in a.Item2) {
            var schema = Dialoge.Zelle(z, 0);
            var recht = Dialoge.Zelle(z, 1);
            if (schema is null || recht is null) {
                continue;
            }
            // OhneMuster turns an escaped name into the literal one, so "my\_db" becomes "my_db".
            // An unescaped wildcard, as in "my_db", yields null and is only counted.
            var wohin = OhneMuster(schema);
            if (wohin is null) {
                muster++;
                continue;
            }
            // The list inside the tuple is shared, so adding to it updates the stored entry. The
            // ordinal SortedDictionary yields the rows sorted by schema name.
            var (rechte, mit) = schemas.TryGetValue(wohin, out var alt) ? alt : ([], false);
            rechte.Add(recht.ToUpperInvariant());
            // The tuple is written back because its bool is a copy. One grantable row makes the
            // whole database grantable.
            schemas[wohin] = (rechte, mit || string.Equals(Dialoge.Zelle(z, 2), "YES", StringComparison.OrdinalIgnoreCase));
        }
        foreach (var (schema, (rechte, mit)) in schemas) {
            unbekannt += Nimm(zeilen, Myobjektart.Datenbank, MyText.Bezeichner(schema), rechte, mit, mariaDb);
        }
        // Tabellen- und Sichtrechte; eine Zeile je Tabelle.
        var tabellen = new SortedDictionary<(string, string), (List<string> Rechte, bool Mit)>();
        a = await Skripte.LiesAsync(k.Verbindung,
            "SELECT TABLE_SCHEMA, TABLE_NAME, PRIVILEGE_TYPE, IS_GRANTABLE FROM information_schema.TABLE_PRIVILEGES WHERE GRANTEE IN (@g, @r)" + Deckel, g, ct).ConfigureAwait(false);
        foreach (var z in a.Item2) {
            var schema = Dialoge.Zelle(z, 0);
            var name = Dialoge.Zelle(z, 1);
            var recht = Dialoge.Zelle(z, 2);
            if (schema is null || name is null || recht is null) {
                continue;
            }
            // Several rows for the same schema and table merge into one entry; the sort uses the
            // tuple's default comparison.
            var (rechte, mit) = tabellen.TryGetValue((schema, name), out var alt) ? alt : ([], false);
            rechte.Add(recht.ToUpperInvariant());
            tabellen[(schema, name)] = (rechte, mit || string.Equals(Dialoge.Zelle(z, 3), "YES", StringComparison.OrdinalIgnoreCase));
        }
        foreach (var ((schema, name), (rechte, mit)) in tabellen) {
            unbekannt += Nimm(zeilen, Myobjektart.Tabelle, MyText.Zweiteilig(schema, name), rechte, mit, mariaDb);
        }
        // Routinenrechte aus mysql.procs_priv; "Grant" in Proc_priv ist die Weitergabe.
        a = await Skripte.LiesAsync(k.Verbindung,
            "SELECT Db, Routine_name, Routine_type, Proc_priv FROM mysql.procs_priv WHERE User = @u AND Host = @h ORDER BY Db, Routine_name" + Deckel,
            [("@u", konto.Name), ("@h", konto.Rechner)], ct).ConfigureAwait(false);
        // This query matches User and Host directly, not the grantee string, so it uses the
        // account's name and host.
        foreach (var z in a.Item2) {
            var schema = Dialoge.Zelle(z, 0);
            var name = Dialoge.Zelle(z, 1);
            if (schema is null || name is null) {
                continue;
            }
            // Any routine type other than FUNCTION is treated as a procedure.
            var klasse = string.Equals(Dialoge.Zelle(z, 2), "FUNCTION", StringComparison.OrdinalIgnoreCase)
                ? Myobjektart.Funktion
                : Myobjektart.Prozedur;
            var rechte = new List<string>();
            var mit = false;
            // Proc_priv is a comma-separated set. For example, "Execute,Grant" gives the rights
            // [EXECUTE] with mit set to true.
            foreach (var recht in (Dialoge.Zelle(z, 3) ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
                if (string.Equals(recht, "Grant", StringComparison.OrdinalIgnoreCase)) {
                    mit = true;
                }
                else {
                    rechte.Add(recht.ToUpperInvariant());
                }
            }
            // The "()" suffix is what Elementname later recognizes as a routine.
            unbekannt += Nimm(zeilen, klasse, MyText.Zweiteilig(schema, name) + "()", rechte, mit, mariaDb);
        }
        // Nur zählen: die Spaltenrechte bleiben unangetastet auf dem Server.
        a = await Skripte.LiesAsync(k.Verbindung,
            "SELECT COUNT(*) FROM information_schema.COLUMN_PRIVILEGES WHERE GRANTEE IN (@g, @r)", g,
            ct).ConfigureAwait(false);
        // If no row comes back, an empty row is used, and a count that Dialoge.Zahl cannot read
        // becomes 0.
        var spalten = a.Item2 is [{ } e, ..] ? e : [];
        var bleibt = Dialoge.Zahl(Dialoge.Zelle(spalten, 0)) ?? 0;
        var hinweis = new StringBuilder();
        // The three parts are separated by one space, and the note is null when all counts are
        // zero.
        if (unbekannt > 0) {
            hinweis.Append(unbekannt.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(" Recht(e) ohne Gegenstück im Rechtemodell (etwa DROP, INDEX, TRIGGER, EVENT, FILE, RELOAD) bzw. in sysadmin enthalten; sie werden nicht angezeigt und nicht geändert.");
        }
        if (muster > 0) {
            hinweis.Append(hinweis.Length == 0 ? string.Empty : " ")
                .Append(muster.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(" Recht(e) auf ein Muster von Datenbanknamen (mit _ oder % als Platzhalter) werden nicht angezeigt und nicht geändert.");
        }
        if (bleibt > 0) {
            hinweis.Append(hinweis.Length == 0 ? string.Empty : " ")
                .Append(bleibt.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(" Recht(e) auf einzelne Spalten werden nicht angezeigt und nicht geändert.");
        }
        // The server rights are returned even when they were only counted and produced no row.
        return (zeilen, hinweis.Length == 0 ? null : hinweis.ToString(), global);
    }

    /// <summary>
    /// Legt die Rechte einer Zeile in das Rechtemodell.
    /// Gibt die Anzahl der Rechte ohne Gegenstück zurück.
    /// </summary>
    private static int Nimm(List<IReadOnlyList<string>> zeilen, Myobjektart art, string element, List<string> rechte, bool mit, bool mariaDb) {
        // ZuModell gives the model rights that exist for this target kind and the number of MySQL
        // rights that have none.
        var (ankommt, unbekannt) = Rechteabbildung.ZuModell(art, rechte, mariaDb);
        foreach (var recht in ankommt) {
            // The columns follow ZKlasse to ZVerweigern: granted is "1" and deny is "0". Every
            // right of the target carries the same grant flag because MySQL keeps one grant option
            // per target.
            zeilen.Add(new[] { Rechteabbildung.Klasse(art), element, recht, "1", mit ? "1" : "0", "0" });
        }
        return unbekannt;
    }

    /// <summary>
    /// Den Schemanamen aus information_schema.SCHEMA_PRIVILEGES lesen: ein Platzhalter mit Rückstrich
    /// (\% oder \_) steht wörtlich. null bei einem Platzhalter ohne Rückstrich oder einem Rückstrich
    /// vor einem anderen Zeichen.
    /// </summary>
    internal static string? OhneMuster(string muster) {
        // For example, "a\%b" gives "a%b", while "a%b", "a\b" and a trailing backslash all give
        // null.
        var text = new StringBuilder(muster.Length);
        for (var j = 0; j < muster.Length; j++) {
            var z = muster[j];
            if (z == '\\') {
                // Only a backslash followed by % or _ is an escape; the escaped character is
                // copied and skipped.
                if (j + 1 < muster.Length && muster[j + 1] is '%' or '_') {
                    text.Append(muster[++j]);
                }
                else {
                    return null;
                }
            }
            else if (z is '%' or '_') {
                return null;
            }
            else {
                text.Append(z);
            }
        }
        return text.ToString();
    }

    /// <summary>
    /// Ein wörtlicher Datenbankname als Muster: die Platzhalter % und _ bekommen den Rückstrich.
    /// </summary>
    internal static string MitMaske(string datenbank) {
        // For example, "a_b" becomes "a\_b". A backslash itself is not escaped, which is why
        // ZielAsync rejects database names containing one.
        return datenbank.Replace("_", "\\_", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal);
    }

    /// <summary>
    /// Liest ein Element als eine oder zwei MySQL-Kennungen (`db` oder `db`.`tabelle`), mit () am
    /// Ende als Routine; null bei allem anderen.
    /// </summary>
    internal static (List<string> Teile, bool Routine)? Elementname(string text) {
        // For example, "`db`.`t`" gives (["db","t"], false), "`s`.`p`()" gives (["s","p"], true),
        // and "`a``b`" gives the single name "a`b".
        var teile = new List<string>();
        var i = 0;
        while (i < text.Length) {
            var name = new StringBuilder();
            if (text[i] == '`') {
                i++;
                var zu = false;
                while (i < text.Length) {
                    if (text[i] == '`') {
                        if (i + 1 < text.Length && text[i + 1] == '`') {
                            name.Append('`');
                            i += 2;
                            continue;
                        }
                        i++;
                        zu = true;
                        break;
                    }
                    name.Append(text[i++]);
                }
                // An unclosed quote or an empty quoted name (``) makes the whole element
                // unreadable.
                if (!zu || name.Length == 0) {
                    return null;
                }
            }
            else {
                // An unquoted name may contain ASCII letters and digits, $, _ and any character
                // from 128 upward.
                while (i < text.Length && (char.IsAsciiLetterOrDigit(text[i]) || text[i] is '$' or '_' || text[i] >= 128)) {
                    name.Append(text[i++]);
                }
                if (name.Length == 0) {
                    return null;
                }
            }
            teile.Add(name.ToString());
            // Three or more parts are rejected.
            if (teile.Count > 2) {
                return null;
            }
            if (i == text.Length) {
                return (teile, false);
            }
            // Any character other than a dot ends the name list, and the rest must then be exactly
            // "()".
            if (text[i] != '.') {
                break;
            }
            i++;
        }
        // A trailing dot, as in "db.", also reaches this line with an empty rest and gives null.
        // Text that starts with "(" fails earlier, because a routine needs at least one name.
        return text.AsSpan(i).SequenceEqual("()") ? (teile, true) : null;
    }

    /// <summary>
    /// Error for a target that parses correctly but does not exist on the server.
    /// </summary>
    private static ArgumentException Fehl(string klasse, string element) {
        return Dialoge.Feldfehler("berechtigungen",
            $"nennt das Element {Dialoge.Zeige(element)} der Klasse {klasse}, das es auf dem Server nicht gibt.");
    }

    /// <summary>
    /// Schreibt die Änderungen der Berechtigungen ins Skript; gibt zurück, ob gefährliche Rechte
    /// erteilt werden.
    /// </summary>
    internal static async ValueTask<bool> SkriptAsync(Sitzungskontext k, Dialoge.Felder felder, string konto,
    bool alleEntzogen, bool sysadmin, HashSet<string> rollen, Sicherheit.Skriptbau b, CancellationToken ct) {
        var neu = felder.Hole("sicherungsfaehige", "berechtigungen");
        // Nothing is written unless the grid was edited or all rights were already revoked, and in
        // that case there is no dangerous grant.
        if (neu is null || !(Dialoge.RasterGeaendert(neu) || alleEntzogen)) {
            return false;
        }
        var gefaehrlichErteilt = false;
        var mariaDb = k.Faehigkeiten.Server.IstMariaDb;
        var bestaetigung = felder.Hole("sicherungsfaehige", "bestaetigung_gefaehrlich");
        var bestaetigt = bestaetigung is not null && Dialoge.Wahrheit(bestaetigung);
        // The rows with ursprung true give the state before editing; both calls validate their
        // rows and can throw.
        var alt = Zeilen(k, neu, true, mariaDb);
        var neue = Zeilen(k, neu, false, mariaDb);
        // Targets are kept in first-seen order, new grid first and then the old, so the statements
        // follow that order.
        var ziele = new List<(string, string)>();
        foreach (var quelle in new[] { neue, alt }) {
            foreach (var (klasse, element, _) in quelle.Keys) {
                if (!ziele.Contains((klasse, element))) {
                    ziele.Add((klasse, element));
                }
            }
        }
        // Rechte, die nach dem Skript bestehen.
        var neuJeMySql = new List<(Ziel Ziel, string Recht)>();
        // Rechte, die das Skript entzieht.
        var entzogen = new List<(Ziel Ziel, string Recht)>();
        foreach (var (klasse, element) in ziele) {
            var altHier = Teil(alt, klasse, element);
            var neuHier = Teil(neue, klasse, element);
            var server = klasse == "SERVER";
            // Clearing the old server row means every server right still ticked in the grid counts
            // as newly granted and is scripted again.
            if (server && alleEntzogen) {
                // Alle Rechte sind schon entzogen: die Server-Zeile gilt als vorher leer.
                altHier.Clear();
            }
            // Unchanged targets get no statement, but their server and database rights are
            // recorded as remaining so that Wirkung and Rest see them. Unchanged table and routine
            // rights are not recorded.
            if (Gleich(altHier, neuHier)) {
                // Unverändert: Server- und Datenbankrechte zählen trotzdem als bestehend.
                if (server || klasse == "DATABASE") {
                    // `db`.* (DATABASE) und `db`.`tabelle` (OBJECT) sind bei MySQL verschiedene Ziele.
                    var vorgabe = server ? new Ziel(Myobjektart.Server, "*.*", null)
                        : Elementname(element) is { Routine: false, Teile: [var ort] }
                            ? new Ziel(Myobjektart.Datenbank, MyText.Bezeichner(MitMaske(ort)) + ".*", ort)
                            : null;
                    if (vorgabe is not null) {
                        foreach (var recht in neuHier.Keys) {
                            // Rights without a MySQL mapping are silently left out here, since
                            // nothing is scripted for this target.
                            if (Rechteabbildung.ZuMySql(vorgabe.Art, recht, mariaDb) is { } abbild) {
                                neuJeMySql.Add((vorgabe, abbild.Item1));
                            }
                        }
                    }
                }
                continue;
            }
            // Only changed targets are looked up, and ZielAsync throws when the target is missing
            // or ambiguous.
            var ziel = await ZielAsync(k, klasse, element, ct).ConfigureAwait(false);
            List<string> verlieren = [];
            var erteilen = new List<string>();
            // Neu erteilte gefährliche Rechte; sie brauchen die Bestätigung.
            List<string> zusatz = [];
            // Each right present before or after is checked, so both removals and additions are
            // covered.
            foreach (var recht in Vereinigung(altHier, neuHier)) {
                if (Rechteabbildung.ZuMySql(ziel.Art, recht, mariaDb) is not { } abbild) {
                    throw Dialoge.Feldfehler("berechtigungen", $"nennt das Recht \"{Dialoge.Zeige(recht)}\" auf {Dialoge.Zeige(element)}; es hat für {Artname(ziel.Art)} bei {(mariaDb ? "MariaDB" : "MySQL")} kein Gegenstück und wird nicht ersatzweise erteilt.");
                }
                var (mysql, zusammen) = abbild;
                var vorher = altHier.GetValueOrDefault(recht);
                var nachher = neuHier.GetValueOrDefault(recht);
                // Rechte, die zusammen ein MySQL-Recht bilden, müssen gleich gesetzt sein.
                foreach (var z in zusammen) {
                    if (altHier.GetValueOrDefault(z) != vorher || neuHier.GetValueOrDefault(z) != nachher) {
                        throw Dialoge.Feldfehler("berechtigungen", $"setzt {Dialoge.Zeige(recht)} auf {Dialoge.Zeige(element)} ohne {string.Join(" und ", zusammen)}: zusammen sind sie das eine Recht {mysql}, das sich nur ganz erteilen oder entziehen lässt.");
                    }
                }
                // verlieren and erteilen hold MySQL privilege names without duplicates, because
                // several model rights may map to the same one.
                if (vorher != Zustand.Nichts && !verlieren.Contains(mysql)) {
                    verlieren.Add(mysql);
                }
                if (nachher != Zustand.Nichts && !erteilen.Contains(mysql)) {
                    erteilen.Add(mysql);
                    // A right only needs confirmation when it is newly granted and Gefaehrlich
                    // reports it for this target kind and database.
                    if (vorher == Zustand.Nichts && Rechteabbildung.Gefaehrlich(ziel.Art, recht, ziel.Datenbank)) {
                        zusatz.Add(recht);
                    }
                }
            }
            // Die Weitergabe gilt bei MySQL für alle Rechte auf dem Ziel.
            var mitVor = Mit(altHier) ?? false;
            if (Mit(neuHier) is not { } mit) {
                throw Dialoge.Feldfehler("berechtigungen", "setzt „Mit Erteilung“ auf " + Dialoge.Zeige(element) + " nur für einen Teil der Rechte; bei MySQL gilt die Weitergabe (GRANT OPTION) für alle Rechte auf dem Ziel, darum für alle gleich setzen.");
            }
            // Switching the grant option on counts as a dangerous addition only when some
            // privilege remains granted.
            if (mit && !mitVor && erteilen.Count > 0) {
                zusatz.Add("Weitergabe (GRANT OPTION) auf " + (server ? "*.*" : MyText.Entschaerfe(element)));
            }
            if (zusatz.Count > 0) {
                gefaehrlichErteilt = true;
                // The exception aborts the whole script build, so no statement from this call is
                // used.
                if (!bestaetigt) {
                    throw Dialoge.Feldfehler("berechtigungen", $"erteilt auf {Dialoge.Zeige(element)} {string.Join(", ", zusatz)}; das ist gefährlich (serverweit oder auf die Datenbank mysql) und braucht die ausdrückliche Bestätigung (Feld „bestaetigung_gefaehrlich“ auf dieser Seite).");
                }
                b.Hinweis("Diese Rechte auf " + MyText.Entschaerfe(element) + " sind gefährlich: " + string.Join(", ", zusatz) + " (Referenzhandbuch 8.4, „Privilege-Granting Guidelines“).");
            }
            // Entzogen wird, was vorher bestand und nachher fehlt; erteilt, was neu dazukommt.
            var rest = new List<string>();
            foreach (var recht in verlieren) {
                if (!erteilen.Contains(recht)) {
                    rest.Add(recht);
                    entzogen.Add((ziel, recht));
                }
            }
            var wer = new List<string>();
            foreach (var recht in erteilen) {
                if (!verlieren.Contains(recht)) {
                    wer.Add(recht);
                }
                // Every privilege that exists afterwards is recorded, including those kept without
                // a new GRANT.
                neuJeMySql.Add((ziel, recht));
            }
            if (rest.Count > 0) {
                // Revokes go into the restricting phase and grants into the widening phase, so the
                // Skriptbau keeps them apart.
                b.Anweisung("REVOKE " + string.Join(", ", rest) + " ON " + ziel.Text + " FROM " + konto, Skriptphase.Einschraenkend);
            }
            // Dropping only the grant option leaves the privileges themselves in place.
            if (mitVor && !mit) {
                b.Anweisung("REVOKE GRANT OPTION ON " + ziel.Text + " FROM " + konto, Skriptphase.Einschraenkend);
            }
            // erzwinge is true only when the grant option is being switched on.
            var erzwinge = mit && !mitVor;
            if (wer.Count > 0) {
                b.Anweisung("GRANT " + string.Join(", ", wer) + " ON " + ziel.Text + " TO " + konto + (erzwinge ? " WITH GRANT OPTION" : string.Empty), Skriptphase.Erweiternd);
            }
            else if (erzwinge && erteilen.Count > 0) {
                // Nur die Weitergabe kommt dazu: die bestehenden Rechte mit WITH GRANT OPTION erneut erteilen.
                b.Anweisung("GRANT " + string.Join(", ", erteilen) + " ON " + ziel.Text + " TO " + konto + " WITH GRANT OPTION", Skriptphase.Erweiternd);
            }
        }
        // Wirkung runs after all targets so it can compare every revoke with every remaining
        // privilege.
        Wirkung(entzogen, neuJeMySql, sysadmin, rollen, b);
        // The notes about the leftover rights after deselecting sysadmin are only needed when all
        // rights were revoked.
        if (alleEntzogen) {
            Rest(neuJeMySql, rollen, b);
        }
        return gefaehrlichErteilt;
    }

    /// <summary>
    /// Hinweise, wenn sysadmin abgewählt wird, das Konto aber Rollen oder Rechte auf die Datenbank
    /// mysql behält.
    /// </summary>
    private static void Rest(List<(Ziel Ziel, string Recht)> bleibt, HashSet<string> rollen, Sicherheit.Skriptbau b) {
        // The role names are sorted ordinally so the note reads the same on every run.
        if (rollen.Count > 0) {
            var quellen = new List<string>(rollen);
            quellen.Sort(StringComparer.Ordinal);
            b.Hinweis("sysadmin abgewählt, aber das Konto behält seine Rollen (" + MyText.Entschaerfe(string.Join(", ", quellen)) + "); was sie serverweit oder auf die Datenbank mysql geben, gilt weiter, sobald eine eingeschaltet ist (SET ROLE oder Standardrolle). Für eine echte Herabstufung auch die Rollen abwählen.");
        }
        var rest = new List<string>();
        foreach (var (ziel, recht) in bleibt) {
            // Server targets carry no database name; each privilege name is listed once, even if
            // it appears on several targets in the mysql database.
            if (ziel.Art != Myobjektart.Server && ziel.Datenbank is not null && Sicherheit.TrifftMysql(ziel.Datenbank) && !rest.Contains(recht)) {
                rest.Add(recht);
            }
        }
        if (rest.Count > 0) {
            b.Hinweis("sysadmin abgewählt, aber das Konto behält Rechte auf die Datenbank mysql (" + string.Join(", ", rest) + "); wer die Rechtetabellen in mysql ändern kann, kann sich jedes Recht selbst geben. Für eine echte Herabstufung auch diese Rechte entziehen.");
        }
    }

    /// <summary>
    /// Hinweise, wo ein Entzug nicht oder nicht ganz wirkt.
    /// </summary>
    private static void Wirkung(List<(Ziel Ziel, string Recht)> entzogen, List<(Ziel Ziel, string Recht)> bleibt, bool sysadmin, HashSet<string> rollen, Sicherheit.Skriptbau b) {
        // Without any revoke there is nothing whose effect could be limited.
        if (entzogen.Count == 0) {
            return;
        }
        if (sysadmin) {
            b.Hinweis("Der Entzug wirkt nicht: das Konto bleibt sysadmin (ALL PRIVILEGES ON *.*) und behält damit jedes entzogene Recht.");
        }
        if (rollen.Count > 0) {
            b.Hinweis("Rechte, die das Konto über seine Rollen (" + MyText.Entschaerfe(string.Join(", ", rollen)) + ") hat, nimmt der Entzug nicht; sie gelten weiter, sobald die Rolle eingeschaltet ist.");
        }
        foreach (var (ziel, recht) in entzogen) {
            foreach (var (andere, hat) in bleibt) {
                // A revoke stays partial when the same privilege remains on a wider target: server
                // level covers any other target, and database level covers tables and routines of
                // the same database. One note is written per match.
                if (andere.Text.Length != 0 && string.Equals(hat, recht, StringComparison.Ordinal) && (andere.Art == Myobjektart.Server && ziel.Art != Myobjektart.Server || andere.Art == Myobjektart.Datenbank && ziel.Art is Myobjektart.Tabelle or Myobjektart.Prozedur or Myobjektart.Funktion && string.Equals(andere.Datenbank, ziel.Datenbank, StringComparison.Ordinal))) {
                    b.Hinweis("Der Entzug von " + recht + " auf " + MyText.Entschaerfe(ziel.Text) + " wirkt nicht ganz: das Recht besteht weiter auf " + MyText.Entschaerfe(andere.Text) + ".");
                }
            }
        }
        // This general note is added once whenever anything was revoked.
        b.Hinweis("Ein REVOKE nimmt nur das Recht auf genau diesem Ziel; ein Recht, das es dort nicht gibt, meldet der Server mit Fehler 1141 bzw. 1147.");
    }

    /// <summary>
    /// Equal means the same rights with the same state; the comparison is ordinal because the
    /// dictionaries built by Teil use the ordinal comparer.
    /// </summary>
    private static bool Gleich(Dictionary<string, Zustand> a, Dictionary<string, Zustand> b) {
        return a.Count == b.Count && a.All(paar => b.TryGetValue(paar.Key, out var z) && z == paar.Value);
    }

    /// <summary>
    /// The keys of a keep their order and new keys of b follow; the Contains check is linear in the
    /// list.
    /// </summary>
    private static List<string> Vereinigung(Dictionary<string, Zustand> a, Dictionary<string, Zustand> b) {
        var alle = new List<string>(a.Keys);
        foreach (var r in b.Keys) {
            if (!alle.Contains(r)) {
                alle.Add(r);
            }
        }
        return alle;
    }

    /// <summary>
    /// Die gemeinsame Weitergabe der Rechte eines Ziels; null, wenn sie nicht für alle gleich ist.
    /// </summary>
    private static bool? Mit(Dictionary<string, Zustand> rechte) {
        // For example, {Erteilt, Erteilt} gives false, {MitErteilung, Erteilt} gives null, and an
        // empty set gives false.
        bool? gemeinsam = null;
        foreach (var wert in rechte.Values) {
            var mit = wert == Zustand.MitErteilung;
            if (gemeinsam is { } alt && alt != mit) {
                return null;
            }
            gemeinsam = mit;
        }
        return gemeinsam ?? false;
    }

    /// <summary>
    /// Selects the rights of one target by exact class and element with a linear scan over all
    /// entries.
    /// </summary>
    private static Dictionary<string, Zustand> Teil(Dictionary<(string Klasse, string Element, string Recht), Zustand> d, string klasse, string element) {
        var teil = new Dictionary<string, Zustand>(StringComparer.Ordinal);
        foreach (var ((k, e, r), z) in d) {
            if (k == klasse && (e == element)) {
                teil[r] = z;
            }
        }
        return teil;
    }

    /// <summary>
    /// The default branch covers procedures, functions and any other kind.
    /// </summary>
    private static string Artname(Myobjektart art) {
        return art switch {
            Myobjektart.Server => "den Server (*.*)",
            Myobjektart.Datenbank => "eine Datenbank",
            Myobjektart.Tabelle => "eine Tabelle oder Sicht",
            _ => "eine Prozedur oder Funktion",
        };
    }

    /// <summary>
    /// Only rows with Erteilen set become entries, so a missing key means Zustand.Nichts. Rows
    /// without it are still validated.
    /// </summary>
    private static Dictionary<(string Klasse, string Element, string Recht), Zustand> Zeilen(Sitzungskontext k, Dialogfeld feld, bool ursprung, bool mariaDb) {
        var d = new Dictionary<(string, string, string), Zustand>();
        foreach (var z in Dialoge.Zeilen(feld, Sicherheit.Koepfe.Length, ursprung)) {
            // Accepts "1", "0", an empty cell or null; any other value is a field error.
            bool Schalter(int r) {
                return z[r] switch {
                    "1" => true,
                    "0" or "" or null => false,
                    _ => throw Dialoge.Feldfehler(feld.Kennung, "erlaubt in der Spalte \"" + Sicherheit.Koepfe[r] + "\" nur 1 oder 0."),
                };
            }
            var klasse = z[ZKlasse] ?? string.Empty;
            var element = z[ZElement] ?? string.Empty;
            var recht = z[ZRecht] ?? string.Empty;
            if (Schalter(ZVerweigern)) {
                // The reason recorded in the capabilities is shown when one exists, otherwise a
                // default text.
                throw Dialoge.Feldfehler(feld.Kennung, "verlangt Verweigern (DENY), das ist deaktiviert: " + (k.Faehigkeiten.Gruende.TryGetValue(Faehigkeit.Verweigern, out var grund) && !string.IsNullOrWhiteSpace(grund) ? grund : "MySQL und MariaDB kennen kein DENY."));
            }
            var erteilen = Schalter(ZErteilen);
            var mit = Schalter(ZMit);
            if (mit && !erteilen) {
                throw Dialoge.Feldfehler(feld.Kennung, "verlangt „Mit Erteilung“ ohne „Erteilen“.");
            }
            // Ein gültiges Gegenstück im Modell ist Voraussetzung; es wird nicht ersatzweise erteilt.
            if (!Rechteabbildung.Gueltig(recht) || !Rechteabbildung.Rechte(klasse, mariaDb).Contains(recht)) {
                throw Dialoge.Feldfehler(feld.Kennung, $"nennt das Recht \"{Dialoge.Zeige(recht)}\" der Klasse \"{Dialoge.Zeige(klasse)}\"; es hat bei {(mariaDb ? "MariaDB" : "MySQL")} kein Gegenstück und wird nicht ersatzweise erteilt.");
            }
            // The element must have 1 to 2000 characters and contain no control characters.
            if (element.Length is > 2000 or 0 || element.Any(char.IsControl)) {
                throw Dialoge.Feldfehler(feld.Kennung, "nennt ein leeres oder ungültiges Element.");
            }
            // Granting the same class, element and right twice is an error; a repeated unchecked
            // row is not.
            if (erteilen && !d.TryAdd((klasse, element, recht), mit ? Zustand.MitErteilung : Zustand.Erteilt)) {
                throw Dialoge.Feldfehler(feld.Kennung, $"nennt das Recht \"{recht}\" auf {Dialoge.Zeige(element)} mehrfach.");
            }
        }
        return d;
    }

    /// <summary>
    /// Das Ziel einer Zeile: SERVER verlangt *.*, DATABASE eine vorhandene Datenbank, OBJECT eine
    /// vorhandene Tabelle, Sicht oder Routine.
    /// </summary>
    private static async ValueTask<Ziel> ZielAsync(Sitzungskontext k, string klasse, string element, CancellationToken ct) {
        // The server class accepts only the literal "*.*".
        if (klasse == "SERVER") {
            return element == "*.*"
                ? new Ziel(Myobjektart.Server, "*.*", null)
                : throw Dialoge.Feldfehler("berechtigungen", "nennt das Element " + Dialoge.Zeige(element) + " der Klasse SERVER; dort gilt nur *.*.");
        }
        var teile = Elementname(element) ?? throw Dialoge.Feldfehler("berechtigungen", "nennt das Element " + Dialoge.Zeige(element) + ", das sich nicht lesen lässt (`db`, `db`.`tabelle` oder `db`.`routine`()).");
        var c = k.Verbindung;
        switch (klasse) {
            // A database must be a single name without "()".
            case "DATABASE" when teile.Teile is [var db] && !teile.Routine:
                // MitMaske escapes only % and _, so a backslash in the name would change the
                // pattern at db.* level.
                if (db.Contains('\\', StringComparison.Ordinal)) {
                    throw Dialoge.Feldfehler("berechtigungen", "nennt eine Datenbank mit Rückstrich; auf der Ebene db.* ist er Teil eines Musters, darum schreibt das Plugin ihn nicht.");
                }
                // The ON text uses the escaped name, while Datenbank keeps the literal one; for
                // example, "a_b" is written from "a\_b" followed by ".*".
                return (await Skripte.LiesAsync(c,
                    "SELECT SCHEMA_NAME FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = @db",
                    [("@db", db)], ct).ConfigureAwait(false)).Item2 is [_, ..]
                    ? new Ziel(Myobjektart.Datenbank, MyText.Bezeichner(MitMaske(db)) + ".*", db)
                    : throw Fehl(klasse, element);
            // Two names without "()" must be a table, a view or a system-versioned table.
            case "OBJECT" when teile.Teile is [var schema, var art] && !teile.Routine: {
                var tabellen = await Skripte.LiesAsync(c,
                    "SELECT TABLE_TYPE FROM information_schema.TABLES WHERE TABLE_SCHEMA = @db AND TABLE_NAME = @n",
                    [("@db", schema), ("@n", art)], ct).ConfigureAwait(false);
                var vorhanden = tabellen.Item2 is [var zeile, ..]
                                && Dialoge.Zelle(zeile, 0) is "BASE TABLE" or "VIEW" or "SYSTEM VERSIONED"; // die Versionstabelle ist eine Tabelle mit eigenem Typ
                return vorhanden
                    ? new Ziel(Myobjektart.Tabelle, MyText.Zweiteilig(schema, art), schema)
                    : throw Fehl(klasse, element);
            }
            // Two names with "()" are looked up as a routine.
            case "OBJECT" when teile.Teile is [var schema, var art]:
                var arten = new List<string>();
                foreach (var z in (await Skripte.LiesAsync(c, "SELECT ROUTINE_TYPE FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA = @db AND ROUTINE_NAME = @n", [("@db", schema), ("@n", art)], ct).ConfigureAwait(false)).Item2) {
                    if (Dialoge.Zelle(z, 0) is { } e) {
                        arten.Add(e.ToUpperInvariant());
                    }
                }
                // Exactly one procedure or one function resolves the target; any other non-empty
                // result is reported as ambiguous, and an empty one as missing.
                switch (arten) {
                    case ["PROCEDURE"]:
                        return new Ziel(Myobjektart.Prozedur, "PROCEDURE " + MyText.Zweiteilig(schema, art), schema);
                    case ["FUNCTION"]:
                        return new Ziel(Myobjektart.Funktion, "FUNCTION " + MyText.Zweiteilig(schema, art), schema);
                    case [_, ..]:
                        throw Dialoge.Feldfehler("berechtigungen", "nennt " + Dialoge.Zeige(element) + "; es gibt eine Prozedur und eine Funktion mit diesem Namen, das Recht wäre nicht eindeutig.");
                    default:
                        throw Fehl(klasse, element);
                }
        }
        // Reached when the element's shape does not fit the class, for example a DATABASE with two
        // names or an OBJECT with one.
        throw Dialoge.Feldfehler("berechtigungen", $"nennt das Element {Dialoge.Zeige(element)}, das zur Klasse {Dialoge.Zeige(klasse)} nicht passt (SERVER: *.*; DATABASE: `db`; OBJECT: `db`.`tabelle` oder `db`.`routine`()).");
    }

    /// <summary>
    /// Text is what follows ON in the statements, and Datenbank is the literal database name, null
    /// for the server.
    /// </summary>
    private sealed record Ziel(Myobjektart Art, string Text, string? Datenbank);

    /// <summary>
    /// Nichts is the default value, so GetValueOrDefault treats an absent right as not granted.
    /// </summary>
    private enum Zustand { Nichts, Erteilt, MitErteilung }
}
