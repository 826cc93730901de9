/*
 * Splits a SQL script into batches so that every statement flagged by
 * PgAnweisungen.OhneTransaktion runs as a batch of its own. Runs of other statements between them
 * are sent together as one batch, spanning from the first one's start to the last one's end. If no
 * boundaries are found, no flagged statement exists, or a script with backslashes splits
 * differently under the conforming-string reading, the whole text stays one batch. Baue trims each
 * batch and moves its starting line past leading blank lines, and Zeilenzaehler supplies those
 * line numbers incrementally.
 */
using System.Collections.Generic;
using Wellavik.Data.PostgreSql.Protokoll;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

internal static class Stapelbau
{
	/// <summary>
	/// Stapelt jede Anweisung finden die keinen Transaktionsblock wünscht allein.
	/// </summary>
	internal static IReadOnlyList<Stapel> Teile(string text)
	{
		ArgumentNullException.ThrowIfNull(text);
		var grenzen = PgAnweisungen.Grenzen(text);
		// Splitting goes ahead only when both readings yield the same boundaries; otherwise the
		// undivided script is returned, or an empty list if it is blank.
		if (grenzen is null || !HatAlleinige(text, grenzen) || !GleichInBeidenLesarten(text, grenzen)) {
			return Baue(text, 0, text.Length, 1) is { } ganz ? [ganz] : Array.Empty<Stapel>();
		}
		var eines = new List<Stapel>();
		var zeilen = new Zeilenzaehler(text);
		var gruppe = -1;
		var ende = 0;
		foreach (var (erste, von, bis) in grenzen) {
			// Entries with a negative start are skipped. A flagged statement first closes the open
			// group, so the statements before it stay ahead of it in order.
			if (von >= 0 && PgAnweisungen.OhneTransaktion(text[von..bis])) {
				Schliesse(text, ref gruppe, ende, zeilen, eines);
				if (Baue(text, von, bis, zeilen.Zeile(von)) is { } allein) {
					eines.Add(allein);
				}
				continue;
			}
			if (von >= 0) {
				if (gruppe < 0) {
					gruppe = von;
				}
				ende = bis;
			}
		}
		Schliesse(text, ref gruppe, ende, zeilen, eines);
		return eines;
	}

	private static bool GleichInBeidenLesarten(string text, List<(int ErsteAnweisung, int Von, int Bis)> grenzen)
	{
		if (!text.Contains('\\', StringComparison.Ordinal)) {
			return true;
		}
		var klassisch = PgAnweisungen.Grenzen(text, konformeZeichenkette: true);
		if (klassisch is null || klassisch.Count != grenzen.Count) {
			return false;
		}
		for (var i = 0; i < grenzen.Count; i++) {
			var a = klassisch[i];
			var b = grenzen[i];
			if (a.ErsteAnweisung != b.ErsteAnweisung || a.Von != b.Von || a.Bis != b.Bis) {
				return false;
			}
		}
		return true;
	}

	/// Die Anweisung wünscht keinen Transaktionsblock finden allein drankommt.
	private static bool HatAlleinige(string text, List<(int ErsteAnweisung, int Von, int Bis)> grenzen)
	{
		foreach (var (erste, von, bis) in grenzen) {
			if (von >= 0 && PgAnweisungen.OhneTransaktion(text[von..bis])) {
				return true;
			}
		}
		return false;
	}

	/// Schliesst die offene Gruppe darf die letzte Zeile nicht hergeben klebt nichts zusammen.
	private static void Schliesse(string text, ref int gruppe, int ende, Zeilenzaehler zaehler, List<Stapel> liste)
	{
		if (gruppe >= 0 && Baue(text, gruppe, ende, zaehler.Zeile(gruppe)) is { } stapel) {
			liste.Add(stapel);
		}
		gruppe = -1;
	}

	private static Stapel? Baue(string text, int von, int bis, int zeile)
	{
		var anfang = von;
		while (anfang < bis) {
			var zeilenende = text.IndexOf('\n', anfang, bis - anfang);
			var ende = zeilenende < 0 ? bis : zeilenende;
			if (!text.AsSpan(anfang, ende - anfang).IsWhiteSpace() || zeilenende < 0) {
				break;
			}
			anfang = zeilenende + 1;
			zeile++;
		}
		var anweisung = text.AsSpan(anfang, bis - anfang).TrimEnd();
		return anweisung.IsEmpty ? null : new Stapel(anweisung.ToString(), zeile, 1);
	}

	private sealed class Zeilenzaehler
	{
		private readonly string _text;
		private int _stelle;
		private int _zeile;

		public Zeilenzaehler(string text)
		{
			_text = text;
			_zeile = 1;
		}

		public int Zeile(int stelle)
		{
			if (stelle < _stelle) {
				_stelle = 0;
				_zeile = 1;
			}
			_zeile += _text.AsSpan(_stelle, stelle - _stelle).Count('\n');
			_stelle = stelle;
			return _zeile;
		}
	}
}
