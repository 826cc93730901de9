namespace Wellavik.Data.Tds;

/// <summary>
/// Eine Meldung des Servers.
/// </summary>
public sealed class TdsError
{
    /// <summary>
    /// Die Stelle im Stapel, die die Meldung verursacht hat.
    /// </summary>
    internal int Abschnitt { get; set; } = -1;

    /// <summary>
    /// sqlState stays null when the server sends none.
    /// </summary>
    internal TdsError(int number, byte state, byte @class, string message, string server, string procedure, int lineNumber, string? sqlState = null)
    {
        SqlState = sqlState;
        Number = number;
        State = state;
        Class = @class;
        Message = message;
        Server = server;
        Procedure = procedure;
        LineNumber = lineNumber;
    }

    /// <summary>
    /// Die Meldungsnummer; unter 50000 ist es eine vom Server, darüber eine von Benutzercode.
    /// </summary>
    public int Number { get; }

    /// <summary>
    /// Die Statusnummer.
    /// </summary>
    public byte State { get; }

    /// <summary>
    /// Die Schwere: unter 10 ist es eine Mitteilung, ab 11 ein Fehler, ab 20 eine des Verbindungsfehlers.
    /// </summary>
    public byte Class { get; }

    /// <summary>
    /// Der Text.
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// Der Name der Instanz des Datenbankmoduls.
    /// </summary>
    public string Server { get; }

    /// <summary>
    /// Der Name des Objekts, in dem der Fehler auftrat.
    /// </summary>
    public string Procedure { get; }

    /// <summary>
    /// Die Zeile in der Prozedur; bezieht sie sich auf den ganzen Aufruf, ist es 0.
    /// </summary>
    public int LineNumber { get; }

    /// <summary>
    /// Der fünfstellige SQLSTATE, oder <see langword="null"/>, wenn der Server keinen sendet.
    /// </summary>
    public string? SqlState { get; }

    /// <summary>
    /// Teilt einen Meldungstext in den Text und einen vom Server angehängten SQLSTATE.
    /// </summary>
    internal static (string Text, string? SqlState) TrenneSqlstate(string text)
    {
        const string Vorsatz = " (SQLSTATE ";
        // The suffix " (SQLSTATE XXXXX)" is 11 + 5 + 1 = 17 characters. For "Fehler (SQLSTATE
        // 42S02)", length 23, start is 6. Texts shorter than 17 give a negative start and are
        // returned unchanged.
        int start = text.Length - Vorsatz.Length - 6;
        if (start < 0 || text[^1] != ')' || !text.AsSpan(start).StartsWith(Vorsatz, StringComparison.Ordinal))
        {
            return (text, null);
        }

        var code = text.AsSpan(start + Vorsatz.Length, 5);
        foreach (char c in code)
        {
            // Only uppercase ASCII letters and digits count as a code. Anything else leaves the
            // text whole and the SQLSTATE null.
            if (c is not ((>= 'A' and <= 'Z') or (>= '0' and <= '9')))
            {
                return (text, null);
            }
        }

        // The suffix is cut off the text, so Message does not repeat the code.
        return (text[..start], code.ToString());
    }

    /// <inheritdoc/>
    public override string ToString() =>
        $"Meldung {Number}, Ebene {Class}, Status {State}, Zeile {LineNumber}: {Message}";
}
