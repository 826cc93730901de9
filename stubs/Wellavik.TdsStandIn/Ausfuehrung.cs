/*
 * Runs T-SQL text on an in-memory SQLite database instead of a SQL Server engine, so only the
 * forms matched here and what SQLite itself parses succeed, and the results go back as TDS tokens.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using SQLitePCL;

namespace Wellavik.TdsStandIn;

/// <summary>Wie eine Anweisungsfolge endete.</summary>
internal enum Ausgang { Gut, Fehler, Abbruch }

/// <summary>Die Ausführung eines Textes auf SQLite, Anweisung für Anweisung, mit den Ergebnissen als Token.</summary>
internal sealed partial class Sitzung
{
    /// <summary>Zeilen, die vor der Spaltenbeschreibung gelesen werden, um Spalten ohne Deklaration einen Typ zu geben.</summary>
    private const int Vorschau = 50;

    [GeneratedRegex(@"\bSET\s+([A-Z_]+)\s+(ON|OFF)\b\s*;?|\bPRINT\s+N?'((?:[^']|'')*)'\s*;?", RegexOptions.IgnoreCase)]
    private static partial Regex SetOderPrint();

    [GeneratedRegex(@"^\s*USE\s+(?:\[((?:[^\]]|\]\])+)\]|(\w+))\s*;?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex Use();

    [GeneratedRegex(@"^\s*THROW\s+(\d+)\s*,\s*N?'((?:[^']|'')*)'\s*,\s*(\d+)\s*;?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex Throw();

    [GeneratedRegex(@"^\s*WAITFOR\s+DELAY\s+'(\d{1,2}:\d{2}:\d{2}(?:\.\d+)?)'\s*;?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex Warte();

    [GeneratedRegex(@"^\s*INSERT\s+BULK\s+(.+?)\s*\(", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex InsertBulk();

    [GeneratedRegex(@"^\s*(INSERT|UPDATE|DELETE|REPLACE|WITH)\b", RegexOptions.IgnoreCase)]
    private static partial Regex Aenderung();

    [GeneratedRegex(@"\(\s*max\s*\)", RegexOptions.IgnoreCase)]
    private static partial Regex Max();

    /// <summary>
    /// Führt den Text aus. Die Optionen <c>SET name ON|OFF</c> (FMTONLY, NOCOUNT; die übrigen ohne Wirkung) und
    /// <c>PRINT 'text'</c> (als INFO) werden herausgetrennt; die Stücke dazwischen gehen Anweisung für Anweisung an SQLite. <paramref name="fertig"/>
    /// nimmt das DONE jeder Anweisung (Status, Befehl, Zeilen).
    /// </summary>
    private async Task<Ausgang> FuehreAusAsync(string text, IReadOnlyDictionary<string, object?> werte, Action<int, int, long> fertig)
    {
        var stelle = 0;
        foreach (Match option in SetOderPrint().Matches(text))
        {
            var ausgang = await StueckAsync(text[stelle..option.Index], werte, fertig);
            if (ausgang != Ausgang.Gut) return ausgang;
            if (option.Groups[3].Success) _antwort.Meldung(0xAB, 0, 1, 0, option.Groups[3].Value.Replace("''", "'"));
            var an = option.Groups[2].Value.Equals("ON", StringComparison.OrdinalIgnoreCase);
            switch (option.Groups[1].Value.ToUpperInvariant())
            {
                case "FMTONLY": _nurFormat = an; break;
                case "NOCOUNT": _ohneZaehlung = an; break;
            }
            stelle = option.Index + option.Length;
        }
        return await StueckAsync(text[stelle..], werte, fertig);
    }

    /// <summary>Ein Stück ohne SET-Optionen: die Sonderfälle des Ersatzes oder die Anweisungen für SQLite.</summary>
    private async Task<Ausgang> StueckAsync(string sql, IReadOnlyDictionary<string, object?> werte, Action<int, int, long> fertig)
    {
        if (string.IsNullOrWhiteSpace(sql)) return Ausgang.Gut;
        // Any database name is accepted and only echoed in an ENVCHANGE; the SQLite data stays the
        // same, whereas SQL Server fails on a database that does not exist.
        if (Use().Match(sql) is { Success: true } use)
        {
            var alt = _datenbank;
            _datenbank = use.Groups[1].Success ? use.Groups[1].Value.Replace("]]", "]") : use.Groups[2].Value;
            _antwort.Umgebung(1, _datenbank, alt);
            fertig(0, 0, 0);
            return Ausgang.Gut;
        }
        // Any error number is taken and a state above 255 is cut to 255, whereas SQL Server
        // rejects THROW numbers below 50000 and states above 255.
        if (Throw().Match(sql) is { Success: true } wurf)
            return Fehler(fertig, int.Parse(wurf.Groups[1].Value, CultureInfo.InvariantCulture), wurf.Groups[2].Value.Replace("''", "'"),
                (byte)Math.Min(255, int.Parse(wurf.Groups[3].Value, CultureInfo.InvariantCulture)));
        // Only DELAY with a literal time is handled; WAITFOR TIME, or DELAY with a variable, goes
        // on to SQLite, which fails on it.
        if (Warte().Match(sql) is { Success: true } warte)
        {
            var dauer = TimeSpan.Parse(warte.Groups[1].Value, CultureInfo.InvariantCulture);
            var uhr = Stopwatch.StartNew();
            while (uhr.Elapsed < dauer)
            {
                if (Abgebrochen()) return Ausgang.Abbruch;
                await Task.Delay(10);
            }
            fertig(0, 0, 0);
            return Ausgang.Gut;
        }
        if (InsertBulk().Match(sql) is { Success: true } bulk)
        {
            _massenziel = bulk.Groups[1].Value;
            fertig(0, 0, 0);
            return Ausgang.Gut;
        }

        // SQLite nimmt „(max)“ in einem Typnamen nicht; „(-1)“ geht und heisst hier dasselbe.
        var rest = AlsSqlite(Max().Replace(sql, "(-1)"));
        while (!string.IsNullOrWhiteSpace(rest))
        {
            if (Abgebrochen()) return Ausgang.Abbruch;
            var rc = raw.sqlite3_prepare_v2(_db, rest, out sqlite3_stmt anweisung, out string folgt);
            using (anweisung)
            {
                if (rc != raw.SQLITE_OK) return SqliteFehler(fertig, rc);
                if (anweisung is null || anweisung.IsInvalid) return Ausgang.Gut; // nur Kommentar oder Leerraum
                var ausgang = await AnweisungAsync(anweisung, werte, fertig);
                if (ausgang != Ausgang.Gut) return ausgang;
            }
            rest = folgt;
        }
        return Ausgang.Gut;
    }

    private async Task<Ausgang> AnweisungAsync(sqlite3_stmt anweisung, IReadOnlyDictionary<string, object?> werte, Action<int, int, long> fertig)
    {
        for (var i = 1; i <= raw.sqlite3_bind_parameter_count(anweisung); i++)
        {
            var name = raw.sqlite3_bind_parameter_name(anweisung, i).utf8_to_string();
            if (name is null || !werte.TryGetValue(name, out var wert))
                return Fehler(fertig, EigenerFehler, $"Die Variable „{name}“ ist nicht deklariert.");
            _ = wert switch
            {
                null => raw.sqlite3_bind_null(anweisung, i),
                long zahl => raw.sqlite3_bind_int64(anweisung, i, zahl),
                double komma => raw.sqlite3_bind_double(anweisung, i, komma),
                byte[] bytes => raw.sqlite3_bind_blob(anweisung, i, bytes),
                _ => raw.sqlite3_bind_text(anweisung, i, Convert.ToString(wert, CultureInfo.InvariantCulture)),
            };
        }

        var spalten = raw.sqlite3_column_count(anweisung);
        if (spalten == 0)
        {
            if (_nurFormat) { fertig(0, 0, 0); return Ausgang.Gut; }
            int rc;
            while ((rc = raw.sqlite3_step(anweisung)) == raw.SQLITE_ROW) { }
            if (rc != raw.SQLITE_DONE) return Abgebrochen() ? Ausgang.Abbruch : SqliteFehler(fertig, rc);
            var aenderung = raw.sqlite3_stmt_readonly(anweisung) == 0 && Aenderung().IsMatch(raw.sqlite3_sql(anweisung).utf8_to_string() ?? string.Empty);
            fertig(aenderung && !_ohneZaehlung ? Zaehlung : 0, 0, aenderung ? raw.sqlite3_changes(_db) : 0);
            return Ausgang.Gut;
        }

        // Eine Ergebnismenge: Typen aus der Deklaration der Tabellenspalte, sonst aus den ersten Zeilen.
        var typen = new Spaltentyp?[spalten];
        var namen = new string[spalten];
        for (var i = 0; i < spalten; i++)
        {
            typen[i] = Spaltentyp.AusDeklaration(raw.sqlite3_column_decltype(anweisung, i).utf8_to_string());
            var name = raw.sqlite3_column_name(anweisung, i).utf8_to_string() ?? string.Empty;
            namen[i] = name.Length > 128 ? name[..128] : name;
        }
        var vorab = new List<object?[]>();
        var schritt = raw.SQLITE_DONE;
        if (!_nurFormat)
        {
            while (vorab.Count < Vorschau && (schritt = raw.sqlite3_step(anweisung)) == raw.SQLITE_ROW) vorab.Add(Zeile(anweisung, spalten));
            if (schritt is not (raw.SQLITE_ROW or raw.SQLITE_DONE)) return Abgebrochen() ? Ausgang.Abbruch : SqliteFehler(fertig, schritt);
        }
        var fest = new Spaltentyp[spalten];
        // Unlike SQL Server, a column without a declared type gets its type from the values of up
        // to 50 prefetched rows, so the same expression can be described differently from run to
        // run.
        for (var i = 0; i < spalten; i++) fest[i] = typen[i] ?? Spaltentyp.AusWerten(vorab.Select(z => z[i]));

        _antwort.Byte(0x81);
        _antwort.U16(spalten);
        for (var i = 0; i < spalten; i++)
        {
            _antwort.I32(0);
            // Every column is described as nullable, even one declared NOT NULL.
            _antwort.U16(0x0009); // nullbar, Schreibbarkeit unbekannt
            fest[i].SchreibeTypinfo(_antwort);
            _antwort.BText(namen[i]);
        }

        long anzahl = 0;
        try
        {
            foreach (var zeile in vorab)
            {
                if (Abgebrochen()) return Ausgang.Abbruch;
                SchreibeZeile(fest, zeile);
                anzahl++;
                await _antwort.SchiebeAsync();
            }
            while (schritt == raw.SQLITE_ROW)
            {
                if (Abgebrochen()) return Ausgang.Abbruch;
                schritt = raw.sqlite3_step(anweisung);
                if (schritt == raw.SQLITE_DONE) break;
                if (schritt != raw.SQLITE_ROW) return Abgebrochen() ? Ausgang.Abbruch : SqliteFehler(fertig, schritt);
                SchreibeZeile(fest, Zeile(anweisung, spalten));
                anzahl++;
                await _antwort.SchiebeAsync();
            }
        }
        catch (Umwandlungsfehler e)
        {
            return Fehler(fertig, EigenerFehler, e.Message);
        }
        fertig(_ohneZaehlung || _nurFormat ? 0 : Zaehlung, BefehlSelect, anzahl);
        return Ausgang.Gut;
    }

    private static object?[] Zeile(sqlite3_stmt anweisung, int spalten)
    {
        var zeile = new object?[spalten];
        for (var i = 0; i < spalten; i++)
        {
            zeile[i] = raw.sqlite3_column_type(anweisung, i) switch
            {
                raw.SQLITE_INTEGER => raw.sqlite3_column_int64(anweisung, i),
                raw.SQLITE_FLOAT => raw.sqlite3_column_double(anweisung, i),
                raw.SQLITE_TEXT => raw.sqlite3_column_text(anweisung, i).utf8_to_string(),
                raw.SQLITE_BLOB => raw.sqlite3_column_blob(anweisung, i).ToArray(),
                _ => null,
            };
        }
        return zeile;
    }

    /// <summary>Eine ROW: erst alle Werte wandeln, dann schreiben, damit ein Fehler keine halbe Zeile hinterlässt.</summary>
    private void SchreibeZeile(Spaltentyp[] typen, object?[] zeile)
    {
        var werte = new object?[zeile.Length];
        for (var i = 0; i < zeile.Length; i++) werte[i] = typen[i].Wandle(zeile[i]);
        _antwort.Byte(0xD1);
        for (var i = 0; i < zeile.Length; i++) typen[i].SchreibeWert(_antwort, werte[i]);
    }

    /// <summary>
    /// The error number is SQLite's extended or primary result code, not a SQL Server error number.
    /// </summary>
    private Ausgang SqliteFehler(Action<int, int, long> fertig, int rc)
        => Fehler(fertig, raw.sqlite3_extended_errcode(_db) is var nummer and not 0 ? nummer : rc, raw.sqlite3_errmsg(_db).utf8_to_string() ?? "SQLite-Fehler");

    /// <summary>ERROR (Klasse 16, wenn nicht anders genannt) und das DONE mit dem Fehlerbit.</summary>
    private Ausgang Fehler(Action<int, int, long> fertig, int nummer, string text, byte zustand = 1)
    {
        _antwort.Meldung(0xAA, nummer, zustand, 16, text);
        fertig(Fehlerbit, 0, 0);
        return Ausgang.Fehler;
    }
}
