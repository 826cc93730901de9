using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using Wellavik.Data.MySql;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Skripte zu Objekten von MySQL und MariaDB; die Definitionen liest das Plugin vom Server.
/// </summary>
internal static class Skripte
{
    /// <summary>Zeilentrenner des Skriptes.</summary>
    internal const char Umbruch = '\n';

    /// <summary>Zeilen einer Abfrage für das Skript; mehr nimmt das Plugin nicht an.</summary>
    internal const int MaxZeilen = 100000;

    /// <summary>Zeichen eines Textes im Skript; längere Werte nimmt das Plugin nicht an.</summary>
    internal const int MaxText = 32 * 1024 * 1024;

    /// <summary>Zeitangabe im Kopf jedes Skriptes, unabhängig von der Kultur.</summary>
    internal const string Datumsformat = "M/d/yyyy h:mm:ss tt";

    /// <summary>Ob es zum Knoten ein Skript der Art gibt.</summary>
    internal static bool Unterstuetzt(Knoten knoten, Skriptart skript)
    {
        // Create, drop, and drop-and-create apply to every supported kind; alter is offered only
        // for views.
        bool ddl = skript is Skriptart.Erstellen or Skriptart.Loeschen or Skriptart.LoeschenUndErstellen;
        return knoten.Art switch
        {
            Knotenart.Tabelle => ddl || skript is Skriptart.Auswaehlen or Skriptart.Einfuegen or Skriptart.Aktualisieren or Skriptart.Entfernen,
            Knotenart.Sicht => ddl || skript is Skriptart.Aendern or Skriptart.Auswaehlen,
            Knotenart.Prozedur or Knotenart.Funktion => ddl || skript is Skriptart.Ausfuehren,
            Knotenart.Datenbank or Knotenart.Index
                or Knotenart.Trigger or Knotenart.Ereignis or Knotenart.Sequenz => ddl,
            _ => false,
        };
    }

    /// <summary>
    /// Erzeugt ein Skript der Art zum Knoten.
    /// </summary>
    internal static async ValueTask<string> ErzeugeAsync(Sitzungskontext kontext, Knoten objekt,
                                                          Skriptart art, TimeProvider zeit,
                                                          CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentNullException.ThrowIfNull(objekt);
        ArgumentNullException.ThrowIfNull(zeit);
        // This check runs before Ziel.Von, so an unsupported kind fails with NotSupportedException
        // even if the node lacks a name or database.
        if (!Unterstuetzt(objekt, art))
        {
            throw new NotSupportedException(
                $"Für {objekt.Art} gibt es bei MySQL und MariaDB kein Skript der Art {art}.");
        }
        Ziel z = Ziel.Von(objekt);
        DbConnection verbindung = kontext.Verbindung;
        StringBuilder b = new(capacity: 1024);

        // USE in Anführungszeichen nimmt der Server für einen Datenbanknamen; dem Client schreibt
        // ein Zeilenumbruch den Befehl entzwei, und wie er den Namen dann liest, ist nicht festgelegt.
        if (objekt.Art != Knotenart.Datenbank)
        {
            // The name is checked before anything is appended. A rejected name throws, so no
            // partial script is returned.
            if (UseSperre(z.Db) is { } warum) { throw new InvalidOperationException(warum); }
            b.Append("USE ").Append(MyText.Bezeichner(z.Db)).Append(';').Append(Umbruch);
        }
        switch (art)
        {
            case Skriptart.Erstellen or Skriptart.Aendern or Skriptart.Loeschen or Skriptart.LoeschenUndErstellen:
                await SkripteObjekte.DdlAsync(b, verbindung, objekt.Art, z, art, zeit, ct).ConfigureAwait(false);
                break;
            case Skriptart.Ausfuehren:
                await SkripteObjekte.AufrufAsync(b, verbindung, objekt.Art, z, zeit, ct).ConfigureAwait(false);
                break;
            default:
                await SkripteObjekte.VorlageAsync(b, verbindung, objekt.Art, z, art, zeit, ct).ConfigureAwait(false);
                break;
        }
        return b.ToString();
    }

    /// <summary>
    /// Warum der Name der Datenbank keine Zeile <c>USE</c> trägt, oder <c>null</c>, wenn er eine
    /// trägt. Ein Zeilenumbruch, ein Steuerzeichen oder ein Backtick im Namen sperrt die Zeile.
    /// </summary>
    internal static string? UseSperre(string datenbank)
    {
        foreach (char z in datenbank)
        {
            // IsControl already covers line feed, carriage return, tab and the other C0 and C1
            // codes. The line and paragraph separators U+2028 and U+2029 are not control
            // characters, so they are listed explicitly.
            if (char.IsControl(z) || z is '`' or '\u0085' or '\u2028' or '\u2029')
            {
                return "Der Name der Datenbank enthält einen Zeilenumbruch, ein Steuerzeichen oder "
                    + "einen Backtick. Eine Zeile USE mit diesem Namen liest der mysql-Client als "
                    + "eigenen Befehl, und wie er den Namen dort liest, ist nicht festgelegt; das "
                    + "Plugin schreibt darum kein Skript mit USE für diese Datenbank.";
            }
        }
        return null;
    }

    /// <summary>Kopf eines Skriptes mit Objektart, Name und Zeit.</summary>
    internal static void Kopf(StringBuilder b, string objektart, string name, TimeProvider zeit)
    {
        b.Append("-- Object: ").Append(MyText.Entschaerfe(objektart)).Append(' ')
            .Append(MyText.Entschaerfe(name))
            .Append("    Script Date: ")
            .Append(zeit.GetLocalNow().ToString(Datumsformat, CultureInfo.InvariantCulture))
            .Append(Umbruch);
    }

    internal static string PlatzhalterText(string text, bool kommaErlauben = false)
    {
        // Replacement runs on the output of Entschaerfe, so it also catches characters that call
        // leaves in.
        StringBuilder b = new(MyText.Entschaerfe(text));
        for (int i = 0; i < b.Length; i++)
        {
            // Quotes, semicolons, backslashes, hash, backticks and angle brackets become '_' so
            // the placeholder cannot end early or break the surrounding SQL text.
            if (b[i] is '"' or '#' or ';' or '\'' or '\\' or '`' or '<' or '>'
                || (b[i] == ',' && !kommaErlauben))
            {
                b[i] = '_';
            }
        }
        return b.ToString();
    }

    /// <summary>
    /// The comma separates name and type inside the placeholder, so only the type keeps its commas.
    /// For example, name "a,b" with type "decimal(10,2)" gives "&lt;a_b, decimal(10,2),&gt;" if
    /// Entschaerfe leaves both unchanged.
    /// </summary>
    internal static string Platzhalter(string name, string typ) => $"<{PlatzhalterText(name)}, {PlatzhalterText(typ, kommaErlauben: true)},>";

    /// <summary>
    /// The invariant culture keeps digits and the minus sign independent of the machine's culture.
    /// </summary>
    internal static string Zahl(long zahl) => zahl.ToString(CultureInfo.InvariantCulture);

    internal static async ValueTask<(string[] Kopf, List<string?[]> Zeilen)> LiesAsync(DbConnection verbindung, string text,
                                                                                      (string Name, string? Wert)[] parameter,
                                                                                      CancellationToken ct)
    {
        // Das Ergebnis geht im Hauptspeicher komplett auf; Zeilen und Textlänge sind begrenzt.
        await using DbCommand befehl = verbindung.CreateCommand();
        befehl.CommandText = text;
        // Values travel as command parameters, never spliced into the command text.
        foreach ((string name, string? wert) in parameter)
        {
            DbParameter dbParameter = befehl.CreateParameter();
            dbParameter.ParameterName = name;
            dbParameter.Value = wert;
            befehl.Parameters.Add(dbParameter);
        }
        await using DbDataReader leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // Column names are read before any row, so an empty result still returns its header.
        string[] kopf = new string[leser.FieldCount];
        for (int i = 0; i < kopf.Length; i++)
        {
            kopf[i] = leser.GetName(i);
        }
        List<string?[]> zeilen = new();
        while (await leser.ReadAsync(ct).ConfigureAwait(false))
        {
            // The check runs after a row has been read, so exactly MaxZeilen rows are accepted and
            // reading one more row throws.
            if (zeilen.Count >= MaxZeilen)
            {
                throw new InvalidOperationException($"Die Abfrage für das Skript liefert mehr als {MaxZeilen.ToString(CultureInfo.InvariantCulture)} Zeilen.");
            }
            string?[] zeile = new string?[kopf.Length];
            for (int i = 0; i < zeile.Length; i++)
            {
                if (!leser.IsDBNull(i))
                {
                    // A NULL column stays null in the row. A non-null value that Roh cannot return
                    // within MaxText throws instead of being truncated.
                    zeile[i] = Leserhilfen.Roh(leser, i, kopf.Length, MaxText)
                        ?? throw new InvalidOperationException($"Der Text in der Spalte \"{MyText.Entschaerfe(kopf[i])}\" ist länger als {MaxText.ToString(CultureInfo.InvariantCulture)} Zeichen oder unlesbar.");
                }
            }
            zeilen.Add(zeile);
        }
        return (kopf, zeilen);
    }

    /// <summary>
    /// Die Definition, die eine Abfrage mit höchstens einer Zeile liefert, aus der <paramref name="spalte"/>.
    /// </summary>
    internal static async ValueTask<string> ZeigeAsync(DbConnection verbindung, string befehl, string spalte, string was, CancellationToken ct)
    {
        (string[] Kopf, List<string?[]> Zeilen) ergebnis;
        try
        {
            ergebnis = await LiesAsync(verbindung, befehl, Array.Empty<(string Name, string? Wert)>(), ct).ConfigureAwait(false);
        }
        catch (MySqlException fehler) when (fehler.IsServerError && verbindung.State == ConnectionState.Open)
        {
            throw new InvalidOperationException($"Der Server liefert die Definition von {MyText.Entschaerfe(was)} nicht (Fehler {fehler.Number.ToString(CultureInfo.InvariantCulture)}): das Objekt gibt es nicht (mehr), oder der Server kennt die Anfrage nicht.", fehler);
        }
        var (Kopf, Zeilen) = ergebnis;
        // Column names are matched case-insensitively, and the first match wins.
        int index = Array.FindIndex(Kopf, (string s) => string.Equals(s, spalte, StringComparison.OrdinalIgnoreCase));
        // Only the first row is used; further rows are ignored. A missing column and an empty
        // result give the same error.
        if (index < 0 || Zeilen.Count == 0)
        {
            throw new InvalidOperationException($"Der Server liefert die Definition von {MyText.Entschaerfe(was)} nicht in der Spalte „{spalte}“.");
        }
        string? definition = Zeilen[0][index];
        // Both null and the empty string count as no definition.
        if (definition is not { Length: > 0 })
        {
            throw new InvalidOperationException("Der Server liefert die Definition von " + MyText.Entschaerfe(was) + " nicht: ohne Recht auf das Objekt zeigt er sie nicht (die Spalte ist leer).");
        }

        return definition;
    }

    /// <summary>
    /// Wohin ein Skript gehört: Datenbank, Name des Objektes und die Tabelle, zu der es gehört.
    /// </summary>
    internal sealed record Ziel(string? Datenbank, string? Name, string? Eltern)
    {
        /// <summary>Datenbank des Knotens.</summary>
        public string Db => Datenbank ?? throw new ArgumentException("Dem Knoten fehlt die Datenbank.");

        /// <summary>Name des Objektes.</summary>
        public string N => Name ?? throw new ArgumentException("Dem Knoten fehlt der Name.");

        /// <summary>Tabelle des Knotens.</summary>
        public string E => Eltern ?? throw new ArgumentException("Dem Knoten fehlt die Tabelle.");

        /// <summary>
        /// Das Objekt des Knotens mit Datenbank, Namen und Tabelle; wirft, wenn dem Knoten ein Teil
        /// fehlt.
        /// </summary>
        internal static Ziel Von(Knoten knoten)
        {
            Objektname objekt = knoten.Objekt
                ?? throw new ArgumentException($"Der Knoten \"{knoten.Kennung}\" ({knoten.Art}) trägt kein Objekt.", nameof(knoten));
            Ziel ziel = new(objekt.Datenbank, objekt.Name, objekt.Eltern);
            // Empty strings fail like null. An index also needs the owning table, while a database
            // needs only its name.
            bool genug = knoten.Art switch
            {
                Knotenart.Datenbank => ziel.Datenbank is { Length: > 0 },
                Knotenart.Index
                    => ziel.Datenbank is { Length: > 0 } && ziel.Name is { Length: > 0 } && ziel.Eltern is { Length: > 0 },
                _ => ziel.Datenbank is { Length: > 0 } && ziel.Name is { Length: > 0 },
            };
            return genug ? ziel : throw new ArgumentException($"Dem Knoten \"{knoten.Kennung}\" ({knoten.Art}) fehlt Datenbank, Name oder Tabelle für ein Skript.", nameof(knoten));
        }

        /// <summary>Bezeichner des Objektes, zweiteilig aus Datenbank und Name.</summary>
        public string Zweiteilig => MyText.Zweiteilig(Db, N);
    }
}
