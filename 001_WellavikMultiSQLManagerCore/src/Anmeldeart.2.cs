namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Arten der Anmeldung (ADR-0008).
/// </summary>
public enum Anmeldeart
{
    /// <summary>
    /// Windows and the Entra kinds are listed separately from Kennwort.
    /// </summary>
    Kennwort,
    Windows,
    EntraInteraktiv,
    EntraKennwort,
    EntraDienstprinzipal,
    EntraVerwalteteIdentitaet,
}
