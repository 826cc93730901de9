/*
 * Turns the designer dialog's edits of an existing PostgreSQL table into a script wrapped in
 * BEGIN/COMMIT, returned as an Aenderungsskript together with notes for the user. AnwendenAsync
 * reads the table's current state through LeseAsync, checks it against the values the dialog was
 * opened with, validates the wanted columns, and then takes one of two paths. Kleinste emits
 * per-column ALTER TABLE steps; NeuaufbauAsync creates a helper table, copies the rows, drops the
 * old table, renames the helper and rebuilds its dependents. Each wanted column's Nr is the
 * 1-based position of the existing column it came from, or 0 for a new one, and both paths index
 * Ist.Spalten and Ist.Zellen with it. ModellAsync builds the dialog from the same read, so the
 * dialog's original values line up with what PruefeStand compares later.
 */
using System.Data.Common;
using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>Ändert eine bestehende Tabelle nach den Eingaben des Entwurfsdialogs
/// <see cref="Designer"/>. Er liest Spalten und Primärschlüssel und erzeugt die kleinste
/// Folge von <c>ALTER TABLE</c>-Anweisungen. Wo diese nicht reicht (neue Spaltenfolge,
/// geänderter Ausdruck einer berechneten Spalte, Tausch von Spaltennamen), baut er die
/// Tabelle über eine Hilfstabelle neu auf. Dabei überträgt er Daten, Primärschlüssel,
/// Einschränkungen, Indizes, Trigger, Kommentare, Besitzer und Rechte.
///
/// <para>Die Skripte stehen in <c>BEGIN</c>/<c>COMMIT</c>. Beim PostgreSQL-Zugang von
/// WellavikSQL rollt DDL nicht zurück; dort ist der Neuaufbau gesperrt, und die kleinste
/// Änderung trägt einen Hinweis.</para></summary>
internal static class DesignerAendern
{
    /// <summary>Anfang des Hinweises zum Neuaufbau.</summary>
    internal const string HinweisNeuaufbau = "Die Tabelle wird neu aufgebaut";

    /// <summary>Grund, warum der Neuaufbau beim PostgreSQL-Zugang von WellavikSQL gesperrt ist.</summary>
    internal const string GrundNeuaufbauWellavikSql = "Der Server rollt DDL in einer Transaktion nicht zurück (KS1, gemessen in K5 Aufgabe 9); ein Neuaufbau könnte bei einem Fehler die Tabelle verlieren. Einfache Änderungen (ohne neue Reihenfolge) bleiben erlaubt";

    /// <summary>Was der Neuaufbau erhält und was verloren geht.</summary>
    private const string HinweisErhalt = "Erhalten bleiben Daten, Primärschlüssel, Einschränkungen, Indizes, Trigger (mit Zustand und Kommentar), Sortierungen, Kommentare, Besitzer, Rechte und Identität (mit ihrem Stand). Verloren gehen Statistiken (ANALYZE nachholen), CLUSTER, REPLICA IDENTITY und der Erteiler der Rechte (danach der Ausführende bzw. Besitzer).";

    /// <summary>Hinweis zur kleinsten Änderung beim PostgreSQL-Zugang von WellavikSQL.</summary>
    internal const string HinweisNichtAtomar = "Beim PostgreSQL-Zugang von WellavikSQL sind diese Schritte nicht atomar (DDL rollt dort nicht zurück, KS1): bricht einer ab, bleiben die vorigen ausgeführt.";

    /// <summary>Erzeugt aus den Eingaben des Designers das Änderungsskript einer bestehenden Tabelle.</summary>
    /// <param name="k">Sitzung und Arbeitsweise.</param>
    /// <param name="bezug">Tabellenknoten.</param>
    /// <param name="felder">Eingaben des Benutzers.</param>
    /// <param name="ct">Abbruchsignal.</param>
    /// <returns>Das Änderungsskript.</returns>
    internal static async ValueTask<Aenderungsskript> AnwendenAsync(Sitzungskontext k, Knoten bezug, Dialoge.Felder felder, CancellationToken ct)
    {
        // Ziel supplies schema (S), name (N) and database (Db) from the node; all reads below use
        // the one connection that Datenbankzugang.MitAsync hands to the lambda.
        var z = Ziel(bezug);
        return await Datenbankzugang.MitAsync(k, z.Db, async (v, c) =>
        {
            // The state is read again on this call rather than taken from the dialog, so the
            // script always matches the table as it is now.
            var ist = await LeseAsync(v, z, c).ConfigureAwait(false);
            // This runs before ist is used for anything else: if the grid text or key that the
            // dialog started from no longer matches the fresh read, the user edited a stale
            // picture and the call throws.
            PruefeStand(felder, ist);
            Dialoge.Gleich(felder, "tabelle", "schema", z.S);
            Dialoge.Gleich(felder, "tabelle", "name", z.N);
            // The user-defined type list is queried only if column checking actually asks for it;
            // it reuses this connection and token.
            var zv = new Lazy<Task<List<string>>>(() => Designer.BenutzertypenAsync(v, c));
            // The checked Soll entries carry Nr values that point into ist.Zellen; the later code
            // indexes with Nr - 1.
            var soll = await Designer.PruefeSpaltenAsync(k, Designer.Spaltenfeld(felder), ist.Zellen, zv).ConfigureAwait(false);
            // An empty column list would amount to dropping every column, so it is rejected as a
            // field error instead.
            if (soll.Count == 0)
                throw Dialoge.Feldfehler("spalten", "braucht mindestens eine Spalte; eine Tabelle löscht der Designer nicht.");
            var (pkName, pk) = Designer.Schluessel(felder, soll, z.N);
            var pkf = felder.Hole("primaerschluessel", "name");
            // If the key-name field exists and was not edited, the table already has a key, and a
            // key is still wanted, the current constraint name is kept. An untouched name field
            // therefore never renames the existing constraint, whatever name Designer.Schluessel
            // derived.
            if (pkf is not null && !pkf.Geaendert && ist.PkName is not null && pk.Count > 0) pkName = ist.PkName;
            var neu = BrauchtNeuaufbau(ist, soll);
            // The rebuild is refused up front on IstWellavikSql servers, before any script text is
            // built; the smaller ALTER path below stays open there.
            if (neu && k.Faehigkeiten.Server.IstWellavikSql)
                throw new InvalidOperationException(
                    "Der Server rollt DDL in einer Transaktion nicht zurück (KS1, gemessen in K5 Aufgabe 9); "
                    + "ein Neuaufbau könnte bei einem Fehler die Tabelle verlieren. Einfache Änderungen (ohne "
                    + "neue Reihenfolge) bleiben erlaubt.");
            // Both paths go through MitRundung, which only appends rounding notes and leaves the
            // script text as it is.
            if (neu) return MitRundung(await NeuaufbauAsync(v, k, ist, soll, pkName, pk, c).ConfigureAwait(false), ist, soll);
            // On the smaller path, AbhaengigeAsync is run only for its checks: it throws if a
            // constraint, index or trigger uses a column that will be dropped. Its result is not
            // needed here.
            var geloescht = Geloescht(ist, soll);
            if (geloescht is not null && geloescht.Count > 0)
                await AbhaengigeAsync(v, ist, geloescht, c).ConfigureAwait(false);
            // The last argument only decides whether the non-atomic note is attached.
            return MitRundung(Kleinste(ist, soll, pkName, pk, k.Faehigkeiten.Server.IstWellavikSql), ist, soll);
        }, ct).ConfigureAwait(false);
    }

    #region Zweitaufruf

    /// <summary>Ist der Neuaufbau nötig? (Bestehende Spalten in neuer Reihenfolge oder nach
    /// einer neuen Spalte, ein geänderter Ausdruck einer berechneten Spalte, oder eine
    /// Umbenennung auf den Namen einer anderen bestehenden Spalte.)</summary>
    /// <param name="ist">Bekannte Spalten.</param>
    /// <param name="soll">Geplante Spalten.</param>
    /// <returns><c>True</c> für den Neuaufbau.</returns>
    private static bool BrauchtNeuaufbau(Ist ist, List<Designer.Soll> soll)
    {
        // bisher holds the largest Nr seen so far, and neu records whether a new column has
        // already appeared.
        int bisher = 0;
        bool neu = false;
        foreach (var s in soll)
        {
            // A new column does not force a rebuild by itself, but any kept column after it does,
            // because ADD COLUMN can only append at the end. Example: Nr order 1, 2, 0 gives
            // false; order 1, 0, 2 gives true.
            if (s.Nr == 0)
            {
                neu = true;
                continue;
            }
            var z = ist.Zellen[s.Nr - 1];
            // Three cases force a rebuild: an existing column moved before an earlier one (Nr
            // order 1, 3, 2 fails at 2), a kept column placed after a new one, or a changed
            // computed expression (null and "" count as equal).
            if (s.Nr < bisher || neu || !Gleich(s.Berechnet, z[Designer.ZBerechnet])) return true;
            bisher = s.Nr;
            // A rename onto the old name of another kept column forces a rebuild, because RENAME
            // would collide. Example: swapping a and b. A rename onto the name of a dropped column
            // does not, since Kleinste drops columns before it renames.
            if (!string.Equals(s.Name, z[Designer.ZName], StringComparison.Ordinal)
                && soll.Any(x => x.Nr > 0 && x.Nr != s.Nr && string.Equals(ist.Zellen[x.Nr - 1][Designer.ZName], s.Name, StringComparison.Ordinal)))
                return true;
        }
        return false;
    }

    #endregion Zweitaufruf

    #region Kleinste Änderung

    /// <summary>Der Tabellenname, zweiteilig.</summary>
    private static string Tabelle(Ist ist) => ist.Ziel.Zweiteilig;

    /// <summary>
    /// Appends one statement of the form "ALTER TABLE schema.table rest;" with a newline; every
    /// step of the smaller path is built this way.
    /// </summary>
    private static void Alter(StringBuilder b, Ist ist, string rest) => b.Append("ALTER TABLE ").Append(Tabelle(ist)).Append(' ').Append(rest).Append(';').Append('\n');

    /// <summary>Die bisherigen Primärschlüsselspalten unter ihren neuen Namen;
    /// <c>null</c>, wenn eine davon wegfällt.</summary>
    private static List<string>? PkNachNamen(Ist ist, List<Designer.Soll> soll)
    {
        // Maps each old key column to its wanted name: find its index in ist.Spalten by old name,
        // then find the Soll entry with Nr = index + 1. Example: key (id), id is column 1, and
        // entry Nr 1 is now named "nr", giving ["nr"].
        var namen = new List<string>();
        foreach (var alt in ist.PkSpalten)
        {
            int i = ist.Spalten.FindIndex(s => s.Name == alt);
            var ziel = i < 0 ? null : soll.Find(s => s.Nr == i + 1);
            // A key column that is dropped, or whose name is not found, makes the whole mapping
            // null; SchluesselGeaendert then treats the key as changed.
            if (ziel is null) return null;
            namen.Add(ziel.Name);
        }
        return namen;
    }

    /// <summary>Weicht der gewünschte Primärschlüssel (Name oder Spalten) vom bisherigen ab?</summary>
    private static bool SchluesselGeaendert(Ist ist, List<Designer.Soll> soll, string pkName, List<string> pk)
    {
        // With no key today, the key counts as changed exactly when one is wanted.
        if (ist.PkName is null) return pk.Count > 0;
        // The key is unchanged only when a key is wanted, its name is the same, and the renamed
        // old columns equal the wanted list in the same order. Any other case, such as removal, a
        // new name, a dropped key column or reordered columns, means drop and re-add.
        if (pk.Count != 0 && string.Equals(pkName, ist.PkName, StringComparison.Ordinal) && PkNachNamen(ist, soll) is { } alt)
            return !alt.SequenceEqual(pk, StringComparer.Ordinal);
        return true;
    }

    /// <summary>
    /// Builds the in-place script in a fixed order: drop the old key, drop unused columns, alter
    /// each kept column, add new columns, add the key. The order matters because each later step
    /// names columns as the earlier steps left them.
    /// </summary>
    private static Aenderungsskript Kleinste(Ist ist, List<Designer.Soll> soll, string pkName, List<string> pk, bool wellavikSql)
    {
        var b = new StringBuilder();
        var pkGeaendert = SchluesselGeaendert(ist, soll, pkName, pk);
        // The old key is dropped before any column is dropped or retyped. Otherwise dropping a key
        // column would remove the constraint with it, and a later DROP CONSTRAINT by name would
        // fail.
        if (pkGeaendert && ist.PkName is not null) Alter(b, ist, "DROP CONSTRAINT " + PgText.Bezeichner(ist.PkName));
        // reiht marks every existing column that some Soll entry still refers to; the unmarked
        // ones are dropped.
        var reiht = new bool[ist.Spalten.Count];
        foreach (var s in soll) if (s.Nr > 0) reiht[s.Nr - 1] = true;
        // Drops come before renames, so a dropped column's name is free when another column is
        // renamed onto it.
        for (int i = 0; i < reiht.Length; i++) if (!reiht[i]) Alter(b, ist, "DROP COLUMN " + PgText.Bezeichner(ist.Spalten[i].Name));
        foreach (var s in soll)
        {
            if (s.Nr == 0) continue;
            var z = ist.Zellen[s.Nr - 1];
            var altName = z[Designer.ZName];
            // In the Zellen layout written by LeseAsync, "1" in the null cell means nullable and
            // "0" means NOT NULL.
            bool altNull = z[Designer.ZNull] == "1";
            // The identity cell holds "ALWAYS", "BY DEFAULT" or null; it is treated as empty text
            // when null.
            var altIdent = z[Designer.ZIdent] ?? string.Empty;
            // A computed column may only be renamed here. Any type change, nullability change,
            // default or identity is a row error, and a changed expression has already been sent
            // to the rebuild by BrauchtNeuaufbau.
            if (z[Designer.ZBerechnet] is not null && (s.TypGeaendert || s.Nullbar != altNull || s.Vorgabe is not null || s.Identitaet.Length > 0))
                throw Designer.ZeilenFehler("spalten", soll.IndexOf(s), s.Name, "Eine berechnete Spalte ändert der Designer nur im Namen (Typ, NULL und Ausdruck über einen Neuaufbau: Ausdruck ändern).");
            var k = "ALTER COLUMN " + PgText.Bezeichner(s.Name);
            var anw = ist.Spalten[s.Nr - 1];
            // The rename comes first, because every later ALTER COLUMN in this loop (k) already
            // uses the new name.
            if (!string.Equals(s.Name, altName, StringComparison.Ordinal)) Alter(b, ist, "RENAME COLUMN " + PgText.Bezeichner(altName) + " TO " + PgText.Bezeichner(s.Name));
            // The identity is dropped before the default is set, because PostgreSQL does not allow
            // SET DEFAULT on an identity column.
            if (altIdent.Length > 0 && s.Identitaet.Length == 0) Alter(b, ist, k + " DROP IDENTITY");
            // The type change keeps the old collation when the new type is collatable, and
            // converts existing values with a USING cast to the new type as returned by
            // Datentyp.OhneTypmod.
            if (s.TypGeaendert)
                Alter(b, ist, k + " TYPE " + s.Typ + Sortierung(anw, s.Typ) + " USING " + PgText.Bezeichner(s.Name) + "::" + Datentyp.OhneTypmod(s.Typ));
            // Gleich treats null and "" as equal, so a blank default field on a column without a
            // default emits nothing.
            if (!Gleich(s.Vorgabe, z[Designer.ZVorgabe]))
                Alter(b, ist, s.Vorgabe is null ? k + " DROP DEFAULT" : k + " SET DEFAULT (" + s.Vorgabe + ")");
            if (s.Nullbar != altNull) Alter(b, ist, k + (s.Nullbar ? " DROP NOT NULL" : " SET NOT NULL"));
            // Adding an identity to a column that had none creates a new sequence, and the setval
            // that follows moves it past the existing data.
            if (altIdent.Length == 0 && s.Identitaet.Length > 0)
            {
                Alter(b, ist, k + " ADD GENERATED " + s.Identitaet + " AS IDENTITY");
                // The new sequence would start at 1; as in the rebuild, it goes on after the
                // largest value.
                b.Append("SELECT pg_catalog.setval(pg_catalog.pg_get_serial_sequence(").Append(PgText.Literal(Tabelle(ist))).Append(", ").Append(PgText.Literal(s.Name))
                    .Append("), COALESCE(max(").Append(PgText.Bezeichner(s.Name)).Append("), 0) + 1, false) FROM ").Append(Tabelle(ist)).Append(';').Append('\n');
            }
            else if (altIdent.Length > 0 && s.Identitaet.Length > 0 && altIdent != s.Identitaet)
                Alter(b, ist, k + " SET GENERATED " + s.Identitaet);
        }
        // New columns are appended last, matching BrauchtNeuaufbau, which only lets this path run
        // when every new column comes after all kept ones.
        foreach (var s in soll)
        {
            if (s.Nr != 0) continue;
            Alter(b, ist, "ADD COLUMN " + Designer.Spaltendefinition(s, s.Name, null, null));
        }
        // The key is added after the renames and new columns, since pk holds the wanted names,
        // which may be new or renamed columns.
        if (pkGeaendert && pk.Count > 0)
            Alter(b, ist, "ADD CONSTRAINT " + PgText.Bezeichner(pkName) + " PRIMARY KEY (" + Designer.Namensliste(pk) + ")");
        // An empty builder means nothing to change. On WellavikSQL the script carries the note that
        // its steps are not atomic.
        if (b.Length > 0) return new Aenderungsskript("BEGIN;\n" + b + "COMMIT;\n", wellavikSql ? new[] { HinweisNichtAtomar } : Array.Empty<string>());
        return Dialoge.Leer;
    }

    /// <summary>Hinweis, wenn ein Typwechsel Skala oder Genauigkeit verkleinert und
    /// vorhandene Werte damit gerundet werden.</summary>
    /// <param name="spalte">Der Spaltenname im Quelltext (wird hier geschützt).</param>
    /// <param name="alt">Der bisherige Typtext.</param>
    /// <param name="neu">Der gewünschte Typtext.</param>
    /// <returns>Der Hinweis oder <c>null</c>.</returns>
    internal static string? Rundungshinweis(string spalte, string? alt, string neu)
        => Datentyp.Rundet(alt, neu)
            ? "Spalte \"" + PgText.Entschaerfe(spalte) + "\": Skala bzw. Genauigkeit verkleinert (" + PgText.Entschaerfe(alt ?? "") + " → " + PgText.Entschaerfe(neu) + "); vorhandene Werte werden gerundet, nicht abgelehnt."
            : null;

    /// <summary>Ergänzt das Skript um die Rundungshinweise der geänderten Spaltentypen;
    /// das Skript selbst bleibt unverändert.</summary>
    /// <param name="skript">Das erzeugte Skript.</param>
    /// <param name="ist">Der gelesene Stand.</param>
    /// <param name="soll">Die Soll-Spaltenliste.</param>
    /// <returns>Das Skript mit etwaigen Rundungshinweisen.</returns>
    private static Aenderungsskript MitRundung(Aenderungsskript skript, Ist ist, List<Designer.Soll> soll)
    {
        // liste is created only when the first note appears, starting as a copy of the script's
        // existing notes, so a script that needs no note is returned as the same object.
        List<string>? liste = null;
        foreach (var s in soll)
        {
            // Only kept columns whose type changed and whose old type text is known are checked;
            // new columns have nothing to round.
            if (s.Nr <= 0 || !s.TypGeaendert || ist.Zellen[s.Nr - 1][Designer.ZTyp] is not { } alt) continue;
            if (Rundungshinweis(s.Name, alt, s.Typ) is { } hinweis)
                (liste ??= [.. skript.Hinweise]).Add(hinweis);
        }
        // The record's with expression replaces only Hinweise; the script text is carried over.
        return liste is null ? skript : skript with { Hinweise = liste };
    }

    /// <summary>Die bisherige Sortierung als <c>COLLATE</c>-Klausel, wenn der neue Typ sortierbar ist.</summary>
    private static string Sortierung(SkripteTabelle.Spalte alt, string typ)
        => alt.Sortierung is { Length: > 0 } c && Datentyp.Sortierbar(typ) ? " COLLATE " + Skripte.Sicher(c, "Die Sortierung einer Spalte") : string.Empty;

    #endregion Kleinste Änderung

    #region Neuaufbau

    /// <summary>Spaltennummern der gelöschten Spalten.</summary>
    private static HashSet<long>? Geloescht(Ist ist, List<Designer.Soll> soll)
    {
        // Collects Spalte.Nummer, the catalog column number that Nutzt compares with conkey,
        // indkey and tgattr, rather than the list position. It always returns a set, which may be
        // empty.
        var reiht = new bool[ist.Spalten.Count];
        foreach (var s in soll) if (s.Nr > 0) reiht[s.Nr - 1] = true;
        var nr = new HashSet<long>();
        for (int i = 0; i < reiht.Length; i++) if (!reiht[i]) nr.Add(ist.Spalten[i].Nummer);
        return nr;
    }

    /// <summary>
    /// Reads the table's dependents: unique, check, exclusion and foreign-key constraints, indexes
    /// not owned by a constraint, and user triggers. Each one is checked against the dropped
    /// columns, and all are returned so the rebuild can recreate them.
    /// </summary>
    private static async ValueTask<(List<object?[]> einschraenkungen, List<object?[]> indizes, List<object?[]> trigger)> AbhaengigeAsync(DbConnection v, Ist ist, HashSet<long> geloescht, CancellationToken ct)
    {
        var z = ist.Ziel;
        // The primary key is left out because both paths handle it themselves. The ORDER BY fixes
        // the order in which the rebuild re-adds them: unique, check, exclusion, then foreign
        // keys, each by name.
        var einschraenkungen = await Skripte.LiesAsync(v,
            """
            SELECT k.conname, k.contype, pg_catalog.pg_get_constraintdef(k.oid),
                   pg_catalog.obj_description(k.oid, 'pg_constraint'), k.conkey::text
            FROM pg_catalog.pg_constraint AS k
            WHERE k.conrelid = (SELECT c.oid FROM pg_catalog.pg_class AS c JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace WHERE n.nspname = $1 AND c.relname = $2 LIMIT 1)
              AND k.contype IN ('u', 'c', 'x', 'f')
            ORDER BY CASE k.contype WHEN 'u' THEN 1 WHEN 'c' THEN 2 WHEN 'x' THEN 3 ELSE 4 END, k.conname
            """, [z.S, z.N], ct).ConfigureAwait(false);
        // Indexes that back a primary-key, unique or exclusion constraint are left out, because
        // ADD CONSTRAINT creates them again. The last column flags expression or partial indexes.
        var indizes = await Skripte.LiesAsync(v,
            """
            SELECT i.relname, pg_catalog.pg_get_indexdef(x.indexrelid), pg_catalog.obj_description(x.indexrelid, 'pg_class'), x.indkey::text,
                   x.indexprs IS NOT NULL OR x.indpred IS NOT NULL
            FROM pg_catalog.pg_index AS x
                 JOIN pg_catalog.pg_class AS i ON i.oid = x.indexrelid
            WHERE x.indrelid = (SELECT c.oid FROM pg_catalog.pg_class AS c JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace WHERE n.nspname = $1 AND c.relname = $2 LIMIT 1)
              AND NOT EXISTS (SELECT 1 FROM pg_catalog.pg_constraint AS k WHERE k.conindid = x.indexrelid AND k.conrelid = x.indrelid AND k.contype IN ('p', 'u', 'x'))
            ORDER BY i.relname
            """, [z.S, z.N], ct).ConfigureAwait(false);
        // Internal triggers are left out; r[4] flags a WHEN condition, and r[2] is the enabled
        // state restored later by TriggerZustand.
        var trigger = await Skripte.LiesAsync(v,
            "SELECT t.tgname, pg_catalog.pg_get_triggerdef(t.oid), t.tgenabled::text, t.tgattr::text, t.tgqual IS NOT NULL, pg_catalog.obj_description(t.oid, 'pg_trigger') FROM pg_catalog.pg_trigger AS t WHERE t.tgrelid = (SELECT c.oid FROM pg_catalog.pg_class AS c JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace WHERE n.nspname = $1 AND c.relname = $2 LIMIT 1) AND NOT t.tgisinternal ORDER BY t.tgname",
            [z.S, z.N], ct).ConfigureAwait(false);
        // Constraints are checked only through their column list (conkey), passing ausdruck false.
        foreach (var r in einschraenkungen) Nutzt(r[4], geloescht, false, ist, "Die Einschränkung", Skripte.Text(r[0], 512));
        // For indexes with an expression or predicate, and triggers with WHEN, the column list
        // does not show every use, so any column drop rejects them outright.
        foreach (var r in indizes) Nutzt(r[3], geloescht, Dialoge.Wahr(r[4]) == true, ist, "Der Index", Skripte.Text(r[0], 512));
        foreach (var r in trigger) Nutzt(r[3], geloescht, Dialoge.Wahr(r[4]) == true, ist, "Der Trigger", Skripte.Text(r[0], 512));
        return (einschraenkungen, indizes, trigger);
    }

    /// <summary>Ersetzt die Tabelle durch eine neu angelegte und überträgt alles.</summary>
    /// <param name="v">Geöffnete Verbindung.</param>
    /// <param name="k">Sitzung (für die Fassungsnummer des Servers).</param>
    /// <param name="ist">Der gelesene Stand.</param>
    /// <param name="soll">Die gewünschten Spalten.</param>
    /// <param name="pkName">Name des Primärschlüssels.</param>
    /// <param name="pk">Spaltenliste des Primärschlüssels.</param>
    /// <param name="ct">Abbruchsignal.</param>
    /// <returns>Skript samt Hinweis.</returns>
    private static async ValueTask<Aenderungsskript> NeuaufbauAsync(
        DbConnection v, Sitzungskontext k, Ist ist, List<Designer.Soll> soll,
        string? pkName, List<string> pk, CancellationToken ct)
    {
        // Rebuilds the table under the helper name and then swaps it in. The order is: create,
        // copy, fix sequences, detach owned sequences, drop the old table, rename, restore owner,
        // key, constraints, indexes, triggers, column names, comments and rights.
        var z = ist.Ziel;
        var zweiteilig = z.Zweiteilig;
        // Pruefabfrage returns one row: the flags in columns 0 to 8 and the blocking counts from
        // column 9 on.
        var kopf = await Skripte.LiesAsync(v, Pruefabfrage, [z.S, z.N], ct).ConfigureAwait(false);
        if (kopf.Count == 0) throw new InvalidOperationException("Die Tabelle " + PgText.Entschaerfe(zweiteilig) + " gibt es nicht (mehr).");
        var altd = kopf[0];
        // LeseAsync also lets partitioned tables ('p') through, but the rebuild accepts only plain
        // tables ('r') that are not partitions themselves.
        if (Skripte.Text(altd[0], 8)?.Trim() != "r" || Dialoge.Wahr(altd[1]) == true)
            throw new NotSupportedException("Die Tabelle " + PgText.Entschaerfe(zweiteilig) + " ist partitioniert oder eine Partition; der Neuaufbau erhält die Partitionierung nicht.");
        if (Dialoge.Wahr(altd[2]) == true)
            throw new NotSupportedException("Die Tabelle " + PgText.Entschaerfe(zweiteilig) + " hat Zeilensicherheit; der Neuaufbau erhält sie nicht.");
        if (Dialoge.Wahr(altd[3]) == true || Dialoge.Wahr(altd[4]) == true)
            throw new NotSupportedException("Die Tabelle " + PgText.Entschaerfe(zweiteilig) + " hat Speicheroptionen oder ist eine typisierte Tabelle; der Neuaufbau erhält das nicht.");
        // Column 9 + j holds the count for Sperrgruende[j]. A null count reads as 1, so an
        // unreadable count also blocks. Example: j = 4 reads column 13, the foreign keys of other
        // tables pointing here.
        for (int j = 0; j < Sperrgruende.Length; j++)
            if ((Skripte.Zahl(altd[9 + j]) ?? 1L) != 0L)
                throw new NotSupportedException("Die Tabelle " + PgText.Entschaerfe(zweiteilig) + " " + Sperrgruende[j] + "; der Neuaufbau erhält das nicht.");
        // relpersistence 'u' carries UNLOGGED over to the new table.
        bool unlogged = Skripte.Text(altd[5], 8)?.Trim() == "u";
        var besitzer = Skripte.Text(altd[6], 512);
        var kommentar = Skripte.Text(altd[7]);
        // A null relacl means the table has only default rights; mitRechten is then false and no
        // GRANT or REVOKE is written. A non-null ACL that cannot be parsed stops the rebuild
        // rather than losing rights.
        var mitRechten = altd[8] is not null;
        var acl = !mitRechten ? new List<Aclposten>() : Skripte.Text(altd[8], 1000000) is { } raw1 ? Rechteabbildung.LiesAcl(raw1) : null;
        if (acl is null)
            throw new InvalidOperationException("Die Rechte der Tabelle " + PgText.Entschaerfe(zweiteilig) + " lassen sich nicht lesen; der Neuaufbau würde sie verlieren.");

        // The same dropped-column set as Geloescht, built inline, and passed on to
        // AbhaengigeAsync.
        var geloescht = new HashSet<long>();
        var reiht = new bool[ist.Spalten.Count];
        foreach (var s in soll) if (s.Nr > 0) reiht[s.Nr - 1] = true;
        for (int i = 0; i < reiht.Length; i++) if (!reiht[i]) geloescht.Add(ist.Spalten[i].Nummer);
        // The old names of the kept columns, used to spot clashes with new columns and to find the
        // owned sequences that must survive.
        var alteNamen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in soll) if (s.Nr > 0) alteNamen.Add(ist.Spalten[s.Nr - 1].Name);
        // Eight hex characters from a new Guid make the helper table, sequence and placeholder
        // names of this run unlikely to clash with existing names.
        var kennung = Guid.NewGuid().ToString("N")[..8];
        // Kept columns are created under their old names, so the copy and the re-added constraint,
        // index and trigger definitions (which use old names) all match. A new column whose wanted
        // name is still an old name gets a placeholder; Umbenennen later sets every wanted name.
        var anlage = new string[soll.Count];
        for (int i = 0; i < soll.Count; i++)
        {
            var s = soll[i];
            anlage[i] = s.Nr > 0 ? ist.Spalten[s.Nr - 1].Name
                : alteNamen.Contains(s.Name) ? "msm_neu_" + kennung + "_" + i.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : s.Name;
        }
        // The dependents are fetched here, so a dropped column in use stops the rebuild before any
        // script is written.
        var (einschraenkungen, indizes, trigger) = await AbhaengigeAsync(v, ist, geloescht, ct).ConfigureAwait(false);
        // Finds sequences with an automatic ('a') dependency on a column of this table, which are
        // sequences owned through OWNED BY.
        var eigene = await Skripte.LiesAsync(v,
            """
            SELECT a.attname, sn.nspname, s.relname
            FROM pg_catalog.pg_depend AS d
                 JOIN pg_catalog.pg_class AS s ON s.oid = d.objid
                 JOIN pg_catalog.pg_namespace AS sn ON sn.oid = s.relnamespace
                 JOIN pg_catalog.pg_attribute AS a ON a.attrelid = d.refobjid AND a.attnum = d.refobjsubid
            WHERE d.refobjid = (SELECT c.oid FROM pg_catalog.pg_class AS c JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace WHERE n.nspname = $1 AND c.relname = $2 LIMIT 1)
              AND d.classid = 'pg_catalog.pg_class'::pg_catalog.regclass AND d.refclassid = 'pg_catalog.pg_class'::pg_catalog.regclass
              AND d.deptype = 'a' AND s.relkind = 'S'
            """, [z.S, z.N], ct).ConfigureAwait(false);
        var sequenzen = new Dictionary<int, SkripteTabelle.Sequenzwerte>();
        // Only for columns that were identity and stay identity is the old sequence read, keyed by
        // Soll index; others start fresh from the data.
        for (int i = 0; i < soll.Count; i++)
        {
            var s = soll[i];
            if (s.Nr <= 0 || s.Identitaet.Length == 0 || ist.Spalten[s.Nr - 1].Identitaet.Length == 0) continue;
            if (await SkripteTabelle.IdentitaetssequenzAsync(v, z.S, z.N, ist.Spalten[s.Nr - 1].Nummer, ct).ConfigureAwait(false) is { } wert)
                sequenzen[i] = wert;
        }
        string hilfstabelle = "msm_tmp_" + kennung;
        string zweiteiligTmp = PgText.Zweiteilig(z.S, hilfstabelle);
        var b = new StringBuilder();
        b.Append("BEGIN;").Append('\n');
        // The helper table is created in the same schema, so the later RENAME TO gives it the old
        // table's full name.
        b.Append("CREATE ").Append(unlogged ? "UNLOGGED " : string.Empty).Append("TABLE ").Append(zweiteiligTmp).Append(" (").Append('\n');
        var eigenesJeSpalte = new Dictionary<int, string>();                    // Index → Sequenzname (neu)
        for (int i = 0; i < soll.Count; i++)
        {
            var s = soll[i];
            string? seq = null;
            // Each identity column gets its own temporary sequence name, recorded without options
            // before the old settings are appended, and only when the type did not change.
            if (s.Identitaet.Length > 0)
            {
                seq = PgText.Zweiteilig(z.S, "msm_seq_" + kennung + "_" + i.ToString(System.Globalization.CultureInfo.InvariantCulture));
                eigenesJeSpalte[i] = seq;
                if (sequenzen.TryGetValue(i, out var sq) && !s.TypGeaendert)
                {
                    string? opt = SkripteTabelle.Optionen(sq, false);
                    if (opt is { Length: > 0 }) seq += " " + opt;
                }
            }
            // For kept columns the old collation is passed as a bare name, after cutting " COLLATE
            // " off Sortierung's result; new columns get none.
            string? tabsort = s.Nr > 0 ? Sortierung(ist.Spalten[s.Nr - 1], s.Typ) is { Length: > 0 } sc ? sc[" COLLATE ".Length..] : null : null;
            b.Append("    ").Append(Designer.Spaltendefinition(s, anlage[i], seq, tabsort))
                .Append(i < soll.Count - 1 ? "," : string.Empty).Append('\n');
        }
        b.Append(");").Append('\n');
        var spalten = new List<string>(); var quellen = new List<string>();
        for (int i = 0; i < soll.Count; i++)
        {
            var s = soll[i];
            // Only kept columns that are not generated in the new table are copied (one that stops
            // being generated keeps its values). Generated columns are recomputed, and new columns
            // take their default.
            if (s.Nr <= 0 || s.Berechnet is not null) continue;
            spalten.Add(PgText.Bezeichner(anlage[i]));
            string quelle = PgText.Bezeichner(ist.Spalten[s.Nr - 1].Name);
            // A changed type is converted with a cast in the SELECT list; computed and new columns
            // are not listed at all.
            quellen.Add(s.TypGeaendert ? quelle + "::" + Datentyp.OhneTypmod(s.Typ) : quelle);
        }
        // OVERRIDING SYSTEM VALUE lets copied values go into ALWAYS identity columns. With no
        // column to copy, no INSERT is written and the table starts empty.
        if (spalten.Count > 0)
            b.Append("INSERT INTO ").Append(zweiteiligTmp).Append(" (").Append(string.Join(", ", spalten))
                .Append(") OVERRIDING SYSTEM VALUE SELECT ").Append(string.Join(", ", quellen))
                .Append(" FROM ").Append(zweiteilig).Append(';').Append('\n');
        // A kept identity column continues from the old sequence's last_value and is_called.
        // Otherwise the sequence starts after the largest copied value, or at 1 on an empty table.
        foreach (var (i, seq) in eigenesJeSpalte)
            if (sequenzen.TryGetValue(i, out var sq))
                b.Append("SELECT pg_catalog.setval(").Append(PgText.Literal(seq))
                .Append(", s.last_value, s.is_called) FROM ").Append(PgText.Zweiteilig(sq.Schema ?? z.S, sq.Name)).Append(" AS s;").Append('\n');
            else
                b.Append("SELECT pg_catalog.setval(").Append(PgText.Literal(seq))
                .Append(", COALESCE(max(").Append(PgText.Bezeichner(anlage[i])).Append("), 0) + 1, false) FROM ").Append(zweiteiligTmp).Append(';').Append('\n');
        var besitzer_fremd = new List<(string zweiteilig, string altesSpalte)>();
        // Sequences owned by a kept column are detached first, since dropping the old table would
        // otherwise drop them with it; the pair is remembered for reattaching.
        foreach (var r in eigene)
        {
            string? a = Skripte.Text(r[0], 512);
            if (a is null || !alteNamen.Contains(a)) continue;
            string? sg = Skripte.Text(r[1], 512);
            string? sn = Skripte.Text(r[2], 512);
            if (sg is null || sn is null) continue;
            string seqZweiteilig = PgText.Zweiteilig(sg, sn);
            besitzer_fremd.Add((seqZweiteilig, a));
            b.Append("ALTER SEQUENCE ").Append(seqZweiteilig).Append(" OWNED BY NONE;").Append('\n');
        }
        // After the drop, the old name is free, and the helper table takes it.
        b.Append("DROP TABLE ").Append(zweiteilig).Append(';').Append('\n');
        b.Append("ALTER TABLE ").Append(zweiteiligTmp).Append(" RENAME TO ").Append(PgText.Bezeichner(z.N)).Append(';').Append('\n');
        foreach (var (i, seq) in eigenesJeSpalte)
        {
            // A continued identity sequence takes back the old sequence name, now free because
            // that sequence was dropped with the old table. Other sequences get a standard name
            // derived from table and column with "seq".
            string zielname = sequenzen.TryGetValue(i, out var sq) ? sq.Name : Designer.Standardname(z.N + "_" + soll[i].Name, "seq");
            b.Append("ALTER SEQUENCE ").Append(seq).Append(" RENAME TO ").Append(PgText.Bezeichner(zielname)).Append(';').Append('\n');
        }
        // OWNED BY needs table and sequence to share an owner, so the new table takes the old
        // owner first (its own sequences move with it).
        Skripte.Besitzer(b, "TABLE", zweiteilig, besitzer);
        // The sequence is reattached under the column's old name, because the kept columns are not
        // renamed until Umbenennen runs.
        foreach (var (seq, alt) in besitzer_fremd)
            b.Append("ALTER SEQUENCE ").Append(seq).Append(" OWNED BY ").Append(zweiteilig).Append('.').Append(PgText.Bezeichner(alt)).Append(';').Append('\n');
        if (pk.Count > 0)
        {
            var pkIndex = new List<string>();
            // Key columns are named by their creation names (anlage), found through the wanted
            // name, since no column has been renamed yet.
            foreach (var s in pk) pkIndex.Add(anlage[soll.FindIndex(x => x.Name == s)]);
            b.Append("ALTER TABLE ").Append(zweiteilig).Append(" ADD CONSTRAINT ").Append(PgText.Bezeichner(pkName)).Append(" PRIMARY KEY (")
                .Append(Designer.Namensliste(pkIndex)).Append(");").Append('\n');
        }
        // Constraint definitions come straight from pg_get_constraintdef and name old columns,
        // which is still valid at this point. A missing name or definition stops the script.
        foreach (var r in einschraenkungen)
            b.Append("ALTER TABLE ").Append(zweiteilig).Append(" ADD CONSTRAINT ").Append(PgText.Bezeichner(Skripte.Text(r[0], 512) ?? throw new InvalidOperationException("Der Katalog liefert eine Einschränkung ohne Namen."))).Append(' ')
                .Append(Skripte.Sicher(Skripte.Text(r[2]) ?? throw new InvalidOperationException("Der Katalog liefert keine Definition der Einschränkung \"" + PgText.Entschaerfe(Skripte.Text(r[0], 512))+ "\"."), "Die Einschränkung")).Append(';').Append('\n');
        // Index and trigger definitions from the catalog name the old table by its full name,
        // which the helper now carries, so they apply to the new table.
        foreach (var r in indizes)
        {
            if (Skripte.Text(r[1]) is not { Length: > 0 } d) continue;
            b.Append(Skripte.Anweisung(d, true)).Append('\n');
        }
        foreach (var r in trigger)
        {
            if (Skripte.Text(r[1]) is not { Length: > 0 } d) continue;
            b.Append(Skripte.Anweisung(d, true)).Append('\n');
            // Recreated triggers start in the normal state, so only other states need a statement.
            b.Append(TriggerZustand(Skripte.Text(r[2], 8), zweiteilig, Skripte.Text(r[0], 512) ?? string.Empty));
        }
        // Columns are renamed last; PostgreSQL rewrites the already created dependents to the new
        // names.
        Umbenennen(b, zweiteilig, soll, anlage, kennung);
        Skripte.Kommentar(b, "TABLE", zweiteilig, kommentar);
        foreach (var s in soll)
        {
            if (s.Nr <= 0) continue;
            // Column comments use the wanted names, because the renames above have already run.
            Skripte.Kommentar(b, "COLUMN", zweiteilig + "." + PgText.Bezeichner(s.Name), ist.Spalten[s.Nr - 1].Kommentar);
        }
        foreach (var r in einschraenkungen) Skripte.Kommentar(b, "CONSTRAINT", PgText.Bezeichner(Skripte.Text(r[0], 512)) + " ON " + zweiteilig, Skripte.Text(r[3]));
        // Index comments are qualified with the table's schema.
        foreach (var r in indizes) Skripte.Kommentar(b, "INDEX", PgText.Zweiteilig(z.S, Skripte.Text(r[0], 512) ?? string.Empty), Skripte.Text(r[2]));
        foreach (var r in trigger) Skripte.Kommentar(b, "TRIGGER", PgText.Bezeichner(Skripte.Text(r[0], 512) ?? string.Empty) + " ON " + zweiteilig, Skripte.Text(r[5]));
        // Rights follow the comments and come just before COMMIT; the server version decides the
        // list of known privileges.
        if (mitRechten) Rechte(b, zweiteilig, acl, besitzer, k.Faehigkeiten.Server.Fassungsnummer);
        b.Append("COMMIT;").Append('\n');
        var hinweis = new List<string>
        {
            HinweisNeuaufbau + ". " + HinweisErhalt,
        };
        return new Aenderungsskript(b.ToString(), hinweis);
    }

    /// <summary>Benennt die Spalten der neuen Tabelle von ihren Anlagenamen auf die
    /// Sollnamen um; ist ein Zielname noch belegt, über Platzhalternamen in zwei Schritten.</summary>
    /// <param name="b">Ins Skript.</param>
    /// <param name="t">Der Tabellenname, zweiteilig (im Quelltext sicher).</param>
    /// <param name="soll">Die Soll-Spalten.</param>
    /// <param name="anlage">Die Anlagenamen je Soll-Spalte.</param>
    /// <param name="kennung">Die zufällige Kennung für die Platzhalternamen.</param>
    private static void Umbenennen(StringBuilder b, string t, List<Designer.Soll> soll, string[] anlage, string kennung)
    {
        // Only columns whose creation name differs from the wanted name need a rename.
        var zuBenennen = new List<(string Was, string Ziel)>();
        for (int i = 0; i < soll.Count; i++) if (!string.Equals(anlage[i], soll[i].Name, StringComparison.Ordinal))
            zuBenennen.Add((anlage[i], soll[i].Name));
        var belegt = new HashSet<string>(anlage, StringComparer.Ordinal);
        bool freiRaumNeeded = false;
        // If any target name is still held by some creation name, every rename goes in two steps
        // through msm_umb placeholders. Example: swapping a and b gives a→msm_umb_k_0,
        // b→msm_umb_k_1, then msm_umb_k_0→b and msm_umb_k_1→a.
        foreach (var (_, ziel) in zuBenennen) freiRaumNeeded |= belegt.Contains(ziel);
        for (int j = 0; j < zuBenennen.Count; j++)
        {
            var (was, ziel) = zuBenennen[j];
            // Without a clash, each column is renamed straight to its target and the second loop
            // is skipped.
            string zwischen = freiRaumNeeded ? "msm_umb_" + kennung + "_" + j.ToString(System.Globalization.CultureInfo.InvariantCulture) : ziel;
            b.Append("ALTER TABLE ").Append(t).Append(" RENAME COLUMN ").Append(PgText.Bezeichner(was)).Append(" TO ").Append(PgText.Bezeichner(zwischen)).Append(';').Append('\n');
        }
        if (freiRaumNeeded)
            for (int j = 0; j < zuBenennen.Count; j++)
                b.Append("ALTER TABLE ").Append(t).Append(" RENAME COLUMN ").Append(PgText.Bezeichner("msm_umb_" + kennung + "_" + j.ToString(System.Globalization.CultureInfo.InvariantCulture))).Append(" TO ").Append(PgText.Bezeichner(zuBenennen[j].Ziel)).Append(';').Append('\n');
    }

    /// <summary>Überträgt die gelesenen Rechte als <c>GRANT</c>-Sätze; dem Besitzer werden
    /// die Rechte entzogen, die er an der alten Tabelle nicht hatte.</summary>
    private static void Rechte(StringBuilder b, string t, List<Aclposten> acl, string? besitzer, int fassung)
    {
        // The privilege list gets MAINTAIN only from server version number 170000 on. Any other
        // privilege in the ACL stops the rebuild.
        string[] liste = fassung >= 170000
            ? ["SELECT", "INSERT", "UPDATE", "DELETE", "TRUNCATE", "REFERENCES", "TRIGGER", "MAINTAIN"]
            : ["SELECT", "INSERT", "UPDATE", "DELETE", "TRUNCATE", "REFERENCES", "TRIGGER"];
        // Despite its name, this collects the rights the owner held on the old table. The owner's
        // entry is not granted again, since the new table's owner starts with all rights.
        var vergebenAnPublic = new HashSet<string>(StringComparer.Ordinal);
        foreach (var z in acl)
        {
            if (string.Equals(z.Empfaenger, besitzer, StringComparison.Ordinal))
            {
                foreach (var (recht, _) in z.Rechte) vergebenAnPublic.Add(recht);
                continue;
            }
            var mitWeiter = new List<string>(); var ohne = new List<string>();
            foreach (var (recht, weiter) in z.Rechte)
            {
                if (Array.IndexOf(liste, recht) < 0)
                    throw new InvalidOperationException("Die Tabelle hat das Recht " + recht + ", das der Neuaufbau nicht kennt; er würde es verlieren.");
                (weiter ? mitWeiter : ohne).Add(recht);
            }
            // An empty grantee in the parsed ACL stands for PUBLIC.
            string ziel = z.Empfaenger.Length == 0 ? "PUBLIC" : PgText.Bezeichner(z.Empfaenger);
            // Rights with and without grant option are written as separate GRANTs to the same
            // grantee.
            if (ohne.Count > 0) b.Append("GRANT ").Append(string.Join(", ", ohne)).Append(" ON TABLE ").Append(t).Append(" TO ").Append(ziel).Append(';').Append('\n');
            if (mitWeiter.Count > 0) b.Append("GRANT ").Append(string.Join(", ", mitWeiter)).Append(" ON TABLE ").Append(t).Append(" TO ").Append(ziel).Append(" WITH GRANT OPTION;").Append('\n');
        }
        if (besitzer is not null)
        {
            // Every listed right the owner did not hold is revoked. With no owner entry in the
            // ACL, all of them are. Example: owner had SELECT and INSERT, so UPDATE, DELETE,
            // TRUNCATE, REFERENCES and TRIGGER are revoked.
            var zuviel = new List<string>();
            foreach (var r in liste) if (!vergebenAnPublic.Contains(r)) zuviel.Add(r);
            if (zuviel.Count > 0) b.Append("REVOKE ").Append(string.Join(", ", zuviel)).Append(" ON TABLE ").Append(t).Append(" FROM ").Append(PgText.Bezeichner(besitzer)).Append(';').Append('\n');
        }
    }

    /// <summary><c>ALTER TABLE … DISABLE|ENABLE REPLICA|ENABLE ALWAYS TRIGGER …</c> für
    /// Trigger, die nicht im Normalzustand (<c>O</c>) waren; neu angelegte Trigger sind
    /// im Normalzustand.</summary>
    /// <param name="tgenabled">Der Katalogwert.</param>
    /// <param name="tabelle">Der Tabellenname, zweiteilig.</param>
    /// <param name="name">Der Triggername.</param>
    /// <returns>Die Anweisung mit Zeilenende oder <c>null</c>.</returns>
    internal static string? TriggerZustand(string? tgenabled, string tabelle, string name)
    {
        // Maps tgenabled D, R and A to their statements; O, null or any other value needs none and
        // yields null.
        var teil = tgenabled?.Trim() switch
        {
            "D" => " DISABLE TRIGGER ",
            "R" => " ENABLE REPLICA TRIGGER ",
            "A" => " ENABLE ALWAYS TRIGGER ",
            _ => null,
        };
        return teil is null ? null : "ALTER TABLE " + tabelle + teil + PgText.Bezeichner(name) + ";\n";
    }

    /// <summary>Bricht ab, wenn ein Objekt eine gelöschte Spalte nutzt oder einen Ausdruck hat,
    /// der eine nutzen kann.</summary>
    /// <param name="nummern">Der Wert der Spaltenliste (<c>conkey</c>, <c>indkey</c> bzw. <c>tgattr</c>).</param>
    /// <param name="geloescht">Spaltennummern, die gelöscht werden.</param>
    /// <param name="ausdruck">Ob das Objekt einen Ausdruck über Spalten enthält.</param>
    /// <param name="ist">Der gelesene Stand (für die Meldungen).</param>
    /// <param name="was">Die Meldung „Die …“.</param>
    /// <param name="name">Der Objektname für die Meldung.</param>
    private static void Nutzt(object? nummern, HashSet<long> geloescht, bool ausdruck, Ist ist, string was, string? name)
    {
        // With nothing dropped there is nothing to check, and even expression-bearing objects
        // pass.
        if (geloescht.Count == 0) return;
        if (ausdruck)
            throw new InvalidOperationException(was + " \"" + PgText.Entschaerfe(name ?? "?")
                + "\" hat einen Ausdruck, der eine gelöschte Spalte nutzen kann; bitte zuerst das Objekt anpassen.");
        // Splits the catalog text on spaces, commas and braces, so "1 3" and "{1,3}" both work.
        // Example: "{2,5}" with 5 dropped throws and names column 5; parts that are not numbers
        // are skipped.
        foreach (var z in (Skripte.Text(nummern, 4096) ?? string.Empty).Split([' ', ',', '{', '}'], StringSplitOptions.RemoveEmptyEntries))
            if (long.TryParse(z, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var nr) && geloescht.Contains(nr))
                throw new InvalidOperationException(was + " \"" + PgText.Entschaerfe(name ?? "?")
                    + "\" nutzt die Spalte \"" + PgText.Entschaerfe(ist.Spalten.Find(s => s.Nummer == nr)?.Name ?? "?")
                    + "\", die gelöscht wird; bitte zuerst das Objekt anpassen.");
    }

    /// <summary>Sperrgründe für den Neuaufbau, in der Reihenfolge der Zählspalten der
    /// <see cref="Pruefabfrage"/> (ab Spalte 9).</summary>
    private static readonly string[] Sperrgruende =
    [
        "hat Vererbung (INHERITS)",
        "hat Zeilensicherheit (Richtlinien)",
        "hat Regeln (RULE)",
        "hat abhängige Sichten",
        "wird von Fremdschlüsseln anderer Tabellen referenziert",
        "hat Rechte auf einzelnen Spalten",
        "hat erweiterte Statistiken",
        "gehört zu einer Publikation",
        "würde neu mit den Vorgaberechten (ALTER DEFAULT PRIVILEGES) des Ausführenden angelegt und bekäme Rechte, die die alte Tabelle nicht hat",
    ];

    #endregion Neuaufbau

    #region Lesen

    /// <summary>Liest Art, Besonderheiten, Besitzer, Kommentar und Rechte der Tabelle sowie
    /// die Zählungen zu den <see cref="Sperrgruende"/>.</summary>
    private const string Pruefabfrage =
        """
        SELECT c.relkind, c.relispartition, c.relrowsecurity, c.reloptions IS NOT NULL, c.reloftype <> 0,
               c.relpersistence, pg_catalog.pg_get_userbyid(c.relowner), pg_catalog.obj_description(c.oid, 'pg_class'), c.relacl::text,
               (SELECT count(*) FROM pg_catalog.pg_inherits AS h WHERE h.inhrelid = c.oid OR h.inhparent = c.oid),
               (SELECT count(*) FROM pg_catalog.pg_policy AS p WHERE p.polrelid = c.oid),
               (SELECT count(*) FROM pg_catalog.pg_rewrite AS r WHERE r.ev_class = c.oid),
               (SELECT count(*) FROM pg_catalog.pg_depend AS d JOIN pg_catalog.pg_rewrite AS r ON r.oid = d.objid WHERE d.classid = 2618 AND d.refobjid = c.oid AND r.ev_class <> c.oid),
               (SELECT count(*) FROM pg_catalog.pg_constraint AS k WHERE k.confrelid = c.oid AND k.conrelid <> c.oid),
               (SELECT count(*) FROM pg_catalog.pg_attribute AS a WHERE a.attrelid = c.oid AND a.attnum > 0 AND a.attacl IS NOT NULL),
               (SELECT count(*) FROM pg_catalog.pg_statistic_ext AS x WHERE x.stxrelid = c.oid),
               (SELECT count(*) FROM pg_catalog.pg_publication_rel AS pr WHERE pr.prrelid = c.oid),
               (SELECT count(*) FROM pg_catalog.pg_default_acl AS da WHERE da.defaclobjtype = 'r' AND da.defaclnamespace IN (0, c.relnamespace) AND da.defaclrole IN (SELECT ro.oid FROM pg_catalog.pg_roles AS ro WHERE ro.rolname = current_user))
        FROM pg_catalog.pg_class AS c
        WHERE c.oid = (SELECT c.oid FROM pg_catalog.pg_class AS c JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace WHERE n.nspname = $1 AND c.relname = $2 LIMIT 1)
        """;

    /// <summary>Ziel im Designer-Bezug (kurzgehalten).</summary>
    private static Skripte.Ziel Ziel(Knoten knoten) => Skripte.Ziel.Von(knoten);

    /// <summary>Liest den Stand: Spalten und Primärschlüssel.</summary>
    /// <param name="k">Sitzung.</param>
    /// <param name="knoten">Tabellenknoten.</param>
    /// <param name="ct">Abbruchsignal.</param>
    /// <returns>Das Leseergebnis.</returns>
    private static ValueTask<Ist> LeseAsync(Sitzungskontext k, Knoten knoten, CancellationToken ct)
    {
        // Opens its own connection for the database and reads through the overload below.
        var z = Ziel(knoten);
        return Datenbankzugang.MitAsync(k, z.Db, (v, c) => LeseAsync(v, z, c), ct);
    }

    /// <summary>
    /// Reads the state shared by the dialog and the change call: the kind check, the columns as
    /// grid rows, and the key.
    /// </summary>
    private static async ValueTask<Ist> LeseAsync(DbConnection v, Skripte.Ziel z, CancellationToken ct)
    {
        var kopf = await Skripte.LiesAsync(v,
            """
            SELECT c.relkind
            FROM pg_catalog.pg_class AS c
            WHERE c.oid = (SELECT c.oid FROM pg_catalog.pg_class AS c JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace WHERE n.nspname = $1 AND c.relname = $2 LIMIT 1)
            """, [z.S, z.N], ct).ConfigureAwait(false);
        if (kopf.Count == 0) throw new InvalidOperationException("Die Tabelle " + PgText.Entschaerfe(z.Zweiteilig) + " gibt es nicht (mehr).");
        string? art = Skripte.Text(kopf[0][0], 8)?.Trim();
        // Only plain and partitioned tables are designed; NeuaufbauAsync later narrows this to
        // plain ones.
        if (art is not "r" and not "p") throw new NotSupportedException(PgText.Entschaerfe(z.Zweiteilig) + " ist keine Tabelle; der Designer entwirft nur Tabellen.");
        var spalten = await SkripteTabelle.SpaltenAsync(v, z, ct).ConfigureAwait(false);
        var zellen = new string[spalten.Count][];
        for (int i = 0; i < spalten.Count; i++)
        {
            var s = spalten[i];
            // Row layout per column: name, type, "0" for NOT NULL or "1", default (only when not
            // computed), identity keyword, computed expression, and the 1-based position as text.
            // The Designer.Z… constants index into it.
            zellen[i] =
            [
                s.Name, s.Typ,
                s.NichtNull ? "0" : "1",
                s.Berechnet.Length == 0 ? s.Vorgabe : null,
                s.Identitaet is "a" ? "ALWAYS" : s.Identitaet is "d" ? "BY DEFAULT" : null,
                s.Berechnet.Length > 0 ? s.Vorgabe : null,
                (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)
            ];
        }
        string? pkName = null; var pk = new List<string>();
        // At most one primary key is read; its column names come from parsing the definition text.
        var pkz = await Skripte.LiesAsync(v,
            """
            SELECT k.conname, pg_catalog.pg_get_constraintdef(k.oid)
            FROM pg_catalog.pg_constraint AS k
            WHERE k.conrelid = (SELECT c.oid FROM pg_catalog.pg_class AS c JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace WHERE n.nspname = $1 AND c.relname = $2 LIMIT 1)
              AND k.contype = 'p' LIMIT 1
            """, [z.S, z.N], ct).ConfigureAwait(false);
        if (pkz.Count > 0)
        {
            pkName = Skripte.Text(pkz[0][0], 512);
            // A key definition that SchluesselSpalten cannot parse is an error rather than a table
            // without a key.
            pk = SchluesselSpalten(Skripte.Text(pkz[0][1])) ?? throw new InvalidOperationException(
                "Die Definition des Primärschlüssels von " + PgText.Entschaerfe(z.Zweiteilig)
                + " lässt sich nicht lesen.");
        }
        return new Ist(z, spalten, zellen, pkName, pk);
    }

    /// <summary>Spaltennamen eines <c>PRIMARY KEY (…)</c>-Ausdrucks (Namen in <c>"</c>
    /// mit innen verdoppeltem <c>""</c> oder ungeschützt).</summary>
    /// <param name="definition">Der Ausdruck aus <c>pg_get_constraintdef</c>.</param>
    /// <returns>Die Namen oder <c>null</c> bei einer anderen Form.</returns>
    internal static List<string>? SchluesselSpalten(string? definition)
    {
        // Only text starting with "PRIMARY KEY (" (any case) is parsed. Example: PRIMARY KEY (id,
        // "a""b") gives id and a"b. Anything after the closing parenthesis is ignored.
        if (definition is null || !definition.StartsWith("PRIMARY KEY (", StringComparison.OrdinalIgnoreCase)) return null;
        var ergebnis = new List<string>();
        int i = ("PRIMARY KEY (").Length;
        while (i < definition.Length)
        {
            while (i < definition.Length && definition[i] == ' ') i++;
            var name = new StringBuilder();
            if (i < definition.Length && definition[i] == '"')
            {
                // Inside quotes a doubled quote is one literal quote, and the first single quote
                // closes the name; a name left open returns null.
                i++;
                bool geschlossen = false;
                while (i < definition.Length)
                {
                    if (definition[i] == '"')
                    {
                        if (i + 1 < definition.Length && definition[i + 1] == '"') { name.Append('"'); i += 2; continue; }
                        i++; geschlossen = true; break;
                    }
                    name.Append(definition[i++]);
                }
                if (!geschlossen) return null;
            }
            else while (i < definition.Length && definition[i] is not ' ' and not ')' and not ',') name.Append(definition[i++]);
            // An empty name, or anything other than ',' or ')' after a name, returns null, as does
            // text that ends before ')'.
            if (name.Length == 0) return null;
            ergebnis.Add(name.ToString());
            while (i < definition.Length && definition[i] == ' ') i++;
            if (i < definition.Length && definition[i] == ')') return ergebnis;
            if (i >= definition.Length || definition[i] != ',') return null;
            i++;
        }
        return null;
    }

    /// <summary>
    /// Each key column becomes a one-cell grid row; PruefeStand compares this shape with the
    /// dialog's original key-column text.
    /// </summary>
    private static List<IReadOnlyList<string>> PkZeilen(Ist ist)
    {
        var erg = new List<IReadOnlyList<string>>();
        foreach (var s in ist.PkSpalten) erg.Add([s]);
        return erg;
    }

    #endregion Lesen

    #region Modell

    /// <summary>Dialogmodell des Designers für eine bestehende Tabelle: die gelesenen
    /// Spalten, der Primärschlüssel und die Typauswahl samt Benutzertypen.</summary>
    /// <param name="k">Sitzung.</param>
    /// <param name="knoten">Tabellenknoten.</param>
    /// <param name="ct">Abbruchsignal.</param>
    /// <returns>Das Modell.</returns>
    internal static async ValueTask<Dialogmodell> ModellAsync(Sitzungskontext k, Knoten knoten, CancellationToken ct)
    {
        // Table state and user types are read on one connection.
        var z = Ziel(knoten);
        var (ist, typen) = await Datenbankzugang.MitAsync(k, z.Db, async (v, c) =>
        {
            var i = await LeseAsync(v, z, c).ConfigureAwait(false);
            var t = await Designer.BenutzertypenAsync(v, c).ConfigureAwait(false);
            return (i, t);
        }, ct).ConfigureAwait(false);
        // The grid rows are exactly ist.Zellen, so the dialog's original values equal what
        // PruefeStand builds from a fresh LeseAsync if the table is unchanged.
        var zeilen = new List<IReadOnlyList<string>>(ist.Zellen.Length);
        foreach (var z2 in ist.Zellen) zeilen.Add(z2);
        return Designer.Modell(Dialogart.Entwerfen, "Tabelle entwerfen: " + z.Zweiteilig, knoten,
            Designer.Typauswahl(k, typen), zeilen, null, z.S, z.N, ist.PkName, PkZeilen(ist));
    }

    #endregion Modell

    #region Zweitaufruf

    /// <summary>
    /// Null and "" count as the same value, and the comparison is ordinal, so case differences
    /// count.
    /// </summary>
    private static bool Gleich(string? a, string? b)
        => string.Equals(string.IsNullOrEmpty(a) ? null : a, string.IsNullOrEmpty(b) ? null : b, StringComparison.Ordinal);

    /// <summary>Prüft, ob die Tabelle seit dem Öffnen des Dialogs unverändert ist: die
    /// Ursprungswerte der Felder müssen dem neu gelesenen Stand entsprechen.</summary>
    /// <param name="felder">Die Eingaben.</param>
    /// <param name="ist">Der gelesene Stand.</param>
    private static void PruefeStand(Dialoge.Felder felder, Ist ist)
    {
        // Compares three original values: the column grid, the key name and the key columns. A
        // missing field counts as a mismatch.
        foreach (var (seite, name, ursprung) in new[]
        {
            ("spalten", "spalten", Dialogfeld.RasterText(ist.Zellen)),
            ("primaerschluessel", "name", ist.PkName),
            ("primaerschluessel", "spalten", Dialogfeld.RasterText(PkZeilen(ist))),
        })
        {
            var f = felder.Hole(seite, name);
            if (f is null || !Gleich(f.Ursprung, ursprung))
                throw new InvalidOperationException("Die Tabelle " + PgText.Entschaerfe(ist.Ziel.Zweiteilig) + " hat sich seit dem Öffnen geändert (Feld \"" + name + "\" auf der Seite \"" + seite + "\"); bitte den Dialog neu öffnen.");
        }
    }

    #endregion Zweitaufruf

    /// <summary>Gelesener Stand der Tabelle.</summary>
    /// <param name="Ziel">Die Tabelle.</param>
    /// <param name="Spalten">Die Spalten.</param>
    /// <param name="Zellen">Die Spalten als Rasterzeilen des Dialogs.</param>
    /// <param name="PkName">Name des Primärschlüssels oder <c>null</c>.</param>
    /// <param name="PkSpalten">Spalten des Primärschlüssels.</param>
    private sealed record Ist(Skripte.Ziel Ziel, List<SkripteTabelle.Spalte> Spalten, string[][] Zellen, string? PkName, List<string> PkSpalten);
}
