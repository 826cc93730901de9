using System.Buffers;
using System.Buffers.Binary;
using System.Threading.Channels;

namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Zustand einer vollständig ausgehandelten Serververbindung.
/// </summary>
internal sealed class MySitzung
{
    private MyStatus _status;

    /// <summary>
    /// Vorspann, den ein MariaDB-Server seiner Versionskennung voranstellt.
    /// </summary>
    public const string MariaVorspann = "5.5.5-";

    /// <param name="handshake">Das Startpaket des Servers.</param>
    /// <param name="faehigkeiten">Die mit dem Server verhandelten <see cref="MyFaehigkeit"/>.</param>
    /// <param name="verfahren">Das Anmeldeverfahren.</param>
    /// <param name="datenbank">Die Datenbank zu Beginn der Sitzung.</param>
    public MySitzung(MyHandshake handshake, MyFaehigkeit faehigkeiten, string verfahren, string datenbank)
    {
        Handshake = handshake;
        Faehigkeiten = faehigkeiten;
        Anmeldeverfahren = verfahren;
        Datenbank = datenbank;
        // This goes through the Status setter, so OhneTransaktionGesehen starts from the handshake
        // status.
        Status = handshake.Status;
        ServerVersion = OhneVorspann(handshake.Fassung);
        IstMariaDb = MyKennung.IstMariaDb(handshake);
        IstWellavikSql = MyKennung.IstWellavikSql(handshake);
    }

    /// <summary>
    /// Das Startpaket des Servers.
    /// </summary>
    public MyHandshake Handshake { get; }

    /// <summary>
    /// Die mit dem Server verhandelten <see cref="MyFaehigkeit"/>.
    /// </summary>
    public MyFaehigkeit Faehigkeiten { get; }

    /// <summary>
    /// Das Anmeldeverfahren.
    /// </summary>
    public string Anmeldeverfahren { get; }

    /// <summary>
    /// Versionsstand ohne den <see cref="MariaVorspann">MariaDB-Vorspann</see>.
    /// </summary>
    public string ServerVersion { get; }

    /// <summary>
    /// Ob der Server MariaDB ist.
    /// </summary>
    public bool IstMariaDb { get; }

    /// <summary>
    /// Ob <see cref="MyKennung"/> den Server als WellavikSql erkennt.
    /// </summary>
    public bool IstWellavikSql { get; }

    /// <summary>
    /// Thread-ID der Serververbindung für <c>KILL</c>.
    /// </summary>
    public uint Verbindung => Handshake.Verbindung;

    /// <summary>
    /// Aktuelle Datenbank der Sitzung.
    /// </summary>
    public string Datenbank { get; set; }

    /// <summary>
    /// Aktueller Serverstatus; zu Beginn der des Startpakets.
    /// </summary>
    public MyStatus Status
    {
        get => _status;
        set
        {
            _status = value;

            // Once set, the flag stays true until BeginneTransaktion recomputes it; a later status
            // with InTransaktion does not clear it.
            if ((value & MyStatus.InTransaktion) == 0)
            {
                OhneTransaktionGesehen = true;
            }
        }
    }

    /// <summary>
    /// Ob seit Beginn der Transaktion ein Status ohne <see cref="MyStatus.InTransaktion"/> gesehen wurde.
    /// </summary>
    public bool OhneTransaktionGesehen { get; private set; }

    /// <summary>
    /// <c>COMMIT</c> oder <c>ROLLBACK</c>, womit die Transaktion zuerst beendet wurde, sonst <c>null</c>.
    /// </summary>
    public string? Transaktionsende { get; private set; }

    /// <summary>
    /// Vermerkt den Beginn einer Transaktion.
    /// </summary>
    public void BeginneTransaktion()
    {
        // If the server already reports an open transaction when it begins, the flag starts false.
        // Otherwise it starts true.
        OhneTransaktionGesehen = (_status & MyStatus.InTransaktion) == 0;
        Transaktionsende = null;
    }

    /// <summary>
    /// Vermerkt das Ende einer Transaktion durch <paramref name="grund"/>
    /// (<c>COMMIT</c> oder <c>ROLLBACK</c>); ein bereits vermerktes Ende bleibt.
    /// </summary>
    public void BeendeTransaktion(string grund)
    {
        OhneTransaktionGesehen = true;
        // The first recorded end wins; later calls only set the flag.
        Transaktionsende ??= grund;
    }

    /// <summary>
    /// Ob mit dem Server <see cref="MyFaehigkeit.OhneEof"/> ausgehandelt wurde.
    /// </summary>
    public bool OhneEof => (Faehigkeiten & MyFaehigkeit.OhneEof) != 0;

    /// <summary>
    /// Übernimmt den Status und eine neue Datenbank aus einem OK-Paket.
    /// </summary>
    /// <param name="ok">Das OK-Paket.</param>
    public void Merke(in MyOk ok)
    {
        Status = ok.Status;
        // The status is always taken. The database changes only when the OK packet names a new
        // one.
        if (ok.NeueDatenbank is { } datenbank)
        {
            Datenbank = datenbank;
        }
    }

    private static string OhneVorspann(string fassung)
    {
        // The prefix is stripped only if "MariaDB" also appears: "5.5.5-X-MariaDB" becomes
        // "X-MariaDB", and a text starting with "5.5.5-" but without "MariaDB" stays unchanged.
        return !fassung.StartsWith(MariaVorspann, StringComparison.Ordinal) || !fassung.Contains("MariaDB", StringComparison.OrdinalIgnoreCase) ? fassung : fassung[MariaVorspann.Length..];
    }
}
