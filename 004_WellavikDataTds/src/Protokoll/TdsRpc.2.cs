/*
 * Turns a command and its parameter collection into a TDS RPC request, and later copies the
 * server's return status and output values back onto the parameters. `Baue` handles one command
 * and `BaueStapel` handles several. Both first call `Vorbereite`, which sorts out the parameters
 * that are sent, their names and type choices, and the ReturnValue parameters that are only filled
 * in later. Both then write All_Headers and let `Schreibe` emit either the procedure name or
 * `sp_executesql` with `@stmt` and `@params`, followed by every sent parameter. After the reply,
 * `Uebernimm` matches outputs by name, or by position minus `_versatz`. `ProzedurAlsText` instead
 * builds the same call as EXEC text.
 */
using System;
using System.Buffers;

namespace Wellavik.Data.Tds.Protokoll;

/// <summary>
/// Die TDS-Hülle eines RPC-Aufrufs: gespeicherte Prozeduren unter ihrem Namen, SQL-Text über
/// <c>sp_executesql</c> als Prozedurnummer, die Parameter in <b>der Reihenfolge, in der sie die Sammlung gibt</b>.
/// Rückgabewerte werden nicht gesendet, sondern nach der Antwort nachgetragen.
/// </summary>
internal sealed class TdsRpc
{
    /// <summary>Prozedurnummer von <c>sp_executesql</c>.</summary>
    private const int SpExecuteSql = 10;

    /// <summary>Höchstlänge des Prozedurnamens.</summary>
    private const int Namensdeckel = 523;

    /// <summary>Die Variable, an die der Rückgabewert gebunden wird.</summary>
    private const string RueckgabeVariable = "@msm_rueckgabe";

    /// <summary>Trennbyte zwischen den Aufrufen eines Stapels.</summary>
    private const byte BatchFlag = 0xFF;

    /// <summary>Die gesendeten Parameter in Sendereihenfolge.</summary>
    private readonly TdsParameter[] _gesendet;

    /// <summary>Die Namen der gesendeten Parameter.</summary>
    private readonly string[] _namen;

    /// <summary>Die Typwahl je gesendetem Parameter.</summary>
    private readonly TdsTypWahl[] _wahlen;

    /// <summary>Die <see cref="System.Data.ParameterDirection.ReturnValue"/>-Parameter, zum Nachtragen.</summary>
    private readonly TdsParameter[] _rueckgabe;
    private int _versatz;

    /// <summary>
    /// Extra int Output parameter, present only when a return variable was requested and a
    /// ReturnValue parameter exists; its value after the reply replaces the return status.
    /// </summary>
    private TdsParameter? _rueckgabeVariable;

    /// <summary>
    /// Sizes come from `Vorbereite`: sent parameters (including the extra variable) and ReturnValue
    /// parameters are counted separately.
    /// </summary>
    private TdsRpc(int gesendet, int rueckgabe)
    {
        _gesendet = new TdsParameter[gesendet];
        _namen = new string[gesendet];
        _wahlen = new TdsTypWahl[gesendet];
        _rueckgabe = new TdsParameter[rueckgabe];
    }

    /// <summary>
    /// Set only by `Baue`; calls built inside `BaueStapel` keep the default, because the batch
    /// holds the shared bytes.
    /// </summary>
    public System.Memory<byte> Nutzlast { get; private set; }

    /// <summary>
    /// True when the collection has any ReturnValue, Output or InputOutput parameter, so the caller
    /// knows there is something to copy back.
    /// </summary>
    public bool HatAusgabe { get; private set; }

    /// <summary>
    /// <b>Braucht</b> der Befehl einen RPC: bei einer gespeicherten Prozedur immer, sonst nur, wenn es
    /// Parameter außer dem Rückgabewert gibt.</summary>
    public static bool Braucht(System.Data.CommandType art, TdsParameterCollection parameter)
    {
        // A text command whose only parameter is a ReturnValue needs no RPC, so this returns false
        // for it.
        if (art == System.Data.CommandType.StoredProcedure) return true;
        for (int stelle = 0; stelle < parameter.Count; stelle++)
            if (parameter[stelle].Direction != System.Data.ParameterDirection.ReturnValue) return true;
        return false;
    }

    /// <summary>
    /// <b>Hat</b> die Sammlung einen <see cref="System.Data.ParameterDirection.ReturnValue"/>-Parameter.</summary>
    public static bool HatRueckgabe(TdsParameterCollection parameter)
    {
        for (int stelle = 0; stelle < parameter.Count; stelle++)
            if (parameter[stelle].Direction == System.Data.ParameterDirection.ReturnValue) return true;
        return false;
    }

    /// <summary>
    /// Schreibt den Aufruf einer gespeicherten Prozedur als <c>EXEC</c>-Text. Mit
    /// <paramref name="rueckgabeVariable"/> wird der Rückgabewert an <c>@msm_rueckgabe</c> gebunden.</summary>
    public static string ProzedurAlsText(string name, TdsParameterCollection parameter, bool rueckgabeVariable = false)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new System.InvalidOperationException("Der Befehl nennt keine Prozedur (CommandText ist leer).");
        System.ArgumentOutOfRangeException.ThrowIfGreaterThan(name.Length, Namensdeckel);

        var kennzeichen = string.Empty;
        // Splits off a numeric group suffix only when the semicolon is not last and only digits
        // follow: "dbo.p;2" becomes name "dbo.p" plus ";2", while "p;" and "p;a" stay whole.
        var punkt = name.LastIndexOf(';');
        if (punkt >= 0 && punkt < name.Length - 1
                       && name.AsSpan(punkt + 1).IndexOfAnyExceptInRange('0', '9') < 0)
        {
            kennzeichen = name[punkt..];
            name = name[..punkt];
        }

        // A null result from the split means the name is rejected, and the exception below reports
        // it.
        string[]? sauber = TdsNamen.Zerlege(name, 4);
        if (sauber is null)
            throw new System.ArgumentException($"Der Prozedurname „{name}“ ist nicht zulässig (höchstens 4 Teile mit je 1 bis 128 Zeichen).", nameof(name));

        var text = new System.Text.StringBuilder("EXEC ");
        // Binds the status only when requested and a ReturnValue parameter exists, so the text
        // starts with EXEC @msm_rueckgabe = .
        if (rueckgabeVariable && HatRueckgabe(parameter))
        {
            text.Append(RueckgabeVariable).Append(" = ");
        }
        text.Append(TdsNamen.Klammere(sauber)).Append(kennzeichen);

        var anfang = true;
        for (int zaehler = 0; zaehler < parameter.Count; zaehler++)
        {
            var p = parameter[zaehler];
            if (p.Direction == System.Data.ParameterDirection.ReturnValue) continue;

            // Names are mandatory here, since every argument in the EXEC text is passed by name.
            PruefeName(p, benennungNoetig: true);
            var nummer = TdsWerteSchreiber.Name(p);
            // Each parameter becomes "name = name", with the same name on both sides, joined with
            // ", " after a single leading space; ReturnValue parameters are skipped.
            text.Append(anfang ? " " : ", ").Append(nummer).Append(" = ").Append(nummer);
            if (IstAusgabe(p)) text.Append(" OUTPUT");
            anfang = false;
        }

        return text.ToString();
    }

    public static TdsRpc Baue(string text, System.Data.CommandType art, TdsParameterCollection parameter,
        TdsSitzung sitzung, bool rueckgabeVariable = false)
    {
        // The parameter tables must exist before `Schreibe`, which reads them.
        TdsRpc aufruf = Vorbereite(art, parameter, sitzung, rueckgabeVariable);

        // Start capacity of 256 bytes plus two bytes per text character; a 100-character text
        // starts at 456 bytes, and the buffer grows beyond that as needed.
        var s = new TdsSchreiber(256 + text.Length * 2);
        s.AllHeaders(sitzung.Transaktion);
        // `immerMitParametern` writes `@params` even when no parameter is sent.
        aufruf.Schreibe(s, text, art, sitzung, immerMitParametern: true);

        aufruf.Nutzlast = s.Geschrieben;
        return aufruf;
    }

    // ------------------------------------------------ Stapel

    public static TdsRpcStapel BaueStapel(
        System.Collections.Generic.IReadOnlyList<(string text, System.Data.CommandType art, TdsParameterCollection parameter, bool rueckgabeVariable)> befehle,
        TdsSitzung sitzung)
    {
        // Capacity adds 256 plus twice the text length per command to a base of 256; texts of 10
        // and 20 characters give 256 + 276 + 296 = 828.
        var rpcs = new TdsRpc[befehle.Count];
        var raum = 256;
        for (int stelle = 0; stelle < rpcs.Length; stelle++)
        {
            rpcs[stelle] = Vorbereite(befehle[stelle].art, befehle[stelle].parameter, sitzung, befehle[stelle].rueckgabeVariable);
            raum += 256 + befehle[stelle].text.Length * 2;
        }

        var s = new TdsSchreiber(raum);
        // One All_Headers covers the whole batch.
        s.AllHeaders(sitzung.Transaktion);
        for (int stelle = 0; stelle < rpcs.Length; stelle++)
        {
            // The 0xFF separator goes before every call except the first.
            if (stelle > 0) s.Byte(BatchFlag);
            // Here `@params` is left out for calls that send no parameters.
            rpcs[stelle].Schreibe(s, befehle[stelle].text, befehle[stelle].art, sitzung, immerMitParametern: false);
        }

        // The individual calls are kept so that `TdsRpcStapel` can hand each one its part of the
        // reply.
        return new TdsRpcStapel(rpcs, s.Geschrieben);
    }

    /// <summary>
    /// Legt die Parametertabelle fest (zu übertragende Parameter, ihre Namen und Typwahl, Ausgabeparameter);
    /// die eigentlichen Bytes schreibt <see cref="Schreibe"/>. Bestimmt auch <see cref="HatAusgabe"/>.</summary>
    private static TdsRpc Vorbereite(System.Data.CommandType art, TdsParameterCollection parameter,
        TdsSitzung sitzung, bool rueckgabeVariable)
    {
        int rueck = 0;
        for (int stelle = 0; stelle < parameter.Count; stelle++)
            rueck += parameter[stelle].Direction == System.Data.ParameterDirection.ReturnValue ? 1 : 0;

        // The extra variable starts as DBNull, so a reply without a value for it leaves the
        // ReturnValue parameters untouched.
        TdsParameter? variable = rueckgabeVariable && rueck > 0
            ? new TdsParameter(RueckgabeVariable, TdsType.Int)
            {
                Direction = System.Data.ParameterDirection.Output,
                Value = System.DBNull.Value
            }
            : null;

        // Example: three parameters, one of them ReturnValue, with the variable requested, gives 3
        // sent slots and 1 return slot.
        var r = new TdsRpc(parameter.Count - rueck + (variable is not null ? 1 : 0), rueck)
        {
            _rueckgabeVariable = variable
        };
        var g = 0;
        var rr = 0;
        for (int stelle = 0; stelle < parameter.Count; stelle++)
        {
            var p = parameter[stelle];
            // ReturnValue parameters are never sent; they are only recorded, and they count as
            // output.
            if (p.Direction == System.Data.ParameterDirection.ReturnValue)
            {
                r._rueckgabe[rr++] = p;
                r.HatAusgabe = true;
                continue;
            }

            // Stored procedures may take unnamed (positional) parameters; `sp_executesql` needs
            // names for its declarations.
            PruefeName(p, benennungNoetig: art != System.Data.CommandType.StoredProcedure);
            r._gesendet[g] = p;
            r._namen[g] = TdsWerteSchreiber.Name(p);
            // The type choice depends on the ANSI encoding derived from the session collation.
            r._wahlen[g] = TdsWerteSchreiber.Bestimme(p, sitzung.Zeichensatz);
            r.HatAusgabe |= IstAusgabe(p);
            g++;
        }
        // The variable is placed last, after every collection parameter.
        if (variable is not null)
        {
            r._gesendet[g] = variable;
            r._namen[g] = TdsWerteSchreiber.Name(variable);
            r._wahlen[g] = TdsWerteSchreiber.Bestimme(variable, sitzung.Zeichensatz);
        }
        return r;
    }

    private void Schreibe(TdsSchreiber s, string text, System.Data.CommandType art, TdsSitzung sitzung, bool immerMitParametern)
    {
        // A stored procedure is sent by name, as a 2-byte length plus UCS-2, followed by zero
        // option flags.
        if (art == System.Data.CommandType.StoredProcedure)
        {
            if (string.IsNullOrWhiteSpace(text))
                throw new System.InvalidOperationException("Der Befehl nennt keine Prozedur (CommandText ist leer).");
            System.ArgumentOutOfRangeException.ThrowIfGreaterThan(text.Length, Namensdeckel);

            s.UsText(text);
            s.U16(0);                                         // Optionsflags (unbenutzt)
        }
        else
        {
            _versatz = 2;
            // 0xFFFF announces a procedure number instead of a name; 10 selects `sp_executesql`.
            s.U16(0xFFFF);
            s.U16(SpExecuteSql);
            s.U16(0);                                         // Optionsflags

            SchreibeText(s, "@stmt", text, sitzung);
            // `@params` holds the declaration list built by `Deklarationen` from the same names
            // and types that follow.
            if (immerMitParametern || _gesendet.Length > 0)
                SchreibeText(s, "@params", Deklarationen(_wahlen), sitzung);
        }

        // Per parameter: 1-byte-length name, a status byte (1 for output, otherwise 0), the type
        // info, then the value.
        for (int zaehler = 0; zaehler < _gesendet.Length; zaehler++)
        {
            var p = _gesendet[zaehler];
            s.BText(_namen[zaehler]);
            s.Byte((byte)(IstAusgabe(p) ? 1 : 0));
            TdsWerteSchreiber.Typinfo(s, _wahlen[zaehler], sitzung);
            TdsWerteSchreiber.Wert(s, _wahlen[zaehler], p, sitzung);
        }
    }

    /// <summary>
    /// Trägt Rückgabestatus und Ausgabewerte der Antwort auf die Parameter zurück.</summary>
    public void Uebernimm(TdsAntwort antwort)
    {
        Uebernimm(antwort.Rueckgabestatus, antwort.Ausgaben);
    }

    public void Uebernimm(System.Int32? rueckgabestatus, System.Collections.Generic.List<TdsAusgabe> ausgaben)
    {
        // The raw status goes to the ReturnValue parameters only without a variable; otherwise the
        // variable's output value is used further down.
        if (rueckgabestatus.HasValue)
        {
            var status = rueckgabestatus.GetValueOrDefault();
            if (_rueckgabeVariable is null)
                foreach (var p in _rueckgabe) p.Value = status;
        }

        // Outputs that `Finde` cannot match are skipped.
        foreach (var ausgabe in ausgaben)
        {
            var p = Finde(ausgabe);
            // A null value is stored as DBNull.
            p?.UebernimmAusgabe(ausgabe.Wert ?? System.DBNull.Value);
        }

        // Runs after the outputs are applied, because the variable receives its value as one of
        // them; if it is not a boxed int, the ReturnValue parameters stay unchanged.
        if (_rueckgabeVariable is { Value: int variable })
            foreach (var p in _rueckgabe) p.Value = variable;
    }

    /// <summary>Findet den Ausgabeparameter zu einer Rückmeldung: nach dem Namen, sonst nach der Stelle.</summary>
    private TdsParameter? Finde(TdsAusgabe ausgabe)
    {
        // A named reply matches only output parameters, ignoring case; an unnamed reply falls back
        // to its position.
        if (ausgabe.Name.Length > 0)
        {
            for (int zaehler = 0; zaehler < _gesendet.Length; zaehler++)
                if (IstAusgabe(_gesendet[zaehler]) && string.Equals(_namen[zaehler], ausgabe.Name, System.StringComparison.OrdinalIgnoreCase))
                    return _gesendet[zaehler];
            return null;
        }

        // With `sp_executesql`, position 3 maps to index 1, the second sent parameter; the uint
        // cast also rejects negative indexes.
        var index = ausgabe.Stelle - _versatz;
        if ((uint)index >= (uint)_gesendet.Length || !IstAusgabe(_gesendet[index])) return null;
        return _gesendet[index];
    }

    /// <summary>Ausgehender Parameter (Output oder InputOutput).</summary>
    private static bool IstAusgabe(TdsParameter p) => p.Direction switch
    {
        System.Data.ParameterDirection.Output => true,
        System.Data.ParameterDirection.InputOutput => true,
        _ => false
    };

    /// <summary>Schreibt einen Textparameter als <c>NVARCHAR(MAX)</c>.</summary>
    private static void SchreibeText(TdsSchreiber s, string name, string text, TdsSitzung sitzung)
    {
        s.BText(name);
        // Status 0: the text parameter is input only.
        s.Byte(0);
        // NVarChar with length -1 means NVARCHAR(MAX), so the text is written as PLP in UTF-16.
        var wahl = new TdsTypWahl(TdsType.NVarChar, -1, 0, 0, null);
        TdsWerteSchreiber.Typinfo(s, wahl, sitzung);
        TdsWerteSchreiber.PlpText(s, text, System.Text.Encoding.Unicode);
    }

    private string Deklarationen(TdsTypWahl[] wahlen)
    {
        var text = new System.Text.StringBuilder();
        for (int zaehler = 0; zaehler < _gesendet.Length; zaehler++)
        {
            if (zaehler > 0) text.Append(", ");
            // A parameter's own `Deklarationstyp` overrides the declaration derived from its type
            // choice.
            text.Append(_namen[zaehler]).Append(' ').Append(_gesendet[zaehler].Deklarationstyp ?? TdsWerteSchreiber.Deklaration(wahlen[zaehler]));
            if (IstAusgabe(_gesendet[zaehler])) text.Append(" OUTPUT");
        }
        return text.ToString();
    }

    /// <summary>
    /// Prüft einen Parameternamen: höchstens ein führendes @, dahinter 1 bis 127 Buchstaben, Ziffern,
    /// _, # oder $. Ein leerer Name bleibt erlaubt, wenn <paramref name="benennungNoetig"/> nicht gesetzt ist
    /// (positionale Parameter).</summary>
    private static void PruefeName(TdsParameter p, bool benennungNoetig)
    {
        string name = p.ParameterName;
        // An empty name returns early only when naming is optional; otherwise it falls through and
        // fails because nothing remains after trimming.
        if (name.Length == 0)
        {
            if (!benennungNoetig) return;
        }

        var ruempf = name.AsSpan().TrimStart('@');
        // Example: "@@x" trims to "x" but has two leading @ and is rejected; "x" without @ is
        // accepted.
        var gueltig = ruempf.Length is > 0 and < 128
                      && (name.Length - ruempf.Length) <= 1;
        foreach (var zeichen in ruempf)
            gueltig = gueltig && (char.IsLetterOrDigit(zeichen) || zeichen is '#' or '$' or '_');

        if (!gueltig)
            throw new System.ArgumentException($"Der Parametername „{name}“ ist nicht zulässig (Buchstaben, Ziffern, _, # und $, höchstens 127 Zeichen hinter dem @).", name);
    }
}
