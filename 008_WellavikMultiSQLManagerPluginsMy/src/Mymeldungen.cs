using System;
using System.Globalization;
using Wellavik.MultiSQLManager.Core;
using Wellavik.Data.MySql;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Aufbau von <see cref="Wellavik.MultiSQLManager.Core.Meldung"/> aus den Fehlerobjekten
/// von MySQL und MariaDB (<see cref="MySqlError"/>, <see cref="MySqlException"/>);
/// ohne Verbindung prüfbar.
/// </summary>
/// <remarks>
/// Die Nummer stammt aus dem Fehlerobjekt, die Stufe aus <c>Level</c> bzw. ist bei Fehlern fest;
/// die Zeile wird nur aus dem Fehlertext gelesen (<see cref="ZeileAusText"/>), weil
/// <see cref="MySqlError"/> keine Zeile führt.
/// </remarks>
internal static class Mymeldungen
{
    /// <summary>Marke vor der Zeilennummer.</summary>
    private const string ZeilenMarke = " at line ";

    /// <summary>Höchstzahl der Zeilenziffern.</summary>
    private const int MaxZiffern = 9;

    /// <summary>
    /// Zeile aus einem rohen Fehlertext, der mit <c> at line </c> und einer Zahl endet.
    /// </summary>
    /// <param name="text">Rohtext des Fehlers.</param>
    /// <returns>Zeile oder 0 bei fehlender Marke, zu langer Zahl oder einer Zeile unter 1.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="text"/> ist null.</exception>
    internal static int ZeileAusText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        int ende = text.Length;
        int anfang = ende;
        // At most MaxZiffern digits are taken from the end, so int.Parse below cannot overflow:
        // 999999999 still fits in an int.
        while (anfang > 0 && char.IsAsciiDigit(text[anfang - 1]) && ende - anfang < MaxZiffern)
            anfang--;
        int ziffern = ende - anfang;
        // The digits must follow " at line " directly; for example "... at line 3" gives 3, while
        // a text that only ends in digits gives 0.
        if (ziffern == 0 || ziffern > MaxZiffern
            || !text.AsSpan(0, anfang).EndsWith(ZeilenMarke.AsSpan(), StringComparison.Ordinal))
            return 0;
        int zeile = int.Parse(text.AsSpan(anfang, ziffern), NumberStyles.None, CultureInfo.InvariantCulture);
        // A line of 0 is given as 0, the same value as "no line found".
        return zeile > 0 ? zeile : 0;
    }

    /// <summary>Warnung des Treibers als Meldung ohne Zeile, Stufe nach <see cref="MySqlError.Level"/>.</summary>
    internal static Meldung AusWarnung(MySqlError warnung)
    {
        ArgumentNullException.ThrowIfNull(warnung);
        // A warning has no line, so 0 is passed.
        return new Meldung(warnung.Message, warnung.Code, Klasse(warnung.Level), 1, 0, null, false, null);
    }

    /// <summary>
    /// Fehler des Treibers als Meldung der Stufe 16 mit Nummer, Zeile aus dem Fehlertext
    /// (<see cref="ZeileAusText"/>) und SQLSTATE.
    /// </summary>
    internal static Meldung AusFehler(MySqlException fehler)
    {
        ArgumentNullException.ThrowIfNull(fehler);
        return new Meldung(fehler.Message, fehler.Number, 16, 1, Mymeldungen.ZeileAusText(fehler.Message),
            null, true, string.IsNullOrEmpty(fehler.SqlState) ? null : fehler.SqlState);
    }

    /// <summary>Stufe nach <c>Level</c>: Fehler 16, Warnung 10, sonst 0.</summary>
    private static byte Klasse(string stufe)
        => stufe.ToUpperInvariant() switch { "ERROR" => 16, "WARNING" => 10, _ => 0 };
}
