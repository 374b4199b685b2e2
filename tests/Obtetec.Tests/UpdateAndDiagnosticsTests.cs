using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Obtetec.Core;
using PublisherServer;
using Xunit;

namespace Obtetec.Tests;

/// <summary>
/// Updates and feedback against the publisher stand-in (stubs/PublisherServer) on 127.0.0.1, the
/// config backup and its manifest, and crash reports, each in its own data folder. The diagnostic
/// package and CrashAttribution.Collect are not run here: they need WPF (Theme) and the Windows
/// event log.
/// </summary>
public class UpdateAndDiagnosticsTests : TempDataTest, IDisposable
{
    private readonly string _served;
    private readonly string _feedbackFile;
    private readonly int _port;
    private readonly PublisherServerStandIn _server;
    private readonly List<(string name, string? value)> _savedEnv = new();

    public UpdateAndDiagnosticsTests()
    {
        _served = Directory.CreateDirectory(Path.Combine(Dir, "served")).FullName;
        _feedbackFile = Path.Combine(Dir, "feedback.jsonl");
        _port = FreePort();
        _server = PublisherServerStandIn.Start(_port, _served, _feedbackFile);
        SetEnv("OBTETEC_UPDATE_URL", $"http://127.0.0.1:{_port}/updates/win-beta.json");
        SetEnv("OBTETEC_FEEDBACK_URL", $"http://127.0.0.1:{_port}/api/feedback");
    }

    public new void Dispose()
    {
        _server.Dispose();
        for (var i = _savedEnv.Count - 1; i >= 0; i--)
            Environment.SetEnvironmentVariable(_savedEnv[i].name, _savedEnv[i].value);
        base.Dispose();
    }

    // ---------- updates ----------

    [Fact]
    public async Task ANewerManifestIsAvailableAndItsInstallerIsDownloadedAndKept()
    {
        var installer = PublishInstaller("OBTETEC_Setup_2.0.0.exe", 300_000);
        PublishManifest("2.0.0", "OBTETEC_Setup_2.0.0.exe", Sha256Hex(installer), installer.Length);

        var result = await UpdateService.CheckAsync(force: true);

        Assert.Equal(UpdateCheckStatus.Available, result.Status);
        Assert.Equal("发现新版本 v2.0.0", result.Message);
        Assert.Equal(new Uri($"http://127.0.0.1:{_port}/updates/OBTETEC_Setup_2.0.0.exe"), result.Manifest!.InstallerUri);

        var progress = new Reports();
        var path = await UpdateService.DownloadAsync(result.Manifest, progress);

        Assert.Equal(Path.Combine(AppPaths.Updates, "OBTETEC_Setup_2.0.0.exe"), path);
        Assert.Equal(installer, File.ReadAllBytes(path));
        Assert.Equal(100, progress.Last!.Percent);
    }

    [Fact]
    public async Task AManifestOfTheRunningVersionIsUpToDate()
    {
        Assert.Equal("1.9.8", AppVersion.Number);
        var installer = PublishInstaller("OBTETEC_Setup_1.9.8.exe", 1000);
        PublishManifest("1.9.8", "OBTETEC_Setup_1.9.8.exe", Sha256Hex(installer), installer.Length);

        var result = await UpdateService.CheckAsync(force: true);

        Assert.Equal(UpdateCheckStatus.UpToDate, result.Status);
        Assert.Equal("1.9.8", result.Manifest!.Version);
    }

    [Fact]
    public async Task AnInstallerWhoseHashDiffersFromTheManifestIsRefusedAndNotKept()
    {
        var installer = PublishInstaller("OBTETEC_Setup_2.0.0.exe", 5000);
        var wrongHash = Sha256Hex(installer.Reverse().ToArray());
        PublishManifest("2.0.0", "OBTETEC_Setup_2.0.0.exe", wrongHash, installer.Length);
        var result = await UpdateService.CheckAsync(force: true);
        Assert.Equal(UpdateCheckStatus.Available, result.Status);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => UpdateService.DownloadAsync(result.Manifest!));

        Assert.Contains("SHA-256", error.Message);
        Assert.Empty(Directory.GetFiles(AppPaths.Updates));
    }

    [Fact]
    public async Task AManifestAddressThatIsNeitherHttpsNorLoopbackIsRefused()
    {
        SetEnv("OBTETEC_UPDATE_URL", "http://updates.example.invalid/updates/win-beta.json");

        var result = await UpdateService.CheckAsync(force: true);

        Assert.Equal(UpdateCheckStatus.Failed, result.Status);
        Assert.Equal("更新清单必须使用 HTTPS", result.Message);
        Assert.Null(result.Manifest);
    }

    // ---------- feedback ----------

    [Fact]
    public async Task FeedbackReachesThePublisherWithTheFieldsItSends()
    {
        var (ok, error, id) = await FeedbackClient.SendAsync("bug", "切换主题后界面闪了一下", "  qq 12345 ", false, "设置");

        Assert.True(ok, error);
        Assert.Equal(1, id);
        var line = Assert.Single(File.ReadAllLines(_feedbackFile));
        var sent = JsonDocument.Parse(line).RootElement;
        Assert.Equal("bug", sent.GetProperty("kind").GetString());
        Assert.Equal("切换主题后界面闪了一下", sent.GetProperty("content").GetString());
        Assert.Equal("qq 12345", sent.GetProperty("contact").GetString());
        // Without diagnostics the environment fields go out empty.
        foreach (var field in new[] { "version", "os", "gpu", "page" })
            Assert.Equal("", sent.GetProperty(field).GetString());
    }

    [Fact]
    public async Task FeedbackWithoutContentIsRefusedLikeTheWindowRefusesIt()
    {
        // FeedbackWindow.Send_Click refuses content shorter than 4 characters after trimming;
        // the publisher refuses the same, and the client passes its error on.
        var (ok, error, id) = await FeedbackClient.SendAsync("bug", "   ", null, false, "设置");

        Assert.False(ok);
        Assert.Equal("反馈内容至少 4 个字", error);
        Assert.Equal(0, id);
        Assert.False(File.Exists(_feedbackFile));
    }

    // ---------- config backup, crash reports ----------

    [Fact]
    public void AConfigBackupIsListedBackFromItsManifestAndRestoresTheFiles()
    {
        var documents = Directory.CreateDirectory(Path.Combine(Dir, "Documents")).FullName;
        SetEnv("XDG_DOCUMENTS_DIR", documents);
        Directory.CreateDirectory(SystemBackup.DataDir);
        var settings = Path.Combine(SystemBackup.DataDir, "settings.json");
        File.WriteAllText(settings, "{\"theme\":\"05\"}");
        File.WriteAllText(Path.Combine(SystemBackup.DataDir, "token.json"), "secret");
        var point = new RestorePointInfo { SequenceNumber = 42, Description = "OBTETEC · 一键备份" };

        var created = SystemBackup.CreateConfigBackup(point, "test");

        var listed = Assert.Single(SystemBackup.ListConfigBackups());
        Assert.Equal(created.ZipPath, listed.ZipPath);
        Assert.Equal(created.Sha256, listed.Sha256);
        Assert.Equal(SystemBackup.Sha256File(listed.ZipPath), listed.Sha256);
        Assert.Equal(42, listed.RestorePointSequence);
        Assert.Equal("OBTETEC · 一键备份", listed.RestorePointDescription);
        Assert.Equal(listed.ZipPath, SystemBackup.FindConfigBackupForPoint(point)!.ZipPath);
        using (var zip = ZipFile.OpenRead(listed.ZipPath))
            Assert.Equal(new[] { "settings.json" }, zip.Entries.Select(e => e.FullName).ToArray());

        File.WriteAllText(settings, "{\"theme\":\"11\"}");
        Assert.True(SystemBackup.RestoreConfig(listed, out var restoreMessage, saveCurrent: false), restoreMessage);
        Assert.Equal("{\"theme\":\"05\"}", File.ReadAllText(settings));
    }

    [Fact]
    public void ACrashReportCountsItsVerdictsAndWritesEveryEventOut()
    {
        var report = new CrashReport
        {
            Since = new DateTime(2025, 3, 1, 9, 0, 0),
            Events =
            {
                new CrashEvent
                {
                    At = new DateTime(2025, 3, 7, 21, 15, 3), Kind = "显卡驱动 TDR", App = "NVIDIA 显示驱动",
                    EventId = "ID 4101", IsTdr = true, Confidence = "高", Suspect = "显卡超频 · 10 分钟前",
                    Evidence = "崩溃前 10 分钟，OBTETEC 记录了一次变更", Severity = CrashSeverity.Large,
                    FixNeed = CrashFixNeed.Required, AssessmentReason = "TDR", Advice = "回滚超频",
                },
                new CrashEvent
                {
                    At = new DateTime(2025, 3, 6, 8, 0, 0), Kind = ".NET 运行时", App = "game.exe",
                    EventId = "ID 1026", Message = "Unhandled\r\n   at Game.Main()  " + new string('x', 200),
                },
                new CrashEvent
                {
                    At = new DateTime(2025, 3, 5, 8, 0, 0), Kind = "Windows Error Reporting", App = "game.exe",
                    FixNeed = CrashFixNeed.None, Confidence = "中",
                },
            },
        };

        Assert.Equal("最近 3 起崩溃/异常，2 起找到时间相邻线索；1 起大问题，1 起需要处理", report.Headline);
        Assert.Equal("大问题 1 · 需处理 1 · 先观察 1 · 无需修复 1", report.VerdictSummary);
        Assert.Equal("03-07 21:15:03 · NVIDIA 显示驱动", report.LastText);
        var text = report.ToText();
        Assert.Contains("[03-07 21:15:03] NVIDIA 显示驱动 · 显卡驱动 TDR · ID 4101\n  判断：大问题 · 必须修复\n", text.ReplaceLineEndings("\n"));
        Assert.Contains("  证据：崩溃前 10 分钟，OBTETEC 记录了一次变更", text);
        // Blank judgement fields get their placeholders; the raw message is one line, cut at 150.
        Assert.Contains("  理由：未评估", text);
        Assert.Contains("  归因：未找到相邻线索（低置信）", text);
        Assert.Contains("  原始：Unhandled at Game.Main() " + new string('x', 125) + "…", text);
        Assert.Equal(2, text.Split("证据：").Length);
    }

    [Fact]
    public void AnEmptyCrashReportSaysNothingWasFound()
    {
        var report = new CrashReport();

        Assert.Equal("最近没有发现崩溃事件", report.Headline);
        Assert.EndsWith("未发现应用程序错误、.NET 异常、WER 或显卡 TDR 记录。" + Environment.NewLine, report.ToText());
    }

    // ---------- helpers ----------

    private void SetEnv(string name, string value)
    {
        _savedEnv.Add((name, Environment.GetEnvironmentVariable(name)));
        Environment.SetEnvironmentVariable(name, value);
    }


    private byte[] PublishInstaller(string name, int size)
    {
        var bytes = new byte[size];
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(Path.Combine(_served, name), bytes);
        return bytes;
    }

    private void PublishManifest(string version, string installerUrl, string sha256, long size)
        => File.WriteAllText(Path.Combine(_served, "win-beta.json"), JsonSerializer.Serialize(new
        {
            version,
            installerUrl,
            sha256,
            size,
            notes = "修复若干问题",
            publishedAt = "2025-01-31T08:00:00Z",
        }));

    private static string Sha256Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>Keeps the last report, taken on the reporting thread (Progress&lt;T&gt; would post it later).</summary>
    private sealed class Reports : IProgress<UpdateProgress>
    {
        public UpdateProgress? Last { get; private set; }
        public void Report(UpdateProgress value) => Last = value;
    }
}
