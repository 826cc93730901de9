namespace Wellavik.MultiSQLManager.Core;

/// <summary>
/// Ordnet eine Meldung der Zeile im ganzen Skript zu.
/// </summary>
public interface IZeilenzuordnung
{
    /// <summary>
    /// Maps a message from one batch to its line in the whole script.
    /// </summary>
    int ZeileImSkript(Stapel stapel, Meldung meldung);
}
