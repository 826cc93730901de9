namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>
/// Erkennt am Anfang der Anweisung die Wörter, die PostgreSQL nicht in einem Transaktionsblock
/// ausführen lässt.
/// </summary>
internal static class PgAnweisungen
{
 /// <summary>So viele Tokens liest die Prüfung höchstens.</summary>
 private const int MaxWoerter = 16;

 /// <summary>Teilt einen Stapel in einzelne Befehle.</summary>
 public static List<string> Teile(string text) => PgBefehlstext.Teile(text);

 /// <summary>
 /// Sagt, ob PostgreSQL die Anweisung nicht im Transaktionsblock will. Ein ungeschlossener
 /// Blockkommentar gilt als nein.
 /// </summary>
 public static bool OhneTransaktion(string anweisung)
 {
  ArgumentNullException.ThrowIfNull(anweisung);
  // Only words outside parentheses are stored, at most 16 positions; Wort and Enthaelt address
  // this list by position.
  Span<(int Anfang, int Laenge)> w = stackalloc (int, int)[MaxWoerter];
  var oben = 0;
  var concurrently = false;
  var woerter = 0;               // gelesene Tokens
  var klammern = 0;              // Tiefe der runden Klammern
  // The scan stops after 16 tokens, at the first top-level semicolon, or at the end of the text,
  // so words further on never change the answer.
  for (var n = 0; n < anweisung.Length && woerter < MaxWoerter;)
  {
   var z = anweisung[n];
   // Only the first statement of the text is judged.
   if (z is ';') break;
   if (z == '-' && PgBefehlstext.Naechstes(anweisung, n) == '-')
   {
    var ende = anweisung.AsSpan(n).IndexOfAny('\n', '\r');
    n = ende >= 0 ? n + ende + 1 : anweisung.Length;
    continue;
   }
   if (z == '/' && PgBefehlstext.Naechstes(anweisung, n) == '*')
   {
    try { n = PgBefehlstext.KommentarEnde(anweisung, n); }
    catch (PgException) { return false; }
    continue;
   }
   if (z is '"' or '\'')
   {
    // A quoted identifier or string counts as one token but never enters w, so a quoted "VACUUM"
    // is not taken as a keyword.
    n = PgBefehlstext.ZeichenketteEnde(anweisung, n, z, false);
    woerter++;
    continue;
   }
   if (z == '$')
   {
    // A dollar-quoted literal also uses one token and stays out of w.
    n = PgBefehlstext.DollarEnde(anweisung, n);
    woerter++;
    continue;
   }
   if (z == '(') { klammern++; n++; continue; }
   if (z == ')') { klammern--; n++; continue; }
   if (char.IsLetter(z) || z == '_')
   {
    var a = n;
    while (n < anweisung.Length && PgBefehlstext.IstNamenszeichen(anweisung[n])) n++;
    var wort = anweisung.AsSpan(a, n - a);
    woerter++;
    // CONCURRENTLY counts anywhere, even inside parentheses, unlike the positional words.
    concurrently |= wort.Equals("CONCURRENTLY", StringComparison.OrdinalIgnoreCase);
    // Option lists in parentheses are skipped, so CLUSTER (VERBOSE) t gives w = CLUSTER, t.
    if (klammern == 0 && oben < w.Length) w[oben++] = (a, n - a);
    continue;
   }
   // Other punctuation still uses up the token budget.
   if (!char.IsWhiteSpace(z)) woerter++;
   n++;
  }
  if (oben == 0) return false;
  if (Wort(0, "DISCARD", w))
   return Wort(1, "ALL", w); // PreventInTransactionBlock befiehlt DISCARD ALL
  if (Wort(0, "COMMIT", w) || Wort(0, "ROLLBACK", w))
   return Wort(1, "PREPARED", w);
  if (Wort(0, "CLUSTER", w))
   return oben == 1 || oben == 2 && Wort(1, "VERBOSE", w);
  if (Wort(0, "VACUUM", w))
   return true;
  if (Wort(0, "CREATE", w) || Wort(0, "DROP", w))
   return Wort(1, "DATABASE", w) || Wort(1, "TABLESPACE", w) || Wort(1, "SUBSCRIPTION", w)
    || concurrently && (Wort(1, "INDEX", w) || Wort(1, "UNIQUE", w) && Wort(2, "INDEX", w));
  if (Wort(0, "ALTER", w))
   return Wort(1, "SYSTEM", w) || Wort(1, "SUBSCRIPTION", w) ||
    Wort(1, "DATABASE", w) && Enthaelt("TABLESPACE", w, 2) && Enthaelt("SET", w, 2)
    || Wort(1, "TABLE", w) && concurrently && Enthaelt("DETACH", w, 2);
  if (Wort(0, "REINDEX", w))
   return concurrently || Wort(1, "DATABASE", w) || Wort(1, "SYSTEM", w) || Wort(1, "SCHEMA", w);
  return false;

  // Steht unter n das Wort?
  bool Wort(int n, string wort, ReadOnlySpan<(int Anfang, int Laenge)> w) =>
   n < oben && anweisung.AsSpan(w[n].Anfang, w[n].Laenge).Equals(wort, StringComparison.OrdinalIgnoreCase);

  // Steht das Wort an einer Stelle ab von?
  bool Enthaelt(string wort, ReadOnlySpan<(int Anfang, int Laenge)> w, int von)
  {
   for (var i = von; i < oben; i++) if (anweisung.AsSpan(w[i].Anfang, w[i].Laenge).Equals(wort, StringComparison.OrdinalIgnoreCase)) return true;
   return false;
  }
 }

 /// <summary>
 /// Die Grenzen der Befehle im Text: je Befehl Anfang, erstes Zeichen außer Leerraum und Kommentar
 /// (<c>-1</c>, wenn keines) und Ende hinter dem Semikolon. In <c>BEGIN ATOMIC … END</c> trennt ein
 /// Semikolon nicht. Mit <paramref name="rueckstrichFlucht"/> gilt der Rückstrich in jeder einfach
 /// zitierten Zeichenkette als Flucht, sonst nur nach <c>E</c>. Liefert <c>null</c> bei zu langem Text,
 /// zu vielen Befehlen oder einem ungeschlossenen Blockkommentar.
 /// </summary>
 public static List<(int Anfang, int Erstes, int Ende)>? Grenzen(string text, bool rueckstrichFlucht = false)
 {
  ArgumentNullException.ThrowIfNull(text);
  // Text longer than 268435456 characters gives null, as do more than 10000 statements.
  if (text.Length > PgBefehlstext.LaengenDeckel) return null;
  var ergebnis = new List<(int Anfang, int Erstes, int Ende)>();
  int anfang = 0; var erstes = -1; var tiefe = 0; var atomic = false;
  for (var p = 0; p < text.Length;)
  {
   var z = text[p];
   // tiefe is above zero inside a BEGIN ATOMIC body, so semicolons there do not split.
   if (z is ';' && tiefe == 0)
   {
    if (ergebnis.Count >= PgBefehlstext.AnweisungsDeckel) return null;
    ergebnis.Add((anfang, erstes, p + 1));
    // Clearing atomic here means a BEGIN at the end of one statement cannot open a body in the
    // next.
    anfang = p + 1; erstes = -1; atomic = false;
    p++;
    continue;
   }
   if (z == '-' && PgBefehlstext.Naechstes(text, p) == '-')
   {
    var ende = text.AsSpan(p).IndexOfAny('\n', '\r');
    p = ende >= 0 ? p + ende + 1 : text.Length;
    continue;
   }
   if (z == '/' && PgBefehlstext.Naechstes(text, p) == '*')
   {
    try { p = PgBefehlstext.KommentarEnde(text, p); }
    catch (PgException) { return null; }
    continue;
   }
   if (char.IsWhiteSpace(z)) { p++; continue; }
   // Whitespace and comments are already skipped, so a statement made only of comments keeps -1.
   if (erstes < 0) erstes = p;
   if (z is '\'')
   {
    // E'…' escapes only when E stands alone; in NAME'x' the E is the end of an identifier.
    var flucht = rueckstrichFlucht || p > 0 && text[p - 1] is 'E' or 'e'
     && (p < 2 || !PgBefehlstext.IstNamenszeichen(text[p - 2]));
    p = PgBefehlstext.ZeichenketteEnde(text, p, '\'', flucht); atomic = false; continue;
   }
   if (z is '"') { p = PgBefehlstext.ZeichenketteEnde(text, p, '"', false); atomic = false; continue; }
   // A $ after a name character belongs to the identifier; $ followed by a digit is a parameter
   // such as $1, and only the $ is consumed.
   if (z is '$' && !(p > 0 && PgBefehlstext.IstNamenszeichen(text[p - 1])))
   {
    var n = PgBefehlstext.Naechstes(text, p);
    p = n is >= '0' and <= '9' ? p + 1 : PgBefehlstext.DollarEnde(text, p);
    atomic = false;
    continue;
   }
   if (char.IsLetter(z) || z == '_')
   {
    var a = p;
    while (p < text.Length && PgBefehlstext.IstNamenszeichen(text[p])) p++;
    var wort = text.AsSpan(a, p - a);
    // CASE inside the body also closes with END, so it is counted too. BEGIN ATOMIC SELECT CASE
    // WHEN x THEN 1 END; END moves tiefe 1, 2, 1, 0.
    if (atomic && wort.Equals("ATOMIC", StringComparison.OrdinalIgnoreCase)) tiefe++;
    else if (tiefe > 0 && wort.Equals("CASE", StringComparison.OrdinalIgnoreCase)) tiefe++;
    else if (tiefe > 0 && wort.Equals("END", StringComparison.OrdinalIgnoreCase)) tiefe--;
    // Every other word clears atomic, so ATOMIC must follow BEGIN directly.
    atomic = wort.Equals("BEGIN", StringComparison.OrdinalIgnoreCase);
    continue;
   }
   atomic = false;
   p++;
  }
  // Trailing text without a semicolon becomes the last statement. Empty text gives an empty list,
  // and text ending in ";" adds nothing more.
  if (anfang < text.Length)
  {
   if (ergebnis.Count >= PgBefehlstext.AnweisungsDeckel) return null;
   ergebnis.Add((anfang, erstes, text.Length));
  }
  return ergebnis;
 }
}
