using System.Text;

namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>
/// Prüft anhand der Versionszeichenfolge, ob der angeschlossene Server eine WellavikSQL-Fassung ist.
/// </summary>
internal static class PgKennung
{
    /// <summary>Die Frage nach der Versionszeichenfolge.</summary>
    public const string Frage = "SELECT pg_catalog.version()";

    /// <summary>
    /// Die Endung der Versionszeichenfolge der WellavikSQL-Fassungen.
    /// </summary>
    public const string Endung = "(WellavikSQL)";

    /// <summary>
    /// Fragt die Version ab und merkt in der Sitzung, ob der Server eine WellavikSQL-Fassung ist.
    /// </summary>
    public static async Task ErkenneAsync(PgLeitung leitung, PgSitzung sitzung, int sekunden, TimeProvider? zeit, Action<PgNotice> melde, bool mitDetail, CancellationToken abbruch)
    {
        PgAntwort antwort = new PgAntwort(leitung, sitzung, melde, mitDetail, sekunden, zeit);
        await PgAusfuehrung.SendeAnfrageAsync(antwort, Frage, abbruch).ConfigureAwait(false);
        string? fassung = null;
        // Only the first row is read, but the loop keeps reading until ReadyForQuery so that the
        // connection stays in sync.
        bool gesehen = false;
        while (true)
        {
            PgEreignis ereignis = await antwort.NaechstesAsync(abbruch).ConfigureAwait(false);
            if (ereignis == PgEreignis.Bereit)
            {
                break;
            }

            if (ereignis == PgEreignis.Zeile && !gesehen)
            {
                gesehen = true;
                if (antwort.Spalten.Length > 0 && !antwort.IstNull(0))
                {
                    fassung = Encoding.UTF8.GetString(antwort.Wert(0));
                }
            }
        }

        // A server error, a NULL value or no row at all all lead to false.
        sitzung.IstWellavikSql = antwort.Fehler is null && fassung is not null && fassung.EndsWith(Endung, StringComparison.Ordinal);
    }
}
