using System.Buffers.Binary;

namespace Wellavik.Data.Tds.Protokoll;

/// <summary>Ein Kanal auf einer Leitung: Anfrage und Antwort einzeln, sonst unverändert.</summary>
internal sealed class TdsKanal
{
    private const int DeskriptorStelle = 10;
    private const int AnfragezahlStelle = 18;

    /// <summary>
    /// Written with Volatile and taken back with Interlocked.Exchange, so a request is only ever
    /// ended once.
    /// </summary>
    private int _gezaehlt; // 0 keine aussteht, 1 ohne Transaktion, 2 in einer Transaktion

    public TdsKanal(TdsAnschluss eigner, TdsLeitung leitung, TdsAntwort antwort)
    {
        Eigner = eigner;
        Leitung = leitung;
        Antwort = antwort;
    }

    public TdsAnschluss Eigner { get; }
    public TdsLeitung Leitung { get; }
    public TdsAntwort Antwort { get; }

    /// <summary>SMP-Kanalbuch, wenn die Anfrage auf den Draht geht; das Ende kommt mit der Antwort (<see cref="BeendeAnfrage"/>).</summary>
    public void ZaehleAnfrage(Memory<byte> nutzlast)
    {
        if (!Eigner.Mars) { return; }                                   // ohne SMP gibt es nichts zu zählen

        // An earlier request whose reply never arrived is released first; otherwise the session
        // count would drift upward.
        BeendeAnfrage(); // den hängenden Stand abbauen
        // Bytes 10 to 17 of the payload hold the transaction descriptor; zero means none, a nonzero
        // value means inside a transaction.
        var mitTransaktion = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(nutzlast.Span[DeskriptorStelle..]) != 0;
        System.Threading.Volatile.Write(ref _gezaehlt, mitTransaktion ? 2 : 1);
        var nummer = Eigner.Sitzung.BeginneAnfrage(mitTransaktion);
        // The number from the session is written back into bytes 18 to 21 of the payload before it
        // is sent.
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(nutzlast.Span[AnfragezahlStelle..], nummer);
    }

    /// <summary>Meldet die Anfrage aus dem SMP-Kanalbuch ab.</summary>
    public void BeendeAnfrage()
    {
        // Exchange makes a double call harmless: only the first sees 1 or 2 and reports to the
        // session.
        var eben = System.Threading.Interlocked.Exchange(ref _gezaehlt, 0);
        if (eben != 0) { Eigner.Sitzung.BeendeAnfrage(eben == 2); }
    }
}
