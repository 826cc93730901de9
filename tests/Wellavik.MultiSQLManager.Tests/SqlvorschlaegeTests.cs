/*
 * Tests the completion, signature-help and quick-info lookups of Sqlvorschlaege, each given a
 * query text, a caret offset and a fixed catalog, and checks what is found at that offset.
 */
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Tests;

public class SqlvorschlaegeTests
{
    /// <summary>
    /// Kunde has two columns and Auftrag one, both named Nummer in part; Rabatt is a function
    /// returning money and Bestelle a procedure with no return type.
    /// </summary>
    private static readonly Sqlkatalog Katalog = new(
        [new("dbo", "Kunde", "Name", "nvarchar"), new("dbo", "Kunde", "Nummer", "int"), new("dbo", "Auftrag", "Nummer", "int")],
        [new("dbo", "Rabatt", "FUNCTION", ["@betrag money", "@satz int"], "money"), new("dbo", "Bestelle", "PROCEDURE", ["@kunde int"], null)]);

    [Fact]
    public void Vorschlaege_nennen_die_Spalten_hinter_einem_Alias()
    {
        const string text = "SELECT k.Na FROM dbo.Kunde k";
        var liste = Sqlvorschlaege.Vorschlaege(text, "SELECT k.Na".Length, Katalog);
        // Offset 9 is where "Na" begins after "k.", so only the typed prefix is to be replaced.
        Assert.Equal(9, liste.Start);
        var eintrag = Assert.Single(liste.Eintraege);
        // Alias k resolves to Kunde, and only Name of its two columns starts with "Na".
        Assert.Equal(("Name", Vorschlagsart.Spalte, "nvarchar"), (eintrag.Text, eintrag.Art, eintrag.Detail));
        // In einer Zeichenkette oder einem Kommentar gibt es keine Vorschläge.
        Assert.Empty(Sqlvorschlaege.Vorschlaege("SELECT 'k.Na", 12, Katalog).Eintraege);
        Assert.Empty(Sqlvorschlaege.Vorschlaege("-- k.Na", 7, Katalog).Eintraege);
    }

    [Fact]
    public void Signatur_zaehlt_die_Kommas_nur_auf_der_Aufrufebene()
    {
        // The comma inside ISNULL(...) sits one level deeper, so only the comma after its closing
        // parenthesis counts.
        const string text = "SELECT dbo.Rabatt(ISNULL(a, 0), ";
        var signatur = Sqlvorschlaege.Signatur(text, text.Length, Katalog);
        Assert.NotNull(signatur);
        Assert.Equal(("dbo.Rabatt", 1, "money"), (signatur.Name, signatur.AktiverParameter, signatur.Rueckgabe));
        // EXEC without parentheses still yields a signature, starting at parameter 0, and the
        // unqualified name is found.
        Assert.Equal(0, Sqlvorschlaege.Signatur("EXEC Bestelle ", 14, Katalog)?.AktiverParameter);
        // A parenthesis not preceded by a known routine gives no signature.
        Assert.Null(Sqlvorschlaege.Signatur("SELECT (1, ", 11, Katalog));
    }

    [Fact]
    public void Kurzinfo_beschreibt_Spalte_Tabelle_und_Routine()
    {
        const string text = "SELECT a.Nummer FROM Kunde k JOIN Auftrag a ON 1=1";
        // Offset 10 falls inside Nummer after "a.", and alias a picks Auftrag although Kunde also
        // has a Nummer column.
        Assert.Equal("Spalte dbo.Auftrag.Nummer (int)", Sqlvorschlaege.Kurzinfo(text, 10, Katalog));
        // Offset 23 falls inside Kunde.
        Assert.Equal("Tabelle dbo.Kunde (2 Spalten)", Sqlvorschlaege.Kurzinfo(text, 23, Katalog));
        Assert.Equal("Prozedur dbo.Bestelle(@kunde int)", Sqlvorschlaege.Kurzinfo("EXEC Bestelle", 7, Katalog));
        Assert.Null(Sqlvorschlaege.Kurzinfo("SELECT Rabatt FROM x", 9, Katalog));
    }
}
