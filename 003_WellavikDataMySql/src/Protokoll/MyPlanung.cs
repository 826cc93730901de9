using System.Data;

namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Entscheidet für einen Befehl, welche Pakete er an den Server schickt und wie die Antwort gemeint ist.
/// </summary>
internal static class MyPlanung
{
    /// <summary>
    /// Plant die Pakete, die einen Befehl an den Server voranstellen und ersetzen (<see cref="MySchritt"/>).
    /// </summary>
    /// <param name="verbindung">Die offene Verbindung; die Einstellungen steuern das Planen mit.</param>
    /// <param name="text"><see cref="MyBefehl.Text"/> des Befehls.</param>
    /// <param name="art"><see cref="MyBefehl.Art"/> des Befehls.</param>
    /// <param name="parameter">Die Sammlung des Befehls.</param>
    /// <param name="vorbereitet"><see cref="MyBefehl.Vorbereitet"/> des Befehls.</param>
    /// <param name="befehl">Nummer des Befehls, deren Antwort diese Schritte liefern.</param>
    /// <param name="stapelbefehl">Der Befehl im Stapel; sonst <c>null</c>.</param>
    /// <param name="sekunden">Wartezeit in Sekunden für das Nachschlagen einer Prozedur.</param>
    /// <param name="zeilenBinaer">Ob die Treiberverbindung die Zeilen binär anfordert.</param>
    /// <param name="abbruch">Abbruch der Wartezeit.</param>
    /// <returns>Ein <c>CALL</c>-Schritt für <see cref="CommandType.StoredProcedure"/>; ohne Parameter und ohne
    /// Vorbereitung ein einziger Textschritt; sonst ein binärer Schritt je Anweisung.</returns>
    /// <exception cref="NotSupportedException">Bei <see cref="CommandType.TableDirect"/> oder einem Parameter
    /// <see cref="ParameterDirection.ReturnValue"/> bei einer Prozedur; eine gespeicherte Funktion ruft man mit <c>SELECT</c> auf.</exception>
    /// <exception cref="MySqlException">Ein Parameter eines Textbefehls ist nicht <see cref="ParameterDirection.Input"/>.</exception>
    /// <exception cref="InvalidOperationException">Der Befehl hat keinen Text oder enthält keine Anweisung.</exception>
    public static async Task<List<MySchritt>> PlaneAsync(
        MySqlConnection verbindung,
        string text,
        CommandType art,
        MySqlParameterCollection parameter,
        bool vorbereitet,
        int befehl,
        MySqlBatchCommand? stapelbefehl,
        int sekunden,
        bool zeilenBinaer,
        CancellationToken abbruch
    )
    {
        // Stored procedures and TableDirect are handled before the text checks, so the empty-text
        // and statement checks below never apply to a procedure call.
        switch (art)
        {
            case CommandType.StoredProcedure:
                return [await ProzedurAsync(verbindung, text, parameter, vorbereitet, befehl, stapelbefehl, sekunden, abbruch).ConfigureAwait(false)];
            case CommandType.TableDirect:
                throw new NotSupportedException("CommandType.TableDirect wird nicht unterstützt (MySqlConnector kennt es ebenso wenig).");
        }

        if (text.Length == 0)
        {
            throw new InvalidOperationException("Der Befehl hat keinen Text (CommandText ist leer).");
        }

        // A text command can return no parameter values, so any direction other than Input is
        // rejected before a packet is built.
        List<MySqlParameter> liste = parameter.Liste;
        foreach (MySqlParameter p in liste)
        {
            if (p.Direction != ParameterDirection.Input)
            {
                throw new MySqlException($"Bei CommandType.Text ist nur ParameterDirection.Input erlaubt (Parameter „{p.ParameterName}“: {p.Direction}).");
            }
        }

        // The text is split even when it will be sent unchanged, because the statements are needed
        // to detect a transaction start.
        List<MyAnweisung> anweisungen = MyBefehlstext.Zerlege(text, liste, Lexart(verbindung));
        // Without parameters and without preparation, the original text goes out as one packet,
        // even with several statements. An empty statement list is rejected only on the binary
        // path below.
        if (liste.Count == 0 && !vorbereitet)
        {
            bool startet = false;
            foreach (MyAnweisung b in anweisungen)
            {
                // One statement that starts a transaction marks the whole text step.
                startet |= MyBefehlstext.StartetTransaktion(b.Sql);
            }

            MySchritt textschritt = MySchritt.Text(text, zeilenBinaer, befehl, stapelbefehl);
            textschritt.StartetTransaktion = startet;
            return [textschritt];
        }

        if (anweisungen.Count == 0)
        {
            throw new InvalidOperationException("Der Befehlstext enthält keine Anweisung.");
        }

        // One binary step per statement; each one encodes only the parameters that its own
        // placeholders (a.Stellen) refer to.
        List<MySchritt> schritte = new(anweisungen.Count);
        foreach (MyAnweisung a in anweisungen)
        {
            MyWerteblock block = MyKodierer.Baue(liste, a.Stellen, verbindung.Einstellungen.GuidFormat, verbindung.Langdeckel);
            MySchritt schritt = MySchritt.Binaer(a.Sql, block, a.Stellen.Length, vorbereitet, null, befehl, stapelbefehl);
            schritt.StartetTransaktion = MyBefehlstext.StartetTransaktion(a.Sql);
            schritte.Add(schritt);
        }

        return schritte;
    }

    /// <summary>
    /// Baut die Lexart des Befehlstextes aus dem Servernamen und den berücksichtigten Sitzungsvariablen.
    /// </summary>
    public static MyLexart Lexart(MySqlConnection verbindung)
    {
        MySitzung sitzung = verbindung.Sitzung;
        // The session status is read on every call, so the result follows the current server
        // status. The first value is true while the KeineRueckstriche bit is clear.
        return new MyLexart(
            (sitzung.Status & MyStatus.KeineRueckstriche) == 0,
            verbindung.Einstellungen.AllowUserVariables,
            MyBefehlstext.Fassungszahl(sitzung.ServerVersion),
            sitzung.IstMariaDb
        );
    }

    private static async Task<MySchritt> ProzedurAsync(
        MySqlConnection verbindung,
        string text,
        MySqlParameterCollection parameter,
        bool vorbereitet,
        int befehl,
        MySqlBatchCommand? stapelbefehl,
        int sekunden,
        CancellationToken abbruch
    )
    {
        // The third value is placed into the CALL text exactly as returned.
        var (datenbank, prozedur, maskiert) = MyBefehlstext.Prozedur(text);

        List<MySqlParameter> liste = parameter.Liste;
        foreach (MySqlParameter p in liste)
        {
            if (p.Direction == ParameterDirection.ReturnValue)
            {
                throw new NotSupportedException("ParameterDirection.ReturnValue wird nicht unterstützt: eine gespeicherte Funktion ruft man mit SELECT auf.");
            }
        }

        // Without parameters there are no placeholders. A prepared call still goes binary, with an
        // empty value block.
        if (liste.Count == 0)
        {
            string reintext = "CALL " + maskiert + "()";
            return vorbereitet
                ? MySchritt.Binaer(reintext, MyKodierer.Baue(liste, [], verbindung.Einstellungen.GuidFormat, verbindung.Langdeckel), 0, true, null, befehl, stapelbefehl)
                : MySchritt.Text(reintext, false, befehl, stapelbefehl);
        }

        // By default, placeholders bind in collection order.
        List<MySqlParameter> geordnet = liste;
        bool benannt = false;
        foreach (MySqlParameter p in liste)
        {
            benannt |= p.NameOhneVorsilbe.Length > 0;
        }

        // A database named in the text takes precedence over the session's current database.
        string? db = datenbank ?? verbindung.Sitzung.Datenbank;
        if (benannt && db.Length > 0)
        {
            // A null lookup result keeps the collection order.
            var nachschlag = await verbindung.ProzedurAsync(db, prozedur, sekunden, abbruch).ConfigureAwait(false);
            if (nachschlag is not null)
            {
                // The order is rebuilt from the procedure definition. Collection entries that the
                // definition does not name are dropped. A defined name that is missing from the
                // collection throws.
                geordnet = new List<MySqlParameter>(nachschlag.Count);
                foreach ((string n, ParameterDirection r) in nachschlag)
                {
                    int stelle = parameter.IndexOfOhneVorsilbe(n);
                    if (stelle < 0)
                    {
                        throw new ArgumentException($"Der Parameter „{n}“ der Prozedur {maskiert} fehlt in der Sammlung.", nameof(parameter));
                    }

                    MySqlParameter treffer = liste[stelle];
                    // The direction from the definition is used only if the caller never set one.
                    if (!treffer.RichtungGesetzt)
                    {
                        treffer.Direction = r;
                    }
                    geordnet.Add(treffer);
                }
            }
        }

        System.Text.StringBuilder aufruftext = new System.Text.StringBuilder("CALL ").Append(maskiert).Append('(');
        // Placeholder i binds geordnet[i]; with three parameters the text is "CALL name(?, ?, ?)"
        // and stellen is {0, 1, 2}.
        int[] stellen = new int[geordnet.Count];
        List<MySqlParameter>? ausgaben = null;
        for (int i = 0; i < geordnet.Count; i++)
        {
            aufruftext.Append(i == 0 ? "?" : ", ?");
            stellen[i] = i;
            if (geordnet[i].Direction is ParameterDirection.Output or ParameterDirection.InputOutput)
            {
                (ausgaben ??= []).Add(geordnet[i]);
            }

            // A pure Output parameter is reset to DBNull on the caller's own object, so a value it
            // held is never sent.
            if (geordnet[i].Direction == ParameterDirection.Output)
            {
                geordnet[i].Value = DBNull.Value;
            }
        }

        aufruftext.Append(')');
        MyWerteblock block = MyKodierer.Baue(geordnet, stellen, verbindung.Einstellungen.GuidFormat, verbindung.Langdeckel);
        // ausgaben stays null when no parameter returns a value.
        return MySchritt.Binaer(aufruftext.ToString(), block, stellen.Length, vorbereitet, ausgaben, befehl, stapelbefehl);
    }
}
