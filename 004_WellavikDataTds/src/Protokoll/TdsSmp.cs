/*
 * Runs several logical sessions over one stream by framing each packet with a 16-byte SMP header.
 * A background pump, started once by `Starte`, reads headers, checks them, finds the session by
 * its id and hands the payload to it. Every outgoing packet passes through one write semaphore, so
 * packets never interleave. Sessions begin with SYN in `OeffneAsync` and end through `Schliesse`,
 * which may send FIN in the background. Any read or write failure, and `Dispose`, goes through
 * `Verwirf`, which marks the connection broken once and tells every open session.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Wellavik.Data.Tds.Protokoll;

/// <summary>
/// Vielfachausführung über eine Verbindung (MARS, SMP nach MS-SMP): verteilt die empfangenen Pakete
/// nach Sitzungskennung und schreibt die Pakete der Sitzungen nacheinander.</summary>
internal sealed class TdsSmp : IDisposable
{
    /// <summary>Kopfzeile je SMP-Paket (MS-SMP 2.2.1): Kennung, Flags, Sitzung, Länge, Folge- und Fensternummer.</summary>
    public const int KopfLaenge = 16;

    /// <summary>
    /// Required first header byte; anything else ends the connection.
    /// </summary>
    public const byte Kennung = 0x53;

    /// <summary>
    /// Each received packet must carry exactly one of these four flags.
    /// </summary>
    public const byte FlagSyn = 0x01;
    public const byte FlagAck = 0x02;
    public const byte FlagFin = 0x04;
    public const byte FlagData = 0x08;

    public const uint StartFenster = 4u;
    public const uint Fenster = 0x10u;

    public const uint AckAbstand = 8u;

    /// <summary>
    /// Payload ceiling of 32767 bytes per packet.
    /// </summary>
    public const int HoechstNutzlast = short.MaxValue;

    public const int LeerDatenDeckel = 1000;

    /// <summary>
    /// Open-session limit; `ReserviereSitzung` refuses a further session while this many are open.
    /// </summary>
    public const int MaxSitzungen = 256;

    private readonly Stream _strom;
    private readonly Action? _beiAbriss;
    /// <summary>
    /// Next candidate id; it wraps from 65535 to 0, and ids still in use are skipped.
    /// </summary>
    private ushort _naechsteKennung;
    private Task? _pumpe;
    /// <summary>
    /// First fatal error; non-null means broken. It is read and written only under `_sperre`.
    /// </summary>
    private Exception? _fehler;
    private int _entsorgt;

    public int MaxNutzlast { get; }

    /// <summary>
    /// Guards `_sitzungen` and `_fehler` between the pump, senders and closers.
    /// </summary>
    private readonly Lock _sperre = new();
    private readonly Dictionary<ushort, TdsSmpStrom> _sitzungen = new();
    /// <summary>
    /// Serializes writes so that each header and its payload reach the stream as one unit.
    /// </summary>
    private readonly SemaphoreSlim _schreibsperre = new(1, 1);
    /// <summary>
    /// Cancelled by `Dispose`, which stops pending pump reads and FIN sends.
    /// </summary>
    private readonly CancellationTokenSource _ende = new();

    public TdsSmp(Stream strom, int paketgroesse = HoechstNutzlast, Action? beiAbriss = null)
    {
        // Example: a packet size of 0 becomes 1, and 100000 becomes 32767.
        MaxNutzlast = Math.Clamp(paketgroesse, 1, HoechstNutzlast);
        _strom = strom;
        _beiAbriss = beiAbriss;
    }

    /// <summary>Ob die Verbindung noch nicht abgerissen ist.</summary>
    public bool Brauchbar
    {
        get
        {
            lock (_sperre)
            {
                return _fehler == null;
            }
        }
    }

    /// <summary>Zahl der offenen Sitzungen.</summary>
    public int Sitzungen
    {
        get
        {
            lock (_sperre)
            {
                return _sitzungen.Count;
            }
        }
    }

    public void Starte()
    {
        if (_pumpe == null)
        {
            _pumpe = Task.Run(PumpeAsync);
        }
    }

    /// <summary>Öffnet eine neue Sitzung und meldet sie dem Server mit SYN an.</summary>
    public async ValueTask<TdsSmpStrom> OeffneAsync(CancellationToken abbruch)
    {
        // Reservation and SYN happen under the write lock, so no packet for the new id can go out
        // before its SYN.
        await _schreibsperre.WaitAsync(abbruch).ConfigureAwait(false);
        try
        {
            var sitzung = ReserviereSitzung();
            try
            {
                await SchreibePaketAsync(sitzung, FlagSyn, ReadOnlyMemory<byte>.Empty, abbruch).ConfigureAwait(false);
            }
            catch
            {
                // A failed SYN frees the id again before the error propagates.
                lock (_sperre) _sitzungen.Remove(sitzung.Kennung);
                throw;
            }
            return sitzung;
        }
        finally
        {
            _schreibsperre.Release();
        }
    }

    /// <summary>Legt eine Sitzung unter der nächsten freien Kennung an.</summary>
    private TdsSmpStrom ReserviereSitzung()
    {
        TdsSmpStrom erstellt;
        lock (_sperre)
        {
            if (_fehler != null)
                throw new IOException("Die MARS-Verbindung ist abgerissen.", _fehler);

            if (_sitzungen.Count >= MaxSitzungen)
                throw new TdsException($"Es sind schon {MaxSitzungen} MARS-Sitzungen offen; mehr gleichzeitige Befehle erlaubt der Treiber nicht.");

            // Skips ids still held by open sessions.
            while (_sitzungen.ContainsKey(_naechsteKennung))
                _naechsteKennung++;
            erstellt = new TdsSmpStrom(this, _naechsteKennung++);
            _sitzungen.Add(erstellt.Kennung, erstellt);
        }
        return erstellt;
    }

    internal void Schliesse(TdsSmpStrom sitzung)
    {
        bool gesendet;
        lock (_sperre)
        {
            // `SchliesseLokal` decides whether a FIN is due and whether the entry can be dropped
            // now.
            gesendet = sitzung.SchliesseLokal(out var vergessen);
            if (vergessen)
                _sitzungen.Remove(sitzung.Kennung);
        }
        if (gesendet)
            _ = SendeFinAsync(sitzung);
    }

    private async Task SendeFinAsync(TdsSmpStrom sitzung)
    {
        try
        {
            await SendeAsync(sitzung, FlagFin, ReadOnlyMemory<byte>.Empty, _ende.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Sendet ein Paket einer Sitzung; DATA wartet zuvor auf ein offenes Fenster.</summary>
    internal async ValueTask SendeAsync(TdsSmpStrom sitzung, byte flags, ReadOnlyMemory<byte> daten, CancellationToken abbruch)
    {
        if (flags == FlagData)
        {
            // Only DATA waits for the window, and it waits before taking the write lock, so a
            // blocked session does not hold up the others.
            await sitzung.WarteAufFensterAsync(abbruch).ConfigureAwait(false);
        }

        await _schreibsperre.WaitAsync(abbruch).ConfigureAwait(false);
        try
        {
            await SchreibePaketAsync(sitzung, flags, daten, abbruch).ConfigureAwait(false);
        }
        finally
        {
            _schreibsperre.Release();
        }
    }

    private async ValueTask SchreibePaketAsync(TdsSmpStrom sitzung, byte flags, ReadOnlyMemory<byte> daten, CancellationToken abbruch)
    {
        byte[]? paket = null;
        try
        {
            // The rented array may be longer than needed; only header plus payload is written.
            paket = ArrayPool<byte>.Shared.Rent(KopfLaenge + daten.Length);
            sitzung.Kopf(flags, paket, KopfLaenge + daten.Length);
            daten.Span.CopyTo(paket.AsSpan(KopfLaenge));

            try
            {
                await _strom.WriteAsync(paket.AsMemory(0, KopfLaenge + daten.Length), abbruch).ConfigureAwait(false);
                // Each packet is flushed on its own.
                await _strom.FlushAsync(abbruch).ConfigureAwait(false);
            }
            catch (Exception ausnahme)
            {
                // A failed write breaks the whole connection, then the error still reaches the
                // caller.
                Verwirf(ausnahme);
                throw;
            }
        }
        finally
        {
            if (paket != null)
                ArrayPool<byte>.Shared.Return(paket);
        }
    }

    /// <summary>Liest die SMP-Pakete vom Strom und verteilt sie nach Kennung auf die Sitzungen.</summary>
    private async Task PumpeAsync()
    {
        byte[] kopf = new byte[KopfLaenge];
        try
        {
            while (true)
            {
                // A short read at end of stream throws and ends the pump through the catch below.
                await _strom.ReadExactlyAsync(kopf, _ende.Token).ConfigureAwait(false);

                if (kopf[0] != Kennung)
                    throw Verletzung($"Kennung 0x{kopf[0]:X2} statt 0x53");

                byte flags = kopf[1];
                // Header layout: session id at offset 2, total length at 4, sequence at 8, window
                // at 12, all little-endian.
                ushort sid = BinaryPrimitives.ReadUInt16LittleEndian(kopf.AsSpan(2));
                uint laenge = BinaryPrimitives.ReadUInt32LittleEndian(kopf.AsSpan(4));
                uint folge = BinaryPrimitives.ReadUInt32LittleEndian(kopf.AsSpan(8));
                uint fenster = BinaryPrimitives.ReadUInt32LittleEndian(kopf.AsSpan(12));

                // Combined flags such as SYN|ACK are rejected.
                if (flags is not (FlagSyn or FlagAck or FlagFin or FlagData))
                    throw Verletzung($"Flags 0x{flags:X2} (genau eines von SYN, ACK, FIN, DATA ist erlaubt)");
                // Length includes the header: non-DATA packets must be exactly 16 bytes, while
                // DATA may be 16 up to 16 + `MaxNutzlast`, for example 16 to 4112 with a payload
                // cap of 4096.
                if (laenge < KopfLaenge || laenge > KopfLaenge + MaxNutzlast || flags != FlagData && laenge != KopfLaenge)
                    throw Verletzung($"Länge {laenge} bei Flags 0x{flags:X2}");
                if (flags == FlagSyn)
                    throw Verletzung("SYN vom Server");

                TdsSmpStrom? sitzung;
                lock (_sperre)
                {
                    _sitzungen.TryGetValue(sid, out sitzung);
                }
                if (sitzung == null)
                    throw Verletzung($"Paket für die unbekannte Sitzung {sid}");

                byte[]? nutz = null;
                int nutzLaenge = (int)laenge - KopfLaenge;
                try
                {
                    if (flags == FlagData)
                    {
                        // Sequence and window are checked before any payload bytes are read.
                        sitzung.PruefeDaten(folge, fenster);
                        // An empty payload uses the shared empty array, which must never go back
                        // to the pool.
                        nutz = nutzLaenge == 0
                            ? Array.Empty<byte>()
                            : ArrayPool<byte>.Shared.Rent(nutzLaenge);
                        await _strom.ReadExactlyAsync(nutz.AsMemory(0, nutzLaenge), _ende.Token).ConfigureAwait(false);
                    }

                    bool beendet = sitzung.Empfange(flags, folge, fenster, nutz, nutzLaenge);
                    // Once `Empfange` returns, the session owns the buffer, so clearing the local
                    // keeps `finally` from returning it; if `Empfange` throws, the buffer goes
                    // back to the pool.
                    nutz = null;
                    if (beendet)
                    {
                        lock (_sperre) _sitzungen.Remove(sid);
                    }
                }
                finally
                {
                    if (nutz != null && nutz.Length > 0)
                        ArrayPool<byte>.Shared.Return(nutz);
                }
            }
        }
        catch (Exception ausnahme)
        {
            // Every exit from the loop, including cancellation by `Dispose`, ends here.
            Verwirf(ausnahme);
        }
    }

    internal static TdsException Verletzung(string grund)
    {
        return new TdsException("Der Server hat das SMP-Protokoll von MARS verletzt (" + grund + "); die Verbindung wird abgerissen.");
    }

    /// <summary>Reißt die Verbindung ab: alle Sitzungen erfahren den Fehler, danach läuft der Abrissrückruf.</summary>
    internal void Verwirf(Exception fehler)
    {
        TdsSmpStrom[] betroffen;
        lock (_sperre)
        {
            // Only the first error is kept; later calls return at once.
            if (_fehler != null)
                return;

            _fehler = fehler;
            // Sessions are copied under the lock and notified outside it.
            betroffen = new TdsSmpStrom[_sitzungen.Count];
            _sitzungen.Values.CopyTo(betroffen, 0);
            _sitzungen.Clear();
        }

        foreach (var s in betroffen)
            s.Verloren(fehler);

        _beiAbriss?.Invoke();
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _entsorgt, 1) != 0)
            return;

        // Marking the connection broken first means the sessions see `ObjectDisposedException`,
        // and the pump's later cancellation error is ignored.
        Verwirf(new ObjectDisposedException(nameof(TdsSmp)));
        _ende.Cancel();
        _ende.Dispose();
    }
}
