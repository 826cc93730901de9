using System;
using System.Collections.Generic;

namespace Wellavik.Data.MySql;

/// <summary>Stellt eine Warnung oder Meldung des Servers bereit.</summary>
public sealed class MySqlError
{
    /// <summary>Initialisiert `MySqlError`.</summary>
    public MySqlError(string level, int code, string message)
    {
        // Values are stored as given; none is checked for null or range.
        Level = level;
        Code = code;
        Message = message;
    }

    /// <summary>Legt die Schwere fest.</summary>
    public string Level { get; }

    /// <summary>Legt den Code der Meldung fest.</summary>
    public int Code { get; }

    /// <summary>Legt den Text der Meldung fest.</summary>
    public string Message { get; }

    /// <inheritdoc/>
    public override string ToString()
       => $"{Level} {Code}: {Message}";
}

/// <summary>Daten zu den Meldungen des Servers.</summary>
public sealed class MySqlInfoMessageEventArgs : EventArgs
{
    /// <summary>
    /// The list is kept as passed in and not copied.
    /// </summary>
    internal MySqlInfoMessageEventArgs(IReadOnlyList<MySqlError> errors)
        => Errors = errors;

    /// <summary>Legt die Meldungen fest.</summary>
    public IReadOnlyList<MySqlError> Errors { get; }
}
