using System.Globalization;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>Erzeugt, prüft und wendet die Dialogmodelle des Plugins an.</summary>
internal static class Dialoge
{
  /// <summary>Höchstlänge der von MySQL angenommenen Namen (Datenbank, Tabelle, Benutzer, Partition).</summary>
  internal const int MaxName = 64;
  /// <summary>Höchstzahl der Zeilen eines Rasters.</summary>
  internal const int MaxZeilen = 10_000;
  /// <summary>Grund, weshalb MySQL/MariaDB keine Dialoge für Datenbank-Benutzer kennen.</summary>
  internal const string GrundDatenbankbenutzer = "MySQL und MariaDB kennen keine Benutzer je Datenbank: die Rechte auf eine Datenbank stehen direkt am Benutzer 'name'@'rechner' bzw. an der Rolle (Seite „Sicherungsfähige Elemente“).";

  /// <summary>Erzeugt das Dialogmodell: Servereigenschaften, Datenbankeigenschaften, Tabelle/Sicht, Aktivität, Sicherheit.</summary>
  internal static async ValueTask<Dialogmodell> ErzeugeAsync(Sitzungskontext kontext, Knoten knoten, Dialogart art, CancellationToken ct)
  {
    ArgumentNullException.ThrowIfNull(kontext);
    ArgumentNullException.ThrowIfNull(knoten);
    ct.ThrowIfCancellationRequested();
    // Security dialogs are dispatched before Verweigere, so the nodes that Sicherheit claims never
    // hit the blanket refusal of the security range.
    if (Sicherheit.Gehoert(knoten.Art, art)) return await Sicherheit.ErzeugeAsync(kontext, knoten, art, ct).ConfigureAwait(false);
    if (art == Dialogart.Entwerfen || art == Dialogart.Neu) return await Designer.ErzeugeAsync(kontext, knoten, art, ct).ConfigureAwait(false);
    if (art == Dialogart.Aktivitaet) return await Aktivitaet.ErzeugeAsync(kontext, knoten, ct).ConfigureAwait(false);
    // Throws for every dialog kind except Eigenschaften, so the switch below only sees properties
    // dialogs.
    Verweigere(kontext, knoten, art);
    return knoten.Art switch
    {
      Knotenart.Server => await DialogeServer.ServerAsync(kontext, knoten, ct).ConfigureAwait(false),
      Knotenart.Datenbank => await DialogeDatenbank.DatenbankAsync(kontext, knoten, ct).ConfigureAwait(false),
      Knotenart.Tabelle or Knotenart.Sicht => await DialogeDatenbank.ObjektAsync(kontext, knoten, ct).ConfigureAwait(false),
      _ => throw new NotSupportedException($"Für {knoten.Art} gibt es bei MySQL und MariaDB keinen Eigenschaftsdialog.")
    };
  }

  /// <summary>Wendet einen bestätigten Dialog an – als Skript, das der Kern in der Sitzung ausführt.</summary>
  internal static async ValueTask<Aenderungsskript> AnwendenAsync(Sitzungskontext kontext, Dialogmodell geaendert, bool standPruefen, CancellationToken ct)
  {
    ArgumentNullException.ThrowIfNull(kontext);
    ArgumentNullException.ThrowIfNull(geaendert);
    ct.ThrowIfCancellationRequested();
    // The node decides the dispatch, so a model without its reference cannot be applied.
    Knoten knoten = geaendert.Bezug ?? throw new ArgumentException("Dem Dialogmodell fehlt der Bezug (Knoten).", nameof(geaendert));
    if (Sicherheit.Gehoert(knoten.Art, geaendert.Art)) return await Sicherheit.AnwendenAsync(kontext, geaendert, standPruefen, ct).ConfigureAwait(false);
    if (geaendert.Art == Dialogart.Entwerfen || geaendert.Art == Dialogart.Neu) return await Designer.AnwendenAsync(kontext, geaendert, standPruefen, ct).ConfigureAwait(false);
    // The activity dialog is applied without database access, hence no await.
    if (geaendert.Art == Dialogart.Aktivitaet) return Aktivitaet.Anwenden(geaendert);
    Verweigere(kontext, knoten, geaendert.Art);
    return knoten.Art switch
    {
      Knotenart.Server => DialogeServer.Anwenden(geaendert, kontext.Faehigkeiten.Server.IstMariaDb),
      Knotenart.Datenbank => await DialogeDatenbank.DatenbankAnwendenAsync(kontext, geaendert, standPruefen, ct).ConfigureAwait(false),
      Knotenart.Tabelle or Knotenart.Sicht => DialogeDatenbank.ObjektAnwenden(geaendert),
      _ => throw new NotSupportedException($"Für {knoten.Art} gibt es bei MySQL und MariaDB keinen Eigenschaftsdialog.")
    };
  }

  /// <summary>Verweigert einen Dialog, den der Server nicht kann.</summary>
  private static void Verweigere(Sitzungskontext kontext, Knoten knoten, Dialogart art)
  {
    // Only a properties dialog on a node outside the security range passes. Every other
    // combination that reaches this point throws, so the switches after the calls only ever build
    // or apply properties dialogs. The range test relies on the declaration order of Knotenart
    // from Sicherheitsordner to Rolle.
    if (art == Dialogart.Eigenschaften &&
        knoten.Art is not (>= Knotenart.Sicherheitsordner and <= Knotenart.Rolle)) return;
    if (knoten.Art is >= Knotenart.Sicherheitsordner and <= Knotenart.Rolle)
      throw new NotSupportedException(GrundDatenbankbenutzer);
    Faehigkeit konto = art switch
    {
      Dialogart.Neu => Faehigkeit.Datenbanken,
      Dialogart.Loeschen => Faehigkeit.Keine,
      _ => 0
    };
    // A value of 0 means the dialog kind has no capability. A capability's reason is used only
    // when it is present and not blank; otherwise the generic message applies.
    throw new NotSupportedException(konto != 0 && kontext.Faehigkeiten.Gruende.TryGetValue(konto, out string? grund) && !string.IsNullOrWhiteSpace(grund)
      ? grund
      : $"Den Dialog {art} gibt es im MySQL-Plugin (noch) nicht.");
  }

  /// <summary>Ein Skript ohne Anweisungen.</summary>
  internal static Aenderungsskript Leer => new(string.Empty, Array.Empty<string>());

  /// <summary>Prüft ein geliefertes Dialogmodell gegen die Spezifikation des Plugins: jedes Feld muss dort stehen, mit seiner Art.</summary>
  internal static Felder Pruefe(Dialogmodell modell, Spezifikation spez)
  {
    Felder felder = new();
    // A missing page or field list is rejected instead of being read as empty.
    foreach (Dialogseite seite in modell.Seiten ?? throw new ArgumentException("Dem Dialogmodell fehlen die Seiten.", nameof(modell)))
    {
      foreach (Dialogfeld feld in seite.Felder ?? throw new ArgumentException($"Der Seite \"{Zeige(seite.Kennung)}\" fehlen die Felder.", nameof(modell)))
      {
        // A field the specification does not know means the model did not come from this plugin.
        Feldart erwartet = spez.Art(seite.Kennung, feld.Kennung) ?? throw new ArgumentException($"Das Feld \"{Zeige(feld.Kennung)}\" auf der Seite \"{Zeige(seite.Kennung)}\" kennt das Plugin nicht: das Dialogmodell stammt nicht von ihm.", feld.Kennung);
        if (feld.Art != erwartet) throw Feldfehler(feld.Kennung, $"hat die Art {feld.Art}, erwartet wird {erwartet}.");
        // Fixed or locked fields must come back unchanged. A grid is compared by its text form,
        // other fields by their change flag.
        if ((feld.Art == Feldart.Nurlesen || feld.Gesperrt) && (feld.Art == Feldart.Raster ? RasterGeaendert(feld) : feld.Geaendert))
          throw Feldfehler(feld.Kennung, feld.Grund is { Length: > 0 } ? "ist gesperrt und lässt sich nicht ändern: " + feld.Grund : "ist nur lesbar und lässt sich nicht ändern.");
        felder.Hinzu(seite.Kennung, feld);
      }
    }
    return felder;
  }

  /// <summary>Meldet einen Fehler zu einem Feld – so lautet er überall gleich.</summary>
  internal static ArgumentException Feldfehler(string kennung, string text) => new("Das Feld \"" + Zeige(Kuerze(kennung)) + "\" " + text, kennung);

  /// <summary>Kürzt langen Text auf <see cref="MaxName"/> Zeichen.</summary>
  internal static string Kuerze(string text) => text.Length <= MaxName ? text : text[..MaxName] + '…';

  /// <summary>Fremder Text in einer Fehlermeldung entschärft und auf 64 Zeichen gekürzt.</summary>
  internal static string Zeige(string? text) => MyText.Entschaerfe(Kuerze(text ?? string.Empty));

  /// <summary>Stellt sicher, dass ein Feld der Seite dem Bezug noch entspricht – sonst ging etwas am Modell verloren.</summary>
  internal static void Gleich(Felder felder, string seite, string feld, string erwartet)
  {
    Dialogfeld gefunden = felder.Hole(seite, feld) ?? throw Feldfehler(feld, $"fehlt auf der Seite \"{seite}\": das Dialogmodell stammt nicht vom Plugin.");
    // Ordinal comparison: a difference in case alone counts as a mismatch.
    if (!string.Equals(gefunden.Wert, erwartet, StringComparison.Ordinal))
      throw Feldfehler(feld, $"nennt \"{Zeige(gefunden.Wert)}\", der Bezug des Dialogs aber \"{Zeige(erwartet)}\".");
  }

  /// <summary>
  /// Value and original are equal, so a read-only field counts as unchanged unless the client
  /// alters it.
  /// </summary>
  internal static Dialogfeld Lesen(string kennung, string beschriftung, string wert)
    => new(kennung, beschriftung, Feldart.Nurlesen, wert, wert);

  /// <summary>Ein gesperrtes Feld; ein anderes lässt sich an derselben Stelle nicht wählen.</summary>
  internal static Dialogfeld Gesperrt(string kennung, string beschriftung, string wert, string? grund)
    => new(kennung, beschriftung, Feldart.Nurlesen, wert, wert, Maximum: null, Minimum: null,
           Pflicht: false, Gesperrt: true, Grund: grund, Rasterspalten: null, Rasterzeilen: null);

  /// <summary>
  /// Encodes the flag as "1"/"0", the only values Wahrheit accepts.
  /// </summary>
  internal static Dialogfeld Schalter(string kennung, string beschriftung, bool wert)
    => new(kennung, beschriftung, Feldart.Wahrheit, wert ? "1" : "0", wert ? "1" : "0");

  internal static Dialogfeld Textfeld(string kennung, string beschriftung, string wert, bool pflicht = false)
    => new(kennung, beschriftung, Feldart.Text, wert, wert, Pflicht: pflicht);

  /// <summary>Ein Raster mit den Spaltenköpfen <paramref name="koepfe"/>.</summary>
  internal static Dialogfeld Raster(string kennung, string beschriftung, string[] koepfe, List<IReadOnlyList<string>> zeilen, bool gesperrt = false, string? grund = null)
  {
    // Value and original share the same text, so RasterGeaendert is false until rows are edited.
    string text = Dialogfeld.RasterText(zeilen);
    return new Dialogfeld(kennung, beschriftung, Feldart.Raster, text, text, Maximum: null, Minimum: null,
                          Pflicht: false, Gesperrt: gesperrt, Grund: grund, Rasterspalten: koepfe, Rasterzeilen: zeilen);
  }

  /// <summary>
  /// Only exactly "1" or "0"; "true" or " 1" are rejected.
  /// </summary>
  internal static bool Wahrheit(Dialogfeld feld) => feld.Wert switch
  {
    "1" => true,
    "0" => false,
    _ => throw Feldfehler(feld.Kennung, "erlaubt nur 1 oder 0.")
  };

  /// <summary>Liest den Wert als ganze Zahl – Vorzeichen zugelassen, mehr nicht.</summary>
  internal static long Ganzzahl(Dialogfeld feld, long min, long max)
  {
    string text = feld.Wert;
    // The length cap of 20 still admits "-9223372036854775808", the longest long. Only a leading
    // sign is allowed, so "+5" gives 5, while " 5" and "1,000" are rejected.
    if (string.IsNullOrEmpty(text) || text.Length > 20
        || !long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long zahl)
        || zahl < min || zahl > max)
      throw Feldfehler(feld.Kennung, $"erlaubt nur eine ganze Zahl von {min.ToString(CultureInfo.InvariantCulture)} bis {max.ToString(CultureInfo.InvariantCulture)}.");
    return zahl;
  }

  /// <summary>Prüft einen Namen: 1 bis <paramref name="max"/> Zeichen, keine Steuerzeichen, kein Leerzeichen am Ende.</summary>
  internal static string Name(string kennung, string name, int max = MaxName)
  {
    if (string.IsNullOrEmpty(name)) throw Feldfehler(kennung, "braucht einen Namen.");
    if (name.Length > max) throw Feldfehler(kennung, "darf höchstens " + max.ToString(CultureInfo.InvariantCulture) + " Zeichen lang sein.");
    // U+2028 and U+2029 are not control characters, so line breaks of that kind are listed
    // separately.
    foreach (char zeichen in name)
      if (char.IsControl(zeichen) || zeichen is '\u0085' or '\u2028' or '\u2029') throw Feldfehler(kennung, "darf keine Steuerzeichen (auch keinen Zeilenumbruch) enthalten.");
    // MySQL does not accept names that end with a space.
    if (name[^1] == ' ') throw Feldfehler(kennung, "darf nicht mit einem Leerzeichen enden.");
    return name;
  }

  /// <summary>Holt die Zeilen eines Rasters – die geänderten oder, mit <paramref name="ursprung"/>, die ursprünglichen – mit genau <paramref name="spalten"/> Zellen je Zeile.</summary>
  internal static List<string[]> Zeilen(Dialogfeld feld, int spalten, bool ursprung = false)
  {
    // The original grid is always parsed from Ursprung. The edited grid prefers Rasterzeilen and
    // falls back to parsing Wert.
    IReadOnlyList<IReadOnlyList<string>> zeilen = ursprung ? Dialogfeld.RasterAusText(feld.Ursprung) : feld.Rasterzeilen ?? Dialogfeld.RasterAusText(feld.Wert);
    // The limit is checked before blank rows are skipped, so blank rows count towards it.
    if (zeilen.Count > MaxZeilen) throw Feldfehler(feld.Kennung, "darf höchstens " + MaxZeilen.ToString(CultureInfo.InvariantCulture) + " Zeilen enthalten.");
    List<string[]> ergebnis = new(zeilen.Count);
    foreach (IReadOnlyList<string> zeile in zeilen)
    {
      // Only skipped when more than one column is expected; with one column an empty cell is a
      // valid row.
      if (zeile.Count == 1 && zeile[0] == string.Empty && spalten > 1) continue; // eine Leerzeile des Textformats
      if (zeile.Count != spalten) throw Feldfehler(feld.Kennung, "braucht in jeder Zeile " + spalten.ToString(CultureInfo.InvariantCulture) + " Zellen.");
      string[] zellen = new string[spalten];
      for (int index = 0; index < spalten; index++) zellen[index] = zeile[index];
      ergebnis.Add(zellen);
    }
    return ergebnis;
  }

  /// <summary>Ob das geänderte Raster anders ist als das ursprüngliche.</summary>
  internal static bool RasterGeaendert(Dialogfeld feld)
    => !string.Equals(feld.Rasterzeilen is { } zeilen ? Dialogfeld.RasterText(zeilen) : feld.Wert ?? string.Empty,
                      feld.Ursprung ?? string.Empty, StringComparison.Ordinal);

  /// <summary>Stellt sicher, dass sich die änderbaren Felder seit dem Öffnen des Dialogs nicht geändert haben.</summary>
  internal static void PruefeStand(Dialogmodell alt, Dialogmodell frisch, string was)
  {
    foreach (Dialogseite seite in alt.Seiten)
    {
      Dialogseite? neueSeite = null;
      foreach (Dialogseite kandidat in frisch.Seiten)
        if (kandidat.Kennung == seite.Kennung) neueSeite = kandidat;
      foreach (Dialogfeld feld in seite.Felder)
      {
        // Only editable fields are compared; passwords, fixed and locked fields are ignored.
        if (feld.Art is Feldart.Kennwort or Feldart.Nurlesen || feld.Gesperrt) continue;
        Dialogfeld? neuesFeld = null;
        foreach (Dialogfeld kandidat in neueSeite?.Felder ?? Array.Empty<Dialogfeld>())
          if (kandidat.Kennung == feld.Kennung) neuesFeld = kandidat;
        // A field missing from the fresh model counts as unchanged only if its original value was
        // null, "0" or empty.
        if (neuesFeld is null && feld.Ursprung is null or "0" or "") continue;
        // Compares the values at opening time, not the edited values.
        if (neuesFeld is not null && string.Equals(feld.Ursprung ?? string.Empty, neuesFeld.Ursprung ?? string.Empty, StringComparison.Ordinal)) continue;
        throw new InvalidOperationException($"{was} hat sich seit dem Öffnen geändert (Feld \"{Zeige(feld.Kennung)}\" auf der Seite \"{Zeige(seite.Kennung)}\"); bitte den Dialog neu öffnen.");
      }
    }
  }

  /// <summary>Der Wert einer Zelle, oder <c>null</c> außerhalb des Rasters – von außen kann jedes Raster kommen.</summary>
  internal static string? Zelle(string[] zeile, int index) => index < 0 || index >= zeile.Length ? null : zeile[index];

  /// <summary>Holt einen Zahlenwert aus dem Text – <c>null</c>, wenn er fehlt oder keine Zahl ist.</summary>
  internal static long? Zahl(string? text) => long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long wert) ? wert : null;

  /// <summary>Zeigt eine Bytezahl in Megabyte.</summary>
  internal static string? Megabyte(long? bytes) => bytes is not { } b ? null
    : ((decimal)b / (1024 * 1024)).ToString("0.###", CultureInfo.InvariantCulture) + " MB";

  /// <summary>Ordnet jedem Feld eines Dialogs seine Art zu.</summary>
  internal sealed class Spezifikation
  {
    private readonly Dictionary<string, Dictionary<string, Feldart>> _seiten = new(StringComparer.Ordinal);
    private readonly List<(string Seite, string Vorsatz, Feldart Art)> _vorsaetze = [];

    /// <summary>Nimmt eine Seite mit ihren Feldern mit; ein nicht zugeordnetes Feld ist so fehlerhaft wie eines in falscher Art.</summary>
    internal Spezifikation Seite(string kennung, params (string Feld, Feldart Art)[] felder)
    {
      Dictionary<string, Feldart> seite = new(StringComparer.Ordinal);
      foreach ((string feld, Feldart art) in felder) seite[feld] = art;
      // Declaring a page again replaces its earlier field list.
      _seiten[kennung] = seite;
      return this;
    }

    /// <summary>Nimmt alle Felder einer Seite mit, deren Schlüssel mit <paramref name="vorsatz"/> beginnen.</summary>
    internal Spezifikation Dynamisch(string seite, string vorsatz, Feldart art)
    {
      _vorsaetze.Add((seite, vorsatz, art));
      return this;
    }

    /// <summary>Die erwartete Art eines Feldes, oder <c>null</c>, wenn das Feld nicht zugeordnet ist.</summary>
    internal Feldart? Art(string seite, string feld)
    {
      if (_seiten.TryGetValue(seite, out Dictionary<string, Feldart>? felder) && felder.TryGetValue(feld, out Feldart gesuchtes)) return gesuchtes;
      foreach ((string s, string vorsatz, Feldart a) in _vorsaetze)
        if (string.Equals(s, seite, StringComparison.Ordinal) && feld.Length > vorsatz.Length && feld.StartsWith(vorsatz, StringComparison.Ordinal)) return a;
      return null;
    }
  }

  /// <summary>Sammelt die geprüften Felder und hält sie zum Abruf bereit.</summary>
  internal sealed class Felder
  {
    private readonly Dictionary<(string Seite, string Feld), Dialogfeld> _felder = [];
    private readonly List<(string Seite, Dialogfeld Feld)> _reihenfolge = [];

    internal void Hinzu(string seite, Dialogfeld feld)
    {
      // Keys are unique per page; the same field key may appear on different pages.
      if (!_felder.TryAdd((seite, feld.Kennung), feld)) throw Feldfehler(feld.Kennung, "kommt auf der Seite \"" + seite + "\" mehrfach vor.");
      _reihenfolge.Add((seite, feld));
    }

    /// <summary>
    /// Returns fields in the order they were added, by a linear scan.
    /// </summary>
    internal List<Dialogfeld> Seite(string seite)
    {
      List<Dialogfeld> ergebnis = [];
      foreach ((string s, Dialogfeld f) in _reihenfolge)
        if (string.Equals(s, seite, StringComparison.Ordinal)) ergebnis.Add(f);
      return ergebnis;
    }

    internal Dialogfeld? Hole(string seite, string feld) => _felder.GetValueOrDefault((seite, feld));
  }
}
