/*
 * Posts a user's feedback as JSON to a fixed HTTPS endpoint. It can attach the app version, OS
 * text, the first named display adapter and the current page. SendAsync builds the body, checks
 * the address scheme, sends through one shared HttpClient and reads ok, id or error from the JSON
 * reply. Every failure comes back as (false, message, 0) rather than as an exception.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Obtetec.Core;

namespace Obtetec.Core;

public static class FeedbackClient
{
    /// <summary>
    /// The 20-second Timeout surfaces as a TaskCanceledException, which SendAsync maps to its
    /// timeout message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Default address, used when no override is set.
    /// </summary>
    private const string Endpoint = "https://203.0.113.10/api/feedback";

    /// <summary>
    /// The feedback address. A non-blank OBTETEC_FEEDBACK_URL replaces it, as OBTETEC_UPDATE_URL
    /// does for UpdateService; SendAsync accepts plain HTTP only for a loopback host.
    /// </summary>
    private static string EndpointUrl
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("OBTETEC_FEEDBACK_URL");
            // Whitespace around the override is trimmed. A value that is not an absolute URI makes
            // the Uri constructor in SendAsync throw, which ends in the generic catch.
            return string.IsNullOrWhiteSpace(env) ? Endpoint : env.Trim();
        }
    }

    public static string Version => AppVersion.Number;
    public static string OsText
    {
        get
        {
            var (friendly, detail) = Hardware.OsInfo();
            return string.IsNullOrWhiteSpace(detail) ? friendly : friendly + " · " + detail;
        }
    }

    /// <summary>
    /// Scans the display-adapter device class key for numbered driver instances and returns the
    /// first non-blank DriverDesc, or a fixed placeholder.
    /// </summary>
    public static string GpuText()
    {
        try
        {
            using var cc = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (cc != null)
            {
                // With several adapters, the first instance in GetSubKeyNames order wins.
                foreach (var sub in cc.GetSubKeyNames())
                {
                    // Only four-digit instance names such as 0000 are read, and other subkeys are
                    // skipped.
                    if (sub.Length != 4 || !int.TryParse(sub, out _)) continue;
                    using var k = cc.OpenSubKey(sub);
                    var desc = (k?.GetValue("DriverDesc") as string)?.Trim();
                    if (!string.IsNullOrWhiteSpace(desc)) return desc!;
                }
            }
        }
        catch { }
        return "未知显卡";
    }

    /// <summary>Returns (ok, error, id) from the feedback endpoint.</summary>
    public static async Task<(bool ok, string error, int id)> SendAsync(
        string kind, string content, string? contact, bool diagnostics, string page)
    {
        // Without diagnostics the four extra fields are sent as empty strings rather than left
        // out, and GpuText is not called at all.
        var body = new
        {
            kind,
            content,
            contact = contact?.Trim() ?? "",
            version = diagnostics ? Version : "",
            os = diagnostics ? OsText : "",
            gpu = diagnostics ? GpuText() : "",
            page = diagnostics ? page : "",
        };

        try
        {
            var uri = new Uri(EndpointUrl, UriKind.Absolute);
            // The refusal is caught below and returned as a failure with this message.
            if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback)
                throw new InvalidOperationException("反馈地址必须使用 HTTPS");
            using var req = new HttpRequestMessage(HttpMethod.Post, uri);
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            req.Headers.UserAgent.ParseAdd("OBTETEC/" + Version + " (Windows)");
            using var resp = await Http.SendAsync(req);
            // A reply body that is not JSON throws here, and the last catch returns that
            // exception's message.
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            // Success needs both a 2xx status and ok set to true. GetBoolean throws when ok is not
            // a boolean.
            if (resp.IsSuccessStatusCode && root.TryGetProperty("ok", out var okEl) && okEl.GetBoolean())
            {
                // A reply without an id reports 0.
                var id = root.TryGetProperty("id", out var idEl) ? idEl.GetInt32() : 0;
                return (true, "", id);
            }
            // The error text comes from the reply's error field. Without that field it falls back
            // to the status code, for example "502", and a null field falls back to the generic
            // text.
            var err = root.TryGetProperty("error", out var e) ? e.GetString() : "服务器返回 " + (int)resp.StatusCode;
            return (false, err ?? "提交失败", 0);
        }
        catch (TaskCanceledException) { return (false, "连接超时，请检查网络后重试。", 0); }
        catch (HttpRequestException) { return (false, "连不上反馈服务器，请稍后重试。", 0); }
        catch (Exception ex) { return (false, ex.Message, 0); }
    }
}
