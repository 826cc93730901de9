using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.Data.PostgreSql.Protokoll;
using static System.Data.IsolationLevel;

namespace Wellavik.Data.PostgreSql;

/// <summary>
/// Eine Transaktion, die <see cref="PgConnection.BeginTransaction()" /> oder <see cref="PgConnection.BeginTransaction(IsolationLevel)" /> auf dieser Verbindung liefert.
/// </summary>
/// <remarks>
/// <para><see cref="Commit()" /> und <see cref="Rollback()" /> schließen sie ab und lösen sie von der
/// Verbindung. Wer sie nicht abschließt, bekommt beim Freigeben einen <c>ROLLBACK</c>.</para>
/// <para>Steht die Sitzung nach einem Fehler im Zustand <c>E</c>, rollt <see cref="Commit()" /> zurück
/// und meldet <c>25P02</c>. Sicherungspunkte gehen mit einem maskierten Namen an den Server.</para>
/// </remarks>
public sealed class PgTransaction : DbTransaction {

    /// <summary>Was <see cref="PgConnection.BeginTransaction(IsolationLevel)" /> sich ausgesucht hat.</summary>
    private readonly IsolationLevel _stufe;

    /// <summary>Bis die Transaktion <see cref="Beende()" /> entlässt; dann ist nichts mehr zu tun, und <see langword="null" />.</summary>
    private PgConnection? _verbindung;

    internal PgTransaction(PgConnection verbindung, IsolationLevel stufe) {
        _verbindung = verbindung;
        _stufe = stufe;
    }

    /// <inheritdoc />
    public new PgConnection? Connection => _verbindung;

    /// <summary>Dieselbe Verbindung wie <see cref="Connection" />, nur in der ADO.NET-Gestalt.</summary>
    protected override DbConnection? DbConnection => _verbindung;

    /// <inheritdoc />
    public override IsolationLevel IsolationLevel {
        get {
            if (_verbindung == null) {
                throw Abgeschlossen();
            }

            return _stufe;
        }
    }

    /// <inheritdoc />
    public override bool SupportsSavepoints => true;

    /// <inheritdoc />
    public override void Commit() => CommitAsync().GetAwaiter().GetResult();

    /// <inheritdoc />
    public override async Task CommitAsync(CancellationToken cancellationToken = default) {
        PgConnection verbindung = Offen();

        // Once the session is in state E the server accepts only a rollback, so COMMIT would fail;
        // the transaction is rolled back and ended first, and 25P02 is then reported to the
        // caller.
        if (verbindung.Sitzung.Transaktionszustand == 'E') {
            await AbschliessenAsync(verbindung, "ROLLBACK", cancellationToken).ConfigureAwait(false);
            throw new PgException(PgFelder.Eigen("25P02", "Die Transaktion war nach einem Fehler abgebrochen (Zustand E) und wurde zurückgerollt; COMMIT war nicht möglich."));
        }

        await AbschliessenAsync(verbindung, "COMMIT", cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public override void Rollback() => RollbackAsync().GetAwaiter().GetResult();

    /// <inheritdoc />
    public override Task RollbackAsync(CancellationToken cancellationToken = default) =>
        AbschliessenAsync(Offen(), "ROLLBACK", cancellationToken);

    /// <inheritdoc />
    public override void Save(string savepointName) => SaveAsync(savepointName).GetAwaiter().GetResult();

    /// <inheritdoc />
    public override Task SaveAsync(string savepointName, CancellationToken cancellationToken = default) =>
        FuehreAusAsync(Offen(), "SAVEPOINT " + Bezeichner(savepointName), cancellationToken);

    /// <inheritdoc />
    public override void Rollback(string savepointName) => RollbackAsync(savepointName).GetAwaiter().GetResult();

    /// <inheritdoc />
    public override Task RollbackAsync(string savepointName, CancellationToken cancellationToken = default) =>
        FuehreAusAsync(Offen(), "ROLLBACK TO SAVEPOINT " + Bezeichner(savepointName), cancellationToken);

    /// <inheritdoc />
    public override void Release(string savepointName) => ReleaseAsync(savepointName).GetAwaiter().GetResult();

    /// <inheritdoc />
    public override Task ReleaseAsync(string savepointName, CancellationToken cancellationToken = default) =>
        FuehreAusAsync(Offen(), "RELEASE SAVEPOINT " + Bezeichner(savepointName), cancellationToken);

    /// <inheritdoc />
    /// <remarks>Wer vergisst, sie abzuschließen, ist damit eine Rückabwicklung wert, nicht ein offener Fehler.</remarks>
    protected override void Dispose(bool disposing) {
        if (disposing) {
            RollbackBeimEndeAsync().GetAwaiter().GetResult();
        }

        base.Dispose(disposing);
    }

    /// <inheritdoc />
    public override async ValueTask DisposeAsync() {
        await RollbackBeimEndeAsync().ConfigureAwait(false);
        await base.DisposeAsync().ConfigureAwait(false);
    }

    /// <remarks>
    /// Schließt einen noch offenen Leser und rollt die Transaktion zurück; misslingt das, wird die
    /// Verbindung abgerissen. Danach ist die Transaktion in jedem Fall beendet.
    /// </remarks>
    private async Task RollbackBeimEndeAsync() {
        // Takes a local copy because Beende may clear the field while this method is still
        // running.
        var verbindung = _verbindung;

        // With no connection, or a closed one, there is nothing to roll back, but the transaction
        // must still be detached.
        if (verbindung is null || verbindung.State != ConnectionState.Open) {
            Beende();
            return;
        }

        try {
            // An open reader would block the ROLLBACK, so it is closed first.
            await verbindung.SchliesseLeserAsync().ConfigureAwait(false);
        } catch (PgException ausnahme) when (ausnahme.IsServerError) {
            // Ein Server-Fehler lässt die Verbindung brauchbar.
        } catch (Exception) {
            // Any error other than a server error leaves the protocol state unknown, so the
            // connection is torn down and the rollback below is skipped.
            verbindung.Abreissen();
        }

        try {
            // The reader close may already have ended the transaction or closed the connection, so
            // both are checked again.
            if (_verbindung is not null && verbindung.State == ConnectionState.Open) {
                await AbschliessenAsync(verbindung, "ROLLBACK", CancellationToken.None).ConfigureAwait(false);
            }
        } catch (Exception ausnahme) when (ausnahme is PgException or InvalidOperationException
            or OperationCanceledException or System.IO.IOException) {
            // Ein gescheiterter Rückabbruch darf die Verbindung abbrechen, nicht den Aufräumer.
            verbindung.Abreissen();
        }

        // Runs in every case, so disposing never leaves the connection marked as inside a
        // transaction.
        Beende();
    }

    /// <summary>Der Befehlssatz, der die Transaktion angehen lässt.</summary>
    /// <remarks><c>snapshot</c> geht so über in <c>repeatable read</c>: PostgreSQL kennt keine Stufe <c>snapshot</c>.</remarks>
    internal static string Beginn(IsolationLevel stufe) => stufe switch {
        Unspecified => "BEGIN",
        ReadUncommitted => "BEGIN ISOLATION LEVEL READ UNCOMMITTED",
        ReadCommitted => "BEGIN ISOLATION LEVEL READ COMMITTED",
        RepeatableRead or Snapshot => "BEGIN ISOLATION LEVEL REPEATABLE READ",
        Serializable => "BEGIN ISOLATION LEVEL SERIALIZABLE",
        _ => throw new NotSupportedException($"Die Isolationsstufe {stufe} gibt es in PostgreSQL nicht."),
    };

    /// <summary>Nimmt die Transaktion von der Verbindung (ab jetzt geht wieder, wer in der Verbindung arbeitet).</summary>
    internal void Beende() {
        var verbindung = _verbindung;
        // Clearing the field first makes a second call do nothing, so the connection is notified
        // only once.
        _verbindung = null;

        if (verbindung is null) {
            return;
        }

        verbindung.TransaktionFertig(this);
    }

    /// <returns>Die noch laufende Verbindung; eine da <see cref="Beende()" /> schon entlassen hat, scheitert hier.</returns>
    private PgConnection Offen() {
        var verbindung = _verbindung;

        // A closed connection counts as finished, so later calls fail with the same error as a
        // completed transaction.
        if (verbindung == null || verbindung.State != ConnectionState.Open) {
            throw Abgeschlossen();
        }

        return verbindung;
    }

    /// <returns>Der eine Fehler dieser Klasse, wenn die Transaktion ihre letzte Anweisung schon gesehen hat.</returns>
    private static InvalidOperationException Abgeschlossen() =>
        new("Die Transaktion ist schon abgeschlossen (oder ihre Verbindung geschlossen).");

    /// <summary>
    /// <see cref="FuehreAusAsync" />, nur endet die Transaktion danach.
    /// </summary>
    /// <remarks>Beendet wird sie, wenn die Verbindung nicht mehr offen ist oder der Server wieder im Zustand <c>I</c> steht.</remarks>
    private async Task AbschliessenAsync(PgConnection verbindung, string sql, CancellationToken abbruch) {
        try {
            await FuehreAusAsync(verbindung, sql, abbruch).ConfigureAwait(false);
        } finally {
            if (verbindung.State != ConnectionState.Open || verbindung.Sitzung.Transaktionszustand == 'I') {
                Beende();
            }
        }
    }

    /// <summary>Führt einen eigenen Satz als Befehl auf der Verbindung aus.</summary>
    private static async Task FuehreAusAsync(PgConnection verbindung, string sql, CancellationToken abbruch) =>
        await new PgCommand(sql, verbindung).ExecuteNonQueryAsync(abbruch).ConfigureAwait(false);

    /// <summary><paramref name="name" /> als <c>"name"</c>, mit verdoppelten Gänsefüßen darin, also ohne SQL, das einer einschmuggeln könnte.</summary>
    private static string Bezeichner(string name) {
        // An empty name would become "" which the server rejects, so it is refused here.
        ArgumentException.ThrowIfNullOrEmpty(name);

        // A null character cannot be sent inside a protocol string.
        if (name.Contains('\0', StringComparison.Ordinal)) {
            throw new ArgumentException("Der Name eines Sicherungspunkts darf kein Nullzeichen enthalten.", nameof(name));
        }

        // Doubling quotes keeps the name one identifier, for example a"b becomes "a""b".
        return "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}
