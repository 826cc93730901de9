using System.Runtime.CompilerServices;

namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>
/// Baut die Nachrichten der erweiterten Anfrage (Parse, Bind, Describe, Execute, Close, Sync) und liest die Beschreibungen.
/// </summary>
internal static class PgErweitert
{
    /// <summary>
    /// Kodiert je Anweisung die Formatangaben und Werte der Parameter; liefert Anfang und Länge je Anweisung.
    /// </summary>
    public static (int Anfang, int Laenge)[] KodiereWerte(PgAuftrag auftrag, PgSchreiber werte)
    {
        (int, int)[] teile = new (int, int)[auftrag.Anweisungen.Count];
        for (int i = 0; i < teile.Length; i++)
        {
            PgAnweisung anweisung = auftrag.Anweisungen[i];
            int anfang = werte.Laenge;
            PgParameter[] parameter = anweisung.Parameter;
            // A statement without parameters is never counted as all-binary, so it takes the short
            // all-text form.
            bool alleBinaer = parameter.Length > 0;
            bool keinBinaer = true;
            foreach (uint t in anweisung.Typen)
            {
                bool b = PgKodierer.Binaer(t);
                alleBinaer &= b;
                keinBinaer &= !b;
            }

            if (keinBinaer)
            {
                // A format count of zero means every parameter is sent in text format.
                werte.Int16(0); // alles im Textformat
            }
            else if (alleBinaer)
            {
                werte.Int16(1).Int16(1); // ein Format gilt für alle
            }
            else
            {
                werte.Int16((short)parameter.Length); // jede Stellung ihr Format
                foreach (uint t in anweisung.Typen)
                {
                    werte.Int16(PgKodierer.Binaer(t) ? (short)1 : (short)0);
                }
            }

            // Cast through ushort so that counts up to 65535 fit into the 16-bit field.
            werte.Int16((short)(ushort)parameter.Length);
            for (int j = 0; j < parameter.Length; j++)
            {
                PgKodierer.Schreibe(werte, parameter[j], anweisung.Typen[j]);
            }

            // Offsets into the shared buffer; BaueAusfuehrung cuts each statement's Bind values
            // from them.
            teile[i] = (anfang, werte.Laenge - anfang);
        }

        return teile;
    }

    /// <summary>
    /// Schreibt je Anweisung Parse (nur ohne vorbereiteten Satz), Bind, Describe und Execute, zum Schluss Sync.
    /// Liefert die erwarteten Antwortkennungen und die Anweisung, zu der jede gehört (−1 für Sync).
    /// </summary>
    public static (byte[] Schritte, int[] SchrittAnweisung) BaueAusfuehrung(PgSchreiber s, PgAuftrag auftrag, ReadOnlySpan<byte> werte, (int Anfang, int Laenge)[] stellen)
    {
        // At most four expected replies per statement (Parse, Bind, Describe, Execute) plus one
        // for Sync.
        List<byte> schritte = new(auftrag.Anweisungen.Count * 4 + 1);
        List<int> schrittAnweisung = new(schritte.Capacity);
        for (int i = 0; i < auftrag.Anweisungen.Count; i++)
        {
            PgAnweisung anweisung = auftrag.Anweisungen[i];
            string name = string.Empty;
            short[] formate = [];
            if (anweisung.Vorbereitet is { } vorbereitung)
            {
                name = vorbereitung.Name;
                formate = vorbereitung.Ergebnisformate;
            }
            else
            {
                formate = auftrag.Formate?.Finde(anweisung.Schluessel) ?? [];
                // Marks the formats as coming from the cache so that an error can drop them again.
                anweisung.FormateAusCache = formate.Length > 0;
                Parse(s, string.Empty, anweisung);
                schritte.Add(PgAntwort.Schritt.Parse);
                schrittAnweisung.Add(i);
            }

            // Unnamed portal; the name is empty for the unnamed statement that Parse has just
            // replaced.
            s.Beginne((byte)'B').Text(string.Empty).Text(name).Bytes(werte.Slice(stellen[i].Anfang, stellen[i].Laenge)).Int16((short)formate.Length);
            foreach (short format in formate)
            {
                s.Int16(format);
            }

            s.Ende();
            s.Beginne((byte)'D').Byte((byte)'P').Text(string.Empty).Ende();
            // A row limit of 0 fetches every row.
            s.Beginne((byte)'E').Text(string.Empty).Int32(0).Ende();
            schritte.Add(PgAntwort.Schritt.Bind);
            // Describe of a portal answers with a row description or NoData, so one marker stands
            // for either.
            schritte.Add(PgAntwort.Schritt.Beschreibung);
            schritte.Add(PgAntwort.Schritt.Execute);
            schrittAnweisung.Add(i);
            schrittAnweisung.Add(i);
            schrittAnweisung.Add(i);
        }

        s.Beginne((byte)'S').Ende();
        schritte.Add(PgAntwort.Schritt.Sync);
        schrittAnweisung.Add(-1);
        return (schritte.ToArray(), schrittAnweisung.ToArray());
    }

    /// <summary>
    /// Schreibt Close für die zu schließenden Sätze, Parse und Describe für die vorzubereitenden Anweisungen und Sync.
    /// </summary>
    public static (byte[] Schritte, int[] SchrittAnweisung) BaueBeschreibung(PgSchreiber s, IReadOnlyList<string> schliessen, IReadOnlyList<(string Name, PgAnweisung Wert)> liste)
    {
        List<byte> schritte = [];
        List<int> schrittAnweisung = [];
        foreach (string name in schliessen)
        {
            s.Beginne((byte)'C').Byte((byte)'S').Text(name).Ende();
            // Closes go first, so names that are freed can be reused by the Parse messages that
            // follow in the same round trip.
            schritte.Add(PgAntwort.Schritt.Schliessen);
            schrittAnweisung.Add(-1);
        }

        for (int i = 0; i < liste.Count; i++)
        {
            Parse(s, liste[i].Name, liste[i].Wert);
            s.Beginne((byte)'D').Byte((byte)'S').Text(liste[i].Name).Ende();
            schritte.Add(PgAntwort.Schritt.Parse);
            schritte.Add(PgAntwort.Schritt.Parametertypen);
            schritte.Add(PgAntwort.Schritt.Beschreibung);
            schrittAnweisung.Add(i);
            schrittAnweisung.Add(i);
            schrittAnweisung.Add(i);
        }

        s.Beginne((byte)'S').Ende();
        schritte.Add(PgAntwort.Schritt.Sync);
        schrittAnweisung.Add(-1);
        return (schritte.ToArray(), schrittAnweisung.ToArray());
    }

    /// <summary>
    /// Liest die Antworten auf die Beschreibungen bis zur Bereitschaftsmeldung.
    /// Liefert je Anweisung ihre Spalten (leer ohne Ergebnismenge), den Fehler des Servers (sonst <c>null</c>)
    /// und die Anweisung, an der er auftrat (sonst −1).
    /// </summary>
    public static async ValueTask<(PgSpalte[][] Spalten, PgException? Fehler, int FehlerAnweisung)> LiesBeschreibungAsync(PgAntwort antwort, int anzahl, CancellationToken abbruch)
    {
        PgSpalte[][] spalten = new PgSpalte[anzahl][];
        int naechste = 0;
        while (true)
        {
            switch (await antwort.NaechstesAsync(abbruch).ConfigureAwait(false))
            {
                case PgEreignis.Bereit:
                    return (spalten, antwort.Fehler, antwort.FehlerAnweisung);
                case PgEreignis.Menge:
                    // Describe of a statement yields ParameterDescription and then the row
                    // description; only the row description moves the index on.
                    spalten[naechste++] = antwort.Spalten;
                    break;
                case PgEreignis.OhneMenge:
                    spalten[naechste++] = [];
                    break;
                default:
                    // Rows or command completions cannot occur here, because no Execute was sent.
                    throw PgFehler.Unlesbar("Zeile oder CommandComplete auf Describe");
            }
        }
    }

    /// <summary>Schreibt eine Parse-Nachricht mit Name, Text und Parameterarten der Anweisung.</summary>
    private static void Parse(PgSchreiber s, string name, PgAnweisung anweisung)
    {
        s.Beginne((byte)'P').Text(name).Text(anweisung.Sql).Int16((short)(ushort)anweisung.Typen.Length);
        foreach (uint typ in anweisung.Typen)
        {
            s.Int32((int)typ);
        }

        s.Ende();
    }
}
