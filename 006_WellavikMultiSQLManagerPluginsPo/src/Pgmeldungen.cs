using System;
using Wellavik.Data.PostgreSql;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Die Meldungen des PostgreSQL: Hinweise des Servers und Fehler einer Ausführung.
/// </summary>
/// <remarks>
/// Ein Hinweis (<see cref="PgNotice"/>) wird zu einer Meldung ohne Zeile, ein Fehler
/// (<see cref="PgException"/>) zu einer Fehlermeldung mit der Zeile im Stapeltext. Ein
/// Ratschlag des Servers (<c>HINT</c>) wird an den Text angehängt.
/// </remarks>
internal static class Pgmeldungen
{
    /// <summary>
    /// Die Zeile zu einer Zeichenposition des Servers (ab 1) im Stapeltext; 0, wenn keine
    /// Position bekannt ist. Ein Ersatzpaar zählt als ein Zeichen.
    /// </summary>
    internal static int ZeileAusPosition(string text, int position)
    {
        ArgumentNullException.ThrowIfNull(text);

        if (position <= 0)
        {
            return 0;
        }

        var zeile = 1;
        var spalte = 0;

        for (var index = 0; index < text.Length; index++)
        {
            // A surrogate pair uses up one position, matching the server's count of characters
            // rather than UTF-16 code units.
            if (char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
            {
                index++;
            }

            // The position is checked before the newline step, so a position that falls on the
            // '\n' itself still belongs to the line the '\n' ends.
            if (++spalte == position)
            {
                return zeile;
            }

            if (text[index] == '\n')
            {
                zeile++;
            }
        }

        // A position past the end of the text gives the last line number instead of 0.
        return zeile;
    }

    /// <summary>Die Meldung aus einer <see cref="PgNotice"/> der Anweisung.</summary>
    internal static Meldung AusNotice(PgNotice notice)
    {
        ArgumentNullException.ThrowIfNull(notice);

        return new Meldung(
            Text(notice.MessageText, notice.Hint),
            0,
            Klasse(notice.InvariantSeverity, notice.Severity),
            1,
            0,
            null,
            false,
            Leer(notice.SqlState));
    }

    /// <summary>Die Meldung aus einer <see cref="PgException"/> des gesamten Auflaufs.</summary>
    internal static Meldung AusFehler(string stapeltext, PgException fehler)
    {
        ArgumentNullException.ThrowIfNull(fehler);

        var schwere = Klasse(fehler.InvariantSeverity, fehler.Severity);

        return new Meldung(
            Text(fehler.MessageText, fehler.Hint),
            0,
            schwere > 10 ? schwere : (byte)16, // ein Fehler zählt mindestens als 16
            1,
            ZeileAusPosition(stapeltext, fehler.Position),
            null,
            true,
            Leer(fehler.SqlState));
    }

    private static string? Leer(string sqlstate) =>
        string.IsNullOrEmpty(sqlstate) ? null : sqlstate;

    /// <summary>
    /// Die Botschaft und der Ratschlag zusammen, der Ratschlag auf einer eigenen Zeile.
    /// </summary>
    private static string Text(string text, string? hinweis) =>
        string.IsNullOrEmpty(hinweis)
            ? text
            : $"{text}\nHinweis: {hinweis}";

    /// <summary>Die Schwere als Zahl; die unübersetzte Schwere geht vor.</summary>
    private static byte Klasse(string unveraenderlich, string schwere) =>
        (unveraenderlich.Length > 0 ? unveraenderlich : schwere) switch
        {
            "PANIC" => 21,
            "FATAL" => 20,
            "ERROR" => 16,
            "WARNING" => 10,
            _ => 0,
        };
}
