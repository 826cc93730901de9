namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Anmeldeart einer Serververbindung, aus der der passende ADO.NET-Anbieter die Verbindungsoptionen schreibt.
/// </summary>
public enum Anmeldeart
{
    /// <summary>
    /// Benutzer und Kennwort der Datenbank. Die Kennung des Benutzers selbst gilt nicht als Geheimnis.
    /// </summary>
    Kennwort,

    /// <summary>
    /// Windows-Sitzung, Benutzer ist die der Windows-Sitzung.
    /// </summary>
    Windows,

    /// <summary>
    /// Microsoft Entra ID, interaktiv ohne Kennwort – die Anmeldung macht der Anbieter mit einem Fenster auf den Standardbrowser.
    /// </summary>
    EntraInteraktiv,

    /// <summary>
    /// Microsoft Entra ID mit Benutzer und Kennwort.
    /// </summary>
    EntraKennwort,

    /// <summary>
    /// Microsoft Entra ID mit Dienstprinzipal – Programmkennung und geheimer Schlüssel, beide geheim.
    /// </summary>
    EntraDienstprinzipal,

    /// <summary>
    /// Microsoft Entra ID mit verwalteter Identität der Programmumgebung – ohne Kennwort.
    /// </summary>
    EntraVerwalteteIdentitaet,

    /// <summary>
    /// Serverart ohne Anmeldung, etwa eine Datei.
    /// </summary>
    Keine,

    /// <summary>
    /// Microsoft Entra ID integriert – mit der Anmeldung der Windows-Sitzung, ohne Kennwort.
    /// </summary>
    EntraIntegriert,

    /// <summary>
    /// Ein Zugriffstoken, das der Aufrufer mitgibt.
    /// </summary>
    Zugriffstoken,
}
