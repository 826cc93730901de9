/*
 * Reads an existing table's current shape from the catalog, turns it into the designer dialog's
 * grid model, and on apply turns the edited design into one T-SQL script. LeseAsync builds the Ist
 * snapshot that both ModellAsync and AnwendenAsync start from. AnwendenAsync first checks the
 * dialog's original cell values against a fresh snapshot, then decides whether plain ALTER
 * statements suffice (Kleinste) or the table must be rebuilt (NeuaufbauAsync). A rebuild copies
 * the data into a temporary table, drops the old table and renames the new one, then recreates
 * defaults, keys, checks, foreign keys, indexes, triggers, lock escalation, permissions and
 * extended properties. Both paths prefix a database switch and wrap their statements in the
 * transaction frame from Stapelrahmen.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>Ändert eine vorhandene Tabelle über den Tabellendesigner.
/// Was als bloße Spaltenänderung zulässig bleibt, wird direkt angewendet;
/// alles übrige baut die Tabelle in einer Transaktion neu auf und legt
/// Schlüssel, Indizes, Einschränkungen, Fremdschlüssel, Trigger,
/// Berechtigungen und erweiterte Eigenschaften wieder an.</summary>
internal static class DesignerAendern
{
    /// <summary>
    /// First hint returned with every rebuild script, ahead of HinweisVerlust and any permission
    /// hints.
    /// </summary>
    internal const string HinweisNeuaufbau = "Die Tabelle wird neu aufgebaut";

    /// <summary>
    /// Generic reason SperreAsync returns when the rebuild planning itself raised no more specific
    /// objection.
    /// </summary>
    internal const string GrundNeuaufbauWellavikSql =
        "Der Server rollt DROP TABLE in einer Transaktion nicht zurück (KS1); " +
        "ein Neuaufbau könnte Daten verlieren";

    /// <summary>
    /// Second rebuild hint, listing what the rebuilt script carries over and what it does not.
    /// </summary>
    private const string HinweisVerlust =
        "Schlüssel mit ihren Optionen, Indizes, Einschränkungen (auch NOT FOR REPLICATION), Fremdschlüssel, " +
        "Trigger, Maskierungen, LOCK_ESCALATION, Berechtigungen (auch DENY) und erweiterte Eigenschaften der " +
        "Tabelle und ihrer Spalten bleiben erhalten. Es gehen verloren: Benutzerstatistiken, Change Tracking, " +
        "die Reihenfolge der Trigger (sp_settriggerorder) und erweiterte Eigenschaften von Indizes, " +
        "Einschränkungen und Triggern.";

    private const string XaDeklaration =
        "DECLARE @msm_xa bit = CASE WHEN @@OPTIONS & 16384 = 16384 THEN 1 ELSE 0 END;\r\n";

    /// <summary>
    /// Switches XACT_ABORT back off only if it was off when the batch began; Stapelrahmen emits
    /// this both after the work and in the CATCH block before THROW.
    /// </summary>
    private const string XaZurueck = "IF @msm_xa = 0 SET XACT_ABORT OFF;\r\n";

    /// <summary>
    /// Snapshot of the table read once per call. Zellen[i] is the dialog row for Spalten[i], so a
    /// design row's 1-based Nr indexes both arrays as Nr - 1. Vorgaben maps a column name,
    /// case-insensitively, to its default constraint name and definition text. Primaer is the
    /// primary key, if any, and Eindeutige holds the remaining keys; Fassung is the server's major
    /// version.
    /// </summary>
    private sealed record Ist
        (Skripte.Ziel Ziel, string DbKollation, string? Dateigruppe,
        string? Lob, int Fassung, List<SkripteTabelle.Spalte> Spalten,
        string[][] Zellen, Dictionary<string, (string Name, string Wert)> Vorgaben,
        SkripteTabelle.Schluessel? Primaer, List<SkripteTabelle.Schluessel> Eindeutige);

    /// <summary>
    /// Incoming foreign key rows of one referencing table, with each constraint name listed once in
    /// the order first seen.
    /// </summary>
    private sealed record Gruppe
        (string Schema, string Tabelle, List<string> Namen, List<object?[]> Zeilen);

    /// <summary>
    /// Reads the header row, rejects table kinds the designer cannot change, then loads columns,
    /// defaults and keys and renders each column as dialog cells. Throws InvalidOperationException
    /// when the header query returns no row, and NotSupportedException for temporal,
    /// memory-optimized, ledger or partitioned tables.
    /// </summary>
    private static async ValueTask<Ist> LeseAsync
        (Sitzungskontext k, Knoten knoten, CancellationToken ct)
    {
        Skripte.Ziel z = Skripte.Ziel.Von(knoten);
        // The major version selects the header query and decides whether the key query gets the
        // variant for version 15 and later.
        int version = k.Faehigkeiten.Server.Hauptfassung;
        List<object?[]> kopf = await Skripte.LiesAsync(k.Verbindung, z.Db,
            SkripteTabelle.KopfAbfrage(z, version,
                k.Faehigkeiten.Hat(Faehigkeit.Ledger)), ct).ConfigureAwait(false);
        // An empty header result is the only sign here that the table does not exist in that
        // database.
        if (kopf.Count == 0) throw new InvalidOperationException(
            $"Die Tabelle {z.Zweiteilig} wurde in der Datenbank \"{z.Db}\" nicht gefunden.");
        object?[] h = kopf[0];

        // Header values 1 and 2 in this column are what the error message describes as
        // system-versioned.
        long? graph = Skripte.Zahl(h[1]);
        if (graph is 1 or 2)
            throw new NotSupportedException("Die Tabelle " + z.Zweiteilig +
                " ist temporal (system-versioniert); der Tabellendesigner ändert sie nicht.");
        if (Skripte.Ja(h[2]))
            throw new NotSupportedException("Die Tabelle " + z.Zweiteilig +
                " ist speicheroptimiert; der Tabellendesigner ändert sie nicht.");
        long? ledger = Skripte.Zahl(h[3]);
        if (ledger is > 0)
            throw new NotSupportedException("Die Tabelle " + z.Zweiteilig +
                " ist eine Ledger-Tabelle; der Tabellendesigner ändert sie nicht.");
        // The data space type code is trimmed before comparing; "PS" rejects the table here, and
        // "FG" is tested again when the filegroup is taken.
        if (Skripte.Text(h[5], 8)?.Trim() == "PS")
            throw new NotSupportedException("Die Tabelle " + z.Zweiteilig +
                " ist partitioniert; der Tabellendesigner ändert sie nicht.");

        List<SkripteTabelle.Spalte> spalten =
            await SkripteTabelle.SpaltenAsync(k, z, ct).ConfigureAwait(false);
        // Case-insensitive, so a lookup with a column name in different case still finds its
        // default.
        var vorgaben = new Dictionary<string, (string Name, string Wert)>(StringComparer.OrdinalIgnoreCase);
        foreach (object?[] z2 in await Skripte.LiesAsync(k.Verbindung, z.Db,
                     SkripteTabelle.VorgabenAbfrage(z), ct).ConfigureAwait(false))
        {
            string? zname = Skripte.Text(z2[0], 512);
            string? spalte = Skripte.Text(z2[1], 512);
            // Rows without a constraint or column name are skipped; only string definitions are
            // kept, and a later row for the same column overwrites an earlier one.
            if (zname is null or "" || spalte is null or "") continue;
            if (z2[2] is string wert) vorgaben[spalte] = (zname, wert);
        }
        List<SkripteTabelle.Schluessel> schluessel =
            SkripteTabelle.LiesSchluessel(await Skripte.LiesAsync(k.Verbindung, z.Db,
                SkripteTabelle.SchluesselAbfrage(z, version >= 15), ct).ConfigureAwait(false));

        // Die Zellen sind im Wert so, wie der Dialog sie zeigt.
        var zellen = new string[spalten.Count][];
        for (int i = 0; i < zellen.Length; i++)
        {
            // The row number is i + 1 because design rows refer to existing columns by 1-based Nr,
            // with 0 meaning a new column.
            zellen[i] = Zellen(spalten[i], i + 1,
                vorgaben.TryGetValue(spalten[i].Name, out var v) ? v.Wert : null);
        }
        // The filegroup is kept only when the data space type is "FG"; otherwise it stays null and
        // the rebuilt CREATE TABLE gets no ON clause. h[7] is the database collation and h[6] the
        // LOB data space.
        return new Ist(z, Skripte.Text(h[7], 64),
            Skripte.Text(h[5], 8)?.Trim() == "FG" ? Skripte.Text(h[4], 512) : null,
            Skripte.Text(h[6], 512), version, spalten, zellen, vorgaben,
            schluessel.Find(s => s.Primaer), schluessel.FindAll(s => !s.Primaer));
    }

    /// <summary>Schreibt eine Spalte in der Form, in der der Dialog sie zeigt;
    /// <paramref name="vorgabe"/> ist die Vorgabe in Programmschreibweise.</summary>
    private static string[] Zellen(SkripteTabelle.Spalte s, int nr, string? vorgabe)
    {
        // Invariant culture keeps numbers free of locale formatting, so 1000 renders as "1000" and
        // cells compare reliably as text.
        static string? Zahltext(long? w) => w?.ToString(CultureInfo.InvariantCulture);

        // User-defined types get no TypInfo, so their length and scale cells stay null.
        Designer.TypInfo? t = s.Benutzertyp ? null : Designer.Systemtyp(s.TypName);
        string? laenge = null, skala = null;
        if (t is not null)
        {
            switch (t.Art)
            {
                case Designer.Typart.Zeichen or Designer.Typart.Binaer:
                    // A negative length is shown as "max"; for wide types the catalog length is
                    // halved, so a Laenge of 100 with Breit renders as "50", and -1 renders as
                    // "max".
                    if (s.Laenge is { } len) laenge = len < 0 ? "max"
                        : Zahltext(t.Breit ? len / 2 : len);
                    break;
                case Designer.Typart.Dezimal:
                    laenge = Zahltext(s.Praezision);
                    skala = Zahltext(s.Skala);
                    break;
                case Designer.Typart.Zeit:
                    skala = Zahltext(s.Skala);
                    break;
                case Designer.Typart.Gleitkomma:
                    laenge = Zahltext(s.Praezision);
                    break;
                // Die Vektorgröße steht dort, wo der Dialog sie verlangt.
                case Designer.Typart.Vektor:
                    laenge = Zahltext(s.Vektor);
                    break;
            }
        }
        // The array is sized by the dialog's column headers; any slot not assigned below stays
        // null.
        var zellen = new string[Designer.SpaltenKoepfe.Length];
        zellen[Designer.ZName] = s.Name;
        // A user type is shown schema-qualified whenever its schema is known, so it matches the
        // entries that BenutzertypenAsync adds to the type list.
        zellen[Designer.ZTyp] = s.Benutzertyp && s.TypSchema is not null ? s.TypSchema + "." + s.TypName : s.TypName;
        zellen[Designer.ZLaenge] = laenge;
        zellen[Designer.ZSkala] = skala;
        zellen[Designer.ZNull] = s.Nullbar ? "1" : "0";
        zellen[Designer.ZVorgabe] = vorgabe;
        zellen[Designer.ZIdent] = s.Identitaet ? "1" : "0";
        // Seed and step fall back to "1" when missing and are null for non-identity columns;
        // AnwendenAsync compares these cells directly with the design.
        zellen[Designer.ZStart] = s.Identitaet ? s.Startwert ?? "1" : null;
        zellen[Designer.ZSchritt] = s.Identitaet ? s.Schritt ?? "1" : null;
        zellen[Designer.ZBerechnet] = s.Berechnet ? s.Ausdruck : null;
        // Computed columns show no collation, so a collation change never triggers ALTER COLUMN
        // for them.
        zellen[Designer.ZKollation] = s.Berechnet ? null : s.Kollation;
        // The persisted flag is "1" only for a computed column that is persisted.
        zellen[Designer.ZGespeichert] = s.Berechnet && s.Persistiert ? "1" : "0";
        zellen[Designer.ZNr] = nr.ToString(CultureInfo.InvariantCulture);
        return zellen;
    }

    /// <summary>
    /// Builds the dialog model from a fresh snapshot: system types plus the database's user types,
    /// the current cells, and the primary key rows as column name with "1" for descending. Without
    /// a primary key, clustered defaults to true.
    /// </summary>
    internal static async ValueTask<Dialogmodell> ModellAsync
        (Sitzungskontext k, Knoten knoten, CancellationToken ct)
    {
        Ist ist = await LeseAsync(k, knoten, ct).ConfigureAwait(false);
        List<string> typen = Designer.Typauswahl(k);
        typen.AddRange(await Designer.BenutzertypenAsync(k, ist.Ziel.Db, ct).ConfigureAwait(false));

        var zellen = new List<IReadOnlyList<string>>(ist.Zellen.Length);
        foreach (string[] z in ist.Zellen) zellen.Add(z);
        var primaer = new List<IReadOnlyList<string>>();
        if (ist.Primaer is { } p)
            foreach ((string spalte, bool absteigend) in p.Spalten)
                primaer.Add(new[] { spalte, absteigend ? "1" : "0" });

        return Designer.Modell(Dialogart.Entwerfen, "Tabelle entwerfen: " +
            ist.Ziel.Zweiteilig, knoten, typen, zellen, ist.Ziel.S, null, ist.Ziel.N,
            ist.Primaer?.Name, ist.Primaer?.Gruppiert ?? true, primaer);
    }

    /// <summary>
    /// Wraps the statements in SET XACT_ABORT ON and TRY with one transaction. On error it rolls
    /// back if a transaction is open, restores XACT_ABORT and rethrows with THROW; the trailing GO
    /// ends the batch.
    /// </summary>
    private static string Stapelrahmen(string innen) =>
        XaDeklaration + "SET XACT_ABORT ON;\r\nBEGIN TRY\r\nBEGIN TRANSACTION;\r\n" + innen +
        XaZurueck + "COMMIT TRANSACTION;\r\nEND TRY\r\nBEGIN CATCH\r\nIF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;\r\n" +
        XaZurueck + "THROW;\r\nEND CATCH\r\nGO\r\n";

    /// <summary>
    /// Ordinal, case-sensitive comparison in which two nulls count as equal, used for all cell
    /// comparisons in this class.
    /// </summary>
    private static bool Gleich(string? a, string? b) => string.Equals(a, b, StringComparison.Ordinal);

    /// <summary>Prüft, ob sich die Tabelle seit dem Öffnen des Dialogs geändert hat.</summary>
    private static void PruefeStand(Dialoge.Felder felder, Ist ist, params string[] seiten)
    {
        // The key rows are built exactly as in ModellAsync so that RasterText yields identical
        // text for an unchanged key.
        var primaer = new List<IReadOnlyList<string>>();
        if (ist.Primaer is { } p)
            foreach ((string spalte, bool absteigend) in p.Spalten)
                primaer.Add(new[] { spalte, absteigend ? "1" : "0" });

        foreach ((string seite, string feld, string? ursprung) in new (string, string, string?)[]
                 {
                     ("spalten", "spalten", Dialogfeld.RasterText(ist.Zellen)),
                     ("primaerschluessel", "name", ist.Primaer?.Name),
                     ("primaerschluessel", "gruppiert", (ist.Primaer?.Gruppiert ?? true) ? "1" : "0"),
                     ("primaerschluessel", "spalten", Dialogfeld.RasterText(primaer))
                 })
        {
            if (Array.IndexOf(seiten, seite) < 0) continue;
            Dialogfeld? f = felder.Hole(seite, feld);
            // Any textual difference, even in one cell, is taken as a change made since the dialog
            // opened and aborts the apply.
            if (f is not null && !Gleich(f.Ursprung, ursprung))
                throw new InvalidOperationException($"Die Tabelle {ist.Ziel.Zweiteilig} hat sich seit dem Öffnen " +
                    $"geändert (Feld \"{feld}\" auf der Seite \"{seite}\"); bitte den Dialog neu öffnen.");
        }
    }

    /// <summary>
    /// Order matters: fresh snapshot, staleness check, design read against the old cells, schema
    /// and name check, computed-column nullability check, then the rebuild decision. Returns either
    /// the minimal ALTER script or the rebuild script; nothing runs against the table here.
    /// </summary>
    internal static async ValueTask<Aenderungsskript> AnwendenAsync
        (Sitzungskontext k, Knoten bezug, Dialoge.Felder felder, CancellationToken ct)
    {
        Ist ist = await LeseAsync(k, bezug, ct).ConfigureAwait(false);
        PruefeStand(felder, ist, "spalten", "primaerschluessel");
        Designer.Entwurf entwurf = await Designer.LiesEntwurfAsync(k, bezug, felder, ist.Zellen, ct).ConfigureAwait(false);
        if (!Gleich(entwurf.Schema, ist.Ziel.S)) throw Dialoge.Feldfehler("schema",
            "gehört nicht zu der Tabelle, die der Dialog ändert.");
        if (!Gleich(entwurf.Name, ist.Ziel.N)) throw Dialoge.Feldfehler("name",
            "gehört nicht zu der Tabelle, die der Dialog ändert.");
        IReadOnlyList<Designer.Soll> soll = entwurf.Spalten;

        // vorhanden[i] becomes true when some design row refers to old column i + 1; columns left
        // false are dropped by Kleinste.
        var vorhanden = new bool[ist.Spalten.Count];
        foreach (Designer.Soll s in soll) if (s.Nr > 0) vorhanden[s.Nr - 1] = true;

        // Only existing, non-persisted computed columns are checked; their Null cell must stay as
        // read, and a change throws a row error pointing at design row i.
        for (int i = 0; i < soll.Count; i++)
        {
            Designer.Soll s = soll[i];
            if (s.Nr <= 0 || s.Berechnet is null || s.Gespeichert) continue;
            string[] alt = ist.Zellen[s.Nr - 1];
            if ((s.Nullbar ? "1" : "0") != alt[Designer.ZNull])
                throw Designer.ZeilenFehler("spalten", i, s.Name,
                    "NULL zulassen gilt bei einer nicht gespeicherten berechneten Spalte nicht " +
                    "(sie wird erst mit Gespeichert zu einer Spalte, die NULL sein kann oder nicht).");
        }

        // A rebuild is needed when the change cannot be expressed with ALTER statements on the
        // existing table; neueDavor and zuvor track column order across the design rows.
        bool neuaufbau = false;
        int zuvor = 0;
        bool neueDavor = false;
        foreach (Designer.Soll s in soll)
        {
            // Once a new row appears, every later existing row forces a rebuild, because ALTER
            // TABLE ADD only appends columns at the end.
            if (s.Nr == 0) { neueDavor = true; continue; }
            string[] alt = ist.Zellen[s.Nr - 1];
            // Reordering forces a rebuild: design rows with Nr 1, 3, 2 trigger it at Nr 2, since
            // zuvor is already 3. So do changes to identity, its seed or step, the computed
            // expression, the persisted flag, or the nullability of a persisted computed column.
            if (s.Nr < zuvor
                || neueDavor
                || s.Identitaet != (alt[Designer.ZIdent] == "1")
                || s.Identitaet && (!Gleich(s.Start, alt[Designer.ZStart]) || !Gleich(s.Schritt, alt[Designer.ZSchritt]))
                || !Gleich(s.Berechnet, alt[Designer.ZBerechnet])
                || s.Gespeichert != (alt[Designer.ZGespeichert] == "1")
                || s.Berechnet is not null && s.Gespeichert && (s.Nullbar ? "1" : "0") != alt[Designer.ZNull])
            {
                neuaufbau = true;
            }
            else if (!neuaufbau && !Gleich(s.Name, alt[Designer.ZName])
                && soll.Any(x => x.Nr > 0 && x.Nr != s.Nr &&
                    string.Equals(ist.Zellen[x.Nr - 1][Designer.ZName], s.Name, StringComparison.OrdinalIgnoreCase)))
            {
                neuaufbau = true;
            }
            // zuvor holds the Nr of the last existing row seen, for the order check on the next
            // row.
            zuvor = s.Nr;
        }

        // Wellavik SQL never gets a rebuild. SperreAsync only runs the rebuild planning to find out
        // which further reason would have blocked it.
        if (neuaufbau && k.Faehigkeiten.Server.IstWellavikSql)
            throw await SperreAsync(k, ist, entwurf, ct).ConfigureAwait(false);

        // Without a rebuild, Kleinste builds the statements synchronously from the snapshot and
        // design alone.
        return neuaufbau
            ? await NeuaufbauAsync(k, ist, entwurf, ct).ConfigureAwait(false)
            : Kleinste(ist, entwurf, vorhanden);
    }

    /// <summary>Neuaufbau bei Wellavik SQL: nicht zulässig; der Grund nennt auch,
    /// was den Neuaufbau sonst verhindert hätte.</summary>
    private static async ValueTask<InvalidOperationException> SperreAsync
        (Sitzungskontext k, Ist ist, Designer.Entwurf e, CancellationToken ct)
    {
        try
        {
            _ = await NeuaufbauAsync(k, ist, e, ct).ConfigureAwait(false);
        }
        catch (Exception x) when (x is InvalidOperationException or NotSupportedException)
        {
            return new InvalidOperationException("Der Server rollt DROP TABLE in einer Transaktion nicht " +
                "zurück (KS1); ein Neuaufbau könnte Daten verlieren; " + x.Message, x);
        }
        catch (DbException) { }
        return new InvalidOperationException(GrundNeuaufbauWellavikSql);
    }

    /// <summary>Bloße Spaltenänderung: Direktanwendung der Einzelschritte.</summary>
    private static Aenderungsskript Kleinste(Ist ist, Designer.Entwurf e, bool[] vorhanden)
    {
        string zweiteilig = ist.Ziel.Zweiteilig;
        IReadOnlyList<Designer.Soll> soll = e.Spalten;
        SkripteTabelle.Schluessel? primaer = ist.Primaer;
        // Holds the Nr of each existing column whose type, length or scale cell differs from the
        // snapshot.
        var typGeaendert = new HashSet<int>();
        foreach (Designer.Soll s in soll)
            if (s.Nr > 0 && TypGeaendert(s, ist.Zellen[s.Nr - 1])) typGeaendert.Add(s.Nr);
        bool primaerGeaendert = SchluesselGeaendert(ist, e, typGeaendert);

        var skript = new StringBuilder();
        // Every statement is terminated with a semicolon and CRLF inside the single framed batch.
        void Schreibe(string text) => skript.Append(text).Append(';').Append("\r\n");

        // The primary key is dropped before any column change and re-added at the end with the new
        // definition.
        if (primaer is not null && primaerGeaendert)
            Schreibe($"ALTER TABLE {zweiteilig} DROP CONSTRAINT {TsqlText.Klammer(primaer.Name)}");
        // Vorgabe zuerst ablegen, dann den Typ zuweisen, dann die neue
        // Vorgabe anlegen: eine bestehende Vorgabe lässt die Änderung der
        // Spalte sonst fehlschlagen.
        var neueVorgaben = new List<Designer.Soll>();
        // An old default is dropped when its column is dropped, or when its text or the column's
        // type changes; in the latter case the new default, if any, is queued for re-adding after
        // the ALTER COLUMN.
        for (int i = 0; i < ist.Spalten.Count; i++)
        {
            if (!ist.Vorgaben.TryGetValue(ist.Spalten[i].Name, out (string Name, string Wert) v)) continue;
            Designer.Soll? nach = soll.FirstOrDefault(x => x.Nr == i + 1);
            if (nach is null)
            {
                Schreibe($"ALTER TABLE {zweiteilig} DROP CONSTRAINT {TsqlText.Klammer(v.Name)}");
            }
            else if (!Gleich(nach.Vorgabe, ist.Zellen[i][Designer.ZVorgabe]) || typGeaendert.Contains(i + 1))
            {
                Schreibe($"ALTER TABLE {zweiteilig} DROP CONSTRAINT {TsqlText.Klammer(v.Name)}");
                if (nach.Vorgabe is not null) neueVorgaben.Add(nach);
            }
        }
        // Every old column that no design row refers to is dropped, after its default is gone.
        for (int i = 0; i < ist.Spalten.Count; i++)
        {
            if (!vorhanden[i]) Schreibe($"ALTER TABLE {zweiteilig} DROP COLUMN " +
                TsqlText.Klammer(ist.Spalten[i].Name));
        }
        // Renames use sp_rename with the bracketed old name; single quotes are doubled inside the
        // N'' literal, so [O'x] becomes [O''x].
        foreach (Designer.Soll s in soll)
        {
            if (s.Nr <= 0 || Gleich(s.Name, ist.Zellen[s.Nr - 1][Designer.ZName])) continue;
            Schreibe("EXECUTE sp_rename N'" + (zweiteilig + "." +
                TsqlText.Klammer(ist.Zellen[s.Nr - 1][Designer.ZName])).Replace("'", "''",
                StringComparison.Ordinal) + "', " + TsqlText.Literal(s.Name) + ", N'COLUMN'");
        }
        // Skips columns whose type, nullability and collation are all unchanged; computed columns
        // are never altered here.
        foreach (Designer.Soll s in soll)
        {
            if (s.Nr <= 0) continue;
            string[] alt = ist.Zellen[s.Nr - 1];
            if (!typGeaendert.Contains(s.Nr) && (s.Nullbar ? "1" : "0") == alt[Designer.ZNull]
                && Gleich(s.Kollation, alt[Designer.ZKollation])) continue;
            if (s.Berechnet is not null) continue;
            // Uses the new name, since renames have already run at this point in the script.
            string art = Designer.AlsSpalte(s, ist.Spalten[s.Nr - 1]).TypKlammer;
            // COLLATE is written only when a collation is set and differs, ignoring case, from the
            // database default.
            string sortierung = s.Kollation is not null
                && !string.Equals(s.Kollation, ist.DbKollation, StringComparison.OrdinalIgnoreCase)
                ? " COLLATE " + s.Kollation : string.Empty;
            Schreibe($"ALTER TABLE {zweiteilig} ALTER COLUMN " + TsqlText.Klammer(s.Name) +
                " " + art + sortierung + (s.Nullbar ? " NULL" : " NOT NULL"));
        }
        // New rows, with Nr 0, are appended at the end of the table.
        foreach (Designer.Soll s in soll)
        {
            if (s.Nr == 0)
                Schreibe($"ALTER TABLE {zweiteilig} ADD " + Designer.SpaltenZeile(s, null, ist.Ziel.N, ist.DbKollation));
        }
        // Re-adds queued defaults; VorgabeName reuses the old constraint name.
        foreach (Designer.Soll s in neueVorgaben)
            Schreibe($"ALTER TABLE {zweiteilig} ADD CONSTRAINT " + TsqlText.Klammer(VorgabeName(ist, s)) +
                " " + VorgabeText(ist, s) + " FOR " + TsqlText.Klammer(s.Name));
        // Adds defaults for existing columns that had none before.
        foreach (Designer.Soll s in soll)
        {
            if (s.Nr > 0 && s.Vorgabe is not null && !ist.Vorgaben.ContainsKey(ist.Spalten[s.Nr - 1].Name))
                Schreibe($"ALTER TABLE {zweiteilig} ADD CONSTRAINT " + TsqlText.Klammer(VorgabeName(ist, s)) +
                    " " + VorgabeText(ist, s) + " FOR " + TsqlText.Klammer(s.Name));
        }
        // The key keeps its previous options; its filegroup is passed only when it differs from
        // the table's.
        if (e.Schluessel.Count > 0 && primaerGeaendert)
            Schreibe($"ALTER TABLE {zweiteilig} ADD CONSTRAINT {TsqlText.Klammer(Designer.SchluesselName(e))} " +
                Designer.SchluesselDefinition(e.Gruppiert, e.Schluessel, ist.Primaer?.Optionen,
                    ist.Primaer is { } np && !Gleich(np.Dateigruppe, ist.Dateigruppe) ? np.Dateigruppe : null));
        // The database switch is prefixed only when there is something to run.
        return skript.Length == 0
            ? new Aenderungsskript(string.Empty, Array.Empty<string>(), null)
            : new Aenderungsskript(Skripte.WechselText(ist.Ziel.Db) + Stapelrahmen(skript.ToString()),
                Array.Empty<string>(), null);
    }

    /// <summary>
    /// Compares type, length and scale cells as text, so "50" versus "100" counts as a change, as
    /// does "max" versus "4000".
    /// </summary>
    private static bool TypGeaendert(Designer.Soll s, string[] alt) =>
        !Gleich(s.Zellen[Designer.ZTyp], alt[Designer.ZTyp]) || !Gleich(s.Zellen[Designer.ZLaenge], alt[Designer.ZLaenge]) || !Gleich(s.Zellen[Designer.ZSkala], alt[Designer.ZSkala]);

    /// <summary>
    /// Reuses the old constraint name if the column had a default, otherwise derives a name via
    /// Standardname with the "DF" prefix.
    /// </summary>
    private static string VorgabeName(Ist ist, Designer.Soll s) =>
        s.Nr > 0 && ist.Vorgaben.TryGetValue(ist.Spalten[s.Nr - 1].Name, out var v)
            ? v.Name : Designer.Standardname("DF", ist.Ziel.N, s.Name);

    /// <summary>
    /// Unchanged text comes from the catalog and is used as is; edited text is wrapped, so an input
    /// of 0 becomes DEFAULT (0).
    /// </summary>
    private static string VorgabeText(Ist ist, Designer.Soll s) =>
        s.Nr > 0 && Gleich(s.Vorgabe, ist.Zellen[s.Nr - 1][Designer.ZVorgabe])
            ? "DEFAULT " + s.Vorgabe : "DEFAULT (" + s.Vorgabe + ")";

    /// <summary>
    /// Without an old key, the key counts as changed exactly when the design has one. A different
    /// column count, clustering or name means changed; so does, at any position, a column that is
    /// new, has a different old name, a different direction or a changed type. A renamed key column
    /// still matches, because its old name from Zellen is compared.
    /// </summary>
    private static bool SchluesselGeaendert(Ist ist, Designer.Entwurf e, HashSet<int> typGeaendert)
    {
        SkripteTabelle.Schluessel? alt = ist.Primaer;
        if (alt is null) return e.Schluessel.Count > 0;
        if (e.Schluessel.Count != alt.Spalten.Count || alt.Gruppiert != e.Gruppiert ||
            !string.Equals(alt.Name, Designer.SchluesselName(e), StringComparison.Ordinal)) return true;
        for (int i = 0; i < alt.Spalten.Count; i++)
        {
            Designer.Soll? s = e.Spalten.FirstOrDefault(x =>
                string.Equals(x.Name, e.Schluessel[i].Spalte, StringComparison.OrdinalIgnoreCase));
            if (s is null || s.Nr == 0
                || !string.Equals(ist.Zellen[s.Nr - 1][Designer.ZName], alt.Spalten[i].Spalte, StringComparison.Ordinal)
                || alt.Spalten[i].Absteigend != e.Schluessel[i].Absteigend
                || typGeaendert.Contains(s.Nr)) return true;
        }
        return false;
    }

    /// <summary>
    /// For a known type, the named LOB types count, as do character or binary types with length -1;
    /// otherwise the old column's length decides, and a new column without TypInfo never counts.
    /// </summary>
    private static bool IstLob(Ist ist, Designer.Soll s)
    {
        if (s.Typ is { } t)
            return t.Name is "xml" or "text" or "ntext" or "image" or "json"
                || t.Art is Designer.Typart.Zeichen or Designer.Typart.Binaer
                    && s.Laenge == -1;
        return s.Nr > 0 && ist.Spalten[s.Nr - 1].Laenge == -1;
    }

    /// <summary>
    /// Runs every check that can reject the rebuild before building any script text, which is why
    /// SperreAsync can call it to collect a reason. The script then drops incoming foreign keys,
    /// creates and fills the temporary table, drops and renames, and restores the dependent objects
    /// in order.
    /// </summary>
    private static async ValueTask<Aenderungsskript> NeuaufbauAsync
        (Sitzungskontext k, Ist ist, Designer.Entwurf e, CancellationToken ct)
    {
        Skripte.Ziel z = ist.Ziel;
        string db = TsqlText.Klammer(z.Db);
        string tabelle = z.Zweiteilig;
        // Any compression method, or mixed compression across partitions, rejects the rebuild.
        Dictionary<string, SkripteTabelle.Komprimierung> komprimiert =
            await SkripteTabelle.KomprimierungAsync(k, z.Db, z.S, z.N, ct).ConfigureAwait(false);
        foreach (SkripteTabelle.Komprimierung komp in komprimiert.Values)
            if (komp.Verfahren is not null || komp.Gemischt)
                throw new NotSupportedException("Die Tabelle " + tabelle +
                    " ist komprimiert; der Neuaufbau erhält die Komprimierung nicht.");
        // Maskierte Spalten werden mit dem Wert kopiert, den die Sitzung
        // sieht; ohne das Recht UNMASK gingen die Daten verloren.
        List<SkripteTabelle.Spalte> maskiert = ist.Spalten.FindAll(s => s.Maske is not null);
        // Queries only when masked columns exist; the query returns those the session may not read
        // unmasked.
        if (maskiert.Count > 0)
        {
            List<object?[]> sicht = await Skripte.LiesAsync(k.Verbindung, z.Db,
                "SELECT c.name FROM " + db + ".sys.masked_columns AS mc JOIN " + db +
                ".sys.columns AS c ON c.object_id = mc.object_id AND c.column_id = mc.column_id JOIN " +
                db + ".sys.objects AS o ON o.object_id = mc.object_id " +
                Skripte.ObjektAuswahl(z.Db, z.S, z.N) + " AND " +
                OhneUnmask(TsqlText.Literal(z.Db), TsqlText.Literal(TsqlText.Dreiteilig(z.Db, z.S, z.N)), "c.name"), ct)
                .ConfigureAwait(false);
            if (sicht.Count > 0)
            {
                throw new InvalidOperationException("Die Tabelle " + tabelle +
                    " hat maskierte Spalten, und diese Sitzung darf sie nicht ohne Maske lesen " +
                    "(Recht UNMASK fehlt, zum Beispiel für " + TsqlText.Klammer(Skripte.Text(sicht[0][0], 512) ?? "?") +
                    "); der Neuaufbau würde die Maskenwerte statt der Daten kopieren.");
            }
        }
        // A partitioned primary or unique key rejects the rebuild, since the new keys are created
        // without partitioning.
        SkripteTabelle.Schluessel? umzubauenderPrimaer = ist.Primaer;
        if (umzubauenderPrimaer is { Partitioniert: true })
            throw new NotSupportedException("Der Schlüssel " +
                TsqlText.Klammer(umzubauenderPrimaer.Name) +
                " ist partitioniert; der Neuaufbau erhält die Partitionierung nicht.");
        foreach (SkripteTabelle.Schluessel eindeutig in ist.Eindeutige)
            if (eindeutig.Partitioniert) throw new NotSupportedException("Der Schlüssel " +
                TsqlText.Klammer(eindeutig.Name) + " ist partitioniert; der Neuaufbau erhält die Partitionierung nicht.");

        // Spalten, die umbenannt oder gelöscht werden, und die neuen Namen
        // der übrigen.
        var weg = new HashSet<string>(StringComparer.Ordinal);
        var neuerName = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (SkripteTabelle.Spalte s in ist.Spalten) weg.Add(s.Name);
        foreach (Designer.Soll s in e.Spalten)
            if (s.Nr > 0)
            {
                string alt = ist.Zellen[s.Nr - 1][Designer.ZName];
                neuerName[alt] = s.Name;
                if (Gleich(s.Name, alt)) weg.Remove(alt);
            }

        // Indizes und ihre Spalten; benutzte Spalten, die der Umbau
        // weggibt, stoppen ihn.
        List<object?[]> indizeSpalten = await Skripte.LiesAsync(k.Verbindung, z.Db,
            "SELECT i.name, i.type, c.name, ds.type FROM " + db +
            ".sys.indexes AS i JOIN " + db + ".sys.objects AS o ON o.object_id = i.object_id " +
            "JOIN " + db + ".sys.index_columns AS ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id " +
            "JOIN " + db + ".sys.columns AS c ON c.object_id = ic.object_id AND c.column_id = ic.column_id " +
            "LEFT JOIN " + db + ".sys.data_spaces AS ds ON ds.data_space_id = i.data_space_id " +
            Skripte.ObjektAuswahl(z.Db, z.S, z.N) +
            " AND i.index_id > 0 AND i.is_primary_key = 0 AND i.is_unique_constraint = 0 ORDER BY i.name", ct)
            .ConfigureAwait(false);
        var indizes = new List<string>();
        foreach (object?[] z2 in indizeSpalten)
        {
            string? iname = Skripte.Text(z2[0], 512);
            if (iname is not { Length: > 0 }) continue;
            long? art = Skripte.Zahl(z2[1]);
            // Only index types 1 and 2 pass, as the message states.
            if (art is not (1 or 2))
                throw new NotSupportedException("Der Index " + TsqlText.Klammer(iname) + " hat einen Typ, " +
                    "den der Neuaufbau nicht erhält (nur gruppierte und nicht gruppierte Indizes).");
            if (Skripte.Text(z2[3], 8)?.Trim() == "PS") throw new NotSupportedException("Der Index " +
                TsqlText.Klammer(iname) + " ist partitioniert; der Neuaufbau erhält " +
                "die Partitionierung nicht (er legte ihn in der Standard-Dateigruppe an).");
            // Each index name is collected once, in the name order of the query.
            if (!indizes.Contains(iname)) indizes.Add(iname);
            string? spalte = Skripte.Text(z2[2], 512);
            if (spalte is not null && weg.Contains(spalte))
                throw Nutzt("der Index " + TsqlText.Klammer(iname), spalte);
        }
        // A unique key that uses a renamed or dropped column rejects the rebuild through Nutzt.
        foreach (SkripteTabelle.Schluessel eindeutig in ist.Eindeutige)
        {
            foreach ((string spalte, bool _) in eindeutig.Spalten)
                if (weg.Contains(spalte))
                    throw Nutzt("der Eindeutigkeitsschlüssel " + TsqlText.Klammer(eindeutig.Name), spalte);
        }

        List<object?[]> pruefungen = await Skripte.LiesAsync(k.Verbindung, z.Db,
            SkripteTabelle.PruefungenAbfrage(z), ct).ConfigureAwait(false);
        // The check text is searched for the bracketed name, so it matches the form [B] only.
        foreach (object?[] z2 in pruefungen)
            foreach (string spalte in weg)
                if (z2[1] is string inhalt && inhalt.Contains(TsqlText.Klammer(spalte), StringComparison.Ordinal))
                    throw Nutzt("die Prüfung " + TsqlText.Klammer(Skripte.Text(z2[0], 512) ?? string.Empty), spalte);

        List<object?[]> ausgehende = await Skripte.LiesAsync(k.Verbindung, z.Db,
            SkripteTabelle.FremdschluesselAbfrage(z), ct).ConfigureAwait(false);
        // Column 7 of the outgoing foreign key row is treated as the local column name.
        foreach (object?[] z2 in ausgehende)
            if (Skripte.Text(z2[7], 512) is { } sp && weg.Contains(sp))
                throw Nutzt("der Fremdschlüssel " + TsqlText.Klammer(Skripte.Text(z2[0], 512) ?? string.Empty), sp);

        // Foreign keys of other tables pointing at this one; self-references are excluded by the
        // parent and referenced object test. Columns 10 and 11 feed Gruppiert, and column 8 is the
        // referenced column.
        List<object?[]> eingehende = await Skripte.LiesAsync(k.Verbindung, z.Db,
            "SELECT f.name, f.is_disabled, f.is_not_trusted, f.delete_referential_action, " +
            "f.update_referential_action, rs.name, ro.name, pc.name, rc.name, f.is_not_for_replication, " +
            "ps.name, po.name FROM " + db +
            ".sys.foreign_keys AS f JOIN " + db + ".sys.objects AS po ON po.object_id = f.parent_object_id " +
            "JOIN " + db + ".sys.schemas AS ps ON ps.schema_id = po.schema_id JOIN " + db +
            ".sys.foreign_key_columns AS fc ON fc.constraint_object_id = f.object_id " +
            "JOIN " + db + ".sys.columns AS pc ON pc.object_id = fc.parent_object_id AND pc.column_id = fc.parent_column_id " +
            "JOIN " + db + ".sys.columns AS rc ON rc.object_id = fc.referenced_object_id AND rc.column_id = fc.referenced_column_id " +
            "JOIN " + db + ".sys.objects AS ro ON ro.object_id = f.referenced_object_id " +
            "JOIN " + db + ".sys.schemas AS rs ON rs.schema_id = ro.schema_id WHERE rs.name = " +
            TsqlText.Literal(z.S) + " AND ro.name = " + TsqlText.Literal(z.N) +
            " AND f.parent_object_id <> f.referenced_object_id ORDER BY ps.name, po.name, f.name, fc.constraint_column_id", ct)
            .ConfigureAwait(false);
        foreach (object?[] z2 in eingehende)
            if (Skripte.Text(z2[8], 512) is { } sp && weg.Contains(sp))
                throw Nutzt("der Fremdschlüssel " + TsqlText.Klammer(Skripte.Text(z2[0], 512) ?? string.Empty) +
                    " einer anderen Tabelle", sp);

        // Trigger: Inhalt aus der Definition (verschlüsselte: kein Skript).
        List<object?[]> trigger = await Skripte.LiesAsync(k.Verbindung, z.Db,
            "SELECT t.name, m.definition, t.is_disabled FROM " + db +
            ".sys.triggers AS t JOIN " + db + ".sys.objects AS o ON o.object_id = t.parent_id " +
            "LEFT JOIN " + db + ".sys.sql_modules AS m ON m.object_id = t.object_id " +
            Skripte.ObjektAuswahl(z.Db, z.S, z.N) + " ORDER BY t.name", ct).ConfigureAwait(false);
        // A trigger without readable definition text cannot be recreated and is treated as
        // encrypted.
        foreach (object?[] z2 in trigger)
        {
            if (z2[1] is not string)
                throw new NotSupportedException("Der Trigger " + TsqlText.Klammer(Skripte.Text(z2[0], 512) ?? string.Empty) +
                    " ist verschlüsselt; der Neuaufbau erhält ihn nicht.");
        }

        // Lock escalation setting, read before the drop so it can be set again afterwards.
        List<object?[]> sperre = await Skripte.LiesAsync(k.Verbindung, z.Db,
            "SELECT o.lock_escalation_desc FROM " + db + ".sys.tables AS o " +
            Skripte.ObjektAuswahl(z.Db, z.S, z.N), ct).ConfigureAwait(false);
        // Object-level permissions; the column name is filled only for column-level entries.
        List<object?[]> rechte = await Skripte.LiesAsync(k.Verbindung, z.Db,
            "SELECT p.permission_name, p.state, c.name, dp.name, gp.name FROM " + db +
            ".sys.database_permissions AS p JOIN " + db + ".sys.objects AS o ON o.object_id = p.major_id " +
            "JOIN " + db + ".sys.database_principals AS dp ON dp.principal_id = p.grantee_principal_id " +
            "JOIN " + db + ".sys.database_principals AS gp ON gp.principal_id = p.grantor_principal_id " +
            "LEFT JOIN " + db + ".sys.columns AS c ON c.object_id = p.major_id AND c.column_id = p.minor_id " +
            "AND p.minor_id > 0 " + Skripte.ObjektAuswahl(z.Db, z.S, z.N) +
            " AND p.class = 1 ORDER BY p.permission_name, c.name, dp.name", ct).ConfigureAwait(false);
        List<object?[]> eigenschaften = await Skripte.LiesAsync(k.Verbindung, z.Db,
            "SELECT e.name, CONVERT(nvarchar(max), e.value), " +
            "CAST(SQL_VARIANT_PROPERTY(e.value, 'BaseType') AS nvarchar(30)), c.name FROM " + db +
            ".sys.extended_properties AS e JOIN " + db + ".sys.objects AS o ON o.object_id = e.major_id " +
            "LEFT JOIN " + db + ".sys.columns AS c ON c.object_id = e.major_id AND c.column_id = e.minor_id " +
            "AND e.minor_id > 0 " + Skripte.ObjektAuswahl(z.Db, z.S, z.N) + " AND e.class = 1 " +
            "ORDER BY c.name, e.name", ct).ConfigureAwait(false);
        // Each entry holds the statement, a key of permission and new column, the grantee, the
        // permission, the grant-option flag and, in the element named Spalte, the grantor or null.
        var rechteTexte = new List<(string Skript, string Von, string Bis, string Art, bool Option, string? Spalte)>(rechte.Count);
        foreach (object?[] z2 in rechte)
        {
            string? art = Skripte.Text(z2[0], 64);
            string? zeichen = Skripte.Text(z2[1], 4);
            string? spalte = Skripte.Text(z2[3], 512);
            // The permission name must be uppercase letters and spaces, the state G, W or D, and
            // the grantee non-empty; anything else rejects the rebuild.
            if (art is not { Length: > 0 } || art.Any(c => c is not ((>= 'A' and <= 'Z') or ' '))
                || zeichen is not ("G" or "W" or "D") || spalte is not { Length: > 0 })
                throw new NotSupportedException("Eine Berechtigung der Tabelle " + tabelle + " (" + Dialoge.Kuerze(art ?? "?") +
                    ") lässt sich nicht sicher wiederherstellen; der Neuaufbau würde sie verlieren.");
            string? alt = Skripte.Text(z2[2], 512);
            // Column permissions on dropped columns are skipped; renamed columns get their new
            // name.
            if (alt is not null && !neuerName.TryGetValue(alt, out alt)) continue;
            string skript = (zeichen == "D" ? "DENY " : "GRANT ") + art +
                (alt is null ? string.Empty : " (" + TsqlText.Klammer(alt) + ")") + " ON " + tabelle +
                " TO " + TsqlText.Klammer(spalte) + (zeichen == "W" ? " WITH GRANT OPTION" : string.Empty);
            string? urheber = Skripte.Text(z2[4], 512);
            // A grantor of dbo or an empty name gets no AS clause.
            string? optionUrheber = urheber is { Length: > 0 } && !string.Equals(urheber, "dbo", StringComparison.Ordinal) ? urheber : null;
            rechteTexte.Add((skript, art + "|" + alt, spalte, art, zeichen == "W", optionUrheber));
        }
        // Zuerst die Rechte ohne eigenen Urheber, dann die, deren Urheber
        // das Recht schon mit GRANT OPTION erhalten hat, dann der Rest.
        var rechteTextHinweise = new List<string>(rechteTexte.Count);
        var rechteHinweise = new List<string>();
        var gesetzt = new HashSet<string>(StringComparer.Ordinal);
        var offen = new List<(string Skript, string Von, string Bis, string Art, bool Option, string? Spalte)>();
        // Grants without their own grantor go first; those with grant option register their key of
        // permission, column and grantee in gesetzt.
        foreach ((string skript, string von, string bis, string art, bool option, string? zuSetzen) in rechteTexte)
        {
            if (zuSetzen is null) { rechteTextHinweise.Add(skript); if (option) gesetzt.Add(von + "|" + bis); }
            else offen.Add((skript, von, bis, art, option, zuSetzen));
        }
        // For up to 16 rounds, an open grant is written with AS grantor once the grantor holds
        // that permission with grant option on the same column or on the whole table. For example,
        // SELECT with grant option to u1 on the table registers "SELECT||u1", which releases u1's
        // grants of SELECT.
        for (int runde = 0; runde < 16 && offen.Count > 0; runde++)
        {
            var blieb = false;
            for (int i = 0; i < offen.Count; i++)
            {
                var o = offen[i];
                if (!gesetzt.Contains(o.Von + "|" + o.Spalte) && !gesetzt.Contains(o.Art + "||" + o.Spalte))
                    continue;
                rechteTextHinweise.Add(o.Skript + " AS " + TsqlText.Klammer(o.Spalte!));
                if (o.Option) gesetzt.Add(o.Von + "|" + o.Bis);
                offen.RemoveAt(i--);
                blieb = true;
            }
            // Stops early when a round releases nothing.
            if (!blieb) break;
        }
        // Remaining grants are written without AS, each adding a hint to the result.
        foreach ((string skript, string _, string _, string _, bool _, string? _) in offen)
        {
            rechteTextHinweise.Add(skript);
            rechteHinweise.Add("Der Urheber ließ sich nicht sicher setzen; das Recht wird vom ausführenden Benutzer vergeben.");
        }

        var eigenschaftTexte = new List<string>(eigenschaften.Count);
        foreach (object?[] z2 in eigenschaften)
        {
            string? nname = Skripte.Text(z2[0], 128);
            // Only text-typed values, or a null base type for a null value, can be restored;
            // anything else rejects the rebuild.
            if (nname is null
                || Skripte.Text(z2[2], 30) is not ("nvarchar" or "varchar" or "nchar" or "char" or "sysname" or null))
                throw new NotSupportedException("Die erweiterte Eigenschaft " + TsqlText.Klammer(nname ?? "?") +
                    " der Tabelle " + tabelle + " hat keinen Textwert; der Neuaufbau würde sie verlieren.");
            string? spalte = Skripte.Text(z2[3], 512);
            // Table-level properties are always restored; column properties only for kept columns,
            // under the new name.
            if (spalte is null || neuerName.TryGetValue(spalte, out spalte))
                eigenschaftTexte.Add("EXECUTE sp_addextendedproperty @name = " + TsqlText.Literal(nname) +
                    ", @value = " + TsqlText.Literal(z2[1] as string) + ", @level0type = N'SCHEMA', @level0name = " +
                    TsqlText.Literal(z.S) + ", @level1type = N'TABLE', @level1name = " + TsqlText.Literal(z.N) +
                    (spalte is null ? string.Empty : ", @level2type = N'COLUMN', @level2name = " + TsqlText.Literal(spalte)));
        }

        // Der Identitätszähler wird nur übernommen, wenn Start und Schritt
        // unverändert bleiben.
        bool startwert = false;
        string schritt = "1";
        foreach (Designer.Soll s in e.Spalten)
        {
            if (s.Nr <= 0 || !s.Identitaet) continue;
            string[] alt = ist.Zellen[s.Nr - 1];
            startwert = alt[Designer.ZIdent] == "1" && Gleich(s.Start, alt[Designer.ZStart]) && Gleich(s.Schritt, alt[Designer.ZSchritt]);
            schritt = s.Schritt ?? "1";
        }
        // Temporary table in the same schema, named with 8 random hex characters from a new GUID.
        string schutz = "msm_tmp_" + Guid.NewGuid().ToString("N")[..8];
        string r = TsqlText.Zweiteilig(z.S, schutz);
        var rumpf = new StringBuilder(2048);
        void Zeile(string text) => rumpf.Append(text).Append("\r\n");

        // Repeats the UNMASK check when the script runs and throws error 50000 before any data is
        // copied.
        foreach (SkripteTabelle.Spalte ms in maskiert)
            Zeile("IF " + OhneUnmask("DB_NAME()", TsqlText.Literal(tabelle), TsqlText.Literal(ms.Name)) +
                " THROW 50000, " + TsqlText.Literal("Für die maskierte Spalte " +
                TsqlText.Klammer(ms.Name) + " fehlt das Recht UNMASK; der Neuaufbau würde " +
                "die Maskenwerte statt der Daten kopieren.") + ", 1;");
        // Captures the old table's last identity value before it is dropped.
        if (startwert)
            Zeile("DECLARE @msm_ident numeric(38, 0) = (SELECT CONVERT(numeric(38, 0), last_value) FROM " +
                "sys.identity_columns WHERE object_id = OBJECT_ID(" + TsqlText.Literal(tabelle) + "));");

        // Eingehende Schlüssel gehen vor dem Umbau und kommen am Ende wieder.
        foreach (Gruppe g in Gruppiert(eingehende))
        {
            foreach (string sn in g.Namen)
                Zeile("ALTER TABLE " + TsqlText.Zweiteilig(g.Schema, g.Tabelle) +
                    " DROP CONSTRAINT " + TsqlText.Klammer(sn) + ";");
        }

        var spalten = new List<string>(e.Spalten.Count);
        bool lobAnlegen = false;
        // lobAnlegen decides whether TEXTIMAGE_ON is written, and then only if the old table had a
        // LOB data space.
        foreach (Designer.Soll s in e.Spalten)
        {
            spalten.Add("\t" + SkripteTabelle.SpaltenText(Designer.AlsSpalte(s, s.Nr > 0 ? ist.Spalten[s.Nr - 1] : null), ist.DbKollation));
            lobAnlegen = lobAnlegen || IstLob(ist, s);
        }
        Zeile("CREATE TABLE " + r + "(\r\n" + string.Join(",\r\n", spalten) + "\r\n)" +
            (ist.Dateigruppe is null ? string.Empty : " ON " + TsqlText.Klammer(ist.Dateigruppe)) +
            (ist.Lob is not null && lobAnlegen ? " TEXTIMAGE_ON " + TsqlText.Klammer(ist.Lob) : string.Empty) + ";");

        var spaltenNamen = new List<string>();
        var spaltenWerte = new List<string>();
        bool identitaetAnlegen = false;
        // Builds matching target and source lists; existing columns are read under their old
        // names.
        foreach (Designer.Soll s in e.Spalten)
        {
            // Berechnete Spalten und timestamp kann der Server nicht einfügen.
            if (s.Berechnet is not null) continue;
            if (s.Typ is { Name: "timestamp" }) continue;
            if (s.Nr > 0)
            {
                spaltenNamen.Add(TsqlText.Klammer(s.Name));
                spaltenWerte.Add(TsqlText.Klammer(ist.Zellen[s.Nr - 1][Designer.ZName]));
                identitaetAnlegen = identitaetAnlegen || s.Identitaet;
            }
            // Eine neue Spalte erhält ihre Vorgabe.
            else if (s.Vorgabe is not null && !s.Identitaet)
            {
                spaltenNamen.Add(TsqlText.Klammer(s.Name));
                spaltenWerte.Add("(" + s.Vorgabe + ")");
            }
        }
        if (spaltenNamen.Count > 0)
        {
            // IDENTITY_INSERT is switched on only when an existing identity column is copied. The
            // copy runs through EXEC of a string literal, so it is compiled only when it executes,
            // after CREATE TABLE.
            string kopie = (identitaetAnlegen ? "SET IDENTITY_INSERT " + r + " ON; " : string.Empty) +
                "INSERT INTO " + r + " (" + string.Join(", ", spaltenNamen) + ") SELECT " +
                string.Join(", ", spaltenWerte) + " FROM " + tabelle + ";" +
                (identitaetAnlegen ? " SET IDENTITY_INSERT " + r + " OFF;" : string.Empty);
            Zeile("EXEC (" + TsqlText.Literal(kopie) + ");");
        }
        // With rows copied, the seed is reset to the last value; with no rows it is advanced by
        // one step first. For example, last value 41 and step 1 reseed to 41 with rows and to 42
        // without.
        if (startwert)
        {
            Zeile("IF @msm_ident IS NOT NULL");
            Zeile("IF EXISTS (SELECT 1 FROM " + r + ") BEGIN DBCC CHECKIDENT (" + TsqlText.Literal(r) +
                ", RESEED, @msm_ident) WITH NO_INFOMSGS; END");
            Zeile("ELSE BEGIN SET @msm_ident = @msm_ident + (" + schritt + "); DBCC CHECKIDENT (" +
                TsqlText.Literal(r) + ", RESEED, @msm_ident) WITH NO_INFOMSGS; END");
        }
        // The old table goes away only after the copy; the temporary table then takes its name.
        Zeile("DROP TABLE " + tabelle + ";");
        Zeile("EXECUTE sp_rename " + TsqlText.Literal(r) + ", " + TsqlText.Literal(z.N) + ", N'OBJECT';");

        // Every default on a non-computed column is added by name on the renamed table.
        foreach (Designer.Soll s in e.Spalten)
        {
            if (s.Vorgabe is null || s.Berechnet is not null) continue;
            Zeile("ALTER TABLE " + tabelle + " ADD CONSTRAINT " + TsqlText.Klammer(VorgabeName(ist, s)) +
                " " + VorgabeText(ist, s) + " FOR " + TsqlText.Klammer(s.Name) + ";");
        }

        if (e.Schluessel.Count > 0)
            Zeile("ALTER TABLE " + tabelle + " ADD CONSTRAINT " + TsqlText.Klammer(Designer.SchluesselName(e)) + " " +
                Designer.SchluesselDefinition(e.Gruppiert, e.Schluessel, ist.Primaer?.Optionen,
                ist.Primaer is { } np && !Gleich(np.Dateigruppe, ist.Dateigruppe) ? np.Dateigruppe : null) + ";");
        // Unique keys are scripted by the shared helper with their old options and filegroup, then
        // freed of GO lines.
        foreach (SkripteTabelle.Schluessel eindeutig in ist.Eindeutige)
        {
            var schluesselText = new StringBuilder();
            SkripteTabelle.SchluesselAnfuegen(schluesselText, tabelle, eindeutig.Name, false,
                eindeutig.Gruppiert, eindeutig.Spalten, eindeutig.Optionen, eindeutig.Dateigruppe);
            Zeile(OhneStapelende(schluesselText.ToString()));
        }
        // Checks keep NOCHECK and NOT FOR REPLICATION from columns 3 and 4; column 2 marks a
        // disabled check, which is disabled again.
        foreach (object?[] z2 in pruefungen)
        {
            if (Skripte.Text(z2[0], 512) is { Length: > 0 } n && z2[1] is string inhalt)
            {
                string name = TsqlText.Klammer(n);
                Zeile("ALTER TABLE " + tabelle + (Skripte.Ja(z2[3]) ? " WITH NOCHECK" : " WITH CHECK") +
                    " ADD CONSTRAINT " + name + (Skripte.Ja(z2[4]) ? " CHECK NOT FOR REPLICATION " : " CHECK ") + inhalt + ";");
                if (Skripte.Ja(z2[2])) Zeile("ALTER TABLE " + tabelle + " NOCHECK CONSTRAINT " + name + ";");
            }
        }

        // Outgoing foreign keys are scripted by the shared helper from the rows read earlier.
        var beziehungen = new StringBuilder();
        SkripteTabelle.Fremdschluessel(beziehungen, z, ausgehende);
        Zeile(OhneStapelende(beziehungen.ToString()));

        // Each index is scripted from the live catalog during planning; the weg check guarantees
        // its columns keep their names.
        foreach (string iname in indizes)
        {
            var index = new StringBuilder();
            await SkripteSonstige.ErstellenAsync(index, k, Knotenart.Index,
                new Skripte.Ziel(z.Datenbank, z.S, iname, z.N), TimeProvider.System, ct).ConfigureAwait(false);
            Zeile(OhneStapelende(index.ToString()));
        }

        // Eingehende Schlüssel am Ende.
        var eingehend = new StringBuilder();
        foreach (Gruppe g in Gruppiert(eingehende))
            SkripteTabelle.Fremdschluessel(eingehend, new Skripte.Ziel(z.Datenbank, g.Schema, g.Tabelle, null), g.Zeilen);
        Zeile(OhneStapelende(eingehend.ToString()));

        // Each trigger definition runs through EXEC, since CREATE TRIGGER must start its own
        // batch; disabled triggers are disabled again.
        foreach (object?[] z2 in trigger)
        {
            if (Skripte.Text(z2[0], 512) is { Length: > 0 } tname && z2[1] is string inhalt)
            {
                Zeile("EXEC (" + TsqlText.Literal(inhalt) + ");");
                if (Skripte.Ja(z2[2])) Zeile("DISABLE TRIGGER " + TsqlText.Klammer(tname) +
                    " ON " + tabelle + ";");
            }
        }

        // Only AUTO or DISABLE is written; any other value leaves the setting as the new table
        // gets it.
        string? art2 = sperre.Count > 0 ? Skripte.Text(sperre[0][0], 16) : null;
        if (art2 is "AUTO" or "DISABLE")
            Zeile("ALTER TABLE " + tabelle + " SET (LOCK_ESCALATION = " + art2 + ");");
        foreach (string skripttext in rechteTextHinweise)
            Zeile(skripttext + ";");
        foreach (string e2 in eigenschaftTexte)
            Zeile(e2 + ";");

        // Hints come in a fixed order: rebuild notice, retention list, then one hint per grant
        // without a settable grantor.
        var hinweise = new List<string>(2 + rechteHinweise.Count)
            { HinweisNeuaufbau, HinweisVerlust };
        hinweise.AddRange(rechteHinweise);
        return new Aenderungsskript(Skripte.WechselText(z.Db) + Stapelrahmen(rumpf.ToString()), hinweise, null);
    }

    /// <summary>
    /// Yields a condition that is true when neither column-level nor database-level UNMASK is
    /// granted; a null result counts as no permission.
    /// </summary>
    private static string OhneUnmask(string datenbank, string objekt, string spalte) =>
        "ISNULL(ISNULL(HAS_PERMS_BY_NAME(" + objekt + ", N'OBJECT', N'UNMASK', " + spalte +
        ", N'COLUMN'), HAS_PERMS_BY_NAME(" + datenbank + ", N'DATABASE', N'UNMASK')), 0) = 0";

    /// <summary>
    /// Builds the error used when a kept object depends on a column that this rebuild renames or
    /// drops.
    /// </summary>
    private static InvalidOperationException Nutzt(string was, string spalte) =>
        new($"Beim Neuaufbau bleibt {was} erhalten, nutzt aber die Spalte " +
            $"{TsqlText.Klammer(spalte)}, die im selben Schritt umbenannt oder gelöscht wird. Benennen " +
            "oder löschen Sie die Spalte in einem eigenen Schritt, nachdem Sie " +
            $"{was} geändert haben.");

    /// <summary>Entfernt Anzeigeköpfe und <c>GO</c>-Trennzeilen; jeder Stapel
    /// endet stattdessen mit einem Semikolon.</summary>
    private static string OhneStapelende(string text)
    {
        var w = new StringBuilder();
        var b = new StringBuilder();
        foreach (string z in text.Split("\r\n", StringSplitOptions.None))
        {
            // Der Anzeigekopf vor der Anlage.
            if (z.StartsWith("/****** Object", StringComparison.Ordinal)
                || z.StartsWith("/* HINWEIS", StringComparison.Ordinal)) continue;
            if (z == "GO")
            {
                if (b.Length > 0) w.Append(b).Append(';').Append("\r\n");
                b.Clear();
            }
            else if (z.Length > 0) b.Append(b.Length > 0 ? "\r\n" : string.Empty).Append(z);
        }
        // The last batch may have no trailing GO and is flushed here.
        if (b.Length > 0) w.Append(b).Append(';').Append("\r\n");
        return w.ToString().TrimEnd('\r', '\n');
    }

    /// <summary>
    /// Groups incoming foreign key rows by referencing schema and table, ordinal and in first-seen
    /// order, skipping rows that lack schema, table or constraint name.
    /// </summary>
    private static List<Gruppe> Gruppiert(List<object?[]> zeilen)
    {
        var gruppen = new List<Gruppe>();
        foreach (object?[] z in zeilen)
        {
            if (Skripte.Text(z[10], 512) is not { } schema
                || Skripte.Text(z[11], 512) is not { Length: > 0 } tabelle
                || Skripte.Text(z[0], 512) is not { Length: > 0 } name) continue;
            var g = gruppen.Find(x => Gleich(x.Schema, schema) && Gleich(x.Tabelle, tabelle));
            if (g is null) gruppen.Add(g = new Gruppe(schema, tabelle, new List<string>(), new List<object?[]>()));
            g.Zeilen.Add(z);
            // A multi-column key has one row per column, so names are deduplicated while every row
            // is kept for scripting.
            if (!g.Namen.Contains(name)) g.Namen.Add(name);
        }
        return gruppen;
    }
}
