/*
 * Contract for a database platform plugin: it builds a connection from a profile and password,
 * detects the connection's capabilities, splits script text into batches, and answers tree,
 * command, script and dialog requests per node within a session context.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Das Plugin einer Datenbankplattform: Verbindung, Erkennung, Baum, Befehle,
/// Skripte und Dialoge.
/// </summary>
public interface IServerPlugin
{
    PluginInfo Info { get; }

    DbConnection ErzeugeVerbindung(Verbindungsprofil profil, string kennwort);

    ValueTask<Faehigkeiten> ErkenneAsync(DbConnection verbindung, CancellationToken ct);

    IReadOnlyList<Stapel> TeileInStapel(string text);

    IDisposable MeldungenAbonnieren(DbConnection verbindung, Action<Meldung> ziel);

    ValueTask<IReadOnlyList<Knoten>> KinderAsync(Sitzungskontext kontext, Knoten eltern, CancellationToken ct);

    IReadOnlyList<Befehl> Befehle(Sitzungskontext kontext, Knoten knoten);

    ValueTask<string> SkriptAsync(Sitzungskontext kontext, Knoten objekt, Skriptart art, CancellationToken ct);

    ValueTask<Dialogmodell> DialogAsync(Sitzungskontext kontext, Knoten knoten, Dialogart art, CancellationToken ct);

    /// <summary>
    /// Receives a Dialogmodell such as DialogAsync returns, after editing, and yields the change
    /// script.
    /// </summary>
    ValueTask<Aenderungsskript> AnwendenAsync(Sitzungskontext kontext, Dialogmodell geaendert, CancellationToken ct);
}
