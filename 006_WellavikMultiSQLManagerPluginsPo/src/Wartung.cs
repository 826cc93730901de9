using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Wartungsbefehle (VACUUM, ANALYZE, REINDEX) für Tabellen, Indizes und Datenbanken.
/// </summary>
internal static class Wartung
{
	/// <summary>
	/// Der Hinweis auf Transaktion (VACUUM).
	/// </summary>
	internal const string HinweisTransaktion
		= "Hinweis: Diese Anweisung läuft nicht in einer Transaktion (nicht in BEGIN … COMMIT einschliessen); der Abfragelauf sendet sie allein als eigenen Stapel.";

	/// <summary>
	/// Der Hinweis auf VACUUM FULL.
	/// </summary>
	internal const string HinweisFull
		= "Hinweis: VACUUM FULL schreibt die Tabelle neu und sperrt sie dabei ganz (ACCESS EXCLUSIVE), auch für Leser.";

	/// <summary>
	/// Der Hinweis auf Datenbank (VACUUM/REINDEX DATABASE).
	/// </summary>
	internal const string HinweisDatenbankweit
		= "Hinweis: Ohne Tabelle gilt die Anweisung der Datenbank, mit der dieses Fenster verbunden ist, auch wenn es eine andere als die oben genannte ist.";

	/// <summary>
	/// Die Wartung einer Tabelle.
	/// </summary>
	/// <param name="f">Die Fähigkeiten.</param>
	/// <param name="knoten">Die Tabelle.</param>
	/// <param name="unvollstaendig">Der Grund der Unvollständigkeit des Knotens, sonst ein Nichts.</param>
	/// <param name="liste">Die Liste der Befehle.</param>
	internal static void Tabelle(Faehigkeiten f, Knoten knoten, string? unvollstaendig, List<Befehl> liste)
	{
		// Objekt is only dereferenced when unvollstaendig is null: for the name here, and for
		// o.Datenbank inside lambdas that Befehl never runs for a blocked command.
		Objektname o = knoten.Objekt!;
		// When a reason is set, name stays null. The scripts that would embed it are never built,
		// because Befehl skips the callback.
		string? name = unvollstaendig == null ? PgText.Zweiteilig(o.Schema, o.Name) : null;
		// PostgreSQL refuses VACUUM inside a transaction block, so each VACUUM variant carries the
		// transaction hint.
		liste.Add(Befehl(f, unvollstaendig, "wartung.vacuum",
			"Wartung > Bereinigen (VACUUM)", () => Skript(o.Datenbank,
			$"VACUUM {name}", HinweisTransaktion)));
		liste.Add(Befehl(f, unvollstaendig, "wartung.vacuumanalyze",
			"Wartung > Bereinigen und Statistiken (VACUUM ANALYZE)", () => Skript(o.Datenbank,
			$"VACUUM ANALYZE {name}", HinweisTransaktion)));
		liste.Add(Befehl(f, unvollstaendig, "wartung.vacuumfull",
			"Wartung > Neu schreiben (VACUUM FULL)", () => Skript(o.Datenbank,
			$"VACUUM FULL {name}", HinweisTransaktion, HinweisFull)));
		// ANALYZE and REINDEX TABLE may run inside a transaction, so they carry no transaction
		// hint.
		liste.Add(Befehl(f, unvollstaendig, "wartung.analyze",
			"Wartung > Statistiken aktualisieren (ANALYZE)", () => Skript(o.Datenbank,
			$"ANALYZE {name}")));
		liste.Add(Befehl(f, unvollstaendig, "wartung.reindex",
			"Wartung > Indizes neu erstellen (REINDEX TABLE)", () => Skript(o.Datenbank,
			$"REINDEX TABLE {name}")));
	}

	/// <summary>
	/// Die Wartung eines Indexes.
	/// </summary>
	/// <param name="f">Die Fähigkeiten.</param>
	/// <param name="knoten">Der Index.</param>
	/// <param name="unvollstaendig">Der Grund der Unvollständigkeit des Knotens, sonst ein Nichts.</param>
	/// <param name="liste">Die Liste der Befehle.</param>
	internal static void Index(Faehigkeiten f, Knoten knoten, string? unvollstaendig, List<Befehl> liste)
	{
		Objektname o = knoten.Objekt!;
		liste.Add(Befehl(f, unvollstaendig, "wartung.reindex",
			"Wartung > Index neu erstellen (REINDEX INDEX)", () => Skript(o.Datenbank,
			$"REINDEX INDEX {PgText.Zweiteilig(o.Schema, o.Name)}")));
	}

	/// <summary>
	/// Die Wartung einer Datenbank.
	/// </summary>
	/// <param name="f">Die Fähigkeiten.</param>
	/// <param name="name">Die Datenbank.</param>
	/// <param name="nichtNutzbar">Der Grund, warum sie hier nicht gepflegt wird, sonst ein Nichts.</param>
	/// <param name="liste">Die Liste der Befehle.</param>
	internal static void Datenbank(Faehigkeiten f, string name, string? nichtNutzbar, List<Befehl> liste)
	{
		// Without a table name these commands apply to the connected database, hence the
		// database-wide hint.
		liste.Add(Befehl(f, nichtNutzbar, "wartung.vacuumanalyze",
			"Wartung > Bereinigen und Statistiken (VACUUM ANALYZE)", () => Skript(name,
			"VACUUM ANALYZE", HinweisTransaktion, HinweisDatenbankweit)));
		liste.Add(Befehl(f, nichtNutzbar, "wartung.analyze",
			"Wartung > Statistiken aktualisieren (ANALYZE)", () => Skript(name,
			"ANALYZE", HinweisDatenbankweit)));
		// REINDEX DATABASE cannot run inside a transaction block, so it carries the transaction
		// hint.
		liste.Add(Befehl(f, nichtNutzbar, "wartung.reindex",
			"Wartung > Indizes neu erstellen (REINDEX DATABASE)", () => Skript(name,
			$"REINDEX DATABASE {PgText.Bezeichner(name)}", HinweisTransaktion)));
	}

	/// <summary>
	/// Baut den Befehl.
	/// </summary>
	/// <param name="f">Die Fähigkeiten.</param>
	/// <param name="sperre">Der Grund; oder ein Nichts, wenn der Befehl herstellbar ist.</param>
	/// <param name="kennung">Die Kennung.</param>
	/// <param name="text">Der Text im Menü.</param>
	/// <param name="skript">Das Skript; wird nur bei herstellbarem Befehl gerufen.</param>
	/// <returns>Der Befehl; fehlt dem Server die Wartung, wird ihr Grund genannt.</returns>
	private static Befehl Befehl(Faehigkeiten f, string? sperre, string kennung, string text, Func<string> skript)
	{
		// A missing maintenance capability takes precedence over sperre. Its reason comes from
		// Gruende when one is given and not blank, otherwise a fixed text is used.
		if (!f.Hat(Faehigkeit.Wartung))
		{
			string grund = f.Gruende.TryGetValue(Faehigkeit.Wartung, out string? g) && !string.IsNullOrWhiteSpace(g) ? g : "Der Server unterstützt die Wartung nicht.";
			return new Befehl(kennung, text, new AbfrageZiel(string.Empty), false, grund);
		}
		// The script callback runs only when nothing blocks the command; a blocked command gets an
		// empty query target.
		return sperre == null
			? new Befehl(kennung, text, new AbfrageZiel(skript()))
			: new Befehl(kennung, text, new AbfrageZiel(string.Empty), false, sperre);
	}

	/// <summary>
	/// Baut das Skript.
	/// </summary>
	/// <param name="datenbank">Die Datenbank.</param>
	/// <param name="anweisung">Die Anweisung.</param>
	/// <param name="hinweise">Die Hinweise, als Kommentarzeilen angehängt.</param>
	/// <returns>Das Skript.</returns>
	/// <remarks>Nach der Anweisung ergänzt <c>Skripte.DatenbankZeile</c> die Angabe der Datenbank.</remarks>
	internal static string Skript(string? datenbank, string anweisung, params string[] hinweise)
	{
		StringBuilder sql = new(256);
		// The statement ends with a semicolon and a newline, so whatever follows starts on a new
		// line.
		sql.Append(anweisung).Append(';').Append('\n');
		Skripte.DatenbankZeile(sql, datenbank);
		foreach (string hinweis in hinweise)
		{
			// Each hint becomes one "-- " comment line after passing through PgText.Entschaerfe.
			sql.Append("-- ").Append(PgText.Entschaerfe(hinweis)).Append('\n');
		}
		return sql.ToString();
	}
}
