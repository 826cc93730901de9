using System.Buffers.Binary;
using System.Net.Sockets;

namespace Wellavik.TdsStandIn;

/// <summary>Eine Nachricht des Treibers: Art und Status aus dem ersten Paketkopf, die Nutzdaten aller Pakete.</summary>
internal sealed record Nachricht(byte Art, byte Status, byte[] Daten);

/// <summary>Die Pakete einer Verbindung: 8 Byte Kopf (Art, Status, Länge und SPID big-endian, Paketnummer, Fenster).</summary>
internal sealed class Leitung(NetworkStream strom)
{
    public const byte Ende = 0x01;          // EOM: das letzte Paket der Nachricht
    public const byte Zuruecksetzen = 0x08; // RESETCONNECTION: die Verbindung kam aus dem Pool zurück

    private readonly byte[] _kopf = new byte[8];

    /// <summary>Die ausgehandelte Paketgröße; bis zur Anmeldung 4096.</summary>
    public int Paketgroesse { get; set; } = 4096;

    public ushort Spid { get; init; }

    /// <summary>Liest die nächste ganze Nachricht; <c>null</c>, wenn der Treiber die Verbindung schließt.</summary>
    public async Task<Nachricht?> LiesAsync()
    {
        using var daten = new MemoryStream();
        byte art = 0, status = 0;
        var erstes = true;
        while (true)
        {
            try { await strom.ReadExactlyAsync(_kopf); }
            catch (EndOfStreamException) { return null; }
            var laenge = BinaryPrimitives.ReadUInt16BigEndian(_kopf.AsSpan(2));
            if (laenge < 8) throw new Protokollfehler($"Paketkopf mit Länge {laenge}");
            if (erstes) { art = _kopf[0]; status = _kopf[1]; erstes = false; }
            var teil = new byte[laenge - 8];
            await strom.ReadExactlyAsync(teil);
            daten.Write(teil);
            if ((_kopf[1] & Ende) != 0) return new Nachricht(art, status, daten.ToArray());
        }
    }

    /// <summary>Sendet ein Paket der Antwort (Art 0x04, tabellarisches Ergebnis).</summary>
    public async Task SendeAsync(ReadOnlyMemory<byte> nutzlast, bool letztes, byte nummer)
    {
        var paket = new byte[8 + nutzlast.Length];
        paket[0] = 0x04;
        paket[1] = letztes ? Ende : (byte)0;
        BinaryPrimitives.WriteUInt16BigEndian(paket.AsSpan(2), (ushort)paket.Length);
        BinaryPrimitives.WriteUInt16BigEndian(paket.AsSpan(4), Spid);
        paket[6] = nummer;
        nutzlast.CopyTo(paket.AsMemory(8));
        await strom.WriteAsync(paket);
    }
}

/// <summary>Eine Antwort im Entstehen: Token werden gesammelt und in Paketen der ausgehandelten Größe gesendet.</summary>
internal sealed class Antwort(Leitung leitung) : Puffer
{
    private byte _nummer = 1;

    /// <summary>Sendet alle vollen Pakete; der Rest bleibt für das nächste.</summary>
    public async Task SchiebeAsync()
    {
        var nutz = leitung.Paketgroesse - 8;
        while (Laenge > nutz)
        {
            await leitung.SendeAsync(Inhalt[..nutz].ToArray(), false, _nummer++);
            Entferne(nutz);
        }
    }

    /// <summary>Sendet den Rest als letztes Paket der Nachricht.</summary>
    public async Task EndeAsync()
    {
        await SchiebeAsync();
        await leitung.SendeAsync(Inhalt.ToArray(), true, _nummer);
        _nummer = 1;
        Leere();
    }

    // ---- Token ----------------------------------------------------------------------------------

    public void Done(byte token, int status, int befehl, long zeilen)
    {
        Byte(token);
        U16(status);
        U16(befehl);
        I64(zeilen);
    }

    /// <summary>ERROR (0xAA) oder INFO (0xAB): Nummer, Zustand, Klasse, Text, Server, Prozedur, Zeile.</summary>
    public void Meldung(byte token, int nummer, byte zustand, byte klasse, string text)
    {
        const string server = "Wellavik-TdsStandIn";
        if (text.Length > 4000) text = text[..4000];
        Byte(token);
        U16(4 + 1 + 1 + 2 + text.Length * 2 + 1 + server.Length * 2 + 1 + 4);
        I32(nummer);
        Byte(zustand);
        Byte(klasse);
        UsText(text);
        BText(server);
        BText(string.Empty);
        I32(1);
    }

    /// <summary>ENVCHANGE mit zwei Texten (B_VARCHAR): Datenbank, Sprache, Paketgröße.</summary>
    public void Umgebung(byte art, string neu, string alt)
    {
        Byte(0xE3);
        U16(1 + 1 + neu.Length * 2 + 1 + alt.Length * 2);
        Byte(art);
        BText(neu);
        BText(alt);
    }

    /// <summary>ENVCHANGE mit zwei Bytefolgen (B_VARBYTE): Sortierung, Transaktion.</summary>
    public void Umgebung(byte art, ReadOnlySpan<byte> neu, ReadOnlySpan<byte> alt)
    {
        Byte(0xE3);
        U16(1 + 1 + neu.Length + 1 + alt.Length);
        Byte(art);
        Byte((byte)neu.Length);
        Bytes(neu);
        Byte((byte)alt.Length);
        Bytes(alt);
    }
}
