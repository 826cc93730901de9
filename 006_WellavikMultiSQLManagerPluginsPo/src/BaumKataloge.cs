/*
 * Builds PostgreSQL catalog queries and turns their rows into Knoten for a tree of databases,
 * schemas, schema objects and roles. Each Lade method builds SQL text from fixed fragments capped
 * by a LIMIT of AbfrageDeckel. It runs the query through LadeAsync with positional string
 * parameters and maps each row by column position in a lambda that returns null, and so drops the
 * row, when the name is missing or empty. LiesAsync enforces the node and row limits and flags a
 * cut-off answer on its last node. The Kennung helpers build node identifiers and escape separator
 * characters so that path segments stay apart. Nothing is shared between calls except constants.
 */
using System.Buffers;
using System.Globalization;
using System.Data;
using System.Data.Common;
using Wellavik.MultiSQLManager.Core;
using System.Text;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// Gemeinsame Bausteine des Katalogbaums: Kennungen und der beschraenkte Katalog-Leser.
/// Liefert schlanke Knoten fuer Datenbanken, Schemas, Objektlisten und Rollen.
/// </summary>
internal static class BaumKataloge
{
    /// <summary>Hoechstzahl gelieferter Katalog-Knoten je Antwort.</summary>
    internal const int MaxKnoten = 100_000;

    /// <summary>Hoechstzahl gelesener Zeilen je Antwort.</summary>
    internal const int MaxZeilen = 200_000;

    /// <summary>Deckel fuer das <c>LIMIT</c> der Katalog-Abfragen.</summary>
    internal const int AbfrageDeckel = 100_001;

    /// <summary>Name des Merkmals, das der letzte Knoten einer gekuerzten Antwort traegt.</summary>
    internal const string Abgeschnitten = "abgeschnitten";

    /// <summary>
    /// Length limit passed to Leserhilfen.Text for names of databases, schemas, objects and owners.
    /// </summary>
    internal const int MaxName = 512;
    /// <summary>
    /// Length limit passed to Leserhilfen.Text for the object kind letter column.
    /// </summary>
    internal const int MaxMerkmal = 256;

    /// <summary>Hoechstlaenge der Argumentliste einer Funktion oder Prozedur.</summary>
    internal const int MaxArgumente = 4096;

    // Toast- und Temporaerschemas (pg_toast*, pg_temp_<n>) erscheinen nicht im Baum.
    private const string OhneInterne =
        "substr(n.nspname, 1, 8) <> 'pg_toast' AND substr(n.nspname, 1, 8) <> 'pg_temp_'";

    /// <summary>
    /// Filter for Schemabereich.Benutzer: drops the two system schemas and, through OhneInterne,
    /// every schema that starts with pg_toast or pg_temp_.
    /// </summary>
    private const string OhneSystem =
        "n.nspname NOT IN ('pg_catalog', 'information_schema') AND " + OhneInterne;

    /// <summary>
    /// Filter for Schemabereich.System; toast and temporary schemas never match it because they
    /// have other names.
    /// </summary>
    private const string NurSystem = "n.nspname IN ('pg_catalog', 'information_schema')";

    /// <summary>Versuche beim Laden der Datenbankliste, solange der Server <c>3D000</c> meldet.</summary>
    internal const int DatenbankVersuche = 3;

    /// <summary>
    /// The same three names that DatenbankAbfrage writes literally into its IN and NOT IN filters.
    /// </summary>
    internal static readonly string[] Systemdatenbanken = { "postgres", "template0", "template1" };

    /// <summary>
    /// Looked up with Array.IndexOf, so the match is exact and case-sensitive.
    /// </summary>
    internal static readonly string[] Systemschemas = { "information_schema", "pg_catalog" };

    /// <summary>
    /// Must hold exactly the characters that the loop in Kennungsteil escapes, or the fast path and
    /// the loop would disagree.
    /// </summary>
    private static readonly SearchValues<char> Trennzeichen = SearchValues.Create("\\/:.()");

    /// <summary>
    /// Formatted with the invariant culture so the LIMIT text is a plain digit string whatever the
    /// current culture.
    /// </summary>
    private static readonly string Deckel = AbfrageDeckel.ToString(CultureInfo.InvariantCulture);

    /// <summary>Einfache Kennung eines Pfadstuecks: Trennzeichen werden mit einem Rueckstrich maskiert.</summary>
    internal static string Kennungsteil(string teil)
    {
        ArgumentNullException.ThrowIfNull(teil);
        // Fast path: a part without separators comes back as the same string, with no allocation.
        if (teil.AsSpan().IndexOfAny(Trennzeichen) < 0)
        {
            return teil;
        }

        // The extra capacity of four covers a few escapes before the builder must grow.
        var puffer = new StringBuilder(teil.Length + 4);
        foreach (char zeichen in teil)
        {
            if (zeichen is '\\' or '/' or ':' or '.' or '(' or ')')
            {
                // The backslash itself is escaped too. Without that, an escaped separator and a
                // literal backslash followed by that separator would give the same identifier. For
                // a.b the result is a\.b.
                puffer.Append('\\');
            }

            puffer.Append(zeichen);
        }

        return puffer.ToString();
    }

    /// <summary>
    /// The optional ende is appended unescaped, so callers pass already-built suffixes. Example:
    /// database shop gives db:shop.
    /// </summary>
    internal static string DatenbankKennung(string datenbank, string ende = "")
        => "db:" + Kennungsteil(datenbank) + ende;

    /// <summary>
    /// Example: database shop and schema public give db:shop/sch:public.
    /// </summary>
    internal static string SchemaKennung(string datenbank, string schema, string ende = "")
        => DatenbankKennung(datenbank, "/sch:" + Kennungsteil(schema) + ende);

    /// <summary>Voll qualifizierte Kennung je Objekt; Funktionen tragen ihre Argumente in sich.</summary>
    internal static string ObjektKennung(
        string datenbank,
        string art,
        string schema,
        string name,
        string? argumente = null)
    {
        // Example: shop, func, public, f and integer give db:shop/func:public.f(integer). Because
        // the argument list is escaped as well, numeric(10,2) inside it becomes numeric\(10,2\).
        return DatenbankKennung(datenbank) + "/" + art + ":" + Kennungsteil(schema) + '.'
            + Kennungsteil(name) + (argumente == null ? string.Empty : "(" + Kennungsteil(argumente) + ")");
    }

    /// <summary>
    /// Liest Zeilen bis <see cref="MaxZeilen"/> oder <see cref="MaxKnoten"/>. Wird gekuerzt, traegt
    /// der letzte Knoten das Merkmal <see cref="Abgeschnitten"/>.
    /// </summary>
    internal static async ValueTask<List<Knoten>> LiesAsync(
        DbDataReader leser,
        Func<DbDataReader, int, Knoten?> zeile,
        CancellationToken ct)
    {
        // zeilen counts every row read, including rows the zeile callback rejects, while liste
        // holds only accepted nodes.
        var liste = new List<Knoten>();
        var zeilen = 0;
        var abgeschnitten = false;
        while (await leser.ReadAsync(ct).ConfigureAwait(false))
        {
            // The limits are checked only after the next row has been read. A cut-off is therefore
            // flagged only when at least one more row exists, and that row is discarded. With
            // LIMIT 100 001 and 100 000 accepted nodes, row 100 001 sets the flag.
            if (zeilen >= MaxZeilen || liste.Count >= MaxKnoten)
            {
                abgeschnitten = true;
                break;
            }

            zeilen++;
            // The field count is passed to the callback so the Leserhilfen calls can handle
            // columns that are absent.
            if (zeile(leser, leser.FieldCount) is { } knoten)
            {
                liste.Add(knoten);
            }
        }

        // Die Markierung traegt der letzte Knoten.
        if (abgeschnitten && liste.Count > 0)
        {
            // If every row was rejected, the list is empty and the cut-off is not recorded
            // anywhere.
            int letzter = liste.Count - 1;
            Knoten kopf = liste[letzter];
            // The dictionary is copied so the Merkmale of the node returned by the callback are
            // not changed.
            var merkmale = kopf.Merkmale is null
                ? new Dictionary<string, string>(1, StringComparer.Ordinal)
                : new Dictionary<string, string>(kopf.Merkmale, StringComparer.Ordinal);
            merkmale[Abgeschnitten] = "1";
            // Knoten is a record, and with builds a new instance that replaces the last entry.
            liste[letzter] = kopf with { Merkmale = merkmale };
        }

        return liste;
    }

    /// <summary>
    /// Fuehrt eine Katalog-Abfrage mit positionalen Parametern aus und liest sie mit
    /// <see cref="LiesAsync"/>.
    /// </summary>
    internal static async ValueTask<List<Knoten>> LadeAsync(
        DbConnection verbindung,
        string text,
        string[] parameter,
        Func<DbDataReader, int, Knoten?> zeile,
        CancellationToken ct)
    {
        // await using disposes the reader before the command because they are declared in that
        // order.
        await using DbCommand befehl = verbindung.CreateCommand();
        befehl.CommandText = text;
        // Parameters get no names; they are added in array order so that the first value binds to
        // $1.
        foreach (string wert in parameter)
        {
            DbParameter p = befehl.CreateParameter();
            // Values are bound as strings, which is what the schema name filter needs.
            p.Value = wert;
            befehl.Parameters.Add(p);
        }

        await using DbDataReader leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await LiesAsync(leser, zeile, ct).ConfigureAwait(false);
    }

    /// <summary>Abfrage für die Datenbankliste: mit/ohne Systemdatenbanken, auf den Deckel begrenzt.</summary>
    internal static string DatenbankAbfrage(bool system)
    {
        // Listed literally here; LadeDatenbankenAsync reads the result columns by position 0 to 5
        // in this SELECT order.
        string filter = system
            ? "IN ('postgres', 'template0', 'template1')"
            : "NOT IN ('postgres', 'template0', 'template1')";

        // has_database_privilege comes back as a boolean and is read with Wahr, like datallowconn
        // and datistemplate.
        return "SELECT d.datname, d.datallowconn, pg_catalog.has_database_privilege(d.oid, 'CONNECT'), "
            + "d.datistemplate, d.oid, pg_catalog.pg_get_userbyid(d.datdba) "
            + "FROM pg_catalog.pg_database AS d WHERE d.datname " + filter
            + " ORDER BY d.datname LIMIT " + Deckel;
    }

    /// <summary>Datenbankknoten: aufklappbar nur, wenn Verbindungen erlaubt sind und Zugriff besteht.</summary>
    internal static Knoten DatenbankKnoten(
        string name,
        bool? verbindungenErlaubt,
        bool? zugriff,
        bool vorlage,
        long? oid,
        string? besitzer)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Order of precedence: a database that refuses connections is reported as that before
        // missing access, and either of these before the template mark. Example: allowed, access
        // unknown, template gives Vorlage.
        string? wegen = verbindungenErlaubt == false
            ? "keine Verbindungen erlaubt"
            : zugriff == false ? "kein Zugriff" : vorlage ? "Vorlage" : null;
        // oid and besitzer are only set when present, but vorlage is always written as 1 or 0.
        var merkmale = new Dictionary<string, string>(3, StringComparer.Ordinal);
        if (oid is { } nummer)
        {
            merkmale["oid"] = nummer.ToString(CultureInfo.InvariantCulture);
        }

        if (besitzer != null)
        {
            merkmale["besitzer"] = besitzer;
        }

        merkmale["vorlage"] = vorlage ? "1" : "0";
        // A null allowed flag or null access counts as usable, so only an explicit false stops the
        // node from expanding. A template database can still be expanded.
        return new Knoten(
            Knotenart.Datenbank,
            DatenbankKennung(name),
            name,
            new Objektname(name, null, null, null),
            verbindungenErlaubt != false && zugriff != false,
            wegen,
            merkmale);
    }

    /// <summary>Laedt die Datenbanken des Servers.</summary>
    internal static async ValueTask<List<Knoten>> LadeDatenbankenAsync(
        DbConnection verbindung,
        bool system,
        CancellationToken ct)
    {
        // The loop has no exit condition: it ends either by returning or by an exception escaping
        // the catch filter.
        for (int versuch = 1; ; versuch++)
        {
            try
            {
                return await LadeAsync(
                        verbindung,
                        DatenbankAbfrage(system),
                        Array.Empty<string>(),
                        static (leser, spalten) =>
                        {
                            // The lambda is static, so it captures nothing. Rows without a
                            // database name are dropped.
                            if (Leserhilfen.Text(leser, 0, spalten, MaxName) is not { Length: > 0 } name)
                            {
                                return null;
                            }

                            // A null template value counts as not a template.
                            return DatenbankKnoten(
                                name,
                                Wahr(leser, 1, spalten),
                                Wahr(leser, 2, spalten),
                                Wahr(leser, 3, spalten) == true,
                                Leserhilfen.Zahl(leser, 4, spalten),
                                Leserhilfen.Text(leser, 5, spalten, MaxName));
                        },
                        ct)
                    .ConfigureAwait(false);
            }
            catch (DbException ausnahme) when (
                ausnahme.SqlState == "3D000"
                && versuch < DatenbankVersuche
                && verbindung.State == ConnectionState.Open)
            {
                // On a retry with SQLSTATE 3D000, cancellation is checked before the query runs
                // again. The third failure, or any failure while the connection is not open, is
                // not caught and goes to the caller.
                ct.ThrowIfCancellationRequested();
            }
        }
    }

    /// <summary>Eine Zeichenspalte mit genau einem erlaubten Kennbuchstaben; sonst leer.</summary>
    internal static string Kennbuchstabe(string? text, string erlaubt)
    {
        // Pads of spaces and NUL characters are removed, so a fixed-width char column such as "r "
        // still matches. A null text gives null here.
        string? geschnitten = text?.Trim(' ', '\0');
        // Example: with erlaubt "rp", the text r gives r, while rp or x give an empty string. The
        // comparison is case-sensitive.
        return geschnitten is { Length: 1 } && erlaubt.Contains(geschnitten[0])
            ? geschnitten
            : string.Empty;
    }

    /// <summary>Liest eine Wahrheitsspalte als Zahl; <c>null</c>, wenn sie fehlt.</summary>
    internal static bool? Wahr(DbDataReader leser, int spalte, int spalten)
        => Leserhilfen.Zahl(leser, spalte, spalten) is { } zahl ? zahl != 0 : null;

    /// <summary>
    /// Keeps pg_catalog and information_schema, unlike OhneSystem. substr over eight characters
    /// also catches names such as pg_toast_temp_1.
    /// </summary>
    internal static string SchemaAbfrage()
        => "SELECT n.nspname, n.oid, pg_catalog.pg_get_userbyid(n.nspowner) "
            + "FROM pg_catalog.pg_namespace AS n WHERE " + OhneInterne
            + " ORDER BY n.nspname LIMIT " + Deckel;

    /// <summary>Schemas einer Datenbank: Nutzerschemas zuerst, Systemschemas danach.</summary>
    internal static async ValueTask<List<Knoten>> LadeSchemasAsync(
        DbConnection verbindung,
        string datenbank,
        CancellationToken ct)
    {
        // The rows come back sorted by name from the query, and LadeAsync applies the limits.
        List<Knoten> roh = await LadeAsync(
                verbindung,
                SchemaAbfrage(),
                Array.Empty<string>(),
                (leser, spalten) =>
                {
                    if (Leserhilfen.Text(leser, 0, spalten, MaxName) is not { Length: > 0 } name)
                    {
                        return null;
                    }

                    // Only the two names in Systemschemas count as system schemas; any other pg_
                    // schema is treated as a user schema.
                    bool system = Array.IndexOf(Systemschemas, name) >= 0;
                    var merkmale = new Dictionary<string, string>(3, StringComparer.Ordinal)
                    {
                        ["system"] = system ? "1" : "0",
                    };
                    if (Leserhilfen.Zahl(leser, 1, spalten) is { } oid)
                    {
                        merkmale["oid"] = oid.ToString(CultureInfo.InvariantCulture);
                    }

                    if (Leserhilfen.Text(leser, 2, spalten, MaxName) is { } besitzer)
                    {
                        merkmale["besitzer"] = besitzer;
                    }

                    // Every schema can be expanded. The subtitle Systemschema is the only non-null
                    // subtitle set, and the reordering below relies on it.
                    return new Knoten(
                        Knotenart.Schema,
                        SchemaKennung(datenbank, name),
                        name,
                        new Objektname(datenbank, name, null, null),
                        true,
                        system ? "Systemschema" : null,
                        merkmale);
                },
                ct)
            .ConfigureAwait(false);

        // Two passes make a stable split: user schemas first, then system schemas, each group
        // keeping the order by name from the query.
        var geordnet = new List<Knoten>(roh.Count);
        foreach (Knoten schema in roh)
        {
            if (schema.Untertitel == null)
            {
                geordnet.Add(schema);
            }
        }

        foreach (Knoten schema in roh)
        {
            if (schema.Untertitel != null)
            {
                geordnet.Add(schema);
            }
        }

        return geordnet;
    }

    /// <summary>
    /// Short codes become the art segment of ObjektKennung. The default arm maps Katalog.Sequenzen
    /// and any other value to sequences.
    /// </summary>
    internal static (string Kurz, Knotenart Art) Objektart(Katalog katalog) => katalog switch
    {
        Katalog.Tabellen => ("tab", Knotenart.Tabelle),
        Katalog.Sichten => ("view", Knotenart.Sicht),
        Katalog.Prozeduren => ("proc", Knotenart.Prozedur),
        Katalog.Funktionen => ("func", Knotenart.Funktion),
        Katalog.Typen => ("type", Knotenart.Typ),
        _ => ("seq", Knotenart.Sequenz), // Katalog.Sequenzen
    };

    /// <summary>
    /// Schemabereich.Eines uses the placeholder $1, which LadeObjekteAsync fills with the schema
    /// name as the only parameter.
    /// </summary>
    private static string Filter(Schemabereich bereich) => bereich switch
    {
        Schemabereich.Benutzer => OhneSystem,
        Schemabereich.System => NurSystem,
        _ => "n.nspname = $1",
    };

    /// <summary>
    /// <c>prokind</c> gibt es ab Server 11; ohne ihn filtern Funktionen ueber <c>proisagg</c> und
    /// liefern als Art den festen Wert <c>'f'</c>.
    /// </summary>
    internal static string ObjektAbfrage(Katalog katalog, Schemabereich bereich, bool mitProkind)
    {
        string filter = Filter(bereich);
        // Relation and type queries sort by schema and name.
        string ordnung = " ORDER BY 1, 2 LIMIT " + Deckel;
        // Routine queries also sort by column 6, the identity arguments, so overloads of one name
        // stay in a fixed order.
        string ordnung6 = " ORDER BY 1, 2, 6 LIMIT " + Deckel;
        // Every branch returns the same column layout: schema, name, oid, kind letter, owner.
        // Routines add identity arguments and proretset. For routines, column 3 is the text put in
        // through {0}: p.prokind or the literal 'f'.
        return katalog switch
        {
            Katalog.Tabellen =>
                "SELECT n.nspname, c.relname, c.oid, c.relkind, pg_catalog.pg_get_userbyid(c.relowner) "
                + "FROM pg_catalog.pg_class AS c JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace "
                + "WHERE c.relkind IN ('r', 'p') AND " + filter + ordnung,
            Katalog.Sichten =>
                "SELECT n.nspname, c.relname, c.oid, c.relkind, pg_catalog.pg_get_userbyid(c.relowner) "
                + "FROM pg_catalog.pg_class AS c JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace "
                + "WHERE c.relkind IN ('v', 'm') AND " + filter + ordnung,
            Katalog.Sequenzen =>
                "SELECT n.nspname, c.relname, c.oid, c.relkind, pg_catalog.pg_get_userbyid(c.relowner) "
                + "FROM pg_catalog.pg_class AS c JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace "
                + "WHERE c.relkind = 'S' AND " + filter + ordnung,
            Katalog.Prozeduren =>
                string.Format(
                    CultureInfo.InvariantCulture,
                    "SELECT n.nspname, p.proname, p.oid, {0}, pg_catalog.pg_get_userbyid(p.proowner), "
                    + "pg_catalog.pg_get_function_identity_arguments(p.oid), p.proretset "
                    + "FROM pg_catalog.pg_proc AS p JOIN pg_catalog.pg_namespace AS n ON n.oid = p.pronamespace "
                    + "WHERE ",
                    "p.prokind") + "p.prokind = 'p' AND " + filter + ordnung6,
            Katalog.Funktionen when mitProkind =>
                string.Format(
                    CultureInfo.InvariantCulture,
                    "SELECT n.nspname, p.proname, p.oid, {0}, pg_catalog.pg_get_userbyid(p.proowner), "
                    + "pg_catalog.pg_get_function_identity_arguments(p.oid), p.proretset "
                    + "FROM pg_catalog.pg_proc AS p JOIN pg_catalog.pg_namespace AS n ON n.oid = p.pronamespace "
                    + "WHERE ",
                    "p.prokind") + "p.prokind IN ('f', 'w') AND " + filter + ordnung6,
            Katalog.Funktionen =>
                string.Format(
                    CultureInfo.InvariantCulture,
                    "SELECT n.nspname, p.proname, p.oid, {0}, pg_catalog.pg_get_userbyid(p.proowner), "
                    + "pg_catalog.pg_get_function_identity_arguments(p.oid), p.proretset "
                    + "FROM pg_catalog.pg_proc AS p JOIN pg_catalog.pg_namespace AS n ON n.oid = p.pronamespace "
                    + "WHERE ",
                    "'f'") + "NOT p.proisagg AND " + filter + ordnung6,
            _ =>
                // Zusammengesetzte, Domaenen-, Enum- und Bereichstypen; zusammengesetzte nur, wenn ihre
                // Relation ein eigenstaendiger Typ ist (relkind 'c').
                "SELECT n.nspname, t.typname, t.oid, t.typtype, pg_catalog.pg_get_userbyid(t.typowner) "
                + "FROM pg_catalog.pg_type AS t JOIN pg_catalog.pg_namespace AS n ON n.oid = t.typnamespace "
                + "WHERE t.typtype IN ('c', 'd', 'e', 'r') AND (t.typtype <> 'c' OR EXISTS "
                + "(SELECT 1 FROM pg_catalog.pg_class AS k WHERE k.oid = t.typrelid AND k.relkind = 'c')) AND "
                + filter + ordnung,
        };
    }

    /// <summary>
    /// Laedt die Objekte eines Katalogs fuer alle Nutzerschemas, die Systemschemas oder ein einzelnes Schema.
    /// </summary>
    internal static ValueTask<List<Knoten>> LadeObjekteAsync(
        DbConnection verbindung,
        string datenbank,
        Katalog katalog,
        Schemabereich bereich,
        string? schema,
        bool mitProkind,
        CancellationToken ct)
    {
        (string kurz, Knotenart art) = Objektart(katalog);
        // Only routines read columns 5 and 6 and get arguments in their identifier and display
        // name.
        bool funktion = katalog is Katalog.Prozeduren or Katalog.Funktionen;
        // A missing schema throws before any query runs. The other ranges ignore schema and send
        // no parameters.
        string[] parameter = bereich == Schemabereich.Eines
            ? new[] { schema ?? throw new ArgumentException("Dem Ordner fehlt das Schema.", nameof(schema)) }
            : Array.Empty<string>();

        return LadeAsync(
            verbindung,
            ObjektAbfrage(katalog, bereich, mitProkind),
            parameter,
            (leser, spalten) =>
            {
                // A row must have both schema and name, or it is dropped.
                if (Leserhilfen.Text(leser, 0, spalten, MaxName) is not { Length: > 0 } zschema
                    || Leserhilfen.Text(leser, 1, spalten, MaxName) is not { Length: > 0 } zname)
                {
                    return null;
                }

                var merkmale = new Dictionary<string, string>(5, StringComparer.Ordinal);
                // All three of oid, objekttyp and besitzer are optional and are only written when
                // present.
                if (Leserhilfen.Zahl(leser, 2, spalten) is { } oid)
                {
                    merkmale["oid"] = oid.ToString(CultureInfo.InvariantCulture);
                }

                // Die Objektart ist ein Kennbuchstabe.
                if (Leserhilfen.Text(leser, 3, spalten, MaxMerkmal)?.Trim() is { Length: > 0 } objektart)
                {
                    // Holds relkind, typtype, prokind or the fixed f. Only relkind m is evaluated
                    // below, for the subtitle.
                    merkmale["objekttyp"] = objektart;
                }

                if (Leserhilfen.Text(leser, 4, spalten, MaxName) is { } besitzer)
                {
                    merkmale["besitzer"] = besitzer;
                }

                string? argumente = null;
                if (funktion)
                {
                    // Der Argumenttyp hat keine Obergrenze — die abgeschnittene Zeile verliert nur sich
                    // selbst, nicht die Antwort.
                    argumente = Leserhilfen.TextGekuerzt(leser, 5, spalten, MaxArgumente, false);
                    // An argument list of MaxArgumente characters or more is rejected. A null list
                    // is rejected as well, so every routine node has arguments, even if they are
                    // empty.
                    if (argumente == null || argumente.Length >= MaxArgumente)
                    {
                        return null;
                    }

                    merkmale["argumente"] = argumente;
                    // menge is 1 only when proretset is true; a null value gives 0.
                    merkmale["menge"] = Wahr(leser, 6, spalten) == true ? "1" : "0";
                }

                // Example: schema public, name f, arguments integer give public.f(integer); a
                // table stays public.orders.
                string anzeige = zschema + "." + zname
                    + (argumente == null ? string.Empty : "(" + argumente + ")");
                // Routines, sequences and types cannot be expanded. Only views with relkind m get
                // the subtitle materialisiert.
                return new Knoten(
                    art,
                    ObjektKennung(datenbank, kurz, zschema, zname, argumente),
                    anzeige,
                    new Objektname(datenbank, zschema, zname, null),
                    // Tabellen und Sichten lassen sich aufklappen.
                    art is Knotenart.Tabelle or Knotenart.Sicht,
                    art == Knotenart.Sicht && merkmale.TryGetValue("objekttyp", out string? objekttyp) && objekttyp == "m"
                        ? "materialisiert"
                        : null,
                    merkmale);
            },
            ct);
    }

    /// <summary>
    /// Column order 0 to 4 is what LadeRollenAsync reads by position.
    /// </summary>
    internal static string RollenAbfrage(bool anmeldung)
        => "SELECT r.rolname, r.oid, r.rolsuper, r.rolcreatedb, r.rolcreaterole "
            + "FROM pg_catalog.pg_roles AS r WHERE "
            + (anmeldung ? "r.rolcanlogin" : "NOT r.rolcanlogin") + " ORDER BY r.rolname LIMIT " + Deckel;

    /// <summary>
    /// Die Rollen des Clusters aus <c>pg_roles</c>, getrennt nach Anmeldungen und Rollen ohne Anmeldung.
    /// Vordefinierte Rollen (<c>pg_*</c>) tragen das Merkmal <c>fest</c>.
    /// </summary>
    internal static ValueTask<List<Knoten>> LadeRollenAsync(
        DbConnection verbindung,
        bool anmeldung,
        CancellationToken ct)
        => LadeAsync(
            verbindung,
            RollenAbfrage(anmeldung),
            Array.Empty<string>(),
            (leser, spalten) =>
            {
                // Rows with an empty role name are dropped.
                if (Leserhilfen.Text(leser, 0, spalten, MaxName) is not { Length: > 0 } name)
                {
                    return null;
                }

                // The flags are always written as 1 or 0. A null flag gives 0. fest depends only
                // on the name prefix pg_, checked case-sensitively.
                var merkmale = new Dictionary<string, string>(5, StringComparer.Ordinal)
                {
                    ["superuser"] = Wahr(leser, 2, spalten) == true ? "1" : "0",
                    ["createdb"] = Wahr(leser, 3, spalten) == true ? "1" : "0",
                    ["createrole"] = Wahr(leser, 4, spalten) == true ? "1" : "0",
                    ["fest"] = name.StartsWith("pg_", StringComparison.Ordinal) ? "1" : "0",
                };
                if (Leserhilfen.Zahl(leser, 1, spalten) is { } oid)
                {
                    merkmale["oid"] = oid.ToString(CultureInfo.InvariantCulture);
                }

                // The subtitle shows superuser status only; createdb and createrole appear only in
                // the Merkmale.
                string? wegen = merkmale["superuser"] == "1" ? "Superuser" : null;
                // Role identifiers have no db: prefix because roles belong to the whole cluster.
                // Example: role app_user as a login gives login:app_user. Role nodes cannot be
                // expanded.
                return new Knoten(
                    anmeldung ? Knotenart.Anmeldung : Knotenart.Rolle,
                    (anmeldung ? "login:" : "role:") + Kennungsteil(name),
                    name,
                    new Objektname(null, null, name, null),
                    false,
                    wegen,
                    merkmale);
            },
            ct);
}
