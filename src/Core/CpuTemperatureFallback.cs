/*
 * Produces a fallback CPU temperature in whole degrees Celsius. It tries, in a fixed order, three
 * named shared-memory maps published by other monitoring tools and then WMI thermal queries, and
 * returns the first value strictly between 1 and 125. Read clears LastSource and then sets it to
 * the label of whichever source answered, so a caller should read LastSource right after Read. The
 * shared-memory readers copy the mapped region into a byte array through ReadShared and decode it
 * with ReadStruct or ReadAnsi, checking every offset against the copied length. The WMI result is
 * held in static fields so that polling does not query WMI on every call.
 */
using System.IO.MemoryMappedFiles;
using System.Management;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Obtetec.Core;

/// <summary>
/// 从 HWiNFO / Afterburner / AIDA64 / WMI 读取 CPU 温度（LHM 之外的后备路径）。
/// </summary>
internal static class CpuTemperatureFallback
{
    /// <summary>
    /// Earliest UTC time at which ReadAcpiWmiCached may query WMI again; MinValue makes the first
    /// call query at once.
    /// </summary>
    private static DateTime _acpiRetryAt = DateTime.MinValue;
    /// <summary>
    /// Last WMI result, returned unchanged (null included) until _acpiRetryAt passes.
    /// </summary>
    private static int? _acpiCached;

    /// <summary>本次读取采用的后备来源；为空表示没有后备温度。</summary>
    public static string LastSource { get; private set; } = "";

    /// <summary>轮询用：无 LHM 时依次试其他软件读回、ACPI。</summary>
    public static int? Read()
    {
        // Cleared first so that a null return never leaves an earlier call's source label behind.
        LastSource = "";
        var hw = ReadHwinfo();
        if (hw is not null) {
            LastSource = "HWiNFO";
            return hw;
        }
        var ab = ReadAfterburner();
        if (ab is not null) {
            LastSource = "MSI Afterburner";
            return ab;
        }
        var aida = ReadAida64();
        if (aida is not null) {
            LastSource = "AIDA64";
            return aida;
        }
        var acpi = ReadAcpiWmiCached();
        if (acpi is not null) {
            LastSource = "ACPI";
            return acpi;
        }
        return null;
    }

    private static int? ReadAcpiWmiCached()
    {
        // Inside the retry window the cached value is returned even when it is null, so a missing
        // sensor is not re-queried on every poll.
        if (DateTime.UtcNow < _acpiRetryAt)
            return _acpiCached;
        _acpiCached = ReadAcpiWmi();
        // A hit is refreshed after 15 seconds and a miss only after 60; for example, a null at t=0
        // keeps being returned until t=60 s.
        _acpiRetryAt = DateTime.UtcNow.AddSeconds(_acpiCached is not null ? 15 : 60);
        return _acpiCached;
    }

    // HWiNFO 共享内存：扫描传感器 CPU Package / CPU (Tctl) / Core max
    private static int? ReadHwinfo()
    {
        // Copies at most 4 MiB of the map; a buffer shorter than the header means there is no
        // usable data.
        var buf = ReadShared("HWiNFO_SENSORS_SHARED_MEM2", 4 * 1024 * 1024);
        if (buf == null || buf.Length < Marshal.SizeOf<HwinfoHeader>()) return null;

        var h = ReadStruct<HwinfoHeader>(buf, 0);
        // Rejects the map unless the header carries the expected signature and both counts are
        // nonzero.
        if (h.Signature != 0x53695748 /* 'HWiS' */ ||
            h.SensorCount == 0 || h.ReadingCount == 0) return null;
        // Strides smaller than the managed struct layouts would make ReadStruct read past an
        // element, so such headers are rejected; larger strides are allowed and their extra bytes
        // are skipped.
        if (h.SensorSize < (uint)Marshal.SizeOf<HwinfoSensor>() ||
            h.ReadingSize < (uint)Marshal.SizeOf<HwinfoReading>()) return null;

        // Names are stored by position so a reading can find its parent sensor through
        // SensorIndex; at most 256 are collected.
        var sensorNames = new List<string>((int)Math.Min(h.SensorCount, 256));
        for (uint i = 0; i < h.SensorCount && i < 256; i++) {
            // The offset is computed in long so the uint product cannot overflow; the loop stops
            // at the first element that would run past the copied buffer.
            long off = h.SensorOffset + i * (long)h.SensorSize;
            if (off < 0 || off + h.SensorSize > buf.Length) break;
            var s = ReadStruct<HwinfoSensor>(buf, (int)off);
            // The user-assigned name is used when it is nonempty, otherwise the original name.
            sensorNames.Add(string.IsNullOrEmpty(s.NameUser) ? s.NameOrig ?? "" : s.NameUser);
        }

        int best = -1;
        int bestScore = 0;
        // Scans up to 4096 readings and keeps only the one with the highest label score; on a tie
        // the earlier reading stays.
        for (uint i = 0; i < h.ReadingCount && i < 4096; i++) {
            long off = h.ReadingOffset + i * (long)h.ReadingSize;
            if (off < 0 || off + h.ReadingSize > buf.Length) break;
            var r = ReadStruct<HwinfoReading>(buf, (int)off);
            // The unit filter is a plain case-insensitive substring test for C.
            if (!r.Unit.Contains("C", StringComparison.OrdinalIgnoreCase)) continue;
            // Values outside the open range 1 to 125 are not taken as a CPU temperature.
            if (r.Value <= 1 || r.Value >= 125) continue;

            // A SensorIndex beyond the collected names gives an empty sensor name, so only the
            // label can then match.
            string sensor = r.SensorIndex < sensorNames.Count ? sensorNames[(int)r.SensorIndex] : "";
            string label = string.IsNullOrEmpty(r.LabelUser) ? r.LabelOrig ?? "" : r.LabelUser;
            string combined = (sensor + " " + label).ToLowerInvariant();
            // Either the sensor name or the label must mention cpu or core.
            if (!combined.Contains("cpu") && !combined.Contains("core")) continue;

            string ln = label.ToLowerInvariant();
            // Scores rank the labels: package 100, Tctl 95, core max 90, other cpu 80, other core
            // 60, and 10 when only the sensor name matched. For example, readings "Core Max" 71.6
            // and then "CPU Package" 68.2 score 90 and then 100, so 68 is returned.
            int score =
                ln.Contains("cpu package") ? 100 :
                ln.Contains("cpu (tctl") || ln.Contains("tctl/tdie") ? 95 :
                ln.Contains("core max") ? 90 :
                ln.Contains("cpu") ? 80 :
                ln.Contains("core") ? 60 : 10;
            if (score > bestScore) {
                bestScore = score;
                best = (int)Math.Round(r.Value);
            }
        }
        // best stays -1 when no reading passed the filters, which gives null.
        return best > 0 ? best : null;
    }

    private static int? ReadAfterburner()
    {
        // Copies at most 8 MiB of the second tool's map.
        var buf = ReadShared("MAHMSharedMemory", 8 * 1024 * 1024);
        if (buf == null || buf.Length < Marshal.SizeOf<MahmHeader>()) return null;

        var h = ReadStruct<MahmHeader>(buf, 0);
        // Each entry must be at least 1304 bytes, because a 4-byte float is read at offset 1300
        // inside it.
        if (h.Signature != 0x4D41484D /* 'MAHM' */ ||
            h.EntrySize < 1300 + 4 || h.EntryCount == 0) return null;

        // At most 512 entries are inspected; they start directly after HeaderSize bytes.
        uint n = Math.Min(h.EntryCount, 512);
        for (uint i = 0; i < n; i++) {
            long off = h.HeaderSize + i * (long)h.EntrySize;
            if (off < 0 || off + h.EntrySize > buf.Length) break;

            // Each entry begins with two fixed 260-byte ANSI fields: the source name and then its
            // units.
            string srcName = ReadAnsi(buf, (int)off, 260);
            string srcUnits = ReadAnsi(buf, (int)off + 260, 260);

            if (!srcName.Contains("CPU", StringComparison.OrdinalIgnoreCase)) continue;
            // Units must contain C or a degree sign; the first CPU entry with an in-range value is
            // returned, not the best-scoring one.
            if (!srcUnits.Contains("C", StringComparison.OrdinalIgnoreCase) &&
                !srcUnits.Contains("°", StringComparison.OrdinalIgnoreCase)) continue;

            // SrcData 从偏移 1300 起的 float
            float v = BitConverter.ToSingle(buf, (int)off + 1300);
            if (v > 1 && v < 125) return (int)Math.Round(v);
        }
        return null;
    }

    /// <summary>
    /// Reads up to max bytes or up to the first zero byte, clipped to the end of the buffer, then
    /// decodes with Encoding.Default and trims whitespace.
    /// </summary>
    private static string ReadAnsi(byte[] buffer, int offset, int max)
    {
        int end = Math.Min(buffer.Length, offset + max);
        int len = 0;
        while (offset + len < end && buffer[offset + len] != 0) len++;
        return System.Text.Encoding.Default.GetString(buffer, offset, len).Trim();
    }

    private static int? ReadAida64()
    {
        // The third map is treated as at most 64 KiB of UTF-8 text.
        var buf = ReadShared("AIDA64_SensorValues", 1024 * 64);
        if (buf == null) return null;

        // Trailing NUL padding from the fixed-size region is removed before parsing.
        string xml = System.Text.Encoding.UTF8.GetString(buf).TrimEnd('\0').Trim();
        if (xml.Length == 0) return null;

        try {
            // A synthetic root wraps the text so that a run of sibling elements parses as one XML
            // document; any parse failure falls through to null.
            var doc = XDocument.Parse("<root>" + xml + "</root>");
            var temps = doc.Descendants("temp").ToList();

            // Preference order, all ignoring case: a temp whose id is TCPU, then one whose label
            // is exactly CPU, then the first label starting with CPU.
            XElement? pick =
                temps.FirstOrDefault(t => string.Equals((string?)t.Element("id"), "TCPU",
                    StringComparison.OrdinalIgnoreCase)) ??
                temps.FirstOrDefault(t => string.Equals((string?)t.Element("label"), "CPU",
                    StringComparison.OrdinalIgnoreCase)) ??
                temps.FirstOrDefault(t => (((string?)t.Element("label")) ?? "")
                    .StartsWith("CPU", StringComparison.OrdinalIgnoreCase));

            // The chosen value must parse and lie between 1 and 125, exclusive; otherwise the
            // method returns null.
            if (pick != null && double.TryParse((string?)pick.Element("value"), out double v) &&
                v > 1 && v < 125) {
                return (int)Math.Round(v);
            }
        } catch {
            // ignore
        }
        return null;
    }

    private static int? ReadAcpiWmi()
    {
        // best starts at -1 and becomes the maximum of all in-range readings.
        int best = -1;

        // MSAcpi_ThermalZoneTemperature#CurrentTemperature: 十分之一开尔文
        try {
            using var searcher = new ManagementObjectSearcher(
                @"root\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
            using var col = searcher.Get();
            foreach (ManagementObject mo in col) {
                using (mo) {
                    try {
                        // A conversion failure on one object skips only that zone.
                        double k10 = Convert.ToDouble(mo["CurrentTemperature"]);
                        // Converts tenths of a kelvin to Celsius: 3231 gives 323.1 − 273.15 =
                        // 49.95, which rounds to 50.
                        double c = k10 / 10.0 - 273.15;
                        if (c > 1 && c < 125)
                            best = Math.Max(best, (int)Math.Round(c));
                    } catch {
                        // ignore
                    }
                }
            }
        } catch {
            // ignore
        }

        // Win32_TemperatureProbe#CurrentReading 也是十分之一开尔文
        if (best < 0) {
            // The probe class is queried only when no thermal zone gave an in-range value.
            try {
                using var searcher = new ManagementObjectSearcher(
                    @"root\CIMV2", "SELECT CurrentReading FROM Win32_TemperatureProbe");
                using var col = searcher.Get();
                foreach (ManagementObject mo in col) {
                    using (mo) {
                        try {
                            double k10 = Convert.ToDouble(mo["CurrentReading"]);
                            double c = k10 / 10.0 - 273.15;
                            if (c > 1 && c < 125)
                                best = Math.Max(best, (int)Math.Round(c));
                        } catch {
                            // ignore
                        }
                    }
                }
            } catch {
                // ignore
            }
        }

        return best > 0 ? best : null;
    }

    private static byte[]? ReadShared(string name, int maxBytes)
    {
        // Tries the Global\ name first and then the session-local name; any failure while opening
        // or reading moves on to the next name.
        foreach (string fullName in new[] { @"Global\" + name, name }) {
            try {
                using var mmf = MemoryMappedFile.OpenExisting(
                    fullName, MemoryMappedFileRights.Read);
                // A size of 0 maps a view of the whole object starting at offset 0.
                using var accessor = mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
                long cap = accessor.Capacity;
                // A zero-capacity view returns null straight away, without trying the other name.
                if (cap <= 0) return null;
                // The copy is capped at maxBytes, so a large map is only partly copied; the
                // readers check all offsets against this copied length.
                if (cap > maxBytes) cap = maxBytes;
                var buffer = new byte[cap];
                accessor.ReadArray(0, buffer, 0, buffer.Length);
                return buffer;
            } catch {
                // try next name
            }
        }
        return null;
    }

    private static T ReadStruct<T>(byte[] buffer, int offset) where T : struct
    {
        // Pins the array so its address stays fixed while PtrToStructure marshals T from the
        // offset; the handle is freed even if marshalling throws. Callers must keep offset plus
        // the struct size inside the buffer.
        var gc = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try {
            return Marshal.PtrToStructure<T>(IntPtr.Add(gc.AddrOfPinnedObject(), offset));
        } finally {
            gc.Free();
        }
    }

    /// <summary>
    /// Pack = 1 lays the fields out with no padding, so they line up with consecutive byte offsets
    /// in the shared header.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct HwinfoHeader
    {
        public uint Signature;
        public uint Version;
        public uint Revision;
        public ulong PollTime;
        public uint SensorOffset;
        public uint SensorSize;
        public uint SensorCount;
        public uint ReadingOffset;
        public uint ReadingSize;
        public uint ReadingCount;
    }

    /// <summary>
    /// The string fields are marshalled from inline buffers of 128, 128 and 16 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct HwinfoReading
    {
        public uint SensorIndex;
        public uint ReadingId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string LabelOrig;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string LabelUser;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Unit;
        public double Value;
        public double ValueMin;
        public double ValueMax;
        public double ValueAvg;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct HwinfoSensor
    {
        public uint Id;
        public uint Instance;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string NameOrig;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string NameUser;
    }

    /// <summary>
    /// Only Signature, HeaderSize, EntryCount and EntrySize are read; the other fields fix the
    /// struct size used in the minimum-length check in ReadAfterburner.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct MahmHeader
    {
        public uint Signature;
        public uint Version;
        public uint HeaderSize;
        public uint EntryCount;
        public uint EntrySize;
        public int Time;
        public uint GpuCount;
        public uint GpuEntrySize;
    }
}
