namespace Wellavik.Data.Gemeinsam;

/// <summary>Die Ansicht einer Leitung, die der Pool braucht.</summary>
internal interface IPoolleitung : IDisposable
{
    /// <summary>Der Poolstand, unter dem die Leitung angemeldet wurde.</summary>
    int Poolstand { get; }

    /// <summary>Die Leitung hat nichts an den Server geschickt, was nicht beantwortet wurde.</summary>
    bool Ruhig { get; }

    /// <summary>Der Zeitpunkt der Anmeldung nach <see cref="Environment.TickCount64"/>, in Millisekunden.</summary>
    long Geboren { get; }

    /// <summary>Der Zeitstempel der letzten Ablage aus der Zeitquelle des Pools.</summary>
    long LetzteNutzung { get; set; }

    /// <summary>Die Leitung für die Ablage zurücksetzen – scheitert es, ist die Leitung nicht mehr zu gebrauchen.</summary>
    void Zuruecksetzen();
}
