/*
 * Checks a set of named query option values against a list of option descriptions and returns them
 * in normalized form. Pruefe indexes the descriptions by key, then handles each value. Booleans
 * become "1" or "0", integers go through Zahl, and every other kind goes through Auswahl. Any
 * mismatch throws ArgumentException instead of falling back to a default.
 */
using System.Globalization;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Prüft Abfrageoptionswerte gegen die beschriebene Optionsart. Ein Wert,
/// der nicht zur Art passt, ist ein Fehler, kein stiller Standard.
/// </summary>
public static class Abfrageoptionen
{
    /// <summary>Fester Deckel auf der Anzahl der Optionen.</summary>
    public const int MaxOptionen = 256;

    /// <summary>Fester Deckel auf einem einzelnen Wert.</summary>
    public const int MaxWertlaenge = 128;

    public static IReadOnlyDictionary<string, string> Pruefe(
        IReadOnlyList<Abfrageoption> beschreibung,
        IReadOnlyDictionary<string, string> werte)
    {
        ArgumentNullException.ThrowIfNull(beschreibung);
        ArgumentNullException.ThrowIfNull(werte);

        if (werte.Count > MaxOptionen)
        {
            throw new ArgumentException($"Es sind höchstens {MaxOptionen} Abfrageoptionen erlaubt.", nameof(werte));
        }

        var schluessel = new Dictionary<string, Abfrageoption>(beschreibung.Count, StringComparer.Ordinal);
        foreach (var option in beschreibung)
        {
            // If two descriptions share a key, the later one replaces the earlier one.
            schluessel[option.Schluessel] = option;
        }

        var geprueft = new Dictionary<string, string>(werte.Count, StringComparer.Ordinal);
        foreach (var (name, wert) in werte)
        {
            // Shortens long names to 64 characters for the error message only, and leaves a null
            // name unchanged.
            var anzeige = name is { Length: > 64 } ? name[..64] + "…" : name;
            // The key lookup is ordinal and case-sensitive, so "Limit" does not match "limit".
            if (name is null || !schluessel.TryGetValue(name, out var option))
            {
                throw new ArgumentException($"Die Abfrageoption „{anzeige}“ ist unbekannt.", nameof(werte));
            }
            // The length limit is applied to the raw value before trimming, so surrounding spaces
            // count toward the 128 characters.
            if (wert is null || wert.Length > MaxWertlaenge)
            {
                throw new ArgumentException($"Der Wert der Abfrageoption „{option.Text}“ fehlt oder ist zu lang.", nameof(werte));
            }

            var rein = wert.Trim();
            geprueft[name] = option.Art switch
            {
                Optionsart.Wahrheit => rein switch
                {
                    "1" => "1",
                    "0" => "0",
                    _ when rein.Equals("true", StringComparison.OrdinalIgnoreCase) => "1",
                    _ when rein.Equals("false", StringComparison.OrdinalIgnoreCase) => "0",
                    _ => throw new ArgumentException($"Die Abfrageoption „{option.Text}“ ist ein oder aus.", nameof(werte))
                },
                Optionsart.Zahl => Zahl(option, rein),
                _ => Auswahl(option, rein)
            };
        }

        return geprueft;
    }

    private static string Zahl(Abfrageoption option, string wert)
    {
        // Only a leading sign is allowed; separators and decimals fail. For example, "+007" parses
        // to 7 and is returned as "7".
        if (!long.TryParse(wert, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var zahl))
        {
            throw new ArgumentException($"Der Wert der Abfrageoption „{option.Text}“ ist keine ganze Zahl.", nameof(wert));
        }
        // Since && binds tighter than ||, each bound is checked only when it is set, and a missing
        // bound leaves that side open.
        if (option.Minimum is { } min && zahl < min || option.Maximum is { } max && zahl > max)
        {
            throw new ArgumentException(
                $"Der Wert der Abfrageoption „{option.Text}“ liegt nicht zwischen {option.Minimum?.ToString(CultureInfo.InvariantCulture) ?? "…"} und {option.Maximum?.ToString(CultureInfo.InvariantCulture) ?? "…"}.",
                nameof(wert));
        }

        return zahl.ToString(CultureInfo.InvariantCulture);
    }

    private static string Auswahl(Abfrageoption option, string wert)
    {
        // When Werte is null, the list is empty and every value is rejected.
        foreach (var erlaubt in option.Werte ?? [])
        {
            if (string.Equals(erlaubt, wert, StringComparison.OrdinalIgnoreCase))
            {
                // Returns the spelling stored in the list, so input "DESC" yields "desc" if the
                // list holds "desc".
                return erlaubt;
            }
        }

        throw new ArgumentException($"Der Wert der Abfrageoption „{option.Text}“ ist keiner der erlaubten Werte.", nameof(wert));
    }
}
