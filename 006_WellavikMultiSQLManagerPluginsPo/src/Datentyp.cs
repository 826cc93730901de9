/*
 * Validates, normalizes and compares PostgreSQL column type strings using one static table that
 * pairs each accepted type name with the kind of parenthesized modifier it takes. Pruefe turns raw
 * input into a canonical lowercase form, or null if the input is invalid. Zerlege runs Pruefe and
 * then extracts the base type, the array flag and the scale or fractional-second count, and Rundet
 * compares two such results. OhneTypmod strips modifiers for coarse comparisons, and Sortierbar
 * builds on it. Auswahl exposes the table as display strings.
 */
using System.Globalization;
using System.Text;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Die PostgreSQL-Datentypen, die zur Auswahl stehen, und ihre Prüfung.
/// </summary>
internal static class Datentyp
{
    /// <summary>
    /// Pruefe looks names up here by exact match after lowercasing and collapsing spaces, so
    /// multi-word names such as "double precision" must be stored with single spaces. The order of
    /// entries is the order Auswahl yields.
    /// </summary>
    private static readonly (string Typ, Zusatz Art)[] Liste =
    [
        ("smallint", Zusatz.Keiner),
        ("integer", Zusatz.Keiner),
        ("bigint", Zusatz.Keiner),
        ("int", Zusatz.Keiner),
        ("int2", Zusatz.Keiner),
        ("int4", Zusatz.Keiner),
        ("int8", Zusatz.Keiner),
        ("numeric", Zusatz.Genauigkeit),
        ("decimal", Zusatz.Genauigkeit),
        ("real", Zusatz.Keiner),
        ("double precision", Zusatz.Keiner),
        ("float4", Zusatz.Keiner),
        ("float8", Zusatz.Keiner),
        ("money", Zusatz.Keiner),
        ("boolean", Zusatz.Keiner),
        ("bool", Zusatz.Keiner),
        ("text", Zusatz.Keiner),
        ("varchar", Zusatz.Laenge),
        ("character varying", Zusatz.Laenge),
        ("char", Zusatz.Laenge),
        ("character", Zusatz.Laenge),
        ("bpchar", Zusatz.Keiner),
        ("bytea", Zusatz.Keiner),
        ("bit", Zusatz.Laenge),
        ("bit varying", Zusatz.Laenge),
        ("varbit", Zusatz.Laenge),
        ("date", Zusatz.Keiner),
        ("time", Zusatz.Zeit),
        ("timetz", Zusatz.Zeit),
        ("timestamp", Zusatz.Zeit),
        ("timestamptz", Zusatz.Zeit),
        ("interval", Zusatz.Zeit),
        ("uuid", Zusatz.Keiner),
        ("json", Zusatz.Keiner),
        ("jsonb", Zusatz.Keiner),
        ("xml", Zusatz.Keiner),
        ("inet", Zusatz.Keiner),
        ("cidr", Zusatz.Keiner),
        ("macaddr", Zusatz.Keiner),
        ("tsvector", Zusatz.Keiner),
        ("tsquery", Zusatz.Keiner),
        ("oid", Zusatz.Keiner),
        ("vector", Zusatz.Vektor),
    ];

    /// <summary>
    /// Each kind selects one range check in Pruefe's switch. A type marked Keiner fails that
    /// switch, so any parenthesized argument on it is rejected, e.g. "integer(4)".
    /// </summary>
    private enum Zusatz
    {
        Keiner,
        /// <summary>Eine Länge von 1 bis 10.485.760.</summary>
        Laenge,
        /// <summary>Mit (p, s), s bis p und p bis 1000.</summary>
        Genauigkeit,
        /// <summary>0 bis 6.</summary>
        Zeit,
        /// <summary>1 bis 16.000 Werte.</summary>
        Vektor,
    }

    /// <summary>
    /// Laenge and Vektor entries get "(n)" and Genauigkeit entries get "(p,s)". Zeit entries appear
    /// bare, e.g. "timestamp". The two long time-zone spellings are added at the end because Pruefe
    /// accepts them as a suffix and they have no table entry.
    /// </summary>
    internal static IEnumerable<string> Auswahl
    {
        get
        {
            foreach (var (typ, art) in Liste)
            {
                yield return art switch
                {
                    Zusatz.Laenge => typ + "(n)",
                    Zusatz.Genauigkeit => typ + "(p,s)",
                    Zusatz.Vektor => typ + "(n)",
                    _ => typ,
                };
            }

            yield return "timestamp with time zone";
            yield return "time with time zone";
        }
    }

    /// <summary>
    /// <c>"numeric(10,2)"</c> zu <c>"numeric"</c>; <c>char</c> und
    /// <c>character</c> werden <c>bpchar</c>, <c>bit</c> wird <c>varbit</c>,
    /// die Endung <c>[]</c> bleibt.  Ein in Anführungszeichen stehender
    /// Name bleibt unverändert.
    /// </summary>
    internal static string OhneTypmod(string typ)
    {
        // The array suffix is removed first so the quote test and parenthesis stripping see only
        // the base name. It is appended again at the end.
        bool feld = typ.EndsWith("[]", StringComparison.Ordinal);
        string basis = feld ? typ[..^2] : typ;

        // A quoted name is returned exactly as given, including any "[]".
        if (basis.StartsWith('"'))
        {
            return typ;
        }

        var o = new StringBuilder(basis.Length);
        var tiefe = 0;

        // The depth counter drops everything between matching parentheses and keeps text after
        // them. For example, "timestamp(3) with time zone" becomes "timestamp with time zone".
        foreach (var zeichen in basis)
        {
            if (zeichen == '(')
            {
                tiefe++;
            }
            else if (zeichen == ')')
            {
                tiefe--;
            }
            else if (tiefe == 0)
            {
                o.Append(zeichen);
            }
        }

        // Trim removes a space left before a dropped group, as in "varchar (10)". The char and bit
        // mappings apply only to the bare names, so "char(5)" and "bpchar" give the same result.
        return (o.ToString().Trim() switch
        {
            "character" or "char" => "bpchar",
            "bit" => "varbit",
            var sonst => sonst,
        }) + (feld ? "[]" : string.Empty);
    }

    /// <summary>
    /// Ob der neue Typ bei gleichem Grundtyp und gleicher Feldform weniger
    /// Nachkommastellen oder Sekundenbruchteile hat als der alte.  Im Zweifel
    /// <c>false</c>.
    /// </summary>
    internal static bool Rundet(string alt, string neu)
    {
        var vorher = Zerlege(alt);
        var nachher = Zerlege(neu);

        // A different base type, a different array form, or a type without scale or fraction
        // (vector, text, integer) is treated as not rounding.
        if (vorher is null || nachher is null || vorher.Value.Feld != nachher.Value.Feld
            || !string.Equals(vorher.Value.Typ, nachher.Value.Typ, StringComparison.Ordinal))
        {
            return false;
        }

        // "numeric(10,4)" to "numeric(12,2)" gives 2 < 4, so true. Bare "numeric" counts as
        // int.MaxValue, so any explicit scale rounds. "timestamp" counts as 6, so "timestamp(3)"
        // rounds.
        return nachher.Value.Stellen < vorher.Value.Stellen;
    }

    /// <summary>
    /// Grundtyp, Feldform und Zahl der Stellen eines geprüften Typs:
    /// bei <c>numeric</c> die Nachkommastellen (ohne Zusatz
    /// <c>int.MaxValue</c>), bei den Zeittypen die Sekundenbruchteile (ohne
    /// Zusatz 6).  Für andere oder ungültige Typen <c>null</c>.
    /// </summary>
    private static (string Typ, bool Feld, int Stellen)? Zerlege(string typ)
    {
        var gut = Pruefe(typ, vektor: true);

        if (gut is null)
        {
            return null;
        }

        var feld = gut.EndsWith("[]", StringComparison.Ordinal);
        var basis = feld ? gut[..^2] : gut;

        var zusatz = false;

        // Pruefe places the zone suffix after the argument group, so it must be removed before
        // searching for '('. "With" marks the tz variant so that "timestamptz" and "timestamp with
        // time zone" compare equal. "Without" equals the plain type.
        if (basis.EndsWith(" with time zone", StringComparison.Ordinal))
        {
            basis = basis[..^" with time zone".Length];
            zusatz = true;
        }
        else if (basis.EndsWith(" without time zone", StringComparison.Ordinal))
        {
            basis = basis[..^" without time zone".Length];
        }

        var index = basis.IndexOf('(', StringComparison.Ordinal);

        var name = index < 0 ? basis : basis[..index];
        // After the suffixes are removed, Pruefe's canonical form ends with ')', so ^1 cuts
        // exactly that character.
        string[]? argumente = index < 0 ? null : basis[(index + 1)..^1].Split(',');

        var typBasis = name switch
        {
            "decimal" => "numeric",
            "time" when zusatz => "timetz",
            "timestamp" when zusatz => "timestamptz",
            var sonst => sonst,
        };

        // "numeric(10)" has scale 0. Pruefe has already checked that the arguments are digits.
        // Every other base type gets -1 and therefore null.
        var stellen = typBasis switch
        {
            "numeric" => argumente is null ? int.MaxValue : argumente.Length == 2
                ? int.Parse(argumente[1], CultureInfo.InvariantCulture)
                : 0,
            "time" or "timetz" or "timestamp" or "timestamptz" or "interval"
                => argumente is null
                    ? 6
                    : int.Parse(argumente[0], CultureInfo.InvariantCulture),
            _ => -1,
        };

        return stellen < 0 ? null : (typBasis, feld, stellen);
    }

    /// <summary>
    /// Ob der Typ, ohne Typmod und Feldendung, ein Textdatentyp ist.
    /// </summary>
    internal static bool Sortierbar(string typ)
    {
        // "varchar(20)[]" becomes "varchar", and "char(3)" becomes "bpchar", so both count as
        // text. Quoted names come back unchanged and never match.
        var basis = OhneTypmod(typ);
        if (basis.EndsWith("[]", StringComparison.Ordinal))
        {
            basis = basis[..^2];
        }

        return basis is "text" or "varchar" or "character varying" or "bpchar" or "name";
    }

    /// <summary>
    /// This compares the string as given, without normalizing, so "INTEGER" or "integer[]" returns
    /// false.
    /// </summary>
    internal static bool Ganzzahlig(string typ) => typ is "smallint" or "integer" or "bigint"
        or "int" or "int2" or "int4" or "int8";

    /// <summary>
    /// Der bereinigte PostgreSQL-Datentyp aus der Eingabe: Kleinbuchstaben,
    /// überflüssige Leerzeichen entfernt, der Zusatz in runden Klammern
    /// geprüft, bei <c>time</c> und <c>timestamp</c> mit der Endung
    /// <c>with time zone</c> oder <c>without time zone</c>, zuletzt die
    /// Endung <c>[]</c> eines Feldes.  <c>vektor</c> erlaubt den Typ
    /// <c>vector(n)</c>.  Kommt <c>null</c>, wenn die Eingabe nicht gültig ist.
    /// </summary>
    internal static string? Pruefe(string text, bool vektor)
    {
        // The 128-character limit is checked on the raw input before trimming. Input made only of
        // spaces trims to nothing and later fails the table lookup.
        if (text.Length > 128 || text.Length == 0)
        {
            return null;
        }

        // Kleinbuchstaben, mehrfache Leerzeichen zusammengefasst, nur
        // erlaubte Zeichen.
        var sauber = new StringBuilder(text.Length);
        // Only the space character separates words. Tabs and other whitespace fail the
        // allowed-character test and reject the input.
        foreach (var zeichen in text.Trim())
        {
            if (zeichen == ' ')
            {
                if (sauber.Length > 0 && sauber[^1] != ' ')
                {
                    sauber.Append(' ');
                }
            }
            else if (!(char.IsAsciiLetterOrDigit(zeichen)
                || zeichen is '(' or ')' or ',' or '[' or ']' or '_'))
            {
                return null;
            }
            else
            {
                sauber.Append(char.ToLowerInvariant(zeichen));
            }
        }

        // These replacements remove spaces around brackets and commas: "NUMERIC ( 10 , 2 )"
        // becomes "numeric(10,2)". A space inside "[ ]" stays, so that form is rejected below.
        var zwischen = sauber.ToString()
            .Replace(" (", "(", StringComparison.Ordinal)
            .Replace("( ", "(", StringComparison.Ordinal)
            .Replace(" )", ")", StringComparison.Ordinal)
            .Replace(", ", ",", StringComparison.Ordinal)
            .Replace(" ,", ",", StringComparison.Ordinal)
            .Replace(" [", "[", StringComparison.Ordinal);

        // Only one trailing "[]" is accepted. In "int[][]" a bracket remains after stripping it,
        // so the input is rejected.
        var feld = zwischen.EndsWith("[]", StringComparison.Ordinal);
        if (feld)
        {
            zwischen = zwischen[..^2];
        }

        if (zwischen.Contains('[', StringComparison.Ordinal)
            || zwischen.Contains(']', StringComparison.Ordinal))
        {
            return null;
        }

        var basis = string.Empty;
        var argumente = string.Empty;
        var zusatz = string.Empty;

        // The first '(' and the next ')' bound the argument. Anything after ')' is held in zusatz
        // and may only be a time-zone suffix; "numeric((10))" fails because its argument text is
        // "(10".
        var index = zwischen.IndexOf('(', StringComparison.Ordinal);

        if (index >= 0)
        {
            var ende = zwischen.IndexOf(')', index);
            if (ende < 0)
            {
                return null;
            }

            basis = zwischen[..index];
            argumente = zwischen[(index + 1)..ende];
            zusatz = zwischen[(ende + 1)..];

            if (argumente.Length == 0)
            {
                return null;
            }
        }
        else
        {
            basis = zwischen;
        }

        // 'with time zone' oder 'without time zone' nach dem Typnamen oder
        // nach dem Zusatz in Klammern.
        var zeitzone = string.Empty;
        // The suffix is accepted after the argument, as in "timestamp(3) with time zone", or
        // directly after the name. In that case it is cut from basis.
        foreach (var kandidat in (string[])[" with time zone", " without time zone"])
        {
            if (zusatz == kandidat || (zusatz.Length == 0 && basis.EndsWith(kandidat, StringComparison.Ordinal)))
            {
                zeitzone = kandidat;
                if (zusatz.Length == 0)
                {
                    basis = basis[..^kandidat.Length];
                }

                zusatz = string.Empty;
            }
        }

        // Text after ')' that is not a time-zone suffix, such as "(2)" in "a(1)(2)", rejects the
        // input.
        if (zusatz.Length > 0)
        {
            return null;
        }

        // Array.Find returns a default tuple with a null Typ when nothing matches. A zone suffix
        // is only allowed on time and timestamp, not on timetz or timestamptz.
        var eintrag = Array.Find(Liste, e => e.Typ == basis);
        if (eintrag.Typ is null
            || (zeitzone.Length > 0 && basis is not ("time" or "timestamp"))
            || (eintrag.Art == Zusatz.Vektor && !vektor))
        {
            return null;
        }

        // NumberStyles.None rejects signs and spaces, so "(-1)" and "(+1)" fail. Only Genauigkeit
        // types accept two arguments, with 1 ≤ p ≤ 1000 and 0 ≤ s ≤ p.
        if (argumente.Length > 0)
        {
            var teile = argumente.Split(',');
            if (teile.Length > 2 || !int.TryParse(teile[0], NumberStyles.None,
                    CultureInfo.InvariantCulture, out var p) || (teile.Length == 2
                    && !int.TryParse(teile[1], NumberStyles.None, CultureInfo.InvariantCulture, out _)))
            {
                return null;
            }

            // -1 marks that no scale was given, so none is written back.
            var s = teile.Length == 2 ? int.Parse(teile[1], CultureInfo.InvariantCulture) : -1;

            var gut = eintrag.Art switch
            {
                Zusatz.Laenge => teile.Length == 1 && p >= 1 && p <= 10_485_760,
                Zusatz.Genauigkeit => p >= 1 && p is <= 1000 && (s == -1 || s >= 0 && s <= p),
                Zusatz.Zeit => teile.Length == 1 && p >= 0 && p <= 6,
                Zusatz.Vektor => teile.Length == 1 && p is >= 1 and <= 16000,
                _ => false,
            };

            if (!gut)
            {
                return null;
            }

            // The argument is rebuilt from the parsed numbers, so "varchar(007)" becomes
            // "varchar(7)".
            argumente = "(" + p.ToString(CultureInfo.InvariantCulture)
                + (s >= 0 ? "," + s.ToString(CultureInfo.InvariantCulture) : string.Empty) + ")";
        }

        // Example: "Timestamp (3) With Time Zone []" gives "timestamp(3) with time zone[]".
        return basis + argumente + zeitzone + (feld ? "[]" : string.Empty);
    }
}
