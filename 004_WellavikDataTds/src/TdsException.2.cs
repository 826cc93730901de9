/*
 * A DbException carrying a TdsErrorCollection. Number, Class, State, LineNumber, Procedure,
 * SqlState and Server all read the first entry of Errors. The message-only constructors create one
 * error with number -1 and class 20, while the array constructors build the message by joining the
 * errors' messages. Internal constructors either append collected errors to an existing exception
 * or wrap one and take over its errors, batch command and Verbindungsfehler flag.
 */
using System.Data.Common;

namespace Wellavik.Data.Tds;

public class TdsException : DbException
{
    /// <summary>
    /// Der Befehl, bei dessen Ausführung die Meldung anfiel.
    /// </summary>
    private DbBatchCommand? _batchCommand;

    public TdsException()
        : this("Unbekannter Fehler.")
    { }

    public TdsException(string message)
        : this(message, null)
    { }

    public TdsException(string message, Exception? innerException)
        : base(message, innerException)
    {
        // Gives a text-only exception one entry, so the first-entry properties have something to
        // read.
        Errors = new TdsErrorCollection([new TdsError(-1, 0, 20, message, string.Empty, string.Empty, 0)]);
    }

    internal TdsException(TdsException leitung, IReadOnlyCollection<TdsError> gesammelt)
        : base(leitung.Message, leitung.InnerException)
    {
        // The errors from leitung come first, so the first-entry properties still describe it, and
        // gesammelt follows in enumeration order.
        TdsError[] alle = [.. leitung.Errors, .. gesammelt];
        Errors = new TdsErrorCollection(alle);
    }

    internal TdsException(TdsError[] fehler, Exception innerException)
        : base(TdsErrorCollection.Verbinde(fehler), innerException)
    {
        Errors = new TdsErrorCollection(fehler);
    }

    internal TdsException(TdsError[] fehler)
        : base(TdsErrorCollection.Verbinde(fehler))
    {
        Errors = new TdsErrorCollection(fehler);
    }

    internal TdsException(TdsException fehler)
        : base(fehler.Message, fehler)
    {
        // This is the same collection instance as the wrapped exception's, not a copy.
        Errors = fehler.Errors;
        _batchCommand = fehler._batchCommand;
        Verbindungsfehler = fehler.Verbindungsfehler;
    }

    protected override DbBatchCommand? DbBatchCommand => _batchCommand;
    internal void SetzeBatchCommand(DbBatchCommand? befehl) => _batchCommand = befehl;

    /// <summary>
    /// Hat der Fehler die Verbindung beschädigt und darf sie deshalb nicht in den Anschlusspool zurück?
    /// </summary>
    internal bool Verbindungsfehler { get; private set; }

    internal TdsException AlsVerbindungsfehler()
    {
        // Changes this instance and returns it, so the call can be marked and thrown in one
        // expression.
        Verbindungsfehler = true;
        return this;
    }

    public TdsErrorCollection Errors { get; }

    public int Number => Errors[0].Number;
    public byte Class => Errors[0].Class;
    public byte State => Errors[0].State;
    public int LineNumber => Errors[0].LineNumber;
    public string Procedure => Errors[0].Procedure;
    public override string? SqlState => Errors[0].SqlState;
    public string Server => Errors[0].Server;
}
