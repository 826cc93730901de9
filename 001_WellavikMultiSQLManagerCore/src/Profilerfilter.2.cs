namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Die reine Filter-/Obergrenzen-Logik für Profiler-Ereignisse.
///
/// Harter Rahmen je Abruf: höchstens <see cref="MaxJeAbruf"/> Zeilen, je Zeile der
/// Text höchstens <see cref="MaxTextlaenge"/> Zeichen.
/// </summary>
public static class Profilerfilter
{
    /// <summary>Maximalzahl abgerufener Ereignisse je Abruf – der Rest wird gekappt.</summary>
    public const int MaxJeAbruf = 5000;

    /// <summary>Maximal angezeigte Textlänge je Zeile – der Überhang wird gekappt.</summary>
    public const int MaxTextlaenge = 65535;

    /// <summary>
    /// Die AND-Verknüpfung aller Kriterien: Ereignis-Auswahlliste (leere = alle), Datenbankname,
    /// Benutzer, Anwendung und Textinhalt (Teilstring, je ohne Beachtung der Groß-/Kleinschreibung;
    /// leeres Kriterium = trifft alles), dazu die Mindestdauer (ohne Angabe = trifft alles;
    /// mit Angabe fällt ein Ereignis ohne Dauerwert oder mit kleinerer Dauer raus).
    /// </summary>
    /// <param name="e">Das fragliche Ereignis.</param>
    /// <param name="o">Die Filterangabe.</param>
    public static bool Passt(Profilerereignis e, Profileroptionen o)
    {
        ArgumentNullException.ThrowIfNull(e);
        ArgumentNullException.ThrowIfNull(o);
        if (o.Ereignisse.Count > 0)
        {
            var gefunden = false;
            foreach (var n in o.Ereignisse) gefunden |= string.Equals(n, e.Ereignis, StringComparison.OrdinalIgnoreCase);
            if (!gefunden) return false;
        }

        return Enthaelt(e.Datenbank, o.Datenbank) && Enthaelt(e.Benutzer, o.Benutzer)
               && Enthaelt(e.Anwendung, o.Anwendung) && Enthaelt(e.Text, o.TextEnthaelt)
               && (o.MindestdauerMs is not { } min || (e.DauerMs is { } dauer && dauer >= min));
    }

    /// <summary>
    /// Filtert eine Ereignis-Liste (Reihenfolge des Rückgabewerts = Eingabe-Reihenfolge) und
    /// liefert zusätzlich die Anzahl der passenden, aber wegen <see cref="MaxJeAbruf"/> gekappten
    /// Zeilen. Zu lange Texte werden auf <see cref="MaxTextlaenge"/> Zeichen gekürzt.
    /// </summary>
    public static (IReadOnlyList<Profilerereignis> Treffer, int Gekappt) Filtere(
        IReadOnlyList<Profilerereignis> ereignisse, Profileroptionen o)
    {
        ArgumentNullException.ThrowIfNull(ereignisse);
        // The capacity never exceeds MaxJeAbruf, so a very large input does not reserve more
        // memory than can ever be filled.
        var treffer = new List<Profilerereignis>(Math.Min(ereignisse.Count, MaxJeAbruf));
        var gekappt = 0;
        foreach (var e in ereignisse)
        {
            if (!Passt(e, o)) continue;
            // Events that match beyond the cap are still counted, not simply skipped. A list of
            // 5003 matches yields 5000 hits and Gekappt = 3.
            if (treffer.Count >= MaxJeAbruf) { gekappt++; continue; }
            // A shortened text is cut to MaxTextlaenge characters and then gets the "…" appended,
            // so it ends up at 65536 characters. The record is copied with "with", so the caller's
            // instance keeps its full text.
            treffer.Add(e.Text is { Length: > MaxTextlaenge } t ? e with { Text = t[..MaxTextlaenge] + "…" } : e);
        }

        return (treffer, gekappt);
    }

    private static bool Enthaelt(string wert, string teil)
    {
        // An empty or null criterion matches even a null value. A non-empty criterion never
        // matches a null value.
        return string.IsNullOrEmpty(teil) || (wert is not null && wert.Contains(teil, StringComparison.OrdinalIgnoreCase));
    }
}
