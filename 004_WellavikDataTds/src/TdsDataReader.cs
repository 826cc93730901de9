using System.Collections;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using Wellavik.Data.Tds.Protokoll;

namespace Wellavik.Data.Tds;

/// <summary>
/// Der geöffnete Ergebnisstrom eines Befehls: je Ergebnismenge eine Spaltenbeschreibung
/// (COLMETADATA), je Zeile die Werte, bis die Antwort zu Ende ist.
/// </summary>
public sealed class TdsDataReader : DbDataReader, IDbColumnSchemaGenerator
{
    private readonly TdsConnection _verbindung;
    private readonly TdsKanal _kanal;
    private readonly TdsAntwort _antwort;
    private readonly CommandBehavior _verhalten;
    private readonly CancellationTokenSource _zeitwaechter;
    private readonly int _zeitlimit;
    private readonly CancellationToken _aufrufer;
    // Die Leitung und ihre Ausgabe beim Start: ein spätes Abreissen trifft nur diesen Anschluss.
    private readonly TdsLeitung _leitung;
    private readonly int _ausgabe;
    // Je nur ein Lesevorgang auf der Antwort; ein Abbruch liest nur, wenn sonst niemand liest.
    private readonly SemaphoreSlim _lesesperre = new(1, 1);
    private readonly Lock _sperre = new();

    private TdsSpalte[] _spalten = [];
    private bool _aufZeile;
    /// <summary>Die erste Zeile der Menge ist schon gelesen (für HasRows) und gilt beim nächsten Read.</summary>
    private bool _vorgemerkt;
    private bool _mengeZuEnde = true;
    private bool _hatZeilen;
    private bool _zuEnde;
    private bool _geschlossen;
    private bool _gesendet;
    private bool _attention;
    private Abbruchgrund _grund;
    private int _gemeldet;
    private long _betroffen = -1;
    private bool _sammeln;
    private readonly List<TdsError> _gesammelt = [];
    private Action<TdsAntwort>? _nachAntwort;
    private TdsBatchCommand[]? _stapelbefehle;
    private CancellationTokenRegistration _zeitmeldung;

    internal TdsDataReader(TdsConnection verbindung, TdsKanal kanal, CommandBehavior verhalten,
        CancellationTokenSource zeitwaechter, int zeitlimitSekunden, CancellationToken aufrufer)
    {
        _verbindung = verbindung;
        _kanal = kanal;
        _antwort = kanal.Antwort;
        _verhalten = verhalten;
        _zeitwaechter = zeitwaechter;
        _zeitlimit = zeitlimitSekunden;
        _aufrufer = aufrufer;
        _leitung = verbindung.Leitung;
        _ausgabe = _leitung.Ausgabe;
    }

    /// <summary>Ob die Anfrage die Satzklammer (FMTONLY, NO_BROWSETABLE) trägt.</summary>
    internal bool MitOptionen { get; set; }

    /// <summary>Läuft nach dem letzten Paket der Antwort (OUTPUT-Werte, Rückgabestatus, Zeilen je Befehl).</summary>
    internal Action<TdsAntwort>? NachAntwort { set => _nachAntwort = value; }

    /// <summary>Die Befehle des Stapels, in Reihenfolge: ein Fehler nennt den Befehl seines Abschnitts.</summary>
    internal TdsBatchCommand[] Stapelbefehle { set => _stapelbefehle = value; }

    /// <summary>Die Spaltenbeschreibung der aktuellen Menge.</summary>
    internal TdsSpalte[] Spalten => _spalten;

    /// <summary>Fehler des Servers werden gesammelt statt je Menge geworfen (<see cref="WirfGesammelte"/>).</summary>
    internal void Sammle() => _sammeln = true;

    /// <summary>Wirft die gesammelten Fehler, falls es welche gibt.</summary>
    internal void WirfGesammelte()
    {
        if (_gesammelt.Count > 0)
            throw Ausnahme([.. _gesammelt]);
    }

    /// <summary>Prüft vor dem Senden, ob die Anfrage schon abgebrochen wurde.</summary>
    internal void PruefeVorSenden()
    {
        lock (_sperre)
            if (_grund != Abbruchgrund.Keiner)
                throw TdsFehler.Abbruch(_grund, _zeitlimit, _aufrufer);
    }

    /// <summary>Die Anfrage ist gesendet: ab hier gilt das Zeitlimit (je Warten, <see cref="WeiterAsync"/>), und ein Abbruch geht als Attention hinaus.</summary>
    internal void AnfrageGesendet()
    {
        bool abbrechen;
        lock (_sperre)
        {
            _gesendet = true;
            abbrechen = _grund != Abbruchgrund.Keiner;
        }
        // Ein Abbruch zwischen PruefeVorSenden und hier hat noch keine Attention gesendet.
        if (abbrechen)
            _ = SendeAbbruchAsync();
        if (_zeitlimit > 0)
            _zeitmeldung = _zeitwaechter.Token.UnsafeRegister(static l => ((TdsDataReader)l!).Abbrechen(Abbruchgrund.Zeitlimit), this);
    }

    /// <summary>
    /// Ein Schritt der Antwort. Das Zeitlimit gilt je Warten auf den Server, nicht für die Zeit, die
    /// der Aufrufer zwischen den Zeilen braucht.
    /// </summary>
    private async ValueTask<TdsSchritt> WeiterAsync()
    {
        if (_zeitlimit > 0) _zeitwaechter.CancelAfter(TimeSpan.FromSeconds(_zeitlimit));
        try
        {
            return await _antwort.WeiterAsync(CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            if (_zeitlimit > 0) _zeitwaechter.CancelAfter(Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Bricht die Anfrage ab: sendet Attention und verwirft, wenn gerade niemand liest, die Antwort
    /// bis zur Bestätigung des Servers; sonst sieht der laufende Lesevorgang die Bestätigung.
    /// </summary>
    internal Task Abbrechen(Abbruchgrund grund)
    {
        lock (_sperre)
        {
            if (_zuEnde || _geschlossen || _grund != Abbruchgrund.Keiner)
                return Task.CompletedTask;
            _grund = grund;
            if (!_gesendet)
                return Task.CompletedTask;
        }
        return SendeAbbruchAsync();
    }

    private async Task SendeAbbruchAsync()
    {
        lock (_sperre)
        {
            if (_attention) return;
            _attention = true;
        }
        try
        {
            await _kanal.Leitung.SendeAttentionAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Ohne Attention ist die Antwort nicht mehr zu beenden: die Leitung ist verloren.
            _verbindung.Abreissen(_leitung, _ausgabe);
            return;
        }
        if (!await _lesesperre.WaitAsync(0).ConfigureAwait(false))
            return;
        try
        {
            if (!_zuEnde && !_geschlossen)
            {
                await _antwort.VerwerfeBisBestaetigungAsync().ConfigureAwait(false);
                Beende();
            }
        }
        catch (Exception)
        {
            _verbindung.Abreissen(_leitung, _ausgabe);
            _zuEnde = true;
        }
        finally
        {
            _lesesperre.Release();
        }
    }

    /// <summary>Liest bis zur ersten Ergebnismenge oder zum Ende der Antwort.</summary>
    internal async ValueTask ErsteMengeAsync(CancellationToken verbunden, CancellationToken aufrufer)
    {
        await _lesesperre.WaitAsync(aufrufer).ConfigureAwait(false);
        try
        {
            await NaechsteMengeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw Uebersetze(ex, "beim Lesen der Antwort");
        }
        finally
        {
            _lesesperre.Release();
        }
    }

    /// <summary>Verwirft den Rest der Antwort ohne die Fehler des Servers auszuwerten; die bleiben in der Antwort.</summary>
    internal async ValueTask VerwerfeRestAsync()
    {
        await _lesesperre.WaitAsync().ConfigureAwait(false);
        try
        {
            while (!_zuEnde)
            {
                if (await WeiterAsync().ConfigureAwait(false) == TdsSchritt.Ende)
                    await AmEndeAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            throw Uebersetze(ex, "beim Lesen der Antwort");
        }
        finally
        {
            _lesesperre.Release();
        }
    }

    /// <summary>Schließt den Leser, ohne die Antwort zu lesen (die Verbindung gibt die Leitung danach verloren).</summary>
    internal void SchliesseOhneLesen()
    {
        lock (_sperre)
        {
            if (_geschlossen) return;
            _geschlossen = true;
        }
        _zeitmeldung.Dispose();
        _zeitwaechter.Dispose();
        _verbindung.LeserBeendet(this);
    }

    // ---- Blättern ----------------------------------------------------------------------------

    /// <inheritdoc />
    public override bool Read() => ReadAsync(CancellationToken.None).GetAwaiter().GetResult();

    /// <inheritdoc />
    public override async Task<bool> ReadAsync(CancellationToken cancellationToken)
    {
        PruefeOffen();
        await _lesesperre.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            PruefeAbbruch();
            _aufZeile = false;
            if (_vorgemerkt)
            {
                _vorgemerkt = false;
                return _aufZeile = true;
            }
            while (!_mengeZuEnde)
            {
                switch (await SchrittAsync().ConfigureAwait(false))
                {
                    case TdsSchritt.Zeile:
                        _hatZeilen = true;
                        return _aufZeile = true;
                    default:
                        // Auch eine neue Menge ohne DONE davor beendet die aktuelle.
                        _mengeZuEnde = true;
                        break;
                }
            }
            return false;
        }
        catch (Exception ex)
        {
            throw Uebersetze(ex, "beim Lesen einer Zeile");
        }
        finally
        {
            _lesesperre.Release();
        }
    }

    /// <inheritdoc />
    public override bool NextResult() => NextResultAsync(CancellationToken.None).GetAwaiter().GetResult();

    /// <inheritdoc />
    public override async Task<bool> NextResultAsync(CancellationToken cancellationToken)
    {
        PruefeOffen();
        await _lesesperre.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            PruefeAbbruch();
            _aufZeile = false;
            _vorgemerkt = false;
            // Die Zeilen der aktuellen Menge werden übergangen.
            while (!_mengeZuEnde)
            {
                if (await SchrittAsync().ConfigureAwait(false) != TdsSchritt.Zeile) _mengeZuEnde = true;
            }
            return await NaechsteMengeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw Uebersetze(ex, "beim Lesen der nächsten Ergebnismenge");
        }
        finally
        {
            _lesesperre.Release();
        }
    }

    // Die Spalten der nächsten Menge, deren COLMETADATA schon gelesen ist.
    private TdsSpalte[]? _naechste;

    /// <summary>Liest bis zur nächsten COLMETADATA und merkt deren erste Zeile vor (HasRows).</summary>
    private async ValueTask<bool> NaechsteMengeAsync()
    {
        _hatZeilen = false;
        while (_naechste == null)
        {
            if (_zuEnde)
            {
                _spalten = [];
                return false;
            }
            await SchrittAsync().ConfigureAwait(false);
        }
        _spalten = _naechste;
        _naechste = null;
        _mengeZuEnde = false;
        if (await SchrittAsync().ConfigureAwait(false) == TdsSchritt.Zeile)
            _vorgemerkt = _hatZeilen = true;
        else
            _mengeZuEnde = true;
        return true;
    }

    /// <summary>Ein Schritt der Antwort; wertet an jedem DONE die neuen Fehler aus und am Ende die Antwort, und merkt neue Spalten vor.</summary>
    private async ValueTask<TdsSchritt> SchrittAsync()
    {
        if (_zuEnde) return TdsSchritt.Ende;
        var schritt = await WeiterAsync().ConfigureAwait(false);
        if (schritt == TdsSchritt.Ende)
            await AmEndeAsync().ConfigureAwait(false);
        if (_antwort.Bestaetigt && _grund != Abbruchgrund.Keiner)
        {
            // Die Bestätigung der Attention beendet die Antwort; der Abbruch wird gemeldet.
            if (!_zuEnde)
            {
                await _antwort.VerwerfeRestAsync(CancellationToken.None).ConfigureAwait(false);
                Beende();
            }
            throw TdsFehler.Abbruch(_grund, _zeitlimit, _aufrufer);
        }
        if (schritt is TdsSchritt.Abschluss or TdsSchritt.Ende)
            MeldeFehler();
        else if (schritt == TdsSchritt.Spalten)
            _naechste = _antwort.Spalten;
        return schritt;
    }

    /// <summary>Am Ende der Antwort: auf eine ausstehende Bestätigung warten, dann abschließen.</summary>
    private async ValueTask AmEndeAsync()
    {
        // Kam die Attention erst nach dem Ende der Antwort an, folgt ihre Bestätigung als eigene Antwort.
        if (_attention && !_antwort.Bestaetigt)
            await _antwort.VerwerfeBisBestaetigungAsync().ConfigureAwait(false);
        Beende();
    }

    /// <summary>Die Antwort ist ganz gelesen: Zeitlimit aus, Abschnitte übernehmen, Kanal frei.</summary>
    private void Beende()
    {
        lock (_sperre)
        {
            if (_zuEnde) return;
            _zuEnde = true;
        }
        _mengeZuEnde = true;
        _zeitmeldung.Dispose();
        _betroffen = _antwort.ZeilenBetroffen;
        _kanal.BeendeAnfrage();
        if (_grund == Abbruchgrund.Keiner)
        {
            // Die Satzklammer hat FMTONLY/NO_BROWSETABLE am Ende selbst zurückgestellt.
            if (MitOptionen) _verbindung.Sitzung.OptionenSauberBeendet();
            _nachAntwort?.Invoke(_antwort);
        }
    }

    /// <summary>Wirft die seit dem letzten DONE gekommenen Fehler oder sammelt sie.</summary>
    private void MeldeFehler()
    {
        var fehler = _antwort.Fehler;
        if (fehler.Count <= _gemeldet) return;
        var neu = fehler.GetRange(_gemeldet, fehler.Count - _gemeldet).ToArray();
        _gemeldet = fehler.Count;
        // Ab Klasse 20 ist die Verbindung verloren.
        if (Array.Exists(neu, f => f.Class >= 20))
        {
            _zuEnde = true;
            _verbindung.Abreissen(_leitung, _ausgabe);
            throw Ausnahme([.. _gesammelt, .. neu]);
        }
        if (_sammeln) _gesammelt.AddRange(neu);
        else throw Ausnahme(neu);
    }

    /// <summary>Die Ausnahme zu Fehlern des Servers; im Stapel mit dem Befehl des ersten Fehlers.</summary>
    private TdsException Ausnahme(TdsError[] fehler)
    {
        var ausnahme = new TdsException(fehler);
        if (_stapelbefehle is { } befehle && fehler[0].Abschnitt is var i && i >= 0 && i < befehle.Length)
            ausnahme.SetzeBatchCommand(befehle[i]);
        return ausnahme;
    }

    private void PruefeAbbruch()
    {
        // Hat ein Abbruch die Antwort schon verworfen, meldet der nächste Lesevorgang ihn.
        if (_zuEnde && _grund != Abbruchgrund.Keiner)
            throw TdsFehler.Abbruch(_grund, _zeitlimit, _aufrufer);
    }

    /// <summary>Übersetzt Leitungsfehler; eine gestörte Leitung wird abgerissen.</summary>
    private Exception Uebersetze(Exception ex, string wo)
    {
        if (ex is TdsException or OperationCanceledException or InvalidOperationException)
            return ex;
        _zuEnde = true;
        _verbindung.Abreissen(_leitung, _ausgabe);
        return TdsFehler.Uebersetze(ex, _aufrufer.IsCancellationRequested, wo);
    }

    // ---- Schließen ---------------------------------------------------------------------------

    /// <inheritdoc />
    public override void Close() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    /// <inheritdoc />
    public override Task CloseAsync() => DisposeAsync().AsTask();

    /// <inheritdoc />
    public override async ValueTask DisposeAsync()
    {
        lock (_sperre)
        {
            if (_geschlossen) return;
        }
        try
        {
            // Der Rest der Antwort wird gelesen, damit die Leitung für den nächsten Befehl frei ist;
            // seine Fehler bleiben ungemeldet.
            if (_gesendet && !_zuEnde)
            {
                try
                {
                    await VerwerfeRestAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    _zuEnde = true;
                    _verbindung.Abreissen(_leitung, _ausgabe);
                }
            }
        }
        finally
        {
            lock (_sperre) _geschlossen = true;
            _zeitmeldung.Dispose();
            _zeitwaechter.Dispose();
            _verbindung.LeserBeendet(this);
            // Unter MARS geht der Kanal zurück; ist der Hauptkanal nicht ruhig, taugt der Anschluss nicht mehr.
            if (_verbindung.Mars && !_kanal.Eigner.GibKanal(_kanal))
                _verbindung.Abreissen(_leitung, _ausgabe);
            if ((_verhalten & CommandBehavior.CloseConnection) != 0)
                _verbindung.Close();
        }
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        if (disposing) Close();
        base.Dispose(disposing);
    }

    // ---- Beschreibung ------------------------------------------------------------------------

    /// <inheritdoc />
    public override int FieldCount => _spalten.Length;

    /// <inheritdoc />
    public override bool HasRows => _hatZeilen;

    /// <inheritdoc />
    public override bool IsClosed => _geschlossen;

    /// <inheritdoc />
    public override int RecordsAffected
    {
        get
        {
            var zeilen = _zuEnde ? _betroffen : _antwort.ZeilenBetroffen;
            return zeilen < 0 ? -1 : (int)Math.Min(int.MaxValue, zeilen);
        }
    }

    /// <inheritdoc />
    public override int Depth => 0;

    /// <inheritdoc />
    public override object this[int ordinal] => GetValue(ordinal);

    /// <inheritdoc />
    public override object this[string name] => GetValue(GetOrdinal(name));

    /// <inheritdoc />
    public override string GetName(int ordinal) => Spalte(ordinal).Name;

    /// <inheritdoc />
    public override string GetDataTypeName(int ordinal) => Spalte(ordinal).Typname;

    /// <inheritdoc />
    [return: DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.PublicProperties)]
    public override Type GetFieldType(int ordinal) => Spalte(ordinal).ClrTyp;

    /// <summary>Per Name: genau, dann ohne Rücksicht auf Groß/Klein; die erste passende Spalte gewinnt.</summary>
    public override int GetOrdinal(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        for (var i = 0; i < _spalten.Length; i++)
            if (string.Equals(_spalten[i].Name, name, StringComparison.Ordinal)) return i;
        for (var i = 0; i < _spalten.Length; i++)
            if (string.Equals(_spalten[i].Name, name, StringComparison.OrdinalIgnoreCase)) return i;
        throw new IndexOutOfRangeException($"Die Spalte „{name}“ gibt es nicht.");
    }

    /// <inheritdoc />
    public override DataTable? GetSchemaTable()
    {
        PruefeOffen();
        return _spalten.Length == 0 ? null : TdsSpaltenschema.Tabelle(_spalten, (_verhalten & CommandBehavior.KeyInfo) != 0);
    }

    /// <summary>Dieselbe Beschreibung als <see cref="DbColumn"/>-Liste.</summary>
    public ReadOnlyCollection<DbColumn> GetColumnSchema()
    {
        PruefeOffen();
        return TdsSpaltenschema.Spalten(_spalten, (_verhalten & CommandBehavior.KeyInfo) != 0);
    }

    /// <inheritdoc />
    public override IEnumerator GetEnumerator() => new DbEnumerator(this);

    // ---- Werte -------------------------------------------------------------------------------

    /// <inheritdoc />
    public override bool IsDBNull(int ordinal)
    {
        PruefeZeile(ordinal);
        return _antwort.IstNull(ordinal);
    }

    /// <inheritdoc />
    public override object GetValue(int ordinal)
        => IsDBNull(ordinal) ? DBNull.Value : TdsTypen.Wert(_spalten[ordinal], _antwort.Wert(ordinal));

    /// <inheritdoc />
    public override int GetValues(object[] values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var anzahl = Math.Min(values.Length, _spalten.Length);
        for (var i = 0; i < anzahl; i++) values[i] = GetValue(i);
        return anzahl;
    }

    /// <inheritdoc />
    public override bool GetBoolean(int ordinal) => Art(ordinal) == TdsArt.Bit ? TdsTypen.Bit(Roh(ordinal)) : (bool)GetValue(ordinal);

    /// <inheritdoc />
    public override byte GetByte(int ordinal) => Art(ordinal) == TdsArt.TinyInt ? TdsTypen.TinyInt(Roh(ordinal)) : (byte)GetValue(ordinal);

    /// <inheritdoc />
    public override short GetInt16(int ordinal) => Art(ordinal) == TdsArt.SmallInt ? TdsTypen.Int16(Roh(ordinal)) : (short)GetValue(ordinal);

    /// <inheritdoc />
    public override int GetInt32(int ordinal) => Art(ordinal) == TdsArt.Int ? TdsTypen.Int32(Roh(ordinal)) : (int)GetValue(ordinal);

    /// <inheritdoc />
    public override long GetInt64(int ordinal) => Art(ordinal) == TdsArt.BigInt ? TdsTypen.Int64(Roh(ordinal)) : (long)GetValue(ordinal);

    /// <inheritdoc />
    public override float GetFloat(int ordinal) => Art(ordinal) == TdsArt.Real ? TdsTypen.Real(Roh(ordinal)) : (float)GetValue(ordinal);

    /// <inheritdoc />
    public override double GetDouble(int ordinal) => Art(ordinal) == TdsArt.Float ? TdsTypen.Float(Roh(ordinal)) : (double)GetValue(ordinal);

    /// <inheritdoc />
    public override decimal GetDecimal(int ordinal) => Art(ordinal) switch
    {
        TdsArt.Money or TdsArt.SmallMoney => TdsTypen.Geld(Roh(ordinal)),
        TdsArt.Decimal or TdsArt.Numeric => TdsTypen.Dezimal(_spalten[ordinal], Roh(ordinal)).Value,
        _ => (decimal)GetValue(ordinal),
    };

    /// <inheritdoc />
    public override DateTime GetDateTime(int ordinal)
        => Art(ordinal) is TdsArt.DateTime or TdsArt.SmallDateTime or TdsArt.Date or TdsArt.DateTime2
            ? TdsTypen.Zeitpunkt(_spalten[ordinal], Roh(ordinal)) : (DateTime)GetValue(ordinal);

    /// <summary>Die Uhrzeit einer <c>time</c>-Spalte.</summary>
    public TimeSpan GetTimeSpan(int ordinal)
        => Art(ordinal) == TdsArt.Time ? TdsTypen.Uhrzeit(_spalten[ordinal], Roh(ordinal)) : (TimeSpan)GetValue(ordinal);

    /// <summary>Der Zeitpunkt einer <c>datetimeoffset</c>-Spalte.</summary>
    public DateTimeOffset GetDateTimeOffset(int ordinal)
        => Art(ordinal) == TdsArt.DateTimeOffset ? TdsTypen.MitVersatz(_spalten[ordinal], Roh(ordinal)) : (DateTimeOffset)GetValue(ordinal);

    /// <inheritdoc />
    public override Guid GetGuid(int ordinal) => Art(ordinal) == TdsArt.UniqueIdentifier ? TdsTypen.Eindeutig(Roh(ordinal)) : (Guid)GetValue(ordinal);

    /// <inheritdoc />
    public override string GetString(int ordinal)
        => Art(ordinal) is TdsArt.Char or TdsArt.VarChar or TdsArt.Text or TdsArt.NChar or TdsArt.NVarChar or TdsArt.NText or TdsArt.Xml
            ? TdsTypen.Zeichen(_spalten[ordinal], Roh(ordinal)) : (string)GetValue(ordinal);

    /// <inheritdoc />
    public override char GetChar(int ordinal)
        => GetString(ordinal) is { Length: > 0 } text ? text[0] : throw new InvalidCastException("Der Wert ist leer.");

    /// <inheritdoc />
    public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length)
    {
        if (GetValue(ordinal) is not byte[] wert) throw new InvalidCastException($"Die Spalte {ordinal} ({_spalten[ordinal].Name}) ist nicht binär.");
        if (buffer is null) return wert.Length;
        if (dataOffset >= wert.Length) return 0;
        var anzahl = (int)Math.Min(length, wert.Length - dataOffset);
        wert.AsSpan((int)dataOffset, anzahl).CopyTo(buffer.AsSpan(bufferOffset));
        return anzahl;
    }

    /// <inheritdoc />
    public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length)
    {
        var text = GetString(ordinal);
        if (buffer is null) return text.Length;
        if (dataOffset >= text.Length) return 0;
        var anzahl = (int)Math.Min(length, text.Length - dataOffset);
        text.AsSpan((int)dataOffset, anzahl).CopyTo(buffer.AsSpan(bufferOffset));
        return anzahl;
    }

    /// <inheritdoc />
    public override T GetFieldValue<T>(int ordinal)
    {
        if (typeof(T) == typeof(object)) return (T)GetValue(ordinal);
        if (IsDBNull(ordinal))
        {
            if (default(T) is not null)
                throw new InvalidCastException($"Die Spalte {ordinal} ({_spalten[ordinal].Name}) ist NULL.");
            return default!;
        }
        return (T)GetValue(ordinal);
    }

    // ---- Hilfen ------------------------------------------------------------------------------

    private TdsSpalte Spalte(int ordinal)
    {
        PruefeOffen();
        if ((uint)ordinal >= (uint)_spalten.Length)
            throw new IndexOutOfRangeException($"Die Spalte {ordinal} gibt es nicht; die Menge hat {_spalten.Length}.");
        return _spalten[ordinal];
    }

    private TdsArt Art(int ordinal)
    {
        PruefeZeile(ordinal);
        return _spalten[ordinal].Art;
    }

    /// <summary>Die Bytes des Wertes; NULL wirft.</summary>
    private ReadOnlySpan<byte> Roh(int ordinal)
    {
        if (IsDBNull(ordinal))
            throw new InvalidCastException($"Die Spalte {ordinal} ({_spalten[ordinal].Name}) ist NULL.");
        return _antwort.Wert(ordinal);
    }

    private void PruefeZeile(int ordinal)
    {
        Spalte(ordinal);
        if (!_aufZeile)
            throw new InvalidOperationException("Der Leser steht auf keiner Zeile; zuerst Read aufrufen.");
    }

    private void PruefeOffen()
    {
        if (_geschlossen)
            throw new InvalidOperationException("Der Leser ist geschlossen.");
    }
}
