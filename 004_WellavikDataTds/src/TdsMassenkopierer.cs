using System.Buffers.Binary;

using System.Data;

using System.Globalization;

using Wellavik.Data.Tds.Protokoll;



namespace Wellavik.Data.Tds;

/// <summary>Kopiert Zeilen in eine bestehende Zieltabelle.</summary>
public sealed class TdsMassenkopierer
{
    /// <summary>Der geführte Anschluss, der auf seiner eigenen Sitzung ankündigt.</summary>
    private readonly TdsConnection _verbindung;

    /// <summary>Der vollständig geschriebene Name der Zieltabelle.</summary>
    public string Zieltabelle { get; set; } = string.Empty;

    /// <summary>Die Höchstzahl der Zeilen je geschriebenem Block.</summary>
    public int Stapelgroesse { get; set; } = 10_000;

    /// <summary>Verlangt, dass der Datenbankdienst bereits chiffrierte Werte unverändert in die Zieltabelle schreibt, durch den Zusatz ALLOW_ENCRYPTED_VALUE_MODIFICATIONS der Ankündigung.</summary>
    public bool ChiffrateUnveraendert { get; set; }

    /// <summary>Bindet den Kopierer an den Anschluss, auf dem das Schreiben erfolgt.</summary>
    public TdsMassenkopierer(TdsConnection verbindung)
    {
        ArgumentNullException.ThrowIfNull(verbindung);
        _verbindung = verbindung;
    }

    /// <summary>Kopiert die Zeilen in die Zieltabelle und zählt die in Blöcken geschriebenen Zeilen.</summary>
    public async System.Threading.Tasks.Task<long> SchreibeAsync(IReadOnlyList<string> spalten,
        IEnumerable<IReadOnlyList<object?>> zeilen, System.Threading.CancellationToken abbruch = default)
    {
        ArgumentNullException.ThrowIfNull(spalten);
        ArgumentNullException.ThrowIfNull(zeilen);
        if (spalten.Count == 0) throw new ArgumentException("Die Massenkopie braucht mindestens eine Spalte.", nameof(spalten));
        if (string.IsNullOrWhiteSpace(Zieltabelle)) throw new InvalidOperationException("Die Zieltabelle ist nicht gesetzt.");
        // The schema is queried and keys are opened even when no rows follow.
        var ziel = await ZielschemaAsync(spalten, abbruch).ConfigureAwait(false);
        var ankuendigung = BaueAnkuendigung(spalten, ziel);
        var sitzung = _verbindung.Sitzung;
        // A batch size of zero or less is treated as 1.
        int stapel = Math.Max(1, Stapelgroesse);

        long geschrieben = 0;
        // The starting capacity is capped at 1024 so a large batch size does not preallocate.
        var puffer = new List<IReadOnlyList<object?>>(Math.Min(stapel, 1024));

        foreach (var zeile in zeilen)
        {
            puffer.Add(zeile);
            if (puffer.Count >= stapel)
            {
                geschrieben += await SendeAsync(ankuendigung, spalten, ziel, puffer, sitzung, abbruch).ConfigureAwait(false);
                // The list can be reused because the awaited send has already encoded the rows
                // into bytes.
                puffer.Clear();
            }
        }
        // With no rows, no block is sent and 0 is returned.
        if (puffer.Count > 0)
            geschrieben += await SendeAsync(ankuendigung, spalten, ziel, puffer, sitzung, abbruch).ConfigureAwait(false);
        return geschrieben;
    }

    /// <summary>Baut und sendet je einen Block über den Stromkanal.</summary>
    private async System.Threading.Tasks.Task<long> SendeAsync(string ankuendigung, IReadOnlyList<string> spalten,
        Spaltenziel[] ziel, List<IReadOnlyList<object?>> zeilen, TdsSitzung sitzung,
        System.Threading.CancellationToken abbruch)
    {
        var strom = BaueStrom(ziel, zeilen, sitzung, spalten);
        return await _verbindung.MassenkopieStromAsync(ankuendigung, strom, abbruch).ConfigureAwait(false);
    }

    /// <summary>Fragt das Schema der Zieltabelle an, bildet jede Spalte auf ihr Ziel ab und öffnet die Schlüssel chiffrierter Spalten.</summary>
    private async System.Threading.Tasks.Task<Spaltenziel[]> ZielschemaAsync(IReadOnlyList<string> spalten,
        System.Threading.CancellationToken abbruch)
    {
        var namen = new string[spalten.Count];
        for (int i = 0; i < spalten.Count; i++) namen[i] = Klammere(spalten[i]);
        var spaltenliste = string.Join(", ", namen);
        using (var befehl = _verbindung.CreateCommand())
        {
            // SchemaOnly yields the column descriptions without reading rows. The table name is
            // used as given, without brackets.
            befehl.CommandText = "SELECT " + spaltenliste + " FROM " + Zieltabelle;
            await using var aufzaehler = (TdsDataReader)await befehl.ExecuteReaderAsync(CommandBehavior.SchemaOnly,
                abbruch).ConfigureAwait(false);
            var basis = aufzaehler.Spalten;
            // The target columns are matched by position, so the counts must agree.
            if (basis.Length != spalten.Count)
                throw new TdsException($"Das Zielschema nannte {basis.Length.ToString(CultureInfo.InvariantCulture)} Spalten, erwartet waren {spalten.Count.ToString(CultureInfo.InvariantCulture)}.");
            var ziel = new Spaltenziel[basis.Length];
            for (int i = 0; i < basis.Length; i++)
            {
                ziel[i] = Abbilde(basis[i]);
                var chiffre = basis[i].Chiffre;
                if (chiffre is null) continue;
                TdsSpaltenverschluesselung.PruefeChiffre(chiffre);
                var cek = chiffre.Cek;
                // The key is opened only once and then reused through the shared key object.
                cek.Geoeffnet ??= TdsSchluesselring.Oeffne(chiffre.Cek, null, verbindung: _verbindung.Schluesselspeicher);
            }
            return ziel;
        }
    }

    /// <summary>Fügt die Spalten und die Ziele in die Ankündigung ein; das Wort ALLOW_ENCRYPTED_VALUE_MODIFICATIONS folgt, wenn <see cref="ChiffrateUnveraendert" /> gesetzt ist.</summary>
    private string BaueAnkuendigung(IReadOnlyList<string> spalten, Spaltenziel[] ziel)
    {
        var felder = new string[spalten.Count];
        for (int i = 0; i < spalten.Count; i++)
        {
            // Encrypted columns are announced with their varbinary ciphertext type, not the
            // plaintext type.
            var wahl = ziel[i].Chiffrat ?? ziel[i].Wahl;
            felder[i] = Klammere(spalten[i]) + " " + TdsWerteSchreiber.Deklaration(wahl) +
                (ziel[i].Nullbar ? " NULL" : " NOT NULL");
        }
        return $"INSERT BULK {Zieltabelle} ({string.Join(", ", felder)})" +
            (ChiffrateUnveraendert ? " WITH (ALLOW_ENCRYPTED_VALUE_MODIFICATIONS)" : string.Empty);
    }

    /// <summary>Baut den Strom eines Blocks: Spaltenmetadaten, Zeilen und Abschluss.</summary>
    internal static Memory<byte> BaueStrom(Spaltenziel[] ziel,
        IReadOnlyList<IReadOnlyList<object?>> zeilen, TdsSitzung sitzung,
        IReadOnlyList<string>? namen = null)
    {
        // This is only a starting capacity. For example, 100 rows × 5 columns gives 256 + 4000 =
        // 4256 bytes.
        var s = new TdsSchreiber(256 + zeilen.Count * ziel.Length * 8);
        s.Byte((byte)TdsTokenart.Spaltenmetadaten);
        s.U16(ziel.Length);
        // Without column encryption on the session no CEK table is written, and every column takes
        // the plain branch below.
        var cekReihenfolge = sitzung.Spaltenverschluesselung ? SchreibeCekTabelle(s, ziel) : null;
        for (int i = 0; i < ziel.Length; i++)
        {
            var z = ziel[i];
            s.I32(0);
            ushort art = (ushort)(z.Nullbar ? TdsColumnFlags.Nullable : TdsColumnFlags.None);
            var chiffre = z.Basis?.Chiffre;
            if (chiffre is null || cekReihenfolge is null)
            {
                s.U16(art);
                TdsWerteSchreiber.Typinfo(s, z.Wahl, sitzung);
            }
            else
            {
                s.U16(art | (ushort)TdsColumnFlags.Encrypted);
                TdsWerteSchreiber.Typinfo(s, z.Chiffrat!.Value, sitzung);
                // The index refers to the position in the table written by SchreibeCekTabelle, so
                // both must keep the same order.
                s.U16(cekReihenfolge.IndexOf(chiffre.Cek));
                s.I32(0);
                // The base type carries the source column's collation.
                TdsWerteSchreiber.Typinfo(s, z.Wahl, sitzung, z.Basis!.Sortierung);
                s.Byte(chiffre.Algorithmus);
                s.Byte(chiffre.Art);
                s.Byte(chiffre.Normalisierung);
            }
            // Without names every column is described with an empty name.
            s.BText(namen is null ? string.Empty : Entklammere(namen[i]));
        }

        var parameter = new TdsParameter[ziel.Length];
        // One parameter per column is reused for every row, and its Value is overwritten each row.
        for (int i = 0; i < ziel.Length; i++) parameter[i] = new TdsParameter(string.Empty, ziel[i].Wahl.Typ);
        foreach (var zeile in zeilen)
        {
            // The whole block is built before sending. A bad row therefore aborts this block
            // unsent, while earlier blocks are already written.
            if (zeile.Count != ziel.Length)
                throw new TdsException($"Eine Zeile hat {zeile.Count.ToString(CultureInfo.InvariantCulture)} Werte, erwartet waren {ziel.Length.ToString(CultureInfo.InvariantCulture)}.");
            s.Byte((byte)TdsTokenart.Zeile);
            for (int i = 0; i < ziel.Length; i++)
            {
                parameter[i].Value = zeile[i];
                var chiffre = ziel[i].Basis?.Chiffre;
                if (chiffre is not null && cekReihenfolge is not null) SchreibeChiffrat(s, ziel[i], chiffre, parameter[i], sitzung);
                else SchreibeWert(s, ziel[i].Wahl, parameter[i], sitzung);
            }
        }
        // The closing token has no status, command 0 and a row count of 0.
        s.Byte((byte)TdsTokenart.Stellenende);
        s.U16((ushort)TdsStellenart.Keine);
        s.U16(0);
        s.I64(0);
        return s.Geschrieben;
    }

    /// <summary>Schreibt die CEK-Tabelle und gibt die Reihenfolge ihrer Einträge zurück, auf die die Spaltenmetadaten verweisen.</summary>
    private static List<TdsCek> SchreibeCekTabelle(TdsSchreiber s, Spaltenziel[] ziel)
    {
        var reihenfolge = new List<TdsCek>();
        foreach (var z in ziel)
        {
            var chiffre = z.Basis?.Chiffre;
            // Columns sharing one key get a single table entry.
            if (chiffre is not null && !reihenfolge.Contains(chiffre.Cek)) reihenfolge.Add(chiffre.Cek);
        }
        s.U16(reihenfolge.Count);
        foreach (var cek in reihenfolge)
        {
            s.I32(cek.Datenbank);
            s.I32(cek.Kennung);
            s.I32(cek.Fassung);
            // Only the first 8 bytes are written, so the array must hold at least 8 or AsSpan
            // throws.
            s.Bytes(cek.Metadatenfassung.AsSpan(0, 8));
            s.Byte(0);
        }
        return reihenfolge;
    }

    /// <summary>Verschlüsselt den Klartext der Zelle mit dem geöffneten Spaltenschlüssel und schreibt den Chiffretext als Wert des Chiffrattyps.</summary>
    private static void SchreibeChiffrat(TdsSchreiber s, Spaltenziel z, TdsChiffre chiffre, TdsParameter zelle,
        TdsSitzung sitzung)
    {
        // The plaintext is first encoded in the column's own type and only then encrypted.
        var klartext = new TdsSchreiber(64);
        TdsWerteSchreiber.Wert(klartext, z.Wahl, zelle, sitzung);
        var bytes = TdsSpaltenverschluesselung.Klartext(z.Wahl, klartext.Geschrieben.Span);
        // Ein NULL-Wert bleibt NULL.
        var param = new TdsParameter(string.Empty, TdsType.VarBinary)
        {
            Value = bytes is null ? DBNull.Value
            : chiffre.Cek.Geoeffnet!.Verschluessele(bytes, chiffre.Art == 1),
        };
        SchreibeWert(s, z.Chiffrat!.Value, param, sitzung);
    }

    /// <summary>Schreibt den Wert; bei einer Spalte mit Höchstlänge MAX wird die Gesamtlänge eines Werts, der nicht NULL ist, als unbekannt gemeldet.</summary>
    private static void SchreibeWert(TdsSchreiber s, TdsTypWahl wahl, TdsParameter zelle, TdsSitzung sitzung)
    {
        int anfang = s.Laenge;
        TdsWerteSchreiber.Wert(s, wahl, zelle, sitzung);
        // A negative size comes only from Abbilde, which maps a declared maximum of 65535 to -1
        // (MAX).
        bool flüchtig = wahl.Groesse < 0 &&
            wahl.Typ is TdsType.NVarChar or TdsType.VarChar or TdsType.VarBinary;
        if (flüchtig)
        {
            // The length sits at the offset captured before the value was written, so that offset
            // must be read before writing.
            var teil = s.Geschrieben.Span.Slice(anfang, sizeof(ulong));
            // For MAX columns the value starts with an 8-byte total length. All ones marks NULL
            // and is left as is. Any other length is replaced by the "unknown length" marker.
            if (BinaryPrimitives.ReadUInt64LittleEndian(teil) != ulong.MaxValue)
                BinaryPrimitives.WriteUInt64LittleEndian(teil, 0xFFFF_FFFF_FFFF_FFFEUL);
        }
    }

    /// <summary>Bildet die beschriebene Spalte auf einen schreibbaren Typ ab. Eine chiffrierte Spalte liefert dazu den Chiffrattyp, in dem ihr Chiffretext geschrieben wird.</summary>
    internal static Spaltenziel Abbilde(TdsSpalte spalte)
    {
        TdsType typ = spalte.Art switch
        {
            TdsArt.Bit => TdsType.Bit,
            TdsArt.TinyInt => TdsType.TinyInt,
            TdsArt.SmallInt => TdsType.SmallInt,
            TdsArt.Int => TdsType.Int,
            TdsArt.BigInt => TdsType.BigInt,
            TdsArt.Real => TdsType.Real,
            TdsArt.Float => TdsType.Float,
            TdsArt.Money => TdsType.Money,
            TdsArt.SmallMoney => TdsType.SmallMoney,
            TdsArt.Decimal or TdsArt.Numeric => TdsType.Decimal,
            TdsArt.UniqueIdentifier => TdsType.UniqueIdentifier,
            TdsArt.DateTime => TdsType.DateTime,
            TdsArt.SmallDateTime => TdsType.SmallDateTime,
            TdsArt.Date => TdsType.Date,
            TdsArt.Time => TdsType.Time,
            TdsArt.DateTime2 => TdsType.DateTime2,
            TdsArt.DateTimeOffset => TdsType.DateTimeOffset,
            TdsArt.Char => TdsType.Char,
            TdsArt.VarChar => TdsType.VarChar,
            TdsArt.NChar => TdsType.NChar,
            TdsArt.NVarChar => TdsType.NVarChar,
            TdsArt.Binary => TdsType.Binary,
            TdsArt.VarBinary => TdsType.VarBinary,
            _ => throw new TdsException(
                $"Die Massenkopie unterstützt den Spaltentyp {spalte.Typname} nicht."),
        };
        int groesse = typ switch
        {
            TdsType.NChar or TdsType.NVarChar =>
                spalte.Hoechst == 65535 ? -1 : spalte.Hoechst / 2,
            TdsType.Char or TdsType.VarChar or TdsType.Binary or TdsType.VarBinary =>
                spalte.Hoechst == 65535 ? -1 : spalte.Hoechst,
            _ => 0,
        };
        // The ciphertext is written as varbinary sized by the wire description. Basis is kept only
        // when this type exists, so BaueStrom checks Basis for encryption.
        var chiffrat = spalte is { Chiffre: not null, Leitung: { } l }
            ? new TdsTypWahl(TdsType.VarBinary, l.Hoechst == 65535 ? -1 : l.Hoechst)
            : (TdsTypWahl?)null;
        return new Spaltenziel(new TdsTypWahl(typ, groesse, spalte.Genauigkeit, spalte.Skalierung),
            spalte.Nullbar, chiffrat is null ? null : spalte, chiffrat);
    }

    /// <summary>Setzt einen Namen in eckige Klammern, sofern er nicht schon geklammert ist.</summary>
    private static string Klammere(string name)
    {
        var getrimmt = name.Trim();
        // Names already in brackets are returned unchanged and are not escaped again.
        if (getrimmt.StartsWith('[') && getrimmt.EndsWith(']')) return getrimmt;
        // A closing bracket is doubled, for example a]b becomes [a]]b].
        return "[" + getrimmt.Replace("]", "]]", StringComparison.Ordinal) + "]";
    }

    /// <summary>Nimmt die Klammer eines Namens ab, denn die Spaltenmetadaten nennen den Namen ohne Klammer.</summary>
    private static string Entklammere(string name)
    {
        var getrimmt = name.Trim();
        if (!getrimmt.StartsWith('[') || !getrimmt.EndsWith(']')) return getrimmt;
        // This reverses Klammere, for example [a]]b] becomes a]b.
        return getrimmt[1..^1].Replace("]]", "]", StringComparison.Ordinal);
    }

    /// <summary>Ein Spaltenziel: der Typ, der geschrieben wird, die Nullbarkeit, die chiffrierte Quellspalte und der Typ, in den eine chiffrierte Spalte geschrieben wird.</summary>
    internal readonly record struct Spaltenziel(TdsTypWahl Wahl, bool Nullbar, TdsSpalte? Basis = null,
        TdsTypWahl? Chiffrat = null);
}
