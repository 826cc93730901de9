using System.Text;

namespace Wellavik.Data.Tds.Protokoll;

/// <summary>
/// Die Sitzung einer Verbindung: Sprachzustand, Transaktion, Sortierung und die Zähler der offenen Anfragen.
/// </summary>
internal sealed class TdsSitzung
{
    public const string KsqlProgramm = "WellavikSQL";

    /// <summary>
    /// Used until the server reports a collation, and whenever a collation of another length is
    /// given.
    /// </summary>
    private static readonly byte[] Standardsortierung = [9, 4, 208, 0, 52];

    /// <summary>
    /// Kept as an int so it can be read, written and exchanged atomically.
    /// </summary>
    private int _zuruecksetzen;

    /// <summary>
    /// Ob die Sitzung vor der nächsten Anfrage zurückgesetzt wird.
    /// </summary>
    public bool Zuruecksetzen { get => Volatile.Read(ref _zuruecksetzen) != 0; set => Volatile.Write(ref _zuruecksetzen, value ? 1 : 0); }

    /// <summary>
    /// Zählt eine offene Anfrage, mit oder ohne Transaktion.
    /// </summary>
    public int BeginneAnfrage(bool mitTransaktion)
    {
        if (!mitTransaktion) return Interlocked.Increment(ref _offenOhneTransaktion);
        return Interlocked.Increment(ref _offenMitTransaktion);
    }

    /// <summary>
    /// Nimmt eine offene Anfrage aus der Zählung von <see cref="BeginneAnfrage"/>.
    /// </summary>
    public void BeendeAnfrage(bool mitTransaktion)
    {
        if (!mitTransaktion) Interlocked.Decrement(ref _offenOhneTransaktion);
        else Interlocked.Decrement(ref _offenMitTransaktion);
    }

    private int _offenMitTransaktion;

    private int _offenOhneTransaktion;

    /// <summary>
    /// Nimmt das Zurücksetzen-Kennzeichen und löscht es.
    /// </summary>
    public bool NimmZuruecksetzen()
    {
        // Reading and clearing in one exchange means only one request picks up a pending reset.
        return Interlocked.Exchange(ref _zuruecksetzen, 0) != 0;
    }

    public bool OptionenAn
    {
        get => Volatile.Read(ref _optionenZahl) > 0;
        // Turning on keeps a positive count and otherwise sets 1; turning off clears it whatever
        // was counted.
        set => Volatile.Write(ref _optionenZahl, value ? Math.Max(1, Volatile.Read(ref _optionenZahl)) : 0);
    }

    public void OptionenBegonnen() => Interlocked.Increment(ref _optionenZahl);

    public void OptionenSauberBeendet() => ZieheOptionenAb(1);

    public void OptionenZurueckgestellt(int gesehen) => ZieheOptionenAb(gesehen);

    /// <summary>
    /// Retries until the subtraction lands, flooring at 0; nothing is written when the value would
    /// not change. Example: 3 less 5 gives 0.
    /// </summary>
    private void ZieheOptionenAb(int anzahl)
    {
        int a, b;
        do
        {
            a = Volatile.Read(ref _optionenZahl);
            b = Math.Max(0, a - anzahl);
        }
        while (b != a && Interlocked.CompareExchange(ref _optionenZahl, b, a) != a);
    }

    public int OptionenGezaehlt => Volatile.Read(ref _optionenZahl);
    private int _optionenZahl;

    public bool FehlerAlsMeldung { get; set; }

    public Action<TdsError>? Meldung { get; set; }

    public string? FailoverPartner { get; set; }

    public int ServerProzessId { get; set; }

    /// <summary>
    /// Die aktuelle Datenbank der Sitzung.
    /// </summary>
    public string Datenbank { get; set; } = string.Empty;

    public string Sprache { get; set; } = string.Empty;
    public string ServerVersion { get; set; } = string.Empty;
    public string ServerProgramm { get; set; } = string.Empty;
    private string _anfangsdatenbank = string.Empty;
    private string _anfangssprache = string.Empty;
    private byte[] _anfangssortierung = Standardsortierung;
    public Guid ClientVerbindungsId { get; } = Guid.NewGuid();

    /// <summary>
    /// Die Sortierung der Sitzung.
    /// </summary>
    public byte[] Sortierung { get; private set; } = Standardsortierung;
    /// <summary>
    /// Die Zeichenkodierung aus der Sortierung.
    /// </summary>
    public Encoding Zeichensatz { get; private set; } = TdsTypen.Kodierung(Standardsortierung);

    /// <summary>
    /// Merkt sich Datenbank, Sprache und Sortierung als Anfangszustand.
    /// </summary>
    public void MerkeAnfang()
    {
        // Must run before Zurueckgeben, or a reset restores an empty database and language and the
        // default collation.
        _anfangsdatenbank = Datenbank;
        _anfangssprache = Sprache;
        _anfangssortierung = Sortierung;
        Wiederherstellung?.MerkeAnfang(this);
    }

    /// <summary>
    /// Setzt die Sitzung auf den Anfangszustand zurück.
    /// </summary>
    public void Zurueckgeben()
    {
        // The reset flag makes the next request reset the server side; the open-request counters
        // and the transaction go to 0.
        Zuruecksetzen = true;
        Interlocked.Exchange(ref _offenMitTransaktion, 0);
        Interlocked.Exchange(ref _offenOhneTransaktion, 0);
        Transaktion = 0;
        Datenbank = _anfangsdatenbank;
        Sprache = _anfangssprache;
        SetzeSortierung(_anfangssortierung);
        Wiederherstellung?.Zuruecksetzen();
        Meldung = null;
        FehlerAlsMeldung = false;
    }

    /// <summary>
    /// Setzt die Sortierung; eine ungültige Länge fällt auf die Standardsortierung zurück.
    /// </summary>
    public void SetzeSortierung(ReadOnlySpan<byte> sortierung)
    {
        // The span is copied so the session does not keep the caller's memory; the encoding is
        // always recomputed with it.
        Sortierung = sortierung.Length == Standardsortierung.Length ? sortierung.ToArray() : Standardsortierung;
        Zeichensatz = TdsTypen.Kodierung(Sortierung);
    }

    public byte[]? Befoerderung { get; set; }

    public TdsWiederherstellung? Wiederherstellung { get; set; }

    public bool IstWellavikSql { get; set; }

    public bool Spaltenverschluesselung { get; set; }

    /// <summary>
    /// Der Transaktionswert, den jede Anfrage in ihren Kopf schreibt.
    /// </summary>
    public long Transaktion { get; set; }
}
