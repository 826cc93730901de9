using System.Buffers;
using System.Buffers.Binary;

namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Liest Zahlen, längenkodierte Zahlen, Bytes und Texte aus dem Inhalt eines MySQL-Pakets.
/// </summary>
internal ref partial struct MyLeser
{
    /// <summary>Das erste Byte einer längenkodierten Angabe für SQL-NULL.</summary>
    public const byte NullMarke = 251;

    /// <summary>
    /// As a span inside a ref struct, the reader cannot outlive the packet content it reads.
    /// </summary>
    private readonly ReadOnlySpan<byte> _daten;
    private readonly string _was;
    /// <summary>
    /// The next unread index, from 0 to _daten.Length.
    /// </summary>
    private int _stelle;

    public MyLeser(ReadOnlySpan<byte> daten, string was)
    {
        _daten = daten;
        _was = was;
        _stelle = 0;
    }
}
