/*
 * Builds and runs the catalog queries behind a MySQL/MariaDB object tree and turns each result row
 * into a Knoten with an escaped identifier. Each loader pairs a query text with a row lambda and
 * passes both to LadeAsync, which binds string parameters, opens a reader and hands it to
 * LiesAsync. LiesAsync caps the rows read and marks the last node when the list was cut short.
 * Databases are split into system and normal by name, schema objects are read per Katalog from
 * information_schema, and accounts and roles come from mysql.user. The Deckel suffix on every
 * query lets the server return exactly one row past the cap, which is how truncation is detected.
 */
using System.Data.Common;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Die Katalogabfragen des Baums: Datenbanken, strukturierte Zweige
/// (Tabellen, Ansichten, Funktionen, Prozeduren, Trigger, Sequenzen, Ereignisse —
/// Lesen nach <c>information_schema</c>), Konten und Rollen.
/// </summary>
internal static partial class BaumKataloge
{
    /// <summary>
    /// Die Obergrenze der Knoten je Zweig.
    /// </summary>
    internal const int MaxKnoten = 100000;
    /// <summary>
    /// Rows read per query; the query itself asks for one more (AbfrageDeckel), so a further row
    /// proves the list was cut.
    /// </summary>
    internal const int MaxZeilen = 200000;
    internal const int AbfrageDeckel = MaxZeilen + 1;
    /// <summary>
    /// Length caps handed to the reader helpers: MaxName for name columns, MaxMerkmal for attribute
    /// columns.
    /// </summary>
    internal const int MaxName = 512;
    internal const int MaxMerkmal = 1024;
    internal const int UnbekannteDatenbank = 1049;
    internal const int UnbekannteTabelle = 1146;

    /// <summary>
    /// Die Trennzeichen, die in Kennungsteilen geflucht werden.
    /// </summary>
    private static readonly System.Buffers.SearchValues<char> Trennzeichen = System.Buffers.SearchValues.Create("\\/:.()@".AsSpan());
    /// <summary>
    /// Systemdatenbanken.
    /// </summary>
    internal static readonly string[] Systemdatenbanken = ["information_schema", "mysql", "performance_schema", "sys"];
    /// <summary>
    /// Die Zeilengrenze je Abfrage: eine Zeile mehr als <see cref="MaxZeilen"/>
    /// zeigt an, dass die Liste abgeschnitten ist.
    /// </summary>
    private static readonly string Deckel = " LIMIT " + AbfrageDeckel.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>Der Merkmalschluessel an der letzten Zeile einer abgeschnittenen Liste.</summary>
    internal const string Abgeschnitten = "abgeschnitten";
    /// <summary>
    /// Die Kennungsteil-Flucht: jedem Trennzeichen im Anteil wird ein
    /// Rueckstrich vorangestellt. Ohne Trennzeichen: derselbe Anteil.
    /// </summary>
    internal static string Kennungsteil(string teil)
    {
        ArgumentNullException.ThrowIfNull(teil);
        // Fast path: with no separator present, the same string instance is returned without
        // allocating.
        if (teil.AsSpan().IndexOfAny(Trennzeichen) < 0)
        {
            return teil;
        }

        // The four extra characters are only a starting capacity; the builder grows as needed.
        // Example: "a.b" becomes "a\.b", and "x\y" becomes "x\\y" because the backslash is escaped
        // as well, so an escaped name cannot be confused with one that already held a backslash.
        System.Text.StringBuilder sb = new System.Text.StringBuilder(teil.Length + 4);
        foreach (char z in teil)
        {
            // This character set must match Trennzeichen above, or the fast path and the escaping
            // loop would disagree.
            if (z is '\\' or '/' or ':' or '.' or '(' or ')' or '@')
            {
                sb.Append('\\');
            }

            sb.Append(z);
        }

        return sb.ToString();
    }
    /// <summary>Kenner einer Datenbankzeile.</summary>
    internal static string DatenbankKennung(string datenbank, string ende = "")
        => $"db:{Kennungsteil(datenbank)}{ende}";

    /// <summary>
    /// Kenner einer Objektzeile: <c>db:Datenbank/Art:Name</c>, mit
    /// <paramref name="art"/> als Kurzform aus <see cref="Objektart(Katalog)"/>.
    /// </summary>
    internal static string ObjektKennung(string datenbank, string art, string name)
        => $"{DatenbankKennung(datenbank)}/{art}:{Kennungsteil(name)}";

    /// <summary>
    /// Liest die Knoten der Abfrage bis <see cref="MaxZeilen"/> Zeilen bzw.
    /// <see cref="MaxKnoten"/> Knoten und setzt bei mehr Zeilen an der
    /// letzten Zeile das Merkmal <see cref="Abgeschnitten"/>.
    /// <paramref name="zeile"/> liefert <c>null</c> fuer eine uebergangene Zeile.
    /// </summary>
    internal static async ValueTask<List<Knoten>> LiesAsync(DbDataReader leser, Func<DbDataReader, int, Knoten?> zeile, CancellationToken ct)
    {
        List<Knoten> liste = [];
        int zeilen = 0;
        bool abgeschnitten = false;
        while (await leser.ReadAsync(ct).ConfigureAwait(false))
        {
            // The cap is checked before the row is counted, so the row that sets the flag is read
            // but never converted. Because MaxKnoten (100000) is below MaxZeilen (200000), a list
            // of 100000 kept nodes stops at the next row even when rows remain under the row cap.
            if (zeilen >= MaxZeilen || liste.Count >= MaxKnoten)
            {
                abgeschnitten = true;
                break;
            }

            // Skipped rows (lambda returns null) still count toward MaxZeilen, so 200000
            // filtered-out rows end the read even with few nodes kept.
            zeilen++;
            Knoten? k = zeile(leser, leser.FieldCount);
            if (k is not null)
            {
                liste.Add(k);
            }
        }

        // With truncation but no kept nodes there is nothing to mark, and the caller gets an empty
        // list.
        if (abgeschnitten && liste.Count > 0)
        {
            int letzter = liste.Count - 1;
            Knoten k = liste[letzter];
            // A new dictionary is built, copying existing attributes, so the earlier node's
            // dictionary is not written to; the node is then replaced through a with expression.
            Dictionary<string, string> merkmale = k.Merkmale is null
                ? new Dictionary<string, string>(1, StringComparer.Ordinal)
                : new Dictionary<string, string>(k.Merkmale, StringComparer.Ordinal);
            merkmale[Abgeschnitten] = "1";
            liste[letzter] = k with { Merkmale = merkmale };
        }

        return liste;
    }

    /// <summary>
    /// Fuehrt eine Katalogabfrage aus und liest die Zeilen per
    /// <paramref name="zeile"/> zu Knoten.
    /// </summary>
    internal static async ValueTask<List<Knoten>> LadeAsync(DbConnection verbindung, string text, (string Schluessel, string Wert)[] parameter, Func<DbDataReader, int, Knoten?> zeile, CancellationToken ct)
    {
        // Both command and reader are disposed with await using; the reader, declared later, is
        // disposed first.
        await using DbCommand befehl = verbindung.CreateCommand();
        befehl.CommandText = text;
        // Each pair becomes one parameter whose value is the string itself, for example ("@db",
        // "shop") for the object queries.
        foreach ((string schluessel, string wert) in parameter)
        {
            DbParameter p = befehl.CreateParameter();
            p.ParameterName = schluessel;
            p.Value = wert;
            _ = befehl.Parameters.Add(p);
        }

        // The reader stays open until LiesAsync has drained it, and only then do the disposals
        // run.
        await using DbDataReader leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await LiesAsync(leser, zeile, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Prueft, ob <paramref name="name"/> eine Systemdatenbank ist; ohne
    /// Gross-/Kleinscheidung, wenn der Server <c>lower_case_table_names</c>
    /// auf 1 oder 2 gesetzt hat.
    /// </summary>
    internal static bool IstSystemdatenbank(string name, Faehigkeiten f)
    {
        // The setting comes from the server's attribute map; when it is absent the comparison
        // stays case-sensitive.
        bool ohneGrossKlein = f.Server.Merkmale.TryGetValue("lower_case_table_names", out string? wert);
        if (ohneGrossKlein)
        {
            string getrimmt = wert!.Trim();
            // Example: a value of " 1 " trims to "1", so "MySQL" matches "mysql"; "0" or any other
            // value keeps the ordinal comparison.
            ohneGrossKlein = getrimmt == "1" || getrimmt == "2";
        }

        StringComparison vergleich = ohneGrossKlein ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        foreach (string systemname in Systemdatenbanken)
        {
            if (string.Equals(systemname, name, vergleich))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Die Datenbanken: eine Zeile je Schema aus
    /// <c>information_schema.SCHEMATA</c>, nach Namen sortiert.
    /// </summary>
    internal static readonly string DatenbankAbfrage = "SELECT SCHEMA_NAME, DEFAULT_CHARACTER_SET_NAME, DEFAULT_COLLATION_NAME FROM information_schema.SCHEMATA ORDER BY SCHEMA_NAME" + Deckel;

    /// <summary>Liest die Datenbanken und trennt nach System und Normal.</summary>
    internal static ValueTask<List<Knoten>> LadeDatenbankenAsync(Sitzungskontext kontext, bool system, CancellationToken ct)
        => LadeAsync(kontext.Verbindung, DatenbankAbfrage, [], (DbDataReader l, int n) =>
        {
            // The same query runs for both branches; each row is kept only when its system status
            // equals the requested system flag.
            string? name = Leserhilfen.Text(l, 0, n, MaxName);
            if (name is null || IstSystemdatenbank(name, kontext.Faehigkeiten) != system)
            {
                return null;
            }

            // The "system" attribute is always set, while the character set and collation are
            // added only when the helper returns a value.
            Dictionary<string, string> merkmale = new Dictionary<string, string>(3, StringComparer.Ordinal) { ["system"] = system ? "1" : "0" };
            string? zs = Leserhilfen.Text(l, 1, n, MaxMerkmal);
            if (zs is not null)
            {
                merkmale["zeichensatz"] = zs;
            }

            string? so = Leserhilfen.Text(l, 2, n, MaxMerkmal);
            if (so is not null)
            {
                merkmale["sortierung"] = so;
            }

            return new Knoten(Knotenart.Datenbank, DatenbankKennung(name), name, new Objektname(name, null, null, null), true, null, merkmale);
        }, ct);

    /// <summary>Abfrage je Katalog.</summary>
    internal static string ObjektAbfrage(Katalog katalog) => katalog switch
    {
        Katalog.Tabellen => "SELECT TABLE_NAME, TABLE_TYPE, ENGINE, TABLE_COMMENT FROM information_schema.TABLES WHERE TABLE_SCHEMA = @db AND TABLE_TYPE IN ('BASE TABLE', 'SYSTEM VERSIONED', 'SYSTEM VIEW') ORDER BY TABLE_NAME" + Deckel,
        Katalog.Sichten => "SELECT TABLE_NAME, TABLE_TYPE, ENGINE, TABLE_COMMENT FROM information_schema.TABLES WHERE TABLE_SCHEMA = @db AND TABLE_TYPE = 'VIEW' ORDER BY TABLE_NAME" + Deckel,
        Katalog.Sequenzen => "SELECT TABLE_NAME, TABLE_TYPE, ENGINE, TABLE_COMMENT FROM information_schema.TABLES WHERE TABLE_SCHEMA = @db AND TABLE_TYPE = 'SEQUENCE' ORDER BY TABLE_NAME" + Deckel,
        Katalog.Prozeduren => "SELECT ROUTINE_NAME, DTD_IDENTIFIER, ROUTINE_COMMENT FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA = @db AND ROUTINE_TYPE = 'PROCEDURE' ORDER BY ROUTINE_NAME" + Deckel,
        Katalog.Funktionen => "SELECT ROUTINE_NAME, DTD_IDENTIFIER, ROUTINE_COMMENT FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA = @db AND ROUTINE_TYPE = 'FUNCTION' ORDER BY ROUTINE_NAME" + Deckel,
        Katalog.Trigger => "SELECT TRIGGER_NAME, EVENT_OBJECT_TABLE, ACTION_TIMING, EVENT_MANIPULATION FROM information_schema.TRIGGERS WHERE TRIGGER_SCHEMA = @db ORDER BY TRIGGER_NAME" + Deckel,
        _ => "SELECT EVENT_NAME, STATUS, EVENT_TYPE FROM information_schema.EVENTS WHERE EVENT_SCHEMA = @db ORDER BY EVENT_NAME" + Deckel,
    };

    /// <summary>Kurzform und Knotenart je Katalog.</summary>
    internal static (string Kurz, Knotenart Art) Objektart(Katalog katalog) => katalog switch
    {
        Katalog.Tabellen => ("tab", Knotenart.Tabelle),
        Katalog.Sichten => ("view", Knotenart.Sicht),
        Katalog.Prozeduren => ("proc", Knotenart.Prozedur),
        Katalog.Funktionen => ("func", Knotenart.Funktion),
        Katalog.Trigger => ("trig", Knotenart.Trigger),
        Katalog.Ereignisse => ("event", Knotenart.Ereignis),
        _ => ("seq", Knotenart.Sequenz),
    };

    /// <summary>
    /// Liest die Knoten eines strukturierten Zweigs in der Datenbank.
    /// </summary>
    internal static ValueTask<List<Knoten>> LadeObjekteAsync(DbConnection verbindung, string datenbank, Katalog katalog, CancellationToken ct)
    {
        (string kurz, Knotenart art) = Objektart(katalog);
        // The database name is passed as the @db parameter and is not spliced into the query text.
        return LadeAsync(verbindung, ObjektAbfrage(katalog), [("@db", datenbank)], (DbDataReader l, int n) =>
        {
            string? name = Leserhilfen.Text(l, 0, n, MaxName);
            // A row without a readable name is dropped, as is a trigger row without a readable
            // table.
            if (name is null)
            {
                return null;
            }

            Dictionary<string, string> merkmale = new Dictionary<string, string>(4, StringComparer.Ordinal);
            string? unter = null;
            string? infotext = null;
            switch (katalog)
            {
                case Katalog.Trigger:
                    {
                        // The trigger's table goes into the last slot of the Objektname and into
                        // the info text; with missing timing or event the text uses "?", for
                        // example "(BEFORE ? ON orders)".
                        string? tabelle = Leserhilfen.Text(l, 1, n, MaxName);
                        if (tabelle is null)
                        {
                            return null;
                        }

                        unter = tabelle;
                        string? zeitpunkt = Leserhilfen.Text(l, 2, n, 16);
                        string? auftrag = Leserhilfen.Text(l, 3, n, 16);
                        infotext = "(" + (zeitpunkt ?? "?") + " " + (auftrag ?? "?") + " ON " + tabelle + ")";
                        break;
                    }

                case Katalog.Ereignisse:
                    {
                        string? zustand = Leserhilfen.Text(l, 1, n, 32);
                        merkmale["zustand"] = zustand ?? string.Empty;
                        // The status is compared upper-cased, so "disabled" and "DISABLED" both
                        // give "deaktiviert"; an enabled or missing status gives no info text,
                        // while the "zustand" attribute holds an empty string when no status was
                        // read.
                        infotext = zustand?.ToUpperInvariant() switch
                        {
                            "DISABLED" => "deaktiviert",
                            "SLAVESIDE_DISABLED" or "REPLICA_SIDE_DISABLED" => "auf dem Replikat deaktiviert",
                            _ => null,
                        };
                        string? art2 = Leserhilfen.Text(l, 2, n, 32);
                        if (art2 is not null)
                        {
                            merkmale["ereignisart"] = art2;
                        }

                        break;
                    }

                case Katalog.Prozeduren:
                case Katalog.Funktionen:
                    {
                        string? ergebnis = Leserhilfen.Text(l, 1, n, MaxMerkmal);
                        if (ergebnis is not null)
                        {
                            merkmale["ergebnistyp"] = ergebnis;
                        }

                        break;
                    }

                // Covers tables, views and sequences, all read from information_schema.TABLES
                // where column 1 is TABLE_TYPE and column 2 is ENGINE.
                default:
                    {
                        string? objektart = Leserhilfen.Text(l, 1, n, 64);
                        merkmale["objekttyp"] = objektart ?? string.Empty;
                        string? engine = Leserhilfen.Text(l, 2, n, MaxMerkmal);
                        if (engine is not null)
                        {
                            merkmale["engine"] = engine;
                        }

                        infotext = objektart switch
                        {
                            "SYSTEM VERSIONED" => "systemversioniert",
                            "SYSTEM VIEW" => "Systemsicht",
                            _ => null,
                        };

                        break;
                    }
            }

            // The identifier has the form db:Datenbank/Kurz:Name, for example
            // "db:shop/tab:orders".
            return new Knoten(art, ObjektKennung(datenbank, kurz, name), name, new Objektname(datenbank, null, name, unter), art is Knotenart.Tabelle or Knotenart.Sicht, infotext, merkmale);
        }, ct);
    }

    /// <summary>
    /// Die Konten und Rollen aus <c>mysql.user</c>, nach Benutzer und Rechner sortiert.
    /// </summary>
    internal static string KontenAbfrage(bool mariaDb) => mariaDb
        ? "SELECT User, Host, is_role FROM mysql.user ORDER BY User, Host" + Deckel
        : "SELECT User, Host, account_locked, authentication_string = '' AS ohne_kennwort FROM mysql.user ORDER BY User, Host" + Deckel;

    /// <summary>Liest die Konten oder die Rollen.</summary>
    internal static ValueTask<List<Knoten>> LadeKontenAsync(Sitzungskontext kontext, bool rollen, CancellationToken ct)
    {
        // The server flavour chooses both the query text and how column 2 and column 3 are read
        // below.
        bool mariaDb = kontext.Faehigkeiten.Server.IstMariaDb;
        return LadeAsync(kontext.Verbindung, KontenAbfrage(mariaDb), [], (DbDataReader l, int n) =>
        {
            string? benutzer = Leserhilfen.Text(l, 0, n, MaxName);
            // A missing user or host drops the row, while an empty host is kept and handled when
            // the name is built.
            string? rechner = Leserhilfen.Roh(l, 1, n, MaxName);
            if (benutzer is null || rechner is null)
            {
                return null;
            }

            // MariaDB fuehrt die Rolle in der Spalte is_role; bei MySql gilt
            // ein gesperrtes Konto ohne Kennwort als Rolle.
            bool istRolle;
            bool ohneKennwort = false;
            if (mariaDb)
            {
                istRolle = string.Equals(Leserhilfen.Text(l, 2, n, 8), "Y", StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                // On MySQL column 2 is account_locked, so this flag is true for a locked account;
                // column 3 is the computed test for an empty authentication_string, and a role
                // needs both.
                ohneKennwort = string.Equals(Leserhilfen.Text(l, 2, n, 8), "Y", StringComparison.OrdinalIgnoreCase);
                istRolle = ohneKennwort && Leserhilfen.Zahl(l, 3, n) == 1;
            }

            // The same query serves both branches, and rows whose role status differs from the
            // requested one are skipped.
            if (istRolle != rollen)
            {
                return null;
            }

            // Example: login "app" on "%" shows as "app@%", a role "admin" on "%" shows as
            // "admin", and an empty host shows the bare user.
            string name = rechner.Length == 0 || (istRolle && rechner == "%") ? benutzer : benutzer + "@" + rechner;
            Dictionary<string, string> merkmale = new Dictionary<string, string>(2, StringComparer.Ordinal) { ["rechner"] = rechner };
            // Escaping both parts keeps the joining @ unambiguous: user "a@b" on host "h" yields
            // "login:a\@b@h".
            string kenner = (istRolle ? "role:" : "login:") + Kennungsteil(benutzer) + "@" + Kennungsteil(rechner);
            // The "gesperrt" info text appears only for non-role accounts whose column-2 flag was
            // set, which on MySQL means account_locked is "Y".
            return new Knoten(istRolle ? Knotenart.Rolle : Knotenart.Benutzer, kenner, name, new Objektname(null, null, benutzer, rechner), false, !istRolle && ohneKennwort ? "gesperrt" : null, merkmale);
        }, ct);
    }
}
