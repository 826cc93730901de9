namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Prüft eine vorab gesandte Antwort, bevor der eigentliche Befehl sie liest.
/// </summary>
internal interface IMyVorabpruefung
{
    void Pruefe(ReadOnlySpan<byte> inhalt, int stelle);
}
