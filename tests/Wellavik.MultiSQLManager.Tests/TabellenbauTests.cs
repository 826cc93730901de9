/*
 * Tests Tabellenbau, which turns a dialect, table columns and either a query design or key and
 * value maps into SELECT, UPDATE, INSERT or DELETE text. The expected strings are compared
 * exactly, including quoting and newlines. Invalid designs and row input are expected to throw
 * ArgumentException.
 */
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Tests;

public class TabellenbauTests
{
    /// <summary>
    /// Pg quotes names in double quotes and values in single quotes with embedded quotes doubled;
    /// Ts copies it and changes only the row limit to TOP.
    /// </summary>
    private static readonly SqlDialekt Pg = new(n => "\"" + n + "\"", (w, _) => "'" + w.Replace("'", "''") + "'",
        Zeilenbegrenzung.Limit, "DEFAULT VALUES");
    private static readonly SqlDialekt Ts = Pg with { Begrenzung = Zeilenbegrenzung.Top };

    /// <summary>
    /// id is the column these tests treat as key, and it is refused as an insert target.
    /// </summary>
    private static readonly Tabellenspalte[] Spalten =
    [
        new("id", "int", false, true, false),
        new("name", "text", true, false, true),
        new("preis", "numeric", true, false, true),
    ];

    /// <summary>
    /// Builds an output column with the alias as its second argument, so callers only name what a
    /// test varies.
    /// </summary>
    private static Entwurfspalte Spalte(string name, Sortierung s = Sortierung.Keine, string filter = "",
        Gruppierung g = Gruppierung.Keine, int folge = 0, string alias = "") =>
        new(name, alias, true, s, folge, filter, g);

    [Fact]
    public void Auswahl_baut_Filter_Sortierung_und_Zeilengrenze_je_Dialekt()
    {
        var entwurf = new Abfrageentwurf(
            [Spalte("name", Sortierung.Absteigend, "O'Brien"), Spalte("preis", filter: "> 5")], false, 10, true);
        // A bare value like O'Brien becomes an equality with an escaped literal, while "> 5" is
        // kept as a comparison. Each condition is parenthesised and joined with AND, and the table
        // name is left unquoted.
        Assert.Equal("SELECT DISTINCT \"name\", \"preis\"\nFROM t\nWHERE (\"name\" = 'O''Brien') AND (\"preis\" > 5)\nORDER BY \"name\" DESC\nLIMIT 10",
            Tabellenbau.Auswahl(Pg, "t", Spalten, entwurf));
        // With TOP the limit moves into the SELECT line after DISTINCT instead of a trailing
        // LIMIT.
        Assert.StartsWith("SELECT DISTINCT TOP (10) \"name\"", Tabellenbau.Auswahl(Ts, "t", Spalten, entwurf));
    }

    [Fact]
    public void Auswahl_gruppiert_und_filtert_Aggregate_im_Having()
    {
        var entwurf = new Abfrageentwurf(
            [Spalte("name"), Spalte("preis", filter: "> 100", g: Gruppierung.Summe)], true, null, false);
        // In a grouped design the plain column goes into GROUP BY, and the summed one gets the
        // alias "Summe von preis". Its filter is applied to SUM in HAVING rather than in WHERE.
        Assert.Equal("SELECT \"name\", SUM(\"preis\") AS \"Summe von preis\"\nFROM t\nGROUP BY \"name\"\nHAVING (SUM(\"preis\") > 100)",
            Tabellenbau.Auswahl(Pg, "t", Spalten, entwurf));
    }

    /// <summary>
    /// Each case adds a second statement, a comment, an unclosed quote or an unbalanced
    /// parenthesis.
    /// </summary>
    [Theory]
    [InlineData("= 1; DROP TABLE t")]
    [InlineData("= 1 -- x")]
    [InlineData("LIKE 'a")]
    [InlineData("< 5)")]
    public void Auswahl_lehnt_Filter_ab_die_mehr_als_vergleichen(string filter) =>
        Assert.Throws<ArgumentException>(() => Tabellenbau.Auswahl(Pg, "t", Spalten,
            new Abfrageentwurf([Spalte("preis", filter: filter)], false, null, false)));

    [Fact]
    public void Auswahl_lehnt_unbekannte_Spalte_und_leere_Ausgabe_ab()
    {
        Assert.Throws<ArgumentException>(() => Tabellenbau.Auswahl(Pg, "t", Spalten,
            new Abfrageentwurf([Spalte("gibtsnicht")], false, null, false)));
        Assert.Throws<ArgumentException>(() => Tabellenbau.Auswahl(Pg, "t", Spalten,
            new Abfrageentwurf([Spalte("name") with { Ausgabe = false }], false, null, false)));
    }

    [Fact]
    public void Auswahl_verknuepft_Tabellen_ueber_ihre_Aliase()
    {
        Tabellenspalte[] kunden = [new("id", "int", false, true, false)];
        Tabellenspalte[] auftraege = [new("kunde", "int", false, false, true)];
        var m = new Mehrtabellenentwurf(
            [new("kunden", "k", kunden), new("auftraege", "a", auftraege)],
            [new("k.id", "a.kunde", Verknuepfungsart.Links)],
            new Abfrageentwurf([Spalte("k.id"), Spalte("a.kunde")], false, null, false));
        // Columns are written as alias and name, each quoted separately, and Links becomes LEFT
        // JOIN with the ON condition taken from the link.
        Assert.Equal("SELECT \"k\".\"id\", \"a\".\"kunde\"\nFROM kunden AS \"k\"\nLEFT JOIN auftraege AS \"a\" ON \"k\".\"id\" = \"a\".\"kunde\"",
            Tabellenbau.Auswahl(Pg, m));
        // Eine Tabelle ohne Verknüpfung zu einer früheren wird abgelehnt.
        Assert.Throws<ArgumentException>(() => Tabellenbau.Auswahl(Pg, m with { Verknuepfungen = [] }));
    }

    [Fact]
    public void Zeilenanweisungen_finden_die_Zeile_ueber_den_Schluessel()
    {
        // Key and new values are quoted as literals even for the int column.
        var schluessel = new Dictionary<string, string> { ["id"] = "7" };
        Assert.Equal("UPDATE t\nSET \"name\" = 'x'\nWHERE \"id\" = '7'",
            Tabellenbau.Aendern(Pg, "t", Spalten, schluessel, new Dictionary<string, string> { ["name"] = "x" }));
        // Insert columns follow the order of Spalten, not the order in which the map was filled.
        Assert.Equal("INSERT INTO t (\"name\", \"preis\")\nVALUES ('a', '2')",
            Tabellenbau.Einfuegen(Pg, "t", Spalten, new Dictionary<string, string> { ["preis"] = "2", ["name"] = "a" }));
        Assert.Equal("INSERT INTO t DEFAULT VALUES", Tabellenbau.Einfuegen(Pg, "t", Spalten, new Dictionary<string, string>()));
        // A null key value turns the match into IS NULL, since = NULL would match no row.
        Assert.Equal("DELETE FROM t\nWHERE \"id\" IS NULL",
            Tabellenbau.Loeschen(Pg, "t", Spalten, new Dictionary<string, string> { ["id"] = null! }));
    }

    [Fact]
    public void Zeilenanweisungen_verweigern_fehlenden_Schluessel_und_nicht_schreibbare_Spalten()
    {
        Tabellenspalte[] ohneSchluessel = [new("name", "text", true, false, true)];
        // A table without a key column is not editable, and the reason names the missing primary
        // key.
        Assert.False(Tabellenbau.Bearbeitbar(ohneSchluessel, out var grund));
        Assert.Contains("Primärschlüssel", grund);
        Assert.Throws<ArgumentException>(() => Tabellenbau.Loeschen(Pg, "t", ohneSchluessel, new Dictionary<string, string>()));
        // The key column exists, but no key value is given.
        Assert.Throws<ArgumentException>(() => Tabellenbau.Loeschen(Pg, "t", Spalten, new Dictionary<string, string>()));
        Assert.Throws<ArgumentException>(() => Tabellenbau.Einfuegen(Pg, "t", Spalten, new Dictionary<string, string> { ["id"] = "1" }));
    }
}
