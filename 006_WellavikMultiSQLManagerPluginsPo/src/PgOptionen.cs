/*
 * Declares the PostgreSQL session settings offered as query options and turns chosen values into a
 * script of SET statements. Skript first checks the values with Abfrageoptionen.Pruefe against
 * this same Liste. It then walks Liste in order, so the script follows the list order and not the
 * order of the dictionary. An option with no value after the check gets no line.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Die Verbindungsoptionen des PostgreSQL und das Sitzungsskript ihrer Werte.
/// </summary>
/// <remarks>
/// Ein Wert aus einer Auswahlliste wird quotiert, ein Hochkomma im Wert verdoppelt.
/// Schalter werden zu <c>on</c>/<c>off</c>, Zahlen stehen unverändert.
/// </remarks>
internal static class PgOptionen
{
    /// <summary>
    /// Group paths under which the options are filed: the three timeouts go under Allgemein, the
    /// rest under Erweitert.
    /// </summary>
    private const string Allgemein = "Ausführung/Allgemein";
    private const string Erweitert = "Ausführung/Erweitert";

    /// <summary>Die Einstellungsliste.</summary>
    internal static readonly IReadOnlyList<Abfrageoption> Liste =
    [
        // Zeitgrenzen in Millisekunden, 0 heisst ohne Grenze.
        new(
            "statement_timeout",
            Allgemein,
            "Zeitlimit einer Anweisung (statement_timeout, ms)",
            Optionsart.Zahl,
            "0",
            null,
            0,
            int.MaxValue,
            "0 heisst ohne Grenze."),

        new(
            "lock_timeout",
            Allgemein,
            "Wartezeit auf eine Sperre (lock_timeout, ms)",
            Optionsart.Zahl,
            "0",
            null,
            0,
            int.MaxValue,
            "0 heisst ohne Grenze."),

        new(
            "idle_in_transaction_session_timeout",
            Allgemein,
            "Untätig in einer Transaktion (idle_in_transaction_session_timeout, ms)",
            Optionsart.Zahl,
            "0",
            null,
            0,
            int.MaxValue,
            "Nach dieser Zeit ohne Befehl in offener Transaktion endet die Sitzung; 0 heisst nie."),

        // Auswahllisten und Schalter.
        new(
            "default_transaction_isolation",
            Erweitert,
            "Isolationsstufe (default_transaction_isolation)",
            Optionsart.Auswahl,
            "read committed",
            [
                "read uncommitted", "read committed", "repeatable read", "serializable",
            ],
            null,
            null,
            null),

        new(
            "default_transaction_read_only",
            Erweitert,
            "Transaktionen nur lesend (default_transaction_read_only)",
            Optionsart.Wahrheit,
            "0",
            null,
            null,
            null,
            null),

        new(
            "client_min_messages",
            Erweitert,
            "Meldungen ab Stufe (client_min_messages)",
            Optionsart.Auswahl,
            "notice",
            [
                "debug5", "debug4", "debug3", "debug2", "debug1",
                "log", "notice", "warning", "error",
            ],
            null,
            null,
            null),
    ];

    /// <summary>
    /// Das Skript der Sitzungseinstellungen: eine SET-Zeile je gesetzter Option, in der
    /// Reihenfolge der Liste.
    /// </summary>
    internal static string Skript(IReadOnlyDictionary<string, string> werte)
    {
        ArgumentNullException.ThrowIfNull(werte);

        // From here on the checked dictionary replaces the caller's, so only keys that are present
        // in the result are written.
        werte = Abfrageoptionen.Pruefe(Liste, werte);

        var skript = new StringBuilder();

        foreach (var option in Liste)
        {
            // An option with no value gets no SET line, so the script leaves that setting
            // untouched.
            if (!werte.TryGetValue(option.Schluessel, out var wert))
            {
                continue;
            }

            // A Wahrheit value of "1" becomes on and any other value becomes off. An Auswahl value
            // is quoted and any apostrophe in it is doubled, so O'x becomes 'O''x'. Numbers are
            // written as given, for example 5000.
            var anzeige = option.Art switch
            {
                Optionsart.Wahrheit => wert == "1" ? "on" : "off",
                Optionsart.Auswahl => "'" + wert.Replace("'", "''") + "'",
                _ => wert,
            };

            // Gives for example "SET lock_timeout = 5000;" followed by a single "\n".
            skript.Append("SET ").Append(option.Schluessel).Append(" = ").Append(anzeige).Append(";\n");
        }

        // With no option set, the result is an empty string.
        return skript.ToString();
    }
}
