using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Wellavik.Data.Tds.Protokoll;

// Ermittelt, auf welchem TCP-Port eine benannte SQL-Instanz lauscht: UDP-Anfrage an den Dienst
// "SQL Server-Browser" (standardmässig UDP 1434). Wer den Port in der Zeichenfolge mitgibt (rechner,port),
// braucht den Browser nicht.
// Browser-Datenrahmen:
//   Anfrage  = 0x04 + Instanzname (ASCII, bis 32 Zeichen) + 0x00
//   Antwort  = 0x05 + Länge (2, LE) + Einträge aus Schlüssel-Wert-Paaren, getrennt mit ';', Einträge getrennt mit ';;'
//   Hinweis  [MS-SQLR] 2.2.4 (Client Request), 2.2.5 (Server Response), 2.2.7.1 (SVR_RESP)
internal static class TdsBrowser
{
    // Standard-Port des SQL-Browsers nach [MS-SQLR]
    public const int Vorgabeport = 1434;
    /// <summary>
    /// 4 KB is enough for any browser reply; a bigger datagram throws MessageSize on receive and is
    /// skipped, not cut off.
    /// </summary>
    private const int Antwortdeckel = 4 * 1024;             // grösste angenommene Antwort
    /// <summary>
    /// Each received datagram uses up one round, whether it is foreign, malformed or names another
    /// instance, so a flood of replies cannot keep the loop going past 64 tries even before the
    /// deadline.
    /// </summary>
    private const int FremdeDeckel = 64;                    // höchstens so viele fremde oder unbrauchbare Datagramme, dann Abbruch
    private const int MaxNamenLaenge = 32;                  // [MS-SQLR] 2.2.4: "MUST NOT be longer than 32 bytes" (MAX_NAMED_INSTANCE_NAME_LENGTH)

    // Der UDP-Port, auf dem der Browser angefragt wird; Vorgabe 1434.
    internal static int UdpPort
    {
        get => Volatile.Read(ref _udpPort);
        set => Volatile.Write(ref _udpPort, value);
    }

    /// <summary>
    /// Read and written through Volatile so a value set on one thread is seen by lookups already
    /// running on others.
    /// </summary>
    private static int _udpPort = Vorgabeport;

    // Fragt den SQL-Browser auf dem Zielrechner nach dem TCP-Port der Instanz; mit Frist und Abbruch,
    // fremde Antworten werden übergangen.
    public static async ValueTask<(IPAddress Adresse, int Port)> FrageAsync(string rechner, string instanz, TimeSpan frist, CancellationToken abbruch)
    {
        var anfrage = BauAnfrage(instanz);
        using var quelle = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
        // The linked source ends on either the caller's token or the deadline; the catch below
        // tells them apart by checking only the caller's token.
        quelle.CancelAfter(frist);
        // Der Port wird einmal gelesen, damit Senden, Prüfen und Meldungen denselben Wert verwenden.
        var udpPort = UdpPort;
        try
        {
            var adressen = await Dns.GetHostAddressesAsync(rechner, quelle.Token).ConfigureAwait(false);
            IPAddress ziel = Array.Find(adressen, a => a.AddressFamily == AddressFamily.InterNetwork)   // IPv4 bevorzugt, sonst die erste Adresse
                ?? (adressen.Length > 0 ? adressen[0] : throw new TdsException($"Der Rechner \"{rechner}\" hat keine Adresse.").AlsVerbindungsfehler());
            using var udp = new Socket(ziel.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            var endpunkt = new IPEndPoint(ziel, udpPort);
            await udp.SendToAsync(anfrage, SocketFlags.None, endpunkt, quelle.Token).ConfigureAwait(false);
            var puffer = new byte[Antwortdeckel];
            // Only a placeholder with the matching address family; the real sender comes back in
            // RemoteEndPoint.
            EndPoint absender = new IPEndPoint(ziel.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0);
            for (var fremde = 0; fremde < FremdeDeckel; fremde++)
            {
                int gelesen;
                try
                {
                    var empfang = await udp.ReceiveFromAsync(puffer, SocketFlags.None, absender, quelle.Token).ConfigureAwait(false);
                    gelesen = empfang.ReceivedBytes;
                    // Only datagrams from the queried address and browser port are considered;
                    // anything else costs one of the FremdeDeckel rounds.
                    if (empfang.RemoteEndPoint is not IPEndPoint absendend || absendend.Port != udpPort || !absendend.Address.Equals(ziel))
                        continue;   // fremdes Datagramm: weiter warten, die Frist läuft
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.MessageSize)
                {
                    continue;       // Datagramm zu gross für den Puffer: übergehen
                }
                if (LiesAntwort(puffer.AsSpan(0, gelesen), instanz) is int instanzenPort)
                    return (ziel, instanzenPort);                   // TCP-Port der Instanz (Bereich geprüft)
            }
            throw new TdsException($"Der SQL-Browser auf {rechner} (UDP {udpPort}) schickte {FremdeDeckel} Datagramme, aber keines nannte den Port der Instanz \"{instanz}\".").AlsVerbindungsfehler();
        }
        catch (OperationCanceledException) when (!abbruch.IsCancellationRequested)
        {
            throw new TdsException($"Der SQL-Browser auf {rechner} (UDP {udpPort}) hat den Port der Instanz \"{instanz}\" nicht innerhalb von {frist.TotalSeconds:0.#} Sekunden genannt. "
                + "Läuft der Dienst \"SQL Server-Browser\" und ist UDP 1434 offen? Sonst den Port angeben (rechner,port).").AlsVerbindungsfehler();
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
        {
            throw new TdsException($"Auf {rechner} lauscht kein SQL-Browser (UDP {udpPort}); die Instanz \"{instanz}\" ist nicht auflösbar. Sonst den Port angeben (rechner,port).", ex).AlsVerbindungsfehler();
        }
    }

    // [MS-SQLR] 2.2.4: Byte 0x04, dahinter der Instanzname in ASCII und ein Nullbyte
    internal static byte[] BauAnfrage(string instanz)
    {
        // The limit is in characters, but only printable ASCII passes the check below, so
        // characters equal bytes: a 32-character name gives a 34-byte datagram.
        if (instanz.Length is > MaxNamenLaenge or 0)
            throw new TdsException($"Der Instanzname \"{Kurz(instanz)}\" ist ungültig: er muss 1 bis {MaxNamenLaenge} Zeichen lang sein.");
        foreach (var zeichen in instanz)
            if (zeichen is < ' ' or > '~' or ';')   // nur sichtbares ASCII; ';' würde die Einträge der Antwort zerreissen
                throw new TdsException($"Der Instanzname \"{Kurz(instanz)}\" ist ungültig: erlaubt sind nur sichtbare ASCII-Zeichen ohne Semikolon.");
        // The +2 covers the leading 0x04 and the trailing null byte, which the new array already
        // holds as zero.
        var datagramm = new byte[instanz.Length + 2];
        datagramm[0] = 0x04;
        Encoding.ASCII.GetBytes(instanz.AsSpan(), datagramm.AsSpan(1));
        return datagramm;
    }

    // [MS-SQLR] 2.2.5: Byte 0x05 + Länge (2, LE) + ASCII-Folge aus Schlüssel-Wert-Paaren, getrennt mit ';',
    // Einträge getrennt mit ';;'. Unbrauchbare Antworten und fremde Instanzen ergeben null.
    internal static int? LiesAntwort(ReadOnlySpan<byte> antwort, string instanz)
    {
        if (antwort.Length < 3 || antwort[0] != 0x05)
            return null;
        var laenge = BinaryPrimitives.ReadUInt16LittleEndian(antwort[1..]);
        // The declared length must fit both the buffer cap and the bytes actually received;
        // otherwise the reply is treated as unusable, not read in part.
        if (laenge > Antwortdeckel - 3 || laenge > antwort.Length - 3)
            return null;
        // Splitting on ";;" leaves the key-value pairs of one entry together; an empty trailing
        // piece matches nothing and is ignored.
        foreach (var eintrag in Encoding.ASCII.GetString(antwort.Slice(3, laenge)).Split(";;"))
        {
            var teile = eintrag.Split(';');
            // passende Instanz und gültiger TCP-Port
            if (instanz.Equals(Wert(teile, "InstanceName"), StringComparison.OrdinalIgnoreCase)
                && int.TryParse(Wert(teile, "tcp"), NumberStyles.None, CultureInfo.InvariantCulture, out var port)
                && port is > 0 and <= 65535)
                return port;
        }
        return null;
    }

    // Wert zum Schlüssel (ohne Rücksicht auf Gross-/Kleinschreibung) in einer Folge aus Schlüssel-Wert-Paaren
    private static string? Wert(string[] teile, string schluessel)
    {
        // Keys sit at even indexes and values at odd ones; a key with no value after it is never
        // returned.
        for (var i = 0; i + 1 < teile.Length; i += 2)
            if (teile[i].Equals(schluessel, StringComparison.OrdinalIgnoreCase))
                return teile[i + 1];
        return null;
    }

    private static string Kurz(string text) => text.Length > 40 ? text[..40] + "…" : text;
}
