using System.IO;

namespace Obtetec.Core;

/// <summary>
/// The system-wide shader caches (Windows D3DSCache and the GPU drivers' own caches) that the
/// shader maintenance view lists and clears. Only files are deleted; the folders stay.
/// </summary>
public static class Cache
{
    /// <summary>
    /// The known cache folders, each with its file count and total size. A folder that is missing
    /// has Exists false; files that cannot be read are left out of the totals.
    /// </summary>
    public static List<CacheEntry> Targets()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // %LocalAppData%Low, where newer NVIDIA and Intel drivers keep their caches.
        var localLow = local + "Low";
        var list = new List<CacheEntry>();
        foreach (var (name, path) in new[]
        {
            ("DirectX 着色器缓存", ShaderMaintenance.SystemD3DCache),
            ("NVIDIA DXCache", Path.Combine(local, "NVIDIA", "DXCache")),
            ("NVIDIA GLCache", Path.Combine(local, "NVIDIA", "GLCache")),
            ("NVIDIA DXCache（按驱动版本）", Path.Combine(localLow, "NVIDIA", "PerDriverVersion", "DXCache")),
            ("AMD DxCache", Path.Combine(local, "AMD", "DxCache")),
            ("AMD DxcCache", Path.Combine(local, "AMD", "DxcCache")),
            ("AMD VkCache", Path.Combine(local, "AMD", "VkCache")),
            ("Intel ShaderCache", Path.Combine(localLow, "Intel", "ShaderCache")),
        })
        {
            var entry = new CacheEntry { Name = name, Path = path, Exists = Directory.Exists(path) };
            if (entry.Exists)
            {
                try
                {
                    foreach (var f in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                    {
                        try { entry.Size += new FileInfo(f).Length; entry.Files++; }
                        catch { }
                    }
                }
                catch { }
            }
            list.Add(entry);
        }
        return list;
    }

    /// <summary>
    /// Deletes the files of each entry. Returns the bytes and files removed and the folders in
    /// which at least one file could not be deleted (those files are skipped).
    /// </summary>
    public static (long removed, int files, List<string> failed) Clear(List<CacheEntry> live)
    {
        long removed = 0;
        int files = 0;
        var failed = new List<string>();
        foreach (var entry in live)
        {
            // With no PSO folder, ClearForAsd clears only the given folder: every file deleted,
            // folders kept, locked files listed.
            var r = ShaderMaintenance.ClearForAsd("", entry.Path);
            removed += r.D3dBytes;
            files += r.D3dFiles;
            if (r.Failed.Count > 0) failed.Add(entry.Path);
        }
        return (removed, files, failed);
    }

    /// <summary>Byte counts as the rest of the app shows them, e.g. "1.5 MB"; zero gives "—".</summary>
    public static string Format(long bytes) => UpdateService.FormatSize(bytes);
}
