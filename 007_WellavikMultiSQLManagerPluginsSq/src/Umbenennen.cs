using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer
{
    /// <summary>
    /// Umbenennen fuer SqlServer-Objekte: sp_rename in der umbenannten Datenbank,
    /// eingebunden in USE und GO. Tabellen, Sichten, Prozeduren und Funktionen laufen ohne
    /// Objektart; Spalten und Indizes verlangen bei sp_rename eine genannte Art, 'COLUMN'
    /// oder 'INDEX'. Der neue Name ist ein reiner Bezeichner.
    /// </summary>
    internal static class Umbenennen
    {
        /// <summary>
        /// Wie viele abhaengige Objekte der Hinweis unter dem Skript hoechstens nennt. Die
        /// Pruefung laeuft auf dem Server, sie zieht nichts nach.
        /// </summary>
        internal const int MaxAbhaengige = 50;

        /// <summary>
        /// Warum der Knoten nicht umbenannt werden kann, oder null.
        /// </summary>
        internal static string? Grund(Sitzungskontext kontext, Knoten knoten)
        {
            var o = knoten.Objekt;
            // Tables and views need no parent. Every other kind must name one, even where the
            // default branch does not use it.
            if (o is null || o.Datenbank is null || o.Schema is null || o.Name is null
                || (knoten.Art != Knotenart.Tabelle && knoten.Art != Knotenart.Sicht && o.Eltern is null))
                return "Der Knoten nennt sein Objekt nicht vollständig.";
            return null;
        }

        /// <summary>
        /// Das sp_rename-Skript mit Hinweisen: bei einem Index zu Tabellenhinweisen, sonst
        /// zu abhaengigen Objekten. Ist der neue Name gleich dem alten, kommt
        /// <see cref="Umbenennung.Unveraendert"/>.
        /// </summary>
        internal static async ValueTask<Aenderungsskript> SkriptAsync(
            Sitzungskontext kontext, Knoten knoten, string neuerName, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(kontext);
            ArgumentNullException.ThrowIfNull(knoten);
            var neu = Umbenennung.PruefeName(neuerName, 128, false);
            if (Grund(kontext, knoten) is { } grund)
                throw new InvalidOperationException(grund);
            var o = knoten.Objekt;
            // The comparison is ordinal, so a change only in case, kunde to Kunde, still yields a
            // script.
            if (string.Equals(neu, o.Name, StringComparison.Ordinal))
                return Umbenennung.Unveraendert;
            var schema = TsqlText.Klammer(o.Schema);
            string alterName;
            string art;
            switch (knoten.Art)
            {
                case Knotenart.Spalte:
                    // The old name is one string schema.table.column with each part bracketed,
                    // such as [dbo].[Kunde].[Ort]. It is then quoted as a literal.
                    alterName = schema + "." + TsqlText.Klammer(o.Eltern) + "." + TsqlText.Klammer(o.Name);
                    art = ", N'COLUMN'";
                    break;
                case Knotenart.Index:
                    alterName = schema + "." + TsqlText.Klammer(o.Eltern) + "." + TsqlText.Klammer(o.Name);
                    art = ", N'INDEX'";
                    break;
                default:
                    alterName = schema + "." + TsqlText.Klammer(o.Name);
                    art = string.Empty;
                    break;
            }
            var skript = new StringBuilder();
            // sp_rename works in the current database, so the switch must come first.
            Skripte.Wechsel(skript, o.Datenbank);
            // The new name goes in unbracketed because sp_rename takes it as a plain identifier,
            // and brackets would become part of the name.
            skript.Append("EXECUTE sp_rename ").Append(TsqlText.Literal(alterName)).Append(", ")
                .Append(TsqlText.Literal(neu)).Append(art).Append(';').Append("\r\n");
            var hinweise = new List<string>();
            if (knoten.Art == Knotenart.Index)
                hinweise.Add("Ein Tabellenhinweis WITH (INDEX(" + o.Name
                    + ")) in Abfragen und Prozeduren nennt den alten Namen weiter.");
            else
                hinweise.Add(await AbhaengigeAsync(kontext.Verbindung, o, knoten.Art, ct).ConfigureAwait(false));
            return new Aenderungsskript(skript.ToString(), hinweise);
        }

        /// <summary>
        /// Die Abfrage nach Objekten der Datenbank, die den Namen nennen; bei einer Spalte
        /// den Namen ihrer Tabelle. Sie liest eine Zeile mehr als gezeigt, damit sich
        /// erkennen laesst, ob es weitere gibt.
        /// </summary>
        internal static string AbhaengigeAbfrage(Objektname o, Knotenart art)
        {
            var db = TsqlText.Klammer(o.Datenbank);
            // For a column the table is searched, so the list names objects that use the table,
            // whether or not they use the column.
            var gesucht = art == Knotenart.Spalte ? o.Eltern : o.Name;
            // DISTINCT keeps one row per referencing object, and ORDER BY makes the TOP cut
            // alphabetical and repeatable.
            return "SELECT DISTINCT TOP (" + (MaxAbhaengige + 1).ToString(CultureInfo.InvariantCulture) + ") s.name + N'.' + r.name "
                + "FROM " + db + ".sys.sql_expression_dependencies AS d "
                + "JOIN " + db + ".sys.objects AS r ON r.object_id = d.referencing_id "
                + "JOIN " + db + ".sys.schemas AS s ON s.schema_id = r.schema_id "
                + "WHERE d.referenced_entity_name = " + TsqlText.Literal(gesucht!) + " "
                + "AND (d.referenced_schema_name IS NULL OR d.referenced_schema_name = " + TsqlText.Literal(o.Schema!) + ") "
                + "ORDER BY 1";
        }

        /// <summary>
        /// Der Hinweis, welche Objekte den alten Namen noch nennen. Laesst sich das nicht
        /// lesen, nennt der Hinweis den Fehler.
        /// </summary>
        private static async ValueTask<string> AbhaengigeAsync(
            DbConnection verbindung, Objektname o, Knotenart art, CancellationToken ct)
        {
            var namen = new List<string>();
            try
            {
                await using var befehl = verbindung.CreateCommand();
                befehl.CommandText = AbhaengigeAbfrage(o, art);
                await using var leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
                // Reads at most MaxAbhaengige + 1 rows; the extra row only shows that more exist.
                while (namen.Count <= MaxAbhaengige && await leser.ReadAsync(ct).ConfigureAwait(false))
                {
                    namen.Add(leser.IsDBNull(0) ? "?" : leser.GetString(0));
                }
            }
            catch (DbException ex)
            {
                // A cancelled read can surface as a DbException, so cancellation is rethrown
                // instead of being turned into a hint.
                ct.ThrowIfCancellationRequested();
                return "Welche Objekte den alten Namen nennen, liess sich nicht lesen (" + ex.Message + "); sp_rename "
                    + "zieht sie nicht nach.";
            }
            if (namen.Count == 0)
                return "Kein Objekt der Datenbank nennt " + (art == Knotenart.Spalte
                    ? "die Tabelle " + o.Eltern : o.Name)
                    + "; Skripte und Anwendungen ausserhalb prüft der Server nicht.";
            // With 51 rows, 50 names are shown plus "und weitere". With exactly 50, all are shown
            // without it.
            var gezeigt = string.Join(", ", namen.Take(MaxAbhaengige));
            return (art == Knotenart.Spalte ? "Diese Objekte nennen die Tabelle " + o.Eltern + " und verwenden die Spalte vielleicht: "
                    : "Diese Objekte nennen " + o.Name + ": ")
                + gezeigt + (namen.Count > MaxAbhaengige ? " und weitere" : string.Empty)
                + ". sp_rename zieht sie nicht nach.";
        }
    }
}
