/*
 * Defines the query options offered in the options dialog, grouped under three dialog paths, and
 * turns chosen values into a SET script. Skript first has Core.Abfrageoptionen.Pruefe check the
 * values against Liste. It then writes one SET line per option in Liste order, placing NOEXEC and
 * PARSEONLY in batches of their own around the rest. The batches are joined with GO lines, the
 * form that Stapeltrenner.Teile splits at.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Die vom Benutzer wählbaren Abfrageoptionen dieser Datenbank im Optionsdialog und
/// ihre Übertragung in ein SET-Skript.
/// </summary>
internal static class TsqlOptionen
{
    private const string Allgemein = "Ausführung/Allgemein";
    private const string Erweitert = "Ausführung/Erweitert";
    private const string Ansi = "Ausführung/ANSI";

    /// <summary>
    /// Choices for the ISOLATION entry, written as they follow SET TRANSACTION ISOLATION LEVEL.
    /// </summary>
    private static readonly string[] Isolationsstufen = ["READ UNCOMMITTED", "READ COMMITTED", "REPEATABLE READ", "SNAPSHOT", "SERIALIZABLE"];

    /// <summary>
    /// Each entry lists, in order: the key Skript looks up, a dialog group, the statement text, the
    /// kind, the default as text, the choices for Auswahl entries, the numeric range for Zahl
    /// entries, and a description or null.
    /// </summary>
    internal static readonly IReadOnlyList<Core.Abfrageoption> Liste =
    [
        new("ROWCOUNT", Allgemein, "SET ROWCOUNT", Core.Optionsart.Zahl, "0", null, 0, 2_147_483_647, "Nach so vielen Zeilen endet eine Abfrage; 0 heisst ohne Grenze."),
        new("TEXTSIZE", Allgemein, "SET TEXTSIZE", Core.Optionsart.Zahl, "2147483647", null, 0, 2_147_483_647, "Grösste Länge von varchar(max), nvarchar(max), varbinary(max), text und image in Bytes."),
        new("NOCOUNT", Erweitert, "SET NOCOUNT", Core.Optionsart.Schalter, "0", null, null, null, "Keine Meldung „(n Zeilen betroffen)“."),
        new("NOEXEC", Erweitert, "SET NOEXEC", Core.Optionsart.Schalter, "0", null, null, null, "Abfragen nur übersetzen, nicht ausführen."),
        new("PARSEONLY", Erweitert, "SET PARSEONLY", Core.Optionsart.Schalter, "0", null, null, null, "Abfragen nur auf die Syntax prüfen."),
        new("CONCAT_NULL_YIELDS_NULL", Erweitert, "SET CONCAT_NULL_YIELDS_NULL", Core.Optionsart.Schalter, "1", null, null, null, null),
        new("ARITHABORT", Erweitert, "SET ARITHABORT", Core.Optionsart.Schalter, "1", null, null, null, "Abbruch bei Überlauf und Division durch null."),
        new("STATISTICS_TIME", Erweitert, "SET STATISTICS TIME", Core.Optionsart.Schalter, "0", null, null, null, "Zeiten für Übersetzen und Ausführen als Meldung."),
        new("STATISTICS_IO", Erweitert, "SET STATISTICS IO", Core.Optionsart.Schalter, "0", null, null, null, "Lesevorgänge je Tabelle als Meldung."),
        new("ISOLATION", Erweitert, "SET TRANSACTION ISOLATION LEVEL", Core.Optionsart.Auswahl, "READ COMMITTED", Isolationsstufen, null, null, null),
        new("DEADLOCK_PRIORITY", Erweitert, "SET DEADLOCK_PRIORITY", Core.Optionsart.Auswahl, "NORMAL", ["LOW", "NORMAL", "HIGH"], null, null, null),
        new("LOCK_TIMEOUT", Erweitert, "SET LOCK_TIMEOUT", Core.Optionsart.Zahl, "-1", null, -1, 2_147_483_647, "Wartezeit auf eine Sperre in Millisekunden; -1 heisst ohne Grenze."),
        new("QUERY_GOVERNOR_COST_LIMIT", Erweitert, "SET QUERY_GOVERNOR_COST_LIMIT", Core.Optionsart.Zahl, "0", null, 0, 2_147_483_647, "Höchste geschätzte Kosten einer Abfrage; 0 heisst ohne Grenze."),
        new("XACT_ABORT", Erweitert, "SET XACT_ABORT", Core.Optionsart.Schalter, "0", null, null, null, "Bei einem Laufzeitfehler die ganze Transaktion zurücksetzen."),
        new("IMPLICIT_TRANSACTIONS", Erweitert, "SET IMPLICIT_TRANSACTIONS", Core.Optionsart.Schalter, "0", null, null, null, null),
        new("QUOTED_IDENTIFIER", Ansi, "SET QUOTED_IDENTIFIER", Core.Optionsart.Schalter, "1", null, null, null, null),
        new("ANSI_PADDING", Ansi, "SET ANSI_PADDING", Core.Optionsart.Schalter, "1", null, null, null, null),
        new("ANSI_WARNINGS", Ansi, "SET ANSI_WARNINGS", Core.Optionsart.Schalter, "1", null, null, null, null),
        new("ANSI_NULLS", Ansi, "SET ANSI_NULLS", Core.Optionsart.Schalter, "1", null, null, null, null),
        new("ANSI_NULL_DFLT_ON", Ansi, "SET ANSI_NULL_DFLT_ON", Core.Optionsart.Schalter, "1", null, null, null, null),
        new("CURSOR_CLOSE_ON_COMMIT", Ansi, "SET CURSOR_CLOSE_ON_COMMIT", Core.Optionsart.Schalter, "0", null, null, null, null),
    ];

    /// <summary>
    /// Das SET-Skript der geprüften Optionen, je Zeile „… ON;“, „… OFF;“ oder „… Wert;“;
    /// ausgeschaltete NOEXEC und PARSEONLY stehen zuerst, eingeschaltete zuletzt, die Stapel
    /// durch GO getrennt.
    /// </summary>
    internal static string Skript(IReadOnlyDictionary<string, string> werte)
    {
        ArgumentNullException.ThrowIfNull(werte);
        // From here on only the values returned by the check are used; options absent from that
        // result produce no line.
        werte = Core.Abfrageoptionen.Pruefe(Liste, werte);
        var neuZuerst = new List<string>();
        var block = new StringBuilder();
        var neuDanach = new List<string>();
        foreach (var option in Liste)
        {
            if (!werte.TryGetValue(option.Schluessel, out var wert)) continue;
            // A switch is ON only for the value "1"; any other value gives OFF. Numbers and
            // choices are appended unchanged, e.g. SET LOCK_TIMEOUT 5000;.
            var zeile = option.Art == Core.Optionsart.Schalter ? option.Text + (wert == "1" ? " ON;" : " OFF;") : option.Text + " " + wert + ";";
            // With NOEXEC or PARSEONLY on, SQL Server compiles or parses later statements without
            // running them. Turning them off therefore comes before the other SET lines, and
            // turning them on comes after them, each in its own batch.
            if (option.Schluessel is "NOEXEC" or "PARSEONLY")
            {
                // Insert(0) reverses the list order among those switched on, so with both on
                // PARSEONLY comes first and NOEXEC last.
                if (wert == "1") neuDanach.Insert(0, zeile); else neuZuerst.Add(zeile);
            }
            else block.Append(zeile).Append("\r\n");
        }
        // Room for each NOEXEC or PARSEONLY line plus the one shared block.
        var bloecke = new List<string>(neuZuerst.Count + neuDanach.Count + 1);
        bloecke.AddRange(neuZuerst.Select(b => b + "\r\n"));
        if (block.Length > 0) bloecke.Add(block.ToString());
        bloecke.AddRange(neuDanach.Select(b => b + "\r\n"));
        // Every block ends with CRLF, so each GO lands on its own line. If the checked values are
        // only NOEXEC 0, PARSEONLY 1 and ROWCOUNT 0, the result is SET NOEXEC OFF;, GO, SET
        // ROWCOUNT 0;, GO, SET PARSEONLY ON;. With no values the result is empty.
        return string.Join("GO\r\n", bloecke);
    }
}
