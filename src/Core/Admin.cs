using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows;

namespace Obtetec.Core;

/// <summary>
/// Administrator state of this process. Every system write asks RequireAdmin first; browse-only
/// mode (read-only preview, or a declined elevation) refuses writes even when elevated.
/// </summary>
public static class Admin
{
    public static bool IsElevated { get; } = CheckElevated();

    public static bool BrowseOnly { get; set; }

    /// <summary>
    /// Raised with the action's name whenever a write is refused, so the window can point at the
    /// relaunch button. It may be raised from any thread.
    /// </summary>
    public static event Action<string>? ElevationNeeded;

    /// <summary>
    /// True when the write may go ahead. Otherwise ElevationNeeded is raised and false returned.
    /// </summary>
    public static bool RequireAdmin(string what)
    {
        if (IsElevated && !BrowseOnly) return true;
        ElevationNeeded?.Invoke(what);
        return false;
    }

    /// <summary>
    /// Starts this program again through the "runas" verb, with args or else this run's own
    /// arguments, and shuts this copy down. The single-instance lock is released first so the new
    /// copy can take it, and taken back when the start fails or the user declines the prompt, in
    /// which case false is returned and this copy goes on.
    /// </summary>
    public static bool RelaunchElevated(string? args = null)
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return false;
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = true,
            Verb = "runas",
            Arguments = args ?? string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)),
            WorkingDirectory = AppContext.BaseDirectory,
        };
        SingleInstance.Release();
        try
        {
            Process.Start(psi);
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            SingleInstance.TryAcquire();
            return false;
        }
        Application.Current?.Shutdown();
        return true;
    }

    private static bool CheckElevated()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (PlatformNotSupportedException)
        {
            return false;
        }
    }
}
