namespace Wellavik.Data.Tds.Protokoll;

/// <summary>Der Payload einer Transaktionsanfrage ([MS-TDS] 2.2.6.9).</summary>
internal static class TdsTransaktionsanfrage
{
    private const int Eintragen = 1;          // TM_PROPAGATE_XACT, [MS-TDS] 2.2.6.9
    private const int Befoerdern = 6;         // TM_PROMOTE_XACT
    private const int Beginn = 5;             // TM_BEGIN_XACT
    private const int Festschreiben = 7;      // TM_COMMIT_XACT
    private const int Zuruecknehmen = 8;      // TM_ROLLBACK_XACT
    private const int Sicherungspunkt = 9;    // TM_SAVE_XACT

    public static Memory<byte> Begin(long transaktion, byte isolation)
    {
        var s = Kopf(transaktion, Beginn);
        s.Byte(isolation);
        Name(s, string.Empty);     // leerer Transaktionsname
        return s.Geschrieben;
    }

    public static Memory<byte> Commit(long transaktion) => NameUndFlags(transaktion, Festschreiben, string.Empty);

    public static Memory<byte> Rollback(long transaktion, string sicherungspunkt) => NameUndFlags(transaktion, Zuruecknehmen, sicherungspunkt);

    public static Memory<byte> Speichere(long transaktion, string sicherungspunkt)
    {
        var s = Kopf(transaktion, Sicherungspunkt);
        Name(s, sicherungspunkt);
        return s.Geschrieben;
    }

    public static Memory<byte> Promote(long transaktion) => Kopf(transaktion, Befoerdern).Geschrieben;

    /// <summary>Trägt die Verbindung mit dem übergebenen Token in eine verteilte Transaktion ein.</summary>
    public static Memory<byte> Propagate(long transaktion, ReadOnlySpan<byte> token)
    {
        // The token length is sent as an unsigned 16-bit value.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(token.Length, 65535, nameof(token));

        var s = Kopf(transaktion, Eintragen);
        s.U16(token.Length);
        s.Bytes(token);
        return s.Geschrieben;
    }

    private static Memory<byte> NameUndFlags(long transaktion, int art, string name)
    {
        var s = Kopf(transaktion, art);
        Name(s, name);
        // Commit and rollback end with this flag. Begin and save have no flag, and begin carries
        // the isolation byte before the name.
        s.Byte(0);  // fBeginXact: keine neue Transaktion beginnen
        return s.Geschrieben;
    }

    /// <summary>Länge in Bytes und der Name in UTF-16, [MS-TDS] 2.2.6.9.</summary>
    private static void Name(TdsSchreiber s, string name)
    {
        // The length byte counts bytes, two per UTF-16 character. 127 characters give 254; 128
        // would give 256, which does not fit in a byte.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(name.Length, 127, nameof(name));
        s.Byte((byte)(name.Length * 2));
        s.Unicode(name);
    }

    /// <summary>ALL_HEADERS mit dem Transaktions-Deskriptor, dann die Anfrageart.</summary>
    private static TdsSchreiber Kopf(long transaktion, int art)
    {
        // ALL_HEADERS must come first, then the request type as 16 bits.
        var s = new TdsSchreiber(38);
        s.AllHeaders(transaktion);
        s.U16(art);
        return s;
    }
}
