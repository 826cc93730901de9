namespace Wellavik.Data.Tds.Protokoll;

/// <summary>
/// Ein RPC-Stapel: eine Nutzlast und die RPCs, deren Abschnitte die Antwort trägt.
/// </summary>
internal sealed class TdsRpcStapel(TdsRpc[] rpcs, Memory<byte> nutzlast)
{
    public Memory<byte> Nutzlast { get; } = nutzlast;
    public int Anzahl => rpcs.Length;

    /// <summary>
    /// Die Zeilenzahl des Abschnitts von jedem Rahmen des Stapels: -1 für die, zu denen die Antwort keinen gesehen hat.
    /// </summary>
    public long[] Zeilen { get; private set; } = [];

    /// <summary>
    /// Übergibt jedem RPC seinen Abschnitt der Antwort und sammelt die Zeilenzahlen.
    /// </summary>
    public void Uebernimm(TdsAntwort antwort)
    {
        List<TdsAbschnitt> abschnitte = antwort.LiefereAbschnitte();
        var zeilen = new long[rpcs.Length];
        for (int i = 0; i < rpcs.Length; i++)
        {
            // A section the response never delivered leaves its RPC untouched and marks its row
            // count -1.
            if (i < abschnitte.Count)
            {
                TdsAbschnitt abschnitt = abschnitte[i];
                rpcs[i].Uebernimm(abschnitt.Rueckgabestatus, abschnitt.Ausgaben);
                zeilen[i] = abschnitt.Zeilen;
            }
            else zeilen[i] = -1;
        }

        // Ein Abschnitt mit Fehler zählt keine negative Zeilenzahl.
        if (abschnitte.Count > 0)
        {
            // Positions outside the batch are skipped; a missing section at an error position is
            // also raised from -1 to 0.
            foreach (int stelle in antwort.FehlerAbschnitte)
                if ((uint)stelle < (uint)zeilen.Length) zeilen[stelle] = Math.Max(0, zeilen[stelle]);
        }

        Zeilen = zeilen;
    }
}
