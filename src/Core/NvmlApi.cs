/*
 * Reads NVIDIA GPU values for device index 0 through P/Invoke into nvml.dll. Each public read runs
 * the same sequence under one shared lock: initialize NVML, get the device handle, query, then
 * shut down in finally. ReadGraphicsClockMhz turns any failure into 0. ReadOffsets returns an
 * OffsetRead that holds separate support flags for the graphics and memory clock offsets, plus the
 * first error text, formatted by Error.
 */
using System;
using System.Runtime.InteropServices;

namespace Obtetec.Core;

/// <summary>Small read-only NVML surface: graphics clock plus VfOffset capability/current.</summary>
public static class NvmlApi
{
    /// <summary>
    /// Both readers lock on this object, so one thread cannot run Shutdown while another thread is
    /// between Init and its queries.
    /// </summary>
    private static readonly object NvmlGate = new();

    private const string Nvml = "nvml.dll";

    [DllImport(Nvml, EntryPoint = "nvmlInit_v2")] private static extern int Init();
    [DllImport(Nvml, EntryPoint = "nvmlShutdown")] private static extern int Shutdown();
    [DllImport(Nvml, EntryPoint = "nvmlDeviceGetHandleByIndex_v2")] private static extern int GetHandle(uint index, out nint device);
    [DllImport(Nvml, EntryPoint = "nvmlDeviceGetGpcClkVfOffset")] private static extern int GetGpcOffset(nint device, out int offset);
    [DllImport(Nvml, EntryPoint = "nvmlDeviceGetGpcClkMinMaxVfOffset")] private static extern int GetGpcMinMax(nint device, out int min, out int max);
    [DllImport(Nvml, EntryPoint = "nvmlDeviceGetMemClkVfOffset")] private static extern int GetMemOffset(nint device, out int offset);
    [DllImport(Nvml, EntryPoint = "nvmlDeviceGetMemClkMinMaxVfOffset")] private static extern int GetMemMinMax(nint device, out int min, out int max);
    [DllImport(Nvml, EntryPoint = "nvmlDeviceGetClockInfo")] private static extern int GetClock(nint device, uint type, out uint mhz);
    [DllImport(Nvml, EntryPoint = "nvmlErrorString")] private static extern nint ErrorString(int code);

    public static int ReadGraphicsClockMhz()
    {
        lock (NvmlGate)
        {
            // This is set only after Init succeeds, so finally calls Shutdown only when there is a
            // successful Init to pair it with.
            var inited = false;
            try
            {
                // An Init failure, a handle failure, a clock failure and any exception (such as a
                // missing DLL) all return 0, so callers cannot tell "no reading" from any
                // particular cause.
                if (Init() != 0) return 0;
                inited = true;
                if (GetHandle(0, out var device) != 0) return 0;
                // mhz is unsigned; a value above int.MaxValue returns 0 instead of wrapping to a
                // negative int.
                return GetClock(device, 0, out var mhz) == 0 && mhz <= int.MaxValue ? (int)mhz : 0;
            }
            catch { return 0; }
            finally { if (inited) { try { Shutdown(); } catch { } } }
        }
    }

    /// <summary>
    /// Mutable result of ReadOffsets. Ok is true when at least one domain is supported. Error keeps
    /// the first failure text and can be non-empty even when Ok is true.
    /// </summary>
    public sealed class OffsetRead
    {
        public bool Ok;
        public int GpcOffset;
        public bool GpcSupported;
        public int GpcMin;
        public int GpcMax;
        public int MemOffset;
        public bool MemSupported;
        public int MemMin;
        public int MemMax;
        public string Error = "";
    }

    public static OffsetRead ReadOffsets()
    {
        lock (NvmlGate)
        {
            var result = new OffsetRead();
            var inited = false;
            try
            {
                var init = Init();
                if (init != 0)
                {
                    // When Init fails, the method returns at once with Ok false and every field
                    // still at its default.
                    result.Error = "nvmlInit_v2: " + Error(init);
                    return result;
                }
                inited = true;
                var handleError = GetHandle(0, out var device);
                if (handleError != 0)
                {
                    result.Error = "nvmlDeviceGetHandleByIndex_v2: " + Error(handleError);
                    return result;
                }

                var gpcError = GetGpcOffset(device, out var gpc);
                if (gpcError == 0)
                {
                    result.GpcSupported = true;
                    result.GpcOffset = gpc;
                    // A failed min/max query is ignored: the domain stays supported, and its range
                    // stays 0..0.
                    if (GetGpcMinMax(device, out var gMin, out var gMax) == 0)
                    {
                        result.GpcMin = gMin;
                        result.GpcMax = gMax;
                    }
                }
                else if (result.Error.Length == 0)
                {
                    // Error is written only while it is still empty, so a GPC failure is kept and
                    // a later memory failure does not overwrite it.
                    result.Error = "GpcClkVfOffset: " + Error(gpcError);
                }

                var memError = GetMemOffset(device, out var mem);
                if (memError == 0)
                {
                    result.MemSupported = true;
                    result.MemOffset = mem;
                    if (GetMemMinMax(device, out var mMin, out var mMax) == 0)
                    {
                        result.MemMin = mMin;
                        result.MemMax = mMax;
                    }
                }
                else if (result.Error.Length == 0)
                {
                    result.Error = "MemClkVfOffset: " + Error(memError);
                }

                // Example: GPC fails and memory succeeds, so Ok is true and Error still holds the
                // GPC message.
                result.Ok = result.GpcSupported || result.MemSupported;
                return result;
            }
            catch (Exception ex)
            {
                // An exception's message replaces any error text recorded earlier.
                result.Error = ex.Message;
                return result;
            }
            finally { if (inited) { try { Shutdown(); } catch { } } }
        }
    }

    /// <summary>
    /// Turns an NVML return code into text. It uses "NVML error &lt;code&gt;" when the pointer is
    /// null, when marshalling returns null, or when the call throws.
    /// </summary>
    private static string Error(int code)
    {
        try
        {
            var ptr = ErrorString(code);
            if (ptr != nint.Zero) return Marshal.PtrToStringAnsi(ptr) ?? "NVML error " + code;
        }
        catch { }
        return "NVML error " + code;
    }
}
