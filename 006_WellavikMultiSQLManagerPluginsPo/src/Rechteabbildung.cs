/*
 * Translates rights between a class-based rights model and PostgreSQL privileges, and reads
 * PostgreSQL ACL text into entries. ZuPostgreSql checks a right name with Gueltig and maps it, per
 * object kind and version, to the PostgreSQL privileges it needs. ZuModell reverses this for every
 * right of the kind's class, and counts present privileges that no kept right covers. LiesAcl
 * splits ACL array text into fields, unquoting them with FeldZitat. LiesPosten then parses each
 * field into grantee, privilege letters and grantor, reading the names through LiesName. All
 * shared state is static read-only tables, and MaxAcl and MaxPosten make oversized input return
 * null.
 */
using System.Collections.Frozen;
using System.Text;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

internal static class Rechteabbildung
{
    /// <summary>
    /// A fassung at or above this value adds MAINTAIN to the table mapping of ALTER.
    /// </summary>
    internal const int FassungMaintain = 170000;

    /// <summary>
    /// Longest ACL text LiesAcl accepts; anything longer yields null.
    /// </summary>
    internal const int MaxAcl = 1000000;

    /// <summary>
    /// Most entries one ACL may hold; reading one more makes LiesAcl return null.
    /// </summary>
    internal const int MaxPosten = 10000;

    /// <summary>
    /// Gueltig rejects a name if any of its space-separated words is in this list, so "GRANT
    /// OPTION" fails.
    /// </summary>
    private static readonly string[] Sperrwoerter =
    [
        "TO", "ON", "FROM", "AS", "WITH", "FOR", "OPTION", "CASCADE",
        "GRANT", "DENY", "REVOKE", "ALL", "PUBLIC", "GROUP", "GRANTED", "BY",
    ];

    /// <summary>
    /// ZuModell iterates these lists per object kind. OBJECT is shared by tables, sequences and
    /// routines, and ZuPostgreSql drops the pairs that a given kind lacks.
    /// </summary>
    private static readonly FrozenDictionary<string, string[]> RechteJeKlasse = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["DATABASE"] = ["CONNECT", "CREATE SCHEMA"],
        ["SCHEMA"] = ["ALTER", "VIEW DEFINITION"],
        ["OBJECT"] = ["SELECT", "INSERT", "UPDATE", "DELETE", "REFERENCES", "ALTER", "EXECUTE"],
        ["TYPE"] = ["REFERENCES"],
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Letters are case-sensitive ('d' is DELETE, 'D' is TRUNCATE); any letter not listed makes
    /// LiesPosten fail.
    /// </summary>
    private static readonly FrozenDictionary<char, string> Buchstaben = new Dictionary<char, string>
    {
        ['r'] = "SELECT",
        ['w'] = "UPDATE",
        ['a'] = "INSERT",
        ['d'] = "DELETE",
        ['D'] = "TRUNCATE",
        ['x'] = "REFERENCES",
        ['t'] = "TRIGGER",
        ['X'] = "EXECUTE",
        ['U'] = "USAGE",
        ['C'] = "CREATE",
        ['c'] = "CONNECT",
        ['T'] = "TEMPORARY",
        ['m'] = "MAINTAIN",
        ['s'] = "SET",
        ['A'] = "ALTER SYSTEM",
    }.ToFrozenDictionary();

    /// <summary>
    /// The roles that Merkmal maps to role attributes.
    /// </summary>
    internal static readonly string[] Serverrollen = ["sysadmin", "dbcreator", "securityadmin"];

    /// <summary>
    /// Any other kind, such as Tabelle, Sequenz or Routine, shares the OBJECT right list.
    /// </summary>
    internal static string Klasse(Pgobjektart art) => art switch
    {
        Pgobjektart.Datenbank => "DATABASE",
        Pgobjektart.Schema => "SCHEMA",
        Pgobjektart.Typ => "TYPE",
        _ => "OBJECT",
    };

    /// <summary>Die Rechte der Klasse; ohne Eintrag keine.</summary>
    internal static IReadOnlyList<string> Rechte(string klasse) =>
        RechteJeKlasse.TryGetValue(klasse, out var rechte) ? rechte : [];

    internal static IEnumerable<string> Klassen => RechteJeKlasse.Keys;

    /// <summary>Ist der Name ein möglicher PostgreSQL-Privilegienname?</summary>
    internal static bool Gueltig(string recht)
    {
        // Accepts lengths 1 to 64 with no leading or trailing space.
        if (string.IsNullOrEmpty(recht) || recht.Length > 64 || recht[0] == ' ' || recht[^1] == ' ')
        {
            return false;
        }

        // Remembers a preceding space so that a double space fails; only A–Z and single inner
        // spaces pass, e.g. "VIEW DEFINITION" passes but "view" does not.
        var letzterLeer = false;
        foreach (var zeichen in recht)
        {
            if (zeichen == ' ')
            {
                if (letzterLeer)
                {
                    return false;
                }

                letzterLeer = true;
                continue;
            }

            letzterLeer = false;
            if (zeichen is < 'A' or > 'Z')
            {
                return false;
            }
        }

        // Splitting is exact here because the loop above allows only single inner spaces.
        foreach (var wort in recht.Split(' '))
        {
            if (Array.IndexOf(Sperrwoerter, wort) >= 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Die PostgreSQL-Rechte für ein Recht der Klasse bei der Fassung; <c>null</c>, wenn das
    /// Recht ungültig oder für die Objektart nicht abbildbar ist.
    /// </summary>
    internal static IReadOnlyList<string>? ZuPostgreSql(Pgobjektart art, string recht, int fassung)
    {
        // Invalid names return null just like unmappable pairs.
        if (!Gueltig(recht))
        {
            return null;
        }

        // Unlisted pairs such as (Routine, SELECT) yield null. Table ALTER at fassung 170000 gives
        // TRIGGER, TRUNCATE and MAINTAIN; at 160000 it gives only the first two.
        return (art, recht) switch
        {
            (Pgobjektart.Tabelle, "SELECT" or "INSERT" or "UPDATE" or "DELETE" or "REFERENCES") => [recht],
            (Pgobjektart.Tabelle, "ALTER") => fassung >= FassungMaintain
                ? (IReadOnlyList<string>)["TRIGGER", "TRUNCATE", "MAINTAIN"]
                : ["TRIGGER", "TRUNCATE"],
            (Pgobjektart.Sequenz, "SELECT") => ["SELECT"],
            (Pgobjektart.Sequenz, "UPDATE") => ["USAGE"],
            (Pgobjektart.Sequenz, "ALTER") => ["UPDATE"],
            (Pgobjektart.Schema, "ALTER") => ["CREATE"],
            (Pgobjektart.Schema, "VIEW DEFINITION") => ["USAGE"],
            (Pgobjektart.Datenbank, "CONNECT") => ["CONNECT"],
            (Pgobjektart.Datenbank, "CREATE SCHEMA") => ["CREATE"],
            (Pgobjektart.Routine, "EXECUTE") => ["EXECUTE"],
            (Pgobjektart.Typ, "REFERENCES") => ["USAGE"],
            _ => null,
        };
    }

    /// <summary>
    /// Übersetzt die vorhandenen PostgreSQL-Rechte (Recht mit Weitergabe) in das Modell und die
    /// Anzahl der PostgreSQL-Rechte, die es nicht ausdrückt.
    /// </summary>
    internal static (List<(string recht, bool weitergeben)> rechte, int nichtDarstellbar) ZuModell(
        Pgobjektart art, IReadOnlyDictionary<string, bool> vorhanden, int fassung)
    {
        var rechte = new List<(string recht, bool weitergeben)>();
        // Collects the PostgreSQL privileges covered by some kept model right.
        var abgebildet = new HashSet<string>(StringComparer.Ordinal);
        foreach (var recht in Rechte(Klasse(art)))
        {
            var pgRechte = ZuPostgreSql(art, recht, fassung);
            if (pgRechte is null)
            {
                continue;
            }

            // A right is kept only if all its privileges are present, and passing it on is true
            // only if each privilege carries it. Example: table ALTER at 170000 with TRIGGER and
            // TRUNCATE grantable but MAINTAIN not gives (ALTER, false).
            var alleVorhanden = true;
            var weitergabeDurchgaengig = true;
            foreach (var pgRecht in pgRechte)
            {
                if (!vorhanden.TryGetValue(pgRecht, out var weitergabe))
                {
                    alleVorhanden = false;
                    break;
                }

                weitergabeDurchgaengig &= weitergabe;
            }

            if (!alleVorhanden)
            {
                continue;
            }

            rechte.Add((recht, weitergabeDurchgaengig));
            // Marking happens only after a full match, so privileges of a partial match stay
            // counted below.
            foreach (var pgRecht in pgRechte)
            {
                abgebildet.Add(pgRecht);
            }
        }

        // Each present privilege no kept right covers counts once; e.g. USAGE on a table, or
        // TRIGGER when MAINTAIN is missing at 170000.
        var nichtDarstellbar = 0;
        foreach (var vorhandenes in vorhanden.Keys)
        {
            if (!abgebildet.Contains(vorhandenes))
            {
                nichtDarstellbar++;
            }
        }

        return (rechte, nichtDarstellbar);
    }

    /// <summary>Das PostgreSQL-Rollenmerkmal einer festen Serverrolle; sonst <c>null</c>.</summary>
    internal static string? Merkmal(string serverrolle) => serverrolle switch
    {
        "sysadmin" => "SUPERUSER",
        "dbcreator" => "CREATEDB",
        "securityadmin" => "CREATEROLE",
        _ => null,
    };

    /// <summary>
    /// Liest einen PostgreSQL-ACL-Text in seine Posten; <c>null</c> bei einem nicht lesbaren
    /// Text oder mehr als dem zulässigen Umfang. Ein Text ohne geschweifte Klammern gilt als
    /// einzelner Posten.
    /// </summary>
    internal static List<Aclposten>? LiesAcl(string text)
    {
        var posten = new List<Aclposten>();
        // Null or empty text gives an empty list, not null.
        if (string.IsNullOrEmpty(text))
        {
            return posten;
        }

        if (text.Length > MaxAcl)
        {
            return null;
        }

        // Text without an opening brace is read as a single entry.
        if (text[0] != '{')
        {
            return LiesPosten(text) is { } einzel ? [einzel] : null;
        }

        if (text[^1] != '}')
        {
            return null;
        }

        // ende is the index of the closing brace, so "{}" gives an empty list.
        var i = 1;
        var ende = text.Length - 1;
        if (i == ende)
        {
            return posten;
        }

        while (i <= ende)
        {
            string? feldText = null;
            // If FeldZitat fails, the raw scan below reads up to the next comma outside quotes and
            // keeps the quotes for LiesName.
            if (text[i] == '"' && FeldZitat(text, i, ende) is { } gelesenes)
            {
                (feldText, i) = gelesenes;
            }
            else
            {
                var anfang = i;
                var imZitat = false;
                while (i < ende && (imZitat || text[i] != ','))
                {
                    if (text[i] == '"')
                    {
                        imZitat = !imZitat;
                    }

                    i++;
                }

                // An unclosed quote before the closing brace fails the whole text.
                if (imZitat)
                {
                    return null;
                }

                feldText = text[anfang..i];
            }

            // One unreadable entry fails the whole ACL, and a trailing comma yields an empty field
            // that LiesPosten rejects.
            if (LiesPosten(feldText) is not { } eintrag || posten.Count >= MaxPosten)
            {
                return null;
            }

            posten.Add(eintrag);
            // After a field, i sits on the closing brace or on a comma; anything else fails.
            if (i == ende)
            {
                break;
            }

            if (text[i] != ',')
            {
                return null;
            }

            i++;
        }

        return posten;
    }

    /// <summary>
    /// Das zitierte ACL-Feld ab <paramref name="anfang"/>: den Inhalt ohne Umschließung und die
    /// Stelle nach dem Schließanführungszeichen; <c>null</c>, wenn das Zitat nie schließt oder
    /// danach kein Trennzeichen kommt.
    /// </summary>
    private static (string feld, int ende)? FeldZitat(string text, int anfang, int ende)
    {
        var feld = new StringBuilder();
        var i = anfang + 1;
        while (i < ende)
        {
            // A backslash takes the next character literally; a backslash right before ende never
            // closes the quote, so the result is null.
            if (text[i] == '\\' && i + 1 < ende)
            {
                feld.Append(text[i + 1]);
                i += 2;
                continue;
            }

            if (text[i] == '"')
            {
                i++;
                // Returns the index after the closing quote, which must be ende or a comma.
                return i == ende || text[i] == ',' ? (feld.ToString(), i) : null;
            }

            feld.Append(text[i]);
            i++;
        }

        return null;
    }

    private static Aclposten? LiesPosten(string posten)
    {
        // Entry form is grantee=letters/grantor; an empty grantee passes, which in PostgreSQL ACLs
        // denotes PUBLIC.
        var i = 0;
        var empfaenger = LiesName(posten, ref i, '=');
        if (empfaenger is null || i >= posten.Length || posten[i] != '=')
        {
            return null;
        }

        i++;
        var rechte = new Dictionary<string, bool>(StringComparer.Ordinal);
        // Each letter may be followed by '*' to mark it grantable, e.g. "r*w" gives SELECT true
        // and UPDATE false.
        while (i < posten.Length && posten[i] != '/')
        {
            if (!Buchstaben.TryGetValue(posten[i], out var recht))
            {
                return null;
            }

            i++;
            var weitergabe = i < posten.Length && posten[i] == '*';
            if (weitergabe)
            {
                i++;
            }

            // Ein zweiter Eintrag zu demselben Recht hebt die Weitergabe nur an, senkt sie nie.
            rechte[recht] = weitergabe || rechte.GetValueOrDefault(recht);
        }

        if (i >= posten.Length || posten[i] != '/')
        {
            return null;
        }

        i++;
        // With '\0' the grantor runs to the end, stopping early only at a quote or '='; it must be
        // non-empty and use up the rest.
        var geber = LiesName(posten, ref i, '\0');
        if (geber is not { Length: > 0 } || i != posten.Length)
        {
            return null;
        }

        return new Aclposten(empfaenger, geber, rechte);
    }

    /// <summary>Liest einen ACL-Namen ab <paramref name="i"/>; <c>null</c>, wenn er so nicht steht.</summary>
    private static string? LiesName(string text, ref int i, char endzeichen)
    {
        // In a quoted name a doubled quote stands for one, so "a""b" reads as a"b; an unterminated
        // quote gives null.
        if (i < text.Length && text[i] == '"')
        {
            var gelesen = new StringBuilder();
            i++;
            while (i < text.Length)
            {
                if (text[i] != '"')
                {
                    gelesen.Append(text[i]);
                    i++;
                    continue;
                }

                if (i + 1 < text.Length && text[i + 1] == '"')
                {
                    gelesen.Append('"');
                    i += 2;
                    continue;
                }

                i++;
                return gelesen.ToString();
            }

            return null;
        }

        var anfang = i;
        // Stops at endzeichen or a quote; when endzeichen is '\0', '=' also stops the name.
        while (i < text.Length && text[i] != endzeichen && text[i] != '"' && (endzeichen != '\0' || text[i] != '='))
        {
            i++;
        }

        var name = text[anfang..i];
        // Unquoted names containing a brace, comma, slash or '=' are refused; quoted names skip
        // this check.
        return name.AsSpan().IndexOfAny("{},/=") < 0 ? name : null;
    }
}
