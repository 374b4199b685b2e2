/*
 * Builds the process list for a priority editor and reads or writes each executable's Image File
 * Execution Options CPU priority. Running groups live processes by executable name and sums their
 * memory. It adds a description, lowercase search text, the stored registry priority and a game
 * flag, and keeps the largest rows by memory. AddInstalledGames then appends games that are
 * installed but not running, found through uninstall registry entries and a disk scan. One alias
 * table, loaded once from built-in entries plus an optional config/games.json, drives game
 * detection, the installed scan and search text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Obtetec.Core;

public class ProcRow
{
    public string Name { get; set; }
    public string Exe { get; set; }
    public string Desc { get; set; } = "";
    public string SearchText { get; set; } = "";
    /// <summary>
    /// This is zero for rows added by AddInstalledGames, which stand for games that are not
    /// running.
    /// </summary>
    public int Instances { get; set; }
    public long MemoryMB { get; set; }
    public int PriorityClass { get; set; }
    public int IfeoPriority { get; set; } // 0 = none, 1..6
    public bool IsGameMain { get; set; }
    public bool Protected { get; set; }
}

public static class Priority
{
    private const string IfeoRoot = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";

    /// <summary>
    /// Values 0 to 6 are the choices offered; Label falls back to a fixed text for anything else.
    /// </summary>
    public static readonly (int Value, string Label)[] Levels =
    {
        (0, "不干预（系统默认）"),
        (1, "最低 (Idle)"),
        (2, "低于常规"),
        (3, "常规"),
        (4, "高于常规"),
        (5, "高"),
        (6, "实时（仅限游戏主进程）")
    };

    public static string Label(int value)
    {
        foreach (var l in Levels)
        {
            if (l.Value == value)
            {
                return l.Label;
            }
        }
        return "未知";
    }

    public static List<ProcRow> Running(int take = 120)
    {
        // Keyed case-insensitively by ProcessName plus .exe, so every instance of one program
        // merges into a single row.
        var byExe = new Dictionary<string, ProcRow>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                string exe = p.ProcessName + ".exe";
                long mb = 0;
                // Working set is in whole MiB by integer division, so 157,286,400 bytes gives 150.
                // An unreadable value counts as 0, but the instance is still counted.
                try { mb = p.WorkingSet64 / 1024 / 1024; } catch { }
                if (byExe.TryGetValue(exe, out var row))
                {
                    row.Instances += 1;
                    row.MemoryMB += mb;
                }
                else
                {
                    // Description, search text, stored priority and flags come from the first
                    // instance seen; later instances only add count and memory.
                    string desc = Describe(p);
                    byExe[exe] = new ProcRow
                    {
                        Name = p.ProcessName,
                        Exe = exe,
                        Desc = desc,
                        SearchText = BuildSearchText(exe, desc),
                        Instances = 1,
                        MemoryMB = mb,
                        PriorityClass = 0,
                        IfeoPriority = GetIfeo(exe),
                        IsGameMain = IsGameMainExe(exe),
                        Protected = Scheduler.IsProtectedName(exe)
                    };
                }
            }
            catch { /* 无权限的进程跳过 */ }
        }
        // The cut to take happens before installed games are appended, so those rows do not count
        // toward it. A running program cut here can come back as an installed row with zero
        // instances.
        var list = byExe.Values.OrderByDescending(r => r.MemoryMB).Take(take).ToList();
        AddInstalledGames(list);
        return list;
    }

    private static bool IsGameMainExe(string exe)
    {
        string lower = exe.ToLowerInvariant();
        // Names containing these words are never treated as the game itself, even when they also
        // contain an alias key.
        if (lower.Contains("launcher") || lower.Contains("helper") || lower.Contains("crash"))
        {
            return false;
        }
        // Plain substring match against the lowercased name, using keys of at least two
        // characters, so cs2.exe matches key cs2.
        return Aliases.Any(pair => pair.Keys.Any(key => key.Length >= 2 && lower.Contains(key)));
    }

    // 补齐未运行但在卸载注册表中存在的游戏，DisplayName 作为搜索检索件
    public static void AddInstalledGames(List<ProcRow> rows)
    {
        // Seeded with the rows already present and extended as rows are added, so an executable is
        // appended at most once across all aliases and folders.
        var existing = new HashSet<string>(rows.Select(r => r.Exe), StringComparer.OrdinalIgnoreCase);
        string[] skipWords = { "unins", "卸载", "setup", "install", "update", "crash", "report", "helper", "assistant", "bugreport", "tiny", "launcher" };
        foreach (var (terms, keys) in Aliases)
        {
            // 逐词匹配 DisplayName，“反恐精英 Online”之类不再因整句包含而漏掉
            var tokens = terms.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var candidates = new List<string>();
            // 注册表只告诉我们「装在哪」，可执行文件一律从磁盘校验出来
            foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                // 32 位程序的卸载项放在 WOW6432Node 下，只看主卸载项会漏掉
                foreach (var subRoot in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
                {
                    using var uninstall = root.OpenSubKey(subRoot);
                    if (uninstall == null)
                    {
                        continue;
                    }
                    foreach (string sub in uninstall.GetSubKeyNames())
                    {
                        using var appKey = uninstall.OpenSubKey(sub);
                        if (appKey == null)
                        {
                            continue;
                        }
                        string display = (appKey.GetValue("DisplayName") as string ?? "").Trim();
                        // A DisplayName qualifies when any search term of two or more characters
                        // appears in it, ignoring case.
                        if (display.Length == 0 || !tokens.Any(t => t.Length >= 2 && display.Contains(t, StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }
                        string loc = (appKey.GetValue("InstallLocation") as string ?? "").Trim().Trim('"');
                        // 常见反例：InstallLocation 指向 launcher 子目录，游戏本体在上一级
                        if (loc.Length == 0)
                        {
                            // 连 InstallLocation 都没有时，从 DisplayIcon 退回去：很多老安装器只留了图标路径
                            string icon = (appKey.GetValue("DisplayIcon") as string ?? "").Trim().Trim('"');
                            if (icon.Length > 0)
                            {
                                // Drops a trailing icon index such as ,0: C:\Games\X\x.exe,0
                                // becomes C:\Games\X\x.exe, and its folder C:\Games\X is used.
                                int comma = icon.LastIndexOf(',');
                                if (comma > 2)
                                {
                                    icon = icon.Substring(0, comma).Trim('"');
                                }
                                if (icon.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                                {
                                    loc = Path.GetDirectoryName(icon) ?? "";
                                }
                            }
                        }
                        if (loc.Length == 0 || !Directory.Exists(loc))
                        {
                            continue;
                        }
                        string folderName = Path.GetFileName(loc.TrimEnd('\\')).ToLowerInvariant();
                        // Only one level is climbed, so D:\Foo\bin becomes D:\Foo, and the whole
                        // tree under it is then scanned.
                        if (folderName == "launcher" || folderName == "bin" || folderName == "game" || folderName == "client")
                        {
                            string up = Path.GetDirectoryName(loc.TrimEnd('\\'));
                            if (!string.IsNullOrEmpty(up))
                            {
                                loc = up;
                            }
                        }
                        candidates.Add(loc);
                    }
                }
            }
            // Candidates are collected per alias, so several uninstall entries that point at one
            // folder scan it only once for that alias.
            foreach (string dir in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (string path in SafeExes(dir))
                {
                    string exe = Path.GetFileName(path);
                    if (existing.Contains(exe))
                    {
                        continue;
                    }
                    string lower = exe.ToLowerInvariant();
                    if (skipWords.Any(w => lower.Contains(w)))
                    {
                        continue;
                    }
                    // 可执行名也要命中别名关键词，避免顶层目录里混入无关程序被拉进来
                    if (!keys.Any(k => lower.Contains(k)))
                    {
                        continue;
                    }
                    // 取 FileDescription 作为说明，没有时退回 ProductName
                    string fileDesc = "";
                    try
                    {
                        var vi = FileVersionInfo.GetVersionInfo(path);
                        string fd = (vi.FileDescription ?? "").Trim();
                        string pn = (vi.ProductName ?? "").Trim();
                        fileDesc = fd.Length > 0 ? fd : pn;
                    }
                    catch { }
                    existing.Add(exe);
                    // Installed rows always get IsGameMain true and carry the alias terms in their
                    // search text; Protected keeps its default false.
                    rows.Add(new ProcRow
                    {
                        Name = Path.GetFileNameWithoutExtension(exe),
                        Exe = exe,
                        Desc = fileDesc,
                        SearchText = BuildSearchText(exe, fileDesc) + " " + terms.ToLowerInvariant(),
                        Instances = 0,
                        MemoryMB = 0,
                        PriorityClass = 0,
                        IfeoPriority = GetIfeo(exe),
                        IsGameMain = true
                    });
                }
            }
        }
    }

    // 递归找可执行文件，很多游戏的主程序放在 Binaries/x64 之类的子目录里，只看顶层扫不出来
    // 最多取 4000 条，防止病态目录撑爆内存
    private static IEnumerable<string> SafeExes(string dir)
    {
        IEnumerator<string> e;
        // The body runs lazily on the caller's first MoveNext, and a folder that cannot be opened
        // yields nothing.
        try
        {
            e = Directory.EnumerateFiles(dir, "*.exe", SearchOption.AllDirectories).GetEnumerator();
        }
        catch
        {
            yield break;
        }
        var buf = new List<string>();
        try
        {
            // An enumeration error ends the scan but keeps the paths found so far, up to 4000.
            while (buf.Count < 4000)
            {
                try { if (!e.MoveNext()) break; }
                catch { break; }
                buf.Add(e.Current);
            }
        }
        finally { e.Dispose(); }
        // All paths are buffered first so the file enumerator is disposed before any path reaches
        // the caller.
        foreach (string p in buf)
        {
            yield return p;
        }
    }

    private static string Describe(Process p)
    {
        try
        {
            // Reading MainModule can throw for processes this one may not inspect; the catch turns
            // that into an empty description.
            string path = p.MainModule?.FileName;
            if (string.IsNullOrEmpty(path))
            {
                return "";
            }
            var vi = FileVersionInfo.GetVersionInfo(path);
            string fd = (vi.FileDescription ?? "").Trim();
            string pn = (vi.ProductName ?? "").Trim();
            if (fd.Length == 0)
            {
                return pn;
            }
            // Example: description Foo Game with product Foo yields Foo Game · Foo. A product
            // equal to the description, ignoring case, is not repeated.
            if (pn.Length == 0 || pn.Equals(fd, StringComparison.OrdinalIgnoreCase))
            {
                return fd;
            }
            return fd + " · " + pn;
        }
        catch
        {
            return "";
        }
    }

    // 内置游戏别名：显示名（可通过搜索词命中）→ 命中任一关键词即识别为游戏
    private static readonly (string Terms, string[] Keys)[] BuiltinAliases =
    {
        ("三角洲行动 三角洲 delta force deltaforce", new[] { "deltaforce", "delta_force" }),
        ("无畏契约 瓦罗兰特 valorant", new[] { "valorant" }),
        ("反恐精英 cs2 csgo", new[] { "cs2", "csgo", "cstrike" }),
        ("绝地求生 pubg", new[] { "tslgame", "pubg" }),
        ("apex英雄 apex", new[] { "r5apex" }),
        ("永劫无间", new[] { "naraka" }),
        ("守望先锋", new[] { "overwatch" }),
        ("使命召唤 call of duty", new[] { "callofduty", "cod" }),
        ("战地", new[] { "battlefield", "bf1", "bf3", "bf4", "bfv", "bf2042" }),
        ("彩虹六号", new[] { "rainbow" }),
        ("逃离塔科夫 塔科夫", new[] { "tarkov" }),
        ("英雄联盟", new[] { "league" }),
        ("黑神话悟空 黑神话", new[] { "blackmyth" }),
        ("原神", new[] { "genshin" }),
        ("我的世界", new[] { "minecraft" }),
        ("赛博朋克2077", new[] { "cyberpunk" }),
        ("艾尔登法环", new[] { "eldenring" }),
        ("无畏", new[] { "valorant" }),
    };

    /// <summary>
    /// Built-in entries come first, then config entries that have non-blank Terms and at least one
    /// key. Keys are compared against lowercased file names exactly as given, so only lowercase
    /// keys can match. Any read or parse error leaves just the built-in list. Aliases calls this
    /// during static initialization, which works only because BuiltinAliases is declared earlier
    /// and static field initializers run in textual order.
    /// </summary>
    private static List<(string Terms, string[] Keys)> LoadAliases()
    {
        var list = BuiltinAliases.ToList();
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "config", "games.json");
            if (File.Exists(path))
            {
                var root = JsonSerializer.Deserialize<GameAliasRoot>(File.ReadAllText(path));
                if (root?.Games != null)
                {
                    foreach (var g in root.Games)
                    {
                        if (!string.IsNullOrWhiteSpace(g.Terms) && g.Keys is { Length: > 0 })
                        {
                            list.Add((g.Terms.Trim(), g.Keys));
                        }
                    }
                }
            }
        }
        catch { }
        return list;
    }

    private sealed class GameAliasRoot
    {
        public List<GameAlias> Games { get; set; }
    }

    private sealed class GameAlias
    {
        public string Terms { get; set; }
        public string[] Keys { get; set; }
    }

    // 本次启动加载的别名表，搜索与识别共用，首次调用即冻结
    private static readonly List<(string Terms, string[] Keys)> Aliases = LoadAliases();

    private static string BuildSearchText(string exe, string desc)
    {
        // Each alias whose key appears in the exe name appends its terms once; the break stops a
        // second key of the same alias from repeating them. Example: foo.exe with description Foo
        // App and alias terms foo game with key foo gives foo.exe foo app foo game.
        var sb = new StringBuilder();
        sb.Append(exe).Append(' ').Append(desc);
        string lower = exe.ToLowerInvariant();
        foreach (var (terms, keys) in Aliases)
        {
            foreach (var k in keys)
            {
                if (lower.Contains(k))
                {
                    sb.Append(' ').Append(terms);
                    break;
                }
            }
        }
        return sb.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Maps a raw stored CpuPriorityClass to a Levels value: raw 1 gives 1, 5 gives 2, 2 gives 3, 6
    /// gives 4, and 3 and 4 give 5. Zero and unknown values map to 3, not to 0.
    /// </summary>
    public static int IfeoToLevel(int ifeo) => ifeo switch
    {
        1 => 1,
        2 => 3,
        3 => 5,
        4 => 5,
        5 => 2,
        6 => 4,
        _ => 3
    };

    public static int GetIfeo(string exe)
    {
        try
        {
            // The 64-bit registry view is forced so the same key is read whatever the bitness of
            // this process; SetIfeo writes through the same view.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey($@"{IfeoRoot}\{exe}\PerfOptions");
            // A DWORD arrives as int. A missing key or value, another value type, or any error
            // gives 0, meaning no stored priority.
            object v = key?.GetValue("CpuPriorityClass");
            if (v is int i)
            {
                return i;
            }
            if (v is uint u)
            {
                return (int)u;
            }
            return 0;
        }
        catch
        {
            return 0;
        }
    }

    public static bool SetIfeo(string exe, int value, out string error)
    {
        error = "";
        // Checked before any registry access; on failure error holds the message and nothing is
        // written.
        if (!Admin.IsElevated)
        {
            error = "写入需要管理员权限";
            return false;
        }
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.CreateSubKey($@"{IfeoRoot}\{exe}\PerfOptions", true);
            if (key == null)
            {
                error = "无法创建注册表项";
                return false;
            }
            // Zero or negative removes the value without failing if it is absent, and leaves the
            // PerfOptions key itself in place. Positive values are stored as given, with no check
            // against the 1 to 6 range.
            if (value <= 0)
            {
                key.DeleteValue("CpuPriorityClass", false);
            }
            else
            {
                key.SetValue("CpuPriorityClass", value, RegistryValueKind.DWord);
            }
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public static bool ClearIfeo(string exe, out string error) => SetIfeo(exe, 0, out error);
}
