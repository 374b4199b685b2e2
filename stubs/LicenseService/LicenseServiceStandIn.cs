// Stand-in for the OBTETEC ID licence service (the one Core/CloudAuthClient calls), for local runs
// and tests. It speaks the same JSON protocol on http://127.0.0.1:<port>/<any base path>/<action>
// but holds no accounts, registration codes or sessions, so every login, registration, code
// redemption, refresh, logout and deletion is refused in the service's error form
// {"ok":false,"error":"..."}.
// Run: dotnet run --project stubs/LicenseService [port]   (default port 47900), then start the
// app with OBTETEC_CLOUD_URL=http://127.0.0.1:<port>/api/license
using System.Net;
using System.Text;
using System.Text.Json;

namespace LicenseService;

public static class Program
{
    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 47900;
        using var service = LicenseServiceStandIn.Start(port);
        Console.WriteLine($"licence service stand-in listening on http://127.0.0.1:{port}/ (Ctrl+C to stop)");
        Thread.Sleep(Timeout.Infinite);
    }
}

/// <summary>The stand-in's HTTP listener; disposing it stops the service.</summary>
public sealed class LicenseServiceStandIn : IDisposable
{
    private readonly HttpListener _listener = new();

    private LicenseServiceStandIn(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public static LicenseServiceStandIn Start(int port) => new(port);

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            try { Answer(ctx); }
            catch { ctx.Response.Abort(); }
        }
    }

    private static void Answer(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var action = req.Url!.Segments[^1].Trim('/');
        if (req.HttpMethod != "POST") { Refuse(ctx, 405, "只接受 POST 请求。"); return; }

        JsonElement body;
        try
        {
            using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
            body = JsonDocument.Parse(reader.ReadToEnd()).RootElement;
        }
        catch (JsonException) { Refuse(ctx, 400, "请求格式无效。"); return; }
        if (body.ValueKind != JsonValueKind.Object) { Refuse(ctx, 400, "请求格式无效。"); return; }

        bool Has(string name) => body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString()!.Length > 0;
        var bearer = req.Headers["Authorization"]?.StartsWith("Bearer ", StringComparison.Ordinal) == true;

        switch (action)
        {
            case "login":
                // No account exists here, so no user name and password pair can match.
                if (!Has("username") || !Has("password")) Refuse(ctx, 400, "请输入用户名和密码。");
                else Refuse(ctx, 401, "用户名或密码错误。");
                break;
            case "register":
                // No registration code was ever issued here, so none can be bound.
                if (!Has("code") || !Has("username") || !Has("password")) Refuse(ctx, 400, "请填写激活码、用户名和密码。");
                else Refuse(ctx, 403, "激活码无效或已被使用。");
                break;
            case "redeem":
            case "refresh":
            case "logout":
            case "delete":
                // No session was ever issued here, so every bearer is unknown.
                if (action == "redeem" && !Has("code")) Refuse(ctx, 400, "请输入激活码。");
                else Refuse(ctx, 401, bearer ? "登录已失效，请重新登录。" : "请先登录 OBTETEC ID。");
                break;
            default:
                Refuse(ctx, 404, "未知接口。");
                break;
        }
    }

    private static void Refuse(HttpListenerContext ctx, int status, string error)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { ok = false, error }));
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }
}
