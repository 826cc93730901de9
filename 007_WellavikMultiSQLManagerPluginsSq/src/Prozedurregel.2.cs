/*
 * Scans the batch text once per instance for names following CREATE or ALTER, skipping string
 * literals and comments, and caches them in _kandidaten. ZeileImSkript then keeps a message's
 * line, counted from the batch start, only when the procedure it names matches one of those
 * candidates; otherwise it returns the batch's first line. Before comparing, Normalisiere strips
 * bracket and double-quote delimiters and Teile splits off the schema.
 */
using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Rechnet die Zeile einer SQL-Server-Meldung im Stapel aus, die der Dienst nur
/// innerhalb der Prozedur nennt, in der sie fällt; sonst zählt der Motor vom
/// Stapelanfang und trifft die falsche Zeile.
/// </summary>
internal sealed class Prozedurregel(Stapel stapel)
{
    /// <summary>
    /// Counts words, not names: in "CREATE OR ALTER PROCEDURE dbo.p" the word ALTER restarts the
    /// count, so dbo.p is word 2.
    /// </summary>
    private const int WoerterNachSchluessel = 5;
    /// <summary>
    /// Stops the scan once this many candidates are collected.
    /// </summary>
    private const int MaxKandidaten = 256;
    /// <summary>
    /// Longer words are skipped before normalising and never become candidates.
    /// </summary>
    private const int MaxName = 512;

    /// <summary>
    /// Null until the first message that names a procedure, then kept for the lifetime of this
    /// instance.
    /// </summary>
    private List<string>? _kandidaten;

    /// <summary>
    /// Wie oft die Namen des Stapels gesammelt wurden.
    /// </summary>
    internal int Suchlaeufe { get; private set; }

    /// <summary>
    /// Die Zeile der Meldung relativ zum Stapelanfang.
    /// </summary>
    public int ZeileImSkript(Meldung meldung)
    {
        // A message without a positive line cannot be placed and points at the batch start.
        if (meldung.Zeile <= 0)
        {
            return stapel.Startzeile;
        }

        // Wer die Prozedur nicht benennt, meint die Stelle wie geschrieben.
        if (string.IsNullOrEmpty(meldung.Prozedur))
        {
            return stapel.Startzeile + meldung.Zeile - 1;
        }

        // Suchlaeufe increases only here, so it stays at 1 however many messages are mapped.
        if (_kandidaten is null)
        {
            Suchlaeufe++;
            _kandidaten = Sammle(stapel.Text);
        }

        // Without a matching CREATE or ALTER in this batch, the message line cannot be mapped into
        // this text, and the batch start is returned.
        return Passt(_kandidaten, meldung.Prozedur)
            ? stapel.Startzeile + meldung.Zeile - 1
            : stapel.Startzeile;
    }

    /// <summary>
    /// Legt der Stapel eine Routine an, deren Name die Meldung hält?
    /// </summary>
    internal static bool LegtAn(string text, string prozedur) => Passt(Sammle(text), prozedur);

    /// <summary>
    /// Names compare ordinally and case-insensitively; a database prefix such as db.dbo.p is
    /// dropped by Teile.
    /// </summary>
    private static bool Passt(List<string> kandidaten, string prozedur)
    {
        // The message name is normalised like the candidates, so [dbo].[p] and dbo.p compare
        // equal.
        var (schema, name) = Teile(Normalisiere(prozedur));

        if (name.Length == 0)
        {
            return false;
        }

        string? gefunden = null;

        foreach (var kandidat in kandidaten)
        {
            var (kSchema, kName) = Teile(kandidat);

            if (!kName.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Nennt die Meldung ein Schema, paßt eine Anlage ohne Schema oder
            // mit demselben Schema.
            if (schema.Length > 0)
            {
                // Example: message dbo.p matches candidates p and DBO.p but not sales.p.
                if (kSchema.Length is not 0 && !kSchema.Equals(schema, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return true;
            }

            // Without a schema in the message, every candidate with that name must be the same
            // text, ignoring case: p listed twice passes, but a.p with b.p, or p with dbo.p,
            // returns false.
            if (gefunden is null)
            {
                gefunden = kandidat;
            }
            else if (!gefunden.Equals(kandidat, StringComparison.OrdinalIgnoreCase))
            {
                // Zwei Anlagen unter einem Namen: welche die Meldung meint, bleibt
                // offen, also die Stelle so, wie geschrieben.
                return false;
            }
        }

        return gefunden is not null;
    }

    /// <summary>
    /// Splits at the last two dots: "db.dbo.p" gives schema "dbo" and name "p"; "p" gives an empty
    /// schema.
    /// </summary>
    private static (string Schema, string Name) Teile(string normalisiert)
    {
        var trenner = normalisiert.LastIndexOf('.');

        if (trenner < 0)
        {
            return (string.Empty, normalisiert);
        }

        var vor = normalisiert[..trenner];
        var nach = vor.LastIndexOf('.');

        return (nach < 0 ? vor : vor[(nach + 1)..], normalisiert[(trenner + 1)..]);
    }

    /// <summary>
    /// Removes [ ] and " delimiters and turns a doubled closing delimiter into one:
    /// "[dbo].[my]]proc]" becomes "dbo.my]proc".
    /// </summary>
    private static string Normalisiere(string wort)
    {
        var ausgabe = new StringBuilder(wort.Length);

        for (var i = 0; i < wort.Length; i++)
        {
            var zeichen = wort[i];

            if (zeichen is '"' or '[')
            {
                var ende = zeichen == '[' ? ']' : '"';
                i++;

                while (i < wort.Length)
                {
                    if (wort[i] == ende)
                    {
                        if (i + 1 < wort.Length && wort[i + 1] == ende)
                        {
                            ausgabe.Append(ende);
                            i += 2;
                        }
                        else
                        {
                            // Leaves i on the closing delimiter; the for loop's increment steps
                            // past it.
                            break;
                        }
                    }
                    else
                    {
                        ausgabe.Append(wort[i]);
                        i++;
                    }
                }
            }
            else
            {
                ausgabe.Append(zeichen);
            }
        }

        return ausgabe.ToString();
    }

    /// <summary>
    /// Sammelt die Wörter nach jedem CREATE oder ALTER als mögliche
    /// Routinennamen und überspringt Zeichenfolgen und Kommentare.
    /// </summary>
    internal static List<string> Sammle(string text)
    {
        // bedarf is -1 outside a CREATE or ALTER context and otherwise counts the words read since
        // the keyword.
        var namen = new List<string>();
        var i = 0;
        var bedarf = -1;

        while (i < text.Length && namen.Count < MaxKandidaten)
        {
            var zeichen = text[i];

            // Separators only advance the position and are not counted as words.
            if (char.IsWhiteSpace(zeichen) || zeichen is '(' or ')' or ',' or ';')
            {
                i++;
            }
            else if (zeichen == '-' && i + 1 < text.Length && text[i + 1] == '-')
            {
                // A line comment runs up to the newline, which the next pass skips as whitespace.
                while (i < text.Length && text[i] != '\n')
                {
                    i++;
                }
            }
            else if (zeichen == '/' && i + 1 < text.Length && text[i + 1] == '*')
            {
                i = UeberspringeBlockkommentar(text, i);
            }
            else
            {
                string? wort = null;

                if (zeichen == '\'')
                {
                    // A string literal leaves wort null, yet it still counts toward the five words
                    // after a keyword.
                    i = UeberspringeZeichenfolge(text, i);
                }
                else
                {
                    var start = i;
                    i = LiesWort(text, i);
                    wort = text[start..i];
                }

                if (wort is not null
                    && (wort.Equals("CREATE", StringComparison.OrdinalIgnoreCase)
                        || wort.Equals("ALTER", StringComparison.OrdinalIgnoreCase)))
                {
                    // continue skips the counting below, so the keyword itself is never a
                    // candidate and a second CREATE or ALTER restarts the count.
                    bedarf = 0;
                    continue;
                }

                // Die bis zu fünf Wörter nach dem Schlüsselwort gelten als Namen.
                if (bedarf >= 0)
                {
                    bedarf++;

                    // The sixth word ends the context without being added.
                    if (bedarf > WoerterNachSchluessel)
                    {
                        bedarf = -1;
                    }
                    else if (wort is not null && wort.Length <= MaxName)
                    {
                        var normal = Normalisiere(wort);

                        if (normal is { Length: > 0 })
                        {
                            namen.Add(normal);
                        }
                    }
                }
            }
        }

        return namen;
    }

    /// <summary>
    /// Returns the index just after one word; a bracketed or quoted part may hold spaces or
    /// separators, so dbo.[my proc] stays one word.
    /// </summary>
    private static int LiesWort(string text, int start)
    {
        var i = start;

        while (i < text.Length)
        {
            var zeichen = text[i];

            if (char.IsWhiteSpace(zeichen)
                || zeichen is '\'' or '(' or ')' or ',' or ';'
                || (zeichen == '-' && i + 1 < text.Length && text[i + 1] == '-')
                || (zeichen == '/' && i + 1 < text.Length && text[i + 1] == '*'))
            {
                break;
            }

            if (zeichen is '"' or '[')
            {
                var ende = zeichen == '[' ? ']' : '"';
                i++;

                while (i < text.Length)
                {
                    if (text[i] == ende)
                    {
                        if (i + 1 < text.Length && text[i + 1] == ende)
                        {
                            i += 2;
                            continue;
                        }

                        break;
                    }

                    i++;
                }

                // Steps past the closing delimiter; when it is missing this goes one past the end,
                // which the final clamp takes back.
                i++;
            }
            else
            {
                i++;
            }
        }

        // Mindestens ein Zeichen wird gelesen, doch nie über das Textende hinaus.
        return Math.Min(Math.Max(i, start + 1), text.Length);
    }

    /// <summary>
    /// Starts on the opening quote and returns the index after the closing one, treating '' as an
    /// escaped quote; an unterminated literal consumes the rest of the text.
    /// </summary>
    private static int UeberspringeZeichenfolge(string text, int start)
    {
        var i = start + 1;

        while (i < text.Length)
        {
            if (text[i] == '\'')
            {
                if (i + 1 < text.Length && text[i + 1] == '\'')
                {
                    i += 2;
                }
                else
                {
                    return i + 1;
                }
            }
            else
            {
                i++;
            }
        }

        return text.Length;
    }

    private static int UeberspringeBlockkommentar(string text, int start)
    {
        var tiefe = 0;
        var i = start;

        while (i < text.Length)
        {
            if (text[i] == '/' && i + 1 < text.Length && text[i + 1] == '*')
            {
                tiefe++;
                i += 2;
            }
            else if (text[i] == '*' && i + 1 < text.Length && text[i + 1] == '/')
            {
                tiefe--;
                i += 2;

                if (tiefe == 0)
                {
                    return i;
                }
            }
            else
            {
                i++;
            }
        }

        return text.Length;
    }
}
