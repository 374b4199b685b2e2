/*
 * Builds a list of installed games from the machine-wide and per-user uninstall registry keys,
 * from launcher library and manifest folders, from fixed-drive WeGameApps folders and from two
 * fixed install paths. For each install folder it picks one main executable by a size-and-name
 * score. Every source adds entries through Add, which drops duplicates by lower-cased executable
 * file name, so the source that runs first keeps its display name. All sources share one Stopwatch
 * and check it against staggered cutoffs of 20, 25, 30 and 35 seconds, so a slow disk ends the
 * scan early instead of stalling it. The result can be saved to, and read back from, a
 * pipe-separated text cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace Obtetec.Core;

/// <summary>
/// Exe holds only the lower-cased file name with no folder, and Dir holds the folder the game was
/// found under; ToString shows just the name.
/// </summary>
public sealed class AurkynGameInfo
{
	public string Name { get; init; } = "";
	public string Exe { get; init; } = "";
	public string Dir { get; init; } = "";
	public override string ToString() => Name;
}

public static class AurkynGameScanner
{
	/// <summary>
	/// Lower-case substrings that NameBlocked tests against a registry DisplayName. Because the
	/// match is by substring, short entries such as "qq" or "git" also reject any name that merely
	/// contains them.
	/// </summary>
	private static readonly string[] NameBlock =
	{
		"microsoft", "windows", "visual c++", "redistributable", ".net", "update for",
		"adobe", "office", "chrome", "edge", "firefox", "wechat", "微信", "qq", "wps",
		"java", "python", "node.js", "git", "steam", "wegame", "epic games launcher",
		"afterburner", "gpu-z", "cpu-z", "7-zip", "winrar", "obs", "bandicam",
		"nvidia", "amd", "realtek", "intel", "riot client", "driver", "sdk",
		"runtime", "antivirus", "security", "助手", "精彩时刻", "压缩",
		"输入法", "驱动", "更新程序", "卸载", "launcher", "启动器",
		"toolkit", "service", "support", "语音", "k歌", "音乐", "music",
		"加速器", "acceleration", "网盘", "直播", "会议", "录屏", "播放器",
		"todesk", "向日葵", "kook", "oopz", "豆包", "抖音", "夸克", "酷狗", "云音乐",
		"钉钉", "企业微信", "管家", "卫士", "组件", "白板", "l-connect",
		"vocal remover", "r-drive", "deepseek", "quark", "douyin", "doubao",
		"电竞", "陪玩", "开黑", "直播伴侣",
	};

	/// <summary>
	/// Lower-case substrings that IsBadExe tests against an executable's file name. FindMainExe
	/// never scores a matching file, and ScanUninstall will not fall back to a matching
	/// DisplayIcon. Substring matching means "tool" also rejects a name like "toolbox.exe".
	/// </summary>
	private static readonly string[] BadExe =
	{
		"unins", "uninst", "launcher", "crash", "bugreport", "helper", "updat", "update",
		"setup", "install", "redist", "vc_", "dxsetup", "dxwebsetup", "config", "setting",
		"browser", "webview", "minibrowser", "service", "tray", "test", "benchmark",
		"ffmpeg", "ffprobe", "obs", "recorder", "icreate", "tenprotect", "taslogin",
		"es_brd", "qbblink", "gpu_detect", "startup_runner", "assistant", "report",
		"sdk", "editor", "tool", "tinydl", "tiny", "downloader", "dl.exe", "webstart",
	};

	/// <summary>
	/// Folder names, matched exactly and ignoring case, that FindMainExe's walk does not enter,
	/// which keeps the walk inside its 800-folder budget.
	/// </summary>
	private static readonly string[] SkipDir =
	{
		"content", "paks", "saved", "engine", "crashes", "cache", "logs", "movies",
		"icreate", "recorder", "qbblinktrial", "livebox", "teniodl", "cachedata",
		"plugins", "config",
	};

	/// <summary>
	/// Each source runs inside its own try/catch, so an exception in one source loses only that
	/// source's remaining entries. The result is then rebuilt: entries with an empty Exe are
	/// skipped, repeats are dropped by Exe, and the list is sorted by Name using ordinal
	/// comparison, which means code-point order rather than culture order.
	/// </summary>
	public static List<AurkynGameInfo> Scan()
	{
		var found = new List<AurkynGameInfo>();
		// A single stopwatch serves the whole scan. Because each later source has a higher cutoff,
		// it still gets a window when earlier sources finish quickly.
		var sw = Stopwatch.StartNew();

		try { ScanUninstall(Registry.LocalMachine,
			@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", found, sw); } catch { }
		try { ScanUninstall(Registry.LocalMachine,
			@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", found, sw); } catch { }
		try { ScanUninstall(Registry.CurrentUser,
			@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", found, sw); } catch { }
		try { ScanSteam(found, sw); } catch { }
		try { ScanEpic(found, sw); } catch { }
		try { ScanWeGame(found, sw); } catch { }
		// Runs last, so if an earlier source already found the same executable name, that earlier
		// entry and its name are kept.
		try { EnsureDeltaForce(found); } catch { }

		var outList = new List<AurkynGameInfo>();
		foreach (var g in found)
		{
			if (string.IsNullOrEmpty(g.Exe)) continue;
			var key = g.Exe.ToLowerInvariant();
			if (outList.Any(x => x.Exe == key)) continue;
			outList.Add(new AurkynGameInfo { Name = g.Name, Exe = key, Dir = g.Dir });
		}
		outList.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.Ordinal));
		return outList;
	}

	/// <summary>
	/// Parses the file written by SaveCache. Blank lines and the count header are skipped; the
	/// header starts with the same literal that SaveCache writes. Lines missing a name or an exe
	/// are dropped, and a repeated exe (ignoring case) keeps only its first line. A missing or
	/// unreadable file yields an empty list.
	/// </summary>
	public static List<AurkynGameInfo> LoadCache()
	{
		var outList = new List<AurkynGameInfo>();
		try
		{
			if (!File.Exists(AurkynSettings.ScanCachePath)) return outList;
			foreach (var line in File.ReadAllLines(AurkynSettings.ScanCachePath, Encoding.UTF8))
			{
				var t = line.Trim();
				if (t.Length == 0 || t.StartsWith("共 ", StringComparison.Ordinal)) continue;
				var parts = t.Split('|');
				if (parts.Length < 2) continue;
				var name = parts[0].Trim();
				var exe = parts[1].Trim().ToLowerInvariant();
				// A line with only two fields still loads, with an empty Dir.
				var dir = parts.Length > 2 ? parts[2].Trim() : "";
				if (name.Length == 0 || exe.Length == 0) continue;
				if (outList.Any(g => g.Exe.Equals(exe, StringComparison.OrdinalIgnoreCase))) continue;
				outList.Add(new AurkynGameInfo { Name = name, Exe = exe, Dir = dir });
			}
		}
		catch
		{
		}
		return outList;
	}

	/// <summary>
	/// Writes a count header, then one "name  |  exe  |  dir" line per entry. The header counts
	/// every entry, including those skipped for a blank Exe. A null input writes a header with a
	/// count of 0. Write errors are swallowed.
	/// </summary>
	public static void SaveCache(IEnumerable<AurkynGameInfo>? games)
	{
		try
		{
			var sb = new StringBuilder();
			var list = games is null ? new List<AurkynGameInfo>() : games.ToList();
			sb.AppendLine($"共 {list.Count} 个");
			foreach (var g in list)
			{
				if (string.IsNullOrWhiteSpace(g.Exe)) continue;
				sb.AppendLine($"{g.Name}  |  {g.Exe}  |  {g.Dir}");
			}
			File.WriteAllText(AurkynSettings.ScanCachePath, sb.ToString(), Encoding.UTF8);
		}
		catch
		{
		}
	}

	/// <summary>
	/// A missing or unreadable file reports size 0, so it fails the 10 MiB gate in ScanUninstall.
	/// </summary>
	private static long FileSize(string p) { try { return new FileInfo(p).Length; } catch { return 0; } }

	/// <summary>
	/// Folders under launcher library paths; ScanUninstall accepts an executable found there
	/// whatever its size.
	/// </summary>
	private static bool IsTrustedDir(string dir)
	{
		if (dir is null) return false;
		var d = dir.ToLowerInvariant();
		return d.Contains("steamapps") || d.Contains("wegameapps") ||
			d.Contains("epic games") || d.Contains("gog games") ||
			d.Contains("ubisoft") || d.Contains("battle.net");
	}

	/// <summary>
	/// Keeps only lower-cased letters and digits, e.g. "My Game: II" becomes "mygameii".
	/// char.IsLetterOrDigit also keeps CJK characters.
	/// </summary>
	private static string Normalize(string? s)
	{
		if (s is null) return "";
		var sb = new StringBuilder();
		foreach (var ch in s)
		{
			var c = char.ToLowerInvariant(ch);
			if (char.IsLetterOrDigit(c)) sb.Append(c);
		}
		return sb.ToString();
	}

	/// <summary>
	/// When the name contains either of two fixed substrings and a fixed client executable exists
	/// under dir, that executable replaces exePath; otherwise exePath is returned unchanged.
	/// </summary>
	private static string PreferKnown(string gameName, string dir, string exePath)
	{
		var low = gameName?.ToLowerInvariant() ?? "";
		if (dir is not null && Directory.Exists(dir))
		{
			if (low.Contains("英雄联盟") || low.Contains("league"))
			{
				var lcu = Path.Combine(dir, "LeagueClient", "LeagueClientUx.exe");
				if (File.Exists(lcu)) return lcu;
			}
		}
		return exePath;
	}

	/// <summary>
	/// The score starts at the file size in MiB, then adds bonuses and subtracts penalties by file
	/// name and path. Example with folder "My Game": an 80 MB "mygame.exe" scores 80 + 800 (exact
	/// match) + 300 (contains) = 1180. A 50 MB "mygame-win64-shipping.exe" under \Binaries\Win64\
	/// scores 50 + 6000 + 1200 + 300 = 7550.
	/// </summary>
	private static double ScoreExe(string f, string folder)
	{
		var fn = Path.GetFileName(f).ToLowerInvariant();
		var low = f.ToLowerInvariant();
		double sc = FileSize(f) / 1024.0 / 1024.0;
		if (fn.EndsWith("-win64-shipping.exe")) sc += 6000;
		if (low.Contains("\\binaries\\win64\\")) sc += 1200;
		var baseName = fn.EndsWith(".exe") ? fn[..^4] : fn;
		var gn = Normalize(folder);
		// The length > 2 condition stops a one- or two-character folder name from matching almost
		// every executable.
		if (gn.Length > 2 && baseName == gn) sc += 800;
		if (gn.Length > 2 && baseName.Contains(gn)) sc += 300;
		if (IsBadExe(fn)) sc -= 6000;
		if (low.Contains("\\tools\\") || low.Contains("\\bin\\")) sc -= 900;
		if (fn.Contains("tft") && !gn.Contains("tft") && !gn.Contains("云顶")) sc -= 5000;
		if (fn.Contains("helper") || fn.Contains("guard") || fn.Contains("diagnostic")) sc -= 3000;
		return sc;
	}

	/// <summary>
	/// Rejects a null name or path, a file name not ending in ".exe", and any path containing
	/// "\windows\". Duplicates are detected by file name only, so two games whose main executables
	/// share a file name keep only the first.
	/// </summary>
	private static void Add(List<AurkynGameInfo> list, string? name, string? exePath, string? dir)
	{
		if (exePath is null || name is null) return;
		exePath = PreferKnown(name, dir!, exePath);
		var exe = Path.GetFileName(exePath).ToLowerInvariant();
		if (exe.Length == 0 || !exe.EndsWith(".exe")) return;
		if (exePath.ToLowerInvariant().Contains(@"\windows\")) return;
		if (list.Any(g => g.Exe == exe)) return;
		list.Add(new AurkynGameInfo { Name = name.Trim(), Exe = exe, Dir = dir! });
	}

	private static bool NameBlocked(string name)
	{
		var low = name.ToLowerInvariant();
		return NameBlock.Any(x => low.Contains(x));
	}

	/// <summary>
	/// Returns the trimmed value as text, or null when the value is missing, blank, or reading it
	/// throws.
	/// </summary>
	private static string? Val(RegistryKey k, string name)
	{
		try
		{
			var o = k.GetValue(name);
			if (o is null) return null;
			var s = o.ToString()!.Trim();
			return s.Length == 0 ? null : s;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Example: "C:/G/g.exe,0" with its surrounding quotes loses the leading quote, then the
	/// trailing quote, then the ",0" icon index, and becomes C:\G\g.exe.
	/// </summary>
	private static string? CleanPath(string? s)
	{
		if (s is null) return null;
		s = s.Trim();
		if (s.StartsWith('"')) s = s[1..];
		if (s.EndsWith('"')) s = s.TrimEnd('"');
		var comma = s.LastIndexOf(',');
		if (comma > 2 && s.ToLowerInvariant().EndsWith(".exe,0")) s = s[..comma];
		return s.Replace('/', '\\');
	}

	/// <summary>
	/// For each uninstall entry it applies the name and system-component filters, resolves an
	/// install folder, picks an executable and applies a size gate. A failure in one subkey skips
	/// only that subkey.
	/// </summary>
	private static void ScanUninstall(RegistryKey root, string path, List<AurkynGameInfo> outList, Stopwatch sw)
	{
		RegistryKey? key = null;
		try { key = root.OpenSubKey(path); } catch { }
		if (key is null) return;
		try
		{
			foreach (var sub in key.GetSubKeyNames())
			{
				if (sw.Elapsed.TotalSeconds > 20) return;
				RegistryKey? sk = null;
				try
				{
					sk = key.OpenSubKey(sub);
					if (sk is null) continue;
					var dispName = Val(sk, "DisplayName");
					if (dispName is null || NameBlocked(dispName)) continue;
					var sys = sk.GetValue("SystemComponent");
					// Skips entries flagged SystemComponent = 1, and child entries that name a
					// ParentKeyName.
					if (sys is not null && int.TryParse(sys.ToString(), out var componentFlag) && componentFlag == 1) continue;
					if (Val(sk, "ParentKeyName") is not null) continue;
					var loc = CleanPath(Val(sk, "InstallLocation"));
					var icon = CleanPath(Val(sk, "DisplayIcon"));
					// Chooses the install folder in order: InstallLocation if it exists, then the
					// DisplayIcon's folder moved up out of binary subfolders, then a WeGameApps
					// folder found by name.
					string? dir = null;
					if (loc is not null && Directory.Exists(loc)) dir = loc;
					if (dir is null && icon is not null && File.Exists(icon))
						dir = AscendBinaryFolders(Path.GetDirectoryName(icon));
					if (dir is null) dir = FindWeGameDir(dispName);
					if (dir is null) continue;
					var exe = FindMainExe(dir, sw);
					if (exe is null && icon is not null && File.Exists(icon) &&
						!IsBadExe(Path.GetFileName(icon).ToLowerInvariant()))
						exe = icon;
					if (exe is null) continue;
					var trusted = IsTrustedDir(dir);
					var shipping = exe.ToLowerInvariant().EndsWith("-win64-shipping.exe");
					// Outside trusted folders, an executable that is not a -win64-shipping build
					// must be at least 10 * 1024 * 1024 bytes (10 MiB) to be kept.
					if (!trusted && !shipping && FileSize(exe) < 10 * 1024 * 1024) continue;
					Add(outList, dispName, exe, dir);
				}
				catch { continue; }
				finally { sk?.Close(); }
			}
		}
		finally { key.Close(); }
	}

	/// <summary>
	/// Climbs at most three levels while the last folder is a binary-style name. Example:
	/// D:\Game\Binaries\Win64 becomes D:\Game\Binaries and then D:\Game, where the leaf "game"
	/// stops the climb.
	/// </summary>
	private static string? AscendBinaryFolders(string? dir)
	{
		if (dir is null) return null;
		var cur = dir;
		for (var i = 0; i < 3 && cur is not null; i++)
		{
			var leaf = Path.GetFileName(cur).ToLowerInvariant();
			if (leaf is "launcher" or "binaries" or "bin" or "x64" or "x86" or "app" or "win64")
			{
				var parent = Path.GetDirectoryName(cur);
				// Stops before reaching a drive root such as "D:\", whose length is 3.
				if (parent is null || parent.Length < 4) break;
				cur = parent;
			}
			else break;
		}
		return Directory.Exists(cur) ? cur : null;
	}

	/// <summary>
	/// On each fixed drive, first tries a folder named exactly like the display name. If there is
	/// none, it returns the first subfolder whose name contains the display name or is contained in
	/// it, ignoring case and in enumeration order.
	/// </summary>
	private static string? FindWeGameDir(string name)
	{
		foreach (var drv in DriveLetters())
		{
			var appsDir = drv + @"\WeGameApps";
			if (!Directory.Exists(appsDir)) continue;
			var dir = Path.Combine(appsDir, name);
			if (Directory.Exists(dir)) return dir;
			try
			{
				foreach (var d in Directory.GetDirectories(appsDir))
				{
					var dn = Path.GetFileName(d);
					if (dn.Contains(name, StringComparison.OrdinalIgnoreCase)
						|| name.Contains(dn, StringComparison.OrdinalIgnoreCase))
						return d;
				}
			}
			catch { }
		}
		return null;
	}

	/// <summary>
	/// Returns fixed drives without their trailing backslash, e.g. "C:\" becomes "C:", so callers
	/// can append @"\WeGameApps". If no fixed drive is found, it returns only "C:".
	/// </summary>
	private static string[] DriveLetters()
	{
		var outList = new List<string>();
		try
		{
			foreach (var d in DriveInfo.GetDrives())
			{
				if (d.DriveType != DriveType.Fixed) continue;
				outList.Add(d.Name.TrimEnd('\\'));
			}
		}
		catch { }
		if (outList.Count == 0) outList.Add("C:");
		return outList.ToArray();
	}

	/// <summary>
	/// An entry in the breadth-first queue; Depth counts levels below the starting folder.
	/// </summary>
	private sealed class Node
	{
		public string Dir { get; init; } = "";
		public int Depth { get; init; }
	}

	private static bool IsBadExe(string fn) => BadExe.Any(x => fn.Contains(x));

	private static bool SkipDirName(string leaf)
	{
		var low = leaf.ToLowerInvariant();
		return SkipDir.Any(x => low == x);
	}

	/// <summary>
	/// Walks the folder breadth-first, scoring every executable that IsBadExe accepts, and keeps
	/// the highest score; on a tie, the first file found is kept.
	/// </summary>
	private static string? FindMainExe(string dir, Stopwatch sw)
	{
		if (dir is null || !Directory.Exists(dir)) return null;
		string? best = null;
		var bestScore = -1e9;
		var leaf = Path.GetFileName(dir);
		var q = new Queue<Node>();
		q.Enqueue(new Node { Dir = dir, Depth = 0 });
		var visited = 0;
		// The walk stops after 800 folders or once the shared stopwatch reaches 25 seconds.
		while (q.Count > 0 && visited < 800 && sw.Elapsed.TotalSeconds < 25)
		{
			var node = q.Dequeue();
			visited++;
			try
			{
				var files = Directory.GetFiles(node.Dir, "*.exe");
				foreach (var f in files)
				{
					var fn = Path.GetFileName(f).ToLowerInvariant();
					if (IsBadExe(fn)) continue;
					var sc = ScoreExe(f, leaf);
					if (sc > bestScore) { bestScore = sc; best = f; }
				}
			}
			catch { }
			// Subfolders are queued only from levels 0 to 3, so the deepest folder searched is
			// four levels below the start.
			if (node.Depth < 4)
			{
				try
				{
					var subs = Directory.GetDirectories(node.Dir);
					foreach (var s in subs)
					{
						var leafName = Path.GetFileName(s);
						if (SkipDirName(leafName)) continue;
						q.Enqueue(new Node { Dir = s, Depth = node.Depth + 1 });
					}
				}
				catch { }
			}
			// Once a shipping-build-level score above 5000 is found and more than 40 folders have
			// been visited, the rest of the walk is skipped.
			if (bestScore > 5000 && visited > 40) break;
		}
		// bestScore starts at -1e9, so when every executable scores 0 or less, for example small
		// files under \bin\, the method returns null.
		return bestScore > 0 ? best : null;
	}

	/// <summary>
	/// Finds the root from the SteamPath registry value, or else the first existing folder from a
	/// fixed list. It adds extra library roots from libraryfolders.vdf, then reads each
	/// appmanifest_*.acf file for a name and install folder.
	/// </summary>
	private static void ScanSteam(List<AurkynGameInfo> outList, Stopwatch sw)
	{
		string? steamRoot = null;
		RegistryKey? k = null;
		try { k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"); } catch { }
		if (k is not null) { try { steamRoot = CleanPath(Val(k, "SteamPath")); } catch { } k.Close(); }
		if (steamRoot is null)
		{
			foreach (var c in new[] { @"C:\Steam", @"C:\Program Files (x86)\Steam",
				@"D:\Steam", @"E:\Steam", @"F:\Steam" })
			{
				if (Directory.Exists(c)) { steamRoot = c; break; }
			}
		}
		if (steamRoot is null || !Directory.Exists(steamRoot)) return;
		var libs = new List<string> { steamRoot };
		var vdf = Path.Combine(steamRoot, @"steamapps\libraryfolders.vdf");
		if (File.Exists(vdf))
		{
			try
			{
				foreach (var raw in File.ReadAllLines(vdf, Encoding.UTF8))
				{
					var line = raw.Trim();
					if (line.Length == 0) continue;
					// For a line such as "path"  "D:\\Lib", the text between the next two quotes
					// is taken and its doubled backslashes are collapsed, giving D:\Lib.
					var idx = line.IndexOf("\"path\"", StringComparison.OrdinalIgnoreCase);
					if (idx < 0) continue;
					var q1 = line.IndexOf('"', idx + 6);
					var q2 = line.IndexOf('"', q1 + 1);
					if (q1 <= 0 || q2 <= q1) continue;
					var p = line[(q1 + 1)..q2].Replace(@"\\", @"\").Replace('/', '\\');
					if (Directory.Exists(p) && !libs.Contains(p)) libs.Add(p);
				}
			}
			catch { }
		}
		foreach (var lib in libs)
		{
			if (sw.Elapsed.TotalSeconds > 30) return;
			var common = Path.Combine(lib, @"steamapps\common");
			if (!Directory.Exists(common)) continue;
			string[] files;
			try { files = Directory.GetFiles(Path.Combine(lib, "steamapps"), "appmanifest_*.acf"); }
			catch { continue; }
			foreach (var af in files)
			{
				if (sw.Elapsed.TotalSeconds > 30) return;
				var name = ReadAcfValue(af, "name");
				var idir = ReadAcfValue(af, "installdir");
				if (name is null || idir is null) continue;
				var gameDir = Path.Combine(common, idir);
				if (!Directory.Exists(gameDir)) continue;
				var exe = FindMainExe(gameDir, sw);
				if (exe is not null) Add(outList, name, exe, gameDir);
			}
		}
	}

	/// <summary>
	/// Scans only the first 60 lines. For a line such as "name"  "Foo" it returns Foo, with doubled
	/// backslashes collapsed.
	/// </summary>
	private static string? ReadAcfValue(string file, string key)
	{
		try
		{
			using var sr = new StreamReader(file, Encoding.UTF8);
			for (var i = 0; i < 60; i++)
			{
				var line = sr.ReadLine();
				if (line is null) break;
				var p = line.IndexOf("\"" + key + "\"", StringComparison.OrdinalIgnoreCase);
				if (p < 0) continue;
				// The search starts just past the key's closing quote, so the key's own quotes are
				// not taken as the value's quotes.
				var q1 = line.IndexOf('"', p + key.Length + 2);
				var q2 = line.IndexOf('"', q1 + 1);
				if (q1 > 0 && q2 > q1) return line[(q1 + 1)..q2].Replace(@"\\", @"\");
			}
		}
		catch { }
		return null;
	}

	/// <summary>
	/// Reads DisplayName and InstallLocation from each .item manifest in a fixed ProgramData
	/// folder.
	/// </summary>
	private static void ScanEpic(List<AurkynGameInfo> outList, Stopwatch sw)
	{
		const string mdir = @"C:\ProgramData\Epic\EpicGamesLauncher\Data\Manifests";
		if (!Directory.Exists(mdir)) return;
		string[] files;
		try { files = Directory.GetFiles(mdir, "*.item"); }
		catch { return; }
		foreach (var f in files)
		{
			if (sw.Elapsed.TotalSeconds > 35) return;
			var name = ReadJsonValue(f, "DisplayName");
			var loc = ReadJsonValue(f, "InstallLocation");
			if (name is null || loc is null) continue;
			// ReadJsonValue returns the raw quoted text, so the JSON-escaped "\\" separators are
			// collapsed here before the folder is checked.
			loc = loc.Replace(@"\\", @"\");
			if (!Directory.Exists(loc)) continue;
			var exe = FindMainExe(loc, sw);
			if (exe is not null) Add(outList, name, exe, loc);
		}
	}

	/// <summary>
	/// Takes the first case-insensitive match of the quoted key anywhere in the file and returns
	/// the text between the next two quotes, without unescaping it.
	/// </summary>
	private static string? ReadJsonValue(string file, string key)
	{
		try
		{
			var t = File.ReadAllText(file, Encoding.UTF8);
			var p = t.IndexOf("\"" + key + "\"", StringComparison.OrdinalIgnoreCase);
			if (p < 0) return null;
			var q1 = t.IndexOf('"', p + key.Length + 2);
			var q2 = t.IndexOf('"', q1 + 1);
			if (q1 < 0 || q2 <= q1) return null;
			return t.Substring(q1 + 1, q2 - q1 - 1);
		}
		catch { return null; }
	}

	/// <summary>
	/// Treats every subfolder of each drive's WeGameApps folder as a game named after that folder,
	/// except for the listed housekeeping folders.
	/// </summary>
	private static void ScanWeGame(List<AurkynGameInfo> outList, Stopwatch sw)
	{
		foreach (var drv in DriveLetters())
		{
			var appsRoot = drv + @"\WeGameApps";
			if (!Directory.Exists(appsRoot)) continue;
			string[] dirs;
			try { dirs = Directory.GetDirectories(appsRoot); }
			catch { continue; }
			foreach (var d in dirs)
			{
				if (sw.Elapsed.TotalSeconds > 35) return;
				var leaf = Path.GetFileName(d).ToLowerInvariant();
				if (leaf == "common_apps" || leaf == "downloading" || leaf == "rail_apps"
					|| leaf == "rail_user_data" || leaf == "game" || leaf == "temp") continue;
				var exe = FindMainExe(d, sw);
				if (exe is not null) Add(outList, Path.GetFileName(d), exe, d);
			}
		}
	}

	/// <summary>
	/// Checks two fixed install paths on each fixed drive and adds the first one found. Dir is set
	/// to the executable's own folder, not the install root.
	/// </summary>
	private static void EnsureDeltaForce(List<AurkynGameInfo> outList)
	{
		foreach (var drv in DriveLetters())
		{
			var p1 = drv + @"\Delta Force\Delta Force\DeltaForce\Binaries\Win64\DeltaForceClient-Win64-Shipping.exe";
			var p2 = drv + @"\Program Files\Delta Force\Delta Force\DeltaForce\Binaries\Win64\DeltaForceClient-Win64-Shipping.exe";
			if (File.Exists(p1))
			{
				Add(outList, "三角洲行动", p1, Path.GetDirectoryName(p1)!);
				return;
			}
			if (File.Exists(p2))
			{
				Add(outList, "三角洲行动", p2, Path.GetDirectoryName(p2)!);
				return;
			}
		}
	}
}
