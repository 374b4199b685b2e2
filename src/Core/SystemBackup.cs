/*
 * Manages two kinds of backup: Windows System Restore points, handled by generated PowerShell
 * scripts, and zipped copies of the app's data folder, each with a JSON manifest. Each
 * restore-point action builds a script, runs it from a temporary .ps1 file, takes the last
 * one-line JSON object from the output and reads it into PointResponse. Known failure texts are
 * turned into user messages by MapError. RestorePoint issues Restore-Computer only after the
 * "prepare-restore" script succeeds. Config backups copy filtered files into a temp folder, then
 * zip and hash them and write a manifest beside the zip; RestoreConfig extracts a zip and copies
 * it over DataDir.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obtetec.Core;

/// <summary>
/// 系统备份与还原。
///
/// Windows 没有提供“静默配置备份/还原 API”。这里不导出、注入或修改任何 Windows 系统注册表项；
/// 使用的是 Windows 官方支持的 System Restore（系统文件/系统设置快照）：
/// - PowerShell 调用官方公开的系统还原接口，创建或列出系统还原点；
/// - 需要还原时，由 Windows 系统还原功能负责系统侧状态恢复与重启。
///
/// OBTETEC 自己管理的配置另外打包到 Documents\OBTETEC Backups，放在独立 ZIP 文件夹中，
/// 不会写入 Windows 注册表，避免污染系统，也方便迁移或清理。
/// </summary>
public static class SystemBackup
{
    // ── 路径 ──────────────────────────────────────────────────────────
    public static string DataDir => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");

    /// <summary>
    /// Computed on every read. If MyDocuments resolves to an empty or whitespace path, it falls
    /// back to the user profile's Documents folder.
    /// </summary>
    public static string BackupRoot
    {
        get
        {
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrWhiteSpace(docs))
                docs = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
            return System.IO.Path.Combine(docs, "OBTETEC Backups");
        }
    }

    private static string PowerShellExe
    {
        get
        {
            // Prefers the full Windows PowerShell 5.1 path under the system directory and falls
            // back to the bare file name only when that file is absent.
            var exe = System.IO.Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
            if (!File.Exists(exe)) return "powershell.exe";
            return exe;
        }
    }

    /// <summary>
    /// Shared by PointResponse parsing and by manifest writing and reading. The camelCase policy
    /// matches the lowercase keys the scripts emit (ok, message, points, created), and
    /// case-insensitive reading accepts other casing as well.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    // ── 系统还原 ──────────────────────────────────────────────────────
    public static (bool ok, string message, List<RestorePointInfo> points) ListPoints()
        => RunPointCommand("list", null);

    /// <summary>
    /// The target sequence of 0 is ignored by the "create" script.
    /// </summary>
    public static (bool ok, string message, List<RestorePointInfo> points, RestorePointInfo? created) CreatePoint(string? description)
        => RunPointCommandFull("create", description, 0);

    /// <summary>
    /// Two separate PowerShell runs. The first checks that the target still exists and secures a
    /// safety point. The second starts the restore, which reboots the machine on success.
    /// </summary>
    public static (bool ok, string message) RestorePoint(RestorePointInfo point)
    {
        if (point == null) return (false, "请选择一个系统还原点。");

        // 还原前先创建一个安全点（失败则直接停止，绝不盲目还原）
        var (ok, message, _, _) = RunPointCommandFull("prepare-restore", null, point.SequenceNumber);
        if (!ok) return (false, message);

        // SequenceNumber is an int, so interpolating it into the script cannot inject text. The
        // timeout is 5 × 60 × 1000 = 300000 ms.
        var (code, output) = RunPowerShell($@"
$ErrorActionPreference = 'Stop'
Restore-Computer -RestorePoint {point.SequenceNumber} -Confirm:$false
", 5 * 60 * 1000);
        // The Shell.Run exit codes are read as -1 for a failed start and -2 for a run that did not
        // confirm the reboot; any other non-zero code is a plain failure.
        if (code == -1) return (false, "系统还原进程启动失败：" + output.Trim());
        if (code == -2) return (false, "系统还原命令已发出，但未确认重启。请先检查系统还原状态，不要重复操作。" + (string.IsNullOrWhiteSpace(output) ? "" : "\n" + output.Trim()));
        if (code != 0) return (false, "系统还原启动失败：" + output.Trim());
        return (true, "系统还原已启动，电脑即将重启。");
    }

    /// <summary>
    /// Mirrors the single JSON object every script prints on success. Points and Created may be
    /// missing or null, as in the "prepare-restore" reply.
    /// </summary>
    private sealed class PointResponse
    {
        public bool Ok { get; set; }
        public string? Message { get; set; }
        public List<RestorePointInfo>? Points { get; set; }
        public RestorePointInfo? Created { get; set; }
    }

    /// <summary>
    /// Same as RunPointCommandFull, minus the created point.
    /// </summary>
    private static (bool, string, List<RestorePointInfo>) RunPointCommand(string action, string? description)
    {
        var (ok, msg, points, _) = RunPointCommandFull(action, description, 0);
        return (ok, msg, points);
    }

    /// <summary>
    /// targetSequence is read only by "prepare-restore". Each branch prepends Pre so that
    /// Get-Points is defined. Get-Points returns at most the 30 newest points, with CreationTime
    /// turned from a WMI date string into ISO 'o' text when conversion works and the raw string
    /// otherwise.
    /// </summary>
    private static (bool ok, string message, List<RestorePointInfo> points, RestorePointInfo? created) RunPointCommandFull(
        string action, string? description, int targetSequence)
    {
        // An empty or whitespace description becomes a local-time label to the minute. QuotePs
        // makes it a literal PowerShell string, so "it's" becomes 'it''s'.
        var descPs = QuotePs(string.IsNullOrWhiteSpace(description) ? "OBTETEC · 备份 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") : description);

        // 点列表辅助（返回归一化对象）
        const string Pre = @"
function Get-Points {
    $raw = @(Get-ComputerRestorePoint -ErrorAction Stop)
    return @($raw | Sort-Object SequenceNumber -Descending | Select-Object -First 30 | ForEach-Object {
        $ct = $_.CreationTime
        if ($ct -is [string]) {
            try { $ct = [System.Management.ManagementDateTimeConverter]::ToDateTime($ct) } catch { }
        }
        $iso = if ($ct -is [datetime]) { $ct.ToString('o') } else { [string]$ct }
        [pscustomobject]@{
            sequenceNumber = [int]$_.SequenceNumber
            description = [string]$_.Description
            creationTime = $iso
            type = [string]$_.RestorePointType
        }
    })
}
";
        string body;
        if (action == "list")
        {
            body = Pre + @"
$points = @(Get-Points)
[pscustomobject]@{ ok = $true; message = ''; points = @($points); created = $null } |
    ConvertTo-Json -Compress -Depth 6
";
        }
        else if (action == "create")
        {
            // Turns on restore for the system drive before the checkpoint. "created" is the newest
            // listed point whose description equals $desc, and it is null when none of the 30
            // newest matches.
            body = Pre + @"
$desc = " + descPs + @"
Enable-ComputerRestore -Drive ""$env:SystemDrive\"" -ErrorAction Stop
Checkpoint-Computer -Description $desc -RestorePointType MODIFY_SETTINGS -ErrorAction Stop
$points = @(Get-Points)
$created = $points | Where-Object { $_.description -eq $desc } | Select-Object -First 1
[pscustomobject]@{ ok = $true; message = 'created'; points = @($points); created = $created } |
    ConvertTo-Json -Compress -Depth 6
";
        }
        else if (action == "prepare-restore")
        {
            // 还原前保证存在一个近期 OBTETEC / 本次还原前的系统还原点
            var safetyDesc = QuotePs("OBTETEC · 还原前自动备份 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            // The target is checked before anything is created, so a stale sequence number stops
            // early with TARGET_NOT_FOUND. If Checkpoint-Computer fails, any earlier point whose
            // description starts with OBTETEC is accepted as the safety point, and the message
            // becomes 'recent'. With no such point the script throws SAFETY_FAILED.
            body = Pre + $@"
$target = @(Get-ComputerRestorePoint -ErrorAction Stop | Where-Object {{ [int]$_.SequenceNumber -eq {targetSequence} }} | Select-Object -First 1)
if (-not $target) {{ throw 'TARGET_NOT_FOUND' }}
$safety = 'created'
try {{
    Checkpoint-Computer -Description {safetyDesc} -RestorePointType MODIFY_SETTINGS -ErrorAction Stop
}} catch {{
    $msg = $_.Exception.Message
    $recent = @(Get-ComputerRestorePoint -ErrorAction Stop |
        Where-Object {{ $_.Description -like 'OBTETEC*' }} |
        Sort-Object SequenceNumber -Descending | Select-Object -First 1)
    if (-not $recent) {{ throw ('SAFETY_FAILED: ' + $msg) }}
    $safety = 'recent'
}}
[pscustomobject]@{{ ok = $true; message = $safety; points = @(); created = $null }} |
    ConvertTo-Json -Compress -Depth 4
";
        }
        else return (false, "未知的系统还原操作。", new List<RestorePointInfo>(), null);

        // Timeout is 2 × 60 × 1000 = 120000 ms.
        var (code, output) = RunPowerShell(body, 2 * 60 * 1000);
        // A non-zero exit with no output gives nothing to parse or map, so only the code is
        // reported.
        if (code != 0 && string.IsNullOrWhiteSpace(output))
            return (false, "系统还原命令执行失败，退出码 " + code + "。", new List<RestorePointInfo>(), null);

        // A script that throws prints error text instead of JSON. That text then goes through
        // MapError, so a thrown 'TARGET_NOT_FOUND' becomes the refresh hint.
        var json = ExtractJson(output);
        if (json == null)
            return (false, MapError(string.IsNullOrWhiteSpace(output) ? "系统还原命令没有返回结果。" : output.Trim()), new List<RestorePointInfo>(), null);

        try
        {
            var resp = JsonSerializer.Deserialize<PointResponse>(json, JsonOpts);
            var points = resp?.Points ?? new List<RestorePointInfo>();
            if (resp == null) return (false, "无法解析系统还原结果。", points, null);
            // A reply with ok false still returns whatever points it carried.
            if (!resp.Ok) return (false, MapError(resp.Message), points, null);
            return (true, resp.Message ?? "", points, resp.Created);
        }
        catch (Exception ex)
        {
            return (false, "解析系统还原结果失败：" + ex.Message, new List<RestorePointInfo>(), null);
        }
    }

    /// <summary>
    /// First match wins. The marker checks come before the generic ones, so a SAFETY_FAILED text
    /// that also quotes a 24-hour or access error still gets the safety message.
    /// </summary>
    private static string MapError(string? msg)
    {
        if (string.IsNullOrWhiteSpace(msg)) return "系统还原操作失败。";
        if (msg.Contains("TARGET_NOT_FOUND")) return "找不到指定的系统还原点，请刷新后重试。";
        if (msg.Contains("SAFETY_FAILED")) return "无法创建还原前安全点，已停止还原。Windows 每天只允许创建一个还原点；请先用“一键备份”创建当前状态，或改用已有的 OBTETEC 还原点。";
        if (msg.Contains("24 hours") || msg.Contains("24 小时") || msg.Contains("already been created"))
            return "Windows 每天最多创建一个系统还原点，今天已经创建过。请使用已有还原点，或明天再试。";
        if (msg.Contains("Access is denied") || msg.Contains("Access denied") || msg.Contains("拒绝访问"))
            return "系统还原需要管理员权限。请用页面上的“以管理员身份重启”后再试。";
        return msg.Trim();
    }

    /// <summary>
    /// Null becomes ''. Inside single quotes PowerShell expands no $ variables; doubling each quote
    /// keeps the string closed, so a'b becomes 'a''b'.
    /// </summary>
    private static string QuotePs(string value) => "'" + (value ?? "").Replace("'", "''") + "'";

    private static (int code, string output) RunPowerShell(string script, int timeoutMs)
    {
        // 始终通过临时脚本执行，避免 -Command 把参数吞掉
        var tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Obtetec");
        Directory.CreateDirectory(tempDir);
        // A fresh GUID name per run, so concurrent calls never share a script file.
        var path = System.IO.Path.Combine(tempDir, "restore-" + Guid.NewGuid().ToString("N") + ".ps1");
        try
        {
            // 强制 UTF-8 输出编码，中文描述与日期才不会在 .NET 控制台编码下变乱码
            script = "[Console]::OutputEncoding = [System.Text.UTF8Encoding]::new($false)\n$OutputEncoding = [Console]::OutputEncoding\n" + script;
            // UTF8BOM：确保 Windows PowerShell 5.1 正确按 UTF-8 解析脚本中的中文
            File.WriteAllText(path, script, new UTF8Encoding(true));
            // -File runs the script as written. The quotes keep a temp path that contains spaces
            // as one argument.
            var args = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + path + "\"";
            return Shell.Run(PowerShellExe, args, timeoutMs, null);
        }
        finally
        {
            // The script is deleted even when Shell.Run throws. A failed delete is ignored.
            try { File.Delete(path); } catch { }
        }
    }

    /// <summary>
    /// Works because every script ends with ConvertTo-Json -Compress, which puts the object on one
    /// line. For output "WARNING: x\n{\"ok\":true}\n", the loop skips the empty last line and
    /// returns {"ok":true}. Pretty-printed JSON would never match.
    /// </summary>
    private static string? ExtractJson(string output)
    {
        if (string.IsNullOrWhiteSpace(output)) return null;
        // 从后往前找首个 { ... } 最后出现的块
        var lines = output.Replace("\r", "").Split('\n');
        for (var i = lines.Length - 1; i >= 0; i--)
        {
            var trim = lines[i].Trim();
            if (trim.StartsWith("{") && trim.EndsWith("}")) return trim;
        }
        return null;
    }

    // ── 配置备份（OBTETEC 自管，不碰 Windows 注册表） ──────────────────
    /// <summary>把 OBTETEC 的配置打包为不可覆盖的带时间戳 ZIP。</summary>
    public static ConfigBackupInfo CreateConfigBackup(RestorePointInfo? point, string reason = "")
    {
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(BackupRoot);

        // The zip and its manifest share one seconds-resolution stamp. That stamp is the only link
        // between the pair on disk.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var zipPath = System.IO.Path.Combine(BackupRoot, $"Obtetec_Config_{stamp}.zip");
        var manifestPath = System.IO.Path.Combine(BackupRoot, $"Obtetec_Backup_{stamp}.json");

        // 暂存一份要打包的文件
        var stage = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Obtetec", "cfg-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(stage);
            // Only the staged, filtered copy is zipped, not DataDir itself.
            CopyConfigFiles(DataDir, stage);

            // 同名拒绝：文件名带秒级时间戳，几乎不会冲突
            ZipFile.CreateFromDirectory(stage, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);
            // Hashed after CreateFromDirectory has closed the zip, so the digest covers the final
            // file.
            var sha = Sha256File(zipPath);

            var info = new ConfigBackupInfo
            {
                CreatedAt = DateTime.Now.ToString("o"),
                ZipPath = zipPath,
                ManifestPath = manifestPath,
                Sha256 = sha,
                RestorePointSequence = point?.SequenceNumber,
                RestorePointDescription = point?.Description ?? "",
                AppVersion = typeof(SystemBackup).Assembly.GetName().Version?.ToString() ?? "",
                MachineName = Environment.MachineName,
            };
            var json = JsonSerializer.Serialize(info, JsonOpts);
            // Written only after the zip and hash succeed, so a failed zip leaves no manifest for
            // listing to pick up.
            File.WriteAllText(manifestPath, json, new UTF8Encoding(false));
            return info;
        }
        finally
        {
            // The staging folder is removed whether or not zipping succeeded.
            try { Directory.Delete(stage, true); } catch { }
        }
    }

    /// <summary>
    /// Filters by file name alone, at any depth, ignoring case, and keeps relative paths. For
    /// example, sub\Auth.json and logs\app.log are skipped, while sub\settings.json is copied to
    /// target\sub\settings.json.
    /// </summary>
    private static void CopyConfigFiles(string source, string target)
    {
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var name = System.IO.Path.GetFileName(file);
            // 日志属于诊断产物，不打包进还原快照；账号/登录相关临时文件不进备份
            if (name.Equals("error.log", StringComparison.OrdinalIgnoreCase)) continue;
            if (name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) continue;
            if (name.Equals("account.json", StringComparison.OrdinalIgnoreCase)) continue;
            if (name.StartsWith("auth", StringComparison.OrdinalIgnoreCase)) continue;
            if (name.StartsWith("token", StringComparison.OrdinalIgnoreCase)) continue;
            if (name.StartsWith("session", StringComparison.OrdinalIgnoreCase)) continue;
            if (name.StartsWith("activation", StringComparison.OrdinalIgnoreCase)) continue;
            if (name.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) continue;
            if (name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) continue;
            if (name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) continue;
            if (name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)) continue;
            if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
            var rel = System.IO.Path.GetRelativePath(source, file);
            var dest = System.IO.Path.Combine(target, rel);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dest)!);
            File.Copy(file, dest, overwrite: true);
        }
    }

    /// <summary>
    /// Every failure is swallowed, so an unreadable folder gives an empty list and a bad manifest
    /// is just left out. A manifest whose zip is missing is also dropped.
    /// </summary>
    public static List<ConfigBackupInfo> ListConfigBackups()
    {
        var list = new List<ConfigBackupInfo>();
        try
        {
            if (!Directory.Exists(BackupRoot)) return list;
            foreach (var manifest in Directory.EnumerateFiles(BackupRoot, "Obtetec_Backup_*.json"))
            {
                try
                {
                    var info = JsonSerializer.Deserialize<ConfigBackupInfo>(File.ReadAllText(manifest), JsonOpts);
                    if (info == null || string.IsNullOrWhiteSpace(info.ZipPath) || !File.Exists(info.ZipPath)) continue;
                    // Replaced with the path the manifest was actually read from, not the stored
                    // value.
                    info.ManifestPath = manifest;
                    list.Add(info);
                }
                catch { }
            }
        }
        catch { }
        // Newest first. Ordinal order of the 'o' strings matches time order when they share an
        // offset.
        list.Sort((a, b) => string.CompareOrdinal(b.CreatedAt, a.CreatedAt));
        return list;
    }

    /// <summary>
    /// Null when no valid backup exists.
    /// </summary>
    public static ConfigBackupInfo? LatestConfigBackup()
        => ListConfigBackups().FirstOrDefault();

    /// <summary>
    /// Prefers the backup recorded against this restore point's sequence number. With a null point
    /// or no match, it falls back to the newest backup, which may belong to another point.
    /// </summary>
    public static ConfigBackupInfo? FindConfigBackupForPoint(RestorePointInfo point)
    {
        var list = ListConfigBackups();
        if (point != null)
        {
            var exact = list.FirstOrDefault(x => x.RestorePointSequence == point.SequenceNumber);
            if (exact != null) return exact;
        }
        return list.FirstOrDefault();
    }

    /// <summary>先保存当前配置为“还原前”备份，再写回所选备份。</summary>
    public static bool RestoreConfig(ConfigBackupInfo backup, out string message, bool saveCurrent = true)
    {
        // message is assigned on every path, as the out parameter requires.
        message = "";
        if (backup == null || !File.Exists(backup.ZipPath))
        {
            message = "找不到配置备份文件。";
            return false;
        }

        var stage = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Obtetec", "restore-cfg-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(stage);
            // Extracting first means a corrupt or missing zip fails here, before any pre-restore
            // backup is made or DataDir is touched.
            ZipFile.ExtractToDirectory(backup.ZipPath, stage, overwriteFiles: true);

            // The current config is zipped only after extraction succeeds. If that fails, nothing
            // is written to DataDir.
            if (saveCurrent)
            {
                try { CreateConfigBackup(null, "pre-restore"); }
                catch (Exception ex) { message = "还原前保存当前配置失败：" + ex.Message; return false; }
            }

            Directory.CreateDirectory(DataDir);
            // Overwrites matching files but leaves other DataDir files in place, so the result is
            // a merge, not an exact copy of the backup.
            foreach (var file in Directory.EnumerateFiles(stage, "*", SearchOption.AllDirectories))
            {
                var rel = System.IO.Path.GetRelativePath(stage, file);
                var dest = System.IO.Path.Combine(DataDir, rel);
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dest)!);
                File.Copy(file, dest, overwrite: true);
            }

            message = "配置已恢复到 " + backup.DisplayTime + "。";
            return true;
        }
        catch (Exception ex)
        {
            message = "还原配置失败：" + ex.Message;
            return false;
        }
        finally
        {
            // The extracted copy is always removed; a failed delete is ignored.
            try { Directory.Delete(stage, true); } catch { }
        }
    }

    /// <summary>
    /// Streams the whole file and returns the 32-byte digest as 64 uppercase hex characters.
    /// </summary>
    public static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
