namespace Wellavik.Data.MySql.Protokoll;

using System;

// Was der Handschlag ueber den Zielrechner sagt.
internal static class MyKennung
{
    // Kennzeichen in der Fassung des Servers.
    public const string MariaDbMarke = "-MariaDB";
    public const string WellavikSqlMarke = "WellavikSQL";

    public static bool IstMariaDb(MyHandshake handshake)
        => handshake.Fassung.Contains(MariaDbMarke, StringComparison.OrdinalIgnoreCase) || handshake.OhneMySqlBit;

    public static bool IstWellavikSql(MyHandshake handshake)
        => handshake.Fassung.Contains(WellavikSqlMarke, StringComparison.Ordinal);
}
