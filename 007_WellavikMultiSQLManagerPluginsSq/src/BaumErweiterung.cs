using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>Die Erweiterungszweige des Baums: Zugänge, Einstellungen und Schemas.</summary>
internal static class BaumErweiterung
{
    /// <summary>Die Zusatzkennung des Einstellungszweigs unter der Instanz.</summary>
    private const string KennungEinstellungen = "einstellungen";

    /// <summary>Das Präfix eines Namens: was vor dem ersten Punkt oder Unterstrich steht.</summary>
    private const string Praefix =
        "LEFT(e.name, PATINDEX('%[._]%', e.name + '.') - 1)";

    /// <summary>Die Spalten einer einzelnen Einstellung, in der Reihenfolge, die die Leserknoten verlangt.</summary>
    private const string Spalten =
        "e.name, e.wert, e.typ, e.einheit, e.vorgabe, e.minimum, e.maximum, e.wirkung, e.nur_lesen, e.nur_global, e.zugang_aktiv, e.gruppe";

    /// <summary>Die Kinder des Erweiterungsordners: die Zugänge, die Einstellungen und die Schemas der Zusätze.</summary>
    internal static async ValueTask<List<Knoten>> OrdnerKinderAsync(
        Sitzungskontext kontext, CancellationToken ct)
    {
        List<Knoten> liste = new();

        // Den Zustand nur lesen, wenn es benannte Zugänge gibt.
        IReadOnlyList<Zusatzbereich> zusatz = kontext.Faehigkeiten.Zusatz;
        // Without a named access, the state is not read. Every access then keeps its reported
        // state and gets port 0.
        Dictionary<string, (bool, long)> zustand = zusatz.Any(z => z.Kennung.StartsWith("zugang:", StringComparison.Ordinal) && z.Kennung != "zugang:*")
            ? await ZustandAsync(kontext.Verbindung, ct).ConfigureAwait(false)
            : [];

        foreach (Zusatzbereich z in zusatz.Where(z => z.Kennung.StartsWith("zugang:", StringComparison.Ordinal)))
        {
            (bool, long)? portberuecksichtigung = zustand.TryGetValue(z.Kennung["zugang:".Length..], out (bool, long) laufend)
                ? laufend
                : null;

            // Der gelesene Zustand geht dem gemeldeten vor.
            bool aktiv = portberuecksichtigung?.Item1 ?? z.Aktiv;
            // A copy is made only when the read state differs. A started access loses its reason,
            // and a stopped one gets a fixed message.
            Zusatzbereich z2 = aktiv != z.Aktiv
                ? z with
                {
                    Aktiv = aktiv,
                    Grund = aktiv ? null : $"Der Zugang {z.Anzeigename} ist nicht gestartet.",
                }
                : z;

            // Port 0 means unknown. Zugang then sets no port feature, and Schalter falls back to
            // the usual port.
            liste.Add(Zugang(z2, portberuecksichtigung?.Item2 ?? 0));
        }

        // The loop order fixes the tree order: accesses, then settings, then schemas.
        foreach (Zusatzbereich z in zusatz)
            if (z.Kennung == KennungEinstellungen)
            {
                // When active, each dialect gets its own node. When inactive, a single
                // non-expandable node shows the shortened reason.
                if (z.Aktiv)
                    liste.AddRange(await LadeDialekteAsync(kontext.Verbindung, ct).ConfigureAwait(false));
                else
                    liste.Add(new Knoten(
                        Knotenart.Einstellungsgruppe, "ext/einstellungen", z.Anzeigename,
                        null, false, Kuerze(z.Grund)));
            }

        foreach (Zusatzbereich z in zusatz)
            if (z.Kennung is "graphql" or "redis")
                liste.Add(Schema(z, kontext.Verbindung.Database));

        return liste;
    }

    /// <summary>Kürzt einen Text auf höchstens 256 Zeichen.</summary>
    private static string? Kuerze(string? text) => text is null || text.Length <= 256
        ? text
        : text[..255] + "…";

    /// <summary>
    /// Der Zustand der Zugänge je Dialekt: ob er läuft und auf welchem Port; bei einem Scheitern leer.
    /// </summary>
    private static async ValueTask<Dictionary<string, (bool Aktiv, long Port)>> ZustandAsync(
        DbConnection verbindung, CancellationToken ct)
    {
        Dictionary<string, (bool, long)> zustand = new(StringComparer.Ordinal);
        try
        {
            await using DbCommand cmd = verbindung.CreateCommand();
            cmd.CommandText =
                "SELECT TOP (" + 100000.ToString(CultureInfo.InvariantCulture) + $") {Leserhilfen.Vier} FROM sys.kuonensql_zugang";
            await using DbDataReader leser = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            int n = Leserhilfen.Spalten(leser);
            int gelesen = 0;
            // The TOP clause and the counter both cap the read at 100000 rows.
            while (gelesen < 100000 && await leser.ReadAsync(ct).ConfigureAwait(false))
            {
                string? dialekt = Leserhilfen.Text(leser, 0, n, 64);
                long? aktiv = Leserhilfen.Zahl(leser, 1, n);
                long? port = Leserhilfen.Zahl(leser, 2, n);
                // A row with any null column is skipped. A repeated dialect keeps its last row.
                if (dialekt is not null && aktiv is not null && port is not null)
                    zustand[dialekt] = (aktiv == 1, port.Value);
                gelesen++;
            }
        }
        catch
        {
            // Ohne lesbaren Bestand bleibt der Zustand leer.
        }
        return zustand;
    }

    /// <summary>Der übliche Port eines Dialekts, null ohne bekannten Port.</summary>
    internal static int? UeblicherPort(string dialekt) => dialekt switch
    {
        "redis" => 6379,
        "influx" => 8086,
        "influx3" => 8181,
        _ => null,
    };

    /// <summary>
    /// Der Start- oder Stoppbefehl eines Zugangs: läuft er, das Beenden (nicht für Pflichtzugänge),
    /// sonst das Starten mit dem eingestellten oder dem üblichen Port. Nichts ohne Dialekt, für
    /// "mssql" und für "*".
    /// </summary>
    internal static void Schalter(Knoten zugang, List<Befehl> liste)
    {
        string? dialekt = zugang.Merkmale?.GetValueOrDefault("dialekt");
        // The pattern reads as (not non-empty) or "mssql" or "*". Null, empty, "mssql" and "*" get
        // no command.
        if (dialekt is not { Length: > 0 } or "mssql" or "*")
            return;

        string dg = TsqlText.Literal(dialekt);
        IReadOnlyDictionary<string, string>? merkmale = zugang.Merkmale;
        // Only the feature value "1" counts as running. A missing feature leads to the start
        // command.
        if (merkmale?.GetValueOrDefault("aktiv") == "1")
        {
            // Der Pflichtzugang schaltet sich nicht ab.
            if (DialogeServer.IstPflichtzugang(dialekt))
                return;

            liste.Add(new Befehl("zugang.beenden", "Beenden (Port schliessen)",
                new AusfuehrenZiel($"EXEC sp_kuonensql_zugang @dialekt = {dg}, @aktiv = 0")));
        }
        else
        {
            // Der eingestellte Port, sonst der übliche des Dialekts.
            if (long.TryParse(merkmale?.GetValueOrDefault("port"), NumberStyles.None, CultureInfo.InvariantCulture, out long port) && port > 0)
                liste.Add(new Befehl("zugang.starten",
                    $"Starten (Port {port.ToString(CultureInfo.InvariantCulture)} öffnen)",
                    new AusfuehrenZiel($"EXEC sp_kuonensql_zugang @dialekt = {dg}, @aktiv = 1")));
            else if (UeblicherPort(dialekt) is int port2)
                liste.Add(new Befehl("zugang.starten",
                    $"Starten (Port {port2.ToString(CultureInfo.InvariantCulture)} öffnen)",
                    new AusfuehrenZiel($"EXEC sp_kuonensql_zugang @dialekt = {dg}, @port = {port2.ToString(CultureInfo.InvariantCulture)}, @aktiv = 1")));
            else
                liste.Add(new Befehl("zugang.starten", "Starten (Port öffnen)",
                    new AusfuehrenZiel(""),
                    Aktiv: false,
                    Grund: "Noch kein Port eingestellt; den Port in den Eigenschaften setzen."));
        }
    }

    /// <summary>
    /// Ein Zugang mit den Merkmalen dialekt, aktiv und, wo bekannt, port und grund.
    /// </summary>
    private static Knoten Zugang(Zusatzbereich z, long port = 0)
    {
        string dialekt = z.Kennung["zugang:".Length..];
        Dictionary<string, string> merkmale = new(StringComparer.Ordinal)
        {
            ["dialekt"] = dialekt,
            ["aktiv"] = z.Aktiv ? "1" : "0",
        };
        // A port of 0 or below sets no feature.
        if (port > 0)
            merkmale["port"] = port.ToString(CultureInfo.InvariantCulture);
        if (z.Grund is not null)
            merkmale["grund"] = Kuerze(z.Grund)!;

        // Only the "zugang:*" entry shows its reason when inactive. Other accesses show a fixed
        // text.
        string beschreibung = z.Aktiv ? "gestartet" : z.Kennung == "zugang:*" ? Kuerze(z.Grund)! : "nicht gestartet";
        return new Knoten(Knotenart.Zugang, "ext/" + BaumKataloge.Kennungsteil(z.Kennung), z.Anzeigename,
            null, HatKinder: BaumInflux.IstInfluxZugang(dialekt) || dialekt == "redis", beschreibung, merkmale);
    }

    /// <summary>
    /// Der Schemaknoten unter GraphQL oder Redis: der Name ist die Zusatzkennung, die Datenbank
    /// die der Verbindung.
    /// </summary>
    private static Knoten Schema(Zusatzbereich z, string? datenbank)
    {
        Dictionary<string, string> merkmale = new(StringComparer.Ordinal)
        {
            ["aktiv"] = z.Aktiv ? "1" : "0",
        };
        if (z.Grund is not null)
            merkmale["grund"] = Kuerze(z.Grund)!;

        return new Knoten(Knotenart.Erweiterungsschema, "ext/schema:" + BaumKataloge.Kennungsteil(z.Kennung), z.Kennung,
            new Objektname(string.IsNullOrEmpty(datenbank) ? null : datenbank, z.Kennung),
            HatKinder: true, Untertitel: z.Aktiv ? null : Kuerze(z.Grund), merkmale);
    }

    /// <summary>Die Dialekte des Bestands der aktuellen Datenbank (sys.kuonensql_einstellungen).</summary>
    internal static string DialekteAbfrage => "SELECT TOP (" +
        100000.ToString(CultureInfo.InvariantCulture) +
        ") e.dialekt, COUNT(*) FROM sys.kuonensql_einstellungen AS e WHERE e.dialekt IS NOT NULL GROUP BY e.dialekt ORDER BY e.dialekt";

    /// <summary>
    /// Only exactly 1 takes the singular, so 0 gives "0 Einstellungen".
    /// </summary>
    private static string Anzahl(long anzahl) => anzahl == 1
        ? "1 Einstellung"
        : $"{anzahl.ToString(CultureInfo.InvariantCulture)} Einstellungen";

    private static ValueTask<List<Knoten>> LadeDialekteAsync(DbConnection verbindung, CancellationToken ct) =>
        BaumKataloge.LadeAsync(verbindung, DialekteAbfrage, null, (l, n) =>
        {
            string? dialekt = Leserhilfen.Text(l, 0, n, 64);
            if (dialekt is not { Length: > 0 })
                return null;

            Dictionary<string, string> merkmale = new(StringComparer.Ordinal)
            {
                ["ebene"] = "dialekt",
                ["dialekt"] = dialekt,
            };
            // The dialect sits in the Name position, which LadeEinstellungenAsync reads back. The
            // feature ebene=dialekt selects the prefix query there.
            return new Knoten(Knotenart.Einstellungsgruppe, "ext/dialekt:" + BaumKataloge.Kennungsteil(dialekt),
                dialekt, new Objektname(null, null, dialekt), HatKinder: true,
                Anzahl(Leserhilfen.Zahl(l, 1, n) ?? 0), merkmale);
        }, ct);

    /// <summary>
    /// Die Präfixe der Einstellungen eines Dialekts mit ihrer Anzahl und, für eine einzelne Zeile,
    /// deren Spalten. Ein leeres Präfix gruppiert nach dem ganzen Namen.
    /// </summary>
    internal static string PraefixeAbfrage =>
        $"SELECT TOP ({100000.ToString(CultureInfo.InvariantCulture)}) {Praefix}, COUNT(*), MIN(e.name), MIN(e.wert), MIN(e.typ), MIN(e.einheit), MIN(e.vorgabe), MIN(e.minimum), MIN(e.maximum), MIN(CAST(e.wirkung AS int)), MIN(CAST(e.nur_lesen AS int)), MIN(CAST(e.nur_global AS int)), MIN(CAST(e.zugang_aktiv AS int)), MIN(e.gruppe) FROM sys.kuonensql_einstellungen AS e WHERE e.dialekt = @d GROUP BY {Praefix}, CASE WHEN {Praefix} = N'' THEN e.name ELSE N'' END ORDER BY {Praefix}, MIN(e.name)";

    /// <summary>Die Einstellungen eines Dialekts zu einem seiner Präfixe.</summary>
    internal static string EinstellungenAbfrage =>
        $"SELECT TOP ({100000.ToString(CultureInfo.InvariantCulture)}) {Spalten} FROM sys.kuonensql_einstellungen AS e WHERE e.dialekt = @d AND {Praefix} = @p ORDER BY e.name";

    /// <summary>
    /// Die Kinder eines Einstellungsknotens: unter einem Dialekt seine Präfixe, unter einem Präfix
    /// dessen Einstellungen.
    /// </summary>
    internal static ValueTask<List<Knoten>> LadeEinstellungenAsync(
        DbConnection verbindung, Knoten gruppe, CancellationToken ct)
    {
        string? element = gruppe.Objekt?.Name;
        if (element is not { Length: > 0 })
            throw new ArgumentException(
                $"Der Knoten \"{gruppe.Kennung}\" ({gruppe.Art}) trägt keinen Namen in Objekt.Name.",
                nameof(gruppe));

        // Der Dialektknoten hält den Dialekt im Namen, der Präfixknoten ihn in Eltern; beide
        // unterscheidet das Merkmal ebene.
        if (gruppe.Merkmale is not null
            && gruppe.Merkmale.TryGetValue("ebene", out string? ebene)
            && ebene == "dialekt")
            return BaumKataloge.LadeAsync(verbindung, PraefixeAbfrage,
                [("@d", element)],
                (l, n) => Praefixzeile(l, n, element, gruppe.Kennung), ct);

        // A prefix node carries its dialect in Eltern, which is the fourth Objektname argument in
        // Praefixzeile.
        if (gruppe.Objekt.Eltern is not { Length: > 0 } dialekt)
            throw new ArgumentException(
                $"Der Knoten \"{gruppe.Kennung}\" ({gruppe.Art}) trägt keinen Dialekt in Objekt.Eltern.",
                nameof(gruppe));

        return BaumKataloge.LadeAsync(verbindung, EinstellungenAbfrage,
            [("@d", dialekt), ("@p", element)],
            (l, n) => Einstellung(l, n, 0, dialekt), ct);
    }

    /// <summary>
    /// Ein Präfix des Bestands: mehr als eine Zeile ergibt den Präfixknoten, eine einzige Zeile
    /// ihre Einstellung ab der dritten Spalte.
    /// </summary>
    private static Knoten? Praefixzeile(DbDataReader l, int n, string dialekt, string dialektKennung)
    {
        long anzahl = Leserhilfen.Zahl(l, 1, n) ?? 0;
        // A count of 1 means the MIN values are that row's own values. A missing count reads as 0
        // and takes the same path.
        if (anzahl <= 1)
            return Einstellung(l, n, 2, dialekt);

        string? praefix = Leserhilfen.Text(l, 0, n, 512);
        if (praefix is not { Length: > 0 })
            return n <= 0 || l.IsDBNull(0)
                ? null                                    // NULL ist kein Eintrag
                : Einstellung(l, n, 2, dialekt);          // leeres Präfix: ein Einzelfall

        Dictionary<string, string> merkmale = new(StringComparer.Ordinal)
        {
            ["ebene"] = "praefix",
            ["dialekt"] = dialekt,
            ["praefix"] = praefix,
        };
        // The prefix identifier nests under the dialect node's identifier.
        return new Knoten(Knotenart.Einstellungsgruppe, dialektKennung + "/praefix:" + BaumKataloge.Kennungsteil(praefix),
            praefix, new Objektname(null, null, praefix, dialekt), HatKinder: true, Anzahl(anzahl), merkmale);
    }

    /// <summary>Eine Einstellung aus ihren Spalten ab der Spalte <paramref name="o"/>.</summary>
    private static Knoten? Einstellung(DbDataReader l, int n, int o, string dialekt)
    {
        string? name = Leserhilfen.Text(l, o, n, 512);
        if (name is not { Length: > 0 })
            return null;

        // For a secret name, the value and default are hidden. Type, unit and limits are still
        // kept.
        bool geheim = IstGeheim(name);
        string wert = geheim ? "(verborgen)" : Leserhilfen.TextGekuerzt(l, o + 1, n, 256, zeilenumbruch: true) ?? "";
        Dictionary<string, string> merkmale = new(StringComparer.Ordinal)
        {
            ["dialekt"] = dialekt,
            ["name"] = name,
        };
        Merke(merkmale, "typ", Leserhilfen.Text(l, o + 2, n, 64));
        Merke(merkmale, "einheit", Leserhilfen.Text(l, o + 3, n, 64));
        if (!geheim)
            Merke(merkmale, "vorgabe", Leserhilfen.TextGekuerzt(l, o + 4, n, 256, zeilenumbruch: true));
        Merke(merkmale, "minimum", Leserhilfen.Text(l, o + 5, n, 64));
        Merke(merkmale, "maximum", Leserhilfen.Text(l, o + 6, n, 64));
        Merke(merkmale, "wirkung", Wahrheit(l, o + 7, n));
        Merke(merkmale, "nur_lesen", Wahrheit(l, o + 8, n));
        Merke(merkmale, "nur_global", Wahrheit(l, o + 9, n));
        Merke(merkmale, "zugang_aktiv", Wahrheit(l, o + 10, n));
        Merke(merkmale, "gruppe", Leserhilfen.Text(l, o + 11, n, 512));

        // An empty value shows as "(leer)".
        return new Knoten(Knotenart.Einstellung, "ext/dialekt:" + BaumKataloge.Kennungsteil(dialekt)
            + "/einst:" + BaumKataloge.Kennungsteil(name), name, new Objektname(null, null, name, dialekt),
            HatKinder: false, wert.Length == 0 ? "(leer)" : wert, merkmale);
    }

    /// <summary>Ob der Name auf einen geheimen Wert deutet; dessen Wert und Vorgabe bleiben verborgen.</summary>
    internal static bool IstGeheim(string name) =>
        name.Contains("password", StringComparison.OrdinalIgnoreCase)
        || name.Contains("passwort", StringComparison.OrdinalIgnoreCase)
        || name.Contains("kennwort", StringComparison.OrdinalIgnoreCase)
        || name.Contains("secret", StringComparison.OrdinalIgnoreCase)
        || name.Contains("geheim", StringComparison.OrdinalIgnoreCase);

    /// <summary>Die Merkmalsform der Wahrheitsspalten: 0 oder 1, null ohne Wert.</summary>
    private static string? Wahrheit(DbDataReader l, int spalte, int n)
    {
        long? wert = Leserhilfen.Zahl(l, spalte, n);
        // Any nonzero number maps to "1".
        return wert is null ? null : wert == 0 ? "0" : "1";
    }

    private static void Merke(Dictionary<string, string> merkmale, string schluessel, string? wert)
    {
        // A null value stores no key, so an absent feature means no value.
        if (wert is not null)
            merkmale[schluessel] = wert;
    }

    /// <summary>Die Sichten und Tabellen eines Schemas einer Datenbank, verpackt abgefragt.</summary>
    internal static string SchemaAbfrage(string datenbank, string schema) =>
        BaumKataloge.Verpacke(
            "SELECT TOP (" + 100000.ToString(CultureInfo.InvariantCulture) +
            ") s.name, o.name, o.object_id, o.create_date, o.modify_date, o.type FROM " +
            TsqlText.Klammer(datenbank) + ".sys.objects AS o JOIN " + TsqlText.Klammer(datenbank) +
            ".sys.schemas AS s ON s.schema_id = o.schema_id WHERE s.name = " + TsqlText.Literal(schema) +
            " AND o.type IN ('V', 'U') ORDER BY o.name");

    /// <summary>
    /// Die Objekte eines Schemas (Sichten und Tabellen), in der Datenbank des Knotens oder
    /// sonst der Verbindung.
    /// </summary>
    internal static async ValueTask<List<Knoten>> LadeSchemaAsync(
        DbConnection verbindung, Knoten schema, CancellationToken ct)
    {
        if (schema.Objekt?.Schema is not { Length: > 0 } name)
            throw new ArgumentException(
                $"Der Knoten \"{schema.Kennung}\" ({schema.Art}) trägt kein Schema in Objekt.Schema.",
                nameof(schema));

        // The node's own database takes precedence over the connection's.
        string datenbank = schema.Objekt.Datenbank is { Length: > 0 } fremd ? fremd : verbindung.Database;
        if (string.IsNullOrEmpty(datenbank))
            throw new ArgumentException(
                $"Der Knoten \"{schema.Kennung}\" ({schema.Art}) trägt keine Datenbank in Objekt.Datenbank.",
                nameof(schema));
        string kennung = schema.Kennung;

        List<Knoten> liste = (await BaumKataloge.LadeVerpacktAsync(verbindung, datenbank,
            SchemaAbfrage(datenbank, name), (l, n) =>
        {
            // A row without an object name yields no node.
            string? objekt = Leserhilfen.Text(l, 1, n, 512);
            if (objekt is not { Length: > 0 })
                return null;

            Dictionary<string, string> merkmale = new(StringComparer.Ordinal);
            long? objektId = Leserhilfen.Zahl(l, 2, n);
            if (objektId is not null)
                merkmale["object_id"] = objektId.Value.ToString(CultureInfo.InvariantCulture);
            string? anlegt = Leserhilfen.Datum(l, 3, n);
            if (anlegt is not null)
                merkmale["create_date"] = anlegt;
            string? geaendert = Leserhilfen.Datum(l, 4, n);
            if (geaendert is not null)
                merkmale["modify_date"] = geaendert;
            // sys.objects.type is char(2) and padded, so "U " needs trimming before the
            // comparison.
            string? art = Leserhilfen.Text(l, 5, n, 64)?.Trim();
            if (art is { Length: > 0 })
                merkmale["objekttyp"] = art;

            return new Knoten(
                art == "U" ? Knotenart.Tabelle : Knotenart.Sicht,
                kennung + "/obj:" + BaumKataloge.Kennungsteil(objekt), name + "." + objekt,
                new Objektname(datenbank, name, objekt), HatKinder: true,
                null, merkmale);
        }, ct).ConfigureAwait(false)).Item1;

        return liste;
    }
}
