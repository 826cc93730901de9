/*
 * Checks that a packet was read to its end and converts MySQL text bytes to a string, cutting long
 * text at a UTF-8 character boundary.
 */
namespace Wellavik.Data.MySql.Protokoll;

using System.Buffers;
using System.Text;

internal ref partial struct MyLeser
{
    /// <summary>Prüfen, dass das Paket ganz gelesen ist.</summary>
    public readonly void PruefeEnde()
    {
        if (Rest != 0)
        {
            throw MyFehler.Unlesbar($"{Rest} überzählige Bytes im Paket {_was}");
        }
    }

    /// <summary>Ein MySQL-Text als .NET-String, auf den Deckel gekürzt.</summary>
    public static string Text(ReadOnlySpan<byte> bytes, int deckel)
    {
        if (bytes.Length <= deckel)
        {
            return Encoding.UTF8.GetString(bytes);
        }

        var stelle = deckel;
        // Steps back over continuation bytes: "abé" is 61 62 C3 A9, and with deckel 3 byte 3 is
        // A9, so stelle becomes 2 and the result is "ab…".
        while (stelle > 0 && (bytes[stelle] & 0xc0) == 0x80)
        {
            stelle--;
        }

        return Encoding.UTF8.GetString(bytes[..stelle]) + "…";
    }

    private readonly void Pruefe(int anzahl)
    {
        if (anzahl > Rest)
        {
            throw MyFehler.Unlesbar($"das Paket {_was} ist zu kurz");
        }
    }
}
