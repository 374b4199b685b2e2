namespace Obtetec.Core;

/// <summary>
/// What the licence service returns for a login, registration or code redemption. Any field the
/// service leaves out is null.
/// </summary>
public class CloudLoginResult
{
    public string? Username { get; init; }
    /// <summary>The phone number bound to the account, already masked by the service.</summary>
    public string? PhoneMasked { get; init; }
    /// <summary>The signed licence token for the account, or null while it holds no licence.</summary>
    public string? LicenseToken { get; init; }
}
