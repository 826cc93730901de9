/*
 * Writes a SELECT, INSERT, UPDATE or DELETE template for a table or view, with placeholders built
 * from the column list. VorlageAsync reads the columns through SpaltenAsync and keeps the writable
 * ones through Beschreibbar. After the header from Skripte.Kopf, it appends one statement followed
 * by GO.
 */
using System.Text;

using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Das Skript einer Tabelle, ihrer Spalten und ihrer Schlüssel sowie der
/// Schablonen einer Tabelle und einer Sicht: die Schablone der Tabelle
/// und der Sicht.
/// </summary>
internal static partial class SkripteTabelle
{
    /// <summary>
    /// Die Spalten einer SELECT-Schablone, je Spalte eine Zeile; ohne
    /// Spalten ein Stern.
    /// </summary>
    internal static string Auswahlliste(IReadOnlyList<Spalte> spalten)
    {
        // The star is a fallback for an empty list; in VorlageAsync, SpaltenAsync throws before
        // that case can occur.
        if (spalten.Count == 0)
            return "*";
        var b = new StringBuilder();
        // Every column after the first starts a new line with a leading comma. Three columns
        // therefore give the first name, then a line break and six spaces with a comma before each
        // of the other two.
        for (int i = 0; i < spalten.Count; i++)
            b.Append(i > 0 ? "\r\n      ," : string.Empty).Append(TsqlText.Klammer(spalten[i].Name));
        return b.ToString();
    }

    private static string Platzhalter(Spalte s) => Skripte.Platzhalter(s.Name, s.TypVorlage);

    /// <summary>
    /// Identity, computed, generated-always, timestamp and rowversion columns are excluded, because
    /// the server fills them and an INSERT or UPDATE naming them would fail.
    /// </summary>
    private static bool Beschreibbar(Spalte s) =>
        !s.Identitaet && !s.Berechnet
        && s.Erzeugt == 0
        && !string.Equals(s.TypName, "timestamp", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(s.TypName, "rowversion", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Eine Anweisungsschablone (SELECT, INSERT, UPDATE oder DELETE) für
    /// eine Tabelle oder Sicht; die Platzhalter tragen Name und Typ der
    /// Spalte.
    /// </summary>
    internal static async ValueTask VorlageAsync(
        StringBuilder b,
        Sitzungskontext k,
        Knotenart art,
        Skripte.Ziel z,
        Skriptart skript,
        TimeProvider zeit,
        CancellationToken ct)
    {
        List<Spalte> spalten = await SpaltenAsync(k, z, ct).ConfigureAwait(false);
        Skripte.Kopf(b, art == Knotenart.Sicht ? "View" : "Table", z.Zweiteilig, zeit);

        // INSERT and UPDATE use only the writable columns, while SELECT lists every column.
        List<Spalte> schreibbar = spalten.FindAll(Beschreibbar);
        switch (skript)
        {
            case Skriptart.Auswaehlen:
                b.Append("SELECT ").Append(Auswahlliste(spalten)).Append("\r\n")
                 .Append("  FROM ").Append(z.Zweiteilig).Append("\r\n");
                break;

            case Skriptart.Einfuegen:
                b.Append("INSERT INTO ").Append(z.Zweiteilig).Append("\r\n");
                // With no writable column, INSERT falls back to DEFAULT VALUES so that the
                // statement stays valid.
                if (schreibbar.Count == 0)
                {
                    b.Append("DEFAULT VALUES").Append("\r\n");
                    break;
                }
                // The column list and the VALUES list use the same indices, so each placeholder
                // sits in its column's position; the last item closes the parenthesis.
                for (int i = 0; i < schreibbar.Count; i++)
                    b.Append(i == 0 ? "           (" : "           ,")
                        .Append(TsqlText.Klammer(schreibbar[i].Name))
                        .Append(i == schreibbar.Count - 1 ? ")" : string.Empty)
                        .Append("\r\n");
                b.Append("     VALUES").Append("\r\n");
                for (int i = 0; i < schreibbar.Count; i++)
                    b.Append(i == 0 ? "           (" : "           ,")
                        .Append(Platzhalter(schreibbar[i]))
                        .Append(i == schreibbar.Count - 1 ? ")" : string.Empty)
                        .Append("\r\n");
                break;

            case Skriptart.Aktualisieren:
                // An UPDATE with no settable column would be invalid, so this case throws instead
                // of writing a template.
                if (schreibbar.Count == 0)
                    throw new InvalidOperationException(
                        "Die Tabelle " + z.Zweiteilig + " hat keine Spalte, die sich ändern lässt.");
                b.Append("UPDATE ").Append(z.Zweiteilig).Append("\r\n");
                for (int i = 0; i < schreibbar.Count; i++)
                    b.Append(i == 0 ? "   SET " : "      ,")
                        .Append(TsqlText.Klammer(schreibbar[i].Name)).Append(" = ")
                        .Append(Platzhalter(schreibbar[i])).Append("\r\n");
                b.Append(" WHERE <Suchbedingungen,,>").Append("\r\n");
                break;

            // Any Skriptart value other than the three above produces a DELETE.
            default:        // Loeschen
                b.Append("DELETE FROM ").Append(z.Zweiteilig).Append("\r\n")
                 .Append("      WHERE <Suchbedingungen,,>").Append("\r\n");
                break;
        }
        b.Append("GO\r\n");
    }
}
