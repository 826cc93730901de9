using System;
using System.Collections.Generic;
using System.Globalization;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Eine Option einer Abfrage, soweit die Oberfläche sie darstellt: ein ein-aus-Schalter, einer von endlich vielen
/// Werten oder eine ganze Zahl, die zwischen einem Minimum und einem Maximum liegt.
/// </summary>
/// <param name="Minimum">Der kleinste zulässige Wert, oder <c>null</c>, wenn die Zahl nicht unten beschränkt ist.</param>
/// <param name="Maximum">Der größte zulässige Wert, oder <c>null</c>, wenn die Zahl nicht oben beschränkt ist.</param>
public sealed record Abfrageoption(string Schluessel, string Seite, string Text, Optionsart Art, string Vorgabe,
    IReadOnlyList<string>? Werte = null, long? Minimum = null, long? Maximum = null, string? Hilfe = null);

/// <summary>
/// Die Regeln dafür, welche Abfrageoptionen es gibt und welche Werte an ihnen stehen dürfen. Sie sind an einer
/// einzigen Stelle gefasst.
/// </summary>
public static class Abfrageoptionen
{
    /// <summary>
    /// Wie viele Optionen eine einzige Abfrage höchstens bekommen darf.
    /// </summary>
    public const int MaxOptionen = 256;

    /// <summary>
    /// Wie lang der Wert einer einzelnen Option höchstens sein darf.
    /// </summary>
    public const int MaxWertlaenge = 128;

    /// <summary>
    /// Prüft die im Vollzug gewählten Optionen gegen die Beschreibung der angefragten Abfrage und liefert sie in der
    /// Form zurück, in der die Abfrage sie versteht: Wahrheitswerte als «1» und «0», Zahlenwerte als weder
    /// umgebendem Leeraum noch vorangestellten Pluszeichen behaftete Ganzzahlen, Auswahlwerte so geschrieben, wie die
    /// Beschreibung sie kennt.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// Eine Option ist der Beschreibung fremd, bekommt keinen lesbaren Wert, bekommt einen fremden Wert oder liegt
    /// außerhalb ihres Wertraums.
    /// </exception>
    public static IReadOnlyDictionary<string, string> Pruefe(
        IReadOnlyList<Abfrageoption> beschreibung, IReadOnlyDictionary<string, string> werte)
    {
        ArgumentNullException.ThrowIfNull(beschreibung);
        ArgumentNullException.ThrowIfNull(werte);

        if (werte.Count > MaxOptionen)
            throw new ArgumentException($"Es sind höchstens {MaxOptionen} Abfrageoptionen erlaubt.", nameof(werte));

        // Keys compare ordinally, so they are case-sensitive. If the description repeats a key,
        // the last entry wins.
        var bekannt = new Dictionary<string, Abfrageoption>(beschreibung.Count, StringComparer.Ordinal);
        foreach (var option in beschreibung)
            bekannt[option.Schluessel] = option;

        // Only the supplied options appear in the result; Vorgabe is not filled in for missing
        // ones. An empty input gives an empty result.
        var ergebnis = new Dictionary<string, string>(werte.Count, StringComparer.Ordinal);
        foreach (var (schluessel, wert) in werte)
        {
            // Only the message text is shortened, to 64 characters plus an ellipsis, so an
            // overlong key cannot bloat the exception. A null key leaves this null and is rejected
            // just below.
            var anzeige = schluessel is { Length: > 64 }
                ? $"{schluessel[..64]}…"
                : schluessel;

            if (schluessel is null || !bekannt.TryGetValue(schluessel, out var option))
                throw new ArgumentException($"Die Abfrageoption „{anzeige}“ ist unbekannt.", nameof(werte));

            // The length limit applies before trimming, so surrounding whitespace counts toward
            // the 128 characters.
            if (wert is null || wert.Length > MaxWertlaenge)
                throw new ArgumentException($"Der Wert der Abfrageoption „{option.Text}“ fehlt oder ist zu lang.", nameof(werte));

            var gewaehlt = wert.Trim();
            // Any kind other than Wahrheit and Zahl is treated as a choice. Wahrheit accepts "1",
            // "0", or "true"/"false" in any case.
            ergebnis[schluessel] = option.Art switch
            {
                Optionsart.Wahrheit => gewaehlt switch
                {
                    "1" => "1",
                    "0" => "0",
                    _ when gewaehlt.Equals("true", StringComparison.OrdinalIgnoreCase) => "1",
                    _ when gewaehlt.Equals("false", StringComparison.OrdinalIgnoreCase) => "0",
                    _ => throw new ArgumentException($"Die Abfrageoption „{option.Text}“ ist ein oder aus.", nameof(werte))
                },

                Optionsart.Zahl => Zahl(option, gewaehlt),

                _ => Auswahl(option, gewaehlt)
            };
        }

        return ergebnis;
    }

    private static string Zahl(Abfrageoption option, string wert)
    {
        // Only a sign is allowed, with no separators or decimals. A value outside the long range
        // also fails here. For example, "+007" becomes "7".
        if (!long.TryParse(wert, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var zahl))
            throw new ArgumentException($"Der Wert der Abfrageoption „{option.Text}“ ist keine ganze Zahl.", nameof(wert));

        // Both bounds are inclusive, and a null bound leaves that side open.
        if (option.Minimum is { } minimum && zahl < minimum
            || option.Maximum is { } maximum && zahl > maximum)
        {
            throw new ArgumentException(
                $"Der Wert der Abfrageoption „{option.Text}“ liegt nicht zwischen " +
                $"{option.Minimum?.ToString(CultureInfo.InvariantCulture) ?? "…"} und " +
                $"{option.Maximum?.ToString(CultureInfo.InvariantCulture) ?? "…"}.", nameof(wert));
        }

        return zahl.ToString(CultureInfo.InvariantCulture);
    }

    private static string Auswahl(Abfrageoption option, string wert)
    {
        // The first case-insensitive match returns the description's spelling. When Werte is null,
        // every value is rejected.
        foreach (var erlaubt in option.Werte ?? [])
        {
            if (string.Equals(erlaubt, wert, StringComparison.OrdinalIgnoreCase)) return erlaubt;
        }

        throw new ArgumentException($"Der Wert der Abfrageoption „{option.Text}“ ist keiner der erlaubten Werte.", nameof(wert));
    }
}
