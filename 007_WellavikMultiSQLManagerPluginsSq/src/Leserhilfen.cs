using System;
using System.Data.Common;
using System.Globalization;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Das Laden von Zeilen in feste Felder und das Kürzen langer Texte. Jede Ziffer, jeder Text
/// und jedes Datum wird auf die Größe gezogen, die der Aufrufer zeigt.
/// </summary>
internal static class Leserhilfen
{
    /// <summary>
    /// Die längste Datumstextdarstellung, die der Server liefert. Eine längere Textspalte
    /// wird ausgelassen, statt in ein sichtbares Feld zu laufen.
    /// </summary>
    private const int MaxDatum = 64;

    /// <summary>Die vier Spalten von sys.kuonensql_zugang: Dialekt, ob aktiv, Port und TLS.</summary>
    internal const string Vier = "dialekt, aktiv, port, tls";

    /// <summary>Die Spaltenzahl des Lesers.</summary>
    internal static int Spalten(DbDataReader leser) => leser.FieldCount;

    /// <summary>Ein Text aus einer Spalte; <see langword="null"/> bei NULL, bei einem leeren oder einem zu langen Text.</summary>
    internal static string? Text(DbDataReader leser, int spalte, int spalten, int max)
    {
        // A column past the count returns null instead of letting the reader throw.
        if (spalte >= spalten || leser.IsDBNull(spalte))
        {
            return null;
        }

        try
        {
            string? wert = Convert.ToString(leser.GetValue(spalte), CultureInfo.InvariantCulture);
            // An empty text is returned as null, never as "", and an over-long one is dropped, not
            // cut.
            return wert is { Length: > 0 } && wert.Length <= max ? wert : null;
        }
        catch (Exception e) when (e is InvalidCastException or FormatException)
        {
            return null;
        }
    }

    /// <summary>Ein Text, mit Pünktchen gekürzt, wenn er länger als die Anzeige ist; <see langword="null"/> bei NULL.</summary>
    /// <param name="markieren">Hängt an, dass ein Text gekürzt worden ist.</param>
    /// <param name="kuerze">Ohne Kürzen kommt der Text ganz zurück.</param>
    /// <param name="zeilenumbruch">Zeilenumbrüche werden zu Leerzeichen, der Text steht auf einer Zeile.</param>
    /// <param name="sauberziehen">Die Grenze zerreißt kein Ersatzzeichenpaar.</param>
    internal static string? TextGekuerzt(DbDataReader leser, int spalte, int spalten, int max, bool markieren = true,
        bool kuerze = true, bool zeilenumbruch = false, bool sauberziehen = true)
    {
        if (spalte >= spalten || leser.IsDBNull(spalte))
        {
            return null;
        }

        try
        {
            string? wert = Convert.ToString(leser.GetValue(spalte), CultureInfo.InvariantCulture);
            if (zeilenumbruch && wert is not null)
            {
                wert = wert.Replace("\r\n", " ", StringComparison.Ordinal).Replace('\r', ' ').Replace('\n', ' ');
            }

            if (wert is null || wert.Length <= max || !kuerze)
            {
                return wert;
            }

            // With the marker, one place is kept for the ellipsis, so the result is at most max
            // long. For example, max 10 on a 15-character text gives 9 characters plus "…".
            int ende = markieren ? max - 1 : max;

            // Eine Grenze, die ein Ersatzzeichenpaar zerreißt, ließe eine halbe Hoch-
            // Ersatzeinheit liegen.
            if (sauberziehen && ende > 0 && char.IsHighSurrogate(wert[ende - 1]))
            {
                // The result is then one character shorter than max.
                ende--;
            }

            // Math.Max handles max 0 with the marker, where ende is -1. The result is then just
            // "…", one character long.
            return markieren ? string.Concat(wert.AsSpan(0, Math.Max(ende, 0)), "…".AsSpan()) : wert[..Math.Max(ende, 0)];
        }
        catch (Exception e) when (e is InvalidCastException or FormatException)
        {
            return null;
        }
    }

    /// <summary>Eine ganze Zahl aus einer Spalte; <see langword="null"/> bei NULL oder einem Zahlenüberlauf.</summary>
    internal static long? Zahl(DbDataReader leser, int spalte, int spalten)
    {
        if (spalte >= spalten || leser.IsDBNull(spalte))
        {
            return null;
        }

        try
        {
            // Strings are parsed in the invariant culture, and fractional numbers are rounded. A
            // value beyond the long range throws OverflowException and yields null.
            return Convert.ToInt64(leser.GetValue(spalte), CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>Ein Datum aus einer Spalte in fester Anzeigeform; <see langword="null"/> bei NULL.</summary>
    internal static string? Datum(DbDataReader leser, int spalte, int spalten)
    {
        if (spalte >= spalten || leser.IsDBNull(spalte))
        {
            return null;
        }

        try
        {
            // Fractional seconds are dropped, and a DateTimeOffset loses its offset.
            return leser.GetValue(spalte) switch
            {
                DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                DateTimeOffset d => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                string s when s is { Length: > 0 } && s.Length <= MaxDatum => s,
                _ => null,
            };
        }
        catch (Exception e) when (e is InvalidCastException or FormatException)
        {
            // Ein vom Server gelieferter Wert, der sich auf keine Datums- oder Textform bringen
            // lässt.
            return null;
        }
    }
}
