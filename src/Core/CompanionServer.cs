/*
 * Serves a small read-only web page and JSON endpoint over the local network, so a phone or tablet
 * can view this machine's sampled stats. Start binds a listener on the first free port near the
 * preferred one and starts an accept loop that hands each connection to HandleClient without
 * awaiting it. Each request is routed by its path and its k query key: 204 for favicon, 403 for a
 * wrong key, the serialized CompanionHub.Snapshot at /api/state, the HTML page at the root, and
 * 404 otherwise. Stop cancels the shared token source and stops the listener, which ends the loop;
 * Start calls Stop first, so only one listener is kept.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Obtetec.Core;

/// <summary>
/// 轻量只读的局域网副屏（手机/平板打开）。数据来自本机采样快照。
/// </summary>
public sealed class CompanionServer : IDisposable
{
    private readonly object _gate = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private int _port;
    private string _token = "";

    public bool Running { get; private set; }

    public int Port => _port;

    public string Token => _token;

    public string Error { get; private set; } = "";

    public string LocalUrl => Running ? $"http://127.0.0.1:{_port}/?k={_token}" : "";

    public string LanUrl => Running ? $"http://{LanAddress()}:{_port}/?k={_token}" : "";

    public void Start(int preferredPort, string token)
    {
        Stop();

        // A blank or whitespace token is replaced by CompanionPrefs.NewToken(), and the result is
        // the key every request must carry as k.
        _token = string.IsNullOrWhiteSpace(token) ? CompanionPrefs.NewToken() : token;
        // Up to eight consecutive ports are tried from the clamped value, e.g. preferred 80
        // becomes 1024 and tries 1024 through 1031.
        var port = Math.Clamp(preferredPort, 1024, 65000);
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var candidate = port + attempt;
            // The scan stops at the 65000 cap, e.g. preferred 64998 tries only 64998, 64999 and
            // 65000.
            if (candidate > 65000)
            {
                break;
            }

            try
            {
                var listener = new TcpListener(IPAddress.Any, candidate);
                listener.Start();

                _listener = listener;
                _port = candidate;
                _cts = new CancellationTokenSource();
                Running = true;
                Error = "";
                // The task is discarded; AcceptLoop keeps running until the token is cancelled or
                // accepting fails.
                _ = AcceptLoop(listener, _cts.Token);
                return;
            }
            catch (Exception ex)
            {
                // Each failed bind overwrites Error, so after a full failure it holds the last
                // attempt's message; a successful bind resets it.
                Error = ex.Message;
            }
        }

        Running = false;
        // The fixed message is used only when the last exception message was blank.
        Error = string.IsNullOrWhiteSpace(Error) ? "没有可用端口" : Error;
    }

    public void Stop()
    {
        // Running is cleared first, so LocalUrl and LanUrl go empty at once.
        Running = false;

        try
        {
            // Exceptions from Cancel and listener Stop are swallowed so Stop always reaches the
            // lines that release and null the fields.
            _cts?.Cancel();
        }
        catch
        {
        }

        try
        {
            // Stopping the listener makes a pending AcceptTcpClientAsync throw, which ends
            // AcceptLoop through its catch.
            _listener?.Stop();
        }
        catch
        {
        }

        _cts?.Dispose();
        _cts = null;
        _listener = null;
    }

    private async Task AcceptLoop(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                // Any exception here, whether cancellation or a stopped listener, breaks the loop.
                client = await listener.AcceptTcpClientAsync(ct);
            }
            catch
            {
                break;
            }

            // This call is not awaited, so the next connection can be accepted while this one is
            // served; each handler disposes its own client.
            _ = HandleClient(client, ct);
        }
    }

    private async Task HandleClient(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                client.ReceiveTimeout = 3000;
                client.SendTimeout = 3000;
                using var stream = client.GetStream();
                // leaveOpen is true so disposing the reader leaves the stream open; WriteResponse
                // writes to that same stream directly.
                using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true);

                var requestLine = await reader.ReadLineAsync(ct);
                if (string.IsNullOrWhiteSpace(requestLine))
                {
                    return;
                }

                // For example, "GET /api/state?k=abc HTTP/1.1" gives three parts, and parts[1] is
                // the target; the method is not checked.
                var parts = requestLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                {
                    return;
                }

                var target = parts[1];

                // 读掉请求头，避免连接重置
                while (true)
                {
                    // Headers are read and discarded until the blank line that ends them, or until
                    // the stream ends and returns null.
                    var headerLine = await reader.ReadLineAsync(ct);
                    if (string.IsNullOrEmpty(headerLine))
                    {
                        break;
                    }
                }

                // Favicon requests are answered before the key check, so a browser's automatic
                // favicon fetch gets an empty 204.
                if (target.StartsWith("/favicon", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteResponse(stream, "204 No Content", "text/plain", "", ct);
                    return;
                }

                // The fixed host turns the request target into an absolute URI for Query and
                // AbsolutePath; a target that cannot be parsed throws, and the outer catch closes
                // the connection with no response.
                var uri = new Uri("http://localhost" + target);
                var key = ParseQuery(uri.Query, "k");
                // The comparison is ordinal and case-sensitive, and it guards both the JSON API
                // and the page.
                if (!string.Equals(key, _token, StringComparison.Ordinal))
                {
                    await WriteResponse(stream, "403 Forbidden", "text/plain; charset=utf-8", "OBTETEC companion: invalid pairing key", ct);
                    return;
                }

                if (uri.AbsolutePath.Equals("/api/state", StringComparison.OrdinalIgnoreCase))
                {
                    // CamelCase naming yields the lowercase-first keys that the page script reads,
                    // such as fpsText, memPercent and gpuTemp.
                    var json = JsonSerializer.Serialize(CompanionHub.Snapshot, new JsonSerializerOptions
                    {
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    });
                    await WriteResponse(stream, "200 OK", "application/json; charset=utf-8", json, ct);
                    return;
                }

                if (uri.AbsolutePath is "/" or "")
                {
                    await WriteResponse(stream, "200 OK", "text/html; charset=utf-8", CompanionHtml(_token), ct);
                    return;
                }

                // Any failure while reading, routing or writing is swallowed by the catch below,
                // and the using block then closes the client.
                await WriteResponse(stream, "404 Not Found", "text/plain; charset=utf-8", "not found", ct);
            }
            catch
            {
            }
        }
    }

    private static async Task WriteResponse(NetworkStream stream, string status, string contentType, string body, CancellationToken ct)
    {
        // Content-Length counts UTF-8 bytes, not characters, e.g. three Chinese characters give
        // nine bytes.
        var bytes = Encoding.UTF8.GetBytes(body);
        var header = $"HTTP/1.1 {status}\r\nContent-Type: {contentType}\r\nContent-Length: {bytes.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
        var headerBytes = Encoding.ASCII.GetBytes(header);
        await stream.WriteAsync(headerBytes, ct);
        // An empty body, as for the 204 reply, sends only the header.
        if (bytes.Length > 0)
        {
            await stream.WriteAsync(bytes, ct);
        }
    }

    private static string ParseQuery(string query, string key)
    {
        // For example, "?k=a%20b&x=1" splits into "k=a%20b" and "x=1", and looking up "k" returns
        // "a b"; pairs without '=' are skipped, and a missing key gives "".
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting into at most two parts keeps any further '=' inside the value.
            var kv = pair.Split('=', 2);
            if (kv.Length == 2 && Uri.UnescapeDataString(kv[0]) == key)
            {
                return Uri.UnescapeDataString(kv[1]);
            }
        }

        return "";
    }

    public static string LanAddress()
    {
        try
        {
            // The first non-loopback IPv4 address in the order DNS returns them is taken, which on
            // a machine with several adapters may not be the one the phone can reach.
            var address = Dns.GetHostEntry(Dns.GetHostName()).AddressList
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));

            if (address is not null)
            {
                return address.ToString();
            }
        }
        catch
        {
        }

        // Reached when host resolution throws or finds no such address.
        return "127.0.0.1";
    }

    /// <summary>是否为常见私网地址。</summary>
    public static bool IsPrivateLanAddress(string address)
    {
        if (!IPAddress.TryParse(address, out var ip))
        {
            return false;
        }

        var text = ip.ToString();
        return text.StartsWith("10.")
               || text.StartsWith("192.168.")
               || Regex.IsMatch(text, @"^172\.(1[6-9]|2\d|3[0-1])\.");
    }

    private static string CompanionHtml(string token)
    {
        // The token is HTML-encoded for the visible footer and, separately, JSON-serialized for
        // the script constant k, so each context gets its own escaping.
        var safeToken = WebUtility.HtmlEncode(token);

        // In this $$ raw string, single braces stay literal CSS and JavaScript and only double
        // braces interpolate; the script fetches /api/state with the key every 1500 ms, fills the
        // cards, caps each bar width at 100 percent, draws GPU temperature as a share of 90, and
        // shows offline in the clock pill when a fetch fails.
        return $$"""
<!doctype html>
<html lang="zh-CN">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width,initial-scale=1,viewport-fit=cover">
<meta name="theme-color" content="#070b10">
<title>OBTETEC · 副屏</title>
<style>
:root{color-scheme:dark;--bg:#060a0f;--card:#0d141c;--line:#1d2a34;--ink:#edf7fb;--soft:#94a8b3;--accent:#6fe3ff;--ok:#69e0a5;--warn:#ffc46b}
*{box-sizing:border-box}body{margin:0;background:radial-gradient(120% 80% at 50% -10%,#10222c 0,#060a0f 55%,#04070a 100%);color:var(--ink);font-family:ui-sans-serif,system-ui,"Segoe UI",sans-serif;min-height:100vh;padding:20px 16px 28px}
.wrap{max-width:560px;margin:0 auto}.top{display:flex;justify-content:space-between;align-items:flex-end;padding:8px 2px 18px}.brand{font-family:Georgia,serif;font-size:22px;letter-spacing:.12em}.sub{font-size:10px;letter-spacing:.22em;color:var(--soft);margin-top:5px}.pill{font-size:10px;border:1px solid var(--line);border-radius:999px;padding:5px 9px;color:var(--soft)}
.game{background:linear-gradient(145deg,#101b24,#0a1118);border:1px solid var(--line);border-radius:18px;padding:17px 16px;margin-bottom:12px}.label{font-size:10px;letter-spacing:.18em;color:var(--soft)}.game-name{font-size:22px;font-weight:600;margin-top:7px}.fpsrow{display:flex;gap:24px;align-items:flex-end;margin-top:13px}.fps{font-size:46px;line-height:1;font-variant-numeric:tabular-nums;color:var(--accent)}.fps small{font-size:11px;color:var(--soft);font-weight:400;margin-left:5px;letter-spacing:.12em}.low{font-size:34px;line-height:1;font-variant-numeric:tabular-nums;color:var(--ok)}.low small{font-size:11px;color:var(--soft);font-weight:400;margin-left:5px;letter-spacing:.12em}.fpsnote{font-size:10px;color:var(--soft);margin-top:10px;line-height:1.5}
.grid{display:grid;grid-template-columns:1fr 1fr;gap:10px}.card{background:var(--card);border:1px solid var(--line);border-radius:16px;padding:14px}.value{font-size:28px;font-variant-numeric:tabular-nums;margin-top:8px}.bar{height:3px;background:#16232c;border-radius:3px;margin-top:11px;overflow:hidden}.bar i{display:block;height:100%;background:linear-gradient(90deg,var(--accent),var(--ok));width:0}.foot{font-size:10.5px;color:var(--soft);line-height:1.7;margin-top:16px;padding:0 3px}.dot{display:inline-block;width:6px;height:6px;border-radius:50%;background:var(--ok);margin-right:6px;box-shadow:0 0 10px var(--ok)}
</style>
</head>
<body><div class="wrap">
<div class="top"><div><div class="brand">OBTETEC</div><div class="sub">COMPANION · READ ONLY</div></div><div class="pill" id="clock">--:--:--</div></div>
<div class="game"><div class="label">ACTIVE GAME</div><div class="game-name" id="game">未选择</div><div class="fpsrow"><div class="fps"><span id="fps">—</span><small>FPS</small></div><div class="low"><span id="low">—</span><small>1% LOW</small></div></div><div class="fpsnote" id="fpsnote">实时 FPS 需要管理员权限。</div></div>
<div class="grid">
<div class="card"><div class="label">CPU</div><div class="value" id="cpu">—</div><div class="bar"><i id="cpub"></i></div></div>
<div class="card"><div class="label">GPU</div><div class="value" id="gpu">—</div><div class="bar"><i id="gpub"></i></div></div>
<div class="card"><div class="label">MEMORY</div><div class="value" id="mem">—</div><div class="bar"><i id="memb"></i></div></div>
<div class="card"><div class="label">GPU TEMP</div><div class="value" id="temp">—</div><div class="bar"><i id="tempb"></i></div></div>
</div>
<div class="foot"><span class="dot"></span>局域网只读 · 不接收任何远程操作<br>数据来自本机，令牌 <b>{{safeToken}}</b>；关闭本页不影响采样，停止广播请在桌面端关闭副屏。</div>
</div>
<script>
const k={{JsonSerializer.Serialize(token)}};
const $=id=>document.getElementById(id);
function set(id,v){const el=$(id);if(el)el.textContent=v}
function bar(id,v){const el=$(id);if(el)el.style.width=Math.max(0,Math.min(100,v))+'%'}
async function tick(){
 try{const r=await fetch('/api/state?k='+encodeURIComponent(k),{cache:'no-store'});if(!r.ok)throw 0;const s=await r.json();
  set('game',s.game||'未选择');set('fps',s.fpsText||'—');set('low',s.fpsLive?s.liveLowText:(s.lowText||'—'));set('fpsnote',s.fpsStatus||'');set('cpu',s.cpuText);set('gpu',s.gpuText);set('mem',s.memText);set('temp',s.tempText);set('clock',s.timeText);
  bar('cpub',s.cpu||0);bar('gpub',s.gpu||0);bar('memb',s.memPercent||0);bar('tempb',Math.min(100,(s.gpuTemp||0)/90*100));
 }catch(e){set('clock','离线')}
}
tick();setInterval(tick,1500);
</script></body></html>
""";
    }

    public void Dispose()
    {
        Stop();
    }
}
