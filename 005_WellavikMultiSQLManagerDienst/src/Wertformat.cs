/*
 * Turns database values into culture-invariant text capped at a given length, with fixed formats
 * for dates, times, GUIDs, floating-point numbers, booleans and byte arrays, while IstZahl
 * separately tells whether a type is exactly one of eleven numeric primitives.
 */
using System.Globalization;

namespace Wellavik.MultiSQLManager.Dienst;

/// <summary>Formatiert Datenbankwerte fuer die textlichen Antworten des Dienstes.</summary>
internal static class Wertformat
{
    /// <summary>Formatiert einen Wert einheitlich unabhaengig von der Kultur.</summary>
    public static string Text(object? wert, int maximal)
    {
        // Case order matters: Guid, double and float are also IFormattable, so they must come
        // before the general IFormattable arm to get upper-case GUIDs and round-trip "R" output.
        var text = wert switch
        {
            null or DBNull => null,
            string s => s,
            bool b => b ? "1" : "0",
            byte[] daten => Hex(daten, maximal),
            DateTime zeit => zeit.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
            DateTimeOffset zonenzeit => zonenzeit.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz",
                CultureInfo.InvariantCulture),
            DateOnly datum => datum.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            TimeOnly zeit => zeit.ToString("HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
            TimeSpan zeit => zeit.ToString("c", CultureInfo.InvariantCulture),
            Guid id => id.ToString("D").ToUpperInvariant(),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            IFormattable formatierbar => formatierbar.ToString(null, CultureInfo.InvariantCulture),
            _ => wert.ToString()
        };
        // Cuts by UTF-16 characters, so maximal 5 turns "Hallo Welt" into "Hallo"; null stays
        // null.
        return text is not null && text.Length > maximal ? text[..maximal] : text;
    }

    /// <summary>Prueft, ob der Typ ein Zahlentyp ist.</summary>
    public static bool IstZahl(Type typ) => typ == typeof(int) || typ == typeof(long) ||
                                typ == typeof(short) || typ == typeof(byte) ||
                                typ == typeof(sbyte) || typ == typeof(uint) ||
                                typ == typeof(ulong) || typ == typeof(ushort) ||
                                typ == typeof(decimal) || typ == typeof(double) || typ == typeof(float);

    /// <summary>Hex.</summary>
    private static string Hex(byte[] daten, int maximal)
    {
        // Each byte takes two hex digits after the two-character prefix, so maximal 9 keeps
        // (9-2)/2 = 3 bytes, giving 8 characters.
        var anzahl = Math.Min(daten.Length, Math.Max(0, (maximal - 2) / 2));
        return "0x" + Convert.ToHexString(daten, 0, anzahl);
    }
}
