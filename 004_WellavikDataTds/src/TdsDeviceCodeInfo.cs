using System;

namespace Wellavik.Data.Tds;

/// <summary>
/// Die anzuzeigenden Angaben der Geräteanmeldung, die eine
/// <see cref="TdsDeviceCodeCredential"/> ihrem <see cref="TdsDeviceCodeCredential.Rueckruf"/>
/// weitergibt.
/// </summary>
public sealed class TdsDeviceCodeInfo
{
    /// <summary>Der Zeitpunkt, zu dem die Geräteanmeldung endet.</summary>
    public DateTimeOffset ExpiresOn { get; init; }

    /// <summary>Das anzugebende Anmeldeschlüsselwort.</summary>
    public string UserCode { get; init; } = string.Empty;

    /// <summary>Die Anmeldestelle, zu der mit <see cref="UserCode"/> zu navigieren
    /// ist.</summary>
    public string VerificationUrl { get; init; } = string.Empty;

    /// <summary>Der Meldungstext der Antwort.</summary>
    public string Message { get; init; } = string.Empty;
}
