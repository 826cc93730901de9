/*
 * Checks and normalizes MySQL and MariaDB column type text, and judges what changing a column's
 * type would lose. Pruefe reads a lowercase name, looks it up in Liste, checks an optional
 * bracketed suffix through Angabe (or Werte for enum and set, after WerteEnde finds the closing
 * bracket), and then accepts only unsigned, zerofill and signed after it. Auswahl lists the names
 * from the same table with placeholder suffixes. Rundet reduces both types with Basis and
 * Gleitkomma, reads their suffix numbers with Zahlen, and returns a description of the first loss
 * that matches. The only shared state is the static read-only tables, so the methods can be called
 * in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Die Datentypen, in denen eine Spalte von MySQL oder MariaDB
/// gefuehrt wird.
/// </summary>
/// <remarks>
/// Den Datentyp VECTOR kennt nur MariaDB; er gilt nur, wenn vektor
/// gesetzt ist.
/// </remarks>
internal static class Datentyp
{
    /// <summary>
    /// Yields one entry per type in Liste, with a placeholder showing what its bracket takes.
    /// </summary>
    internal static IEnumerable<string> Auswahl(bool vektor)
    {
        foreach (KeyValuePair<string, (Zusatz Art, bool MachtMit)> d in Liste)
        {
            (string typ, _) = d;
            (Zusatz art, _) = d.Value;

            // vector is offered only when vektor is set, matching the check in Pruefe.
            if (art == Zusatz.Vektor && !vektor) { continue; }

            // For example decimal becomes "decimal(p,s)", varchar becomes "varchar(n)" and enum
            // becomes "enum('a','b')"; types without a suffix stay bare.
            yield return art switch
            {
                Zusatz.Genauigkeit => $"{typ}(p,s)",
                Zusatz.Laenge or Zusatz.LaengePflicht or Zusatz.Bits or Zusatz.Vektor => $"{typ}(n)",
                Zusatz.Bruchteil => $"{typ}(fsp)",
                Zusatz.Werte => $"{typ}('a','b')",
                _ => typ,
            };
        }
    }

    /// <summary>
    /// Die einfache Schreibweise eines Datentyps, in Kleinschrift und
    /// ohne Anhang.
    /// </summary>
    internal static string Basis(string typ)
    {
        // Takes leading ASCII letters, digits and underscores, so "DECIMAL(10,2) unsigned" gives
        // "decimal"; a leading space or an empty string gives "".
        int ende = 0;

        while (ende < typ.Length && (char.IsAsciiLetterOrDigit(typ[ende]) || typ[ende] == '_'))
        {
            ende++;
        }

        return typ[..ende].ToLowerInvariant();
    }

    /// <summary>Ob der Datentyp Text fuehrt oder dazugeschrieben bekommt.</summary>
    internal static bool Zeichentyp(string typ) => Array.IndexOf(Zeichentypen, Basis(typ)) >= 0;

    /// <summary>Ob der Datentyp eine Ganzzahl ist.</summary>
    internal static bool Ganzzahl(string typ) => Array.IndexOf(Ganzzahlen, Basis(typ)) >= 0;

    /// <summary>
    /// Was eine Umwandlung vom alten auf den neuen Datentyp an Inhalt
    /// kostet; geht nichts verloren, null.
    /// </summary>
    internal static string Rundet(string alt, string neu)
    {
        // Gleitkomma counts a float with 24 or more digits as double, so float(30) to float(10) is
        // caught as a narrowing.
        string a = Gleitkomma(Basis(alt), alt);
        string n = Gleitkomma(Basis(neu), neu);
        // The old type is an exact decimal type; its scale is suffix position 1.
        bool decimal_ = Array.IndexOf(Dezimaltypen, a) >= 0;

        // The checks run in order and the first match wins. For decimal(10,4) to decimal(10,2), 2
        // < 4 reports fewer decimal places; a missing scale reads as 0.
        if (decimal_ && Array.IndexOf(Dezimaltypen, n) >= 0 && Zahlen(neu, 1) < Zahlen(alt, 1))
        {
            return "weniger Nachkommastellen";
        }
        // A decimal with scale above 0, or any floating type, moving to an integer type loses its
        // fraction; decimal(10) to int passes this check.
        if (((decimal_ && Zahlen(alt, 1) > 0) || a == "double" || a == "real" || a == "float")
            && Ganzzahl(neu))
        {
            return "Nachkommastellen fallen weg";
        }
        if ((a == "double" || a == "real") && n == "float")
        {
            return "double → float";
        }
        // The new type is a floating type, whose values are only approximate.
        bool nah = n is "double" or "real" or "float";
        if ((a == "double" || a == "real" || a == "float") && Array.IndexOf(Dezimaltypen, n) >= 0)
        {
            return "Gleitkomma → DECIMAL rundet auf die Skala";
        }
        if (decimal_ && nah)
        {
            return "DECIMAL → Gleitkomma ist nur angenähert";
        }
        // bigint to any floating type, and int to float, cannot hold every large value exactly.
        if ((a == "bigint" && nah) || ((a == "int" || a == "integer") && n == "float"))
        {
            return $"{a} → {n} ist für grosse Werte nur angenähert";
        }
        // Fractional seconds are suffix position 0, so datetime(6) to datetime(3) matches, as does
        // time(6) to datetime(3).
        if (Array.IndexOf(Zeittypen, a) >= 0 && Array.IndexOf(Zeittypen, n) >= 0
            && Zahlen(neu, 0) < Zahlen(alt, 0))
        {
            return "weniger Bruchsekunden";
        }
        if ((a is "date" or "datetime" or "timestamp") && n == "year")
        {
            return "nur das Jahr bleibt";
        }
        // From datetime or timestamp, only date and time lose a part; every other target gives
        // null.
        if (a is "datetime" or "timestamp")
        {
            return n switch
            {
                "date" => "der Zeitteil wird gerundet und fällt weg",
                "time" => "der Datumsteil fällt weg",
                _ => null,
            };
        }
        // No rule matched, so nothing is reported as lost.
        return null;
    }

    /// <summary>
    /// Die Schreibweise, in der der Datentyp gilt; float mit mehr als
    /// 23 Stellen ist ein double.
    /// </summary>
    private static string Gleitkomma(string basis, string typ)
        => basis == "float" && !typ.Contains(',', StringComparison.Ordinal)
            && Zahlen(typ, 0) >= 24
            ? "double"
            : basis;

    /// <summary>Die Zahl im Anhang an der Stelle; ohne sie 0.</summary>
    private static int Zahlen(string typ, int stelle)
    {
        // Uses the first '(' and the first ')' after it; without both, the result is 0.
        int auf = typ.IndexOf('(', StringComparison.Ordinal);
        int zu = auf < 0 ? -1 : typ.IndexOf(')', auf);

        if (zu < 0)
        {
            return 0;
        }

        string[] teile = typ[(auf + 1)..zu].Split(',');

        // NumberStyles.None allows no sign, and the Trim removes surrounding spaces, so
        // "decimal(10, 2)" at position 1 gives 2; a missing position, a non-number or an overflow
        // gives 0.
        return stelle < teile.Length
            && int.TryParse(teile[stelle].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int zahl)
                ? zahl
                : 0;
    }

    /// <summary>
    /// Prueft den Datentyp und gibt ihn in seiner Schreibweise zurueck;
    /// passt er nicht, null.
    /// </summary>
    /// <remarks>
    /// Der Anhang muss zu dem Datentyp passen, also in Zeichenzahl,
    /// Genauigkeit, Bruchteile oder Bits stehen, je nachdem was der
    /// Datentyp annimmt.
    /// </remarks>
    internal static string Pruefe(string text, bool vektor)
    {
        ArgumentNullException.ThrowIfNull(text);

        string t = text.Trim();

        // Empty text and text over 4096 characters are rejected before any parsing.
        if (t.Length > 4096 || t.Length == 0)
        {
            return null;
        }

        int i = 0;

        // The name takes letters only, unlike Basis, and is compared lowercase against Liste.
        while (i < t.Length && char.IsAsciiLetter(t[i]))
        {
            i++;
        }

        string name = t[..i].ToLowerInvariant();

        // An unknown name, or vector without vektor set, gives null.
        if (!Liste.TryGetValue(name, out (Zusatz Art, bool MachtMit) t1)
            || t1.Art == Zusatz.Vektor && !vektor)
        {
            return null;
        }

        // Only spaces may stand between the name and its bracket; a tab ends the name and later
        // fails the word check.
        while (i < t.Length && t[i] == ' ')
        {
            i++;
        }

        StringBuilder ausgabe = new(name);

        if (i < t.Length && t[i] == '(')
        {
            // For enum and set, WerteEnde skips quoted text, so a ')' inside a value does not
            // close the list; other types close at the first ')'.
            int zu = t1.Art == Zusatz.Werte ? WerteEnde(t, i) : t.IndexOf(')', i);
            string innen = zu >= 0
                && Angabe(t1.Art, t[(i + 1)..zu]) is string z ? z : null;

            if (innen is null)
            {
                return null;
            }

            // The suffix is written back in normalized form, so "VARCHAR( 20 )" becomes
            // "varchar(20)".
            ausgabe.Append('(').Append(innen).Append(')');
            i = zu + 1;
        }
        else if (t1.Art is Zusatz.LaengePflicht or Zusatz.Werte or Zusatz.Vektor)
        {
            // varchar, varbinary, enum, set and vector must have a suffix.
            return null;
        }

        // Whatever follows must split on spaces into unsigned, zerofill or signed, and only for a
        // type whose MachtMit is true; any other leftover text gives null. "INT(11) UNSIGNED"
        // becomes "int(11) unsigned", and repeated words are kept.
        foreach (string wort in t[i..].Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string w = wort.ToLowerInvariant();

            if (!t1.MachtMit || w is not ("unsigned" or "zerofill" or "signed"))
            {
                return null;
            }

            ausgabe.Append(' ').Append(w);
        }

        return ausgabe.ToString();
    }

    /// <summary>Die Stelle der Klammer, die die Werte schliesst, oder -1.</summary>
    private static int WerteEnde(string t, int auf)
    {
        // Returns the first ')' outside quotes, or -1 if there is none or a quote is left open.
        for (int i = auf + 1; i < t.Length; i++)
        {
            if (t[i] == '\'')
            {
                // Inside quotes, a doubled quote is part of the text; the scan stops on a single
                // closing quote.
                while (++i < t.Length && (t[i] != '\'' || i + 1 < t.Length && t[i + 1] == '\''))
                {
                    // Steps over the second quote of a doubled pair.
                    i += t[i] == '\'' ? 1 : 0;
                }
            }
            else if (t[i] == ')')
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>Der Anhang in seiner Schreibweise, oder null, wenn er nicht passt.</summary>
    private static string Angabe(Zusatz zusatz, string innen)
    {
        if (zusatz == Zusatz.Werte)
        {
            return Werte(innen);
        }

        // Every comma-separated piece must be a plain non-negative number, so "10," or "-1" fails.
        string[] stuecke = innen.Split(',');
        int[] zahlen = new int[stuecke.Length];

        for (int j = 0; j < stuecke.Length; j++)
        {
            if (!int.TryParse(stuecke[j].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out zahlen[j]))
            {
                return null;
            }
        }

        // Each kind has its own count and range; Keiner rejects any bracket, so "text(5)" and
        // "float(10)" give null. decimal(5,6) fails because the scale is greater than the
        // precision.
        bool passt = zusatz switch
        {
            Zusatz.Breite => zahlen is { Length: 1 } && zahlen[0] is >= 1 and <= 255,
            Zusatz.Genauigkeit => zahlen is { Length: 1 } && zahlen[0] is >= 1 and <= 65
                || zahlen is { Length: 2 } && zahlen[0] is >= 1 and <= 65 && zahlen[1] is >= 0 and <= 30
                    && zahlen[1] <= zahlen[0],
            Zusatz.Laenge => zahlen is { Length: 1 } && zahlen[0] is >= 0 and <= 255,
            Zusatz.LaengePflicht => zahlen is { Length: 1 } && zahlen[0] is >= 0 and <= 65535,
            Zusatz.Bruchteil => zahlen is { Length: 1 } && zahlen[0] is >= 0 and <= 6,
            Zusatz.Bits => zahlen is { Length: 1 } && zahlen[0] is >= 1 and <= 64,
            Zusatz.Vektor => zahlen is { Length: 1 } && zahlen[0] is >= 1 and <= 16383,
            _ => false,
        };

        // Rejoined without spaces in invariant form, so leading zeros go: "007" becomes "7".
        return passt ? string.Join(",", Array.ConvertAll(zahlen, z => z.ToString(CultureInfo.InvariantCulture))) : null;
    }

    /// <summary>Die Werte des Anhangs in der Schreibweise SQL; ohne sie null.</summary>
    /// <remarks>
    /// Jeder wird geprueft: ein Wert mit Rueckstrich, Zeilenumbruch
    /// oder zu Ende gehender Zeichenkette liesse sich aus seinem
    /// Anhang herausloesen.
    /// </remarks>
    private static string Werte(string innen)
    {
        // Collects each quoted value exactly as written, joined by commas.
        StringBuilder nimm = new();
        int i = 0;
        int gezaehlt = 0;

        while (true)
        {
            while (i < innen.Length && innen[i] == ' ')
            {
                i++;
            }

            // Each value must begin with a quote, so an empty list or bare text gives null.
            if (i >= innen.Length || innen[i] != '\'')
            {
                return null;
            }

            int von = i;

            // Runs to the single closing quote; a doubled quote stays inside the value.
            while (++i < innen.Length && (innen[i] != '\'' || i + 1 < innen.Length && innen[i + 1] == '\''))
            {
                // A backslash or control character inside a value rejects the whole list.
                if (innen[i] == '\\' || char.IsControl(innen[i]))
                {
                    return null;
                }

                i += innen[i] == '\'' ? 1 : 0;
            }

            // The text ended while a quote was still open.
            if (i >= innen.Length)
            {
                return null;
            }

            i++;
            // The value is copied with its quotes, so " 'a' , 'b''c' " gives "'a','b''c'".
            nimm.Append(nimm.Length == 0 ? string.Empty : ",").Append(innen, von, i - von);

            // More than 1000 values give null.
            if (++gezaehlt > 1000)
            {
                return null;
            }

            while (i < innen.Length && innen[i] == ' ')
            {
                i++;
            }

            if (i == innen.Length)
            {
                return nimm.ToString();
            }

            // Only a comma may follow a value; after it, the loop needs another quoted value, so a
            // trailing comma fails at the opening quote check.
            if (innen[i] != ',')
            {
                return null;
            }

            i++;
        }
    }

    /// <summary>Der Name mit der Art seines Anhangs und dahinter, ob er mit unsigned, zerofill und signed mitmacht.</summary>
    private static readonly Dictionary<string, (Zusatz Art, bool MachtMit)> Liste
        = new(StringComparer.Ordinal)
        {
            ["tinyint"] = (Zusatz.Breite, true),
            ["smallint"] = (Zusatz.Breite, true),
            ["mediumint"] = (Zusatz.Breite, true),
            ["int"] = (Zusatz.Breite, true),
            ["integer"] = (Zusatz.Breite, true),
            ["bigint"] = (Zusatz.Breite, true),
            ["decimal"] = (Zusatz.Genauigkeit, true),
            ["numeric"] = (Zusatz.Genauigkeit, true),
            ["dec"] = (Zusatz.Genauigkeit, true),
            ["fixed"] = (Zusatz.Genauigkeit, true),
            ["float"] = (Zusatz.Keiner, true),
            ["double"] = (Zusatz.Keiner, true),
            ["real"] = (Zusatz.Keiner, true),
            ["bit"] = (Zusatz.Bits, false),
            ["bool"] = (Zusatz.Keiner, false),
            ["boolean"] = (Zusatz.Keiner, false),
            ["char"] = (Zusatz.Laenge, false),
            ["varchar"] = (Zusatz.LaengePflicht, false),
            ["binary"] = (Zusatz.Laenge, false),
            ["varbinary"] = (Zusatz.LaengePflicht, false),
            ["tinytext"] = (Zusatz.Keiner, false),
            ["text"] = (Zusatz.Keiner, false),
            ["mediumtext"] = (Zusatz.Keiner, false),
            ["longtext"] = (Zusatz.Keiner, false),
            ["tinyblob"] = (Zusatz.Keiner, false),
            ["blob"] = (Zusatz.Keiner, false),
            ["mediumblob"] = (Zusatz.Keiner, false),
            ["longblob"] = (Zusatz.Keiner, false),
            ["date"] = (Zusatz.Keiner, false),
            ["year"] = (Zusatz.Keiner, false),
            ["time"] = (Zusatz.Bruchteil, false),
            ["datetime"] = (Zusatz.Bruchteil, false),
            ["timestamp"] = (Zusatz.Bruchteil, false),
            ["json"] = (Zusatz.Keiner, false),
            ["geometry"] = (Zusatz.Keiner, false),
            ["point"] = (Zusatz.Keiner, false),
            ["linestring"] = (Zusatz.Keiner, false),
            ["polygon"] = (Zusatz.Keiner, false),
            ["multipoint"] = (Zusatz.Keiner, false),
            ["multilinestring"] = (Zusatz.Keiner, false),
            ["multipolygon"] = (Zusatz.Keiner, false),
            ["geometrycollection"] = (Zusatz.Keiner, false),
            ["enum"] = (Zusatz.Werte, false),
            ["set"] = (Zusatz.Werte, false),
            ["vector"] = (Zusatz.Vektor, false),
        };

    /// <summary>Die Datentypen, die Text fuehren oder dazuschreiben.</summary>
    private static readonly string[] Zeichentypen =
    [
        "char", "varchar", "tinytext", "text", "mediumtext", "longtext",
        "enum", "set",
    ];

    /// <summary>Die Ganzzahlen.</summary>
    private static readonly string[] Ganzzahlen =
    [
        "tinyint", "smallint", "mediumint", "int", "integer", "bigint",
    ];

    /// <summary>Die genauen Kommazahlen.</summary>
    private static readonly string[] Dezimaltypen =
    [
        "decimal", "numeric", "dec", "fixed",
    ];

    /// <summary>Die Zeiten mit Bruchsekunden.</summary>
    private static readonly string[] Zeittypen =
    [
        "time", "datetime", "timestamp",
    ];

    /// <summary>
    /// The kind of bracket suffix each type takes, which sets the ranges checked in Angabe.
    /// </summary>
    private enum Zusatz
    {
        /// <summary>
        /// No bracket is allowed.
        /// </summary>
        Keiner,
        /// <summary>
        /// One width, 1 to 255, and optional.
        /// </summary>
        Breite,
        /// <summary>
        /// Precision 1 to 65, with an optional scale from 0 to 30 that is no greater than the
        /// precision.
        /// </summary>
        Genauigkeit,
        /// <summary>
        /// An optional length from 0 to 255.
        /// </summary>
        Laenge,
        /// <summary>
        /// A required length from 0 to 65535.
        /// </summary>
        LaengePflicht,
        /// <summary>
        /// Optional fractional seconds, 0 to 6.
        /// </summary>
        Bruchteil,
        /// <summary>
        /// An optional bit count, 1 to 64.
        /// </summary>
        Bits,
        /// <summary>
        /// A required list of quoted values.
        /// </summary>
        Werte,
        /// <summary>
        /// A required dimension, 1 to 16383, accepted only when vektor is set.
        /// </summary>
        Vektor,
    }
}
