/*
 * Keeps one string on disk, encrypted with Windows DPAPI for the current user, in a fixed file in
 * the roaming app-data folder. Save encrypts the UTF-8 bytes and writes them, Load reads and
 * decrypts them, and Delete removes the file. Every operation swallows errors: Load answers null
 * both for a missing file and for a failed decrypt, while Save and Delete simply return.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Obtetec.Core;

namespace Obtetec.Core;

/// <summary>
/// Current-user-only persistence for cloud session data.
/// </summary>
internal static class DpapiStore
{
    private static readonly string Dir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
    private static readonly string FilePath = Path.Combine(Dir, "cloud-session.bin");

    /// <summary>
    /// Matches the native DATA_BLOB, which is a byte count plus a pointer to unmanaged memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DATA_BLOB
    {
        public int cbData;
        public nint pbData;
    }

    /// <summary>
    /// Flags of 0 and no entropy bind the blob to the current user's credentials.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string szDataDescr,
        nint pOptionalEntropy, nint pvReserved, nint pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, nint ppszDataDescr,
        nint pOptionalEntropy, nint pvReserved, nint pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

    /// <summary>
    /// Releases the output buffer that the protect and unprotect calls allocate for the caller.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint hMem);

    public static string? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var encrypted = File.ReadAllBytes(FilePath);
            // An empty file is treated like a missing one.
            if (encrypted.Length == 0) return null;
            // The ciphertext is copied into unmanaged memory because the API takes a raw pointer,
            // and the finally block frees it on every path.
            var input = new DATA_BLOB { cbData = encrypted.Length, pbData = Marshal.AllocHGlobal(encrypted.Length) };
            Marshal.Copy(encrypted, 0, input.pbData, encrypted.Length);
            var output = default(DATA_BLOB);
            try
            {
                // A blob that cannot be decrypted, such as one written under another user account,
                // yields null.
                if (!CryptUnprotectData(ref input, nint.Zero, nint.Zero, nint.Zero, nint.Zero, 0, ref output))
                    return null;
                var plain = new byte[output.cbData];
                Marshal.Copy(output.pbData, plain, 0, output.cbData);
                return Encoding.UTF8.GetString(plain);
            }
            finally
            {
                Marshal.FreeHGlobal(input.pbData);
                // output.pbData stays zero when the call fails, so only a buffer the API actually
                // filled is freed.
                if (output.pbData != nint.Zero) LocalFree(output.pbData);
            }
        }
        catch { return null; }
    }

    public static void Save(string json)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // A null argument is stored as an empty string.
            var plain = Encoding.UTF8.GetBytes(json ?? "");
            var input = new DATA_BLOB { cbData = plain.Length, pbData = Marshal.AllocHGlobal(plain.Length) };
            Marshal.Copy(plain, 0, input.pbData, plain.Length);
            var output = default(DATA_BLOB);
            try
            {
                // If encryption fails, the method returns before writing, so any earlier file
                // stays in place.
                if (!CryptProtectData(ref input, "OBTETEC cloud session", nint.Zero, nint.Zero, nint.Zero, 0, ref output))
                    return;
                var encrypted = new byte[output.cbData];
                Marshal.Copy(output.pbData, encrypted, 0, output.cbData);
                // WriteAllBytes replaces the whole file.
                File.WriteAllBytes(FilePath, encrypted);
            }
            finally
            {
                Marshal.FreeHGlobal(input.pbData);
                if (output.pbData != nint.Zero) LocalFree(output.pbData);
            }
        }
        catch { }
    }

    public static void Delete()
    {
        // A missing file is not an error, and any other failure is ignored as well.
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
    }
}
