/*
 * Reads and changes clock offsets and fan control on the first physical NVIDIA GPU through the
 * driver's nvapi64.dll. EnsureReady resolves function pointers by numeric id, initializes the
 * library and caches one GPU handle in static fields, and every public read or write calls it
 * first and returns early when it fails. Each native call gets a zeroed unmanaged buffer whose
 * first int is a version word: a revision in the upper bits ORed with the buffer size. Results are
 * read back at fixed byte offsets. Failures set LastError or an out error string and return a
 * negative status, and a -10 status clears the ready flag so the next call reinitializes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Obtetec.Core;

/// <summary>
/// Result of ReadOffsets for P0: current, minimum and maximum offsets in MHz for the core and
/// memory domains, converted from the driver's kHz values by integer division.
/// </summary>
public sealed class NvOffsetInfo
{
    /// <summary>
    /// True when core or memory is editable. When false, Error holds the reason and the numeric
    /// fields stay 0.
    /// </summary>
    public bool Supported;
    public string Error;

    /// <summary>
    /// Set only when a matching clock entry was found; the paired value and bound fields mean
    /// something only then.
    /// </summary>
    public bool CoreEditable;
    public bool MemoryEditable;
    public int Core;
    public int CoreMin;
    public int CoreMax;
    public int Memory;
    public int MemoryMin;
    public int MemoryMax;
}

/// <summary>
/// Fan state built by ReadFan. The per-fan lists are indexed by fan number and hold at most 8
/// entries.
/// </summary>
public sealed class NvFanInfo
{
    /// <summary>
    /// Ends up true only when the driver's supported byte is set and at least one fan and one
    /// control entry were reported.
    /// </summary>
    public bool Supported;
    public string Error = "";
    public int Count;
    public int ControlCount;
    /// <summary>
    /// Taken from the first control entry only. The setters write mode 1 for manual and mode 0 for
    /// auto.
    /// </summary>
    public int Mode;
    public int ControlLevel;
    public List<int> Rpm = new();
    public List<int> MinLevel = new();
    public List<int> MaxLevel = new();
    public List<int> Level = new();

    /// <summary>
    /// Min is the largest per-fan minimum and Max the largest per-fan maximum, or 100 when no fans
    /// were read. AvgRpm uses Math.Round's default round-to-even rule, so speeds of 1000 and 1001
    /// average 1000.5 and yield 1000.
    /// </summary>
    public int Min => MinLevel.Count > 0 ? MinLevel.Max() : 0;
    public int Max => MaxLevel.Count > 0 ? MaxLevel.Max() : 100;
    public int MaxRpm => Rpm.Count > 0 ? Rpm.Max() : 0;
    public int AvgRpm => Rpm.Count > 0 ? (int)Math.Round(Rpm.Average()) : 0;
}

/// <summary>
/// All state is static and shared by every caller. Private helpers dereference the delegates with !
/// and so rely on the EnsureReady check that each public method makes first.
/// </summary>
public static class NvGpuApi
{
    /// <summary>
    /// Buffer sizes in bytes, each paired with a version word that ORs a revision into the upper
    /// bits, so PstatesVersion is 0x20000 | 7416 = 138488. Every size is a multiple of 4, so the
    /// 4-byte zeroing loops cover each buffer exactly.
    /// </summary>
    private const int PstatesSize = 7416;
    /// <summary>
    /// Second pstates layout with revision 1, used only by SetMemoryOffset when it builds a buffer
    /// from scratch.
    /// </summary>
    private const uint PstatesVersion = 0x20000 | PstatesSize;
    private const int BoostPstatesSize = 7316;
    private const uint BoostPstatesVersion = 0x10000 | BoostPstatesSize;

    private const int FanInfoSize = 1580;
    private const uint FanInfoVersion = 0x00010000 | FanInfoSize;
    private const int FanStatusSize = 1704;
    private const uint FanStatusVersion = 0x00010000 | FanStatusSize;
    private const int FanControlSize = 1452;
    private const uint FanControlVersion = 0x00010000 | FanControlSize;
    private const int BoostMaskSize = 6188;
    private const uint BoostMaskVersion = 0x00010000 | BoostMaskSize;
    private const int BoostTableSize = 9248;
    private const uint BoostTableVersion = 0x00010000 | BoostTableSize;

    /// <summary>
    /// Pstates layout used by every reader and writer: P0's record starts at byte 20, clock entries
    /// begin 8 bytes into it and are 44 bytes apart, and each entry holds its delta at +12 and its
    /// minimum and maximum at +16 and +20, all in kHz. Clock entry 1 is at 20 + 8 + 44 = 72, with
    /// its delta at 84.
    /// </summary>
    private const int PstatesOffset = 20;
    private const int PstateStride = 456;
    private const int ClockOffset = 8;
    private const int ClockStride = 44;
    private const int ClockDeltaOffset = 12;
    // A boost-table entry holds its kHz delta at +20.
    private const int BoostEntryDeltaOffset = 20;
    /// <summary>
    /// Returns the address of a driver function for a numeric id, or zero when the id resolves to
    /// nothing. Every other native function is reached through this single export.
    /// </summary>
    [DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint QueryInterface(uint id);

    /// <summary>
    /// Taken only around initialization in EnsureReady.
    /// </summary>
    private static readonly object Gate = new();
    private static bool _ready;
    /// <summary>
    /// Handle of the first physical GPU from enumeration; every native call targets it.
    /// </summary>
    private static nint _gpu;
    /// <summary>
    /// Latest failure text; exposed by LastError and copied into out error strings.
    /// </summary>
    private static string _error = "";
    private static string _name = "";
    /// <summary>
    /// Bound in EnsureReady and left null when the driver returns no address for their id. Methods
    /// that need an optional one check it for null first.
    /// </summary>
    private static InitializeFn? _initialize;
    private static EnumPhysicalGpusFn? _enum;
    private static GetFullNameFn? _getName;
    private static GetPstatesFn? _getPstates;
    private static SetPstatesFn? _setPstates;
    private static FanInfoFn? _getFanInfo;
    private static FanStatusFn? _getFanStatus;
    private static FanControlFn? _getFanControl;
    private static FanControlFn? _setFanControl;
    private static BoostFn? _getBoostMask;
    private static BoostFn? _getBoostTable;
    private static BoostFn? _setBoostTable;

    public static string LastError => _error;
    public static string GpuName => _name;
    public static bool Ready => _ready;

    /// <summary>
    /// Returns true at once while _ready is set. After some call clears it on a -10 status, the
    /// next call resolves the pointers, initializes the library and enumerates the GPU again. Only
    /// the initialize, enumerate, name and get-pstates functions are required; fan and boost
    /// functions may stay null. Any failure, including a missing DLL, returns false with _error
    /// set.
    /// </summary>
    public static bool EnsureReady()
    {
        lock (Gate)
        {
            if (_ready) return true;
            // Cleared so an earlier attempt's message doesn't remain after a successful retry.
            _error = "";
            try
            {
                _initialize = GetFn<InitializeFn>(0x0150E828);
                _enum = GetFn<EnumPhysicalGpusFn>(0xE5AC921F);
                _getName = GetFn<GetFullNameFn>(0xCEEE8E9F);
                _getPstates = GetFn<GetPstatesFn>(0x6FF81213);
                _setPstates = GetFn<SetPstatesFn>(0x0F4DAE6B);
                _getFanInfo = GetFn<FanInfoFn>(0xFB85B01E);
                _getFanStatus = GetFn<FanStatusFn>(0x35AED5E8);
                _getFanControl = GetFn<FanControlFn>(0x814B209F);
                _setFanControl = GetFn<FanControlFn>(0xA58971A5);
                _getBoostMask = GetFn<BoostFn>(0x507B4B59);
                _getBoostTable = GetFn<BoostFn>(0x23F1B133);
                _setBoostTable = GetFn<BoostFn>(0x0733E009);

                if (_initialize == null || _enum == null || _getName == null || _getPstates == null)
                {
                    _error = "NVAPI 核心函数不可用";
                    return false;
                }

                // Initialization must succeed before enumeration; a nonzero status becomes _error
                // and stops here.
                int status = _initialize();
                if (status != 0) { _error = StatusText(status); return false; }

                // Room for 64 handles. Enumeration fills the array and reports a count, and only
                // the handle at offset 0 is kept.
                nint handles = Marshal.AllocHGlobal(nint.Size * 64);
                try
                {
                    status = _enum(handles, out int count);
                    if (status != 0 || count <= 0)
                    {
                        _error = status != 0 ? StatusText(status) : "未找到 NVIDIA 物理 GPU";
                        return false;
                    }
                    _gpu = Marshal.ReadIntPtr(handles, 0);
                }
                finally { Marshal.FreeHGlobal(handles); }

                _name = ReadName();
                // Set last, so a failure anywhere above leaves the API unready and the next call
                // tries again.
                _ready = true;
                return true;
            }
            catch (DllNotFoundException)
            {
                _error = "未找到 nvapi64.dll";
            }
            catch (Exception ex)
            {
                _error = ex.Message;
            }
            return false;
        }
    }

    /// <summary>
    /// Returns null instead of throwing for an unresolved id, which lets EnsureReady decide which
    /// missing functions are fatal.
    /// </summary>
    private static T? GetFn<T>(uint id) where T : Delegate
    {
        nint ptr = QueryInterface(id);
        return ptr == nint.Zero ? null : Marshal.GetDelegateForFunctionPointer<T>(ptr);
    }

    /// <summary>
    /// Fills a zeroed 64-byte buffer through the name function and decodes the bytes before the
    /// first NUL as UTF-8, then trims spaces. A failing call yields an empty name, not an error, so
    /// initialization still succeeds.
    /// </summary>
    private static string ReadName()
    {
        nint buffer = Marshal.AllocHGlobal(64);
        try
        {
            // Zeroing makes every unwritten byte a terminator. If all 64 bytes are non-zero, the
            // copy loop simply stops at the buffer end.
            for (int i = 0; i < 64; i++) Marshal.WriteByte(buffer, i, 0);
            if (_getName!(_gpu, buffer) != 0) return "";
            var bytes = new byte[64];
            int len = 0;
            for (int i = 0; i < 64; i++)
            {
                byte b = Marshal.ReadByte(buffer, i);
                if (b == 0) break;
                bytes[len++] = b;
            }
            return Encoding.UTF8.GetString(bytes, 0, len).Trim();
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Returns null when initialization or the driver read fails, with LastError giving the reason.
    /// Otherwise it returns a parsed result whose Supported flag may still be false.
    /// </summary>
    public static NvOffsetInfo? ReadOffsets()
    {
        if (!EnsureReady()) return null;
        nint info = ReadPstatesBuffer();
        if (info == nint.Zero) return null;
        try
        {
            return ParseOffsets(info);
        }
        finally
        {
            Marshal.FreeHGlobal(info);
        }
    }

    /// <summary>
    /// On success, returns a filled buffer that the caller owns and must free with FreeHGlobal. On
    /// a driver failure it frees the buffer itself, sets _error and returns zero. A -10 status also
    /// clears _ready so the next EnsureReady starts over.
    /// </summary>
    private static nint ReadPstatesBuffer()
    {
        nint info = Marshal.AllocHGlobal(PstatesSize);
        try
        {
            for (int i = 0; i < PstatesSize; i += 4) Marshal.WriteInt32(info, i, 0);
            Marshal.WriteInt32(info, 0x0, (int)PstatesVersion);
            int status = _getPstates!(_gpu, info);
            if (status != 0)
            {
                _error = StatusText(status);
                if (status == -10) _ready = false;
                Marshal.FreeHGlobal(info);
                return 0;
            }
            return info;
        }
        catch { Marshal.FreeHGlobal(info); throw; }
    }

    /// <summary>
    /// The pstate count is at 0x8 and the clock count at 0xC, and bit 0 of the int at P0's offset +
    /// 4 marks P0 as editable. Domain 0 fills the core fields and domain 4 the memory fields; other
    /// domains are ignored, and a later entry with the same domain overwrites an earlier one.
    /// </summary>
    private static NvOffsetInfo ParseOffsets(nint info)
    {
        var result = new NvOffsetInfo { Supported = false, Error = "" };
        int pstateCount = Marshal.ReadInt32(info, 0x8);
        int clockCount = Marshal.ReadInt32(info, 0xC);
        if (pstateCount <= 0) { result.Error = "GPU 没有可读的 P-State"; return result; }

        int p0 = PstatesOffset;
        if ((Marshal.ReadInt32(info, p0 + 4) & 1) == 0) { result.Error = "P0 不可编辑"; return result; }

        // At most 8 entries are examined, whatever clockCount says. For i = 2 the entry starts at
        // 20 + 8 + 88 = 116, with its delta at 128 and its bounds at 132 and 136.
        for (int i = 0; i < clockCount && i < 8; i++)
        {
            int clock = p0 + ClockOffset + i * ClockStride;
            int domain = Marshal.ReadInt32(info, clock);
            // Integer division truncates toward zero, so -1500 kHz becomes -1 MHz.
            int current = Marshal.ReadInt32(info, clock + ClockDeltaOffset) / 1000;
            int min = Marshal.ReadInt32(info, clock + ClockDeltaOffset + 4) / 1000;
            int max = Marshal.ReadInt32(info, clock + ClockDeltaOffset + 8) / 1000;

            if (domain == 0)
            {
                result.Core = current; result.CoreMin = min; result.CoreMax = max; result.CoreEditable = true;
            }
            else if (domain == 4)
            {
                result.Memory = current; result.MemoryMin = min; result.MemoryMax = max; result.MemoryEditable = true;
            }
        }

        result.Supported = result.CoreEditable || result.MemoryEditable;
        if (!result.Supported) result.Error = "没有可编辑的核心/显存时钟条目";
        return result;
    }

    /// <summary>
    /// Writes a memory delta without reading the current state: it builds a fresh revision-1 buffer
    /// holding only P0 with one domain-4 clock entry. The input is checked against fixed bounds,
    /// not the driver's reported range. Returns 0 on success, -1 for setup failures or exceptions,
    /// -104 when the set function is missing, -5 for out-of-range input, or otherwise the driver's
    /// status.
    /// </summary>
    public static int SetMemoryOffset(int mhz, out string error)
    {
        error = "";
        if (!EnsureReady()) { error = _error; return -1; }
        if (_setPstates == null) { error = "此驱动没有暴露 SetPstates20 写接口"; return -104; }
        // For example, 500 passes and is sent as 500000 kHz, while 3500 is rejected before any
        // buffer is allocated.
        if (mhz < -1000 || mhz > 3000) { error = $"显存偏移超出驱动范围（-1000 ~ +3000 MHz）：{mhz}"; return -5; }

        nint info = Marshal.AllocHGlobal(BoostPstatesSize);
        try
        {
            for (int i = 0; i < BoostPstatesSize; i += 4) Marshal.WriteInt32(info, i, 0);
            Marshal.WriteInt32(info, 0x0, (int)BoostPstatesVersion);
            // Counts of 1 describe a buffer with exactly one pstate record and one clock entry,
            // the ones written below.
            Marshal.WriteInt32(info, 8, 1); // pstateCount
            Marshal.WriteInt32(info, 12, 1); // clockCount
            Marshal.WriteInt32(info, PstatesOffset, 0); // P0

            // Clock entry 0 of P0 starts at 20 + 8 = 28, with its delta at 40.
            int entry = PstatesOffset + ClockOffset; // clocks[0]
            Marshal.WriteInt32(info, entry, 4); // Memory
            Marshal.WriteInt32(info, entry + ClockDeltaOffset, checked(mhz * 1000));

            int status = _setPstates!(_gpu, info);
            if (status != 0)
            {
                _error = StatusText(status);
                error = _error;
                if (status == -10) _ready = false;
                return status;
            }
            return 0;
        }
        catch (Exception ex)
        {
            error = ex.Message; return -1;
        }
        finally { Marshal.FreeHGlobal(info); }
    }

    /// <summary>
    /// Reads the current pstates, patches the core and/or memory delta in place and sends the same
    /// buffer back, so other fields keep the values the driver reported. A null argument leaves
    /// that domain untouched. Both values are validated before the single driver write, so an
    /// out-of-range memory value also cancels a valid core change. No exception is caught here; the
    /// buffer is freed and the exception reaches the caller.
    /// </summary>
    public static int SetOffsets(int? coreMhz, int? memoryMhz, out string error)
    {
        error = "";
        if (!EnsureReady()) { error = _error; return -1; }
        if (_setPstates == null) { error = "此驱动没有暴露 SetPstates20 写接口"; return -104; }
        nint info = ReadPstatesBuffer();
        if (info == nint.Zero) { error = _error; return -1; }
        try
        {
            int pstateCount = Marshal.ReadInt32(info, 0x8);
            int clockCount = Marshal.ReadInt32(info, 0xC);
            if (pstateCount <= 0) { error = "GPU 没有可写的 P-State"; return -5; }

            int p0 = PstatesOffset;
            if ((Marshal.ReadInt32(info, p0 + 4) & 1) == 0) { error = "P0 不可编辑，驱动拒绝了写入口"; return -158; }

            int coreClock = -1, memoryClock = -1;
            // Only locates the entry offsets. coreClock and memoryClock stay -1 when a domain is
            // absent, and WriteOneClock treats that as an error only if a value was requested for
            // it.
            for (int i = 0; i < clockCount && i < 8; i++)
            {
                int clock = p0 + ClockOffset + i * ClockStride;
                int domain = Marshal.ReadInt32(info, clock);
                if (domain == 0) coreClock = clock;
                else if (domain == 4) memoryClock = clock;
            }

            int status = WriteOneClock(info, coreClock, coreMhz, "核心");
            if (status != 0) { error = _error; return status; }
            status = WriteOneClock(info, memoryClock, memoryMhz, "显存");
            if (status != 0) { error = _error; return status; }

            // The pstate count is reduced to 1 so the submitted buffer describes P0 alone.
            Marshal.WriteInt32(info, 0x8, 1);

            status = _setPstates!(_gpu, info);
            if (status != 0)
            {
                _error = StatusText(status);
                error = _error;
                if (status == -10) _ready = false;
                return status;
            }
            return 0;
        }
        finally { Marshal.FreeHGlobal(info); }
    }

    /// <summary>
    /// Checks a requested MHz value against the entry's own minimum and maximum and writes it back
    /// in kHz. Returns 0 when no value is requested, -104 when a value is requested for a missing
    /// entry, and -5 when it is out of range, setting _error in both failure cases. With bounds of
    /// -200000 and 1000000 kHz, 1200 MHz is rejected and 1000 is written as 1000000.
    /// </summary>
    private static int WriteOneClock(nint info, int clock, int? valueMhz, string label)
    {
        if (clock < 0)
        {
            if (valueMhz == null) return 0;
            _error = "没有找到" + label + "时钟条目";
            return -104;
        }
        if (valueMhz == null) return 0;

        int min = Marshal.ReadInt32(info, clock + ClockDeltaOffset + 4) / 1000;
        int max = Marshal.ReadInt32(info, clock + ClockDeltaOffset + 8) / 1000;
        if (valueMhz.Value < min || valueMhz.Value > max) { _error = $"{label}偏移超出驱动范围（{min} ~ {max} MHz）"; return -5; }

        Marshal.WriteInt32(info, clock + ClockDeltaOffset, valueMhz.Value * 1000);
        return 0;
    }

    /// <summary>
    /// Queries the info, status and control structures and merges them into one NvFanInfo. The
    /// result is never null: on any failure Supported is false and Error holds the reason. The
    /// finally block frees all three buffers, including on the early return for missing functions.
    /// </summary>
    public static NvFanInfo ReadFan()
    {
        var result = new NvFanInfo { Error = "" };
        if (!EnsureReady()) { result.Error = _error; return result; }

        nint info = Marshal.AllocHGlobal(FanInfoSize);
        nint status = Marshal.AllocHGlobal(FanStatusSize);
        nint control = Marshal.AllocHGlobal(FanControlSize);
        try
        {
            for (int i = 0; i < FanInfoSize; i += 4) Marshal.WriteInt32(info, i, 0);
            for (int i = 0; i < FanStatusSize; i += 4) Marshal.WriteInt32(status, i, 0);
            for (int i = 0; i < FanControlSize; i += 4) Marshal.WriteInt32(control, i, 0);
            Marshal.WriteInt32(info, 0, (int)FanInfoVersion);
            Marshal.WriteInt32(status, 0, (int)FanStatusVersion);
            Marshal.WriteInt32(control, 0, (int)FanControlVersion);

            if (_getFanInfo == null || _getFanStatus == null || _getFanControl == null)
            {
                result.Error = "风扇控制函数不可用";
                return result;
            }

            int infoStatus = _getFanInfo(_gpu, info);
            int statusStatus = _getFanStatus(_gpu, status);
            int controlStatus = _getFanControl(_gpu, control);
            // All three calls run before the check. The message comes from the first nonzero
            // status in info, status, control order, and a -10 from any of them clears _ready.
            if (infoStatus != 0 || statusStatus != 0 || controlStatus != 0)
            {
                if (infoStatus == -10 || statusStatus == -10 || controlStatus == -10) _ready = false;
                result.Error = StatusText(infoStatus != 0 ? infoStatus : statusStatus != 0 ? statusStatus : controlStatus);
                return result;
            }

            result.Supported = Marshal.ReadByte(info, 0x4) != 0;
            result.Count = Marshal.ReadInt32(status, 0x4);
            result.ControlCount = Marshal.ReadInt32(control, 0x8);
            // Clamped to 8, the most entries these loops and the setters read or write.
            if (result.Count > 8) result.Count = 8;
            if (result.ControlCount > 8) result.ControlCount = 8;

            for (int i = 0; i < result.Count; i++)
            {
                // Per-fan status entries start at 0x28 and are 0x34 bytes apart. Fan 1 is at 0x5C,
                // with its rpm at 0x60 and its level at 0x6C.
                int offset = 0x28 + i * 0x34;
                result.Rpm.Add(Marshal.ReadInt32(status, offset + 4));
                result.MinLevel.Add(Marshal.ReadInt32(status, offset + 8));
                result.MaxLevel.Add(Marshal.ReadInt32(status, offset + 0xC));
                result.Level.Add(Marshal.ReadInt32(status, offset + 0x10));
            }

            if (result.ControlCount > 0)
            {
                // Only the first control entry, at 0x2C, is read. Its level at +0x4 and mode at
                // +0x8 are the same fields the setters write.
                const int entryOffset = 0x2C;
                result.ControlLevel = Marshal.ReadInt32(control, entryOffset + 0x4);
                result.Mode = Marshal.ReadInt32(control, entryOffset + 0x8);
            }

            result.Supported = result.Supported && result.Count > 0 && result.ControlCount > 0;
            if (!result.Supported && result.Error.Length == 0)
                result.Error = "此卡没有可写风扇通道";
            return result;
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(info);
            Marshal.FreeHGlobal(status);
            Marshal.FreeHGlobal(control);
        }
    }

    /// <summary>
    /// Reads the current control structure, sets level and mode 1 on each reported channel up to 8,
    /// and writes the whole structure back, so other entry fields keep their driver values. The
    /// percent is clamped first: 150 becomes 100 and -5 becomes 0.
    /// </summary>
    public static int SetFanManual(int percent, out string error)
    {
        error = "";
        if (!EnsureReady()) { error = _error; return -1; }
        if (_setFanControl == null) { error = "此驱动没有暴露风扇写接口"; return -104; }
        if (percent < 0) percent = 0;
        if (percent > 100) percent = 100;

        nint control = Marshal.AllocHGlobal(FanControlSize);
        try
        {
            for (int i = 0; i < FanControlSize; i += 4) Marshal.WriteInt32(control, i, 0);
            Marshal.WriteInt32(control, 0, (int)FanControlVersion);

            int status = _getFanControl!(_gpu, control);
            if (status != 0)
            {
                error = StatusText(status);
                return status;
            }

            int count = Marshal.ReadInt32(control, 0x8);
            if (count <= 0) { error = "没有可写风扇通道"; return -104; }

            for (int i = 0; i < count && i < 8; i++)
            {
                // Control entries are 0x2C bytes apart starting at 0x2C. Channel 1 is at 0x58,
                // with its level at 0x5C and its mode at 0x60.
                int entryOffset = 0x2C + i * 0x2C;
                Marshal.WriteInt32(control, entryOffset + 0x4, percent);
                Marshal.WriteInt32(control, entryOffset + 0x8, 1); // MANUAL
            }

            status = _setFanControl(_gpu, control);
            if (status != 0)
            {
                error = StatusText(status);
                if (status == -10) _ready = false;
                return status;
            }
            return 0;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return -1;
        }
        finally
        {
            Marshal.FreeHGlobal(control);
        }
    }

    /// <summary>
    /// Same read-modify-write as SetFanManual, but writes level 0 and mode 0, the value marked
    /// AUTO, into each channel up to 8.
    /// </summary>
    public static int SetFanAuto(out string error)
    {
        error = "";
        if (!EnsureReady()) { error = _error; return -1; }
        if (_setFanControl == null) { error = "此驱动没有暴露风扇写接口"; return -104; }

        nint control = Marshal.AllocHGlobal(FanControlSize);
        try
        {
            for (int i = 0; i < FanControlSize; i += 4) Marshal.WriteInt32(control, i, 0);
            Marshal.WriteInt32(control, 0, (int)FanControlVersion);

            int status = _getFanControl!(_gpu, control);
            if (status != 0)
            {
                error = StatusText(status);
                return status;
            }

            int count = Marshal.ReadInt32(control, 0x8);
            if (count <= 0) { error = "没有可写风扇通道"; return -104; }

            for (int i = 0; i < count && i < 8; i++)
            {
                int entryOffset = 0x2C + i * 0x2C;
                Marshal.WriteInt32(control, entryOffset + 0x4, 0);
                Marshal.WriteInt32(control, entryOffset + 0x8, 0); // AUTO
            }

            status = _setFanControl(_gpu, control);
            if (status != 0)
            {
                error = StatusText(status);
                if (status == -10) _ready = false;
                return status;
            }
            return 0;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return -1;
        }
        finally
        {
            Marshal.FreeHGlobal(control);
        }
    }

    /// <summary>
    /// Returns the delta of the first enabled boost entry of type 0. Returns null with error set
    /// when the table read fails or no such entry exists.
    /// </summary>
    public static int? ReadBoostCoreOffset(out string error)
    {
        var entries = ReadBoostEntries(out error);
        if (entries == null) return null;
        var core = entries.FirstOrDefault(e => e.Type == 0);
        if (core == null)
        {
            error = "ClockBoostTable 没有启用的图形时钟条目";
            return null;
        }
        return core.DeltaMhz;
    }

    /// <summary>
    /// Same as the core reader, but for the first enabled entry of type 4.
    /// </summary>
    public static int? ReadBoostMemoryOffset(out string error)
    {
        var entries = ReadBoostEntries(out error);
        if (entries == null) return null;
        var memory = entries.FirstOrDefault(e => e.Type == 4);
        if (memory == null)
        {
            error = "ClockBoostTable 没有启用的显存时钟条目";
            return null;
        }
        return memory.DeltaMhz;
    }

    /// <summary>
    /// Checks mhz against the P0 core range from ReadOffsets. It then fetches the boost mask, seeds
    /// the table request from it, reads the table, sets the delta of every enabled type-0 entry,
    /// and writes the table back. Finally it reads back through ReadBoostCoreOffset and requires
    /// the first such entry to equal mhz. Returns 0 or a negative status, and any exception becomes
    /// -5.
    /// </summary>
    public static int SetBoostCoreOffset(int mhz, out string error)
    {
        error = "";
        if (!EnsureReady()) { error = _error; return -1; }
        if (_getBoostMask == null || _getBoostTable == null || _setBoostTable == null)
        { error = "此驱动没有暴露 ClockBoostTable 写接口"; return -104; }
        var info = ReadOffsets();
        // If only memory is editable, CoreMin and CoreMax stay 0, so only an offset of 0 passes
        // the range check.
        if (info == null || !info.Supported) { error = info?.Error ?? "无法读取核心偏移范围"; return -5; }
        if (mhz < info.CoreMin || mhz > info.CoreMax) { error = $"核心偏移超出驱动范围（{info.CoreMin} ~ +{info.CoreMax} MHz）"; return -5; }

        nint maskInfo = Marshal.AllocHGlobal(BoostMaskSize);
        nint tableInfo = Marshal.AllocHGlobal(BoostTableSize);
        try
        {
            for (int i = 0; i < BoostMaskSize; i += 4) Marshal.WriteInt32(maskInfo, i, 0);
            for (int i = 0; i < BoostTableSize; i += 4) Marshal.WriteInt32(tableInfo, i, 0);
            Marshal.WriteInt32(maskInfo, 0, (int)BoostMaskVersion);
            Marshal.WriteInt32(tableInfo, 0, (int)BoostTableVersion);
            int status = _getBoostMask!(_gpu, maskInfo);
            if (status != 0) { error = StatusText(status); return status; }
            // Copies the 16 ints at bytes 4 through 67 from the mask into the table request before
            // reading the table. Entries in both buffers begin right after them, at byte 68.
            for (int i = 0; i < 16; i++) Marshal.WriteInt32(tableInfo, 4 + i * 4, Marshal.ReadInt32(maskInfo, 4 + i * 4));

            status = _getBoostTable!(_gpu, tableInfo);
            if (status != 0) { error = StatusText(status); return status; }

            int enabled = 0;
            // Mask entries are 24 bytes apart, with the byte at +4 marking an entry enabled; table
            // entries are 36 bytes apart, with the type first. For i = 2 these are mask byte 120
            // and table entry 140, whose delta is at 160.
            for (int i = 0; i < 255; i++)
            {
                int enabledOffset = 68 + i * 24;
                int entryOffset = 68 + i * 36;
                if (Marshal.ReadByte(maskInfo, enabledOffset + 4) == 0) continue;
                int type = Marshal.ReadInt32(tableInfo, entryOffset);
                if (type != 0) continue; // ClockDomain::Graphics only.
                Marshal.WriteInt32(tableInfo, entryOffset + BoostEntryDeltaOffset, mhz * 1000);
                enabled++;
            }
            if (enabled == 0) { error = "ClockBoostTable 没有启用的图形时钟条目"; return -5; }

            status = _setBoostTable!(_gpu, tableInfo);
            if (status != 0)
            {
                error = StatusText(status);
                if (status == -10) _ready = false;
                return status;
            }

            // The read-back compares whole MHz after integer division, so a requested 150 passes
            // when the driver keeps 150000 kHz.
            int? verify = ReadBoostCoreOffset(out var verifyError);
            if (verify == null) { error = "写入后回读失败：" + verifyError; return -5; }
            if (verify.Value != mhz)
            {
                error = $"ClockBoostTable 回读为 {verify.Value} MHz，与请求的 {mhz} MHz 不一致";
                return -5;
            }
            return 0;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return -5;
        }
        finally
        {
            Marshal.FreeHGlobal(maskInfo);
            Marshal.FreeHGlobal(tableInfo);
        }
    }

    /// <summary>
    /// One enabled boost-table row: its position among the 255 rows scanned, its type as read from
    /// the table (0 and 4 are what the readers look for), and its delta in whole MHz.
    /// </summary>
    public sealed class BoostEntry
    {
        public int Index;
        public int Type;
        public int DeltaMhz;
    }

    /// <summary>
    /// Reads the mask and table the same way SetBoostCoreOffset does and returns one entry per
    /// enabled row, in index order. An empty list means no row is enabled. Returns null with error
    /// set on any failure or exception.
    /// </summary>
    public static List<BoostEntry>? ReadBoostEntries(out string error)
    {
        error = "";
        if (!EnsureReady()) { error = _error; return null; }
        if (_getBoostMask == null || _getBoostTable == null)
        { error = "此驱动没有暴露 ClockBoostTable 读接口"; return null; }

        nint maskInfo = Marshal.AllocHGlobal(BoostMaskSize);
        nint tableInfo = Marshal.AllocHGlobal(BoostTableSize);
        try
        {
            for (int i = 0; i < BoostMaskSize; i += 4) Marshal.WriteInt32(maskInfo, i, 0);
            for (int i = 0; i < BoostTableSize; i += 4) Marshal.WriteInt32(tableInfo, i, 0);
            Marshal.WriteInt32(maskInfo, 0, (int)BoostMaskVersion);
            Marshal.WriteInt32(tableInfo, 0, (int)BoostTableVersion);
            int status = _getBoostMask!(_gpu, maskInfo);
            if (status != 0) { error = StatusText(status); return null; }
            for (int i = 0; i < 16; i++) Marshal.WriteInt32(tableInfo, 4 + i * 4, Marshal.ReadInt32(maskInfo, 4 + i * 4));
            status = _getBoostTable!(_gpu, tableInfo);
            if (status != 0) { error = StatusText(status); return null; }

            var result = new List<BoostEntry>();
            for (int i = 0; i < 255; i++)
            {
                int enabledOffset = 68 + i * 24;
                int entryOffset = 68 + i * 36;
                if (Marshal.ReadByte(maskInfo, enabledOffset + 4) == 0) continue;
                result.Add(new BoostEntry
                {
                    Index = i,
                    Type = Marshal.ReadInt32(tableInfo, entryOffset),
                    DeltaMhz = Marshal.ReadInt32(tableInfo, entryOffset + BoostEntryDeltaOffset) / 1000,
                });
            }
            return result;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(maskInfo);
            Marshal.FreeHGlobal(tableInfo);
        }
    }

    /// <summary>
    /// Maps driver status codes to the messages used throughout this class. An unlisted code
    /// becomes the generic text followed by the number, for example -12.
    /// </summary>
    public static string StatusText(int status) => status switch
    {
        0 => "OK",
        -1 => "NVAPI 内部错误",
        -3 => "驱动未实现该接口",
        -5 => "参数无效",
        -6 => "未找到 NVIDIA 设备",
        -8 => "GPU 句柄无效",
        -9 => "结构体版本不兼容",
        -10 => "GPU 句柄已失效（可能刚切换过显示模式）",
        -137 => "需要管理员权限",
        -158 => "驱动拒绝写入该设置",
        -104 => "当前 GPU 不支持该功能",
        _ => "NVAPI 错误 " + status,
    };

    /// <summary>
    /// Every native signature uses cdecl and returns an int status, where 0 means success. The
    /// pointer arguments are the caller-allocated buffers laid out above.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int InitializeFn();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int EnumPhysicalGpusFn(nint handles, out int count);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetFullNameFn(nint gpu, nint name);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetPstatesFn(nint gpu, nint info);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SetPstatesFn(nint gpu, nint info);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FanInfoFn(nint gpu, nint info);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FanStatusFn(nint gpu, nint info);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FanControlFn(nint gpu, nint info);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int BoostFn(nint gpu, nint info);
}
