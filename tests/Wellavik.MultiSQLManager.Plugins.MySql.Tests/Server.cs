using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.MySql.Tests;

/// <summary>Der MariaDB-Server der Tests, aus den Variablen, die .ci/dienste/mariadb.sh setzt.</summary>
internal static class Server
{
    public static readonly MySqlPlugin Plugin = new();

    private static string Wert(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException($"{name} fehlt: der Test braucht den Server aus .ci/dienste/mariadb.sh.");

    public static Verbindungsprofil Profil(string datenbank = "", Anmeldeart art = Anmeldeart.Kennwort, string benutzer = "WELLAVIK_MY_USER") =>
        new("test", "Test", "mysql", Wert("WELLAVIK_MY_HOST") + ":" + Wert("WELLAVIK_MY_PORT"), datenbank,
            Wert(benutzer), art, new Dictionary<string, string>());

    /// <summary>Die Verbindungszeichenfolge für eine Verbindung am Manager vorbei, direkt mit dem Treiber.</summary>
    public static string Zeichenfolge() =>
        $"Server={Wert("WELLAVIK_MY_HOST")};Port={Wert("WELLAVIK_MY_PORT")};User ID={Wert("WELLAVIK_MY_USER")};Password={Wert("WELLAVIK_MY_PASSWORD")}";

    /// <summary>Der zweite Testbenutzer: ed25519, Rechte nur auf seine Datenbank.</summary>
    public static Task<Serververbindung> OeffneEingeschraenktAsync()
        => Serververbindung.OeffneAsync(Plugin, Profil(Wert("WELLAVIK_MY_DATABASE"), benutzer: "WELLAVIK_MY_ED_USER"),
            Wert("WELLAVIK_MY_ED_PASSWORD"), default).AsTask();

    /// <summary>Öffnet die Verbindung, wie der Manager sie öffnet; mit <paramref name="datenbank"/> wird sie vorher frisch angelegt.</summary>
    public static async Task<Serververbindung> OeffneAsync(string datenbank = "", string? aufbau = null)
    {
        if (datenbank.Length > 0)
        {
            await using var v = await Serververbindung.OeffneAsync(Plugin, Profil(), Wert("WELLAVIK_MY_PASSWORD"), default);
            await LaufAsync(v, $"DROP DATABASE IF EXISTS `{datenbank}`;\nCREATE DATABASE `{datenbank}`;\nUSE `{datenbank}`;\n" + aufbau, ohneFehler: true);
        }
        return await Serververbindung.OeffneAsync(Plugin, Profil(datenbank), Wert("WELLAVIK_MY_PASSWORD"), default);
    }

    /// <summary>Lässt den Text über den Abfragelauf des Kerns laufen und sammelt die Ereignisse.</summary>
    public static async Task<List<Laufereignis>> LaufAsync(Serververbindung v, string text, bool ohneFehler = false)
    {
        var ereignisse = new List<Laufereignis>();
        await foreach (var e in Abfragelauf.AusfuehrenAsync(v.Plugin, v.Kontext, text, Laufoptionen.Vorgabe, default))
            ereignisse.Add(e);
        if (ohneFehler && ereignisse.OfType<Meldungsereignis>().FirstOrDefault(m => m.Meldung.IstFehler) is { } f)
            throw new InvalidOperationException("Fehler im Lauf: " + f.Meldung.Text);
        return ereignisse;
    }

    /// <summary>Der erste Wert der ersten Ergebnismenge.</summary>
    public static async Task<object?> WertAsync(Serververbindung v, string sql)
        => (await LaufAsync(v, sql, ohneFehler: true)).OfType<Ergebnismenge>().First().Zeilen[0][0];

    /// <summary>Die Kinder des Knotens, der unter <paramref name="eltern"/> so heisst.</summary>
    public static async Task<Knoten> KindAsync(Serververbindung v, Knoten? eltern, string anzeigename)
    {
        var kinder = await v.Plugin.KinderAsync(v.Kontext, eltern, default);
        return kinder.FirstOrDefault(k => k.Anzeigename == anzeigename)
            ?? throw new InvalidOperationException($"Unter {eltern?.Anzeigename} fehlt {anzeigename}: " + string.Join(", ", kinder.Select(k => k.Anzeigename)));
    }

    /// <summary>Geht den Pfad der Anzeigenamen von der Wurzel hinab.</summary>
    public static async Task<Knoten> PfadAsync(Serververbindung v, params string[] namen)
    {
        Knoten? k = (await v.Plugin.KinderAsync(v.Kontext, null, default))[0];
        foreach (var n in namen)
            k = await KindAsync(v, k, n);
        return k!;
    }
}
