/*
 * Reports whether the foreground window covers the whole primary screen, using user32 calls.
 * Desktop shell windows and this process's own windows never count, and any failure reads as not
 * fullscreen.
 */
using System.Runtime.InteropServices;

namespace Obtetec.Core;

/// <summary>游戏感知：前台是否全屏窗口（不绑某款游戏，通用）。</summary>
public static class GameWatch
{
    /// <summary>
    /// Matches the Win32 RECT layout: four ints in the order left, top, right, bottom.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hWnd, out RECT rect);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint hWnd, System.Text.StringBuilder className, int maxCount);

    /// <summary>前台窗口是否铺满整屏（关菜单/推送/耗资源项保帧；不绑某款游戏）。</summary>
    public static bool FullscreenAppRunning()
    {
        try
        {
            nint h = GetForegroundWindow(); if (h == IntPtr.Zero) return false;
            var cls = new System.Text.StringBuilder(64);
            GetClassName(h, cls, cls.Capacity);
            if (cls.ToString() is "Progman" or "WorkerW") return false;       // 桌面
            GetWindowThreadProcessId(h, out uint pid);
            if ((int)pid == Environment.ProcessId) return false;             // 自己
            if (!GetWindowRect(h, out var r)) return false;
            // Indices 0 and 1 are SM_CXSCREEN and SM_CYSCREEN, the primary monitor's size in
            // pixels.
            int sw = GetSystemMetrics(0), sh = GetSystemMetrics(1);
            if (sw <= 0 || sh <= 0) return false;
            // Edges may reach or pass the screen bounds. On a 1920x1080 screen, a window spanning
            // (0,0) to (1920,1080) counts, but one ending at (1920,1040) does not.
            return r.Left <= 0 && r.Top <= 0 && r.Right >= sw && r.Bottom >= sh;
        }
        catch { return false; }
    }
}
