/*
 * Reads single columns of a DbDataReader row as text, whole numbers or date text, and returns null
 * instead of throwing. A value is null when the column index is at or past the reader's column
 * count, when the column is DB null, or when conversion fails with one of the exception types each
 * method catches. Callers pass the column count with each call, so a row with fewer columns than
 * expected yields nulls. Text rejects empty or overlong values, while TextGekuerzt shortens
 * overlong ones.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Lesehelfer für <see cref="DbDataReader"/>: jede Spalte wird defensiv gelesen, was sich nicht
/// umwandeln lässt, ist kein Wert.
/// </summary>
internal static class Leserhilfen
{
    /// <summary>
    /// Upper limit in characters for a date that arrives as a string in Datum.
    /// </summary>
    private const int MaxDatum = 64;

    internal static string? Text(DbDataReader leser, int spalte, int spalten, int max)
    {
        if (spalte >= spalten || leser.IsDBNull(spalte))
        {
            return null;
        }

        try
        {
            var wert = Convert.ToString(leser.GetValue(spalte), CultureInfo.InvariantCulture);

            // An empty string or one longer than max gives null rather than a shortened value;
            // with max 10, an 11-character value returns null.
            return wert is { Length: > 0 } && wert.Length <= max ? wert : null;
        }
        catch (Exception ausnahme) when (ausnahme is InvalidCastException or FormatException)
        {
            return null;
        }
    }

    internal static string? TextGekuerzt(DbDataReader leser, int spalte, int spalten, int max, bool markieren = true)
    {
        if (spalte >= spalten || leser.IsDBNull(spalte))
        {
            return null;
        }

        try
        {
            var wert = Convert.ToString(leser.GetValue(spalte), CultureInfo.InvariantCulture);

            if (wert is null || wert.Length <= max)
            {
                return wert;
            }

            // With markieren, one position is kept for the ellipsis, so the result stays within
            // max characters: max 5 and "abcdefg" give "abcd…".
            var grenze = markieren ? max - 1 : max;

            // Steps back one character so the cut never leaves a lone high surrogate at the end.
            if (grenze > 0 && char.IsHighSurrogate(wert[grenze - 1]))
            {
                grenze--;
            }

            // Math.Max keeps the cut at zero or more; with max 0 and markieren, the bound would be
            // -1 and the result is only "…".
            return markieren ? $"{wert.AsSpan(0, Math.Max(grenze, 0))}…" : wert[..Math.Max(grenze, 0)];
        }
        catch (Exception ausnahme) when (ausnahme is InvalidCastException or FormatException)
        {
            return null;
        }
    }

    /// <remarks>Ganze Zahlen bis 64 Bit; was sich nicht umwandeln lässt, ist kein Wert.</remarks>
    internal static long? Zahl(DbDataReader leser, int spalte, int spalten)
    {
        if (spalte >= spalten || leser.IsDBNull(spalte))
        {
            return null;
        }

        try
        {
            // Numeric types and numeric strings are converted; a value beyond the long range
            // raises OverflowException and gives null.
            return Convert.ToInt64(leser.GetValue(spalte), CultureInfo.InvariantCulture);
        }
        catch (Exception ausnahme) when (ausnahme is InvalidCastException or FormatException or OverflowException)
        {
            return null;
        }
    }

    /// <remarks>
    /// <c>timestamptz</c> kommt aus dem Ziel als <c>DateTimeOffset</c>, <c>timestamp</c> als
    /// <c>DateTime</c>, beide werden als Text ausgegeben. Ein Text wird nur bis 64 Zeichen übernommen.
    /// </remarks>
    internal static string? Datum(DbDataReader leser, int spalte, int spalten)
    {
        if (spalte >= spalten || leser.IsDBNull(spalte))
        {
            return null;
        }

        try
        {
            // Both date types are written to the second, with no fractions; a DateTimeOffset keeps
            // its own clock time and its offset is dropped.
            return leser.GetValue(spalte) switch
            {
                DateTime vordatum => vordatum.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                DateTimeOffset mitversatz => mitversatz.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                string text when text.Length is > 0 and <= MaxDatum => text,
                _ => null,
            };
        }
        catch (Exception ausnahme) when (ausnahme is InvalidCastException or FormatException)
        {
            return null;
        }
    }
}
