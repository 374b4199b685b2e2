using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Obtetec.Core;

/// <summary>
/// One running copy per user session, held by a named mutex for the life of the process.
/// </summary>
public static class SingleInstance
{
    private const string MutexName = @"Local\Obtetec.SingleInstance";
    private static Mutex? _mutex;

    /// <summary>
    /// True when this process now holds the lock (or already did); false when another holder has it.
    /// </summary>
    public static bool TryAcquire()
    {
        if (_mutex != null) return true;
        var m = new Mutex(true, MutexName, out bool created);
        if (!created)
        {
            m.Dispose();
            return false;
        }
        _mutex = m;
        return true;
    }

    /// <summary>
    /// Lets the lock go, so a relaunched copy can take it before this one exits.
    /// </summary>
    internal static void Release()
    {
        if (_mutex == null) return;
        _mutex.ReleaseMutex();
        _mutex.Dispose();
        _mutex = null;
    }

    /// <summary>
    /// Restores and brings forward the main window of the first copy: its top-level, unowned,
    /// titled window, which is found even while hidden in the tray.
    /// </summary>
    public static void ActivateExisting()
    {
        var self = Process.GetCurrentProcess();
        foreach (var p in Process.GetProcessesByName(self.ProcessName))
        {
            if (p.Id == self.Id) continue;
            IntPtr found = IntPtr.Zero;
            EnumWindows((hwnd, _) =>
            {
                GetWindowThreadProcessId(hwnd, out uint pid);
                if (pid != p.Id || GetWindow(hwnd, GwOwner) != IntPtr.Zero || GetWindowTextLength(hwnd) == 0) return true;
                found = hwnd;
                return false;
            }, IntPtr.Zero);
            if (found == IntPtr.Zero) continue;
            ShowWindow(found, SwRestore);
            SetForegroundWindow(found);
            return;
        }
    }

    private const int SwRestore = 9;
    private const uint GwOwner = 4;

    private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr hwnd, uint cmd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hwnd, int cmd);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);
}
