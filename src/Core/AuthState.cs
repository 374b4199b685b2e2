using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace Obtetec.Core;

/// <summary>
/// The signed-in OBTETEC ID session and the account's licence. The session (service session,
/// account name, licence token) is kept current-user-encrypted in cloud-session.bin through
/// DpapiStore and read back once at first use; a store that cannot be read counts as no saved
/// session. A licence counts only after its token's signature checks out against the publisher's
/// public key, and only until the token expires.
/// </summary>
public static class AuthState
{
    /// <summary>
    /// The publisher's licence-signing public key (ECDSA P-256, SubjectPublicKeyInfo, base64).
    /// This build carries none, so no licence token verifies and IsActivated stays false.
    /// </summary>
    private const string PublisherPublicKey = "";

    private static string? _session;
    private static string? _account;
    private static string? _licenseToken;
    private static string? _license;
    private static DateTimeOffset _licenseExpires;

    /// <summary>Raised after any change of session or licence, and after every refresh.</summary>
    public static event Action? Changed;

    static AuthState()
    {
        try
        {
            var saved = DpapiStore.Load();
            if (string.IsNullOrEmpty(saved)) return;
            var root = JsonDocument.Parse(saved).RootElement;
            _session = root.GetProperty("session").GetString();
            _account = root.GetProperty("account").GetString();
            var token = root.GetProperty("licenseToken").GetString();
            if (Verify(token, out _license, out _licenseExpires)) _licenseToken = token;
        }
        catch { _session = _account = null; }
    }

    public static bool IsLoggedIn => !string.IsNullOrEmpty(_session);
    public static bool IsActivated => _licenseToken != null && DateTimeOffset.UtcNow < _licenseExpires;
    /// <summary>The account's display name as the sign-in gave it (user name or masked phone); "" when signed out.</summary>
    public static string AccountMasked => _account ?? "";
    /// <summary>The licence named in the verified token (e.g. a VSK- key); null when not activated.</summary>
    public static string? License => IsActivated ? _license : null;
    /// <summary>The service session that licence-service calls for this account send.</summary>
    internal static string? SessionToken => _session;

    /// <summary>
    /// Stores a new sign-in and its licence token; a token that does not verify leaves the account
    /// signed in but not activated.
    /// </summary>
    public static void ApplyCloudSession(string? sessionToken, string? account, string? licenseToken)
    {
        _session = sessionToken;
        _account = account;
        _licenseToken = _license = null;
        if (!ApplyLicenseToken(licenseToken)) SaveAndNotify();
    }

    /// <summary>
    /// Takes the licence token only when its signature verifies and it has not expired; returns
    /// whether it did. A refused token leaves the current licence as it was.
    /// </summary>
    public static bool ApplyLicenseToken(string? licenseToken)
    {
        if (!Verify(licenseToken, out var license, out var expires)) return false;
        _licenseToken = licenseToken;
        _license = license;
        _licenseExpires = expires;
        SaveAndNotify();
        return true;
    }

    /// <summary>
    /// Fetches a fresh licence token for the signed-in account. True when one was taken; false
    /// when signed out, when the service refuses or cannot be reached (the state is then kept), or
    /// when the token does not verify.
    /// </summary>
    public static async Task<bool> RefreshAsync()
    {
        if (!IsLoggedIn) return false;
        try
        {
            var reply = await CloudAuthClient.RefreshAsync().ConfigureAwait(false);
            if (ApplyLicenseToken(reply.LicenseToken)) return true;
        }
        catch (CloudApiException) { }
        // A licence that expired meanwhile is reported through Changed as well.
        Changed?.Invoke();
        return false;
    }

    /// <summary>Forgets the session and licence and deletes the saved session.</summary>
    public static void Clear()
    {
        _session = _account = _licenseToken = _license = null;
        DpapiStore.Delete();
        Changed?.Invoke();
    }

    private static void SaveAndNotify()
    {
        DpapiStore.Save(JsonSerializer.Serialize(new { session = _session, account = _account, licenseToken = _licenseToken }));
        Changed?.Invoke();
    }

    /// <summary>
    /// A licence token is base64url(payload JSON) "." base64url(signature), the signature being
    /// ECDSA P-256 / SHA-256 over the payload bytes; the payload holds "license" and "exp" (Unix
    /// seconds). Fails without a publisher key, on any malformed part, or once expired.
    /// </summary>
    private static bool Verify(string? token, out string? license, out DateTimeOffset expires)
    {
        license = null;
        expires = default;
        if (string.IsNullOrEmpty(PublisherPublicKey) || string.IsNullOrWhiteSpace(token)) return false;
        try
        {
            var parts = token.Split('.');
            if (parts.Length != 2) return false;
            var payload = Base64Url.DecodeFromChars(parts[0]);
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublisherPublicKey), out _);
            if (!key.VerifyData(payload, Base64Url.DecodeFromChars(parts[1]), HashAlgorithmName.SHA256)) return false;
            var root = JsonDocument.Parse(payload).RootElement;
            license = root.GetProperty("license").GetString();
            expires = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("exp").GetInt64());
            return DateTimeOffset.UtcNow < expires;
        }
        catch { return false; }
    }
}
