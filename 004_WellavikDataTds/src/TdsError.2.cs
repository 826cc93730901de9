namespace Wellavik.Data.Tds;

public sealed class TdsError
{
    /// <summary>
    /// SqlState is optional and stays null when the server reported none.
    /// </summary>
    internal TdsError(int number, byte state, byte @class,
        string message, string server, string procedure, int lineNumber, string? sqlState = null)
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
    /// Abschnitt, aus dem der Fehler stammt; -1, wenn er keinem Abschnitt zugeordnet ist.
    /// </summary>
    internal int Abschnitt { get; set; } = -1;

    public int Number { get; }
    public byte State { get; }
    public byte Class { get; }
    public string Message { get; }
    public string Server { get; }
    public string Procedure { get; }
    public int LineNumber { get; }

    /// <summary>
    /// Der SQLSTATE-Code des Fehlers, falls bekannt.
    /// </summary>
    public string? SqlState { get; }

    private const string Sqlstatevorsatz = " (SQLSTATE ";

    /// <summary>
    /// Trennt einen an den Meldungstext angehängten SQLSTATE-Code ab.
    /// </summary>
    /// <returns>
    /// Meldungstext und Code; <c>Code</c> ist <c>null</c>, wenn die Meldung keinen Code angehängt hat.
    /// </returns>
    internal static (string Text, string? Code) TrenneSqlstate(string text)
    {
        // Start of the suffix " (SQLSTATE XXXXX)": prefix length plus five code characters plus
        // the closing parenthesis.
        int einruecken = text.Length - Sqlstatevorsatz.Length - 6;     // fünf Zeichen Code und Abschluss ")"
        // Too short, no closing parenthesis or no prefix at that position means there is no code;
        // the text is returned unchanged.
        if (einruecken < 0 || text[^1] != ')'
            || !text.AsSpan(einruecken).StartsWith(Sqlstatevorsatz, StringComparison.Ordinal))
            return (text, null);
        ReadOnlySpan<char> fuenf = text.AsSpan(einruecken + Sqlstatevorsatz.Length, 5);
        foreach (char zeichen in fuenf)
        {
            // Any other character rejects the whole suffix, so "(SQLSTATE 4200a)" stays part of
            // the message.
            if (zeichen is not ((>= '0' and <= '9') or (>= 'A' and <= 'Z')))    // nur Ziffern und Großbuchstaben
                return (text, null);
        }
        // Example: "Bad (SQLSTATE 42000)" gives ("Bad", "42000").
        return (text[..einruecken], fuenf.ToString());
    }

    public override string ToString() => $"Meldung {Number}, Ebene {Class}, Status {State}, Zeile {LineNumber}: {Message}";
}
