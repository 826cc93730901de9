/*
 * Opens a PostgreSQL connection, either by taking a connected handle from a pool chosen by the
 * connection string and an extra key or by connecting directly, and runs queries over it one at a
 * time. Each query passes the same gate: the connection must be open with no reader left, any
 * reply still owed by an earlier cancelled query is awaited, and Bereit creates a fresh run and
 * response. The reader is then held in _leser until it calls LeserFertig, and BeendeLauf clears
 * the run. Failures go to Scheitern, which either keeps the connection or tears it down through
 * Abreissen. Close returns the handle to the pool only when no reader, run or owed reply remains,
 * and rolls back an open transaction first.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Wellavik.Data.Gemeinsam;
using Wellavik.Data.PostgreSql.Protokoll;

namespace Wellavik.Data.PostgreSql;

public sealed class PgConnection : DbConnection
{
    /// <summary>
    /// Connection string without its password. OpenAsync sets it only after a successful open, and
    /// the ConnectionString getter prefers it over _zeichenfolge.
    /// </summary>
    private string _ohneKennwort;
    private ConnectionState _zustand = ConnectionState.Closed;
    private PgLeitung _leitung;
    private PgSitzung _sitzung;
    private PgAnschluss _anschluss;
    private PgPool _pool;
    /// <summary>
    /// The pool key is built from the connection string together with _poolZusatz and cached in
    /// _poolSchluessel. Any change to either input resets the cache to null, so the key is built
    /// again on the next use.
    /// </summary>
    private string _poolZusatz;
    private string _poolSchluessel;
    private PgDataSource _quelle;
    private PgDataReader _leser;
    /// <summary>
    /// The run of the query now in progress, or null. It is volatile so that BrichAb, which reads
    /// it without a lock, sees the current run.
    /// </summary>
    private volatile PgAbbruch _lauf;
    private PgTransaction _transaktion;
    private string _zeichenfolge = string.Empty;
    private PgConnectionStringBuilder _einstellungen = new PgConnectionStringBuilder();
    private PgVorbereitungen _vorbereitungen = new PgVorbereitungen();
    /// <summary>
    /// Reply task of a run that ended before its reply was fully read. The next query awaits it in
    /// WarteAufAbbruchAsync, and Close counts an unfinished one as not clean.
    /// </summary>
    private Task _letzteAnfrage = Task.CompletedTask;

    internal TimeProvider Zeit { get; set; } = TimeProvider.System;
    /// <summary>
    /// Cap on a single message, 256 × 1024 × 1024 = 268,435,456 bytes. It is passed to the pool or
    /// to the direct connect and set on the line after opening.
    /// </summary>
    internal int Nachrichtendeckel { get; set; } = 256 * 1024 * 1024;
    /// <summary>
    /// Handed unchanged to each PgAbbruch created in Bereit.
    /// </summary>
    internal int Abbruchfrist { get; set; } = 5;

    public PgConnection()
    {
    }

    public PgConnection(string connectionString)
    {
        ConnectionString = connectionString;
    }

    [AllowNull]
    public override string ConnectionString
    {
        // Once the connection has been opened, the password-free form is returned instead of the
        // string that was set.
        get => _ohneKennwort ?? _zeichenfolge;
        set
        {
            // The settings, the pool key and the password-free copy all change together, so any
            // change is refused unless the connection is fully closed.
            if (_zustand != ConnectionState.Closed)
            {
                throw new InvalidOperationException(
                    "Die Verbindungszeichenfolge lässt sich nur bei geschlossener Verbindung ändern.");
            }

            // The builder parses the value first. If parsing throws, the old string and settings
            // stay in place.
            _einstellungen = new PgConnectionStringBuilder(value);
            _zeichenfolge = value ?? string.Empty;
            _ohneKennwort = null;
            _poolSchluessel = null;
        }
    }

    public override string Database
    {
        get
        {
            var db = _einstellungen.Database;
            // An empty or null database falls back to the user name. For example, Database "" with
            // Username "app" gives "app".
            return db is { Length: > 0 } ? db : _einstellungen.Username;
        }
    }

    public override string DataSource => $"tcp://{_einstellungen.Host}:{_einstellungen.Port}";

    /// <summary>
    /// Throws when the connection is closed, and also when the session reports no version.
    /// </summary>
    public override string ServerVersion => Sitzung.ServerVersion
                                            ?? throw new InvalidOperationException(
                                                "Die Verbindung ist nicht geöffnet.");

    /// <summary>
    /// Reports 0 while no session is attached.
    /// </summary>
    public int ProcessID => _sitzung?.ProzessId ?? 0;

    public bool IsWellavikSql => _sitzung?.IstWellavikSql == true;

    public override ConnectionState State => _zustand;

    public event EventHandler<PgNoticeEventArgs> Notice;

    internal PgSitzung Sitzung => _sitzung
                                  ?? throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");

    internal PgLeitung Leitung => _leitung
                                  ?? throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");

    internal PgConnectionStringBuilder Einstellungen => _einstellungen;

    internal Func<int, byte[], CancellationToken, ValueTask> Abbruchweg { get; set; }

    // ---------- Aufbau und Abbau ----------

    public override void Open() => OpenAsync(CancellationToken.None).GetAwaiter().GetResult();

    public override async Task OpenAsync(CancellationToken cancellationToken)
    {
        // Only a fully closed connection may open. A connection still in Connecting also fails
        // here.
        if (_zustand != ConnectionState.Closed)
        {
            throw new InvalidOperationException("Die Verbindung ist bereits geöffnet.");
        }

        // The settings are captured once, so the error message in the catch names the host and
        // port that were actually tried.
        var einstellungen = _einstellungen;
        einstellungen.PruefeGesamt();
        _quelle?.PruefeOffen();

        _zustand = ConnectionState.Connecting;
        try
        {
            PgPool pool = null;
            PgAnschluss anschluss;
            if (einstellungen.Pooling)
            {
                // Pool waits are bounded by the caller's token and, if Timeout is positive, by
                // that many seconds. For example, Timeout 15 cancels the wait after 15 s, and 0 or
                // less adds no limit.
                using var frist = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                if (einstellungen.Timeout > 0)
                {
                    frist.CancelAfter(TimeSpan.FromSeconds(einstellungen.Timeout));
                }

                // The key is computed once and cached for later opens and for ClearPool.
                var schluessel = _poolSchluessel ??= PgPool.Schluessel(_zeichenfolge, _poolZusatz);
                // NimmAsync may return null. Each pass asks PgPool.Fuer again for the key's pool
                // and tries once more.
                do
                {
                    pool = PgPool.Fuer(schluessel, _zeichenfolge, Zeit);
                    anschluss = await pool.NimmAsync(Zeit, Melde, Nachrichtendeckel, frist.Token, cancellationToken)
                        .ConfigureAwait(false);
                } while (anschluss == null);
            }
            else
            {
                // Without pooling, a fresh connection is made with only the caller's token.
                anschluss = await PgAnschluss.VerbindeAsync(
                    einstellungen, Zeit, Melde, Nachrichtendeckel, 0, cancellationToken).ConfigureAwait(false);
            }

            // The cap is set here for direct and pooled handles alike, so a pooled handle carries
            // this connection's value.
            anschluss.Leitung.Nachrichtendeckel = Nachrichtendeckel;
            _anschluss = anschluss;
            _pool = pool;
            _leitung = anschluss.Leitung;
            _sitzung = anschluss.Sitzung;
            _vorbereitungen = anschluss.Vorbereitungen;
            _letzteAnfrage = Task.CompletedTask;
            _zustand = ConnectionState.Open;
            // Set last, so it is only taken over once every earlier step has succeeded.
            _ohneKennwort = PgConnectionStringBuilder.OhneKennwort(_zeichenfolge);
        }
        catch (Exception fehler)
        {
            // Undo the partial assignment so the connection is cleanly Closed. The error is
            // translated with whether the caller cancelled, where it happened and the timeout.
            _leitung = null;
            _sitzung = null;
            _anschluss = null;
            _pool = null;
            _zustand = ConnectionState.Closed;
            throw PgFehler.Uebersetze(
                fehler,
                cancellationToken.IsCancellationRequested,
                $"beim Anmelden an {einstellungen.Host}:{einstellungen.Port}",
                einstellungen.Timeout);
        }

        // Raised outside the try, only after the state has reached Open.
        OnStateChange(new StateChangeEventArgs(ConnectionState.Closed, ConnectionState.Open));
    }

    public override void Close()
    {
        // Frei und ohne offene Transaktion geht die Verbindung zurück in den Pool.
        if (_anschluss == null)
        {
            return;
        }

        // The handle counts as clean only if no reader is open, no run is active and any owed
        // reply has arrived. Otherwise the pool is told it is not intact.
        var rein = _leser == null && _lauf == null && _letzteAnfrage.IsCompleted;
        // The rollback matters only for pooled handles. Without a pool, GibAb disposes the handle
        // anyway.
        if (rein && _pool != null)
        {
            var sitzung = _sitzung;
            // Steht die Sitzung noch in einer Transaktion, wird vor der Rückgabe zurückgerollt.
            if (sitzung is { IstWellavikSql: false, Transaktionszustand: not 'I' })
            {
                rein = RollbackVorDerRueckgabe();
            }
        }

        // If the rollback tore the connection down, _anschluss is null and GibAb returns at once.
        GibAb(rein, verloren: false);
    }

    /// <summary>
    /// Schickt <c>ROLLBACK</c> ab. Scheitert es, wird der Anschluss verworfen.
    /// </summary>
    private bool RollbackVorDerRueckgabe()
    {
        try
        {
            // Runs as an ordinary command. A failure there can pass through Scheitern and tear the
            // connection down, so success also requires that the handle is still attached and the
            // session is back in state I.
            new PgCommand("ROLLBACK", this).ExecuteNonQuery();
            return _anschluss != null && _sitzung?.Transaktionszustand == 'I';
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Wie <see cref="RollbackVorDerRueckgabe"/>, asynchron.</summary>
    private async Task<bool> RollbackVorDerRueckgabeAsync()
    {
        try
        {
            await new PgCommand("ROLLBACK", this).ExecuteNonQueryAsync().ConfigureAwait(false);
            return _anschluss != null && _sitzung?.Transaktionszustand == 'I';
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Gibt den Anschluss ab: zurück in den Pool oder, ohne Pool, verworfen.</summary>
    private void GibAb(bool heil, bool verloren)
    {
        // Fields are cleared before the handle is disposed or returned. The connection thus looks
        // closed even if Gib or Dispose throws, and the finally block still sets Closed.
        var anschluss = _anschluss;
        var pool = _pool;
        if (anschluss == null)
        {
            return;
        }

        // Die Verbindung ist nach aussen sofort geschlossen.
        _anschluss = null;
        _pool = null;
        _leitung = null;
        _sitzung = null;
        _leser = null;
        // By now _sitzung is null, so the transaction check inside BeendeLauf does not fire.
        // BeendeTransaktion right after ends any remaining transaction unconditionally.
        BeendeLauf();
        BeendeTransaktion();
        try
        {
            // Or-assignment keeps a loss already recorded on the handle.
            anschluss.Verloren |= verloren;
            if (pool == null)
            {
                anschluss.Dispose();
            }
            else
            {
                // The pool gets "intact" only when the caller judged it clean and it was not lost.
                pool.Gib(anschluss, heil && !verloren);
            }
        }
        finally
        {
            _zustand = ConnectionState.Closed;
        }

        // Raised only if returning the handle did not throw.
        OnStateChange(new StateChangeEventArgs(ConnectionState.Open, ConnectionState.Closed));
    }

    public static void ClearPool(PgConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // The key is built and cached here even for a connection that was never opened.
        Pool<PgAnschluss>.LeereGruppe(connection._poolSchluessel
                                      ?? (connection._poolSchluessel = PgPool.Schluessel(
                                          connection._zeichenfolge, connection._poolZusatz)));
    }

    public static void ClearAllPools() => Pool<PgAnschluss>.LeereAlle();

    internal string PoolZusatz
    {
        get => _poolZusatz;
        set
        {
            // A new extra key changes the pool key, so the cached key is dropped.
            _poolZusatz = value;
            _poolSchluessel = null;
        }
    }

    internal PgDataSource Quelle
    {
        get => _quelle;
        set => _quelle = value;
    }

    internal bool EinfacheAbfragen { get; set; }

    internal PgAnschluss Anschluss => _anschluss
                                      ?? throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");

    /// <inheritdoc />
    public override async Task CloseAsync()
    {
        if (_anschluss == null)
        {
            return;
        }

        // Same decision as in Close, but the rollback is awaited.
        var rein = _leser == null && _lauf == null && _letzteAnfrage.IsCompleted;
        if (rein && _pool != null)
        {
            var sitzung = _sitzung;
            // Steht die Sitzung noch in einer Transaktion, wird vor der Rückgabe zurückgerollt.
            if (sitzung is { IstWellavikSql: false, Transaktionszustand: not 'I' })
            {
                rein = await RollbackVorDerRueckgabeAsync().ConfigureAwait(false);
            }
        }

        GibAb(rein, verloren: false);
    }

    /// <inheritdoc />
    public override async ValueTask DisposeAsync()
    {
        // Closing first lets a pooled handle go back to the pool before the base class disposes.
        await CloseAsync().ConfigureAwait(false);
        await base.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>Eine Verbindung auf derselben Adresse, aber einer anderen Datenbank.</summary>
    internal PgConnection MitDatenbank(string datenbank)
    {
        ArgumentException.ThrowIfNullOrEmpty(datenbank);
        // Built from _zeichenfolge, the full string including the password. The result is a new
        // connection that has not been opened.
        var einstellungen = new PgConnectionStringBuilder(_zeichenfolge) { Database = datenbank };
        return new PgConnection(einstellungen.ConnectionString);
    }

    public override void ChangeDatabase(string databaseName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databaseName);
        if (_zustand != ConnectionState.Open)
        {
            throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");
        }

        // The full string is taken before Close. Afterwards the ConnectionString getter would give
        // the password-free form, which may not be enough to log in again.
        var ziel = _zeichenfolge;
        // Close may roll back an open transaction. If Open below fails, the connection stays
        // closed with the new string.
        Close();
        var einstellungen = new PgConnectionStringBuilder(ziel) { Database = databaseName };
        ConnectionString = einstellungen.ConnectionString;
        Open();
    }

    public PgTransaction BeginTransaction()
        => BeginTransaction(IsolationLevel.Unspecified);

    public PgTransaction BeginTransaction(IsolationLevel isolationLevel)
        => BeginTransactionAsync(isolationLevel, CancellationToken.None).AsTask().GetAwaiter().GetResult();

    public ValueTask<PgTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default)
        => BeginTransactionAsync(IsolationLevel.Unspecified, cancellationToken);

    public async ValueTask<PgTransaction> BeginTransactionAsync(
        IsolationLevel isolationLevel, CancellationToken cancellationToken = default)
    {
        var beginn = PgTransaction.Beginn(isolationLevel);

        if (_zustand != ConnectionState.Open || _sitzung == null)
        {
            throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");
        }

        if (_transaktion != null || _sitzung.Transaktionszustand != 'I')
        {
            throw new InvalidOperationException(
                "Auf der Verbindung läuft schon eine Transaktion; PostgreSQL schachtelt keine "
                + "(dafür gibt es Sicherungspunkte, PgTransaction.Save).");
        }

        // The transaction is recorded only after BEGIN succeeds, so a failed BEGIN leaves
        // _transaktion null.
        await new PgCommand(beginn, this).ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        var transaktion = new PgTransaction(this, isolationLevel);
        _transaktion = transaktion;
        return transaktion;
    }

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        => BeginTransaction(isolationLevel);

    protected override async ValueTask<DbTransaction> BeginDbTransactionAsync(
        IsolationLevel isolationLevel, CancellationToken cancellationToken)
        => await BeginTransactionAsync(isolationLevel, cancellationToken).ConfigureAwait(false);

    internal void TransaktionFertig(PgTransaction transaktion)
    {
        // A reference check, so a finished old transaction cannot clear the newer one now
        // attached.
        if (ReferenceEquals(_transaktion, transaktion))
        {
            _transaktion = null;
        }
    }

    /// <summary>
    /// Beendet die Transaktion, die noch an der Verbindung hängt, ohne dass sie sich selbst
    /// zurückgemeldet hat.
    /// </summary>
    private void BeendeTransaktion()
    {
        var transaktion = _transaktion;
        // The field is cleared before Beende runs, so any call back into the connection sees no
        // transaction.
        _transaktion = null;
        transaktion?.Beende();
    }

    /// <summary>
    /// Bricht den Lauf ab, den der angegebene Besitzer gerade leitet. Die Methode wartet nicht.
    /// Stimmt der Besitzer nicht, geschieht nichts.
    /// </summary>
    internal void BrichAb(object besitzer)
    {
        // One read of the volatile field, so the owner check and the trigger use the same run. An
        // owner that no longer leads the run, for example a command whose reader was closed,
        // cancels nothing.
        var lauf = _lauf;
        if (lauf?.Besitzer == besitzer)
        {
            lauf.Ausloesen(PgAbbruchgrund.Benutzer, default);
        }
    }

    // ---------- Schemaauskunft ----------

    public override DataTable GetSchema()
        => PgSchema.Hole(this, "MetaDataCollections", null);

    public override DataTable GetSchema(string collectionName)
        => PgSchema.Hole(this, collectionName, null);

    public override DataTable GetSchema(string collectionName, string[] restrictionValues)
        => PgSchema.Hole(this, collectionName, restrictionValues);

    // ---------- Befehle lesen und schreiben ----------

    public new PgCommand CreateCommand()
        => new PgCommand { Connection = this };

    protected override DbCommand CreateDbCommand() => CreateCommand();

    public override bool CanCreateBatch => true;

    public PgBatch CreateBatch() => new PgBatch(this);

    protected override DbBatch CreateDbBatch() => CreateBatch();

    internal PgVorbereitungen Vorbereitungen => _vorbereitungen;

    protected override DbProviderFactory DbProviderFactory => PgProviderFactory.Instance;

    // ---------- Innereien für Kopf und Rumpf ----------

    /// <summary>Ruft einen einzelnen Wert ab und gibt ihn als Text zurück.</summary>
    internal async Task<string> FrageEinfachAsync(string sql, CancellationToken abbruch = default)
    {
        var befehl = new PgCommand(sql, this);
        var wert = await befehl.ExecuteScalarAsync(abbruch).ConfigureAwait(false);
        // Non-text values are formatted with the invariant culture. For example, a decimal 1.5
        // becomes "1.5" and never "1,5". Null and DBNull both give null.
        return wert is null or DBNull
            ? null
            : wert is string text ? text : wert is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : wert.ToString();
    }

    /// <summary>Eine Anfrage über den einfachen Weg.</summary>
    internal async Task<PgDataReader> StarteAsync(
        string sql,
        CommandBehavior verhalten,
        int sekunden,
        CancellationToken abbruch,
        object besitzer = null)
    {
        PruefeFrei();
        // The state check runs before the wait, so a statement refused in state E never touches
        // the line.
        PruefeZustand(sql);
        await WarteAufAbbruchAsync().ConfigureAwait(false);

        // Bereit checks again that the connection is free, because the await above may have given
        // other code time to run.
        var antwort = Bereit(sekunden, besitzer);
        // Only a command owner carries a copy stream. Other owners get null.
        antwort.KopierStrom = (besitzer as PgCommand)?.KopierStrom;
        PgDataReader leser = null;

        try
        {
            List<PgSpalte[]> spalten = null;
            // Columns are needed for SchemaOnly and also for KeyInfo, which looks up catalogue
            // data for them.
            if ((verhalten & (CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo)) != 0)
            {
                spalten = await PgAusfuehrung.BeschreibeAsync(antwort, sql, abbruch).ConfigureAwait(false);
            }

            Dictionary<(uint Tabelle, short Spalte), PgKatalogspalte> katalog = null;
            if ((verhalten & CommandBehavior.KeyInfo) != 0)
            {
                katalog = await PgAusfuehrung.KatalogAsync(antwort, spalten, abbruch).ConfigureAwait(false);
            }

            if ((verhalten & CommandBehavior.SchemaOnly) != 0)
            {
                // SchemaOnly sends no query. The reader gets no response and serves only the
                // described columns.
                leser = new PgDataReader(this, null, verhalten, spalten, katalog);
            }
            else
            {
                await PgAusfuehrung.SendeAnfrageAsync(antwort, sql, abbruch).ConfigureAwait(false);
                leser = new PgDataReader(this, antwort, verhalten, null, katalog);
            }

            // The reader is registered before the first result is read, so the connection is busy
            // during that read. The catch removes it again if the reader is still the one
            // registered.
            _leser = leser;
            await leser.ErsteMengeAsync(abbruch).ConfigureAwait(false);
            return leser;
        }
        catch (Exception fehler)
        {
            if (leser != null && ReferenceEquals(_leser, leser))
            {
                _leser = null;
            }

            // Scheitern either returns the same exception, which is rethrown with its stack
            // intact, or returns a translated one after tearing the connection down.
            var undAbgerissen = Scheitern(antwort, fehler, "bei der Anfrage", abbruch);
            if (ReferenceEquals(undAbgerissen, fehler))
            {
                throw;
            }

            throw undAbgerissen;
        }
    }

    /// <summary>Eine Anfrage über den erweiterten Weg, auf Wunsch mit vorbereiteten Anweisungen.</summary>
    internal async Task<PgDataReader> StarteErweitertAsync(
        PgAuftrag auftrag,
        CommandBehavior verhalten,
        int sekunden,
        CancellationToken abbruch,
        object besitzer = null)
    {
        PruefeFrei();
        PruefeZustand(auftrag);

        // Die Werte zuerst kodieren, danach die Zahl der vorzubereitenden Anweisungen prüfen.
        using var werte = new PgSchreiber();
        // Encoding happens before a run exists. An encoding error therefore leaves the connection
        // untouched.
        var stellen = PgErweitert.KodiereWerte(auftrag, werte);
        PruefeVorbereitung(auftrag);
        await WarteAufAbbruchAsync().ConfigureAwait(false);

        var antwort = Bereit(sekunden, besitzer);
        var leitung = _leitung; // der erweiterte Zug geht auf ihrer Leitung, auch der Austausch der Vorbereitungen
        PgDataReader leser = null;

        try
        {
            if (auftrag.Vorbereiten)
            {
                await BereiteVorAsync(leitung, antwort, auftrag, abbruch).ConfigureAwait(false);
            }

            List<PgSpalte[]> spalten = null;
            if ((verhalten & (CommandBehavior.SchemaOnly | CommandBehavior.KeyInfo)) != 0)
            {
                spalten = await BeschreibeAsync(leitung, antwort, auftrag, abbruch).ConfigureAwait(false);
            }

            Dictionary<(uint Tabelle, short Spalte), PgKatalogspalte> katalog = null;
            if ((verhalten & CommandBehavior.KeyInfo) != 0)
            {
                katalog = await PgAusfuehrung.KatalogAsync(antwort, spalten, abbruch).ConfigureAwait(false);
            }

            if ((verhalten & CommandBehavior.SchemaOnly) != 0)
            {
                leser = new PgDataReader(this, null, verhalten, spalten, katalog);
            }
            else
            {
                using (var schreiber = new PgSchreiber())
                {
                    // The handle's format settings are copied onto the order before the execute
                    // messages are built from it.
                    auftrag.Formate = _anschluss.Formate;
                    var (schritte, schrittAnweisung) = PgErweitert.BaueAusfuehrung(
                        schreiber, auftrag, werte.Inhalt.Span, stellen);

                    // The order is started and the response is told the steps to expect before
                    // anything is sent, so the reply is read against those expectations.
                    auftrag.Beginne();
                    antwort.Erwarte(schritte, schrittAnweisung);
                    antwort.Fertig = auftrag.Fertig;
                    antwort.Beschrieben = auftrag.Merker;
                    await antwort.SendeAsync(schreiber.Inhalt, abbruch).ConfigureAwait(false);
                }

                // The reader keeps the order so that later errors can be matched to a statement.
                leser = new PgDataReader(this, antwort, verhalten, null, katalog) { Auftrag = auftrag };
            }

            _leser = leser;
            await leser.ErsteMengeAsync(abbruch).ConfigureAwait(false);
            return leser;
        }
        catch (Exception fehler)
        {
            if (leser != null && ReferenceEquals(_leser, leser))
            {
                _leser = null;
            }

            var undAbgerissen = Scheitern(antwort, fehler, "bei der Anfrage", abbruch);
            if (ReferenceEquals(undAbgerissen, fehler))
            {
                throw;
            }

            throw undAbgerissen;
        }
    }

    /// <summary>Bereitet die Anweisungen des Auftrags vor, ohne sie auszuführen.</summary>
    internal async Task BereiteVorAsync(
        PgAuftrag auftrag,
        int sekunden,
        CancellationToken abbruch,
        object besitzer = null)
    {
        PruefeFrei();
        PruefeZustand(auftrag);
        PruefeVorbereitung(auftrag);
        await WarteAufAbbruchAsync().ConfigureAwait(false);

        // No reader is created, so on success the run is closed here and not by LeserFertig.
        var antwort = Bereit(sekunden, besitzer);
        try
        {
            await BereiteVorAsync(_leitung, antwort, auftrag, abbruch).ConfigureAwait(false);
        }
        catch (Exception fehler)
        {
            var undAbgerissen = Scheitern(antwort, fehler, "beim Vorbereiten", abbruch);
            if (ReferenceEquals(undAbgerissen, fehler))
            {
                throw;
            }

            throw undAbgerissen;
        }

        BeendeLauf(antwort.Abbruch);
    }

    /// <summary>
    /// Prüft, ob die Leitung für eine neue Anfrage zu haben ist: die Verbindung ist offen und kein
    /// Leser mehr offen.
    /// </summary>
    private void PruefeFrei()
    {
        // All three must hold. _leitung or _sitzung can be null after a teardown even though the
        // state check is separate.
        if (_zustand != ConnectionState.Open || _leitung == null || _sitzung == null)
        {
            throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");
        }

        if (_leser != null)
        {
            throw new InvalidOperationException(
                "Auf der Verbindung ist noch ein Leser offen; eine Verbindung bearbeitet einen Befehl "
                + "nach dem anderen (zuerst den Leser schliessen).");
        }
    }

    /// <summary>
    /// Steht die Sitzung in einer gescheiterten Transaktion (Zustand <c>E</c>), sind nur Anweisungen
    /// erlaubt, die sie beenden.
    /// </summary>
    private void PruefeZustand(string sql)
    {
        var sitzung = _sitzung;
        // In state E, a failed transaction, only statements that PgZustand allows are let through.
        if (sitzung is { Transaktionszustand: 'E' } && !PgZustand.ErlaubtImZustandE(sql))
        {
            throw PgZustand.Sperre();
        }
    }

    private void PruefeZustand(PgAuftrag auftrag)
    {
        var sitzung = _sitzung;
        if (sitzung is { Transaktionszustand: 'E' })
        {
            // Only the first statement of an order is checked. An order with no statements is
            // checked as the empty string.
            PruefeZustand(auftrag.Anweisungen.Count > 0 ? auftrag.Anweisungen[0].Sql : string.Empty);
        }
    }

    /// <summary>Wartet, bis die Antwort der letzten, abgebrochenen Anfrage abgeholt ist.</summary>
    private async ValueTask WarteAufAbbruchAsync()
    {
        var antwort = _letzteAnfrage;
        if (!antwort.IsCompleted)
        {
            // If this task faults, the exception propagates and _letzteAnfrage keeps the task, so
            // the next query awaits it again.
            await antwort.ConfigureAwait(false);
        }

        _letzteAnfrage = Task.CompletedTask;
    }

    /// <summary>Richtet den Lauf und die Antwort für eine neue Anfrage ein.</summary>
    private PgAntwort Bereit(int sekunden, object besitzer)
    {
        PruefeFrei();

        var sitzung = _sitzung;
        // Each query gets its own run. Publishing it in _lauf lets BrichAb reach it and makes
        // Close count the connection as busy.
        var lauf = new PgAbbruch(besitzer, _einstellungen, sitzung, Zeit, sekunden, Abbruchfrist, Abbruchweg);
        _lauf = lauf;
        return new PgAntwort(_leitung, sitzung, Melde, _einstellungen.IncludeErrorDetail, sekunden, Zeit)
        {
            Abbruch = lauf,
            Zuruecksetzen = _anschluss,
        };
    }

    /// <summary>
    /// Räumt den Lauf auf (den angegebenen oder den gerade geführten). Ist seine Anfrage noch nicht
    /// fertig, wartet die nächste Anfrage auf sie.
    /// </summary>
    private void BeendeLauf(PgAbbruch lauf = null)
    {
        // A transaction that the server has already ended, for example by a COMMIT sent as a plain
        // command, is dropped once the session is back in idle state I.
        if (_transaktion != null && _sitzung is { Transaktionszustand: 'I' })
        {
            BeendeTransaktion();
        }

        lauf ??= _lauf;
        if (lauf == null)
        {
            return;
        }

        // _lauf is cleared only if it is this run, so ending an older run leaves a newer one in
        // place.
        if (ReferenceEquals(_lauf, lauf))
        {
            _lauf = null;
        }

        // An unfinished reply is kept so the next query waits for it before using the line.
        if (!lauf.Anfrage.IsCompleted)
        {
            _letzteAnfrage = lauf.Anfrage;
        }

        lauf.Dispose();
    }

    /// <summary>
    /// Wertet einen Fehlschlag aus: ein Fehler, der die Leitung heil gelassen hat, bleibt wie er ist;
    /// sonst wird die Verbindung abgerissen und der Fehler übersetzt.
    /// </summary>
    internal Exception Scheitern(PgAntwort antwort, Exception fehler, string wo, CancellationToken abbruch)
    {
        var lauf = antwort?.Abbruch;
        // First case: the response says the line survived. The run ends and the error passes
        // through unchanged.
        if (antwort != null && antwort.IstHeilerAbbruch(fehler))
        {
            BeendeLauf(lauf);
            return fehler;
        }

        // Second case: the run had a cancel reason. The run's own result or a loss error built
        // from the response is returned, and the connection is torn down.
        if (lauf is { Grund: not PgAbbruchgrund.Keiner })
        {
            var eingegangen = ReferenceEquals(lauf.Ergebnis, fehler)
                ? fehler
                : lauf.Verloren(antwort.Fehler, fehler);
            BeendeLauf(lauf);
            Abreissen();
            return eingegangen;
        }

        BeendeLauf(lauf);
        // Third case: a plain server error leaves the connection open. Any other failure tears it
        // down and is translated.
        if (fehler is PgException { IsServerError: true })
        {
            return fehler;
        }

        Abreissen();

        return PgFehler.Uebersetze(fehler, abbruch.IsCancellationRequested, wo, antwort?.Sekunden ?? 0);
    }

    private static void PruefeVorbereitung(PgAuftrag auftrag)
    {
        // The limit applies only to orders that prepare statements. Unprepared orders may hold any
        // number.
        if (auftrag.Vorbereiten && auftrag.Anweisungen.Count > PgVorbereitungen.Hoechstens)
        {
            throw new NotSupportedException(
                "Ein vorbereiteter Befehl oder Stapel hat höchstens 256 Anweisungen "
                + "(so viele hält eine Verbindung).");
        }
    }

    /// <summary>
    /// Die Vorbereitungen zur Anfrage holen, bevor sie gesendet wird: schon vorbereitete Anweisungen
    /// werden wiederverwendet, fehlende zusammen angemeldet.
    /// </summary>
    private async ValueTask BereiteVorAsync(
        PgLeitung leitung, PgAntwort antwort, PgAuftrag auftrag, CancellationToken abbruch)
    {
        var neu = new List<(string Name, PgAnweisung Anweisung)>();
        var neuVorbereitet = new List<PgVorbereitung>();
        foreach (var anweisung in auftrag.Anweisungen)
        {
            var schluessel = anweisung.Schluessel;
            // A statement already prepared on this handle is reused by its key, with no round
            // trip.
            var vorhanden = _vorbereitungen.Finde(schluessel);
            if (vorhanden != null)
            {
                anweisung.Vorbereitet = vorhanden;
                continue;
            }

            // Eine Anweisung auch mehrmals in einem Stapel wird einmal vorbereitet.
            var im_stapel = neuVorbereitet.Find(v => v.Schluessel == schluessel);
            if (im_stapel != null)
            {
                anweisung.Vorbereitet = im_stapel;
                continue;
            }

            var vorbereitet = _vorbereitungen.Neu(schluessel, anweisung.Sql, anweisung.Typen);
            anweisung.Vorbereitet = vorbereitet;
            neu.Add((vorbereitet.Name, anweisung));
            neuVorbereitet.Add(vorbereitet);
        }

        if (neu.Count == 0)
        {
            return;
        }

        // The count of pending closes is taken before sending. Only those that went out in this
        // message are marked closed, even if more are queued meanwhile.
        var schliessen = _vorbereitungen.ZuSchliessen.Count;
        using (var schreiber = new PgSchreiber())
        {
            var (schritte, schrittAnweisung) = PgErweitert.BaueBeschreibung(schreiber, _vorbereitungen.ZuSchliessen, neu);
            antwort.Erwarte(schritte, schrittAnweisung);
            await antwort.SendeAsync(schreiber.Inhalt, abbruch).ConfigureAwait(false);
        }

        var (mengen, fehler, anweisungsZeiger) =
            await PgErweitert.LiesBeschreibungAsync(antwort, neu.Count, abbruch).ConfigureAwait(false);

        _vorbereitungen.Geschlossen(schliessen);

        for (var i = 0; i < neu.Count; i++)
        {
            var menge = mengen[i];
            // A result is accepted when there is one and the failing statement comes later or is
            // unknown. For example, with three new statements and an error at pointer 1: statement
            // 0 is confirmed, statement 1 is discarded with a close unless the failing step was
            // Parse, and statement 2 is discarded without one.
            if (menge != null && (fehler == null || anweisungsZeiger < 0 || i < anweisungsZeiger))
            {
                PgVorbereitungen.Bestaetige(neuVorbereitet[i], menge, _anschluss.Formate.TimetzAlsText);
            }
            else
            {
                // The failing statement keeps a placeholder unless the error step is Parse.
                var schliessenNoetig = i == anweisungsZeiger && antwort.FehlerSchritt != PgAntwort.Schritt.Parse;
                _vorbereitungen.Verwirf(neuVorbereitet[i], schliessenNoetig);
            }
        }

        if (fehler != null)
        {
            // The pointer indexes the new statements only. It is mapped back to the whole order.
            // For example, with order A, B, C where A was already prepared, new holds B and C, so
            // pointer 1 means C at index 2.
            auftrag.Fehler(fehler, anweisungsZeiger >= 0 ? auftrag.Anweisungen.IndexOf(neu[anweisungsZeiger].Anweisung) : -1, _vorbereitungen);
            throw fehler;
        }
    }

    private async ValueTask<List<PgSpalte[]>> BeschreibeAsync(
        PgLeitung leitung, PgAntwort antwort, PgAuftrag auftrag, CancellationToken abbruch)
    {
        var mengen = new List<PgSpalte[]>();
        // Prepared statements already hold their columns from BereiteVorAsync, so no describe is
        // sent.
        if (auftrag.Vorbereiten)
        {
            // Vorbereitete Anweisungen kennen ihre Spalten schon.
            foreach (var anweisung in auftrag.Anweisungen)
            {
                var spalten = anweisung.Vorbereitet?.Spalten;
                if (spalten is { Length: > 0 })
                {
                    mengen.Add(spalten);
                }
            }

            return mengen;
        }

        if (auftrag.Anweisungen.Count == 0)
        {
            return mengen;
        }

        var zeichen = new List<(string Name, PgAnweisung Anweisung)>(auftrag.Anweisungen.Count);
        foreach (var anweisung in auftrag.Anweisungen)
        {
            // Unnamed statements are described without preparing anything, and no pending closes
            // are sent with them.
            zeichen.Add((string.Empty, anweisung));
        }

        using (var schreiber = new PgSchreiber())
        {
            var (schritte, schrittAnweisung) = PgErweitert.BaueBeschreibung(schreiber, Array.Empty<string>(), zeichen);
            antwort.Erwarte(schritte, schrittAnweisung);
            await antwort.SendeAsync(schreiber.Inhalt, abbruch).ConfigureAwait(false);
        }

        var (liste, fehler, anweisungsZeiger) =
            await PgErweitert.LiesBeschreibungAsync(antwort, zeichen.Count, abbruch).ConfigureAwait(false);
        if (fehler != null)
        {
            // The list mirrors the order one to one, so the pointer is already the statement's
            // index.
            auftrag.Fehler(fehler, anweisungsZeiger, _vorbereitungen);
            throw fehler;
        }

        // Anweisungen ohne Spalten liefern keine Menge.
        foreach (var spalten in liste)
        {
            if (spalten is { Length: > 0 })
            {
                mengen.Add(spalten);
            }
        }

        return mengen;
    }

    /// <summary>Einen Fehlschlag dem Eintrag zuordnen, der ihn verursacht hat (vorbereitete Anweisungen).</summary>
    internal void Zuordnen(PgAuftrag auftrag, PgException fehler, int anweisung)
        => auftrag.Fehler(fehler, anweisung, _vorbereitungen);

    /// <summary>Schliesst den offenen Leser.</summary>
    internal async Task SchliesseLeserAsync()
    {
        if (_leser is { } leser)
        {
            await leser.CloseAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Gehört die Antwort dem Leser?</summary>
    internal bool FuehrtLeser(PgDataReader leser) => ReferenceEquals(_leser, leser) && _leitung != null;

    /// <summary>Meldet der Leser die zuletzt gelesene Antwort als zugestellt.</summary>
    internal void LeserFertig(PgDataReader leser)
    {
        // Only the registered reader may free the connection. A stale reader calling late changes
        // nothing.
        if (ReferenceEquals(_leser, leser))
        {
            _leser = null;
            BeendeLauf();
        }
    }

    /// <summary>Reisst die Verbindung ab; der Anschluss wird verworfen.</summary>
    internal void Abreissen() => GibAb(heil: false, verloren: true);

    private void Melde(PgNotice meldung)
        => Notice?.Invoke(this, new PgNoticeEventArgs(meldung));

    protected override void Dispose(bool disposing)
    {
        // Only explicit disposal closes, and a pooled handle goes back to its pool.
        if (disposing)
        {
            Close();
        }

        base.Dispose(disposing);
    }
}
