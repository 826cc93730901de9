using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using Wellavik.Data.MySql;

namespace Wellavik.MultiSQLManager.Plugins.MySql;

/// <summary>
/// Die Sitzungen, die das Plugin selbst geöffnet hat. Jede geöffnete Verbindung merkt sich ihre Serverkennung
/// (<c>ServerThread</c>) zusammen mit ihrer Gegenstelle; eine ohne Pool geschlossene Verbindung wird wieder vergessen.
/// Die Zuordnung zur Verbindung ist schwach gebunden und fällt mit ihr.
/// </summary>
internal static class EigeneSitzungen
{
    /// <summary>
    /// This is a class because ConditionalWeakTable only holds reference-type values.
    /// </summary>
    private sealed class Eintrag
    {
        public (string GegenstelleS, int Id) Wert;
        public bool Pool;
    }

    private static readonly Liste Gemerkt = new(deckel: Max);
    private static readonly ConditionalWeakTable<MySqlConnection, Eintrag> Zuletzt = new();

    /// <summary>
    /// Die obere Schranke für die im Speicher gehaltenen Kennungen. Wird sie überschritten, fällt die älteste Kennung hinaus.
    /// </summary>
    internal const int Max = 4096;

    /// <summary>Beobachtet die Verbindung: Wird sie geöffnet, wird ihre Gegenstelle gemerkt.</summary>
    internal static void Beobachte(MySqlConnection verbindung) =>
        verbindung.StateChange += Geaendert;

    private static void Geaendert(object? sender, System.Data.StateChangeEventArgs e)
    {
        if (sender is not MySqlConnection verbindung)
            return;
        // Only opened connections with a positive ServerThread and a resolvable endpoint are
        // remembered. A reopen replaces the table entry, but the previous key stays in Gemerkt
        // until it is forgotten or pushed out.
        if (e.CurrentState == System.Data.ConnectionState.Open && verbindung.ServerThread > 0 && Server(verbindung) is (string gegenstelle, bool pool))
        {
            (string, int) wert = (gegenstelle, verbindung.ServerThread);
            // The pooling flag is recorded at open, so the close branch decides on it rather than
            // on the connection string at close time.
            Zuletzt.AddOrUpdate(verbindung, new Eintrag { Wert = wert, Pool = pool });
            Gemerkt.Merke(wert);
        }
        else if (e.CurrentState == System.Data.ConnectionState.Closed && Zuletzt.TryGetValue(verbindung, out Eintrag? eintrag) && !eintrag.Pool)
        {
            // Eine Sitzung im Pool bleibt am Server offen und bleibt deshalb gemerkt, bis die Schranke sie verdrängt.
            Gemerkt.Vergiss(eintrag.Wert);
        }
    }

    /// <summary>
    /// An insertion-ordered set with a cap. The dictionary points at each list node, so removal
    /// costs O(1). Eviction follows first insertion, not last use.
    /// </summary>
    internal sealed class Liste
    {
        private int _deckel;

        private readonly object _sperre = new();
        private readonly Dictionary<(string, int), LinkedListNode<(string, int)>> _knoten = [];
        private readonly LinkedList<(string, int)> _reihenfolge = [];

        public Liste(int deckel) => _deckel = deckel;

        internal int Anzahl { get { lock (_sperre) return _knoten.Count; } }

        internal void Merke((string GegenstelleS, int Id) wert)
        {
            lock (_sperre)
            {
                if (_knoten.ContainsKey(wert))
                    return;
                _knoten[wert] = _reihenfolge.AddLast(wert);
                // Drops the oldest keys until the count is back within the cap. With a cap of 4096
                // the 4097th key pushes out the first; a cap of 0 keeps nothing.
                while (_knoten.Count > _deckel && _reihenfolge.First is { } älteste)
                {
                    _reihenfolge.RemoveFirst();
                    _knoten.Remove(älteste.Value);
                }
            }
        }

        internal void Vergiss((string GegenstelleS, int Id) wert)
        {
            lock (_sperre)
            {
                if (_knoten.Remove(wert, out LinkedListNode<(string GegenstelleS, int Id)>? knoten))
                    _reihenfolge.Remove(knoten);
            }
        }

        internal bool Enthaelt((string GegenstelleS, int Id) wert)
        {
            lock (_sperre)
                return _knoten.ContainsKey(wert);
        }
    }

    /// <summary>
    /// Matches only if the key is built the same way as at open. While the connection is open both
    /// use the line's endpoint; otherwise the host-name form is used, which differs from an IP key.
    /// </summary>
    internal static bool Enthaelt(MySqlConnection verbindung, int id) =>
        Server(verbindung) is (string gegenstelle, _) && Gemerkt.Enthaelt((gegenstelle, id));

    /// <summary>
    /// Der Schlüssel einer Gegenstelle: eine auf IPv6 abgebildete IPv4-Adresse zählt als IPv4, jede Loopback-Adresse
    /// als „loopback“, dazu der Port.
    /// </summary>
    internal static string Schluessel(IPEndPoint gegenstelle)
    {
        ArgumentNullException.ThrowIfNull(gegenstelle);
        IPAddress adresse = gegenstelle.Address.IsIPv4MappedToIPv6 ? gegenstelle.Address.MapToIPv4() : gegenstelle.Address;
        return (IPAddress.IsLoopback(adresse) ? "loopback" : adresse.ToString()) + ":" + gegenstelle.Port.ToString(CultureInfo.InvariantCulture);
    }

    internal static string Schluessel(string server, int port)
    {
        ArgumentNullException.ThrowIfNull(server);
        // Brackets are trimmed so "[::1]" parses as an IPv6 literal. "localhost" and loopback
        // addresses both give "loopback:3306", and host names are uppercased so letter case does
        // not matter.
        if (IPAddress.TryParse(server.Trim(['[', ']']), out IPAddress? adresse))
            return Schluessel(new IPEndPoint(adresse, port));
        return (string.Equals(server, "localhost", StringComparison.OrdinalIgnoreCase) ? "loopback" : server.ToUpperInvariant())
            + ":" + port.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Gegenstellenschlüssel und Pooling einer Verbindung — die Gegenstelle der offenen Leitung, sonst Server und Port
    /// aus dem Verbindungstext. <c>null</c>, wenn sich beides nicht bestimmen lässt.
    /// </summary>
    private static (string GegenstelleS, bool Pool)? Server(MySqlConnection v)
    {
        try
        {
            MySqlConnectionStringBuilder kz = new(v.ConnectionString);
            IPEndPoint? gegenstelle = v.State == System.Data.ConnectionState.Open ? v.Leitung.Gegenstelle : null;
            // Pool is false whenever IsWellavikSql is set, whatever Pooling says.
            return (gegenstelle is not null ? Schluessel(gegenstelle) : Schluessel(kz.Server, kz.Port), kz.Pooling && !v.IsWellavikSql);
        }
        catch (Exception ausnahme) when (ausnahme is ArgumentException or FormatException or InvalidOperationException)
        {
            // Parse errors give null, and the caller then skips the connection. Other exceptions
            // propagate.
            return null;
        }
    }
}
