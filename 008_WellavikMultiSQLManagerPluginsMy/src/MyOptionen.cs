using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Katalog und Skriptaufbau der Abfrageoptionen von MySQL und MariaDB.
/// Die Engines unterscheiden sich nur im Zeitlimit.
/// </summary>
internal static class MyOptionen
{
    private const string Allgemein = "Ausführung/Allgemein";
    private const string Erweitert = "Ausführung/Erweitert";

    /// <summary>Isolationsstufen in aufsteigender Reihenfolge.</summary>
    private static readonly string[] Isolationsstufen =
    {
        "READ UNCOMMITTED", "READ COMMITTED", "REPEATABLE READ", "SERIALIZABLE",
    };

    /// <summary>Optionen, die beide Engines teilen.</summary>
    private static readonly IReadOnlyList<Abfrageoption> Gemeinsam = new[]
    {
        new Abfrageoption("ISOLATION", Erweitert, "SET SESSION TRANSACTION ISOLATION LEVEL",
            Optionsart.Auswahl, "REPEATABLE READ", Isolationsstufen),
        new Abfrageoption("autocommit", Erweitert, "Automatisch bestätigen (autocommit)", Optionsart.Wahrheit, "1"),
        new Abfrageoption("innodb_lock_wait_timeout", Erweitert, "Wartezeit auf eine Zeilensperre (innodb_lock_wait_timeout, s)",
            Optionsart.Zahl, "50", null, 1, 1073741824L),
        new Abfrageoption("lock_wait_timeout", Erweitert, "Wartezeit auf eine Metadatensperre (lock_wait_timeout, s)",
            Optionsart.Zahl, "31536000", null, 1, 31536000L),
        new Abfrageoption("sql_safe_updates", Erweitert, "Sichere Änderungen (sql_safe_updates)",
            Optionsart.Wahrheit, "0", null, null, null, "UPDATE und DELETE nur mit Schlüssel in WHERE oder mit LIMIT."),
        new Abfrageoption("foreign_key_checks", Erweitert, "Fremdschlüssel prüfen (foreign_key_checks)",
            Optionsart.Wahrheit, "1"),
        new Abfrageoption("unique_checks", Erweitert, "Eindeutigkeit prüfen (unique_checks)",
            Optionsart.Wahrheit, "1"),
    };

    /// <summary>Die MySQL-Liste: Zeitlimit in Millisekunden (<c>max_execution_time</c>).</summary>
    private static readonly IReadOnlyList<Abfrageoption> MySqlListe =
        new[]
        {
            new Abfrageoption("sql_select_limit", Allgemein, "Zeilengrenze (sql_select_limit)",
                Optionsart.Zahl, "0", null, 0, long.MaxValue, "0 heisst ohne Grenze (DEFAULT)."),
            new Abfrageoption("ZEITLIMIT", Allgemein, "Zeitlimit (max_execution_time, Millisekunden)",
                Optionsart.Zahl, "0", null, 0, (long)uint.MaxValue, "Gilt für SELECT; 0 heisst ohne Grenze."),
        }.Concat(Gemeinsam).ToArray();

    /// <summary>Die MariaDB-Liste: Zeitlimit in Sekunden (<c>max_statement_time</c>).</summary>
    private static readonly IReadOnlyList<Abfrageoption> MariaDbListe =
        new[]
        {
            new Abfrageoption("sql_select_limit", Allgemein, "Zeilengrenze (sql_select_limit)",
                Optionsart.Zahl, "0", null, 0, long.MaxValue, "0 heisst ohne Grenze (DEFAULT)."),
            new Abfrageoption("ZEITLIMIT", Allgemein, "Zeitlimit (max_statement_time, Sekunden)",
                Optionsart.Zahl, "0", null, 0, 31536000L, "0 heisst ohne Grenze."),
        }.Concat(Gemeinsam).ToArray();

    /// <summary>Optionsliste einer Engine.</summary>
    internal static IReadOnlyList<Abfrageoption> Liste(bool mariaDb) => mariaDb ? MariaDbListe : MySqlListe;

    /// <summary>
    /// Befehle, die die gewählten Optionen in der Sitzung setzen.
    /// </summary>
    /// <param name="mariaDb">Engine; bestimmt den Namen des Zeitlimits.</param>
    /// <param name="werte">Werte nach Schlüssel (Schalter <c>"1"</c>/<c>"0"</c>).</param>
    /// <returns>Je gesetzter Option eine Zeile der Form <c>SET SESSION name = wert;</c>; bei
    /// <c>sql_select_limit</c> wird <c>0</c> zu <c>DEFAULT</c>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="werte"/> ist null.</exception>
    internal static string? Skript(bool mariaDb, IReadOnlyDictionary<string, string> werte)
    {
        ArgumentNullException.ThrowIfNull(werte);
        IReadOnlyList<Abfrageoption> liste = MyOptionen.Liste(mariaDb);
        // Values are passed through Abfrageoptionen.Pruefe first, and only the values it returns
        // are written into the script.
        werte = Abfrageoptionen.Pruefe(liste, werte);
        StringBuilder text = new StringBuilder();
        // The script follows the order of the list, not of the dictionary, so the same input
        // always gives the same script.
        foreach (Abfrageoption o in liste)
        {
            if (!werte.TryGetValue(o.Schluessel, out string? w))
                continue;
            switch (o.Schluessel)
            {
                case "ISOLATION":
                    text.Append("SET SESSION TRANSACTION ISOLATION LEVEL ").Append(w).Append(";\n");
                    break;
                case "ZEITLIMIT":
                    // The same key maps to different variables: MariaDB uses max_statement_time in
                    // seconds, MySQL uses max_execution_time in milliseconds.
                    text.Append(mariaDb ? "SET SESSION max_statement_time = " : "SET SESSION max_execution_time = ")
                        .Append(w).Append(";\n");
                    break;
                case "sql_select_limit":
                    // A value of 0 means no limit and is written as DEFAULT, so the server's own
                    // default applies.
                    text.Append("SET SESSION sql_select_limit = ").Append(w == "0" ? "DEFAULT" : w).Append(";\n");
                    break;
                default: // Schalter und Zahlen unter ihrem eigenen Namen (autocommit, foreign_key_checks, …).
                    text.Append("SET SESSION ").Append(o.Schluessel).Append(" = ").Append(w).Append(";\n");
                    break;
            }
        }
        return text.ToString();
    }
}
