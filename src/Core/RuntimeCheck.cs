/*
 * Checks and repairs the Windows runtime pieces a game needs: the Visual C++ 2015-2022 x64 runtime
 * and the DirectX 12 system DLLs. The two Check methods read HKLM registry keys and look for files
 * in System32, then return a RuntimeReport with a pass flag, a one-line summary and per-file
 * version lines. The two Repair methods refuse to run without elevation, then run external tools:
 * winget with a downloaded installer as fallback for VC++, and DISM RestoreHealth for system
 * components. The methods share only constants, so they can be called in any order.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using Microsoft.Win32;

namespace Obtetec.Core
{
    /// <summary>
    /// Result of one check: Ok is the overall verdict, Summary a single line, Detail one line per
    /// file.
    /// </summary>
    public class RuntimeReport
    {
        public bool Ok { get; set; }
        public string Summary { get; set; } = "";
        public string Detail { get; set; } = "";
    }

    /// <summary>游戏依赖的 Windows 运行库体检与一键修复。</summary>
    public static class RuntimeCheck
    {
        /// <summary>
        /// Built from the Windows folder on each access rather than from a fixed drive letter.
        /// </summary>
        private static string System32 => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32");

        /// <summary>
        /// Each of these must exist in System32 for the VC++ check to pass; any absent one is named
        /// in Summary.
        /// </summary>
        private static readonly string[] VcDlls = ["vcruntime140.dll", "vcruntime140_1.dll", "msvcp140.dll", "concrt140.dll"];

        private const string VcKey64 = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";
        private const string VcKey64Wow = @"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";

        /// <summary>
        /// Returns "" when the file is absent or its version can't be read, and a "present" marker
        /// when it has no version string.
        /// </summary>
        private static string FileVersion(string path)
        {
            try
            {
                if (!File.Exists(path)) return "";
                return System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion ?? "存在";
            }
            catch { return ""; }
        }

        public static RuntimeReport CheckVcRuntime()
        {
            var report = new RuntimeReport();
            var sb = new StringBuilder();

            string? registered = null;
            var installed = false;
            // The loop stops at the first key with Installed == 1; otherwise registered keeps
            // whatever the last opened key held.
            foreach (var key in new[] { VcKey64, VcKey64Wow })
            {
                try
                {
                    using var k = Registry.LocalMachine.OpenSubKey(key);
                    registered = k?.GetValue("Version") as string;
                    // Only an integer value equal to 1 counts; a string or any other number means
                    // not installed.
                    installed = (k?.GetValue("Installed") is int i) && i == 1;
                    if (installed) break;
                }
                catch { }
            }

            var missing = new List<string>();
            foreach (var dll in VcDlls)
            {
                var path = Path.Combine(System32, dll);
                // Missing DLLs go only into the missing list, so Detail lists just the files
                // found.
                if (!File.Exists(path)) { missing.Add(dll); continue; }
                sb.AppendLine("· " + dll + " : " + FileVersion(path));
            }

            // Both conditions are required, e.g. registered but concrt140.dll absent gives Ok
            // false and a Summary ending in "；缺 concrt140.dll".
            report.Ok = installed && missing.Count == 0;
            report.Summary = installed
                ? "VC++ 运行库登记版本 " + (registered ?? "未知")
                : "未检测到 VC++ 2015-2022 运行库登记";
            if (missing.Count > 0) report.Summary += "；缺 " + string.Join("、", missing);
            report.Detail = sb.ToString().TrimEnd();
            // Detail can only be empty when every DLL is missing, hence this fallback text.
            if (report.Detail.Length == 0) report.Detail = "系统目录里这几支 DLL 都没找到，运行库大概率没装完整。";
            return report;
        }

        public static RuntimeReport CheckDx12()
        {
            var report = new RuntimeReport();
            var sb = new StringBuilder();
            var d3d12 = Path.Combine(System32, "d3d12.dll");
            var dxgi = Path.Combine(System32, "dxgi.dll");
            var core = Path.Combine(System32, "d3d12core.dll");

            sb.AppendLine("· d3d12.dll : " + (File.Exists(d3d12) ? FileVersion(d3d12) : "缺失"));
            sb.AppendLine("· dxgi.dll : " + (File.Exists(dxgi) ? FileVersion(dxgi) : "缺失"));
            // d3d12core.dll is informational only and never affects Ok.
            if (File.Exists(core)) sb.AppendLine("· d3d12core.dll : " + FileVersion(core));
            else sb.AppendLine("· d3d12core.dll : 系统目录未放置（Agility SDK 一般随游戏自带）");

            // 系统自带的 Direct3D 组合版本也看一眼，写在注册表里。
            string composite = "";
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\DirectX");
                composite = k?.GetValue("Version") as string ?? "";
            }
            catch { }

            // Only d3d12.dll and dxgi.dll decide Ok; the registry DirectX version merely decorates
            // the summary.
            report.Ok = File.Exists(d3d12) && File.Exists(dxgi);
            report.Summary = report.Ok
                ? "DX12 核心文件齐全" + (composite.Length > 0 ? "，系统 DirectX 记录 " + composite : "")
                : "DX12 核心文件缺失，系统组件需要修复";
            report.Detail = sb.ToString().TrimEnd();
            return report;
        }

        /// <summary>静默装微软官方 VC++ 2015-2022 x64 运行库。优先 winget，失败就从官方地址下载。</summary>
        public static bool RepairVcRuntime(out string message)
        {
            message = "";
            if (!Admin.IsElevated)
            {
                message = "安装运行库需要管理员权限";
                return false;
            }
            // winget is tried first, and only exit code 0 counts as success; its output is kept
            // for the fallback's error message.
            var (code, output) = Shell.Run(WingetPath(), "install --id Microsoft.VCRedist.2015+.x64 -e --silent --accept-package-agreements --accept-source-agreements --disable-interactivity", 300_000);
            if (code == 0)
            {
                message = "已通过 winget 安装 VC++ 2015-2022 x64 运行库";
                return true;
            }

            try
            {
                // The uniquely named temp folder keeps the CreateNew open below from colliding,
                // and the finally block deletes it with the installer whatever the outcome.
                var dir = Directory.CreateTempSubdirectory("vcredist-");
                try
                {
                    var file = Path.Combine(dir.FullName, "vc_redist.x64.exe");
                    using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) })
                    {
                        // Blocks synchronously on the async download, bounded by the three-minute
                        // client timeout.
                        using var stream = http.GetStreamAsync("https://aka.ms/vs/17/release/vc_redist.x64.exe").GetAwaiter().GetResult();
                        // The write stream is closed before the read-only hold opens, because its
                        // FileShare.None would otherwise refuse the second open.
                        using (var fs = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None)) stream.CopyTo(fs);
                    }
                    // 安装期间一直占着文件，只允许读取，别的进程改不动也换不掉。
                    using var hold = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                    var (c2, o2) = Shell.Run(file, "/install /quiet /norestart", 300_000);
                    // 3010 is the Windows installer code for success that needs a reboot, so it is
                    // treated as success.
                    if (c2 == 0 || c2 == 3010)
                    {
                        message = c2 == 3010 ? "运行库已安装，重启后生效" : "运行库已安装";
                        return true;
                    }
                    message = "安装包返回错误码 " + c2 + (o2.Length > 0 ? "：" + o2 : "");
                    return false;
                }
                finally
                {
                    try { dir.Delete(true); } catch { }
                }
            }
            catch (Exception ex)
            {
                // Any failure in creating the folder, downloading or launching lands here, with
                // winget's output appended to show why the first attempt failed.
                message = "下载或安装失败：" + ex.Message + (output.Length > 0 ? "（winget：" + output + "）" : "");
                return false;
            }
        }

        /// <summary>DISM RestoreHealth——修复被破坏的系统组件，包括 DX12/Agility 相关的 dll。</summary>
        public static bool RepairDx12Components(out string message)
        {
            message = "";
            if (!Admin.IsElevated)
            {
                message = "修复系统组件需要管理员权限";
                return false;
            }
            var (code, output) = Shell.Run("dism.exe", "/Online /Cleanup-Image /RestoreHealth", 900_000);
            if (code == 0)
            {
                message = "系统组件修复完成（DISM RestoreHealth）";
                return true;
            }
            // Only the last six non-blank lines of DISM output are kept so the message stays
            // short.
            message = "DISM 返回 " + code + "：" + Tail(output, 6);
            return false;
        }

        /// <summary>
        /// Example: "a\n\nb\r\nc" with lines = 2 keeps non-blank "a", "b\r", "c", skips one and
        /// returns "b / c".
        /// </summary>
        private static string Tail(string text, int lines)
        {
            var all = text.Split('\n').Where(l => l.Trim().Length > 0).ToList();
            return string.Join(" / ", all.Skip(Math.Max(0, all.Count - lines)).Select(l => l.Trim()));
        }

        // Windows 11 默认自带 winget，但它走 App Execution Alias，在 SYSTEM 会话或
        // 非交互场景里解析不到。解析到真实路径再调用，哪儿都跑得通。
        private static string WingetPath()
        {
            foreach (var c in new[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\WindowsApps\winget.exe"),
                @"C:\Program Files\WindowsApps\Microsoft.DesktopAppInstaller_8wekyb3d8bbwe\winget.exe" })
                if (File.Exists(c)) return c;
            // Falls back to the bare name, leaving resolution to the normal executable search.
            return "winget";
        }
    }
}
