#pragma warning disable CS1591

using System;

namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>
/// Regeln für eine Transaktion im Zustand E (abgebrochen nach einem Fehler):
/// welche Anweisungen noch erlaubt sind und welche Ausnahme sonst gilt.
/// </summary>
internal static class PgZustand
{
    /// <summary>
    /// SQLSTATE des Sperr-Fehlers einer abgebrochenen, nicht
    /// fortsetzbaren Transaktion (Zustand E).
    /// </summary>
    public const string Abgebrochen = "25P02";

    /// <summary>
    /// Mitteilung der Sperr-Ausnahme – verbindlich für den Vertrag
    /// dieser Bibliothek.
    /// </summary>
    public const string Meldung =
        "Die Transaktion ist abgebrochen (Zustand E nach einem Fehler): "
        + "bis zu ihrem Ende wird jeder Befehl übergangen. "
        + "Erlaubt sind ROLLBACK (auch ROLLBACK TO SAVEPOINT) sowie "
        + "COMMIT und END, die der Server als ROLLBACK ausführt.";

    /// <summary>
    /// Die 25P02-Ausnahme (Zustand E der Fehlerübersicht).
    /// </summary>
    public static PgException Sperre()
    {
        // PgFelder.Eigen receives the fixed SQLSTATE 25P02 and message, so callers can match on
        // the code.
        return new PgException(PgFelder.Eigen(
            Abgebrochen, Meldung));
    }

    /// <summary>
    /// Prüft, ob die erste Anweisung des Textes ROLLBACK, ABORT, COMMIT
    /// oder END ohne Schlüsselwortzusatz ist.
    /// Alles andere, auch unbekannte Anweisungen, ergibt false.
    /// </summary>
    public static bool ErlaubtImZustandE(string sql)
    {
        // A negative position marks an unclosed block comment, which is treated as not allowed
        // rather than parsed further.
        int pos = UeberspringeLeeres(sql);
        if (pos < 0)
        {
            return false;
        }
        int anfang = pos;
        // Only letters and underscores form the keyword, so "ROLLBACK;" or "END " stops at the
        // separator.
        while (pos < sql.Length
            && (char.IsAsciiLetter(sql[pos]) || sql[pos] == '_'))
        {
            pos++;
        }
        // A trailing digit, dollar, underscore or non-ASCII character means the word is a longer
        // identifier such as "ENDX" or "COMMIT2", which must not count as an allowed statement.
        if (pos < sql.Length
            && (char.IsAsciiLetterOrDigit(sql[pos]) || sql[pos] == '$'
            || sql[pos] == '_' || sql[pos] > 127))
        {
            return false;
        }
        // The comparison is ordinal and case-insensitive, so "rollback" and "RollBack" both pass.
        var wort = sql.AsSpan(anfang, pos - anfang);
        return wort.Equals("ROLLBACK", StringComparison.OrdinalIgnoreCase)
            || wort.Equals("ABORT", StringComparison.OrdinalIgnoreCase)
            || wort.Equals("COMMIT", StringComparison.OrdinalIgnoreCase)
            || wort.Equals("END", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Erkennt das Anweisungswort COPY ohne Schlüsselwortzusatz,
    /// auch unter führenden Leerräumen und Kommentaren.
    /// </summary>
    public static bool IstKopie(string sql)
    {
        int pos = UeberspringeLeeres(sql);
        // COPY at the very end of the text counts; otherwise the fifth character must not continue
        // an identifier, so "COPYX" is rejected.
        return pos >= 0 && sql.Length - pos >= 4
            && sql.AsSpan(pos, 4).Equals("COPY", StringComparison.OrdinalIgnoreCase)
            && (sql.Length - pos == 4
            || !(char.IsAsciiLetterOrDigit(sql[pos + 4])
            || sql[pos + 4] is '$' or '_' || sql[pos + 4] > 127));
    }

    /// <summary>
    /// Überspringt Leerräume sowie Zeilen- und Blockkommentare
    /// ab der Position 0 des Textes.
    /// Ergibt die Länge des Textes an seinem Ende, -1 bei einem nicht
    /// geschlossenen Blockkommentar, den der Server als SQLSTATE 42601 ablehnt.
    /// </summary>
    private static int UeberspringeLeeres(string sql)
    {
        int pos = 0;
        while (pos < sql.Length)
        {
            // The loop ends at the first character that is neither whitespace nor the start of a
            // comment.
            if (char.IsWhiteSpace(sql[pos]))
            {
                pos++;
            }
            else if (sql[pos] == '-' && pos + 1 < sql.Length
                && sql[pos + 1] == '-')
            {
                // A line comment without a newline runs to the end of the text, giving the text
                // length.
                int ende = sql.IndexOf('\n', pos);
                pos = ende < 0 ? sql.Length : ende + 1;
            }
            else if (sql[pos] == '/' && pos + 1 < sql.Length
                && sql[pos + 1] == '*')
            {
                int tiefe = 1;
                pos += 2;
                while (tiefe > 0)
                {
                    if (pos + 1 >= sql.Length)
                    {
                        return -1;
                    }
                    if (sql[pos] == '/' && sql[pos + 1] == '*')
                    {
                        tiefe++;
                        pos += 2;
                    }
                    else if (sql[pos] == '*' && sql[pos + 1] == '/')
                    {
                        tiefe--;
                        pos += 2;
                    }
                    else
                    {
                        pos++;
                    }
                }
            }
            else
            {
                break;
            }
        }
        return pos;
    }
}
