namespace Wellavik.Data.MySql.Protokoll;

/// <summary>Die Auskünfte aus dem Handshake, die jeder Befehl braucht, samt dem laufenden Status der Sitzung und ihrer Transaktion.</summary>
internal sealed class MySitzung
{
	/// <summary>Der Vorspann, den eine MariaDB vor ihre Fassung setzt.</summary>
	public const string MariaVorspann = "5.5.5-";

	private MyStatus _status;

	public MySitzung(MyHandshake handshake, MyFaehigkeit faehigkeiten, string verfahren, string datenbank)
	{
		Handshake = handshake;
		Faehigkeiten = faehigkeiten;
		Anmeldeverfahren = verfahren;
		Datenbank = datenbank;
		// Goes through the setter, so a handshake with no open transaction already sets
		// OhneTransaktionGesehen.
		Status = handshake.Status;
		ServerVersion = OhneVorspann(handshake.Fassung);
		IstMariaDb = MyKennung.IstMariaDb(handshake);
		IstWellavikSql = MyKennung.IstWellavikSql(handshake);
	}

	/// <summary>Der Handshake des Servers.</summary>
	public MyHandshake Handshake { get; }
	/// <summary>Die ausgehandelten Fähigkeiten.</summary>
	public MyFaehigkeit Faehigkeiten { get; }
	/// <summary>Das bei der Anmeldung angewandte Verfahren.</summary>
	public string Anmeldeverfahren { get; }
	/// <summary>Die Fassung des Servers ohne den Vorspann, den eine MariaDB vor die echte Fassung setzt.</summary>
	public string ServerVersion { get; }
	/// <summary>Ob der Server eine MariaDB ist (<see cref="MyKennung.IstMariaDb"/>).</summary>
	public bool IstMariaDb { get; }
	/// <summary>Ob der Server laut Handshake die eigene Abwandlung ist (<see cref="MyKennung.IstWellavikSql"/>).</summary>
	public bool IstWellavikSql { get; }
	/// <summary>Die Kennnummer der Verbindung.</summary>
	public uint Verbindung => Handshake.Verbindung;
	/// <summary>Die laufende Datenbank; eine Rückmeldung, die eine neue nennt, setzt sie neu.</summary>
	public string Datenbank { get; set; }

	/// <summary>Der Status des Servers; fehlt darin <see cref="MyStatus.InTransaktion"/>, wird <see cref="OhneTransaktionGesehen"/> gesetzt.</summary>
	public MyStatus Status
	{
		get => _status;
		set
		{
			_status = value;
			// Stays true once set; only BeginneTransaktion can reset it.
			if ((value & MyStatus.InTransaktion) == 0) OhneTransaktionGesehen = true;
		}
	}

	/// <summary>Ob seit <see cref="BeginneTransaktion"/> ein Status ohne offene Transaktion gesehen oder die Transaktion beendet worden ist.</summary>
	public bool OhneTransaktionGesehen { get; private set; }

	/// <summary>Der Grund, mit dem die Transaktion zuerst beendet worden ist; <c>null</c>, solange keiner gemeldet ist.</summary>
	public string? Transaktionsende { get; private set; }

	/// <summary>Merkt den Beginn einer Transaktion.</summary>
	public void BeginneTransaktion()
	{
		// If the status already shows an open transaction, this starts as false until a status
		// without one arrives.
		OhneTransaktionGesehen = (_status & MyStatus.InTransaktion) == 0;
		Transaktionsende = null;
	}

	/// <summary>Merkt das Ende einer Transaktion (COMMIT, ROLLBACK); der erste Grund bleibt.</summary>
	public void BeendeTransaktion(string grund)
	{
		OhneTransaktionGesehen = true;
		// Only the first reason is kept; later COMMIT or ROLLBACK calls do not replace it.
		Transaktionsende ??= grund;
	}

	/// <summary>Ob die Verbindung ohne EOF-Pakete arbeitet (<see cref="MyFaehigkeit.OhneEof"/>).</summary>
	public bool OhneEof => (Faehigkeiten & MyFaehigkeit.OhneEof) != 0;

	/// <summary>Übernimmt aus einer Rückmeldung den Status und eine neu gewählte Datenbank.</summary>
	public void Merke(in MyOk ok)
	{
		Status = ok.Status;
		// A null database name in the reply keeps the current one.
		if (ok.NeueDatenbank is { } k) Datenbank = k;
	}

	/// <summary>Entfernt den Vorspann <see cref="MariaVorspann"/>, wenn die Fassung eine MariaDB nennt.</summary>
	private static string OhneVorspann(string fassung)
	{
		// Both the prefix and the word MariaDB are needed, so a plain version beginning with
		// "5.5.5-" is kept as it is.
		return fassung.StartsWith(MariaVorspann, StringComparison.Ordinal) && fassung.Contains("MariaDB", StringComparison.OrdinalIgnoreCase)
			? fassung[MariaVorspann.Length..]
			: fassung;
	}
}
