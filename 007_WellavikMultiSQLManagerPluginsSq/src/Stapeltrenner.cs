/*
 * Splits a T-SQL script into batches at lines holding only GO, optionally followed by a repeat
 * count and a trailing line comment. Teile walks the text line by line and carries a lexer state
 * from one line to the next, so a GO inside a multi-line string, a quoted or bracketed identifier
 * or a block comment is not taken as a separator. PruefeGo judges each candidate line, and
 * Schliesse turns the text between separators into a batch with its first line number and repeat
 * count. A malformed GO adds an extra entry carrying the error message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

public static class Stapeltrenner
{
    /// <summary>
    /// States that can span lines: single quotes, double quotes, square brackets, or a block
    /// comment whose nesting depth is kept in blocktiefe.
    /// </summary>
    private enum Zustand { Normal, Zeichenkette, Bezeichner, Klammer, Block }

    public const int MaximaleWiederholungen = 10000;

    public static IReadOnlyList<Core.Stapel> Teile(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var ergebnis = new List<Core.Stapel>();
        var zustand = Zustand.Normal;
        var blocktiefe = 0;
        // von is the start offset of the open batch and startZeile its 1-based line; zeile is the
        // number of the line that starts at i.
        var von = 0;
        var startZeile = 1;
        var zeile = 1;
        var i = 0;
        while (i < text.Length)
        {
            // Each pass handles one line. Its content excludes the newline but keeps a carriage
            // return before it, which PruefeGo trims away.
            var zeilenEnde = text.IndexOf('\n', i);
            var inhaltsEnde = zeilenEnde < 0 ? text.Length : zeilenEnde;
            var naechsterAnfang = zeilenEnde < 0 ? text.Length : zeilenEnde + 1;
            var art = GoArt.KeinGo;
            var wiederholungen = 1;
            string fehler = null;
            // GO is only recognised on a line that begins outside any string, identifier or
            // comment.
            if (zustand == Zustand.Normal)
            {
                art = PruefeGo(text.AsSpan(i, inhaltsEnde - i), out wiederholungen, out fehler);
            }
            if (art != GoArt.KeinGo)
            {
                if (art == GoArt.Trenner)
                {
                    // A count of 0, as in GO 0, still moves von past the GO line, so the text
                    // before it is dropped rather than emitted.
                    if (wiederholungen > 0) Schliesse(text, von, i, startZeile, wiederholungen, ergebnis);
                }
                else
                {
                    // The text before a malformed GO is still emitted once. It is followed by an
                    // entry whose text is the error message, whose line is the GO line and whose
                    // count is 0.
                    Schliesse(text, von, i, startZeile, 1, ergebnis);
                    ergebnis.Add(new Core.Stapel(fehler, zeile, 0));
                }
                // The GO line itself belongs to no batch; the next batch starts on the following
                // line.
                von = naechsterAnfang;
                startZeile = zeile + 1;
                i = naechsterAnfang;
                zeile++;
                continue;
            }

            // The line is scanned only to update the state for the next line's GO check. Doubled
            // quotes or closing brackets stay inside their token.
            for (var p = i; p < inhaltsEnde; p++)
            {
                var c = text[p];
                var naechstes = p + 1 < inhaltsEnde;
                switch (zustand)
                {
                    case Zustand.Normal:
                        // A -- comment ends the scan of the line, so quotes after it have no
                        // effect.
                        if (c == '\'') zustand = Zustand.Zeichenkette;
                        else if (c == '"') zustand = Zustand.Bezeichner;
                        else if (c == '[') zustand = Zustand.Klammer;
                        else if (c == '-' && naechstes && text[p + 1] == '-') p = inhaltsEnde;
                        else if (c == '/' && naechstes && text[p + 1] == '*')
                        {
                            zustand = Zustand.Block; blocktiefe = 1; p++;
                        }
                        break;
                    case Zustand.Zeichenkette:
                        if (c == '\'')
                        {
                            if (naechstes && text[p + 1] == '\'') p++; else zustand = Zustand.Normal;
                        }
                        break;
                    case Zustand.Bezeichner:
                        if (c == '"')
                        {
                            if (naechstes && text[p + 1] == '"') p++; else zustand = Zustand.Normal;
                        }
                        break;
                    case Zustand.Klammer:
                        if (c == ']')
                        {
                            if (naechstes && text[p + 1] == ']') p++; else zustand = Zustand.Normal;
                        }
                        break;
                    case Zustand.Block:
                        if (c == '/' && naechstes && text[p + 1] == '*') { blocktiefe++; p++; }
                        else if (c == '*' && naechstes && text[p + 1] == '/')
                        {
                            p++;
                            if (--blocktiefe == 0) zustand = Zustand.Normal;
                        }
                        break;
                }
            }
            i = naechsterAnfang;
            zeile++;
        }
        // The rest after the last GO becomes the final batch with a count of 1.
        Schliesse(text, von, text.Length, startZeile, 1, ergebnis);
        return ergebnis;
    }

    private static void Schliesse(string text, int von, int bis, int startZeile, int wiederholungen, List<Core.Stapel> ergebnis)
    {
        var anfang = von;
        var anfangsZeile = startZeile;
        while (anfang < bis)
        {
            var ende = text.IndexOf('\n', anfang, bis - anfang);
            var zeilenEnde = ende < 0 ? bis : ende;
            if (!text.AsSpan(anfang, zeilenEnde - anfang).IsWhiteSpace()) break;
            // A blank last line without a newline ends the range, so nothing is emitted.
            if (ende < 0) return;
            anfang = ende + 1;
            anfangsZeile++;
        }
        if (anfang >= bis) return;
        var inhalt = text.AsSpan(anfang, bis - anfang).TrimEnd();
        if (inhalt.IsEmpty) return;
        ergebnis.Add(new Core.Stapel(inhalt.ToString(), anfangsZeile, wiederholungen));
    }

    private enum GoArt { KeinGo, Trenner, Falsch }

    private static GoArt PruefeGo(ReadOnlySpan<char> zeile, out int wiederholungen, out string fehler)
    {
        wiederholungen = 1;
        fehler = null;
        var trimmt = zeile.Trim();
        // The trimmed line must start with GO in any case, followed by nothing, whitespace or --.
        // GOTO or GO; are therefore ordinary lines.
        if (trimmt.Length < 2 || !trimmt[..2].Equals("GO", StringComparison.OrdinalIgnoreCase)) return GoArt.KeinGo;
        var rest = trimmt[2..];
        if (rest.Length > 0 && !char.IsWhiteSpace(rest[0]) && !rest.StartsWith("--", StringComparison.Ordinal))
        {
            return GoArt.KeinGo;
        }
        // A trailing comment is cut before the count is read, so GO 5 -- note repeats five times.
        var kommentar = rest.IndexOf("--", StringComparison.Ordinal);
        if (kommentar >= 0) rest = rest[..kommentar];
        rest = rest.Trim();
        if (rest.IsEmpty) return GoArt.Trenner;
        foreach (var c in rest)
        {
            // Only ASCII digits may remain; GO x or GO -1 gives Falsch.
            if (c is < '0' or > '9')
            {
                fehler = "Falsche Syntax beim Auswerten von GO: Hinter GO darf nur eine ganze Zahl (Wiederholungen) stehen.";
                return GoArt.Falsch;
            }
        }
        // Leading zeros are dropped before the length check, which keeps int.Parse from
        // overflowing. GO 000010 reads as 10. A sixth significant digit, or any value above 10000,
        // is an error. GO 0 or GO 000 give a count of 0.
        var ziffern = rest.TrimStart('0');
        if (ziffern.Length > 5 || (ziffern.Length > 0 && int.Parse(ziffern, CultureInfo.InvariantCulture) > MaximaleWiederholungen))
        {
            fehler = $"Falsche Syntax beim Auswerten von GO: Die Zahl der Wiederholungen darf höchstens {MaximaleWiederholungen} sein.";
            return GoArt.Falsch;
        }
        wiederholungen = ziffern.IsEmpty ? 0 : int.Parse(ziffern, CultureInfo.InvariantCulture);
        return GoArt.Trenner;
    }
}
