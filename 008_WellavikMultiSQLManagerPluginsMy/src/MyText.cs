using System;
using System.Text;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Text für MySQL und MariaDB: Bezeichner, Zeichenketten und das Entschärfen fremder Angaben für Kommentare.
/// </summary>
/// <remarks>
/// Liest der Server mit NO_BACKSLASH_ESCAPES, wird der Rückstrich als gewöhnliches Zeichen gelesen: eine
/// Zeichenkette des Plugins darf ihn darum nie enthalten.
/// </remarks>
public static class MyText
{
    public static string Bezeichner(string bezeichner)
    {
        ArgumentNullException.ThrowIfNull(bezeichner);
        // An empty name or NUL is rejected here, so callers never produce `` or a name the server
        // would cut short.
        if (bezeichner.Length == 0 || bezeichner.Contains('\0', StringComparison.Ordinal))
            throw new ArgumentException("Ein Bezeichner darf weder leer sein noch das Zeichen NUL enthalten.", nameof(bezeichner));
        // Doubling the backtick is the only escape inside a quoted identifier, for example a`b
        // becomes `a``b`.
        return "`" + bezeichner.Replace("`", "``", StringComparison.Ordinal) + "`";
    }

    /// <summary>Datenbank und Name zweiteilig: `datenbank`.`name` (Tabellen, Prozeduren).</summary>
    /// <remarks>
    /// Ist die Datenbank leer, bleibt nur der unqualifizierte Bezeichner `name`.
    /// </remarks>
    public static string Zweiteilig(string datenbank, string name)
    {
        if (string.IsNullOrEmpty(datenbank)) return Bezeichner(name);
        return Bezeichner(datenbank) + "." + Bezeichner(name);
    }

    public static string Zeichenkette(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Contains('\\', StringComparison.Ordinal) || text.Contains('\0', StringComparison.Ordinal))
            throw new ArgumentException("Eine Zeichenkette des Plugins darf weder einen Rückstrich noch NUL enthalten: der Rückstrich wird je nach NO_BACKSLASH_ESCAPES verschieden gelesen.", nameof(text));
        // Backslash is rejected above, so doubling the quote reads the same with or without
        // NO_BACKSLASH_ESCAPES, for example O'Neil becomes 'O''Neil'.
        return "'" + text.Replace("'", "''", StringComparison.Ordinal) + "'";
    }

    /// <summary>
    /// Eine fremde Angabe entschärfen: Rückstrich, Steuerzeichen und Zeilenenden werden zu '?',
    /// die Kommentarzeiger werden getrennt; die Angabe bleibt lesbar.
    /// </summary>
    public static string Entschaerfe(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var puffer = new StringBuilder(text.Length);
        foreach (char c in text)
            puffer.Append(c is '\\' || char.IsControl(c) || c is '\u0085' or '\u2028' or '\u2029' ? '?' : c);
        // Line ends are already '?' at this point, so only block and line comment markers remain
        // to split, for example a--b becomes a- -b.
        return puffer.ToString()
            .Replace("*/", "* /", StringComparison.Ordinal)
            .Replace("/*", "/ *", StringComparison.Ordinal)
            .Replace("--", "- -", StringComparison.Ordinal);
    }
}
