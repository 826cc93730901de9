using System.Buffers;
using System.Buffers.Binary;

namespace Wellavik.Data.Tds.Protokoll;

/// <summary>
/// Eine MARS-Sitzung (SMP nach MS-SMP) als Strom: liest die DATA-Pakete, die <see cref="TdsSmp"/> ihr
/// zuteilt, und schreibt ihre Daten als DATA-Pakete innerhalb des Fensters, das der Server gewährt.
/// </summary>
internal sealed class TdsSmpStrom : Stream
{
    private readonly TdsSmp _smp;
    private readonly Lock _sperre = new();
    private readonly Queue<(byte[] Puffer, int Laenge)> _eingang = new();
    private byte[]? _aktuell;
    private int _stelle, _laenge;
    // Folgenummern: gesendet, vom Server empfangen, von der Anwendung gelesen, zuletzt quittiert.
    private uint _sendeFolge, _empfangen, _gelesen, _quittiert;
    // Die höchste Folgenummer, die der Server annimmt; bis zu seinem ersten Fenster gilt StartFenster.
    private uint _fensterFern = TdsSmp.StartFenster;
    private int _leer;
    private bool _lokalZu, _fernZu;
    private Exception? _fehler;
    // Weckt Leser und Schreiber, die auf Daten oder ein Fenster warten.
    private TaskCompletionSource _wecker = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public TdsSmpStrom(TdsSmp smp, ushort kennung)
    {
        _smp = smp;
        Kennung = kennung;
    }

    public ushort Kennung { get; }

    /// <summary>Ob nichts Ungelesenes wartet und die Sitzung offen ist.</summary>
    public bool Ruhig
    {
        get
        {
            lock (_sperre)
                return _aktuell == null && _eingang.Count == 0 && _fehler == null && !_lokalZu && !_fernZu;
        }
    }

    /// <summary>Schreibt den SMP-Kopf eines Pakets dieser Sitzung; DATA zählt die Folgenummer weiter.</summary>
    public void Kopf(byte flags, byte[] paket, int laenge)
    {
        lock (_sperre)
        {
            if (flags == TdsSmp.FlagData) _sendeFolge++;
            paket[0] = TdsSmp.Kennung;
            paket[1] = flags;
            BinaryPrimitives.WriteUInt16LittleEndian(paket.AsSpan(2), Kennung);
            BinaryPrimitives.WriteUInt32LittleEndian(paket.AsSpan(4), (uint)laenge);
            BinaryPrimitives.WriteUInt32LittleEndian(paket.AsSpan(8), _sendeFolge);
            // Jedes Paket nennt das Fenster neu, es quittiert damit das Gelesene.
            BinaryPrimitives.WriteUInt32LittleEndian(paket.AsSpan(12), _gelesen + TdsSmp.Fenster);
            _quittiert = _gelesen;
        }
    }

    /// <summary>Prüft Folgenummer und Fenster eines DATA-Pakets, bevor seine Nutzlast gelesen wird.</summary>
    public void PruefeDaten(uint folge, uint fenster)
    {
        lock (_sperre)
        {
            if (folge != _empfangen + 1)
                throw TdsSmp.Verletzung($"Folgenummer {folge} statt {_empfangen + 1} in Sitzung {Kennung}");
            if ((int)(folge - (_quittiert + TdsSmp.Fenster)) > 0)
                throw TdsSmp.Verletzung($"Folgenummer {folge} außerhalb des Fensters in Sitzung {Kennung}");
        }
    }

    /// <summary>Nimmt ein Paket des Servers an (den Puffer übernimmt die Sitzung); true, wenn FIN die Sitzung beendet.</summary>
    public bool Empfange(byte flags, uint folge, uint fenster, byte[]? nutz, int laenge)
    {
        lock (_sperre)
        {
            if (flags == TdsSmp.FlagData && laenge == 0 && ++_leer > TdsSmp.LeerDatenDeckel)
                throw TdsSmp.Verletzung($"mehr als {TdsSmp.LeerDatenDeckel} leere DATA-Pakete in Folge");
            if (flags is TdsSmp.FlagData or TdsSmp.FlagAck && (int)(fenster - _fensterFern) > 0)
                _fensterFern = fenster;
            if (flags == TdsSmp.FlagData)
            {
                _empfangen = folge;
                if (laenge == 0) _gelesen++; // ein leeres Paket ist sogleich gelesen
                else
                {
                    _leer = 0;
                    _eingang.Enqueue((nutz!, laenge));
                }
            }
            else if (flags == TdsSmp.FlagFin)
            {
                _fernZu = true;
            }
            Wecke();
            return flags == TdsSmp.FlagFin;
        }
    }

    /// <summary>Schließt die Sitzung von dieser Seite; true, wenn FIN zu senden ist, <paramref name="vergessen"/>, wenn sie aus der Liste kann.</summary>
    public bool SchliesseLokal(out bool vergessen)
    {
        lock (_sperre)
        {
            if (_lokalZu)
            {
                vergessen = false;
                return false;
            }
            _lokalZu = true;
            var senden = !_fernZu && _fehler == null;
            vergessen = !senden;
            Leere();
            Wecke();
            return senden;
        }
    }

    /// <summary>Wartet, bis das Fenster des Servers ein weiteres DATA-Paket zulässt.</summary>
    public async ValueTask WarteAufFensterAsync(CancellationToken abbruch)
    {
        while (true)
        {
            Task warten;
            lock (_sperre)
            {
                if (_fehler != null) throw new IOException("Die MARS-Verbindung ist abgerissen.", _fehler);
                if (_lokalZu || _fernZu) throw new IOException($"Die MARS-Sitzung {Kennung} ist geschlossen.");
                if ((int)(_fensterFern - _sendeFolge) > 0) return;
                warten = _wecker.Task;
            }
            await warten.WaitAsync(abbruch).ConfigureAwait(false);
        }
    }

    /// <summary>Die Verbindung ist abgerissen: Leser und Schreiber erfahren den Fehler.</summary>
    public void Verloren(Exception fehler)
    {
        lock (_sperre)
        {
            _fehler ??= fehler;
            Wecke();
        }
    }

    private void Wecke()
    {
        var alt = _wecker;
        _wecker = new(TaskCreationOptions.RunContinuationsAsynchronously);
        alt.TrySetResult();
    }

    private void Leere()
    {
        if (_aktuell is { Length: > 0 } a) ArrayPool<byte>.Shared.Return(a);
        _aktuell = null;
        while (_eingang.TryDequeue(out var p)) ArrayPool<byte>.Shared.Return(p.Puffer);
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        while (true)
        {
            Task warten;
            bool quittieren = false;
            lock (_sperre)
            {
                if (_aktuell == null && _eingang.TryDequeue(out var paket))
                {
                    (_aktuell, _laenge, _stelle) = (paket.Puffer, paket.Laenge, 0);
                    _gelesen++;
                    // Alle AckAbstand gelesenen Pakete geht ein ACK mit dem neuen Fenster hinaus.
                    quittieren = _gelesen - _quittiert >= TdsSmp.AckAbstand;
                }
                if (_aktuell != null)
                {
                    var n = Math.Min(buffer.Length, _laenge - _stelle);
                    _aktuell.AsSpan(_stelle, n).CopyTo(buffer.Span);
                    _stelle += n;
                    if (_stelle == _laenge)
                    {
                        ArrayPool<byte>.Shared.Return(_aktuell);
                        _aktuell = null;
                    }
                    if (!quittieren) return n;
                    warten = Task.FromResult(n);
                }
                else
                {
                    if (_fehler != null) throw new IOException("Die MARS-Verbindung ist abgerissen.", _fehler);
                    if (_fernZu || _lokalZu) return 0;
                    warten = _wecker.Task;
                }
            }
            if (quittieren)
            {
                await _smp.SendeAsync(this, TdsSmp.FlagAck, ReadOnlyMemory<byte>.Empty, cancellationToken).ConfigureAwait(false);
                return ((Task<int>)warten).Result;
            }
            await warten.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        for (var stelle = 0; stelle < buffer.Length; stelle += _smp.MaxNutzlast)
            await _smp.SendeAsync(this, TdsSmp.FlagData, buffer.Slice(stelle, Math.Min(_smp.MaxNutzlast, buffer.Length - stelle)), cancellationToken).ConfigureAwait(false);
    }

    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override void Flush() { }
    public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) _smp.Schliesse(this);
        base.Dispose(disposing);
    }
}
