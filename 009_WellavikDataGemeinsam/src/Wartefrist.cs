namespace Wellavik.Data.Gemeinsam;

/// <summary>Ein Abbruch mit Frist: der Abbruch des Aufrufers, verbunden mit einer Wartefrist in Sekunden.</summary>
internal struct Wartefrist : IDisposable
{
    /// <summary>Die grösste Frist in Sekunden, die als Millisekunden noch in einen Int32 passt.</summary>
    private const int Obergrenze = 2_147_483;

    /// <summary>Der eigene Abbruch, der nach Ablauf hochgeht.</summary>
    private readonly CancellationTokenSource? _quelle = null;

    /// <summary>Die Anmeldung am Abbruch des Aufrufers.</summary>
    private readonly CancellationTokenRegistration _anmeldung;

    /// <summary>Die Frist anlegen; der Abbruch des Aufrufers bricht auch die Frist ab.</summary>
    /// <param name="sekunden">Die Wartefrist in Sekunden, 0 gibt keine.</param>
    /// <param name="zeit">Die Zeitquelle der Frist.</param>
    /// <param name="abbruch">Der Abbruch des Aufrufers.</param>
    public Wartefrist(int sekunden, TimeProvider zeit, CancellationToken abbruch) : this()
    {
        // This is set first, so Token falls back to the caller's token when there is no deadline.
        _abbruch = abbruch;
        if (sekunden <= 0)
            return;
        // The deadline is clamped to 2,147,483 seconds, which is 2,147,483,000 ms, just under
        // Int32.MaxValue.
        _quelle = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Min(sekunden, Obergrenze)), zeit);
        if (abbruch.CanBeCanceled)
            _anmeldung = abbruch.UnsafeRegister(static quelle => ((CancellationTokenSource)quelle!).Cancel(), _quelle);
    }

    /// <summary>Der Abbruch, der zu prüfen ist.</summary>
    public CancellationToken Token => _quelle?.Token ?? _abbruch;

    /// <summary>Der Abbruch des Aufrufers.</summary>
    private readonly CancellationToken _abbruch;

    /// <summary>Die Anmeldung und die Quelle weg.</summary>
    public void Dispose()
    {
        // The registration is disposed before the source, so a late cancel from the caller does
        // not reach a disposed source.
        _anmeldung.Dispose();
        _quelle?.Dispose();
    }
}
