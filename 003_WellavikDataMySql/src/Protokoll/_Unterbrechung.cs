using System.Threading;

namespace Wellavik.Data.MySql.Protokoll;

// Die Abbruch-Leitung eines Befehls. Besitzer ist der laufende Befehl, Sekunden sein Timeout.
internal sealed class MyAbbruch : IDisposable
{
	// Fehlernummer 1317 ("Query execution was interrupted"), SQLSTATE 70100:
	// von einem KILL QUERY ausgeloest.
	public const int Unterbrochen = 1317;

	private readonly Lock _sperre = new();
	private readonly CancellationTokenSource _leitung = new();
	private readonly Func<Action, CancellationToken, Task> _weg;
	private Task _anfrage = Task.CompletedTask;
	private int _kills;
	private readonly TimeProvider _zeit;
	private readonly int _wachhundSekunden;
	private volatile MyAbbruchgrund _grund;
	private bool _draussen;
	private bool _entschieden;
	private bool _abgerissen;
	private bool _angefragt;
	private bool _wachhundLaeuft;
	private CancellationTokenSource? _wachhund;
	private CancellationTokenRegistration _wachhundAnmeldung;
	private ITimer? _zweiter;
	private CancellationToken _aufrufer;
	private CancellationToken _ausloeser;

	public MyAbbruch(object besitzer, int sekunden, int wachhundSekunden, TimeProvider zeit, Func<Action, CancellationToken, Task> weg)
	{
		Besitzer = besitzer;
		Sekunden = sekunden;
		// At least one second, so the watchdog window and its half-time timer (0.5 s at minimum)
		// are never zero.
		_wachhundSekunden = Math.Max(1, wachhundSekunden);
		_zeit = zeit;
		_weg = weg;
	}

	public object Besitzer { get; }

	public int Sekunden { get; }

	public CancellationToken Leitungstoken => _leitung.Token;

	public MyAbbruchgrund Grund => _grund;

	public bool Heil { get; private set; }

	public Exception? Ergebnis { get; private set; }

	public bool Bestaetigt { get; private set; }

	public int Kills => Volatile.Read(in _kills);

	/// <summary>
	/// A confirmed cancel is backed by one counted kill, so only a count above that leaves an extra
	/// kill possibly still pending on the server. Example: Bestaetigt with Kills 2 means one kill
	/// is open.
	/// </summary>
	public bool KillOffen => Kills > (Bestaetigt ? 1 : 0);

	public bool Angefragt
	{
		get
		{
			lock (_sperre)
			{
				return _angefragt;
			}
		}
	}

	// Die laufende KILL-Anfrage; CompletedTask, solange noch keine angestossen wurde.
	public Task Anfrage
	{
		get
		{
			lock (_sperre)
			{
				return _anfrage;
			}
		}
	}

	// Beobachtet die Frist als zweiten Ausloeser, ohne Abbruchtokens zu verschmelzen:
	// Ist beim Ablauf auch das Token des Aufrufers abgebrochen, gilt der Abbruch als
	// Token-Abbruch, sonst als Zeitlimit.
	public CancellationTokenRegistration Beobachte(CancellationToken frist, CancellationToken aufrufer)
	{
		_aufrufer = aufrufer;
		if (!frist.CanBeCanceled)
		{
			return default;
		}
		return frist.UnsafeRegister(static abbruch => ((MyAbbruch)abbruch!).FristAbgelaufen(), this);
	}

	private void FristAbgelaufen()
	{
		// Zuruecktreten ist kein Timeout: Der Aufrufer fordert den Abbruch und bekommt
		// sein CancellationToken gemeldet.
		var aufrufer = _aufrufer;
		Ausloesen(aufrufer.IsCancellationRequested ? MyAbbruchgrund.Token : MyAbbruchgrund.Zeitlimit, aufrufer);
	}

	public void Ausloesen(MyAbbruchgrund grund, CancellationToken token = default)
	{
		lock (_sperre)
		{
			// Only the first trigger counts, and only before the outcome is decided; a later
			// timeout or token cancel changes neither the reason nor the token reported.
			if (_entschieden || _grund != MyAbbruchgrund.Keiner)
			{
				return;
			}
			_ausloeser = token;
			_grund = grund;
			// Before the packets are out nothing is sent to the server; VorSenden reports the
			// reason instead. Once out, the watchdog and the KILL request start together under the
			// lock.
			if (_draussen)
			{
				StarteWachhund();
				FrageAn();
			}
		}
	}

	// Am Kopf des Sendens: Liegt schon ein Abbruch vor, wird der Versand nicht mehr
	// begonnen.
	public void VorSenden(CancellationToken aufrufer)
	{
		if (aufrufer.IsCancellationRequested)
		{
			Ausloesen(MyAbbruchgrund.Token, aufrufer);
		}
		lock (_sperre)
		{
			if (_grund == MyAbbruchgrund.Keiner)
			{
				return;
			}
			// A cancel before sending leaves the connection intact unless the line was already
			// torn.
			Heil = !_abgerissen;
			_entschieden = true;
			StoppeWachhund();
		}
		throw Ende(null, null);
	}

	// Die Pakete sind heraus: Ab hier wird ein Abbruch per KILL QUERY angefragt,
	// der Wachhund ueberwacht die Antwort.
	public void Gesendet()
	{
		lock (_sperre)
		{
			_draussen = true;
			if (_grund != MyAbbruchgrund.Keiner && !_entschieden)
			{
				StarteWachhund();
				FrageAn();
			}
		}
	}

	// Die Antwort ist da: Nur ein Serverfehler 1317 bestaetigt den Abbruch; sonst
	// bleibt es bei null.
	public Exception? Bereit(MySqlException? serverfehler)
	{
		lock (_sperre)
		{
			// Cleared first, so a watchdog or second request firing after the response finds
			// nothing in flight and does not tear the line.
			_draussen = false;
			if (_grund == MyAbbruchgrund.Keiner || _entschieden)
			{
				return null;
			}
			StoppeWachhund();
			// Any other answer, including a client-side error or a server error with another
			// number, leaves the cancel open, though the watchdog is already stopped.
			if (serverfehler is null || serverfehler.Number != Unterbrochen || !serverfehler.IsServerError)
			{
				return null;
			}
			Bestaetigt = true;
			Heil = !_abgerissen;
			_entschieden = true;
		}
		return Ende(serverfehler, null);
	}

	// Die Leitung ist verloren: Der Abbruch endet ohne heile Verbindung.
	public Exception Verloren(Exception ursache)
	{
		lock (_sperre)
		{
			// Decided unconditionally, so no later trigger, watchdog or second request acts on a
			// lost line.
			_entschieden = true;
			Heil = false;
			StoppeWachhund();
		}
		return Ende(null, ursache);
	}

	private Exception Ende(MySqlException? serverfehler, Exception? ursache)
	{
		var traeger = serverfehler ?? ursache;
		// Heil is set under the lock before Ende runs, so the message and LaesstVerbindung agree
		// with the recorded outcome.
		var heil = Heil;
		var hinweis = heil ? string.Empty : " Der Server hat den Abbruch nicht bestätigt; die Verbindung ist geschlossen.";
		Exception ergebnis = _grund switch
		{
			MyAbbruchgrund.Zeitlimit => new MySqlException(
				$"Zeitüberschreitung: Der Server hat innerhalb von {Sekunden} Sekunden nicht geantwortet (Command Timeout); der Befehl wurde abgebrochen.{hinweis}",
				new TimeoutException($"Das Zeitlimit von {Sekunden} Sekunden ist abgelaufen.", traeger)) { LaesstVerbindung = heil },
			MyAbbruchgrund.Token => new OperationCanceledException($"Der Befehl wurde über das CancellationToken abgebrochen.{hinweis}", traeger, _ausloeser),
			_ when heil && serverfehler is not null => serverfehler,
			_ => new MySqlException($"Der Befehl wurde abgebrochen (Cancel).{hinweis}", traeger) { LaesstVerbindung = heil },
		};
		Ergebnis = ergebnis;
		return ergebnis;
	}

	// Stoesst die KILL-Anfrage einmal an.
	private void FrageAn()
	{
		if (!_angefragt)
		{
			_angefragt = true;
			_anfrage = Task.Run(() => SendeAbbruchAsync(false));
		}
	}

	// Ein KILL QUERY ueber den Weg, begrenzt auf das Wachhundfenster. Misslingt die
	// erste Anfrage, wird die Leitung abgerissen.
	private async Task SendeAbbruchAsync(bool zweiter)
	{
		try
		{
			using CancellationTokenSource frist = new(TimeSpan.FromSeconds(_wachhundSekunden), _zeit);
			// The callback counts a kill only when the path invokes it, so Kills counts kills the
			// path reports as sent, not attempts.
			await _weg(() => Interlocked.Increment(ref _kills), frist.Token).ConfigureAwait(false);
			return;
		}
		catch (Exception)
		{
		}
		// A failed second request changes nothing; only a failed first request tears the line
		// down.
		if (zweiter)
		{
			return;
		}
		lock (_sperre)
		{
			// Reisse is called under the lock because it reads and sets the shared flags; it does
			// nothing once the cancel is decided or the response has already arrived.
			Reisse();
		}
	}

	private void StarteWachhund()
	{
		if (_wachhundLaeuft)
		{
			return;
		}
		_wachhundLaeuft = true;
		_wachhund = new CancellationTokenSource(TimeSpan.FromSeconds(_wachhundSekunden), _zeit);
		_wachhundAnmeldung = _wachhund.Token.UnsafeRegister(static abbruch => ((MyAbbruch)abbruch!).Wachhund(), this);
		// Eine zweite Anfrage in der Haelfte des Wachhundfensters.
		_zweiter = _zeit.CreateTimer(static abbruch => ((MyAbbruch)abbruch!).ZweiteAnfrage(), this, TimeSpan.FromSeconds(_wachhundSekunden / 2.0), Timeout.InfiniteTimeSpan);
	}

	// Haengt eine zweite Anfrage an die erste, solange der Abbruch noch offen ist.
	private void ZweiteAnfrage()
	{
		Task erste;
		lock (_sperre)
		{
			// A second request is only chained while the first is out, the cancel is undecided and
			// the line is intact.
			if (_entschieden || _abgerissen || !_draussen || !_angefragt || !_wachhundLaeuft)
			{
				return;
			}
			erste = _anfrage;
			_anfrage = Task.Run(async () =>
			{
				// Chaining keeps at most one KILL in flight at a time; the second starts only
				// after the first finishes.
				await erste.ConfigureAwait(false);
				await SendeAbbruchAsync(true).ConfigureAwait(false);
			});
		}
	}

	private void StoppeWachhund()
	{
		if (!_wachhundLaeuft)
		{
			return;
		}
		_wachhundLaeuft = false;
		_wachhundAnmeldung.Unregister();
		_wachhund?.Dispose();
		_wachhund = null;
		_zweiter?.Dispose();
		_zweiter = null;
	}

	// Die Frist des Wachhunds ist abgelaufen, ohne dass der Abbruch entschieden ist:
	// Die Leitung wird abgerissen.
	private void Wachhund()
	{
		lock (_sperre)
		{
			// The flag is checked under the lock because the watchdog callback can race with
			// StoppeWachhund after the token has already fired.
			if (_wachhundLaeuft)
			{
				Reisse();
			}
		}
	}

	private void Reisse()
	{
		if (_entschieden || _abgerissen || !_draussen)
		{
			return;
		}
		_abgerissen = true;
		_leitung.Cancel();
	}

	public void Dispose()
	{
		lock (_sperre)
		{
			// Marking decided first stops any pending callback from tearing the line before it is
			// disposed.
			_entschieden = true;
			StoppeWachhund();
		}
		_leitung.Dispose();
	}
}

// Ein Schritt des Ablaufs: Text nach dem Textprotokoll oder binaer vorbereitet.
// Befehl und Stapelbefehl verweisen auf den Befehl, der den Schritt tut.
internal sealed class MySchritt
{
	private MySchritt(string sql, bool vorbereitet)
	{
		Sql = sql;
		Vorbereitet = vorbereitet;
	}

	public string Sql { get; }

	public bool Vorbereitet { get; }

	public bool ZeilenBinaer { get; private init; }

	public bool Dauerhaft { get; private init; }

	public MyWerteblock? Werte { get; private init; }

	public int Parameterzahl { get; private init; }

	public List<MySqlParameter>? Ausgaben { get; private init; }

	public int Befehl { get; private init; }

	public MySqlBatchCommand? Stapelbefehl { get; private init; }

	public bool StartetTransaktion { get; set; }

	public MyVorbereitung? Anweisung { get; set; }

	public static MySchritt Text(string sql, bool zeilenBinaer = false, int befehl = 0, MySqlBatchCommand? stapelbefehl = null)
	{
		return new MySchritt(sql, false) { ZeilenBinaer = zeilenBinaer, Befehl = befehl, Stapelbefehl = stapelbefehl };
	}

	public static MySchritt Binaer(string sql, MyWerteblock werte, int parameterzahl, bool dauerhaft,
		List<MySqlParameter>? ausgaben, int befehl, MySqlBatchCommand? stapelbefehl)
	{
		// An empty output list is stored as null, so callers only need a null check.
		return new MySchritt(sql, true)
		{ Werte = werte, Parameterzahl = parameterzahl, Dauerhaft = dauerhaft, Ausgaben = ausgaben is { Count: > 0 } ? ausgaben : null, Befehl = befehl, Stapelbefehl = stapelbefehl };
	}
}

// Ein Ablauf aus Schritten, wahlweise mit den zugehoerigen Stapelbefehlen.
internal sealed class MyAblauf
{
	public MyAblauf(List<MySchritt> schritte, List<MySqlBatchCommand>? stapelbefehle = null)
	{
		Schritte = schritte;
		Stapelbefehle = stapelbefehle;
	}

	public List<MySchritt> Schritte { get; }

	public List<MySqlBatchCommand>? Stapelbefehle { get; }

	public int Naechster { get; set; }
}
