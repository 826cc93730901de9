using System.Text;
using System.Data.Common;
using System.Globalization;

using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
///   Gemeinsamer Baukasten der T-SQL-Skripte: Auswahl der Skriptart, Rahmen, Platzhalter, das Lesen der Katalogdaten
///   und die Schreibweise der Datentypen.
/// </summary>
internal static class Skripte
{
  internal const string Umbruch = "\r\n";
  internal const string Go = "GO\r\n";
  internal const int MaxZeilen = 100000;
  /// <summary>
  /// Upper limit in characters for one text value read from the catalog.
  /// </summary>
  internal const int MaxText = 33554432;
  /// <summary>
  /// Invariant culture with a 12-hour clock and AM/PM, as in the header written by SSMS.
  /// </summary>
  internal const string Datumsformat = "M/d/yyyy h:mm:ss tt";
  /// <summary>
  /// Left in the script for the user to fill in, in place of a real password.
  /// </summary>
  internal const string KennwortPlatzhalter = "<Kennwort, sysname,>";

  internal static bool Unterstuetzt(Knotenart art, Skriptart skript, bool skalar = false)
  {
    // Create, drop and drop-and-create exist for every kind listed below.
    var rechner = skript is Skriptart.Erstellen or Skriptart.Loeschen or Skriptart.LoeschenUndErstellen;
    // A function gets Ausfuehren when scalar and Auswaehlen when table-valued, never both.
    return art switch
    {
      Knotenart.Tabelle => rechner
        || (skript is Skriptart.Auswaehlen or Skriptart.Einfuegen or Skriptart.Aktualisieren or Skriptart.Entfernen),
      Knotenart.Sicht => rechner || skript is Skriptart.Aendern or Skriptart.Auswaehlen,
      Knotenart.Prozedur => rechner || skript is Skriptart.Aendern or Skriptart.Ausfuehren,
      Knotenart.Funktion => rechner || skript == Skriptart.Aendern
        || skript == (skalar ? Skriptart.Ausfuehren : Skriptart.Auswaehlen),
      Knotenart.Trigger => rechner || skript == Skriptart.Aendern,
      Knotenart.Datenbank or Knotenart.Schema or Knotenart.Index or Knotenart.Synonym or Knotenart.Sequenz
        or Knotenart.Typ or Knotenart.Anmeldung or Knotenart.Verbindungsserver or Knotenart.Benutzer
        or Knotenart.Rolle => rechner,
      _ => false,
    };
  }

  /// <summary>Schreibt das Skript des gewünschten Knotens.</summary>
  internal static async ValueTask<string> ErzeugeAsync(Sitzungskontext kontext, Knoten objekt, Skriptart art,
    TimeProvider zeit, CancellationToken ct)
  {
    ArgumentNullException.ThrowIfNull(kontext);
    ArgumentNullException.ThrowIfNull(objekt);
    ArgumentNullException.ThrowIfNull(zeit);
    // Eine Skalarfunktion (FN, FS) wird ausgeführt, eine Tabellenwertfunktion abgefragt.
    var skalar = objekt.Merkmale is not null && objekt.Merkmale.TryGetValue("objekttyp", out var typ)
      && typ.Trim() is "FN" or "FS";
    if (!Unterstuetzt(objekt.Art, art, skalar))
    {
      throw new NotSupportedException($"Für {objekt.Art} gibt es kein Skript der Art {art}.");
    }
    var ziel = Ziel.Von(objekt);
    var b = new StringBuilder(1024);
    // The USE comes first so every following statement runs in the database chosen for this kind.
    Wechsel(b, WechselZiel(objekt.Art, ziel));
    var erstellen = art is Skriptart.Erstellen or Skriptart.LoeschenUndErstellen;
    bool loeschen = art is Skriptart.Loeschen or Skriptart.LoeschenUndErstellen;
    // The drop is written before the create, so drop-and-create removes the object and then builds
    // it again.
    if (loeschen)
    { await LoeschenAsync(b, kontext, objekt.Art, ziel, zeit, ct).ConfigureAwait(false); }
    if (erstellen)
    { await ErstellenAsync(b, kontext, objekt.Art, ziel, zeit, ct).ConfigureAwait(false); }
    switch (art)
    {
      case Skriptart.Aendern:
        await SkripteModule.AendernAsync(b, kontext, objekt.Art, ziel, zeit, ct).ConfigureAwait(false); break;
      case Skriptart.Einfuegen:
      case Skriptart.Aktualisieren:
      case Skriptart.Entfernen:
        if (objekt.Art is Knotenart.Tabelle or Knotenart.Sicht)
        { await SkripteTabelle.VorlageAsync(b, kontext, objekt.Art, ziel, art, zeit, ct).ConfigureAwait(false); }
        break;
      case Skriptart.Auswaehlen:
      case Skriptart.Ausfuehren:
        if (objekt.Art is Knotenart.Tabelle or Knotenart.Sicht)
        { await SkripteTabelle.VorlageAsync(b, kontext, objekt.Art, ziel, art, zeit, ct).ConfigureAwait(false); }
        else
        { await SkripteModule.VorlageAsync(b, kontext, objekt.Art, ziel, art, zeit, ct).ConfigureAwait(false); }
        break;
    }
    return b.ToString();
  }

  /// <summary>
  ///   Macht vom Server herrührenden Text zu einem Teil eines Platzhalters: Sonderzeichen werden entschärft, Apostroph,
  ///   spitze Klammern, die schließende eckige Klammer und, wenn nicht erlaubt, das Komma werden zum Unterstrich.
  /// </summary>
  internal static string PlatzhalterText(string text, bool kommaErlauben = false)
  {
    // Defusing first turns control characters into '?' before the placeholder characters are
    // replaced.
    var s = new StringBuilder(Entschaerfe(text));
    for (var i = 0; i < s.Length; i++)
    {
      // These characters could end the placeholder, split it at a comma, or end a bracketed name
      // or a string literal. A type such as decimal(18, 2) needs its comma, hence kommaErlauben.
      if (s[i] is '\'' or '<' or '>' or ']' || (s[i] == ',' && !kommaErlauben)) { s[i] = '_'; }
    }
    return s.ToString();
  }

  /// <summary>Ein vom Programm einzutragender Wert <tt>&lt;Name, Typ,&gt;</tt> als Platzhalter-Block.</summary>
  internal static string Platzhalter(string name, string typ)
  { return "<" + PlatzhalterText(name) + ", " + PlatzhalterText(typ, true) + ",>"; }

  /// <summary>
  ///   Ob ein Text nur aus Buchstaben, Ziffern und dem Unterstrich besteht. Bezeichner wie Typ- und
  ///   Regelnamen kommen so in das Skript und lassen sich damit nicht zum Klammerausweg machen.
  /// </summary>
  internal static bool IstWort(string text)
  {
    // Only ASCII letters count, so a name with ä or a space is refused; an empty text is no word
    // either.
    if (string.IsNullOrEmpty(text)) { return false; }
    foreach (var z in text)
    {
      if (!((z >= 'A' && z <= 'Z') || (z >= 'a' && z <= 'z') || (z >= '0' && z <= '9') || z == '_'))
      { return false; }
    }
    return true;
  }

  /// <summary>Ein fernes Namensstück kommt nur als Wort in das Skript, sonst wird der Auftrag verweigert.</summary>
  internal static string Wort(string text, string was)
  {
    // Null passes through unchanged, while an empty text is refused.
    if (text is not null && !IstWort(text))
    {
      // Only the first 60 characters go into the message, defused.
      throw new InvalidOperationException(was + " \"" + Entschaerfe(text.Length > 60 ? text[..60] : text)
        + "\" lässt sich nicht sicher in ein Skript schreiben.");
    }
    return text;
  }

  /// <summary>Ein als Zahl gemeldeter Serverwert kommt so in das Skript, sonst wird der Auftrag verweigert.</summary>
  internal static string? Zahlentext(string? text, string was)
  {
    if (text is null) { return null; }
    // One leading sign is allowed, so "-12" passes with its sign. For "+" or "" no digits remain
    // and the text is refused as empty; "+x" fails in the loop as not a number first.
    var ziffern = text.Length > 0 && text[0] is '+' or '-' ? text[1..] : text;
    foreach (var z in ziffern)
    {
      if (!char.IsAsciiDigit(z))
      {
        throw new InvalidOperationException(was + " \"" + Entschaerfe(text.Length > 60 ? text[..60] : text)
          + "\" ist keine Zahl.");
      }
    }
    if (ziffern.Length == 0)
    {
      throw new InvalidOperationException(was + " ist leer.");
    }
    return text;
  }

  /// <summary>Datenbanken, Anmeldungen und Verbindungsserver werden von <tt>master</tt> aus bearbeitet.</summary>
  private static string WechselZiel(Knotenart art, Ziel z)
    => art is Knotenart.Datenbank or Knotenart.Anmeldung or Knotenart.Verbindungsserver ? "master" : z.Db;

  /// <summary>Der <tt>USE</tt>-Befehl mit Zeilenschaltung und <tt>GO</tt>.</summary>
  internal static void Wechsel(StringBuilder b, string datenbank) => b.Append(WechselText(datenbank));

  /// <summary>Der <tt>USE</tt>-Befehl einer Datenbank als Text.</summary>
  internal static string WechselText(string datenbank) => "USE " + TsqlText.Klammer(datenbank) + Umbruch + Go;

  private static ValueTask ErstellenAsync(StringBuilder b, Sitzungskontext k, Knotenart art, Ziel z, TimeProvider zeit, CancellationToken ct)
  {
    return art switch
    {
      Knotenart.Tabelle => SkripteTabelle.ErstellenAsync(b, k, z, zeit, ct),
      Knotenart.Trigger or Knotenart.Sicht or Knotenart.Prozedur or Knotenart.Funktion
        => SkripteModule.ErstellenAsync(b, k, art, z, zeit, ct),
      _ => SkripteSonstige.ErstellenAsync(b, k, art, z, zeit, ct)
    };
  }

  private static ValueTask LoeschenAsync(StringBuilder b, Sitzungskontext k, Knotenart art, Ziel z, TimeProvider zeit, CancellationToken ct)
    => SkripteSonstige.LoeschenAsync(b, k, art, z, zeit, ct);

  /// <summary>Die Kopfzeile, die der SSMS jedem Objekt im Skript voransetzt.</summary>
  internal static void Kopf(StringBuilder b, string objektart, string name, TimeProvider zeit)
  {
    // Kind and name are defused so server text cannot close the header comment.
    b.Append("/****** Object:  ").Append(Entschaerfe(objektart)).Append(' ').Append(Entschaerfe(name))
      .Append("    Script Date: ").Append(zeit.GetLocalNow().ToString(Datumsformat, CultureInfo.InvariantCulture)).Append(" ******/").Append(Umbruch);
  }

  /// <summary>
  ///   Macht Text vom Server für einen Kommentar des Skripts unschädlich: Steuer- und Zeilentrennzeichen werden zu
  ///   einem Fragezeichen, Zeichenfolgen, die einen Kommentar öffnen oder schließen, werden aufgetrennt.
  /// </summary>
  internal static string Entschaerfe(string text)
  {
    var aufgaben = new StringBuilder(text.Length);
    // U+2028 and U+2029 are not control characters but count as line breaks, so they are replaced
    // as well and the text stays on one line.
    foreach (var z in text) { aufgaben.Append(char.IsControl(z) || z is '\u2028' or '\u2029' ? '?' : z); }
    return aufgaben.ToString().Replace("*/", "* /", StringComparison.Ordinal)
      .Replace("/*", "/ *", StringComparison.Ordinal).Replace("--", "- -", StringComparison.Ordinal);
  }

  /// <summary>Die beiden Einstellungen, die der SSMS unter dem Kopf jedes Skripts setzt.</summary>
  internal static void Einstellungen(StringBuilder b, bool ansiNulls, bool quotedIdentifier)
  {
    b.Append("SET ANSI_NULLS ").Append(ansiNulls ? "ON" : "OFF").Append(Umbruch).Append(Go);
    b.Append("SET QUOTED_IDENTIFIER ").Append(quotedIdentifier ? "ON" : "OFF").Append(Umbruch).Append(Go);
  }

  // === Daten der Karte nehmen ===

  /// <summary>Die Zeilen einer Abfrage, die der Server in der Datenbank auswertet.</summary>
  internal static async ValueTask<List<object?[]>> LiesAsync(DbConnection verbindung, string datenbank, string innen,
    CancellationToken ct, int maxText = MaxText)
    => await Lesewiederholung.MitAsync(() => LiesEinmalAsync(verbindung, datenbank, innen, maxText, ct), ct).ConfigureAwait(false);

  private static async ValueTask<List<object?[]>> LiesEinmalAsync(DbConnection verbindung, string datenbank, string innen,
    int maxText, CancellationToken ct)
  {
    // Every attempt of the repeated read runs this method anew, with its own command and reader.
    await using var befehl = verbindung.CreateCommand();
    befehl.CommandText = BaumKataloge.Verpacke(innen);
    var parameter = befehl.CreateParameter();
    parameter.ParameterName = "@db";
    parameter.Value = datenbank;
    // The database name goes in as the parameter @db, never into the command text.
    befehl.Parameters.Add(parameter);
    await using var leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
    if (leser.FieldCount == 0)
    {
      // Eine nicht erreichbare Datenbank liefert kein Ergebnis mit Spalten.
      throw new InvalidOperationException("Die Datenbank \"" + datenbank + "\" ist nicht zugänglich (nicht ONLINE oder kein Zugriff).");
    }
    return await LiesZeilenAsync(leser, maxText, ct).ConfigureAwait(false);
  }

  /// <summary>Die Zeilen einer Abfrage auf den Server.</summary>
  internal static async ValueTask<List<object?[]>> LiesServerAsync(DbConnection verbindung, string text, CancellationToken ct,
    int maxText = MaxText)
    => await Lesewiederholung.MitAsync(() => LiesServerEinmalAsync(verbindung, text, maxText, ct), ct).ConfigureAwait(false);

  private static async ValueTask<List<object?[]>> LiesServerEinmalAsync(DbConnection verbindung, string text, int maxText,
    CancellationToken ct)
  {
    await using var befehl = verbindung.CreateCommand();
    befehl.CommandText = text;
    await using var leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
    // A batch without a result set gives an empty list, not an error.
    return leser.FieldCount > 0 ? await LiesZeilenAsync(leser, maxText, ct).ConfigureAwait(false) : [];
  }

  private static async ValueTask<List<object?[]>> LiesZeilenAsync(DbDataReader leser, int maxText, CancellationToken ct)
  {
    var liste = new List<object?[]>();
    while (await leser.ReadAsync(ct).ConfigureAwait(false))
    {
      // The check runs before adding, so exactly MaxZeilen rows are accepted; one more aborts the
      // whole read instead of cutting it short.
      if (liste.Count >= MaxZeilen)
      { throw new InvalidOperationException("Die Abfrage für das Skript liefert mehr als " + MaxZeilen.ToString(CultureInfo.InvariantCulture) + " Zeilen."); }
      liste.Add(LiesZeile(leser, maxText));
    }
    return liste;
  }

  private static object?[] LiesZeile(DbDataReader leser, int maxText)
  {
    var zeile = new object?[leser.FieldCount];
    for (var i = 0; i < zeile.Length; i++)
    {
      // A NULL column stays null in the row array.
      if (leser.IsDBNull(i)) { continue; }
      var wert = leser.GetValue(i);
      // Only strings are limited; other values, binary ones included, are taken at any size.
      if (wert is string t && t.Length > maxText)
      { throw new InvalidOperationException($"Der Text in der Spalte \"{Kuerzen(leser.GetName(i))}\" ist länger als {maxText.ToString(CultureInfo.InvariantCulture)} Zeichen und lässt sich nicht in ein Skript übernehmen."); }
      zeile[i] = wert;
    }
    return zeile;
  }

  private static string Kuerzen(string name) => name.Length > 64 ? name[..64] + "…" : name;

  /// <summary>Die Bedingung, die das Objekt über Schema und Name im Katalog seiner Datenbank auswählt.</summary>
  internal static string ObjektAuswahl(string datenbank, string schema, string name)
    => "JOIN " + TsqlText.Klammer(datenbank) + ".sys.schemas AS s ON s.schema_id = o.schema_id WHERE s.name = "
      + TsqlText.Literal(schema) + " AND o.name = " + TsqlText.Literal(name);

  /// <summary>Nimmt einen Text der Karte; fehlt er oder ist er länger als <paramref name="max"/>, gibt es keinen.</summary>
  internal static string? Text(object? wert, int max = 512)
  {
    try
    {
      var t = wert is string s ? s : wert is not null ? Convert.ToString(wert, CultureInfo.InvariantCulture) : null;
      // An overlong text becomes null; it is not cut short.
      return t is not null && t.Length <= max ? t : null;
    }
    catch (Exception e) when (e is InvalidCastException or FormatException) { return null; }
  }

  /// <summary>Nimmt eine Zahl der Karte.</summary>
  internal static long? Zahl(object? wert)
  {
    // A value that cannot be converted or does not fit a long gives null; a bit read as true
    // becomes 1.
    try { return wert is not null ? Convert.ToInt64(wert, CultureInfo.InvariantCulture) : null; }
    catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException) { return null; }
  }

  /// <summary>Ein Ja-Nein-Wert der Karte: wahr bei einer Zahl ungleich null.</summary>
  internal static bool Ja(object? wert)
  {
    var zahl = Zahl(wert);
    // A true bit or any number other than 0 counts as yes; null or an unreadable value counts as
    // no.
    return zahl is not null && zahl != 0;
  }

  /// <summary>Ein Datentypwort samt Länge, Zahl oder Genauigkeit so, wie die Tabellenvorlagen der SSMS ihn schreiben.</summary>
  internal static string Typ(string typ, string typSchema, bool benutzerdefiniert, long? laenge, long? genauigkeit,
    long? skala, long? vektor, bool klammern)
  {
    string Name(string n) => klammern ? TsqlText.Klammer(n) : n;
    string Mit(string n, string teil) => klammern ? TsqlText.Klammer(n) + "(" + teil + ")" : n + "(" + teil + ")";
    string Z(long z) => z.ToString(CultureInfo.InvariantCulture);
    var trenner = klammern ? ", " : ",";
    // With brackets a space follows the comma, decimal(18, 2) against decimal(18,2). An empty type
    // schema counts as missing, and then only the bare name is written.
    if (benutzerdefiniert)
    {
      // Ein benutzerdefinierter Typ wird mit seinem Schema geschrieben.
      return typSchema is not null and not "" ? (klammern ? TsqlText.Zweiteilig(typSchema, typ) : typSchema + "." + typ) : Name(typ);
    }
    switch (typ.ToLowerInvariant())
    {
      case "char" or "varchar" or "binary" or "varbinary":
        return laenge is { } n1 ? Mit(typ, n1 < 0 ? "max" : Z(n1)) : Name(typ);
      case "nchar" or "nvarchar":
        // The catalog gives the length of nchar and nvarchar in bytes, two per character, so 100
        // becomes nvarchar(50); -1 stands for max, as with the byte-sized types above.
        return laenge is { } n2 ? Mit(typ, n2 < 0 ? "max" : Z(n2 / 2)) : Name(typ);
      case "decimal" or "numeric":
        return genauigkeit is { } g0 && skala is { } s0 ? Mit(typ, Z(g0) + trenner + Z(s0)) : Name(typ);
      case "time" or "datetime2" or "datetimeoffset":
        return skala is { } s1 ? Mit(typ, Z(s1)) : Name(typ);
      case "float":
        // Precision 53 is the default of float and is left out: 53 gives plain float, 24 gives
        // float(24).
        return genauigkeit is { } g1 and not 53 ? Mit(typ, Z(g1)) : Name(typ);
      case "vector":
        // A dimension count of 0 or less is left out.
        return vektor is { } v1 && v1 > 0 ? Mit(typ, Z(v1)) : Name(typ);
      default:
        return Name(typ);
    }
  }

  /// <summary>Datenbank, Schema, Name und übergeordnetes Objekt eines Knotens, für den ein Skript entsteht.</summary>
  internal sealed record Ziel(string? Datenbank, string? Schema, string? Name, string? Eltern)
  {
    /// <summary>
    /// These properties throw when the part is missing, so read them only where the kind of node
    /// guarantees it.
    /// </summary>
    public string Db => Datenbank ?? throw new ArgumentException("Dem Knoten fehlt die Datenbank.");

    public string N => Name ?? throw new ArgumentException("Dem Knoten fehlt der Name.");

    public string S => Schema ?? throw new ArgumentException("Dem Knoten fehlt das Schema.");

    public string Zweiteilig => TsqlText.Zweiteilig(S, N);

    internal static Ziel Von(Knoten knoten)
    {
      var objekt = knoten.Objekt
        ?? throw new ArgumentException($"Der Knoten \"{knoten.Kennung}\" ({knoten.Art}) trägt kein Objekt.", nameof(knoten));
      var ziel = new Ziel(objekt.Datenbank, objekt.Schema, objekt.Name, objekt.Eltern);
      // Logins and linked servers need only a name. An index also needs its parent object. For
      // objects the schema may be empty but not null.
      var vollstaendig = knoten.Art switch
      {
        Knotenart.Anmeldung or Knotenart.Verbindungsserver => !string.IsNullOrEmpty(ziel.Name),
        Knotenart.Datenbank => !string.IsNullOrEmpty(ziel.Datenbank),
        Knotenart.Benutzer or Knotenart.Rolle => !string.IsNullOrEmpty(ziel.Datenbank) && !string.IsNullOrEmpty(ziel.Name),
        Knotenart.Schema => !string.IsNullOrEmpty(ziel.Datenbank) && !string.IsNullOrEmpty(ziel.Schema),
        Knotenart.Index => !string.IsNullOrEmpty(ziel.Datenbank) && ziel.Schema is not null
          && !string.IsNullOrEmpty(ziel.Name) && !string.IsNullOrEmpty(ziel.Eltern),
        _ => !string.IsNullOrEmpty(ziel.Datenbank) && ziel.Schema is not null && !string.IsNullOrEmpty(ziel.Name),
      };
      if (!vollstaendig)
      {
        throw new ArgumentException($"Dem Knoten \"{knoten.Kennung}\" ({knoten.Art}) fehlt Datenbank, Schema oder Name für ein Skript.", nameof(knoten));
      }
      return ziel;
    }
  }
}
