using System;
using System.Globalization;
using Wellavik.Data.Tds.Protokoll;

namespace Wellavik.Data.Tds;

/// <summary>
/// Ein Zugriffstoken, das eine <see cref="TdsCredential"/> durch
/// <see cref="TdsCredential.BesorgeTokenAsync"/> bereitstellen kann.
/// </summary>
/// <param name="accessToken">Das Zugriffstoken.</param>
/// <param name="expiresOn">Der Zeitpunkt, zu dem das Token abläuft.</param>
public sealed class TdsAuthenticationToken(string accessToken, DateTimeOffset expiresOn)
{
    /// <summary>Das Zugriffstoken.</summary>
    public string AccessToken { get; } = accessToken ?? throw new ArgumentNullException(nameof(accessToken));

    /// <summary>Der Zeitpunkt, zu dem das Token abläuft.</summary>
    public DateTimeOffset ExpiresOn { get; } = expiresOn;

    /// <inheritdoc/>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"TdsAuthenticationToken (läuft ab: {ExpiresOn:u})");
}
