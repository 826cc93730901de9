using System;
using System.Text;
using System.Threading;

namespace Wellavik.Data.Tds.Protokoll;

/// <summary>
/// Zustand einer Verbindung zum Server nach dem Aufbau: Transaktionsmarke, Datenbank, Sortierung und
/// Zeichensatz, offene Anfragen und der Merker für das Zurücksetzen.</summary>
internal sealed class TdsSitzung
{
    public const string KsqlProgramm = "WellavikSQL";

    private int _zuruecksetzen;
    private int _offenMitTransaktion;
    private int _offenOhneTransaktion;
    private int _optionenZahl;

    /// <summary>Transaktionsmarke (im All_Headers jedes Befehls).</summary>
    public long Transaktion { get; set; }
    public string? FailoverPartner { get; set; }
    public bool IstWellavikSql { get; set; }

    /// <summary>Merker für das Zurücksetzen am nächsten Befehl.</summary>
    public bool Zuruecksetzen
    {
        get => Volatile.Read(in _zuruecksetzen) != 0;
        set => Volatile.Write(ref _zuruecksetzen, value ? 1 : 0);
    }

    /// <summary>Zählt eine neue Anfrage, getrennt nach Anfragen mit und ohne Transaktion.</summary>
    public int BeginneAnfrage(bool mitTransaktion)
    {
        if (!mitTransaktion)
            return Interlocked.Increment(ref _offenOhneTransaktion);
        return Interlocked.Increment(ref _offenMitTransaktion);
    }

    /// <summary>Nimmt den Merker für das Zurücksetzen und löscht ihn.</summary>
    /// <returns>Ob ein Zurücksetzen vorgemerkt war.</returns>
    public bool NimmZuruecksetzen()
    {
        // Reading and clearing in one step: when commands run concurrently, exactly one of them
        // gets the reset.
        return Interlocked.Exchange(ref _zuruecksetzen, 0) != 0;
    }

    public bool OptionenAn
    {
        get => Volatile.Read(in _optionenZahl) > 0;
        // Switching on keeps a counter already above 1; switching off sets it to 0 regardless of
        // the count.
        set => Volatile.Write(ref _optionenZahl, value ? Math.Max(1, Volatile.Read(in _optionenZahl)) : 0);
    }

    public void OptionenBegonnen()
    {
        Interlocked.Increment(ref _optionenZahl);
    }

    public void OptionenSauberBeendet()
    {
        ZieheOptionenAb(1);
    }

    public void OptionenZurueckgestellt(int gesehen)
    {
        ZieheOptionenAb(gesehen);
    }

    public int OptionenGezaehlt => Volatile.Read(in _optionenZahl);

    /// <summary>Zieht <paramref name="anzahl"/> vom Optionszähler ab, höchstens bis 0.</summary>
    private void ZieheOptionenAb(int anzahl)
    {
        int vorher;
        int danach;
        do
        {
            vorher = Volatile.Read(in _optionenZahl);
            danach = Math.Max(0, vorher - anzahl);
        } while (danach != vorher && Interlocked.CompareExchange(ref _optionenZahl, danach, vorher) != vorher);
    }

    public bool FehlerAlsMeldung { get; set; }
    public Action<TdsError>? Meldung { get; set; }
    public int ServerProzessId { get; set; }

    /// <summary>Merkt sich Datenbank und Sortierung nach dem Aufbau.</summary>
    public void MerkeAnfang()
    {
        _anfangsdatenbank = Datenbank;
        _anfangssortierung = Sortierung;
    }

    /// <summary>
    /// Bringt die Sitzung für die Wiederverwendung in den Anfangszustand: Zurücksetzen vormerken, offene
    /// Anfragen und Transaktion löschen, Anfangsdatenbank und -sortierung wiederherstellen.</summary>
    public void Zurueckgeben()
    {
        Zuruecksetzen = true;
        // The request counters are cleared so that the reused connection does not carry counts
        // from earlier use.
        Interlocked.Exchange(ref _offenMitTransaktion, 0);
        Interlocked.Exchange(ref _offenOhneTransaktion, 0);
        Transaktion = 0;
        Datenbank = _anfangsdatenbank;
        SetzeSortierung(_anfangssortierung);
        Meldung = null;
        FehlerAlsMeldung = false;
    }

    /// <summary>Setzt die Sortierung (5 Bytes, sonst die Standardsortierung) und die von ihr abgeleitete
    /// Kodierung der Sitzung.</summary>
    public void SetzeSortierung(ReadOnlySpan<byte> sortierung)
    {
        // Anything other than exactly 5 bytes (including empty) falls back to the default sorting;
        // the encoding is always derived again alongside it.
        Sortierung = sortierung.Length == 5 ? sortierung.ToArray() : Standardsortierung;
        Zeichensatz = TdsTypen.Kodierung(Sortierung);
    }

    public string Datenbank { get; set; } = string.Empty;
    public string ServerVersion { get; set; } = string.Empty;
    public string ServerProgramm { get; set; } = string.Empty;

    private string _anfangsdatenbank = string.Empty;
    private byte[] _anfangssortierung = Standardsortierung;

    public Guid ClientVerbindungsId { get; } = Guid.NewGuid();

    /// <summary>Die Sortierung der Sitzungsdatenbank (5 Bytes).</summary>
    public byte[] Sortierung { get; private set; } = Standardsortierung;

    /// <summary>Die aus der Sortierung abgeleitete Kodierung der ANSI-Textfelder.</summary>
    public Encoding Zeichensatz { get; private set; } = TdsTypen.Kodierung(Standardsortierung);

    private static readonly byte[] Standardsortierung = { 9, 4, 208, 0, 52 };
}
