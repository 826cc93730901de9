namespace Wellavik.Data.Tds;

/// <summary>
/// Die Mitteilungen, die der Server mit einer Rückgabe des Stapels geschickt hat.
/// </summary>
public sealed class TdsInfoMessageEventArgs : EventArgs
{
    /// <summary>
    /// Message is rebuilt from these errors on every access.
    /// </summary>
    internal TdsInfoMessageEventArgs(TdsErrorCollection errors) => Errors = errors;

    /// <summary>
    /// Die Mitteilungen.
    /// </summary>
    public TdsErrorCollection Errors { get; }

    /// <summary>
    /// Der Text der Mitteilungen, zeilenweise.
    /// </summary>
    public string Message => TdsErrorCollection.Verbinde(Errors);
}
