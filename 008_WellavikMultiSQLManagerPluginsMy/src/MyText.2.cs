using System.Text;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Bezeichner und Texte in der Schreibweise von MySQL und MariaDB.
/// </summary>
public static class MyText
{
    /// <summary>
    /// Der Bezeichner als Name im Dialekt: eingerahmt mit Backticks.
    /// </summary>
    /// <param name="bezeichner">Der Bezeichner ohne Rahmen.</param>
    /// <returns>Der rahmungsfest verdoppelte Name.</returns>
    /// <exception cref="ArgumentException">Der Name ist leer oder enthält das Zeichen NUL.</exception>
    public static string Bezeichner(string bezeichner)
    {
        ArgumentNullException.ThrowIfNull(bezeichner);
        // An empty identifier or one containing NUL is rejected outright, because doubling the
        // backticks cannot make either of them usable.
        if (bezeichner.Length == 0 || bezeichner.Contains('\0', StringComparison.Ordinal))
        {
            throw new ArgumentException("Ein Bezeichner darf weder leer sein noch das Zeichen NUL enthalten.",
                nameof(bezeichner));
        }
        // Each backtick inside the name is doubled so it cannot close the quoting. Example: a`b
        // becomes `a``b`.
        return "`" + bezeichner.Replace("`", "``", StringComparison.Ordinal) + "`";
    }

    /// <summary>Der Name eines Objekts mit seiner Datenbank für SQL.</summary>
    /// <param name="datenbank">Die Datenbank; leer heißt: ohne Datenbank.</param>
    /// <param name="name">Der Name.</param>
    /// <returns>Der mit Backticks begrenzte Name.</returns>
    public static string Zweiteilig(string datenbank, string name)
    {
        // A null or empty database gives a one-part name, so the current database of the session
        // applies.
        return string.IsNullOrEmpty(datenbank) ? Bezeichner(name) : Bezeichner(datenbank) + "." + Bezeichner(name);
    }

    /// <summary>
    /// Der Text so entschärft, dass er in einem Kommentar von MySQL oder MariaDB nichts ausführt:
    /// Steuerzeichen, Backslash und Zeilentrenner werden zu „?“, Kommentarzeichen werden getrennt.
    /// </summary>
    /// <param name="text">Der Text.</param>
    /// <returns>Der entschärfte Text.</returns>
    public static string Entschaerfe(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var puffer = new StringBuilder(text.Length);
        foreach (var zeichen in text)
        {
            // Control characters cover CR and LF; U+0085, U+2028 and U+2029 are other line
            // separators that a plain control check does not catch. The backslash is replaced as
            // well.
            puffer.Append(char.IsControl(zeichen) || zeichen is '\\' or '\u0085' or '\u2028' or '\u2029'
                ? '?' : zeichen);
        }

        // Der Text darf keinen Kommentar schließen und keinen neuen öffnen.
        return puffer.ToString()
            .Replace("*/", "* /", StringComparison.Ordinal)
            .Replace("/*", "/ *", StringComparison.Ordinal)
            .Replace("--", "- -", StringComparison.Ordinal);
    }
}
