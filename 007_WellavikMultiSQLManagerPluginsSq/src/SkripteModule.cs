/*
 * Builds T-SQL scripts for SQL Server views, stored procedures, functions and triggers. The module
 * text and its ANSI_NULLS and QUOTED_IDENTIFIER settings are read from sys.sql_modules joined to
 * sys.objects, and the Skripte helpers write them out as header, settings, text and GO. The ALTER
 * variant rewrites the leading CREATE or CREATE OR ALTER into ALTER, using a small scanner that
 * skips whitespace and comments. For procedures and functions, VorlageAsync reads sys.parameters
 * and parses the definition text for parameters with defaults. It then writes an EXEC or SELECT
 * template with placeholders into the same StringBuilder.
 */
using System.Globalization;
using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Skripte zu einem Objekt der Gruppen <i>Ansichten</i>, <i>gespeicherten Prozeduren</i>,
/// <i>Benutzerdefinierten Funktionen</i> und <i>Trigger</i>.
/// </summary>
/// <remarks>
/// Der Text des Objekts kommt aus <c>sys.sql_modules</c> — so, wie SQL Server ihn geführt hat.
/// </remarks>
internal static class SkripteModule
{
  /// <summary>
  /// Character limit passed to Skripte.LiesAsync for every read here, and checked again against the
  /// definition length before a script is built.
  /// </summary>
  private const int MaximaleZeichenzahl = 33554432;

  /// <summary>
  /// Header label for Skripte.Kopf; any node kind other than view, procedure or function falls
  /// through to "Trigger".
  /// </summary>
  private static string ObjektartName(Knotenart art) => art switch
  {
    Knotenart.Sicht => "View",
    Knotenart.Prozedur => "StoredProcedure",
    Knotenart.Funktion => "UserDefinedFunction",
    _ => "Trigger",
  };

  /// <summary>
  /// Returns a ready SQL fragment of sys.objects.type codes for the IN list in Abfrage; every other
  /// node kind gets the trigger codes.
  /// </summary>
  private static string Typen(Knotenart art) => art switch
  {
    Knotenart.Sicht => "'V'",
    // T-SQL-, CLR-, Replikationsfilter- und erweiterte Prozeduren.
    Knotenart.Prozedur => "'P', 'PC', 'RF', 'X'",
    Knotenart.Funktion => "'FN', 'IF', 'TF', 'FS', 'FT', 'AF'",
    _ => "'TR', 'TA'",
  };

  /// <summary>Der Text eines Moduls; keine Zeile, wenn es dort nicht liegt.</summary>
  internal static string Abfrage(Knotenart art, Skripte.Ziel z)
  {
    // The database name is bracketed so it can prefix sys.objects as a three-part name.
    var q = TsqlText.Klammer(z.Db);
    // LEFT JOIN keeps an object that has no sql_modules row, so m.object_id comes back NULL;
    // LiesAsync uses this to tell "no T-SQL module" from "not found". LiesAsync and VorlageAsync
    // read the columns by position 0 to 4, so their order must stay.
    return "SELECT m.definition, m.uses_ansi_nulls, m.uses_quoted_identifier, o.type, m.object_id" +
        $" FROM {q}.sys.objects AS o LEFT JOIN {q}.sys.sql_modules AS m ON m.object_id = o.object_id" +
        $" {Skripte.ObjektAuswahl(z.Db, z.S, z.N)} AND o.type IN ({Typen(art)})";
  }

  /// <summary>Der geführte Text des Objekts, mit den Einstellungen, unter denen er kompiliert wird.</summary>
  private static async ValueTask<(string Text, bool Ansi, bool Quoted)> LiesAsync(
    Sitzungskontext k, Knotenart art, Skripte.Ziel z, CancellationToken ct)
  {
    // No row means that no object with this schema and name has one of the type codes for this
    // node kind.
    var zeilen = await Skripte.LiesAsync(k.Verbindung, z.Db, Abfrage(art, z), ct, MaximaleZeichenzahl).ConfigureAwait(false);
    if (zeilen.Count == 0)
      throw new InvalidOperationException($"Das Objekt {z.Zweiteilig} wurde in der Datenbank \"{z.Db}\" nicht gefunden.");
    // Only the first row is used.
    var z0 = zeilen[0];
    // NULL: kein T-SQL-Text — etwa ein in .NET geschriebenes Modul (CLR).
    if (z0[4] is null)
      throw new InvalidOperationException($"Das Objekt {z.Zweiteilig} hat keinen T-SQL-Text (etwa ein CLR-Modul).");
    // A module row exists here but its definition is NULL; the code reports this as an encrypted
    // module.
    if (z0[0] is not string d)
      throw new InvalidOperationException($"Der Text von {z.Zweiteilig} ist verschlüsselt (WITH ENCRYPTION); es lässt sich kein Skript erzeugen.");
    // Eine Definition über der Puffergrenze wird abgewiesen.
    if (d.Length > MaximaleZeichenzahl)
      throw new InvalidOperationException(
        $"Der Text von {z.Zweiteilig} ist länger als {MaximaleZeichenzahl.ToString(CultureInfo.InvariantCulture)} Zeichen.");
    // A NULL setting is taken as ON; otherwise Skripte.Ja decides.
    return (d, z0[1] is null || Skripte.Ja(z0[1]), z0[2] is null || Skripte.Ja(z0[2]));
  }

  /// <summary>
  /// Scripts the definition exactly as stored, which normally begins with CREATE.
  /// </summary>
  internal static async ValueTask ErstellenAsync(StringBuilder b, Sitzungskontext k, Knotenart art, Skripte.Ziel z, TimeProvider zeit, CancellationToken ct)
  {
    var (d, ansi, quoted) = await LiesAsync(k, art, z, ct).ConfigureAwait(false);
    Modul(b, art, z, zeit, d, ansi, quoted);
  }

  /// <summary>
  /// Same read as ErstellenAsync, but the text goes through ZuAendern and throws when it starts
  /// with neither CREATE nor ALTER.
  /// </summary>
  internal static async ValueTask AendernAsync(StringBuilder b, Sitzungskontext k, Knotenart art, Skripte.Ziel z, TimeProvider zeit, CancellationToken ct)
  {
    var (d, ansi, quoted) = await LiesAsync(k, art, z, ct).ConfigureAwait(false);
    Modul(b, art, z, zeit, ZuAendern(d), ansi, quoted);
  }

  private static void Modul(StringBuilder b, Knotenart art, Skripte.Ziel z, TimeProvider zeit, string text, bool ansi, bool quoted)
  {
    Skripte.Kopf(b, ObjektartName(art), z.Zweiteilig, zeit);
    Skripte.Einstellungen(b, ansi, quoted);
    // The CRLF before GO keeps GO on its own line even when the definition ends without a line
    // break.
    b.Append(text).Append("\r\n").Append("GO\r\n");
  }

  /// <summary>
  /// Der Definitionstext als <c>ALTER</c>-Form: ein CREATE-Kopf wird zum entsprechenden ALTER; ein
  /// Text, der schon mit ALTER beginnt, bleibt, wie er ist. Die erste Kopfwort-Folge von
  /// <c>CREATE</c> oder <c>CREATE OR ALTER</c> wird ersetzt; dahinter folgt die ursprüngliche
  /// Formatierung.
  /// </summary>
  internal static string ZuAendern(string definition)
  {
    ArgumentNullException.ThrowIfNull(definition);
    // Leading whitespace and comments are skipped, and definition[..start] keeps them, so a
    // comment block above CREATE stays in the output.
    var start = UeberspringeLeer(definition, 0);
    var ende = WortEnde(definition, start);
    if (definition.AsSpan(start, ende - start).Equals("ALTER", StringComparison.OrdinalIgnoreCase))
      return definition;
    if (!definition.AsSpan(start, ende - start).Equals("CREATE", StringComparison.OrdinalIgnoreCase))
      throw new InvalidOperationException("Der Text des Moduls beginnt nicht mit CREATE; es lässt sich kein ALTER-Skript bilden.");
    // Example: "CREATE OR ALTER VIEW v" gives alterEnde after the second word, so the result is
    // "ALTER VIEW v". "CREATE VIEW v" replaces only CREATE. Anything between CREATE and ALTER,
    // comments included, is dropped.
    var alterEnde = ende;
    var oder = UeberspringeLeer(definition, ende);
    var oderEnde = WortEnde(definition, oder);
    // If OR is not followed by ALTER, alterEnde stays after CREATE and only that word is replaced.
    if (definition.AsSpan(oder, oderEnde - oder).Equals("OR", StringComparison.OrdinalIgnoreCase))
    {
      var wort = UeberspringeLeer(definition, oderEnde);
      var wortEnde = WortEnde(definition, wort);
      if (definition.AsSpan(wort, wortEnde - wort).Equals("ALTER", StringComparison.OrdinalIgnoreCase))
        alterEnde = wortEnde;
    }

    return definition[..start] + "ALTER" + definition[alterEnde..];
  }

  /// <summary>
  /// Accepts letters and underscore only, so a digit ends the word. If start is not on a letter, it
  /// returns start, and the empty span matches no keyword.
  /// </summary>
  private static int WortEnde(string text, int start)
  {
    var p = start;
    while (p < text.Length && (char.IsLetter(text[p]) || text[p] == '_'))
      p++;
    return p;
  }

  private static int UeberspringeLeer(string text, int start)
  {
    var p = start;
    while (p < text.Length)
    {
      if (char.IsWhiteSpace(text[p]))
      {
        p++;
        continue;
      }

      if (text[p] == '-' && p + 1 < text.Length && text[p + 1] == '-')
      {
        while (p < text.Length && text[p] != '\n')
          p++;
        continue;
      }

      if (text[p] == '/' && p + 1 < text.Length && text[p + 1] == '*')
      {
        var tiefe = 1;
        p += 2;
        while (p < text.Length && tiefe > 0)
        {
          if (text[p] == '*' && p + 1 < text.Length && text[p + 1] == '/')
          {
            tiefe--;
            p += 2;
          }
          else if (text[p] == '/' && p + 1 < text.Length && text[p + 1] == '*')
          {
            tiefe++;
            p += 2;
          }
          else
          {
            p++;
          }
        }

        continue;
      }

      break;
    }

    return p;
  }

  /// <summary>
  /// Die mit <c>=</c> vorgegebenen Parameter des Kopfes. Die Liste endet vor <c>AS</c>,
  /// <c>WITH</c>, <c>FOR</c> oder <c>RETURNS</c> oder an ihrer schließenden Klammer. Zeichenfolgen,
  /// Bezeichner in Klammern oder Anführungszeichen, Kommentare und Klammern in Typen wie
  /// <c>decimal(20,5)</c> werden übergangen.
  /// </summary>
  internal static HashSet<string> Vorgaben(string definition)
  {
    ArgumentNullException.ThrowIfNull(definition);
    var ergebnis = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var p = UeberspringeLeer(definition, 0);
    var phase = 0; // 0 vor PROC/FUNCTION, 1 nach dem Suchwort, 2 in der Liste.
    var tiefe = 0;
    // Parenthesis depth at which list entries sit: 1 when the list opens with '(', 0 when a
    // procedure lists its parameters without parentheses.
    var listenTiefe = 0;
    string? kandidat = null;
    // Hard bound on loop passes, so the scan ends even if some branch fails to advance p.
    int schritte = 0;
    while (p < definition.Length && schritte++ < definition.Length + 8)
    {
      p = UeberspringeLeer(definition, p);
      if (p >= definition.Length)
        break;
      var c = definition[p];
      // String literals are skipped, so '=', ',' or ')' inside a default value does not change the
      // list state.
      if (c == '\'')
      {
        p = ZeichenfolgeEnde(definition, p);
        continue;
      }
      // Quoted or bracketed identifiers are skipped; a doubled closing character is an escape, and
      // p finally moves past the closing character.
      if (c == '"' || c == '[')
      {
        var schluss = c == '[' ? ']' : '"';
        p++;
        while (p < definition.Length)
        {
          if (definition[p] == schluss)
          {
            if (p + 1 < definition.Length && definition[p + 1] == schluss)
              p += 2;
            else
              break;
          }
          else
          {
            p++;
          }
        }

        p = Math.Min(p + 1, definition.Length);
        continue;
      }
      // Reads a variable name. The first @ after PROC or FUNCTION with no '(' opens an
      // unparenthesized list at depth 0. Only names at list depth become the candidate for a
      // following '='.
      if (c == '@')
      {
        var e = p + 1;
        while (e < definition.Length && (char.IsLetterOrDigit(definition[e])
          || definition[e] is '#' or '$' or '@' or '_'))
          e++;
        if (phase == 1)
        {
          phase = 2;
          listenTiefe = 0;
        }
        if (phase == 2 && tiefe == listenTiefe)
          kandidat = definition[p..e];
        p = e;
        continue;
      }
      if (char.IsLetter(c) || c == '_')
      {
        var e = WortEnde(definition, p);
        var wort = definition.AsSpan(p, e - p);
        if (phase == 0 && (wort.Equals("PROC", StringComparison.OrdinalIgnoreCase)
          || wort.Equals("PROCEDURE", StringComparison.OrdinalIgnoreCase)
          || wort.Equals("FUNCTION", StringComparison.OrdinalIgnoreCase)))
        {
          phase = 1;
        }
        else if (phase == 2 && tiefe == listenTiefe
          && (wort.Equals("AS", StringComparison.OrdinalIgnoreCase)
            || wort.Equals("WITH", StringComparison.OrdinalIgnoreCase)
            || wort.Equals("FOR", StringComparison.OrdinalIgnoreCase)
            || wort.Equals("RETURNS", StringComparison.OrdinalIgnoreCase))
          || phase == 1 && wort.Equals("AS", StringComparison.OrdinalIgnoreCase))
        {
          break;
        }

        p = e;
        continue;
      }
      switch (c)
      {
        // In a type such as decimal(20,5), depth rises above listenTiefe, so the inner comma does
        // not clear the candidate.
        case '(':
          if (phase == 1)
          {
            phase = 2;
            listenTiefe = 1;
          }
          tiefe++;
          break;
        case ')':
          // The parenthesis that closes the list ends the scan at once.
          tiefe--;
          if (phase == 2 && tiefe < listenTiefe)
            return ergebnis;
          break;
        case ',':
          if (phase == 2 && tiefe == listenTiefe)
            kandidat = null;
          break;
        case '=':
          // The candidate is added only when a name is pending at list depth; the comma resets it,
          // so each parameter counts at most once.
          if (phase == 2 && tiefe == listenTiefe && kandidat is not null)
            ergebnis.Add(kandidat);
          break;
      }
      p++;
    }

    return ergebnis;
  }

  /// <summary>
  /// Returns the index after the closing quote, treating '' as an escaped quote; an unterminated
  /// literal returns the text length.
  /// </summary>
  private static int ZeichenfolgeEnde(string text, int start)
  {
    int p = start + 1;
    while (p < text.Length)
      if (text[p] == '\'')
      {
        if (p + 1 < text.Length && text[p + 1] == '\'')
        {
          p += 2;
          continue;
        }

        return p + 1;
      }
      else
      {
        p++;
      }

    return text.Length;
  }

  /// <summary>Die Parameter mit ihren Typen.</summary>
  internal static string ParameterAbfrage(Skripte.Ziel z)
  {
    var q = TsqlText.Klammer(z.Db);
    // VorlageAsync reads these ten columns by position. ORDER BY parameter_id keeps declaration
    // order and puts a function's return row, id 0, first.
    return "SELECT p.name, p.parameter_id, t.name, p.max_length, p.precision, p.scale,"
      + " p.is_output, p.has_default_value, t.is_user_defined, ts.name"
      + $" FROM {q}.sys.objects AS o"
      + $" JOIN {q}.sys.parameters AS p ON p.object_id = o.object_id"
      + $" JOIN {q}.sys.types AS t ON t.user_type_id = p.user_type_id"
      + $" JOIN {q}.sys.schemas AS ts ON ts.schema_id = t.schema_id"
      + $" {Skripte.ObjektAuswahl(z.Db, z.S, z.N)} ORDER BY p.parameter_id";
  }

  internal static async ValueTask VorlageAsync(StringBuilder b, Sitzungskontext k, Knotenart art, Skripte.Ziel z, Skriptart skript, TimeProvider zeit, CancellationToken ct)
  {
    var zeilen = await Skripte.LiesAsync(k.Verbindung, z.Db, ParameterAbfrage(z), ct, MaximaleZeichenzahl).ConfigureAwait(false);
    // Die Modulzeile trägt — bei T-SQL-Modulen — den Definitionstext.
    var modulzeilen = await Skripte.LiesAsync(k.Verbindung, z.Db, Abfrage(art, z), ct, MaximaleZeichenzahl).ConfigureAwait(false);
    var vorgaben = modulzeilen.Count > 0 && modulzeilen[0][0] is string d && d.Length <= MaximaleZeichenzahl
      ? Vorgaben(d) : new HashSet<string>();
    var parameter = new List<Parameter>(zeilen.Count);
    foreach (var z2 in zeilen)
    {
      // Rows without a name or type name are skipped without error.
      var name = Skripte.Text(z2[0], 512);
      if (name is null || name.Length == 0)
        continue;
      var typname = Skripte.Text(z2[2], 64);
      if (typname is null)
        continue;
      // Der Name geht ohne Verdoppeln in das Skript; ein Name, der sich nicht wortgetreu
      // schreiben lässt, wird abgelehnt.
      if (!Parametername(name))
        throw new InvalidOperationException(
          $"Der Parameter \"{Skripte.Entschaerfe(name.Length > 60 ? name[..60] : name)}\" hat einen Namen, der sich nicht sicher in ein Skript schreiben lässt.");

      // A type counts as user-defined when the catalog says so, or when Skripte.IstWort rejects
      // the type name as a plain word.
      var nutzer = Skripte.Ja(z2[8]) || !Skripte.IstWort(typname);
      var schema = Skripte.Text(z2[9], 512);
      var decl = Skripte.Typ(typname, schema, nutzer,
        Skripte.Zahl(z2[3]), Skripte.Zahl(z2[4]), Skripte.Zahl(z2[5]), null, false);
      // decl feeds the placeholders; decl2 is the DECLARE form and differs only for user-defined
      // types.
      var decl2 = !nutzer ? decl : Skripte.Typ(typname, schema, true, null, null, null, null, true);
      var eintrag = new Parameter(name, decl, decl2,
        Skripte.Ja(z2[6]), Skripte.Ja(z2[7]) || vorgaben.Contains(name));
      // Die Zeile mit parameter_id 0 ist der Rückgabewert einer Funktion.
      if (Skripte.Zahl(z2[1]) != 0)
        parameter.Add(eintrag);
    }

    // Procedures get an EXEC template; every other kind here is scripted as a function call.
    if (art == Knotenart.Prozedur)
    {
      Skripte.Kopf(b, "StoredProcedure", z.Zweiteilig, zeit);
      Ausfuehren(b, z, parameter);
    }
    else
    {
      Skripte.Kopf(b, "UserDefinedFunction", z.Zweiteilig, zeit);
      if (skript == Skriptart.Auswaehlen)
      {
        // Eine Tabellenwertfunktion steht nur in einer FROM-Klausel; eine Skalarfunktion nur in
        // einem Ausdruck. Die andere Abfrage läuft mit einer Meldung des Servers auf.
        b.Append("SELECT ").Append(z.Zweiteilig).Append('(').Append(Liste(parameter)).Append(") AS [Ergebnis]")
         .Append("\r\n").Append("GO\r\n");
      }
      else
      {
        // The table-function template lists the columns that SkripteTabelle.SpaltenAsync finds for
        // this object.
        var spalten = await SkripteTabelle.SpaltenAsync(k, z, ct, false).ConfigureAwait(false);
        b.Append("SELECT ").Append(SkripteTabelle.Auswahlliste(spalten))
         .Append("\r\n").Append("  FROM ").Append(z.Zweiteilig).Append('(').Append(Liste(parameter)).Append(')')
         .Append("\r\n").Append("GO\r\n");
      }
    }
  }

  /// <summary>Ein Parametername, der sich wortgetreu in ein Skript schreiben lässt: ASCII-Buchstaben und -Ziffern sowie # $ @ _.</summary>
  internal static bool Parametername(string name) =>
    name.Length >= 2 && name[0] == '@' && name.AsSpan(1).IndexOfAny("\"[]'") < 0
    && !name.AsSpan(1).ContainsAnyExcept("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789#$@_".AsSpan());

  /// <summary>Ein Platzhalter für einen Eingabeparameter.</summary>
  private static string Platzhalter(Parameter p) => Skripte.Platzhalter(p.Name, p.Typ);

  /// <summary>
  /// Comma-separated placeholders in parameter order; output parameters get a placeholder here too,
  /// and an empty list gives "()".
  /// </summary>
  private static string Liste(List<Parameter> parameter)
  {
    var b = new StringBuilder();
    for (var i = 0; i < parameter.Count; i++)
      b.Append(i > 0 ? ", " : string.Empty).Append(Platzhalter(parameter[i]));
    return b.ToString();
  }

  /// <summary>
  /// Typ is used for placeholders, Deklaration for DECLARE lines, and HatVorgabe only adds the hint
  /// comment.
  /// </summary>
  private sealed record Parameter(string Name, string Typ, string Deklaration, bool Ausgabe, bool HatVorgabe);

  /// <summary>Eine T-SQL-Routine ausführen und die OUTPUT-Parameter zeigen.</summary>
  private static void Ausfuehren(StringBuilder b, Skripte.Ziel z, List<Parameter> parameter)
  {
    // Output parameters are declared next to @return_value so that EXEC can pass them with OUTPUT.
    var ausgabe = parameter.FindAll(static p => p.Ausgabe);
    b.Append("DECLARE\t@return_value int");
    foreach (var p in ausgabe)
      b.Append(',').Append("\r\n").Append("\t\t").Append(p.Name).Append(' ').Append(p.Deklaration);
    b.Append("\r\n").Append("\r\n");

    b.Append("EXEC\t@return_value = ").Append(z.Zweiteilig);
    for (var i = 0; i < parameter.Count; i++)
    {
      var p = parameter[i];
      b.Append("\r\n").Append("\t\t").Append(p.Name).Append(" = ")
       .Append(p.Ausgabe ? p.Name + " OUTPUT" : Platzhalter(p));
      // The comma goes before the hint, because a trailing -- comment would otherwise swallow it.
      if (i < parameter.Count - 1)
        b.Append(',');
      if (p.HatVorgabe) // als Kommentar hinter dem Komma
        b.Append(" -- hat eine Vorgabe: Zeile weglassen, um sie zu nutzen");
    }

    b.Append("\r\n").Append("\r\n");
    foreach (var p in ausgabe)
      b.Append("SELECT\t").Append(p.Name).Append(" as N").Append(TsqlText.Literal(p.Name)[1..]).Append("\r\n").Append("\r\n");
    b.Append("SELECT\t'Return Value' = @return_value").Append("\r\n").Append("\r\n")
     .Append("GO\r\n");
  }
}
