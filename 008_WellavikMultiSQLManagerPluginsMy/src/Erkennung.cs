/*
 * Runs one query on an open MySQL-family connection and turns its answer into a Faehigkeiten
 * result. ErkenneAsync is the only member that touches the connection: it reads eight columns into
 * length-capped strings and packs them with two driver flags into an Erkennungseingaben. Ableiten
 * then decides every version- and privilege-dependent feature from that value alone, with
 * FassungsnummerAus turning the version text into a comparable number. Any failure other than
 * cancellation still produces a result, with the base set of features and the error text as the
 * comment.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.Data.MySql;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Erkennung der Fähigkeiten. Eine Abfrage liefert die Hinweise, ausgewertet wird über reine Funktionen. MySQL und MariaDB melden sich in derselben Fassungskennung, wobei MariaDB an ihrem Suffix „-MariaDB“ auszumachen ist.
/// </summary>
internal static class Erkennung
{
   /// <summary>
   /// <para>
   /// Fähigkeiten, die jeder Server hat.
   /// </para>
   /// </summary>
   private const Faehigkeit Immer = Faehigkeit.Datenbanken | Faehigkeit.Tabellen | Faehigkeit.Sichten
                                    | Faehigkeit.Prozeduren | Faehigkeit.Funktionen
                                    | Faehigkeit.Trigger | Faehigkeit.Indizes | Faehigkeit.Anmeldungen
                                    | Faehigkeit.Berechtigungen | Faehigkeit.Abfragen | Faehigkeit.AgentJobs
                                    | Faehigkeit.Aktivitaet | Faehigkeit.Tabellendesigner | Faehigkeit.Wartung;

   #region Grenzen

   /// <summary>
   /// <para>
   /// Alle Längen werden vor der Übernahme auf diese Grenzen geschnitten.
   /// </para>
   /// </summary>
   private const int MaxFassung = 256;
   /// <summary>
   /// Cap for the short system variables lower_case_table_names and event_scheduler.
   /// </summary>
   private const int MaxKurz = 16;
   /// <summary>
   /// Cap for the CURRENT_USER() value.
   /// </summary>
   private const int MaxBenutzer = 512;
   /// <summary>
   /// sql_mode can list many comma-separated modes, hence the larger cap.
   /// </summary>
   private const int MaxSqlMode = 4 * 1024;
   /// <summary>
   /// Single privilege names longer than this are dropped in Rechteliste before any comparison.
   /// </summary>
   private const int MaxRechtsname = 64;
   /// <summary>
   /// Cap for each comma-joined privilege list read from the query, 4096 characters.
   /// </summary>
   private const int MaxRechtetext = 64 * 64;
   /// <summary>
   /// Cap on the failure text built by Grund.
   /// </summary>
   private const int MaxGrund = 500;

   #endregion

   #region Abfrage

   /// <summary>
   /// <para>
   /// Eine einzige Abfrage, die Ermittlung liest sie nach Spaltennummer. Der Grantee wird aus CURRENT_USER() abgeleitet.
   /// </para>
   /// </summary>
   internal const string Abfrage =
      "SELECT @@version, @@version_comment, @@lower_case_table_names, @@sql_mode, k.benutzer, @@event_scheduler,\r\n"
      + "       (SELECT GROUP_CONCAT(DISTINCT p.PRIVILEGE_TYPE SEPARATOR ',') FROM information_schema.USER_PRIVILEGES p\r\n"
      + "        WHERE p.GRANTEE = k.grantee AND p.PRIVILEGE_TYPE IN ('CONNECTION ADMIN', 'CONNECTION_ADMIN', 'CREATE USER', 'EVENT', 'PROCESS', 'SUPER')),\r\n"
      + "       (SELECT GROUP_CONCAT(DISTINCT s.PRIVILEGE_TYPE SEPARATOR ',') FROM information_schema.SCHEMA_PRIVILEGES s\r\n"
      + "        WHERE s.GRANTEE = k.grantee AND s.PRIVILEGE_TYPE IN ('EVENT'))\r\n"
      + "FROM (SELECT CURRENT_USER() AS benutzer,\r\n"
      + "             CONCAT('''', SUBSTRING(CURRENT_USER(), 1, CHAR_LENGTH(CURRENT_USER()) - CHAR_LENGTH(SUBSTRING_INDEX(CURRENT_USER(), '@', -1)) - 1),\r\n"
      + "                    '''@''', SUBSTRING_INDEX(CURRENT_USER(), '@', -1), '''') AS grantee) AS k";

   /// <summary>
   /// <para>
   /// Die Rechte, die aus der Abfrage übernommen werden.
   /// </para>
   /// </summary>
   internal static readonly string[] Rechtenamen = { "CONNECTION ADMIN", "CONNECTION_ADMIN", "CREATE USER", "EVENT", "PROCESS", "SUPER" };

   #endregion

   #region Ermittlung

   /// <summary>
   /// <para>
   /// Erkennt die Fähigkeiten der geöffneten Verbindung. Scheitert die Abfrage, wird der Grundumfang geliefert.
   /// </para>
   /// </summary>
   /// <param name="verbindung">
   /// <para>
   /// Eine geöffnete Verbindung.
   /// </para>
   /// </param>
   /// <param name="ct">
   /// <para>
   /// Bricht die Erkennung ab.
   /// </para>
   /// </param>
   public static async ValueTask<Faehigkeiten> ErkenneAsync(DbConnection verbindung, CancellationToken ct)
   {
      // These eight values stay null when the reader returns no row; Ableiten then sees no version
      // and treats the version number as 0.
      string? fassung = null;

      string? kommentar = null;

      string? lowerCaseTableNames = null;

      string? sqlMode = null;

      string? benutzer = null;

      string? ereignisplaner = null;

      string? rechte = null;

      string? schemaRechte = null;

      try
      {
         // await using disposes the command and reader even when reading throws, before the catch
         // block builds its fallback.
         await using DbCommand befehl = verbindung.CreateCommand();

         befehl.CommandText = Abfrage;
         // Timeout in seconds, so a hanging server ends in the fallback path instead of blocking.
         befehl.CommandTimeout = 30;

         await using DbDataReader leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
         // FieldCount is captured once so Text returns null for any index beyond what the server
         // actually returned, instead of throwing.
         int spalten = leser.FieldCount;
         // Only the first row is read; the outer FROM is a single-row derived table, so the query
         // yields one row.
         bool gelesen = await leser.ReadAsync(ct).ConfigureAwait(false);

         if (gelesen)
         {
            // Indices follow the SELECT list: 0 version, 1 version comment, 2
            // lower_case_table_names, 3 sql_mode, 4 user, 5 event_scheduler, 6 global privileges,
            // 7 schema privileges.
            fassung = Text(leser, 0, spalten, MaxFassung);
            kommentar = Text(leser, 1, spalten, MaxFassung);
            lowerCaseTableNames = Text(leser, 2, spalten, MaxKurz);
            sqlMode = Text(leser, 3, spalten, MaxSqlMode);
            benutzer = Text(leser, 4, spalten, MaxBenutzer);
            ereignisplaner = Text(leser, 5, spalten, MaxKurz);
            rechte = Text(leser, 6, spalten, MaxRechtetext);
            schemaRechte = Text(leser, 7, spalten, MaxRechtetext);
         }
      }
      catch (Exception ausnahme) when (ausnahme is not OperationCanceledException)
      {
         // Cancellation is rethrown; any other exception yields an input with no version, no flags
         // and empty privilege lists, and the failure message in the comment slot, so the result
         // is reported as MySQL with version number 0.
         return Ableiten(new Erkennungseingaben(null, Grund(ausnahme), false, false, null, null, null, null, [], []));
      }

      // IstMariaDb comes from the driver's ServerVersion, not from the queried @@version; both
      // driver flags are false when the connection is not a MySqlConnection.
      return Ableiten(new Erkennungseingaben(fassung, kommentar,
                                             IstMariaDb: VersionDerVerbindung(verbindung as MySqlConnection) is string v
                                                         && v.Contains("MariaDB", StringComparison.OrdinalIgnoreCase),
                                             (verbindung as MySqlConnection)?.IsWellavikSql == true,
                                             lowerCaseTableNames, sqlMode, benutzer, ereignisplaner,
                                             Rechteliste(rechte), Rechteliste(schemaRechte)));
   }

   #endregion

   #region Ableitung

   /// <summary>
   /// <para>
   /// Leitet die Fähigkeiten aus den Angaben ab. Rein, ohne Zugriff.
   /// </para>
   /// </summary>
   /// <param name="eingaben">
   /// <para>
   /// Die bereits begrenzten Angaben der Abfrage.
   /// </para>
   /// </param>
   internal static Faehigkeiten Ableiten(Erkennungseingaben eingaben)
   {
      // 0 means unreadable; every version gate below then fails and fassungsangabe reports the
      // version as unknown.
      int fassungsnummer = FassungsnummerAus(eingaben.Fassung);

      string fassungsangabe = fassungsnummer > 0
                                 ? "der Server hat die Fassung " + eingaben.Fassung + "."
                                 : "die Fassung des Servers ist unbekannt.";

      // Each check below either adds its flag or records a reason in fehlt, never both.
      Faehigkeit faehigkeiten = Immer;

      // These entries cover features that Ableiten never adds to the result.
      Dictionary<Faehigkeit, string> fehlt = new()
      {
         [Faehigkeit.Verweigern] = "MySQL und MariaDB kennen kein DENY: ein Recht wird nur vergeben (GRANT) oder entzogen (REVOKE).",
         [Faehigkeit.Schemas] = "Bei MySQL und MariaDB fällt ein Schema mit der Datenbank zusammen; Schemas zeigt das Plugin nicht eigens.",
         [Faehigkeit.Sicherung] = "Sichern ist bei MySQL und MariaDB ein eigener späterer Punkt (mysqldump bzw. mariadb-dump).",
         [Faehigkeit.Wiederherstellung] = "Wiederherstellen ist bei MySQL und MariaDB ein eigener späterer Punkt.",
         [Faehigkeit.Synonyme] = "MySQL und MariaDB kennen keine Synonyme.",
         [Faehigkeit.Ledger] = "MySQL und MariaDB kennen keine Ledger-Tabellen.",
         [Faehigkeit.JsonIndex] = "MySQL und MariaDB haben keinen eigenen JSON-Index; JSON wird über generierte Spalten bzw. mehrwertige Indizes indiziert (unter Indizes).",
         [Faehigkeit.Statistiken] = "Statistiken pflegen MySQL und MariaDB mit ANALYZE TABLE (unter Wartung); eigene Statistikobjekte zeigt das Plugin nicht.",
         [Faehigkeit.Datenbankrollen] = "Rollen gelten bei MySQL und MariaDB serverweit (unter Serverrollen); Rollen je Datenbank gibt es nicht.",
      };

      // Rollen: MySQL ab 8.0, MariaDB ab 10.0.5.
      if (eingaben.IstMariaDb ? fassungsnummer >= 10_00_05 : fassungsnummer >= 8_00_00)
      {
         // Example: "8.0.36" gives 80036, which is at least 80000; MariaDB "10.0.5" gives 100005,
         // just meeting its threshold.
         faehigkeiten |= Faehigkeit.Serverrollen;
      }
      else
      {
         fehlt[Faehigkeit.Serverrollen] = (eingaben.IstMariaDb ? "Rollen gibt es ab MariaDB 10.0.5; " : "Rollen gibt es ab MySQL 8.0; ") + fassungsangabe;
      }

      // Sequenzen: in MariaDB ab 10.3, in MySQL gibt es sie nicht.
      if (eingaben.IstMariaDb && fassungsnummer >= 10_03_00)
      {
         // Sequences are only granted on MariaDB; for MySQL the reason text does not depend on the
         // version.
         faehigkeiten |= Faehigkeit.Sequenzen;
      }
      else
      {
         fehlt[Faehigkeit.Sequenzen] = eingaben.IstMariaDb
                                          ? "Sequenzen (CREATE SEQUENCE) gibt es ab MariaDB 10.3; " + fassungsangabe
                                          : "MySQL kennt keine Sequenzen (fortlaufende Nummern über AUTO_INCREMENT).";
      }

      // VECTOR: MySQL ab 9.0, MariaDB ab 11.7.1.
      if (eingaben.IstMariaDb ? fassungsnummer >= 11_07_01 : fassungsnummer >= 9_00_00)
      {
         // Example: MariaDB "11.7.1" gives 110701 and qualifies, while "11.7.0" gives 110700 and
         // does not.
         faehigkeiten |= Faehigkeit.Vektor;
      }
      else
      {
         fehlt[Faehigkeit.Vektor] = "Den Typ VECTOR gibt es ab MySQL 9.0 bzw. MariaDB 11.7; " + fassungsangabe;
      }

      // Rechte holds only names from Rechtenamen, so this and the checks below compare against
      // those canonical spellings.
      bool höchstesRecht = Hat(eingaben.Rechte, "SUPER");

      // MariaDB: KILL CONNECTION braucht CONNECTION ADMIN (SUPER nur vor 11.0).
      // MySQL: KILL CONNECTION braucht CONNECTION_ADMIN oder SUPER.
      if (eingaben.IstMariaDb
             ? Hat(eingaben.Rechte, "CONNECTION ADMIN") || höchstesRecht && fassungsnummer > 0 && fassungsnummer < 11_00_00
             : Hat(eingaben.Rechte, "CONNECTION_ADMIN") | höchstesRecht)
      {
         // && binds tighter than ||: on MariaDB SUPER counts only when the version is known (above
         // 0) and below 110000, so SUPER with an unreadable version does not grant it.
         faehigkeiten |= Faehigkeit.SitzungBeenden;
      }
      else
      {
         fehlt[Faehigkeit.SitzungBeenden] = eingaben.IstMariaDb
                                          ? "Fremde Sitzungen beenden braucht bei MariaDB das Recht CONNECTION ADMIN (vor MariaDB 11.0 genügt auch SUPER)."
                                          : "Fremde Sitzungen beenden braucht bei MySQL das Recht CONNECTION_ADMIN oder SUPER.";
      }

      // Trim and upper-casing accept forms such as " on "; null stays null and counts as off.
      string? planer = eingaben.Ereignisplaner?.Trim().ToUpperInvariant();

      bool ereignisplanerAn = planer is "ON" or "1";

      if (ereignisplanerAn)
      {
         faehigkeiten |= Faehigkeit.AgentLaeuft;
      }
      else
      {
         // The raw value is shown, or "unbekannt" when it is null or empty.
         fehlt[Faehigkeit.AgentLaeuft] = "Der Ereignisplaner läuft nicht (event_scheduler = "
                                        + (string.IsNullOrEmpty(eingaben.Ereignisplaner) ? "unbekannt" : eingaben.Ereignisplaner)
                                        + "); Ereignisse werden nicht ausgeführt.";
      }

      // Null inputs become empty strings, and both privilege lists are sorted so the text does not
      // depend on GROUP_CONCAT order.
      Dictionary<string, string> details = new(9, StringComparer.Ordinal)
      {
         ["fassungsnummer"] = fassungsnummer.ToString(CultureInfo.InvariantCulture),
         ["ist_mariadb"] = Ziffer(eingaben.IstMariaDb),
         ["ist_kuonensql"] = Ziffer(eingaben.IstWellavikSql),
         ["lower_case_table_names"] = eingaben.LowerCaseTableNames ?? string.Empty,
         ["sql_mode"] = eingaben.SqlMode ?? string.Empty,
         ["aktueller_benutzer"] = eingaben.Benutzer ?? string.Empty,
         ["event_scheduler"] = eingaben.Ereignisplaner ?? string.Empty,
         ["rechte"] = Sortiert(eingaben.Rechte),
         ["rechte_schema"] = Sortiert(eingaben.SchemaRechte),
      };

      // WellavikSQL takes precedence over MariaDB, then MySQL. The main version is the number
      // divided by 10000, e.g. 100611 gives 10. An empty comment becomes null.
      var serverkennung = new Serverkennung(
         eingaben.IstWellavikSql ? "WellavikSQL" :
         eingaben.IstMariaDb ? "MariaDB" : "MySQL",
         eingaben.Fassung ?? string.Empty,
         fassungsnummer / 10_000,
         string.IsNullOrEmpty(eingaben.Kommentar) ? null : eingaben.Kommentar,
         details);

      // This plugin reports no extra areas.
      return new Faehigkeiten(serverkennung, faehigkeiten, fehlt, Array.Empty<Zusatzbereich>());
   }

   /// <summary>
   /// <para>
   /// Die Fassung als Zahl (Haupt * 10000 + Neben * 100 + Stand), 0 wenn sie nicht lesbar ist. Das Vorsatzstück „5.5.5-“ von MariaDB wird übergangen.
   /// </para>
   /// </summary>
   internal static int FassungsnummerAus(string? fassung)
   {
      // Null or empty text gives 0, the "unknown" value that makes every version gate in Ableiten
      // fail.
      if (string.IsNullOrEmpty(fassung))
      {
         return 0;
      }

      if (fassung.StartsWith("5.5.5-", StringComparison.Ordinal) && fassung.Contains("MariaDB", StringComparison.OrdinalIgnoreCase))
      {
         // Example: "5.5.5-10.6.12-MariaDB" becomes "10.6.12-MariaDB"; without "MariaDB" in the
         // text the prefix is kept and parsed as 5.5.5.
         fassung = fassung.Substring(6);
      }

      // Up to three numeric parts: major, minor, patch.
      Span<int> teile = stackalloc int[3];
      int stelle = 0;

      for (int teil = 0; teil < 3; teil++)
      {
         int beginn = stelle;
         long wert = 0;

         // The loop stops once the value exceeds 100000, so the long cannot overflow; oversized
         // parts are then rejected just below.
         while (stelle < fassung.Length && char.IsAsciiDigit(fassung[stelle]) && wert <= 100_000)
         {
            wert = wert * 10 + (fassung[stelle] - '0');
            stelle++;
         }

         // No digits in the first part means no version at all; a missing later part only stops
         // parsing, keeping the parts already read.
         if (stelle == beginn)
         {
            if (teil != 0)
            {
               break;
            }

            return 0;
         }

         // A part above 10000 makes the whole version unreadable rather than being clamped.
         if (wert > 10_000)
         {
            return 0;
         }

         teile[teil] = (int)wert;

         // A part ends at anything but '.', e.g. "8.0.36-log" stops at '-'.
         if (stelle >= fassung.Length || fassung[stelle] != '.')
         {
            break;
         }

         stelle++;
      }

      // A major version above 200 gives 0; minor and patch are capped at 99 to fit two digits,
      // e.g. "10.11.6" gives 101106 and "8.0.123" gives 80099.
      return teile[0] <= 200
                ? teile[0] * 10_000 + Math.Min(teile[1], 99) * 100 + Math.Min(teile[2], 99)
                : 0;
   }

   #endregion

   #region Hilfen

   /// <summary>
   /// Splits a comma list into trimmed names and keeps only those in Rechtenamen, in their
   /// canonical spelling, once each, in order of first appearance.
   /// </summary>
   private static List<string> Rechteliste(string? text)
   {
      List<string> liste = new();

      if (string.IsNullOrEmpty(text))
      {
         return liste;
      }

      ReadOnlySpan<char> rest = text.AsSpan();

      while (!rest.IsEmpty)
      {
         int komma = rest.IndexOf(',');
         ReadOnlySpan<char> name = (komma < 0 ? rest : rest.Slice(0, komma)).Trim();

         // After the last piece rest becomes empty, which ends the loop.
         rest = komma >= 0 ? rest.Slice(komma + 1) : default;

         if (!name.IsEmpty && name.Length <= MaxRechtsname)
         {
            foreach (string bekannt in Rechtenamen)
            {
               // Comparison ignores case, so "super" is stored as "SUPER"; the Contains check
               // removes duplicates.
               if (name.Equals(bekannt.AsSpan(), StringComparison.OrdinalIgnoreCase) && !liste.Contains(bekannt))
               {
                  liste.Add(bekannt);
               }
            }
         }
      }

      return liste;
   }

   /// <summary>
   /// Linear, case-insensitive search; an empty list always gives false.
   /// </summary>
   private static bool Hat(IReadOnlyList<string> rechte, string name)
   {
      foreach (string recht in rechte)
      {
         if (string.Equals(recht, name, StringComparison.OrdinalIgnoreCase))
         {
            return true;
         }
      }

      return false;
   }

   private static string Sortiert(IReadOnlyList<string> rechte)
   {
      // The copy keeps the caller's list unchanged; e.g. SUPER and EVENT give "EVENT,SUPER", and
      // an empty list gives an empty string.
      List<string> liste = new(rechte);

      liste.Sort(StringComparer.Ordinal);

      return string.Join(',', liste);
   }

   private static string VersionDerVerbindung(MySqlConnection? verbindung)
   {
      try
      {
         // A null connection gives an empty string, which makes IstMariaDb false.
         string version = verbindung?.ServerVersion ?? string.Empty;

         return version.Length <= MaxFassung ? version : version.Substring(0, MaxFassung);
      }
      catch (InvalidOperationException)
      {
         // An InvalidOperationException while reading ServerVersion is treated like an unknown
         // version instead of failing the detection.
         return string.Empty;
      }
   }

   private static string Ziffer(bool wert) => wert ? "1" : "0";

   /// <summary>
   /// Unlike Leserhilfen.Roh, an overlong value is truncated to max here rather than turned into
   /// null.
   /// </summary>
   private static string? Text(DbDataReader leser, int spalte, int spalten, int max)
   {
      if (spalte >= spalten || leser.IsDBNull(spalte))
      {
         return null;
      }

      object wert = leser.GetValue(spalte);

      // Byte arrays are decoded as UTF-8; every other value is converted with the invariant
      // culture so numbers do not depend on the current culture.
      string? text = wert is byte[] bytes
                        ? Encoding.UTF8.GetString(bytes)
                        : Convert.ToString(wert, CultureInfo.InvariantCulture);

      return text is not null && text.Length > max ? text.Substring(0, max) : text;
   }

   private static string Grund(Exception ausnahme)
   {
      // The prefix counts toward MaxGrund, so long exception messages are cut at the end.
      string grund = "Die Erkennungsabfrage scheiterte, die Fähigkeiten sind nur der Grundumfang: " + ausnahme.Message;

      return grund.Length > MaxGrund ? grund.Substring(0, MaxGrund) : grund;
   }

   #endregion
}
