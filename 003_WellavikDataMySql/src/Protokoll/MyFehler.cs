/*
 * Builds MySqlException messages for unreadable server replies and wraps lower-level failures with
 * a description of where they happened. MySqlException and any unmatched exception pass through
 * unchanged. A cancellation stays as it is when the caller asked for it; otherwise it becomes a
 * timeout that names the seconds and the connection-string key. Crypto, TLS, socket, I/O and
 * disposal failures keep the original as the inner exception.
 */
using System;
using Wellavik.Data.MySql.Protokoll;

namespace Wellavik.Data.MySql.Protokoll;

internal static class MyFehler
{
	public static MySqlException Unlesbar(string grund)
	{
		return new MySqlException("Die Antwort des Servers ist unlesbar (" + grund + ").");
	}

	public static Exception Uebersetze(Exception fehler, bool vomAufrufer, string wo, int sekunden, string schluessel = "Connection Timeout")
	{
		return fehler switch
		{
			MySqlException => fehler,
			OperationCanceledException => vomAufrufer
				? fehler
				: new MySqlException($"Zeitüberschreitung {wo}: Der Server hat innerhalb von {sekunden} Sekunden nicht geantwortet ({schluessel}).", fehler),
			System.Security.Cryptography.CryptographicException
				=> new MySqlException($"Eine Rechnung der Verschlüsselung ist {wo} gescheitert ({fehler.Message}).", fehler),
			System.Security.Authentication.AuthenticationException
				=> new MySqlException($"Die Verschlüsselung kam {wo} nicht zustande ({fehler.Message}).", fehler),
			System.Net.Sockets.SocketException or System.IO.IOException or ObjectDisposedException
				=> new MySqlException($"Die Leitung zum Server ist {wo} gescheitert ({fehler.Message}).", fehler),
			_ => fehler,
		};
	}
}
