using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Umbenennung von Objekten.
/// </summary>
internal static class Umbenennen
{
	/// <summary>
	/// Die Höchstlänge eines Namens.
	/// </summary>
	internal const int Hoechstlaenge = 63;

	/// <summary>
	/// Der Hinweis auf WellavikSQL-Sichten.
	/// </summary>
	internal const string HinweisWellavikSql
		= "Beim PostgreSQL-Zugang von WellavikSQL folgen Sichten dem neuen Namen nicht (KS1): eine Sicht, die den alten Namen nennt, meldet danach 42P01. Funktionen und Skripte ziehen ebenfalls nicht nach.";

	/// <summary>
	/// Gibt an, warum ein Knoten hier nicht umbenannt werden kann.
	/// </summary>
	/// <param name="kontext">Der Sitzungskontext.</param>
	/// <param name="knoten">Der Knoten.</param>
	/// <returns>Der Grund; oder ein Nichts, wenn ja.</returns>
	internal static string? Grund(Sitzungskontext kontext, Knoten knoten)
	{
		ArgumentNullException.ThrowIfNull(kontext);
		Objektname? name = knoten.Objekt;
		// Any node without a database, schema or name is refused. Column and index nodes must also
		// name their parent.
		if (name == null || name.Datenbank == null || name.Schema == null || name.Name == null
			|| (knoten.Art is Knotenart.Spalte or Knotenart.Index) && name.Eltern == null)
		{
			return "Der Knoten nennt sein Objekt nicht vollständig.";
		}
		string verbunden = kontext.Verbindung.Database;
		// The script runs in the connection's database, so an object in another database is
		// refused. Names are compared ordinally.
		if (!string.Equals(name.Datenbank, verbunden, StringComparison.Ordinal))
		{
			return $"Das Objekt liegt in der Datenbank {name.Datenbank}; ein Skript läuft in der Datenbank der Verbindung ({verbunden}). Zum Umbenennen mit {name.Datenbank} verbinden.";
		}
		return null;
	}

	/// <summary>
	/// Das Änderungsskript für eine Umbenennung.
	/// </summary>
	/// <param name="kontext">Der Sitzungskontext.</param>
	/// <param name="knoten">Der Knoten.</param>
	/// <param name="neuerName">Der neue Name.</param>
	/// <param name="ct">Das Abbruchsignal.</param>
	/// <returns>Das Skript mit seinem Hinweis; bei unverändertem Namen <see cref="Umbenennung.Unveraendert"/>.</returns>
	internal static ValueTask<Aenderungsskript> SkriptAsync(Sitzungskontext kontext, Knoten knoten, string neuerName, CancellationToken ct)
	{
		// The new name is checked against the 63-character limit before the node is checked, so an
		// invalid name throws first.
		string name = Umbenennung.PruefeName(neuerName, Hoechstlaenge, true);
		string? grund = Grund(kontext, knoten);
		if (grund != null)
		{
			throw new InvalidOperationException(grund);
		}
		// Grund returned null, so Objekt is set.
		Objektname o = knoten.Objekt!;
		// The comparison is ordinal, so a change only in case still produces a script.
		if (string.Equals(name, o.Name, StringComparison.Ordinal))
		{
			return ValueTask.FromResult(Umbenennung.Unveraendert);
		}

		string schema = PgText.Bezeichner(o.Schema) + ".";
		StringBuilder sql = new();
		string anweisung;
		switch (knoten.Art)
		{
			case Knotenart.Spalte:
				anweisung = $"ALTER TABLE {schema}{PgText.Bezeichner(o.Eltern)} RENAME COLUMN {PgText.Bezeichner(o.Name)}";
				break;
			case Knotenart.Index:
				anweisung = $"ALTER INDEX {schema}{PgText.Bezeichner(o.Name)} RENAME";
				break;
			// Every node kind other than column and index is renamed with ALTER TABLE.
			default:
				anweisung = $"ALTER TABLE {schema}{PgText.Bezeichner(o.Name)} RENAME";
				break;
		}
		sql.Append(anweisung);
		sql.Append(" TO ").Append(PgText.Bezeichner(name)).Append(';').Append('\n');

		string hinweis;
		// The index hint takes precedence even on an WellavikSql server.
		if (knoten.Art == Knotenart.Index)
		{
			hinweis = "Der Index behält Spalten und Einschränkung; nur sein Name ändert sich.";
		}
		else if (kontext.Faehigkeiten.Server.IstWellavikSql)
		{
			hinweis = HinweisWellavikSql;
		}
		else
		{
			hinweis = "Sichten, Fremdschlüssel und Trigger folgen dem neuen Namen; Funktionen und Prozeduren mit dem alten Namen im Text und Skripte ausserhalb ziehen nicht nach.";
		}
		return ValueTask.FromResult(new Aenderungsskript(sql.ToString(), [hinweis]));
	}
}
