/*
 * Opens a server session, either taken from a pool keyed by the connection string or connected
 * directly, and then runs every command over that one wire. Each command first passes PruefeOffen,
 * PruefeOhneLeser and VorAuftragAsync, gets a MyFrist from NeuerAuftrag, flushes queued statement
 * closes with SchliesseOffeneAsync and ends in BeendeLauf. Prepared statements are split two ways:
 * durable ones are cached in _vorbereitungen, while transient ids wait in _zuSchliessen until the
 * next command sends them. Failures pass through Scheitern, which keeps the session for harmless
 * errors and otherwise drops it. GibAb resets all per-session state and either disposes the
 * session or hands it back to the pool.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.Data.Gemeinsam;
using Wellavik.Data.MySql.Protokoll;

namespace Wellavik.Data.MySql;

/// <summary>
/// Eine Verbindung zum Datenbankserver.
/// </summary>
public sealed class MySqlConnection : DbConnection
{
    /// <summary>
    /// Password-free form of the connection string, set only after a successful open and cleared by
    /// the setter. The getter prefers it, so the password stops being readable once the connection
    /// has opened.
    /// </summary>
    private string _ohneKennwort;
    /// <summary>
    /// Only Closed, Connecting and Open are assigned in this class. Connecting is visible only
    /// while OpenAsync is awaiting.
    /// </summary>
    private ConnectionState _zustand = ConnectionState.Closed;
    /// <summary>
    /// _leitung, _sitzung and _anschluss are all taken from one MyAnschluss on open and all nulled
    /// together in GibAb. _anschluss being null is the test for "nothing to release".
    /// </summary>
    private MyLeitung _leitung;
    private MySitzung _sitzung;
    private MyAnschluss _anschluss;
    /// <summary>
    /// Null for an unpooled connection. This field decides whether closing disposes the MyAnschluss
    /// or returns it to the pool.
    /// </summary>
    private MyPool _pool;
    /// <summary>
    /// Extra text mixed into the pool key. Its setter clears _poolSchluessel so the key is rebuilt.
    /// </summary>
    private string _poolZusatz;
    /// <summary>
    /// Cached pool key, computed lazily by OpenAsync or ClearPool. It is reset whenever the
    /// connection string or _poolZusatz changes.
    /// </summary>
    private string _poolSchluessel;
    private MySqlDataSource _quelle;
    /// <summary>
    /// The one reader that currently owns the wire. While it is set, PruefeOhneLeser rejects every
    /// new command, and SchliesseOffeneAsync() does nothing.
    /// </summary>
    private MySqlDataReader _leser;
    /// <summary>
    /// Cancellation handle of the running command, replaced by NeuerAuftrag and cleared by
    /// BeendeLauf or GibAb. BrichAb and IstHeilerAbbruch read it without a lock; volatile makes
    /// each read see the latest assignment.
    /// </summary>
    private volatile MyAbbruch _lauf;
    /// <summary>
    /// Handle of the last finished command that did send a server cancel request. VorAuftragAsync
    /// checks it once before the next command and then clears it.
    /// </summary>
    private MyAbbruch _vorigerAbbruch;
    /// <summary>
    /// The transaction object handed to the caller. TransaktionFertig, PruefeTransaktion,
    /// BeendeTransaktion and GibAb are the places that clear it.
    /// </summary>
    private MySqlTransaction _transaktion;

    /// <summary>
    /// Serverfehler compares against this number to mark the open transaction as rolled back by the
    /// server.
    /// </summary>
    private const int Deadlock = 1213;

    /// <summary>
    /// In StufeZuruecksetzenAsync, this error switches the query from transaction_isolation to
    /// tx_isolation.
    /// </summary>
    private const int UnbekannteVariable = 1193;

    /// <summary>
    /// BrichAmServerAbAsync swallows this error from KILL QUERY, because it means the thread had
    /// already ended.
    /// </summary>
    private const int UnbekannterFaden = 1094;
    /// <summary>
    /// The raw string as set, password included. It feeds the pool key, the pool lookup and the
    /// separate connection used for server-side cancels.
    /// </summary>
    private string _zeichenfolge = string.Empty;
    /// <summary>
    /// Parsed settings. The setter replaces the whole builder rather than changing it in place.
    /// </summary>
    private MySqlConnectionStringBuilder _einstellungen = new();
    /// <summary>
    /// Cache of durable prepared statements. OpenAsync swaps in the MyAnschluss's own instance so
    /// cached ids follow the server session through the pool, and GibAb swaps in a fresh empty one.
    /// </summary>
    private MyVorbereitungen _vorbereitungen = new();
    /// <summary>
    /// Statement ids waiting for COM_STMT_CLOSE. They are drained last-in first-out before the next
    /// command goes out.
    /// </summary>
    private List<uint> _zuSchliessen = new();
    /// <summary>
    /// Parameter lists of stored procedures, keyed as "schema\0name". A null value is cached too,
    /// and means "no parameters or no such procedure", so the lookup is not repeated.
    /// </summary>
    private Dictionary<string, List<(string Name, ParameterDirection Richtung)>?> _prozeduren = new(StringComparer.Ordinal);

    /// <summary>
    /// Largest chunk, in bytes, of one COM_STMT_SEND_LONG_DATA packet. The Langdeckel setter
    /// rejects zero and negative values.
    /// </summary>
    private int _langdeckel = 1048576;
    // Die für LOAD DATA LOCAL angemeldeten Ströme, nach ihrem Namen in der Anweisung.
    private readonly Dictionary<string, Stream> _dateistroeme = new(StringComparer.Ordinal);

    /// <summary>
    /// Server cancel request still running from the previous command. VorAuftragAsync awaits it
    /// before anything new is sent.
    /// </summary>
    private Task _letzteAnfrage = Task.CompletedTask;

    /// <summary>
    /// Endpoint passed to MyAnschluss.VerbindeAsync on the unpooled path. BrichAmServerAbAsync sets
    /// it so its second connection reaches the same server endpoint.
    /// </summary>
    internal IPEndPoint? Zieladresse { get; set; }

    /// <summary>
    /// Time source handed to the pool, to every MyFrist and to every MyAbbruch.
    /// </summary>
    internal TimeProvider Zeit { get; set; } = TimeProvider.System;

    /// <summary>
    /// Passed to the connect and pool calls and written onto the Leitung after every open.
    /// </summary>
    internal int Paketdeckel { get; set; } = 268435456;

    /// <summary>
    /// Passed unchanged to each MyAbbruch that NeuerAuftrag creates.
    /// </summary>
    internal int Abbruchfrist { get; set; } = 5;

    /// <summary>
    /// When false, NeuerAuftrag attaches no MyAbbruch. The cancel connection built in
    /// BrichAmServerAbAsync sets it to false, so it can never start a cancel of its own.
    /// </summary>
    internal bool Abbruchfaehig { get; set; } = true;

    /// <summary>
    /// Every server cancel adds its target endpoint here, under a lock on the list itself.
    /// </summary>
    internal List<IPEndPoint> AbbruchZiele { get; } = [];

    /// <summary>
    /// Neue, noch nicht geöffnete Verbindung.
    /// </summary>
    public MySqlConnection()
    {
    }

    /// <summary>
    /// Neue, noch nicht geöffnete Verbindung mit der angegebenen Zeichenfolge.
    /// </summary>
    public MySqlConnection(string connectionString)
    {
        // Goes through the setter, so an unparsable string throws here and the instance is never
        // created.
        ConnectionString = connectionString;
    }

    /// <inheritdoc/>
    [System.Diagnostics.CodeAnalysis.AllowNull]
    public override string ConnectionString
    {
        // nach der Anmeldung ohne Kennwort
        get => _ohneKennwort ?? _zeichenfolge;
        // Parses first and assigns afterwards. If the MySqlConnectionStringBuilder constructor
        // throws, the previous string and settings stay in place.
        set
        {
            // Changing the string while open would detach the cached pool key and the settings
            // from the live session.
            if (_zustand != ConnectionState.Closed)
            {
                throw new InvalidOperationException("Die Verbindungszeichenfolge lässt sich nur bei geschlossener Verbindung ändern.");
            }

            _einstellungen = new MySqlConnectionStringBuilder(value);
            _zeichenfolge = value ?? string.Empty;
            // Both derived values belong to the old string: the password-free copy is rebuilt on
            // the next open, and the pool key on the next lookup.
            _ohneKennwort = null;
            _poolSchluessel = null;
        }
    }

    /// <inheritdoc/>
    public override string Database => _sitzung?.Datenbank ?? _einstellungen.Database;

    /// <inheritdoc/>
    public override string DataSource => _einstellungen.Server;

    /// <inheritdoc/>
    public override string ServerVersion
    {
        // Only an open session knows the server version, so asking while closed throws instead of
        // returning null.
        get => _sitzung?.ServerVersion ?? throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");
    }

    /// <summary>
    /// Server-Faden der Verbindung, 0 vor dem Öffnen.
    /// </summary>
    public int ServerThread => _sitzung is { } sitzung ? unchecked((int)sitzung.Verbindung) : 0;

    /// <summary>
    /// Ob der Server ein MariaDB-Server ist.
    /// </summary>
    public bool IsMariaDb => _sitzung?.IstMariaDb ?? false;

    /// <summary>
    /// Ob der Server ein WellavikSql-Server ist.
    /// </summary>
    public bool IsWellavikSql => _sitzung?.IstWellavikSql ?? false;

    /// <inheritdoc/>
    public override ConnectionState State => _zustand;

    /// <summary>
    /// Die Warnungen des Servers zu einem Auftrag.
    /// </summary>
    public event EventHandler<MySqlInfoMessageEventArgs>? InfoMessage;

    /// <summary>
    /// _sitzung, Leitung and Anschluss share the same guard: internal callers get a non-null value
    /// or an InvalidOperationException.
    /// </summary>
    internal MySitzung Sitzung => _sitzung ?? throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");

    internal MyLeitung Leitung => _leitung ?? throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");

    internal MySqlConnectionStringBuilder Einstellungen => _einstellungen;

    internal MyVorbereitungen Vorbereitungen => _vorbereitungen;

    internal int Langdeckel
    {
        get => _langdeckel;
        // For example, 0 or -5 throws ArgumentOutOfRangeException and leaves the old chunk size in
        // place.
        set => _langdeckel = value > 0 ? value : throw new ArgumentOutOfRangeException(nameof(value));
    }

    /// <inheritdoc/>
    public override void Open() => OpenAsync(CancellationToken.None).GetAwaiter().GetResult();

    /// <inheritdoc/>
    public override async Task OpenAsync(CancellationToken cancellationToken)
    {
        // Also rejects Connecting, so two overlapping OpenAsync calls on one instance cannot both
        // proceed.
        if (_zustand != ConnectionState.Closed)
        {
            throw new InvalidOperationException("Die Verbindung ist bereits geöffnet.");
        }

        MySqlConnectionStringBuilder einstellungen = _einstellungen;
        // Validates all settings before the state changes. An invalid combination throws while the
        // connection is still Closed and raises no event.
        einstellungen.PruefeGesamt();
        // An attached data source is checked before any network work starts.
        _quelle?.PruefeOffen();

        // Set before the first await. The catch block resets it to Closed on any failure.
        _zustand = ConnectionState.Connecting;
        try
        {
            MyPool? pool = null;
            MyAnschluss anschluss;
            if (einstellungen.Pooling)
            {
                // die Verbindungsfrist zählt auch das Warten auf den Pool
                using CancellationTokenSource frist = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // A ConnectionTimeout of 0 sets no deadline here, so only the caller's token can
                // stop the wait for the pool.
                if (einstellungen.ConnectionTimeout > 0)
                {
                    frist.CancelAfter(TimeSpan.FromSeconds(einstellungen.ConnectionTimeout));
                }

                // The key is computed at most once per string and Zusatz, and cached in
                // _poolSchluessel.
                string schluessel = _poolSchluessel ?? (_poolSchluessel = MyPool.Schluessel(_zeichenfolge, _poolZusatz));
                // Each pass looks the pool up again by key and asks it for an anschluss. A null
                // result leads to another lookup and try, bounded by the frist token.
                do
                {
                    pool = MyPool.Fuer(schluessel, _zeichenfolge, Zeit);
                    anschluss = await pool.NimmAsync(Zeit, Paketdeckel, frist.Token, cancellationToken).ConfigureAwait(false);
                }
                while (anschluss is null);
            }
            else
            {
                // Without pooling, a fresh anschluss is connected directly, optionally to
                // Zieladresse, and only the caller's token bounds it.
                anschluss = await MyAnschluss.VerbindeAsync(einstellungen, Zeit, Paketdeckel, 0, Zieladresse, cancellationToken)
                    .ConfigureAwait(false);
            }

            // Applied on every open, pooled anschlüsse included, so the current connection's
            // packet limit holds for this session.
            anschluss.Leitung.Paketdeckel = Paketdeckel;
            _anschluss = anschluss;
            _pool = pool;
            _leitung = anschluss.Leitung;
            _sitzung = anschluss.Sitzung;
            // The caches of prepared statements, pending closes and procedure lists come from the
            // anschluss. They stay valid for the same server session after a pool round trip.
            _vorbereitungen = anschluss.Vorbereitungen;
            _zuSchliessen = anschluss.ZuSchliessen;
            _prozeduren = anschluss.Prozeduren;
            // Set only after every field is filled, so PruefeOffen never sees Open with a null
            // Leitung or Sitzung.
            _zustand = ConnectionState.Open;

            _ohneKennwort = MySqlConnectionStringBuilder.OhneKennwort(_zeichenfolge);
        }
        catch (Exception ausnahme)
        {
            // All session fields are undone before translating the error, so a failed open leaves
            // the object as if it had never been opened.
            _leitung = null;
            _sitzung = null;
            _anschluss = null;
            _pool = null;
            _zustand = ConnectionState.Closed;
            // The translated error names the server and port. It also carries the timeout value
            // and the "Connection Timeout" key for timeout messages.
            throw MyFehler.Uebersetze(
                ausnahme,
                cancellationToken.IsCancellationRequested,
                $"beim Anmelden an {einstellungen.Server}:{einstellungen.Port}",
                einstellungen.ConnectionTimeout,
                "Connection Timeout");
        }

        // Raised outside the try block, so an exception from a StateChange handler does not close
        // the connection that has just opened.
        OnStateChange(new StateChangeEventArgs(ConnectionState.Closed, ConnectionState.Open));
    }

    /// <inheritdoc/>
    public override void Close()
    {
        // Closed or never opened: nothing to release, and no event is raised.
        if (_anschluss is null)
        {
            return;
        }

        // Unpooled sessions are dropped without further checks. Unlike CloseAsync, this
        // synchronous path sends no QUIT.
        if (_pool is null)
        {
            GibAb(verloren: false);
            return;
        }

        // A session still busy with a reader, a command or a pending cancel is not returned to the
        // pool as reusable.
        bool heil = Heil();
        // eine offene Transaktion wird vor der Rückgabe in den Pool zurückgerollt
        if (heil && (_sitzung.Status & MyStatus.InTransaktion) != 0)
        {
            // Blocks on the asynchronous rollback. If the rollback fails, heil becomes false and
            // the pool gets the anschluss marked as not reusable.
            heil = RollbackVorDerRueckgabeAsync().AsTask().GetAwaiter().GetResult();
        }

        GibAb(verloren: false, heil);
    }

    /// <inheritdoc/>
    public override async Task CloseAsync()
    {
        // Anything other than Open falls back to the synchronous Close, which handles both
        // "nothing to do" and a half-open state.
        MyAnschluss anschluss = _anschluss;
        if (anschluss is null || _zustand != ConnectionState.Open)
        {
            Close();
            return;
        }

        if (_pool is null)
        {
            try
            {
                // Sends QUIT to end the server session cleanly. The finally block disposes the
                // anschluss even when sending QUIT throws.
                await MyAnmeldung.SendeQuitAsync(anschluss.Leitung).ConfigureAwait(false);
            }
            finally
            {
                // verloren is true because after QUIT the session cannot be used again.
                GibAb(verloren: true);
            }
            return;
        }

        // Same rule as Close: only a quiet session that ends up with no open transaction goes back
        // as reusable.
        bool heil = Heil();
        if (heil && (_sitzung.Status & MyStatus.InTransaktion) != 0)
        {
            heil = await RollbackVorDerRueckgabeAsync().ConfigureAwait(false);
        }

        GibAb(verloren: false, heil);
    }

    /// <summary>
    /// Ob die Verbindung ruhig genug ist, um in den Pool zurückzukehren: kein offener Leser, kein laufender Auftrag,
    /// keine ausstehende Abbruchanfrage und kein unbestätigtes „KILL QUERY“.
    /// </summary>
    private bool Heil()
    {
        // Any open reader, running command or unfinished cancel request means the server may still
        // send data or a KILL, so the session is not quiet.
        if (_zustand != ConnectionState.Open || _leser is not null || _lauf is not null || !_letzteAnfrage.IsCompleted)
        {
            return false;
        }

        MyAbbruch vorige = _vorigerAbbruch;
        // A previous cancel whose KILL QUERY has not been confirmed could still hit the next user
        // of the pooled session.
        return vorige is null || !vorige.KillOffen;
    }

    /// <summary>
    /// Rollt eine offene Transaktion vor der Rückgabe in den Pool zurück; liefert, ob danach keine Transaktion mehr offen ist.
    /// </summary>
    private async ValueTask<bool> RollbackVorDerRueckgabeAsync()
    {
        try
        {
            // Runs through the normal command path. A failure there can call GibAb through
            // Scheitern, which is why the result re-checks _anschluss.
            await new MySqlCommand("ROLLBACK", this).ExecuteNonQueryAsync().ConfigureAwait(false);

            // True only if the connection survived and the server status no longer shows
            // InTransaktion. For example, ROLLBACK succeeding but the session being dropped gives
            // false.
            return _anschluss is not null && _sitzung?.Status is { } status && (status & MyStatus.InTransaktion) == 0;
        }
        catch (Exception)
        {
            // Any failure counts as "still in a transaction", so the pool is told the session is
            // not reusable.
            return false;
        }
    }

    /// <inheritdoc/>
    public override async ValueTask DisposeAsync()
    {
        // Closes through CloseAsync first, so an unpooled session gets its QUIT, and only then
        // runs the base disposal.
        await CloseAsync().ConfigureAwait(false);
        await base.DisposeAsync().ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public override void ChangeDatabase(string databaseName) =>
        ChangeDatabaseAsync(databaseName, CancellationToken.None).GetAwaiter().GetResult();

    /// <inheritdoc/>
    public override async Task ChangeDatabaseAsync(string databaseName, CancellationToken cancellationToken = default)
    {
        // Rejects null, empty and whitespace-only names before anything is sent.
        ArgumentException.ThrowIfNullOrWhiteSpace(databaseName);
        (MyLeitung leitung, MySitzung sitzung) = PruefeOffen();
        // The same three checks start every command: the connection is open, no reader is active,
        // and any earlier cancel has been cleaned up.
        PruefeOhneLeser();
        await VorAuftragAsync(leitung, cancellationToken).ConfigureAwait(false);

        // The command has no owner object, so BrichAb can match it only when called with null.
        MyFrist frist = NeuerAuftrag(_einstellungen.DefaultCommandTimeout, null);
        try
        {
            // Queued statement closes go out before COM_INIT_DB. They need no reply, so they do
            // not disturb reading the OK that follows.
            await SchliesseOffeneAsync(leitung, frist, cancellationToken).ConfigureAwait(false);

            using (MySchreiber schreiber = new())
            {
                schreiber.Byte(2).Text(databaseName); // COM_INIT_DB
                // The true argument tells the frist that a reply is expected for this command.
                await SendeBefehlAsync(leitung, schreiber.Inhalt, frist, true, cancellationToken)
                    .ConfigureAwait(false);
            }

            await frist.LiesAsync(leitung, cancellationToken).ConfigureAwait(false);

            // An ERR packet throws here. WirfServerfehler lets a pending cancel replace the server
            // error.
            WirfServerfehler(leitung.Inhalt, frist);

            // Only after the OK packet is read does the session take on the new status and the new
            // database name.
            MyOk ok = MyPakete.LiesOk(leitung.Inhalt, sitzung.Faehigkeiten);
            sitzung.Merke(in ok);
            sitzung.Datenbank = databaseName;

            // Even with an OK reply, a cancel that fired during the command turns into an
            // exception here.
            Exception abbruchfehler = frist.Abbruch?.Bereit(null);
            if (abbruchfehler is not null)
            {
                throw abbruchfehler;
            }

            BeendeLauf();
        }
        catch (Exception ausnahme)
        {
            // Scheitern drops the session unless the error is harmless. Rethrowing the same object
            // with throw keeps its stack trace.
            Exception bericht = Scheitern(ausnahme, "beim Wechsel der Datenbank", cancellationToken);
            BeendeLauf();
            if (ReferenceEquals(bericht, ausnahme))
            {
                throw;
            }
            throw bericht;
        }
    }

    // führt eine Anfrage aus und sammelt die erste Ergebnismenge als Text
    internal async Task<MyErgebnis> FrageAsync(string sql, CancellationToken abbruch = default)
    {
        // Returns at most MyErgebnis.Zeilendeckel rows of the first result set that has columns.
        // All later result sets are still read through so the wire ends up idle.
        MyErgebnis ergebnis = new();
        MySqlDataReader leser = await StarteAsync(sql, CommandBehavior.Default, _einstellungen.DefaultCommandTimeout, false, abbruch)
            .ConfigureAwait(false);
        await using (leser.ConfigureAwait(false))
        {
            bool erste = true;
            do
            {
                // Result sets with no columns, such as one from an UPDATE, are skipped until the
                // first one that has columns.
                if (erste && leser.FieldCount > 0)
                {
                    erste = false;
                    ergebnis.Spalten = new string[leser.FieldCount];
                    for (int i = 0; i < ergebnis.Spalten.Length; i++)
                    {
                        ergebnis.Spalten[i] = leser.GetName(i);
                    }

                    while (await leser.ReadAsync(abbruch).ConfigureAwait(false))
                    {
                        // Rows past the cap are still read from the wire but are not stored.
                        if (ergebnis.Zeilen.Count < MyErgebnis.Zeilendeckel)
                        {
                            string[] zeile = new string[ergebnis.Spalten.Length];
                            for (int i = 0; i < zeile.Length; i++)
                            {
                                zeile[i] = leser.Rohtext(i);
                            }

                            ergebnis.Zeilen.Add(zeile);
                        }
                    }
                }
            }
            while (await leser.NextResultAsync(abbruch).ConfigureAwait(false));

            // Warnings and end status come from the last response the reader saw. Without a
            // response they default to 0 and default.
            ergebnis.Warnungen = leser.Antwort?.Warnungen ?? 0;
            ergebnis.Ende = leser.Antwort?.Ende ?? default;
        }

        return ergebnis;
    }

    // die erste Zelle einer Anfrage, null bei NULL oder ohne Zeile
    internal async Task<string> FrageEinfachAsync(string sql, CancellationToken abbruch = default)
    {
        MyErgebnis ergebnis = await FrageAsync(sql, abbruch).ConfigureAwait(false);
        // An empty result, or a first row with no cells, yields null. A NULL cell also yields
        // null, as far as Rohtext returns null for it.
        return ergebnis.Zeilen.Count <= 0 || ergebnis.Zeilen[0].Length == 0 ? null : ergebnis.Zeilen[0][0];
    }

    /// <summary>
    /// Wraps plain SQL into a single text step with no owner. The binaer flag chooses the row
    /// format of that step.
    /// </summary>
    internal Task<MySqlDataReader> StarteAsync(
        string sql, CommandBehavior verhalten, int sekunden, bool binaer, CancellationToken abbruch) =>
        StarteAsync(new MyAblauf([MySchritt.Text(sql, binaer, 0, null)], null), verhalten, sekunden, besitzer: null, abbruch);

    internal async Task<MySqlDataReader> StarteAsync(
        MyAblauf ablauf, CommandBehavior verhalten, int sekunden, object besitzer, CancellationToken abbruch)
    {
        (MyLeitung leitung, MySitzung sitzung) = PruefeOffen();
        // PruefeOhneLeser, VorAuftragAsync and NeuerAuftrag run before either branch, so both
        // branches share the same cancel setup.
        PruefeOhneLeser();
        await VorAuftragAsync(leitung, abbruch).ConfigureAwait(false);

        MyFrist frist = NeuerAuftrag(sekunden, besitzer);

        // nur die Spaltenbeschreibung: die Anweisung wird vorbereitet und gleich wieder geschlossen
        if (verhalten.HasFlag(CommandBehavior.SchemaOnly))
        {
            MySpalte[] spalten;
            try
            {
                // SchemaOnly prepares the statement only to read its column definitions. The id is
                // queued and closed again at once, and nothing is executed.
                await SchliesseOffeneAsync(leitung, frist, abbruch).ConfigureAwait(false);
                (uint id, MySpalte[] beschrieben, _) = await VorbereitenAsync(
                        leitung, sitzung, ablauf.Schritte[0].Sql, frist, MyLesart.Aus(_einstellungen), abbruch)
                    .ConfigureAwait(false);
                spalten = beschrieben;
                _zuSchliessen.Add(id);
                await SchliesseOffeneAsync(leitung, frist, abbruch).ConfigureAwait(false);
                // The schema work is complete before the reader exists, so the cancel handle is
                // released here rather than by the reader.
                BeendeLauf();
            }
            catch (Exception ausnahme)
            {
                Exception bericht = Scheitern(ausnahme, "beim Beschreiben des Befehls", abbruch, "Command Timeout");
                BeendeLauf();
                if (ReferenceEquals(bericht, ausnahme))
                {
                    throw;
                }
                throw bericht;
            }

            MySqlDataReader schemaleser = new(this, null, null, verhalten, spalten);
            // The reader is registered before its first result set is read, so FuehrtLeser accepts
            // it during ErsteMengeAsync.
            _leser = schemaleser;
            await schemaleser.ErsteMengeAsync(abbruch).ConfigureAwait(false);
            return schemaleser;
        }

        MySqlDataReader leser = new(this, ablauf, frist, verhalten, null);
        _leser = leser;
        try
        {
            // Reading the first result set may throw, for example on a server error in the first
            // statement.
            await leser.ErsteMengeAsync(abbruch).ConfigureAwait(false);
        }
        catch (Exception ausnahme) when (ausnahme is MySqlException { Harmlos: true } || IstHeilerAbbruch(ausnahme))
        {
            // Only a harmless server error or a clean cancel frees the reader here, and the
            // connection stays usable. Other exceptions propagate without this method changing
            // _leser.
            LeserFertig(leser);
            throw;
        }

        return leser;
    }

    // sendet einen Schritt des Auftrags, als Text oder als vorbereitete Anweisung
    internal async ValueTask<MyAntwort> SchrittAsync(
        MySchritt schritt, MyFrist frist, CancellationToken abbruch)
    {
        (MyLeitung leitung, MySitzung sitzung) = PruefeOffen();
        // Column and value reading options are taken from the settings anew on every step.
        MyLesart lesart = MyLesart.Aus(_einstellungen);

        try
        {
            // Pending statement closes are sent before the step itself, because they need no
            // reply.
            await SchliesseOffeneAsync(leitung, frist, abbruch).ConfigureAwait(false);

            if (schritt.StartetTransaktion && _transaktion is not null)
            {
                // SQL that starts a transaction implicitly commits the current one. The session
                // records that, and PruefeTransaktion later detaches the MySqlTransaction object.
                sitzung.BeendeTransaktion("START TRANSACTION bzw. BEGIN über SQL hat sie implizit bestätigt");
            }

            if (!schritt.Vorbereitet)
            {
                using (MySchreiber sprecher = new())
                {
                    sprecher.Byte(3).Text(schritt.Sql); // COM_QUERY
                    await SendeBefehlAsync(leitung, sprecher.Inhalt, frist, true, abbruch).ConfigureAwait(false);
                }

                // Text steps return rows as text unless the step asks for binary rows. The
                // MyDateiquelle lets a LOAD DATA LOCAL request find its registered stream by name.
                return new MyAntwort(leitung, sitzung, frist, lesart, schritt.ZeilenBinaer, false, new MyDateiquelle(schritt.Sql, _dateistroeme));
            }

            // Prepared steps reuse a cached statement or prepare one now.
            MyVorbereitung anweisung = await AnweisungAsync(leitung, sitzung, schritt, frist, lesart, abbruch)
                .ConfigureAwait(false);
            schritt.Anweisung = anweisung;
            if (!schritt.Dauerhaft)
            {
                // A non-durable statement is closed before the next command. Its id stays valid
                // until this step's results are read.
                _zuSchliessen.Add(anweisung.Id);
            }

            MyWerteblock werte = schritt.Werte;
            if (anweisung.LangeDatenGesendet)
            {
                // Long data sent earlier for this statement would mix with the new values, so
                // COM_STMT_RESET clears it first.
                await ZuruecksetzenAsync(leitung, sitzung, anweisung, frist, abbruch).ConfigureAwait(false);
            }

            foreach ((int Spaltennr, ReadOnlyMemory<byte> Daten) langerWert in werte.Lang)
            {
                int rest = langerWert.Daten.Length;
                int offset = 0;
                // Set before the first chunk, so a chunk that fails still makes the next execution
                // reset the statement.
                anweisung.LangeDatenGesendet = true;
                while (offset < rest)
                {
                    // Splits each value into chunks of at most _langdeckel bytes. For example, 10
                    // bytes with a cap of 4 give the slices 0–4, 4–8 and 8–10.
                    ReadOnlyMemory<byte> stueck = langerWert.Daten.Slice(offset, Math.Min(_langdeckel, rest - offset));
                    using (MySchreiber sprecher = new())
                    {
                        sprecher.Byte(24).UInt32(anweisung.Id).UInt16((ushort)langerWert.Spaltennr).Bytes(stueck.Span); // COM_STMT_SEND_LONG_DATA
                        // No reply is expected for long data, so the chunks are sent back to back.
                        await SendeBefehlAsync(leitung, sprecher.Inhalt, frist, false, abbruch).ConfigureAwait(false);
                    }

                    // After the last chunk, offset may go past rest, which simply ends the loop.
                    // For example, 8 + 4 = 12 is greater than 10.
                    offset += _langdeckel;
                }
            }

            using (MySchreiber schreiber = new())
            {
                // Executes the statement with the encoded values. Long values were sent earlier
                // and are not part of Rumpf.
                schreiber.Byte(23).UInt32(anweisung.Id).Bytes(werte.Rumpf); // COM_STMT_EXECUTE
                await SendeBefehlAsync(leitung, schreiber.Inhalt, frist, true, abbruch).ConfigureAwait(false);
            }

            // Prepared results always arrive as binary rows. The second flag records whether the
            // step expects output parameters.
            return new MyAntwort(leitung, sitzung, frist, lesart, true, schritt.Ausgaben is not null, new MyDateiquelle(schritt.Sql, _dateistroeme));
        }
        catch (Exception ausnahme)
        {
            // Send errors carry the "Command Timeout" key, so a timeout message points to the
            // command's setting.
            Exception bericht = Scheitern(ausnahme, "beim Senden des Befehls", abbruch, "Command Timeout");
            if (ReferenceEquals(bericht, ausnahme))
            {
                throw;
            }
            throw bericht;
        }
    }

    // meldet einen Strom an, den der Server mit LOAD DATA LOCAL unter diesem Namen anfordern darf; Dispose meldet ihn ab
    internal IDisposable MeldeDateistromAn(string name, Stream strom)
    {
        // A name that is already registered makes Dictionary.Add throw, and nothing is registered.
        _dateistroeme.Add(name, strom);
        return new Abmeldung(this, name);
    }

    private sealed class Abmeldung(MySqlConnection verbindung, string name) : IDisposable
    {
        /// <summary>
        /// Removes by name only, so disposing twice is harmless.
        /// </summary>
        public void Dispose() => verbindung._dateistroeme.Remove(name);
    }

    // bereitet alle vorzubereitenden Schritte des Auftrags vor, ohne sie auszuführen
    internal async Task BereiteVorAsync(MyAblauf ablauf, int sekunden, object besitzer, CancellationToken abbruch)
    {
        (MyLeitung leitung, MySitzung sitzung) = PruefeOffen();
        // Prepares every step of the batch that needs preparing, within one deadline, without
        // executing any of them.
        PruefeOhneLeser();
        await VorAuftragAsync(leitung, abbruch).ConfigureAwait(false);

        MyFrist frist = NeuerAuftrag(sekunden, besitzer);
        try
        {
            await SchliesseOffeneAsync(leitung, frist, abbruch).ConfigureAwait(false);

            foreach (MySchritt schritt in ablauf.Schritte)
            {
                if (schritt.Vorbereitet)
                {
                    // Durable statements are cached by AnweisungAsync. Transient ones are prepared
                    // and stored only on the step.
                    schritt.Anweisung = await AnweisungAsync(leitung, sitzung, schritt, frist, MyLesart.Aus(_einstellungen), abbruch)
                        .ConfigureAwait(false);
                }
            }

            // Flushes any ids that the preparations queued, for example statements evicted from
            // the cache.
            await SchliesseOffeneAsync(leitung, frist, abbruch).ConfigureAwait(false);
            BeendeLauf();
        }
        catch (Exception ausnahme)
        {
            // A failure in any step reports the whole preparation as failed, and Scheitern decides
            // whether the session survives.
            Exception bericht = Scheitern(ausnahme, "beim Vorbereiten des Befehls", abbruch, "Command Timeout");
            BeendeLauf();
            if (ReferenceEquals(bericht, ausnahme))
            {
                throw;
            }
            throw bericht;
        }
    }

    // holt eine dauerhafte Anweisung aus dem Vorrat oder bereitet sie am Server vor
    private async ValueTask<MyVorbereitung> AnweisungAsync(
        MyLeitung leitung, MySitzung sitzung, MySchritt schritt, MyFrist frist, MyLesart lesart, CancellationToken abbruch)
    {
        // Only durable steps use the cache. Every other step prepares a new statement on the
        // server.
        if (schritt.Dauerhaft)
        {
            MyVorbereitung vorhanden = _vorbereitungen.Finde(schritt.Sql);
            if (vorhanden is not null)
            {
                return vorhanden;
            }

            // Makes room in the cache before preparing. The evicted statement is closed
            // immediately, before the new prepare goes out.
            MyVorbereitung verdraengt = _vorbereitungen.Verdraenge();
            if (verdraengt is not null)
            {
                _zuSchliessen.Add(verdraengt.Id);
                await SchliesseOffeneAsync(leitung, frist, abbruch).ConfigureAwait(false);
            }
        }

        (uint id, _, int parameter) = await VorbereitenAsync(leitung, sitzung, schritt.Sql, frist, lesart, abbruch)
            .ConfigureAwait(false);
        // If the server counts a different number of ? markers than the driver, the statement
        // cannot be executed. It is closed, and the error keeps the connection.
        if (parameter != schritt.Parameterzahl)
        {
            _zuSchliessen.Add(id);
            throw new MySqlException(
                $"Der Server erwartet für die Anweisung {parameter} Parameter, der Treiber hat {schritt.Parameterzahl} gefunden: „{Deckel.Kurz(schritt.Sql, 200)}“.")
            {
                LaesstVerbindung = true,
            };
        }

        // Holds the SQL, the server's id and the parameter count. LangeDatenGesendet starts as
        // false.
        MyVorbereitung anweisung = new(schritt.Sql, id, parameter);
        if (schritt.Dauerhaft)
        {
            // If Neu returns a statement it displaced, that statement is queued for closing.
            MyVorbereitung alt = _vorbereitungen.Neu(anweisung);
            if (alt is not null)
            {
                _zuSchliessen.Add(alt.Id);
            }
        }

        return anweisung;
    }

    // COM_STMT_PREPARE: liefert die Nummer der Anweisung, ihre Spalten und die Zahl der Parameter
    private async ValueTask<(uint Id, MySpalte[] Spalten, int Parameter)> VorbereitenAsync(
        MyLeitung leitung, MySitzung sitzung, string sql, MyFrist frist, MyLesart lesart, CancellationToken abbruch)
    {
        using (MySchreiber schreiber = new())
        {
            // Byte 22 is COM_STMT_PREPARE, followed by the SQL text.
            schreiber.Byte(22).Text(sql);
            await SendeBefehlAsync(leitung, schreiber.Inhalt, frist, true, abbruch).ConfigureAwait(false);
        }

        await frist.LiesAsync(leitung, abbruch).ConfigureAwait(false);
        WirfServerfehler(leitung.Inhalt, frist);
        (uint id, int spalten, int parameter) = Vorbereitet(leitung.Inhalt);

        // Parameter definitions are read and thrown away. Only their number matters here.
        for (int i = 0; i < parameter; i++)
        {
            await frist.LiesAsync(leitung, abbruch).ConfigureAwait(false);
            MySpalte.Lies(leitung.Inhalt, lesart);
        }

        // Each group of definitions ends with an EOF packet, except in sessions that use no EOF
        // packets.
        if (parameter > 0)
        {
            await EofAsync(leitung, sitzung, frist, abbruch).ConfigureAwait(false);
        }

        MySpalte[] ergebnis = new MySpalte[spalten];
        for (int i = 0; i < spalten; i++)
        {
            await frist.LiesAsync(leitung, abbruch).ConfigureAwait(false);
            ergebnis[i] = MySpalte.Lies(leitung.Inhalt, lesart);
        }

        if (spalten > 0)
        {
            await EofAsync(leitung, sitzung, frist, abbruch).ConfigureAwait(false);
        }

        // When a cancel fired during the prepare, the statement already exists on the server, so
        // its id is queued for closing before the cancel error is thrown.
        Exception abbruchfehler = frist.Abbruch?.Bereit(null);
        if (abbruchfehler is not null)
        {
            _zuSchliessen.Add(id);
            throw abbruchfehler;
        }

        return (id, ergebnis, parameter);
    }

    private static void WirfServerfehler(ReadOnlySpan<byte> inhalt, MyFrist frist)
    {
        // Checks only the first byte. An empty packet or any other header counts as "not an
        // error".
        if (inhalt.Length > 0 && inhalt[0] == MyPakete.Err)
        {
            MySqlException fehler = MyPakete.LiesFehler(inhalt);
            // Bereit may return the cancel's own exception in place of the server error. Otherwise
            // the server error is thrown unchanged.
            throw frist.Abbruch?.Bereit(fehler) ?? fehler;
        }
    }

    // COM_STMT_RESET: verwirft die schon gesendeten langen Daten einer Anweisung
    private async ValueTask ZuruecksetzenAsync(
        MyLeitung leitung, MySitzung sitzung, MyVorbereitung anweisung, MyFrist frist, CancellationToken abbruch)
    {
        using (MySchreiber schreiber = new())
        {
            // Byte 26 with the statement id is COM_STMT_RESET.
            schreiber.Byte(26).UInt32(anweisung.Id);
            await SendeBefehlAsync(leitung, schreiber.Inhalt, frist, true, abbruch).ConfigureAwait(false);
        }

        await frist.LiesAsync(leitung, abbruch).ConfigureAwait(false);
        WirfServerfehler(leitung.Inhalt, frist);
        MyOk ok = MyPakete.LiesOk(leitung.Inhalt, sitzung.Faehigkeiten);
        sitzung.Merke(in ok);
        // Cleared only after the server confirmed with OK, so a failed reset is tried again on the
        // next execution.
        anweisung.LangeDatenGesendet = false;

        Exception abbruchfehler = frist.Abbruch?.Bereit(null);
        if (abbruchfehler is not null)
        {
            throw abbruchfehler;
        }
    }

    private async ValueTask SendeBefehlAsync(
        MyLeitung leitung, ReadOnlyMemory<byte> inhalt, MyFrist frist, bool antwort, CancellationToken abbruch)
    {
        // Checks that the Leitung is free to take a new command before anything else happens.
        leitung.PruefeFrei();
        MyAnschluss anschluss = _anschluss;
        // A reset queued on the anschluss is carried out right before the next command on it.
        if (anschluss is not null && anschluss.ZuruecksetzenVorgemerkt)
        {
            await anschluss.VorDemBefehlAsync(abbruch).ConfigureAwait(false);
        }

        // Marks the start of a new command on the Leitung before its first packet is written.
        leitung.BeginneBefehl();
        await frist.SendeAsync(leitung, inhalt, antwort, abbruch).ConfigureAwait(false);
    }

    /// <summary>
    /// Lets other classes queue a statement id, which is then closed before the next command.
    /// </summary>
    internal void MerkeSchliessen(uint id) => _zuSchliessen.Add(id);

    // COM_STMT_CLOSE für alle vorgemerkten Anweisungen
    private async ValueTask SchliesseOffeneAsync(MyLeitung leitung, MyFrist frist, CancellationToken abbruch)
    {
        // Ids are removed one at a time before sending. If a send fails, the ids not yet sent stay
        // queued.
        while (_zuSchliessen.Count > 0)
        {
            uint id = _zuSchliessen[_zuSchliessen.Count - 1];
            _zuSchliessen.RemoveAt(_zuSchliessen.Count - 1);
            using (MySchreiber schreiber = new())
            {
                // Byte 25 with the statement id is COM_STMT_CLOSE. The server sends no reply,
                // hence the false argument.
                schreiber.Byte(25).UInt32(id);
                await SendeBefehlAsync(leitung, schreiber.Inhalt, frist, false, abbruch).ConfigureAwait(false);
            }
        }
    }

    internal async ValueTask SchliesseOffeneAsync()
    {
        MyLeitung leitung = _leitung;
        // Does nothing with an empty queue, an active reader or a connection that is not open, so
        // it never interrupts a result stream.
        if (_zuSchliessen.Count == 0 || _leser is not null || _zustand != ConnectionState.Open || leitung is null)
        {
            return;
        }

        try
        {
            // Uses its own deadline and no cancellation, because it runs outside any user command.
            await SchliesseOffeneAsync(leitung, new MyFrist(_einstellungen.DefaultCommandTimeout, Zeit), CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception ausnahme)
        {
            // The translated exception is thrown away. Only the side effect of Scheitern remains,
            // which is dropping the session unless the error was harmless.
            Scheitern(ausnahme, "beim Schliessen einer Anweisung", CancellationToken.None);
        }
    }

    // die Parameter einer gespeicherten Prozedur, null wenn sie keine hat oder nicht gefunden wird
    internal async Task<List<(string Name, ParameterDirection Richtung)>?> ProzedurAsync(
        string schema, string name, int sekunden, CancellationToken abbruch)
    {
        // The null character separates the two parts, so ("a", "bc") and ("ab", "c") give
        // different keys.
        string schluessel = schema + "\0" + name;
        // A hit returns the cached value, including a cached null.
        if (_prozeduren.TryGetValue(schluessel, out List<(string Name, ParameterDirection Richtung)>? bekannt))
        {
            return bekannt;
        }

        // Both names are encoded as binary values for the two ? markers, in the order 0, 1.
        MyWerteblock werte = MyKodierer.Baue(
            new List<MySqlParameter> { new MySqlParameter(null, schema), new MySqlParameter(null, name) },
            new int[] { 0, 1 },
            _einstellungen.GuidFormat,
            Langdeckel);
        MySchritt schritt = MySchritt.Binaer(
            "SELECT ORDINAL_POSITION, PARAMETER_MODE, PARAMETER_NAME FROM information_schema.PARAMETERS WHERE SPECIFIC_SCHEMA = ? AND SPECIFIC_NAME = ? AND ROUTINE_TYPE = 'PROCEDURE' ORDER BY ORDINAL_POSITION",
            werte, 2, false, null, 0, null);
        List<(string Name, ParameterDirection Richtung)> ergebnis = new();
        // Runs as a prepared query through the normal path, so it needs an open connection with no
        // active reader.
        MySqlDataReader leser = await StarteAsync(
                new MyAblauf(new List<MySchritt> { schritt }, null), CommandBehavior.Default, sekunden, null, abbruch)
            .ConfigureAwait(false);
        await using (leser.ConfigureAwait(false))
        {
            while (await leser.ReadAsync(abbruch).ConfigureAwait(false))
            {
                // Stops at 65535 rows and throws instead of adding another entry.
                if (ergebnis.Count >= 65535)
                {
                    throw MyFehler.Unlesbar("mehr als 65535 Parameter einer Prozedur");
                }

                // A NULL mode counts as IN. Any mode other than OUT or INOUT also maps to Input.
                ParameterDirection richtung = (leser.IsDBNull(1) ? "IN" : leser.GetString(1)).ToUpperInvariant() switch
                {
                    "OUT" => ParameterDirection.Output,
                    "INOUT" => ParameterDirection.InputOutput,
                    _ => ParameterDirection.Input,
                };
                // A NULL parameter name becomes an empty string.
                ergebnis.Add((leser.IsDBNull(2) ? string.Empty : leser.GetString(2), richtung));
            }
        }

        // An empty list is stored as null, so callers cannot tell "no parameters" apart from "no
        // such procedure".
        List<(string Name, ParameterDirection Richtung)>? liste = ergebnis.Count > 0 ? ergebnis : null;
        _prozeduren[schluessel] = liste;
        return liste;
    }

    private static (uint Id, int Spalten, int Parameter) Vorbereitet(ReadOnlySpan<byte> kopf)
    {
        if (kopf.Length > 0 && kopf[0] == MyPakete.Err)
        {
            // An ERR packet in place of PREPARE_OK throws the server error at once.
            throw MyPakete.LiesFehler(kopf);
        }

        MyLeser leser = new(kopf, "COM_STMT_PREPARE_OK");
        if (leser.Byte() != 0)
        {
            throw MyFehler.Unlesbar("COM_STMT_PREPARE_OK beginnt nicht mit 0x00");
        }

        // After the leading zero byte come a four-byte id, two-byte column and parameter counts,
        // and one filler byte.
        uint id = leser.UInt32();
        int spalten = leser.UInt16();
        int parameter = leser.UInt16();
        leser.Byte();
        // The trailing two-byte field is optional. Reading it only when present keeps PruefeEnde
        // happy for both packet lengths.
        if (leser.Rest >= 2)
        {
            leser.UInt16();
        }

        leser.PruefeEnde();
        return (id, spalten, parameter);
    }

    private static async ValueTask EofAsync(MyLeitung leitung, MySitzung sitzung, MyFrist frist, CancellationToken abbruch)
    {
        // With OhneEof, the definitions end without an EOF packet and nothing is read.
        if (sitzung.OhneEof)
        {
            return;
        }

        await frist.LiesAsync(leitung, abbruch).ConfigureAwait(false);
        if (!MyPakete.IstEnde(leitung.Inhalt))
        {
            throw MyFehler.Unlesbar("nach den Definitionen von COM_STMT_PREPARE fehlt das EOF-Paket");
        }
    }

    /// <summary>
    /// A reader may keep working only while it is still the registered one and the connection is
    /// open.
    /// </summary>
    internal bool FuehrtLeser(MySqlDataReader leser) => ReferenceEquals(_leser, leser) && _zustand == ConnectionState.Open;

    internal void LeserFertig(MySqlDataReader leser)
    {
        // Ignores readers that are no longer registered, so a stale reader cannot end a newer
        // reader's command.
        if (ReferenceEquals(_leser, leser))
        {
            _leser = null;
            BeendeLauf();
        }
    }

    internal async Task SchliesseLeserAsync()
    {
        // Closing goes through the reader itself. CloseAsync there is expected to end in
        // LeserFertig.
        MySqlDataReader leser = _leser;
        if (leser is not null)
        {
            await leser.CloseAsync().ConfigureAwait(false);
        }
    }

    internal void Serverfehler(MySqlException fehler)
    {
        // With a transaction open, error 1213 means the server has rolled it back, so the session
        // records the end.
        if (fehler.Number == Deadlock && _transaktion is not null)
        {
            _sitzung?.BeendeTransaktion("nach Fehler 1213 (Deadlock) hat der Server sie zurückgerollt");
        }
    }

    // holt die Warnungen des letzten Auftrags und meldet sie über InfoMessage
    internal async Task MeldeWarnungenAsync(CancellationToken abbruch)
    {
        // Without a handler, SHOW WARNINGS is not sent at all.
        if (InfoMessage is null || _zustand != ConnectionState.Open)
        {
            return;
        }

        List<MySqlError> liste = new();
        MySqlDataReader leser = await StarteAsync("SHOW WARNINGS", CommandBehavior.Default, _einstellungen.DefaultCommandTimeout, false, abbruch)
            .ConfigureAwait(false);
        // Set on the reader right after it is created, before any row is read.
        leser.OhneWarnungen = true;
        await using (leser.ConfigureAwait(false))
        {
            // Fewer than three columns cannot hold level, code and message, so it throws before
            // reading rows.
            if (leser.FieldCount < 3)
            {
                throw MyFehler.Unlesbar($"SHOW WARNINGS mit {leser.FieldCount} statt 3 Spalten");
            }

            while (await leser.ReadAsync(abbruch).ConfigureAwait(false))
            {
                string nummer = leser.Rohtext(1);
                // The code must be a plain integer. For example "1265" parses, while a NULL or any
                // text throws.
                if (!int.TryParse(nummer, NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                {
                    throw MyFehler.Unlesbar("SHOW WARNINGS mit der Nummer \"" + Deckel.Kurz(nummer ?? "NULL", 40) + "\"");
                }

                // Column order is level, code, message. A NULL level or message becomes an empty
                // string.
                liste.Add(new MySqlError(leser.Rohtext(0) ?? string.Empty, code, leser.Rohtext(2) ?? string.Empty));
            }
        }

        // The event is raised only when at least one warning was read.
        if (liste.Count > 0)
        {
            InfoMessage?.Invoke(this, new MySqlInfoMessageEventArgs(liste));
        }
    }

    /// <inheritdoc cref="DbConnection.CreateCommand"/>
    public new MySqlCommand CreateCommand() => new MySqlCommand(null, this);

    /// <inheritdoc/>
    protected override DbCommand CreateDbCommand() => CreateCommand();

    /// <inheritdoc/>
    public override bool CanCreateBatch => true;

    /// <inheritdoc cref="DbConnection.CreateBatch"/>
    public new MySqlBatch CreateBatch() => new MySqlBatch(this);

    /// <inheritdoc/>
    protected override DbBatch CreateDbBatch() => CreateBatch();

    /// <inheritdoc cref="DbConnection.BeginTransaction()"/>
    public new MySqlTransaction BeginTransaction() => BeginTransaction(IsolationLevel.Unspecified);

    /// <inheritdoc cref="DbConnection.BeginTransaction(IsolationLevel)"/>
    public new MySqlTransaction BeginTransaction(IsolationLevel isolationLevel) =>
        BeginTransactionAsync(isolationLevel, CancellationToken.None).AsTask().GetAwaiter().GetResult();

    /// <inheritdoc cref="DbConnection.BeginTransactionAsync(CancellationToken)"/>
    public new ValueTask<MySqlTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default) =>
        BeginTransactionAsync(IsolationLevel.Unspecified, cancellationToken);

    /// <inheritdoc cref="DbConnection.BeginTransactionAsync(IsolationLevel, CancellationToken)"/>
    public new async ValueTask<MySqlTransaction> BeginTransactionAsync(
        IsolationLevel isolationLevel, CancellationToken cancellationToken = default)
    {
        (string stufe, string start) = MySqlTransaction.Beginn(isolationLevel);
        // Checks the connection and any transaction the server has already ended before deciding
        // whether one is still open.
        MySitzung sitzung = PruefeOffen().Sitzung;
        PruefeTransaktion();
        // Rejects both a known transaction object and a transaction the server reports without
        // one.
        if (_transaktion is not null || (sitzung.Status & MyStatus.InTransaktion) != 0)
        {
            throw new InvalidOperationException("Auf der Verbindung läuft schon eine Transaktion; MySQL schachtelt keine (dafür gibt es Sicherungspunkte, MySqlTransaction.Save).");
        }

        // Sends the two statements in one round trip only when the settings and the server both
        // allow multiple statements.
        bool zusammen = _einstellungen.AllowMultiStatements && (sitzung.Faehigkeiten & MyFaehigkeit.MehrfachAnweisungen) != 0;
        try
        {
            if (zusammen)
            {
                // The isolation statement must come before the start statement, because it applies
                // only to the next transaction.
                await new MySqlCommand(stufe + "; " + start, this).ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await new MySqlCommand(stufe, this).ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                await new MySqlCommand(start, this).ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception) when (_zustand == ConnectionState.Open && (Sitzung.Status & MyStatus.InTransaktion) == 0)
        {
            // die für die nächste Transaktion gesetzte Stufe darf nicht liegen bleiben
            await StufeZuruecksetzenAsync().ConfigureAwait(false);
            // The original error is rethrown after the reset.
            throw;
        }

        // The object is created and the session marked only after the server has started the
        // transaction, so a failure leaves neither set.
        MySqlTransaction transaktion = new(this, isolationLevel);
        Sitzung.BeginneTransaktion();
        _transaktion = transaktion;
        return transaktion;
    }

    // setzt die Isolationsstufe der nächsten Transaktion auf die der Sitzung zurück
    private async Task StufeZuruecksetzenAsync()
    {
        try
        {
            string wert;
            try
            {
                // Reads the session level in the newer variable name.
                wert = await FrageEinfachAsync("SELECT @@SESSION.transaction_isolation").ConfigureAwait(false);
            }
            catch (MySqlException fehler) when (fehler.Number == UnbekannteVariable && fehler.Harmlos)
            {
                // Falls back to the older variable name, only when the server reports it as
                // unknown and the connection survived.
                wert = await FrageEinfachAsync("SELECT @@SESSION.tx_isolation").ConfigureAwait(false);
            }

            // Maps the dashed variable form to SQL syntax. For example "read-committed" becomes
            // "READ COMMITTED". An unknown or null value sets nothing.
            string stufe = wert?.ToUpperInvariant() switch
            {
                "READ-UNCOMMITTED" => "READ UNCOMMITTED",
                "READ-COMMITTED" => "READ COMMITTED",
                "REPEATABLE-READ" => "REPEATABLE READ",
                "SERIALIZABLE" => "SERIALIZABLE",
                _ => null,
            };
            if (stufe is not null)
            {
                // Resets the level pending for the next transaction to the session's current
                // level.
                await new MySqlCommand("SET TRANSACTION ISOLATION LEVEL " + stufe, this).ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <inheritdoc/>
    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => BeginTransaction(isolationLevel);

    /// <inheritdoc/>
    protected override async ValueTask<DbTransaction> BeginDbTransactionAsync(
        IsolationLevel isolationLevel, CancellationToken cancellationToken) =>
        await BeginTransactionAsync(isolationLevel, cancellationToken).ConfigureAwait(false);

    internal void TransaktionFertig(MySqlTransaction transaktion)
    {
        // Clears the field only when it still holds this transaction, so a stale object cannot
        // clear a newer one.
        if (ReferenceEquals(_transaktion, transaktion))
        {
            _transaktion = null;
        }
    }

    internal void PruefeTransaktion()
    {
        MySqlTransaction transaktion = _transaktion;
        // Skips a transaction that is closing itself. Otherwise it detaches the object once the
        // session has seen the transaction end.
        if (transaktion is not null && !transaktion.Schliesst && _sitzung is { OhneTransaktionGesehen: true } sitzung)
        {
            _transaktion = null;
            // Informs the object of how the server ended it, after the field is already cleared.
            transaktion.VomServerBeendet(sitzung.Transaktionsende);
        }
    }

    private void BeendeTransaktion()
    {
        MySqlTransaction transaktion = _transaktion;
        _transaktion = null;
        // The field is cleared before Beende runs, so re-entering code sees no transaction.
        transaktion?.Beende();
    }

    internal void BrichAb(object besitzer)
    {
        MyAbbruch lauf = _lauf;
        // Cancels only when the running command belongs to the given owner. A finished command or
        // another owner's command is left alone.
        if (lauf is not null && lauf.Besitzer == besitzer)
        {
            lauf.Ausloesen(MyAbbruchgrund.Benutzer, default);
        }
    }

    internal bool IstHeilerAbbruch(Exception fehler)
    {
        MyAbbruch lauf = _lauf;
        // True only when the running command ended through its own cancel and this exact exception
        // is the cancel's result.
        return lauf is not null && lauf.Heil && lauf.Ergebnis is { } ergebnis && ReferenceEquals(ergebnis, fehler);
    }

    // wartet auf eine noch laufende Abbruchanfrage und fängt ein verspätetes „KILL QUERY“ mit „DO SLEEP(0)“ ab
    private async ValueTask VorAuftragAsync(MyLeitung leitung, CancellationToken abbruch)
    {
        Task letzte = _letzteAnfrage;
        if (!letzte.IsCompleted)
        {
            // Waits until an earlier cancel request has finished, so its KILL cannot arrive while
            // the new command runs.
            await letzte.ConfigureAwait(false);
        }

        _letzteAnfrage = Task.CompletedTask;
        MyAbbruch vorige = _vorigerAbbruch;
        _vorigerAbbruch = null;
        // No DO SLEEP(0) is needed when the previous cancel has no unconfirmed KILL QUERY.
        if (vorige is null || !vorige.KillOffen)
        {
            return;
        }

        MyFrist frist = new(_einstellungen.DefaultCommandTimeout, Zeit);
        try
        {
            using (MySchreiber schreiber = new())
            {
                // A harmless statement that a late KILL QUERY can hit without affecting user work.
                schreiber.Byte(3).Text("DO SLEEP(0)");
                await SendeBefehlAsync(leitung, schreiber.Inhalt, frist, true, abbruch).ConfigureAwait(false);
            }

            await frist.LiesAsync(leitung, abbruch).ConfigureAwait(false);
            ReadOnlySpan<byte> antwort = leitung.Inhalt;
            // Both OK and ERR are accepted: an ERR here can be the killed statement, which is the
            // expected outcome.
            if (antwort.Length == 0 || antwort[0] != MyPakete.Ok && antwort[0] != MyPakete.Err)
            {
                throw MyFehler.Unlesbar("die Antwort auf DO SLEEP(0) ist weder OK noch ERR");
            }

            if (antwort[0] == MyPakete.Ok && _sitzung is { } sitzung)
            {
                MyOk ok = MyPakete.LiesOk(antwort, sitzung.Faehigkeiten);
                sitzung.Merke(in ok);
            }
        }
        catch (Exception ausnahme)
        {
            // Any failure in this cleanup goes through Scheitern and is thrown as the result of
            // the new command.
            throw Scheitern(ausnahme, "beim Aufräumen nach einem Abbruch", abbruch);
        }
    }

    private MyFrist NeuerAuftrag(int sekunden, object besitzer)
    {
        // The deadline always exists. The cancel handle is only added when Abbruchfaehig is true.
        MyFrist frist = new(sekunden, Zeit);
        if (!Abbruchfaehig)
        {
            return frist;
        }

        // Copies every value the cancel needs into locals, so the lambda does not depend on fields
        // that GibAb later nulls.
        string zeichenfolge = _zeichenfolge;
        uint faden = Sitzung.Verbindung;
        TimeProvider zeit = Zeit;
        IPEndPoint ziel = Leitung.Gegenstelle;
        IPEndPoint eigene = Leitung.Eigene;
        List<IPEndPoint> ziele = AbbruchZiele;
        MyAbbruch abbruch = new(
            besitzer,
            sekunden,
            Abbruchfrist,
            zeit,
            (vorKill, token) => BrichAmServerAbAsync(zeichenfolge, faden, ziel, eigene, zeit, ziele, vorKill, token));
        // Disposes the previous cancel handle before replacing it.
        _lauf?.Dispose();
        _lauf = abbruch;
        frist.Abbruch = abbruch;
        return frist;
    }

    private void BeendeLauf()
    {
        // The transaction check runs on every command end, even when there is no cancel handle.
        PruefeTransaktion();
        MyAbbruch beendet = _lauf;
        if (beendet is null)
        {
            return;
        }

        _lauf = null;
        // Keeps a cancel request that is still in flight, so VorAuftragAsync waits for it before
        // the next command.
        if (!beendet.Anfrage.IsCompleted)
        {
            _letzteAnfrage = beendet.Anfrage;
        }

        // Only a cancel that actually sent a request is remembered, for the KILL check before the
        // next command.
        if (beendet.Angefragt)
        {
            _vorigerAbbruch = beendet;
        }

        beendet.Dispose();
    }

    /// <summary>
    /// Bricht den Lauf am Server mit „KILL QUERY“ auf einer zweiten, ungepoolten Verbindung ab, sofern er laut
    /// „SHOW PROCESSLIST“ noch läuft.
    /// </summary>
    private static async Task BrichAmServerAbAsync(
        string zeichenfolge, uint faden, IPEndPoint ziel, IPEndPoint eigene, TimeProvider zeit, List<IPEndPoint> ziele, Action vorKill,
        CancellationToken frist)
    {
        // Records the target endpoint under a lock on the shared list, because cancels can run
        // concurrently.
        lock (ziele)
        {
            ziele.Add(ziel);
        }

        // The second connection bypasses the pool, cannot cancel itself and connects to the same
        // endpoint.
        MySqlConnectionStringBuilder killEinstellungen = new(zeichenfolge) { Pooling = false };
        MySqlConnection killVerbindung = new(killEinstellungen.ConnectionString) { Zeit = zeit, Abbruchfaehig = false, Zieladresse = ziel };
        await using (killVerbindung.ConfigureAwait(false))
        {
            await killVerbindung.OpenAsync(frist).ConfigureAwait(false);
            MyErgebnis liste = await killVerbindung.FrageAsync("SHOW PROCESSLIST", frist).ConfigureAwait(false);
            // Checks the process list first, so a finished or sleeping thread is not killed.
            if (Laeuft(liste, faden, eigene))
            {
                // Runs the callback just before KILL QUERY is sent.
                vorKill();
                try
                {
                    await killVerbindung.FrageAsync("KILL QUERY " + faden.ToString(CultureInfo.InvariantCulture), frist).ConfigureAwait(false);
                }
                catch (MySqlException vergangen) when (vergangen.Number == UnbekannterFaden) // der Faden ist schon beendet
                {
                }
            }
        }
    }

    internal static bool Laeuft(MyErgebnis liste, uint faden, IPEndPoint? eigene)
    {
        // Column positions are found by name, ignoring case, because column order is not assumed.
        int spaltenId = -1;
        int spaltenBefehl = -1;
        int spaltenHost = -1;
        for (int i = 0; i < liste.Spalten.Length; i++)
        {
            if (string.Equals(liste.Spalten[i], "Id", StringComparison.OrdinalIgnoreCase))
            {
                spaltenId = i;
            }
            else if (string.Equals(liste.Spalten[i], "Command", StringComparison.OrdinalIgnoreCase))
            {
                spaltenBefehl = i;
            }
            else if (string.Equals(liste.Spalten[i], "Host", StringComparison.OrdinalIgnoreCase))
            {
                spaltenHost = i;
            }
        }

        // Without Id and Command columns nothing can be matched, so the command counts as not
        // running.
        if (spaltenId < 0 || spaltenBefehl < 0)
        {
            return false;
        }

        string kennzeichen = faden.ToString(CultureInfo.InvariantCulture);
        foreach (string[] zeile in liste.Zeilen)
        {
            // Rows too short for the found columns are skipped, as are rows with a different
            // thread id.
            if (zeile.Length <= Math.Max(Math.Max(spaltenId, spaltenBefehl), spaltenHost)
                || !string.Equals(zeile[spaltenId], kennzeichen, StringComparison.Ordinal))
            {
                continue;
            }

            string befehl = zeile[spaltenBefehl];
            // ein schlafender Faden führt keinen Auftrag mehr aus
            return befehl is not null && !string.Equals(befehl, "Sleep", StringComparison.OrdinalIgnoreCase)
                && (spaltenHost < 0 || eigene is null || HostPasst(zeile[spaltenHost], eigene));
        }

        return false;
    }

    // „Anschrift:Port“ mit dem Port nach dem letzten Doppelpunkt; IPv6-Klammern werden entfernt
    private static bool HostPasst(string wert, IPEndPoint eigene)
    {
        // A NULL host value never matches.
        if (wert is null)
        {
            return false;
        }

        // Splits at the last colon. For example, "[v6-address]:51234" gives port 51234, and the
        // brackets are trimmed from the address part.
        int stelle = wert.LastIndexOf(':');
        // A missing port, or one that is not plain digits, means no match.
        if (stelle <= 0 || !int.TryParse(wert.AsSpan(stelle + 1), NumberStyles.None, CultureInfo.InvariantCulture,
                out int port))
        {
            return false;
        }

        // An address part that does not parse as an IP cannot be compared, so the row is taken as
        // a match.
        if (!IPAddress.TryParse(wert.AsSpan(0, stelle).Trim('[').Trim(']'), out IPAddress ziel))
        {
            // ein Rechnername lässt sich nicht vergleichen
            return true;
        }

        // An IPv4-mapped IPv6 address is converted, so it compares equal to the local IPv4
        // address.
        if (ziel.IsIPv4MappedToIPv6)
        {
            ziel = ziel.MapToIPv4();
        }

        // A different address counts as a match. The same address must also have the same port as
        // the local endpoint.
        return !ziel.Equals(eigene.Address) || port == eigene.Port;
    }

    internal string Poolschluessel => _poolSchluessel;

    internal string PoolZusatz
    {
        get => _poolZusatz;
        set
        {
            // Changing the extra text makes the cached key stale, so the key is rebuilt on the
            // next use.
            _poolZusatz = value;
            _poolSchluessel = null;
        }
    }

    internal MySqlDataSource Quelle
    {
        get => _quelle;
        // Stored as given. OpenAsync checks it with PruefeOffen before connecting.
        set => _quelle = value;
    }

    /// <summary>
    /// Throws when closed, like Sitzung and Leitung.
    /// </summary>
    internal MyAnschluss Anschluss => _anschluss ?? throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");

    /// <summary>
    /// Exposes the same dictionary instance this class fills, so changes made through it are
    /// shared.
    /// </summary>
    internal Dictionary<string, List<(string Name, ParameterDirection Richtung)>?> Prozeduren => _prozeduren;

    /// <inheritdoc/>
    public override DataTable GetSchema() => MySchema.Hole(this, "MetaDataCollections", null);

    /// <inheritdoc/>
    public override DataTable GetSchema(string collectionName) => MySchema.Hole(this, collectionName, null);

    /// <inheritdoc/>
    public override DataTable GetSchema(string collectionName, string[] restrictionValues) =>
        MySchema.Hole(this, collectionName, restrictionValues);

    /// <inheritdoc/>
    protected override DbProviderFactory DbProviderFactory => MySqlProviderFactory.Instance;

    private void PruefeOhneLeser()
    {
        // Only one reader at a time can read from the wire.
        if (_leser is not null)
        {
            throw new InvalidOperationException("Auf der Verbindung ist schon ein Leser offen; er muss zuerst geschlossen werden.");
        }
    }

    private (MyLeitung Leitung, MySitzung Sitzung) PruefeOffen()
    {
        // All three conditions must hold. During Connecting, and after GibAb, they do not.
        if (_zustand != ConnectionState.Open || _leitung is null || _sitzung is null)
        {
            throw new InvalidOperationException("Die Verbindung ist nicht geöffnet.");
        }

        return (_leitung, _sitzung);
    }

    /// <summary>
    /// Baut aus dem geworfenen Fehler die Ausnahme, die der Nutzer bekommt, und gibt die Verbindung auf, wenn der
    /// Fehler sie unbrauchbar gemacht hat.
    /// </summary>
    internal Exception Scheitern(
        Exception fehler, string wo, CancellationToken abbruch, string schluessel = "Default Command Timeout")
    {
        // Harmless server errors and clean cancels keep the session, and the caller gets the
        // original exception back.
        if (fehler is MySqlException { Harmlos: true } || IstHeilerAbbruch(fehler))
        {
            return fehler;
        }

        MyAbbruch lauf = _lauf;
        // A command that was cancelled for any reason leaves the session in an unknown state, so
        // it is dropped.
        if (lauf is not null && lauf.Grund != MyAbbruchgrund.Keiner)
        {
            // If the cancel produced this exception, it is returned as is. Otherwise Verloren
            // builds the exception from the original error.
            Exception verloren = ReferenceEquals(lauf.Ergebnis, fehler) ? fehler : lauf.Verloren(fehler);
            GibAb(verloren: true);
            return verloren;
        }

        // Any other error also drops the session before it is translated with the command's
        // timeout value and key.
        GibAb(verloren: true);
        return MyFehler.Uebersetze(fehler, abbruch.IsCancellationRequested, wo,
            _einstellungen.DefaultCommandTimeout, schluessel);
    }

    /// <summary>
    /// Lets other classes drop the session, marking it as lost.
    /// </summary>
    internal void Abreissen() => GibAb(verloren: true);

    private void GibAb(bool verloren, bool heil = false)
    {
        MyAnschluss anschluss = _anschluss;
        MyPool pool = _pool;
        // Returns at once if nothing is open, so repeated calls raise no second event.
        if (anschluss is null)
        {
            return;
        }

        // All fields are cleared before the anschluss is given away, so no later call on this
        // instance can touch it.
        _anschluss = null;
        _pool = null;
        _leitung = null;
        _sitzung = null;
        _leser = null;
        _lauf?.Dispose();
        _lauf = null;
        _vorigerAbbruch = null;
        _letzteAnfrage = Task.CompletedTask;
        BeendeTransaktion();
        // New empty caches replace the ones shared with the anschluss, so a later open starts
        // clean rather than with another session's ids.
        _vorbereitungen = new MyVorbereitungen();
        _zuSchliessen = new List<uint>();
        _prozeduren = new Dictionary<string, List<(string Name, ParameterDirection Richtung)>?>(StringComparer.Ordinal);
        try
        {
            // Once an anschluss is marked lost it stays lost, even if a later release passes
            // false.
            anschluss.Verloren = anschluss.Verloren || verloren;
            if (pool is null)
            {
                anschluss.Dispose();
            }
            else
            {
                // The pool takes the anschluss back and is told it is reusable only when it is
                // quiet and not lost.
                pool.Gib(anschluss, heil && !verloren);
            }
        }
        finally
        {
            // Set in finally, so the state becomes Closed even when dispose or the pool hand-back
            // throws.
            _zustand = ConnectionState.Closed;
        }

        // Raised only after a real release, once per opened session.
        OnStateChange(new StateChangeEventArgs(ConnectionState.Open, ConnectionState.Closed));
    }

    /// <summary>
    /// Leert alle Verbindungspools.
    /// </summary>
    public static void ClearAllPools() => Pool<MyAnschluss>.LeereAlle();

    /// <summary>
    /// Leert den Pool der angegebenen Verbindung.
    /// </summary>
    public static void ClearPool(MySqlConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Uses the cached key, or computes and caches it, so the connection does not need to be
        // open.
        Pool<MyAnschluss>.LeereGruppe(connection._poolSchluessel ?? (connection._poolSchluessel = MyPool.Schluessel(connection._zeichenfolge, connection._poolZusatz)));
    }

    /// <inheritdoc/>
    protected override void Dispose(bool disposing)
    {
        // Only explicit disposal closes. The finalizer path leaves the connection as it is.
        if (disposing)
        {
            Close();
        }

        base.Dispose(disposing);
    }
}
