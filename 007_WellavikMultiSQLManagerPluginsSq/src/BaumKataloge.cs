using System.Buffers;
using System.Data.Common;
using System.Globalization;
using System.Text;
using Wellavik.Data.Tds;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>Die Katalog-Aufzählungen des TDS-Gesprächs: Datenbanken sowie je Datenbank die Objektkataloge des SSMS-Knotenbaums.</summary>
/// <remarks>Beide Befehle geben höchstens <see cref="AbfrageDeckel" />  Zeilen aus (eine mehr als die Blattgrenze), damit
/// die Oberfläche den Satz »weitere Zeilen werden abgeschnitten« erst wahrheitsgemäss zeigt, wenn auch mehr kommt.</remarks>
internal static class BaumKataloge
{
    /// <summary>Obergrenze der ausgewerteten Knoten je Knoten-Liste.</summary>
    internal const int MaxKnoten = 100_000;

    /// <summary>Obergrenze der einzulesenden Ergebnis-Zeilen je Befehl.</summary>
    internal const int MaxZeilen = 200_000;

    /// <summary>Decke der Zeilenzahl im Abfragetext, eine mehr als die Blattgrenze <see cref="MaxKnoten" />.</summary>
    internal const int AbfrageDeckel = 100_001;

    /// <summary>Merkmal, mit dem der letzte Knoten einer abgeschnittenen Liste gekennzeichnet wird.</summary>
    internal const string Abgeschnitten = "abgeschnitten";

    internal const int MaxName = 512;
    internal const int MaxMerkmal = 64;
    internal const int MaxUntertitel = 256;

    /// <summary>Beginn der vom Server angelegten Datenbanken (master = 1, tempdb = 2, model = 3, msdb = 4).</summary>
    private const int ErsteBenutzerdatenbank = 5;

    /// <summary>Trennzeichen der Nachschlage-Kennung (Rückstrich, Schrägstrich, Doppelpunkt, Punkt).</summary>
    private static readonly SearchValues<char> Trennzeichen = SearchValues.Create("""\/:.""");

    /// <summary>Zeichnet einen Namensteil für die Nachschlage-Kennung: vor Rückstrich, Schrägstrich, Doppelpunkt und Punkt tritt je ein Rückstrich.</summary>
    internal static string Kennungsteil(string teil)
    {
        ArgumentNullException.ThrowIfNull(teil);
        // Parts without a separator are returned unchanged to spare an allocation; escaping keeps,
        // for example, schema "a.b" with name "c" apart from schema "a" with name "b.c", as
        // "a\.b.c" versus "a.b\.c".
        if (teil.AsSpan().IndexOfAny(Trennzeichen) < 0) return teil;
        var puffer = new StringBuilder(teil.Length + 4);
        for (var i = 0; i < teil.Length; i++)
        {
            char zeichen = teil[i];
            // The backslash itself is escaped too, otherwise an escaped separator and a literal
            // backslash before it could not be told apart.
            if (zeichen is '\\' or '/' or ':' or '.') puffer.Append('\\');
            puffer.Append(zeichen);
        }

        return puffer.ToString();
    }

    /// <summary>Nachschlage-Kennung einer Datenbank.</summary>
    internal static string DatenbankKennung(string datenbank, string ende = "")
    {
        return $"db:{Kennungsteil(datenbank)}{ende}";
    }

    /// <summary>Nachschlage-Kennung eines Katalogeintrags.</summary>
    internal static string ObjektKennung(string datenbank, string art, string schema, string name)
    {
        // A null schema becomes an empty part, so the identifier still has its dot, as in
        // "db:x/tab:.name".
        return $"{DatenbankKennung(datenbank)}/{art}:{Kennungsteil(schema ?? string.Empty)}.{Kennungsteil(name)}";
    }

    /// <summary>Abfragetext der Datenbankliste. <paramref name="system" /> wählt entweder die Systemdatenbanken oder die übrigen.</summary>
    internal static string DatenbankAbfrage(bool system)
    {
        // The WHERE splits at database_id 5, so the two calls, for system and user databases,
        // together cover every database exactly once.
        return "SELECT TOP (" + AbfrageDeckel.ToString(CultureInfo.InvariantCulture) +
               ") d.name, d.state_desc, d.database_id, d.create_date, HAS_DBACCESS(d.name) " +
               "FROM sys.databases AS d WHERE d.database_id " + (system ? "< " : ">= ") +
               ErsteBenutzerdatenbank.ToString(CultureInfo.InvariantCulture) + " ORDER BY d.name";
    }

    /// <summary>Knoten einer Datenbank; ein von ONLINE abweichender Zustand wird zum Untertitel.</summary>
    internal static Knoten DatenbankKnoten(string name, string? zustand, bool? zugriff, int? id, string? erstellt)
    {
        ArgumentNullException.ThrowIfNull(name);
        // A missing or empty state counts as online, so that only a known non-ONLINE state turns
        // into a subtitle.
        bool online = string.IsNullOrEmpty(zustand) || string.Equals(zustand, "ONLINE", StringComparison.OrdinalIgnoreCase);
        // A non-online state takes precedence over the access subtitle; an unknown access (null)
        // shows no subtitle.
        string? untertitel = !online ? zustand : zugriff == false ? "kein Zugriff" : null;
        var merkmale = new Dictionary<string, string>(3, StringComparer.Ordinal);
        if (id is { } kennung) merkmale["database_id"] = kennung.ToString(CultureInfo.InvariantCulture);
        if (erstellt is not null) merkmale["create_date"] = erstellt;
        if (!string.IsNullOrEmpty(zustand)) merkmale["state_desc"] = zustand;
        return new Knoten(Knotenart.Datenbank, DatenbankKennung(name), name, new Objektname(name),
            online && zugriff != false, untertitel, merkmale);
    }

    /// <summary>Lädt die Datenbankliste; <paramref name="system" /> wählt entweder die Systemdatenbanken oder die übrigen.</summary>
    internal static async ValueTask<List<Knoten>> LadeDatenbankenAsync(DbConnection verbindung, bool system,
        CancellationToken ct)
    {
        await using var befehl = verbindung.CreateCommand();
        befehl.CommandText = DatenbankAbfrage(system);
        await using var leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await LiesAsync(leser, (zeile, spalten) =>
        {
            string? name = Leserhilfen.Text(zeile, 0, spalten, MaxName);
            if (string.IsNullOrEmpty(name)) return null;
            string? zustand = Leserhilfen.Text(zeile, 1, spalten, MaxMerkmal);
            // database_id is clamped into the int range rather than cast, so an out-of-range value
            // cannot wrap around.
            int? id = Leserhilfen.Zahl(zeile, 2, spalten) is { } nummer
                ? (int)Math.Clamp(nummer, int.MinValue, int.MaxValue)
                : null;
            // HAS_DBACCESS returns 1 or 0, or NULL when it is unknown; NULL keeps zugriff null,
            // which does not block the node.
            bool? zugriff = Leserhilfen.Zahl(zeile, 4, spalten) is { } wert ? wert != 0 : null;
            return DatenbankKnoten(name, zustand, zugriff, id, Leserhilfen.Datum(zeile, 3, spalten));
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Liest höchstens <see cref="MaxZeilen" /> Zeilen in höchstens <see cref="MaxKnoten" /> Knoten; <paramref name="zeile" /> baut aus einer Zeile einen Knoten oder gibt null bei einer Zeile ohne Namen. Kommen weitere Zeilen, erhält der letzte Knoten das Merkmal <see cref="Abgeschnitten" />.</summary>
    internal static async ValueTask<List<Knoten>> LiesAsync(DbDataReader leser, Func<DbDataReader, int, Knoten?> zeile,
        CancellationToken ct)
    {
        var liste = new List<Knoten>();
        int zeilen = 0;
        bool abgeschnitten = false;
        while (await leser.ReadAsync(ct).ConfigureAwait(false))
        {
            // The check runs after ReadAsync has already returned a further row, so truncation is
            // marked only when at least one more row really exists; with the query capped at
            // 100_001 rows, the 100_001st row trips the node limit.
            if (zeilen >= MaxZeilen || liste.Count >= MaxKnoten)
            {
                abgeschnitten = true;
                break;
            }

            zeilen++;
            var knoten = zeile(leser, leser.FieldCount);
            if (knoten is not null) liste.Add(knoten);
        }

        if (abgeschnitten && liste.Count > 0)
        {
            // The marker goes on the last kept node, since no node stands for the dropped rows; an
            // empty list gets no marker.
            var letzter = liste[^1];
            var merkmale = letzter.Merkmale is null
                ? new Dictionary<string, string>(1, StringComparer.Ordinal)
                : new Dictionary<string, string>(letzter.Merkmale, StringComparer.Ordinal);
            merkmale[Abgeschnitten] = "1";
            liste[^1] = letzter with { Merkmale = merkmale };
        }

        return liste;
    }

    /// <summary>Knotenart und Nachschlage-Präfix je Objektkatalog; die Systemtabellen teilen beides mit den Tabellen.</summary>
    internal static (string, Knotenart) Objektart(Katalog katalog)
    {
        return katalog switch
        {
            Katalog.Tabellen or Katalog.Systemtabellen => ("tab", Knotenart.Tabelle),
            Katalog.Sichten => ("view", Knotenart.Sicht),
            Katalog.Synonyme => ("syn", Knotenart.Synonym),
            Katalog.Prozeduren => ("proc", Knotenart.Prozedur),
            Katalog.Funktionen => ("func", Knotenart.Funktion),
            Katalog.Typen => ("type", Knotenart.Typ),
            _ => ("seq", Knotenart.Sequenz),
        };
    }

    /// <summary>Abfragetext eines Objektkatalogs der Datenbank.</summary>
    internal static string ObjektAbfrage(Katalog katalog, string datenbank)
    {
        // The database name is bracket-quoted because it is spliced into three-part names; the
        // whole inner text is then quoted as a literal for EXEC.
        string klammer = TsqlText.Klammer(datenbank);
        string text = "SELECT TOP (" + AbfrageDeckel.ToString(CultureInfo.InvariantCulture) + ") s.name, o.name, ";
        text += katalog switch
        {
            Katalog.Tabellen => "o.object_id, o.create_date, o.modify_date, o.type FROM " + klammer +
                                ".sys.tables AS o JOIN " + klammer + ".sys.schemas AS s ON s.schema_id = o.schema_id " +
                                "WHERE o.is_ms_shipped = 0 ORDER BY s.name, o.name",
            Katalog.Systemtabellen => "o.object_id, o.create_date, o.modify_date, o.type FROM " + klammer +
                                      ".sys.tables AS o JOIN " + klammer +
                                      ".sys.schemas AS s ON s.schema_id = o.schema_id WHERE o.is_ms_shipped = 1 " +
                                      "ORDER BY s.name, o.name",
            Katalog.Sichten => "o.object_id, o.create_date, o.modify_date, o.type FROM " + klammer +
                               ".sys.views AS o JOIN " + klammer +
                               ".sys.schemas AS s ON s.schema_id = o.schema_id WHERE o.is_ms_shipped = 0 ORDER BY s.name, o.name",
            Katalog.Synonyme => "o.object_id, o.create_date, o.modify_date, o.type FROM " + klammer +
                                ".sys.synonyms AS o JOIN " + klammer +
                                ".sys.schemas AS s ON s.schema_id = o.schema_id WHERE o.is_ms_shipped = 0 " +
                                "ORDER BY s.name, o.name",
            Katalog.Prozeduren => "o.object_id, o.create_date, o.modify_date, o.type FROM " + klammer +
                                  ".sys.procedures AS o JOIN " + klammer +
                                  ".sys.schemas AS s ON s.schema_id = o.schema_id WHERE o.is_ms_shipped = 0 " +
                                  "ORDER BY s.name, o.name",
            Katalog.Funktionen => "o.object_id, o.create_date, o.modify_date, o.type FROM " + klammer +
                                  ".sys.objects AS o JOIN " + klammer +
                                  ".sys.schemas AS s ON s.schema_id = o.schema_id WHERE o.type IN " +
                                  "('FN', 'IF', 'TF', 'FS', 'FT', 'AF') AND o.is_ms_shipped = 0 " +
                                  "ORDER BY s.name, o.name",
            Katalog.Sequenzen => "o.object_id, o.create_date, o.modify_date, o.type FROM " + klammer +
                                 ".sys.sequences AS o JOIN " + klammer +
                                 ".sys.schemas AS s ON s.schema_id = o.schema_id WHERE o.is_ms_shipped = 0 " +
                                 "ORDER BY s.name, o.name",
            _ => "o.user_type_id, CAST(NULL AS datetime), CAST(NULL AS datetime), " +
                 "CASE WHEN o.is_table_type = 1 THEN 'TT' WHEN o.is_assembly_type = 1 THEN 'CLR' ELSE 'AT' END " +
                 "FROM " + klammer + ".sys.types AS o JOIN " + klammer +
                 ".sys.schemas AS s ON s.schema_id = o.schema_id WHERE o.is_user_defined = 1 ORDER BY s.name, o.name",
        };
        // The database name in the inner text only addresses the catalog views; the outer check
        // gets it as the @db parameter.
        return Verpacke(text);
    }

    /// <summary>Umgibt einen Aufzählungs-Befehl mit der Prüfung, ob die Datenbank online und zugänglich ist; der Datenbankname kommt als Parameter @db.</summary>
    internal static string Verpacke(string innen)
    {
        // The outer check runs before the inner text is parsed, so a database that is offline,
        // missing, not accessible or not state 0 is skipped without the three-part names in the
        // EXEC text ever being resolved; a NULL state or a NULL HAS_DBACCESS counts as passing.
        return "IF EXISTS (SELECT 1 FROM sys.databases WHERE name = @db AND ISNULL(state, 0) = 0 AND " +
               "ISNULL(HAS_DBACCESS(name), 1) = 1) EXEC (" + TsqlText.Literal(innen) + ")";
    }

    /// <summary>Führt einen mit <see cref="Verpacke" /> umgebenen Befehl mit dem Parameter @db aus und liest die Zeilen gemäss <see cref="LiesAsync" />; liefert der Befehl kein Ergebnis oder meldet der Server die Datenbank als gerade nicht zugänglich, ist die Liste leer und nicht zugänglich.</summary>
    internal static async ValueTask<(List<Knoten> Eintraege, bool Zugaenglich)> LadeVerpacktAsync(
        DbConnection verbindung, string datenbank, string text,
        Func<DbDataReader, int, Knoten?> zeile, CancellationToken ct)
    {
        try
        {
            await using var befehl = verbindung.CreateCommand();
            befehl.CommandText = text;
            var ablage = befehl.CreateParameter();
            ablage.ParameterName = "@db";
            ablage.Value = datenbank;
            befehl.Parameters.Add(ablage);
            await using var leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
            // When the IF fails, the batch produces no result set, so FieldCount is zero; this is
            // how a skipped database is told apart from one with an empty catalog.
            if (leser.FieldCount <= 0) return (new List<Knoten>(), false);
            return (await LiesAsync(leser, zeile, ct).ConfigureAwait(false), true);
        }
        catch (DbException unerreichbar) when (IstGeradeNichtZugaenglich(unerreichbar))
        {
            // A cancellation that surfaced as a server error must still propagate rather than be
            // reported as an unreachable database.
            ct.ThrowIfCancellationRequested();
            return (new List<Knoten>(), false);
        }
    }

    /// <summary>Ob eine Ausnahme des TDS-Treibers meldet, dass die Datenbank gerade nicht zugänglich ist.</summary>
    internal static bool IstGeradeNichtZugaenglich(DbException e)
    {
        // Only the TDS driver exception carries the error list checked here; any other DbException
        // is not treated as an unreachable database and propagates.
        if (e is not TdsException tds) return false;
        for (var i = 0; i < tds.Errors.Count; i++)
        {
            if (tds.Errors[i].Number is
                911 or // Datenbank nicht gefunden.
                916 or // keine Berechtigung auf der Datenbank.
                924 or // Datenbank im Einzelbenutzermodus.
                942 or // Datenbank offline.
                952 or // Datenbank im Übergang.
                4060) // Benutzer kann nicht in die Datenbank.
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Führt einen Befehl mit benannten Parametern aus und liest das Ergebnis gemäss <see cref="LiesAsync" />.</summary>
    internal static async ValueTask<List<Knoten>> LadeAsync(DbConnection verbindung, string text,
        (string Name, string Wert)[]? parameter, Func<DbDataReader, int, Knoten?> zeile, CancellationToken ct)
    {
        await using var befehl = verbindung.CreateCommand();
        befehl.CommandText = text;
        if (parameter is not null)
        {
            foreach ((string name, string wert) in parameter)
            {
                var ablage = befehl.CreateParameter();
                ablage.ParameterName = name;
                ablage.Value = wert;
                befehl.Parameters.Add(ablage);
            }
        }

        await using var leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await LiesAsync(leser, zeile, ct).ConfigureAwait(false);
    }

    /// <summary>Lädt die Einträge eines Objektkatalogs; Ergebnis-Spalten: Schema, Name, Nummer, Anlage, Änderung, Typ; ein leerer Name gibt keinen Knoten.</summary>
    internal static ValueTask<(List<Knoten> Eintraege, bool Zugaenglich)> LadeObjekteAsync(DbConnection verbindung,
        string datenbank, Katalog katalog, CancellationToken ct)
    {
        var (kurz, art) = Objektart(katalog);
        // This merkmal key follows the id column, which for user types is user_type_id.
        string idName = katalog == Katalog.Typen ? "user_type_id" : "object_id";
        return LadeVerpacktAsync(verbindung, datenbank, ObjektAbfrage(katalog, datenbank), (leser, spalten) =>
        {
            string? name = Leserhilfen.Text(leser, 1, spalten, MaxName);
            if (string.IsNullOrEmpty(name)) return null;
            // The schema may be null; ObjektKennung maps null to an empty part, and the display
            // name and Objektname then leave the schema out.
            string? schema = Leserhilfen.Text(leser, 0, spalten, MaxName);
            var merkmale = new Dictionary<string, string>(4, StringComparer.Ordinal);
            if (Leserhilfen.Zahl(leser, 2, spalten) is { } nummer) merkmale[idName] = nummer.ToString(CultureInfo.InvariantCulture);
            if (Leserhilfen.Datum(leser, 3, spalten) is { } erstellt) merkmale["create_date"] = erstellt;
            if (Leserhilfen.Datum(leser, 4, spalten) is { } geaendert) merkmale["modify_date"] = geaendert;
            if (Leserhilfen.Text(leser, 5, spalten, MaxMerkmal)?.Trim() is { Length: > 0 } typ) merkmale["objekttyp"] = typ;
            return new Knoten(art, ObjektKennung(datenbank, kurz, schema!, name), string.IsNullOrEmpty(schema)
                ? name
                : schema + "." + name, new Objektname(datenbank, string.IsNullOrEmpty(schema) ? null : schema, name),
                art is Knotenart.Tabelle or Knotenart.Sicht, null, merkmale);
        }, ct);
    }
}
