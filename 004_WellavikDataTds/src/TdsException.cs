using System.Data.Common;

namespace Wellavik.Data.Tds;

/// <summary>
/// Eine Ausnahme, die der Server bei der Ausführung einer TSQL-Anweisung wirft.
/// </summary>
public class TdsException : DbException
{
    private DbBatchCommand? _batchCommand; // der Befehl, bei dem die Ausnahme auftrat

    /// <summary>
    /// Legt eine Ausnahme mit einer allgemeinen Meldung an.
    /// </summary>
    public TdsException()
        : this("Unbekannter Fehler.")
    {
    }

    /// <summary>
    /// Legt eine Ausnahme an.
    /// </summary>
    public TdsException(string message)
        : this(message, null)
    {
    }

    /// <summary>
    /// Legt eine Ausnahme an.
    /// </summary>
    /// <param name="message">Die Meldung.</param>
    /// <param name="innerException">Die Ausnahme, die diese Ausnahme ausgelöst hat.</param>
    public TdsException(string message, Exception? innerException)
        : base(message, innerException) =>
        Errors = new TdsErrorCollection([new TdsError(-1, 0, 20, message, string.Empty, string.Empty, 0)]);

    /// <summary>
    /// Hängt gesammelte Meldungen an die der Leitung an; Text und innere Ausnahme bleiben die der Leitung.
    /// </summary>
    internal TdsException(TdsException leitung, IReadOnlyCollection<TdsError> gesammelt)
        : base(leitung.Message, leitung.InnerException)
    {
        // The leading exception's messages come first, so Number, Class and the other
        // first-message properties still describe it. Only text, inner exception and messages are
        // taken over. The batch command and the connection flag start unset.
        var alle = leitung.Errors;
        int o = 0;
        // Sized exactly, so every slot is filled by the two loops.
        var fehler = new TdsError[alle.Count + gesammelt.Count];
        foreach (var f in alle)
        {
            fehler[o++] = f;
        }

        foreach (var f in gesammelt)
        {
            fehler[o++] = f;
        }

        Errors = new TdsErrorCollection(fehler);
    }

    /// <summary>
    /// The text is all messages joined. fehler needs at least one entry, because Number, Class and
    /// the others read Errors[0].
    /// </summary>
    internal TdsException(TdsError[] fehler, Exception? innerException)
        : base(TdsErrorCollection.Verbinde(fehler), innerException) =>
        Errors = new TdsErrorCollection(fehler);

    internal TdsException(TdsError[] fehler)
        : base(TdsErrorCollection.Verbinde(fehler)) =>
        Errors = new TdsErrorCollection(fehler);

    /// <summary>
    /// The given exception becomes the inner exception. Messages, batch command and the connection
    /// flag are carried over unchanged.
    /// </summary>
    internal TdsException(TdsException fehler)
        : base(fehler.Message, fehler)
    {
        Errors = fehler.Errors;
        _batchCommand = fehler._batchCommand;
        Verbindungsfehler = fehler.Verbindungsfehler;
    }

    /// <inheritdoc/>
    protected override DbBatchCommand? DbBatchCommand => _batchCommand;

    /// <summary>
    /// Set after construction, once the failing command of the batch is known.
    /// </summary>
    internal void SetzeBatchCommand(DbBatchCommand befehl) => _batchCommand = befehl;

    /// <summary>
    /// Ob unabhängig vom Stapel die Verbindung zerstört wurde.
    /// </summary>
    internal bool Verbindungsfehler { get; private set; }

    /// <summary>
    /// Returns the same instance so it can be thrown in one expression. Nothing resets the flag.
    /// </summary>
    internal TdsException AlsVerbindungsfehler()
    {
        Verbindungsfehler = true;
        return this;
    }

    /// <summary>
    /// Die Meldungen des Servers.
    /// </summary>
    public TdsErrorCollection Errors { get; }

    /// <summary>
    /// Die Meldungsnummer der ersten Meldung.
    /// </summary>
    public int Number => Errors[0].Number;

    /// <summary>
    /// Grad des Schweregrads des Fehlers.
    /// </summary>
    public byte Class => Errors[0].Class;

    /// <summary>
    /// Statuscode für den Fehler.
    /// </summary>
    public byte State => Errors[0].State;

    /// <summary>
    /// Zeilennummer innerhalb der gespeicherten Prozedur, in der der Fehler aufgetreten ist.
    /// Ist das Attribut auf 0 festgelegt, bezieht sich der Fehler auf die gesamte gespeicherte
    /// Prozedur und nicht nur auf einen bestimmten Teil des Codes.
    /// </summary>
    public int LineNumber => Errors[0].LineNumber;

    /// <summary>
    /// Der Name der gespeicherten Prozedur oder RPC-Anruf, bei der bzw. dem der Fehler aufgetreten ist.
    /// </summary>
    public string? Procedure => Errors[0].Procedure;

    /// <summary>
    /// Der fünfstellige SQLSTATE von der Datenbank, oder <see langword="null"/>, wenn sie keinen sendet.
    /// </summary>
    public override string? SqlState => Errors[0].SqlState;

    /// <summary>
    /// Der Name der Instanz des Datenbankmoduls, in der der Fehler auftrat.
    /// </summary>
    public string? Server => Errors[0].Server;
}
