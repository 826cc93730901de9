using System.Buffers;
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Wellavik.Data.Gemeinsam;

namespace Wellavik.Data.MySql.Protokoll;

/// <summary>
/// Die ganzen MySQL-Pakete auf einer Leitung gelesen und geschrieben.
///
/// Ein MySQL-Paket beginnt mit vier Byte Kopf: drei Byte Länge und ein Byte Folgenummer; die
/// Länge zählt den Inhalt hinter dem Kopf, nicht ihn selbst. Paketinhalt ab 0xffffff Byte wird
/// über mehrere Pakete gestückelt, die erneut mit 0xffffff am Kopf beginnen; das letzte ist kürzer
/// als 0xffffff, also auch leer, wenn die Länge ein Vielfaches von 0xffffff ist.
///
/// Mit <see cref="MerkeVorab"/> gemerkte Befehle gehen mit der nächsten Sendung durch
/// <see cref="SendeAsync"/> hinaus, und <see cref="LiesPaketAsync"/> liest erst die zugehörigen
/// Antworten weg.
/// </summary>
internal sealed partial class MyLeitung : IDisposable
{
    /// <summary>Die grösste Inhaltslänge eines einzelnen Pakets.</summary>
    public const int Hoechstlaenge = 0xffffff;

    private const int Grundpuffer = 16 * 1024;
    /// <summary>
    /// A buffer larger than this is replaced by a small one when it is refilled.
    /// </summary>
    private const int Schrumpfgrenze = 1024 * 1024;
    /// <summary>
    /// Pieces up to this size are copied into one write together with their header.
    /// </summary>
    private const int Sammelgrenze = 64 * 1024;

    private readonly Stream _roh;
    private SslStream? _tls;
    /// <summary>
    /// The stream actually read and written; it is the raw stream until TLS replaces it.
    /// </summary>
    private Stream _strom;
    private byte[] _puffer = ArrayPool<byte>.Shared.Rent(Grundpuffer);
    /// <summary>
    /// Unread bytes always lie in _puffer from _anfang up to _ende.
    /// </summary>
    private int _anfang;
    private int _ende;

    // Wo der Inhalt des letzten Pakets im Puffer steht.
    private int _inhaltStart;
    private int _inhalt;

    /// <summary>Der zusammengesetzte Inhalt, wenn er über mehrere Pakete ging.</summary>
    private byte[]? _zusammen;

    /// <summary>
    /// Tells Inhalt whether to read from _zusammen or from _puffer.
    /// </summary>
    private bool _ausZusammen;
    /// <summary>
    /// The sequence number expected on the next read and written on the next send.
    /// </summary>
    private byte _folge;

    /// <summary>Die Befehle, die bei der nächsten Sendung vor einem Paket des Aufrufers hinausgehen.</summary>
    private byte[]? _vorab;

    /// <summary>Die von diesen Befehlen erbetenen Antworten, die noch zu lesen sind.</summary>
    private int _vorabAntworten;

    private IMyVorabpruefung? _vorabPruefung;
    /// <summary>
    /// Starts at 256 MiB.
    /// </summary>
    private int _deckel = 1 << 28;

    public MyLeitung(Stream roh)
    {
        _roh = roh;
        _strom = roh;
    }

    /// <summary>Eine TCP-Verbindung zum Rechner oder zum schon aufgelösten Ziel aufbauen.</summary>
    public static async ValueTask<MyLeitung> VerbindeAsync(
        string rechner, int port, IPEndPoint? ziel, CancellationToken abbruch)
    {
        // Without a resolved target the socket uses the default family, which is dual-mode IPv6
        // where supported, so a host name can reach IPv4 or IPv6.
        var socket = ziel is null
            ? new Socket(SocketType.Stream, ProtocolType.Tcp)
            : new Socket(ziel.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        socket.NoDelay = true;

        try
        {
            if (ziel is null)
            {
                await socket.ConnectAsync(rechner, port, abbruch).ConfigureAwait(false);
            }
            else
            {
                await socket.ConnectAsync(ziel, abbruch).ConfigureAwait(false);
            }

            // The stream owns the socket from here on, so disposing the connection closes it;
            // until then the catch below disposes the socket itself.
            return new MyLeitung(new NetworkStream(socket, ownsSocket: true))
            {
                Gegenstelle = Ohne6(socket.RemoteEndPoint as IPEndPoint),
                Eigene = Ohne6(socket.LocalEndPoint as IPEndPoint),
            };
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>Die grösste zulässige Länge eines gelesenen Inhalts, zwischen 0 und 1 GB.</summary>
    public int Paketdeckel
    {
        get => _deckel;
        // Negative values become 0 and anything above 1 GiB becomes 1 GiB.
        set => _deckel = Math.Clamp(value, 0, 1 << 30);
    }

    private static IPEndPoint? Ohne6(IPEndPoint? punkt)
        => punkt?.Address is { IsIPv4MappedToIPv6: true }
            ? new IPEndPoint(punkt.Address.MapToIPv4(), punkt.Port)
            : punkt;

    public IPEndPoint? Gegenstelle { get; private init; }

    public IPEndPoint? Eigene { get; private init; }

    internal int Puffergroesse => _puffer.Length;

    internal int Zusammengroesse => _zusammen?.Length ?? 0;

    public bool Verschluesselt => _tls is not null;

    public byte Folge => _folge;

    /// <summary>Der Inhalt des zuletzt gelesenen Pakets; er gilt nur bis zum nächsten Lesen.</summary>
    public ReadOnlySpan<byte> Inhalt => _ausZusammen
        ? _zusammen.AsSpan(0, _inhalt)
        : _puffer.AsSpan(_inhaltStart, _inhalt);
}
