/*
 * Tests core rules that need no connection: checking and normalizing query options against their
 * definitions, validating new names, filtering and capping profiler events, turning session
 * samples into login, query and logout events, round-tripping grid text, formatting values, and
 * computing plan costs. Each test feeds fixed inputs and compares exact outputs.
 */
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Tests;

public class KernregelnTests
{
    /// <summary>
    /// The three definitions cover the three option kinds: a boolean, a number from 0 to 1000, and
    /// a choice between two values.
    /// </summary>
    private static readonly Abfrageoption[] Optionen =
    [
        new("NOCOUNT", "Ausführung", "Zeilenzahl aus", Optionsart.Wahrheit, "0"),
        new("ROWCOUNT", "Ausführung", "Zeilenlimit", Optionsart.Zahl, "0", Minimum: 0, Maximum: 1000),
        new("ISOLATION", "Ausführung", "Isolation", Optionsart.Auswahl, "READ COMMITTED", ["READ COMMITTED", "SERIALIZABLE"]),
    ];

    [Fact]
    public void Abfrageoptionen_werden_geprueft_und_vereinheitlicht()
    {
        var werte = Abfrageoptionen.Pruefe(Optionen, new Dictionary<string, string>
        {
            ["NOCOUNT"] = "True", ["ROWCOUNT"] = " +007 ", ["ISOLATION"] = "serializable",
        });
        // "True" becomes "1", " +007 " is trimmed and read as "7", and "serializable" takes the
        // spelling from the definition.
        Assert.Equal(("1", "7", "SERIALIZABLE"), (werte["NOCOUNT"], werte["ROWCOUNT"], werte["ISOLATION"]));
    }

    /// <summary>
    /// Each case breaks one rule: an unknown key, text that is not a boolean, a value above the
    /// maximum of 1000, a non-integer, and a value outside the list.
    /// </summary>
    [Theory]
    [InlineData("UNBEKANNT", "1")]
    [InlineData("NOCOUNT", "ja")]
    [InlineData("ROWCOUNT", "1001")]
    [InlineData("ROWCOUNT", "1.5")]
    [InlineData("ISOLATION", "SNAPSHOT")]
    public void Abfrageoptionen_lehnen_falsche_Werte_ab(string schluessel, string wert) =>
        Assert.Throws<ArgumentException>(() =>
            Abfrageoptionen.Pruefe(Optionen, new Dictionary<string, string> { [schluessel] = wert }));

    [Fact]
    public void Umbenennung_prueft_Leerraum_Steuerzeichen_und_Laenge()
    {
        // "neue Tabelle" has exactly 12 characters, so it fits 12. "Größe" has 5 characters but 7
        // UTF-8 bytes, so it fails a byte limit of 6. A leading space and a tab are both rejected.
        Assert.Equal("neue Tabelle", Umbenennung.PruefeName("neue Tabelle", 12));
        Assert.Throws<ArgumentException>(() => Umbenennung.PruefeName(" x", 10));
        Assert.Throws<ArgumentException>(() => Umbenennung.PruefeName("a\tb", 10));
        Assert.Equal("Größe", Umbenennung.PruefeName("Größe", 5));
        Assert.Throws<ArgumentException>(() => Umbenennung.PruefeName("Größe", 6, inBytes: true));
    }

    private static Profilerereignis Ereignis(string art, double? dauer, string? text = "select 1") =>
        new(art, DateTimeOffset.UnixEpoch, 1, "db", "anna", "app", "pc", text, dauer, null, null, null, null, null, []);

    [Fact]
    public void Profilerfilter_waehlt_Arten_und_Mindestdauer_und_kappt()
    {
        // Kinds match without regard to case. The 10 ms minimum drops the 5 ms event and the one
        // with no duration, and the login kind is not in the list.
        var o = new Profileroptionen(["SQL_BATCH"], "", "", "", 10, "SELECT");
        var (treffer, ueber) = Profilerfilter.Filtere(
            [Ereignis("sql_batch", 12), Ereignis("sql_batch", 5), Ereignis("sql_batch", null), Ereignis("login", 50)], o);
        Assert.Equal(12, Assert.Single(treffer).DauerMs);
        Assert.Equal(0, ueber);

        var viele = Enumerable.Repeat(Ereignis("x", 1, new string('a', Profilerfilter.MaxTextlaenge + 5)), Profilerfilter.MaxJeAbruf + 3).ToList();
        (treffer, ueber) = Profilerfilter.Filtere(viele, new Profileroptionen([], "", "", "", null, ""));
        // An empty kind list lets every event through. Events beyond MaxJeAbruf are only counted
        // in ueber (3 here), and long text is cut to one character more than MaxTextlaenge.
        Assert.Equal((Profilerfilter.MaxJeAbruf, 3), (treffer.Count, ueber));
        Assert.Equal(Profilerfilter.MaxTextlaenge + 1, treffer[0].Text!.Length);
    }

    [Fact]
    public void Stichprobenvergleich_meldet_Anmeldung_Abfragen_und_Abmeldung()
    {
        var t0 = new DateTimeOffset(2026, 1, 1, 10, 0, 0, TimeSpan.Zero);
        Stichprobe Probe(long sitzung, bool aktiv, DateTimeOffset? beginn, DateTimeOffset? ende = null) =>
            new(sitzung, "db", "anna", "app", "pc", beginn, ende, aktiv, "select 1", null);
        var vergleich = new Stichprobenvergleich();
        // The first sample only sets the baseline, so an idle known session reports nothing.
        Assert.Empty(vergleich.Vergleiche([Probe(1, false, null)], t0));

        var zweite = vergleich.Vergleiche([Probe(1, true, t0.AddSeconds(1)), Probe(2, false, null)], t0.AddSeconds(2));
        // Session 1 now shows a start, which gives abfrage_begonnen, and the unseen session 2
        // gives anmeldung.
        Assert.Equal(["abfrage_begonnen", "anmeldung"], zweite.Select(e => e.Ereignis));

        // Derselbe Beginn innerhalb der Toleranz ist dieselbe Abfrage; ihr Ende trägt die Dauer.
        var dritte = vergleich.Vergleiche([Probe(1, false, t0.AddSeconds(2), t0.AddSeconds(4))], t0.AddSeconds(5));
        // The duration is counted from the first start seen: t0+4 minus t0+1 gives 3000 ms.
        // Session 2 is missing from the sample, so it logs out.
        Assert.Equal(["abfrage_beendet", "abmeldung"], dritte.Select(e => e.Ereignis));
        Assert.Equal(3000, dritte[0].DauerMs);
        Assert.Equal(2, dritte[1].Sitzung);
    }

    [Fact]
    public void Rastertext_haelt_null_leer_und_Steuerzeichen_auseinander()
    {
        // The cells cover a tab, null, empty text, a literal backslash-N, a newline and a lone
        // backslash, and the round trip must return each of them unchanged; null text gives no
        // rows.
        IReadOnlyList<IReadOnlyList<string?>> zeilen = [["a\tb", null, ""], ["c\\N", "x\ny", "\\"]];
        var text = Dialogfeld.RasterText(zeilen);
        var zurueck = Dialogfeld.RasterAusText(text);
        Assert.Equal(zeilen.Select(z => z.ToArray()), zurueck.Select(z => z.ToArray()));
        Assert.Empty(Dialogfeld.RasterAusText(null));
    }

    [Fact]
    public void Werttext_schreibt_kulturunabhaengig_und_kuerzt()
    {
        Assert.Null(Werttext.Text(DBNull.Value, 10));
        Assert.Equal("1", Werttext.Text(true, 10));
        Assert.Equal("1.5", Werttext.Text(1.5m, 10));
        // Times get seven fractional digits, so 6 ms is written as .0060000. Bytes {1,2,3} with a
        // limit of 6 give "0x0102", because the prefix counts toward the limit. "abcdef" with a
        // limit of 3 gives "abc" with no ellipsis.
        Assert.Equal("2026-01-02 03:04:05.0060000", Werttext.Text(new DateTime(2026, 1, 2, 3, 4, 5, 6), 100));
        Assert.Equal("0x0102", Werttext.Text(new byte[] { 1, 2, 3 }, 6));
        Assert.Equal("abc", Werttext.Text("abcdef", 3));
        Assert.True(Werttext.IstZahl(typeof(decimal)));
        Assert.False(Werttext.IstZahl(typeof(string)));
    }

    [Fact]
    public void Planbau_rechnet_eigene_Kosten_und_erkennt_die_Anweisung()
    {
        // Own cost is the node cost minus the children's costs: 10 - 4 = 6. 3 - 4 would be
        // negative, so it gives 0, and a child without a cost makes the parent's own cost null.
        var kind = Planbau.Knoten("Scan", "", "t", 4, 1, null, null, [], []);
        Assert.Equal(6, Planbau.Knoten("Join", "", null, 10, 1, null, null, [], [kind]).Kosten);
        Assert.Equal(0, Planbau.Knoten("Join", "", null, 3, 1, null, null, [], [kind]).Kosten);
        var ohneKosten = Planbau.Knoten("Scan", "", "t", null, 1, null, null, [], []);
        Assert.Null(Planbau.Knoten("Join", "", null, 10, 1, null, null, [], [ohneKosten]).Kosten);
        // Comments and an opening parenthesis are skipped, and even "select1" counts as SELECT.
        // Text with nothing but ";" gives the generic "Anweisung".
        Assert.Equal("SELECT", Planbau.Anweisungsart("-- x\n/* y */ (select1 from t)"));
        Assert.Equal("Anweisung", Planbau.Anweisungsart("  ;"));
    }
}
