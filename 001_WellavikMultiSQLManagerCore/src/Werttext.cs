using System.Globalization;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Schreibt den Wert einer Zelle in eine Textdarstellung, die aus der Quelle zurücklesbar ist.
/// </summary>
public static class Werttext
{
    /// <summary>
    /// Schreibt den Wert als Text, einen leeren Wert als null – die leere Zelle und der Wert null dürfen etwa in SQL nicht gleich gelesen werden.
    /// </summary>
    /// <param name="wert">Ergebniswert einer Abfrage, null ist ein echter Wert.</param>
    /// <param name="maximal">Obergrenze der Länge des Textes.</param>
    public static string? Text(object? wert, int maximal)
    {
        // Order matters: the specific types must come before IFormattable, which would also match
        // DateTime, double and float and skip their fixed formats. "R" keeps double and float
        // round-trippable.
        string? text = wert switch
        {
            null or DBNull => null,
            string geschrieben => geschrieben,
            bool logisch => logisch ? "1" : "0",
            byte[] binaer => Hex(binaer, maximal),
            // invariant, damit der Text unabhängig von der eingestellten Kultur derselbe Wert bleibt.
            DateTime zeitpunkt => zeitpunkt.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
            DateTimeOffset versetzt => versetzt.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz", CultureInfo.InvariantCulture),
            DateOnly tag => tag.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            TimeOnly uhrzeit => uhrzeit.ToString("HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
            TimeSpan spanne => spanne.ToString("c", CultureInfo.InvariantCulture),
            Guid kennung => kennung.ToString("D").ToUpperInvariant(),
            double reell => reell.ToString("R", CultureInfo.InvariantCulture),
            float klein => klein.ToString("R", CultureInfo.InvariantCulture),
            IFormattable formatierbar => formatierbar.ToString(null, CultureInfo.InvariantCulture),
            _ => wert.ToString(),
        };
        // Truncation happens after conversion, and null stays null. Example: maximal 5 turns
        // "abcdefg" into "abcde".
        return text is null || text.Length <= maximal ? text : text[..maximal];
    }

    /// <summary>
    /// Sagt, ob der Datentyp eine Zahl ist, die in der Ergebnismenge rechtsbündig gezeigt wird.
    /// </summary>
    public static bool IstZahl(Type typ) =>
        typ == typeof(int) || typ == typeof(long) || typ == typeof(short) || typ == typeof(byte) || typ == typeof(sbyte)
            || typ == typeof(uint) || typ == typeof(ulong) || typ == typeof(ushort)
            || typ == typeof(decimal) || typ == typeof(double) || typ == typeof(float);

    private static string Hex(byte[] daten, int maximal)
    {
        // zwei Schriftzeichen je Byte, das Präfix "0x" zählt mit.
        var n = Math.Min(daten.Length, Math.Max(0, (maximal - 2) / 2));
        // Example: maximal 10 gives (10 − 2) / 2 = 4 bytes, so "0x" plus 8 hex characters, 10 in
        // total. Below 2, n is 0 and "0x" remains, which the caller then cuts further.
        return "0x" + Convert.ToHexString(daten.AsSpan(0, n));
    }
}
