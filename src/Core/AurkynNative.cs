using System.Runtime.InteropServices;

namespace Obtetec.Core;

/// <summary>
/// user32 display-mode calls shared by AurkynDisplay (reading modes) and AurkynEngine (switching
/// them). Nothing here runs until a caller asks, so loading the type touches no native library.
/// </summary>
public static class AurkynNative
{
    /// <summary>Mode number that asks EnumDisplaySettings for the mode in use.</summary>
    public const int EnumCurrentSettings = -1;

    /// <summary>Mode number that asks EnumDisplaySettings for the mode saved in the registry.</summary>
    public const int EnumRegistrySettings = -2;

    public const uint DmPelsWidth = 0x00080000;
    public const uint DmPelsHeight = 0x00100000;
    public const uint DmDisplayFrequency = 0x00400000;

    /// <summary>ChangeDisplaySettingsEx result for a change that took effect.</summary>
    public const int DispChangeSuccessful = 0;

    private const uint AttachedToDesktop = 0x00000001;
    private const uint PrimaryDeviceFlag = 0x00000004;

    /// <summary>
    /// A display DEVMODE (the one DisplayAudit declares) with its Size set, ready for a call.
    /// </summary>
    internal static DisplayAudit.DevMode NewDevMode() => new() { Size = (ushort)Marshal.SizeOf<DisplayAudit.DevMode>() };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DisplayDevice
    {
        public int Cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public uint StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;

        public bool Attached => (StateFlags & AttachedToDesktop) != 0;
        public bool Primary => (StateFlags & PrimaryDeviceFlag) != 0;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, uint index, ref DisplayDevice info, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern bool EnumDisplaySettings(string? deviceName, int modeNum, ref DisplayAudit.DevMode devMode);

    /// <summary>
    /// A null mode with flags 0 returns the device to the mode saved in the registry.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern int ChangeDisplaySettingsEx(string? deviceName, ref DisplayAudit.DevMode devMode, nint hwnd, uint flags, nint param);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "ChangeDisplaySettingsExW")]
    public static extern int ChangeDisplaySettingsExReset(string? deviceName, nint devMode, nint hwnd, uint flags, nint param);

    /// <summary>
    /// The display adapters attached to the desktop, in system order. Empty when enumeration
    /// fails.
    /// </summary>
    public static List<DisplayDevice> AttachedDevices()
    {
        var list = new List<DisplayDevice>();
        try
        {
            for (uint i = 0; ; i++)
            {
                var info = new DisplayDevice { Cb = Marshal.SizeOf<DisplayDevice>() };
                if (!EnumDisplayDevices(null, i, ref info, 0)) break;
                if (info.Attached) list.Add(info);
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Device name of the primary display, e.g. \\.\DISPLAY1, or null when none is reported.
    /// </summary>
    public static string? PrimaryDevice() =>
        AttachedDevices().Where(d => d.Primary).Select(d => d.DeviceName).FirstOrDefault();
}
