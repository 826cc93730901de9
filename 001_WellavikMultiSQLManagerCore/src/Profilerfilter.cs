/*
 * Filters fetched profiler events against the options and caps each fetch. Filtere runs each event
 * through Passt, keeps at most MaxJeAbruf matches, counts the rest instead of keeping them, and
 * shortens long texts. Enthaelt supplies the case-insensitive substring tests that Passt combines.
 */
namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Vorfiltern und Begrenzen der abgerufenen Profilerereignisse.
/// </summary>
public static class Profilerfilter
{
    /// <summary>Höchstmenge pro Abruf; bei Überschreitung wird nichts mehr übernommen.</summary>
    public const int MaxJeAbruf = 5000;
    /// <summary>
    /// A longer text keeps its first 65535 characters and gets "…" appended, so a stored text can
    /// be 65536 characters long.
    /// </summary>
    public const int MaxTextlaenge = 65535;

    /// <summary>Vorfiltern eines einzelnen Ereignisses nach den Profileroptionen.</summary>
    public static bool Passt(Profilerereignis e, Profileroptionen o)
    {
        ArgumentNullException.ThrowIfNull(e);
        ArgumentNullException.ThrowIfNull(o);
        // An empty event list lets every event kind pass; otherwise the event name must equal one
        // entry, ignoring case.
        if (o.Ereignisse.Count > 0)
        {
            bool treffer = false;
            foreach (var ev in o.Ereignisse)
            {
                treffer |= string.Equals(ev, e.Ereignis, StringComparison.OrdinalIgnoreCase);
            }
            if (!treffer)
            {
                return false;
            }
        }

        return Enthaelt(e.Datenbank, o.Datenbank)
            && Enthaelt(e.Benutzer, o.Benutzer)
            && Enthaelt(e.Anwendung, o.Anwendung)
            && Enthaelt(e.Text, o.TextEnthaelt)
            && (o.MindestdauerMs is null || e.DauerMs is { } d && d >= o.MindestdauerMs.Value);
    }

    /// <summary>Wendet Optionen auf einen Abruf an (Vorfiltern + Limit); überzählige werden gezählt.</summary>
    public static (IReadOnlyList<Profilerereignis> Ergebnis, int UeberzaehligAnzahl) Filtere(
        IReadOnlyList<Profilerereignis> ereignisse, Profileroptionen o)
    {
        ArgumentNullException.ThrowIfNull(ereignisse);
        var liste = new List<Profilerereignis>(Math.Min(ereignisse.Count, MaxJeAbruf));
        int ueberzaehlig = 0;
        foreach (var e in ereignisse)
        {
            if (!Passt(e, o))
            {
                continue;
            }
            // Matches past the cap are only counted: 5003 matches give 5000 kept and 3 surplus.
            if (liste.Count >= MaxJeAbruf)
            {
                ueberzaehlig++;
                continue;
            }
            liste.Add(e with
            {
                Text = e.Text is { Length: > MaxTextlaenge } t ? t[..MaxTextlaenge] + "…" : e.Text,
            });
        }
        return (liste, ueberzaehlig);
    }

    /// <summary>
    /// A null or empty filter text matches anything, even a null value; a null value fails any
    /// non-empty filter.
    /// </summary>
    private static bool Enthaelt(string? wert, string? teil) =>
        string.IsNullOrEmpty(teil) || wert?.Contains(teil, StringComparison.OrdinalIgnoreCase) == true;
}
