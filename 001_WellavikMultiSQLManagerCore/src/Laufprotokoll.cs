using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Channels;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>Server erklärt die Anweisung; noch wird nichts ausgeführt.</summary>
public sealed record PlanErmittelt(int Stapel, Ausfuehrungsplan? Plan) : Laufereignis;

public static class Planbau
{
    /// <summary>Meldung, wenn der Server kein Analysieren ohne Ausführung kennt.</summary>
    public const string OhneAnalyse =
        "Dieser Server kennt kein Analysieren ohne Ausführung; der geschätzte Ausführungsplan prüft die Anweisungen, die er erklären kann.";

    /// <summary>Vorsorge gegen übergroße Pläne (Knoten).</summary>
    public const int MaxKnoten = 10_000;

    /// <summary>Vorsorge gegen übergroße Pläne (Tiefe).</summary>
    public const int MaxTiefe = 200;

    /// <summary>Wertlänge bis zur Kürzung.</summary>
    public const int MaxWertlaenge = 4000;

    /// <summary>Obergrenze der Rohansichtszeichen je Plan.</summary>
    public const int MaxRohtext = 8_000_000;

    /// <summary>
    /// Knoten mit ausgerechneten eigenen Kosten: Pläne liefern nur die
    /// Teilbaumkosten, die eigenen Kosten sind diese abzüglich der Kinder.
    /// </summary>
    public static Planknoten Knoten(
        string op, string detail, string? objekt,
        double? teilbaum, double? geschaetzt, double? tatsaechlich, long? ausfuehrungen,
        IReadOnlyList<Planeigenschaft> eigenschaften, IReadOnlyList<Planknoten> kinder)
    {
        ArgumentNullException.ThrowIfNull(op);
        ArgumentNullException.ThrowIfNull(eigenschaften);
        ArgumentNullException.ThrowIfNull(kinder);
        double? eigen = null;
        // A null, infinite or NaN subtree cost leaves the own cost null.
        if (teilbaum is { } gesamt && double.IsFinite(gesamt))
        {
            // Eigene Kosten gibt es nur, wenn Teilbaum und alle Kinder Kosten haben.
            double kinderkosten = 0;
            foreach (var kind in kinder)
            {
                if (kind.Teilbaumkosten is not { } kindkosten || !double.IsFinite(kindkosten))
                {
                    // NaN marks a child without a finite cost. If even one child lacks a cost, the
                    // own cost stays null and is not a partial sum.
                    kinderkosten = double.NaN;
                    break;
                }

                kinderkosten += kindkosten;
            }

            if (!double.IsNaN(kinderkosten))
            {
                // This is clamped at zero. For example, subtree 10 with children 4 and 7 gives 0,
                // not -1. Children 3 and 2 give 5. With no children the own cost equals the
                // subtree cost.
                eigen = Math.Max(0, gesamt - kinderkosten);
            }
        }

        return new Planknoten(op, detail, objekt, teilbaum, eigen, geschaetzt, tatsaechlich, ausfuehrungen, eigenschaften, kinder);
    }

    /// <summary>Anweisungsart: erstes Wort der Anweisung, nach führenden Leer- und Kommentarzeichen.</summary>
    public static string Anweisungsart(string anweisung)
    {
        ArgumentNullException.ThrowIfNull(anweisung);
        int a = 0;
        // Only the first 10,000 characters (MaxKnoten) are scanned. A comment or leading run that
        // reaches this bound yields "Anweisung".
        int schranke = Math.Min(anweisung.Length, MaxKnoten);
        while (a < schranke)
        {
            char zeichen = anweisung[a];
            // Opening parentheses are skipped, so "(select …" yields SELECT.
            if (char.IsWhiteSpace(zeichen) || zeichen == '(')
            {
                a++;
            }
            else if (zeichen == '-' && a + 1 < schranke && anweisung[a + 1] == '-')
            {
                int zeilenende = anweisung.IndexOf('\n', a);
                a = zeilenende < 0 ? schranke : zeilenende + 1;
            }
            else if (zeichen == '/' && a + 1 < schranke && anweisung[a + 1] == '*')
            {
                int kommentarende = anweisung.IndexOf("*/", a + 2, StringComparison.Ordinal);
                a = kommentarende < 0 ? schranke : kommentarende + 2;
            }
            else
            {
                break;
            }
        }

        int ende = a;
        // At most 32 ASCII letters are taken, so "select1" gives SELECT. A statement starting with
        // any other character gives "Anweisung".
        while (ende < schranke && ende - a < 32 && char.IsAsciiLetter(anweisung[ende]))
        {
            ende++;
        }

        return ende > a ? anweisung[a..ende].ToUpperInvariant() : "Anweisung";
    }

    /// <summary>Wert kürzen wie im Ergebnis.</summary>
    public static string Kuerze(string wert)
    {
        ArgumentNullException.ThrowIfNull(wert);
        // A cut value has 4001 characters, including the ellipsis.
        return wert.Length <= MaxWertlaenge ? wert : wert[..MaxWertlaenge] + "…";
    }
}
