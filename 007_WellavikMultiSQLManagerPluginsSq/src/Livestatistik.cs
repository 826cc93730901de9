using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Der Blick auf eine laufende Abfrage — der Live-Plan, den SQL Server für eine Sitzung in
/// <c>sys.dm_exec_query_statistics_xml</c> ausweist.
/// </summary>
internal static class Livestatistik
{
    /// <summary>Die Abfrage des Live-Plans einer Sitzung.</summary>
    internal static string Abfrage(int sitzung) =>
        string.Create(CultureInfo.InvariantCulture,
            $"SELECT CAST(query_plan AS nvarchar(max)) FROM sys.dm_exec_query_statistics_xml({sitzung})");

    /// <summary>
    /// Die Ablehnung — ein WellavikSQL unter 1.21.11.0, ein Server unter SQL Server 2016 —
    /// oder <see langword="null"/>, wenn die Anfrage gehen soll.
    /// </summary>
    internal static string? Grund(Sitzungskontext kontext)
    {
        ArgumentNullException.ThrowIfNull(kontext);

        var f = kontext.Faehigkeiten.Server;

        // The WellavikSQL version is checked first; its message takes precedence.
        if (!SqlServerKennung.WellavikSqlAb(f, SqlServerKennung.ErsterMitLivestatistik))
        {
            return
                "Die Live-Abfragestatistik gibt es bei WellavikSQL ab 1.21.11.0; der tatsächliche Plan geht.";
        }

        // Hauptfassung 13 ist SQL Server 2016.
        if (!f.IstWellavikSql
            && f.Hauptfassung is > 0 and < 13)
        {
            return
                "Die Live-Abfragestatistik gibt es ab SQL Server 2016; der tatsächliche Plan geht.";
        }

        return null;
    }

    /// <summary>Die Nummer der eigenen Sitzung (<c>@@SPID</c>); <see langword="null"/>, wenn der Server keine nennt.</summary>
    internal static async ValueTask<int?> SitzungsnummerAsync(DbConnection verbindung, CancellationToken ct)
    {
        await using var befehl = verbindung.CreateCommand();
        befehl.CommandText = "SELECT @@SPID";
        var wert = await befehl.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return wert is null or DBNull ? null : Convert.ToInt32(wert, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Die Pläne der laufenden Abfrage einer Sitzung; lehnt der Server die Anfrage ab, steht
    /// seine Meldung als Plan in der Liste. <paramref name="sitzung"/> liegt zwischen 1 und 32767.
    /// </summary>
    internal static async ValueTask<IReadOnlyList<Ausfuehrungsplan>> LiesAsync(
        DbConnection verbindung, int sitzung, CancellationToken ct)
    {
        // The range is checked before the number is written into the query text.
        if (sitzung is < 1 or > 32767)
        {
            throw new ArgumentOutOfRangeException(nameof(sitzung), sitzung, "Eine Sitzungsnummer liegt zwischen 1 und 32767.");
        }

        await using DbCommand befehl = verbindung.CreateCommand();
        befehl.CommandText = Abfrage(sitzung);

        var plaene = new List<Ausfuehrungsplan>();
        try
        {
            DbDataReader leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
            await using (leser)
            {
                while (await leser.ReadAsync(ct).ConfigureAwait(false))
                {
                    // Empty plans and plans over 8,000,000 characters are skipped without a
                    // message.
                    if (!leser.IsDBNull(0) && leser.GetString(0) is { Length: > 0 } xml && xml.Length <= 8_000_000)
                    {
                        plaene.AddRange(Showplan.Lies(xml));
                    }
                }
            }
        }
        catch (DbException e)
        {
            // If the failure came from cancellation, it is reported as cancellation, not as a plan
            // entry.
            ct.ThrowIfCancellationRequested();
            // The server's message travels as a placeholder plan, so callers get a list instead of
            // an exception.
            plaene.Add(new Ausfuehrungsplan(string.Empty, null, null, "xml", string.Empty, e.Message));
        }
        return plaene;
    }
}
