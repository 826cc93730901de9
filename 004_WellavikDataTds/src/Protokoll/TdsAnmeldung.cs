/*
 * Builds and reads the client messages of a TDS login: a PRELOGIN request and its reply, the
 * LOGIN7 record, the FedAuth feature block and the FedAuth token message. Voranmeldung writes a
 * table of 5-byte option entries and then their values, and LiesVoranmeldungGanz walks that same
 * layout in the server's reply. Login7 lays out a 94-byte fixed part, then UTF-16 strings,
 * optional SSPI data and optional extension blocks, and fills in the offsets that point at them.
 * FedAuthFeature is called only from Login7. All methods are static and share no state.
 */
using System.Buffers.Binary;
using System.Text;

namespace Wellavik.Data.Tds.Protokoll;

/// <summary>
/// Die Anmeldung: erst die Voranmeldung (<c>PRELOGIN</c>), dann <c>LOGIN7</c>.
/// </summary>
internal static class TdsAnmeldung
{
    /// <summary>
    /// Encryption level values; Aus is also what LiesVoranmeldungGanz reports when the reply has no
    /// option 0x01.
    /// </summary>
    public const byte Aus = 0, An = 1, NichtUnterstuetzt = 2, Pflicht = 3;

    /// <summary><c>LOGIN7</c> landet in einem Paket; oberhalb geht nichts hinein.</summary>
    public const int Login7Deckel = 131071;

    public const int Login7MaxOhneToken = 2466;

    /// <summary>
    /// Die Voranmeldungs‑Bitte mit Version, Verschlüsselungsstufe, Instanz, Thread‑Kennung,
    /// MARS und auf Wunsch dem FedAuth‑Schalter.
    /// </summary>
    public static byte[] Voranmeldung(
        byte verschluesselung, bool fedAuth = false, bool mars = false)
    {
        // Each option takes a 5-byte header entry (id, big-endian offset, big-endian length), and
        // the values follow the whole header. Option 0x06 is sent only when fedAuth is set.
        ReadOnlySpan<(byte option, ushort laenge)> optionen = fedAuth
            ? [(0x00, 6), (0x01, 1), (0x02, 1), (0x03, 4), (0x04, 1), (0x06, 1)]
            : [(0x00, 6), (0x01, 1), (0x02, 1), (0x03, 4), (0x04, 1)];
        // The extra byte holds the 0xFF terminator. Without fedAuth: 5 entries give a 26-byte
        // header plus 13 value bytes, so 39 bytes in all.
        var kopf = optionen.Length * 5 + 1;
        var daten = kopf;
        foreach (var option in optionen) daten += option.laenge;

        var paket = new byte[daten];
        var offset = kopf;
        for (var i = 0; i < optionen.Length; i++)
        {
            paket[i * 5] = optionen[i].option;
            BinaryPrimitives.WriteUInt16BigEndian(paket.AsSpan(i * 5 + 1), (ushort)offset);
            BinaryPrimitives.WriteUInt16BigEndian(paket.AsSpan(i * 5 + 3), optionen[i].laenge);
            // Options 0x02 and 0x03 are sent as zeros. Option 0x00 gets only its first byte set,
            // and its other five bytes stay zero.
            if (optionen[i].option == 0x00) paket[offset] = 17;
            else if (optionen[i].option == 0x01) paket[offset] = verschluesselung;
            else if (optionen[i].option == 0x04) paket[offset] = mars ? (byte)1 : (byte)0;
            else if (optionen[i].option == 0x06) paket[offset] = 1;
            offset += optionen[i].laenge;
        }
        // The terminator goes directly after the last header entry, at kopf - 1.
        paket[kopf - 1] = 0xFF;
        return paket;
    }

    /// <summary>
    /// Die Antwort der Voranmeldung: die Verschlüsselungsstufe des Servers und ob er sich
    /// als <see cref="TdsVoranmeldungAntwort.IstWellavikSql"/> ausweist.
    /// </summary>
    public static (byte verschluesselung, bool istWellavikSql) LiesVoranmeldung(ReadOnlySpan<byte> antwort)
    {
        // Keeps only two fields of the full parse, so a malformed reply throws just as it does in
        // LiesVoranmeldungGanz.
        var v = LiesVoranmeldungGanz(antwort);
        return (v.Verschluesselung, v.IstWellavikSql);
    }

    /// <summary>
    /// Die ganze Voranmeldungs‑Antwort: Verschlüsselungsstufe, Versionskennung, FedAuth‑Schalter,
    /// Nonce und MARS.
    /// </summary>
    public static TdsVoranmeldungAntwort LiesVoranmeldungGanz(ReadOnlySpan<byte> antwort)
    {
        // These defaults are returned for any option missing from the reply.
        byte verschluesselung = Aus;
        bool istWellavikSql = false;
        bool fedAuth = false;
        bool mars = false;
        byte[]? nonce = null;
        var offset = 0;
        while (true)
        {
            // Running out of data before a 0xFF id counts as a broken reply. Every entry header
            // and value range is bounds-checked before it is read.
            if (offset >= antwort.Length) throw TdsFehler.Unlesbar("PRELOGIN ohne Abschluss");
            var option = antwort[offset];
            if (option == 0xFF) break;
            if (offset + 5 > antwort.Length) throw TdsFehler.Unlesbar("PRELOGIN-Eintrag abgeschnitten");
            var start = BinaryPrimitives.ReadUInt16BigEndian(antwort.Slice(offset + 1, 2));
            var laenge = BinaryPrimitives.ReadUInt16BigEndian(antwort.Slice(offset + 3, 2));
            if (start + laenge > antwort.Length) throw TdsFehler.Unlesbar("PRELOGIN-Wert ausserhalb der Antwort");
            // Unknown ids, and known ids whose length does not match, are skipped without error.
            // The nonce is taken only when it is exactly 32 bytes.
            if (option == 0x01 && laenge >= 1) verschluesselung = antwort[start];
            else if (option == 0x00 && laenge == 6) istWellavikSql = antwort[start + 5] != 0;
            else if (option == 0x04 && laenge >= 1) mars = antwort[start] == 1;
            else if (option == 0x06 && laenge >= 1) fedAuth = antwort[start] == 1;
            else if (option == 0x07 && laenge == 32) nonce = antwort.Slice(start, 32).ToArray();
            offset += 5;
        }

        return new TdsVoranmeldungAntwort(verschluesselung, istWellavikSql, fedAuth, nonce, mars);
    }

    /// <summary>
    /// Die ganze <c>LOGIN7</c>‑Bitte.
    /// </summary>
    public static byte[] Login7(
        string rechner, string benutzer, string kennwort, string datenbank, string programm,
        int paketgroesse)
        => Login7(rechner, benutzer, kennwort, datenbank, programm, paketgroesse, null, null);

    /// <summary>
    /// This overload adds SSPI data, a FedAuth feature and further flags, and any of them may be
    /// null or off. The shorter overload passes null for both, so it never writes an extension.
    /// </summary>
    public static byte[] Login7(
        string rechner, string benutzer, string kennwort, string datenbank, string programm,
        int paketgroesse, byte[]? sspi, TdsFedAuthDaten? fed, bool leseAbsicht = false,
        bool spaltenverschluesselung = false, byte[]? wiederherstellung = null)
    {
        // The order fixes each string's slot in the offset table that starts at byte 36; slot 2 is
        // the password.
        var worte = new[] { Environment.MachineName, benutzer, kennwort, programm, rechner,
            string.Empty, "Wellavik.Data.Tds", string.Empty, datenbank };
        // Each string is cut to 128 characters, so all strings together take at most 9 × 256 bytes
        // and every offset fits in a ushort.
        for (var i = 0; i < worte.Length; i++)
            worte[i] = worte[i].Length > 128 ? worte[i][..128] : worte[i];

        var laenge = 94;                                                  // 36 Festteil + 58 Adressteil
        foreach (var wort in worte) laenge += wort.Length * 2;
        var sspilaenge = sspi?.Length ?? 0;
        // SSPI data follows directly after the last string, and the extension follows after the
        // SSPI data.
        var sspistart = laenge;
        laenge += sspilaenge;
        var erweiterungstart = laenge;
        var erweiterung = Array.Empty<byte>();
        var irgendeinErweiterungsblock = fed is not null || spaltenverschluesselung || wiederherstellung is not null;
        if (irgendeinErweiterungsblock)
        {
            var wiederherstellungBlock = wiederherstellung ?? [];
            var fedAuthBlock = fed is null ? [] : FedAuthFeature(fed);
            var aeBlock = spaltenverschluesselung ? new byte[] { 0x04, 0x01, 0, 0, 0, 0x01 } : [];
            // Block order is: the caller's wiederherstellung bytes as given, then FedAuth, then
            // the 6-byte block with id 0x04, then a 0xFF terminator. The extra 4 bytes in laenge
            // are for the pointer written at erweiterungstart.
            erweiterung = wiederherstellungBlock.Concat(fedAuthBlock).Concat(aeBlock).Concat(new byte[] { 0xFF }).ToArray();
            laenge += 4 + erweiterung.Length;
        }

        // The check uses the full computed length, including SSPI and extension bytes.
        if (laenge > Login7Deckel) throw new TdsException("Die Anmeldung ist grösser als 128 KB (das Token passt nicht in LOGIN7).");

        var paket = new byte[laenge];
        var satz = paket.AsSpan();
        // The first field holds the record's total length.
        BinaryPrimitives.WriteInt32LittleEndian(satz, laenge);
        BinaryPrimitives.WriteUInt32LittleEndian(satz[4..], 0x74000004);      // TDS 7.4
        BinaryPrimitives.WriteInt32LittleEndian(satz[8..], paketgroesse);
        BinaryPrimitives.WriteInt32LittleEndian(satz[16..], Environment.ProcessId);
        satz[24] = 0xE0;
        satz[25] = (byte)(0x03 | (sspi is not null ? 0x80 : 0));               // ggf. SSPI
        satz[26] = (byte)(leseAbsicht ? 0x20 : 0);                             // die Leseabsicht
        satz[27] = (byte)(irgendeinErweiterungsblock ? 0x10 : 0);             // ein Erweiterungsblock
        BinaryPrimitives.WriteInt32LittleEndian(satz[32..], 1033);

        var versatz = 94;
        for (var i = 0; i < worte.Length; i++)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(satz[(36 + i * 4)..], (ushort)(versatz));
            BinaryPrimitives.WriteUInt16LittleEndian(satz[(38 + i * 4)..], (ushort)(worte[i].Length));
            // Encoding.Unicode writes 2 bytes per char, little-endian, so versatz advances by
            // exactly the amount counted in laenge.
            var geschrieben = Encoding.Unicode.GetBytes(worte[i].AsSpan(), satz[versatz..]);
            if (i == 2)
            {
                // Each password byte has its nibbles swapped and is then XORed with 0xA5. Example:
                // 0x41 becomes 0x14, then 0xB1; the high bits left by << 4 are dropped by the byte
                // cast.
                for (var b = versatz; b < versatz + geschrieben; b++)
                    paket[b] = (byte)(((paket[b] << 4) | (paket[b] >> 4)) ^ 0xA5);
            }
            versatz += geschrieben;
        }

        // Sets offset 94 in the entries at 78, 82, 86 and 90, and their length fields stay zero.
        // The 4-byte field at 90 is then cleared on the next line.
        for (var zeiger = 78; zeiger < 94; zeiger += 4)
            BinaryPrimitives.WriteUInt16LittleEndian(satz[zeiger..], 94);
        BinaryPrimitives.WriteInt32LittleEndian(satz[90..], 0);
        if (sspi is not null)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(satz[78..], (ushort)sspistart);
            BinaryPrimitives.WriteUInt16LittleEndian(satz[80..], (ushort)Math.Min(sspilaenge, 65535));
            // If the SSPI data is 65535 bytes or longer, the 16-bit length is capped at 65535 and
            // the real length goes into the 32-bit field at 90.
            if (sspilaenge >= 65535) BinaryPrimitives.WriteInt32LittleEndian(satz[90..], sspilaenge);
            sspi.CopyTo(satz[sspistart..]);
        }

        if (irgendeinErweiterungsblock)
        {
            // Reuses slot 5 (offset 56), whose string is always empty. It points to a 4-byte value
            // that gives the start of the extension blocks.
            BinaryPrimitives.WriteUInt16LittleEndian(satz[56..], (ushort)erweiterungstart);
            BinaryPrimitives.WriteUInt16LittleEndian(satz[58..], 4);            // der Zeiger, der an den neuen Versatz weist
            BinaryPrimitives.WriteInt32LittleEndian(satz[erweiterungstart..], erweiterungstart + 4);
            erweiterung.CopyTo(satz[(erweiterungstart + 4)..]);
        }

        return paket;
    }

    /// <summary>
    /// Der <c>FedAuth</c>‑Erweiterungsbaustein: Kennung 2, vier Byte Länge, danach die Optionen
    /// und je nach Bibliothek Token und Nonce oder der Arbeitsablauf.
    /// </summary>
    private static byte[] FedAuthFeature(TdsFedAuthDaten fed)
    {
        // The library number sits above bit 0, and the echo flag is bit 0. Example: library 1 with
        // echo gives 0x03.
        var optionen = (byte)((fed.Bibliothek << 1) | (fed.Echo ? 0x01 : 0));
        byte[] daten;
        if (fed.Bibliothek == 1)
        {
            // For library 1 the payload is: the options byte, a 4-byte token length, the token,
            // then the nonce if present. Any other library sends only the options byte and the
            // workflow byte.
            var token = fed.Token ?? [];
            var nonce = fed.Nonce?.Length ?? 0;
            daten = new byte[5 + token.Length + nonce];
            daten[0] = optionen;
            BinaryPrimitives.WriteInt32LittleEndian(daten.AsSpan(1), token.Length);
            token.CopyTo(daten, 5);
            fed.Nonce?.CopyTo(daten, 5 + token.Length);
        }
        else
        {
            daten = [optionen, fed.Workflow];
        }
        // The block is id 0x02, a 4-byte payload length, then the payload. Example: a 10-byte
        // token and a 32-byte nonce give a 47-byte payload and a 52-byte block.
        var block = new byte[5 + daten.Length];
        block[0] = 0x02;
        BinaryPrimitives.WriteInt32LittleEndian(block.AsSpan(1), daten.Length);
        daten.CopyTo(block, 5);
        return block;
    }

    /// <summary>
    /// Die <c>FedAuth</c>‑Token‑Bitte: Gesamtlänge, Tokenlänge, Token, Nonce.
    /// </summary>
    public static byte[] FedAuthToken(byte[] token, byte[]? nonce)
    {
        var nonceLaenge = nonce?.Length ?? 0;
        var bitte = new byte[8 + token.Length + nonceLaenge];
        // The leading length does not count its own 4 bytes. Example: a 100-byte token and a
        // 32-byte nonce give a 140-byte array that starts with 136.
        BinaryPrimitives.WriteInt32LittleEndian(bitte, 4 + token.Length + nonceLaenge);
        BinaryPrimitives.WriteInt32LittleEndian(bitte.AsSpan(4), token.Length);
        token.CopyTo(bitte, 8);
        nonce?.CopyTo(bitte, 8 + token.Length);
        return bitte;
    }
}
