/*
 * Describes one external tool: its identity, how to launch it, where to install it from, its
 * uninstaller and candidate paths. The computed properties check the resolved paths against the
 * disk on every read, and `CanInstall` also needs `Plugins.WingetAvailable`.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Obtetec.Core;

public sealed class PluginSpec
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Description { get; set; } = "";
    public string Exe { get; set; } = "";
    public string Args { get; set; } = "";
    public bool Admin { get; set; }
    public string Homepage { get; set; } = "";
    public string Download { get; set; } = "";
    public string Winget { get; set; } = "";
    /// <summary>组件自带的卸载程序（如 NVIDIA 的 Display.Uninstall.exe）— 比 winget 更直接、更不折腾。</summary>
    public string Uninstaller { get; set; } = "";
    public string UninstallArgs { get; set; } = "";
    public List<string> Paths { get; set; } = [];
    public string ResolvedExe { get; set; } = "";
    public string ResolvedUninstaller { get; set; } = "";

    /// <summary>
    /// An empty path or a file deleted after resolution makes this false.
    /// </summary>
    public bool Available => ResolvedExe.Length > 0 && File.Exists(ResolvedExe);
    public bool HasWinget => Winget.Length > 0;
    public bool CanInstall => HasWinget && Plugins.WingetAvailable;
    public bool HasUninstaller => ResolvedUninstaller.Length > 0 && File.Exists(ResolvedUninstaller);
    /// <summary>官方下载页或主页 — 拿不到自动安装时的后备。</summary>
    public string OfficialUrl => Download.Length > 0 ? Download : Homepage;
    /// <summary>
    /// `OfficialUrl` prefers `Download` and falls back to `Homepage`, so this is false only when
    /// both are empty.
    /// </summary>
    public bool HasOfficialUrl => OfficialUrl.Length > 0;
}
