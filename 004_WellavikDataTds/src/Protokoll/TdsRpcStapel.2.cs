
namespace Wellavik.Data.Tds.Protokoll;

/// <summary>
/// Stapel von RPC-Aufrufen in einem Paket: ein gemeinsames All_Headers, die Aufrufe durch ein
/// Trennbyte getrennt.</summary>
internal sealed class TdsRpcStapel
{
    private readonly TdsRpc[] _rpcs;

    /// <summary>Die Zeilenzahl je Aufruf, in der Reihenfolge des Stapels (<see cref="Anzahl"/>).</summary>
    public long[] Zeilen { get; private set; } = System.Array.Empty<long>();

    internal TdsRpcStapel(TdsRpc[] rpcs, System.Memory<byte> nutzlast)
    {
        _rpcs = rpcs;
        Nutzlast = nutzlast;
    }

    public System.Memory<byte> Nutzlast { get; }
    public int Anzahl => _rpcs.Length;

    /// <summary>Verteilt die Antwortabschnitte auf die Aufrufe und hält die Zeilenzahlen fest; Aufrufe
    /// ohne eigenen Abschnitt bekommen -1.</summary>
    public void Uebernimm(TdsAntwort antwort)
    {
        // The sections match the calls in batch order; if the response has fewer sections, the
        // remaining calls get -1.
        var abschnitte = antwort.LiefereAbschnitte();

        var zeilen = new long[_rpcs.Length];
        for (int zaehler = 0; zaehler < _rpcs.Length; zaehler++)
        {
            if (zaehler < abschnitte.Count)
            {
                var abschnitt = abschnitte[zaehler];
                _rpcs[zaehler].Uebernimm(abschnitt.Rueckgabestatus, abschnitt.Ausgaben);
                zeilen[zaehler] = abschnitt.Zeilen;
            }
            else
            {
                zeilen[zaehler] = -1;
            }
        }
        // Calls with an error get at least 0 instead of -1, but only if the response has any
        // sections at all; indexes outside the batch are ignored.
        if (abschnitte.Count > 0)
            foreach (var stelle in antwort.FehlerAbschnitte)
                if ((uint)stelle < (uint)zeilen.Length) zeilen[stelle] = System.Math.Max(0, zeilen[stelle]);

        Zeilen = zeilen;
    }
}
