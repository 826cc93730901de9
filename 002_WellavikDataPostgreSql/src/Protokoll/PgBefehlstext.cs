using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>
/// Zerlegt den Befehlstext in Anweisungen und schreibt benannte Parameter (:name, @name) in
/// Stellen ($1 …) um. Kommentare, Zeichenketten, Bezeichner in Anführungszeichen und
/// Dollarzeichenketten bleiben unberührt; :: und := sind keine Parameter.
/// </summary>
internal static class PgBefehlstext
{
    /// <summary>Die Höchstzahl der Anweisungen in einem Befehl.</summary>
    public const int AnweisungsDeckel = 10000;

    /// <summary>Die Höchsttiefe verschachtelter Kommentare /* … */.</summary>
    public const int TiefenDeckel = 1000;

    /// <summary>Die Höchstzahl der Parameter eines Befehls — die des Protokolls.</summary>
    public const int ParameterDeckel = 65535;

    /// <summary>Die Obergrenze der Zeichen im Befehlstext.</summary>
    public const int LaengenDeckel = 256 << 20;

    /// <summary>Die Anweisungen des Textes, jede für sich, in ihrer Reihenfolge.</summary>
    public static List<string> Teile(string text)
    {
        // Called without parameters, so no renaming happens and cap and length checks still apply.
        var teile = Zerlege(text, null);
        var sql = new List<string>(teile.Count);
        foreach (var teil in teile) {
            sql.Add(teil.Sql);
        }
        return sql;
    }

    /// <summary>Ob der Text genau eine Anweisung ohne Stellen ist, die weder ein COPY ist noch
    /// außerhalb einer Transaktion laufen muss.</summary>
    public static bool EinzelneAnweisung(string text, bool rueckstrichFlucht) {
        // Too-long text only means "not single" here instead of throwing as Zerlege would.
        if (text.Length > LaengenDeckel) {
            return false;
        }
        var teile = Zerlege(text, null, rueckstrichFlucht, out var mitStelle);
        return teile.Count == 1 && !mitStelle
            && !PgZustand.IstKopie(teile[0].Sql) && !PgAnweisungen.OhneTransaktion(teile[0].Sql);
    }

    /// <summary>Zerlegt den Befehlstext in Anweisungen. Mit benannten Parametern erhält je Anweisung
    /// jeder Name bei seinem ersten Eintritt die nächste Stelle $1 … $n; nur Namen aus der Sammlung
    /// werden ersetzt. Parameter nach der Stelle gelten für die ganze, einzige Anweisung.</summary>
    public static List<PgTeil> Zerlege(string text, PgParameterCollection? parameter, bool rueckstrichFlucht = false)
        => Zerlege(text, parameter, rueckstrichFlucht, out _);

    private static List<PgTeil> Zerlege(string text, PgParameterCollection? parameter, bool rueckstrichFlucht, out bool mitStelle)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length > LaengenDeckel) {
            throw new PgException($"Der Befehlstext ist länger als {LaengenDeckel} Zeichen.");
        }
        // Named rewriting runs only with a non-empty collection not marked positional; otherwise
        // the text is split without rewriting.
        var benannt = parameter is not null && parameter.Count > 0 && !parameter.NachStelle;
        var namensliste = benannt ? new Namensliste(parameter!) : null;
        var teile = new List<PgTeil>();
        StringBuilder? umgeschrieben = null;
        var nummern = new List<int>();
        // Per statement, nummerVon[i] is the $ number given to parameter i, 0 meaning not used
        // yet; it is reset at each statement end.
        var nummerVon = benannt ? new int[parameter!.Count] : null;
        var stelle = false;   // der Text enthält eine Stelle ($1 …)
        var anfang = 0;       // das erste Zeichen der laufenden Anweisung
        var kopiertBis = 0;   // Anfang des noch nicht übernommenen Textes
        var inhalt = false;   // die Anweisung hat Text außerhalb von Kommentaren
        for (var i = 0; i < text.Length; i++) {
            switch (text[i]) {
                case '-' when Naechstes(text, i) == '-':
                    var zeilenende = text.AsSpan(i).IndexOfAny('\n', '\r');
                    // A line comment runs to, but not past, the line break, so the break still
                    // counts as whitespace.
                    i = zeilenende < 0 ? text.Length : i + zeilenende;
                    break;
                case '/' when Naechstes(text, i) == '*':
                    // The minus one offsets the loop's i++, landing on the first character after
                    // the comment; the same holds for the string cases below.
                    i = KommentarEnde(text, i) - 1;
                    break;
                case '\'':
                    // Der Rückstrich ist Fluchtzeichen, wenn die Einstellung es verlangt oder die
                    // Zeichenkette als E'…' beginnt.
                    var rueckstrich = rueckstrichFlucht;
                    // E' opens an escape string only when the E is not the end of a longer name,
                    // e.g. "name'" does not count.
                    if (!rueckstrich)
                        rueckstrich = i > 0 && (text[i - 1] == 'E' || text[i - 1] == 'e') && (i < 2 || !IstNamenszeichen(text[i - 2]));
                    i = ZeichenketteEnde(text, i, '\'', rueckstrich) - 1;
                    inhalt = true;
                    break;
                case '"':
                    i = ZeichenketteEnde(text, i, '"', false) - 1;
                    inhalt = true;
                    break;
                // A $ after a name character belongs to that name, e.g. a$1, and opens neither a
                // placeholder nor a dollar string.
                case '$' when i == 0 || !IstNamenszeichen(text[i - 1]):
                    if (Naechstes(text, i) is >= '0' and <= '9') {
                        stelle = true;
                        // Only the first digit is skipped; the remaining digits fall to the
                        // default branch as ordinary content.
                        i++;
                    } else {
                        i = DollarEnde(text, i) - 1;
                    }
                    inhalt = true;
                    break;
                case ';':
                    Schliesse(i);
                    // Text before the semicolon is done, so copying restarts after it; the
                    // semicolon itself is never part of a statement.
                    anfang = kopiertBis = i + 1;
                    break;
                // Candidates not found in the collection stay in the text unchanged, with z
                // skipping the whole name.
                case ':' or '@' when namensliste is not null && IstParameteranfang(text, i):
                    var name0 = i + 1;
                    var z = name0;
                    while (z < text.Length && IstNamenszeichenOhneDollar(text[z])) {
                        z++;
                    }
                    // A name's first occurrence in a statement gets the next number, e.g. ":a :b
                    // :a" becomes "$1 $2 $1".
                    if (namensliste.Finde(text[name0..z], out var stelleUeberNamen)) {
                        // Der erste Eintritt eines Namens bekommt die nächste Stelle.
                        if (nummerVon![stelleUeberNamen] == 0) {
                            if (nummern.Count >= ParameterDeckel) {
                                throw new PgException($"Eine Anweisung hat mehr als {ParameterDeckel} Parameter.");
                            }
                            nummern.Add(stelleUeberNamen);
                            nummerVon[stelleUeberNamen] = nummern.Count;
                        }
                        (umgeschrieben ??= new StringBuilder(text.Length - anfang + 16))
                            .Append(text, kopiertBis, i - kopiertBis).Append('$')
                            .Append(nummerVon[stelleUeberNamen].ToString(CultureInfo.InvariantCulture));
                        kopiertBis = z;
                    }
                    i = z - 1;
                    inhalt = true;
                    break;
                default:
                    if (!char.IsWhiteSpace(text[i])) {
                        inhalt = true;
                    }
                    break;
            }
        }
        // The last statement needs no trailing semicolon; empty or comment-only pieces are dropped
        // by Schliesse.
        Schliesse(text.Length);

        mitStelle = stelle;
        if (benannt && stelle) {
            // The check comes after the whole scan so a $n appearing after named parameters is
            // still caught.
            throw new NotSupportedException("Benannte Parameter (@name, :name) und Parameter nach der Stelle ($1 …) dürfen im selben Befehl nicht gemischt werden.");
        }
        if (parameter is not null && parameter.Count > 0 && !benannt) {
            if (teile.Count > 1) {
                throw new NotSupportedException("Parameter nach der Stelle ($1 …) gelten für die ganze Liste; der Befehlstext darf darum nur eine Anweisung enthalten (für mehrere Anweisungen benannte Parameter oder einen PgBatch verwenden).");
            }
            if (parameter.Count > ParameterDeckel) {
                throw new PgException($"Eine Anweisung hat mehr als {ParameterDeckel} Parameter.");
            }
            // Positional parameters map one to one, $1 being parameter 0, shared by the single
            // statement.
            var folge = new int[parameter.Count];
            for (var i = 0; i < folge.Length; i++) {
                folge[i] = i;
            }
            for (var i = 0; i < teile.Count; i++) {
                teile[i] = teile[i] with { Parameter = folge };
            }
        }
        return teile;

        void Schliesse(int ende) {
            // Pieces with only whitespace or comments, e.g. ";;", produce no statement but still
            // reset the numbering.
            if (inhalt) {
                if (teile.Count >= AnweisungsDeckel) {
                    throw new PgException($"Der Befehl hat mehr als {AnweisungsDeckel} Anweisungen.");
                }
                string sql;
                if (umgeschrieben is not null) {
                    umgeschrieben.Append(text, kopiertBis, ende - kopiertBis);
                    sql = umgeschrieben.ToString();
                    umgeschrieben = null;
                } else {
                    sql = text[anfang..ende];
                }
                teile.Add(new PgTeil(sql, nummern.ToArray()));
            }
            nummern.Clear();
            // Numbering starts over per statement, so the same name can be $1 in each of two
            // statements.
            nummerVon?.AsSpan().Clear();
            inhalt = false;
        }
    }

    /// <summary>Der Name einer Prozedur als [datenbank.][schema.]name mit jedem Teil in
    /// Anführungszeichen: Teile ohne Anführungszeichen werden klein geschrieben, Teile in
    /// Anführungszeichen bleiben, wie sie sind.</summary>
    public static string Prozedur(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var ergebnis = new StringBuilder(name.Length + 8);
        // Errors quote the untrimmed name, while positions refer to the trimmed text.
        var rest = name.Trim();
        var pos = 0;
        var anzahl = 0;
        while (true) {
            if (++anzahl > 3) {
                throw Boese(name, "mehr als drei Teile");
            }
            if (pos < rest.Length && rest[pos] == '"') {
                var ende = pos + 1;
                while (true) {
                    if (ende >= rest.Length) {
                        throw Boese(name, "ein Teil in Anführungszeichen ist nicht geschlossen");
                    }
                    if (rest[ende] == '"') {
                        // A doubled quote inside the part is an escaped quote and is kept as
                        // written.
                        if (Naechstes(rest, ende) != '"') {
                            break;
                        }
                        ende++;
                    }
                    ende++;
                }
                if (ende == pos + 1) {
                    throw Boese(name, "ein leerer Teil in Anführungszeichen");
                }
                ergebnis.Append(rest, pos, ende + 1 - pos);
                pos = ende + 1;
            } else {
                var teilAnfang = pos;
                while (pos < rest.Length && rest[pos] != '.') {
                    var zeichen = rest[pos];
                    // The first character must be a letter or underscore; later ones may also be
                    // digits or $.
                    if (!char.IsLetter(zeichen) && zeichen != '_'
                        && (pos == teilAnfang || (!char.IsDigit(zeichen) && zeichen != '$'))) {
                        throw Boese(name, $"das Zeichen „{zeichen}“");
                    }
                    pos++;
                }
                if (pos == teilAnfang) {
                    throw Boese(name, "ein leerer Teil");
                }
                ergebnis.Append('"');
                foreach (var zeichen in rest.AsSpan(teilAnfang, pos - teilAnfang)) {
                    // Only ASCII A–Z is lowered; other letters are kept as they are.
                    ergebnis.Append(zeichen is >= 'A' and <= 'Z' ? (char)(zeichen + ('a' - 'A')) : zeichen);
                }
                ergebnis.Append('"');
            }
            if (pos == rest.Length) {
                return ergebnis.ToString();
            }
            if (rest[pos] != '.') {
                throw Boese(name, $"das Zeichen „{rest[pos]}“ nach einem Teil in Anführungszeichen");
            }
            ergebnis.Append('.');
            pos++;
        }
    }

    private static ArgumentException Boese(string name, string grund)
        => new($"Der Prozedurname „{name}“ ist kein gültiger Name ({grund}); erlaubt sind [datenbank.][schema.]name, Teile mit Sonderzeichen in \"…\".", nameof(name));

    /// <summary>Die Namen der Parameter: zuerst genau, dann ohne Rücksicht auf Groß/Klein
    /// nachgeschlagen; bei gleichen Namen gilt der erste Parameter.</summary>
    private sealed class Namensliste
    {
        private readonly Dictionary<string, int> _genau = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _ungefaehr = new(StringComparer.OrdinalIgnoreCase);

        public Namensliste(PgParameterCollection parameter)
        {
            var liste = parameter.Liste;
            for (var i = 0; i < liste.Count; i++) {
                var name = liste[i].NameOhneVorsilbe;
                if (name.Length > 0) {
                    // TryAdd keeps the first of equal names, and the case-insensitive table also
                    // keeps the first of names differing only in case.
                    _genau.TryAdd(name, i);
                    _ungefaehr.TryAdd(name, i);
                }
            }
        }

        public bool Finde(string name, out int stelle) => _genau.TryGetValue(name, out stelle) || _ungefaehr.TryGetValue(name, out stelle);
    }

    /// <summary>
    /// Ob an der Stelle i ein benannter Parameter beginnt: nach dem Zeichen folgt ein Buchstabe oder _,
    /// und davor steht weder ein Namenszeichen noch : oder @.
    /// </summary>
    private static bool IstParameteranfang(string text, int i)
    {
        var naechstes = Naechstes(text, i);
        if (!char.IsLetter(naechstes) && naechstes != '_') {
            return false;
        }
        // The preceding-character test keeps ::type and @@ out, and also a: after a name or
        // number.
        return i == 0 || (!IstNamenszeichen(text[i - 1]) && text[i - 1] != ':' && text[i - 1] != '@');
    }

    /// <summary>Das Zeichen nach der Stelle i, am Ende des Textes '\0'.</summary>
    internal static char Naechstes(string text, int i) => i + 1 < text.Length ? text[i + 1] : '\0';

    /// <summary>Ein Zeichen, das in einem Namen stehen darf: Buchstabe, Ziffer, $ oder _.</summary>
    internal static bool IstNamenszeichen(char z) => char.IsLetterOrDigit(z) || z is '$' or '_';

    /// <summary>Ein Zeichen eines Parameternamens: Buchstabe, Ziffer oder _.</summary>
    private static bool IstNamenszeichenOhneDollar(char z) => char.IsLetterOrDigit(z) || z == '_';

    /// <summary>Das Ende eines Kommentars /* … */, der an der Stelle i beginnt; Kommentare dürfen
    /// verschachtelt sein (/* /* … */ … */).</summary>
    internal static int KommentarEnde(string text, int i)
    {
        var tiefe = 0;
        while (i < text.Length) {
            if (text[i] == '/' && Naechstes(text, i) == '*') {
                // The cap bounds the work on deeply nested input; an unclosed comment runs to the
                // end of the text.
                if (++tiefe > TiefenDeckel) {
                    throw new PgException($"Kommentare /* … */ sind tiefer als {TiefenDeckel} Stufen verschachtelt.");
                }
                i += 2;
            } else if (text[i] == '*' && Naechstes(text, i) == '/') {
                i += 2;
                if (--tiefe == 0) {
                    return i;
                }
            } else {
                i++;
            }
        }
        return text.Length;
    }

    /// <summary>Das Ende einer Zeichenkette oder eines Bezeichners in Anführungszeichen: ein verdoppeltes
    /// Endzeichen gehört zum Inhalt, mit Flucht auch das Zeichen nach einem Rückstrich. Ohne Ende
    /// reicht sie bis zum Ende des Textes.</summary>
    internal static int ZeichenketteEnde(string text, int i, char ende, bool flucht)
    {
        i++;
        while (i < text.Length) {
            // A backslash at the very end can push i past the length; the loop still stops and
            // returns text.Length.
            if (flucht && text[i] == '\\')
                i += 2;
            else if (text[i] == ende)
                if (Naechstes(text, i) == ende)
                    i += 2;
                else
                    return i + 1;
            else
                i++;
        }
        return text.Length;
    }

    /// <summary>Das Ende einer Dollarzeichenkette ($$ … $$ oder $marke$ … $marke$), die an der Stelle i
    /// beginnt; ist das $ keine Marke, das Zeichen danach.</summary>
    internal static int DollarEnde(string text, int i)
    {
        var e = i + 1;
        // A tag may not start with a digit, so "$1" is not a tag; this matches the placeholder
        // branch in Zerlege.
        while (e < text.Length && (char.IsLetter(text[e]) || text[e] == '_' || (e > i + 1 && char.IsDigit(text[e])))) {
            e++;
        }
        if (e >= text.Length || text[e] != '$') {
            // Returning i + 1 treats a lone $ as a plain character.
            return i + 1;
        }
        var marke = text.AsSpan(i, e + 1 - i);
        var schluss = text.AsSpan(e + 1).IndexOf(marke, StringComparison.Ordinal);
        // The closing tag must match exactly, including case; without one the string runs to the
        // end.
        return schluss < 0 ? text.Length : e + 1 + schluss + marke.Length;
    }
}

internal sealed class PgAnweisung
{
    private string? _schluessel;

    public PgAnweisung(string sql, PgParameter[] parameter, int befehl)
    {
        Sql = sql;
        Parameter = parameter;
        Befehl = befehl;
        // The types are fixed at creation; TypenGleich shows when parameters have since changed
        // type, which makes Schluessel stale.
        Typen = new uint[parameter.Length];
        for (var i = 0; i < parameter.Length; i++) {
            Typen[i] = PgKodierer.OidVon(parameter[i]);
        }
    }

    public string Sql { get; }
    public PgParameter[] Parameter { get; }
    public uint[] Typen { get; }
    public int Befehl { get; }
    public PgVorbereitung? Vorbereitet { get; set; }
    /// <summary>Der Schlüssel der Anweisung im Wörterbuch der Vorbereitungen.</summary>
    public string Schluessel => _schluessel ??= PgVorbereitungen.Schluessel(Sql, Typen);
    public bool FormateAusCache { get; set; }

    public bool TypenGleich()
    {
        for (var i = 0; i < Parameter.Length; i++) {
            if (PgKodierer.OidVon(Parameter[i]) != Typen[i]) {
                return false;
            }
        }
        return true;
    }
}
