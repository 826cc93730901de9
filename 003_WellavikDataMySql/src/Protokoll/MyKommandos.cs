namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Kennbytes der Befehle und Antworten rund um die Anmeldung.
/// </summary>
internal static class MyKommandos
{
    public const byte Ok = 0x00;
    public const byte Quit = 0x01;
    public const byte BenutzerWechseln = 0x11;
    public const byte Fehler = 0xff;
}
