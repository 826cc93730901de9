using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;

namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>
/// Bildet Ausnahmen der Leitung und der Verschlüsselung auf PostgreSQL-Ausnahmen ab.
/// </summary>
internal static class PgFehler
{
    public static PgException Unlesbar(string grund)
    {
        return new PgException("Die Antwort des Servers ist unlesbar (" + grund + ").");
    }

    /// <summary>
    /// Erwartete Leitungs- und Verschlüsselungsausnahmen werden zu PostgreSQL-Ausnahmen mit der ursprünglichen als innerer;
    /// ein Abbruch des Aufrufers (<paramref name="vomAufrufer"/>) bleibt unverändert, jeder andere Abbruch gilt als Zeitüberschreitung.
    /// </summary>
    public static Exception Uebersetze(Exception fehler, bool vomAufrufer, string wo, int sekunden)
    {
        // Order matters: PgException passes unchanged, and a cancellation counts as a timeout only
        // when the caller did not ask for it.
        return fehler switch
        {
            PgException => fehler,
            OperationCanceledException when vomAufrufer => fehler,
            OperationCanceledException => new PgException($"Zeitüberschreitung {wo}: Der Server hat innerhalb von {sekunden} Sekunden nicht geantwortet (Timeout).", fehler),
            CryptographicException => new PgException($"Eine Rechnung der Verschlüsselung ist {wo} gescheitert ({fehler.Message}).", fehler),
            AuthenticationException => new PgException($"Die Verschlüsselung kam {wo} nicht zustande ({fehler.Message}).", fehler),
            SocketException or IOException or ObjectDisposedException => new PgException($"Die Leitung zum Server ist {wo} gescheitert ({fehler.Message}).", fehler),
            _ => fehler
        };
    }
}
