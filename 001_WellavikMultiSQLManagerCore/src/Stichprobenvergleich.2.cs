namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Vergleicht aufeinanderfolgende Momentaufnahmen der offenen Sitzungen
/// und leitet daraus Start-, Anmelde- und Statuswechselereignisse ab.
/// </summary>
public sealed class Stichprobenvergleich
{
    /// <summary>
    /// Toleranz, innerhalb derer zwei unabhängig gemessene, eigentlich
    /// identische Zeitstempel (etwa der Abfragebeginn einer Sitzung derselben
    /// Abfrage über aufeinanderfolgende Polls) als unverändert gelten.
    /// </summary>
    public static readonly TimeSpan Toleranz = TimeSpan.FromSeconds(1.5);

    /// <summary>Obergrenze der Sitzungen je Stichprobe für den Vergleich; weitere Sitzungen
    /// der neuen Stichprobe werden nicht berücksichtigt.</summary>
    public const int MaxSitzungen = 10_000;

    private Dictionary<long, Stichprobe>? _alt;

    /// <summary>
    /// Berechnet aus einer neuen Stichprobe die sich daraus ergebenden Ereignisse.
    /// Die erste Beobachtung einer Sitzung erzeugt ein Anmeldeereignis, eine
    /// bereits laufende Abfrage darüber hinaus ein Start; verschwindet eine
    /// Sitzung, gilt sie als abgemeldet und ihre letzte Abfrage als beendet
    /// (zur Toleranz des Vergleichs der Zeitstempel s. <see cref="Toleranz"/>).
    /// </summary>
    public IReadOnlyList<Profilerereignis> Vergleiche(IReadOnlyList<Stichprobe> neu, DateTimeOffset jetzt)
    {
        ArgumentNullException.ThrowIfNull(neu);
        var aktuell = new Dictionary<long, Stichprobe>(Math.Min(neu.Count, MaxSitzungen));
        // Duplicate session numbers keep their first entry, and at most MaxSitzungen entries are
        // kept; sessions beyond the cap look like logouts to the next comparison.
        for (var i = 0; i < neu.Count && aktuell.Count < MaxSitzungen; i++)
            aktuell.TryAdd(neu[i].Sitzung, neu[i]);
        var vorher = _alt;
        // The new snapshot becomes the baseline before any events are built, so each call compares
        // only against the immediately preceding call.
        _alt = aktuell;

        var ereignisse = new List<Profilerereignis>();
        // Without a baseline no difference exists, so the first snapshot yields no events, not
        // even logins.
        if (vorher is null)
            return ereignisse; // erste Stichprobe nach Beginn: Ist-Zustand

        Stichprobe? bisher;
        foreach (var s in aktuell.Values)
        {
            vorher.TryGetValue(s.Sitzung, out bisher);
            if (bisher is null)
            {
                ereignisse.Add(Ereignis("anmeldung", s, jetzt));
                if (s.Aktiv)
                    ereignisse.Add(Ereignis("abfrage_begonnen", s, s.Beginn ?? jetzt));
                else if (s.Beginn is not null && s.Text is not null)
                {
                    // Auch die bereits beendete Abfrage nennt noch ihren Text und ihre Dauer.
                    ereignisse.Add(Ereignis("abfrage_begonnen", s, s.Beginn.Value));
                    ereignisse.Add(Beendet(s, s, s.Ende));
                }
            }
            else if (s.Aktiv)
            {
                // A start time that moved by more than Toleranz means a new query on the same
                // session, so the old one is closed without a seen end and the new one is opened.
                if (!bisher.Aktiv || !Gleich(bisher.Beginn, s.Beginn))
                {
                    // neue Abfrage (oder beendete und erneut neu begonnene)
                    if (bisher.Aktiv) ereignisse.Add(Beendet(bisher, bisher, null));
                    ereignisse.Add(Ereignis("abfrage_begonnen", s, s.Beginn ?? jetzt));
                }
            }
            else
            {
                // jetzt beendete Abfrage
                if (bisher.Aktiv && (s.Beginn is null || Gleich(bisher.Beginn, s.Beginn)))
                    ereignisse.Add(Beendet(bisher with { Text = s.Text ?? bisher.Text }, bisher, s.Ende));
                else
                {
                    if (bisher.Aktiv) ereignisse.Add(Beendet(bisher, bisher, null));
                    // An idle session whose start time still matches the previous idle snapshot is
                    // the same finished query, so it is not reported a second time.
                    if (s.Beginn is not null && s.Text is not null &&
                        (bisher.Aktiv || !Gleich(bisher.Beginn, s.Beginn)))
                    {
                        ereignisse.Add(Ereignis("abfrage_begonnen", s, s.Beginn.Value));
                        ereignisse.Add(Beendet(s, s, s.Ende));
                    }
                }
            }

            // A wait is reported once per query: again only if the previous snapshot had no wait
            // or the query's start time changed.
            if (s.Aktiv && s.Warten is not null &&
                (bisher is null || bisher.Warten is null || !Gleich(bisher.Beginn, s.Beginn)))
                ereignisse.Add(Ereignis("warten", s, jetzt, ergebnis: s.Warten));
        }

        // Eine in der neuen Stichprobe nicht mehr gelistete Sitzung gilt als abgemeldet.
        foreach (var sitzung in vorher.Values)
        {
            if (aktuell.ContainsKey(sitzung.Sitzung))
                continue;
            if (sitzung.Aktiv)
                ereignisse.Add(Beendet(sitzung, sitzung, null));
            ereignisse.Add(Ereignis("abmeldung", sitzung, jetzt));
        }

        return ereignisse;

        // Fertigt das Dauerereignis der zuletzt bekannten Fassung einer Sitzung.
        Profilerereignis Beendet(Stichprobe by, Stichprobe beginn, DateTimeOffset? ende)
        {
            // Läge das Ende wider Erwarten vor dem Beginn, gilt es als nicht gesehen.
            if (ende is { } e && beginn.Beginn is { } b && e < b)
                ende = null;

            // Duration runs from the start seen in the second argument to the end; an end before
            // that start was already discarded above, and Math.Max still clamps at zero, e.g.
            // start 10:00:00.0 and end 10:00:02.5 give 2500 ms.
            var dauer = beginn.Beginn is { } a && ende is { } z ? (double?)Math.Max(0, (z - a).TotalMilliseconds) : null;
            return Ereignis("abfrage_beendet", by, ende ?? jetzt,
                dauer, ende is null ? "Ende nicht gesehen" : null);
        }
    }

    /// <summary>
    /// Two missing timestamps count as equal; one missing and one present never do. With a 1.5 s
    /// tolerance, 10:00:00.0 and 10:00:01.4 are equal.
    /// </summary>
    private static bool Gleich(DateTimeOffset? a, DateTimeOffset? b) =>
        a.HasValue ? b.HasValue && (a.Value - b.Value).Duration() <= Toleranz : !b.HasValue;

    /// <summary>
    /// Login and logout events never carry the query text.
    /// </summary>
    private static Profilerereignis Ereignis(string art, Stichprobe s, DateTimeOffset zeit,
        double? dauer = null, string? ergebnis = null) => new(
            art, zeit, s.Sitzung, s.Datenbank, s.Benutzer, s.Anwendung, s.Rechner,
            art is "anmeldung" or "abmeldung" ? null : s.Text, dauer, null, null, null, null, ergebnis, []);
}
