/*
 * Implements the SQL Server plugin on top of the TDS client library. BaueZeichenfolge builds a
 * connection string from a profile and password in a fixed order: profile fields first, then the
 * free-form options, then a final consistency check on the finished builder. ErzeugeVerbindung is
 * the only caller shown. Most interface members hand their work straight to helper classes. The
 * members built here are these: execution plans, which wrap the script in SET … ON/OFF batches and
 * read the XML result columns back; a post-run check of @@TRANCOUNT; a per-batch line-mapping
 * cache; and a subscription that forwards server info messages.
 */
using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using Wellavik.Data.Tds;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.SqlServer;

/// <summary>Der SQL-Server-Zweig: redet mit dem eigenen TDS-Stapel, daher auch mit dem WellavikSQL-Server.</summary>
public sealed class SqlServerPlugin :
    IServerPlugin,
    IFehlernummern,
    IZeilenzuordnung,
    IZustandspruefung,
    ITabellenbearbeitung,
    IKatalog,
    IAusfuehrungsplan,
    IProfiler,
    IAbfrageoptionen
{
    /// <summary>
    /// Set as ApplicationName on every connection string built by BaueZeichenfolge.
    /// </summary>
    internal const string Anwendungsname = "Wellavik.MultiSQLManager";
    private static readonly PluginInfo InfoWert = new(
        "sqlserver", "SQL Server / WellavikSQL", "Wellavik.Data.Tds", 1433, "T-SQL");
    private readonly TimeProvider _zeit;
    /// <summary>
    /// Init-only switch, true unless set otherwise; it is passed unchanged to Dialoge.AnwendenAsync
    /// when a dialog's changes are applied.
    /// </summary>
    internal bool StandPruefen { get; init; } = true;
    /// <summary>
    /// Caches one Prozedurregel per Stapel instance, keyed by reference. An entry lives only as
    /// long as its batch object, so the cache never needs clearing.
    /// </summary>
    private readonly ConditionalWeakTable<Stapel, Prozedurregel> _regeln = new();

    /// <summary>Der Zweig mit der Systemzeit.</summary>
    public SqlServerPlugin() : this(TimeProvider.System) { }

    /// <summary>Der Zweig mit einer fremden Zeitquelle.</summary>
    public SqlServerPlugin(TimeProvider zeit)
    {
        ArgumentNullException.ThrowIfNull(zeit);
        // The time source is used only when it is handed on to Agent and Skripte script generation
        // in SkriptAsync.
        _zeit = zeit;
    }

    /// <inheritdoc />
    public PluginInfo Info => InfoWert;

    /// <summary>Baut die TDS-Zeichenfolge aus Profil und Kennwort.</summary>
    /// <exception cref="ArgumentException">
    /// Die Optionen nennen ein Kennwort, weichen von den Feldern des Profils ab oder widersprechen der Anmeldeart.
    /// </exception>
    internal static TdsConnectionStringBuilder BaueZeichenfolge(
        Verbindungsprofil profil, string? kennwort)
    {
        ArgumentNullException.ThrowIfNull(profil);
        // Server and application name come from the profile first. The options loop further down
        // may carry the same keys, which is why PruefeOption checks them against these fields.
        var builder = new TdsConnectionStringBuilder
        {
            DataSource = profil.Server,
            ApplicationName = Anwendungsname,
        };
        if (!string.IsNullOrEmpty(profil.Datenbank))
        {
            builder.InitialCatalog = profil.Datenbank;
        }
        switch (profil.Anmeldeart)
        {
            case Anmeldeart.Sql:
                break;
            case Anmeldeart.Integriert:
                builder.IntegratedSecurity = true;
                break;
            case Anmeldeart.EntraInteraktiv:
                builder.AuthenticationMethod = TdsAuthentication.ActiveDirectoryInteractive;
                break;
            case Anmeldeart.EntraKennwort:
                builder.AuthenticationMethod = TdsAuthentication.ActiveDirectoryPassword;
                break;
            case Anmeldeart.EntraDienstprinzipal:
                builder.AuthenticationMethod = TdsAuthentication.ActiveDirectoryServicePrincipal;
                break;
            case Anmeldeart.EntraManagedIdentity:
                builder.AuthenticationMethod = TdsAuthentication.ActiveDirectoryManagedIdentity;
                break;
            default:
                // Anmeldeart values not listed above are rejected here, before any option is
                // looked at.
                throw new ArgumentOutOfRangeException(nameof(profil), "Unbekannte Anmeldeart.");
        }
        // Bei integrierter Anmeldung gehören Benutzer und Kennwort nicht in die Zeichenfolge.
        if (profil.Anmeldeart != Anmeldeart.Integriert)
        {
            // Empty user names and passwords are left out rather than written as empty keys.
            if (!string.IsNullOrEmpty(profil.Benutzer))
            {
                builder.UserID = profil.Benutzer;
            }
            if (!string.IsNullOrEmpty(kennwort))
            {
                builder.Password = kennwort;
            }
        }
        foreach (var (schluessel, wert) in profil.Optionen)
        {
            // Die Probe zeigt, ob der Schlüssel das Kennwort meint.
            var probe = new TdsConnectionStringBuilder { [schluessel] = "x" };
            if (probe.Password.Length != 0)
            {
                // Ein Kennwort gehört nicht ins Profil.
                throw new ArgumentException(
                    $"Der Schlüssel \"{schluessel}\" ist in den Optionen nicht erlaubt: ein Kennwort wird nicht im Profil abgelegt.", nameof(profil));
            }
            // Each option is validated before it is written. Because options are applied after the
            // profile fields, an accepted option overwrites any earlier value for the same
            // property.
            PruefeOption(profil, schluessel, wert);
            builder[schluessel] = wert;
        }
        // The check runs on the finished builder, because options may have overwritten
        // IntegratedSecurity or AuthenticationMethod set by the switch above.
        PruefeWidersprueche(profil, builder);
        return builder;
    }

    /// <summary>Der Schlüsselname in Kleinschrift ohne Leerzeichen und Unterstriche.</summary>
    private static string Schluesselform(string schluessel) =>
        schluessel
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .ToLowerInvariant();

    /// <summary>
    /// Ein Schlüssel der Optionen, der ein Feld des Profils meint, muss dessen Wert tragen; Persist Security Info
    /// darf nicht eingeschaltet werden.
    /// </summary>
    private static void PruefeOption(Verbindungsprofil profil, string schluessel, string wert)
    {
        var probe = new TdsConnectionStringBuilder { [schluessel] = "x" };
        // Each call asks whether the key maps to that builder property. For example, with profile
        // Server "db1", the option "Data Source=db1" passes and "Data Source=db2" throws. Failover
        // Partner has no profile field, so only an empty value passes.
        PruefeFeld(probe.DataSource.Length != 0, schluessel, wert, profil.Server, "Server", profil);
        PruefeFeld(probe.InitialCatalog.Length != 0, schluessel, wert, profil.Datenbank, "Datenbank", profil);
        // Under integrated sign-in the profile user is treated as absent, so any non-empty User ID
        // option is rejected here.
        PruefeFeld(probe.UserID.Length != 0, schluessel, wert,
            profil.Anmeldeart == Anmeldeart.Integriert ? null : profil.Benutzer, "Benutzer", profil);
        PruefeFeld(probe.FailoverPartner.Length != 0, schluessel, wert, null, "Failover Partner", profil);
        // Key spelling is normalised, so "Persist_Security Info" also matches. Only values that
        // Wahr accepts are refused; false is allowed.
        if (Schluesselform(schluessel) == "persistsecurityinfo" && Wahr(wert))
        {
            throw new ArgumentException(
                $"Der Schlüssel \"{schluessel}\" mit dem Wert true ist nicht erlaubt: die Verbindungszeichenfolge würde das Kennwort behalten.", nameof(profil));
        }
    }

    /// <summary>Trifft der Schlüssel das Feld, muss sein Wert dem Feld des Profils gleichen.</summary>
    private static void PruefeFeld(
        bool trifft, string schluessel, string wert, string? feld, string feldname, Verbindungsprofil profil)
    {
        // A null profile field counts as the empty string, so an option with an empty value passes
        // even when the profile has no such field.
        if (!trifft || string.Equals(wert, feld ?? string.Empty, StringComparison.Ordinal))
        {
            return;
        }
        throw new ArgumentException(
            string.IsNullOrEmpty(feld)
                ? $"Der Schlüssel \"{schluessel}\" ist in den Optionen nicht erlaubt: das Profil sieht kein Feld {feldname} vor."
                : $"Der Schlüssel \"{schluessel}\" in den Optionen weicht vom Feld {feldname} des Profils ab; das Feld gilt.",
            nameof(profil));
    }

    /// <summary>Ob der Wert einer Option als wahr gilt.</summary>
    private static bool Wahr(string wert)
    {
        // Surrounding whitespace and case are ignored, e.g. " Yes " counts as true. Any other
        // text, such as "on", counts as false.
        var form = wert.Trim().ToLowerInvariant();
        return form is "true" or "yes" or "1" or "sspi";
    }

    /// <summary>
    /// Die Hinweise, die ein gespeichertes Profil vorab nachweisen kann, ohne den Server zu kennen.
    /// </summary>
    public static IReadOnlyList<string> HinweiseZumProfil(Verbindungsprofil profil)
    {
        // Reads only the stored options and never contacts a server, so the method can run before
        // a connection exists.
        ArgumentNullException.ThrowIfNull(profil);
        var hinweise = new List<string>(2);
        foreach (var (schluessel, wert) in profil.Optionen)
        {
            // Keys are normalised the same way PruefeOption does, so "Trust Server Certificate"
            // and "TrustServerCertificate" both match.
            var form = Schluesselform(schluessel);
            var antwort = wert.Trim().ToLowerInvariant();
            // Encrypt ist dreistufig, Optional setzt die Verschlüsselung aus.
            if (form == "encrypt" && antwort is "false" or "no" or "0" or "optional")
            {
                hinweise.Add("Die Verbindung ist nicht verschlüsselt: Kennwort und Daten gehen im Klartext über das Netz.");
            }
            else if (form == "trustservercertificate" && Wahr(wert))
            {
                hinweise.Add("Das Zertifikat des Servers wird nicht geprüft: ein falscher Server fiele nicht auf.");
            }
        }
        // Empty when no option weakens encryption or certificate checking. Each matching option
        // adds its own entry.
        return hinweise;
    }

    /// <summary>
    /// Die Optionen dürfen die Wahl der Anmeldeart und den Benutzer des Profils nicht aushebeln.
    /// </summary>
    private static void PruefeWidersprueche(Verbindungsprofil profil, TdsConnectionStringBuilder builder)
    {
        // AuthenticationMethod und IntegratedSecurity können aus den Optionen überschrieben sein.
        var verfahren = builder.AuthenticationMethod;
        // The switch allows exactly one combination per sign-in kind. For example, an Sql profile
        // whose options set Integrated Security=true fails, and any Anmeldeart not listed yields
        // false.
        var integriert = builder.IntegratedSecurity;
        var zulaessig = profil.Anmeldeart switch
        {
            Anmeldeart.Integriert => integriert && verfahren == TdsAuthentication.NotSpecified,
            Anmeldeart.Sql => !integriert
                && verfahren is TdsAuthentication.NotSpecified or TdsAuthentication.SqlPassword,
            Anmeldeart.EntraInteraktiv => !integriert
                && verfahren == TdsAuthentication.ActiveDirectoryInteractive,
            Anmeldeart.EntraKennwort => !integriert
                && verfahren == TdsAuthentication.ActiveDirectoryPassword,
            Anmeldeart.EntraDienstprinzipal => !integriert
                && verfahren == TdsAuthentication.ActiveDirectoryServicePrincipal,
            Anmeldeart.EntraManagedIdentity => !integriert
                && verfahren == TdsAuthentication.ActiveDirectoryManagedIdentity,
            _ => false,
        };
        // The exception names both option keys, because either of them can cause the conflict.
        if (!zulaessig)
        {
            throw new ArgumentException(
                $"Die Optionen (Integrated Security, Authentication) widersprechen der Anmeldeart {profil.Anmeldeart}.", nameof(profil));
        }
        // User ID in den Optionen überstimmt den Benutzer des Profils. Bei integrierter Anmeldung
        // ist jede User ID ein Widerspruch; sonst nur eine, die vom Benutzer des Profils abweicht.
        if (profil.Anmeldeart == Anmeldeart.Integriert
            ? builder.UserID.Length > 0
            : !string.IsNullOrEmpty(profil.Benutzer)
                && !string.Equals(builder.UserID, profil.Benutzer, StringComparison.OrdinalIgnoreCase))
        {
            // For non-integrated kinds, an empty profile user skips this check. Otherwise the
            // comparison ignores case, unlike the ordinal check in PruefeOption.
            throw new ArgumentException("Der Schlüssel \"User ID\" in den Optionen widerspricht dem Benutzer des Profils.", nameof(profil));
        }
    }

    /// <inheritdoc />
    public DbConnection ErzeugeVerbindung(Verbindungsprofil profil, string? kennwort)
        => new TdsConnection(BaueZeichenfolge(profil, kennwort).ConnectionString);

    /// <inheritdoc />
    public ValueTask<Faehigkeiten> ErkenneAsync(DbConnection verbindung, CancellationToken ct)
        => Erkennung.ErkenneAsync(verbindung, ct);

    /// <inheritdoc />
    public bool TraegtNummer(Exception ausnahme, int nummer)
        => ausnahme is TdsException t && t.Errors.Cast<TdsError>().Any(f => f.Number == nummer);

    /// <inheritdoc />
    public IReadOnlyList<Stapel> TeileInStapel(string text) => Stapeltrenner.Teile(text);

    /// <inheritdoc />
    public string? ProfilerGrund(Sitzungskontext kontext) => null;

    /// <inheritdoc />
    public Profilerbeschreibung Profilerbeschreibung(Sitzungskontext kontext) => new(
        XeProfiler.Arten,
        false,
        "Extended Events: eine eigene Ereignissitzung msm_profiler_… mit Ringpuffer, die beim Beenden gelöscht wird. "
            + "Braucht das Recht ALTER ANY EVENT SESSION.");

    /// <inheritdoc />
    public ValueTask<IProfilerlauf> StarteProfilerAsync(
        Sitzungskontext kontext, Profileroptionen optionen, CancellationToken ct)
    {
        // Both arguments are checked here before control passes to XeProfiler.
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentNullException.ThrowIfNull(optionen);
        return XeProfiler.StarteAsync(kontext, optionen, ct);
    }

    /// <inheritdoc />
    public IReadOnlyList<Abfrageoption> Abfrageoptionen(Sitzungskontext kontext)
        => TsqlOptionen.Liste;

    /// <inheritdoc />
    public string? Skript(Sitzungskontext kontext, IReadOnlyDictionary<string, string> werte)
        => TsqlOptionen.Skript(werte);

    /// <inheritdoc />
    public string? PlanGrund(Sitzungskontext kontext, Planart art)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        // The decision rests only on the feature keys stored in the server identity during
        // detection; no query is sent.
        var kennung = kontext.Faehigkeiten.Server;
        // Plain SQL Server always returns null. WellavikSQL only does so when the showplan feature
        // key carries "1".
        if (!kennung.IstWellavikSql
            || kennung.Merkmale.TryGetValue(SqlServerKennung.ShowplanSchluessel, out var schalter)
                && schalter == "1")
        {
            // Null means nothing blocks a plan. Any other result is a text explaining why no plan
            // is available.
            return null;
        }
        // Ohne das Merkmal für SHOWPLAN liefert WellavikSQL keinen Plan.
        return "Dieser WellavikSQL liefert im T-SQL-Zugang noch keinen Ausführungsplan (SET SHOWPLAN_XML und "
            + "SET STATISTICS XML kommen mit WellavikSQL-Roadmap PR27.21a). Über den PostgreSQL- oder MariaDB-Zugang "
            + "geht EXPLAIN.";
    }

    /// <inheritdoc />
    public Planlauf Plane(Sitzungskontext kontext, string text, Planart art)
    {
        ArgumentNullException.ThrowIfNull(text);
        // SHOWPLAN_XML returns estimated plans without running the statements. STATISTICS XML runs
        // them and adds the actual plan as an extra result set.
        var einschalten = art == Planart.Geschaetzt ? "SET SHOWPLAN_XML" : "SET STATISTICS XML";
        var vorschlauf = new List<Stapel>
        {
            new(einschalten + " ON", 1, 1),
        };
        // The user's script is split into batches here, so the SET … ON batch runs before all of
        // them and the matching OFF batch runs afterwards.
        vorschlauf.AddRange(Stapeltrenner.Teile(text));
        return new Planlauf(
            vorschlauf,
            [new Stapel(einschalten + " OFF", 1, 1)],
            []);
    }

    /// <inheritdoc />
    public IReadOnlyList<Ausfuehrungsplan>? LiesPlan(Ergebnismenge menge, Planart art)
    {
        ArgumentNullException.ThrowIfNull(menge);
        // Ein Plan kommt als Einzelspalte „Microsoft SQL Server 2005 XML Showplan".
        if (menge.Spalten.Count != 1
            || !string.Equals(menge.Spalten[0].Name, "Microsoft SQL Server 2005 XML Showplan", StringComparison.Ordinal))
        {
            // Null tells the caller that this result set is ordinary data, not a plan. Row results
            // produced under STATISTICS XML therefore pass through unchanged.
            return null;
        }
        var baeume = new List<Ausfuehrungsplan>();
        foreach (var zeile in menge.Zeilen)
        {
            // Cells that are not strings, such as database nulls, are skipped. A single XML
            // document may yield several plan trees.
            if (zeile[0] is string xml)
            {
                baeume.AddRange(Showplan.Lies(xml));
            }
        }
        return baeume;
    }

    /// <inheritdoc />
    public async ValueTask<string?> PruefeNachLaufAsync(DbConnection verbindung, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(verbindung);
        // Offene Transaktionen kommen billig aus @@TRANCOUNT.
        await using var befehl = verbindung.CreateCommand();
        // @@TRANCOUNT counts nesting levels, so two unfinished BEGIN TRANSACTION statements give
        // 2, and that number appears in the message.
        befehl.CommandText = "SELECT @@TRANCOUNT";
        var offen = Convert.ToInt32(
            await befehl.ExecuteScalarAsync(ct).ConfigureAwait(false),
            CultureInfo.InvariantCulture);
        // A count of zero or less means no transaction is open, and the method returns null (no
        // warning).
        return offen <= 0
            ? null
            : "Das Skript hat eine Transaktion offen gelassen (@@TRANCOUNT = "
                + offen.ToString(CultureInfo.InvariantCulture)
                + "). Die Verbindung bleibt in ihr; schliessen Sie sie mit COMMIT oder ROLLBACK ab.";
    }

    /// <inheritdoc />
    public int ZeileImSkript(Stapel stapel, Meldung meldung)
    {
        ArgumentNullException.ThrowIfNull(stapel);
        ArgumentNullException.ThrowIfNull(meldung);
        // The Prozedurregel is built on the first request for a batch and reused for every later
        // message from that batch; the lambda is static and captures no state.
        var regel = _regeln.GetValue(stapel, static s => new Prozedurregel(s));
        return regel.ZeileImSkript(meldung);
    }

    /// <inheritdoc />
    public IDisposable MeldungenAbonnieren(
        DbConnection verbindung, Action<Meldung> ziel)
    {
        ArgumentNullException.ThrowIfNull(verbindung);
        ArgumentNullException.ThrowIfNull(ziel);
        if (verbindung is not TdsConnection tds)
        {
            // Connections of other types get a shared subscription whose Dispose does nothing, so
            // callers can always dispose the result.
            return KeinAbo.Instanz;
        }
        return new MeldungsAbo(tds, ziel);
    }

    /// <inheritdoc />
    public ValueTask<IReadOnlyList<Knoten>> KinderAsync(Sitzungskontext kontext, Knoten eltern, CancellationToken ct)
        => Baum.KinderAsync(kontext, eltern, ct);

    /// <inheritdoc />
    public IReadOnlyList<Befehl> Befehle(Sitzungskontext kontext, Knoten knoten)
        => Befehlsbau.Fuer(kontext, knoten);

    /// <inheritdoc />
    public ValueTask<string> SkriptAsync(Sitzungskontext kontext, Knoten objekt, Skriptart art, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentNullException.ThrowIfNull(objekt);
        // Activity and job nodes go to their own script builders whatever the requested script
        // kind is. Only other nodes are dispatched on art.
        if (objekt.Art == Knotenart.Aktivitaet)
        {
            return Aktivitaet.SkriptAsync(kontext, objekt, art, ct);
        }
        if (objekt.Art == Knotenart.Auftrag)
        {
            return Agent.SkriptAsync(kontext, objekt, art, _zeit, ct);
        }
        return art switch
        {
            // Die ersten tausend Zeilen.
            Skriptart.AbfrageErsteTausend =>
                Befehlsbau.AuswahlTextAsync(kontext.Verbindung, objekt, 1000, ct),
            // Die ersten zweihundert Zeilen.
            Skriptart.AbfrageErsteZweihundert =>
                Befehlsbau.AuswahlTextAsync(kontext.Verbindung, objekt, 200, ct),
            _ => Skripte.ErzeugeAsync(kontext, objekt, art, _zeit, ct),
        };
    }

    #region Tabellenbearbeitung

    /// <inheritdoc />
    public SqlDialekt Dialekt => Tabellenbearbeitung.Dialekt;

    /// <inheritdoc />
    public ValueTask<IReadOnlyList<Tabellenspalte>> SpaltenAsync(
        Sitzungskontext kontext, Knoten tabelle, CancellationToken ct)
        => Tabellenbearbeitung.SpaltenAsync(kontext, tabelle, ct);

    /// <inheritdoc />
    public string? Tabellenname(Knoten tabelle) => Tabellenbearbeitung.Tabellenname(tabelle);

    /// <inheritdoc />
    public ValueTask<IReadOnlyList<Katalogspalte>> KatalogAsync(
        Sitzungskontext kontext, CancellationToken ct)
        => Tabellenbearbeitung.KatalogAsync(kontext, ct);

    /// <inheritdoc />
    public ValueTask<IReadOnlyList<Katalogroutine>> RoutinenAsync(
        Sitzungskontext kontext, CancellationToken ct)
        => Tabellenbearbeitung.RoutinenAsync(kontext, ct);

    /// <inheritdoc />
    public ValueTask<Dialogmodell> DialogAsync(
        Sitzungskontext kontext, Knoten knoten, Dialogart art, CancellationToken ct)
        => Dialoge.ErzeugeAsync(kontext, knoten, art, ct);

    /// <inheritdoc />
    public ValueTask<Aenderungsskript> AnwendenAsync(
        Sitzungskontext kontext, Dialogmodell geaendert, CancellationToken ct)
        => Dialoge.AnwendenAsync(kontext, geaendert, ct, StandPruefen);

    #endregion

    /// <summary>
    /// Leitet die Infomeldungen einer TDS-Verbindung an ein Ziel weiter, bis das Abo abbestellt wird.
    /// </summary>
    private sealed class MeldungsAbo : IDisposable
    {
        private readonly TdsConnection _verbindung;
        private readonly Action<Meldung> _ziel;
        /// <summary>
        /// Remembers the connection's setting from before the subscription, so Dispose can restore
        /// it rather than always switching it off.
        /// </summary>
        private readonly bool _vorher;
        private int _abbestellt;

        public MeldungsAbo(TdsConnection verbindung, Action<Meldung> ziel)
        {
            _verbindung = verbindung;
            _ziel = ziel;
            _vorher = verbindung.FireInfoMessageEventOnUserErrors;
            // The flag stays switched on for the whole life of the subscription, and the handler
            // is attached only after the flag is set.
            verbindung.FireInfoMessageEventOnUserErrors = true;
            verbindung.InfoMessage += Empfange;
        }

        private void Empfange(object? sender, TdsInfoMessageEventArgs e)
        {
            // One event can carry several errors, and each one becomes its own Meldung.
            foreach (TdsError meldung in e.Errors)
            {
                // An empty procedure name becomes null. Class 10 is reported as information and
                // class 11 or higher as an error.
                _ziel(new Meldung(
                    meldung.Message,
                    meldung.Number,
                    meldung.Class,
                    meldung.State,
                    meldung.LineNumber,
                    string.IsNullOrEmpty(meldung.Procedure) ? null : meldung.Procedure,
                    // Ab Schweregrad 11 ist die Meldung ein Fehler.
                    meldung.Class > 10,
                    null));
            }
        }

        public void Dispose()
        {
            // The exchange makes Dispose take effect only once, even across threads. A second call
            // neither detaches the handler again nor restores a stale flag.
            if (Interlocked.Exchange(ref _abbestellt, 1) == 0)
            {
                _verbindung.InfoMessage -= Empfange;
                _verbindung.FireInfoMessageEventOnUserErrors = _vorher;
            }
        }
    }

    /// <summary>Das Abo ohne Zweck, wenn die Verbindung kein TDS-Typ ist.</summary>
    private sealed class KeinAbo : IDisposable
    {
        /// <summary>
        /// One shared instance is enough, since it holds no state.
        /// </summary>
        internal static readonly KeinAbo Instanz = new();

        public void Dispose()
        {
        }
    }
}
