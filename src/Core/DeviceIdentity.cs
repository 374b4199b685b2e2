/*
 * Derives a per-machine identifier as a lowercase hex SHA-256 of the registry MachineGuid, the
 * system volume serial number and a fixed suffix, and a display name from the machine name. Both
 * values are computed lazily, once per process, and then cached. When the primary read throws, the
 * hash falls back to the machine name and the OS version string.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Obtetec.Core
{
    /// <summary>设备指纹。优先使用 Windows 机器标识与系统卷标识，失败时降级。</summary>
    internal static class DeviceIdentity
    {
        /// <summary>
        /// Lazy with default thread safety runs Compute at most once, on the first read of Hash.
        /// </summary>
        private static readonly Lazy<string> _hash = new Lazy<string>(Compute);
        private static readonly Lazy<string> _name = new Lazy<string>(() =>
        {
            try { return string.IsNullOrWhiteSpace(Environment.MachineName) ? "Windows PC" : Environment.MachineName; }
            catch { return "Windows PC"; }
        });

        public static string Hash => _hash.Value;
        public static string Name => _name.Value;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeInformation(
            string rootPathName,
            StringBuilder volumeNameBuffer,
            int volumeNameSize,
            out uint volumeSerialNumber,
            out uint maximumComponentLength,
            out uint fileSystemFlags,
            StringBuilder fileSystemNameBuffer,
            int fileSystemNameSize);

        private static string Compute()
        {
            try
            {
                var machineGuid = "";
                using (var machine = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    machineGuid = machine?.GetValue("MachineGuid")?.ToString() ?? "";

                // An exception from the volume query leaves serial at 0, and the hash is still
                // computed.
                uint serial = 0;
                try
                {
                    var root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
                    var volume = new StringBuilder(256);
                    var fs = new StringBuilder(256);
                    GetVolumeInformation(root, volume, volume.Capacity, out serial, out _, out _, fs, fs.Capacity);
                }
                catch { }

                // The serial becomes 8 uppercase hex digits, so 0x1A2B3C gives "001A2B3C". An
                // empty MachineGuid still yields a hash of "|serial|suffix".
                var raw = machineGuid + "|" + serial.ToString("X8") + "|OBTETEC-DEVICE-V1";
                // The 32-byte digest becomes 64 lowercase hex characters.
                return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
            }
            catch
            {
                // This input has a different shape, so on the same machine it gives a different
                // hash from the primary path.
                var raw = (Environment.MachineName ?? "PC") + "|" + Environment.OSVersion.VersionString + "|OBTETEC-DEVICE-V1";
                return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
            }
        }
    }
}
