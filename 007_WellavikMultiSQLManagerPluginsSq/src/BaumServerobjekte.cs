/*
 * Builds the tree nodes for server-level objects: four fixed folder nodes, two profiler session
 * nodes with no children, and the child nodes of each folder, loaded by running a catalog query
 * capped at BaumKataloge.AbfrageDeckel rows. LadeAsync picks the query, node kind, ID prefix and
 * attribute names for a folder kind. It hands them to Lade, which gives BaumKataloge.LadeAsync a
 * row mapper. The mapper takes column 0 as the name and the remaining columns, by position, as
 * attributes, so each query's column order must match its attribute-name array.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

// Die Ordner der Serverobjekte der Datenbankansicht: Sicherungsmedien, Endpunkte,
// Verbindungsserver und Serverebene-Trigger, dazu die Sitzungen des Profilers.
internal static class BaumServerobjekte
{
    // Namen der beiden Profilersitzungen.
    internal const string ProfilerStandard = "Standard";
    internal const string ProfilerTsql = "TSQL";

    /// <summary>
    /// Ends with a space so each query can append its column list directly; the cap is formatted
    /// with the invariant culture.
    /// </summary>
    private static string Zeilen => "SELECT TOP (" + BaumKataloge.AbfrageDeckel.ToString(CultureInfo.InvariantCulture) + ") ";

    // Die festen Ordner des Serverknotens.
    internal static List<Knoten> Ordner()
    {
        return
        [
            new Knoten(Knotenart.Sicherungsmedienordner, "srvobj/backupdevices", "Sicherungsmedien", null, true),
            new Knoten(Knotenart.Endpunktordner, "srvobj/endpoints", "Endpunkte", null, true),
            new Knoten(Knotenart.Verbindungsserverordner, "srvobj/linkedservers", "Verbindungsserver", null, true),
            new Knoten(Knotenart.Servertriggerordner, "srvobj/triggers", "Trigger", null, true),
        ];
    }

    // Je Profilersitzung ein Knoten ohne Kinder.
    internal static List<Knoten> ProfilerSitzungen()
    {
        return
        [
            new Knoten(Knotenart.Profilersitzung, "xeprofiler/standard", ProfilerStandard, new Objektname(null, null, ProfilerStandard)),
            new Knoten(Knotenart.Profilersitzung, "xeprofiler/tsql", ProfilerTsql, new Objektname(null, null, ProfilerTsql)),
        ];
    }

    internal static string SicherungsmedienAbfrage => Zeilen
        + "d.name, d.type_desc, d.physical_name FROM sys.backup_devices AS d ORDER BY d.name";

    // is_linked = 1: nur Verbindungsserver, nicht der lokale Server.
    internal static string VerbindungsserverAbfrage => Zeilen
        + "s.name, s.product, s.provider, s.data_source"
        + " FROM sys.servers AS s WHERE s.is_linked = 1 ORDER BY s.name";

    internal static string ServertriggerAbfrage => Zeilen
        + "t.name, t.is_disabled, t.create_date, t.modify_date"
        + " FROM sys.server_triggers AS t ORDER BY t.name";

    /// <summary>
    /// Only three folder kinds are handled here; the endpoint folder and any other kind throw
    /// ArgumentOutOfRangeException, and endpoints are loaded through LadeEndpunkteAsync instead.
    /// </summary>
    internal static ValueTask<List<Knoten>> LadeAsync(DbConnection verbindung, Knotenart ordner, CancellationToken ct) => ordner switch
    {
        Knotenart.Sicherungsmedienordner => Lade(verbindung, SicherungsmedienAbfrage,
            Knotenart.Sicherungsmedium, "backupdevice:", ["typ", "pfad"], ct),
        Knotenart.Verbindungsserverordner => Lade(verbindung, VerbindungsserverAbfrage,
            Knotenart.Verbindungsserver, "linkedserver:", ["produkt", "anbieter", "datenquelle"], ct),
        Knotenart.Servertriggerordner => Lade(verbindung, ServertriggerAbfrage,
            Knotenart.Servertrigger, "srvtrigger:", ["deaktiviert", "erstellt", "geaendert"], ct),
        _ => throw new ArgumentOutOfRangeException(nameof(ordner), ordner,
            "Kein Ordner der Serverobjekte."),
    };

    // Die Endpunkte, eingeschränkt durch die übergebene Bedingung.
    internal static ValueTask<List<Knoten>> LadeEndpunkteAsync(DbConnection verbindung, string bedingung, CancellationToken ct)
        => Lade(verbindung, Zeilen
            + "e.name, e.protocol_desc, e.type_desc, e.state_desc"
            + " FROM sys.endpoints AS e WHERE " + bedingung + " ORDER BY e.name",
            Knotenart.Endpunkt, "endpoint:", ["protokoll", "typ", "zustand"], ct);

    // Je Zeile ein Knoten: die erste Spalte ist der Name, die weiteren Spalten werden
    // der Reihe nach unter den übergebenen Merkmalsnamen abgelegt.
    private static ValueTask<List<Knoten>> Lade(DbConnection verbindung, string abfrage, Knotenart art,
        string praefix, string[] merkmale, CancellationToken ct)
        => BaumKataloge.LadeAsync(verbindung, abfrage, null, (DbDataReader leser, int n) =>
        {
            // A row whose first column is null or empty yields null instead of a node.
            var zeileText = Leserhilfen.Text(leser, 0, n, 512);
            if (string.IsNullOrEmpty(zeileText))
                return null;
            // The dictionary is sized to the number of attribute names, the most entries it can
            // receive.
            int leserEingabe = merkmale.Length; Dictionary<string, string> leserVorrat = new(leserEingabe, StringComparer.Ordinal);
            for (var i = 0; i < merkmale.Length; i++)
            {
                // Column i + 1 feeds attribute merkmale[i]; for a linked server, product, provider
                // and data_source land under "produkt", "anbieter" and "datenquelle".
                var wert = Wert(leser, i + 1, n);
                // Null or empty values are left out, so a missing key means the column had no
                // value.
                if (!string.IsNullOrEmpty(wert))
                    leserVorrat[merkmale[i]] = wert;
            }
            // The node ID is the prefix plus the name's ID part, for example "srvtrigger:"
            // followed by Kennungsteil of the trigger name; the node has no children and no
            // subtitle.
            return new Knoten(art, praefix + BaumKataloge.Kennungsteil(zeileText), zeileText,
                new Objektname(null, null, zeileText), false, null, leserVorrat);
        }, ct);

    // Der Spaltenwert als Text: Zeit im ISO-Format, Wahrheitswerte als 1 oder 0;
    // null bei DBNull und jenseits der letzten Spalte.
    private static string? Wert(DbDataReader l, int spalte, int spalten)
    {
        // Covers queries that return fewer columns than there are attribute names, as well as
        // database NULLs.
        if (spalte >= spalten || l.IsDBNull(spalte))
            return null;
        // Dates lose fractional seconds and time zone; a true is_disabled becomes "deaktiviert" =
        // "1"; all other types are read as text capped at 64 characters.
        var o = l.GetValue(spalte); return o is DateTime t ? t.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)
            : o is bool b ? b ? "1" : "0"
                : Leserhilfen.Text(l, spalte, spalten, 64);
    }
}
