/*
 * Maps the line of a server message raised inside a procedure to a line of the script.
 * ZeileImSkript picks one of three answers: the batch start, the batch start plus the message
 * line, or the batch start again when the named procedure is not created by this batch. To decide
 * the last case it scans the batch text once and caches the words found just after CREATE or
 * ALTER. The scanner skips whitespace, punctuation, line comments, nested block comments and
 * single-quoted strings. Passt then compares the message's procedure with those words after
 * stripping brackets and quotes and splitting off the schema.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Ordnet die Meldung aus einer Prozedur einer Zeile im Skript zu: legt der Batch die gemeldete
/// Prozedur mit CREATE oder ALTER selbst an, zählt die Zeile der Meldung im Batch; sonst wird
/// die Startzeile des Batches gemeldet.
/// </summary>
internal sealed class Prozedurregel
{
    /// <summary>
    /// Window after each keyword: in "CREATE PROCEDURE [dbo].[p]" PROCEDURE is word 1 and "dbo.p"
    /// word 2. Keywords such as PROCEDURE land in the list too, which is harmless because only
    /// names are compared.
    /// </summary>
    private const int WoerterNachSchluessel = 5;
    /// <summary>
    /// These caps bound the scan: at most 256 candidates, and words longer than 512 characters are
    /// not kept.
    /// </summary>
    private const int MaxKandidaten = 256;
    private const int MaxName = 512;

    private readonly Stapel _stapel;
    /// <summary>
    /// Stays null until the first message that names a procedure, then holds the scan result for
    /// all later messages of the same batch.
    /// </summary>
    private List<string>? _kandidaten;

    public Prozedurregel(Stapel stapel) { _stapel = stapel; }

    /// <summary>Wie oft der Batch nach angelegten Namen durchsucht wurde (höchstens einmal).</summary>
    internal int Suchlaeufe { get; private set; }

    public int ZeileImSkript(Meldung meldung)
    {
        if (meldung.Zeile <= 0)
        {
            return _stapel.Startzeile;
        }
        if (string.IsNullOrEmpty(meldung.Prozedur))
        {
            return _stapel.Startzeile + meldung.Zeile - 1;
        }

        // The scan is lazy, so a batch whose messages never name a procedure is never scanned.
        // Suchlaeufe records that it ran.
        if (_kandidaten is null)
        {
            Suchlaeufe++;
            _kandidaten = Sammle(_stapel.Text);
        }

        // A procedure not created here has its line numbers in some other text, so only the batch
        // start is meaningful.
        if (!Passt(_kandidaten, meldung.Prozedur))
        {
            return _stapel.Startzeile;
        }
        return _stapel.Startzeile + meldung.Zeile - 1;
    }

    /// <summary>Legt <paramref name="text"/> die Prozedur <paramref name="prozedur"/> an?</summary>
    internal static bool LegtAn(string text, string prozedur)
    {
        return Passt(Sammle(text), prozedur);
    }

    /// <summary>
    /// With a schema in the message, any candidate with the same name and an equal or missing
    /// schema matches. Without a schema, the name must be unique: "a.p" and "b.p" give false, while
    /// "dbo.p" listed twice gives true.
    /// </summary>
    private static bool Passt(List<string> kandidaten, string prozedur)
    {
        (string schema, string name) = Teile(Normalisiere(prozedur));
        if (name.Length == 0)
        {
            return false;
        }

        string? gefunden = null;
        foreach (string kandidat in kandidaten)
        {
            (string kandidatSchema, string kandidatName) = Teile(kandidat);
            if (!kandidatName.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (schema.Length > 0)
            {
                if (kandidatSchema.Length == 0 || kandidatSchema.Equals(schema, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                continue;
            }

            // Ohne Schema in der Meldung zählt der Name nur, wenn er eindeutig ist.
            if (gefunden is null)
            {
                gefunden = kandidat;
            }
            else if (!gefunden.Equals(kandidat, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        return gefunden is not null;
    }

    /// <summary>Schema und Name aus einem mehrteiligen Namen.</summary>
    private static (string Schema, string Name) Teile(string normalisiert)
    {
        // The part after the last dot is the name, and the part before it is the schema.
        // "srv.db.dbo.p" gives ("dbo", "p") and "p" gives ("", "p").
        int punkt = normalisiert.LastIndexOf('.');
        if (punkt < 0)
        {
            return (string.Empty, normalisiert);
        }

        string vorn = normalisiert.Substring(0, punkt);
        int davor = vorn.LastIndexOf('.');
        return (davor < 0 ? vorn : vorn.Substring(davor + 1), normalisiert.Substring(punkt + 1));
    }

    /// <summary>Entfernt die Klammern und Anführungszeichen um Bezeichner.</summary>
    private static string Normalisiere(string wort)
    {
        // A doubled closing character inside a delimited part is an escaped one: "[dbo].[my]]p]"
        // becomes "dbo.my]p". An unterminated delimiter runs to the end of the word.
        var sb = new StringBuilder(wort.Length);
        int i = 0;
        while (i < wort.Length)
        {
            char c = wort[i];
            if (c is '"' or '[')
            {
                char ende = c == '[' ? ']' : '"';
                i++;
                while (i < wort.Length)
                {
                    if (wort[i] == ende)
                    {
                        if (i + 1 >= wort.Length || wort[i + 1] != ende)
                        {
                            break;
                        }
                        sb.Append(ende);
                        i += 2;
                    }
                    else
                    {
                        sb.Append(wort[i]);
                        i++;
                    }
                }
                // Steps over the closing ] or ".
                i++;
            }
            else
            {
                sb.Append(c);
                i++;
            }
        }
        return sb.ToString();
    }

    /// <summary>Die Wörter, die kurz nach CREATE oder ALTER stehen – die Namen, die der Batch anlegt.</summary>
    internal static List<string> Sammle(string text)
    {
        var kandidaten = new List<string>();
        int i = 0;
        // -1 means the scan is not inside a keyword window. 0 means the keyword was just read.
        int woerter = -1;
        while (i < text.Length && kandidaten.Count < MaxKandidaten)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c) || c is '(' or ')' or ',' or ';')
            {
                i++;
            }
            else if (c == '-' && i + 1 < text.Length && text[i + 1] == '-')
            {
                while (i < text.Length && text[i] != '\n')
                {
                    i++;
                }
            }
            else if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
            {
                i = UeberspringeBlockkommentar(text, i);
            }
            else
            {
                string? wort = null;
                // A string literal yields no word, but it still uses up one position of the window
                // below.
                if (c == '\'')
                {
                    i = UeberspringeZeichenfolge(text, i);
                }
                else
                {
                    int start = i;
                    i = LiesWort(text, i);
                    wort = text.Substring(start, i - start);
                }

                if (wort is not null
                    && (wort.Equals("CREATE", StringComparison.OrdinalIgnoreCase)
                        || wort.Equals("ALTER", StringComparison.OrdinalIgnoreCase)))
                {
                    woerter = 0;
                    continue;
                }

                if (woerter >= 0)
                {
                    woerter++;
                    if (woerter > WoerterNachSchluessel)
                    {
                        // Once the window is past five words it closes until the next CREATE or
                        // ALTER.
                        woerter = -1;
                    }
                    else if (wort is not null && wort.Length <= MaxName)
                    {
                        string normalisiert = Normalisiere(wort);
                        if (normalisiert.Length > 0)
                        {
                            kandidaten.Add(normalisiert);
                        }
                    }
                }
            }
        }
        return kandidaten;
    }

    private static int LiesWort(string text, int start)
    {
        int i = start;
        for (; i < text.Length; i++)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c)
                || c is '\'' or '(' or ')' or ',' or ';'
                || (c == '-' && i + 1 < text.Length && text[i + 1] == '-')
                || (c == '/' && i + 1 < text.Length && text[i + 1] == '*'))
            {
                break;
            }

            if (c is '"' or '[')
            {
                char ende = c == '[' ? ']' : '"';
                i++;
                while (i < text.Length)
                {
                    if (text[i] == ende)
                    {
                        if (i + 1 >= text.Length || text[i + 1] != ende)
                        {
                            break;
                        }
                        i += 2;
                    }
                    else
                    {
                        i++;
                    }
                }
            }
        }
        // Math.Max guarantees progress of at least one character. Math.Min clamps the Length+1
        // that the loop's i++ reaches after an unterminated bracket or quote.
        return Math.Min(Math.Max(i, start + 1), text.Length);
    }

    private static int UeberspringeZeichenfolge(string text, int start)
    {
        int i = start + 1;
        while (i < text.Length)
        {
            if (text[i] == '\'')
            {
                // Two quotes in a row are an escaped quote and do not end the literal.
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
        int tiefe = 0;
        int i = start;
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
