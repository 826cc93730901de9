/*
 * Describes SQL statements on a PostgreSQL connection without running them, then looks up the
 * tables behind the described columns in the system catalog. BeschreibeAsync returns one column
 * set per statement that yields rows. KatalogAsync takes those sets, sends a catalog query built
 * by Katalogfrage, and stores each matching catalog row on its column. So describing must come
 * first. Both methods read events until Bereit before throwing a stored server error, which leaves
 * the connection ready for the next command.
 */
namespace Wellavik.Data.PostgreSql.Protokoll;

internal static class PgAusfuehrung
{
    /// <summary>Die Höchstzahl der Anweisungen, die BeschreibeAsync beschreibt.</summary>
    public const int AnweisungsDeckel = 10000;

    /// <summary>Schickt den Befehlstext als einfache Anfrage (Query) in einer Mitteilung.</summary>
    public static async ValueTask SendeAnfrageAsync(PgAntwort antwort, string sql, CancellationToken abbruch) {
        using var schreiber = new PgSchreiber();
        // 'Q' is the protocol's simple-query message, so the server parses and runs the whole
        // text, which may hold several statements.
        schreiber.Beginne((byte)'Q').Text(sql).Ende();
        await antwort.SendeAsync(schreiber.Inhalt, abbruch).ConfigureAwait(false);
    }

    /// <summary>Beschreibt jede Anweisung des Befehlstextes, ohne sie auszuführen, und gibt die
    /// Ergebnismengen in ihrer Reihenfolge zurück. Anweisungen ohne Ergebnis haben keine Menge;
    /// mehr als AnweisungsDeckel Anweisungen werden abgelehnt, ehe etwas gesendet wird.</summary>
    public static async ValueTask<List<PgSpalte[]>> BeschreibeAsync(PgAntwort antwort, string sql, CancellationToken abbruch) {
        var anweisungen = PgAnweisungen.Teile(sql);
        var mengen = new List<PgSpalte[]>();
        // An empty or comment-only command returns an empty list without a round trip to the
        // server.
        if (anweisungen.Count == 0) {
            return mengen;
        }
        // The cap is checked before anything is written, so a rejected command leaves nothing
        // pending on the connection.
        if (anweisungen.Count > AnweisungsDeckel) {
            throw new PgException($"Der Befehl hat mehr als {AnweisungsDeckel} Anweisungen; SchemaOnly und KeyInfo beschreiben so viele nicht.");
        }

        // Eine Mitteilung für alle: je Anweisung Parse unbenannt ohne Parametertypen und Describe
        // der Anweisung, zum Schluss Sync.
        using (var schreiber = new PgSchreiber()) {
            foreach (var anweisung in anweisungen) {
                // Parse with an empty name replaces the unnamed statement, and the two zero bytes
                // say there are no parameter types. The Describe right after it therefore refers
                // to this statement, so the Parse/Describe pairs must not be reordered.
                schreiber.Beginne((byte)'P').Text(string.Empty).Text(anweisung).Bytes(new byte[] { 0, 0 }).Ende();
                schreiber.Beginne((byte)'D').Byte((byte)'S').Text(string.Empty).Ende();
            }
            // Sync closes the group, and the server answers it with ReadyForQuery even after an
            // error. Without it the loop below would never see Bereit.
            schreiber.Beginne((byte)'S').Ende();
            await antwort.SendeAsync(schreiber.Inhalt, abbruch).ConfigureAwait(false);
        }

        var bereit = false;
        while (!bereit) {
            switch (await antwort.NaechstesAsync(abbruch).ConfigureAwait(false)) {
                case PgEreignis.Menge:
                    mengen.Add(antwort.Spalten);
                    break;
                // A statement without a result adds nothing, so a position in mengen need not
                // match the statement's position in the text.
                case PgEreignis.OhneMenge:
                    break;
                case PgEreignis.Bereit:
                    bereit = true;
                    break;
                // Nothing is executed here, so rows or completions mean the reply cannot be read.
                default:
                    throw PgFehler.Unlesbar("Zeile oder CommandComplete auf Describe");
            }
        }
        // The server error is thrown only after Bereit has been reached.
        if (antwort.Fehler is PgException fehler) {
            throw fehler;
        }
        return mengen;
    }

    /// <summary>Die Abfrage des Katalogs zu den gegebenen Tabellen: je Spalte Name, Tabelle, Schema,
    /// NOT NULL, Primärschlüssel, eindeutig, automatisch erhöht und Identität.</summary>
    public static string Katalogfrage(IReadOnlyCollection<uint> tabellen) {
        // Builds the oid list. For tables {16384, 16390} it yields "16384,16390", with invariant
        // formatting so that no culture changes the digits. KatalogAsync calls this only with a
        // non-empty set.
        var oids = new System.Text.StringBuilder();
        foreach (var oid in tabellen) {
            oids.Append(oids.Length == 0 ? string.Empty : ",").Append(oid.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        // The ten columns come in a fixed order that KatalogAsync checks. "Unique" counts only
        // single-column unique indexes. Auto-increment is true for identity columns or a default
        // starting with nextval(. Dropped columns and system columns (attnum ≤ 0) are left out.
        return "SELECT a.attrelid, a.attnum, a.attname, c.relname, n.nspname, a.attnotnull, " +
            "EXISTS (SELECT 1 FROM pg_catalog.pg_index i WHERE i.indrelid = a.attrelid AND i.indisprimary AND a.attnum = ANY (i.indkey)), " +
            "EXISTS (SELECT 1 FROM pg_catalog.pg_index i WHERE i.indrelid = a.attrelid AND i.indisunique AND i.indnkeyatts = 1 AND i.indkey[0] = a.attnum), " +
            "a.attidentity <> '' OR COALESCE(pg_catalog.pg_get_expr(d.adbin, d.adrelid) LIKE 'nextval(%', false), " +
            "a.attidentity <> '' " +
            "FROM pg_catalog.pg_attribute a JOIN pg_catalog.pg_class c ON c.oid = a.attrelid JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace " +
            "LEFT JOIN pg_catalog.pg_attrdef d ON d.adrelid = a.attrelid AND d.adnum = a.attnum " +
            $"WHERE a.attrelid IN ({oids}) AND a.attnum > 0 AND NOT a.attisdropped";
    }

    /// <summary>Schlägt die Spalten, die zu einer Tabelle gehören, im Katalog nach, trägt den Eintrag
    /// in jede Spalte ein und gibt die Einträge nach Tabellen-oid und Spaltennummer zurück.</summary>
    public static async ValueTask<Dictionary<(uint Oid, short Nummer), PgKatalogspalte>> KatalogAsync(
        PgAntwort antwort, IReadOnlyList<PgSpalte[]> mengen, CancellationToken abbruch) {
        // Only columns with a non-zero table oid and a positive number stand for a real table
        // column; computed expressions are skipped.
        var tabellen = new HashSet<uint>();
        foreach (var spalten in mengen) {
            foreach (var spalte in spalten) {
                if (spalte.TabellenOid != 0 && spalte.Spaltennummer > 0) {
                    tabellen.Add(spalte.TabellenOid);
                }
            }
        }
        // When no column comes from a table, no catalog query is sent.
        if (tabellen.Count == 0) {
            return new Dictionary<(uint, short), PgKatalogspalte>();
        }

        await SendeAnfrageAsync(antwort, Katalogfrage(tabellen), abbruch).ConfigureAwait(false);
        var katalog = new Dictionary<(uint Oid, short Nummer), PgKatalogspalte>();
        while (true) {
            var ereignis = await antwort.NaechstesAsync(abbruch).ConfigureAwait(false);
            // Events other than rows and Bereit are passed over.
            if (ereignis == PgEreignis.Bereit) { break; }
            if (ereignis == PgEreignis.Zeile) {
                var s = antwort.Spalten;
                // Checks the shape of every row, because the constructor below reads all ten
                // values by position.
                if (s.Length != 10) {
                    throw PgFehler.Unlesbar($"die Antwort des Katalogs hat {s.Length} statt 10 Spalten");
                }
                for (var i = 0; i < 10; i++) {
                    if (antwort.IstNull(i)) {
                        throw PgFehler.Unlesbar("NULL in der Antwort des Katalogs");
                    }
                }
                // The integer kind of these columns is taken from the reply, so Ganzzahl reads any
                // of them and the cast narrows the result.
                var oid = (uint)Ganzzahl(s[0], antwort.Wert(0));
                var nummer = (short)Ganzzahl(s[1], antwort.Wert(1));
                katalog[(oid, nummer)] = new PgKatalogspalte(
                    PgWerte.Text(s[2].Typ, s[2].Binaer, antwort.Wert(2)),
                    PgWerte.Text(s[3].Typ, s[3].Binaer, antwort.Wert(3)),
                    PgWerte.Text(s[4].Typ, s[4].Binaer, antwort.Wert(4)),
                    PgWerte.Bool(s[5].Typ, s[5].Binaer, antwort.Wert(5)),
                    PgWerte.Bool(s[6].Typ, s[6].Binaer, antwort.Wert(6)),
                    PgWerte.Bool(s[7].Typ, s[7].Binaer, antwort.Wert(7)),
                    PgWerte.Bool(s[8].Typ, s[8].Binaer, antwort.Wert(8)),
                    PgWerte.Bool(s[9].Typ, s[9].Binaer, antwort.Wert(9)));
            }
        }
        if (antwort.Fehler is PgException fehler) { throw fehler; }

        foreach (var spalten in mengen) {
            foreach (var spalte in spalten) {
                if (katalog.TryGetValue((spalte.TabellenOid, spalte.Spaltennummer), out var zuordnung)) {
                    // Columns without a catalog row keep their previous Katalog value.
                    spalte.Katalog = zuordnung;
                }
            }
        }
        return katalog;
    }

    /// <summary>
    /// Dispatches on the column's integer kind; any other type makes the reply unreadable.
    /// </summary>
    private static long Ganzzahl(PgSpalte s, ReadOnlySpan<byte> b) => s.Typ.Art switch {
        PgArt.Int2 => PgWerte.Int2(s.Typ, s.Binaer, b),
        PgArt.Int4 => PgWerte.Int4(s.Typ, s.Binaer, b),
        PgArt.Int8 => PgWerte.Int8(s.Typ, s.Binaer, b),
        PgArt.Oid => PgWerte.Oid(s.Typ, s.Binaer, b),
        _ => throw PgFehler.Unlesbar($"die Antwort des Katalogs hat in {s.Name} den Typ {s.Typname}"),
    };
}
