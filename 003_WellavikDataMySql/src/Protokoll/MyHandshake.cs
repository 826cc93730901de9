/*
 * Parses the server's protocol-10 greeting into the version text, connection id, capability flags,
 * character set, status, authentication method name and scramble. The capability mask is assembled
 * from two 16-bit halves. When the long-password bit is clear, 32 more bits come from the filler.
 * The server is rejected unless three required capabilities are present, and the two scramble
 * parts are joined into one array.
 */
namespace Wellavik.Data.MySql.Protokoll;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;

// Der Willkommensgruss des Servers [Protokollfassung 10, das Haendeschuetteln]: Fassung,
// Verbindungsnummer, Scramble, Faehigkeiten, Zeichensatz, Zustand.
internal sealed class MyHandshake
{
    /// <summary>
    /// Maximum length used when reading the null-terminated server version text.
    /// </summary>
    private const int Fassungsdeckel = 256;

    private MyHandshake(string fassung, uint verbindung, byte[] scramble, MyFaehigkeit faehigkeiten, byte zeichensatz, MyStatus status, string verfahren)
    {
        Fassung = fassung;
        Verbindung = verbindung;
        Scramble = scramble;
        Faehigkeiten = faehigkeiten;
        Zeichensatz = zeichensatz;
        Status = status;
        Verfahren = verfahren;
    }

    public string Fassung { get; }
    public uint Verbindung { get; }

    // Der Scramble-Stoff: beide Teile gehen hinein.
    public byte[] Scramble { get; }
    public MyFaehigkeit Faehigkeiten { get; }
    public byte Zeichensatz { get; }
    public MyStatus Status { get; }

    public string Verfahren { get; }

    /// <summary>
    /// True when the long-password capability bit is clear; MyKennung treats that as MariaDB.
    /// </summary>
    public bool OhneMySqlBit => (Faehigkeiten & MyFaehigkeit.LangesKennwort) == 0;

    public static MyHandshake Lies(ReadOnlySpan<byte> inhalt)
    {
        var leser = new MyLeser(inhalt, "Handshake");
        byte fassung = leser.Byte();
        if (fassung is not 10)
            throw new MySqlException($"Der Server spricht die Protokollfassung {fassung}; der Treiber kann nur die Fassung 10 (MySQL ab 3.21, MariaDB).");
        string serverFassung = leser.TextBisNull(Fassungsdeckel);
        uint verbindung = leser.UInt32();
        ReadOnlySpan<byte> erster = leser.Bytes(8);
        // Skips one filler byte that follows the first 8 scramble bytes.
        leser.Byte();
        ulong capability = leser.UInt16();

        byte zeichensatz = 0;
        MyStatus zustand = MyStatus.Keiner;
        int stofflaenge = 0;
        ReadOnlySpan<byte> zweiter = default;
        string verfahren = string.Empty;

        // Der Rest des Grusses kann bei einem alten Server fehlen.
        if (leser.Rest > 0)
        {
            zeichensatz = leser.Byte();
            zustand = (MyStatus)leser.UInt16();
            capability |= (ulong)leser.UInt16() << 16;
            // Stated scramble length; the second part is read as max(13, length - 8) bytes, so 21
            // gives 13, 0 gives 13 and 30 gives 22.
            stofflaenge = leser.Byte();
            // The 10 filler bytes are kept because, when the long-password bit is clear, their
            // bytes 6 to 9 (little-endian) supply capability bits 32 to 63.
            ReadOnlySpan<byte> fuellung = leser.Bytes(10);

            // Ohne Bit 1 (CLIENT_LONG_PASSWORD) stehen weitere Faehigkeiten in der Fuellung.
            if ((capability & (ulong)MyFaehigkeit.LangesKennwort) is 0)
                capability |= (ulong)BinaryPrimitives.ReadUInt32LittleEndian(fuellung[6..]) << 32;

            // Der zweite Stoffteil kommt bei alten Servern nicht (CLIENT_SECURE_CONNECTION).
            if ((capability & (ulong)MyFaehigkeit.SichereAnmeldung) is not 0)
                zweiter = leser.Bytes(Math.Max(13, stofflaenge - 8));

            // Das Anmeldeverfahren (CLIENT_PLUGIN_AUTH).
            if ((capability & (ulong)MyFaehigkeit.Anmeldeverfahren) is not 0 && leser.Rest > 0)
            {
                ReadOnlySpan<byte> rest = leser.RestBytes();
                // The method name runs to the first zero byte, or to the end when there is none,
                // and is read with a limit of 128.
                int nul = rest.IndexOf((byte)0);
                verfahren = MyLeser.Text(nul < 0 ? rest : rest[..nul], 128);
            }
        }

        // Die drei verlangten Faehigkeiten.
        const MyFaehigkeit verlangt = MyFaehigkeit.Protokoll41 | MyFaehigkeit.SichereAnmeldung | MyFaehigkeit.Anmeldeverfahren;
        // All three bits must be set; the XOR leaves exactly the missing ones, so a server with
        // only protocol 4.1 is reported as lacking secure connection and plugin auth.
        if ((capability & (ulong)verlangt) != (ulong)verlangt)
            throw new MySqlException($"Der Server \"{serverFassung}\" ist zu alt: ihm fehlt {Fehlend((MyFaehigkeit)((capability & (ulong)verlangt) ^ (ulong)verlangt))}; der Treiber braucht MySQL ab 5.5 oder MariaDB.");

        // Eine abschliessende Null gehoert nicht zum Stoff.
        if (zweiter.Length > 0 && zweiter[^1] == 0)
            zweiter = zweiter[..^1];

        // Scramble: erster Teil und zweiter Teil.
        var stoff = new byte[8 + zweiter.Length];
        // For example, a 13-byte second part ending in zero becomes 12 bytes, giving a scramble of
        // 8 + 12 = 20 bytes.
        erster.CopyTo(stoff);
        zweiter.CopyTo(stoff.AsSpan(8));

        return new MyHandshake(serverFassung, verbindung, stoff, (MyFaehigkeit)capability, zeichensatz, zustand, verfahren);
    }

    // Die fehlenden Faehigkeiten in lesbarer Form.
    private static string Fehlend(MyFaehigkeit fehlt)
    {
        // Names the missing bits with the protocol's flag names, separated by commas.
        var teile = new List<string>(3);
        if ((fehlt & MyFaehigkeit.Protokoll41) is not 0) teile.Add("CLIENT_PROTOCOL_41");
        if ((fehlt & MyFaehigkeit.SichereAnmeldung) is not 0) teile.Add("CLIENT_SECURE_CONNECTION");
        if ((fehlt & MyFaehigkeit.Anmeldeverfahren) is not 0) teile.Add("CLIENT_PLUGIN_AUTH");
        return string.Join(", ", teile);
    }
}
