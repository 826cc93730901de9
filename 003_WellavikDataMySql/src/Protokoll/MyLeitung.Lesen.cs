/*
 * Reads MySQL packets from the buffered stream. LiesPaketAsync first drains the replies owed to
 * commands sent ahead, then reads one logical packet: FuelleAsync brings enough bytes into
 * _puffer, and PruefeKopf checks each header against the expected sequence number and the length
 * cap. A packet shorter than Hoechstlaenge stays where it is, and Nimm records where its payload
 * lies. A run of full-length packets is instead copied piece by piece into the pooled _zusammen
 * array by Haenge. VersuchePaket takes an already buffered packet without awaiting. Inhalt stays
 * valid only until the next read, because later reads move or replace both buffers.
 */
using System.Buffers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Wellavik.Data.Gemeinsam;

namespace Wellavik.Data.MySql.Protokoll;

internal sealed partial class MyLeitung
{
    /// <summary>
    /// Das nächste fertige Paket einlesen und seine Folgenummer prüfen; davor werden die
    /// Antworten der vorausgeschickten Befehle gelesen.
    /// </summary>
    public async ValueTask<int> LiesPaketAsync(CancellationToken abbruch)
    {
        // Replies to commands sent ahead come before the caller's own reply on the wire, so they
        // must be consumed first.
        if (_vorabAntworten > 0)
        {
            await LiesVorabAsync(abbruch)
                .ConfigureAwait(false);
        }

        return await LiesEinPaketAsync(abbruch)
            .ConfigureAwait(false);
    }

    /// <summary>Die Antworten der vorausgeschickten Befehle lesen, jede mit der Folgenummer eins.</summary>
    private async ValueTask LiesVorabAsync(CancellationToken abbruch)
    {
        // The caller's sequence number is saved and restored around the loop. The counters are
        // cleared before it, so a failure midway leaves no replies to be retried on the next read.
        var nachher = _folge;
        var pruefung = _vorabPruefung;
        var anzahl = _vorabAntworten;
        _vorabAntworten = 0;
        _vorabPruefung = null;

        for (var n = 0; n < anzahl; n++)
        {
            _folge = 1;
            await LiesEinPaketAsync(abbruch)
                .ConfigureAwait(false);
            // The check sees each reply's payload together with its index, for example n = 0 for
            // the first command sent ahead.
            pruefung?.Pruefe(Inhalt, n);
        }

        _folge = nachher;
    }

    /// <summary>Ein fertiges Paket auf der Leitung lesen, bei mehreren zusammengesetzt.</summary>
    private async ValueTask<int> LiesEinPaketAsync(CancellationToken abbruch)
    {
        // Cleared first, so Inhalt points into _puffer unless the multi-packet path completes.
        _ausZusammen = false;
        await FuelleAsync(4, abbruch).ConfigureAwait(false);
        // Only the 4-byte header is needed to learn how much more to wait for; a length of 10
        // means 14 bytes counted from _anfang.
        var laenge = PruefeKopf(0);
        await FuelleAsync(4 + laenge, abbruch).ConfigureAwait(false);

        // A piece below 0xffffff is a complete payload on its own and is used in place without
        // copying.
        if (laenge < Hoechstlaenge)
        {
            Nimm(laenge);

            // An assembled array left over from an earlier multi-packet payload goes back to the
            // pool here.
            if (_zusammen is not null)
            {
                GibZusammenFrei();
            }

            return laenge;
        }

        // PruefeKopf receives the total gathered so far, so the cap applies to the whole payload.
        // Pieces of 0xffffff and 5 bytes give gesamt 16777220, and each header must carry the next
        // sequence number.
        var gesamt = 0;

        while (true)
        {
            Haenge(ref gesamt, laenge);

            // A shorter piece ends the payload, even an empty one.
            if (laenge < Hoechstlaenge)
            {
                break;
            }

            await FuelleAsync(4, abbruch).ConfigureAwait(false);
            laenge = PruefeKopf(gesamt);
            await FuelleAsync(4 + laenge, abbruch).ConfigureAwait(false);
        }

        _ausZusammen = true;
        _inhalt = gesamt;
        return gesamt;
    }

    /// <summary>Ein im Puffer liegendes Paket nehmen, wenn es ganz da ist; sonst <see langword="false"/>.</summary>
    public bool VersuchePaket()
    {
        if (_vorabAntworten > 0)
        {
            return false;
        }

        var vorhanden = _ende - _anfang;

        if (vorhanden < 4)
        {
            return false;
        }

        // This only peeks at the three little-endian length bytes: 0x05 0x00 0x00 gives 5.
        var laenge = _puffer[_anfang] | (_puffer[_anfang + 1] << 8) | (_puffer[_anfang + 2] << 16);

        // Multi-packet payloads and packets not yet fully buffered are left to LiesPaketAsync.
        if (laenge >= Hoechstlaenge || vorhanden < 4 + laenge)
        {
            return false;
        }

        // Throws on a wrong sequence number or a length over the cap; otherwise it advances
        // _folge.
        PruefeKopf(0);
        _ausZusammen = false;
        Nimm(laenge);

        if (_zusammen is not null)
        {
            GibZusammenFrei();
        }

        return true;
    }

    /// <summary>Die Folgenummer prüfen und drei Längenbyte lesen.</summary>
    private int PruefeKopf(int bisher)
    {
        // Three bytes, least significant first, so the length is at most 0xffffff.
        var laenge = _puffer[_anfang] | (_puffer[_anfang + 1] << 8) | (_puffer[_anfang + 2] << 16);
        var folge = _puffer[_anfang + 3];

        if (folge != _folge)
        {
            throw MyFehler.Unlesbar(
                $"das Paket trägt die Folgenummer {folge}, erwartet war {_folge}");
        }

        // Vor dem Anlegen des Puffers.
        if (!Deckel.Passt((long)bisher + laenge, _deckel))
        {
            // The sum is formed in long, so a large gesamt cannot wrap around before it is
            // compared or reported.
            throw MyFehler.Unlesbar(
                $"das Paket ist mit {(long)bisher + laenge} Byte länger als der Deckel von {_deckel} Byte");
        }

        // The number advances only after both checks pass; as a byte it wraps from 255 to 0.
        _folge++;
        return laenge;
    }

    private void Nimm(int laenge)
    {
        // The payload begins after the 4-byte header, and _anfang moves past the whole packet to
        // the next header.
        _inhaltStart = _anfang + 4;
        _inhalt = laenge;
        _anfang += 4 + laenge;
    }

    private void Haenge(ref int gesamt, int laenge)
    {
        var neu = gesamt + laenge;

        if (_zusammen is null || _zusammen.Length < neu)
        {
            // At least Grundpuffer is rented, and the pool may hand out a larger array, so Length
            // can exceed neu.
            var neuer = ArrayPool<byte>.Shared.Rent(Math.Max(neu, Grundpuffer));

            if (_zusammen is not null)
            {
                _zusammen.AsSpan(0, gesamt).CopyTo(neuer);
                ArrayPool<byte>.Shared.Return(_zusammen, clearArray: true);
            }

            _zusammen = neuer;
        }

        // Only payload bytes are copied, so the headers between pieces are dropped.
        _puffer.AsSpan(_anfang + 4, laenge).CopyTo(_zusammen.AsSpan(gesamt));
        _anfang += 4 + laenge;
        gesamt = neu;
    }

    /// <summary>Mindestens so viele Byte im Puffer haben, von der Leitung nachlesen.</summary>
    private async ValueTask FuelleAsync(int noetig, CancellationToken abbruch)
    {
        // If enough bytes are already buffered, no read is needed.
        var vorhanden = _ende - _anfang;

        if (vorhanden >= noetig)
        {
            return;
        }

        // Vor dem Wachsen schrumpfen: Stand der Puffer von einem 16-MB-Paket hier, blieben 16 MB.
        if (_puffer.Length > Schrumpfgrenze && vorhanden <= Grundpuffer && noetig <= Grundpuffer)
        {
            // A buffer over 1 MB holding little is swapped for a small one. After a 16 MB packet
            // with 100 bytes left and 4 needed, those bytes move into a fresh 16 KB array.
            var klein = ArrayPool<byte>.Shared.Rent(Grundpuffer);
            _puffer.AsSpan(_anfang, vorhanden).CopyTo(klein);
            ArrayPool<byte>.Shared.Return(_puffer, clearArray: true);
            _puffer = klein;
            _anfang = 0;
            _ende = vorhanden;
        }
        else if (_anfang > 0)
        {
            // Otherwise the unread bytes move to the front, so all free space lies at the end.
            _puffer.AsSpan(_anfang, vorhanden).CopyTo(_puffer);
            _anfang = 0;
            _ende = vorhanden;
        }

        while (_ende < noetig)
        {
            // The buffer grows only when it is full, and the requested size never exceeds noetig,
            // the amount this call needs.
            if (_ende == _puffer.Length)
            {
                var groesser = ArrayPool<byte>.Shared.Rent(
                    Math.Min(noetig, Deckel.Verdopple(_puffer.Length, Hoechstlaenge + 4)));
                _puffer.AsSpan(0, _ende).CopyTo(groesser);
                ArrayPool<byte>.Shared.Return(_puffer, clearArray: true);
                _puffer = groesser;
            }

            // A read may return fewer bytes than requested; the loop continues until noetig is
            // reached.
            var gelesen = await _strom
                .ReadAsync(_puffer.AsMemory(_ende, _puffer.Length - _ende), abbruch)
                .ConfigureAwait(false);

            // Zero bytes means the stream ended. The message shows whether fewer than four bytes,
            // less than a full header, were buffered.
            if (gelesen == 0)
            {
                throw new EndOfStreamException(
                    _ende < 4
                    ? "Der Server hat die Verbindung geschlossen."
                    : "Der Server hat die Verbindung mitten in einem Paket geschlossen.");
            }

            _ende += gelesen;
        }
    }

    /// <summary>
    /// Den Rückruf des <see cref="SslStream"/> aus der Entscheidung nach Zertifikat und Fehlern
    /// bauen.
    /// </summary>
    public static RemoteCertificateValidationCallback Rueckruf(
        Func<X509Certificate?, SslPolicyErrors, bool> entscheide)
        => (_, zertifikat, _, fehler) => entscheide(zertifikat, fehler);

    public void Dispose()
    {
        // The SslStream was created with leaveInnerStreamOpen, so the raw stream needs its own
        // Dispose.
        _tls?.Dispose();
        _roh.Dispose();
        var puffer = _puffer;
        // Replaced by an empty array, so a second Dispose finds nothing to return to the pool.
        _puffer = [];
        _anfang = _ende = _inhalt = _inhaltStart = 0;

        if (puffer.Length > 0)
        {
            ArrayPool<byte>.Shared.Return(puffer, clearArray: true);
        }

        GibZusammenFrei();
    }
}
