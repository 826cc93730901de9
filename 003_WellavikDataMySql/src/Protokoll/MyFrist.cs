/*
 * Applies one command's overall deadline, measured on the injected TimeProvider from a start
 * timestamp, to packet reads, sends and per-value loops. When Abbruch holds a run object, I/O
 * waits on its Leitungstoken and expiry or caller cancellation is passed to it. Without one, the
 * code throws OperationCanceledException itself or bounds the wait with a timed token source.
 * Beginne restarts both the clock and the check counter.
 */
namespace Wellavik.Data.MySql.Protokoll;

using System;
using System.Threading;
using System.Threading.Tasks;

// Die Frist eines Aufrufs (`CommandTimeout`, in Sekunden); `0` heisst unbegrenzt.
internal sealed class MyFrist
{
    /// <summary>
    /// Seconds above this bound (2147483) are stored as 0, which means unlimited; negative values
    /// are also clamped to 0.
    /// </summary>
    private const int Obergrenze = int.MaxValue / 1000;

    private readonly TimeProvider _zeit;
    /// <summary>
    /// Timestamp from which Rest measures elapsed time; the constructor sets it and Beginne sets it
    /// again.
    /// </summary>
    private long _beginn;

    private int _zaehler;

    public MyFrist(int sekunden, TimeProvider zeit)
    {
        Sekunden = sekunden > Obergrenze ? 0 : Math.Max(sekunden, 0);
        _zeit = zeit;
        _beginn = zeit.GetTimestamp();
    }

    public int Sekunden { get; }

    // Die Frist laeuft ab eben jetzt.
    public void Beginne()
    {
        _beginn = _zeit.GetTimestamp();
        _zaehler = 0;
    }

    public MyAbbruch? Abbruch { get; set; }

    // Der Treiber prueft, ob die Frist gerissen ist, hoechstens einmal je zweihundertsechsundfuenfzig
    // Werte.
    public const int Pruefabstand = 256;

    // Mit eigenem Abbruch des Laufs wird dieser ausgeloest; ohne ihn endet der Aufruf
    // mit einem Abbruch.
    public void Zaehle()
    {
        // Only every 256th call checks: calls 1 to 255 just raise the counter, and the 256th
        // resets it to 0 and tests the token and the deadline.
        int naechst = _zaehler + 1;
        if (naechst < Pruefabstand)
            _zaehler = naechst;
        else
        {
            _zaehler = 0;

            if (Abbruch is { } eigen)
            {
                // A cancelled run token throws first; an expired deadline is then reported to the
                // run with the time-limit reason.
                eigen.Leitungstoken.ThrowIfCancellationRequested();
                if (Sekunden > 0 && Rest <= TimeSpan.Zero)
                    eigen.Ausloesen(MyAbbruchgrund.Zeitlimit, default);
            }
            else if (Sekunden > 0 && Rest <= TimeSpan.Zero)
            {
                throw new OperationCanceledException("Die Gesamtfrist des Aufrufs ist abgelaufen.");
            }
        }
    }

    // Warten auf ein Paket mit eigener Frist und dem Abbruch des Laufs.
    // CommandTimeout=0: unbegrenzt.
    public async ValueTask LiesAsync(MyLeitung leitung, CancellationToken abbruch)
    {
        MyAbbruch? lauf = Abbruch;

        if (lauf is not null)
        {
            using Beobachtung hoert = Beobachte(lauf, abbruch);
            await leitung.LiesPaketAsync(lauf.Leitungstoken).ConfigureAwait(false);
            return;
        }

        if (Sekunden is 0)
        {
            await leitung.LiesPaketAsync(abbruch).ConfigureAwait(false);
            return;
        }

        TimeSpan rest = Rest;
        // An expired deadline fails before reading; if the caller token is also cancelled, that
        // cancellation is thrown instead.
        if (rest <= TimeSpan.Zero)
        {
            abbruch.ThrowIfCancellationRequested();
            throw new OperationCanceledException("Die Gesamtfrist des Aufrufs ist abgelaufen.");
        }

        // A timer source for the remaining time that the caller token can cancel early; the
        // registration is declared after it and so is disposed first.
        using var zweig = new CancellationTokenSource(rest, _zeit);
        using CancellationTokenRegistration verbunden = abbruch.CanBeCanceled
            ? abbruch.UnsafeRegister(static q => ((CancellationTokenSource)q!).Cancel(), zweig)
            : default;

        await leitung.LiesPaketAsync(zweig.Token).ConfigureAwait(false);
    }

    // Das Senden unter der Frist, mit dem Abbruch des Laufs.
    public async ValueTask SendeAsync(MyLeitung leitung, ReadOnlyMemory<byte> inhalt, bool antwort, CancellationToken abbruch)
    {
        MyAbbruch? lauf = Abbruch;
        if (lauf is not null)
        {
            lauf.VorSenden(abbruch);
            using (Beobachtung hoert = Beobachte(lauf, abbruch))
                await leitung.SendeAsync(inhalt, lauf.Leitungstoken).ConfigureAwait(false);

            // Gesendet is reached only after the send finished without throwing, and only when a
            // reply is expected.
            if (antwort) lauf.Gesendet();
            return;
        }

        // Without a run object, the seconds, the clock and the caller token go to Wartefrist,
        // whose token bounds the send.
        var zweig = new Wellavik.Data.Gemeinsam.Wartefrist(Sekunden, _zeit, abbruch);
        try
        {
            await leitung.SendeAsync(inhalt, zweig.Token).ConfigureAwait(false);
        }
        finally
        {
            zweig.Dispose();
        }
    }

    private Beobachtung Beobachte(MyAbbruch lauf, CancellationToken abbruch)
    {
        // When unlimited there is no timer source, and the run observes only the caller token.
        if (Sekunden is 0)
            return new Beobachtung(null, default, lauf.Beobachte(abbruch, abbruch));

        TimeSpan rest = Rest;
        if (rest <= TimeSpan.Zero)
        {
            // Once time is up the run is triggered at once, with the token reason if the caller
            // already cancelled; the default Beobachtung then holds nothing to release.
            lauf.Ausloesen(abbruch.IsCancellationRequested ? MyAbbruchgrund.Token : MyAbbruchgrund.Zeitlimit, abbruch);
            return default;
        }

        var zweig = new CancellationTokenSource(rest, _zeit);
        CancellationTokenRegistration verbunden = abbruch.CanBeCanceled
            ? abbruch.UnsafeRegister(static q => ((CancellationTokenSource)q!).Cancel(), zweig)
            : default;
        return new Beobachtung(zweig, verbunden, lauf.Beobachte(zweig.Token, abbruch));
    }

    /// <summary>
    /// Remaining time, negative once passed; for example, 30 seconds with 12.5 elapsed gives 17.5.
    /// </summary>
    private TimeSpan Rest => TimeSpan.FromSeconds(Sekunden) - _zeit.GetElapsedTime(_beginn);

    private readonly struct Beobachtung : IDisposable
    {
        private readonly CancellationTokenSource? _quelle;
        private readonly CancellationTokenRegistration _verbunden;
        private readonly CancellationTokenRegistration _ausloesung;

        public Beobachtung(CancellationTokenSource? quelle, CancellationTokenRegistration verbunden, CancellationTokenRegistration ausloesung)
        {
            _quelle = quelle;
            _verbunden = verbunden;
            _ausloesung = ausloesung;
        }

        public void Dispose()
        {
            // Both registrations are released before the source is disposed, so the caller
            // callback is unregistered before its target goes away.
            _verbunden.Dispose();
            _ausloesung.Dispose();
            _quelle?.Dispose();
        }
    }
}
