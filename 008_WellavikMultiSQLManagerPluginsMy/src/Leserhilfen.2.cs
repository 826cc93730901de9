using System.Data.Common;
using System.Globalization;
using System.Text;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Lesen einzelner Antwortfelder über die ADO.NET-Schnittstelle, ohne einen Treiber
/// am Typ unterscheiden zu müssen.
/// </summary>
internal static class Leserhilfen
{
    /// <summary>
    /// Text einer Spalte einlesen.
    /// </summary>
    /// <param name="leser">Aktuelle Zeile eines <see cref="DbDataReader"/>.</param>
    /// <param name="spalte">Gewünschte Spaltennummer.</param>
    /// <param name="spalten">Anzahl vorhandener Spalten.</param>
    /// <param name="max">Maximale Zeichenzahl; ist der Wert länger, liefert null statt gekürzt.</param>
    /// <returns>Inhalt oder null bei NULL, leerem Wert, fehlender Spalte oder Überlänge.</returns>
    internal static string? Text(DbDataReader leser, int spalte, int spalten, int max)
    {
        string? w = Leserhilfen.Roh(leser, spalte, spalten, max);
        // Empty text is treated like NULL, so callers need to check only for null.
        return w is null || w.Length <= 0 ? null : w;
    }

    /// <summary>
    /// Wert über <see cref="DbDataReader.GetValue"/> in Text wandeln.
    /// </summary>
    /// <inheritdoc cref="Leserhilfen.Text(DbDataReader, int, int, int)"/>
    internal static string? Roh(DbDataReader leser, int spalte, int spalten, int max)
    {
        if (spalte >= spalten || leser.IsDBNull(spalte))
            return null;
        try
        {
            object wert = leser.GetValue(spalte);
            string? text = wert is byte[] bytes
                ? (bytes.Length <= 4 * max ? System.Text.Encoding.UTF8.GetString(bytes) : null)
                : System.Convert.ToString(wert, System.Globalization.CultureInfo.InvariantCulture);
            // Unlike Erkennung.Text, text that is too long gives null, not a cut value.
            return text is not null && text.Length <= max ? text : null;
        }
        catch (System.Exception e) when (e is System.InvalidCastException or System.FormatException or System.Text.DecoderFallbackException)
        {
            return null;
        }
    }
}
