/*
 * Builds DDL scripts for catalog objects, writing a drop part and a create part according to the
 * requested Skriptart. DdlAsync is the entry point for single objects: for functions and
 * procedures it first resolves one Funktionskopf, so the drop and create parts name the same
 * overload. It then calls LoeschenAsync and the creator for the node's Knotenart, all appending to
 * one StringBuilder. Each writer reads the catalog through Skripte.LiesAsync with the names bound
 * as parameters and throws when the object has vanished. Databases take a separate path through
 * DatenbankAsync, which returns its own string. Function definitions come from pg_get_functiondef,
 * or are rebuilt from pg_proc parts when the server does not know that function, and an index
 * owned by a key is scripted as that key's constraint.
 */
using System.Data.Common;
using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>
/// DDL-Skripte für Tabellen, Sichten, Funktionen, Trigger, Indizes, Sequenzen, Typen, Schemata und
/// Datenbanken, geschrieben aus dem Katalog. Ein fehlender Gegenstand ist ein erklärter Fehler.
/// </summary>
internal static partial class SkripteObjekte
{
    /// <summary>
    /// Auswahl der Funktionen eines Schemas: <c>$1</c> das Schema, <c>$2</c> der Name, <c>$3</c> die
    /// Argumente, wie <c>pg_get_function_identity_arguments</c> sie nennt; die Zeichenketten kommen aus
    /// Parametern, der Text enthält keinen Wert.
    /// </summary>
    private const string FunktionAuswahl =
        "FROM pg_catalog.pg_proc AS p "
        + "JOIN pg_catalog.pg_namespace AS n ON n.oid = p.pronamespace "
        + "WHERE n.nspname = $1 AND p.proname = $2 "
        + "AND pg_catalog.pg_get_function_identity_arguments(p.oid) = $3";

    /// <summary>
    /// This filter matches FunktionAuswahl without the argument comparison: `$1` is the schema and
    /// `$2` the function name.
    /// </summary>
    private const string FunktionAuswahlOhneArgumente =
        "FROM pg_catalog.pg_proc AS p "
        + "JOIN pg_catalog.pg_namespace AS n ON n.oid = p.pronamespace "
        + "WHERE n.nspname = $1 AND p.proname = $2";

    /// <summary>
    /// Auswahl eines Index: <c>$1</c> das Schema der Tabelle, <c>$2</c> deren Name, <c>$3</c> der
    /// Name des Index.
    /// </summary>
    private const string IndexAuswahl =
        "FROM pg_catalog.pg_index AS x "
        + "JOIN pg_catalog.pg_class AS i ON i.oid = x.indexrelid "
        + "WHERE x.indrelid = (SELECT c.oid FROM pg_catalog.pg_class AS c "
        + "JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace "
        + "WHERE n.nspname = $1 AND c.relname = $2 LIMIT 1) AND i.relname = $3";

    /// <summary>
    /// Selects a type with `$1` as the schema and `$2` as the type name.
    /// </summary>
    private const string TypAuswahl =
        "FROM pg_catalog.pg_type AS t "
        + "JOIN pg_catalog.pg_namespace AS n ON n.oid = t.typnamespace "
        + "WHERE n.nspname = $1 AND t.typname = $2";

    /// <summary>
    /// PostgreSQL löscht eine Datenbank nur, wenn keine Sitzung mit ihr verbunden ist (Fehler 55006) —
    /// darauf weist der Beginn des Skripts hin. <c>WITH (FORCE)</c> würde die Sitzungen beenden und wird
    /// nicht verwendet.
    /// </summary>
    internal const string HinweisLoeschen =
        "-- Hinweis: PostgreSQL löscht eine Datenbank nur, wenn keine Sitzung mit ihr verbunden ist (sonst Fehler 55006). Die Nebenverbindungen des Objekt-Explorers zu ihr\n"
        + "-- wurden beim Erzeugen dieses Skripts geschlossen; steht die Explorer-Verbindung selbst in ihr oder öffnet der Explorer sie wieder, hält das das Löschen auf.\n"
        + "-- Andere Sitzungen (auch Abfragefenster in dieser Datenbank) zeigt der Aktivitätsmonitor. WITH (FORCE) würde sie beenden und wird hier nicht verwendet.\n";

    /// <summary>Ein DDL-Skript zum Gegenstand — Löschen zuerst, dann das Erstellen.</summary>
    internal static async ValueTask DdlAsync(StringBuilder b, DbConnection v, Knoten objekt, Skripte.Ziel z, Skriptart art, TimeProvider zeit, CancellationToken ct)
    {
        // Der Funktionskopf (Argumente, Besitzer, Kommentar) kommt aus einem einzigen Katalogaufruf;
        // Löschen und Erstellen nennen so dieselbe Funktion.
        Funktionskopf? funktion = objekt.Art is Knotenart.Prozedur or Knotenart.Funktion
            ? await FunktionAsync(v, objekt, z, ct).ConfigureAwait(false)
            : null;
        // The drop part is written first, so in a combined script the DROP statements come before
        // the CREATE.
        if (art is Skriptart.LoeschenUndErstellen or Skriptart.Loeschen)
            await LoeschenAsync(b, v, objekt, z, funktion, zeit, ct).ConfigureAwait(false);
        // Aendern also takes the create path. Only views and functions receive the flag
        // `änderbar`, so every other kind produces the same script as Erstellen.
        if (art is Skriptart.LoeschenUndErstellen or Skriptart.Erstellen or Skriptart.Aendern)
        {
            bool änderbar = art == Skriptart.Aendern;
            switch (objekt.Art)
            {
                case Knotenart.Tabelle:
                    await SkripteTabelle.ErstellenAsync(b, v, z, zeit, ct).ConfigureAwait(false);
                    break;
                case Knotenart.Sicht:
                    await SichtAsync(b, v, z, änderbar, zeit, ct).ConfigureAwait(false);
                    break;
                case Knotenart.Prozedur or Knotenart.Funktion:
                    // `funktion` is not null here, because it was resolved above for exactly these
                    // two kinds.
                    await FunktionErstellenAsync(b, v, objekt.Art, z, funktion!, änderbar, zeit, ct).ConfigureAwait(false);
                    break;
                case Knotenart.Trigger:
                    await TriggerAsync(b, v, z, zeit, ct).ConfigureAwait(false);
                    break;
                case Knotenart.Index:
                    await IndexAsync(b, v, z, zeit, ct).ConfigureAwait(false);
                    break;
                case Knotenart.Sequenz:
                    await SequenzAsync(b, v, z, zeit, ct).ConfigureAwait(false);
                    break;
                case Knotenart.Typ:
                    await TypAsync(b, v, z, zeit, ct).ConfigureAwait(false);
                    break;
                // Every Knotenart not listed above, not only a schema node, is scripted as the
                // schema named in the target.
                default:
                    await SchemaAsync(b, v, z, zeit, ct).ConfigureAwait(false);
                    break;
            }
        }
    }

    // ---------------------------------------------------------------------
    // Löschen
    // ---------------------------------------------------------------------

    /// <summary>Das DROP des Gegenstands, nach seiner Art.</summary>
    private static async ValueTask LoeschenAsync(StringBuilder b, DbConnection v, Knoten objekt, Skripte.Ziel z, Funktionskopf? funktion, TimeProvider zeit, CancellationToken ct)
    {
        switch (objekt.Art)
        {
            case Knotenart.Tabelle:
                Skripte.Kopf(b, "Table", z.Zweiteilig, zeit);
                // Every DROP here uses IF EXISTS, so the drop part also runs when the object is
                // already gone.
                b.Append("DROP TABLE IF EXISTS ").Append(z.Zweiteilig).Append(';').Append('\n');
                break;
            case Knotenart.Sicht:
            {
                // Eine materialisierte Sicht verlangt DROP MATERIALIZED VIEW; das sagt der Katalog,
                // sonst das Merkmal des Knotens.
                bool materialisiert = await RelkindAsync(v, z.S, z.N, ct).ConfigureAwait(false) == "m"
                    || Skripte.IstMaterialisiert(objekt);
                // The catalog is asked first, and the node's attribute counts only when the
                // catalog does not say `m`, for example when the view no longer exists.
                Skripte.Kopf(b, "View", z.Zweiteilig, zeit);
                b.Append(materialisiert ? "DROP MATERIALIZED VIEW IF EXISTS " : "DROP VIEW IF EXISTS ")
                    .Append(z.Zweiteilig).Append(';').Append('\n');
                break;
            }
            case Knotenart.Prozedur or Knotenart.Funktion:
            {
                string art = objekt.Art == Knotenart.Prozedur ? "PROCEDURE" : "FUNCTION";
                // The header names the full signature, because overloaded functions share a name
                // and differ only in their arguments.
                Skripte.Kopf(b, objekt.Art == Knotenart.Prozedur ? "Procedure" : "Function", z.Zweiteilig + "(" + funktion!.Argumente + ")", zeit);
                // The identity argument list makes the DROP name exactly one overload. For
                // example, with arguments `integer, text` the statement is `DROP FUNCTION IF
                // EXISTS s.f(integer, text);`.
                b.Append("DROP ").Append(art).Append(" IF EXISTS ").Append(z.Zweiteilig)
                    .Append('(').Append(funktion!.Argumente).Append(");").Append('\n');
                break;
            }
            case Knotenart.Trigger:
                // Ein Trigger trägt seinen Namen pro Tabelle.
                Skripte.Kopf(b, "Trigger", PgText.Bezeichner(z.N) + " ON " + z.TabelleZweiteilig, zeit);
                // The trigger name stays unqualified and the table is named after ON, because a
                // trigger belongs to its table rather than to a schema.
                b.Append("DROP TRIGGER IF EXISTS ").Append(PgText.Bezeichner(z.N))
                    .Append(" ON ").Append(z.TabelleZweiteilig).Append(';').Append('\n');
                break;
            case Knotenart.Index:
            {
                // Ein Index, den ein Schlüssel trägt, fällt mit dem Schlüssel; sonst gilt DROP INDEX.
                Skripte.Kopf(b, "Index", z.Zweiteilig, zeit);
                // If the index belongs to a primary key, unique or exclusion constraint, dropping
                // that constraint also removes the index. Otherwise the index is dropped directly.
                Schluessel? k = await SchluesselVonIndexAsync(v, z, ct).ConfigureAwait(false);
                if (k is not null)
                    b.Append("ALTER TABLE IF EXISTS ").Append(z.TabelleZweiteilig).Append(" DROP CONSTRAINT IF EXISTS ").Append(PgText.Bezeichner(k.Name)).Append(';').Append('\n');
                else
                    b.Append("DROP INDEX IF EXISTS ").Append(z.Zweiteilig).Append(';').Append('\n');
                break;
            }
            case Knotenart.Sequenz:
                Skripte.Kopf(b, "Sequence", z.Zweiteilig, zeit);
                b.Append("DROP SEQUENCE IF EXISTS ").Append(z.Zweiteilig).Append(';').Append('\n');
                break;
            case Knotenart.Typ:
            {
                // Eine Domäne verlangt DROP DOMAIN; die Abfrage entscheidet nach typtype.
                string? art = await TyptypAsync(v, z, ct).ConfigureAwait(false);
                // When the type has vanished, TyptypAsync returns null, and the script falls back
                // to DROP TYPE.
                Skripte.Kopf(b, art == "d" ? "Domain" : "Type", z.Zweiteilig, zeit);
                b.Append(art == "d" ? "DROP DOMAIN IF EXISTS " : "DROP TYPE IF EXISTS ").Append(z.Zweiteilig).Append(';').Append('\n');
                break;
            }
            default:
                Skripte.Kopf(b, "Schema", PgText.Bezeichner(z.S), zeit);
                b.Append("DROP SCHEMA IF EXISTS ").Append(PgText.Bezeichner(z.S)).Append(';').Append('\n');
                break;
        }
    }

    /// <summary>
    /// Die Art eines Gegenstands im Katalog — <c>r</c> eine Tabelle, <c>v</c> eine Sicht, <c>m</c> eine
    /// materialisierte Sicht (<c>pg_class.relkind</c>). Zeile fehlt: null.
    /// </summary>
    private static async ValueTask<string?> RelkindAsync(DbConnection v, string schema, string name, CancellationToken ct)
    {
        // The oid is resolved by schema and name without a relkind filter, so the caller receives
        // the kind of whatever relation carries that name.
        List<object?[]> zeilen = await Skripte.LiesAsync(
            v,
            "SELECT c.relkind FROM pg_catalog.pg_class AS c WHERE c.oid = ("
            + "SELECT c.oid FROM pg_catalog.pg_class AS c "
            + "JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace "
            + "WHERE n.nspname = $1 AND c.relname = $2 LIMIT 1)",
            [schema, name],
            ct).ConfigureAwait(false);
        // relkind is a single character. The result is null when no relation has that name.
        return zeilen.Count == 0 ? null : Skripte.Text(zeilen[0][0], 8)?.Trim();
    }

    // ---------------------------------------------------------------------
    // Datenbanken
    // ---------------------------------------------------------------------

    /// <summary>
    /// Das Skript einer Datenbank: das Löschen mit Hinweis, dann <c>CREATE DATABASE</c> mit Besitzer,
    /// Kodierung, Sortierung, Verbindungsgrenze und Kommentar aus dem Katalog.
    /// </summary>
    internal static async ValueTask<string> DatenbankAsync(DbConnection v, Skripte.Ziel z, Skriptart art, TimeProvider zeit, CancellationToken ct)
    {
        // Columns: 0 owner, 1 encoding name, 2 datcollate, 3 datctype, 4 datconnlimit, 5 comment.
        // The comment comes from shobj_description because pg_database is a shared catalog.
        List<object?[]> zeilen = await Skripte.LiesAsync(
                v,
                "SELECT pg_catalog.pg_get_userbyid(d.datdba), pg_catalog.pg_encoding_to_char(d.encoding), "
                + "d.datcollate, d.datctype, d.datconnlimit, pg_catalog.shobj_description(d.oid, 'pg_database') "
                + "FROM pg_catalog.pg_database AS d WHERE d.datname = $1 LIMIT 1",
                [z.Db],
                ct)
            .ConfigureAwait(false);
        // The database must still exist even for a drop-only script, so a stale name raises an
        // error rather than producing a script.
        if (zeilen.Count == 0)
            throw new InvalidOperationException(
                "Die Datenbank " + PgText.Bezeichner(z.Db) + " gibt es nicht (mehr).");

        string db = PgText.Bezeichner(z.Db);
        // Unlike the other writers, this method builds and returns its own string instead of
        // appending to a caller's builder.
        StringBuilder b = new(256);
        // The drop part carries the HinweisLoeschen text between the header and DROP DATABASE.
        if (art is Skriptart.LoeschenUndErstellen or Skriptart.Loeschen)
        {
            Skripte.Kopf(b, "Database", db, zeit);
            b.Append(HinweisLoeschen);
            b.Append("DROP DATABASE IF EXISTS ").Append(db).Append(';').Append('\n');
        }

        // Any other Skriptart, such as Aendern, writes neither part and returns an empty string.
        if (art is Skriptart.LoeschenUndErstellen or Skriptart.Erstellen)
        {
            object?[] daten = zeilen[0];
            Skripte.Kopf(b, "Database", db, zeit);
            // WITH is followed by each present option on its own indented line, and the
            // statement's `;` comes after the last option.
            b.Append("CREATE DATABASE ").Append(db).Append('\n').Append("    WITH");
            string? besitzer = Skripte.Text(daten[0], 512);
            if (besitzer is { Length: > 0 })
                b.Append('\n').Append("    OWNER = ").Append(PgText.Bezeichner(besitzer));
            string? kodierung = Skripte.Text(daten[1], 256);
            if (kodierung is { Length: > 0 })
                b.Append('\n').Append("    ENCODING = ").Append(PgText.Literal(kodierung));
            string? sortierung = Skripte.Text(daten[2], 256);
            string? gruppierung = Skripte.Text(daten[3], 256);
            // If either locale value is set, TEMPLATE = template0 is written once, followed only
            // by the locale values that are non-empty.
            if (!string.IsNullOrEmpty(sortierung) || !string.IsNullOrEmpty(gruppierung))
            {
                // Eine eigene Sortierung oder Zeichenklassifikation verlangt «TEMPLATE = template0».
                b.Append('\n').Append("    TEMPLATE = template0");
                if (!string.IsNullOrEmpty(sortierung))
                    b.Append('\n').Append("    LC_COLLATE = ").Append(PgText.Literal(sortierung!));
                if (!string.IsNullOrEmpty(gruppierung))
                    b.Append('\n').Append("    LC_CTYPE = ").Append(PgText.Literal(gruppierung!));
            }

            // A negative limit is left out, because PostgreSQL stores -1 for no limit. A limit of
            // 0 is written as `CONNECTION LIMIT = 0`.
            if (Skripte.Zahl(daten[4]) is { } verbindungen and >= 0)
                b.Append('\n').Append("    CONNECTION LIMIT = ").Append(Skripte.Z(verbindungen));
            b.Append(';').Append('\n');
            // The comment statement follows the CREATE, because COMMENT ON DATABASE needs the
            // database to exist.
            Skripte.Kommentar(b, "DATABASE", db, Skripte.Text(daten[5]));
        }

        return b.ToString();
    }

    // ---------------------------------------------------------------------
    // Sichten, Funktionen, Indizes und Trigger
    // ---------------------------------------------------------------------

    /// <summary>
    /// Die Sicht: <c>pg_get_viewdef</c> liefert die Abfrage, der <c>CREATE VIEW</c> vorangestellt wird;
    /// eine materialisierte Sicht wird <c>WITH DATA</c> erstellt. Im Ändern-Skript
    /// <c>CREATE OR REPLACE VIEW</c>; eine materialisierte Sicht lässt sich so nicht ändern.
    /// </summary>
    private static async ValueTask SichtAsync(StringBuilder b, DbConnection v, Skripte.Ziel z, bool aendern, TimeProvider zeit, CancellationToken ct)
    {
        // The query does not filter on relkind, so the kind is checked afterwards to reject, for
        // example, a table with that name.
        List<object?[]> zeilenwerte = await Skripte.LiesAsync(
                v,
                "SELECT c.relkind, pg_catalog.pg_get_viewdef(c.oid), "
                + "pg_catalog.pg_get_userbyid(c.relowner), pg_catalog.obj_description(c.oid, 'pg_class') "
                + "FROM pg_catalog.pg_class AS c WHERE c.oid = ("
                + "SELECT c.oid FROM pg_catalog.pg_class AS c "
                + "JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace "
                + "WHERE n.nspname = $1 AND c.relname = $2 LIMIT 1)",
                [z.S, z.N],
                ct)
            .ConfigureAwait(false);
        // Only relkind `v` or `m` counts as a view. No row, a null kind or any other kind all
        // raise the vanished-view error.
        if (zeilenwerte.Count == 0 || Skripte.Text(zeilenwerte[0][0], 8)?.Trim() is not ("v" or "m"))
            throw new InvalidOperationException(
                "Die Sicht " + z.Zweiteilig + " gibt es nicht (mehr).");

        // The null-forgiving operator holds because the check above already required `v` or `m`.
        bool materialisiert = Skripte.Text(zeilenwerte[0][0], 8)!.Trim() == "m";
        string definition = Skripte.Text(zeilenwerte[0][1])
            ?? throw new InvalidOperationException(
                "Der Server liefert die Definition der Sicht " + z.Zweiteilig + " nicht (pg_get_viewdef ist NULL).");
        // This combination is rejected before the header is written, so the builder is left
        // untouched.
        if (materialisiert && aendern)
            throw new NotSupportedException(
                "Eine materialisierte Sicht lässt sich nicht mit CREATE OR REPLACE ändern; "
                + "„Löschen und Erstellen“ verwenden.");

        Skripte.Kopf(b, "View", z.Zweiteilig, zeit);
        // The last character of the statement from Skripte.Anweisung is cut off, so that the
        // ending chosen below (`;` or WITH DATA) closes the query.
        string anweisung = Skripte.Anweisung(definition, true);
        string abfrage = anweisung[..^1];
        // A materialized view always gets CREATE MATERIALIZED VIEW, since the altering case was
        // rejected above. A plain view gets OR REPLACE only in the altering script.
        b.Append(materialisiert ? "CREATE MATERIALIZED VIEW " : aendern ? "CREATE OR REPLACE VIEW " : "CREATE VIEW ")
            .Append(z.Zweiteilig).Append(" AS").Append('\n')
            .Append(abfrage.TrimStart('\n', '\r'))
            .Append(materialisiert ? "\nWITH DATA;" : ";").Append('\n');
        // In the altering script the owner statement is left out. The comment is written in both
        // cases.
        if (!aendern)
            Skripte.Besitzer(b, materialisiert ? "MATERIALIZED VIEW" : "VIEW", z.Zweiteilig, Skripte.Text(zeilenwerte[0][2], 512));
        Skripte.Kommentar(b, materialisiert ? "MATERIALIZED VIEW" : "VIEW", z.Zweiteilig, Skripte.Text(zeilenwerte[0][3]));
    }

    /// <summary>
    /// Kopf, Besitzer und Kommentar einer Funktion oder Prozedur. Die Argumente kommen aus dem Merkmal
    /// „argumente“ des Knotens; fehlt es, muss der Name genau eine Funktion tragen.
    /// </summary>
    private static async ValueTask<Funktionskopf> FunktionAsync(DbConnection v, Knoten objekt, Skripte.Ziel z, CancellationToken ct)
    {
        // The node attribute `argumente` must match the output of
        // pg_get_function_identity_arguments exactly, because it is compared as text.
        string? argumente = objekt.Merkmale is not null && objekt.Merkmale.TryGetValue("argumente", out string? nötig)
            ? nötig
            : null;
        // LIMIT 2 is enough to tell whether the name is unique, since a second row already shows
        // more than one overload.
        List<object?[]> zeilen = argumente is null
            ? await Skripte.LiesAsync(
                    v,
                    "SELECT pg_catalog.pg_get_function_identity_arguments(p.oid), "
                    + "pg_catalog.pg_get_userbyid(p.proowner), pg_catalog.obj_description(p.oid, 'pg_proc') "
                    + "FROM pg_catalog.pg_proc AS p "
                    + "JOIN pg_catalog.pg_namespace AS n ON n.oid = p.pronamespace "
                    + "WHERE n.nspname = $1 AND p.proname = $2 LIMIT 2",
                    [z.S, z.N],
                    ct)
                .ConfigureAwait(false)
            : await Skripte.LiesAsync(
                    v,
                    "SELECT pg_catalog.pg_get_function_identity_arguments(p.oid), "
                    + "pg_catalog.pg_get_userbyid(p.proowner), pg_catalog.obj_description(p.oid, 'pg_proc') "
                    + "FROM pg_catalog.pg_proc AS p "
                    + "JOIN pg_catalog.pg_namespace AS n ON n.oid = p.pronamespace "
                    + "WHERE n.nspname = $1 AND p.proname = $2 "
                    + "AND pg_catalog.pg_get_function_identity_arguments(p.oid) = $3 LIMIT 2",
                    [z.S, z.N, argumente],
                    ct)
                .ConfigureAwait(false);
        if (zeilen.Count == 0)
            throw new InvalidOperationException(
                $"Die Funktion {z.Zweiteilig}({PgText.Entschaerfe(argumente ?? "…")}) gibt es nicht (mehr).");
        // The ambiguity error applies only when the node names no arguments. With arguments given,
        // the first row is used.
        if (zeilen.Count > 1 && argumente is null)
            throw new InvalidOperationException(
                "Den Namen " + z.Zweiteilig + " tragen mehrere Funktionen; der Knoten nennt die Argumente nicht "
                + "(Merkmal „argumente“).");

        // The arguments pass Skripte.Sicher with a 4096-character limit, because they are spliced
        // into DROP and CREATE statements unquoted.
        return new Funktionskopf(
            Skripte.Sicher(Skripte.Text(zeilen[0][0], 4096) ?? string.Empty, "Die Argumente der Funktion"),
            Skripte.Text(zeilen[0][1], 512),
            Skripte.Text(zeilen[0][2]));
    }

    /// <summary>
    /// Funktion oder Prozedur: <c>pg_get_functiondef</c> liefert die Definition; kennt der Server die
    /// Funktion nicht, wird sie aus ihren Teilen gebaut. Außerhalb des Ändern-Skripts ohne
    /// <c>OR REPLACE</c> und mit dem Besitzer.
    /// </summary>
    private static async ValueTask FunktionErstellenAsync(StringBuilder b, DbConnection v, Knotenart art, Skripte.Ziel z, Funktionskopf kopf, bool aendern, TimeProvider zeit, CancellationToken ct)
    {
        string definition;
        try
        {
            // The definition is fetched for exactly the overload whose identity arguments were
            // resolved in FunktionAsync.
            List<object?[]> zeilen = await Skripte.LiesAsync(
                    v,
                    "SELECT pg_catalog.pg_get_functiondef(p.oid) "
                    + "FROM pg_catalog.pg_proc AS p "
                    + "JOIN pg_catalog.pg_namespace AS n ON n.oid = p.pronamespace "
                    + "WHERE n.nspname = $1 AND p.proname = $2 "
                    + "AND pg_catalog.pg_get_function_identity_arguments(p.oid) = $3 LIMIT 1",
                    [z.S, z.N, kopf.Argumente],
                    ct)
                .ConfigureAwait(false);
            // A null or empty definition raises InvalidOperationException. That is not a
            // DbException, so the catch below does not turn it into a fallback.
            definition = zeilen.Count > 0 && Skripte.Text(zeilen[0][0]) is { Length: > 0 } gefunden
                ? gefunden
                : throw new InvalidOperationException(
                    "Der Server liefert die Definition von " + z.Zweiteilig + " nicht.");
        }
        catch (DbException fehler) when (Skripte.IstUnbekannteFunktion(fehler))
        {
            // The fallback runs only when Skripte.IstUnbekannteFunktion recognises the error as a
            // server without pg_get_functiondef. Other database errors propagate.
            definition = await DefinitionAusTeilenAsync(v, art, z, kopf, ct).ConfigureAwait(false);
        }

        string wort = art == Knotenart.Prozedur ? "PROCEDURE" : "FUNCTION";
        // Outside the altering script OR REPLACE is removed, so `CREATE OR REPLACE FUNCTION
        // s.f(...)` becomes `CREATE FUNCTION s.f(...)`. This also applies to the fallback, whose
        // text always starts with CREATE OR REPLACE.
        if (!aendern && definition.StartsWith("CREATE OR REPLACE " + wort + " ", StringComparison.Ordinal))
            definition = "CREATE " + definition["CREATE OR REPLACE ".Length..];

        Skripte.Kopf(b, art == Knotenart.Prozedur ? "Procedure" : "Function", z.Zweiteilig + "(" + kopf.Argumente + ")", zeit);
        // The definition is checked by Skripte.SicherBisRumpf and then terminated by
        // Skripte.Anweisung called with false, unlike the view and index statements.
        b.Append(Skripte.Anweisung(Skripte.SicherBisRumpf(definition, "Die Definition der Funktion"), false)).Append('\n');
        // Owner and comment statements name the full signature, so they refer to the same overload
        // as the definition.
        string ziel = z.Zweiteilig + "(" + kopf.Argumente + ")";
        if (!aendern)
            Skripte.Besitzer(b, wort, ziel, kopf.Besitzer);
        Skripte.Kommentar(b, wort, ziel, kopf.Kommentar);
    }

    /// <summary>
    /// Die Definition einer Funktion aus Argumenten, Ergebnis, Sprache, Quelle und Merkmalen, wenn der
    /// Server <c>pg_get_functiondef</c> nicht kennt. Funktionen in C oder intern gehen so nicht.
    /// </summary>
    internal static async ValueTask<string> DefinitionAusTeilenAsync(DbConnection v, Knotenart art, Skripte.Ziel z, Funktionskopf kopf, CancellationToken ct)
    {
        // The language is joined with LEFT JOIN, so a function without a pg_language row still
        // yields its other parts, and the null language goes to Skripte.Wort.
        List<object?[]> zeilen = await Skripte.LiesAsync(
                v,
                "SELECT pg_catalog.pg_get_function_arguments(p.oid), pg_catalog.pg_get_function_result(p.oid), "
                + "l.lanname, p.prosrc, p.provolatile, p.proisstrict, p.prosecdef "
                + "FROM pg_catalog.pg_proc AS p "
                + "JOIN pg_catalog.pg_namespace AS n ON n.oid = p.pronamespace "
                + "LEFT JOIN pg_catalog.pg_language AS l ON l.oid = p.prolang "
                + "WHERE n.nspname = $1 AND p.proname = $2 "
                + "AND pg_catalog.pg_get_function_identity_arguments(p.oid) = $3 LIMIT 1",
                [z.S, z.N, kopf.Argumente],
                ct)
            .ConfigureAwait(false);
        if (zeilen.Count == 0)
            throw new InvalidOperationException(
                $"Die Funktion {z.Zweiteilig}({PgText.Entschaerfe(kopf.Argumente)}) gibt es nicht (mehr).");

        object?[] teile = zeilen[0];
        // The language name is written unquoted, so it must pass Skripte.Wort as a single word.
        string sprache = Skripte.Wort(Skripte.Text(teile[2], 512), "Die Sprache");
        // Functions in `c` or `internal` are rejected, so the script is never rebuilt from their
        // prosrc.
        if (sprache is "c" or "internal")
            throw new InvalidOperationException(
                $"Die Funktion {z.Zweiteilig} ist in der Sprache {sprache} geschrieben; ohne pg_get_functiondef lässt sie sich nicht als Skript schreiben.");

        bool prozedur = art == Knotenart.Prozedur;
        StringBuilder d = new(256);
        // Here pg_get_function_arguments is used rather than the identity arguments, so argument
        // defaults appear in the rebuilt header.
        d.Append("CREATE OR REPLACE ").Append(prozedur ? "PROCEDURE " : "FUNCTION ").Append(z.Zweiteilig)
            .Append('(').Append(Skripte.Sicher(Skripte.Text(teile[0], 4096) ?? string.Empty, "Die Argumente der Funktion"))
            .Append(')').Append('\n');
        // RETURNS is written only for functions, and only when the result text is not empty.
        if (!prozedur && Skripte.Text(teile[1], 4096) is { Length: > 0 } ergebnis)
            d.Append(" RETURNS ").Append(Skripte.Sicher(ergebnis, "Das Ergebnis der Funktion")).Append('\n');
        d.Append(" LANGUAGE ").Append(sprache).Append('\n');
        if (!prozedur)
        {
            // provolatile `i` maps to IMMUTABLE and `s` to STABLE. Any other value, such as the
            // default `v`, adds no keyword.
            string? flüchtigkeit = Skripte.Text(teile[4], 8)?.Trim() switch
            {
                "i" => "IMMUTABLE",
                "s" => "STABLE",
                _ => null,
            };
            // The list holds at most three keywords: the volatility, STRICT and SECURITY DEFINER.
            List<string> merkmale = new(3);
            if (flüchtigkeit is not null)
                merkmale.Add(flüchtigkeit);
            if (Skripte.Ja(teile[5]))
                merkmale.Add("STRICT");
            if (Skripte.Ja(teile[6]))
                merkmale.Add("SECURITY DEFINER");
            // The keywords share one line, for example ` IMMUTABLE STRICT`. With none set, nothing
            // is written.
            if (merkmale.Count > 0)
                d.Append(' ').Append(string.Join(" ", merkmale)).Append('\n');
        }
        else if (Skripte.Ja(teile[6]))
        {
            // For a procedure, only SECURITY DEFINER is carried over, because volatility and
            // STRICT are not written for procedures.
            d.Append(" SECURITY DEFINER").Append('\n');
        }

        // A null source becomes an empty body. PgText.Dollarzitat quotes the source with a tag
        // derived from `function` or `procedure`.
        string quelle = Skripte.Text(teile[3]) ?? string.Empty;
        d.Append("AS ").Append(PgText.Dollarzitat(quelle, prozedur ? "procedure" : "function")).Append('\n');
        return d.ToString();
    }

    /// <summary>
    /// Der Schlüssel (Primärschlüssel, eindeutig oder Ausschluss), den der Index an dieser Tabelle trägt;
    /// null, wenn der Index keinem gehört.
    /// </summary>
    private static async ValueTask<Schluessel?> SchluesselVonIndexAsync(DbConnection v, Skripte.Ziel z, CancellationToken ct)
    {
        // Die Regel des Schlüssels liefert pg_get_constraintdef.
        List<object?[]> zeilen = await Skripte.LiesAsync(
                v,
                "SELECT k.conname, pg_catalog.pg_get_constraintdef(k.oid) "
                + "FROM pg_catalog.pg_constraint AS k "
                + "WHERE k.conrelid = (SELECT c.oid FROM pg_catalog.pg_class AS c "
                + "JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace "
                + "WHERE n.nspname = $1 AND c.relname = $2 LIMIT 1) "
                + "AND k.contype IN ('p', 'u', 'x') AND k.conindid = ("
                + "SELECT x.indexrelid FROM pg_catalog.pg_index AS x "
                + "JOIN pg_catalog.pg_class AS i ON i.oid = x.indexrelid "
                + "WHERE x.indrelid = (SELECT c.oid FROM pg_catalog.pg_class AS c "
                + "JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace "
                + "WHERE n.nspname = $1 AND c.relname = $2 LIMIT 1) AND i.relname = $3 LIMIT 1) LIMIT 1",
                [z.S, z.E, z.N],
                ct).ConfigureAwait(false);
        // A key is returned only when both its name and its definition are non-null. Otherwise the
        // index is treated as a plain index.
        return zeilen.Count > 0 && Skripte.Text(zeilen[0][0], 512) is { } name && Skripte.Text(zeilen[0][1]) is { } def
            ? new Schluessel(name, def)
            : null;
    }

    /// <summary>Ein Index an seiner Tabelle: als Schlüssel der Tabelle, sonst als <c>CREATE INDEX</c>.</summary>
    private static async ValueTask IndexAsync(StringBuilder b, DbConnection v, Skripte.Ziel z, TimeProvider zeit, CancellationToken ct)
    {
        // The header is written before the key lookup, so both forms share it.
        Skripte.Kopf(b, "Index", z.Zweiteilig, zeit);
        Schluessel? schluessel = await SchluesselVonIndexAsync(v, z, ct).ConfigureAwait(false);
        // An index owned by a key is recreated through ADD CONSTRAINT. The early return skips the
        // index comment query.
        if (schluessel is not null)
        {
            b.Append("ALTER TABLE ").Append(z.TabelleZweiteilig).Append(" ADD CONSTRAINT ")
                .Append(PgText.Bezeichner(schluessel.Name)).Append(' ')
                .Append(Skripte.Sicher(schluessel.Definition, "Der Schlüssel")).Append(';').Append('\n');
            return;
        }

        // The parameters are bound as `$1` schema, `$2` table (z.E) and `$3` index name, because
        // index names are looked up per table here.
        List<object?[]> zeilen = await Skripte.LiesAsync(
                v,
                "SELECT pg_catalog.pg_get_indexdef(x.indexrelid), pg_catalog.obj_description(x.indexrelid, 'pg_class') "
                + "FROM pg_catalog.pg_index AS x "
                + "JOIN pg_catalog.pg_class AS i ON i.oid = x.indexrelid "
                + "WHERE x.indrelid = (SELECT c.oid FROM pg_catalog.pg_class AS c "
                + "JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace "
                + "WHERE n.nspname = $1 AND c.relname = $2 LIMIT 1) AND i.relname = $3 LIMIT 1",
                [z.S, z.E, z.N],
                ct).ConfigureAwait(false);
        // A missing row and an empty pg_get_indexdef result both count as a vanished index.
        if (zeilen.Count == 0 || Skripte.Text(zeilen[0][0]) is not { Length: > 0 } def)
            throw new InvalidOperationException(
                $"Den Index {z.Zweiteilig} an {z.TabelleZweiteilig} gibt es nicht (mehr).");

        b.Append(Skripte.Anweisung(def, true)).Append('\n');
        // COMMENT ON INDEX uses the schema-qualified index name, not the table.
        Skripte.Kommentar(b, "INDEX", z.Zweiteilig, Skripte.Text(zeilen[0][1]));
    }

    /// <summary>Der Trigger an seiner Tabelle.</summary>
    private static async ValueTask TriggerAsync(StringBuilder b, DbConnection v, Skripte.Ziel z, TimeProvider zeit, CancellationToken ct)
    {
        // Triggers with tgisinternal set are excluded, so only triggers created by the user can be
        // found by name.
        List<object?[]> zeilen = await Skripte.LiesAsync(
                v,
                "SELECT pg_catalog.pg_get_triggerdef(t.oid), t.tgenabled, pg_catalog.obj_description(t.oid, 'pg_trigger') "
                + "FROM pg_catalog.pg_trigger AS t WHERE t.tgrelid = ("
                + "SELECT c.oid FROM pg_catalog.pg_class AS c "
                + "JOIN pg_catalog.pg_namespace AS n ON n.oid = c.relnamespace "
                + "WHERE n.nspname = $1 AND c.relname = $2 LIMIT 1) AND t.tgname = $3 "
                + "AND NOT t.tgisinternal LIMIT 1",
                [z.S, z.E, z.N],
                ct).ConfigureAwait(false);
        // A missing row and an empty definition both raise the vanished-trigger error.
        if (zeilen.Count == 0 || Skripte.Text(zeilen[0][0]) is not { Length: > 0 } def)
            throw new InvalidOperationException(
                $"Den Trigger {PgText.Bezeichner(z.N)} an {z.TabelleZweiteilig} gibt es nicht (mehr).");

        // Ein Trigger trägt seinen Namen pro Tabelle.
        Skripte.Kopf(b, "Trigger", PgText.Bezeichner(z.N) + " ON " + z.TabelleZweiteilig, zeit);
        b.Append(Skripte.Anweisung(def, true)).Append('\n');
        // pg_trigger.tgenabled: D = abgeschaltet; das Skript schaltet ihn nach dem Erstellen wieder ab.
        string? aktiv = Skripte.Text(zeilen[0][1], 8);
        // Only tgenabled `D` adds a DISABLE TRIGGER statement after the CREATE. Any other value
        // leaves the trigger as the CREATE made it.
        if (aktiv?.Trim() == "D")
            b.Append("ALTER TABLE ").Append(z.TabelleZweiteilig).Append(" DISABLE TRIGGER ")
                .Append(PgText.Bezeichner(z.N)).Append(';').Append('\n');
        // The comment target is written as `name ON table`, matching how PostgreSQL addresses
        // triggers in COMMENT ON TRIGGER.
        Skripte.Kommentar(b, "TRIGGER", PgText.Bezeichner(z.N) + " ON " + z.TabelleZweiteilig, Skripte.Text(zeilen[0][2]));
    }
}
