namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Wird geworfen, wenn eine Serververbindung aus einem Profil nicht hergestellt werden kann – der Anbieter fehlt, ist ausgeschlagen oder verweigert die Anmeldung.
/// </summary>
public sealed class Verbindungsfehler(string meldung) : InvalidOperationException(meldung);
