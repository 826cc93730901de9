using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Die Erkennung des Servers und die Ableitung seiner Fähigkeiten.
/// </summary>
internal static partial class Erkennung
{
    /// <summary>
    /// Die Fähigkeiten, die jeder Server mitbringt.
    /// </summary>
    private const Faehigkeit Immer = (Faehigkeit)34406399L;

    /// <summary>
    /// Erkennt Server, Profil und Fähigkeiten über eine offene Verbindung.
    /// </summary>
    /// <param name="verbindung">Die offene Verbindung.</param>
    /// <param name="ct">Das Abbruchsignal.</param>
    /// <returns>Die Fähigkeiten.</returns>
    public static async ValueTask<Faehigkeiten> ErkenneAsync(DbConnection verbindung, CancellationToken ct)
    {
        // The steps run one after another on the same connection, so only one command is open on
        // it at a time.
        var server = await ErkenneServerAsync(verbindung, ct).ConfigureAwait(false);
        var eingaben = await FrageEingabenAsync(verbindung, ct).ConfigureAwait(false);
        var zusatz = await ErkenneZusatzAsync(verbindung, ct).ConfigureAwait(false);
        return Ableiten(server, eingaben, zusatz, hinweis: null);
    }

    /// <summary>
    /// Liest die Kopfzeile der <see cref="Abfrage"/>: ein Feld mit elf Werten, NULL als <see langword="null"/>.
    /// </summary>
    private static async ValueTask<object?[]> LiesKopfAsync(DbConnection verbindung, CancellationToken ct)
    {
        await using DbCommand befehl = verbindung.CreateCommand();
        befehl.CommandText = Abfrage;
        await using DbDataReader leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var werte = new object?[11];
        if (await leser.ReadAsync(ct).ConfigureAwait(false))
            for (var i = 0; i < werte.Length && i < leser.FieldCount; i++)
                werte[i] = leser.IsDBNull(i) ? null : leser.GetValue(i);
        return werte;
    }

    /// <summary>
    /// Die Kennung des Servers: Fassung, Ausgabe, Engine-Ausgabe, ob WellavikSQL (PRELOGIN des Treibers oder
    /// SERVERPROPERTY), bei WellavikSQL ob SHOWPLAN geht, und der Stand von „Agent XPs“.
    /// </summary>
    internal static async ValueTask<Serverkennung> ErkenneServerAsync(DbConnection verbindung, CancellationToken ct)
    {
        var kopf = await LiesKopfAsync(verbindung, ct).ConfigureAwait(false);
        var fassung = Skripte.Text(kopf[0]) ?? "";
        var wellavikFassung = Skripte.Text(kopf[4]);
        var engine = kopf[3] is null ? (int?)null : Convert.ToInt32(kopf[3], CultureInfo.InvariantCulture);
        var (istWellavik, _) = BestimmeWellavikSql((verbindung as Wellavik.Data.Tds.TdsConnection)?.IsWellavikSql, wellavikFassung is not null);
        var server = SqlServerKennung.Neu(Produktname(istWellavik, engine) ?? "Microsoft SQL Server", fassung,
            Hauptfassung(Skripte.Text(kopf[1]) ?? "", fassung, istWellavik), Skripte.Text(kopf[2]) ?? "", engine, istWellavik, wellavikFassung);
        var merkmale = new Dictionary<string, string>(server.Merkmale, StringComparer.Ordinal);
        if (Skripte.Text(kopf[10]) is { } agentXps)
            merkmale[SqlServerKennung.AgentXpsSchluessel] = agentXps;
        if (istWellavik)
            merkmale[SqlServerKennung.ShowplanSchluessel] = await KenntShowplanAsync(verbindung, ct).ConfigureAwait(false) ? "1" : "0";
        return server with { Merkmale = merkmale };
    }

    /// <summary>
    /// Die Berechtigungen und Zustände, aus denen <see cref="Ableiten"/> die Fähigkeiten bestimmt.
    /// </summary>
    internal static async ValueTask<Erkennungseingaben> FrageEingabenAsync(DbConnection verbindung, CancellationToken ct)
    {
        var kopf = await LiesKopfAsync(verbindung, ct).ConfigureAwait(false);
        var agentLesbar = Skripte.Zahl(kopf[8]) == 1;
        return new Erkennungseingaben(
            KannSitzungBeenden: Skripte.Zahl(kopf[7]) == 1,
            AgentLesbar: agentLesbar,
            LedgerVorhanden: kopf[9] is not null,
            IstSysadmin: Skripte.Zahl(kopf[6]) == 1,
            AgentLaeuft: !agentLesbar || await AgentLaeuftAsync(verbindung, ct).ConfigureAwait(false));
    }
}
