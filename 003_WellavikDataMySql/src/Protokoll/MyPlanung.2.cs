using System.Data;
using System.Text;

namespace Wellavik.Data.MySql.Protokoll;

/// <summary>Plant, wie ein Befehl an den Server geht: über das Textprotokoll als Text oder über das binäre Protokoll vorbereitet. Liegt Text mit Parametern über mehreren Anweisungen, entsteht je eine <see cref="MySchritt"/>, die der Befehl der Reihe nach abarbeitet.</summary>
internal static class MyPlanung
{
	/// <summary>Plant die Schritte für den laufenden Befehl: für <see cref="CommandType.Text"/> je eine Anweisung, für <see cref="CommandType.StoredProcedure"/> den Aufruf.</summary>
	public static async Task<List<MySchritt>> PlaneAsync(MySqlConnection verbindung, string text, CommandType art, MySqlParameterCollection parameter, bool vorbereitet, int befehl, MySqlBatchCommand? stapelbefehl, int sekunden, bool zeilenBinaer, CancellationToken abbruch)
	{
		// CommandType.Text is handled after the switch; only StoredProcedure and TableDirect leave
		// early here.
		switch (art)
		{
			case CommandType.StoredProcedure: return [await ProzedurAsync(verbindung, text, parameter, vorbereitet, befehl, stapelbefehl, sekunden, abbruch).ConfigureAwait(false)];
			case CommandType.TableDirect: throw new NotSupportedException("CommandType.TableDirect wird nicht unterstützt (MySqlConnector kennt es ebenso wenig).");
		}
		if (text.Length == 0) throw new InvalidOperationException("Der Befehl hat keinen Text (CommandText ist leer).");
		var geordnet = parameter.Liste;
		// Output and return directions are rejected for plain text because no result would carry
		// their values back.
		foreach (var p in geordnet)
			if (p.Direction != ParameterDirection.Input)
				throw new MySqlException($"Bei CommandType.Text ist nur ParameterDirection.Input erlaubt (Parameter „{p.ParameterName}“: {p.Direction}).");
		var anweisungen = MyBefehlstext.Zerlege(text, geordnet, Lexart(verbindung));
		// Ohne Parameter und ohne Vorbereitung geht der ganze Text in einem Schritt über das Textprotokoll.
		if (geordnet.Count == 0 && !vorbereitet)
		{
			// The whole text goes in one step, so a single statement that starts a transaction
			// marks the step as starting one.
			var zuweisung = false;
			foreach (var anweisung in anweisungen) zuweisung |= MyBefehlstext.StartetTransaktion(anweisung.Sql);
			var schritt = MySchritt.Text(text, zeilenBinaer, befehl, stapelbefehl);
			schritt.StartetTransaktion = zuweisung;
			return [schritt];
		}
		// Parameters or preparation need at least one statement, since each becomes its own binary
		// step; an empty split is an error.
		if (anweisungen.Count == 0) throw new InvalidOperationException("Der Befehlstext enthält keine Anweisung.");
		var schritte = new List<MySchritt>(anweisungen.Count);
		foreach (var anweisung in anweisungen)
		{
			// Each statement gets only the values of its own placeholder positions, so one
			// parameter list is spread over several statements.
			var werte = MyKodierer.Baue(geordnet, anweisung.Stellen, verbindung.Einstellungen.GuidFormat, verbindung.Langdeckel);
			var schritt = MySchritt.Binaer(anweisung.Sql, werte, anweisung.Stellen.Length, vorbereitet, null, befehl, stapelbefehl);
			schritt.StartetTransaktion = MyBefehlstext.StartetTransaktion(anweisung.Sql);
			schritte.Add(schritt);
		}
		return schritte;
	}

	/// <summary>Die Lexik der Zerlegung: ob der Server `\` als Maskierung kennt, ob Benutzervariablen erlaubt sind, die Versionsnummer des Servers sowie ob er eine MariaDB ist.</summary>
	public static MyLexart Lexart(MySqlConnection verbindung)
	{
		var sitzung = verbindung.Sitzung;
		// A clear "no backslashes" status bit means the server still treats a backslash as an
		// escape character.
		return new MyLexart((sitzung.Status & MyStatus.KeineRueckstriche) == 0, verbindung.Einstellungen.AllowUserVariables, MyBefehlstext.Fassungszahl(sitzung.ServerVersion), sitzung.IstMariaDb);
	}

	/// <summary>Der Aufruf einer gespeicherten Prozedur als <c>CALL</c>: Ohne Parameter geht er als Text oder vorbereitet; mit Parametern geht er über das binäre Protokoll. Nennen die Parameter Namen, erfragt der Befehl die Reihenfolge und die Richtungen der Argumente beim Server.</summary>
	private static async Task<MySchritt> ProzedurAsync(MySqlConnection verbindung, string text, MySqlParameterCollection parameter, bool vorbereitet, int befehl, MySqlBatchCommand? stapelbefehl, int sekunden, CancellationToken abbruch)
	{
		// The database may be null when the text names only the procedure; the session's current
		// database is used for the lookup then.
		var (datenbank, prozedur, maskiert) = MyBefehlstext.Prozedur(text);
		var liste = parameter.Liste;
		foreach (var p in liste)
			if (p.Direction == ParameterDirection.ReturnValue) throw new NotSupportedException("ParameterDirection.ReturnValue wird nicht unterstützt: eine gespeicherte Funktion ruft man mit SELECT auf.");
		if (liste.Count == 0)
		{
			// Without parameters no server lookup is needed and the call has empty parentheses.
			var gesamt = "CALL " + maskiert + "()";
			return vorbereitet ? MySchritt.Binaer(gesamt, MyKodierer.Baue(liste, [], verbindung.Einstellungen.GuidFormat, verbindung.Langdeckel), 0, true, null, befehl, stapelbefehl) : MySchritt.Text(gesamt, false, befehl, stapelbefehl);
		}
		// Die Reihenfolge der Argumente nach CALL folgt der Parameterliste der Prozedur auf dem Server, sofern die Parameter Namen tragen.
		var geordnet = liste;
		var nenntNamen = false;
		// A lookup is only worth it when at least one parameter has a name to match against the
		// server's list.
		foreach (var p in liste) nenntNamen |= p.NameOhneVorsilbe.Length > 0;
		var datenbankZumNachschlagen = datenbank ?? verbindung.Sitzung.Datenbank;
		// With no known database there is nothing to look up, so the collection order stays as
		// given.
		var pruefen = nenntNamen && datenbankZumNachschlagen.Length > 0;
		if (pruefen && await verbindung.ProzedurAsync(datenbankZumNachschlagen, prozedur, sekunden, abbruch).ConfigureAwait(false) is { } abfrage)
		{
			geordnet = new List<MySqlParameter>(abfrage.Count);
			foreach (var (name, richtung) in abfrage)
			{
				// Every argument the server lists must exist in the collection; extra collection
				// entries not on the server's list are left out of the call.
				var stelle = parameter.IndexOfOhneVorsilbe(name);
				if (stelle < 0) throw new ArgumentException($"Der Parameter „{name}“ der Prozedur {maskiert} fehlt in der Sammlung.", nameof(parameter));
				var p = liste[stelle];
				// A direction set explicitly by the caller wins over the one the server reports.
				if (!p.RichtungGesetzt) p.Direction = richtung;
				geordnet.Add(p);
			}
		}
		var aufruf = new StringBuilder("CALL ").Append(maskiert).Append('(');
		var stellen = new int[geordnet.Count];
		List<MySqlParameter>? ausgabe = null;
		for (var i = 0; i < geordnet.Count; i++)
		{
			aufruf.Append(i == 0 ? "?" : ", ?");
			stellen[i] = i;
			// Output and InputOutput parameters are collected so the step can write the returned
			// values back into them.
			if (geordnet[i].Direction is ParameterDirection.Output or ParameterDirection.InputOutput) (ausgabe ??= []).Add(geordnet[i]);
			// A pure output parameter sends NULL, whatever value it held before.
			if (geordnet[i].Direction == ParameterDirection.Output) geordnet[i].Value = DBNull.Value;
		}
		aufruf.Append(')');
		var werte = MyKodierer.Baue(geordnet, stellen, verbindung.Einstellungen.GuidFormat, verbindung.Langdeckel);
		return MySchritt.Binaer(aufruf.ToString(), werte, stellen.Length, vorbereitet, ausgabe, befehl, stapelbefehl);
	}
}
