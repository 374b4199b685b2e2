using System.IO;
using System.Text.Json;

namespace Obtetec.Core;

/// <summary>
/// GPU tuning applied at Windows logon. Enable keeps the chosen settings with the card's model key
/// in gpu-oc-autoapply.json (under %AppData%\Obtetec or OBTETEC_DATA_DIR) and registers a
/// highest-privilege logon task that starts this program with --apply-gpu-oc about 20 seconds
/// after logon; that headless start calls ApplySaved. Disable removes both.
/// </summary>
public static class GpuOcAutoApply
{
    private const string TaskName = "ObtetecGpuOcAutoApply";

    private static string FilePath => Path.Combine(AppPaths.Root, "gpu-oc-autoapply.json");

    /// <summary>What Enable saved. Enabled is false when nothing is saved.</summary>
    public sealed class Saved
    {
        public bool Enabled { get; set; }
        public string Label { get; set; } = "";
        public string GpuName { get; set; } = "";
        public string ModelKey { get; set; } = "";
        public GpuTuningSettings Settings { get; set; } = new();
    }

    /// <summary>Read from the file each time; a missing or unreadable file reads as not enabled.</summary>
    public static Saved State
    {
        get
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath)) ?? new();
            }
            catch { }
            return new();
        }
    }

    /// <summary>
    /// Registers the logon task for exePath, then saves desired for the card named gpuName. False
    /// with a reason when there is no program path, schtasks refuses, or the file cannot be written.
    /// </summary>
    public static bool Enable(GpuTuningSettings desired, string gpuName, string modelKey, string label, string exePath, out string error)
    {
        error = "";
        if (string.IsNullOrWhiteSpace(exePath))
        {
            error = "找不到 Obtetec 程序路径，无法注册开机任务。";
            return false;
        }
        var (code, output) = Shell.Run("schtasks.exe",
            $"/Create /TN \"{TaskName}\" /TR \"\\\"{exePath}\\\" --apply-gpu-oc\" /SC ONLOGON /RL HIGHEST /DELAY 0000:20 /F", 30000);
        if (code != 0)
        {
            error = "注册开机任务失败：" + output.Trim();
            return false;
        }
        try
        {
            Directory.CreateDirectory(AppPaths.Root);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new Saved
            {
                Enabled = true,
                Label = label,
                GpuName = gpuName,
                ModelKey = modelKey,
                Settings = desired,
            }, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch (Exception e)
        {
            error = "保存开机方案失败：" + e.Message;
            return false;
        }
    }

    /// <summary>
    /// Deletes the logon task (a task already gone counts as deleted) and the saved settings.
    /// </summary>
    public static bool Disable(out string error)
    {
        error = "";
        var (code, output) = Shell.Run("schtasks.exe", $"/Delete /TN \"{TaskName}\" /F", 30000);
        if (code != 0 && Shell.Run("schtasks.exe", $"/Query /TN \"{TaskName}\"", 30000).code == 0)
        {
            error = "移除开机任务失败：" + output.Trim();
            return false;
        }
        try
        {
            File.Delete(FilePath);
            return true;
        }
        catch (Exception e)
        {
            error = "删除开机方案失败：" + e.Message;
            return false;
        }
    }

    /// <summary>
    /// The --apply-gpu-oc start: applies the saved settings through GpuTuning.Apply, but only when
    /// the card read now has the saved model key. Ok is false when nothing is saved, the card
    /// differs (or none is read), or the apply fails.
    /// </summary>
    public static GpuOcCheckResult ApplySaved()
    {
        var saved = State;
        if (!saved.Enabled)
            return new GpuOcCheckResult { Ok = false, Message = "没有保存的开机方案。" };
        var snap = GpuTuning.Read();
        if (!GpuOcProfileCatalog.SameModel(snap.GpuName, saved.ModelKey))
            return new GpuOcCheckResult
            {
                Ok = false,
                Message = $"当前显卡（{(string.IsNullOrWhiteSpace(snap.GpuName) ? "未检测到" : snap.GpuName)}）与开机方案的 {saved.GpuName} 不一致，已跳过。",
            };
        var r = GpuTuning.Apply(saved.Settings);
        return new GpuOcCheckResult { Ok = r.Success, Message = r.Message };
    }
}
