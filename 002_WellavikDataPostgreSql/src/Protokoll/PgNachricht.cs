namespace Wellavik.Data.PostgreSql.Protokoll;

/// <summary>Typbytes der Nachrichten, die beim Anmelden und Abmelden benannt gebraucht werden.</summary>
internal static class PgNachricht
{
    public const byte Terminate = (byte)'X';
    public const byte PasswordMessage = (byte)'p';
    public const byte NegotiateProtocolVersion = (byte)'v';
}
