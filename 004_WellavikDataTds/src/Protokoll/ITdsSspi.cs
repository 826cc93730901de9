namespace Wellavik.Data.Tds.Protokoll;

/// <summary>
/// Ein SSPI-Gespräch der Anmeldung: das erste Token, dann je eine Antwort auf die Token des
/// Servers, bis das Gespräch beendet ist.
/// </summary>
internal interface ITdsSspi : IDisposable
{
    /// <summary>Das erste Token; das Gespräch beginnt mit ihm.</summary>
    byte[] Erstes();

    /// <summary>
    /// Die Antwort auf ein Token des Servers, oder <b>null</b>, wenn keine mehr nötig ist.
    /// </summary>
    byte[]? Weiter(ReadOnlySpan<byte> vomServer);

    /// <summary>Ist das Gespräch beendet?</summary>
    bool Fertig => false;
}
