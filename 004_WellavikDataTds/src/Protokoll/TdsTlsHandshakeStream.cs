/*
 * Stream adapter that sits beneath TLS. While WrapHandshake is true, writes are framed as PreLogin
 * packets and reads strip the TDS headers and return only payload bytes. Once it is false, both
 * directions pass straight to the inner stream. The only read state is _remainingInPacket, which
 * persists across ReadAsync calls so that one packet can be handed out in several pieces. The
 * synchronous and array overloads all forward to the Memory-based async methods.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Wellavik.Data.Tds.Protokoll;

/// <summary>
/// Leitet den TLS-Handshake über TDS-PreLogin-Pakete, solange
/// <see cref="WrapHandshake"/> gesetzt ist; sonst geht der rohe Stream
/// unverändert durch.
/// </summary>
internal sealed class TdsTlsHandshakeStream : Stream
{
    /// <summary>
    /// Payload bytes per packet, so with the 8-byte header a full packet is 4096 bytes.
    /// </summary>
    private const int PaketNutzbytes = 4088;

    private Stream _inner;
    private readonly byte[] _header;
    /// <summary>
    /// Payload bytes of the current incoming packet not yet returned; zero means the next read must
    /// consume a header first.
    /// </summary>
    private int _remainingInPacket;

    public TdsTlsHandshakeStream(Stream inner)
    {
        _inner = inner;
        _header = new byte[TdsHeader.HeaderSize];
        // Starts on, so framing applies from the very first byte until the setter turns it off.
        WrapHandshake = true;
    }

    public bool WrapHandshake { get; set; }

    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (!WrapHandshake)
            return await _inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);

        // The header is read in a loop because the inner stream may return fewer than eight bytes
        // per call; end of stream partway through a header is reported to the caller as 0.
        if (_remainingInPacket == 0)
        {
            var read = 0;
            while (read < _header.Length)
            {
                var n = await _inner.ReadAsync(_header.AsMemory(read), cancellationToken).ConfigureAwait(false);
                if (n == 0) return 0;
                read += n;
            }
            var header = TdsHeader.Read(_header);
            // The header length counts the header itself, so a 50-byte packet leaves 42 payload
            // bytes; a length of 8 or less returns 0.
            _remainingInPacket = header.Length - TdsHeader.HeaderSize;
            if (_remainingInPacket <= 0) return 0;
        }

        // Never reads past the current packet, so the next header cannot land in the caller's
        // buffer.
        var toRead = Math.Min(buffer.Length, _remainingInPacket);
        var count = await _inner.ReadAsync(buffer.Slice(0, toRead), cancellationToken).ConfigureAwait(false);
        // A short inner read leaves the rest of the packet for later calls.
        _remainingInPacket -= count;
        return count;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (!WrapHandshake)
        {
            await _inner.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Die Daten werden in PreLogin-Pakete zu höchstens 4088 Nutzbytes
        // geteilt; jedes Paket ist für sich vollständig.
        for (var anfang = 0; anfang < buffer.Length; anfang += PaketNutzbytes)
        {
            // For 10000 bytes this gives chunks of 4088, 4088 and 1824; an empty buffer writes
            // nothing.
            var nutz = Math.Min(
                PaketNutzbytes,
                buffer.Length - anfang);
            var paket = new byte[TdsHeader.HeaderSize + nutz];
            // Every packet gets the end-of-message status and a zero Spid, packet id and window;
            // the checked cast stays in range because a packet is at most 4096 bytes.
            new TdsHeader(
                    TdsMessageType.PreLogin,
                    TdsHeader.StatusEndOfMessage,
                    checked((ushort)paket.Length),
                    0,
                    0,
                    0)
                .Write(paket);
            buffer.Span
                .Slice(anfang, nutz)
                .CopyTo(paket.AsSpan(TdsHeader.HeaderSize));
            await _inner.WriteAsync(paket, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Blocks the calling thread on the async path.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override void Write(byte[] buffer, int offset, int count) =>
        WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    /// <summary>
    /// Writes are not buffered here, so flushing only needs to reach the inner stream.
    /// </summary>
    public override void Flush() => _inner.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => _inner.FlushAsync(cancellationToken);
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
