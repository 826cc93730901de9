using System.Collections.Generic;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Beschreibt einen gespeicherten Serverzugang – ohne Kennwort.
/// </summary>
/// <param name="Kennung">Unverwechselbare, stabile Kennung des Profils, zum Beispiel ein GUID.</param>
/// <param name="Anzeigename">Anzeigename in der Liste.</param>
/// <param name="PluginKennung">Kennung des Serverplugins, das die Verbindung erbringt.</param>
/// <param name="Server">Server, Instanz oder Pfad der Datenbankdatei – je nach Serverart.</param>
/// <param name="Datenbank">Standarddatenbank, leer: nicht vorgegeben.</param>
/// <param name="Benutzer">Benutzername der Anmeldung (UPN bei einer Microsoft-Konto-Anmeldung), leer: nicht genutzt.</param>
/// <param name="Anmeldeart">Anmeldeart, mit der die Verbindung hergestellt wird.</param>
/// <param name="Optionen">Serverspezifische Optionen, mit demselben Text der Schnellverbindung geschrieben.</param>
/// <param name="Gruppe">Gruppierung in der Liste, null: keine.</param>
/// <param name="Beschreibung">Freitext, null: keiner.</param>
public sealed record Verbindungsprofil(
    string Kennung,
    string Anzeigename,
    string PluginKennung,
    string Server,
    string Datenbank,
    string Benutzer,
    Anmeldeart Anmeldeart,
    IReadOnlyDictionary<string, string> Optionen,
    string? Gruppe = null,
    string? Beschreibung = null);
