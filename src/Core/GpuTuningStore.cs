using System.IO;
using System.Text.Json;

namespace Obtetec.Core;

/// <summary>
/// The GPU tuning page's local save: five named slots and the last library profile applied, kept
/// as gpu-tuning.json under %AppData%\Obtetec (or OBTETEC_DATA_DIR). Nothing here touches the GPU.
/// </summary>
public static class GpuTuningStore
{
    private const int SlotCount = 5;

    private static string FilePath => Path.Combine(AppPaths.Root, "gpu-tuning.json");

    public static GpuTuningSaveState State { get; private set; } = new();

    /// <summary>
    /// Reads the file into State. A missing or unreadable file gives an empty state.
    /// </summary>
    public static void Load()
    {
        try
        {
            State = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<GpuTuningSaveState>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch
        {
            State = new();
        }
    }

    /// <summary>Writes State to the file; failures are swallowed.</summary>
    public static void Save() => TrySave(out _);

    /// <summary>
    /// The slot at idx, or an empty one (Occupied false) when nothing was saved there.
    /// </summary>
    public static GpuTuningSettings Slot(int idx)
        => idx >= 0 && idx < State.Profiles.Count && State.Profiles[idx] is { } p ? p : new GpuTuningSettings();

    /// <summary>
    /// Stores a copy of settings as slot idx under name and writes the file. False with a reason
    /// when idx is not a slot or the file cannot be written.
    /// </summary>
    public static bool SaveSlot(int idx, string name, GpuTuningSettings settings, out string error)
    {
        if (idx < 0 || idx >= SlotCount)
        {
            error = $"档位编号无效：{idx + 1}";
            return false;
        }
        while (State.Profiles.Count < SlotCount)
            State.Profiles.Add(new GpuTuningSettings());
        State.Profiles[idx] = new GpuTuningSettings
        {
            Occupied = true,
            Name = name,
            CoreOffset = settings.CoreOffset,
            MemoryOffset = settings.MemoryOffset,
            PowerLimitW = settings.PowerLimitW,
            TempLimitC = settings.TempLimitC,
            FanManual = settings.FanManual,
            FanPercent = settings.FanPercent,
        };
        return TrySave(out error);
    }

    private static bool TrySave(out string error)
    {
        error = "";
        try
        {
            State.Updated = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Directory.CreateDirectory(AppPaths.Root);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(State, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch (Exception e)
        {
            error = "保存档位失败：" + e.Message;
            return false;
        }
    }
}
