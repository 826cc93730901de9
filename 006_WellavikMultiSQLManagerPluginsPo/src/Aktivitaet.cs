using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Wellavik.MultiSQLManager.Core;
using Wellavik.Data.PostgreSql;

namespace Wellavik.MultiSQLManager.Plugins.PostgreSql;

/// <summary>Der Aktivitätsmonitor: wer wartet worauf, und wer lässt sich abbrechen.</summary>
/// <remarks>
/// Er ist ein Dialog ohne Anwenden: die Tabelle <c>pg_stat_activity</c> beschreibt, was
/// gerade läuft, nicht die Datenbank; <see cref="Anwenden"/> liefert deshalb ein leeres
/// Skript. Abbrechen und Beenden sind Befehle im Kontextmenü, deren Anweisung
/// <c>pg_cancel_backend</c> bzw. <c>pg_terminate_backend</c> aufruft.
///
/// Beim PostgreSQL-Zugang von WellavikSQL fehlen diese Funktionen; die Befehle sind dort
/// gesperrt (<see cref="GrundWellavikSql"/>).
///
/// Eine <c>pid</c> allein kann eine neu vergebene treffen; deshalb nimmt die Anweisung
/// auch den Beginn der Sitzung (<c>pg_stat_activity.backend_start</c>) in das
/// <c>WHERE</c> auf: trifft sie keine Zeile, gibt es die Sitzung nicht mehr, und nichts
/// ist abgebrochen.
///
/// Die eigene Sitzung des Verwalters wird nicht als Ziel zugelassen: ein Abbruch der
/// eigenen Sitzung ist die eigene Verbindung weg.
/// </remarks>
internal static class Aktivitaet
{
    /// <summary>Das Raster der Sitzungen: was gerade läuft, Reihenfolge der Sitzungen.</summary>
    private static readonly string[] ProzessSpalten = new[]
    {
        "Prozess-ID", "Benutzer", "Datenbank", "Anwendung", "Client", "Angemeldet seit",
        "Status", "Warteart", "Wartet auf", "Transaktion seit", "Abfrage seit", "Abfrage",
    };

    /// <summary>Das Raster der wartenden Vorgänge: wer blockiert wen.</summary>
    private static readonly string[] WartendeSpalten = new[]
    {
        "Prozess-ID", "Benutzer", "Sperrart", "Modus", "Objekt", "Blockiert von",
        "Warteart", "Wartet auf", "Abfrage",
    };

    /// <summary>Die Spez der beiden Seiten (<see cref="Dialoge.Pruefe(Dialogmodell, Dialoge.Spezifikation)"/>): nur Anzeigefelder.</summary>
    private static readonly Dialoge.Spezifikation Spezifikation = new Dialoge.Spezifikation()
        .Seite("prozesse", ("eigene_sitzung", Feldart.Nurlesen), ("sitzungen", Feldart.Raster))
        .Seite("wartende", ("wartende", Feldart.Raster));

    /// <summary>Die Abfrage der Sitzungen auf dem Postgres-Zugang.</summary>
    /// <remarks>Der Ausschnitt der Abfrage steht schon in SQL (<c>left</c>): ein
    /// langer Text liegt nicht im Arbeitsspeicher; die Anzeige kürzt ihn danach auf
    /// <see cref="MaxText"/> Zeichen.</remarks>
    internal static string ProzesseAbfrage { get; } =
        "SELECT a.pid, a.usename, a.datname, a.application_name, a.client_addr::text, "
        + "a.backend_start, a.state, a.wait_event_type, a.wait_event, a.xact_start, "
        + "a.query_start, pg_catalog.left(a.query, " + MaxTextLesen + ") "
        + "FROM pg_catalog.pg_stat_activity AS a "
        + "WHERE a.backend_type = 'client backend' ORDER BY a.pid LIMIT " + MaxProzesse;

    /// <summary>Die wartenden Vorgänge: wer an einem Vorgang steht und wer ihn hält.</summary>
    /// <remarks><c>pg_blocking_pids</c> nennt die blockierenden Prozess-IDs; auf einem
    /// Server, der die Funktion nicht kennt, scheitert ihre Abfrage, und <see cref="ErzeugeAsync"/>
    /// wiederholt sie ohne sie, das Raster zeigt den Rest, und der Grund steht daneben.</remarks>
    internal static string WartendeAbfrage { get; } =
        Wartende("pg_catalog.array_to_string(pg_catalog.pg_blocking_pids(l.pid), ', ')");

    /// <summary>Die Abfrage ohne <c>pg_blocking_pids</c>, für einen Server, der sie nicht kennt.</summary>
    internal static string WartendeOhneBlockierer { get; } = Wartende("NULL::text");

    /// <summary>Die Abfrage der wartenden Vorgänge mit dem Ausdruck für die Spalte „Blockiert von“.</summary>
    private static string Wartende(string blockierer) =>
        "SELECT l.pid, a.usename, l.locktype, l.mode, l.relation::regclass::text, " + blockierer
        + ", a.wait_event_type, a.wait_event, pg_catalog.left(a.query, " + MaxTextLesen + ") "
        + "FROM pg_catalog.pg_locks AS l LEFT JOIN pg_catalog.pg_stat_activity AS a ON a.pid = l.pid "
        + "WHERE NOT l.granted ORDER BY l.pid LIMIT " + MaxProzesse;

    /// <summary>Wie viele Zeichen einer Abfrage der Server liefert.</summary>
    private const int MaxTextLesen = 4000;

    /// <summary>Die höchste Länge eines Beginns als Text.</summary>
    private const int MaxBeginn = 64;
    /// <summary>
    /// Caps the rows of both grids. It is used both in the SQL LIMIT and in the read loop.
    /// </summary>
    private const int MaxProzesse = 1000;
    /// <summary>
    /// Length of a name cell, and of the values read back by SkriptAsync.
    /// </summary>
    private const int MaxName = 256;
    /// <summary>
    /// Length of the "Blockiert von" list of pids.
    /// </summary>
    private const int MaxListe = 64;

    /// <summary>Der Hinweis am Ende der Anweisung, wenn sie keine Zeile trifft.</summary>
    internal const string HinweisNullZeilen = "0 Zeilen: die Sitzung gibt es nicht mehr, sie hat einen anderen Beginn (die PID wurde neu vergeben) oder ist die dieses Fensters; nichts geändert.";

    /// <summary>Warum Abbrechen und Beenden beim Zugang von WellavikSQL gesperrt sind.</summary>
    internal const string GrundWellavikSql = "Beim PostgreSQL-Zugang von WellavikSQL nicht möglich (KS1): "
        + "pg_cancel_backend und pg_terminate_backend fehlen, und backend_start ist nur auf die "
        + "Minute genau, so dass eine neu vergebene PID nicht sicher zu unterscheiden wäre.";

    /// <summary>Die höchste Länge einer Abfrage in der Anzeige.</summary>
    internal const int MaxText = 1000;

    /// <summary>Was statt einer Abfrage steht, die ein Kennwort enthalten kann.</summary>
    internal const string TextAusgeblendet = "-- Der Text ist ausgeblendet: er enthält möglicherweise ein Kennwort.";

    /// <summary>Die Spalte der Prozess-ID (<c>pid</c>).</summary>
    internal const int SpalteNummer = 0;

    /// <summary>Die Spalte des Beginns der Sitzung (<c>backend_start</c>).</summary>
    internal const int SpalteBeginn = 5;

    /// <summary>Die Spalte der Abfrage (<c>query</c>).</summary>
    internal const int SpalteAbfrage = 11;

    /// <summary>
    /// Der Beginn einer Sitzung als Text, wie der Befehl ihn als Literal in das <c>WHERE</c>
    /// setzt: ein Zeitpunkt in UTC auf Mikrosekunden mit „+00“; ein Text bis
    /// <see cref="MaxBeginn"/> Zeichen bleibt, wie er ist; sonst <c>null</c>.
    /// </summary>
    internal static string? BeginnText(object? wert) => wert switch
    {
        DateTime zeit => (zeit.Kind == DateTimeKind.Local ? zeit.ToUniversalTime() : zeit).ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + "+00",
        DateTimeOffset versatz => versatz.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + "+00",
        string text when text.Length is > 0 and <= MaxBeginn => text,
        _ => null,
    };

    /// <summary>Der Beginn aus einer Spalte des Lesers; <c>null</c>, wenn sie fehlt oder sich nicht lesen lässt.</summary>
    private static string? BeginnText(DbDataReader l, int spalte, int n)
    {
        // A reader with fewer columns than expected gives null here instead of an IndexOutOfRange
        // error.
        if (spalte >= n || l.IsDBNull(spalte))
        {
            return null;
        }
        try
        {
            return BeginnText(l.GetValue(spalte));
        }
        catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException)
        {
            // An unreadable value leaves the cell empty. Sperre then later refuses the command for
            // lack of a beginning.
            return null;
        }
    }

    internal static async ValueTask<Dialogmodell> ErzeugeAsync(Sitzungskontext k, Knoten knoten, CancellationToken ct)
    {
        // The capability is checked before the node kind, so a server without the monitor reports
        // its own reason first.
        Verlange(k);
        if (knoten.Art != Knotenart.Server)
        {
            throw new NotSupportedException($"Für {knoten.Art} gibt es den Aktivitätsmonitor nicht.");
        }
        // Die Prozess-ID der eigenen Verbindung, falls sie eine Postgres-Verbindung ist.
        string? eigene = k.Verbindung is PgConnection eigeneV ? eigeneV.ProcessID.ToString(CultureInfo.InvariantCulture) : null;
        (Dialogfeld prozesse, _) = await RasterAsync(k.Verbindung, "sitzungen", "Prozesse",
            ProzessSpalten, ProzesseAbfrage, ProzessZeile, ct).ConfigureAwait(false);
        (Dialogfeld wartende, bool mitBlockierer) = await RasterAsync(k.Verbindung, "wartende", "Wartende",
            WartendeSpalten, WartendeAbfrage, WartendeZeile, ct).ConfigureAwait(false);
        // The flag is true only if the first query failed on an unknown function. Any other
        // failure keeps its own reason and gets no second attempt.
        if (mitBlockierer)
        {
            // Der Server kennt pg_blocking_pids nicht: noch einmal ohne die Funktion; das
            // Raster zeigt den Rest, und der Grund steht daneben.
            (wartende, _) = await RasterAsync(k.Verbindung, "wartende", "Wartende",
                WartendeSpalten, WartendeOhneBlockierer, WartendeZeile, ct).ConfigureAwait(false);
            // If the second query fails as well, its reason is kept, and the note about
            // pg_blocking_pids is only a fallback.
            wartende = wartende with { Grund = wartende.Grund ?? "Der Server kennt pg_blocking_pids nicht; die Spalte „Blockiert von“ bleibt leer." };
        }
        // The field identifiers here must match Spezifikation, or Anwenden's check refuses the
        // model.
        var seiten = new[]
        {
            new Dialogseite("prozesse", "Prozesse", new Dialogfeld[]
            {
                // Die eigene Sitzung, damit man sie im Raster wiederfindet.
                Dialoge.Lesen("eigene_sitzung", "Eigene Sitzung (PID)", eigene),
                prozesse,
            }),
            new Dialogseite("wartende", "Wartende", new Dialogfeld[] { wartende }),
        };
        return new Dialogmodell(Dialogart.Aktivitaet, "Aktivitätsmonitor", knoten, seiten);
    }

    /// <summary>
    /// „Anwenden“ gibt es am Aktivitätsmonitor nicht: er enthält nur Anzeigefelder, und
    /// das Skript ist leer. Ein Feld, das sich doch geändert hat, ist ein Fehler, nach
    /// derselben Regel wie in den übrigen Dialogen.
    /// </summary>
    internal static Aenderungsskript Anwenden(Dialogmodell modell)
    {
        // A model without a reference node cannot be checked for its kind, so it is refused first.
        Knoten knoten = modell.Bezug ?? throw new ArgumentException("Dem Dialogmodell fehlt der Bezug (Knoten).", nameof(modell));
        if (knoten.Art != Knotenart.Server)
        {
            throw new ArgumentException($"Das Dialogmodell bezieht sich auf {knoten.Art}; der Aktivitätsmonitor gehört zum Server.", nameof(modell));
        }
        foreach ((string seite, Dialogfeld feld) in Dialoge.Pruefe(modell, Spezifikation).Alle)
        {
            // Grids are compared row by row through RasterGeaendert, and all other fields through
            // their Geaendert flag.
            if (feld.Art == Feldart.Raster ? Dialoge.RasterGeaendert(feld) : feld.Geaendert)
            {
                throw Dialoge.Feldfehler(feld.Kennung, "dient nur der Anzeige und lässt sich nicht ändern.");
            }
        }
        // The script is always empty: there is nothing to apply here.
        return Dialoge.Leer;
    }

    private static void Verlange(Sitzungskontext k)
    {
        if (!k.Faehigkeiten.Hat(Faehigkeit.Aktivitaet))
        {
            // The server's own reason is used only if it is present and not blank.
            throw new NotSupportedException((k.Faehigkeiten.Gruende.TryGetValue(Faehigkeit.Aktivitaet, out string? grund) && !string.IsNullOrWhiteSpace(grund)) ? grund : "Der Server unterstützt den Aktivitätsmonitor nicht.");
        }
    }

    /// <summary>
    /// Ob ein Fehler aus der Abfrage oder dem Lesen eines Rasters kommt; das Raster bleibt
    /// dann leer und nennt den Grund.
    /// </summary>
    private static bool IstAbfragefehler(Exception e) => e is DbException or InvalidOperationException or FormatException or InvalidCastException or OverflowException;

    /// <summary>Das Raster zu einer Abfrage; scheitert sie, ein leeres Raster mit lesbarem Grund, und ob der Server eine Funktion nicht kennt.</summary>
    private static async ValueTask<(Dialogfeld, bool)> RasterAsync(
        DbConnection verbindung, string kennung, string beschriftung, string[] spalten,
        string abfrage, Func<DbDataReader, int, string[]> zeile, CancellationToken ct)
    {
        var zeilen = new List<IReadOnlyList<string>>();
        try
        {
            await using DbCommand befehl = verbindung.CreateCommand();
            befehl.CommandText = abfrage;
            await using DbDataReader leser = await befehl.ExecuteReaderAsync(ct).ConfigureAwait(false);
            int n = leser.FieldCount;
            // A result with no columns is read as empty. The count limit repeats the LIMIT in the
            // SQL, so even a server that ignored it yields at most MaxProzesse rows.
            while (n > 0 && zeilen.Count < MaxProzesse && await leser.ReadAsync(ct).ConfigureAwait(false))
            {
                zeilen.Add(zeile(leser, n));
            }
        }
        catch (Exception e) when (IstAbfragefehler(e))
        {
            // A cancelled command often surfaces as a DbException. Without this line, a
            // cancellation would end up as an empty grid with an error text instead of an
            // OperationCanceledException.
            ct.ThrowIfCancellationRequested();
            // Der Grund ist eine Serverantwort; er wird entschärft und gekürzt.
            return (RasterFeld(kennung, beschriftung, spalten, Array.Empty<IReadOnlyList<string>>(),
                "Die Abfrage scheiterte: " + Dialoge.Kuerze(PgText.Entschaerfe(e.Message))),
                Skripte.IstUnbekannteFunktion(e));
        }
        // Success always reports false: the flag is about an unknown function only.
        return (RasterFeld(kennung, beschriftung, spalten, zeilen, null), false);
    }

    private static Dialogfeld RasterFeld(string kennung, string beschriftung, string[] spalten,
        IReadOnlyList<IReadOnlyList<string>> zeilen, string? grund)
    {
        // The same text goes in as both the original and the current value, so a fresh grid never
        // counts as changed.
        string text = Dialogfeld.RasterText(zeilen);
        return new Dialogfeld(kennung, beschriftung, Feldart.Raster, text, text, Rasterzeilen: zeilen,
            Rasterspalten: spalten, Grund: grund);
    }

    private static string? Z(DbDataReader l, int spalte, int n)
    {
        // An integer pid is formatted with the invariant culture, so it can be parsed back by
        // Nummer without separators.
        long? zahl = Leserhilfen.Zahl(l, spalte, n);
        return zahl is { } z ? z.ToString(CultureInfo.InvariantCulture) : null;
    }

    private static string? T(DbDataReader l, int spalte, int n) => Leserhilfen.TextGekuerzt(l, spalte, n, MaxName, true);

    /// <summary>
    /// Die Abfrage der Zeile, mit Kennwortregel und Kürzung (<see cref="Anzeigetext"/>).
    /// </summary>
    private static string? Abfrage(DbDataReader l, int spalte, int n)
        => Anzeigetext(Leserhilfen.TextGekuerzt(l, spalte, n, MaxTextLesen, false));

    private static string[] ProzessZeile(DbDataReader l, int n) => new[]
    {
        Z(l, SpalteNummer, n), T(l, 1, n), T(l, 2, n), T(l, 3, n), T(l, 4, n), BeginnText(l, SpalteBeginn, n),
        T(l, 6, n), T(l, 7, n), T(l, 8, n), Leserhilfen.Datum(l, 9, n), Leserhilfen.Datum(l, 10, n),
        Abfrage(l, SpalteAbfrage, n),
    };

    private static string[] WartendeZeile(DbDataReader l, int n) => new[]
    {
        Z(l, SpalteNummer, n), T(l, 1, n), T(l, 2, n), T(l, 3, n), T(l, 4, n),
        Leserhilfen.TextGekuerzt(l, 5, n, MaxListe, true), T(l, 6, n), T(l, 7, n), Abfrage(l, 8, n),
    };

    /// <summary>
    /// Was in der Zelle der Abfrage steht: eine Abfrage, die ein Kennwort enthalten kann
    /// (<see cref="Kennwortregel.KannKennwortEnthalten(string)"/>), wird ausgeblendet; ein
    /// langer Text wird auf <see cref="MaxText"/> Zeichen gekürzt, ohne ein Zeichenpaar zu trennen.
    /// </summary>
    internal static string? Anzeigetext(string? text)
    {
        if (text is null)
        {
            return null;
        }
        // The password check runs on the full text as read (up to MaxTextLesen, 4000 characters),
        // before the cut to 1000. A keyword after the first 1000 characters still hides the whole
        // cell.
        if (Kennwortregel.KannKennwortEnthalten(text))
        {
            return TextAusgeblendet;
        }
        if (text.Length <= MaxText)
        {
            return text;
        }
        // Vor einem Zeichenpaar gekürzt: ein allein stehendes erstes Zeichen eines Paares
        // wäre kein gültiger Text.
        int schnitt = text[MaxText - 2] is var lief && char.IsHighSurrogate(lief) ? MaxText - 2 : MaxText - 1;
        // The ellipsis is a single char and counts toward the 1000 characters.
        return text[..schnitt] + '…';
    }

    /// <summary>Die Prozess-ID des Knotens; null, wenn er keine gültige nennt.</summary>
    private static int? Nummer(Knoten knoten)
    {
        string? text = knoten.Objekt?.Name;
        // At most 10 characters, and NumberStyles.None rejects signs, spaces and separators.
        // Overflow past int.MaxValue still fails TryParse, and zero is refused as well.
        return text is not null && text.Length is > 0 and <= 10
            && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int wert) && wert > 0
            ? wert : null;
    }

    private static string? Beginn(Knoten knoten) => knoten.Merkmale is { } merkmale && merkmale.TryGetValue("anmeldezeit", out string? wert) ? wert : null;

    /// <summary>Ob ein Text nur aus den Zeichen eines Zeitpunkts besteht, so dass er als Beginn taugt.</summary>
    private static bool IstBeginn(string? text) => text is { Length: > 0 and <= MaxBeginn } && text.All(z => char.IsAsciiLetterOrDigit(z) || z is ' ' or '+' or '-' or '.' or '/' or ':');

    /// <summary>
    /// Either mark is enough. The connection check applies only while it is open, because ProcessID
    /// has no meaning on a closed connection.
    /// </summary>
    private static bool IstEigen(Sitzungskontext k, Knoten knoten, int nummer)
    {
        // Die eigene Sitzung: vom Knoten gekennzeichnet, oder die Prozess-ID der offenen
        // eigenen Verbindung.
        return knoten.Merkmale is { } merkmale && merkmale.TryGetValue("eigen", out string? eigen) && string.Equals(eigen, "1", StringComparison.Ordinal)
            || k.Verbindung is PgConnection { State: ConnectionState.Open } eigene && eigene.ProcessID == nummer;
    }

    /// <summary>
    /// Warum die Sitzung nicht Ziel eines Befehls sein kann; <c>null</c>, wenn sie es kann.
    /// </summary>
    private static string? Sperre(Sitzungskontext k, Knoten knoten)
    {
        int? nummer = Nummer(knoten);
        if (nummer is not { } pid)
        {
            return "Der Knoten nennt keine gültige Prozess-ID.";
        }
        if (IstEigen(k, knoten, pid))
        {
            return "Das ist die eigene Sitzung des Verwalters (PID " + pid.ToString(CultureInfo.InvariantCulture) + "); sie lässt sich nicht abbrechen oder beenden.";
        }
        string? beginn = Beginn(knoten);
        if (beginn is null)
        {
            return "Dem Knoten fehlt der Beginn der Sitzung (backend_start); ohne ihn könnte eine wiederverwendete PID getroffen werden.";
        }
        if (!IstBeginn(beginn))
        {
            return "Der Beginn der Sitzung (backend_start) im Knoten ist kein Zeitpunkt.";
        }
        return null;
    }

    /// <summary>
    /// Die Befehle „Abfrage abbrechen“ und „Prozess beenden“; gesperrt, mit Grund, ohne die
    /// Fähigkeit, beim Zugang von WellavikSQL und für die eigene Sitzung.
    /// </summary>
    internal static void Befehle(Sitzungskontext k, Knoten knoten, List<Befehl> liste)
    {
        string? grund = k.Faehigkeiten.Hat(Faehigkeit.Aktivitaet)
            ? k.Faehigkeiten.Server.IstWellavikSql ? GrundWellavikSql : Sperre(k, knoten)
            : k.Faehigkeiten.Gruende.TryGetValue(Faehigkeit.Aktivitaet, out string? g) && !string.IsNullOrWhiteSpace(g) ? g : "Der Server unterstützt den Aktivitätsmonitor nicht.";
        bool gesperrt = grund is not null;
        // The cancel statement is built right away, but only when the command is not locked. A
        // null grund means Sperre returned null, which proves that Nummer and Beginn are present,
        // so the two null-forgiving operators hold. When it is locked, the target gets an empty
        // text and is never built.
        liste.Add(new Befehl("prozess.abbrechen", "Abfrage abbrechen (pg_cancel_backend)", new AbfrageZiel(gesperrt ? string.Empty : SignalText("pg_cancel_backend", Nummer(knoten)!.Value, Beginn(knoten)!), false), !gesperrt, grund));
        // Terminating is not built here. It goes through SkriptAsync, which queries the session
        // again and checks the user's rights before it returns the statement.
        liste.Add(new Befehl("prozess.beenden", "Prozess beenden (pg_terminate_backend)", new SkriptZiel(Skriptart.Beenden), !gesperrt, grund));
    }

    /// <summary>
    /// Die Anweisung von „Prozess beenden“, nach denselben Sperren wie <see cref="Befehle"/>, und
    /// nur, wenn die Sitzung noch dieselbe ist und der eigene Benutzer sie beenden darf.
    /// </summary>
    internal static async ValueTask<string> SkriptAsync(Sitzungskontext k, Knoten objekt, Skriptart art, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Only a preview exists. The statement is shown to the user, not run from here.
        if (art != Skriptart.Beenden)
        {
            throw new NotSupportedException($"Für {objekt.Art} gibt es kein Skript der Art {art}.");
        }
        Verlange(k);
        // Checked before the pid, so this access always gives the same reason as the locked
        // command.
        if (k.Faehigkeiten.Server.IstWellavikSql)
        {
            throw new InvalidOperationException(GrundWellavikSql);
        }
        int nummer = Nummer(objekt) ?? throw new ArgumentException("Dem Knoten \"" + objekt.Kennung + "\" fehlt eine gültige Prozess-ID.", nameof(objekt));
        if (IstEigen(k, objekt, nummer))
        {
            // Nummer is valid here and IstEigen is true, so Sperre returns the own-session text
            // and never null.
            throw new InvalidOperationException(Sperre(k, objekt)!);
        }
        string beginn = Beginn(objekt) ?? throw new ArgumentException($"Das Merkmal \"anmeldezeit\" des Knotens \"{objekt.Kennung}\" fehlt oder ist kein Zeitpunkt (backend_start).", nameof(objekt));
        // A present but malformed beginning gets the same message as a missing one.
        if (!IstBeginn(beginn))
        {
            throw new ArgumentException($"Das Merkmal \"anmeldezeit\" des Knotens \"{objekt.Kennung}\" fehlt oder ist kein Zeitpunkt (backend_start).", nameof(objekt));
        }
        string nummerText = nummer.ToString(CultureInfo.InvariantCulture);
        // The pid is an int formatted with the invariant culture, so joining it into the text
        // yields only digits.
        List<object[]> zeilen = await Skripte.LiesAsync(k.Verbindung, "SELECT a.backend_start, a.usename, r.rolsuper FROM pg_catalog.pg_stat_activity AS a LEFT JOIN pg_catalog.pg_roles AS r ON r.rolname = a.usename WHERE a.pid = " + nummerText, Array.Empty<string>(), ct, MaxName).ConfigureAwait(false);
        // No row means the pid is gone. This is checked before the beginning, so that message is
        // never mixed up with a reused pid.
        if (zeilen.Count == 0)
        {
            throw new InvalidOperationException("Die Sitzung " + nummerText + " gibt es nicht (mehr); nichts beendet.");
        }
        var kopf = zeilen[0];
        // The stored beginning and the current backend_start are compared as text. This only
        // matches if both went through BeginnText: UTC, six fractional digits, "+00". A node
        // beginning in any other spelling of the same instant is refused as "not the same
        // session".
        if (!string.Equals(BeginnText(Dialoge.Zelle(kopf, 0)), beginn, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Die Sitzung " + nummerText + " ist nicht mehr dieselbe (anderer Beginn: die PID wurde neu vergeben); nichts beendet.");
        }
        // A server marked with the feature "superuser" = "1" skips the owner and role checks
        // entirely.
        if (!(k.Faehigkeiten.Server.Merkmale.TryGetValue("superuser", out string? hatRecht) && hatRecht == "1"))
        {
            string? benutzer = Skripte.Text(Dialoge.Zelle(kopf, 1), 512);
            // A session with no user (NULL usename), or one owned by a superuser, is refused
            // unless the caller is a superuser. The LEFT JOIN gives rolsuper NULL for an unknown
            // role, and that does not count as true.
            if (benutzer is null || Dialoge.Wahr(Dialoge.Zelle(kopf, 2)) is true)
            {
                throw new InvalidOperationException("Die Sitzung " + nummerText + " gehört einem Superuser oder keinem Benutzer; nur ein Superuser darf sie beenden.");
            }
            // The user name is passed as the parameter $1, not joined into the text. It comes from
            // the server and may contain any characters.
            List<object[]> abfrage = await Skripte.LiesAsync(k.Verbindung, "SELECT pg_catalog.pg_has_role(current_user, $1, 'USAGE')", new string[] { benutzer }, ct, Skripte.MaxText).ConfigureAwait(false);
            // Either the current user has USAGE on the session's role, or the capability
            // SitzungBeenden is there. Only when both are missing is the statement
            // refused.
            if (!(abfrage.Count == 1 && Dialoge.Wahr(Dialoge.Zelle(abfrage[0], 0)) is true) && !k.Faehigkeiten.Hat(Faehigkeit.SitzungBeenden))
            {
                throw new InvalidOperationException("Die Sitzung " + nummerText + " gehört einer anderen Rolle; sie zu beenden braucht ihre Rechte (pg_has_role … USAGE), pg_signal_backend oder Superuser.");
            }
        }
        return SignalText("pg_terminate_backend", nummer, beginn);
    }

    /// <summary>
    /// Die Anweisung eines Signals an eine Sitzung: der Beginn der Sitzung steht im <c>WHERE</c>,
    /// damit eine neu vergebene PID nicht getroffen wird, und die eigene Sitzung ist ausgenommen;
    /// trifft sie keine Zeile, erklärt das der Hinweis am Ende.
    /// </summary>
    internal static string SignalText(string funktion, int pid, string beginn)
    {
        // The function name is joined into the SQL as it stands, so only these two names are
        // accepted.
        if (!(funktion == "pg_cancel_backend" || funktion == "pg_terminate_backend"))
        {
            throw new ArgumentException("Nur pg_cancel_backend und pg_terminate_backend.", nameof(funktion));
        }
        if (!IstBeginn(beginn))
        {
            throw new ArgumentException("Der Beginn der Sitzung (backend_start) ist kein Zeitpunkt.", nameof(beginn));
        }
        string spalte = funktion == "pg_cancel_backend" ? "abgebrochen" : "beendet";
        // The own session is excluded in SQL as well (pg_backend_pid). The statement may run on a
        // different connection than the one IstEigen checked. The beginning goes in as a quoted
        // literal cast to timestamptz, so the ordinal text from BeginnText is compared as a point
        // in time by the server.
        return "SELECT a.pid, pg_catalog." + funktion + "(a.pid) AS " + spalte + " FROM pg_catalog.pg_stat_activity AS a WHERE a.pid = " + pid.ToString(CultureInfo.InvariantCulture) + " AND a.backend_start = "
            + PgText.Literal(beginn) + "::timestamptz AND a.pid <> pg_catalog.pg_backend_pid();\n-- " + HinweisNullZeilen + "\n";
    }
}
