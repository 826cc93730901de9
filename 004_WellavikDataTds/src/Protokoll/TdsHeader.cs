/*
 * Reads and writes the eight-byte TDS packet header: a type byte, status bits, a big-endian total
 * length and Spid, a packet id and a window byte. TdsTlsHandshakeStream uses Read to learn how
 * many payload bytes follow a header, and Write to frame outgoing PreLogin packets.
 */
using System.Buffers.Binary;

namespace Wellavik.Data.Tds.Protokoll;

internal readonly record struct TdsHeader(
    TdsMessageType MessageType,
    byte Status,
    ushort Length,
    ushort Spid,
    byte PacketId,
    byte Window)
{
    public const int HeaderSize = 8;

    public const byte StatusNormal = 0x00;
    public const byte StatusEndOfMessage = 0x01;
    public const byte StatusResetConnection = 0x08;
    public const byte StatusResetConnectionSkipTran = 0x10;

    /// <summary>
    /// Tests only bit 0, so a status of 0x09 (end of message plus reset) still counts as end of
    /// message.
    /// </summary>
    public bool IsEndOfMessage => (Status & StatusEndOfMessage) != 0;

    public static TdsHeader Read(ReadOnlySpan<byte> source)
    {
        // Longer spans are accepted, and only their first eight bytes are read.
        if (source.Length < HeaderSize)
            throw new ArgumentOutOfRangeException(nameof(source), "Der Puffer ist zu klein fuer einen TDS-Header (mindestens 8 Bytes erforderlich).");

        // Unknown type bytes are not rejected, because the enum cast keeps any byte value.
        var messageType = (TdsMessageType)source[0];
        var status = source[1];
        // Length is big-endian on the wire, so the bytes 0x00 0x2A give 42.
        var length = BinaryPrimitives.ReadUInt16BigEndian(source.Slice(2, 2));
        var spid = BinaryPrimitives.ReadUInt16BigEndian(source.Slice(4, 2));
        var packetId = source[6];
        var window = source[7];

        return new TdsHeader(messageType, status, length, spid, packetId, window);
    }

    public void Write(Span<byte> destination)
    {
        if (destination.Length < HeaderSize)
            throw new ArgumentOutOfRangeException(nameof(destination), "Der Zielpuffer ist zu klein fuer einen TDS-Header.");

        destination[0] = (byte)MessageType;
        destination[1] = Status;
        BinaryPrimitives.WriteUInt16BigEndian(destination.Slice(2, 2), Length);
        BinaryPrimitives.WriteUInt16BigEndian(destination.Slice(4, 2), Spid);
        destination[6] = PacketId;
        destination[7] = Window;
    }
}
