/*
 * Runs a manual ASD check as a persisted state machine. Start checks the cache state and driver,
 * records a "cleaning" session, clears the PSO and D3D shader caches and moves the session to
 * "warmup". After the user warms up in game, Finish scans the D3D cache for a file above 100 MB
 * and records "completed" with the result. Each step rewrites the session JSON under the roaming
 * application data folder. This lets Refresh find a session left in "cleaning", or one whose
 * driver or PSO path changed, and mark it "interrupted". Cancel marks any loaded session
 * "cancelled".
 */
using System.IO;
using System.Text.Json;

namespace Obtetec.Core;

public static class ShaderAsd
{
    private const long AsdFileThreshold = 104_857_600;
    private static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
    private static string SessionFile => Path.Combine(DataDir, "shader-asd.json");

    /// <summary>
    /// Returns null when the file is missing, unreadable or not valid JSON, or when it has a blank
    /// Stage, so callers treat all of these cases as having no session.
    /// </summary>
    public static ShaderAsdSession? Load()
    {
        try
        {
            if (!File.Exists(SessionFile)) return null;
            var session = JsonSerializer.Deserialize<ShaderAsdSession>(File.ReadAllText(SessionFile));
            return session is not null && !string.IsNullOrWhiteSpace(session.Stage) ? session : null;
        }
        catch { return null; }
    }

    private static void Save(ShaderAsdSession session)
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            // The data is written to a .tmp file first and then moved over the session file, so an
            // interrupted write does not leave a half-written session. Any IO error is swallowed,
            // so a failed save is silent.
            var tmp = SessionFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(session, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, SessionFile, true);
        }
        catch { }
    }

    public static ShaderAsdSession? Refresh(ShaderInfo? info)
    {
        var session = Load();
        if (session is null) return null;
        // A session still in "cleaning" at load time means Start never reached its next save, so
        // it is turned into "interrupted".
        if (session.Stage == "cleaning")
        {
            session.Stage = "interrupted";
            session.Message = "上次清理没有完成；请确认游戏已退出后重新开始。";
            session.FinishedUtc = DateTime.UtcNow;
            Save(session);
            return session;
        }
        // Completed, interrupted and cancelled sessions come back unchanged. Only "warmup" is
        // rechecked against the current driver and PSO path.
        if (session.Stage != "warmup") return session;
        if (!ContextMatches(session, info))
        {
            session.Stage = "interrupted";
            session.Message = "驱动或游戏目录已变化，本次判定已失效，请重新开始。";
            session.FinishedUtc = DateTime.UtcNow;
            Save(session);
        }
        return session;
    }

    public static ShaderAsdResult Start(ShaderInfo? info, string? d3dOverride = null)
    {
        // The checks run in this order, and the first one that fails decides the message. None of
        // them saves a session.
        if (info is null || !info.PsoExists) return Fail("未找到 PSOCache，先启动一次游戏生成缓存。");
        if (info.GameVerCount <= 0) return Fail("还没有 GameVer 缓存，先启动一次游戏生成缓存。");
        if (!info.DxCacheExists) return Fail("未找到 DXCache，先启动一次游戏完成一次预热。");
        if (info.NvphCount <= 0) return Fail("DXCache 中还没有 NVPH，先启动一次游戏完成预热。");
        if (!string.IsNullOrWhiteSpace(info.PsoReadError) || !string.IsNullOrWhiteSpace(info.DxReadError))
            return Fail("缓存读取不完整，请关闭占用后重新检测。");
        if (!info.IsNvidia) return Fail("当前不是 NVIDIA 显卡，手动 ASD 判定不适用。");
        if (ShaderMaintenance.DriverNumber(info.DriverVersion) < 621_00) return Fail("仅 NVIDIA 621 及以上驱动支持手动 ASD 判定。");
        if (ShaderMaintenance.IsGameRunning()) return Fail("请完全退出三角洲后再开始清理与判定。");

        // An empty or whitespace override falls back to the system D3D cache path.
        var d3d = string.IsNullOrWhiteSpace(d3dOverride) ? ShaderMaintenance.SystemD3DCache : d3dOverride;
        var session = new ShaderAsdSession
        {
            Id = Guid.NewGuid().ToString("N"),
            Stage = "cleaning",
            DriverVersion = info.DriverVersion,
            GameRoot = info.GameRoot,
            PsoPath = info.PsoPath,
            D3DCachePath = d3d,
            StartedUtc = DateTime.UtcNow,
            Message = "正在清理 PSO Cache 与 D3DSCache。",
        };
        // The session is saved before clearing, so if the process dies mid-clear, the next Refresh
        // finds "cleaning" and reports it as interrupted.
        Save(session);
        try
        {
            var result = ShaderMaintenance.ClearForAsd(info.PsoPath, d3d);
            // The game is checked again after clearing because it may have been started while the
            // caches were being removed.
            if (ShaderMaintenance.IsGameRunning()) return Interrupt(session, "清理期间游戏被启动；请退出游戏后重新开始。");
            if (result.Failed.Count > 0 || ShaderMaintenance.HasCacheLeft(info.PsoPath, d3d))
            {
                // Lists at most four of the failed entries, joined with the Chinese enumeration
                // comma.
                var holders = result.Failed.Count > 0 ? "；占用：" + string.Join("、", result.Failed.Take(4)) : "";
                return Interrupt(session, $"缓存没有完全清空{holders}。请关闭其他图形应用后重试。");
            }
            session.Stage = "warmup";
            session.CleanedUtc = DateTime.UtcNow;
            session.Message = "缓存已清理。进游戏完成预热，再回来点「预热完成」。";
            Save(session);
            return new ShaderAsdResult
            {
                Ok = true,
                Session = session,
                Message = $"已清理 {result.DxFiles + result.D3dFiles} 个文件，{Cache.Format(result.DxBytes + result.D3dBytes)}。请进游戏完成预热。",
            };
        }
        catch (Exception ex)
        {
            return Interrupt(session, "清理异常：" + ex.Message);
        }
    }

    public static ShaderAsdResult Finish(ShaderInfo? info)
    {
        var session = Load();
        // Only a session in "warmup" can be finished. A missing, completed, interrupted or
        // cancelled session gives a failure that carries no session.
        if (session is null || session.Stage != "warmup") return Fail("当前没有等待完成的 ASD 判定。");
        if (!ContextMatches(session, info))
        {
            session.Stage = "interrupted";
            session.Message = "驱动或游戏目录已变化，本次判定已失效，请重新开始。";
            session.FinishedUtc = DateTime.UtcNow;
            Save(session);
            return new ShaderAsdResult { Ok = false, Session = session, Message = session.Message };
        }
        var scan = FindLargeFile(session.D3DCachePath);
        // An incomplete scan returns without saving, so the session stays in "warmup" and Finish
        // can be called again.
        if (!scan.Complete) return Fail("D3DSCache 读取不完整：" + scan.Error);
        if (scan.File is null)
        {
            session.Stage = "completed";
            session.Activated = false;
            session.ResultFile = "";
            session.ResultBytes = 0;
            session.FinishedUtc = DateTime.UtcNow;
            session.Message = "未激活：D3DSCache 中没有大于 100MB 的文件。";
            Save(session);
            return new ShaderAsdResult { Ok = true, Session = session, Message = session.Message };
        }
        session.Stage = "completed";
        session.Activated = true;
        session.ResultFile = scan.File.Path;
        session.ResultBytes = scan.File.Size;
        session.FinishedUtc = DateTime.UtcNow;
        session.Message = $"ASD 已激活：{scan.File.Name}（{Cache.Format(scan.File.Size)}，>100MB）。";
        Save(session);
        return new ShaderAsdResult { Ok = true, Session = session, Message = session.Message };
    }

    /// <summary>
    /// Overwrites whatever session exists, even a completed one, with "cancelled". With no session
    /// it still reports Ok.
    /// </summary>
    public static ShaderAsdResult Cancel()
    {
        var session = Load();
        if (session is null) return new ShaderAsdResult { Ok = true, Message = "没有进行中的判定。" };
        session.Stage = "cancelled";
        session.FinishedUtc = DateTime.UtcNow;
        session.Message = "已取消。缓存不会自动恢复，进游戏会重新编译。";
        Save(session);
        return new ShaderAsdResult { Ok = true, Session = session, Message = session.Message };
    }

    private static bool ContextMatches(ShaderAsdSession session, ShaderInfo? info)
    {
        if (info is null) return false;
        // Driver versions compare case-insensitively. PSO paths are expanded to full paths with
        // any trailing separator removed, so C:\X\ and C:\X match. A path that cannot be expanded
        // counts as a mismatch.
        if (!string.Equals(session.DriverVersion, info.DriverVersion, StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            return string.Equals(
                Path.GetFullPath(session.PsoPath).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(info.PsoPath).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private static ShaderAsdResult Interrupt(ShaderAsdSession session, string message)
    {
        session.Stage = "interrupted";
        session.Message = message;
        session.FinishedUtc = DateTime.UtcNow;
        Save(session);
        return new ShaderAsdResult { Ok = false, Session = session, Message = message };
    }

    /// <summary>
    /// Unlike Interrupt, it carries no session and saves nothing.
    /// </summary>
    private static ShaderAsdResult Fail(string message) => new() { Ok = false, Message = message };

    private sealed class LargeFileScan
    {
        public bool Complete { get; set; }
        public ShaderNvphFile? File { get; set; }
        public string Error { get; set; } = "";
    }

    /// <summary>
    /// Returns the largest file strictly above AsdFileThreshold (104,857,600 bytes, or 100 MiB)
    /// anywhere under root. Example: files of 80, 150 and 120 MiB yield the 150 MiB one, and a file
    /// of exactly 100 MiB is not counted. A missing root counts as a complete scan with no file.
    /// </summary>
    private static LargeFileScan FindLargeFile(string root)
    {
        var result = new LargeFileScan { Complete = true };
        if (!Directory.Exists(root)) return result;
        try
        {
            foreach (var path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                try
                {
                    var fi = new FileInfo(path);
                    if (fi.Length > AsdFileThreshold && (result.File is null || fi.Length > result.File.Size))
                        result.File = new ShaderNvphFile { Name = fi.Name, Path = fi.FullName, Size = fi.Length };
                }
                catch (Exception ex)
                {
                    // The first unreadable file stops the scan, because a skipped file could be
                    // the large one.
                    result.Complete = false;
                    result.Error = "无法读取 " + Path.GetFileName(path) + "：" + ex.Message;
                    return result;
                }
            }
        }
        catch (Exception ex)
        {
            result.Complete = false;
            result.Error = ex.Message;
        }
        return result;
    }
}
