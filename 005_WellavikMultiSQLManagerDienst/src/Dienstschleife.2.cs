namespace Wellavik.MultiSQLManager.Dienst;

/// <summary>
/// Die Dienstschleife: liest Zeilen vom Eingabestrom, gibt die bedienenden
/// Anfragen nebenläufig weiter und schreibt Antworten fortlaufend in den
/// Ausgabestrom (1.4.2 in Verbindung mit Kapitel 24).
/// </summary>
/// <remarks>
/// Die Anzahl gleichzeitig bedienter Anfragen ist durch <see cref="MaximaleAnfragen"/>
/// begrenzt; unabhängige Anfragen werden parallel bedient.
/// </remarks>
internal static class Dienstschleife
{
    /// <summary>
    /// Höchstens so viele Anfragen bedient der Dienst gleichzeitig (aus
    /// Ressourcengründen, Kapitel 27).
    /// </summary>
    public const int MaximaleAnfragen = 64;

    /// <summary>
    /// Bedient die Anfragen, bis der Eingabestrom endet oder der Abbruch
    /// angefordert wird.
    /// </summary>
    /// <param name="dienst">Der Verwaltungsdienst.</param>
    /// <param name="ein">Der Eingabestrom (Anfragen, jeweils eine Zeile).</param>
    /// <param name="aus">Der Ausgabestrom (Antworten).</param>
    /// <param name="maximaleZeile">Die größte zulässige Zeilenlänge in Byte.</param>
    /// <param name="ct">Das Abbruchersuchen.</param>
    public static async Task LaufeAsync(
        Verwaltungsdienst dienst, Stream ein, Stream aus, int maximaleZeile, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(dienst);
        var leser = new Zeilenleser(ein, maximaleZeile);

        // Eine Antwort ist eine ungeteilte Zeile; Schreibzugriffe werden
        // deshalb durch ein Verriegelungsobjekt geordnet.
        var schreibsperre = new SemaphoreSlim(1, 1);

        async Task SchreibeAsync(string antwort)
        {
            // The bytes are encoded before the lock is taken, so only the write and flush run
            // under it and concurrent answers are never interleaved within one line.
            var daten = System.Text.Encoding.UTF8.GetBytes(antwort + "\n");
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

        var plaetze = new SemaphoreSlim(MaximaleAnfragen, MaximaleAnfragen);
        var laufend = new List<Task>();

        try
        {
            // Ereignismeldungen des Verwaltungsdienstes werden unaufgefordert
            // in den Ausgabestrom geschrieben, geordnet mit den anderen
            // Antworten (Kapitel 23.5.2, 2.2).
            dienst.Benachrichtigung = text => new ValueTask(SchreibeAsync(text));

            while (true)
            {
                GeleseneZeile? gelesen = await leser.LiesAsync(ct).ConfigureAwait(false);
                // A null result means the input stream has ended.
                if (gelesen is not { } zeile)
                    break; // Ende des Eingabestroms.
                if (zeile.ZuLang)
                {
                    // An overlong line is answered directly in the loop without taking a slot; the
                    // reply carries no request identifier because the line is not parsed.
                    await SchreibeAsync(Verwaltungsdienst.Fehlerantwort(
                        null, $"Die Anfrage ist zu lang (mehr als {maximaleZeile} Byte) und wurde verworfen.")).ConfigureAwait(false);
                    continue;
                }

                // Nebenläufige Bedienung, begrenzt auf MaximaleAnfragen.
                await plaetze.WaitAsync(ct).ConfigureAwait(false);
                // Tasks that have finished are pruned here so the list holds at most about
                // MaximaleAnfragen entries plus the ones not yet observed, instead of growing with
                // every request served.
                laufend.RemoveAll(t => t.IsCompleted);
                laufend.Add(Task.Run(async () =>
                {
                    try
                    {
                        var antwort = await dienst.BearbeiteAsync(zeile.Text, ct).ConfigureAwait(false);
                        await SchreibeAsync(antwort).ConfigureAwait(false);
                    }
                    finally
                    {
                        // The slot is released even when BearbeiteAsync or the write throws;
                        // otherwise each failure would permanently shrink the parallelism, and
                        // after 64 failures the loop would wait forever.
                        plaetze.Release();
                    }
                }, ct));
            }

            // Noch laufende Anfragen abwarten (Kapitel 2.4 RN5).
            await Task.WhenAll(laufend).ConfigureAwait(false);
            // The notice callback is cleared before the semaphores are disposed, so later events
            // cannot reach a disposed write lock; on an exception this step is skipped.
            dienst.Benachrichtigung = null;
        }
        finally
        {
            plaetze.Dispose();
            schreibsperre.Dispose();
        }
    }
}
