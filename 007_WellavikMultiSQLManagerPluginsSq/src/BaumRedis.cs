using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

// Redis-Schlüssel im Baum der Datenbankansicht: Schlüssel mit Doppelpunkt liegen in
// Verzeichnissen nach dem Teil vor dem ersten Doppelpunkt; Schlüssel ohne Gruppe und
// Schlüssel ohne Doppelpunkt liegen frei daneben.
//
// Vertrag der Redis-Knoten an der URI-Kennung:
//   .../rg:<Gruppe>           Verzeichnis einer Namensgruppe (Objekt.Name = "<Gruppe>")
//   .../rk:<Schlüssel>        Schlüssel; Merkmale redis=schluessel, art, glieder,
//                             verbleibend_ms (nur mit Zeitlimit)
internal static class BaumRedis
{
    // Merkmal, das einen Knoten als Redis-Knoten ausweist.
    internal const string MerkmalEbene = "redis";

    // Obergrenze je Abfrage.
    internal const int MaxSchluessel = 5000;

    /// <summary>
    /// Both the Redis kind and the "redis" attribute are required.
    /// </summary>
    internal static bool Ist(Knoten knoten)
        => knoten.Art == Knotenart.Bereichsobjekt && (knoten.Merkmale?.ContainsKey(MerkmalEbene) ?? false);

    // Abfrage der Schlüssel: Name, Art, Gliederzahl und verbleibende Zeit in Millisekunden;
    // mit Präfix nur die Schlüssel, die mit @p beginnen.
    internal static string SchluesselAbfrage(bool mitPraefix)
        => "SELECT TOP (" + MaxSchluessel.ToString(CultureInfo.InvariantCulture)
            + ") schluessel, art, glieder, verbleibend_ms FROM redis.schluessel"
            + (mitPraefix ? " WHERE LEFT(schluessel, LEN(@p)) = @p" : string.Empty)
            + " ORDER BY schluessel";

    internal static async ValueTask<List<Knoten>> KinderAsync(DbConnection verbindung, Knoten eltern, CancellationToken ct)
    {
        var merkmale = eltern.Merkmale ?? new Dictionary<string, string>();
        // The start state is copied from the parent into every child and defaults to "0". Befehle
        // enables the Redis command only for "1".
        var aktiv = merkmale.GetValueOrDefault("aktiv") ?? "0";
        var praefix = eltern.Art == Knotenart.Bereichsobjekt
            && merkmale.GetValueOrDefault(MerkmalEbene) == "gruppe"
            ? eltern.Objekt?.Name + ":"
            : null;

        var zeilen = new List<Zeile>();
        await using (var befehl = verbindung.CreateCommand())
        {
            // The row cap applies per query, so folder counts at the top level cover only the
            // first MaxSchluessel keys in order. Expanding a folder queries again for up to
            // MaxSchluessel keys of that group.
            befehl.CommandText = SchluesselAbfrage(praefix != null);
            if (praefix != null)
            {
                var parameter = befehl.CreateParameter();
                parameter.ParameterName = "@p";
                parameter.Value = praefix;
                befehl.Parameters.Add(parameter);
            }

            await using var leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await leser.ReadAsync(ct).ConfigureAwait(false))
            {
                var spalten = leser.FieldCount;
                var name = Leserhilfen.Text(leser, 0, spalten, 512);
                // Rows without a name are dropped. A missing type becomes "?", a missing member
                // count 0, and a missing remaining time -1, which means no time limit.
                if (!string.IsNullOrEmpty(name))
                    zeilen.Add(new Zeile(
                        name,
                        Leserhilfen.Text(leser, 1, spalten, 64) ?? "?",
                        Leserhilfen.Zahl(leser, 2, spalten) ?? 0,
                        Leserhilfen.Zahl(leser, 3, spalten) ?? -1));
            }
        }

        if (praefix != null) // im Gruppenast liegen nur die Schlüssel der eigenen Gruppe
            return zeilen.Select(z => Schluessel(eltern.Kennung, z, aktiv)).ToList();

        // Schlüssel mit Doppelpunkt: je vorkommendem Präfix der erste Teil ein Verzeichnis
        // (bei nur einem Schlüssel im Doppelpunktnamen aber kein Verzeichnis). Schlüssel
        // mit leerem Namensgruppennamen («:…») wären Verzeichnisse ohne Namen - sie liegen
        // als Schlüssel daneben.
        var gruppen = zeilen
            .Where(z => z.Name.IndexOf(':', StringComparison.Ordinal) > 0)
            .GroupBy(z => z.Name[..z.Name.IndexOf(':', StringComparison.Ordinal)], StringComparer.Ordinal)
            .Where(g => g.Count() > 1)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        // Example: keys a:1, a:2, b:1 and c give one folder "a:" with 2 keys, and b:1 and c stay
        // loose because b has a single key.
        var ordner = new List<(string Name, Knoten Knoten)>();
        foreach (var (name, anzahl) in gruppen)
        {
            var merkmaleGruppe = new Dictionary<string, string>(4, StringComparer.Ordinal)
            {
                [MerkmalEbene] = "gruppe",
                ["dialekt"] = MerkmalEbene,
                ["aktiv"] = aktiv,
                ["symbol"] = "Ordner",
            };
            // The sort name gets a colon appended, while Objekt.Name keeps the bare group.
            // Expanding the folder then re-queries with Objekt.Name + ":" as the prefix.
            ordner.Add((name + ":", new Knoten(Knotenart.Bereichsobjekt,
                eltern.Kennung + "/rg:" + BaumKataloge.Kennungsteil(name), name + ":*",
                new Objektname(null, null, name), true,
                anzahl.ToString(CultureInfo.InvariantCulture) + " Schlüssel", merkmaleGruppe)));
        }

        foreach (var z in zeilen)
        {
            var doppelpunkt = z.Name.IndexOf(':', StringComparison.Ordinal);
            // This must mirror the grouping filter above: a key is left out only when its prefix
            // became a folder, so keys with a leading colon and keys alone in their group stay
            // loose.
            if (!(doppelpunkt > 0 && gruppen.ContainsKey(z.Name[..doppelpunkt])))
                ordner.Add((z.Name, Schluessel(eltern.Kennung, z, aktiv)));
        }
        return ordner.OrderBy(x => x.Name, StringComparer.Ordinal).Select(x => x.Knoten).ToList();
    }

    private static Knoten Schluessel(string elternKennung, Zeile z, string aktiv)
    {
        var merkmale = new Dictionary<string, string>(6, StringComparer.Ordinal)
        {
            [MerkmalEbene] = "schluessel",
            ["dialekt"] = MerkmalEbene,
            ["aktiv"] = aktiv,
            ["symbol"] = "Schluessel",
            ["art"] = z.Art,
            ["glieder"] = z.Glieder.ToString(CultureInfo.InvariantCulture),
        };
        // A negative remaining time means no limit, so verbleibend_ms is absent rather than
        // negative.
        if (z.Verbleibend >= 0)
            merkmale["verbleibend_ms"] = z.Verbleibend.ToString(CultureInfo.InvariantCulture);
        return new Knoten(Knotenart.Bereichsobjekt, elternKennung + "/rk:" + BaumKataloge.Kennungsteil(z.Name),
            z.Name, new Objektname(null, MerkmalEbene, z.Name), false,
            Untertitel(z.Art, z.Glieder, z.Verbleibend), merkmale);
    }

    // Art, Gliederzahl und Lebensrest im Untertitel des Schlüssels; bei Texten nur die Art,
    // ohne Zeitlimit (negativer Rest) kein Lebensrest.
    internal static string Untertitel(string art, long glieder, long verbleibendMs)
    {
        // Example: ("hash", 3, 90500) gives "hash, 3 Glieder, läuft ab in 1 min", and ("string",
        // 5, -1) gives "string".
        var text = art == "string" ? art : art + ", " + glieder.ToString(CultureInfo.InvariantCulture)
            + (glieder == 1 ? " Glied" : " Glieder");
        return verbleibendMs < 0 ? text
            : text + ", läuft ab in " + Dauer(verbleibendMs);
    }

    // Millisekunden in der gröbsten passenden Einheit, abgerundet.
    private static string Dauer(long ms)
        => ms < 1000 ? ms.ToString(CultureInfo.InvariantCulture) + " ms"
        : ms < 60000 ? (ms / 1000).ToString(CultureInfo.InvariantCulture) + " s"
        : ms < 3600000 ? (ms / 60000).ToString(CultureInfo.InvariantCulture) + " min"
        : ms < 86400000 ? (ms / 3600000).ToString(CultureInfo.InvariantCulture) + " h"
        : (ms / 86400000).ToString(CultureInfo.InvariantCulture) + " d";

    // Befehle eines Schlüssels: Inhalt als Redis-Befehl und Inhalt als Tabelle (SQL).
    internal static void Befehle(Knoten knoten, List<Befehl> liste)
    {
        // Only key nodes with a non-empty name get commands; group folders get none.
        if (knoten.Merkmale?.GetValueOrDefault(MerkmalEbene) != "schluessel"
            || knoten.Objekt?.Name is not { Length: > 0 } name)
            return;
        var art = knoten.Merkmale.GetValueOrDefault("art") ?? string.Empty;
        var aktiv = knoten.Merkmale.GetValueOrDefault("aktiv") == "1";
        // The Redis command stays listed but disabled while the access is not started. The SQL
        // table command is always enabled.
        liste.Add(new Befehl("redis.anzeigen", "Inhalt anzeigen (Redis)",
            new SprachabfrageZiel(MerkmalEbene, Befehlstext(art, name)), aktiv,
            aktiv ? null : "Der Zugang ist nicht gestartet; „Starten“ im Menü des Zugangs."));
        liste.Add(new Befehl("redis.tabelle", "Inhalt als Tabelle (SQL)",
            new AbfrageZiel(Sqltext(art, name), true), true));
    }

    internal static string Befehlstext(string art, string name)
    {
        // Example: user:1 stays as is, while a b becomes "a b".
        var schluessel = RedisName(name);
        var zweiter = art switch
        {
            "string" => "GET " + schluessel,
            "hash" => "HGETALL " + schluessel,
            "list" => "LRANGE " + schluessel + " 0 99",
            "set" => "SMEMBERS " + schluessel,
            "zset" => "ZRANGE " + schluessel + " 0 99 WITHSCORES",
            _ => "TYPE " + schluessel,
        };
        // TTL always follows as a second line. Lists and sorted sets show only elements 0 to 99
        // inclusive.
        return zweiter + "\nTTL " + schluessel;
    }

    internal static string Sqltext(string art, string name)
    {
        var tabelle = art switch
        {
            "string" => "texte",
            "hash" => "hashes",
            "list" => "listen",
            "set" => "mengen",
            "zset" => "sortierte_mengen",
            _ => "schluessel",
        };
        var ordnung = art == "list" || art == "zset" ? " ORDER BY platz" : string.Empty;
        // The key name enters the SQL as a literal built by TsqlText.Literal, not as a parameter.
        return "SELECT * FROM redis." + tabelle + " WHERE schluessel = " + TsqlText.Literal(name) + ordnung + ";";
    }

    // Leere Namen und Namen mit Leerraum, Anführung oder Backslash werden in doppelte
    // Anführungszeichen gesetzt, Backslash, Anführung und Zeilenumbruch darin maskiert.
    internal static string RedisName(string name)
        => name.Length == 0
            || name.Any(z => char.IsWhiteSpace(z) || z is '"' or '\'' or '\\')
                ? "\"" + name.Replace("\\", "\\\\", StringComparison.Ordinal)
                    .Replace("\"", "\\\"", StringComparison.Ordinal)
                    .Replace("\n", "\\n", StringComparison.Ordinal) + "\""
                : name;

    private sealed record Zeile(string Name, string Art, long Glieder, long Verbleibend);
}
