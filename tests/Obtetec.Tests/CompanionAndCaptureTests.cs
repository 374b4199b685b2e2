using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Obtetec.Core;
using Xunit;

namespace Obtetec.Tests;

public class CompanionServerTests : TempDataTest
{
    private static readonly HttpClient Http = new(new SocketsHttpHandler { UseProxy = false });


    /// <summary>Starts the server the way CompanionPage does: port and token from companion.json.</summary>
    private static CompanionServer StartFromPrefs(int port)
    {
        var saved = CompanionPrefs.Load();
        saved.Port = port;
        saved.Save();
        var prefs = CompanionPrefs.Load();
        var server = new CompanionServer();
        server.Start(prefs.Port, prefs.Token);
        return server;
    }

    [Fact]
    public async Task ThePairedPhoneGetsTheDashboardAndTheLiveSnapshotAndStopFreesThePort()
    {
        int port = FreePort();
        using var server = StartFromPrefs(port);
        var token = CompanionPrefs.Load().Token;
        Assert.True(server.Running, server.Error);
        Assert.Equal(port, server.Port);
        Assert.Equal($"http://127.0.0.1:{port}/?k={token}", server.LocalUrl);

        var page = await Http.GetAsync(server.LocalUrl);
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
        var html = await page.Content.ReadAsStringAsync();
        Assert.Contains("OBTETEC · 副屏", html);
        Assert.Contains("/api/state?k=", html);

        var state = await Http.GetAsync($"http://127.0.0.1:{port}/api/state?k={token}");
        Assert.Equal(HttpStatusCode.OK, state.StatusCode);
        Assert.Equal("application/json", state.Content.Headers.ContentType?.MediaType);
        using var json = JsonDocument.Parse(await state.Content.ReadAsStringAsync());
        // The names the page script reads.
        foreach (var name in new[] { "game", "fpsText", "cpuText", "gpuText", "memText", "tempText", "timeText", "memPercent" })
            Assert.True(json.RootElement.TryGetProperty(name, out _), name);

        server.Stop();
        Assert.False(server.Running);
        Assert.Equal("", server.LocalUrl);
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => Http.GetAsync($"http://127.0.0.1:{port}/?k={token}"));
        // The next start gets the same port back.
        using var again = StartFromPrefs(port);
        Assert.True(again.Running, again.Error);
        Assert.Equal(port, again.Port);
    }

    [Fact]
    public async Task EveryPathButTheIconNeedsTheKeyAndUnknownPathsAreNotFound()
    {
        int port = FreePort();
        using var server = StartFromPrefs(port);
        Assert.True(server.Running, server.Error);
        string Url(string target) => $"http://127.0.0.1:{port}{target}";

        Assert.Equal(HttpStatusCode.Forbidden, (await Http.GetAsync(Url("/?k=WRONG1"))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Http.GetAsync(Url("/api/state"))).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await Http.GetAsync(Url("/favicon.ico"))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync(Url("/api/other?k=" + server.Token))).StatusCode);
    }
}

public class FpsMonitorParsingTests
{
    private const string Header = "Application,ProcessID,SwapChainAddress,Runtime,SyncInterval,PresentFlags,Dropped,TimeInSeconds,msInPresentAPI,msBetweenPresents,msBetweenDisplayChange,msUntilRenderComplete,msUntilDisplayed";

    private static string Row(string app, string ms) => $"{app},4242,0x0000020D4A1B2C30,DXGI,0,512,0,1.5,0.25,{ms},16.6,1.2,3.4";

    /// <summary>
    /// Feeds text as PresentMon's standard output into FpsMonitor's reader, the way Start wires a
    /// running PresentMon to it (Start itself needs an elevated Windows process). The last line
    /// comes 0.5 s after the others, because the figures are recomputed at most every 180 ms.
    /// </summary>
    private static async Task<FpsState> Feed(IEnumerable<string> lines)
    {
        var all = lines.ToList();
        var file = Path.GetTempFileName();
        try
        {
            await File.WriteAllLinesAsync(file, all.SkipLast(1));
            var last = file + ".last";
            await File.WriteAllTextAsync(last, all[^1] + "\n");
            FpsMonitor.Stop();
            var psi = new ProcessStartInfo("/bin/sh", $"-c \"cat '{file}'; sleep 0.5; cat '{last}'\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using var output = Process.Start(psi)!;
            var flags = BindingFlags.NonPublic | BindingFlags.Static;
            int generation = (int)typeof(FpsMonitor).GetField("_generation", flags)!.GetValue(null)!;
            var read = (Task)typeof(FpsMonitor).GetMethod("ReadStdoutAsync", flags)!
                .Invoke(null, [output, CancellationToken.None, generation])!;
            await read;
            File.Delete(last);
            return FpsMonitor.Snapshot;
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task PresentMonFrameTimesBecomeFpsAverageAndOnePercentLow()
    {
        // 100 frames of 10 ms, one of which (the fifth) took 50 ms.
        var lines = new List<string> { Header };
        lines.AddRange(Enumerable.Range(0, 100).Select(i => Row("game.exe", i == 4 ? "50.0" : "10.0")));

        var s = await Feed(lines);

        Assert.Equal(100, s.RecentFrameMs.Length);
        // The last 90 frames hold no slow one.
        Assert.Equal(100, s.Fps, 6);
        Assert.Equal(1000 / 10.4, s.AvgFps, 6);
        // The slowest 1% of 100 frames is the single 50 ms frame.
        Assert.Equal(20, s.OnePercentLow, 6);
        Assert.True(s.HasData);
    }

    [Fact]
    public async Task LinesBeforeTheHeaderUnreadableAndOutOfRangeFramesAreSkipped()
    {
        var s = await Feed(new[]
        {
            "Started recording on session OBTETEC-FPS",
            Header,
            // A quoted name with a comma must not shift the columns.
            Row("\"Game, Deluxe.exe\"", "20.0"),
            Row("game.exe", "NA"),
            Row("game.exe", "0"),
            Row("game.exe", "2500"),
            "game.exe,4242",
            Row("\"Game, Deluxe.exe\"", "40.0"),
        });

        Assert.Equal(new[] { 20.0, 40.0 }, s.RecentFrameMs);
        Assert.Equal(1000 / 30.0, s.AvgFps, 6);
        Assert.Equal(25, s.OnePercentLow, 6);
    }
}

public class StutterBlackBoxTests
{
    private static PerfCapture Capture(double[] frames) => new() { FrameMs = frames, Frames = frames.Length };

    [Fact]
    public void KnownSpikesInAFrameTimeCaptureBecomeRankedStutters()
    {
        var frames = Enumerable.Repeat(16.7, 360).ToArray();
        frames[100] = 96; frames[101] = 118;   // one two-frame hitch, severe
        frames[200] = 40;                      // a mild one
        frames[300] = 74;                      // a severe one

        var r = StutterBlackBox.Analyze(Capture(frames));

        Assert.True(r.HasData);
        Assert.Equal(3, r.Events);
        Assert.Equal(2, r.Severe);
        Assert.Equal(100 - 2 * 15 - 5, r.Score);
        Assert.Equal("B", r.Grade);
        Assert.Equal(new[] { 118.0, 74, 40 }, r.Top.Select(t => t.PeakMs));
        var worst = r.Top[0];
        Assert.Equal((100, 2, true), (worst.Frame, worst.Frames, worst.Severe));
        Assert.Equal(100 * 16.7 / 1000, worst.AtSeconds, 6);
        Assert.False(r.Top[2].Severe);
        Assert.Equal("最重 118ms · 第 1.7 秒", r.Summary);
    }

    [Fact]
    public void NoCaptureOrNoUsableFrameGivesNoData()
    {
        foreach (var capture in new[] { null, Capture([]), Capture([0, -3, 2500]) })
        {
            var r = StutterBlackBox.Analyze(capture);
            Assert.False(r.HasData);
            Assert.Equal(0, r.Events);
            Assert.Equal(new StutterReport().Summary, r.Summary);
        }
    }

    [Fact]
    public void LoadingGapsAndSmallWobbleAtHighFrameRatesAreNoStutter()
    {
        // 2 ms frames (500 FPS): 5 ms is 2.5 times the median but only 3 ms longer; 12 ms counts
        // but is no severe stutter; a 5 s loading gap and a zero frame are no evidence at all.
        var frames = Enumerable.Repeat(2.0, 200).ToArray();
        frames[20] = 5;
        frames[60] = 12;
        frames[100] = 5000;
        frames[140] = 0;

        var r = StutterBlackBox.Analyze(Capture(frames));

        Assert.Equal(1, r.Events);
        Assert.Equal(0, r.Severe);
        Assert.Equal(60, r.Top.Single().Frame);
        Assert.Equal(95, r.Score);
        Assert.Equal("S", r.Grade);
    }
}
