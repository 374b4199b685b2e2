using System.IO;
using System.Text.Json;
using System.Windows.Media;

namespace Obtetec.Core;

/// <summary>
/// App-wide preferences, kept in prefs.json beside Theme's settings.json (Theme rewrites its own
/// file whole, so the two never share one). A missing or broken file, or a value of the wrong
/// kind, reads as the default: GPU acceleration on, no forced elevation, the default language and
/// automatic update checks on.
/// </summary>
public static class AppPrefs
{
    private static string FilePath => Path.Combine(AppPaths.Root, "prefs.json");

    public static bool GpuAcceleration => ReadBool("gpuAcceleration", true);
    public static bool ElevateAlways => ReadBool("elevateAlways", false);
    public static bool UpdateAutoCheck => ReadBool("updateAutoCheck", true);
    public static string Language => Localization.Normalize(ReadString("language"));

    public static void SetGpuAcceleration(bool on) => Write("gpuAcceleration", on);
    public static void SetElevateAlways(bool on) => Write("elevateAlways", on);
    public static void SetUpdateAutoCheck(bool on) => Write("updateAutoCheck", on);
    public static void SetLanguage(string code) => Write("language", code);

    /// <summary>
    /// The render tier WPF reports (Tier 2 is full hardware acceleration) and whether this process
    /// was switched to software rendering by the GPU setting.
    /// </summary>
    public static string RenderTierText()
    {
        int tier = RenderCapability.Tier >> 16;
        string mode = System.Windows.Media.RenderOptions.ProcessRenderMode == System.Windows.Interop.RenderMode.SoftwareOnly
            ? "软件渲染" : tier switch { 2 => "GPU 硬件加速", 1 => "部分硬件加速", _ => "软件渲染" };
        return $"Tier {tier}（{mode}）";
    }

    private static bool ReadBool(string key, bool fallback) =>
        Read().TryGetValue(key, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : fallback;

    internal static string? ReadString(string key) =>
        Read().TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static Dictionary<string, JsonElement> Read()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { }
        return new();
    }

    /// <summary>
    /// Rewrites the file with one key changed and the others kept. Failures are swallowed: the
    /// preference then only lasts until the next read.
    /// </summary>
    internal static void Write(string key, object value)
    {
        try
        {
            var all = Read().ToDictionary(p => p.Key, p => (object)p.Value);
            all[key] = value;
            Directory.CreateDirectory(AppPaths.Root);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
        }
        catch { }
    }
}
