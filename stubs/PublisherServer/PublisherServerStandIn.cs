// Stand-in for the publisher's update and feedback servers (https://203.0.113.10, which the app
// names but which cannot be had), for local runs and tests. Plain HTTP on 127.0.0.1:
//   GET  /updates/<file>  serves <file> as it lies in the folder given at start: the update
//                         manifest (win-beta.json, see Core/UpdateManifest) and the installers it
//                         names. A file not in the folder is 404.
//   POST /api/feedback    takes FeedbackClient's JSON body. Content shorter than 4 characters after
//                         trimming is refused as FeedbackWindow refuses it; otherwise the body is
//                         appended as one JSON line, with its id and arrival time, to the feedback
//                         file and answered {"ok":true,"id":n}.
// Run: dotnet run --project stubs/PublisherServer <port> <folder> [feedback-file]
//      (feedback file defaults to ./feedback.jsonl), then start the app with
//      OBTETEC_UPDATE_URL=http://127.0.0.1:<port>/updates/win-beta.json and
//      OBTETEC_FEEDBACK_URL=http://127.0.0.1:<port>/api/feedback
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PublisherServer;

public static class Program
{
    public static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: PublisherServer <port> <folder> [feedback-file]");
            Environment.Exit(2);
        }
        var port = int.Parse(args[0]);
        var feedback = args.Length > 2 ? args[2] : "feedback.jsonl";
        using var server = PublisherServerStandIn.Start(port, args[1], feedback);
        Console.WriteLine($"publisher stand-in listening on http://127.0.0.1:{port}/ serving {Path.GetFullPath(args[1])}, feedback to {Path.GetFullPath(feedback)} (Ctrl+C to stop)");
        Thread.Sleep(Timeout.Infinite);
    }
}

/// <summary>The stand-in's HTTP listener; disposing it stops the server.</summary>
public sealed class PublisherServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _folder;
    private readonly string _feedbackFile;
    private readonly object _feedbackGate = new();

    private PublisherServerStandIn(int port, string folder, string feedbackFile)
    {
        _folder = Path.GetFullPath(folder);
        _feedbackFile = Path.GetFullPath(feedbackFile);
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Starts serving <paramref name="folder"/> and taking feedback into <paramref name="feedbackFile"/>.</summary>
    public static PublisherServerStandIn Start(int port, string folder, string feedbackFile) => new(port, folder, feedbackFile);

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; } // listener closed
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url?.AbsolutePath ?? "/";
        try
        {
            if (ctx.Request.HttpMethod == "GET" && path.StartsWith("/updates/", StringComparison.Ordinal))
                ServeFile(ctx, Uri.UnescapeDataString(path["/updates/".Length..]));
            else if (ctx.Request.HttpMethod == "POST" && path == "/api/feedback")
                TakeFeedback(ctx);
            else
                Json(ctx, 404, new JsonObject { ["ok"] = false, ["error"] = "not found" });
        }
        catch (Exception ex)
        {
            try { Json(ctx, 500, new JsonObject { ["ok"] = false, ["error"] = ex.Message }); } catch { }
        }
        finally
        {
            try { ctx.Response.Close(); } catch { }
        }
    }

    private void ServeFile(HttpListenerContext ctx, string name)
    {
        // Only files directly in the folder are served; a name with a path in it is not found.
        var file = Path.Combine(_folder, name);
        if (name.Length == 0 || Path.GetFileName(name) != name || !File.Exists(file))
        {
            Json(ctx, 404, new JsonObject { ["ok"] = false, ["error"] = "not found" });
            return;
        }
        ctx.Response.ContentType = name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            ? "application/json"
            : "application/octet-stream";
        using var stream = File.OpenRead(file);
        ctx.Response.ContentLength64 = stream.Length;
        stream.CopyTo(ctx.Response.OutputStream);
    }

    private void TakeFeedback(HttpListenerContext ctx)
    {
        string text;
        using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            text = reader.ReadToEnd();
        JsonObject? body;
        try { body = JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { body = null; }
        if (body is null)
        {
            Json(ctx, 400, new JsonObject { ["ok"] = false, ["error"] = "请求格式无效" });
            return;
        }
        var content = body["content"]?.GetValueKind() == JsonValueKind.String ? body["content"]!.GetValue<string>() : "";
        if (content.Trim().Length < 4)
        {
            Json(ctx, 400, new JsonObject { ["ok"] = false, ["error"] = "反馈内容至少 4 个字" });
            return;
        }

        int id;
        lock (_feedbackGate)
        {
            // Ids continue from the lines already in the file, so they stay unique across restarts.
            id = (File.Exists(_feedbackFile) ? File.ReadLines(_feedbackFile).Count() : 0) + 1;
            body["id"] = id;
            body["receivedAt"] = DateTimeOffset.Now.ToString("o");
            // Chinese text is kept as written so the file can be read as it is.
            var line = body.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            File.AppendAllText(_feedbackFile, line + "\n", new UTF8Encoding(false));
        }
        Json(ctx, 200, new JsonObject { ["ok"] = true, ["id"] = id });
    }

    private static void Json(HttpListenerContext ctx, int status, JsonObject payload)
    {
        var bytes = Encoding.UTF8.GetBytes(payload.ToJsonString());
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
    }
}
