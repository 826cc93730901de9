using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using Wellavik.Data.Tds;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>
/// Microsoft SQL Server — und mit ihm der eigene WellavikSQL-Server, der dasselbe
/// T-SQL über dasselbe TDS spricht.
/// </summary>
/// <remarks>
/// Das Profil wird ohne PersistSecurityInfo gelesen: der Verbindungsaufbau braucht
/// das Kennwort, die Zeichenfolge, die er aufbaut, behält es nicht.
/// </remarks>
public sealed partial class SqlServerPlugin : IServerPlugin,
    IFehlernummern, IZeilenzuordnung, IZustandspruefung, ITabellenbearbeitung, IFremdschluessel, IKatalog,
    IAusfuehrungsplan, ILivestatistik, IProfiler, IAbfrageoptionen, IUmbenennen, ISprachzugaenge
{
    /// <summary>Der Anwendungsname, unter dem die Verbindung beim Server geführt wird.</summary>
    internal const string Anwendungsname = "Wellavik.MultiSQLManager";

    /// <summary>
    /// Handed to agent and object script generation. The second constructor lets a caller supply a
    /// clock other than the system clock.
    /// </summary>
    private readonly TimeProvider _zeit;

    /// <summary>
    /// The port shown in Info. ErzeugeVerbindung also adds it to an address that names none.
    /// </summary>
    private const int Standardport = 1433;

    public SqlServerPlugin() : this(TimeProvider.System) { }

    /// <summary>Ob der Aufruf-Tag vor dem Ausführen standardmäßig geholt wird.</summary>
    internal bool StandPruefen { get; init; } = true;

    /// <summary>
    /// Holds one rule per batch, built on first use. Entries go away with their batch, so the
    /// plugin keeps no batch alive.
    /// </summary>
    private readonly ConditionalWeakTable<Core.Stapel, Prozedurregel> _regeln = [];

    public SqlServerPlugin(TimeProvider zeit)
    {
        ArgumentNullException.ThrowIfNull(zeit);
        _zeit = zeit;
    }

    public PluginInfo Info => InfoWert;

    private static readonly PluginInfo InfoWert = new("sqlserver", "SQL Server / WellavikSQL", "Wellavik.Data.Tds", Standardport, "T-SQL");

    /// <summary>
    /// Setzt das Profil zur Verbindungszeichenfolge zusammen. Bilden die Felder
    /// (Anmeldeart, Benutzer) und Optionen (Integrated Security, Authentication,
    /// User ID) keinen Widerspruch, widerspricht einem Feld aber ein Option-
    /// Schlüssel (Server, Datenbank, Benutzer …), ist die Eingabe abzulehnen:
    /// wer eines von beiden ändert, ohne das andere anzupassen, würde sonst
    /// jederzeit den falschen Server oder die falsche Datenbank erreichen, ohne
    /// dass das Profil es zeigt.
    /// </summary>
    internal static TdsConnectionStringBuilder BaueZeichenfolge(Verbindungsprofil profil, string? kennwort)
    {
        ArgumentNullException.ThrowIfNull(profil);

        // ApplicationName identifies these sessions on the server. Options cannot override it,
        // because PruefeOption only guards the profile's fields.
        var zeichenfolge = new TdsConnectionStringBuilder
        {
            DataSource = LokaleInstanz.Waehle(profil.Server, LokaleInstanz.Registry, OperatingSystem.IsWindows()),
            ApplicationName = Anwendungsname,
        };
        // An empty database leaves Initial Catalog unset, so the login's default database applies.
        if (!string.IsNullOrEmpty(profil.Datenbank))
        {
            zeichenfolge.InitialCatalog = profil.Datenbank;
        }

        // SqlServer sets no method: user and password alone make the SQL login. Any other value,
        // for example an integer cast to the enum, is rejected.
        switch (profil.Anmeldeart)
        {
            case Anmeldeart.Windows:
                zeichenfolge.IntegratedSecurity = true;
                break;
            case Anmeldeart.EntraIntegriert:
                zeichenfolge.AuthenticationMethod = TdsAuthentication.ActiveDirectoryIntegrated;
                break;
            case Anmeldeart.EntraKennwort:
                zeichenfolge.AuthenticationMethod = TdsAuthentication.ActiveDirectoryPassword;
                break;
            case Anmeldeart.EntraInteraktiv:
                zeichenfolge.AuthenticationMethod = TdsAuthentication.ActiveDirectoryInteractive;
                break;
            case Anmeldeart.Zugriffstoken:
                zeichenfolge.AuthenticationMethod = TdsAuthentication.AccessToken;
                break;
            case Anmeldeart.Kennwort:
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(profil), "Unbekannte Anmeldeart.");
        }

        // Bei integrierter Anmeldung bleiben Benutzer und Kennwort außen vor:
        // sonst entstünde die mehrdeutige Mischung (UID samt Integrated Security).
        if (profil.Anmeldeart is not Anmeldeart.Windows)
        {
            // Empty user or password stays unset rather than being written as an empty value.
            if (!string.IsNullOrEmpty(profil.Benutzer))
            {
                zeichenfolge.UserID = profil.Benutzer;
            }
            if (!string.IsNullOrEmpty(kennwort))
            {
                zeichenfolge.Password = kennwort;
            }
        }

        // Die Optionen gehen einzeln in die Zeichenfolge; ein Kennwort unter ihnen
        // und Schlüssel, die ein Feld des Profils doppeln, werden abgelehnt.
        foreach (var (schluessel, wert) in profil.Optionen)
        {
            // A fresh builder holding only this key shows what the key maps to. If Password is
            // filled, the key is Password under any spelling the builder accepts for it.
            var probe = Probe(schluessel, wert);
            if (probe.Password.Length > 0)
            {
                throw new ArgumentException($"Der Schlüssel \"{schluessel}\" ist in den Optionen nicht erlaubt: ein Kennwort wird nicht im Profil abgelegt.", nameof(profil));
            }
            // This check runs before the assignment, so a rejected key never enters the string.
            PruefeOption(profil, schluessel, wert);
            zeichenfolge[schluessel] = wert;
        }

        // Options may have set Integrated Security or Authentication after the switch. Only the
        // finished string shows whether they still match the sign-in kind.
        PruefeWidersprueche(profil, zeichenfolge);
        return zeichenfolge;
    }

    /// <summary>
    /// Ein Zeichenfolgensteller mit nur diesem Schlüssel. Der Probewert "x" zeigt, welches Textfeld der
    /// Schlüssel trifft; ein Schlüssel mit festem Werttyp (Zahl, Wahrheit, Aufzählung) nimmt "x" nicht an,
    /// trifft keines der Textfelder und bekommt den Wert selbst, der auch so geprüft wird.
    /// </summary>
    private static TdsConnectionStringBuilder Probe(string schluessel, string wert)
    {
        try
        {
            return new TdsConnectionStringBuilder { [schluessel] = "x" };
        }
        catch (ArgumentException) when (TdsConnectionStringBuilder.Schluessel(schluessel).Length > 0)
        {
            return new TdsConnectionStringBuilder { [schluessel] = wert };
        }
    }

    /// <summary>
    /// Der Schlüssel in Vergleichsform: ohne Leerzeichen und Unterstrich,
    /// in Kleinbuchstaben.
    /// </summary>
    private static string Schluesselform(string schluessel) =>
        schluessel.Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .ToLowerInvariant();

    /// <summary>
    /// Stellt fest, ob ein Option-Schlüssel ein Feld des Profils doppelt: Server,
    /// Datenbank, Benutzer (außer bei integrierter Anmeldung) und Failover Partner,
    /// für den das Profil kein Feld hat. Der Test geht über den Zeichenfolgensteller,
    /// nicht über die Namen: dessen Synonyme (Data Source, Initial Catalog, User Id, …)
    /// gehören mit dazu.
    /// </summary>
    private static void PruefeOption(Verbindungsprofil profil, string schluessel, string wert)
    {
        // The same one-key probe: whichever property comes out non-empty is the field the key
        // names, whatever synonym was used.
        var geprueft = Probe(schluessel, wert);

        PruefeFeld(geprueft.DataSource.Length > 0, schluessel, wert, profil.Server, "Server", profil);
        PruefeFeld(geprueft.InitialCatalog.Length > 0, schluessel, wert, profil.Datenbank, "Datenbank", profil);
        // With integrated sign-in the user field counts as absent, so any non-empty User ID option
        // is rejected.
        PruefeFeld(geprueft.UserID.Length > 0, schluessel, wert, profil.Anmeldeart is Anmeldeart.Windows ? null : profil.Benutzer, "Benutzer", profil);
        // The profile has no failover field, so any non-empty Failover Partner is rejected. An
        // empty value still passes.
        PruefeFeld(geprueft.FailoverPartner.Length > 0, schluessel, wert, null, "Failover Partner", profil);

        // PersistSecurityInfo=true bewahrt das Kennwort in der fertigen Zeichenfolge.
        if (Schluesselform(schluessel) == "persistsecurityinfo" && Wahr(wert))
        {
            throw new ArgumentException($"Der Schlüssel \"{schluessel}\" mit dem Wert true ist nicht erlaubt: die Verbindungszeichenfolge würde das Kennwort behalten.", nameof(profil));
        }
    }

    /// <summary>Trifft der Schlüssel ein Feld, muss sein Wert dem Feld gleichen; sonst
    /// wird er abgelehnt — auch dann, wenn das Profil das Feld nicht vorsieht oder es leer ist.</summary>
    private static void PruefeFeld(bool trifft, string schluessel, string wert, string? feld, string feldname, Verbindungsprofil profil)
    {
        // Exact, case-sensitive match. With Datenbank "Sales", the option "Database=sales" is
        // rejected. An empty option value passes against an empty or missing field.
        if (!trifft || string.Equals(wert, feld ?? string.Empty, StringComparison.Ordinal))
        {
            return;
        }
        throw new ArgumentException(string.IsNullOrEmpty(feld)
            ? $"Der Schlüssel \"{schluessel}\" ist in den Optionen nicht erlaubt: das Profil sieht kein Feld {feldname} vor."
            : $"Der Schlüssel \"{schluessel}\" in den Optionen weicht vom Feld {feldname} des Profils ab; das Feld gilt.", nameof(profil));
    }

    /// <summary>
    /// Trimmed and case-insensitive. "sspi" is included because Integrated Security accepts it as
    /// true. Every other value, unknown ones included, counts as false.
    /// </summary>
    private static bool Wahr(string wert) => wert.Trim().ToLowerInvariant() is "true" or "yes" or "1" or "sspi";

    /// <summary>
    /// Die Hinweise zu einem Profil, ehe es benutzt wird: Optionen, die die Verbindung
    /// unverschlüsselt lassen oder das Zertifikat des Servers nicht prüfen.
    /// </summary>
    public static IReadOnlyList<string> HinweiseZumProfil(Verbindungsprofil profil)
    {
        ArgumentNullException.ThrowIfNull(profil);
        var hinweise = new List<string>(2);
        foreach (var (schluessel, wert) in profil.Optionen)
        {
            var form = Schluesselform(schluessel);
            var klein = wert.Trim().ToLowerInvariant();
            // "optional" counts as unencrypted too, since it does not demand encryption.
            if (form == "encrypt" && klein is ("false" or "no" or "0" or "optional"))
            {
                hinweise.Add("Die Verbindung ist nicht verschlüsselt: Kennwort und Daten gehen im Klartext über das Netz.");
            }
            else if (form == "trustservercertificate" && Wahr(wert))
            {
                hinweise.Add("Das Zertifikat des Servers wird nicht geprüft: ein falscher Server fiele nicht auf.");
            }
        }
        return hinweise;
    }

    /// <summary>
    /// Prüft, ob Integrated Security, Authentication und User ID der fertigen
    /// Zeichenfolge zur Anmeldeart und zum Benutzer des Profils passen.
    /// </summary>
    private static void PruefeWidersprueche(Verbindungsprofil profil, TdsConnectionStringBuilder zeichenfolge)
    {
        // Read from the finished string, so the values reflect options and the switch together.
        var verfahren = zeichenfolge.AuthenticationMethod;
        var integriert = zeichenfolge.IntegratedSecurity;
        // Example: Anmeldeart.EntraKennwort with the option "Authentication=ActiveDirectoryPassword"
        // passes. The same option under Anmeldeart.Kennwort is rejected.
        var passt = profil.Anmeldeart switch
        {
            Anmeldeart.Windows => integriert && verfahren is TdsAuthentication.NotSpecified,
            // SQL-Anmeldung: kein Verfahren oder das SQL-Kennwortverfahren.
            Anmeldeart.Kennwort => !integriert && verfahren is (TdsAuthentication.NotSpecified or TdsAuthentication.SqlPassword),
            Anmeldeart.EntraIntegriert => !integriert && verfahren is TdsAuthentication.ActiveDirectoryIntegrated,
            Anmeldeart.EntraKennwort => !integriert && verfahren is TdsAuthentication.ActiveDirectoryPassword,
            Anmeldeart.EntraInteraktiv => !integriert && verfahren is TdsAuthentication.ActiveDirectoryInteractive,
            Anmeldeart.Zugriffstoken => !integriert && verfahren is TdsAuthentication.AccessToken,
            _ => false,
        };
        if (!passt)
        {
            throw new ArgumentException($"Die Optionen (Integrated Security, Authentication) widersprechen der Anmeldeart {profil.Anmeldeart}.", nameof(profil));
        }
        // User ID neben integrierter Anmeldung ist eine mehrdeutige Mischung;
        // sonst muss sie dem Benutzer des Profils gleichen.
        if (profil.Anmeldeart is Anmeldeart.Windows
            ? zeichenfolge.UserID.Length > 0
            : profil.Benutzer is { Length: > 0 } benutzer && !string.Equals(zeichenfolge.UserID, benutzer, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Der Schlüssel \"User ID\" in den Optionen widerspricht dem Benutzer des Profils.", nameof(profil));
        }
    }

    public DbConnection ErzeugeVerbindung(Verbindungsprofil profil, string? kennwort)
    {
        // A profile with a forbidden or contradicting option throws here, before any connection
        // object exists.
        var zeichenfolge = BaueZeichenfolge(profil, kennwort);
        // Ohne Port in der Adresse gilt der Standardport.
        zeichenfolge.DataSource = TdsConnectionStringBuilder.MitStandardport(zeichenfolge.DataSource, Standardport);
        return new TdsConnection(zeichenfolge.ConnectionString);
    }

    public ValueTask<Faehigkeiten> ErkenneAsync(DbConnection verbindung, CancellationToken ct = default) => Erkennung.ErkenneAsync(verbindung, ct);

    /// <summary>
    /// True if any error in the exception carries the number. Exceptions that are not TdsException
    /// always give false.
    /// </summary>
    public bool TraegtNummer(Exception ausnahme, int nummer) => ausnahme is TdsException fehler && fehler.Errors.Cast<TdsError>().Any(e => e.Number == nummer);

    /// <summary>Teilt den Text an den Stapeltrennern.</summary>
    public IReadOnlyList<Stapel> TeileInStapel(string text) => Stapeltrenner.Teile(text);

    /// <summary>
    /// A null reason means nothing stands in the way of the profiler.
    /// </summary>
    public string? ProfilerGrund(Sitzungskontext kontext) => null;

    public IAsyncEnumerable<Laufereignis> SpracheAusfuehrenAsync(Sitzungskontext kontext, Verbindungsprofil profil, string? kennwort, Knoten zugang, string sprache, string text, Laufoptionen optionen, CancellationToken ct = default)
    {
        // Arguments are checked here rather than inside the async sequence, so a null fails at the
        // call and not on first enumeration.
        ArgumentNullException.ThrowIfNull(kontext); ArgumentNullException.ThrowIfNull(profil); ArgumentNullException.ThrowIfNull(zugang);
        ArgumentNullException.ThrowIfNull(sprache); ArgumentNullException.ThrowIfNull(text); ArgumentNullException.ThrowIfNull(optionen);
        return Zugangssprachen.AusfuehrenAsync(kontext, profil, kennwort, zugang, sprache, text, optionen, ct);
    }

    public ValueTask<string?> SpracheKatalogAsync(Sitzungskontext kontext, Verbindungsprofil profil, string? kennwort, Knoten zugang, string sprache, string? datenbank, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(kontext); ArgumentNullException.ThrowIfNull(profil); ArgumentNullException.ThrowIfNull(zugang); ArgumentNullException.ThrowIfNull(sprache);
        return Zugangssprachen.KatalogAsync(kontext, profil, kennwort, zugang, sprache, datenbank, ct);
    }

    /// <summary>Der Profiler über Extended Events, mit einer eigenen Ereignissitzung.</summary>
    public Profilerbeschreibung Profilerbeschreibung(Sitzungskontext kontext) => new(XeProfiler.Arten, ManuellAnhalten: false, Hinweis: "Extended Events: eine eigene Ereignissitzung msm_profiler_… mit Ringpuffer, die beim Beenden gelöscht wird. Braucht das Recht ALTER ANY EVENT SESSION.");

    public ValueTask<IProfilerlauf> StarteProfilerAsync(Sitzungskontext kontext, Profileroptionen optionen, CancellationToken ct = default)
    {
        // Checked here so a null fails before any server-side event session is started.
        ArgumentNullException.ThrowIfNull(kontext); ArgumentNullException.ThrowIfNull(optionen);
        return XeProfiler.StarteAsync(kontext, optionen, ct);
    }

    public IReadOnlyList<Abfrageoption> Abfrageoptionen(Sitzungskontext kontext) => TsqlOptionen.Liste;

    public string Skript(Sitzungskontext kontext, IReadOnlyDictionary<string, string> werte) => TsqlOptionen.Skript(werte);

    public string? PlanGrund(Sitzungskontext kontext, Planart art)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        var server = kontext.Faehigkeiten.Server;
        // A null reason allows the plan. Parse-only always works, and so does any server without
        // IstWellavikSql. With IstWellavikSql, the server must report the feature value "1".
        return art is Planart.Analysieren || !server.IstWellavikSql || server.Merkmale.TryGetValue("kuonensql_showplan", out var wert) && wert == "1" ? null : "Dieser WellavikSQL liefert im T-SQL-Zugang noch keinen Ausführungsplan (SET SHOWPLAN_XML und SET STATISTICS XML kommen mit WellavikSQL-Roadmap PR27.21a). Über den PostgreSQL- oder MariaDB-Zugang geht EXPLAIN.";
    }

    public Planlauf Plane(Sitzungskontext kontext, string text, Planart art)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Der Plan kommt über SET SHOWPLAN_XML, die Prüfung über SET PARSEONLY, sonst über SET STATISTICS XML;
        // der Schalter umschließt die Stapel des Texts.
        var vorher = $"SET {art switch { Planart.Geschaetzt => "SHOWPLAN_XML", Planart.Analysieren => "PARSEONLY", _ => "STATISTICS XML" }} ";
        // The switch gets its own batch because SQL Server requires SET SHOWPLAN_XML to stand
        // alone in its batch.
        var an = new Stapel(vorher + "ON", 1, 1);
        var weg = Stapeltrenner.Teile(text);
        return new Planlauf([an, .. weg], [new Stapel(vorher + "OFF", 1, 1)], []);
    }

    public string? LiveGrund(Sitzungskontext kontext) => Livestatistik.Grund(kontext);

    public string? UmbenennenGrund(Sitzungskontext kontext, Knoten knoten) => Umbenennen.Grund(kontext, knoten);

    public ValueTask<Aenderungsskript> UmbenennenAsync(Sitzungskontext kontext, Knoten knoten, string neuerName, CancellationToken ct = default) => Umbenennen.SkriptAsync(kontext, knoten, neuerName, ct);

    /// <summary>Die Nummer dieser Sitzung, wie sie die Livestatistik liest.</summary>
    public ValueTask<int?> SitzungsnummerAsync(Sitzungskontext kontext, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        return Livestatistik.SitzungsnummerAsync(kontext.Verbindung, ct);
    }

    public ValueTask<IReadOnlyList<Ausfuehrungsplan>> LiesLiveAsync(Sitzungskontext kontext, int sitzung, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        return Livestatistik.LiesAsync(kontext.Verbindung, sitzung, ct);
    }

    /// <summary>SHOWPLAN_XML-Auswertung (Showplan.Lies), die XML-Spalte steht in der Kopfzeile.</summary>
    public IReadOnlyList<Ausfuehrungsplan>? LiesPlan(Ergebnismenge menge, Planart art)
    {
        ArgumentNullException.ThrowIfNull(menge);
        // Gelesen wird per Spaltenname.
        if (menge.Spalten.Count != 1 || !string.Equals(menge.Spalten[0].Name, "Microsoft SQL Server 2005 XML Showplan", StringComparison.Ordinal))
        {
            return null;
        }
        var liste = new List<Ausfuehrungsplan>();
        foreach (var zeile in menge.Zeilen)
        {
            // Cells that are not strings, such as database nulls, are skipped.
            if (zeile[0] is string planxml)
            {
                liste.AddRange(Showplan.Lies(planxml));
            }
        }
        return liste;
    }

    /// <summary>Prüft nach dem Lauf über @@TRANCOUNT, ob eine Transaktion offen geblieben ist.</summary>
    public async ValueTask<string?> PruefeNachLaufAsync(DbConnection verbindung, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(verbindung);
        await using var befehl = verbindung.CreateCommand();
        befehl.CommandText = "SELECT @@TRANCOUNT";
        // The server returns the count as an integer. Invariant culture keeps the conversion
        // independent of locale.
        var tiefe = Convert.ToInt32(await befehl.ExecuteScalarAsync(ct).ConfigureAwait(false), CultureInfo.InvariantCulture);
        // Any depth above zero is reported. Example: two BEGIN TRAN without COMMIT leave
        // @@TRANCOUNT = 2.
        return tiefe > 0
            ? $"Das Skript hat eine Transaktion offen gelassen (@@TRANCOUNT = {tiefe.ToString(CultureInfo.InvariantCulture)}). Die Verbindung bleibt in ihr; schliessen Sie sie mit COMMIT oder ROLLBACK ab."
            : null;
    }

    /// <summary>Die Zeile im Skript zu einer Meldung; die Zuordnung je Stapel hält eine Prozedurregel.</summary>
    public int ZeileImSkript(Stapel stapel, Meldung meldung)
    {
        ArgumentNullException.ThrowIfNull(stapel);
        ArgumentNullException.ThrowIfNull(meldung);
        // The rule for a batch is built once and reused for every message of that batch. The
        // static factory captures nothing.
        return _regeln.GetValue(stapel, static s => new Prozedurregel(s)).ZeileImSkript(meldung);
    }

    public IDisposable MeldungenAbonnieren(DbConnection verbindung, Action<Meldung> ziel)
    {
        ArgumentNullException.ThrowIfNull(verbindung);
        ArgumentNullException.ThrowIfNull(ziel);
        // Non-TDS connections get the shared no-op subscription, so callers can always dispose the
        // result.
        return verbindung is TdsConnection tds ? new MeldungsAbo(tds, ziel) : KeinAbo.Instanz;
    }

    public ValueTask<IReadOnlyList<Knoten>> KinderAsync(Sitzungskontext kontext, Knoten eltern, CancellationToken ct = default) => Baum.KinderAsync(kontext, eltern, ct);

    public IReadOnlyList<Befehl> Befehle(Sitzungskontext kontext, Knoten knoten) => Befehlsbau.Fuer(kontext, knoten);

    public ValueTask<string> SkriptAsync(Sitzungskontext kontext, Knoten objekt, Skriptart art, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentNullException.ThrowIfNull(objekt);
        // Activity and agent nodes have their own script paths, whatever script kind is asked for.
        if (objekt.Art == Knotenart.Prozess)
        {
            return Aktivitaet.SkriptAsync(kontext, objekt, art, ct);
        }
        if (objekt.Art == Knotenart.Job)
        {
            // The clock goes along so generated scripts take their time from _zeit.
            return Agent.SkriptAsync(kontext, objekt, art, _zeit, ct);
        }
        return art switch
        {
            Skriptart.ErsteZeilen => Befehlsbau.AuswahlTextAsync(kontext.Verbindung, objekt, 1000, ct),
            Skriptart.ZeilenBearbeiten => Befehlsbau.AuswahlTextAsync(kontext.Verbindung, objekt, 200, ct),
            _ => Skripte.ErzeugeAsync(kontext, objekt, art, _zeit, ct),
        };
    }

    // Tabellenbearbeitung.
    public Core.SqlDialekt? Dialekt => Tabellenbearbeitung.Dialekt;
    public ValueTask<IReadOnlyList<Tabellenspalte>> SpaltenAsync(Sitzungskontext kontext, Knoten tabelle, CancellationToken ct = default) => Tabellenbearbeitung.SpaltenAsync(kontext, tabelle, ct);
    public string Tabellenname(Knoten tabelle) => Tabellenbearbeitung.Tabellenname(tabelle);

    // Fremdschlüssel einer Tabelle.
    public ValueTask<IReadOnlyList<Fremdschluessel>> FremdschluesselAsync(Sitzungskontext kontext, Knoten tabelle, CancellationToken ct = default) => Tabellenbearbeitung.FremdschluesselAsync(kontext, tabelle, ct);

    // Katalog.
    public ValueTask<IReadOnlyList<Katalogspalte>> KatalogAsync(Sitzungskontext kontext, CancellationToken ct = default) => Tabellenbearbeitung.KatalogAsync(kontext, ct);

    // Routinenkatalog.
    public ValueTask<IReadOnlyList<Katalogroutine>> RoutinenAsync(Sitzungskontext kontext, CancellationToken ct = default) => Tabellenbearbeitung.RoutinenAsync(kontext, ct);

    public ValueTask<Dialogmodell> DialogAsync(Sitzungskontext kontext, Knoten knoten, Dialogart art, CancellationToken ct = default) => Dialoge.ErzeugeAsync(kontext, knoten, art, ct);

    /// <summary>
    /// StandPruefen, true unless set otherwise at init, decides whether the change is checked
    /// before it is applied.
    /// </summary>
    public ValueTask<Aenderungsskript> AnwendenAsync(Sitzungskontext kontext, Dialogmodell geaendert, CancellationToken ct = default) => Dialoge.AnwendenAsync(kontext, geaendert, ct, StandPruefen);
}
