namespace Wellavik.Data.Gemeinsam;

using System.Security.Cryptography;
using System.Text;

/// <summary>Merkmale für Poolschlüssel – ein Kennwort geht nur als HMAC mit einem Geheimnis des Prozesses in den Schlüssel ein, nie im Klartext.</summary>
internal static class Poolschluessel
{
    /// <summary>Das zufällige Geheimnis des Prozesses.</summary>
    private static readonly byte[] Geheimnis = RandomNumberGenerator.GetBytes(32);

    /// <summary>Der Kennwortmerker – HMAC-SHA256 mit dem Prozessgeheimnis, als Hex-Text.</summary>
    public static string Kennwortmerkmal(string? kennwort) =>
        Convert.ToHexString(HMACSHA256.HashData(Geheimnis, Encoding.UTF8.GetBytes(kennwort ?? "")));
}
