/*
 * Turns a map of option keys to values into a T-SQL script of SET statements for a SqlServer
 * session. Liste declares each option's key, group, statement text, kind, default and limits.
 * Skript checks the values with Abfrageoptionen.Pruefe and then walks Liste in its order, so the
 * order of Liste fixes the order of the statements. NOEXEC and PARSEONLY each get their own batch
 * around the common header, and batches are joined with GO lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer
{
    /// <summary>
    /// Sitzungsoptionen fuer eine SqlServer-Oberflaeche. Der Skriptkopf steht vor jeder
    /// Abfrage, an der Verbindung wird nichts gesetzt. NOEXEC und PARSEONLY stehen je in
    /// einem eigenen Batch: ausgeschaltet vor dem Kopf, eingeschaltet nach ihm.
    /// </summary>
    internal static class TsqlOptionen
    {
        /// <summary>
        /// Group paths under which the options in Liste are filed.
        /// </summary>
        private const string Allgemein = "Ausführung/Allgemein";
        private const string Erweitert = "Ausführung/Erweitert";
        private const string Ansi = "Ausführung/ANSI";

        /// <summary>
        /// Der Skriptkopf zu den gesetzten Optionen. NOEXEC und PARSEONLY kommen in einem
        /// eigenen Batch an den Server: ausgeschaltet vor dem Kopf, eingeschaltet nach ihm,
        /// damit der Kopf selbst noch ausgefuehrt wird.
        /// </summary>
        internal static string Skript(IReadOnlyDictionary<string, string> werte)
        {
            ArgumentNullException.ThrowIfNull(werte);
            // The loop reads only the checked map, and only keys that appear in Liste, so a key
            // missing from Liste never reaches the script.
            werte = Abfrageoptionen.Pruefe(Liste, werte);
            var vorher = new List<string>();
            var kopf = new StringBuilder();
            var nachher = new List<string>();
            foreach (var option in Liste)
            {
                if (!werte.TryGetValue(option.Schluessel, out var wert))
                    continue;
                // For a Wahrheit option, only "1" gives ON and any other value gives OFF; other
                // kinds append the value after a space, e.g. LOCK_TIMEOUT "5000" gives "SET
                // LOCK_TIMEOUT 5000;".
                var anweisung = option.Art == Optionsart.Wahrheit
                    ? option.Text + (wert == "1" ? " ON;" : " OFF;")
                    : option.Text + " " + wert + ";";
                switch (option.Schluessel)
                {
                    case "NOEXEC":
                    case "PARSEONLY":
                        // Insert(0) reverses the list order for the ON batches, so with both set
                        // to "1" the script ends with SET PARSEONLY ON before SET NOEXEC ON, and
                        // the header still runs before either.
                        if (wert == "1") nachher.Insert(0, anweisung);
                        else vorher.Add(anweisung);
                        break;
                    default:
                        // Every header statement has its own line, and the whole header forms a
                        // single batch.
                        kopf.Append(anweisung).Append("\r\n");
                        break;
                }
            }
            // Capacity covers every OFF batch, every ON batch and the one header batch.
            var teile = new List<string>(vorher.Count + nachher.Count + 1);
            teile.AddRange(vorher.Select(v => v + "\r\n"));
            // When no ordinary option is set, no header batch is added. With no values at all the
            // result is an empty string.
            if (kopf.Length > 0)
                teile.Add(kopf.ToString());
            teile.AddRange(nachher.Select(n => n + "\r\n"));
            // Example: NOCOUNT "1" and NOEXEC "1" give "SET NOCOUNT ON;\r\nGO\r\nSET NOEXEC
            // ON;\r\n", with no GO after the final batch.
            return string.Join("GO\r\n", teile);
        }

        /// <summary>
        /// Allowed values for the ISOLATION option, in the order they are offered.
        /// </summary>
        private static readonly string[] Isolationsstufen =
[
            "READ UNCOMMITTED",
            "READ COMMITTED",
            "REPEATABLE READ",
            "SNAPSHOT",
            "SERIALIZABLE",
        ];

        /// <summary>
        /// The order here sets the statement order in Skript. TEXTSIZE's default is int.MaxValue
        /// written in invariant culture, and LOCK_TIMEOUT alone accepts -1.
        /// </summary>
        internal static readonly IReadOnlyList<Abfrageoption> Liste =
        [
            new("ROWCOUNT", Allgemein, "SET ROWCOUNT", Optionsart.Zahl, "0",
                Minimum: 0, Maximum: int.MaxValue,
                Hilfe: "Nach so vielen Zeilen endet eine Abfrage; 0 heisst ohne Grenze."),
            new("TEXTSIZE", Allgemein, "SET TEXTSIZE", Optionsart.Zahl, int.MaxValue.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Minimum: 0, Maximum: int.MaxValue,
                Hilfe: "Grösste Länge von varchar(max), nvarchar(max), varbinary(max), text und image in Bytes."),

            new("NOCOUNT", Erweitert, "SET NOCOUNT", Optionsart.Wahrheit, "0",
                Hilfe: "Keine Meldung „(n Zeilen betroffen)“."),
            new("NOEXEC", Erweitert, "SET NOEXEC", Optionsart.Wahrheit, "0",
                Hilfe: "Abfragen nur übersetzen, nicht ausführen."),
            new("PARSEONLY", Erweitert, "SET PARSEONLY", Optionsart.Wahrheit, "0",
                Hilfe: "Abfragen nur auf die Syntax prüfen."),
            new("CONCAT_NULL_YIELDS_NULL", Erweitert, "SET CONCAT_NULL_YIELDS_NULL", Optionsart.Wahrheit, "1"),
            new("ARITHABORT", Erweitert, "SET ARITHABORT", Optionsart.Wahrheit, "1",
                Hilfe: "Abbruch bei Überlauf und Division durch null."),
            new("STATISTICS_TIME", Erweitert, "SET STATISTICS TIME", Optionsart.Wahrheit, "0",
                Hilfe: "Zeiten für Übersetzen und Ausführen als Meldung."),
            new("STATISTICS_IO", Erweitert, "SET STATISTICS IO", Optionsart.Wahrheit, "0",
                Hilfe: "Lesevorgänge je Tabelle als Meldung."),
            new("ISOLATION", Erweitert, "SET TRANSACTION ISOLATION LEVEL", Optionsart.Auswahl, "READ COMMITTED",
                Werte: Isolationsstufen),
            new("DEADLOCK_PRIORITY", Erweitert, "SET DEADLOCK_PRIORITY", Optionsart.Auswahl, "NORMAL",
                Werte: new[] { "LOW", "NORMAL", "HIGH" }),
            new("LOCK_TIMEOUT", Erweitert, "SET LOCK_TIMEOUT", Optionsart.Zahl, "-1",
                Minimum: -1, Maximum: int.MaxValue,
                Hilfe: "Wartezeit auf eine Sperre in Millisekunden; -1 heisst ohne Grenze."),
            new("QUERY_GOVERNOR_COST_LIMIT", Erweitert, "SET QUERY_GOVERNOR_COST_LIMIT", Optionsart.Zahl, "0",
                Minimum: 0, Maximum: int.MaxValue,
                Hilfe: "Höchste geschätzte Kosten einer Abfrage; 0 heisst ohne Grenze."),
            new("XACT_ABORT", Erweitert, "SET XACT_ABORT", Optionsart.Wahrheit, "0",
                Hilfe: "Bei einem Laufzeitfehler die ganze Transaktion zurücksetzen."),
            new("IMPLICIT_TRANSACTIONS", Erweitert, "SET IMPLICIT_TRANSACTIONS", Optionsart.Wahrheit, "0"),

            new("QUOTED_IDENTIFIER", Ansi, "SET QUOTED_IDENTIFIER", Optionsart.Wahrheit, "1"),
            new("ANSI_PADDING", Ansi, "SET ANSI_PADDING", Optionsart.Wahrheit, "1"),
            new("ANSI_WARNINGS", Ansi, "SET ANSI_WARNINGS", Optionsart.Wahrheit, "1"),
            new("ANSI_NULLS", Ansi, "SET ANSI_NULLS", Optionsart.Wahrheit, "1"),
            new("ANSI_NULL_DFLT_ON", Ansi, "SET ANSI_NULL_DFLT_ON", Optionsart.Wahrheit, "1"),
            new("CURSOR_CLOSE_ON_COMMIT", Ansi, "SET CURSOR_CLOSE_ON_COMMIT", Optionsart.Wahrheit, "0"),
        ];
    }
}
