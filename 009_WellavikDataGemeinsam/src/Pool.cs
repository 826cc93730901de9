namespace Wellavik.Data.Gemeinsam;

using System.Collections.Concurrent;

/// <summary>
/// Rückgrat der Verbindungspools: ein Semaphor für die Plätze der Ausleihe, ein Stapel für die zurückgegebenen Leitungen, ein Prüfstand beim Ausleihen und das Schliessen beim Zurückgeben, wenn die Leitung nicht ruhig ist.
/// </summary>
/// <typeparam name="TLeitung">Die Leitungsart.</typeparam>
internal abstract class Pool<TLeitung> where TLeitung : class, IPoolleitung
{
    /// <summary>Der Abstand, in dem der Takt die Pools räumt.</summary>
    private static readonly TimeSpan Takt = TimeSpan.FromSeconds(30);

    /// <summary>Vorgabe der Leerlaufzeit, nach der eine ruhende Leitung über dem Minimum entsorgt wird.</summary>
    internal static readonly TimeSpan Leerlaufzeit = TimeSpan.FromMinutes(5);

    /// <summary>Ein Pool mit Leitungen, aber ohne Ausleihe wird abgebaut, sobald dieses Vielfache der Leerlaufzeit verstrichen ist.</summary>
    internal const int AbbauVielfaches = 3;

    /// <summary>Die Pools des Prozesses nach Schlüssel.</summary>
    private static readonly ConcurrentDictionary<string, Pool<TLeitung>> Alle = new(StringComparer.Ordinal);

    /// <summary>Der laufende Takt – entsteht beim ersten Pool.</summary>
    private static Timer? _takt;

    /// <summary>Der Zeitstempel der letzten Ausleihe oder Rückgabe.</summary>
    private long _letzteAusleihe;

    /// <summary>Die Zeitquelle des Pools.</summary>
    private readonly TimeProvider _zeit;

    /// <summary>Gesetzt, während der Abbau den Pool entfernt; scheitert der Abbau, wird sie zurückgesetzt.</summary>
    private int _entfernt;

    /// <summary>Die Poolbasis, nach der <see cref="LeereGruppe"/> die Pools wählt.</summary>
    private readonly string _basis;

    /// <summary>Die gültigen Regeln.</summary>
    private readonly Poolregeln _regeln;

    /// <summary>Die gültige Leerlaufzeit.</summary>
    private readonly TimeSpan _leerlauf;

    /// <summary>Die freien Plätze bis zum Höchstwert der Regeln.</summary>
    private readonly SemaphoreSlim _plaetze;

    /// <summary>Der Poolstand: jedes Leeren zählt ihn hoch, Leitungen eines älteren Standes werden entsorgt.</summary>
    private int _stand;

    /// <summary>Die offenen Leitungen des Pools, ausgeliehen oder auf der Ablage.</summary>
    private int _leitungen;

    /// <summary>Der Merker des Auffüllens: Stand plus eins, solange ein Auffüllen läuft, sonst 0.</summary>
    private int _fuellt;

    /// <summary>Die Ablage der freien Leitungen.</summary>
    private readonly ConcurrentStack<TLeitung> _frei = new();

    /// <summary>
    /// The constructor takes no pool slot and opens no connection. Connections are only opened by
    /// NimmAsync or the background refill.
    /// </summary>
    protected Pool(string basis, Poolregeln regeln, TimeProvider zeit)
    {
        _zeit = zeit;
        _basis = basis;
        _regeln = regeln;
        // Zero or a negative LeerlaufMs falls back to the five-minute default, so the idle limit
        // is always positive.
        _leerlauf = regeln.LeerlaufMs > 0 ? TimeSpan.FromMilliseconds(regeln.LeerlaufMs) : Leerlaufzeit;
        // All Max slots start free. Abbaureif relies on CurrentCount == Max to mean nothing is
        // borrowed.
        _plaetze = new SemaphoreSlim(regeln.Max, regeln.Max);
        // Starts the age of the pool at construction, so a new pool without connections is not
        // judged by a zero timestamp.
        _letzteAusleihe = zeit.GetTimestamp();
    }

    /// <summary>Der Fehler, wenn innerhalb der Frist kein Platz frei wird.</summary>
    protected abstract Exception ErschoepftFehler();

    /// <summary>Leitungen auf der Ablage.</summary>
    internal int Frei => _frei.Count;

    /// <summary>Der Pool unter dem Schlüssel; fehlt er, baut ihn die Fabrik.</summary>
    /// <param name="schluessel">Der Schlüssel.</param>
    /// <param name="argument">Das Argument der Fabrik.</param>
    /// <param name="erzeuge">Die Fabrik, die den Pool nur dann baut, wenn der Schlüssel neu ist.</param>
    protected static TPool Hole<TPool, TArgument>(string schluessel, TArgument argument, Func<string, TArgument, TPool> erzeuge)
        where TPool : Pool<TLeitung>
    {
        // The timer is started before the pool exists, so every pool that is ever stored is
        // cleaned by it.
        StarteTakt();
        // GetOrAdd may run the factory more than once under contention; only one result is stored.
        // A factory must therefore not hold resources that matter if its pool is thrown away.
        return (TPool)Alle.GetOrAdd(schluessel, static (k, z) => z.erzeuge(k, z.argument), (erzeuge, argument));
    }

    /// <summary>Der Pool unter einem Schlüssel, ohne ihn anzulegen.</summary>
    protected static Pool<TLeitung>? FindeSchluessel(string schluessel) =>
        Alle.GetValueOrDefault(schluessel);

    /// <summary>Jeden Pool leeren, dessen Poolbasis genau basis ist.</summary>
    /// <param name="basis">Die Poolbasis.</param>
    public static void LeereGruppe(string basis)
    {
        foreach (var k in Alle.Values)
            if (string.Equals(k._basis, basis, StringComparison.Ordinal))
                k.Leere();
    }

    /// <summary>Alle Pools leeren.</summary>
    public static void LeereAlle()
    {
        foreach (var k in Alle.Values)
            k.Leere();
    }

    /// <summary>Leitung ausleihen: eine ruhige Leitung des aktuellen Standes von der Ablage, sonst eine neue am Server; sind alle Plätze belegt, wird bis zur Frist gewartet, ehe die Ausleihe scheitert. Ist der Pool abgebaut, kommt null.</summary>
    /// <param name="anmeldung">Die Anmeldung, die eine frische Leitung am Server aufmacht.</param>
    /// <param name="frist">Die Frist für das Warten auf einen Platz und für die Anmeldung.</param>
    /// <param name="aufrufer">Der Abbruch des Aufrufers; bricht er ab, geht der Abbruch statt des Erschöpfungsfehlers hinaus.</param>
    public async Task<TLeitung> NimmAsync<TAnmeldung>(TAnmeldung anmeldung, CancellationToken frist, CancellationToken aufrufer)
        where TAnmeldung : IPoolanmeldung<TLeitung>
    {
        try
        {
            await _plaetze.WaitAsync(frist).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!aufrufer.IsCancellationRequested)
        {
            throw ErschoepftFehler();
        }
        // This reads _entfernt without changing it. A pool that cleanup has marked for removal
        // gives the slot back at once instead of handing out a connection.
        if (Interlocked.CompareExchange(ref _entfernt, 0, 0) != 0)
        {
            // Der Pool wird abgebaut: den Platz zurück, der Aufrufer holt sich einen neuen Pool.
            _plaetze.Release();
            // Callers must handle null here and fetch the pool again through Hole. The removed
            // pool is no longer in the map.
            return null!;
        }
        // This is stamped only after the slot is held, so cleanup's second Abbaureif check sees
        // either the held slot or the fresh timestamp.
        Volatile.Write(ref _letzteAusleihe, _zeit.GetTimestamp());
        try
        {
            while (_frei.TryPop(out var alt))
            {
                // A connection from an older generation, or one with an unanswered request, is
                // disposed rather than handed out. The loop goes on until one fits or the stack is
                // empty.
                if (alt.Poolstand == Volatile.Read(in _stand) && alt.Ruhig)
                    return alt;
                Entsorge(alt);
            }
            // The same deadline covers the slot wait and the login, so the total wait is bounded
            // by one frist.
            var neu = await MeldeAnAsync(anmeldung, false, frist).ConfigureAwait(false);
            // The refill starts only after a successful new login, not when a connection comes
            // from the stack.
            StarteAuffuellen(anmeldung);
            return neu;
        }
        catch
        {
            // Any failure after the slot was taken, including login failure or cancellation,
            // returns the slot. Otherwise it would leak and the pool would shrink for good.
            _plaetze.Release();
            throw;
        }
    }

    /// <summary>Leitung zurückgeben: heil, ruhig, vom aktuellen Stand und nicht zu alt wird sie zurückgesetzt und abgelegt, sonst entsorgt; der Platz wird in jedem Fall frei.</summary>
    /// <param name="leitung">Die Leitung.</param>
    /// <param name="heil">Ob der Aufrufer die Leitung für heil hält.</param>
    public void Gib(TLeitung leitung, bool heil)
    {
        Volatile.Write(ref _letzteAusleihe, _zeit.GetTimestamp());
        try
        {
            // Only connections from the current generation go back. A connection borrowed before
            // Leere is disposed on return.
            if (heil && leitung.Ruhig && leitung.Poolstand == Volatile.Read(in _stand))
            {
                // Die Lebensdauer zählt in Millisekunden seit der Geburt der Leitung.
                if (_regeln.LebensdauerMs == 0 || Environment.TickCount64 - leitung.Geboren <= _regeln.LebensdauerMs)
                {
                    if (SetzeZurueck(leitung))
                    {
                        LegeAb(leitung);
                        return;
                    }
                }
            }
            Entsorge(leitung);
        }
        finally
        {
            // The slot is released even if Dispose throws. Each successful NimmAsync must be
            // matched by exactly one Gib.
            _plaetze.Release();
        }
    }

    /// <summary>Die Leitung für die Ablage zurücksetzen – scheitert es, ist sie nicht mehr zu gebrauchen.</summary>
    private static bool SetzeZurueck(TLeitung leitung)
    {
        try
        {
            // Any exception from the reset means disposal. It never propagates to the caller of
            // Gib.
            leitung.Zuruecksetzen();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Den Pool leeren: der Poolstand zählt hoch, alle Leitungen der Ablage werden entsorgt.</summary>
    public void Leere()
    {
        // The generation is raised before the stack is emptied, so connections returned during
        // this method are caught by the check in Gib or LegeAb.
        Interlocked.Increment(ref _stand);
        while (_frei.TryPop(out var leitung))
            Entsorge(leitung);
    }

    // ── die Pflege: der Takt räumt die Ablage jedes Pools und entfernt Pools, die abbaureif sind ───

    /// <summary>Den Takt einmal je Leitungsart anlegen; verliert ein Aufrufer das Rennen, entsorgt er seinen Takt.</summary>
    private static void StarteTakt()
    {
        // This is a fast path without a barrier. A race only creates a second timer, which the
        // CompareExchange below disposes.
        if (_takt != null)
            return;
        // The callback is static and the timer is never disposed once installed. It runs every 30
        // seconds for the life of the process.
        var takt = new Timer(static _ => Raeume(), null, Takt, Takt);
        if (Interlocked.CompareExchange(ref _takt, takt, null) != null)
            takt.Dispose();
    }

    /// <summary>Jeden Pool der Leitungsart räumen.</summary>
    internal static void Raeume()
    {
        foreach (var eintrag in Alle)
            eintrag.Value.RaeumeAuf(eintrag.Key);
    }

    /// <summary>Die Ablage einmal durchgehen: zu lange ruhende Leitungen über dem Minimum und zu alte Leitungen werden entsorgt, der Rest kommt in der alten Reihenfolge zurück; ist der Pool abbaureif, wird er aus der Karte entfernt.</summary>
    private void RaeumeAuf(string schluessel)
    {
        var behalten = new List<TLeitung>();
        while (_frei.TryPop(out var alt))
        {
            // The idle rule only applies while the count of open connections is above Min. Because
            // _leitungen drops with each disposal, the pool stops shrinking once it reaches Min.
            var ruht = _zeit.GetElapsedTime(alt.LetzteNutzung) > _leerlauf && Volatile.Read(in _leitungen) > _regeln.Min;
            var alter = _regeln.LebensdauerMs != 0 && Environment.TickCount64 - alt.Geboren > _regeln.LebensdauerMs;
            if (ruht || alter)
            {
                Entsorge(alt);
                continue;
            }
            behalten.Add(alt);
        }
        // Pushing in reverse restores the original stack order, so the most recently used
        // connection is taken first again.
        for (var i = behalten.Count - 1; i >= 0; i--)
            _frei.Push(behalten[i]);
        if (!Abbaureif())
            return;
        // Der Abbau merkt zuerst vor, dann prüft er erneut; eine Ausleihe dazwischen sieht den Vormerk.
        Interlocked.Exchange(ref _entfernt, 1);
        // The second check closes the race with NimmAsync: a borrow that slipped past the flag now
        // holds a slot, and removal is abandoned.
        if (Abbaureif())
        {
            // The key-and-value removal only takes out this instance. A newer pool stored under
            // the same key stays.
            Alle.TryRemove(new KeyValuePair<string, Pool<TLeitung>>(schluessel, this));
            // Was inzwischen noch abgelegt wurde, wird ebenfalls entsorgt.
            while (_frei.TryPop(out var rest))
                Entsorge(rest);
        }
        else
        {
            // Die zweite Prüfung scheiterte: der Pool bleibt, der Vormerk wird gelöscht.
            Interlocked.Exchange(ref _entfernt, 0);
        }
    }

    /// <summary>Der Pool ist abbaureif, wenn kein Platz ausgeliehen ist, kein Auffüllen läuft und er entweder keine Leitungen hat oder seit dem Vielfachen der Leerlaufzeit nichts ausgeliehen wurde.</summary>
    private bool Abbaureif() =>
        _plaetze.CurrentCount == _regeln.Max && Volatile.Read(in _fuellt) == 0 &&
        (Volatile.Read(in _leitungen) == 0 || _zeit.GetElapsedTime(Volatile.Read(in _letzteAusleihe)) > _leerlauf * AbbauVielfaches);

    /// <summary>Leitung ablegen und ihre Nutzung neu stempeln; stammt sie aus einem älteren Stand, werden alle Leitungen der Ablage mit einem anderen Stand entsorgt.</summary>
    private void LegeAb(TLeitung leitung)
    {
        leitung.LetzteNutzung = _zeit.GetTimestamp();
        _frei.Push(leitung);
        // The generation is read after the push. If Leere ran in between, the stale connection on
        // the stack is still swept out below.
        var stand = Volatile.Read(in _stand);
        if (leitung.Poolstand == stand)
            return;
        var gleicherStand = new List<TLeitung>();
        while (_frei.TryPop(out var alt))
        {
            if (alt.Poolstand == stand)
                gleicherStand.Add(alt);
            else
                Entsorge(alt);
        }
        // Iterating the list in order reverses the kept connections on the stack. The order of
        // good connections is not kept here.
        foreach (var gut in gleicherStand) _frei.Push(gut);
    }

    /// <summary>Leitung unter dem aktuellen Poolstand anmelden und zählen.</summary>
    /// <param name="hintergrund">Gesetzt, wenn der Pool diese Leitung für sein Auffüllen ohne Aufrufer anmeldet.</param>
    /// <param name="frist">Die Anmeldefrist.</param>
    private async Task<TLeitung> MeldeAnAsync<TAnmeldung>(TAnmeldung anmeldung, bool hintergrund, CancellationToken frist)
        where TAnmeldung : IPoolanmeldung<TLeitung>
    {
        // Der Stand wird vor der Anmeldung gelesen: leert sich der Pool währenddessen, gehört die neue Leitung zum alten Stand.
        var leitung = await anmeldung.MeldeAnAsync(Volatile.Read(in _stand), hintergrund, frist).ConfigureAwait(false);
        // A connection is counted only after a successful login. A failed login leaves _leitungen
        // unchanged.
        Interlocked.Increment(ref _leitungen);
        return leitung;
    }

    /// <summary>Leitung schliessen und aus der Zählung nehmen.</summary>
    private void Entsorge(TLeitung leitung)
    {
        // The count drops even if Dispose throws? No: if Dispose throws, the decrement is skipped.
        // Dispose is expected not to throw.
        leitung.Dispose();
        Interlocked.Decrement(ref _leitungen);
    }

    /// <summary>Nach einer neuen Anmeldung: liegt der Pool unter dem Minimum und läuft für diesen Stand noch kein Auffüllen, füllt ein Hintergrundauftrag bis zum Minimum auf.</summary>
    /// <param name="anmeldung">Die Anmeldung, die der Pool für das Auffüllen braucht.</param>
    private void StarteAuffuellen<TAnmeldung>(TAnmeldung anmeldung)
        where TAnmeldung : IPoolanmeldung<TLeitung>
    {
        var stand = Volatile.Read(in _stand);
        // The flag holds stand + 1, so that 0 can mean no refill. Example: at generation 2 the
        // flag is set to 3, and a second caller that also sees 3 does not start another task.
        if (_regeln.HintergrundAnmeldung && Volatile.Read(in _leitungen) < _regeln.Min &&
            Interlocked.Exchange(ref _fuellt, stand + 1) != stand + 1)
            _ = Task.Run(() => FuelleAufAsync(stand, anmeldung));
    }

    /// <summary>Den Pool bis zum Minimum auffüllen, solange der Stand gleich bleibt und Plätze frei sind; am Ende wird der Merker freigegeben, sofern er noch zu diesem Stand gehört.</summary>
    private async Task FuelleAufAsync<TAnmeldung>(int stand, TAnmeldung anmeldung)
        where TAnmeldung : IPoolanmeldung<TLeitung>
    {
        // The source is disposed when the method ends. With AnmeldefristSekunden at 0 there is no
        // deadline and a login can hang the refill.
        using var frist = new CancellationTokenSource();
        if (_regeln.AnmeldefristSekunden > 0)
            frist.CancelAfter(TimeSpan.FromSeconds(_regeln.AnmeldefristSekunden));
        try
        {
            // Wait(0) takes a slot without blocking. The refill never competes with waiting
            // borrowers, and it stops as soon as Leere raises the generation.
            while (Volatile.Read(in _stand) == stand && Volatile.Read(in _leitungen) < _regeln.Min && _plaetze.Wait(0))
            {
                try
                {
                    var neu = await MeldeAnAsync(anmeldung, true, frist.Token).ConfigureAwait(false);
                    LegeAb(neu);
                }
                finally
                {
                    _plaetze.Release();
                }
            }
        }
        catch (Exception)
        {
            // Fehler beim Auffüllen im Hintergrund werden verworfen; die nächste Ausleihe meldet selbst an.
        }
        finally
        {
            // The flag is cleared only if it still belongs to this generation. A refill already
            // started for a newer generation keeps its flag.
            Interlocked.CompareExchange(ref _fuellt, 0, stand + 1);
        }
    }
}
