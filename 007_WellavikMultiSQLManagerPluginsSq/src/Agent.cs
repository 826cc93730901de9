/*
 * Builds the SQL Server Agent job commands, the T-SQL scripts behind them and the read-only job
 * history dialog. Befehle decides which menu commands are active from the session's capabilities
 * and whether the node has a name. SkriptAsync repeats those capability checks and picks a script:
 * start and stop are single EXEC lines, drop comes from LoeschenText, and create first reads the
 * job, its steps and its schedules into JobDaten through LiesJobAsync, then renders them with
 * ErstellenText. VerlaufAsync reads the newest history rows into a grid model, and VerlaufAnwenden
 * only validates the returned model.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>SQL-Server-Agent: Aufträge, Schritte, Zeitpläne und der <c>Verlauf</c>.</summary>
/// <remarks>
/// <para>
/// Ein Auftrag ist ein vielteiliger Sammelstoff (<see cref="Knotenart.Job"/>): die <c>sysjobs</c>-Zeile
/// plus <c>sysjobsteps</c>- und <c>sysjobschedules</c>-Zeilen. <c>sp_delete_job</c> entfernt die verbundenen
/// Schritte, Zeitpläne und Protokolle mit.
/// </para>
/// <para>
/// Beim <b>Anlegen</b> legt das Skript in einer Transaktion zuerst den Auftrag an (<c>sp_add_job</c>), fügt
/// danach je Schritt <c>sp_add_jobstep</c> ein, setzt den Startschritt (<c>sp_update_job</c>), fügt je Zeitplan
/// <c>sp_add_jobschedule</c> ein und bindet den Auftrag zuletzt an den lokalen Server (<c>sp_add_jobserver</c>).
/// </para>
/// </remarks>
internal static class Agent
{
    /// <summary>Was das Agent-Protokoll und die aktuelle Sitzung je Auftrag zurückgeben.</summary>
    internal const int MaxVerlauf = 100;

    private const string Standardkategorie = "[Uncategorized (Local)]";

    /// <summary>
    /// A T-SQL block comment that ErstellenText puts into the script only when the job has at least
    /// one step, since step commands are copied into the script verbatim.
    /// </summary>
    internal const string HinweisKennwort =
        "/* HINWEIS: Die Befehle der Schritte stehen unverändert im Skript und können Kennwörter enthalten " +
        "(Verbindungszeichenfolgen, Optionen wie -P). Prüfen Sie das Skript, bevor Sie es weitergeben. */";

    /// <summary>
    /// Adds five commands in a fixed order. Each one is built through Bau, and only start and stop
    /// are also passed through Laeuft. A command stays disabled for whatever reason Befehlsbau
    /// gives; a missing name adds a further reason only to commands that would otherwise be active.
    /// </summary>
    internal static void Befehle(Faehigkeiten f, Knoten knoten, List<Befehl> liste)
    {
        string? fehlt = Name(knoten) is null ? "Der Knoten nennt keinen Namen." : null;

        Befehl Bau(string kennung, string text, Befehlsziel ziel)
        {
            var b = Befehlsbau.Mit(f, Faehigkeit.AgentJobs, kennung, text, ziel);
            // An already inactive command keeps its own reason, so the missing-name text never
            // hides a missing AgentJobs capability.
            return !b.Aktiv || fehlt is null ? b : Befehlsbau.Aus(kennung, text, ziel, fehlt);
        }

        liste.Add(Laeuft(f, Bau("agent.starten", "Auftrag starten",
            new SkriptZiel(Skriptart.Starten))));
        liste.Add(Laeuft(f, Bau("agent.beenden", "Auftrag beenden",
            new SkriptZiel(Skriptart.Beenden))));
        liste.Add(Bau("dialog.verlauf", "Verlauf anzeigen", new DialogZiel(Dialogart.Verlauf)));
        liste.Add(Bau("skript.erstellen", "Skript für Auftrag als > Erstellen (CREATE)",
            new SkriptZiel(Skriptart.Erstellen)));
        liste.Add(Bau("skript.loeschen", "Skript für Auftrag als > Löschen (DROP)",
            new SkriptZiel(Skriptart.Loeschen)));
    }

    /// <summary>
    /// Disables an active command when the agent service capability is missing and takes the reason
    /// from Befehlsbau.GrundVon. Commands that are already inactive pass through unchanged.
    /// </summary>
    private static Befehl Laeuft(Faehigkeiten f, Befehl befehl)
    {
        return !befehl.Aktiv || f.Hat(Faehigkeit.AgentLaeuft) ? befehl
            : Befehlsbau.Aus(befehl.Kennung, befehl.Text, befehl.Ziel,
                Befehlsbau.GrundVon(f, Faehigkeit.AgentLaeuft));
    }

    /// <summary>
    /// Treats both a null name and an empty name as absent, so every caller rejects a node whose
    /// object name is "".
    /// </summary>
    private static string? Name(Knoten knoten)
    {
        var name = knoten.Objekt?.Name;
        return name is { Length: > 0 } ? name : null;
    }

    // ───────────────────────────────────────────────────────── Skriptvorlagen

    internal static async ValueTask<string> SkriptAsync(Sitzungskontext k, Knoten objekt, Skriptart art,
        TimeProvider zeit, CancellationToken ct)
    {
        // The allowed script kinds are checked before any capability check. An unsupported kind
        // therefore throws NotSupportedException even in a session that lacks AgentJobs.
        ArgumentNullException.ThrowIfNull(zeit);
        ct.ThrowIfCancellationRequested();
        if (art is not (Skriptart.Erstellen or Skriptart.Loeschen or Skriptart.Starten or Skriptart.Beenden))
        {
            throw new NotSupportedException($"Für {objekt.Art} gibt es kein Skript der Art {art}.");
        }

        Sicherheit.Verlange(k, Faehigkeit.AgentJobs);
        // Mirrors Laeuft: only start and stop demand the agent service, while create and drop need
        // only AgentJobs.
        if (art is Skriptart.Starten or Skriptart.Beenden)
        {
            Sicherheit.Verlange(k, Faehigkeit.AgentLaeuft);
        }

        // Start and stop embed the name only as a quoted literal. Create and drop also need it to
        // look up the job or to write the script header.
        string name = Name(objekt)
            ?? throw new ArgumentException($"Dem Knoten \"{objekt.Kennung}\" fehlt der Name des Auftrags.",
                nameof(objekt));
        // Only Loeschen can reach the discard arm, because the filter above lets just four kinds
        // through. Create is the only kind that makes a round trip to the server.
        return art switch
        {
            Skriptart.Starten => "EXEC msdb.dbo.sp_start_job @job_name = " + TsqlText.Literal(name) + "\r\n",
            Skriptart.Beenden => "EXEC msdb.dbo.sp_stop_job @job_name = " + TsqlText.Literal(name) + "\r\n",
            Skriptart.Erstellen => ErstellenText(await LiesJobAsync(k.Verbindung, name, ct).ConfigureAwait(false),
                zeit),
            _ => LoeschenText(name, zeit),
        };
    }

    /// <summary>Das Lösch-Skript des Auftrags (<c>sp_delete_job</c> mit <c>@delete_unused_schedule = 1</c>).</summary>
    internal static string LoeschenText(string name, TimeProvider zeit)
    {
        // The IF EXISTS line has no BEGIN/END, so it guards only the single EXEC that follows.
        // Running the script when the job is already gone does nothing instead of raising an
        // error.
        var skript = new StringBuilder(256);
        Skripte.Kopf(skript, "Job", TsqlText.Klammer(name), zeit);
        skript.Append("IF EXISTS (SELECT job_id FROM msdb.dbo.sysjobs WHERE name = ")
            .Append(TsqlText.Literal(name)).Append(')').Append("\r\n");
        skript.Append("EXEC msdb.dbo.sp_delete_job @job_name = ").Append(TsqlText.Literal(name))
            .Append(", @delete_unused_schedule = 1")
            .Append("\r\n");
        skript.Append("GO\r\n");
        return skript.ToString();
    }

    /// <summary>Das Anlage-Skript aus den geholten Daten.</summary>
    internal static string ErstellenText(JobDaten job, TimeProvider zeit)
    {
        // The script follows one pattern: every EXEC stores its result in @ReturnCode and is
        // followed by Pruefung. The first failure jumps to QuitWithRollback, and the whole job
        // creation is undone.
        ArgumentNullException.ThrowIfNull(job);
        var skript = new StringBuilder(2048);

        skript.Append("USE [msdb]").Append("\r\n");
        skript.Append("GO\r\n");
        Skripte.Kopf(skript, "Job", TsqlText.Klammer(job.Name), zeit);
        skript.Append("BEGIN TRANSACTION").Append("\r\n");
        skript.Append("DECLARE @ReturnCode INT").Append("\r\n");
        skript.Append("SELECT @ReturnCode = 0").Append("\r\n");
        if (job.Schritte.Count > 0)
        {
            skript.Append(HinweisKennwort).Append("\r\n");
        }

        // A category is created only when it is set and is not the built-in default. The ordinal
        // comparison means a default name with different casing is still treated as a custom
        // category.
        if (!string.IsNullOrEmpty(job.Kategorie) && !string.Equals(job.Kategorie, Standardkategorie, StringComparison.Ordinal))
        {
            // Eine vorhandene Kategorie wird genutzt, sonst angelegt.
            Skripte.Kopf(skript, "JobCategory", TsqlText.Klammer(job.Kategorie), zeit);
            skript.Append("IF NOT EXISTS (SELECT name FROM msdb.dbo.syscategories WHERE name=")
                .Append(TsqlText.Literal(job.Kategorie)).Append(" AND category_class=1)").Append("\r\n");
            skript.Append("BEGIN").Append("\r\n");
            skript.Append("EXEC @ReturnCode = msdb.dbo.sp_add_category @class=N'JOB', @type=N'LOCAL', @name=")
                .Append(TsqlText.Literal(job.Kategorie)).Append("\r\n");
            Pruefung(skript);
            skript.Append("\r\n").Append("END").Append("\r\n").Append("\r\n");
        }

        skript.Append("DECLARE @jobId BINARY(16)").Append("\r\n");
        // The first parameter is written on the EXEC line itself. Each Zeile call then adds a
        // comma, a line break and two tabs, so the notification levels follow as continuation
        // lines of the same statement.
        skript.Append("EXEC @ReturnCode =  msdb.dbo.sp_add_job @job_name=")
            .Append(TsqlText.Literal(job.Name));
        Zeile(skript, "@enabled=" + (job.Aktiv ? "1" : "0"));
        Zeile(skript, "@notify_level_eventlog=" + Z(job.MeldungEreignisprotokoll));
        Zeile(skript, "@notify_level_email=" + Z(job.MeldungMail));
        Zeile(skript, "@notify_level_netsend=" + Z(job.MeldungNetsend));
        Zeile(skript, "@notify_level_page=" + Z(job.MeldungPager));
        Zeile(skript, "@delete_level=" + Z(job.LoeschStufe));
        // Description, category and owner are left out when they are empty, so sp_add_job uses its
        // own defaults for them. All numeric levels are always written.
        if (!string.IsNullOrEmpty(job.Beschreibung)) { Zeile(skript, "@description=" + TsqlText.Literal(job.Beschreibung)); }
        if (!string.IsNullOrEmpty(job.Kategorie)) { Zeile(skript, "@category_name=" + TsqlText.Literal(job.Kategorie)); }
        if (!string.IsNullOrEmpty(job.Besitzer)) { Zeile(skript, "@owner_login_name=" + TsqlText.Literal(job.Besitzer)); }
        Zeile(skript, "@job_id = @jobId OUTPUT");
        skript.Append("\r\n");
        Pruefung(skript);

        // Steps are emitted in the order of job.Schritte, which LiesJobAsync sorts by step_id.
        // Each step keeps its original number in @step_id, so the jump targets in
        // @on_success_step_id and @on_fail_step_id still point at the right steps.
        foreach (var schritt in job.Schritte)
        {
            Skripte.Kopf(skript, "Step", TsqlText.Klammer(schritt.Name), zeit);
            skript.Append("EXEC @ReturnCode = msdb.dbo.sp_add_jobstep @job_id=@jobId, @step_name=")
                .Append(TsqlText.Literal(schritt.Name))
                .Append(", @step_id=").Append(Z(schritt.Nummer))
                .Append(", @cmdexec_success_code=").Append(Z(schritt.ErfolgCode))
                .Append(", @on_success_action=").Append(Z(schritt.BeiErfolg))
                .Append(", @on_success_step_id=").Append(Z(schritt.BeiErfolgSchritt))
                .Append(", @on_fail_action=").Append(Z(schritt.BeiFehler))
                .Append(", @on_fail_step_id=").Append(Z(schritt.BeiFehlerSchritt))
                .Append(", @retry_attempts=").Append(Z(schritt.Wiederholungen))
                .Append(", @retry_interval=").Append(Z(schritt.Wiederholungsabstand))
                .Append(", @os_run_priority=").Append(Z(schritt.Prioritaet))
                .Append(", @subsystem=").Append(TsqlText.Literal(schritt.Subsystem))
                .Append(", @command=").Append(TsqlText.Literal(schritt.Befehl));
            // The four optional step parameters are written only when they are non-empty. The
            // command itself is always written, even when it is "".
            if (!string.IsNullOrEmpty(schritt.Zusatzparameter)) { skript.Append(", @additional_parameters=").Append(TsqlText.Literal(schritt.Zusatzparameter)); }
            if (!string.IsNullOrEmpty(schritt.Datenbank)) { skript.Append(", @database_name=").Append(TsqlText.Literal(schritt.Datenbank)); }
            if (!string.IsNullOrEmpty(schritt.Datenbankbenutzer)) { skript.Append(", @database_user_name=").Append(TsqlText.Literal(schritt.Datenbankbenutzer)); }
            if (!string.IsNullOrEmpty(schritt.Ausgabedatei)) { skript.Append(", @output_file_name=").Append(TsqlText.Literal(schritt.Ausgabedatei)); }
            skript.Append(", @flags=").Append(Z(schritt.Flags))
                .Append("\r\n");
            Pruefung(skript);
        }

        // Because the steps are sorted by step_id, Schritte[0] holds the lowest number. A job
        // whose steps are numbered 2 and 5 therefore gets @start_step_id = 2.
        if (job.Schritte.Count > 0)
        {
            // Startschritt auf den ersten Schritt setzen.
            skript.Append("EXEC @ReturnCode = msdb.dbo.sp_update_job @job_id = @jobId, @start_step_id = ")
                .Append(Z(job.Schritte[0].Nummer)).Append("\r\n");
            Pruefung(skript);
        }

        // The schedules are added to the job through sp_add_jobschedule with all twelve values
        // read from sysschedules. Date and time fields pass through as the packed integers exactly
        // as they were read.
        foreach (var plan in job.Zeitplaene)
        {
            skript.Append("EXEC @ReturnCode = msdb.dbo.sp_add_jobschedule @job_id=@jobId, @name=")
                .Append(TsqlText.Literal(plan.Name))
                .Append(", @enabled=").Append(plan.Aktiv ? "1" : "0")
                .Append(", @freq_type=").Append(Z(plan.Haeufigkeit))
                .Append(", @freq_interval=").Append(Z(plan.Intervall))
                .Append(", @freq_subday_type=").Append(Z(plan.TagesTyp))
                .Append(", @freq_subday_interval=").Append(Z(plan.TagesIntervall))
                .Append(", @freq_relative_interval=").Append(Z(plan.Relativ))
                .Append(", @freq_recurrence_factor=").Append(Z(plan.Wiederholungsfaktor))
                .Append(", @active_start_date=").Append(Z(plan.Beginn))
                .Append(", @active_end_date=").Append(Z(plan.Ende))
                .Append(", @active_start_time=").Append(Z(plan.Startzeit))
                .Append(", @active_end_time=").Append(Z(plan.Endzeit))
                .Append("\r\n");
            Pruefung(skript);
        }

        // Den Auftrag an den lokalen Server binden.
        skript.Append("EXEC @ReturnCode = msdb.dbo.sp_add_jobserver @job_id = @jobId, @server_name = N'(local)'")
            .Append("\r\n");
        // The commit runs only after the last check passes. GOTO EndSave then skips the rollback
        // label, and the @@TRANCOUNT test keeps a failure from rolling back a transaction that no
        // longer exists.
        Pruefung(skript);
        skript.Append("COMMIT TRANSACTION").Append("\r\n");
        skript.Append("GOTO EndSave").Append("\r\n");
        skript.Append("QuitWithRollback:").Append("\r\n");
        skript.Append("    IF (@@TRANCOUNT > 0) ROLLBACK TRANSACTION").Append("\r\n");
        skript.Append("EndSave:").Append("\r\n");
        skript.Append("GO\r\n");
        return skript.ToString();
    }

    /// <summary>
    /// Invariant culture keeps negative numbers in T-SQL form; a culture-specific minus sign or
    /// grouping would break the script.
    /// </summary>
    private static string Z(int zahl) => zahl.ToString(CultureInfo.InvariantCulture);

    private static void Zeile(StringBuilder b, string parameter)
    {
        b.Append(',').Append("\r\n").Append("\t\t").Append(parameter);
    }

    private static void Pruefung(StringBuilder b)
    {
        b.Append("IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback").Append("\r\n");
    }

    // ───────────────────────────────────────────── den Auftrag lesen

    private static int Int(object? wert) => (int)Math.Clamp(Skripte.Zahl(wert) ?? 0, int.MinValue, int.MaxValue);

    /// <summary>
    /// Skripte.Text shortens the value to max characters; an empty result is folded to null, so the
    /// optional parameters above are left out of the script.
    /// </summary>
    private static string? NichtLeer(object? wert, int max)
    {
        var text = Skripte.Text(wert, max);
        return string.IsNullOrEmpty(text) ? null : text;
    }

    internal static async ValueTask<JobDaten> LiesJobAsync(DbConnection verbindung, string name, CancellationToken ct)
    {
        // The name is embedded as a literal in all three queries. The first query must return a
        // row, otherwise the method throws before the steps and schedules are read.
        var n = TsqlText.Literal(name);
        var ziele = await Skripte.LiesServerAsync(verbindung,
                "SELECT j.name, j.enabled, j.description, c.name, SUSER_SNAME(j.owner_sid), " +
                "j.notify_level_eventlog, j.notify_level_email, j.notify_level_netsend, j.notify_level_page, " +
                "j.delete_level FROM msdb.dbo.sysjobs AS j LEFT JOIN msdb.dbo.syscategories AS c " +
                $"ON c.category_id = j.category_id WHERE j.name = {n}", ct, Skripte.MaxText)
            .ConfigureAwait(false);
        if (ziele.Count == 0)
        {
            throw new InvalidOperationException($"Den Auftrag \"{Dialoge.Kuerze(name)}\" gibt es nicht.");
        }

        // Only the first row is used. Column 3 comes from the LEFT JOIN on syscategories and can
        // be null, in which case it becomes a null Kategorie.
        var j = ziele[0];
        var schritte = new List<SchrittDaten>();
        foreach (var zeile in await Skripte.LiesServerAsync(verbindung,
                     "SELECT s.step_id, s.step_name, s.subsystem, s.command, s.flags, s.additional_parameters, " +
                     "s.cmdexec_success_code, s.on_success_action, s.on_success_step_id, s.on_fail_action, " +
                     "s.on_fail_step_id, s.database_name, s.database_user_name, s.retry_attempts, " +
                     "s.retry_interval, s.os_run_priority, s.output_file_name " +
                     "FROM msdb.dbo.sysjobsteps AS s JOIN msdb.dbo.sysjobs AS j ON j.job_id = s.job_id " +
                     $"WHERE j.name = {n} ORDER BY s.step_id", ct, Skripte.MaxText).ConfigureAwait(false))
        {
            // Column indexes follow the SELECT list, not the record's parameter order. For
            // example, column 5 (additional_parameters) becomes Zusatzparameter, column 6 becomes
            // ErfolgCode, and flags from column 4 go to Flags.
            int nr = Int(zeile[0]);
            schritte.Add(new SchrittDaten(
                nr,
                Skripte.Text(zeile[1], 128) ?? "Schritt " + Z(nr),
                NichtLeer(zeile[2], 40) ?? "TSQL",
                zeile[3] as string ?? string.Empty,
                Int(zeile[4]),
                NichtLeer(zeile[5], 4000),
                Int(zeile[6]),
                Int(zeile[7]),
                Int(zeile[8]),
                Int(zeile[9]),
                Int(zeile[10]),
                NichtLeer(zeile[11], 128),
                NichtLeer(zeile[12], 128),
                Int(zeile[13]),
                Int(zeile[14]),
                Int(zeile[15]),
                NichtLeer(zeile[16], 400)));
        }

        var zeitplaene = new List<ZeitplanDaten>();
        foreach (var zeile in await Skripte.LiesServerAsync(verbindung,
                     "SELECT sc.name, sc.enabled, sc.freq_type, sc.freq_interval, sc.freq_subday_type, " +
                     "sc.freq_subday_interval, sc.freq_relative_interval, sc.freq_recurrence_factor, " +
                     "sc.active_start_date, sc.active_end_date, sc.active_start_time, sc.active_end_time " +
                     "FROM msdb.dbo.sysjobschedules AS js JOIN msdb.dbo.sysschedules AS sc " +
                     "ON sc.schedule_id = js.schedule_id JOIN msdb.dbo.sysjobs AS j ON j.job_id = js.job_id " +
                     $"WHERE j.name = {n} ORDER BY sc.schedule_id", ct, Skripte.MaxText).ConfigureAwait(false))
        {
            // Schedules are ordered by schedule_id, and a missing schedule name falls back to
            // "Zeitplan". The enabled flag goes through Skripte.Ja instead of Int.
            zeitplaene.Add(new ZeitplanDaten(
                Skripte.Text(zeile[0], 128) ?? "Zeitplan",
                Skripte.Ja(zeile[1]),
                Int(zeile[2]),
                Int(zeile[3]),
                Int(zeile[4]),
                Int(zeile[5]),
                Int(zeile[6]),
                Int(zeile[7]),
                Int(zeile[8]),
                Int(zeile[9]),
                Int(zeile[10]),
                Int(zeile[11])));
        }

        // The job name falls back to the requested name when the stored one cannot be read. The
        // step and schedule lists are passed in as built, in query order.
        return new JobDaten(
            Skripte.Text(j[0], 128) ?? name, Skripte.Ja(j[1]), NichtLeer(j[2], 512),
            NichtLeer(j[3], 128), NichtLeer(j[4], 128),
            Int(j[5]), Int(j[6]), Int(j[7]), Int(j[8]), Int(j[9]), schritte, zeitplaene);
    }

    // ──────────────────────────────────────────────────────── der Verlauf

    /// <summary>Ein gepackter Integer-Zeitpunkt (<c>yyyymmdd</c>/<c>hhmmss</c>) wie im Protokoll, oder <c>null</c>,
    /// wenn der Wert keiner nachweisbaren Kombination entspricht (kein erfundenes Datum).</summary>
    internal static string? Zeitpunkt(long? datum, long? zeit)
    {
        // The bounds accept packed dates from year 1 (10101) up to 99991231 and times up to
        // 235959. Zero, null and negative values yield null instead of a made-up date.
        if (datum is not { } d || zeit is not { } z || d < 10101 || d > 99991231L || z < 0 || z > 235959)
        {
            return null; // null, 0 oder ungültig: nicht erfinden
        }

        // The packed values are split with division and remainder. For example, the time 93005
        // gives stunde 9, minute 30 and sekunde 5.
        int jahr = (int)(d / 10000), monat = (int)(d / 100 % 100), tag = (int)(d % 100);
        int stunde = (int)(z / 10000), minute = (int)(z / 100 % 100), sekunde = (int)(z % 100);

        // The range test above does not rule out a month of 0 or 13 or a day beyond the month's
        // length. For example, day 31 in month 2 is rejected here through DateTime.DaysInMonth,
        // and minute or second values of 60 to 99 fail as well.
        if (monat is < 1 or > 12 || tag is < 1 || tag > DateTime.DaysInMonth(jahr, monat) || minute > 59 || sekunde > 59)
        {
            return null;
        }

        return new DateTime(jahr, monat, tag, stunde, minute, sekunde).ToString("yyyy-MM-dd HH:mm:ss",
            CultureInfo.InvariantCulture);
    }

    /// <summary>Der gepackte Integer-Wert (<c>hhmmss</c>) als Dauer wie im Agentprotokoll.</summary>
    internal static string? Dauer(long? wert)
    {
        // Unlike Zeitpunkt, the hour part has no upper limit. 13542 prints as 01:35:42, and
        // 1000000 prints as 100:00:00.
        if (wert is not { } z || z < 0)
        {
            return null; // null oder negativ: nicht erfinden
        }

        return string.Create(CultureInfo.InvariantCulture, $"{z / 10000:00}:{z / 100 % 100:00}:{z % 100:00}");
    }

    /// <summary>Der Status als Text; unbekannte Werte als Zahl, <c>null</c> bleibt <c>null</c>.</summary>
    internal static string? Status(long? status) => status switch
    {
        0 => "Fehlgeschlagen",
        1 => "Erfolgreich",
        2 => "Wiederholung",
        3 => "Abgebrochen",
        4 => "In Bearbeitung",
        long wert => wert.ToString(CultureInfo.InvariantCulture),
        null => null,
    };

    /// <summary>Der Verlaufsdialog eines Auftrags: die letzten <see cref="MaxVerlauf"/> Einträge aus
    /// <c>msdb.dbo.sysjobhistory</c>, der neueste zuerst.</summary>
    internal static async ValueTask<Dialogmodell> VerlaufAsync(Sitzungskontext k, Knoten knoten, CancellationToken ct)
    {
        Sicherheit.Verlange(k, Faehigkeit.AgentJobs);
        // Rejects both a node that is not a job and a job node with no usable name, and raises the
        // same message for both.
        if (knoten.Art != Knotenart.Job || Name(knoten) is not { } name)
        {
            throw new ArgumentException($"Dem Knoten \"{knoten.Kennung}\" fehlt der Name des Auftrags.", nameof(knoten));
        }

        var zeilen = new List<IReadOnlyList<string>>();
        await using (var befehl = k.Verbindung.CreateCommand())
        {
            // Unlike the script queries, this query passes the limit and the name as parameters.
            // Ordering by instance_id descending returns the newest entries first, capped at
            // MaxVerlauf.
            befehl.CommandText =
                "SELECT TOP (@max) h.run_date, h.run_time, h.step_id, h.step_name, h.run_status, h.run_duration, h.message " +
                "FROM msdb.dbo.sysjobhistory AS h JOIN msdb.dbo.sysjobs AS j ON j.job_id = h.job_id " +
                "WHERE j.name = @n ORDER BY h.instance_id DESC";
            var max = befehl.CreateParameter();
            max.ParameterName = "@max";
            max.Value = MaxVerlauf;
            befehl.Parameters.Add(max);
            var n = befehl.CreateParameter();
            n.ParameterName = "@n";
            n.Value = name;
            befehl.Parameters.Add(n);
            await using var leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await leser.ReadAsync(ct).ConfigureAwait(false))
            {
                // The buffer always has seven slots. If the reader returns fewer columns, the
                // missing slots stay null and their cells become "".
                var w = new object?[7];
                for (var i = 0; i < w.Length && i < leser.FieldCount; i++)
                {
                    w[i] = leser.IsDBNull(i) ? null : leser.GetValue(i);
                }
                // Run date and run time are combined into one cell, so seven columns become the
                // six cells named in VerlaufSpalten. Each null or invalid value is shown as an
                // empty string.
                zeilen.Add([
                    Zeitpunkt(Skripte.Zahl(w[0]), Skripte.Zahl(w[1])) ?? "",
                    Skripte.Zahl(w[2])?.ToString(CultureInfo.InvariantCulture) ?? "",
                    Skripte.Text(w[3], 128) ?? "",
                    Status(Skripte.Zahl(w[4])) ?? "",
                    Dauer(Skripte.Zahl(w[5])) ?? "",
                    Skripte.Text(w[6], 4000) ?? "",
                ]);
            }
        }

        return VerlaufModell(knoten, name, zeilen, "Der Verlauf ist nur zu lesen.");
    }

    /// <summary>
    /// Puts the rows into a single page with the job name as a read-only field and a grid field.
    /// The grid gets both the rows and their text form from Dialogfeld.RasterText, and grund is the
    /// reason why the grid is read-only.
    /// </summary>
    internal static Dialogmodell VerlaufModell(Knoten knoten, string name,
        IReadOnlyList<IReadOnlyList<string>> zeilen, string grund)
    {
        string raster = Dialogfeld.RasterText(zeilen);
        return new Dialogmodell(Dialogart.Verlauf, "Verlauf – " + name, knoten, new[]
        {
            new Dialogseite("verlauf", "Verlauf", new[]
            {
                Dialoge.Lesen("auftrag", "Auftrag", name),
                new Dialogfeld("eintraege", "Verlauf", Feldart.Raster, raster, raster,
                    null, null, null, false, true, grund, VerlaufSpalten, zeilen),
            }),
        });
    }

    /// <summary>Prüft das zurückgegebene Verlaufsmodell; der Verlauf ändert nichts.</summary>
    internal static Aenderungsskript VerlaufAnwenden(Dialogmodell modell)
    {
        // Validation runs in order: reference node, node kind, field layout against Spezifikation,
        // the job name in the auftrag field, then an unchanged check. Any failure throws, and
        // success returns Dialoge.Leer because the history changes nothing.
        var knoten = modell.Bezug ?? throw new ArgumentException("Dem Dialogmodell fehlt der Bezug (Knoten).",
            nameof(modell));
        if (knoten.Art != Knotenart.Job)
        {
            throw new ArgumentException(
                $"Das Dialogmodell bezieht sich auf {knoten.Art}; der Verlauf gehört zu einem Auftrag.",
                nameof(modell));
        }

        var felder = Dialoge.Pruefe(modell, Spezifikation);
        Dialoge.Gleich(felder, "verlauf", "auftrag", knoten.Objekt?.Name);
        Aktivitaet.PruefeUnveraendert(felder);
        return Dialoge.Leer;
    }

    /// <summary>
    /// Page id, field ids and field kinds must match what VerlaufModell builds. Otherwise
    /// Dialoge.Pruefe rejects a model that VerlaufModell produced itself.
    /// </summary>
    private static readonly Dialoge.Spezifikation Spezifikation = new Dialoge.Spezifikation()
        .Seite("verlauf", ("auftrag", Feldart.Nurlesen), ("eintraege", Feldart.Raster));

    /// <summary>
    /// The six headers are in the same order as the cells assembled in VerlaufAsync.
    /// </summary>
    private static readonly string[] VerlaufSpalten =
        { "Zeitpunkt", "Schritt", "Schrittname", "Status", "Dauer", "Meldung" };

    // ──────────────────────────────────────────────────────────── die Daten

    /// <summary>Der gelesene Auftrag.</summary>
    internal sealed record JobDaten(string Name, bool Aktiv, string? Beschreibung, string? Kategorie,
        string? Besitzer, int MeldungEreignisprotokoll, int MeldungMail, int MeldungNetsend, int MeldungPager,
        int LoeschStufe, IReadOnlyList<SchrittDaten> Schritte, IReadOnlyList<ZeitplanDaten> Zeitplaene);

    /// <summary>
    /// One job step as read from sysjobsteps. Nummer keeps the original step_id, so the step-number
    /// targets on success and on failure stay valid when the job is recreated.
    /// </summary>
    internal sealed record SchrittDaten(int Nummer, string Name, string Subsystem, string Befehl, int Flags,
        string? Zusatzparameter, int ErfolgCode, int BeiErfolg, int BeiErfolgSchritt, int BeiFehler,
        int BeiFehlerSchritt, string? Datenbank, string? Datenbankbenutzer, int Wiederholungen,
        int Wiederholungsabstand, int Prioritaet, string? Ausgabedatei);

    /// <summary>
    /// One schedule as read from sysschedules. Beginn, Ende, Startzeit and Endzeit stay packed
    /// integers and are written back to the script unchanged.
    /// </summary>
    internal sealed record ZeitplanDaten(string Name, bool Aktiv, int Haeufigkeit, int Intervall, int TagesTyp,
        int TagesIntervall, int Relativ, int Wiederholungsfaktor, int Beginn, int Ende, int Startzeit,
        int Endzeit);
}
