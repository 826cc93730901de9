/*
 * Wraps failures in the exceptions the driver raises. Unlesbar covers a malformed server reply,
 * Abbruch covers a stopped command, and Uebersetze maps an exception caught at a named stage into
 * one whose message includes that stage.
 */
using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;

namespace Wellavik.Data.Tds.Protokoll;

internal static class TdsFehler
{
    public static TdsException Unlesbar(string grund) => new TdsException($"Die Antwort des Servers ist unlesbar ({grund}).");

    /// <summary>
    /// Zeitlimit gives error number -2 with the seconds in the text, Token gives an
    /// OperationCanceledException tied to the caller's token, and any other reason gives number 0.
    /// </summary>
    public static System.Exception Abbruch(Abbruchgrund grund, int zeitlimit, CancellationToken aufrufer) => grund switch
    {
        Abbruchgrund.Zeitlimit => new TdsException(new[] { new TdsError(-2, 0, 11, $"Zeitüberschreitung: Der Server hat innerhalb von {zeitlimit} Sekunden nicht geantwortet (Command Timeout); der Befehl wurde abgebrochen.", "", "", 0, null) }),
        Abbruchgrund.Token => new OperationCanceledException(aufrufer),
        _ => new TdsException(new[] { new TdsError(0, 0, 11, "Vorgang vom Benutzer abgebrochen", "", "", 0, null) }),
    };

    /// <summary>
    /// A cancellation the caller did not request is reported as a timeout (-2); caller
    /// cancellations and unmatched exceptions pass through unchanged.
    /// </summary>
    public static System.Exception Uebersetze(System.Exception fehler, bool vomAufrufer, string wo) => fehler switch
    {
        TdsException => fehler,
        OperationCanceledException when !vomAufrufer => new TdsException(new[] { new TdsError(-2, 0, 11, $"Zeitüberschreitung {wo}.", "", "", 0, null) }, fehler),
        OperationCanceledException => fehler,
        AuthenticationException => new TdsException($"Die Verschlüsselung kam {wo} nicht zustande ({fehler.Message}).", fehler),
        SocketException or IOException or ObjectDisposedException => new TdsException($"Die Leitung zum Server ist {wo} gescheitert ({fehler.Message}).", fehler),
        _ => fehler,
    };
}
