using System.Text;

namespace Wellavik.MultiSQLManager.Dienst;

/// <summary>
/// Die Dienstschleife: Zeilen lesen, an den Verwaltungsdienst reichen, Antwort schreiben — mit
/// begrenzter <b>Nebenläufigkeit</b>.
/// <para>
/// Jede Zeile wird in eine eigene Aufgabe gelegt, damit eine einzelne langsame Anfrage
/// die übrigen nicht blockiert. Das Schreiben der Antwort geschieht zeilenweise unter
/// einer <b>Schreibsperre</b> (zwei gleichzeitige Schreiber würden ihre Zeilen
/// verschränken). Zugleich begrenzt eine <b>Platzsperre</b> die Zahl laufender Anfragen
/// (<see cref="MaximaleAnfragen"/>); bei voller Schlange wartet die Dienstschleife
/// (ohne eine Zeile zu lesen) auf einen Platz — Gegendruck durch den Leser.
/// </para>
/// </summary>
internal static class Dienstschleife
{
    /// <summary>
    /// Die Grenze der gleichzeitig laufenden Anfragen je Dienstschleife.
    /// </summary>
    public const int MaximaleAnfragen = 64;

    public static async Task LaufeAsync(
        Verwaltungsdienst dienst, Stream ein, Stream aus, int maximaleZeile, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(dienst);
        var leser = new Zeilenleser(ein, maximaleZeile);
        var schreibsperre = new SemaphoreSlim(1, 1);
        var plaetze = new SemaphoreSlim(MaximaleAnfragen, MaximaleAnfragen);
        var laufend = new List<Task>();

        // Benachrichtigungen des Dienstes werden über dasselbe durch die Schreibsperre
        // geschützte Senden an das Panel gemeldet; die Bindung wird nach Versiegen der
        // Anfragen wieder gelöst.
        async Task SendeZeileAsync(string antwort)
        {
            // Text and newline are encoded together so the whole line goes out in a single write
            // under the lock.
            var daten = Encoding.UTF8.GetBytes(antwort + "\n");
            await schreibsperre.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await aus.WriteAsync(daten, ct).ConfigureAwait(false);
                await aus.FlushAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                schreibsperre.Release();
            }
        }

        async Task BearbeiteZeileAsync(string zeile)
        {
            try
            {
                var antwort = await dienst.BearbeiteAsync(zeile, ct).ConfigureAwait(false);
                await SendeZeileAsync(antwort).ConfigureAwait(false);
            }
            finally
            {
                // Released in finally so a request whose handling or sending throws still frees
                // its slot. Otherwise each failure would shrink the limit for good.
                plaetze.Release();
            }
        }

        try
        {
            dienst.Benachrichtigung
                = (text) => new ValueTask(SendeZeileAsync(text));
            while (await leser.LiesAsync(ct).ConfigureAwait(false) is { } gelesen)
            {
                // An overlong line is answered at once on this loop and never takes a slot.
                if (gelesen.ZuLang)
                {
                    await SendeZeileAsync(Verwaltungsdienst.Fehlerantwort(null,
                        $"Die Anfrage ist zu lang (mehr als {maximaleZeile} Byte) und wurde verworfen."))
                        .ConfigureAwait(false);
                    continue;
                }
                // Taking a slot before the task starts caps in-flight requests at 64. When all
                // slots are taken, the loop reads no further line, so a fast sender is held back.
                await plaetze.WaitAsync(ct).ConfigureAwait(false);
                // Abgeschlossene Aufgaben aus der Liste entfernen (lange Sitzungen häufen
                // sonst tausende fertige Eintragungen an), dann die neue anreihen.
                laufend.RemoveAll(t => t.IsCompleted);
                laufend.Add(Task.Run(() => BearbeiteZeileAsync(gelesen.Text), ct));
            }
            // Waits for every request still running. If one failed, its exception surfaces here.
            await Task.WhenAll(laufend).ConfigureAwait(false);
            dienst.Benachrichtigung = null;
        }
        finally
        {
            plaetze.Dispose();
            schreibsperre.Dispose();
        }
    }
}
