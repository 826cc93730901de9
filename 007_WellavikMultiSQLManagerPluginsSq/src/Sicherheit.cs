/*
 * Builds the dialog models for SQL Server security objects and turns edited dialogs back into
 * change scripts. ErzeugeAsync and AnwendenAsync dispatch by node kind after requiring a server
 * capability. Server and database roles are handled here, while users and logins go to
 * SicherheitBenutzer and SicherheitAnmeldung. Applying a properties dialog builds the script
 * first, then reloads the object and rejects the result if any editable field's original value no
 * longer matches. Shared helpers validate names and grid rows and compute member differences, and
 * Skriptbau orders the collected statements by phase and database into a display text and, when a
 * secret is involved, a separate executable text.
 */
using System.Globalization;
using System.Text;
using Wellavik.MultiSQLManager.Core;
using static Wellavik.MultiSQLManager.Plugins.SqlServer.TsqlText;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>Dialoge, Skripte und Prüfungen für Anmeldungen, Benutzer, Server- und Datenbankrollen.</summary>
internal static class Sicherheit
{
	/// <summary>
	/// Upper limit enforced by PruefeName; it is compared against string.Length, so it counts
	/// UTF-16 code units.
	/// </summary>
	internal const int MaxName = 128;
	/// <summary>
	/// Cap on grid rows, checked in Zeilen against the raw row count before blank rows are skipped.
	/// </summary>
	internal const int MaxZeilen = 10000;
	/// <summary>
	/// Text shown in the display script wherever Geheim inserted a secret; the executable text gets
	/// the real literal instead.
	/// </summary>
	internal const string Platzhalter = "N'********'";
	/// <summary>
	/// Appended by Skriptbau.Ergebnis to the hints whenever the rendered script contains at least
	/// one USE statement.
	/// </summary>
	internal const string HinweisDatenbankwechsel = "Das Skript wechselt die Datenbank der Sitzung.";

	/// <summary>
	/// Properties are offered only on the four object kinds, while New is offered on those objects
	/// and on their four folders; every other dialog kind yields false.
	/// </summary>
	public static bool Gehoert(Knotenart knoten, Dialogart art) => art switch
	{
		Dialogart.Eigenschaften => knoten is Knotenart.Anmeldung or Knotenart.Serverrolle
			or Knotenart.Benutzer or Knotenart.Rolle,
		Dialogart.Neu => knoten is Knotenart.Anmeldungsordner or Knotenart.Anmeldung
			or Knotenart.Serverrollenordner or Knotenart.Serverrolle
			or Knotenart.Benutzerordner or Knotenart.Benutzer
			or Knotenart.Rollenordner or Knotenart.Rolle,
		_ => false
	};

	/// <summary>
	/// Folder and object share a branch, and every dialog kind other than Neu is built as a
	/// properties dialog. The capability check throws before any query runs, and database users
	/// require the Datenbankrollen capability.
	/// </summary>
	public static ValueTask<Dialogmodell> ErzeugeAsync(Sitzungskontext k, Knoten knoten, Dialogart art, CancellationToken ct)
	{
		var neu = art == Dialogart.Neu;
		switch (knoten.Art)
		{
			case Knotenart.Serverrollenordner or Knotenart.Serverrolle:
				Verlange(k, Faehigkeit.Serverrollen);
				return ServerrolleAsync(k, knoten, neu, ct);
			case Knotenart.Rollenordner or Knotenart.Rolle:
				Verlange(k, Faehigkeit.Datenbankrollen);
				return RolleAsync(k, knoten, neu, ct);
			case Knotenart.Benutzerordner or Knotenart.Benutzer:
				Verlange(k, Faehigkeit.Datenbankrollen);
				return SicherheitBenutzer.ErzeugeAsync(k, knoten, neu, ct);
			case Knotenart.Anmeldungsordner or Knotenart.Anmeldung:
				Verlange(k, Faehigkeit.Anmeldungen);
				return SicherheitAnmeldung.ErzeugeAsync(k, knoten, neu, ct);
			default:
				throw new NotSupportedException($"Für {knoten.Art} gibt es den Dialog {art} noch nicht.");
		}
	}

	/// <summary>
	/// Optimistic concurrency check: the script is built first, so field validation errors surface
	/// before any staleness error. The comparison runs only for properties dialogs with a Bezug,
	/// and only when standPruefen is true.
	/// </summary>
	public static async ValueTask<Aenderungsskript> AnwendenAsync(Sitzungskontext k,
		Dialogmodell m, CancellationToken ct, bool standPruefen = true)
	{
		var skript = await AnwendenOhnePruefungAsync(k, m, ct).ConfigureAwait(false);
		if (standPruefen && m.Art == Dialogart.Eigenschaften && m.Bezug is { } bezug)
		{
			// Reloads the same node to get the current server state as a fresh model; this costs
			// the same queries as opening the dialog.
			var frisch = await ErzeugeAsync(k, bezug, Dialogart.Eigenschaften, ct).ConfigureAwait(false);
			foreach (var seite in m.Seiten)
			{
				// A page or field missing from the fresh model yields null and is skipped rather
				// than treated as a change.
				var stand = frisch.Seiten.FirstOrDefault(s => s.Kennung == seite.Kennung);
				foreach (var feld in seite.Felder.Where(f => f.Art is not Feldart.Nurlesen))
				{
					var frischesFeld = stand?.Felder.FirstOrDefault(f => f.Kennung == feld.Kennung);
					// Compares original values ordinally, so a case-only change on the server also
					// counts. For example, if another session changed the owner from "a" to "b",
					// the field besitzer has Ursprung "a" here and "b" in the fresh model, and the
					// method throws.
					if (frischesFeld is not null && !string.Equals(feld.Ursprung, frischesFeld.Ursprung, StringComparison.Ordinal))
						throw new InvalidOperationException($"\"{Skripte.Entschaerfe(bezug.Anzeigename)}\" hat sich seit dem Öffnen geändert " +
							$"(Feld \"{feld.Kennung}\" auf der Seite \"{seite.Kennung}\"); bitte den Dialog neu öffnen.");
				}
			}
		}
		return skript;
	}

	/// <summary>
	/// Mirrors the dispatch of ErzeugeAsync, but uses the kind of the model's Bezug, so a folder
	/// node with Art Neu creates and an object node with Eigenschaften alters.
	/// </summary>
	private static ValueTask<Aenderungsskript> AnwendenOhnePruefungAsync(Sitzungskontext k,
		Dialogmodell m, CancellationToken ct)
	{
		var bezug = m.Bezug;
		var neu = m.Art == Dialogart.Neu;
		switch (bezug.Art)
		{
			case Knotenart.Serverrollenordner or Knotenart.Serverrolle:
				Verlange(k, Faehigkeit.Serverrollen);
				return ServerrolleAnwendenAsync(k, m, bezug, neu, ct);
			case Knotenart.Rollenordner or Knotenart.Rolle:
				Verlange(k, Faehigkeit.Datenbankrollen);
				return RolleAnwendenAsync(k, m, bezug, neu, ct);
			case Knotenart.Benutzerordner or Knotenart.Benutzer:
				Verlange(k, Faehigkeit.Datenbankrollen);
				return SicherheitBenutzer.AnwendenAsync(k, m, bezug, neu, ct);
			case Knotenart.Anmeldungsordner or Knotenart.Anmeldung:
				Verlange(k, Faehigkeit.Anmeldungen);
				return SicherheitAnmeldung.AnwendenAsync(k, m, bezug, neu, ct);
			default:
				throw new NotSupportedException($"Für {bezug.Art} gibt es den Dialog {m.Art} noch nicht.");
		}
	}

	/// <summary>Verlangt eine Fähigkeit des Servers; fehlt sie, nennt die Ausnahme den bekannten Grund.</summary>
	internal static void Verlange(Sitzungskontext k, Faehigkeit f)
	{
		// Prefers the reason the capability set records for this capability when it is non-blank;
		// otherwise it builds a generic message from Befehlsbau.LesbarerName.
		if (!k.Faehigkeiten.Hat(f))
			throw new NotSupportedException(
				k.Faehigkeiten.Gruende.TryGetValue(f, out var grund) && !string.IsNullOrWhiteSpace(grund)
					? grund
					: "Der Server unterstützt " + Befehlsbau.LesbarerName(f) + " nicht.");
	}

	/// <summary>
	/// Der Name wie ihn der Server annimmt: höchstens 128 Zeichen lang, kein Steuerzeichen, nicht leer. Anführungszeichen bleiben,
	/// das Skript verdoppelt sie beim Klammern.
	/// </summary>
	internal static string PruefeName(string kennung, string name)
	{
		// Returns the name unchanged without trimming, so leading and trailing spaces survive; a
		// name made only of whitespace is rejected.
		if (string.IsNullOrWhiteSpace(name))
			throw Dialoge.Feldfehler(kennung, "braucht einen Namen.");
		if (name.Length > MaxName)
			throw Dialoge.Feldfehler(kennung, "darf höchstens " + MaxName.ToString(CultureInfo.InvariantCulture) + " Zeichen haben.");
		// Any control character fails, including a tab or line break inside an otherwise valid
		// name.
		foreach (var ch in name)
			if (char.IsControl(ch))
				throw Dialoge.Feldfehler(kennung, "darf keine Steuerzeichen enthalten.");
		return name;
	}

	/// <summary>Ein leeres Feld ist kein Name: ohne Inhaber legt der Server den Anlegenden als Besitzer an.</summary>
	internal static string? NameOderNull(string kennung, Dialogfeld? feld)
		=> feld is null || string.IsNullOrWhiteSpace(feld.Wert) ? null : PruefeName(kennung, feld.Wert);

	/// <summary>Die Zeilen eines Gitterfeldes: jede Zeile hat so viele Zellen wie Spalten, und die Zeilenzahl ist begrenzt.</summary>
	internal static List<IReadOnlyList<string>> Zeilen(Dialogfeld feld, int spalten, bool ursprung)
	{
		// When reading the origin, it always parses the Ursprung text. Otherwise it prefers the
		// structured Rasterzeilen and falls back to parsing Wert.
		var rohr = ursprung
			? Dialogfeld.RasterAusText(feld.Ursprung)
			: feld.Rasterzeilen ?? Dialogfeld.RasterAusText(feld.Wert);
		if (rohr.Count > MaxZeilen)
			throw Dialoge.Feldfehler(feld.Kennung, "darf höchstens " + MaxZeilen.ToString(CultureInfo.InvariantCulture) + " Zeilen enthalten.");
		var zeilen = new List<IReadOnlyList<string>>(rohr.Count);
		foreach (var z in rohr)
		{
			// Eine leere Zeile ist bei mehreren Spalten keine Zeile, bei einer einzigen Spalte ein leerer Name.
			if (z.Count == 1 && z[0] == "")
			{
				if (spalten == 1)
					throw Dialoge.Feldfehler(feld.Kennung, "enthält eine leere Zeile.");
				continue;
			}
			// Rows with a different cell count are rejected, never padded or cut. For example,
			// with spalten 2, a row ["x"] throws.
			if (z.Count != spalten)
				throw Dialoge.Feldfehler(feld.Kennung, "braucht in jeder Zeile " + spalten.ToString(CultureInfo.InvariantCulture) + " Zellen.");
			zeilen.Add(z);
		}
		return zeilen;
	}

	/// <summary>Ob sich das Raster gegenüber dem Ursprung geändert hat; ein gesperrtes oder nur lesbares Feld darf sich nicht ändern.</summary>
	internal static bool RasterGeaendert(Dialogfeld feld)
	{
		// Compares the text form of the current grid with Ursprung, treating null as empty, so a
		// grid that was only re-ordered still counts as changed.
		var geaendert = !string.Equals(feld.Rasterzeilen is { } z ? Dialogfeld.RasterText(z) : (feld.Wert ?? string.Empty),
			feld.Ursprung ?? string.Empty, StringComparison.Ordinal);
		// A changed locked or read-only field is an error rather than silently ignored. The locked
		// message is used whenever Grund is non-empty.
		if (geaendert && (feld.Gesperrt || feld.Art == Feldart.Nurlesen))
			throw Dialoge.Feldfehler(feld.Kennung, feld.Grund is { Length: > 0 } grund
				? "ist gesperrt und lässt sich nicht ändern: " + grund
				: "ist nur lesbar und lässt sich nicht ändern.");
		return geaendert;
	}

	/// <summary>
	/// Reads a one-column grid as names; each row passes PruefeName, and duplicates are detected
	/// case-insensitively. For example, "Anna" and "anna" together raise an error.
	/// </summary>
	private static List<string> Namensliste(Dialogfeld feld, bool ursprung)
	{
		var namen = new List<string>();
		var gesehen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var zeile in Zeilen(feld, 1, ursprung))
		{
			var name = PruefeName(feld.Kennung, zeile[0]);
			if (!gesehen.Add(name))
				throw Dialoge.Feldfehler(feld.Kennung, "nennt \"" + Dialoge.Kuerze(name) + "\" mehrfach.");
			namen.Add(name);
		}
		return namen;
	}

	/// <summary>Die Mitgliederliste als Unterschied: was hinzukommt und was wegfällt (ohne Groß-/Kleinschreibung).</summary>
	private static (List<string> Hinzu, List<string> Entfernt) Unterschied(Dialogfeld feld)
	{
		// The new list is validated before the change check, so invalid entries fail even when
		// RasterGeaendert then reports no change.
		var neu = Namensliste(feld, ursprung: false);
		if (!RasterGeaendert(feld))
			return (new List<string>(), new List<string>());
		// The origin list runs through the same validation, so an original that no longer parses
		// also raises a field error.
		var alt = Namensliste(feld, ursprung: true);
		var altSet = new HashSet<string>(alt, StringComparer.OrdinalIgnoreCase);
		var neuSet = new HashSet<string>(neu, StringComparer.OrdinalIgnoreCase);
		var hinzu = new List<string>();
		var entfernt = new List<string>();
		// Both directions use case-insensitive sets. For example, old [a, b] and new [B, c] give
		// hinzu [c] and entfernt [a], and a case-only rename produces no statement.
		foreach (var name in neu)
			if (!altSet.Contains(name)) hinzu.Add(name);
		foreach (var name in alt)
			if (!neuSet.Contains(name)) entfernt.Add(name);
		return (hinzu, entfernt);
	}

	/// <summary>Die Datenbank des Knotens; ohne sie gibt es keinen Dialog.</summary>
	internal static string Datenbank(Knoten knoten)
		=> knoten.Objekt?.Datenbank is { Length: > 0 } d ? d
			: throw new ArgumentException($"Dem Knoten \"{knoten.Kennung}\" ({knoten.Art}) fehlt die Datenbank.", nameof(knoten));

	/// <summary>Der Name des Objekts am Knoten.</summary>
	internal static string? ObjektName(Knoten knoten) => knoten.Objekt?.Name;

	/// <summary>Das Namensfeld (<c>allgemein/name</c>) des Dialogs; bei einem bestehenden Objekt muss es dessen Namen tragen.</summary>
	internal static string Namensfeld(Dialoge.Felder felder, Knoten bezug, bool neu)
	{
		// A missing name field means the model was not built by ErzeugeAsync and is rejected.
		var name = felder.Hole("allgemein", "name")
			?? throw Dialoge.Feldfehler("name", "fehlt auf der Seite \"allgemein\": das Dialogmodell stammt nicht vom Plugin.");
		var n = PruefeName("name", name.Wert);
		// For an existing object, the validated name must equal the node's object name ordinally,
		// which ties the model to the node it is applied to.
		if (!neu && !string.Equals(n, ObjektName(bezug), StringComparison.Ordinal))
			throw Dialoge.Feldfehler("name", $"nennt \"{Dialoge.Kuerze(n)}\", der Bezug des Dialogs aber \"{Dialoge.Kuerze(ObjektName(bezug) ?? string.Empty)}\".");
		return n;
	}

	/// <summary>Ein Gitter mit den Rollenmitgliedern, auf Wunsch gesperrt.</summary>
	private static Dialogfeld MitgliederFeld(List<string> namen, bool gesperrt, string? grund)
	{
		// Each member becomes a one-cell row. The same text serves as value and origin, so the
		// fresh field counts as unchanged in RasterGeaendert.
		var zeilen = new List<IReadOnlyList<string>>(namen.Count);
		foreach (var name in namen) zeilen.Add([name]);
		var text = Dialogfeld.RasterText(zeilen);
		return new Dialogfeld("mitglieder", "Mitglieder", Feldart.Raster, text, text, null, null, null, false,
			gesperrt, grund, MitgliedKopf, zeilen);
	}

	/// <summary>
	/// The name is editable only in a New dialog, where it is plain text; otherwise it is
	/// read-only. The permissions page is added through SicherheitBerechtigungen.Erweitere.
	/// </summary>
	private static Dialoge.Spezifikation ServerrolleSpezifikation(bool neu)
		=> SicherheitBerechtigungen.Erweitere(new Dialoge.Spezifikation()
			.Seite("allgemein", ("name", neu ? Feldart.Text : Feldart.Nurlesen), ("besitzer", Feldart.Text))
			.Seite("mitglieder", ("mitglieder", Feldart.Raster)));

	/// <summary>Der Dialog einer Serverrolle; eine feste Rolle hat einen gesperrten Besitzer.</summary>
	private static async ValueTask<Dialogmodell> ServerrolleAsync(Sitzungskontext k, Knoten knoten,
		bool neu, CancellationToken ct)
	{
		// A New dialog starts empty, with a required name, an optional owner and an empty member
		// grid; it does not query the server except for the permissions page.
		if (neu)
		{
			var bezug = knoten;
			var neuAllgemein = new Dialogseite("allgemein", "Allgemein", [
				Dialoge.Textfeld("name", "Name", null, true),
				Dialoge.Textfeld("besitzer", "Besitzer", null, false)
			]);
			var neuMitglieder = new Dialogseite("mitglieder", "Mitglieder",
				[MitgliederFeld([], gesperrt: false, null)]);
			var neuBerechtigungen = await SicherheitBerechtigungen.SeiteAsync(k, true, null, null, ct).ConfigureAwait(false);
			return new Dialogmodell(Dialogart.Neu, "Neue Serverrolle", bezug,
				[neuAllgemein, neuMitglieder, neuBerechtigungen]);
		}

		// A properties dialog needs a non-empty object name on the node; without one it fails
		// before querying.
		var name = knoten.Objekt?.Name is { Length: > 0 } n ? n
			: throw new ArgumentException($"Dem Knoten \"{knoten.Kennung}\" fehlt der Name der Serverrolle.", nameof(knoten));
		// The name is embedded via Literal; type 'R' restricts the lookup to roles, and the
		// subquery resolves the owning principal's name.
		var rows = await Skripte.LiesServerAsync(k.Verbindung,
			"SELECT p.name, p.is_fixed_role, "
			+ "(SELECT o.name FROM sys.server_principals AS o WHERE o.principal_id = p.owning_principal_id) "
			+ "FROM sys.server_principals AS p WHERE p.type = 'R' AND p.name = " + Literal(name), ct, Skripte.MaxText).ConfigureAwait(false);
		if (rows.Count == 0) throw new InvalidOperationException($"Die Serverrolle \"{Dialoge.Kuerze(name)}\" gibt es nicht.");
		// public is treated as fixed even when is_fixed_role does not say so, so its owner field
		// is locked.
		var fest = Skripte.Ja(Dialoge.Zelle(rows[0], 1)) || string.Equals(name, "public", StringComparison.OrdinalIgnoreCase);
		var besitzer = Skripte.Text(Dialoge.Zelle(rows[0], 2), 512);
		var mitgliederRows = await Skripte.LiesServerAsync(k.Verbindung,
			"SELECT m.name FROM sys.server_role_members AS rm "
			+ "JOIN sys.server_principals AS r ON r.principal_id = rm.role_principal_id "
			+ "JOIN sys.server_principals AS m ON m.principal_id = rm.member_principal_id "
			+ "WHERE r.name = " + Literal(name) + " ORDER BY m.name", ct, Skripte.MaxText).ConfigureAwait(false);
		var mitglieder = new List<string>();
		// Rows whose name cell yields no text are skipped rather than added as blank members.
		foreach (var zeile in mitgliederRows)
			if (Skripte.Text(Dialoge.Zelle(zeile, 0), 512) is { Length: > 0 } mitglied) mitglieder.Add(mitglied);
		Dialogfeld besitzerfeld = fest
			? new Dialogfeld("besitzer", "Besitzer", Feldart.Text, besitzer, besitzer, null, null, null,
				false, true, "Eine feste Serverrolle hat einen festen Besitzer", null, null)
			: Dialoge.Textfeld("besitzer", "Besitzer", besitzer, false);
		// public's member grid is locked, so any edit there makes RasterGeaendert throw during
		// apply.
		var istPublic = string.Equals(name, "public", StringComparison.OrdinalIgnoreCase);
		var allgemein = new Dialogseite("allgemein", "Allgemein",
			[Dialoge.Lesen("name", "Name", name), besitzerfeld]);
		var rollenliste = new Dialogseite("mitglieder", "Mitglieder",
			[MitgliederFeld(mitglieder, gesperrt: istPublic, grund: istPublic ? "public hat alle Anmeldungen als Mitglieder" : null)]);
		var berechtigungen = await SicherheitBerechtigungen.SeiteAsync(k, true, null, name, ct).ConfigureAwait(false);
		return new Dialogmodell(Dialogart.Eigenschaften, "Serverrolleneigenschaften – " + name, knoten,
			[allgemein, rollenliste, berechtigungen]);
	}

	/// <summary>
	/// Das Skript einer Serverrolle: anlegen samt Besitzer und Mitgliedern oder Besitzer und Mitglieder ändern,
	/// danach die Berechtigungen.
	/// </summary>
	private static ValueTask<Aenderungsskript> ServerrolleAnwendenAsync(Sitzungskontext k,
		Dialogmodell m, Knoten bezug, bool neu, CancellationToken ct)
	{
		// Script building does no I/O, so cancellation is checked once at the start.
		ct.ThrowIfCancellationRequested();
		// Validates the submitted fields against the same layout the dialog was built with for
		// this mode.
		var felder = Dialoge.Pruefe(m, ServerrolleSpezifikation(neu));
		var name = Namensfeld(felder, bezug, neu);
		var sb = new Skriptbau();
		// Sets master as the statement target; without a target, Skriptbau.Anweisung throws.
		sb.AufServerebene();
		var ziel = Klammer(name);
		var besitzer = felder.Hole("allgemein", "besitzer");
		if (neu)
		{
			// A blank owner creates the role without AUTHORIZATION, as described on NameOderNull.
			var nachher = NameOderNull("besitzer", besitzer);
			sb.Anweisung("CREATE SERVER ROLE " + ziel + (nachher is null ? "" : " AUTHORIZATION " + Klammer(nachher)), Skriptphase.Anlegen);
			var mitgliederFeld = felder.Hole("mitglieder", "mitglieder");
			// Members of a new role are emitted in the Erweiternd phase, which Ergebnis renders
			// after the Anlegen phase, so CREATE precedes ADD MEMBER.
			if (mitgliederFeld is not null)
				foreach (var mitglied in Namensliste(mitgliederFeld, ursprung: false))
					sb.Anweisung("ALTER SERVER ROLE " + ziel + " ADD MEMBER " + Klammer(mitglied), Skriptphase.Erweiternd);
		}
		else
		{
			// Only a changed owner is scripted; clearing it to blank fails in PruefeName instead
			// of removing the owner.
			if (besitzer is not null && besitzer.Geaendert)
			{
				var n = PruefeName("besitzer", besitzer.Wert);
				sb.Anweisung("ALTER AUTHORIZATION ON SERVER ROLE::" + ziel + " TO " + Klammer(n), Skriptphase.Erweiternd);
			}
			if (felder.Hole("mitglieder", "mitglieder") is { } mitgliederFeld)
			{
				var (hinzu, entfernt) = Unterschied(mitgliederFeld);
				// Removals go into the Einschraenkend phase and additions into Erweiternd, so all
				// drops are rendered before any adds.
				foreach (var mitglied in entfernt)
					sb.Anweisung("ALTER SERVER ROLE " + ziel + " DROP MEMBER " + Klammer(mitglied), Skriptphase.Einschraenkend);
				foreach (var mitglied in hinzu)
					sb.Anweisung("ALTER SERVER ROLE " + ziel + " ADD MEMBER " + Klammer(mitglied), Skriptphase.Erweiternd);
			}
		}
		// Permission statements come last in code order, but their placement in the script depends
		// on the phases they use.
		SicherheitBerechtigungen.Anweisungen(k, felder, true, null, name, sb);
		return ValueTask.FromResult(sb.Ergebnis());
	}

	/// <summary>Datenbankrollen haben dieselben Felder wie Serverrollen.</summary>
	private static Dialoge.Spezifikation RolleSpezifikation(bool neu) => ServerrolleSpezifikation(neu);

	private static async ValueTask<Dialogmodell> RolleAsync(Sitzungskontext k, Knoten knoten,
		bool neu, CancellationToken ct)
	{
		// The database is required even for New, since both the query and the script target it; a
		// node without one throws ArgumentException.
		var db = Datenbank(knoten);
		if (neu)
		{
			var bezug = knoten;
			var neuAllgemein = new Dialogseite("allgemein", "Allgemein", [
				Dialoge.Textfeld("name", "Name", null, true),
				Dialoge.Textfeld("besitzer", "Besitzer", null, false)
			]);
			var neuMitglieder = new Dialogseite("mitglieder", "Mitglieder",
				[MitgliederFeld([], gesperrt: false, null)]);
			var neuBerechtigungen = await SicherheitBerechtigungen.SeiteAsync(k, false, db, null, ct).ConfigureAwait(false);
			return new Dialogmodell(Dialogart.Neu, "Neue Datenbankrolle", bezug, [neuAllgemein, neuMitglieder, neuBerechtigungen]);
		}
		var name = knoten.Objekt?.Name is { Length: > 0 } n ? n
			: throw new ArgumentException($"Dem Knoten \"{knoten.Kennung}\" fehlt der Name der Rolle.", nameof(knoten));
		var kennung = Klammer(db);
		// Uses three-part names into the target database and also matches type 'A', so that
		// application roles are recognised and refused below.
		var rows = await Skripte.LiesAsync(k.Verbindung, db,
			"SELECT p.name, p.is_fixed_role, p.type, "
			+ "(SELECT o.name FROM " + kennung + ".sys.database_principals AS o WHERE o.principal_id = p.owning_principal_id) "
			+ "FROM " + kennung + ".sys.database_principals AS p WHERE p.type IN ('R', 'A') AND p.name = " + Literal(name), ct, Skripte.MaxText).ConfigureAwait(false);
		if (rows.Count == 0) throw new InvalidOperationException($"Die Rolle \"{Dialoge.Kuerze(name)}\" gibt es in der Datenbank \"{Dialoge.Kuerze(db)}\" nicht.");
		// The type cell is trimmed before comparison; an application role raises
		// NotSupportedException instead of opening a dialog.
		if (Skripte.Text(Dialoge.Zelle(rows[0], 2), 8)?.Trim() == "A")
			throw new NotSupportedException("Die Rolle \"" + Dialoge.Kuerze(name) + "\" ist eine Anwendungsrolle; für Anwendungsrollen gibt es noch keinen Dialog.");
		var fest = Skripte.Ja(Dialoge.Zelle(rows[0], 1)) || string.Equals(name, "public", StringComparison.OrdinalIgnoreCase);
		// The owner is in the fourth column here, because the third holds the principal type.
		var besitzer = Skripte.Text(Dialoge.Zelle(rows[0], 3), 512);
		var mitgliederRows = await Skripte.LiesAsync(k.Verbindung, db,
			"SELECT m.name FROM " + kennung + ".sys.database_role_members AS rm "
			+ "JOIN " + kennung + ".sys.database_principals AS r ON r.principal_id = rm.role_principal_id "
			+ "JOIN " + kennung + ".sys.database_principals AS m ON m.principal_id = rm.member_principal_id "
			+ "WHERE r.name = " + Literal(name) + " ORDER BY m.name", ct, Skripte.MaxText).ConfigureAwait(false);
		var mitglieder = new List<string>();
		foreach (var zeile in mitgliederRows)
			if (Skripte.Text(Dialoge.Zelle(zeile, 0), 512) is { Length: > 0 } mitglied) mitglieder.Add(mitglied);
		Dialogfeld besitzerfeld = fest
			? new Dialogfeld("besitzer", "Besitzer", Feldart.Text, besitzer, besitzer, null, null, null,
				false, true, "Eine feste Datenbankrolle hat einen festen Besitzer", null, null)
			: Dialoge.Textfeld("besitzer", "Besitzer", besitzer, false);
		var istPublic = string.Equals(name, "public", StringComparison.OrdinalIgnoreCase);
		var allgemein = new Dialogseite("allgemein", "Allgemein",
			[Dialoge.Lesen("name", "Name", name), besitzerfeld]);
		var rollenliste = new Dialogseite("mitglieder", "Mitglieder",
			[MitgliederFeld(mitglieder, gesperrt: istPublic, grund: istPublic ? "public hat alle Benutzer als Mitglieder" : null)]);
		var berechtigungen = await SicherheitBerechtigungen.SeiteAsync(k, false, db, name, ct).ConfigureAwait(false);
		return new Dialogmodell(Dialogart.Eigenschaften, "Datenbankrolleneigenschaften – " + name, knoten,
			[allgemein, rollenliste, berechtigungen]);
	}

	private static ValueTask<Aenderungsskript> RolleAnwendenAsync(Sitzungskontext k, Dialogmodell m,
		Knoten bezug, bool neu, CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();
		var felder = Dialoge.Pruefe(m, RolleSpezifikation(neu));
		var db = Datenbank(bezug);
		var name = Namensfeld(felder, bezug, neu);
		var sb = new Skriptbau();
		var ziel = Klammer(name);
		var besitzer = felder.Hole("allgemein", "besitzer");
		var mitgliederFeld = felder.Hole("mitglieder", "mitglieder");
		if (neu)
		{
			// A new role always selects its database before CREATE ROLE is added.
			sb.InDatenbank(db);
			var nachher = NameOderNull("besitzer", besitzer);
			sb.Anweisung("CREATE ROLE " + ziel + (nachher is null ? "" : " AUTHORIZATION " + Klammer(nachher)), Skriptphase.Anlegen);
			if (mitgliederFeld is not null)
				foreach (var mitglied in Namensliste(mitgliederFeld, ursprung: false))
					sb.Anweisung("ALTER ROLE " + ziel + " ADD MEMBER " + Klammer(mitglied), Skriptphase.Erweiternd);
		}
		else
		{
			// An unchanged owner field yields null, so no ALTER AUTHORIZATION is emitted.
			var inhaber = besitzer is not null && besitzer.Geaendert
				? PruefeName("besitzer", besitzer.Wert)
				: null;
			// A missing member field behaves like an unchanged one, giving two empty lists.
			var (hinzu, entfernt) = mitgliederFeld is null ? ([], []) : Unterschied(mitgliederFeld);
			// The database is selected only when a role statement follows. If only permissions
			// change, the target has to be set elsewhere, because any Anweisung without a target
			// throws in Ziel.
			if (inhaber is not null || hinzu.Count > 0 || entfernt.Count > 0) sb.InDatenbank(db);
			if (inhaber is not null)
				sb.Anweisung("ALTER AUTHORIZATION ON ROLE::" + ziel + " TO " + Klammer(inhaber), Skriptphase.Erweiternd);
			foreach (var mitglied in entfernt)
				sb.Anweisung("ALTER ROLE " + ziel + " DROP MEMBER " + Klammer(mitglied), Skriptphase.Einschraenkend);
			foreach (var mitglied in hinzu)
				sb.Anweisung("ALTER ROLE " + ziel + " ADD MEMBER " + Klammer(mitglied), Skriptphase.Erweiternd);
		}
		// Permission statements for the role in its database are appended after the role
		// statements.
		SicherheitBerechtigungen.Anweisungen(k, felder, false, db, name, sb);
		return ValueTask.FromResult(sb.Ergebnis());
	}

	/// <summary>Der Spaltenkopf des Mitgliedergitters.</summary>
	private static readonly string[] MitgliedKopf = ["Mitglied"];

	/// <summary>
	/// Ein Änderungsskript aus Schritten, jeder in seiner Datenbank. Geheimnisse werden nur im echt einzuspielenden
	/// Text eingesetzt, die Anzeige behält einen festen Platzhalter.
	/// </summary>
	internal sealed class Skriptbau
	{
		/// <summary>
		/// Steps are kept in insertion order; Ergebnis keeps that order within each phase.
		/// </summary>
		private readonly List<Schritt> _schritte = new();
		/// <summary>
		/// Remains null until AufServerebene or InDatenbank runs; each step captures the value
		/// current when it is added.
		/// </summary>
		private string? _datenbank;
		/// <summary>
		/// Set once any Geheim call occurs, and from then on Ergebnis also returns the executable
		/// text.
		/// </summary>
		private bool _geheimnis;

		/// <summary>Ein Schritt in der zuletzt gewählten Datenbank.</summary>
		internal void Anweisung(string text, Skriptphase phase)
			=> _schritte.Add(new(phase, Ziel(), text, text));

		/// <summary>
		/// Eine Anweisung mit einem geheim gegebenen Wert: angezeigt wird <see cref="Platzhalter"/>, eingespielt das
		/// eingetragene Wort als Literal.
		/// </summary>
		internal void Geheim(string vorher, string kennwort, string nachher, Skriptphase phase)
		{
			// The target is resolved before the flag is set, so a missing target throws without
			// marking the script as secret.
			var ziel = Ziel();
			_geheimnis = true;
			_schritte.Add(new(phase, ziel, vorher + Platzhalter + nachher, vorher + Literal(kennwort) + nachher));
		}

		private string Ziel() => _datenbank
			?? throw new InvalidOperationException("Dem Skriptbau fehlt das Ziel der Anweisung (AufServerebene oder InDatenbank).");

		internal void InDatenbank(string datenbank) => _datenbank = datenbank;

		/// <summary>
		/// Server-level statements are scripted as running in master.
		/// </summary>
		internal void AufServerebene() => _datenbank = "master";

		/// <summary>
		/// Free-text hints that callers add while building; Ergebnis copies them and may append the
		/// database-switch hint.
		/// </summary>
		internal List<string> Hinweise { get; } = new();

		internal Aenderungsskript Ergebnis()
		{
			// Nach Phase und stabil innerhalb der Phase: was angelegt wird, steht vor den Änderungen daran.
			var anzeige = new StringBuilder();
			var echt = new StringBuilder();
			// The current database starts as null, so the first rendered step always emits a USE.
			// Later USEs appear only when the database changes between consecutive steps, compared
			// case-insensitively.
			string? aktuelle = null;
			var wechsel = false;
			// Phases are rendered in a fixed order. For example, steps added as [ADD MEMBER in db
			// X (Erweiternd), CREATE ROLE in X (Anlegen)] render as USE [X], CREATE, ADD MEMBER.
			foreach (var phase in new[] { Skriptphase.Anlegen, Skriptphase.Einschraenkend, Skriptphase.Erweiternd })
				foreach (var s in _schritte)
				{
					if (s.Phase != phase) continue;
					if (!string.Equals(s.Datenbank, aktuelle, StringComparison.OrdinalIgnoreCase))
					{
						Haenge(anzeige, echt, "USE " + Klammer(s.Datenbank));
						aktuelle = s.Datenbank;
						wechsel = true;
					}
					// Each statement is followed by its own GO line in both texts, with CRLF line
					// ends.
					anzeige.Append(s.Anzeige).Append("\r\n").Append("GO\r\n");
					echt.Append(s.Echt).Append("\r\n").Append("GO\r\n");
				}
			// A non-empty script always contains a USE, so the database-switch hint is added
			// whenever any step exists.
			var hinweise = wechsel ? [.. Hinweise, HinweisDatenbankwechsel] : (IReadOnlyList<string>)Hinweise;
			// The executable text is returned only when a secret was used; otherwise the display
			// text is the whole script.
			return new Aenderungsskript(anzeige.ToString(), hinweise, _geheimnis ? echt.ToString() : null);
		}

		/// <summary>
		/// USE lines hold no secrets, so they are written identically into both texts.
		/// </summary>
		private static void Haenge(StringBuilder anzeige, StringBuilder echt, string text)
		{
			anzeige.Append(text).Append("\r\n").Append("GO\r\n");
			echt.Append(text).Append("\r\n").Append("GO\r\n");
		}

		/// <summary>
		/// Anzeige and Echt differ only for steps added through Geheim.
		/// </summary>
		private readonly record struct Schritt(Skriptphase Phase, string Datenbank, string Anzeige, string Echt);
	}
}
