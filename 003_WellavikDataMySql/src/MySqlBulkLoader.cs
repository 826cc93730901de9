using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Wellavik.Data.MySql
{
    /// <summary>
    /// Der schnelle Massenweg: <c>LOAD DATA</c>. Das Gegenstück zum <c>SqlBulkCopy</c> von SQL Server.
    /// Standardmässig als <c>LOAD DATA LOCAL INFILE</c>: die Datei oder der Datenstrom geht über den
    /// Kanal zum Server. Mit <c>Local = false</c> lädt der Server eine Datei, die schon bei ihm liegt
    /// (<c>FileName</c>).
    /// </summary>
    /// <remarks>
    /// Abweichende Datei-Formate geben <see cref="FieldTerminator"/>, <see cref="LineTerminator"/>,
    /// <see cref="FieldQuotationCharacter"/>, <see cref="EscapeCharacter"/>, <see cref="NumberOfLinesToSkip"/>
    /// und <see cref="CharacterSet"/> an; sie gelten, wenn sie vor <see cref="Load"/> gesetzt sind.
    /// </remarks>
    public sealed class MySqlBulkLoader
    {
        /// <summary>
        /// Schiebt einen Datenstrom als Dateiinhalt über den Kanal (<see cref="MySqlConnection.MeldeDateistromAn"/>):
        /// Der <c>LOAD</c>-Befehl nennt diesen <b>Nicht-Dateinamen</b> mit angehängter Kennung — die
        /// Verbindung antwortet ihm aus der gemeldeten Quelle statt von der Platte.
        /// </summary>
        private const string Stromvorsilbe = ":wellavik_strom:";

        /// <summary>
        /// <c>True</c>: die Datei kommt von <i>diesem</i> Rechner über den Kanal (<c>LOAD DATA LOCAL
        /// INFILE</c> — die Verbindung muss es mit <c>Allow Load Local Infile=true</c> zulassen).
        /// <c>False</c>: die Datei liegt <i>auf dem Server</i>.
        /// </summary>
        public bool Local { get; set; } = true;

        /// <summary>Trennzeichen zwischen den Feldern — Voreinstellung: Tab (<c>"\t"</c>).</summary>
        public string FieldTerminator { get; set; } = "\t";

        /// <summary>Zeilenende — Voreinstellung: Zeilenvorschub (<c>"\n"</c>).</summary>
        public string LineTerminator { get; set; } = "\n";

        /// <summary><c>null</c> (Voreinstellung): ohne Umhüllung. Gesetzt: Felder sind so umhüllt.</summary>
        public char? FieldQuotationCharacter { get; set; } = null;

        /// <summary><c>null</c> (Voreinstellung): kein <c>ESCAPED BY</c> im Befehl.</summary>
        public string EscapeCharacter { get; set; } = null;

        /// <summary>So viele Zeilen am Dateianfang überspringen — Voreinstellung: 0.</summary>
        public int NumberOfLinesToSkip { get; set; } = 0;

        /// <summary><c>null</c> (Voreinstellung): kein <c>CHARACTER SET</c> im Befehl.</summary>
        public string CharacterSet { get; set; } = null;

        /// <summary>Zeilen, die bereits da sind (gleicher Schlüssel): <see cref="MySqlBulkLoaderConflictOption.Ignore"/> überspringt sie, <see cref="MySqlBulkLoaderConflictOption.Replace"/> ersetzt sie; sonst wird nichts angehängt.</summary>
        public MySqlBulkLoaderConflictOption ConflictOption { get; set; }

        /// <summary><c>null</c> (Voreinstellung): die Zeitgrenze des Befehls. Gesetzt: <c>CommandTimeout</c> für den Lauf.</summary>
        public int? Timeout { get; set; } = null;

        /// <summary>Die Zieltabelle — verlangt.</summary>
        public string TableName { get; set; }

        /// <summary>Die Datei — mit <c>Local = true</c> auf diesem Rechner gesucht (über den Kanal), mit <c>Local = false</c> auf dem <i>Server</i>.</summary>
        public string FileName { get; set; }

        /// <summary>Der Datenstrom als Dateiinhalt (statt <see cref="FileName"/>) — nur mit <c>Local</c> (über den Kanal, <c>Allow Load Local Infile=true</c>).</summary>
        public Stream SourceStream { get; set; }

        /// <summary>Die Spalten der Datei — in der Reihenfolge, wie die Datei sie schreibt; leer: alle der Tabelle in natürlicher Reihenfolge.</summary>
        public List<string> Columns { get; } = new List<string>();

        /// <summary>Spalten-Abbildungen (<c>SET spalte = ausdruck</c>) auf die geladenen Werte.</summary>
        public List<string> Expressions { get; } = new List<string>();

        /// <summary>Ein Massenlader auf der Verbindung.</summary>
        /// <param name="connection">Die benutzte Verbindung.</param>
        public MySqlBulkLoader(MySqlConnection connection)
        {
            System.ArgumentNullException.ThrowIfNull(connection);
            Connection = connection;
        }

        /// <summary>Die Verbindung, auf der der <c>LOAD</c>-Befehl läuft.</summary>
        public MySqlConnection Connection { get; }

        /// <summary>Führt den <c>LOAD DATA</c>-Befehl aus.</summary>
        /// <returns>Die Zahl der betroffenen Zeilen.</returns>
        public int Load() => LoadAsync(CancellationToken.None).GetAwaiter().GetResult();

        /// <summary>Führt <see cref="Load"/> asynchron aus.</summary>
        /// <param name="cancellationToken">Der Abbruch.</param>
        /// <returns>Die Zahl der betroffenen Zeilen.</returns>
        public async Task<int> LoadAsync(CancellationToken cancellationToken = default)
        {
            // A whitespace-only name is rejected like a missing one.
            if (string.IsNullOrWhiteSpace(TableName))
            {
                throw new InvalidOperationException("MySqlBulkLoader braucht TableName.");
            }
            // When Local is set, exactly one of FileName and SourceStream must be given, so both
            // null or both set is rejected. Without Local, only FileName may be set, because the
            // server reads the file itself.
            if (Local ? FileName == null == (SourceStream == null) : !(FileName != null && SourceStream == null))
            {
                throw new InvalidOperationException(Local
                    ? "MySqlBulkLoader braucht genau eines von FileName und SourceStream."
                    : "MySqlBulkLoader ohne Local braucht FileName (eine Datei auf dem Server) und keinen SourceStream.");
            }
            // This check runs before any file is opened, so a rejected call leaves no handle open.
            if (Local && !Connection.Einstellungen.AllowLoadLocalInfile)
            {
                throw new InvalidOperationException("MySqlBulkLoader mit Local=true verlangt Allow Load Local Infile=true in der Verbindungszeichenfolge.");
            }
            if (!Local)
            {
                // No stream is registered on this path. FileName goes into the statement as a
                // quoted literal that the server resolves.
                return await AusfuehrenAsync(Befehl(FileName), cancellationToken).ConfigureAwait(false); // die Datei liegt auf dem Server
            }
            // A fresh "N" Guid (32 hex digits, no hyphens) makes the name unique per call. The
            // connection can then tell this stream apart from any other registered stream while
            // the command runs.
            string nameSchild = Stromvorsilbe + Guid.NewGuid().ToString("N");
            Stream eigenerStrom = null;
            // The file opens read-only and shared for reading, with an 81920-byte buffer, for one
            // sequential pass.
            Stream quelle = SourceStream ?? new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan | FileOptions.Asynchronous);
            if (SourceStream == null)
            {
                eigenerStrom = quelle; // die selbst geöffnete Datei wird am Ende geschlossen
            }
            try
            {
                // The registration ends when the command finishes. Only after that does the
                // finally block close a file this method opened.
                using (Connection.MeldeDateistromAn(nameSchild, quelle))
                {
                    return await AusfuehrenAsync(Befehl(nameSchild), cancellationToken).ConfigureAwait(false); // über den Kanal
                }
            }
            finally
            {
                // A caller-supplied SourceStream is never disposed here. Its lifetime stays with
                // the caller.
                if (eigenerStrom != null)
                {
                    await eigenerStrom.DisposeAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Führt den fertigen Befehl mit der gesetzten Zeitgrenze aus.
        /// </summary>
        private async Task<int> AusfuehrenAsync(string sql, CancellationToken abbruch)
        {
            await using (MySqlCommand befehl = new MySqlCommand(sql, Connection))
            {
                // A null Timeout leaves the command's own timeout in place.
                if (Timeout is int zeit)
                {
                    befehl.CommandTimeout = zeit;
                }
                return await befehl.ExecuteNonQueryAsync(abbruch).ConfigureAwait(false);
            }
        }

        /// <summary>Der zusammengesetzte <c>LOAD DATA [LOCAL] INFILE …</c>-Befehl.</summary>
        internal string Befehl(string datei)
        {
            StringBuilder sql = new StringBuilder("LOAD DATA ");
            if (Local)
            {
                sql.Append("LOCAL ");
            }
            sql.Append("INFILE ").Append(Literal(datei));
            // Any value other than Replace or Ignore adds no keyword, leaving duplicate handling
            // to the statement's default.
            switch (ConflictOption)
            {
                case MySqlBulkLoaderConflictOption.Replace:
                    sql.Append(" REPLACE");
                    break;
                case MySqlBulkLoaderConflictOption.Ignore:
                    sql.Append(" IGNORE");
                    break;
            }
            // TableName, CharacterSet, Columns and Expressions are inserted as written, without
            // quoting. They must already be valid SQL in the form the statement expects.
            sql.Append(" INTO TABLE ").Append(TableName);
            if (!string.IsNullOrEmpty(CharacterSet))
            {
                sql.Append(" CHARACTER SET ").Append(CharacterSet);
            }
            // FieldTerminator and LineTerminator must not be null, because Literal reads
            // text.Length.
            sql.Append(" FIELDS TERMINATED BY ").Append(Literal(FieldTerminator));
            if (FieldQuotationCharacter is char umhuellung)
            {
                sql.Append(" OPTIONALLY ENCLOSED BY ").Append(Literal(umhuellung.ToString()));
            }
            // Unlike CharacterSet, an empty string here still emits ESCAPED BY ''. Only null
            // leaves the clause out.
            if (EscapeCharacter is string escape)
            {
                sql.Append(" ESCAPED BY ").Append(Literal(escape));
            }
            sql.Append(" LINES TERMINATED BY ").Append(Literal(LineTerminator));
            // Zero or a negative count adds no IGNORE clause.
            if (NumberOfLinesToSkip > 0)
            {
                // Invariant culture keeps the count in plain ASCII digits whatever the current
                // culture is.
                sql.Append(" IGNORE ").Append(NumberOfLinesToSkip.ToString(CultureInfo.InvariantCulture)).Append(" LINES");
            }
            if (Columns.Count > 0)
            {
                sql.Append(" (").AppendJoin(", ", Columns).Append(')');
            }
            if (Expressions.Count > 0)
            {
                sql.Append(" SET ").AppendJoin(", ", Expressions);
            }
            return sql.ToString();
        }

        /// <summary>In einfache Anführungszeichen gesetzter MySQL-Text (Spezialzeichen nach MySQL-Art maskiert).</summary>
        internal static string Literal(string text)
        {
            // The capacity covers the text plus the two quotes. Escapes may grow the builder
            // beyond that.
            StringBuilder sql = new StringBuilder(text.Length + 2).Append('\'');
            for (int index = 0; index < text.Length; index++)
            {
                char c = text[index];
                // Each special character becomes a backslash sequence. For example, a tab becomes
                // the two characters \t, and it's becomes 'it\'s'.
                sql.Append(c switch
                {
                    '\\' => @"\\",
                    '\'' => @"\'",
                    '\0' => @"\0",
                    '\n' => @"\n",
                    '\r' => @"\r",
                    '\t' => @"\t",
                    '\u001a' => @"\Z",
                    _ => c.ToString()
                });
            }
            return sql.Append('\'').ToString();
        }
    }
}
