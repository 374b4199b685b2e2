using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Obtetec.Core;

/// <summary>
/// One running copy per user session, held by a named mutex for the life of the process.
/// </summary>
public static class SingleInstance
{
    private const string MutexName = @"Local\Obtetec.SingleInstance";
    private const string ShowEventName = @"Local\Obtetec.SingleInstance.Show";
    private static Mutex? _mutex;

    /// <summary>
    /// True when this process now holds the lock (or already did); false when another holder has it.
    /// </summary>
    public static bool TryAcquire()
    {
        if (_mutex != null) return true;
        Mutex m;
        bool created;
        // A lock held by an elevated copy cannot be opened without elevation: it is held all the same.
        try { m = new Mutex(true, MutexName, out created); }
        catch (UnauthorizedAccessException) { return false; }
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
    /// Calls show on a pool thread each time a later copy starts (ActivateExisting). The event
    /// grants this user full control, so copies with and without elevation can signal and share it.
    /// </summary>
    public static void ListenForShow(Action show)
    {
        var security = new EventWaitHandleSecurity();
        security.AddAccessRule(new EventWaitHandleAccessRule(WindowsIdentity.GetCurrent().User!,
            EventWaitHandleRights.FullControl, AccessControlType.Allow));
        var signal = EventWaitHandleAcl.Create(false, EventResetMode.AutoReset, ShowEventName, out _, security);
        ThreadPool.RegisterWaitForSingleObject(signal, (_, _) => show(), null, Timeout.Infinite, executeOnlyOnce: false);
    }

    /// <summary>
    /// Asks the first copy to show its main window again, and lets it take the foreground.
    /// </summary>
    public static void ActivateExisting()
    {
        AllowSetForegroundWindow(AsfwAny);
        if (!EventWaitHandle.TryOpenExisting(ShowEventName, out var signal)) return;
        using (signal) signal.Set();
    }

    private const int AsfwAny = -1;

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);
}
