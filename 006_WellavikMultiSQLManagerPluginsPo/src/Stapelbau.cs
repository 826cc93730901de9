using System;
using System.Collections.Generic;
using Wellavik.Data.PostgreSql.Protokoll;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Zerlegt einen nach PostgreSQL-Regeln gelesenen Text in Stapel.
/// </summary>
internal static class Stapelbau
{
	/// <summary>
	/// Baut die Stapel des Textes.
	/// </summary>
	/// <param name="text">Der Text.</param>
	/// <returns>Die Stapel, von oben nach unten; eine Anweisung, die nicht in einer Transaktion laufen darf, bildet einen
	/// eigenen Stapel, die Anweisungen dazwischen bilden je einen gemeinsamen. Ohne eine solche Anweisung oder wenn beide
	/// Lesarten voneinander abweichen, ist der ganze Text ein Stapel.</returns>
	internal static IReadOnlyList<Stapel> Teile(string text)
	{
		ArgumentNullException.ThrowIfNull(text);
		// The first reading (flag false) gives the boundaries the batches are cut along. A null
		// result means the text is sent whole as one batch.
		List<(int Art, int Von, int Bis)>? grenzen = PgAnweisungen.Grenzen(text, false);
		// One batch is built in each fallback case: there are no boundaries, no statement must run
		// outside a transaction, or the two readings place the boundaries differently.
		if (grenzen == null || !HatAlleinige(text, grenzen) || !GleichInBeidenLesarten(text, grenzen))
		{
			Stapel? einziger = Baue(text, 0, text.Length, 1);
			// Text that is empty or only whitespace yields no batch at all.
			return einziger != null ? [einziger] : [];
		}

		List<Stapel> stapel = new();
		Zeilenzaehler zeilen = new(text);
		// -1 means no group is open; ende is only read while one is.
		int gruppe = -1;
		int ende = 0;
		foreach ((int Art, int Von, int Bis) anweisung in grenzen)
		{
			// Entries without a start are skipped. They neither close nor extend the running
			// group, so the statements on either side of one stay together.
			if (anweisung.Von >= 0 && PgAnweisungen.OhneTransaktion(text[anweisung.Von..anweisung.Bis]))
			{
				// The open group is closed first so that the batches keep the order of the text.
				Schliesse(text, ref gruppe, ende, zeilen, stapel);
				Stapel? erster = Baue(text, anweisung.Von, anweisung.Bis, zeilen.Zeile(anweisung.Von));
				if (erster != null)
				{
					stapel.Add(erster);
				}
				continue;
			}
			if (anweisung.Von >= 0)
			{
				if (gruppe < 0)
				{
					// A group runs from the start of its first statement to the end of its last,
					// so comments and blank text between them go into the same batch.
					gruppe = anweisung.Von;
				}
				ende = anweisung.Bis;
			}
		}
		// Closes a group that is still open after the last statement.
		Schliesse(text, ref gruppe, ende, zeilen, stapel);
		return stapel;
	}

	/// <summary>
	/// Gibt an, ob die zweite Lesart dieselben Grenzen wie die erste meldet.
	/// </summary>
	/// <param name="text">Der Text.</param>
	/// <param name="grenzen">Die erste Lesart.</param>
	/// <returns>Ob beide dieselben Grenzen melden; ohne Backslash im Text ist das so.</returns>
	private static bool GleichInBeidenLesarten(string text, List<(int Art, int Von, int Bis)> grenzen)
	{
		// Without a backslash the second reading is not run, and both readings are taken to agree.
		if (!text.Contains('\\', StringComparison.Ordinal))
		{
			return true;
		}
		List<(int Art, int Von, int Bis)>? geschlossen = PgAnweisungen.Grenzen(text, true);
		if (geschlossen == null || geschlossen.Count != grenzen.Count)
		{
			return false;
		}
		for (int i = 0; i < grenzen.Count; i++)
		{
			(int Art, int Von, int Bis) nah = geschlossen[i];
			(int Art, int Von, int Bis) weit = grenzen[i];
			// Kind, start and end must match at every position, otherwise the whole text stays one
			// batch.
			if (nah.Art != weit.Art || nah.Von != weit.Von || nah.Bis != weit.Bis)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Gibt an, ob eine Anweisung ausserhalb einer Transaktion laufen muss.
	/// </summary>
	/// <param name="text">Der Text.</param>
	/// <param name="grenzen">Die Grenzen eines gelesenen Textes.</param>
	/// <returns>Ob eine von ihnen nicht in einer Transaktion laufen darf.</returns>
	private static bool HatAlleinige(string text, List<(int Art, int Von, int Bis)> grenzen)
	{
		foreach ((int Art, int Von, int Bis) anweisung in grenzen)
		{
			// eine Anweisung ohne Beginn (Von < 0) zaehlt nicht
			if (anweisung.Von >= 0 && PgAnweisungen.OhneTransaktion(text[anweisung.Von..anweisung.Bis]))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Schliesst die laufende Gruppe ab.
	/// </summary>
	/// <param name="text">Der Text.</param>
	/// <param name="gruppe">Der Anfang der laufenden Gruppe, <c>-1</c> ohne eine.</param>
	/// <param name="ende">Das Ende der letzten Anweisung der Gruppe.</param>
	/// <param name="zeilen">Der Zaehler.</param>
	/// <param name="liste">Die Stapel.</param>
	private static void Schliesse(string text, ref int gruppe, int ende, Zeilenzaehler zeilen, List<Stapel> liste)
	{
		if (gruppe >= 0)
		{
			Stapel? stapel = Baue(text, gruppe, ende, zeilen.Zeile(gruppe));
			if (stapel != null)
			{
				liste.Add(stapel);
			}
		}
		gruppe = -1;
	}

	/// <summary>
	/// Baut einen Stapel aus einem Ausschnitt.
	/// </summary>
	/// <param name="text">Der Text.</param>
	/// <param name="von">Der Beginn des Ausschnitts.</param>
	/// <param name="bis">Das Ende des Ausschnitts.</param>
	/// <param name="zeile">Die Zeile des Beginns.</param>
	/// <returns>Der Stapel ohne fuehrende Leerzeilen und ohne Leerraum am Ende; oder ein Nichts ohne Inhalt.</returns>
	private static Stapel? Baue(string text, int von, int bis, int zeile)
	{
		int anfang = von;
		while (anfang < bis)
		{
			int zeilenGrenze = text.IndexOf('\n', anfang, bis - anfang);
			int zeilenEnde = zeilenGrenze < 0 ? bis : zeilenGrenze;
			// A last line without a newline ends the loop even when it is blank; TrimEnd then
			// leaves nothing and no batch is built.
			if (!text.AsSpan(anfang, zeilenEnde - anfang).IsWhiteSpace() || zeilenGrenze < 0)
			{
				break;
			}
			anfang = zeilenGrenze + 1;
			zeile++;
		}
		ReadOnlySpan<char> inhalt = text.AsSpan(anfang, bis - anfang).TrimEnd();
		return inhalt.IsEmpty ? null : new Stapel(inhalt.ToString(), zeile, 1);
	}

	/// <summary>
	/// Zaehlt Zeilen, ab der Stelle des letzten Zaehlens.
	/// </summary>
	private sealed class Zeilenzaehler
	{
		/// <summary>
		/// Der Text.
		/// </summary>
		private readonly string _text;

		/// <summary>
		/// Der Stand des letzten Zaehlens.
		/// </summary>
		private int _stelle;

		/// <summary>
		/// Die Zeile des letzten Zaehlens.
		/// </summary>
		private int _zeile;

		/// <summary>
		/// Initialisiert den Zaehler.
		/// </summary>
		/// <param name="text">Der Text.</param>
		public Zeilenzaehler(string text)
		{
			this._text = text;
			this._zeile = 1;
		}

		/// <summary>
		/// Die Zeile einer Stelle.
		/// </summary>
		/// <param name="stelle">Die Stelle im Text.</param>
		/// <returns>Die Zeile; es wird ab der des letzten Zaehlens weitergezaehlt.</returns>
		public int Zeile(int stelle)
		{
			// The positions Teile asks for only grow, so counting resumes from the last stop and
			// the text is scanned once.
			if (stelle < this._stelle)
			{
				// rueckwaerts: von vorn zaehlen
				this._stelle = 0;
				this._zeile = 1;
			}
			this._zeile += this._text.AsSpan(this._stelle, stelle - this._stelle).Count('\n');
			this._stelle = stelle;
			return this._zeile;
		}
	}
}
