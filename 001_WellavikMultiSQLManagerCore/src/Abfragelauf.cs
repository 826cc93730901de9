using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Erzeugt die Laufereignisse zu einer Abfrage.
/// Nur hier werden Meldungen, Zeilen und Zeichenketten auf die Obergrenzen der <see cref="Laufoptionen"/>
/// zugeschnitten, und nur hier wird ueber Abbruch und Weiterlaufen nach einem Fehler entschieden.
/// </summary>
public static class Abfragelauf
{
	/// <summary>Die Stapelnummer fuer Meldungen, die keinem Stapel angehoeren.</summary>
	private const int NummerStapeltrenner = 0;

	/// <summary>In Sekunden, wie lange ein Nachlaufstapel hoechstens laeuft.</summary>
	private const int NachlaufZeitlimit = 30;

	/// <summary>
	/// Wie viele Fehlermeldungen je Ausfuehrung hoechstens gemerkt werden, um eine spaeter geworfene Ausnahme
	/// als schon gemeldet zu erkennen.
	/// </summary>
	private const int MaximaleMerkeFehler = 1000;

	/// <summary>Rechnet eine Stapelzeile in ihre Skriptzeile um – ueber das Plugin, falls es eine Zuordnung
	/// bietet.</summary>
	private static int ZeileImSkript(IServerPlugin plugin, Stapel stapel, Meldung meldung) =>
		plugin is IZeilenzuordnung zuordnung ? zuordnung.ZeileImSkript(stapel, meldung) :
		meldung.Zeile > 0 ? stapel.Startzeile + meldung.Zeile - 1 : stapel.Startzeile;

	/// <summary>
	/// Fuehrt den Text aus: das Plugin teilt ihn in Stapel, die nacheinander auf der Verbindung laufen.
	/// </summary>
	/// <param name="plugin">Das Plugin des Servers.</param>
	/// <param name="kontext">Die Sitzung mit der Verbindung.</param>
	/// <param name="text">Der Skripttext ganz oder ein Teil davon.</param>
	/// <param name="optionen">Die Obergrenzen und Vorgaben dieses Laufs.</param>
	/// <param name="ct">Bricht den Lauf ab.</param>
	public static IAsyncEnumerable<Laufereignis> AusfuehrenAsync(
		IServerPlugin plugin, Sitzungskontext kontext, string text, Laufoptionen optionen, CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(plugin);
		ArgumentNullException.ThrowIfNull(kontext);
		ArgumentNullException.ThrowIfNull(text);
		ArgumentNullException.ThrowIfNull(optionen);
		// Zero is allowed for these limits: zero rows still counts rows, zero characters shortens
		// every text to "…".
		ArgumentOutOfRangeException.ThrowIfNegative(optionen.MaxZeilenJeMenge);
		ArgumentOutOfRangeException.ThrowIfNegative(optionen.MaxZeichenJeWert);
		ArgumentOutOfRangeException.ThrowIfNegative(optionen.MaxMeldungen);
		if (optionen.Zeitlimit is { } limit && limit < 0)
			throw new ArgumentOutOfRangeException(nameof(optionen), "Das Zeitlimit darf nicht negativ sein.");

		// Splitting is deferred into the run, so a failure there becomes an error event instead of
		// an exception from this call.
		return LaufAsync(plugin, kontext, () => plugin.TeileInStapel(text), optionen, ct);
	}

	/// <summary>Fuehrt den ausfuehrbaren Text eines Aenderungsskripts aus.</summary>
	public static IAsyncEnumerable<Laufereignis> AusfuehrenAsync(
		IServerPlugin plugin, Sitzungskontext kontext, Aenderungsskript skript,
		Laufoptionen optionen, CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(skript);
		return AusfuehrenAsync(plugin, kontext, skript.AusfuehrbarerText, optionen, ct);
	}

	/// <summary>
	/// Ermittelt den Ausfuehrungsplan einer Abfrage.
	/// <para>
	/// Der Plan kommt ueber denselben Ablauf wie jedes andere Ergebnis; die Ergebnismengen des Plans werden
	/// vom Plugin gelesen und als <see cref="PlanErmittelt"/> gemeldet.
	/// </para></summary>
	/// <param name="art">Welche Art von Plan ermittelt werden soll.</param>
	public static IAsyncEnumerable<Laufereignis> PlanAsync(
		IServerPlugin plugin, Sitzungskontext kontext, string text, Planart art, Laufoptionen optionen,
		CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(plugin);
		ArgumentNullException.ThrowIfNull(kontext);
		ArgumentNullException.ThrowIfNull(text);
		ArgumentNullException.ThrowIfNull(optionen);
		return PlanlaufAsync(plugin, kontext, text, art, optionen with
		{
			// Der Plan kommt als Text zurueck – wer dort die Grenze kappt, macht ihn nutzlos.
			MaxZeichenJeWert = Math.Max(optionen.MaxZeichenJeWert, Planbau.MaxRohtext),
		}, ct);
	}

	/// <summary>Fuehrt die Planstapel aus, liest die Plaene und fuehrt danach den Nachlauf aus.</summary>
	private static async IAsyncEnumerable<Laufereignis> PlanlaufAsync(
		IServerPlugin plugin, Sitzungskontext kontext, string text, Planart art, Laufoptionen optionen,
		[EnumeratorCancellation] CancellationToken ct)
	{
		var uhr = Stopwatch.StartNew();

		Planlauf? lauf = null;
		var planer = plugin as IAusfuehrungsplan;
		string? grund;
		if (planer is null)
			grund = "Dieses Plugin kennt keinen Ausführungsplan.";
		else
			try
			{
				grund = planer.PlanGrund(kontext, art);
				// The plan is only built when the plugin gives no reason against it.
				lauf = grund is null ? planer.Plane(kontext, text, art) : null;
			}
			catch (Exception ex) when (ex is not OutOfMemoryException)
			{
				grund = MeldungAus(ex).Text;
			}

		if (lauf is null || planer is null)
		{
			// Without a plan run the call ends at once with one error and no cleanup.
			yield return new Meldungsereignis(NummerStapeltrenner,
				new Meldung(grund ?? "Kein Plan.", 0, 16, 1, 0, null, true, null), 1);
			yield return new LaufBeendet(uhr.Elapsed, 1, false);
			yield break;
		}

		LaufBeendet? zurueckgehaltenesEnde = null;
		var fehler = new List<Meldungsereignis>();
		var nummer = 0;
		try
		{
			await foreach (var ereignis in LaufAsync(plugin, kontext,
				               () => lauf.Stapel, optionen, ct).ConfigureAwait(false))
			{
				// The run's end event is held back so errors from the cleanup batches can be added
				// to its count and its duration can include the cleanup.
				if (ereignis is LaufBeendet beendet)
				{
					zurueckgehaltenesEnde = beendet;
					break;
				}

				if (ereignis is not Ergebnismenge menge)
				{
					yield return ereignis;
					continue;
				}

				var plaene = LiesPlan(planer, menge, art);
				if (plaene is null)
				{
					yield return ereignis;
					continue;
				}

				foreach (var plan in plaene)
				{
					// Die Anweisung ergaenzen, wenn das Plugin sie im Plan nicht mitliefert.
					var plan2 = plan.Anweisung.Length == 0 && nummer < lauf.Anweisungen.Count
						? plan with { Anweisung = lauf.Anweisungen[nummer] } : plan;
					var wurzel = plan2.Wurzel;
					if (wurzel is not null && wurzel.Operator is { Length: 0 })
						plan2 = plan2 with { Wurzel = wurzel with { Operator = Planbau.Anweisungsart(plan2.Anweisung) } };

					nummer++;
					yield return new PlanErmittelt(menge.Stapel, plan2);
				}
			}
		}
		finally
		{
			// Runs in finally, so the cleanup batches also run when the consumer stops enumerating
			// early or the plan run fails; they use their own options and no cancellation.
			await NachlaufAsync(plugin, kontext, lauf.Nachlauf, fehler).ConfigureAwait(false);
		}

		foreach (var meldung in fehler)
			yield return meldung;

		// Without an end event from the run, cancellation is read from the token.
		yield return zurueckgehaltenesEnde is not null
			? zurueckgehaltenesEnde with { Dauer = uhr.Elapsed, Fehler = zurueckgehaltenesEnde.Fehler + fehler.Count }
			: new LaufBeendet(uhr.Elapsed, fehler.Count, ct.IsCancellationRequested);
	}

	/// <summary>
	/// Liest den Plan aus einer Ergebnismenge. Scheitert das Plugin daran, wird der Fehlertext als Plan
	/// zurueckgegeben.
	/// </summary>
	private static IReadOnlyList<Ausfuehrungsplan>? LiesPlan(
		IAusfuehrungsplan planer, Ergebnismenge menge, Planart art)
	{
		try
		{
			return planer.LiesPlan(menge, art);
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			// A plan the plugin cannot read is still shown, as a text plan holding the exception
			// message.
			return
			[
				new Ausfuehrungsplan(string.Empty, null, null, "text", string.Empty, ex.Message),
			];
		}
	}

	/// <summary>
	/// Fuehrt die Nachlaufstapel aus, ohne Abbruch und mit eigenem Zeitlimit; hoechstens 100 Fehler werden
	/// gesammelt.
	/// </summary>
	private static async Task NachlaufAsync(IServerPlugin plugin, Sitzungskontext kontext,
		IReadOnlyList<Stapel> nachlauf, List<Meldungsereignis> fehler)
	{
		// No cleanup batches means no run at all, not even a state check.
		if (nachlauf.Count == 0)
			return;

		// No result rows are kept, values up to 65535 characters, errors never stop the cleanup,
		// 30 seconds per batch, at most 100 messages of each kind.
		var optionen = new Laufoptionen(0, 65535, true, NachlaufZeitlimit, 100);

		await foreach (var ereignis in LaufAsync(plugin, kontext, () => nachlauf, optionen, CancellationToken.None)
			               .ConfigureAwait(false))
			if (ereignis is Meldungsereignis { Meldung: { IstFehler: true } } meldung && fehler.Count < 100)
				fehler.Add(meldung);
	}

	/// <summary>
	/// Der eigentliche Lauf: Stapel bilden, Meldungen abonnieren, jeden Stapel ausfuehren und seine Mengen,
	/// Meldungen und betroffenen Zeilen melden.
	/// <para>
	/// <paramref name="teile"/> wird erst hier aufgerufen – scheitert das Plugin daran, endet das als Meldung.
	/// </para>
	/// </summary>
	/// <param name="optionen">Die Obergrenzen und Vorgaben dieses Laufs.</param>
	/// <param name="teile">Liefert die Stapel des Laufs.</param>
	private static async IAsyncEnumerable<Laufereignis> LaufAsync(
		IServerPlugin plugin, Sitzungskontext kontext, Func<IReadOnlyList<Stapel>> teile,
		Laufoptionen optionen, [EnumeratorCancellation] CancellationToken ct)
	{
		var uhr = Stopwatch.StartNew();
		var fehlerGesamt = 0L;
		// The options take precedence; otherwise the plugin's default, and true if the plugin has
		// none or fails to give it.
		var weiterBeiFehler = optionen.BeiFehlerWeiter ?? VorgabeSicher(plugin);

		IReadOnlyList<Stapel>? stapel = null;
		Exception? teilfehler = null;
		try
		{
			stapel = teile();
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			teilfehler = ex;
		}

		if (teilfehler is not null || stapel is null)
		{
			// A null teilfehler means the plugin returned no batches; MeldungAus then gives a
			// general text.
			yield return new Meldungsereignis(NummerStapeltrenner, MeldungAus(teilfehler), 1);
			yield return new LaufBeendet(uhr.Elapsed, 1, false);
			yield break;
		}

		var unausfuehrbar = 0;
		// All batches are checked before any runs; one unexecutable batch prevents the whole run
		// and each is reported with its own number and start line.
		for (var i = 0; i < stapel.Count; i++)
		{
			// Ein Stapel ohne Wiederholungen ist unausfuehrbar; sein Text ist die Meldung.
			if (stapel[i].Wiederholungen > 0)
				continue;
			unausfuehrbar++;
			yield return new Meldungsereignis(
				i + 1,
				new Meldung(stapel[i].Text, 0, 0, 1, 1, null, true, null),
				stapel[i].Startzeile);
		}

		if (unausfuehrbar > 0)
		{
			yield return new LaufBeendet(uhr.Elapsed, unausfuehrbar, false);
			yield break;
		}

		// The cap applies separately to errors and notes.
		var puffer = new Meldungspuffer(optionen.MaxMeldungen);

		IDisposable? abo = null;
		Exception? abofehler = null;
		try
		{
			// The subscription can deliver messages from another thread, which is why the buffer
			// locks.
			abo = plugin.MeldungenAbonnieren(kontext.Verbindung, puffer.Hinzu);
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			abofehler = ex;
		}

		if (abofehler is not null)
		{
			yield return new Meldungsereignis(NummerStapeltrenner, MeldungAus(abofehler), 1);
			yield return new LaufBeendet(uhr.Elapsed, 1, false);
			yield break;
		}

		var abgebrochen = false;
		try
		{
			for (var i = 0; i < stapel.Count && !abgebrochen; i++)
			{
				var z = stapel[i];
				var nummer = i + 1;
				if (ct.IsCancellationRequested)
				{
					abgebrochen = true;
					break;
				}

				yield return new StapelBegonnen(nummer, z.Startzeile);

				var dauer = Stopwatch.StartNew();
				var fehlerImStapel = 0L;
				var verbindungWeg = false;
				for (var wiederholung = 0; wiederholung < z.Wiederholungen; wiederholung++)
				{
					if (ct.IsCancellationRequested)
					{
						abgebrochen = true;
						break;
					}

					// The repetition loop below stops as soon as this count grows, so a repetition
					// that raised any error, even one only counted as discarded, ends the batch.
					var fehlerVorher = fehlerImStapel;
					List<(int Nummer, string Sqlstate, string Text)>? gemerkteFehler = null;
					Exception? ausnahme = null;
					var ausfuehrung = new Ausfuehrung(kontext.Verbindung, z.Text, optionen.Zeitlimit, ct);
					try
					{
						ausnahme = await ausfuehrung.StarteAsync().ConfigureAwait(false);
						var lesenNoch = ausnahme is null;

						while (true)
						{
							// Errors the buffer dropped over its cap are added to the batch's
							// error count, so a batch whose every error was discarded still counts
							// as failed.
							var geholt = puffer.Nimm(out var verworfen);
							fehlerImStapel += verworfen;
							if (geholt is not null)
							{
								foreach (var meldung in geholt)
								{
									// Die Fehlerzahl umfasst auch, was verworfen wurde.
									if (meldung.IstFehler)
									{
										fehlerImStapel++;
										// At most 1000 errors are remembered for the duplicate
										// check; later ones are still reported but cannot match a
										// thrown exception.
										if (gemerkteFehler is null || gemerkteFehler.Count < MaximaleMerkeFehler)
											(gemerkteFehler ??= []).Add((meldung.Nummer, meldung.Sqlstate, meldung.Text));
									}

									yield return new Meldungsereignis(nummer, meldung,
										ZeileImSkript(plugin, z, meldung));
								}
							}

							if (ausnahme is not null || !lesenNoch)
								break;

							(var menge, ausnahme) = await LiesMengeAsync(ausfuehrung.Leser!, nummer, optionen)
								.ConfigureAwait(false);
							if (menge is not null)
								yield return menge;

							// Nach einem Lesefehler nur noch die Meldungen abholen.
							if (ausnahme is not null)
								continue;

							(lesenNoch, ausnahme) = await ausfuehrung.WeiterAsync().ConfigureAwait(false);
						}

						// Erst nach dem letzten Ergebnis ist die Zahl der betroffenen Zeilen bekannt.
						if (ausnahme is null)
						{
							// Marking the execution finished keeps DisposeAsync from cancelling a
							// command whose results were all read.
							ausfuehrung.Beendet = true;
							var wert = Betroffen(ausfuehrung.Leser!, out var falsch);
							if (falsch is not null)
								ausnahme = falsch;
							else if (wert >= 0)
								yield return new ZeilenBetroffen(nummer, wert);
						}

						// When cancellation was requested, the resulting exception is taken as the
						// cancellation itself: it is not reported and the run stops after this
						// batch.
						if (ausnahme is not null && ct.IsCancellationRequested)
						{
							abgebrochen = true;
						}
						else if (ausnahme is not null)
						{
							// Servers often send an error as a message and then throw it as well;
							// only the first of the two is reported and counted.
							if (!SchonGemeldet(plugin, ausnahme, gemerkteFehler))
							{
								fehlerImStapel++;
								var aufbereitet = AusnahmemeldungSicher(plugin, z, ausnahme);
								yield return aufbereitet is null
									? new Meldungsereignis(nummer, MeldungAus(ausnahme), z.Startzeile)
									// Eine vom Plugin aufbereitete Meldung wird wie eine Meldung vom Server zugeordnet.
									: new Meldungsereignis(nummer, aufbereitet, ZeileImSkript(plugin, z, aufbereitet));
							}

							// A closed connection ends the whole run, even when errors are set to
							// continue, because later batches could not run on it.
							verbindungWeg = kontext.Verbindung.State != ConnectionState.Open;
						}
					}
					finally
					{
						await ausfuehrung.DisposeAsync().ConfigureAwait(false);
					}

					// Meldungen, die erst beim Schliessen eintreffen.
					var nachgereicht = puffer.Nimm(out var spaeter);
					fehlerImStapel += spaeter;
					if (nachgereicht is not null)
					{
						foreach (var meldung in nachgereicht)
						{
							// Errors arriving while the execution is disposed are compared with
							// the thrown exception, so the same error is not reported twice.
							if (meldung.IstFehler && ausnahme is not null &&
							    SchonGemeldet(plugin, ausnahme, [(meldung.Nummer, meldung.Sqlstate, meldung.Text)]))
								continue;
							if (meldung.IstFehler)
								fehlerImStapel++;
							yield return new Meldungsereignis(nummer, meldung, ZeileImSkript(plugin, z, meldung));
						}
					}

					// Any error in this repetition ends the remaining repetitions of the batch.
					if (ausnahme is not null || fehlerImStapel > fehlerVorher)
						break;
				}

				fehlerGesamt += fehlerImStapel;
				yield return new StapelBeendet(nummer, dauer.Elapsed, fehlerImStapel > 0L);
				// The run goes on after a failed batch only when continuing on error is enabled
				// and the connection is still open.
				if (verbindungWeg || fehlerImStapel > 0L && !weiterBeiFehler)
					break;
			}
		}
		finally
		{
			SchliesseSicher(abo);
		}

		// The state check is asked only on an open connection; its result is reported as a note
		// under the last batch's number.
		if (plugin is IZustandspruefung pruefung && kontext.Verbindung.State == ConnectionState.Open)
		{
			var zustand = await ZustandAsync(pruefung, kontext.Verbindung).ConfigureAwait(false);
			if (zustand is not null)
				yield return new Meldungsereignis(stapel.Count,
					new Meldung(zustand, 0, 0, 1, 0, null, false, null),
					stapel.Count > 0 ? stapel[stapel.Count - 1].Startzeile : 1);
		}

		// The error total is a long across all batches and is capped at int.MaxValue for the
		// event.
		yield return new LaufBeendet(uhr.Elapsed, (int)Math.Min(fehlerGesamt, int.MaxValue), abgebrochen);
	}

	/// <summary>
	/// Ob nach einem Fehler weitergelaufen wird, wenn die Optionen nichts vorgeben: die Vorgabe des Plugins,
	/// sonst ja.
	/// </summary>
	private static bool VorgabeSicher(IServerPlugin plugin)
	{
		try
		{
			return plugin is not IFehlerverhalten verhalten || verhalten.BeiFehlerWeiter;
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			return true;
		}
	}

	/// <summary>Fragt das Plugin nach dem Zustand der Verbindung nach dem Lauf.
	/// <para>
	/// Scheitert die Pruefung, wird nichts gemeldet.
	/// </para></summary>
	private static async ValueTask<string?> ZustandAsync(IZustandspruefung pruefung, DbConnection verbindung)
	{
		try
		{
			return await pruefung.PruefeNachLaufAsync(verbindung, CancellationToken.None).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			return null;
		}
	}

	private static int Betroffen(DbDataReader leser, out Exception? fehler)
	{
		try
		{
			fehler = null;
			return leser.RecordsAffected;
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			fehler = ex;
			return -1;
		}
	}

	/// <summary>Macht aus einer Ausnahme eine Fehlermeldung.</summary>
	private static Meldung MeldungAus(Exception? ex) =>
		new(ex?.Message ?? "Unbekannter Fehler beim Ausführen.", 0, 0, 1, 0, null, true, null);

	/// <summary>
	/// Ob eine Ausnahme einer schon gemeldeten Fehlermeldung entspricht – ueber Fehlernummer oder SQLSTATE
	/// des Plugins oder ueber den gleichen Text.
	/// </summary>
	private static bool SchonGemeldet(IServerPlugin plugin, Exception ex,
		List<(int Nummer, string Sqlstate, string Text)>? gemeldet)
	{
		if (gemeldet is null)
			return false;

		var nummern = plugin as IFehlernummern;
		foreach (var (nummer, sqlstate, text) in gemeldet)
		{
			// A positive number is compared by number, a zero number with a SQLSTATE by SQLSTATE,
			// and a non-empty text always by exact text.
			if (nummern is not null && nummer > 0 && TraegtNummerSicher(nummern, ex, nummer))
				return true;
			if (nummern is not null && nummer == 0 && !string.IsNullOrEmpty(sqlstate) &&
			    TraegtSqlstateSicher(nummern, ex, sqlstate))
				return true;
			if (text.Length > 0 && string.Equals(ex.Message, text, StringComparison.Ordinal))
				return true;
		}

		return false;
	}

	/// <summary>
	/// Die vom Plugin aufbereitete Meldung zu einer Ausnahme, immer als Fehler; ohne Aufbereitung
	/// <c>null</c>.
	/// </summary>
	private static Meldung? AusnahmemeldungSicher(IServerPlugin plugin, Stapel stapel, Exception ex)
	{
		if (plugin is not IAusnahmemeldung aufbereiter)
			return null;
		try
		{
			var aufbereitet = aufbereiter.MeldungAus(stapel, ex);
			// Whatever the plugin returns for an exception is marked as an error.
			return aufbereitet is null || aufbereitet.IstFehler ? aufbereitet : aufbereitet with { IstFehler = true };
		}
		catch (Exception ex2) when (ex2 is not OutOfMemoryException)
		{
			return null;
		}
	}

	/// <summary>Ob die Ausnahme den SQLSTATE traegt; ein Fehler des Plugins gilt als nein.</summary>
	private static bool TraegtSqlstateSicher(IFehlernummern nummern, Exception ex, string sqlstate)
	{
		try
		{
			return nummern.TraegtSqlstate(ex, sqlstate);
		}
		catch (Exception ex2) when (ex2 is not OutOfMemoryException)
		{
			return false;
		}
	}

	private static bool TraegtNummerSicher(IFehlernummern nummern, Exception ex, int nummer)
	{
		try
		{
			return nummern.TraegtNummer(ex, nummer);
		}
		catch (Exception ex2) when (ex2 is not OutOfMemoryException)
		{
			return false;
		}
	}

	/// <summary>Beendet das Abonnement, ohne dass ein Fehler dabei den Lauf beruehrt.</summary>
	private static void SchliesseSicher(IDisposable? abo)
	{
		try
		{
			abo?.Dispose();
		}
		catch (Exception)
		{
			// Geflissentlich unbedeutend.
		}
	}

	/// <summary>
	/// Liest die aktuelle Ergebnismenge und schneidet sie auf die Obergrenzen zu.
	/// <para>
	/// Ein Lesefehler wird zurueckgegeben; was bis dahin gelesen wurde, bleibt erhalten.
	/// </para>
	/// </summary>
	private static async ValueTask<(Ergebnismenge? Menge, Exception? Fehler)> LiesMengeAsync(
		DbDataReader leser, int stapel, Laufoptionen optionen)
	{
		Ergebnisspalte[] spalten;
		int n;
		try
		{
			n = leser.FieldCount;
			if (n <= 0)
				return (null, null);
			spalten = new Ergebnisspalte[n];
			for (var i = 0; i < n; i++)
				spalten[i] = new Ergebnisspalte(leser.GetName(i), leser.GetDataTypeName(i), leser.GetFieldType(i));
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			return (null, ex);
		}

		// The initial capacity is capped at 256 so a large row limit does not allocate up front.
		var zeilen = new List<object?[]>(Math.Min(optionen.MaxZeilenJeMenge, 256));
		var gesamt = 0L;
		Exception? fehler = null;
		try
		{
			// Reading is not cancelled through the token; cancellation goes through the command,
			// which makes the read fail.
			while (await leser.ReadAsync(CancellationToken.None).ConfigureAwait(false))
			{
				gesamt++;
				// Rows past the limit are still read so the total count is exact and the set can
				// be flagged as truncated; with a limit of 0 only the count is kept.
				if (zeilen.Count >= optionen.MaxZeilenJeMenge)
					continue;
				var zeile = new object?[n];
				for (var i = 0; i < n; i++)
					zeile[i] = Wert(leser, i, optionen.MaxZeichenJeWert);
				zeilen.Add(zeile);
			}
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			fehler = ex;
		}

		return (new Ergebnismenge(stapel, spalten, zeilen, gesamt, gesamt > zeilen.Count), fehler);
	}

	private static object? Wert(DbDataReader leser, int ordinal, int maxZeichen)
	{
		var wert = leser.GetValue(ordinal);
		switch (wert)
		{
			case DBNull:
				return null;
			case string s:
				return KuerzeZeichenkette(s, maxZeichen);
			case byte[] bytes:
				return HexText(bytes, maxZeichen);
			default:
				return wert;
		}
	}

	/// <summary>Kuerzt auf die Hoechstlaenge; ein Hochsurrogat am Schnitt faellt mit weg.</summary>
	private static string KuerzeZeichenkette(string s, int maxZeichen)
	{
		if (s.Length <= maxZeichen)
			return s;
		var ende = maxZeichen;
		// Cutting between the halves of a surrogate pair would leave an invalid string; with limit
		// 5 and a high surrogate at index 4 only 4 characters are kept before the "…".
		if (ende > 0 && char.IsHighSurrogate(s[ende - 1]))
			ende--;
		return string.Concat(s.AsSpan(0, ende), "…"); // Weglassungspunkte
	}

	/// <summary>Hexform mit begrenzter Laenge; gekuerzte Werte enden mit Weglassungspunkten.</summary>
	private static string HexText(byte[] bytes, int maxZeichen)
	{
		// Each byte takes two hex characters after the "0x". With maxZeichen 10 at most 4 bytes
		// are shown, "0x" plus 8 characters; a longer value gets a trailing "…", 11 characters in
		// all. With maxZeichen below 4 no bytes are shown.
		var ziel = Math.Max(0, (maxZeichen - 2) / 2);
		var anzahl = Math.Min(bytes.Length, ziel);
		var gekuerzt = anzahl < bytes.Length;
		return string.Create(2 + anzahl * 2 + (gekuerzt ? 1 : 0), (bytes, anzahl, gekuerzt), static (ziel, z) =>
		{
			ziel[0] = '0';
			ziel[1] = 'x';
			Convert.TryToHexString(z.bytes.AsSpan(0, z.anzahl), ziel[2..], out _);
			if (z.gekuerzt)
				ziel[^1] = '…';
		});
	}

	/// <summary>
	/// Sammelt die Meldungen des Servers bis zum naechsten Abholen.
	/// <para>
	/// Je Art (Fehler und Hinweis) werden hoechstens <c>maxMeldungen</c> behalten; der Rest wird nur gezaehlt
	/// und beim Abholen als eine Sammelmeldung angehaengt.
	/// </para>
	/// </summary>
	private sealed class Meldungspuffer(int maxMeldungen)
	{
		private readonly object _sperre = new();
		private List<Meldung> _liste = new();
		private int _hinweise, _fehler;
		private long _verworfeneHinweise, _verworfeneFehler;

		/// <summary>Nimmt eine Meldung auf; kann von einem anderen Thread aus aufgerufen werden.</summary>
		public void Hinzu(Meldung meldung)
		{
			lock (_sperre)
			{
				if (meldung.IstFehler)
				{
					if (_fehler >= maxMeldungen)
					{
						_verworfeneFehler++;
						return;
					}

					_fehler++;
				}
				else
				{
					if (_hinweise >= maxMeldungen)
					{
						_verworfeneHinweise++;
						return;
					}

					_hinweise++;
				}

				_liste.Add(meldung);
			}
		}

		public List<Meldung>? Nimm(out long verworfeneFehler)
		{
			lock (_sperre)
			{
				verworfeneFehler = _verworfeneFehler;
				// Only the discarded errors are handed out for counting; discarded notes go into
				// the summary message alone.
				var verworfen = _verworfeneHinweise + _verworfeneFehler;
				if (_liste.Count == 0 && verworfen == 0)
					return null;
				// The list is handed over and replaced, and all counters start again, so the cap
				// applies to each pickup, not to the whole run.
				var geholt = _liste;
				_liste = [];
				_hinweise = 0;
				_fehler = 0;
				_verworfeneHinweise = 0;
				_verworfeneFehler = 0;
				if (verworfen > 0)
				{
					geholt.Add(new Meldung(
						$"… {verworfen} weitere Meldungen verworfen.",
						0, 0, 0, 0, null, false, null));
				}
				return geholt;
			}
		}
	}

	/// <summary>Eine Ausfuehrung eines Stapels: Befehl, Leser und die Anmeldung fuer den Abbruch.</summary>
	/// <remarks>Fehler werden zurueckgegeben statt geworfen; beim Freigeben wird ein nicht beendeter Befehl
	/// abgebrochen.</remarks>
	private sealed class Ausfuehrung(
		DbConnection verbindung, string text, int? zeitlimit, CancellationToken ct) : IAsyncDisposable
	{
		private DbCommand? _befehl;
		private CancellationTokenRegistration _anmeldung;

		public DbDataReader? Leser { get; private set; }

		public bool Beendet { get; set; }

		/// <summary>Startet den Befehl und oeffnet den Leser.
		/// <para>
		/// Gibt den Fehler zurueck, statt ihn zu werfen; bei Erfolg <c>null</c>.
		/// </para></summary>
		public async ValueTask<Exception?> StarteAsync()
		{
			try
			{
				_befehl = verbindung.CreateCommand();
				_befehl.CommandText = text;
				_befehl.CommandTimeout = zeitlimit ?? 0;
				// Der Abbruch bricht den Befehl selbst ab.
				_anmeldung = ct.Register(static befehl => BrichAb((DbCommand)befehl!), _befehl);
				// Checked after registering, so a cancellation that came before the registration
				// still stops the start.
				ct.ThrowIfCancellationRequested();
				Leser = await _befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
				return null;
			}
			catch (Exception ex) when (ex is not OutOfMemoryException)
			{
				return ex;
			}
		}

		public async ValueTask<(bool Hat, Exception? Fehler)> WeiterAsync()
		{
			// Ohne Abbruchwort: abgebrochen wird ueber den Befehl selbst.
			try
			{
				var hat = await Leser!.NextResultAsync(CancellationToken.None).ConfigureAwait(false);
				return (hat, null);
			}
			catch (Exception ex) when (ex is not OutOfMemoryException)
			{
				return (false, ex);
			}
		}

		public async ValueTask DisposeAsync()
		{
			// A command whose results were not read to the end is cancelled before the reader is
			// closed.
			if (!Beendet)
				BrichAb(_befehl);

			try
			{
				_anmeldung.Dispose();
			}
			catch (Exception)
			{
				// Beim Freigeben ohne Bedeutung.
			}

			try
			{
				if (Leser is not null)
					await Leser.DisposeAsync().ConfigureAwait(false);
			}
			catch (Exception)
			{
				// Beim Freigeben ohne Bedeutung.
			}

			try
			{
				if (_befehl is not null)
					await _befehl.DisposeAsync().ConfigureAwait(false);
			}
			catch (Exception)
			{
				// Beim Freigeben ohne Bedeutung.
			}
		}

		private static void BrichAb(DbCommand? befehl)
		{
			try
			{
				befehl?.Cancel();
			}
			catch (Exception)
			{
				// Ein gescheiterter Abbruch wird nicht gemeldet.
			}
		}
	}
}
