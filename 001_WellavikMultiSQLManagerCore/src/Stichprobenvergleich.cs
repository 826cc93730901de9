namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Wertet die <see cref="Stichprobe"/>n eines Rufs gegen die des vorigen aus und erzeugt daraus die Ereignisse: An- und Abmeldung, Beginn, Ende und Warten einer Abfrage.
/// </summary>
public sealed class Stichprobenvergleich
{
	/// <summary>Die Höchstzahl der Sitzungen eines Rufs.</summary>
	public const int MaxSitzungen = 10_000;

	/// <summary>Wie weit zwei Abfragezeitpunkte auseinanderliegen dürfen, damit dieselbe Abfrage nicht als verschiedene geführt wird.</summary>
	public static readonly TimeSpan Toleranz = TimeSpan.FromSeconds(1.5);

	private Dictionary<long, Stichprobe>? _alt;

	/// <summary>Wertet einen Ruf gegen den vorigen aus.</summary>
	/// <param name="jetzt">Der Zeitpunkt, auf den das Ereignis gesetzt wird, wenn keiner von der Maschine mitkam.</param>
	/// <returns>An- und Abmeldungen sowie Anfang, Ende und Warten einer Abfrage, in dieser Reihenfolge je Abfrage.</returns>
	/// <remarks>Die neuen Sitzungen ersetzen die vorigen. Nur die ersten <see cref="MaxSitzungen"/> der neuen gelten.</remarks>
	public IReadOnlyList<Profilerereignis> Vergleiche(IReadOnlyList<Stichprobe> neu, DateTimeOffset jetzt)
	{
		ArgumentNullException.ThrowIfNull(neu);

		var sitzungen = new Dictionary<long, Stichprobe>(Math.Min(neu.Count, MaxSitzungen));
		for (var i = 0; i < neu.Count && sitzungen.Count < MaxSitzungen; i++)
		{
			// TryAdd keeps the first sample of a repeated session id. The loop stops once
			// MaxSitzungen distinct sessions are held.
			sitzungen.TryAdd(neu[i].Sitzung, neu[i]);
		}

		// The new samples become the baseline before the early return, so the first call only
		// records a baseline and yields no events.
		var alt = _alt;
		_alt = sitzungen;

		var ergebnis = new List<Profilerereignis>();
		if (alt is null)
		{
			return ergebnis;
		}

		Stichprobe? vorige;
		foreach (var s in sitzungen.Values)
		{
			alt.TryGetValue(s.Sitzung, out vorige);

			if (vorige is null)
			{
				ergebnis.Add(Ereignis("anmeldung", s, jetzt));

				if (s.Aktiv)
				{
					ergebnis.Add(Ereignis("abfrage_begonnen", s, s.Beginn ?? jetzt));
				}
				else if (s.Beginn is not null && s.Text is not null)
				{
					ergebnis.Add(Ereignis("abfrage_begonnen", s, s.Beginn.Value));
					ergebnis.Add(Beendet(s, s, s.Ende, jetzt));
				}
			}
			else if (s.Aktiv)
			{
				// Begin times within Toleranz count as the same query. For example, 10:00:00.0 and
				// 10:00:01.2 are the same query; 10:00:00.0 and 10:00:01.6 are not.
				if (!vorige.Aktiv || !Gleich(vorige.Beginn, s.Beginn))
				{
					// Bevor eine neue Abfrage beginnt, wird die vorige beendet.
					if (vorige.Aktiv)
					{
						ergebnis.Add(Beendet(vorige, vorige, null, jetzt));
					}

					ergebnis.Add(Ereignis("abfrage_begonnen", s, s.Beginn ?? jetzt));
				}
			}
			else if (vorige.Aktiv)
			{
				if (s.Beginn is null || Gleich(vorige.Beginn, s.Beginn))
				{
					// The finished query keeps its old begin but takes the newer text when one was
					// sampled.
					ergebnis.Add(Beendet(vorige with { Text = s.Text ?? vorige.Text }, vorige, s.Ende, jetzt));
				}
				else
				{
					ergebnis.Add(Beendet(vorige, vorige, null, jetzt));

					if (s.Text is not null)
					{
						// Beginn is non-null here because the null case took the branch above.
						ergebnis.Add(Ereignis("abfrage_begonnen", s, s.Beginn.Value));
						ergebnis.Add(Beendet(s, s, s.Ende, jetzt));
					}
				}
			}
			else if (s.Beginn is not null && s.Text is not null && !Gleich(vorige.Beginn, s.Beginn))
			{
				// Eine kurz laufende Abfrage zwischen zwei Stichproben.
				ergebnis.Add(Ereignis("abfrage_begonnen", s, s.Beginn.Value));
				ergebnis.Add(Beendet(s, s, s.Ende, jetzt));
			}

			// A wait is reported once per query, and again only after the wait had cleared or the
			// query changed.
			if (s.Aktiv && s.Warten is not null && (vorige is null || vorige.Warten is null || !Gleich(vorige.Beginn, s.Beginn)))
			{
				ergebnis.Add(Ereignis("warten", s, jetzt, ergebnis: s.Warten));
			}
		}

		// Sessions missing from the new samples are logged out, and an active query is ended
		// first.
		foreach (var s in alt.Values)
		{
			if (sitzungen.ContainsKey(s.Sitzung))
			{
				continue;
			}

			if (s.Aktiv)
			{
				ergebnis.Add(Beendet(s, s, null, jetzt));
			}

			ergebnis.Add(Ereignis("abmeldung", s, jetzt));
		}

		return ergebnis;
	}

	/// <summary>Ob zwei Zeitpunkte als derselbe gelten.</summary>
	private static bool Gleich(DateTimeOffset? a, DateTimeOffset? b) =>
		a is null ? b is null : b is not null && (a.Value - b.Value).Duration() <= Toleranz;

	private static Profilerereignis Ereignis(string art, Stichprobe s, DateTimeOffset zeit, double? dauer = null, string? ergebnis = null) =>
		new(art, zeit, s.Sitzung, s.Datenbank, s.Benutzer, s.Anwendung, s.Rechner, art is "anmeldung" or "abmeldung" ? null : s.Text, dauer, null, null, null, null, ergebnis, Array.Empty<Planeigenschaft>());

	/// <summary>Das Ende einer Abfrage.</summary>
	/// <remarks>Ein Ende vor dem Beginn gilt als nicht gesehen; dann wird das Ereignis auf <paramref name="jetzt"/> gesetzt.</remarks>
	private static Profilerereignis Beendet(Stichprobe s, Stichprobe beginn, DateTimeOffset? ende, DateTimeOffset jetzt)
	{
		// The event then falls back to jetzt and is marked as unseen.
		if (ende is not null && beginn.Beginn is not null && ende.Value < beginn.Beginn.Value)
		{
			ende = null;
		}

		double? dauer = beginn.Beginn is null || ende is null
			? null
			: Math.Max(0, (ende.Value - beginn.Beginn.Value).TotalMilliseconds);
		return Ereignis("abfrage_beendet", s, ende ?? jetzt, dauer, ende is null ? "Ende nicht gesehen" : null);
	}
}
