/*
 * Reads one column of the current DbDataReader row as culture-invariant text, a long, or a date
 * string. Each reader returns null instead of throwing when the column index is not below the
 * supplied column count, the value is DBNull, or the conversion fails. Callers pass the reader's
 * column count as spalten, so a column missing from the result set reads as null.
 */
using System.Data.Common;
using System.Globalization;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Das Lesen der Abfrageergebnisse: jedes Feld als Text, jede Zahl ohne Kultur.
/// </summary>
internal static class Leserhilfen
{
    /// <summary>
    /// Upper length for a string that Datum passes through unchanged.
    /// </summary>
    private const int MaxDatum = 64;

    /// <summary>
    /// Returns null instead of shortening when the text is empty or longer than max; TextGekuerzt
    /// is the variant that truncates.
    /// </summary>
    internal static string? Text(DbDataReader leser, int spalte, int spalten, int max)
    {
        if (spalte >= spalten || leser.IsDBNull(spalte))
        {
            return null;
        }

        try
        {
            var wert = Convert.ToString(leser.GetValue(spalte), CultureInfo.InvariantCulture);
            return wert is { Length: > 0 } && wert.Length <= max ? wert : null;
        }
        catch (Exception e) when (e is InvalidCastException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Der Inhalt einer Spalte, höchstens <paramref name="max"/> Zeichen lang;
    /// mit <paramref name="markieren"/> endet ein gekürzter Text auf „…“.
    /// </summary>
    internal static string? TextGekuerzt(
        DbDataReader leser, int spalte, int spalten, int max, bool markieren = true)
    {
        if (spalte >= spalten || leser.IsDBNull(spalte))
        {
            return null;
        }

        try
        {
            var wert = Convert.ToString(leser.GetValue(spalte), CultureInfo.InvariantCulture);

            // Unlike Text, an empty string comes back as empty rather than null.
            if (wert is null || wert.Length <= max)
            {
                return wert;
            }

            // With markieren, one place is kept for the ellipsis: max 5 and "abcdefgh" give
            // schnitt 4 and "abcd…", five characters in total.
            var schnitt = markieren ? max - 1 : max;

            // Nie mitten in einem Ersatzzeichenpaar schneiden.
            if (schnitt > 0 && char.IsHighSurrogate(wert[schnitt - 1]))
            {
                schnitt--;
            }

            // Math.Max keeps the slice non-negative, so with markieren and max 1 or 0 the result
            // is "…" alone.
            return markieren ? wert[..Math.Max(schnitt, 0)] + "…" : wert[..Math.Max(schnitt, 0)];
        }
        catch (Exception e) when (e is InvalidCastException or FormatException)
        {
            return null;
        }
    }

    internal static long? Zahl(DbDataReader leser, int spalte, int spalten)
    {
        if (spalte >= spalten || leser.IsDBNull(spalte))
        {
            return null;
        }

        try
        {
            // Strings are parsed invariantly, a fractional number is rounded by Convert rather
            // than rejected, and a value outside the long range lands in the OverflowException
            // catch.
            return Convert.ToInt64(leser.GetValue(spalte), CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// Der Wert als <c>JJJJ-MM-TT HH:MM:SS</c>; ein Text bis zu
    /// <see cref="MaxDatum"/> Zeichen bleibt, wie er ist.
    /// </summary>
    internal static string? Datum(DbDataReader leser, int spalte, int spalten)
    {
        if (spalte >= spalten || leser.IsDBNull(spalte))
        {
            return null;
        }

        try
        {
            // A DateTimeOffset is formatted without its offset; any other type, and a string that
            // is empty or longer than MaxDatum, yields null.
            string? text = leser.GetValue(spalte) switch
            {
                DateTime zeit => zeit.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                DateTimeOffset zeit => zeit.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                string wert when wert.Length is > 0 and <= MaxDatum => wert,
                _ => null,
            };

            return text;
        }
        catch (Exception e) when (e is InvalidCastException or FormatException)
        {
            return null;
        }
    }
}
