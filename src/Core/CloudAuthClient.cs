using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Obtetec.Core;

/// <summary>
/// JSON calls to the OBTETEC ID licence service. Every call is a POST of a JSON object to
/// &lt;base&gt;/&lt;action&gt; carrying the device id in X-Device-Id; calls made for a signed-in account
/// also carry its session as "Authorization: Bearer". The service answers {"ok":true, ...} or
/// {"ok":false,"error":"message"}. The base address can be overridden with OBTETEC_CLOUD_URL.
/// </summary>
public static class CloudAuthClient
{
    // 发布方许可证服务端点
    private const string DefaultBaseUrl = "https://203.0.113.10/api/license";
    private const string NetworkError = "无法连接许可证服务，请检查网络后重试。";

    /// <summary>A request exceeding 20 seconds counts as an unreachable service.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The session the service issued at the last successful login or registration; null before
    /// one and after logout or account deletion. Callers hand it to AuthState.ApplyCloudSession,
    /// whose session later calls send.
    /// </summary>
    public static string? SessionToken { get; private set; }

    public static string BaseUrl
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("OBTETEC_CLOUD_URL");
            return string.IsNullOrWhiteSpace(env) ? DefaultBaseUrl : env.Trim();
        }
    }

    public static async Task<CloudLoginResult> LoginAsync(string username, string password)
    {
        var reply = await PostAsync("login", new { username, password }, null).ConfigureAwait(false);
        SessionToken = reply.SessionToken;
        return reply;
    }

    /// <summary>Creates the account with a registration code and signs it in.</summary>
    public static async Task<CloudLoginResult> RegisterAsync(string code, string username, string password)
    {
        var reply = await PostAsync("register", new { code, username, password }, null).ConfigureAwait(false);
        SessionToken = reply.SessionToken;
        return reply;
    }

    /// <summary>Binds a registration code to the signed-in account; the result carries its licence token.</summary>
    public static async Task<CloudLoginResult> RedeemAsync(string registrationCode) =>
        await PostAsync("redeem", new { code = registrationCode }, AuthState.SessionToken).ConfigureAwait(false);

    /// <summary>Asks for a fresh licence token for the signed-in account.</summary>
    internal static async Task<CloudLoginResult> RefreshAsync() =>
        await PostAsync("refresh", new { }, AuthState.SessionToken).ConfigureAwait(false);

    /// <summary>Ends the session on the service.</summary>
    public static async Task LogoutAsync()
    {
        await PostAsync("logout", new { }, AuthState.SessionToken).ConfigureAwait(false);
        SessionToken = null;
    }

    /// <summary>Deletes the signed-in account; the service checks the current password.</summary>
    public static async Task DeleteAccountAsync(string password)
    {
        await PostAsync("delete", new { password }, AuthState.SessionToken).ConfigureAwait(false);
        SessionToken = null;
    }

    /// <summary>
    /// Returns the service's reply when it says ok. Throws CloudApiException with the service's
    /// error message (or its status code when it gives none) on a refusal, and with the network
    /// message when the service cannot be reached or does not answer in time.
    /// </summary>
    private static async Task<Reply> PostAsync(string action, object body, string? session)
    {
        // Plain HTTP is allowed only for loopback hosts (development and the stand-in service).
        var baseUri = new Uri(BaseUrl.TrimEnd('/') + "/", UriKind.Absolute);
        if (baseUri.Scheme != Uri.UriSchemeHttps && !baseUri.IsLoopback)
            throw new CloudApiException("许可证服务必须使用 HTTPS。");

        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, action));
        req.Headers.UserAgent.ParseAdd("OBTETEC/" + AppVersion.Number + " (Windows)");
        req.Headers.Add("X-Device-Id", DeviceIdentity.Hash);
        if (!string.IsNullOrEmpty(session)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session);
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        int status;
        string text;
        try
        {
            using var resp = await Http.SendAsync(req).ConfigureAwait(false);
            status = (int)resp.StatusCode;
            text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (HttpRequestException) { throw new CloudApiException(NetworkError); }
        catch (TaskCanceledException) { throw new CloudApiException(NetworkError); }

        Reply? reply = null;
        try { reply = JsonSerializer.Deserialize<Reply>(text, JsonOptions); }
        catch (JsonException) { }
        if (status is >= 200 and < 300 && reply is { Ok: true }) return reply;
        throw new CloudApiException(string.IsNullOrWhiteSpace(reply?.Error) ? "许可证服务返回 " + status : reply.Error);
    }

    private sealed class Reply : CloudLoginResult
    {
        public bool Ok { get; init; }
        public string? Error { get; init; }
        public string? SessionToken { get; init; }
    }
}
