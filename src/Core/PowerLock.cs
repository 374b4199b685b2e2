using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace Obtetec.Core;

/// <summary>
/// Holds the machine on one power scheme: while the lock is on, the locked scheme is made active
/// again at start-up, after resume from sleep or hibernation and when the power source changes.
/// The lock is kept in power-lock.json in the per-user data folder.
/// </summary>
public static class PowerLock
{
    private sealed record State(bool Enabled, string Guid, string Name);

    private static string FilePath => Path.Combine(AppPaths.Root, "power-lock.json");
    private static bool _started;

    /// <summary>Raised with a message when the lock switches the scheme back or fails to.</summary>
    public static event Action<string>? StatusChanged;

    public static bool Enabled => Read().Enabled;

    /// <summary>The locked scheme's name, or "未锁定" while the lock is off.</summary>
    public static string Describe()
    {
        var s = Read();
        return s.Enabled ? s.Name : "未锁定";
    }

    /// <summary>Locks onto the scheme; false with the reason when the lock could not be saved.</summary>
    public static bool Enable(string guid, string name, out string msg) => Write(new State(true, guid, name), out msg);

    /// <summary>Turns the lock off and keeps the last target.</summary>
    public static void Disable() => Write(Read() with { Enabled = false }, out _);

    /// <summary>Points the lock at another scheme, leaving it on or off as it was.</summary>
    public static void Retarget(string guid, string name) => Write(Read() with { Guid = guid, Name = name }, out _);

    /// <summary>
    /// Called once at start-up: re-applies the locked scheme now (off the calling thread) and after
    /// every later resume or power-source change.
    /// </summary>
    public static void LoadAndStart()
    {
        if (_started) return;
        _started = true;
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode is PowerModes.Resume or PowerModes.StatusChange) Task.Run(Reapply);
        };
        Task.Run(Reapply);
    }

    private static void Reapply()
    {
        var s = Read();
        if (!s.Enabled || string.IsNullOrEmpty(s.Guid)) return;
        if (string.Equals(Power.Active()?.Guid, s.Guid, StringComparison.OrdinalIgnoreCase)) return;
        StatusChanged?.Invoke(Power.SetActive(s.Guid, out var error)
            ? $"电源方案被改走，已切回「{s.Name}」。"
            : $"切回「{s.Name}」失败：{error}");
    }

    private static State Read()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<State>(File.ReadAllText(FilePath)) ?? new(false, "", "");
        }
        catch { }
        return new(false, "", "");
    }

    private static bool Write(State s, out string msg)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Root);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(s));
            msg = "";
            return true;
        }
        catch (Exception e)
        {
            msg = "保存锁定状态失败：" + e.Message;
            return false;
        }
    }
}
