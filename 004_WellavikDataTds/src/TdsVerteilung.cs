/*
 * Connects a System.Transactions transaction to the server through a connection's session. If
 * promotable enlistment is refused, the code checks that the transaction was promoted by this
 * coordinator's Guid and sends a propagate request with its token. Otherwise the framework drives
 * the object: Initialize sends begin, Promote sends promote and reads the token the session
 * received, and commit and rollback send their requests. Every request blocks on the async call
 * without cancellation. Ende marks the distribution closed and releases it from the current
 * connection.
 */
using System.Transactions;
using Wellavik.Data.Tds.Protokoll;

namespace Wellavik.Data.Tds;

// Die Brücke zwischen System.Transactions und WellavikSQL: die Verbindung trägt sich als
// beförderbarer Teilnehmer ein und führt Beginn, Beförderung, Bestätigung und Rücknahme aus.
internal sealed class TdsVerteilung : IPromotableSinglePhaseNotification, ITransactionPromoter
{
    // Die Kennung, unter der sich die Verteilung beim Koordinator von WellavikSQL einträgt.
    public static readonly Guid Befoerderer = new("6b2c9a40-5d3e-4f7a-9c1b-4b53445400d2");

    private readonly Transaction _transaktion;

    // Die Verbindung, über deren Sitzung die Anfragen laufen; Uebernimm wechselt sie.
    private TdsConnection? _verbindung;

    private TdsVerteilung(Transaction transaktion, TdsConnection verbindung)
    {
        _transaktion = transaktion;
        _verbindung = verbindung;
    }

    // Offen bis zum Ende der Verteilung.
    public bool Offen { get; private set; } = true;

    public static TdsVerteilung Eintragen(Transaction transaktion, TdsConnection verbindung)
    {
        var verteilung = new TdsVerteilung(transaktion, verbindung);
        // On success no request is sent here; the framework calls Initialize afterwards.
        if (transaktion.EnlistPromotableSinglePhase(verteilung, Befoerderer)) return verteilung;

        // Die Transaktion ist schon befördert: das Token an den Server weitergeben.
        var token = transaktion.GetPromotedToken();
        // The token has already been fetched, but a transaction owned by a foreign promoter is
        // refused.
        if (transaktion.PromoterType != Befoerderer)
        {
            throw new NotSupportedException("Die Transaktion gehört schon einem anderen Koordinator (etwa MS DTC); Wellavik.Data.Tds trägt sich nur beim Koordinator von WellavikSQL ein.");
        }

        verbindung.FuehreTransaktionsanfrageAusAsync(TdsTransaktionsanfrage.Propagate(verbindung.Sitzung.Transaktion, token), CancellationToken.None).GetAwaiter().GetResult();

        // On this path the object is not enlisted, so ending hangs on TransactionCompleted instead
        // of the commit and rollback callbacks.
        transaktion.TransactionCompleted += (_, _) => verteilung.Ende();
        return verteilung;
    }

    // Die Verbindung, über die weitere Anfragen laufen, wechselt zum neuen Halter.
    public void Uebernimm(TdsConnection halter) => _verbindung = halter;

    public void Initialize()
    {
        // For example, Serializable maps to 4, and any level not listed maps to 0.
        byte grad = _transaktion.IsolationLevel switch
        {
            IsolationLevel.ReadUncommitted => 1, IsolationLevel.ReadCommitted => 2,
            IsolationLevel.RepeatableRead => 3, IsolationLevel.Serializable => 4,
            IsolationLevel.Snapshot => 5, _ => 0,
        };
        Anfrage(TdsTransaktionsanfrage.Begin(_verbindung!.Sitzung.Transaktion, grad));
    }

    public byte[] Promote()
    {
        Anfrage(TdsTransaktionsanfrage.Promote(_verbindung!.Sitzung.Transaktion));
        // The session holds the token only after the promote request, so it must be read after
        // Anfrage.
        var token = _verbindung!.Sitzung.Befoerderung ?? throw new TransactionPromotionException("Der Server hat kein Token zurückgegeben (ENVCHANGE 15 fehlt).");
        // A token of 20 bytes or more supplies bytes 4 through 19 as the identifier. A shorter
        // token gets a new random Guid.
        _transaktion.SetDistributedTransactionIdentifier(this, token.Length >= 20 ? new Guid(token.AsSpan(4, 16)) : Guid.NewGuid());
        return token;
    }

    public void SinglePhaseCommit(SinglePhaseEnlistment singlePhaseEnlistment)
    {
        try
        {
            Anfrage(TdsTransaktionsanfrage.Commit(_verbindung!.Sitzung.Transaktion));
            singlePhaseEnlistment.Committed();
        }
        catch (Exception fehler) when (fehler is TdsException or InvalidOperationException or IOException)
        {
            singlePhaseEnlistment.Aborted(fehler);
        }
        finally
        {
            Ende();
        }
    }

    public void Rollback(SinglePhaseEnlistment singlePhaseEnlistment)
    {
        try
        {
            // Failures of the same three types are swallowed, because the enlistment is reported
            // aborted either way.
            Anfrage(TdsTransaktionsanfrage.Rollback(_verbindung!.Sitzung.Transaktion, string.Empty));
        }
        catch (Exception fehler) when (fehler is TdsException or InvalidOperationException or IOException)
        {
        }
        finally
        {
            singlePhaseEnlistment.Aborted();
            Ende();
        }
    }

    private void Anfrage(Memory<byte> nutzlast) => _verbindung!.FuehreTransaktionsanfrageAusAsync(nutzlast, CancellationToken.None).GetAwaiter().GetResult();

    private void Ende()
    {
        Offen = false;
        // Ende always uses the connection current at that moment, which may be the one set by
        // Uebernimm.
        _verbindung!.LoeseVerteilung(this);
    }
}
