using System.Data;
using System.Data.Common;
using Wellavik.Data.Tds.Protokoll;

namespace Wellavik.Data.Tds;

// Eine TDS-Transaktion (Gegenstück zu SqlTransaction): der 8-Byte-Deskriptor, den der Server beim Beginn der
// Transaktion ausgibt, ist das Etikett in allen Transaktionsanfragen. Commit und Rollback schließen die
// Transaktion auf dem Server; hat der Server sie von sich aus beendet oder ist die Verbindung geschlossen, gilt
// sie als beendet und jeder weitere Gebrauch liefert einen Fehler.
/// <summary>
/// Eine TDS-Transaktion; API analog zu SqlTransaction.
/// </summary>
public sealed class TdsTransaction : DbTransaction
{
    private readonly TdsConnection _verbindung;
    private readonly IsolationLevel _stufe;
    /// <summary>
    /// The server-issued descriptor is sent with every commit, rollback and save, and compared with
    /// the session's current descriptor to detect ending by the server.
    /// </summary>
    private readonly long _deskriptor;
    private bool _beendet;

    internal TdsTransaction(TdsConnection verbindung, IsolationLevel stufe, long deskriptor)
    {
        _verbindung = verbindung;
        _stufe = stufe;
        _deskriptor = deskriptor;
    }

    /// <inheritdoc cref="DbTransaction.Connection"/>
    public new TdsConnection? Connection => IstBeendet ? null : _verbindung;

    /// <inheritdoc />
    protected override DbConnection? DbConnection => Connection;

    /// <inheritdoc />
    public override IsolationLevel IsolationLevel { get { PruefeOffen(); return _stufe != IsolationLevel.Unspecified ? _stufe : IsolationLevel.ReadCommitted; } }

    /// <inheritdoc />
    public override bool SupportsSavepoints => true;

    // Beendet ist die Transaktion auch, wenn die Verbindung eine andere führt, nicht mehr offen ist oder die
    // Sitzung einen anderen Deskriptor meldet.
    internal bool IstBeendet => _beendet || !ReferenceEquals(_verbindung.Transaktion, this) || _verbindung.State != ConnectionState.Open || _verbindung.Sitzung.Transaktion != _deskriptor;

    /// <summary>
    /// Gives the owning connection even after the transaction has ended, unlike Connection, which
    /// then returns null.
    /// </summary>
    internal TdsConnection Eigentuemer => _verbindung;

    /// <inheritdoc />
    public override void Commit() => CommitAsync(CancellationToken.None).GetAwaiter().GetResult();

    /// <inheritdoc />
    public override async Task CommitAsync(CancellationToken cancellationToken = default)
    {
        PruefeOffen();
        await _verbindung.FuehreTransaktionsanfrageAusAsync(TdsTransaktionsanfrage.Commit(_deskriptor), cancellationToken).ConfigureAwait(false);
        // Marked ended only after the server accepted the commit; if the request throws, the
        // transaction stays as the session reports it.
        Beende();
    }

    /// <inheritdoc />
    public override void Rollback() => RollbackAsync(CancellationToken.None).GetAwaiter().GetResult();

    /// <inheritdoc />
    public override async Task RollbackAsync(CancellationToken cancellationToken = default)
    {
        PruefeOffen();
        await _verbindung.FuehreTransaktionsanfrageAusAsync(TdsTransaktionsanfrage.Rollback(_deskriptor, string.Empty), cancellationToken).ConfigureAwait(false);
        Beende();
    }

    /// <inheritdoc />
    public override void Rollback(string savepointName) => RollbackAsync(savepointName, CancellationToken.None).GetAwaiter().GetResult();

    /// <inheritdoc />
    public override async Task RollbackAsync(string savepointName, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(savepointName);
        PruefeOffen();
        // A savepoint rollback keeps the transaction open, so Beende is not called.
        await _verbindung.FuehreTransaktionsanfrageAusAsync(TdsTransaktionsanfrage.Rollback(_deskriptor, savepointName), cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public override void Save(string savepointName) => SaveAsync(savepointName, CancellationToken.None).GetAwaiter().GetResult();

    /// <inheritdoc />
    public override async Task SaveAsync(string savepointName, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(savepointName);
        PruefeOffen();
        await _verbindung.FuehreTransaktionsanfrageAusAsync(TdsTransaktionsanfrage.Speichere(_deskriptor, savepointName), cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public override async ValueTask DisposeAsync()
    {
        // Disposing an open transaction rolls it back; an already ended one sends nothing.
        if (!IstBeendet)
        {
            try { await RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception e) when (e is InvalidOperationException or TdsException) { }   // die Verbindung ist schon weg/abgebrochen – die Transaktion ist dann ohnehin beendet
        }
        await base.DisposeAsync().ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        if (disposing && !IstBeendet)
        {
            try { Rollback(); }
            catch (Exception e) when (e is InvalidOperationException or TdsException) { }   // dieselben Ausnahmen wie im Async-Weg
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Sets the local flag first so IstBeendet is already true while the connection releases its
    /// reference.
    /// </summary>
    internal void Beende()
    {
        _beendet = true;
        _verbindung.TransaktionBeendet(this);
    }

    private void PruefeOffen()
    {
        if (IstBeendet)
            throw new InvalidOperationException("Die Transaktion ist beendet (Commit, Rollback, Abbruch durch den Server oder geschlossene Verbindung) und kann nicht mehr verwendet werden.");
    }
}
