using System.Buffers;
using System.Buffers.Binary;
using System.Data;
using System.Text;

namespace Wellavik.Data.Tds.Protokoll;

/// <summary>
/// Baut die RPC-Anfrage eines Befehls: eine Prozedur unter ihrem Namen, jeden anderen Befehl über sp_executesql.
/// </summary>
internal sealed class TdsRpc
{
    /// <summary>
    /// Die Kennung von sp_executesql im RPC-Paket.
    /// </summary>
    private const int SpExecuteSql = 10;

    /// <summary>
    /// Upper bound in characters on a procedure name, checked both for the text form and for the
    /// name written into the RPC.
    /// </summary>
    private const int Namensdeckel = 523;

    /// <summary>
    /// Die Variable, die den Rückgabestatus einer Prozedur als Ausgabe aufnimmt.
    /// </summary>
    private const string RueckgabeVariable = "@msm_rueckgabe";

    /// <summary>
    /// Das Trennzeichen zwischen zwei RPCs im Stapel.
    /// </summary>
    private const byte BatchFlag = 0xFF;

    /// <summary>
    /// _gesendet, _namen and _wahlen run in parallel: index i is the i-th parameter written to the
    /// wire, with its formatted name and type choice. Return values never get a slot here.
    /// </summary>
    private readonly TdsParameter[] _gesendet;
    private readonly string[] _namen;
    private readonly TdsTypWahl[] _wahlen;
    private readonly TdsParameter[] _rueckgabe;
    private int _versatz;
    private TdsParameter? _rueckgabeVariable;
    private IReadOnlyDictionary<string, (TdsChiffre Chiffre, TdsAead Aead)>? _chiffren;

    private TdsRpc(int gesendet, int rueckgabe)
    {
        _gesendet = new TdsParameter[gesendet];
        _namen = new string[gesendet];
        _wahlen = new TdsTypWahl[gesendet];
        _rueckgabe = new TdsParameter[rueckgabe];
    }

    /// <summary>
    /// Die Anfrage, ohne das Paket, in das sie mündet.
    /// </summary>
    public Memory<byte> Nutzlast { get; private set; }

    /// <summary>
    /// Ob diese Anfrage Werte zurückgibt, die in Parameter übernommen werden — Ausgaben oder eine Rückgabe.
    /// </summary>
    public bool HatAusgabe { get; private set; }

    /// <summary>
    /// Entscheidet, ob ein Aufruf RPC braucht: eine Prozedur immer, ein Text, sobald er einen Parameter hat, der keine Rückgabe ist.
    /// </summary>
    public static bool Braucht(CommandType art, TdsParameterCollection parameter)
    {
        if (art == CommandType.StoredProcedure) return true;

        for (int i = 0; i < parameter.Count; i++)
        {
            // A single non-return parameter is enough; a text whose parameters are all return
            // values, or which has none, goes without RPC.
            if (parameter[i].Direction != ParameterDirection.ReturnValue) return true;
        }

        return false;
    }

    /// <summary>
    /// Ob unter diesen Parametern eine Rückgabe ist.
    /// </summary>
    public static bool HatRueckgabe(TdsParameterCollection parameter)
    {
        for (int i = 0; i < parameter.Count; i++)
        {
            if (parameter[i].Direction == ParameterDirection.ReturnValue) return true;
        }

        return false;
    }

    /// <summary>
    /// Die Prozedur und ihre Parameter als SQL-Text. Mit <paramref name="rueckgabeVariable"/> nimmt eine Rückgabe die vereinbarte
    /// Variable an.
    /// </summary>
    public static string ProzedurAlsText(string name, TdsParameterCollection parameter, bool rueckgabeVariable = false)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("Der Befehl nennt keine Prozedur (CommandText ist leer).");

        // Checked before the procedure number is split off, so the bound covers the whole name
        // including ";n".
        ArgumentOutOfRangeException.ThrowIfGreaterThan(name.Length, Namensdeckel);

        // Eine nachgestellte Prozedurnummer (";n") wird abgetrennt und hinter dem geklammerten Namen wieder angehängt.
        string nummer = string.Empty;
        int semikolon = name.LastIndexOf(';');
        // Only a nonempty all-digit tail counts as a number: "dbo.p;2" becomes "dbo.p" plus ";2",
        // while "p;" or "p;x" stay whole and go to the name check.
        if (semikolon >= 0 && semikolon < name.Length - 1 &&
            name.AsSpan(semikolon + 1).IndexOfAnyExceptInRange('0', '9') < 0)
        {
            nummer = name[semikolon..];
            name = name[..semikolon];
        }

        string[] abschnitte = TdsNamen.Zerlege(name, 4) ??
            throw new ArgumentException($"Der Prozedurname „{name}“ ist nicht zulässig (höchstens 4 Teile mit je 1 bis 128 Zeichen).",
                nameof(name));

        var schreiber = new StringBuilder("EXEC ");
        // Bound only when a return parameter exists, matching Vorbereite, which creates the
        // variable under the same condition.
        if (rueckgabeVariable && HatRueckgabe(parameter)) schreiber.Append(RueckgabeVariable).Append(" = ");
        schreiber.Append(TdsNamen.Klammere(abschnitte)).Append(nummer);

        // The first argument follows the name after a space, later ones after a comma, e.g. "EXEC
        // [p] @a = @a, @b = @b OUTPUT".
        bool erster = true;
        for (int i = 0; i < parameter.Count; i++)
        {
            TdsParameter eintrag = parameter[i];
            if (eintrag.Direction == ParameterDirection.ReturnValue) continue;

            // Each argument is bound by name here, so an unnamed parameter is rejected even for a
            // procedure.
            PruefeName(eintrag, mussBenanntSein: true);
            string parameterName = TdsWerteSchreiber.Name(eintrag);
            schreiber.Append(erster ? " " : ", ").Append(parameterName).Append(" = ").Append(parameterName);
            if (IstAusgabe(eintrag)) schreiber.Append(" OUTPUT");
            erster = false;
        }

        return schreiber.ToString();
    }

    /// <summary>
    /// Baut den RPC eines einzelnen Befehls.
    /// </summary>
    public static TdsRpc Baue(string text, CommandType art, TdsParameterCollection parameter, TdsSitzung sitzung,
        bool rueckgabeVariable = false, IReadOnlyDictionary<string, (TdsChiffre Chiffre, TdsAead Aead)>? chiffren = null)
    {
        TdsRpc anfrage = Vorbereite(art, parameter, sitzung, rueckgabeVariable);
        anfrage._chiffren = chiffren;

        // Room for headers and overhead plus two bytes per UTF-16 character of the text; the
        // writer grows if this falls short.
        var schreiber = new TdsSchreiber(256 + text.Length * 2);
        schreiber.AllHeaders(sitzung.Transaktion);
        // A single RPC always sends @params, even when empty; in a batch it is left out when
        // nothing is sent.
        anfrage.Schreibe(schreiber, text, art, sitzung, immerMitParametern: true);
        anfrage.Nutzlast = schreiber.Geschrieben;
        return anfrage;
    }

    /// <summary>
    /// Baut einen Stapel von RPCs in einer Nutzlast, getrennt durch das Stapelzeichen.
    /// </summary>
    public static TdsRpcStapel BaueStapel(IReadOnlyList<(string Text, CommandType Art, TdsParameterCollection Parameter, bool Rueckgabe, IReadOnlyDictionary<string, (TdsChiffre Chiffre, TdsAead Aead)>? Chiffren)> befehle, TdsSitzung sitzung)
    {
        var rpcs = new TdsRpc[befehle.Count];
        // The first 256 cover the headers, which are written once for the whole batch.
        int plaetze = 256;
        for (int i = 0; i < rpcs.Length; i++)
        {
            rpcs[i] = Vorbereite(befehle[i].Art, befehle[i].Parameter, sitzung, befehle[i].Rueckgabe);
            rpcs[i]._chiffren = befehle[i].Chiffren;

            plaetze += 256 + befehle[i].Text.Length * 2;
        }

        var schreiber = new TdsSchreiber(plaetze);
        schreiber.AllHeaders(sitzung.Transaktion);
        for (int i = 0; i < rpcs.Length; i++)
        {
            // The separator goes only between RPCs, never before the first or after the last.
            if (i > 0) schreiber.Byte(BatchFlag);
            rpcs[i].Schreibe(schreiber, befehle[i].Text, befehle[i].Art, sitzung, immerMitParametern: false);
        }

        return new TdsRpcStapel(rpcs, schreiber.Geschrieben);
    }

    /// <summary>
    /// Die Parameterdeklaration eines Aufrufs, wie sie als @params geschickt wird.
    /// </summary>
    public static string Deklarationstext(CommandType art, TdsParameterCollection parameter, TdsSitzung sitzung, bool rueckgabeVariable)
    {
        TdsRpc anfrage = Vorbereite(art, parameter, sitzung, rueckgabeVariable);
        return anfrage.Deklarationen(anfrage._wahlen);
    }

    /// <summary>
    /// Sortiert die Parameter, bildet die Wahlen und zählt, was zurückkommt: Rückgabewerte werden nicht gesendet, sondern außerhalb
    /// der Anfrage gehalten.
    /// </summary>
    private static TdsRpc Vorbereite(CommandType art, TdsParameterCollection parameter, TdsSitzung sitzung, bool rueckgabeVariable)
    {
        int rueckgabe = 0;
        for (int i = 0; i < parameter.Count; i++) rueckgabe += parameter[i].Direction == ParameterDirection.ReturnValue ? 1 : 0;

        // Created only when asked for and a return parameter exists; it is sent as an int output
        // starting at DBNull.
        TdsParameter? variable = rueckgabeVariable && rueckgabe > 0
            ? new TdsParameter(RueckgabeVariable, TdsType.Int) { Direction = ParameterDirection.Output, Value = DBNull.Value }
            : null;

        // Example: three parameters, one of them a return value, plus the variable give three sent
        // slots and one return slot.
        var rpc = new TdsRpc(parameter.Count - rueckgabe + (variable is null ? 0 : 1), rueckgabe) { _rueckgabeVariable = variable };
        int gesendet = 0, eingesammelt = 0;
        for (int i = 0; i < parameter.Count; i++)
        {
            TdsParameter eintrag = parameter[i];
            if (eintrag.Direction == ParameterDirection.ReturnValue)
            {
                rpc._rueckgabe[eingesammelt++] = eintrag;
                rpc.HatAusgabe = true;
                continue;
            }

            // A procedure may take unnamed parameters by position; a text needs names to refer to
            // them.
            PruefeName(eintrag, mussBenanntSein: art != CommandType.StoredProcedure);
            rpc._gesendet[gesendet] = eintrag;
            rpc._namen[gesendet] = TdsWerteSchreiber.Name(eintrag);
            // The choice depends on the session's encoding at build time, so a later collation
            // change does not alter a request already built.
            rpc._wahlen[gesendet++] = TdsWerteSchreiber.Bestimme(eintrag, sitzung.Zeichensatz);

            rpc.HatAusgabe |= IstAusgabe(eintrag);
        }

        // Appended last so the caller's parameters keep their positions for matching outputs by
        // place.
        if (variable is not null)
        {
            rpc._gesendet[gesendet] = variable;
            rpc._namen[gesendet] = TdsWerteSchreiber.Name(variable);
            rpc._wahlen[gesendet] = TdsWerteSchreiber.Bestimme(variable, sitzung.Zeichensatz);
        }

        return rpc;
    }

    /// <summary>
    /// Schreibt den RPC: eine Prozedur unter ihrem Namen, sonst sp_executesql mit @stmt und @params; danach die Parameter.
    /// </summary>
    private void Schreibe(TdsSchreiber s, string text, CommandType art, TdsSitzung sitzung, bool immerMitParametern)
    {
        if (art == CommandType.StoredProcedure)
        {
            if (string.IsNullOrWhiteSpace(text))
                throw new InvalidOperationException("Der Befehl nennt keine Prozedur (CommandText ist leer).");

            ArgumentOutOfRangeException.ThrowIfGreaterThan(text.Length, Namensdeckel);
            s.UsText(text);
            s.U16(0);
        }
        else
        {
            // Set only here; a procedure RPC keeps 0.
            _versatz = 2;   // @stmt und @params rücken die Stellen der Parameter nach hinten

            // 0xFFFF in the name length slot announces a numeric procedure id instead of a name.
            s.U16(0xFFFF);
            s.U16(SpExecuteSql);
            s.U16(0);
            SchreibeText(s, "@stmt", text, sitzung);

            // When a batch omits @params, no parameters follow @stmt, so the offset of 2 is never
            // used for matching.
            if (immerMitParametern || _gesendet.Length != 0) SchreibeText(s, "@params", Deklarationen(_wahlen), sitzung);
        }

        for (int i = 0; i < _gesendet.Length; i++)
        {
            TdsParameter parameter = _gesendet[i];
            bool ausgabe = IstAusgabe(parameter);
            // Bit 0 marks an output parameter, bit 1 a table choice flagged empty.
            byte flags = (byte)((ausgabe ? 1 : 0) | (_wahlen[i].Tabelle is { Leer: true } ? 2 : 0));
            // The cipher map is keyed by the formatted name; a parameter found there is written
            // encrypted instead of in the plain form below.
            if (_chiffren is not null && _chiffren.TryGetValue(_namen[i], out (TdsChiffre Chiffre, TdsAead Aead) chiffre))
            {
                TdsSpaltenverschluesselung.SchreibeParameter(s, _namen[i], flags, _wahlen[i], parameter, sitzung, chiffre.Chiffre, chiffre.Aead);
                continue;
            }

            s.BText(_namen[i]);
            s.Byte(flags);
            TdsWerteSchreiber.Typinfo(s, _wahlen[i], sitzung);
            TdsWerteSchreiber.Wert(s, _wahlen[i], parameter, sitzung);
        }
    }

    /// <summary>
    /// Holt den Ausgang der Antwort in die Parameter: den Rückgabestatus in die Rückgaben, die Ausgaben nach Namen oder Stelle.
    /// </summary>
    public void Uebernimm(TdsAntwort antwort) => Uebernimm(antwort.Rueckgabestatus, antwort.Ausgaben);

    /// <summary>
    /// Übernimmt Rückgabestatus und Ausgaben, wie sie ein Abschnitt der Antwort trägt.
    /// </summary>
    public void Uebernimm(int? rueckgabestatus, List<TdsAusgabe> ausgaben)
    {
        if (rueckgabestatus is int status)
        {
            // With the own variable, the response's status is ignored here and taken from the
            // variable's output below.
            if (_rueckgabeVariable is null) foreach (TdsParameter parameter in _rueckgabe) parameter.Value = status;
        }

        foreach (TdsAusgabe ausgabe in ausgaben)
        {
            TdsParameter? parameter = Finde(ausgabe);
            // An output with no matching parameter is dropped; a null value is stored as DBNull.
            parameter?.UebernimmAusgabe(Klartext(ausgabe) ?? DBNull.Value);
        }

        // Mit der eigenen Variablen kommt der Rückgabestatus als Ausgabe zurück.
        if (_rueckgabeVariable?.Value is int wert)
            foreach (TdsParameter parameter in _rueckgabe) parameter.Value = wert;
    }

    /// <summary>
    /// Der Wert einer Ausgabe: bei einer verschlüsselten Ausgabe, zu der eine Chiffre bekannt ist, der entschlüsselte Wert, sonst
    /// das Chiffrat.
    /// </summary>
    private object? Klartext(TdsAusgabe ausgabe)
    {
        if (ausgabe.Wert is not TdsVerschluesselterWert chiffre) return ausgabe.Wert;

        // Without a known cipher for the name, the caller receives the raw ciphertext rather than
        // an error.
        return _chiffren is null || !_chiffren.TryGetValue(ausgabe.Name, out var eintrag)
            ? chiffre.Chiffrat
            : TdsTypen.Wert(chiffre.Basis, TdsSpaltenverschluesselung.Entschluessele(eintrag.Aead, chiffre.Basis, chiffre.Chiffrat));
    }

    /// <summary>
    /// Sucht den Parameter einer Ausgabe: nach ihrem Namen, wenn sie einen trägt, sonst nach ihrer Stelle.
    /// </summary>
    private TdsParameter? Finde(TdsAusgabe ausgabe)
    {
        // A named output is matched case-insensitively among output parameters only; if no name
        // matches, there is no fallback to the position.
        if (ausgabe.Name.Length > 0)
        {
            for (int i = 0; i < _gesendet.Length; i++)
                if (IstAusgabe(_gesendet[i]) && string.Equals(_namen[i], ausgabe.Name, StringComparison.OrdinalIgnoreCase)) return _gesendet[i];

            return null;
        }

        // Die Stelle zählt die Pseudoparameter von sp_executesql mit.
        int stelle = ausgabe.Stelle - _versatz;
        // The unsigned compare rejects negative places, such as those of @stmt and @params, and
        // places past the end in one test.
        return (uint)stelle >= (uint)_gesendet.Length || !IstAusgabe(_gesendet[stelle]) ? null : _gesendet[stelle];
    }

    private static bool IstAusgabe(TdsParameter p) => p.Direction is ParameterDirection.Output or ParameterDirection.InputOutput;

    private static void SchreibeText(TdsSchreiber s, string name, string text, TdsSitzung sitzung)
    {
        s.BText(name);
        // @stmt and @params are plain inputs, so their flags byte is 0.
        s.Byte(0);
        // Both are sent as nvarchar(max), length -1, in partially length-prefixed UTF-16.
        var wahl = new TdsTypWahl(TdsType.NVarChar, -1, 0, 0, null, null);
        TdsWerteSchreiber.Typinfo(s, wahl, sitzung);
        TdsWerteSchreiber.PlpText(s, text, Encoding.Unicode);
    }

    /// <summary>
    /// Die Deklaration der gesendeten Parameter: der vom Aufrufer genannte Deklarationstyp oder der aus der Wahl gebildete.
    /// </summary>
    private string Deklarationen(TdsTypWahl[] wahlen)
    {
        var schreiber = new StringBuilder();
        for (int i = 0; i < _gesendet.Length; i++)
        {
            if (i > 0) schreiber.Append(", ");
            schreiber.Append(_namen[i])
                .Append(' ')
                .Append(_gesendet[i].Deklarationstyp ?? TdsWerteSchreiber.Deklaration(wahlen[i]));
            if (IstAusgabe(_gesendet[i])) schreiber.Append(" OUTPUT");
        }

        return schreiber.ToString();
    }

    private static void PruefeName(TdsParameter p, bool mussBenanntSein)
    {
        string name = p.ParameterName;
        // An empty name passes only where names are optional.
        if (name.Length == 0 && !mussBenanntSein) return;

        // Höchstens ein führendes @; dahinter nur Buchstaben, Ziffern, _, # und $.
        ReadOnlySpan<char> rest = name.AsSpan().TrimStart('@');
        // TrimStart strips every leading @, so a length difference above 1 catches "@@x"; a name
        // without @ is accepted. The rest must hold 1 to 127 characters.
        bool gueltig = rest.Length is > 0 and < 128 &&
            name.Length - rest.Length <= 1 &&
            rest.ToArray().All(c => char.IsLetterOrDigit(c) || c is '#' or '$' or '_');

        if (!gueltig) throw new ArgumentException(
            $"Der Parametername „{name}“ ist nicht zulässig (Buchstaben, Ziffern, _, # und $, höchstens 127 Zeichen hinter dem @).",
            name);
    }
}
