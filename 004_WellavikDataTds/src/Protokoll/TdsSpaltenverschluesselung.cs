/*
 * Reads the CEK table and each column's CryptoMetadata from the server's token stream, and
 * converts values both ways between their normal wire form and the normalized plaintext that is
 * encrypted. Incoming values pass through TdsAead decryption and then Leitungswert. Outgoing
 * parameters are first written in their plain wire form, reduced by Klartext, encrypted and then
 * wrapped by SchreibeParameter. Klartext and Leitungswert are inverses for integers and times: one
 * widens to 8 bytes or scale 7, the other narrows back to the column's width.
 */
using System.Buffers.Binary;

namespace Wellavik.Data.Tds.Protokoll;

/// <summary>
/// Die Bestandteile der Spaltenverschlüsselung ([MS-TDS] 2.2.7.11, 2.2.7.20, 2.2.7.22, 2.2.5.1):
/// die CEK-Tabelle, die CryptoMetadata je Spalte, die Entschlüsselung der Werte und die
/// Parameternachricht der verschlüsselten Werte.
/// </summary>
internal static class TdsSpaltenverschluesselung
{
    /// <summary>Die Höchstzahl der Schlüssel einer CEK-Tabelle.</summary>
    private const int Cekdeckel = 4096;

    public const byte Feature = 0x04;
    /// <summary>
    /// ORed into a parameter's status byte in SchreibeParameter; the other status bits stay as the
    /// caller gave them.
    /// </summary>
    public const byte StatusVerschluesselt = 0x08;
    /// <summary>Das Flag einer verschlüsselten Spalte in der COLMETADATA ([MS-TDS] 2.2.7.4).</summary>
    public const ushort FlagVerschluesselt = 0x0800;

    /// <summary>Die CEK-Tabelle: jeder Schlüssel mit allen seinen Werten.</summary>
    public static TdsCek[] LiesCekTabelle(ref TdsCursor c)
    {
        // The count is read before the cap is checked; a count over 4096, or a cursor that has run
        // short, yields an empty table.
        int anzahl = c.U16();
        c.Pruefe(anzahl <= Cekdeckel, $"CEK-Tabelle mit {anzahl} Schlüsseln");
        if (c.Fehlt || anzahl == 0) return [];
        TdsCek[] tabelle = new TdsCek[anzahl];
        for (int nr = 0; nr < anzahl && !c.Fehlt; nr++)
        {
            // C# evaluates arguments left to right, so the three I32 reads land in wire order:
            // database, key id, version, then the 8-byte metadata version.
            TdsCek cek = new(c.I32(), c.I32(), c.I32(), c.Bytes(8).ToArray());
            int werte = c.Byte();
            for (int wertnr = 0; wertnr < werte && !c.Fehlt; wertnr++)
            {
                // Each value is the encrypted key with a U16 byte length, then three Unicode
                // strings whose lengths are character counts: store name (byte), path (U16),
                // algorithm (byte).
                byte[] schluessel = c.Bytes(c.U16()).ToArray();
                string speicher = c.Unicode(c.Byte());
                string pfad = c.Unicode(c.U16());
                string algorithmus = c.Unicode(c.Byte());
                cek.Werte.Add(new TdsCekWert(schluessel, speicher, pfad, algorithmus));
            }
            tabelle[nr] = cek;
        }
        return tabelle;
    }

    /// <summary>
    /// Die CryptoMetadata einer Spalte: der Basistyp, dann die Kryptoangaben ([MS-TDS] 2.2.7.20);
    /// ohne CEK-Tabelle mit einem leeren Schlüssel.
    /// </summary>
    public static TdsChiffre? LiesKryptoangaben(ref TdsCursor c, TdsCek[]? tabelle, TdsSpalte basis)
    {
        // The ordinal is read only when a CEK table exists. Being a U16, it is never negative, so
        // only the upper bound needs checking.
        int schluesselnummer = tabelle is null ? -1 : c.U16();   // die Nummer des Schlüssels in der CEK-Tabelle
        basis.Benutzertyp = (uint)c.I32();
        TdsTypen.LiesTypinfo(ref c, c.Byte(), basis);
        byte algorithmus = c.Byte();
        // Der Name eines eigenen Algorithmus wird übersprungen.
        if (algorithmus == 0) c.Weiter(c.Byte() * 2);
        byte art = c.Byte();
        byte normalisierung = c.Byte();
        if (c.Fehlt) return null;
        // Without a table, the cipher carries a CEK whose database, id and version are all 0 and
        // whose metadata version is empty.
        if (tabelle is null) return new TdsChiffre(new TdsCek(0, 0, 0, []), art, algorithmus, normalisierung);
        c.Pruefe(schluesselnummer < tabelle.Length, $"CryptoMetadata nennt den Schlüssel {schluesselnummer}, die CEK-Tabelle hat {tabelle.Length}");
        return new TdsChiffre(tabelle[schluesselnummer], art, algorithmus, normalisierung);
    }

    /// <summary>Weist ein unbekanntes Verfahren zurück: bekannt ist nur Algorithmus 2, Art 1 oder 2, Normalisierung 1.</summary>
    public static void PruefeChiffre(TdsChiffre chiffre)
    {
        // In [MS-TDS], encryption type 1 is deterministic and 2 is randomized. Every other
        // algorithm, type or normalization value is rejected here.
        bool bekannt = chiffre.Algorithmus == TdsAead.Kennung && chiffre.Normalisierung == 1 && chiffre.Art is 1 or 2;
        if (!bekannt) throw new TdsException($"Der Wert ist mit einem unbekannten Verfahren verschlüsselt (Algorithmus {chiffre.Algorithmus}, Art {chiffre.Art}, Normalisierung {chiffre.Normalisierung}).");
    }

    /// <summary>Entschlüsselt einen Wert und gibt ihn in der Leitungsform seines Basistyps zurück.</summary>
    public static byte[] Entschluessele(TdsAead aead, TdsSpalte basis, ReadOnlySpan<byte> chiffrat) =>
        Leitungswert(basis, aead.Entschluessele(chiffrat));

    /// <summary>Der Klartext eines geschriebenen Werts in der normalisierten Form der verschlüsselten Spalten ([MS-TDS] 2.2.5.2.5.6); <see langword="null"/> für NULL.</summary>
    public static byte[]? Klartext(TdsTypWahl w, ReadOnlySpan<byte> b)
    {
        if (w.Typ is TdsType.VarChar or TdsType.Char or TdsType.NVarChar or TdsType.NChar or TdsType.VarBinary or TdsType.Binary)
        {
            // A non-negative size means a length-prefixed value: a U16 byte count, with 0xFFFF
            // meaning NULL and only the counted bytes kept.
            if (w.Groesse >= 0)
            {
                int laenge = BinaryPrimitives.ReadUInt16LittleEndian(b);
                if (laenge == 0xFFFF) return null;
                b = b[2..(2 + laenge)];
                return b.ToArray();
            }
            else
            {
                // PLP form: an 8-byte total length (all ones is NULL), then chunks of 4-byte
                // length plus data, ended by a zero length. The announced total, capped at
                // int.MaxValue, only sets the initial capacity.
                if (BinaryPrimitives.ReadUInt64LittleEndian(b) == ulong.MaxValue) return null;
                using MemoryStream puffer = new((int)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(b), int.MaxValue));
                int schritt = 8, schritt_länge = BinaryPrimitives.ReadInt32LittleEndian(b[schritt..]);
                while (schritt_länge != 0)
                {
                    puffer.Write(b.Slice(schritt + 4, schritt_länge));
                    schritt += 4 + schritt_länge;
                    schritt_länge = BinaryPrimitives.ReadInt32LittleEndian(b[schritt..]);
                }
                return puffer.ToArray();
            }
        }
        // All other types carry a one-byte width prefix, where 0 means NULL.
        int breite = b[0];
        if (breite == 0) return null;
        ReadOnlySpan<byte> wertBytes = b[1..(1 + breite)];
        switch (w.Typ)
        {
            case TdsType.Bit: case TdsType.TinyInt: case TdsType.SmallInt: case TdsType.Int: case TdsType.BigInt:
            {
                // Ganze Zahlen werden auf 8 Bytes erweitert.
                long wert = breite switch { 1 => wertBytes[0], 2 => BinaryPrimitives.ReadInt16LittleEndian(wertBytes), 4 => BinaryPrimitives.ReadInt32LittleEndian(wertBytes), _ => BinaryPrimitives.ReadInt64LittleEndian(wertBytes) };
                byte[] ziel = new byte[8];
                BinaryPrimitives.WriteInt64LittleEndian(ziel, wert);
                return ziel;
            }
            case TdsType.Decimal:
            {
                // The bytes are copied to the front of a 17-byte buffer, so a shorter decimal is
                // zero-padded at the end.
                byte[] ziel = new byte[17];
                wertBytes.CopyTo(ziel);
                return ziel;
            }
            case TdsType.SmallMoney:
            {
                // The 4-byte value is sign-extended and written as its upper half, then its lower
                // half. For example, -5 becomes FFFFFFFF followed by the bytes of -5.
                long wert = BinaryPrimitives.ReadInt32LittleEndian(wertBytes);
                byte[] ziel = new byte[8];
                BinaryPrimitives.WriteInt32LittleEndian(ziel, (int)(wert >> 32));
                BinaryPrimitives.WriteInt32LittleEndian(ziel.AsSpan(4), (int)wert);
                return ziel;
            }
            case TdsType.Time: case TdsType.DateTime2: case TdsType.DateTimeOffset:
            {
                // Die Uhrzeit wird auf 5 Bytes in der Skalierung 7 gebracht.
                int zeit = Zeitbreite(w.Skalierung);
                // Only the time part changes width; any date or offset bytes after it are copied
                // unchanged behind the 5 time bytes. For example, scale 3 reads 4 time bytes and
                // multiplies them by 10^4.
                byte[] ziel = new byte[5 + breite - zeit];
                Uhrzeit(Lies(wertBytes[..zeit]) * Zehnerpotenz(7 - w.Skalierung), ziel.AsSpan(0, 5));
                wertBytes[zeit..].CopyTo(ziel.AsSpan(5));
                return ziel;
            }
            default:
                return wertBytes.ToArray();
        }
    }

    /// <summary>Die Leitungsform eines entschlüsselten Klartexts für den Basistyp der Spalte.</summary>
    public static byte[] Leitungswert(TdsSpalte basis, byte[] klar)
    {
        switch (basis.Art)
        {
            // Integers come back as the 8-byte little-endian form; keeping the first 1, 2 or 4
            // bytes restores the column width, while bigint passes unchanged.
            case TdsArt.Bit: case TdsArt.TinyInt: return klar.Length < 1 ? klar : klar[..1];
            case TdsArt.SmallInt: return klar.Length < 2 ? klar : klar[..2];
            case TdsArt.Int: return klar.Length < 4 ? klar : klar[..4];
            case TdsArt.Time: case TdsArt.DateTime2: case TdsArt.DateTimeOffset:
            {
                if (klar.Length < 5) break;
                int zeit = Zeitbreite(basis.Skalierung);
                byte[] ziel = new byte[zeit + klar.Length - 5];
                // This reverses Klartext: the scale-7 time is divided by 10^(7 - scale) and
                // written back in 3, 4 or 5 bytes.
                Uhrzeit(Lies(klar.AsSpan(0, 5)) / Zehnerpotenz(7 - basis.Skalierung), ziel.AsSpan(0, zeit));
                klar.AsSpan(5).CopyTo(ziel.AsSpan(zeit));
                return ziel;
            }
            case TdsArt.Char: case TdsArt.NChar: case TdsArt.Binary:
                // Ein kürzerer Wert fester Länge wird auf die Breite des Typs aufgefüllt.
                if (basis.Laengenart != TdsLaengenart.UShort || klar.Length >= basis.Hoechst) break;
                byte[] kurz = new byte[basis.Hoechst];
                klar.CopyTo(kurz, 0);
                if (basis.Art == TdsArt.Char) kurz.AsSpan(klar.Length).Fill(0x20);
                else if (basis.Art == TdsArt.NChar) for (int nr = klar.Length; nr + 1 < kurz.Length; nr += 2) kurz[nr] = 0x20;
                return kurz;
        }
        return klar;
    }

    /// <summary>Ein Parameter der Parameternachricht mit verschlüsseltem Wert ([MS-TDS] 2.2.6.5).</summary>
    public static void SchreibeParameter(TdsSchreiber s, string name, byte status, TdsTypWahl wahl, TdsParameter p, TdsSitzung sitzung, TdsChiffre chiffre, TdsAead aead)
    {
        TdsSchreiber klar = new(64);
        // The value is first written in its unencrypted wire form into a scratch writer, so that
        // Klartext can strip and normalize it.
        TdsWerteSchreiber.Wert(klar, wahl, p, sitzung);
        byte[]? klartext = Klartext(wahl, klar.Geschrieben.Span);
        s.BText(name);
        s.Byte((byte)(status | StatusVerschluesselt));
        // Whatever the declared type, the value travels as BIGVARBINARY of maximum length, and a
        // NULL is sent as the PLP NULL length.
        s.Byte(TdsTypcode.BigVarBinary);                  // BIGVARBINARY mit 0xFFFF: der verschlüsselte Wert als PLP.
        s.U16(0xFFFF);
        if (klartext is null) s.U64(ulong.MaxValue);
        else TdsWerteSchreiber.Plp(s, aead.Verschluessele(klartext, chiffre.Art == 1));
        // After the ciphertext come the real type info and the CryptoMetadata: algorithm, type,
        // the CEK's three ids, then exactly 8 bytes of metadata version, zero-filled when shorter.
        TdsWerteSchreiber.Typinfo(s, wahl, sitzung, null);
        s.Byte(chiffre.Algorithmus);
        s.Byte(chiffre.Art);
        s.I32(chiffre.Cek.Datenbank);
        s.I32(chiffre.Cek.Kennung);
        s.I32(chiffre.Cek.Fassung);
        s.Bytes(chiffre.Cek.Metadatenfassung.AsSpan(0, Math.Min(8, chiffre.Cek.Metadatenfassung.Length)));
        for (int nr = chiffre.Cek.Metadatenfassung.Length; nr < 8; nr++) s.Byte(0);
        s.Byte(chiffre.Normalisierung);
    }

    /// <summary>
    /// Scales 0–2 use 3 bytes, 3–4 use 4 bytes and 5–7 use 5 bytes.
    /// </summary>
    private static int Zeitbreite(int skalierung) => skalierung <= 2 ? 3 : skalierung <= 4 ? 4 : 5;
    private static long Zehnerpotenz(int n) { long p = 1; for (int schritt = 0; schritt < n; schritt++) p *= 10; return p; }
    /// <summary>
    /// Reads little-endian bytes by starting from the last byte and shifting each earlier byte in
    /// below it.
    /// </summary>
    private static long Lies(ReadOnlySpan<byte> b) { long wert = 0; for (int nr = b.Length - 1; nr >= 0; nr--) wert = (wert << 8) | b[nr]; return wert; }
    /// <summary>
    /// Writes the low ziel.Length bytes of the value in little-endian order; any higher bits are
    /// dropped.
    /// </summary>
    private static void Uhrzeit(long wert, Span<byte> ziel) { for (int nr = 0; nr < ziel.Length; nr++) ziel[nr] = (byte)(wert >> (8 * nr)); }
}
