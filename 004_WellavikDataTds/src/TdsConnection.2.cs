using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.Data.Gemeinsam;
using Wellavik.Data.Tds.Protokoll;

namespace Wellavik.Data.Tds;

/// <summary>
/// Eine Verbindung zu SQL Server über TDS.
/// </summary>
public class TdsConnection : DbConnection
{
    #region Felder und Eigenschaften

    private string _zeichenfolge = string.Empty;
    private TdsConnectionStringBuilder _einstellungen = new();
    private string? _ohneKennwort;
    private ConnectionState _zustand = ConnectionState.Closed;
    private TdsAnschluss? _anschluss;
    private Guid _letzteClientId;
    private TdsPool? _pool;
    private bool _fehlerAlsMeldung;
    private string? _accessToken;
    private Func<TdsAuthenticationParameters, CancellationToken, Task<TdsAuthenticationToken>>? _accessTokenCallback;

    // Zustand und MARS-Leser-Liste laufen mit demselben Schloss
    private readonly Lock _zustandssperre = new();
    private readonly List<TdsDataReader> _marsLeser = new();

    internal TimeProvider Zeit { get; set; } = TimeProvider.System;

    /// <summary>
    /// legt eine Verbindung ohne Verbindungszeichenfolge an
    /// </summary>
    public TdsConnection()
    {
    }

    /// <summary>
    /// legt eine Verbindung mit der angegebenen Verbindungszeichenfolge an
    /// </summary>
    public TdsConnection(string? connectionString)
    {
        ConnectionString = connectionString;
    }
    /// <summary>
    /// liefert die Verbindungszeichenfolge, nach dem Öffnen ohne Kennwort
    /// </summary>
    [AllowNull]
    public override string ConnectionString
    {
        // After a successful open this returns the string with the password stripped, so callers
        // never read the password back; the setter clears that copy again.
        get => _ohneKennwort ?? _zeichenfolge;
        set
        {
            // The string can only be replaced while Closed, because the open session and the pool
            // group were chosen from the old settings.
            if (_zustand != ConnectionState.Closed)
                throw new InvalidOperationException("Die Verbindungszeichenfolge lässt sich nur bei geschlossener Verbindung ändern.");
            _einstellungen = new TdsConnectionStringBuilder(value);
            _zeichenfolge = value ?? string.Empty;
            _ohneKennwort = null;
        }
    }
    /// <summary>
    /// liefert die Datenbank, mit der die Sitzung arbeitet
    /// </summary>
    public override string Database
    {
        get { return _anschluss?.Sitzung.Datenbank ?? _einstellungen.InitialCatalog; }
    }
    /// <summary>
    /// liefert die Gegenstelle des Anschlusses, sonst die aus der Verbindungszeichenfolge
    /// </summary>
    public override string DataSource
    {
        get
        {
            // The connection is read once into a local, because GibAb may set the field to null
            // from another thread between the check and the return.
            var anger = _anschluss;
            if (anger is not null && anger.VerbundenMit is { Length: > 0 })
                return anger.VerbundenMit;
            return _einstellungen.DataSource;
        }
    }

    /// <summary>
    /// ein Zugriffstoken für die Anmeldung; nur bei geschlossener Verbindung änderbar
    /// </summary>
    public string? AccessToken
    {
        get => _accessToken;
        set
        {
            PruefeGeschlossen();
            _accessToken = value;
        }
    }

    /// <summary>
    /// liefert bei der Anmeldung ein Zugriffstoken; nur bei geschlossener Verbindung änderbar
    /// </summary>
    public Func<TdsAuthenticationParameters, CancellationToken, Task<TdsAuthenticationToken>>? AccessTokenCallback
    {
        get => _accessTokenCallback;
        set
        {
            PruefeGeschlossen();
            _accessTokenCallback = value;
        }
    }

    /// <summary>
    /// wird bei der Anmeldung mit Gerätecode aufgerufen
    /// </summary>
    public Func<TdsDeviceCodeInfo, CancellationToken, Task>? DeviceCodeCallback { get; set; }

    internal TdsAnmeldeKontext? TestKontext { get; set; }

    private void PruefeGeschlossen()
    {
        if (_zustand != ConnectionState.Closed)
            throw new InvalidOperationException("Dies lässt sich nur bei geschlossener Verbindung ändern.");
    }

    /// <summary>
    /// die Version des Servers der offenen Sitzung
    /// </summary>
    public override string ServerVersion
    {
        get
        {
            return _anschluss?.Sitzung.ServerVersion
                ?? throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");
        }
    }

    /// <summary>
    /// liefert die Kennummer des Server-Prozesses der Sitzung
    /// </summary>
    public int ServerProcessId
    {
        // Zero means there is no open session.
        get { return _anschluss?.Sitzung.ServerProzessId ?? 0; }
    }

    /// <summary>
    /// liefert den Schlüssel der Sitzung, nach dem Schliessen den zuletzt bekannten
    /// </summary>
    public Guid ClientConnectionId
    {
        // After closing, this keeps returning the last session's id so it can still be used to
        // match log entries.
        get { return _anschluss?.Sitzung.ClientVerbindungsId ?? _letzteClientId; }
    }

    /// <summary>
    /// liefert den Zustand der Verbindung
    /// </summary>
    public override ConnectionState State
    {
        get { return _zustand; }
    }

    /// <summary>
    /// ob der Server sich als eigener Server zu erkennen gibt
    /// </summary>
    public bool IsWellavikSql
    {
        get { return _anschluss?.Sitzung.IstWellavikSql ?? false; }
    }

    /// <summary>
    /// ob Benutzerfehler als Meldung statt als Ausnahme gemeldet werden
    /// </summary>
    public bool FireInfoMessageEventOnUserErrors
    {
        get { return _fehlerAlsMeldung; }
        set
        {
            _fehlerAlsMeldung = value;
            // A session that is already open gets the new setting at once; otherwise OpenAsync
            // applies it on the next open.
            if (_anschluss is not null)
                _anschluss.Sitzung.FehlerAlsMeldung = value;
        }
    }

    /// <summary>
    /// Meldungen des Servers
    /// </summary>
    public event EventHandler<TdsInfoMessageEventArgs>? InfoMessage;

    internal TdsLeitung Leitung => Anschluss.Leitung;
    internal TdsSitzung Sitzung => Anschluss.Sitzung;
    internal TdsAntwort Antwort => Anschluss.Antwort;
    internal TdsKanal Kanal => Anschluss.Haupt;

    internal bool AnschlussRuhig => Anschluss.Ruhig;

    private TdsAnschluss Anschluss => _anschluss
        ?? throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");

    /// <summary>
    /// der zuletzt geöffnete Leser der Verbindung
    /// </summary>
    internal TdsDataReader? OffenerLeser { get; set; }

    /// <summary>ob der Anschluss MARS nutzt</summary>
    internal bool Mars => _anschluss?.Mars ?? false;

    internal int CommandTimeout => _einstellungen.CommandTimeout;
    #endregion

    #region Oeffnen und Schliessen
    /// <inheritdoc />
    public override void Open()
    {
        OpenAsync(CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public override async Task OpenAsync(CancellationToken cancellationToken)
    {
        if (_zustand != ConnectionState.Closed)
            throw new InvalidOperationException("Die Verbindung ist bereits geöffnet.");
        TdsConnectionStringBuilder einst = _einstellungen;
        einst.PruefeUnterstuetzt();

        TdsAnmeldeKontext kontext = BaueKontext();
        TdsAnmeldeweg.Bestimme(einst, kontext);

        (string Server, string Anschluss)? pipe = TdsConnectionStringBuilder.Pipe(einst.DataSource);
        string ziel;
        if (pipe is { } np)
            ziel = $@"np:\\{np.Server}\pipe\{np.Anschluss}";
        else
        {
            (string server, int? port, string instanz) = einst.Ziel();
            ziel = port is { } nummer ? $"{server},{nummer}" : $@"{server}\{instanz}";
        }

        using CancellationTokenSource frist = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A ConnectTimeout of zero or less sets no deadline. The deadline token is linked to the
        // caller's token, but errors are translated using only the caller's token, so a timeout is
        // not reported as a cancellation.
        if (einst.ConnectTimeout > 0)
            frist.CancelAfter(TimeSpan.FromSeconds(einst.ConnectTimeout));

        // The state is Connecting during the login, so the setters that call PruefeGeschlossen
        // reject changes while the login runs.
        _zustand = ConnectionState.Connecting;
        try
        {
            TdsPool? pool;
            TdsAnschluss anschluss;
            if (einst.Pooling)
            {
                // The pool can hand back null. The pool is then looked up again and asked once
                // more, so this loop only ends with a usable connection or an exception.
                do
                {
                    pool = TdsPool.Fuer(_zeichenfolge, einst.IntegratedSecurity, kontext.PoolZusatz, TestKontext?.Zeit);
                    anschluss = await pool.NimmAsync(Melde, frist.Token, cancellationToken, kontext).ConfigureAwait(false);
                }
                while (anschluss is null);
            }
            else
            {
                pool = null;
                anschluss = await TdsAnschluss.VerbindeAsync(einst, 0, Melde, frist.Token, kontext).ConfigureAwait(false);
            }

            // Messages and the error mode are attached before the connection is published, so
            // server messages already route to this object.
            anschluss.Sitzung.Meldung = Melde;
            anschluss.Sitzung.FehlerAlsMeldung = _fehlerAlsMeldung;
            _anschluss = anschluss;
            _letzteClientId = anschluss.Sitzung.ClientVerbindungsId;
            _pool = pool;
            // The state becomes Open only after every field is set, so nothing sees Open without a
            // connection.
            _zustand = ConnectionState.Open;
            _ohneKennwort = TdsConnectionStringBuilder.OhneKennwort(_zeichenfolge);
        }
        catch (Exception fehler)
        {
            // A failed login returns to Closed without raising StateChange, so Open can simply be
            // called again.
            _zustand = ConnectionState.Closed;
            throw TdsFehler.Uebersetze(fehler, cancellationToken.IsCancellationRequested,
                $"beim Anmelden an {ziel}");
        }

        // StateChange is raised outside the try. An exception thrown by a handler is therefore not
        // reported as a login failure and does not undo the open.
        OnStateChange(new StateChangeEventArgs(ConnectionState.Closed, ConnectionState.Open));
    }
    private TdsAnmeldeKontext BaueKontext() => new()
    {
        AccessToken = _accessToken,
        AccessTokenCallback = _accessTokenCallback,
        DeviceCodeCallback = DeviceCodeCallback,
        SspiFabrik = TestKontext?.SspiFabrik,
        FqdnAufloeser = TestKontext?.FqdnAufloeser,
        Entra = TestKontext?.Entra,
        Zeit = TestKontext?.Zeit,
        SmpStromHaken = TestKontext?.SmpStromHaken
    };

    /// <inheritdoc />
    public override void Close()
    {
        TdsDataReader[] marsen;
        bool heil;
        lock (_zustandssperre)
        {
            // The list is copied under the lock. Closing a reader removes it through LeserBeendet,
            // which takes the same lock, so the readers must be closed after the lock is released.
            marsen = _marsLeser.ToArray();
        }
        // Ohne offene Leser geht der Anschluss heil in den Pool zurück
        heil = OffenerLeser is null && marsen.Length == 0;

        // ausserhalb der Sperre: Schliessen entlaesst den Leser selbst aus der Liste
        foreach (TdsDataReader marsleser in marsen)
            marsleser.SchliesseOhneLesen();
        OffenerLeser?.SchliesseOhneLesen();

        GibAb(null, 0, heil);
    }

    /// <summary>
    /// leert den Pool zur Verbindungszeichenfolge dieser Verbindung
    /// </summary>
    public static void ClearPool(TdsConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        Pool<TdsAnschluss>.LeereGruppe(connection._zeichenfolge);
    }

    /// <summary>
    /// leert alle Pools
    /// </summary>
    public static void ClearAllPools() => Pool<TdsAnschluss>.LeereAlle();
    /// <inheritdoc />
    public override Task CloseAsync()
    {
        Close();
        return Task.CompletedTask;
    }
    #endregion

    #region Datenbankwechsel
    /// <inheritdoc />
    public override void ChangeDatabase(string databaseName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databaseName);
        using TdsCommand cmd = new("USE [" + databaseName.Replace("]", "]]", StringComparison.Ordinal) + "]", this);
        // The open transaction must go with the command, otherwise PruefeTransaktion rejects it.
        cmd.Transaction = OffeneTransaktion;
        cmd.ExecuteNonQuery();
    }
    #endregion

    #region Transaktion
    /// <summary>
    /// die Transaktion der Verbindung, nachdem <see cref="BeginTransaction()"/> sie begonnen hat
    /// </summary>
    internal TdsTransaction? Transaktion { get; private set; }

    /// <summary>
    /// die noch nicht beendete Transaktion, sonst <c>null</c>
    /// </summary>
    internal TdsTransaction? OffeneTransaktion => Transaktion is { IstBeendet: false } td ? td : null;

    internal void TransaktionBeendet(TdsTransaction transaktion)
    {
        // Only the transaction that is currently recorded is cleared, so a late notice from an
        // older transaction does not remove a newer one.
        if (ReferenceEquals(Transaktion, transaktion))
            Transaktion = null;
    }

    /// <summary>
    /// beginnt eine Transaktion
    /// </summary>
    public TdsTransaction BeginTransaction() => BeginTransaction(IsolationLevel.Unspecified);

    /// <summary>
    /// beginnt eine Transaktion unter der angegebenen Isolationsstufe
    /// </summary>
    public TdsTransaction BeginTransaction(IsolationLevel isolationLevel)
        => BeginTransaktionAsync(isolationLevel, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// beginnt eine Transaktion asynchron
    /// </summary>
    public new ValueTask<TdsTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default)
        => BeginTransactionAsync(IsolationLevel.Unspecified, cancellationToken);

    /// <summary>
    /// beginnt eine Transaktion unter der angegebenen Isolationsstufe asynchron
    /// </summary>
    public new async ValueTask<TdsTransaction> BeginTransactionAsync(IsolationLevel isolationLevel, CancellationToken cancellationToken = default)
    {
        return await BeginTransaktionAsync(isolationLevel, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        => BeginTransaction(isolationLevel);

    /// <inheritdoc />
    protected override async ValueTask<DbTransaction> BeginDbTransactionAsync(IsolationLevel isolationLevel, CancellationToken cancellationToken)
    {
        return await BeginTransaktionAsync(isolationLevel, cancellationToken).ConfigureAwait(false);
    }

    private async Task<TdsTransaction> BeginTransaktionAsync(IsolationLevel stufe, CancellationToken abbruch)
    {
        // The isolation level is mapped to the byte the request carries. Unsupported levels fail
        // here, before the connection state is checked or anything is sent.
        byte wert = stufe switch
        {
            IsolationLevel.Unspecified => 0,
            IsolationLevel.ReadUncommitted => 1,
            IsolationLevel.ReadCommitted => 2,
            IsolationLevel.RepeatableRead => 3,
            IsolationLevel.Serializable => 4,
            IsolationLevel.Snapshot => 5,
            _ => throw new ArgumentOutOfRangeException(nameof(stufe), stufe,
                "Diese Isolationsstufe kennt SQL Server nicht (Chaos wird nicht unterstützt).")
        };
        PruefeBereit();
        // Only one transaction can run at a time. A transaction that has already ended does not
        // block a new one.
        if (OffeneTransaktion is not null)
            throw new InvalidOperationException(
                "Auf dieser Verbindung läuft schon eine Transaktion; parallele Transaktionen gibt es nicht.");

        // The request carries the current descriptor of the session, and the server answers with
        // the new one.
        await FuehreTransaktionsanfrageAusAsync(TdsTransaktionsanfrage.Begin(Sitzung.Transaktion, wert), abbruch).ConfigureAwait(false);

        // Der Deskriptor der neuen Transaktion kommt mit ENVCHANGE 8
        var deskriptor = Sitzung.Transaktion;
        // A descriptor of zero means the server started no transaction.
        if (deskriptor == 0)
            throw new TdsException("Der Server hat die Transaktion nicht begonnen (kein Deskriptor in ENVCHANGE 8).");
        return Transaktion = new TdsTransaction(this, stufe, deskriptor);
    }

    /// <summary>
    /// schickt eine Anfrage an den Transaktionsmanager und wartet die ganze Antwort ab
    /// </summary>
    internal Task FuehreTransaktionsanfrageAusAsync(Memory<byte> nutzlast, CancellationToken abbruch)
    {
        PruefeBereit();
        return FuehreGanzAusAsync(
            (kanal, token) => SendeAnfrageAsync(TdsMessageType.TransactionManagerRequest, nutzlast, token, kanal: kanal),
            "bei der Transaktionsanfrage", abbruch);
    }

    /// <summary>
    /// stellt FMTONLY und NO_BROWSETABLE zurück, sobald kein Leser sie mehr braucht
    /// </summary>
    internal async Task StelleOptionenZurueckAsync(CancellationToken abbruch)
    {
        // Nothing is sent if the options were never switched on.
        if (!Sitzung.OptionenAn)
            return;
        if (Mars)
        {
            // With MARS, the options stay on as long as any other open reader still depends on
            // them.
            lock (_zustandssperre)
                foreach (TdsDataReader m in _marsLeser)
                    if (m.MitOptionen)
                        return;
        }

        // The counter is read before sending, so options that another request switches on in the
        // meantime are not reported as reset.
        int gesehen = Sitzung.OptionenGezaehlt;
        await FuehreGanzAusAsync(
            (kanal, token) => SendeStapelAsync("SET FMTONLY OFF; SET NO_BROWSETABLE OFF;", token, kanal),
            "bei der Rückstellung von FMTONLY", abbruch).ConfigureAwait(false);
        Sitzung.OptionenZurueckgestellt(gesehen);
    }

    /// <summary>
    /// schickt eine Anfrage, verwirft die Antwort und wirft die Fehler des Servers als Ausnahme
    /// </summary>
    private async Task FuehreGanzAusAsync(Func<TdsKanal, CancellationToken, ValueTask> sende, string kontext, CancellationToken abbruch)
    {
        abbruch.ThrowIfCancellationRequested();
        TdsKanal kanal = await NimmKanalAsync(abbruch, abbruch).ConfigureAwait(false);
        // A reader of its own drains and discards the reply. It gets its own token source, and it
        // is disposed in finally on every path.
        TdsDataReader leser = new(this, kanal, CommandBehavior.Default, new CancellationTokenSource(), CommandTimeout, abbruch);
        try
        {
            using var meldung = abbruch.UnsafeRegister(
                static leser => ((TdsDataReader)leser!).Abbrechen(Abbruchgrund.Token), leser);

            leser.PruefeVorSenden();
            try
            {
                using var senden = new Wartefrist(CommandTimeout, Zeit);
                await sende(kanal, senden.Token).ConfigureAwait(false);
            }
            catch (Exception fehler)
            {
                // If sending fails, the stream is left in an unknown state, so the connection is
                // given up.
                Abreissen();
                throw TdsFehler.Uebersetze(fehler, abbruch.IsCancellationRequested, kontext);
            }

            leser.AnfrageGesendet();
            await leser.VerwerfeRestAsync().ConfigureAwait(false);

            var fehlerliste = kanal.Antwort.Fehler;
            if (fehlerliste.Count > 0)
            {
                var ausnahme = new TdsException(fehlerliste.ToArray());
                // Errors of class 20 or higher end the session on the server, so the connection is
                // torn down as well. The list is cleared before throwing so that the next request
                // does not report these errors again.
                bool schwer = fehlerliste.Exists(m => m.Class >= 20);
                fehlerliste.Clear();
                if (schwer)
                    Abreissen();
                throw ausnahme;
            }
        }
        finally
        {
            await leser.DisposeAsync();
        }
    }
    #endregion

    #region Befehle
    /// <inheritdoc />
    protected override DbCommand CreateDbCommand()
        => new TdsCommand(null, this);

    /// <summary>
    /// legt einen Befehl auf dieser Verbindung an
    /// </summary>
    public TdsCommand CreateCommand() => new(null, this);

    /// <inheritdoc />
    public override bool CanCreateBatch => true;

    /// <summary>
    /// legt einen Batch auf dieser Verbindung an
    /// </summary>
    public TdsBatch CreateBatch() => new(this);

    /// <inheritdoc />
    protected override DbBatch CreateDbBatch() => new TdsBatch(this);

    /// <inheritdoc />
    public override DataTable GetSchema() => TdsSchema.Hole(this, "MetaDataCollections", null);

    /// <inheritdoc />
    public override DataTable GetSchema(string collectionName) => TdsSchema.Hole(this, collectionName, null);

    /// <inheritdoc />
    public override DataTable GetSchema(string collectionName, string?[] restrictionValues)
        => TdsSchema.Hole(this, collectionName, restrictionValues);
    #endregion

    #region Senden und Lesen der Anfrage
    /// <summary>
    /// schickt einen SQL-Stapel
    /// </summary>
    internal ValueTask SendeStapelAsync(string text, CancellationToken abbruch, TdsKanal? kanal = null)
    {
        // The starting capacity is 22 bytes for the headers plus 2 bytes for each UTF-16
        // character. For example, 10 characters give 42 bytes.
        TdsSchreiber schreiber = new(22 + text.Length * 2);
        schreiber.AllHeaders(Sitzung.Transaktion);
        schreiber.Unicode(text);
        return SendeAnfrageAsync(TdsMessageType.SqlBatch, schreiber.Geschrieben, abbruch, kanal: kanal);
    }

    /// <summary>
    /// prüft, dass die Transaktion des Befehls zu dieser Verbindung gehört und die laufende ist
    /// </summary>
    internal void PruefeTransaktion(TdsTransaction? eigene)
    {
        // A transaction taken from another connection is rejected.
        if (eigene is not null && !ReferenceEquals(eigene.Eigentuemer, this))
            throw new InvalidOperationException("Die Transaktion des Befehls gehört zu einer anderen Verbindung.");
        // While a transaction is open, a command must carry exactly that transaction. Commands
        // without one, or with an ended one, are refused.
        if (OffeneTransaktion is not null && !ReferenceEquals(eigene, OffeneTransaktion))
            throw new InvalidOperationException("Auf der Verbindung läuft eine Transaktion; der Befehl muss sie über Transaction tragen.");
    }

    /// <summary>
    /// schickt eine Anfrage und liefert den Leser, der auf der ersten Ergebnismenge steht
    /// </summary>
    /// <param name="transaktion">die Transaktion des Befehls</param>
    /// <param name="vorbereitung">erzeugt die Anfrage</param>
    /// <param name="behavior">das Verhalten des Lesers</param>
    /// <param name="sammeln">ob der Leser die Antwort sammelt</param>
    /// <param name="zeitlimit">die Frist in Sekunden</param>
    /// <param name="beiLeser">wird mit dem neuen Leser aufgerufen, bevor die Anfrage gesendet wird</param>
    /// <param name="cancellationToken">bricht den Vorgang ab</param>
    internal async Task<TdsDataReader> StarteAnfrageAsync(
        TdsTransaction? transaktion, Func<TdsAnfrage> vorbereitung, CommandBehavior behavior, bool sammeln,
        int zeitlimit, Action<TdsDataReader> beiLeser, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PruefeBereit();
        PruefeTransaktion(transaktion);
        TdsAnfrage anfrage = vorbereitung();

        await StelleOptionenZurueckAsync(cancellationToken).ConfigureAwait(false);

        using var senden = new Wartefrist(zeitlimit, Zeit);
        // Only MARS needs a linked token to wait for a channel. Without MARS the default token is
        // passed.
        using var suche = Mars
            ? CancellationTokenSource.CreateLinkedTokenSource(senden.Token, cancellationToken)
            : null;
        var kanal = await NimmKanalAsync(suche?.Token ?? default, cancellationToken).ConfigureAwait(false);

        CancellationTokenSource verteiler = new();
        var leser = new TdsDataReader(this, kanal, behavior, verteiler, zeitlimit, cancellationToken);
        // The reader is registered before anything is sent, so Close and PruefeBereit already see
        // it while the request is running.
        lock (_zustandssperre)
        {
            OffenerLeser = leser;
            if (Mars)
                _marsLeser.Add(leser);
        }
        // The session counts readers that switched the options on, so that
        // StelleOptionenZurueckAsync resets them only when none is left.
        if (anfrage.MitOptionen)
        {
            leser.MitOptionen = true;
            Sitzung.OptionenBegonnen();
        }
        // The caller gets the reader before the request is sent, as documented for beiLeser.
        beiLeser(leser);
        if (sammeln)
            leser.Sammle();

        leser.NachAntwort = anfrage.NachAntwort;

        try
        {
            using var verbunden = CancellationTokenSource.CreateLinkedTokenSource(verteiler.Token, cancellationToken);
            using var abbruchVerdrahtung = cancellationToken.UnsafeRegister(
                static leser => ((TdsDataReader)leser!).Abbrechen(Abbruchgrund.Token), leser);

            leser.PruefeVorSenden();
            try
            {
                if (anfrage.Nutzlast is { } nutzlast)
                    await SendeAnfrageAsync(TdsMessageType.Rpc, nutzlast, senden.Token, anfrage.Abschnitte, kanal).ConfigureAwait(false);
                else
                    await SendeStapelAsync(anfrage.Text, senden.Token, kanal).ConfigureAwait(false);
            }
            catch (Exception fehler) when (fehler is not TdsException)
            {
                Abreissen();
                throw TdsFehler.Uebersetze(fehler, cancellationToken.IsCancellationRequested, "beim Senden der Anfrage");
            }
            leser.AnfrageGesendet();
            await leser.ErsteMengeAsync(verbunden.Token, cancellationToken).ConfigureAwait(false);
            return leser;
        }
        catch
        {
            // Any failure, including one while reading the first result set, disposes the reader,
            // which also takes it off the connection's lists.
            await leser.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// schickt eine Nachricht auf dem Kanal und bereitet das Lesen der Antwort vor
    /// </summary>
    internal async ValueTask SendeAnfrageAsync(TdsMessageType art, Memory<byte> nutzlast, CancellationToken abbruch, int abschnitte = 0, TdsKanal? kanal = null)
    {
        var sitzung = Sitzung;
        kanal ??= Anschluss.Haupt;
        // The reset flag is taken once, so only one request carries it. If sending fails, the flag
        // is set again so the next request still resets the session.
        bool zuruecksetzen = sitzung.NimmZuruecksetzen();
        kanal.ZaehleAnfrage(nutzlast);
        try
        {
            await kanal.Leitung.SendeAsync(art, nutzlast, zuruecksetzen, abbruch).ConfigureAwait(false);
        }
        catch
        {
            // Das Zuruecksetzen der Sitzung bleibt fuer die naechste Anfrage vorgemerkt
            kanal.BeendeAnfrage();
            if (zuruecksetzen)
                sitzung.Zuruecksetzen = true;
            throw;
        }
        // The reply is prepared only after a successful send. A failed send ends the request that
        // was counted.
        kanal.Antwort.Beginne(abschnitte);
    }

    /// <summary>
    /// holt einen Kanal des Anschlusses, bei MARS eine eigene Sitzung
    /// </summary>
    private async ValueTask<TdsKanal> NimmKanalAsync(CancellationToken abbruch, CancellationToken vomAufrufer = default)
    {
        var anschluss = Anschluss;
        try
        {
            return await anschluss.NimmKanalAsync(abbruch).ConfigureAwait(false);
        }
        catch (Exception fehler) when (fehler is not TdsException)
        {
            // Ist die MARS-Schicht unbrauchbar geworden, wird der Anschluss aufgegeben
            var smp = anschluss.Smp;
            // The connection is torn down only when the MARS layer itself reports that it can no
            // longer be used; a single failed channel does not.
            if (smp is not null && !smp.Brauchbar)
                Abreissen();
            throw TdsFehler.Uebersetze(fehler, vomAufrufer.IsCancellationRequested, "beim Öffnen einer MARS-Sitzung");
        }
    }

    internal bool FuehrtLeser(TdsDataReader leser)
    {
        lock (_zustandssperre)
            return ReferenceEquals(OffenerLeser, leser) || _marsLeser.Contains(leser);
    }

    internal void LeserBeendet(TdsDataReader leser)
    {
        lock (_zustandssperre)
        {
            // This may be called for a reader that is not in the list; in that case nothing
            // changes.
            _marsLeser.Remove(leser);
            if (ReferenceEquals(OffenerLeser, leser))
                OffenerLeser = null;
        }
    }
    /// <inheritdoc />
    protected override DbProviderFactory DbProviderFactory
        => TdsProviderFactory.Instance;

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        // Dispose closes the connection, which returns it to the pool or closes it, just like
        // Close.
        if (disposing)
            Close();
        base.Dispose(disposing);
    }
    #endregion

    #region Anschluss und Sitzung
    /// <summary>
    /// prüft, dass die Verbindung offen ist und ohne MARS kein Leser mehr offen steht
    /// </summary>
    internal void PruefeBereit()
    {
        if (_zustand != ConnectionState.Open)
            throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");
        // Without MARS, one open reader blocks every further request, because the reply stream is
        // still occupied.
        if (OffenerLeser is not null && !Mars)
            throw new InvalidOperationException("Auf dieser Verbindung ist noch ein Leser offen; zuerst schliessen (oder MultipleActiveResultSets=true verwenden).");
    }

    /// <summary>
    /// gibt den Anschluss als unbrauchbar auf
    /// </summary>
    internal void Abreissen()
    {
        GibAb(null, 0, false);
    }

    /// <summary>
    /// gibt den Anschluss als unbrauchbar auf, sofern er noch auf dieser Leitung und Ausgabe steht
    /// </summary>
    internal void Abreissen(TdsLeitung nur, int ausgabe)
    {
        GibAb(nur, ausgabe, false);
    }

    /// <summary>
    /// löst den Anschluss von der Verbindung und gibt ihn dem Pool zurück oder schliesst ihn
    /// </summary>
    private void GibAb(TdsLeitung? nur, int ausgabe, bool heil)
    {
        TdsAnschluss? anschluss;
        TdsPool? pool;
        ConnectionState war;
        lock (_zustandssperre)
        {
            // Mit nur wird allein abgegeben, wenn die Leitung noch dieselbe ist
            if (nur is not null && (!ReferenceEquals(_anschluss?.Leitung, nur) || nur.Ausgabe != ausgabe))
                return;
            war = _zustand;
            anschluss = _anschluss;
            pool = _pool;
            // All fields are cleared in one locked step, so no thread sees a half-released
            // connection.
            _anschluss = null;
            _pool = null;
            Transaktion = null;
            OffenerLeser = null;
            _marsLeser.Clear();
            _zustand = ConnectionState.Closed;

            // The channel is released inside the lock, before any other thread can see the closed
            // state.
            anschluss?.Leitung.Abgeben();
        }

        // Returning the connection to the pool or disposing it happens outside the lock, because
        // it can take time and must not hold up readers.
        if (anschluss is not null)
        {
            if (pool is null)
                anschluss.Dispose();
            else
                pool.Gib(anschluss, heil);
        }

        // StateChange is raised only on a real transition, so calling Close again on a closed
        // connection raises nothing.
        if (war != ConnectionState.Closed)
            OnStateChange(new StateChangeEventArgs(war, ConnectionState.Closed));
    }

    /// <summary>
    /// gibt eine Meldung des Servers an <see cref="InfoMessage"/> weiter
    /// </summary>
    private void Melde(TdsError meldung)
    {
        try
        {
            // Each message is delivered on its own, as a collection of one.
            InfoMessage?.Invoke(this, new TdsInfoMessageEventArgs(new TdsErrorCollection([meldung])));
        }
        catch (Exception)
        {
            // Fehler im Ereignis werden nicht weitergereicht
        }
    }
    #endregion
}
