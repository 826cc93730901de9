/*
 * Builds the maintenance menu commands for tables, indexes and databases, each carrying either a
 * ready PostgreSQL script or a reason why it is disabled. Befehl decides availability: a missing
 * Wartung capability takes precedence over a node-specific block, and only an available command
 * invokes its script delegate. Skript writes the statement, then a database line from
 * Skripte.DatenbankZeile, then each note as an SQL line comment.
 */
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>Die Wartungsbefehle am Objektbaum nach der Knotenart geordnet vom Bereinigen umschliessend zur Statistik.</summary>
internal static class Wartung
{
	/// <summary>
	/// Added to the VACUUM and REINDEX DATABASE scripts, whose statements cannot run inside a
	/// transaction block.
	/// </summary>
	internal const string HinweisTransaktion = "Hinweis: Diese Anweisung läuft nicht in einer Transaktion (nicht in BEGIN … COMMIT einschliessen); der Abfragelauf sendet sie allein als eigenen Stapel.";

	internal const string HinweisFull = "Hinweis: VACUUM FULL schreibt die Tabelle neu und sperrt sie dabei ganz (ACCESS EXCLUSIVE), auch für Leser.";

	internal const string HinweisDatenbankweit = "Hinweis: Ohne Tabelle gilt die Anweisung der Datenbank, mit der dieses Fenster verbunden ist, auch wenn es eine andere als die oben genannte ist.";

	internal static void Tabelle(Faehigkeiten f, Knoten knoten, string? unvollstaendig, List<Befehl> liste)
	{
		var o = knoten.Objekt;
		// When the node is incomplete, the name stays null. It never reaches a script, because
		// Befehl then returns a disabled command without calling the delegate.
		var name = unvollstaendig is null ? PgText.Zweiteilig(o.Schema, o.Name) : null;
		liste.Add(Befehl(f, unvollstaendig, "wartung.vacuum", "Wartung > Bereinigen (VACUUM)",
			() => Skript(o.Datenbank, "VACUUM " + name, HinweisTransaktion)));
		liste.Add(Befehl(f, unvollstaendig, "wartung.vacuumanalyze", "Wartung > Bereinigen und Statistiken (VACUUM ANALYZE)",
			() => Skript(o.Datenbank, "VACUUM ANALYZE " + name, HinweisTransaktion)));
		liste.Add(Befehl(f, unvollstaendig, "wartung.vacuumfull", "Wartung > Neu schreiben (VACUUM FULL)",
			() => Skript(o.Datenbank, "VACUUM FULL " + name, HinweisTransaktion, HinweisFull)));
		liste.Add(Befehl(f, unvollstaendig, "wartung.analyze", "Wartung > Statistiken aktualisieren (ANALYZE)",
			() => Skript(o.Datenbank, "ANALYZE " + name)));
		liste.Add(Befehl(f, unvollstaendig, "wartung.reindex", "Wartung > Indizes neu erstellen (REINDEX TABLE)",
			() => Skript(o.Datenbank, "REINDEX TABLE " + name)));
	}

	internal static void Index(Faehigkeiten f, Knoten knoten, string? unvollstaendig, List<Befehl> liste)
	{
		var o = knoten.Objekt;
		liste.Add(Befehl(f, unvollstaendig, "wartung.reindex", "Wartung > Index neu erstellen (REINDEX INDEX)",
			() => Skript(o.Datenbank, "REINDEX INDEX " + PgText.Zweiteilig(o.Schema, o.Name))));
	}

	internal static void Datenbank(Faehigkeiten f, string name, string? nichtNutzbar, List<Befehl> liste)
	{
		// These commands name no table, so VACUUM ANALYZE and ANALYZE act on whatever database the
		// window is connected to, as HinweisDatenbankweit tells the user. Only REINDEX DATABASE
		// names its target, quoted by PgText.Bezeichner.
		liste.Add(Befehl(f, nichtNutzbar, "wartung.vacuumanalyze", "Wartung > Bereinigen und Statistiken (VACUUM ANALYZE)",
			() => Skript(name, "VACUUM ANALYZE", HinweisTransaktion, HinweisDatenbankweit)));
		liste.Add(Befehl(f, nichtNutzbar, "wartung.analyze", "Wartung > Statistiken aktualisieren (ANALYZE)",
			() => Skript(name, "ANALYZE", HinweisDatenbankweit)));
		liste.Add(Befehl(f, nichtNutzbar, "wartung.reindex", "Wartung > Indizes neu erstellen (REINDEX DATABASE)",
			() => Skript(name, "REINDEX DATABASE " + PgText.Bezeichner(name), HinweisTransaktion)));
	}

	private static Befehl Befehl(Faehigkeiten f, string? sperre, string kennung, string text, Func<string> skript)
	{
		if (!f.Hat(Faehigkeit.Wartung)) {
			// A reported reason is used only when it holds non-whitespace text; otherwise a fixed
			// message fills in. Disabled commands carry an empty query target.
			var grund = f.Gruende.TryGetValue(Faehigkeit.Wartung, out var gemeldet) && !string.IsNullOrWhiteSpace(gemeldet)
				? gemeldet
				: "Der Server unterstützt die Wartung nicht.";
			return new Befehl(kennung, text, new AbfrageZiel(string.Empty, false), false, grund);
		}
		if (sperre is not null) {
			return new Befehl(kennung, text, new AbfrageZiel(string.Empty, false), false, sperre);
		}
		return new Befehl(kennung, text, new AbfrageZiel(skript(), false), true, null);
	}

	internal static string Skript(string datenbank, string anweisung, params string[] hinweise)
	{
		var sb = new System.Text.StringBuilder(256);
		// Skript("shop", "ANALYZE", HinweisDatenbankweit) yields "ANALYZE;\n", then the database
		// line, then "-- Hinweis: Ohne Tabelle…\n"; each note passes through PgText.Entschaerfe
		// first.
		_ = sb.Append(anweisung).Append(';').Append('\n');
		Skripte.DatenbankZeile(sb, datenbank);
		foreach (var hinweis in hinweise) {
			_ = sb.Append("-- ").Append(PgText.Entschaerfe(hinweis)).Append('\n');
		}
		return sb.ToString();
	}
}
