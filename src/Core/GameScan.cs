/*
 * Builds a deduplicated list of launchable game executables from three sources in turn: uninstall
 * registry entries, conventional game library folders on fixed drives, and desktop and Start Menu
 * shortcuts. All three feed one dictionary keyed case-insensitively by exe file name. Every
 * candidate passes through Put, which filters system paths and helper names and, for a key already
 * present, only swaps in a better title, so the earliest source keeps its path. FixStubExe then
 * repoints small stub exes at a preferred exe in the same folder, and the result is sorted by
 * Rank, then title.
 */
using Microsoft.Win32;
using System.IO;

namespace Obtetec.Core;

public static class GameScan
{
    /// <summary>
    /// Each keyword is stripped of spaces before being compared case-insensitively, so one written
    /// with a space still matches text that has none.
    /// </summary>
    static readonly string[] PriorityKeywords = { "三角洲", "deltaforce", "delta force" };
    public static int Rank(GameItem g)
    {
        // Title and exe name are joined, lower-cased and stripped of spaces. Example:
        // "DeltaForceClient.exe" becomes "deltaforceclient.exe", which contains "deltaforce", so
        // the item ranks 0 and sorts ahead of every item ranked 1.
        var s=(g.Title+" "+g.Exe).ToLowerInvariant().Replace(" ","");
        foreach(var k in PriorityKeywords) if(s.Contains(k.Replace(" ",""),StringComparison.OrdinalIgnoreCase)) return 0;
        return 1;
    }

    /// <summary>
    /// Exact matches against the lower-cased exe name without extension; IsHelper adds broader
    /// substring and suffix rules on top of this set.
    /// </summary>
    static readonly HashSet<string> HelperExe = new(StringComparer.OrdinalIgnoreCase)
    {
        "unins000","unins001","uninst","uninstall","setup","installer","install","update","updater","autoupdate",
        "crashpad_handler","crashreport","crashsender","qtwebengineprocess","node","python","pythonw","java","javaw",
        "conhost","elevate","helper","service","daemon","launcher_helper","dxsetup","vcredist"
    };
    /// <summary>
    /// Matched in IsNoiseName as case-insensitive substrings of an uninstall DisplayName, so a
    /// broad entry such as "Update" rejects any product whose name merely contains that word.
    /// </summary>
    static readonly string[] SkipNameParts = { "Runtime", "Redistributable", "Framework", ".NET", "SDK", "Update for", "Hotfix",
        "Security Update", "Visual C++", "DirectX", "驱动", "Driver", "Language Pack", "扩展", "语言包", "运行库", "组件", "Update", "补丁",
        "Microsoft Visual", "AntiCheat", "EasyAntiCheat", "BattlEye", "反作弊", "ACE-", "TenProtect", "Wellbia",
        // 仅 SDK/DDK/WDK（系统组件，不是附件）
        "Windows Software Development Kit", "Windows Driver" };

    static bool IsHelper(string? exeNoExt)
    {
        string n = (exeNoExt ?? "").ToLowerInvariant();
        // A null or empty name counts as a helper, so callers drop it instead of keying an entry
        // on an empty name.
        if (n.Length == 0) return true;
        if (HelperExe.Contains(n)) return true;
        if (n.StartsWith("unins")) return true;
        if (n.Contains("crashpad", StringComparison.Ordinal)) return true;
        if (n.Contains("uninstall", StringComparison.Ordinal)) return true;
        if (n.Contains("setup", StringComparison.Ordinal)) return true;
        if (n.Contains("install", StringComparison.Ordinal)) return true;
        // Any name containing "launcher" is rejected here, which is why AddFromShortcuts resolves
        // launcher targets to a real exe before calling Put.
        if (n.Contains("launcher", StringComparison.Ordinal)) return true;
        if (n.Contains("cef") || n.Contains("subprocess") || n.Contains("crashhandler")) return true;
        if (n.Contains("webhelper") || n.Contains("qtwebengine")) return true;
        // Suffix rules catch names like "gameupdater" or "gameservice" that are not exact entries
        // in HelperExe.
        if (n.EndsWith("helper") || n.EndsWith("updater") || n.EndsWith("service")) return true;
        return false;
    }

    static bool IsNoiseName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return true;
        foreach (var part in SkipNameParts) if (name.Contains(part, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// A null preferExe disables the preference bonus in scoring and makes FixStubExe do nothing.
    /// Source order matters because Put keeps the first path seen for an exe name, and FixStubExe
    /// must run last since it rewrites entries of the finished map.
    /// </summary>
    public static List<GameItem> InstalledGames(IReadOnlyCollection<string>? preferExe = null)
    {
        var map = new Dictionary<string, GameItem>(StringComparer.OrdinalIgnoreCase);
        var prefer = preferExe == null ? null : new HashSet<string>(preferExe.Select(x => x.ToLowerInvariant()), StringComparer.OrdinalIgnoreCase);
        AddFromUninstall(map);
        AddFromGameLibraries(map, prefer);
        AddFromShortcuts(map, prefer);   // 开始菜单/桌面快捷方式里的启动器→精确解析（WeGame→DeltaForceClient等）
        FixStubExe(map, prefer);
        return map.Values.OrderBy(Rank).ThenBy(g => g.Title).ToList();
    }

    static void Put(Dictionary<string, GameItem> map, string title, string exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath)) return;
        exePath = exePath.Trim().Trim('"');
        // Drops an icon-resource suffix, e.g. "C:\G\game.exe,0" becomes "C:\G\game.exe".
        exePath = exePath.Split(',')[0];
        if (!exePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return;
        if (!File.Exists(exePath)) return;
        if (Skip(exePath)) return;
        string? exe = Path.GetFileName(exePath);
        if (exe == null) return;
        if (IsHelper(Path.GetFileNameWithoutExtension(exe))) return;
        // Entries are keyed by file name alone, so two games with the same exe name in different
        // folders collapse into one entry holding the first path.
        if (map.TryGetValue(exe, out var existing))
        {
            if (Better(title, existing.Title)) existing.Title = title;
            return;
        }
        map[exe] = new GameItem { Title = title, ExePath = exePath, Exe = exe };
    }
    static bool Better(string? candidate, string? current)
    {
        // An empty candidate never wins. A title containing CJK Unified Ideographs beats one
        // without them regardless of length; otherwise the longer title wins, e.g. "Foo Deluxe"
        // replaces "Foo".
        if (string.IsNullOrWhiteSpace(candidate)) return false;
        if (string.IsNullOrWhiteSpace(current)) return true;
        bool candCjk = candidate!.Any(c => c >= 0x4E00 && c <= 0x9FFF);
        bool curCjk = current!.Any(c => c >= 0x4E00 && c <= 0x9FFF);
        if (candCjk != curCjk) return candCjk;
        return candidate.Length > current.Length;
    }

    static void AddFromUninstall(Dictionary<string, GameItem> map)
    {
        // Both the native and WOW6432Node paths are read under both registry views and both hives,
        // so one product can be visited several times; the keyed map absorbs the repeats.
        string[] subkeys = { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" };
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            try
            {
                // A hive or view that cannot be opened is skipped silently by the outer catch.
                using var@base = RegistryKey.OpenBaseKey(hive, view);
                foreach (var sub in subkeys)
                {
                    using var root = @base.OpenSubKey(sub);
                    if (root == null) continue;
                    foreach (var key in root.GetSubKeyNames())
                    {
                        using var app = root.OpenSubKey(key);
                        if (app == null) continue;
                        try
                        {
                            // Skips entries marked as system components, child entries that name a
                            // parent key, and update or hotfix releases. A non-numeric
                            // SystemComponent value throws here, and the inner catch drops just
                            // that entry.
                            if (Convert.ToInt32(app.GetValue("SystemComponent") ?? 0) == 1) continue;
                            if (app.GetValue("ParentKeyName") != null) continue;
                            string? rel = app.GetValue("ReleaseType") as string;
                            if (rel != null && (rel.Contains("Update", StringComparison.OrdinalIgnoreCase) || rel.Contains("Hotfix", StringComparison.OrdinalIgnoreCase))) continue;

                            var name = (app.GetValue("DisplayName") as string) ?? "";
                            name = name.Trim(); if (IsNoiseName(name)) continue;
                            var exe = ResolveMainExe(app);
                            if (exe == null) continue;
                            Put(map, CleanTitle(name), exe);
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// 找游戏的主程序（用来启动）。依次尝试：
    ///  1) DisplayIcon 里的 exe（名字不含 launcher 时直接采用）
    ///  2) 安装目录根
    ///  3) DisplayIcon 的父目录、以及父目录的上一级（取两级父目录，兼容
    ///     <c>...\Game\Binari\x64\x64\UX-Win64-Shipping\UX.exe</c> 这种深层图标）
    ///  4) 在候选目录里找主程序：含 shipping 的优先，其次文件名含目录名的，再比文件大小
    /// </summary>
    static string? ResolveMainExe(RegistryKey app)
    {
        string? installDir = app.GetValue("InstallLocation") as string;
        string? di = app.GetValue("DisplayIcon") as string;
        // Trimmed and cut at the comma the same way as in Put, so the icon path can be tested as a
        // file.
        string? iconExe = string.IsNullOrWhiteSpace(di) ? null : di.Trim().Trim('"').Split(',')[0];
        bool iconOk = iconExe != null && iconExe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                      && File.Exists(iconExe) && !IsHelper(Path.GetFileNameWithoutExtension(iconExe)) && !Skip(iconExe);
        if (iconOk && !Path.GetFileNameWithoutExtension(iconExe!).ToLowerInvariant().Contains("launcher"))
            return iconExe;

        // 收集一串“候选根目录”（向上最多两级）
        var roots = new List<string>();
        if (!string.IsNullOrWhiteSpace(installDir) && Directory.Exists(installDir)) roots.Add(installDir!);
        if (iconExe != null)
        {
            // If the icon's folder no longer exists, the walk moves up to the nearest existing
            // ancestor before collecting roots.
            string? iconDir = Path.GetDirectoryName(iconExe);
            while (iconDir != null && !Directory.Exists(iconDir)) iconDir = Path.GetDirectoryName(iconDir);
            string? cur = iconDir;
            // Adds the icon folder and its parent. Example: an icon at D:\G\Bin\x64\g.exe yields
            // the roots D:\G\Bin\x64 and D:\G\Bin.
            for (int lvl = 0; lvl < 2 && cur != null; lvl++)
            {
                if (Directory.Exists(cur)) roots.Add(cur!);
                try { cur = Path.GetDirectoryName(cur); } catch { cur = null; }
            }
        }

        string? best = null; double bestScore = -1;
        var keywords = new List<string>();
        foreach (var r in roots)
        {
            string? leaf = Path.GetFileName(r.TrimEnd('\\'));
            // Keywords accumulate as roots are processed, so exes in a root are compared against
            // that root's leaf name and the leaf names of the roots before it.
            if (!string.IsNullOrWhiteSpace(leaf)) keywords.Add((leaf ?? "").Replace(" ", ""));
            foreach (var f in Files(r, "*.exe", 3))
            {
                if (IsHelper(Path.GetFileNameWithoutExtension(f))) continue;
                if (Skip(f)) continue;
                long len;
                try { len = new FileInfo(f).Length; } catch { continue; }
                if (len < 200 * 1024) continue;   // ≥200KB，过滤启动器/小壳
                string exeName = Path.GetFileNameWithoutExtension(f).Replace(" ", "");
                bool nameMatchesInstall = keywords.Any(w => w.Length >= 3 && exeName.Contains(w, StringComparison.OrdinalIgnoreCase));
                // The bonuses dwarf any real file size, so a shipping build beats a name match,
                // which beats plain size. Example: a 50 MB "Foo-Win64-Shipping" scores about 3e12
                // and beats an 800 MB exe with no bonus. Ties keep the earlier file because the
                // comparison is strict.
                double score = (exeName.Contains("shipping", StringComparison.OrdinalIgnoreCase) ? 3e12 : 0)
                             + (nameMatchesInstall ? 1e12 : 0)
                             + len;
                if (score > bestScore) { bestScore = score; best = f; }
            }
        }
        // A scanned exe of at least 200 KB always takes precedence over the icon exe.
        if (best != null) return best;
        // 没找到更大的替代，至少信任原始 DisplayIcon（哪怕它很小）
        if (iconOk) return iconExe;
        return null;
    }
    /// <summary>
    /// Strips bitness suffixes so the same game from both registry views gets one title, e.g. "Foo
    /// (x64)" becomes "Foo".
    /// </summary>
    static string CleanTitle(string name) { var n = name; foreach (var w in new[] { " (x64)", " (x86)", " (64-bit)", " (32-bit)", " - 64", " 64位", " 32位" }) n = n.Replace(w, ""); return n.Trim(); }

    /// <summary>
    /// 扫描「开始菜单 / 桌面」里的快捷方式（.lnk），解析其目标 exe。
    /// 目标若是启动器或助手程序，则到启动器上一级目录里找真正的游戏主程序。
    /// </summary>
    static void AddFromShortcuts(Dictionary<string, GameItem> map, HashSet<string>? prefer)
    {
        string[] dirs =
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu)
        };
        object? shell = null;
        // WScript.Shell is reached through COM late binding. If it cannot be created, shell stays
        // null and every shortcut is skipped, although the folders are still enumerated.
        try { shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!); } catch { }
        foreach (var dir in dirs)
        {
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) continue;
            foreach (var lnk in Files(dir, "*.lnk", 4))
            {
                if (shell == null) continue;
                try
                {
                    object shortcut = ((dynamic)shell).CreateShortcut(lnk);
                    string target = (string)((dynamic)shortcut).TargetPath;
                    if (string.IsNullOrWhiteSpace(target)) continue;
                    // The title comes from the shortcut's file name with the uninstall markers
                    // removed; a shortcut whose name is only such a marker is dropped.
                    string title = Path.GetFileNameWithoutExtension(lnk).Replace("卸载", "").Replace("Uninstall", "").Trim();
                    if (string.IsNullOrWhiteSpace(title)) continue;
                    // A helper or launcher target is swapped for an exe found near it; if none
                    // qualifies, the shortcut is ignored.
                    if (IsHelper(Path.GetFileNameWithoutExtension(target)) || LooksLikeLauncher(target))
                    {
                        var real = ResolveNearLauncher(target, prefer);
                        if (real == null) continue;
                        target = real;
                    }
                    Put(map, title, target);
                }
                catch { }
            }
        }
    }

    static bool LooksLikeLauncher(string path)
    {
        string n = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
        // Plain substring tests on the lower-cased file name, so any exe whose name contains
        // "steam" or "epic" counts as a launcher.
        return n.Contains("launcher") || n.Contains("wegame") || n.Contains("steam") || n.Contains("epic")
            || n.Contains("battlenet") || n.Contains("ubisoft") || n.Contains("eadesktop") || n.Contains("ealauncher");
    }

    static string? ResolveNearLauncher(string launcherExe, HashSet<string>? prefer)
    {
        // The search starts one level above the launcher's folder. Example:
        // X:\Games\Foo\Launcher\foo.exe scans X:\Games\Foo up to three levels deep.
        string? d = Path.GetDirectoryName(launcherExe); if (d == null) return null;
        string? parent = Path.GetDirectoryName(d); if (parent == null || !Directory.Exists(parent)) return null;
        string? best = null; long bestScore = 0;
        foreach (var f in Files(parent, "*.exe", 3))
        {
            string n = Path.GetFileNameWithoutExtension(f);
            if (IsHelper(n) || Skip(f) || LooksLikeLauncher(f)) continue;
            long len; try { len = new FileInfo(f).Length; } catch { continue; }
            // Files under 2 MB never win. Because bestScore starts at 0, any exe that passes the
            // filters can win.
            if (len < 2 * 1024 * 1024) continue;
            bool pref = prefer != null && prefer.Contains(Path.GetFileName(f).ToLowerInvariant());
            bool ship = n.Contains("shipping", StringComparison.OrdinalIgnoreCase);
            bool main = n.Contains("client", StringComparison.OrdinalIgnoreCase) || n.EndsWith("ux", StringComparison.OrdinalIgnoreCase);
            // Preferred exes get 2^42, or only 2^41 when the name also looks like a client
            // (contains "client" or ends in "ux"). Shipping builds get 2^40, and size in bytes is
            // added. A preferred non-client (4·2^40) beats a preferred shipping client (3·2^40)
            // unless sizes approach a terabyte.
            long score = (pref ? (main ? (1L << 41) : (1L << 42)) : 0)
                         + (ship ? (1L << 40) : 0) + len;
            if (score > bestScore) { bestScore = score; best = f; }
        }
        return best;
    }

    /// <summary>主安装目录里的「组件/录屏/诊断」即便用了启动器名字也不是正确答案。</summary>
    static bool IsCompanion(string path)
    {
        // Matches the lower-cased full path, so a folder name such as "...\overlay\..." rejects
        // every exe beneath it.
        string n = path.ToLowerInvariant();
        foreach (var bad in new[] { "icreate", @"\coach", "recorder", "diagnostic", "ffmpeg", "redist", "prereq",
                                    @"\cross\", "overlay", "unins" })
            if (n.Contains(bad, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Scores exactly like ResolveNearLauncher but searches root itself and also drops companion
    /// paths.
    /// </summary>
    static string? ResolveInFolder(string root, HashSet<string>? prefer)
    {
        string? best = null; long bestScore = 0;
        foreach (var f in Files(root, "*.exe", 3))
        {
            string n = Path.GetFileNameWithoutExtension(f);
            if (IsHelper(n) || Skip(f) || LooksLikeLauncher(f) || IsCompanion(f)) continue;
            long len; try { len = new FileInfo(f).Length; } catch { continue; }
            if (len < 2 * 1024 * 1024) continue;
            bool pref = prefer != null && prefer.Contains(Path.GetFileName(f).ToLowerInvariant());
            bool ship = n.Contains("shipping", StringComparison.OrdinalIgnoreCase);
            bool main = n.Contains("client", StringComparison.OrdinalIgnoreCase) || n.EndsWith("ux", StringComparison.OrdinalIgnoreCase);
            long score = (pref ? (main ? (1L << 41) : (1L << 42)) : 0)
                         + (ship ? (1L << 40) : 0) + len;
            if (score > bestScore) { bestScore = score; best = f; }
        }
        return best;
    }

    /// <summary>
    /// 扫描各盘的游戏库目录（Steam / WeGame / Epic / Xbox），把每个游戏文件夹
    /// 当作候选。不依赖注册表，也不依赖快捷方式。
    /// </summary>
    static readonly string[] LibraryFolderSkip = { "common_apps", "downloading", "rail_apps", "rail_user_data", "game", "steamapps", "common" };
    /// <summary>
    /// Each subfolder of a library root is treated as one game, titled by its folder name, with its
    /// exe picked by ResolveInFolder.
    /// </summary>
    static void AddFromGameLibraries(Dictionary<string, GameItem> map, HashSet<string>? prefer)
    {
        var roots = new List<string>();
        try                                                             // 所有固定盘
        {
            // Adds five conventional library paths on every fixed drive that is ready; a failure
            // listing drives leaves only the fallback paths below.
            foreach (var d in DriveInfo.GetDrives())
                if (d.DriveType == DriveType.Fixed && d.IsReady)
                {
                    string dl = d.RootDirectory.FullName;
                    roots.Add(Path.Combine(dl, "SteamLibrary", "steamapps", "common"));
                    roots.Add(Path.Combine(dl, "Steam", "steamapps", "common"));
                    roots.Add(Path.Combine(dl, "WeGameApps"));
                    roots.Add(Path.Combine(dl, "Epic Games"));
                    roots.Add(Path.Combine(dl, "XboxGames"));            // Game Pass（不含 WindowsApps）
                }
        }
        catch { }
        roots.Add(@"C:\Program Files (x86)\Steam\steamapps\common");    // 兜底
        roots.Add(@"C:\Program Files\Epic Games");
        int total = 0;
        // Case-insensitive Distinct stops a path that appears twice from being scanned twice.
        foreach (var lib in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(lib)) continue;
            string[] dirs; try { dirs = Directory.GetDirectories(lib); } catch { continue; }
            foreach (var d in dirs)
            {
                // The counter is shared across all libraries and counts skipped folders too.
                // Because the old value is tested, at most 81 folders are examined; after that,
                // each remaining library breaks on its first folder.
                if (total++ > 80) break;
                string nm = Path.GetFileName(d);
                if (LibraryFolderSkip.Any(s => nm.Equals(s, StringComparison.OrdinalIgnoreCase))) continue;
                var exe = ResolveInFolder(d, prefer);
                if (exe != null) Put(map, CleanTitle(nm), exe);
            }
        }
    }

    /// <summary>
    /// 收尾：把还指向小壳 exe 的条目改指向同目录里真正的游戏主程序。
    /// 判据：当前 exe 不是首选，且文件小于 5 MB；同目录里找到的最佳 exe 是首选时才替换，
    /// map 的键随之改为最终要启动的 exe。
    /// </summary>
    static void FixStubExe(Dictionary<string, GameItem> map, HashSet<string>? prefer)
    {
        if (prefer == null) return;
        // The values are snapshotted with ToList because the loop removes and adds map entries.
        foreach (var g in map.Values.ToList())
        {
            if (prefer.Contains(g.Exe.ToLowerInvariant())) continue;   // 已经是首选 exe，不碰
            long len; try { len = new FileInfo(g.ExePath).Length; } catch { continue; }
            if (len >= 5 * 1024 * 1024) continue;                      // 不是小壳
            var dir = Path.GetDirectoryName(g.ExePath); if (dir == null) continue;
            var better = ResolveInFolder(dir, prefer);
            if (better == null) continue;
            var betterExe = Path.GetFileName(better);
            if (!prefer.Contains(betterExe.ToLowerInvariant())) continue;   // 目录里没有首选 exe，不改
            // If the preferred exe already has its own entry, the stub entry is dropped and the
            // existing entry keeps its title.
            map.Remove(g.Exe);
            if (!map.ContainsKey(betterExe))
                map[betterExe] = new GameItem { Title = g.Title, ExePath = better, Exe = betterExe };
        }
    }
    static bool Skip(string path)
    {
        // Slashes are normalized, then case-insensitive substring tests run, so "\Windows\"
        // rejects a folder of that name at any depth, e.g. D:\Games\Windows\x.exe.
        string p = path.Replace('/', '\\');
        foreach (var bad in SkipParts) if (p.Contains(bad, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
    static readonly string[] SkipParts = {
        @"\Windows\", @"\WindowsApps\", @"\$Recycle", @"\System Volume ", @"\Common Files\", @"\DriverStore\",
        @"\AppData\Local\Temp\", @"\PerfLogs", @"\Recovery", @"\ProgramData\Package Cache\" };
    /// <summary>
    /// Breadth-first walk in which the root is depth 0. The cap of 1500 counts directories
    /// dequeued, not files found, and errors in one directory are ignored.
    /// </summary>
    static List<string> Files(string root, string pattern, int depth)
    {
        var q = new Queue<(string p, int d)>(); q.Enqueue((root, 0));
        var outFiles = new List<string>(); int cap = 1500;
        while (q.Count > 0 && cap-- > 0)
        {
            // A trailing backslash is appended so the folder itself, e.g. C:\Windows, matches the
            // "\Windows\" pattern.
            var x = q.Dequeue(); if (Skip(x.p + @"\")) continue;
            try { outFiles.AddRange(Directory.EnumerateFiles(x.p, pattern)); } catch { }
            if (x.d >= depth) continue;
            // Folders starting with "$", such as recycle-bin folders, are never entered.
            try { foreach (var d in Directory.EnumerateDirectories(x.p)) if (!Path.GetFileName(d).StartsWith("$", StringComparison.Ordinal)) q.Enqueue((d, x.d + 1)); } catch { }
        }
        return outFiles;
    }
}
