/*
 * Event data for informational server messages. Message joins the errors' texts again on every
 * read.
 */
namespace Wellavik.Data.Tds;

public sealed class TdsInfoMessageEventArgs : EventArgs
{
    internal TdsInfoMessageEventArgs(TdsErrorCollection errors) => Errors = errors;

    public TdsErrorCollection Errors { get; }
    public string Message => TdsErrorCollection.Verbinde(Errors);
}
