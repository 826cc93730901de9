using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Principal;
using Wellavik.Data.Gemeinsam;
using Wellavik.Data.Tds.Protokoll;

namespace Wellavik.Data.Tds
{
    /// <summary>Eine Verbindung zum Microsoft SQL Server über den TDS-Strom.</summary>
    public class TdsConnection : DbConnection
    {
        string _zeichenfolge = string.Empty, _ohneKennwort;
        TdsConnectionStringBuilder _einstellungen = new();
        ConnectionState _zustand = ConnectionState.Closed;
        readonly Lock _zustandssperre = new();
        TdsPool? _pool;
        readonly List<TdsDataReader> _marsLeser = [];
        bool _fehlerAlsMeldung;
        string? _accessToken;
        Func<TdsAuthenticationParameters, CancellationToken, Task<TdsAuthenticationToken>>? _accessTokenCallback;
        TdsVerteilung? _verteilung;
        bool _halter;

        /// <summary>Die Zeitquelle der Fristen.</summary>
        internal TimeProvider Zeit { get; set; } = TimeProvider.System;

        /// <summary>Eine neue, geschlossene Verbindung.</summary>
        public TdsConnection() { }

        /// <summary>Eine neue Verbindung mit der angegebenen Zeichenfolge.</summary>
        /// <param name="connectionString">Die Verbindungszeichenfolge.</param>
        public TdsConnection(string connectionString) => ConnectionString = connectionString;

        /// <summary>Die Verbindungszeichenfolge.</summary>
        [System.Diagnostics.CodeAnalysis.AllowNull]
        public override string ConnectionString
        {
            // Once a connection has been opened, the stripped string is returned; the setter
            // clears it again.
            get => _ohneKennwort ?? _zeichenfolge;
            set
            {
                if (_zustand != ConnectionState.Closed)
                    throw new InvalidOperationException("Die Verbindungszeichenfolge lässt sich nur bei geschlossener Verbindung ändern.");
                // Die Zeichenfolge wird schon hier geprüft.
                _einstellungen = new TdsConnectionStringBuilder(value);
                // The settings are parsed before any field is written. An invalid string therefore
                // throws and leaves the previous string and settings in place. A null string is
                // stored as empty.
                _zeichenfolge = value ?? string.Empty;
                // Until the next open, the getter shows the new string as given, password
                // included.
                _ohneKennwort = null;
            }
        }

        /// <summary>Die Datenbank der Verbindung: die der Anmeldung, sonst die der Einstellungen (SqlConnection-Verhalten).</summary>
        public override string Database => _anschluss?.Sitzung.Datenbank ?? _einstellungen.InitialCatalog;

        /// <summary>Die Datenquelle (SqlConnection-Verhalten): die Adresse des Anschlusses, sonst wie angegeben.</summary>
        public override string DataSource => _anschluss?.VerbundenMit is { Length: > 0 } v ? v : _einstellungen.DataSource;

        /// <summary>Ein vom Aufrufer verwaltetes Zugriffstoken (SqlConnection-Verhalten); nur bei geschlossener Verbindung änderbar.</summary>
        public string? AccessToken
        {
            get => _accessToken;
            set { PruefeGeschlossen(); _accessToken = value; }
        }

        /// <summary>Eine vom Aufrufer verwaltete Ausstellung der Zugriffstoken (SqlConnection-Verhalten); nur bei geschlossener Verbindung änderbar.</summary>
        public Func<TdsAuthenticationParameters, CancellationToken, Task<TdsAuthenticationToken>>? AccessTokenCallback
        {
            get => _accessTokenCallback;
            set { PruefeGeschlossen(); _accessTokenCallback = value; }
        }

        /// <summary>Wohin der Device-Code-Ablauf den Anmeldecode meldet.</summary>
        public Func<TdsDeviceCodeInfo, CancellationToken, Task>? DeviceCodeCallback { get; set; }

        /// <summary>Die Hilfsmittel für Tests (SSPI, Namensauflösung, Entra, Zeit, SMP-Strom).</summary>
        internal TdsAnmeldeKontext? TestKontext { get; set; }

        void PruefeGeschlossen()
        {
            if (_zustand != ConnectionState.Closed)
                throw new InvalidOperationException("Dies lässt sich nur bei geschlossener Verbindung ändern.");
        }

        /// <summary>Die Version des Servers.</summary>
        public override string ServerVersion => _anschluss?.Sitzung.ServerVersion ?? throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");

        /// <summary>Die Prozesskennung des Servers für diese Verbindung (SPID); 0 ohne Anschluss.</summary>
        public int ServerProcessId => _anschluss?.Sitzung.ServerProzessId ?? 0;

        /// <summary>Die Lebenskennung des letzten Anschlusses (ClientConnectionId).</summary>
        public Guid ClientConnectionId => _anschluss?.Sitzung.ClientVerbindungsId ?? _letzteClientId;
        /// <summary>
        /// This is kept after close so ClientConnectionId still reports the last line's id.
        /// </summary>
        Guid _letzteClientId;

        /// <inheritdoc />
        public override ConnectionState State => _zustand;

        /// <summary>Ob der Server auf der Gegenseite Wellavik.Sql ist.</summary>
        public bool IsWellavikSql => _anschluss?.Sitzung.IstWellavikSql == true;

        /// <summary>Ob Fehlermeldungen des Servers als Meldung (<see cref="InfoMessage"/>) statt als Ausnahme gemeldet werden.</summary>
        public bool FireInfoMessageEventOnUserErrors
        {
            get => _fehlerAlsMeldung;
            set
            {
                _fehlerAlsMeldung = value;
                // New opens copy the field into the session, so only a live session needs updating
                // here.
                if (_anschluss is not null) _anschluss.Sitzung.FehlerAlsMeldung = value;
            }
        }

        /// <summary>Die Meldungen des Servers unterhalb der Fehlergrenze (mit FireInfoMessageEventOnUserErrors auch die Fehler).</summary>
        public event EventHandler<TdsInfoMessageEventArgs>? InfoMessage;

        internal TdsLeitung Leitung => Anschluss.Leitung;
        internal TdsSitzung Sitzung => Anschluss.Sitzung;
        internal TdsAntwort Antwort => Anschluss.Antwort;
        internal TdsKanal Kanal => Anschluss.Haupt;
        internal bool AnschlussRuhig => Anschluss.Ruhig;

        TdsAnschluss Anschluss => _anschluss ?? throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");

        TdsAnschluss? _anschluss;

        /// <summary>Der offene Leser der Verbindung; ohne MARS genau einer.</summary>
        internal TdsDataReader? OffenerLeser { get; set; }

        /// <summary>Ob der Anschluss MARS verwendet.</summary>
        internal bool Mars => _anschluss?.Mars == true;

        /// <summary>Das Zeitlimit je Befehl in Sekunden (CommandTimeout).</summary>
        internal int CommandTimeout => _einstellungen.CommandTimeout;

        /// <inheritdoc />
        public override void Open() => OpenAsync(CancellationToken.None).GetAwaiter().GetResult();

        /// <inheritdoc />
        public override async Task OpenAsync(CancellationToken cancellationToken)
        {
            if (_zustand != ConnectionState.Closed)
                throw new InvalidOperationException("Die Verbindung ist bereits geöffnet.");
            var e = _einstellungen;
            e.PruefeUnterstuetzt();
            // Die laufende Transaktion wird vor dem Verbinden festgehalten und nach dem Öffnen eingetragen.
            var laufende = e.Enlist ? System.Transactions.Transaction.Current : null;
            var kontext = BaueKontext();
            // Der Anmeldeweg wird vor dem Pool gewählt; er geht in den Pool-Zusatz ein.
            TdsAnmeldeweg.Bestimme(e, kontext);
            // This is used only to name the target in errors. A named pipe gives
            // "np:\\server\pipe\bank", a port gives "db1,1433", and an instance name gives
            // "db1\inst".
            var ziel = TdsConnectionStringBuilder.Pipe(e.DataSource) is var np and not null ? $"np:\\\\{np.Value.Rechner}\\pipe\\{np.Value.Name}" : e.Ziel() switch
            {
                var (rechner, port, _) when port is int p => $"{rechner},{p}",
                (var rechner, _, var instanz) => $"{rechner}\\{instanz}",
            };
            // Gesamtgrenze des Verbindens (ConnectTimeout): 0 heißt unbegrenzt.
            using var frist = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The timeout and the caller's token both end frist.Token. The caller's token is still
            // passed separately so the error translation can tell a cancellation from a timeout.
            if (e.ConnectTimeout > 0)
                frist.CancelAfter(TimeSpan.FromSeconds(e.ConnectTimeout));
            _zustand = ConnectionState.Connecting;
            try
            {
                TdsAnschluss uebernehmen;
                TdsPool? pool;
                if (e.Pooling)
                {
                    // Liefert der Pool keinen Anschluss, wird er neu geholt.
                    do
                    {
                        // The pool key includes the sign-in data chosen by TdsAnmeldeweg.Bestimme.
                        // Connections with the same string but different sign-in routes do not
                        // share lines.
                        pool = TdsPool.Fuer(_zeichenfolge, e.IntegratedSecurity, kontext.PoolZusatz, TestKontext?.Zeit);
                        // A null result means the pool gave nothing back, and the pool is looked
                        // up again. The loop has no count of its own and relies on frist.Token to
                        // end the waits.
                        uebernehmen = await pool.NimmAsync(Melde, frist.Token, cancellationToken, kontext).ConfigureAwait(false);
                    } while (uebernehmen is null);
                }
                else
                {
                    pool = null;
                    uebernehmen = await TdsAnschluss.VerbindeAsync(e, 0, Melde, frist.Token, kontext, null).ConfigureAwait(false);
                }
                // A pooled line may still carry the handler of the connection object that used it
                // before, so the handler is always replaced.
                uebernehmen.Sitzung.Meldung = Melde;
                uebernehmen.Sitzung.FehlerAlsMeldung = _fehlerAlsMeldung;
                _anschluss = uebernehmen;
                _letzteClientId = uebernehmen.Sitzung.ClientVerbindungsId;
                _pool = pool;
                // Open is set only after every field is in place. A failure before this point
                // leaves no half-open state.
                _zustand = ConnectionState.Open;
                // Nach dem Öffnen zeigt ConnectionString kein Kennwort mehr.
                _ohneKennwort = TdsConnectionStringBuilder.OhneKennwort(_zeichenfolge);
            }
            catch (Exception ex)
            {
                _zustand = ConnectionState.Closed;
                throw TdsFehler.Uebersetze(ex, cancellationToken.IsCancellationRequested, $"beim Anmelden an {ziel}");
            }
            // This is raised outside the try, so an exception thrown by a handler is not
            // translated into a sign-in error.
            OnStateChange(new StateChangeEventArgs(ConnectionState.Closed, ConnectionState.Open));
            // Enlisting needs an open connection, so it comes after Open. If it fails, the
            // connection is closed again so Open never returns a connection outside the ambient
            // transaction.
            if (laufende is not null)
            {
                try { EnlistTransaction(laufende); }
                catch { Close(); throw; }
            }
        }

        /// <summary>Trägt die Verbindung in eine verteilte Transaktion ein; <c>null</c> ändert nichts.</summary>
        public override void EnlistTransaction(System.Transactions.Transaction? transaction)
        {
            PruefeBereit();
            // Enlisting again, even in the same transaction, throws while one is open; null is
            // then a no-op.
            if (_verteilung is { Offen: true })
            {
                if (transaction is not null)
                    throw new InvalidOperationException("Die Verbindung ist schon in eine Transaktion eingetragen.");
                return;
            }
            if (transaction is null)
                return;
            // A connection carries either a local transaction or a distributed one, never both.
            if (OffeneTransaktion is not null)
                throw new InvalidOperationException("Auf der Verbindung läuft eine lokale Transaktion; sie kann sich nicht in eine verteilte eintragen.");
            _verteilung = TdsVerteilung.Eintragen(transaction, this);
        }

        internal void LoeseVerteilung(TdsVerteilung verteilung)
        {
            // A finish signal from an earlier distributed transaction must not clear the current
            // one.
            if (!ReferenceEquals(_verteilung, verteilung))
                return;
            _verteilung = null;
            // Die Verteilung ist beendet: die Sitzung hat keine Transaktion mehr.
            if (_anschluss is not null)
                _anschluss.Sitzung.Transaktion = 0;
            // A holder exists only to carry the line until the distributed transaction ends, so it
            // closes itself here.
            if (_halter)
                Close();
        }

        /// <summary>Übergibt den Anschluss einer offenen Verteilung an eine Halterverbindung, die ihn bis zum Ende der Verteilung hält; diese Verbindung ist danach geschlossen.</summary>
        bool Abspalten()
        {
            // A holder never splits off again, and a split happens only while a distributed
            // transaction is still open. Otherwise Close returns or discards the line as usual.
            if (_halter || _verteilung is not { Offen: true } verteilung)
                return false;
            // The holder is built from the same raw string. It lands in the same pool group when
            // the distributed transaction finishes and LoeseVerteilung closes it.
            var halterin = new TdsConnection(_zeichenfolge) { _halter = true };
            // All fields move in one step under the lock. Afterwards this object holds nothing, so
            // closing or disposing it again cannot give away the holder's line.
            using (_zustandssperre.EnterScope())
            {
                halterin._anschluss = _anschluss;
                halterin._pool = _pool;
                halterin._verteilung = verteilung;
                halterin._zustand = ConnectionState.Open;
                _anschluss = null;
                _pool = null;
                _verteilung = null;
                Transaktion = null;
                _zustand = ConnectionState.Closed;
            }
            verteilung.Uebernimm(halterin);
            // Only this connection reports Open to Closed. The holder was never opened through
            // OpenAsync and raises no event.
            OnStateChange(new StateChangeEventArgs(ConnectionState.Open, ConnectionState.Closed));
            return true;
        }

        TdsAnmeldeKontext BaueKontext() => new()
        {
            AccessToken = _accessToken, AccessTokenCallback = _accessTokenCallback, DeviceCodeCallback = DeviceCodeCallback,
            SspiFabrik = TestKontext?.SspiFabrik, FqdnAufloeser = TestKontext?.FqdnAufloeser, Entra = TestKontext?.Entra, Zeit = TestKontext?.Zeit,
            SmpStromHaken = TestKontext?.SmpStromHaken,
        };

        /// <inheritdoc />
        public override void Close()
        {
            TdsDataReader[] marsLeser;
            // The readers are copied under the lock, and closing them runs outside it.
            using (_zustandssperre.EnterScope())
                marsLeser = [.. _marsLeser];
            // This is judged before the readers are closed. Any open reader may leave unread
            // response data on the line, so the connection is then handed back as not healthy and
            // is never split off to a holder connection.
            bool gesund = OffenerLeser is null && marsLeser.Length == 0;
            foreach (var leser in marsLeser)
                leser.SchliesseOhneLesen();
            OffenerLeser?.SchliesseOhneLesen();
            // Mit offener Verteilung behält eine Halterverbindung den Anschluss.
            if (gesund && Abspalten())
                return;
            GibAb(null, 0, gesund);
        }

        /// <summary>Leert den Pool der Verbindungszeichenfolge.</summary>
        public static void ClearPool(TdsConnection connection)
        {
            ArgumentNullException.ThrowIfNull(connection);
            // The group is chosen by the raw string only, so strings written differently fall into
            // different groups.
            Pool<TdsAnschluss>.LeereGruppe(connection._zeichenfolge);
        }

        /// <summary>Leert alle Pools.</summary>
        public static void ClearAllPools() => Pool<TdsAnschluss>.LeereAlle();

        /// <summary>Registriert Schlüsselspeicher der Spaltenverschlüsselung für alle Verbindungen.</summary>
        public static void RegisterColumnEncryptionKeyStoreProviders(IDictionary<string, TdsColumnEncryptionKeyStoreProvider> customProviders)
            => TdsSchluesselring.RegistriereGlobal(customProviders);

        /// <summary>Die Gültigkeit der zwischengespeicherten Spaltenschlüssel; nicht negativ.</summary>
        public static TimeSpan ColumnEncryptionKeyCacheTtl
        {
            get => TdsSchluesselring.GlobaleGueltigkeit;
            set
            {
                // Zero is accepted.
                if (value < TimeSpan.Zero)
                    throw new ArgumentOutOfRangeException(nameof(value), "Die Gültigkeit darf nicht negativ sein.");
                TdsSchluesselring.GlobaleGueltigkeit = value;
            }
        }

        /// <summary>Registriert Schlüsselspeicher der Spaltenverschlüsselung für diese Verbindung.</summary>
        public void RegisterColumnEncryptionKeyStoreProvidersOnConnection(IDictionary<string, TdsColumnEncryptionKeyStoreProvider> customProviders)
            => Schluesselspeicher = TdsSchluesselring.Pruefe(customProviders);

        /// <summary>Die Schlüsselspeicher dieser Verbindung.</summary>
        internal IReadOnlyDictionary<string, TdsColumnEncryptionKeyStoreProvider>? Schluesselspeicher { get; private set; }

        /// <summary>Ob die Einstellungen die Spaltenverschlüsselung einschalten.</summary>
        internal bool SpaltenverschluesselungAn => _einstellungen.SpaltenverschluesselungAn;

        /// <summary>Schließt die Verbindung wie <see cref="Close"/>.</summary>
        public override Task CloseAsync() { Close(); return Task.CompletedTask; }

        /// <inheritdoc />
        public override void ChangeDatabase(string databaseName)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(databaseName);
            // A closing bracket is doubled, so "a]b" becomes "USE [a]]b]". The command carries the
            // open transaction because PruefeTransaktion demands it.
            using var befehl = new TdsCommand("USE [" + databaseName.Replace("]", "]]", StringComparison.Ordinal) + "]", this) { Transaction = OffeneTransaktion };
            befehl.ExecuteNonQuery();
        }

        internal TdsTransaction? Transaktion { get; private set; }

        /// <summary>
        /// A transaction that has already ended counts as none.
        /// </summary>
        internal TdsTransaction? OffeneTransaktion => Transaktion is { IstBeendet: false } t ? t : null;

        internal void TransaktionBeendet(TdsTransaction transaktion)
        {
            // A finish call from an older transaction must not clear the current one.
            if (ReferenceEquals(Transaktion, transaktion))
                Transaktion = null;
        }

        /// <summary>Eine neue Transaktion auf der Verbindung (Vorgabe <see cref="IsolationLevel.Unspecified"/>).</summary>
        public TdsTransaction BeginTransaction() => BeginTransaction(IsolationLevel.Unspecified);

        /// <summary>Eine Transaktion mit der gewünschten Isolationsstufe.</summary>
        public TdsTransaction BeginTransaction(IsolationLevel isolationLevel)
            => BeginTransaktionAsync(isolationLevel, CancellationToken.None).GetAwaiter().GetResult();

        /// <inheritdoc />
        public new ValueTask<TdsTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default)
            => BeginTransactionAsync(IsolationLevel.Unspecified, cancellationToken);

        /// <inheritdoc />
        public new async ValueTask<TdsTransaction> BeginTransactionAsync(IsolationLevel isolationLevel, CancellationToken cancellationToken = default)
            => await BeginTransaktionAsync(isolationLevel, cancellationToken).ConfigureAwait(false);

        /// <inheritdoc />
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => BeginTransaction(isolationLevel);

        /// <inheritdoc />
        protected override async ValueTask<DbTransaction> BeginDbTransactionAsync(IsolationLevel isolationLevel, CancellationToken cancellationToken)
            => await BeginTransaktionAsync(isolationLevel, cancellationToken).ConfigureAwait(false);

        async Task<TdsTransaction> BeginTransaktionAsync(IsolationLevel stufe, CancellationToken abbruch)
        {
            // These numbers go into the Begin request. Unknown levels are rejected before the
            // state of the connection is checked.
            byte stufenzahl = stufe switch
            {
                IsolationLevel.Unspecified => 0,
                IsolationLevel.ReadUncommitted => 1,
                IsolationLevel.ReadCommitted => 2,
                IsolationLevel.RepeatableRead => 3,
                IsolationLevel.Serializable => 4,
                IsolationLevel.Snapshot => 5,
                // Chaos kennt SQL Server nicht.
                _ => throw new ArgumentOutOfRangeException(nameof(stufe), stufe, "Diese Isolationsstufe kennt SQL Server nicht (Chaos wird nicht unterstützt)."),
            };
            PruefeBereit();
            if (OffeneTransaktion is not null)
                throw new InvalidOperationException("Auf dieser Verbindung läuft schon eine Transaktion; parallele Transaktionen gibt es nicht.");
            // The current descriptor is sent along, and it is 0 when no transaction runs.
            await FuehreTransaktionsanfrageAusAsync(TdsTransaktionsanfrage.Begin(Sitzung.Transaktion, stufenzahl), abbruch).ConfigureAwait(false);
            // The server's answer writes the descriptor into the session; 0 means nothing was
            // begun.
            var deskriptor = Sitzung.Transaktion; // aus ENVCHANGE 8 der Antwort
            if (deskriptor == 0)
                throw new TdsException("Der Server hat die Transaktion nicht begonnen (kein Deskriptor in ENVCHANGE 8).");
            return Transaktion = new TdsTransaction(this, stufe, deskriptor);
        }

        /// <summary>Eine Transaktionsanfrage außerhalb eines Befehls.</summary>
        internal Task FuehreTransaktionsanfrageAusAsync(Memory<byte> nutzlast, CancellationToken abbruch)
        {
            PruefeBereit();
            return FuehreGanzAusAsync((kanal, token) => SendeAnfrageAsync(TdsMessageType.TransactionManagerRequest, nutzlast, token, kanal: kanal),
                "bei der Transaktionsanfrage", abbruch);
        }

        /// <summary>Stellt FMTONLY und NO_BROWSETABLE nach einem Schemaabruf zurück, sobald kein MARS-Leser sie mehr braucht.</summary>
        internal async Task StelleOptionenZurueckAsync(CancellationToken abbruch)
        {
            if (!Sitzung.OptionenAn)
                return;
            // Any MARS reader still marked with options defers the reset to a later call.
            if (Mars)
                lock (_zustandssperre)
                    foreach (var leser in _marsLeser)
                        if (leser.MitOptionen) return;
            // The count is read before the reset is sent and then handed back. Schema queries
            // begun while the reset is in flight can then be told apart from the ones the reset
            // covers.
            int gesehen = Sitzung.OptionenGezaehlt;
            await FuehreGanzAusAsync((kanal, token) => SendeStapelAsync("SET FMTONLY OFF; SET NO_BROWSETABLE OFF;", token, kanal),
                "bei der Rückstellung von FMTONLY", abbruch).ConfigureAwait(false);
            Sitzung.OptionenZurueckgestellt(gesehen);
        }

        /// <summary>Ein Auftrag ohne Ergebnismengen, dessen Antwort ganz gelesen wird; liefert die Zahl der betroffenen Zeilen.</summary>
        async Task<long> FuehreGanzAusAsync(Func<TdsKanal, CancellationToken, ValueTask> sende, string kontext, CancellationToken abbruch)
        {
            abbruch.ThrowIfCancellationRequested();
            await StelleSitzungWiederHerAsync(abbruch).ConfigureAwait(false);
            var kanal = await NimmKanalAsync(abbruch, abbruch).ConfigureAwait(false);
            var leser = new TdsDataReader(this, kanal, CommandBehavior.Default, new CancellationTokenSource(), CommandTimeout, abbruch);
            try
            {
                // Ein Abbruch des Aufrufers bricht den Leser ab.
                using var meldung = abbruch.UnsafeRegister(static l => ((TdsDataReader)l!).Abbrechen(Abbruchgrund.Token), leser);
                leser.PruefeVorSenden();
                try
                {
                    // Das Senden hat eine eigene Frist von CommandTimeout Sekunden.
                    using var senden = new Wartefrist(CommandTimeout, Zeit, CancellationToken.None);
                    await sende(kanal, senden.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Eine halb gesendete Anfrage macht die Leitung unbrauchbar.
                    Abreissen();
                    throw TdsFehler.Uebersetze(ex, abbruch.IsCancellationRequested, kontext);
                }
                leser.AnfrageGesendet();
                await leser.VerwerfeRestAsync().ConfigureAwait(false);
                var betroffen = kanal.Antwort.ZeilenBetroffen;
                var fehler = kanal.Antwort.Fehler;
                // The error list is cleared before throwing so the errors do not show up again in
                // the next answer on this channel. Only class 20 or above tears the connection
                // down; lower classes leave it usable.
                if (fehler.Count > 0)
                {
                    // Ab Klasse 20 ist die Verbindung verloren.
                    var ausnahme = new TdsException(fehler.ToArray());
                    bool schwerer = fehler.Exists(m => m.Class >= 20);
                    fehler.Clear();
                    if (schwerer) Abreissen();
                    throw ausnahme;
                }
                return betroffen;
            }
            finally
            {
                await leser.DisposeAsync();
            }
        }

        /// <summary>Die Massenkopie: erst der Ankündigungsauftrag, dann der Strom als eigener Brief über dieselbe Leitung.</summary>
        internal async Task<long> MassenkopieStromAsync(string ankuendigung, Memory<byte> strom, CancellationToken abbruch)
        {
            PruefeBereit();
            // Without MARS both messages use the one main line, in order. The row count returned
            // is that of the stream; the announcement's count is discarded.
            if (Mars)
                throw new TdsException("Die Massenkopie braucht eine Verbindung ohne MARS (MultipleActiveResultSets=false), damit Ankündigung und Strom über dieselbe Leitung gehen.");
            await FuehreGanzAusAsync((kanal, token) => SendeStapelAsync(ankuendigung, token, kanal), "bei der Ankündigung der Massenkopie", abbruch).ConfigureAwait(false);
            return await FuehreGanzAusAsync((kanal, token) => SendeAnfrageAsync(TdsMessageType.BulkLoad, strom, token, kanal: kanal), "beim Massenkopierstrom", abbruch).ConfigureAwait(false);
        }

        protected override DbCommand CreateDbCommand() => new TdsCommand(null, this);

        /// <summary>Ein leerer Befehl dieser Verbindung.</summary>
        public new TdsCommand CreateCommand() => new(null, this);

        /// <summary>Die Verbindung legt Stapel an.</summary>
        public override bool CanCreateBatch => true;

        /// <summary>Ein leerer Stapel dieser Verbindung.</summary>
        public new TdsBatch CreateBatch() => new(this, null);

        /// <inheritdoc />
        protected override DbBatch CreateDbBatch() => new TdsBatch(this, null);

        /// <inheritdoc/>
        public override DataTable GetSchema() => TdsSchema.Hole(this, "MetaDataCollections", null);

        /// <inheritdoc/>
        public override DataTable GetSchema(string collectionName) => TdsSchema.Hole(this, collectionName, null);

        /// <inheritdoc/>
        public override DataTable GetSchema(string collectionName, string?[] restrictionValues) => TdsSchema.Hole(this, collectionName, restrictionValues);

        /// <summary>Ein Auftrag mit Stapeltext (die parametrisierten Wege sind die Art rpc durch den TdsCommand).</summary>
        internal ValueTask SendeStapelAsync(string text, CancellationToken abbruch, TdsKanal? kanal = null)
        {
            // This is only a starting size: 22 bytes for the header block plus 2 bytes per UTF-16
            // character. "SELECT 1" gives 22 + 16 = 38.
            var kopf = new TdsSchreiber(22 + text.Length * 2);
            kopf.AllHeaders(Sitzung.Transaktion);
            kopf.Unicode(text);
            return SendeAnfrageAsync(TdsMessageType.SqlBatch, kopf.Geschrieben, abbruch, kanal: kanal);
        }

        /// <summary>Die Transaktion des Befehls gegen die der Verbindung (SqlConnection-Richtung: mit offener Transaktion braucht der Befehl die ihre, und nur die).</summary>
        internal void PruefeTransaktion(TdsTransaction? eigene)
        {
            if (eigene is not null && !ReferenceEquals(eigene.Eigentuemer, this))
                throw new InvalidOperationException("Die Transaktion des Befehls gehört zu einer anderen Verbindung.");
            // With an open transaction T, a command must carry exactly T; a command with no
            // transaction or another one is rejected. A transaction that has already ended counts
            // as none.
            if (OffeneTransaktion is not null && !ReferenceEquals(eigene, OffeneTransaktion))
                throw new InvalidOperationException("Auf der Verbindung läuft eine Transaktion; der Befehl muss sie über Transaction tragen.");
        }

        /// <summary>Startet einen Auftrag (Art SqlBatch oder rpc) und gibt den Leser der Ergebnisse zurück.</summary>
        internal async Task<TdsDataReader> StarteAnfrageAsync(TdsTransaction? transaktion, Func<TdsAnfrage> vorbereitung, CommandBehavior behavior, bool sammeln, int zeitlimit, Action<TdsDataReader> beiLeser, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            PruefeBereit();
            PruefeTransaktion(transaktion);
            // Die Anfrage wird erst nach den Prüfungen vorbereitet.
            var anfrage = vorbereitung();
            // Eine zwischen den Anfragen abgebrochene Leitung wird vor dem Senden wiederhergestellt.
            await StelleSitzungWiederHerAsync(cancellationToken).ConfigureAwait(false);
            await StelleOptionenZurueckAsync(cancellationToken).ConfigureAwait(false);
            // Das Senden hat eine eigene Frist; mit MARS gilt sie auch für das Warten auf eine Sitzung.
            using var senden = new Wartefrist(zeitlimit, Zeit, CancellationToken.None);
            // Without MARS the channel wait gets no token. Only MARS waits are bounded by the send
            // timeout or cancelled by the caller.
            using var suche = Mars ? CancellationTokenSource.CreateLinkedTokenSource(senden.Token, cancellationToken) : null;
            var kanal = await NimmKanalAsync(suche?.Token ?? default, cancellationToken).ConfigureAwait(false);
            // Die Entschlüsselung steht vor dem ersten Lesen bereit.
            kanal.Antwort.Entschluesselung = anfrage.Entschluesselung;
            kanal.Antwort.EntschluesselungJeBefehl = anfrage.EntschluesselungJeBefehl;
            var zeitwaechter = new CancellationTokenSource();
            var leser = new TdsDataReader(this, kanal, behavior, zeitwaechter, zeitlimit, cancellationToken);
            // The reader is registered before sending so that Close, FuehrtLeser and a restore see
            // it while the request is in flight. With MARS, OffenerLeser is simply the last one
            // started.
            lock (_zustandssperre)
            {
                OffenerLeser = leser;
                if (Mars) _marsLeser.Add(leser);
            }
            if (anfrage.MitOptionen)
            {
                // The reader is marked so a concurrent reset on another MARS reader waits for it.
                leser.MitOptionen = true;
                Sitzung.OptionenBegonnen();
            }
            beiLeser(leser);
            if (sammeln) leser.Sammle();
            leser.NachAntwort = anfrage.NachAntwort;
            try
            {
                // Die Zeitüberschreitung des Lesers und der Abbruch des Aufrufers beenden das Lesen gemeinsam.
                using var verbunden = CancellationTokenSource.CreateLinkedTokenSource(zeitwaechter.Token, cancellationToken);
                // Ein Abbruch des Aufrufers bricht den Leser ab.
                using var meldung = cancellationToken.UnsafeRegister(static l => ((TdsDataReader)l!).Abbrechen(Abbruchgrund.Token), leser);
                leser.PruefeVorSenden();
                try
                {
                    if (anfrage.Nutzlast is { } nutzlast)
                        await SendeAnfrageAsync(TdsMessageType.Rpc, nutzlast, senden.Token, anfrage.Abschnitte, kanal).ConfigureAwait(false);
                    else
                        await SendeStapelAsync(anfrage.Text!, senden.Token, kanal).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not TdsException)
                {
                    // Eine halb gesendete Anfrage macht die Leitung unbrauchbar.
                    Abreissen();
                    throw TdsFehler.Uebersetze(ex, cancellationToken.IsCancellationRequested, "beim Senden der Anfrage");
                }
                leser.AnfrageGesendet();
                // Liest bis zur ersten Ergebnismenge.
                await leser.ErsteMengeAsync(verbunden.Token, cancellationToken).ConfigureAwait(false);
                return leser;
            }
            catch
            {
                // The reader is disposed on any failure after registration, so no dead reader
                // blocks the connection.
                await leser.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>Stellt einen zwischen den Anfragen abgebrochenen Anschluss durch eine neue Anmeldung mit den Sitzungsdaten wieder her, wenn weder ein Leser noch eine Transaktion offen ist (ConnectRetryCount, ConnectRetryInterval, ConnectTimeout je Versuch).</summary>
        async ValueTask StelleSitzungWiederHerAsync(CancellationToken abbruch)
        {
            var alt = _anschluss;
            // A session is restored only when it is restorable, the line broke between requests,
            // and no transaction descriptor is live. A session with a live transaction descriptor
            // cannot be restored by a new sign-in.
            if (alt?.Sitzung.Wiederherstellung is not { Wiederherstellbar: true } wiederherstellung || alt.Sitzung.Transaktion != 0 || !alt.Abgebrochen)
                return;
            // An open reader still refers to the old line, so restoring now would hand the reader
            // and later commands different lines.
            lock (_zustandssperre)
                if (OffenerLeser is not null || _marsLeser.Count > 0)
                    return;
            var einstellungen = _einstellungen;
            var daten = wiederherstellung.Wiederanmeldung(alt.Sitzung);
            Exception? fehler = null;
            // With ConnectRetryCount 0 there is no attempt at all, and the connection is torn down
            // with a dedicated message. With 3 attempts, an interval of 10 and a ConnectTimeout of
            // 15, the worst case is two 10 second waits plus three 15 second attempts.
            for (int versuch = 0; versuch < einstellungen.ConnectRetryCount; versuch++)
            {
                if (versuch > 0)
                    await Task.Delay(TimeSpan.FromSeconds(einstellungen.ConnectRetryInterval), Zeit, abbruch).ConfigureAwait(false);
                using var frist = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
                if (einstellungen.ConnectTimeout > 0)
                    frist.CancelAfter(TimeSpan.FromSeconds(einstellungen.ConnectTimeout));
                try
                {
                    var anschluss = await TdsAnschluss.VerbindeAsync(einstellungen, alt.Poolstand, Melde, frist.Token, BaueKontext(), daten).ConfigureAwait(false);
                    anschluss.Sitzung.Meldung = Melde;
                    anschluss.Sitzung.FehlerAlsMeldung = _fehlerAlsMeldung;
                    // The new line takes the place of the old one under the lock, so GibAb and
                    // FuehrtLeser never see a connection without a line. The old line is released
                    // only after the swap.
                    lock (_zustandssperre)
                    {
                        _anschluss = anschluss;
                        alt.Leitung.Abgeben();
                    }
                    alt.Dispose();
                    return;
                }
                catch (Exception ex) when (!abbruch.IsCancellationRequested)
                {
                    fehler = ex;
                }
            }
            // Only after every attempt has failed is the connection torn down. The last attempt's
            // error is reported.
            Abreissen();
            throw TdsFehler.Uebersetze(fehler ?? new TdsException("ConnectRetryCount ist 0."), false, "beim Wiederherstellen der Sitzung nach dem Abbruch der Leitung");
        }

        /// <summary>Sendet eine Anfrage (Art SqlBatch, rpc, Transaktionsanfrage oder Massenkopie) über den gegebenen Kanal oder die Hauptsitzung.</summary>
        internal async ValueTask SendeAnfrageAsync(TdsMessageType art, Memory<byte> nutzlast, CancellationToken abbruch, int abschnitte = 0, TdsKanal? kanal = null)
        {
            var sitzung = Sitzung;
            kanal ??= Anschluss.Haupt;
            // This takes the session-reset flag for this one request. If sending fails, the flag
            // is set again so the next request still carries the reset instead of losing it.
            bool zuruecksetzen = sitzung.NimmZuruecksetzen();
            kanal.ZaehleAnfrage(nutzlast);
            try
            {
                await kanal.Leitung.SendeAsync(art, nutzlast, zuruecksetzen, abbruch).ConfigureAwait(false);
            }
            catch
            {
                kanal.BeendeAnfrage();
                if (zuruecksetzen)
                    sitzung.Zuruecksetzen = true; // die nächste Anfrage setzt die Sitzung zurück
                throw;
            }
            // Die Antwort auf diese Anfrage beginnt.
            kanal.Antwort.Beginne(abschnitte);
        }

        /// <summary>Eine Sitzung für die Anfrage: die Hauptsitzung oder mit MARS eine eigene.</summary>
        async ValueTask<TdsKanal> NimmKanalAsync(CancellationToken abbruch, CancellationToken vomAufrufer = default)
        {
            var anschluss = Anschluss;
            try
            {
                return await anschluss.NimmKanalAsync(abbruch).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not TdsException)
            {
                // Ist der SMP-Strom unbrauchbar, ist die Verbindung verloren.
                var smp = anschluss.Smp;
                // A broken SMP stream takes every MARS session with it, so the whole connection is
                // torn down.
                if (smp is { Brauchbar: false }) Abreissen();
                throw TdsFehler.Uebersetze(ex, vomAufrufer.IsCancellationRequested, "beim Öffnen einer MARS-Sitzung");
            }
        }

        /// <summary>Ob der Leser auf dieser Verbindung noch offen ist.</summary>
        internal bool FuehrtLeser(TdsDataReader leser)
        {
            lock (_zustandssperre)
                return ReferenceEquals(OffenerLeser, leser) || _marsLeser.Contains(leser);
        }

        /// <summary>Trägt den Leser als beendet aus.</summary>
        internal void LeserBeendet(TdsDataReader leser)
        {
            lock (_zustandssperre)
            {
                _marsLeser.Remove(leser);
                if (ReferenceEquals(OffenerLeser, leser))
                    OffenerLeser = null;
            }
        }

        /// <inheritdoc />
        protected override DbProviderFactory DbProviderFactory => TdsProviderFactory.Instance;

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }

        internal void PruefeBereit()
        {
            if (_zustand != ConnectionState.Open)
                throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");
            // Without MARS only one reader may run at a time, and with MARS any number may.
            if (OffenerLeser is not null && !Mars)
                throw new InvalidOperationException("Auf dieser Verbindung ist noch ein Leser offen; zuerst schliessen (oder MultipleActiveResultSets=true verwenden).");
        }

        internal void Abreissen() => GibAb(null, 0, false);
        internal void Abreissen(TdsLeitung nur, int ausgabe) => GibAb(nur, ausgabe, false);

        /// <summary>Gibt den Anschluss ab, an den Pool oder verworfen; mit <paramref name="nur"/> nur, wenn der Anschluss noch diese Leitung mit dieser Ausgabe hat.</summary>
        void GibAb(TdsLeitung? nur, int ausgabe, bool heil)
        {
            ConnectionState vorher;
            TdsAnschluss? anschluss;
            TdsPool? pool;
            lock (_zustandssperre)
            {
                // A tear-down request names the line and its issue number. If the connection has
                // since moved to another line, or the same line has been issued anew, the stale
                // request does nothing. So a late failure of an old reader cannot close a
                // connection that was restored or reopened.
                if (nur is not null && (!ReferenceEquals(_anschluss?.Leitung, nur) || nur.Ausgabe != ausgabe))
                    return;
                vorher = _zustand;
                anschluss = _anschluss;
                pool = _pool;
                _anschluss = null;
                _pool = null;
                Transaktion = null;
                OffenerLeser = null;
                _marsLeser.Clear();
                _zustand = ConnectionState.Closed;
                // The line is released inside the lock, while returning it to the pool or
                // disposing it happens outside.
                anschluss?.Leitung.Abgeben();
            }
            if (anschluss is not null)
            {
                if (pool is null) anschluss.Dispose();
                else pool.Gib(anschluss, heil);
            }
            // Closing an already closed connection raises no event.
            if (vorher != ConnectionState.Closed)
                OnStateChange(new StateChangeEventArgs(vorher, ConnectionState.Closed));
        }

        void Melde(TdsError meldung)
        {
            // Ein Fehler im Handler des Aufrufers stört das Lesen nicht.
            try
            {
                // Handler exceptions are swallowed so that reading the server's answer goes on.
                InfoMessage?.Invoke(this, new TdsInfoMessageEventArgs(new TdsErrorCollection([meldung])));
            }
            catch (Exception)
            {
            }
        }
    }
}
