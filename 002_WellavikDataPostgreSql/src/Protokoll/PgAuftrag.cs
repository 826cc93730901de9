/*
 * Turns one command or a batch of commands into a list of server statements, each tagged with the
 * index of the command it came from, and keeps per-run bookkeeping for them. Fuer builds the list
 * through Plane, which splits the text with PgBefehlstext.Zerlege or, for a stored procedure,
 * builds a single CALL. Passt lets a cached single-command plan be reused while its text, kind,
 * backslash mode, prepare flag and parameter objects still match. During a run, Beginne resets the
 * counters, and Fertig, Ausgaben and Fehler then route row counts, output values and errors back
 * to the owning command through that index. Merker and VergissFormate fill and prune the
 * connection's PgFormate cache.
 */
using System.Data;
using System.Globalization;
using System.Text;

namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>
/// Ein Befehl oder ein Stapel von Befehlen, zerlegt in die Anweisungen, die an den Server gehen.
/// </summary>
internal sealed class PgAuftrag
{
    /// <summary>
    /// One parameter collection per command, indexed by the Befehl number stored in each statement;
    /// a single command has exactly one.
    /// </summary>
    private readonly PgParameterCollection[] _sammlungen;
    /// <summary>
    /// Null for a single command. Passt rejects any plan where this is set, so batch plans are
    /// never reused, and Fertig and Fehler only attribute results when it is set.
    /// </summary>
    private readonly PgBatchCommand[]? _befehle;
    /// <summary>
    /// Per-command flags, cleared by Beginne: this one makes Ausgaben fill a command's outputs only
    /// once, and the next one records whether a row count has already been added for that command.
    /// </summary>
    private readonly bool[] _ausgabenGefuellt;
    private readonly bool[] _gezaehlt;
    /// <summary>
    /// This field and the ones below it form the snapshot that Passt compares against; only the
    /// single-command Fuer sets them, so a batch plan keeps their defaults.
    /// </summary>
    private CommandType _art;
    private bool _rueckstrich;
    private PgFormate? _formate;
    private string _text = string.Empty;
    private PgParameter[] _parameter = [];
    private string[] _namen = [];
    private ParameterDirection[] _richtungen = [];

    private PgAuftrag(List<PgAnweisung> anweisungen, PgParameterCollection[] sammlungen, PgBatchCommand[]? befehle, bool vorbereiten)
    {
        Anweisungen = anweisungen;
        _sammlungen = sammlungen;
        _befehle = befehle;
        Vorbereiten = vorbereiten;
        _ausgabenGefuellt = new bool[sammlungen.Length];
        _gezaehlt = new bool[sammlungen.Length];
        // Bound once here, so every read of Merker returns the same delegate instance.
        Merker = Beschrieben;
    }

    /// <summary>
    /// Nimmt die Beschreibung einer Anweisung entgegen und merkt ihre Ergebnisformate.
    /// </summary>
    public Action<int, PgSpalte[]> Merker { get; }

    /// <summary>Der Zwischenspeicher der Ergebnisformate der laufenden Verbindung.</summary>
    public PgFormate? Formate { get => _formate; set => _formate = value; }

    private void Beschrieben(int anweisung, PgSpalte[] spalten)
    {
        PgFormate? formate = _formate;
        // Only statements without a prepared statement feed the cache. The uint cast turns a
        // negative index into a huge value, so one comparison rejects both ends, e.g. -1 becomes
        // 4294967295.
        if (formate is not null && (uint)anweisung < (uint)Anweisungen.Count && Anweisungen[anweisung].Vorbereitet is null)
        {
            formate.Merke(Anweisungen[anweisung].Schluessel, spalten);
        }
    }

    /// <summary>
    /// Prüft, ob der Auftrag zum Befehl und zu seinen Parametern passt, damit er aus dem Zwischenspeicher verwendet wird.
    /// </summary>
    public bool Passt(string text, CommandType art, PgParameterCollection parameter, PgSitzung sitzung, bool vorbereiten)
    {
        // The backslash mode is compared because Zerlege splits the text differently when
        // standard_conforming_strings is off; a plan made under the other setting could cut the
        // text in the wrong places.
        if (_befehle is not null || vorbereiten != Vorbereiten || art != _art || Rueckstrich(sitzung) != _rueckstrich || !string.Equals(text, _text, StringComparison.Ordinal))
        {
            return false;
        }

        List<PgParameter> liste = parameter.Liste;
        if (liste.Count != _parameter.Length)
        {
            return false;
        }

        for (int i = 0; i < _parameter.Length; i++)
        {
            PgParameter p = liste[i];
            // Identity, not equality: a replaced parameter object with the same name still forces
            // a rebuild. Direction matters because Aufruf turns Output parameters into a literal
            // NULL.
            if (!ReferenceEquals(p, _parameter[i]) || !string.Equals(p.ParameterName, _namen[i], StringComparison.Ordinal) || p.Direction != _richtungen[i])
            {
                return false;
            }
        }

        foreach (PgAnweisung anweisung in Anweisungen)
        {
            // Even with identical parameters, each statement must still report TypenGleich,
            // otherwise the plan is built anew.
            if (!anweisung.TypenGleich())
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Ob der Server Rückstriche in Zeichenketten als Fluchtzeichen liest (standard_conforming_strings = off).</summary>
    internal static bool Rueckstrich(PgSitzung sitzung)
    {
        // A missing setting counts as on, so the result is false.
        return sitzung.Parameter.TryGetValue("standard_conforming_strings", out string? wert) && string.Equals(wert, "off", StringComparison.OrdinalIgnoreCase);
    }

    public List<PgAnweisung> Anweisungen { get; }

    public bool Vorbereiten { get; }

    /// <summary>
    /// Baut einen Auftrag für einen einzelnen Befehl.
    /// </summary>
    public static PgAuftrag Fuer(string text, CommandType art, PgParameterCollection parameter, PgSitzung sitzung, bool vorbereiten)
    {
        List<PgAnweisung> anweisungen = [];
        // A single command is always command 0.
        Plane(anweisungen, text, art, parameter, sitzung, 0);

        List<PgParameter> liste = parameter.Liste;
        string[] namen = new string[liste.Count];
        ParameterDirection[] richtungen = new ParameterDirection[liste.Count];
        for (int i = 0; i < liste.Count; i++)
        {
            namen[i] = liste[i].ParameterName;
            richtungen[i] = liste[i].Direction;
        }

        // The parameter list is copied, so later changes to the collection cannot alter the
        // snapshot that Passt compares.
        return new PgAuftrag(anweisungen, [parameter], null, vorbereiten) { _text = text, _art = art, _rueckstrich = Rueckstrich(sitzung), _parameter = [.. liste], _namen = namen, _richtungen = richtungen };
    }

    /// <summary>
    /// Baut einen Auftrag für einen Stapel von Befehlen.
    /// </summary>
    public static PgAuftrag Fuer(PgBatchCommand[] befehle, PgSitzung sitzung, bool vorbereiten)
    {
        List<PgAnweisung> anweisungen = [];
        PgParameterCollection[] sammlungen = new PgParameterCollection[befehle.Length];
        for (int i = 0; i < befehle.Length; i++)
        {
            PgBatchCommand befehl = befehle[i];
            // The error gives a 1-based position, e.g. an empty third command reports "Der Befehl
            // 3".
            if (string.IsNullOrWhiteSpace(befehl.CommandText))
            {
                throw new InvalidOperationException($"Der Befehl {i + 1} des Stapels hat keinen Text.");
            }

            sammlungen[i] = befehl.Parameters;
            Plane(anweisungen, befehl.CommandText, befehl.CommandType, befehl.Parameters, sitzung, i);
        }

        return new PgAuftrag(anweisungen, sammlungen, befehle, vorbereiten);
    }

    /// <summary>
    /// Zerlegt den Text und die Parameter eines Befehls in die Anweisungen, die der Server annimmt.
    /// </summary>
    private static void Plane(List<PgAnweisung> anweisungen, string text, CommandType art, PgParameterCollection parameter, PgSitzung sitzung, int befehl)
    {
        if (art == CommandType.TableDirect)
        {
            throw new NotSupportedException("CommandType.TableDirect wird nicht unterstützt (Npgsql kennt es seit Fassung 6 ebenso wenig).");
        }

        if (art == CommandType.StoredProcedure)
        {
            // The text is taken as the procedure name and becomes one CALL statement without
            // splitting.
            anweisungen.Add(Aufruf(text, parameter, befehl));
            return;
        }

        bool rueckstrich = Rueckstrich(sitzung);
        List<PgParameter> alle = parameter.Liste;
        List<PgTeil> teile = PgBefehlstext.Zerlege(text, parameter, rueckstrich);
        foreach (PgTeil teil in teile)
        {
            PgParameter[] eigene = new PgParameter[teil.Parameter.Length];
            for (int i = 0; i < eigene.Length; i++)
            {
                eigene[i] = alle[teil.Parameter[i]];
            }

            // The original text is sent unchanged only when it yields one part and the command has
            // no parameters; otherwise the rewritten Sql is used. Each part's parameter indices
            // point into the command's full list.
            anweisungen.Add(new PgAnweisung(teile.Count == 1 && alle.Count == 0 ? text : teil.Sql, eigene, befehl));
        }

        // The check counts the shared list, so in a batch the limit covers the statements of every
        // command planned so far.
        if (anweisungen.Count > PgBefehlstext.AnweisungsDeckel)
        {
            throw new PgException("Der Auftrag hat mehr als 10000 Anweisungen.");
        }
    }

    /// <summary>Eine gespeicherte Prozedur wird zum <c>CALL</c>.</summary>
    private static PgAnweisung Aufruf(string name, PgParameterCollection parameter, int befehl)
    {
        string aufruf = PgBefehlstext.Prozedur(name);
        List<PgParameter> typisiert = new(parameter.Count);
        StringBuilder klammern = new StringBuilder("CALL ").Append(aufruf).Append('(');
        bool erster = true;
        foreach (PgParameter p in parameter.Liste)
        {
            // ReturnValue parameters get no slot at all. Output parameters fill their slot with
            // NULL, and all others are numbered in order. Example: (Input a, Output b, Input c)
            // gives CALL name($1,NULL,$2) with the typed list [a, c].
            if (p.Direction != ParameterDirection.ReturnValue)
            {
                klammern.Append(erster ? string.Empty : ",");
                erster = false;
                if (p.Direction == ParameterDirection.Output)
                {
                    klammern.Append("NULL");
                }
                else
                {
                    typisiert.Add(p);
                    klammern.Append('$').Append(typisiert.Count.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        if (typisiert.Count > PgBefehlstext.ParameterDeckel)
        {
            throw new PgException("Eine Anweisung hat mehr als 65535 Parameter.");
        }

        return new PgAnweisung(klammern.Append(')').ToString(), [.. typisiert], befehl);
    }

    public void Beginne()
    {
        // Must run before each execution, since Fertig and Ausgaben rely on these flags starting
        // false.
        Array.Clear(_ausgabenGefuellt);
        Array.Clear(_gezaehlt);
        if (_befehle is not null)
        {
            foreach (PgBatchCommand b in _befehle)
            {
                b.SetzeBetroffen(0L);
            }
        }
    }

    /// <summary>Die von einer Anweisung betroffenen Zeilen kommen dem Befehl zu, zu dem die Anweisung gehört.</summary>
    public void Fertig(int anweisung, long zeilen)
    {
        if (_befehle is null || (uint)anweisung >= (uint)Anweisungen.Count)
        {
            return;
        }

        int b = Anweisungen[anweisung].Befehl;
        PgBatchCommand befehl = _befehle[b];
        if (zeilen >= 0)
        {
            // Counts of one command's statements add up. Example: statements reporting 3 and then
            // 5 rows set 3 first (the flag is still false, so the base is 0) and then 8.
            befehl.SetzeBetroffen((_gezaehlt[b] ? befehl.RecordsAffected : 0L) + zeilen);
            _gezaehlt[b] = true;
            return;
        }

        // Ohne eigene Zahl: −1, solange der Befehl noch keine gezählte Anweisung hatte.
        if (!_gezaehlt[b])
        {
            // A negative count means the statement reported no number; it only shows as -1 until a
            // counted statement of the same command overwrites it.
            befehl.SetzeBetroffen(-1);
        }
    }

    public void Fehler(PgException fehler, int anweisung, PgVorbereitungen? vorbereitungen)
    {
        VergissFormate(anweisung);
        if (Vorbereiten)
        {
            // SQLSTATE 26000 (invalid_sql_statement_name) makes every remembered preparation
            // forgotten, while 0A000 (feature_not_supported) discards only the preparation of the
            // failing statement.
            if (fehler.SqlState == "26000")
            {
                vorbereitungen?.Vergiss();
            }
            else if (fehler.SqlState == "0A000" && (uint)anweisung < (uint)Anweisungen.Count && Anweisungen[anweisung].Vorbereitet is { } veraltet)
            {
                vorbereitungen?.Verwirf(veraltet, true);
            }
        }

        // The first attribution wins: an error that already carries a batch command is left as it
        // is, and the command index is also stored in Data.
        if (_befehle is not null && (uint)anweisung < (uint)Anweisungen.Count && fehler.BatchCommand is null)
        {
            int b = Anweisungen[anweisung].Befehl;
            fehler.BatchCommand = _befehle[b];
            fehler.Data["BatchCommandIndex"] = b;
        }
    }

    /// <summary>Vergisst die aus dem Zwischenspeicher genommenen Formate der betroffenen Anweisung
    /// (aller Anweisungen, wenn die Nummer außerhalb liegt).</summary>
    private void VergissFormate(int anweisung)
    {
        PgFormate? formate = _formate;
        if (formate is null)
        {
            return;
        }

        for (int i = 0; i < Anweisungen.Count; i++)
        {
            PgAnweisung a = Anweisungen[i];
            // A negative or out-of-range index clears every statement's cached formats. Resetting
            // the flag stops a later call from forgetting the same key again.
            if (a.FormateAusCache && (anweisung < 0 || anweisung >= Anweisungen.Count || i == anweisung))
            {
                formate.Vergiss(a.Schluessel);
                a.FormateAusCache = false;
            }
        }
    }

    /// <summary>
    /// Füllt die Ausgabeparameter des Befehls einmal aus der gelesenen Zeile: nach dem Namen der Spalte,
    /// sonst nach der Stellung.
    /// </summary>
    public void Ausgaben(PgDataReader leser, int anweisung)
    {
        if ((uint)anweisung >= (uint)Anweisungen.Count)
        {
            return;
        }

        int befehl = Anweisungen[anweisung].Befehl;
        // When a command has several statements, only the first one that reaches this point fills
        // its outputs.
        if (_ausgabenGefuellt[befehl])
        {
            return;
        }

        _ausgabenGefuellt[befehl] = true;
        int ohne = 0;
        foreach (PgParameter p in _sammlungen[befehl].Liste)
        {
            if (p.IstAusgabe)
            {
                // Matching by name comes first; otherwise the parameter's position among the
                // output parameters is used. Example: outputs x and y against columns (a, y) put
                // column 0 into x and column 1 into y by name.
                int spalte = SpalteVon(leser, p.NameOhneVorsilbe);
                if (spalte < 0)
                {
                    spalte = ohne;
                }

                // An output whose column lies beyond the row keeps its previous value.
                if (spalte < leser.FieldCount)
                {
                    object wert;
                    try
                    {
                        wert = leser.GetValue(spalte);
                    }
                    catch (Exception ausnahme) when (ausnahme is InvalidCastException or OverflowException)
                    {
                        // When the typed read fails with a cast or overflow error, the value is
                        // read as text instead.
                        wert = leser.GetString(spalte);
                    }

                    p.Value = wert;
                }

                // The counter advances for every output parameter, matched by name or not, so
                // positions stay aligned with the order of the outputs.
                ohne++;
            }
        }
    }

    /// <summary>Sucht die Spalte nach dem Namen, ohne Rücksicht auf Groß- und Kleinschreibung.</summary>
    private static int SpalteVon(PgDataReader leser, string name)
    {
        // An empty name never matches, so that parameter always goes by position.
        if (name.Length == 0)
        {
            return -1;
        }

        for (int i = 0; i < leser.FieldCount; i++)
        {
            if (string.Equals(leser.GetName(i), name, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>Ob einer der Befehle Ausgabeparameter hat.</summary>
    public bool MitAusgaben
    {
        get
        {
            // Scans every command's collection and stops at the first output parameter it finds.
            foreach (PgParameterCollection sammlung in _sammlungen)
            {
                foreach (PgParameter p in sammlung.Liste)
                {
                    if (p.IstAusgabe)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
