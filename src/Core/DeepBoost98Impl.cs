/*
 * Defines a catalogue of registry tweaks that can be applied and reverted, with the original
 * values kept in a JSON snapshot file under the user's AppData folder. Each item owns one or more
 * targets. Apply expands wildcard paths, records the original values once per item id, writes the
 * desired values, and then marks the item applied. Revert writes the recorded values back and
 * clears the flag. The snapshot store holds one cached file object per process, guarded by a lock,
 * and saves through a temp file. Optimized is a live registry probe, separate from the stored
 * applied flag. Compat baselines build "original" values from fallback data for items that were
 * written without a snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Win32;

namespace Obtetec.Core;

/// <summary>
/// One tweak: identity and display text, the targets it writes, and a probe that decides from the
/// live registry whether the tweak is in effect.
/// </summary>
public sealed class DeepBoost98Item
{
    public string Id;
    public string Group;
    public bool Admin;
    public DeepBoost98Tier Tier;
    public string Title;
    public string Desc;
    /// <summary>
    /// Supplied by the factory methods in DeepBoost98; it reads the registry each time it is
    /// called.
    /// </summary>
    private readonly Func<bool> _probe;

    public DeepBoost98Item(string id, string group, string title, string desc, DeepBoost98Tier tier, bool admin, Func<bool> probe, IReadOnlyList<DeepBoost98Target> targets)
    {
        Id = id;
        Group = group;
        Title = title;
        Desc = desc;
        Tier = tier;
        Admin = admin;
        _probe = probe;
        Targets = targets;
    }

    public IReadOnlyList<DeepBoost98Target> Targets { get; }

    /// <summary>
    /// Reads the registry on every access. Any exception from the probe counts as not optimized
    /// rather than reaching the caller.
    /// </summary>
    public bool Optimized
    {
        get
        {
            try { return _probe(); } catch { return false; }
        }
    }

    /// <summary>
    /// True for both real snapshots and compat baselines, because both live in the same store
    /// entry.
    /// </summary>
    public bool HasSnapshot => DeepBoost98SnapshotStore.Has(Id);
    public bool HasCompatBaseline => DeepBoost98SnapshotStore.IsCompat(Id);

    /// <summary>
    /// Comes from the stored flag, not the registry, so it can disagree with Optimized if the
    /// values were changed outside this code.
    /// </summary>
    public bool IsApplied => DeepBoost98SnapshotStore.IsApplied(Id);
    public AceImpact Ace => DeepBoost98Rules.Ace(this);
    public RiskLevel Risk => DeepBoost98Rules.Risk(this);

    /// <summary>
    /// Records a baseline only when no snapshot exists, and never touches the registry.
    /// RepairLegacy counts a success by the "已补建兼容基线" prefix, so that prefix must stay in sync.
    /// </summary>
    public string RepairCompatBaseline()
    {
        if (HasSnapshot) return "无需补建：" + Title;
        var targets = Targets.SelectMany(t => t.Expand()).ToList();
        if (targets.Count == 0) return "没有可记录的目标：" + Title;
        DeepBoost98SnapshotStore.CaptureCompat(Id, targets);
        return "已补建兼容基线：" + Title;
    }

    /// <summary>
    /// Capture keeps an existing snapshot, so repeated applies never overwrite the first recorded
    /// originals. A new snapshot is created with Applied already true, so SetApplied only changes a
    /// snapshot that was earlier reverted.
    /// </summary>
    public string Apply()
    {
        try
        {
            // Qualified as Core.Admin because this class's own Admin field hides the type name
            // here.
            if (Admin && !Core.Admin.IsElevated) return "需要管理员权限";
            var targets = Targets.SelectMany(t => t.Expand()).ToList();
            if (targets.Count == 0) return "没有可写入的目标：" + Title;
            DeepBoost98SnapshotStore.Capture(Id, targets);
            // A write that throws stops the loop. Targets already written stay written, and the
            // snapshot stays stored.
            foreach (var target in targets) DeepBoost98Registry.Write(target);
            DeepBoost98SnapshotStore.SetApplied(Id, true);
            return "已应用：" + Title;
        }
        catch (Exception ex) { return "应用失败：" + ex.Message; }
    }

    public string Revert()
    {
        try
        {
            if (Admin && !Core.Admin.IsElevated) return "需要管理员权限";
            // Every recorded value is restored, including wildcard children that were expanded
            // when the snapshot was taken. The snapshot is kept, so a later Apply reuses the same
            // originals.
            if (!DeepBoost98SnapshotStore.TryGet(Id, out var snapshot)) return "未恢复：没有原始值快照";
            foreach (var value in snapshot.Values.Values)
                DeepBoost98Registry.Restore(value);
            DeepBoost98SnapshotStore.SetApplied(Id, false);
            return "已恢复：" + Title;
        }
        catch (Exception ex) { return "恢复失败：" + ex.Message; }
    }
}

/// <summary>
/// One registry value. Desired is what Apply writes. Fallback and FallbackDelete are used only when
/// building a compat baseline.
/// </summary>
public sealed class DeepBoost98Target
{
    public RegistryHive Hive;
    public string Path;
    public string Name;
    public RegistryValueKind Kind;
    public object Desired;
    public object? Fallback;
    public bool FallbackDelete;

    public DeepBoost98Target(RegistryHive hive, string path, string name, RegistryValueKind kind, object desired, object? fallback = null, bool fallbackDelete = false)
    {
        Hive = hive;
        Path = path;
        Name = name;
        Kind = kind;
        Desired = desired;
        Fallback = fallback;
        FallbackDelete = fallbackDelete;
    }

    /// <summary>
    /// A path ending in "\*" stands for every direct subkey of its parent.
    /// </summary>
    public bool Wildcard => Path.EndsWith("\\*", StringComparison.Ordinal);
    /// <summary>
    /// Serves as the snapshot dictionary key, for example
    /// "LocalMachine|System\GameConfigStore|GameDVR_Enabled", since the hive enum prints its name.
    /// </summary>
    public string Key => Hive + "|" + Path + "|" + Name;

    /// <summary>
    /// Deferred iterator, so the subkeys are listed again each time the result is enumerated.
    /// </summary>
    public IEnumerable<DeepBoost98Target> Expand()
    {
        if (!Wildcard)
        {
            yield return this;
            yield break;
        }
        string[] children;
        // Strips the trailing "\*". For example, "...\Interfaces\*" becomes "...\Interfaces".
        var parent = Path[..^2];
        try
        {
            using var key = RegistryKey.OpenBaseKey(Hive, RegistryView.Registry64).OpenSubKey(parent);
            // A missing parent key or an access error yields no children, so Apply and repair then
            // report that there is no target.
            children = key?.GetSubKeyNames() ?? Array.Empty<string>();
        }
        catch { children = Array.Empty<string>(); }
        foreach (var child in children)
            yield return new DeepBoost98Target(Hive, parent + @"\" + child, Name, Kind, Desired, Fallback, FallbackDelete);
    }
}

/// <summary>
/// Serialized form of one recorded value. Kind is the enum name as text, and Data is
/// invariant-culture text. When Exists is false, Restore deletes the value.
/// </summary>
internal sealed class DeepBoost98Value
{
    public string Hive { get; set; } = "";
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Exists { get; set; }
    public string Kind { get; set; } = nameof(RegistryValueKind.DWord);
    public string Data { get; set; } = "";
}

internal sealed class DeepBoost98ItemSnapshot
{
    public string CapturedAt { get; set; } = "";
    public bool Compat { get; set; }
    /// <summary>
    /// Defaults to true, and both capture paths also set it explicitly.
    /// </summary>
    public bool Applied { get; set; } = true;
    /// <summary>
    /// Keyed by DeepBoost98Target.Key.
    /// </summary>
    public Dictionary<string, DeepBoost98Value> Values { get; set; } = [];
}

internal sealed class DeepBoost98File
{
    public int Version { get; set; } = 1;
    public Dictionary<string, DeepBoost98ItemSnapshot> Items { get; set; } = [];
}

internal static class DeepBoost98SnapshotStore
{
    /// <summary>
    /// Once loaded, it is kept for the life of the process, so later edits to the file by other
    /// processes are not seen.
    /// </summary>
    static DeepBoost98File? _cache;
    static readonly object Gate = new();
    static string FilePath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec", "deepboost98-snapshot.json");

    static DeepBoost98File Load()
    {
        if (_cache is not null) return _cache;
        // A missing or malformed file becomes an empty store and is cached. The next Save
        // replaces the malformed file. A file that cannot be read yields an uncached empty store
        // that is never saved.
        try { _cache = File.Exists(FilePath) ? JsonSerializer.Deserialize<DeepBoost98File>(File.ReadAllText(FilePath)) ?? new DeepBoost98File() : new DeepBoost98File(); }
        catch (JsonException) { _cache = new DeepBoost98File(); }
        catch { return new DeepBoost98File(); }
        return _cache;
    }

    /// <summary>
    /// Only the cached object can be saved. This keeps the uncached empty store returned for an
    /// unreadable file from overwriting the real file.
    /// </summary>
    static void Save(DeepBoost98File file)
    {
        if (!ReferenceEquals(file, _cache)) throw new IOException("快照文件暂不可读");
        var dir = System.IO.Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var tmp = FilePath + ".tmp";
        // The full text goes to a temp file first, and the existing file is replaced only after
        // that write completes.
        File.WriteAllText(tmp, JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, FilePath, true);
    }

    public static bool Has(string id) => Load().Items.ContainsKey(id);
    public static bool IsCompat(string id) => Load().Items.TryGetValue(id, out var snap) && snap.Compat;

    public static bool IsApplied(string id) => Load().Items.TryGetValue(id, out var snap) && snap.Applied;

    /// <summary>
    /// Does nothing for an unknown id or an unchanged flag, which avoids a needless file write.
    /// </summary>
    public static void SetApplied(string id, bool applied)
    {
        lock (Gate)
        {
            var file = Load();
            if (!file.Items.TryGetValue(id, out var snap) || snap.Applied == applied) return;
            snap.Applied = applied;
            Save(file);
        }
    }

    /// <summary>
    /// Counts snapshots still marked applied whose id no longer exists in the catalogue. The id
    /// match ignores case.
    /// </summary>
    public static int OrphanCount()
    {
        lock (Gate)
        {
            var current = new HashSet<string>(DeepBoost98.Items.Select(i => i.Id), StringComparer.OrdinalIgnoreCase);
            return Load().Items.Count(kv => kv.Value.Applied && !current.Contains(kv.Key));
        }
    }

    /// <summary>
    /// Restores each orphan in turn. At an orphan's first failure, the values restored before it
    /// stay restored, and the orphan stays marked applied so a later call retries it. Orphans are
    /// never removed from the file.
    /// </summary>
    public static (int Restored, int Failed) RestoreOrphans()
    {
        lock (Gate)
        {
            var file = Load();
            var current = new HashSet<string>(DeepBoost98.Items.Select(i => i.Id), StringComparer.OrdinalIgnoreCase);
            int restored = 0, failed = 0;
            // The filter result is copied into a list before any flag changes.
            foreach (var kv in file.Items.Where(kv => kv.Value.Applied && !current.Contains(kv.Key)).ToList())
            {
                var ok = true;
                foreach (var value in kv.Value.Values.Values)
                {
                    try { DeepBoost98Registry.Restore(value); }
                    catch { ok = false; break; }
                }
                if (!ok) { failed++; continue; }
                kv.Value.Applied = false;
                restored++;
            }
            // The file is saved only when at least one flag changed.
            if (restored > 0) Save(file);
            return (restored, failed);
        }
    }

    /// <summary>
    /// Hands back the cached snapshot object itself, so changes the caller makes to it show up in
    /// later reads.
    /// </summary>
    public static bool TryGet(string id, out DeepBoost98ItemSnapshot snapshot)
    {
        lock (Gate) return Load().Items.TryGetValue(id, out snapshot!);
    }

    /// <summary>
    /// The first capture for an id wins. Read leaves hive, path and name unset, so they are filled
    /// in from the target here.
    /// </summary>
    public static void Capture(string id, IReadOnlyList<DeepBoost98Target> targets)
    {
        lock (Gate)
        {
            var file = Load();
            if (file.Items.ContainsKey(id)) return;
            // The "O" format keeps the offset and full precision of the time.
            var snapshot = new DeepBoost98ItemSnapshot { CapturedAt = DateTimeOffset.Now.ToString("O"), Applied = true };
            foreach (var target in targets)
            {
                var value = DeepBoost98Registry.Read(target);
                value.Hive = target.Hive.ToString();
                value.Path = target.Path;
                value.Name = target.Name;
                snapshot.Values[target.Key] = value;
            }
            file.Items[id] = snapshot;
            try { Save(file); }
            catch
            {
                // Takes the entry back out of memory so the cache still matches the file on disk
                // after a failed save.
                file.Items.Remove(id);
                throw;
            }
        }
    }

    /// <summary>
    /// Does not read the registry. The recorded original is the target's Fallback, or Desired if
    /// there is no Fallback, or an absent value when FallbackDelete is set. For example, gamebar
    /// (Desired 0, Fallback 1) records Exists true, Kind "DWord", Data "1".
    /// </summary>
    public static void CaptureCompat(string id, IReadOnlyList<DeepBoost98Target> targets)
    {
        lock (Gate)
        {
            var file = Load();
            if (file.Items.ContainsKey(id)) return;
            var snapshot = new DeepBoost98ItemSnapshot { CapturedAt = DateTimeOffset.Now.ToString("O"), Compat = true, Applied = true };
            foreach (var target in targets)
            {
                DeepBoost98Value value = !target.FallbackDelete
                    ? new DeepBoost98Value { Exists = true, Kind = target.Kind.ToString(), Data = Convert.ToString(target.Fallback ?? target.Desired, CultureInfo.InvariantCulture) ?? "" }
                    : new DeepBoost98Value { Exists = false };
                value.Hive = target.Hive.ToString();
                value.Path = target.Path;
                value.Name = target.Name;
                snapshot.Values[target.Key] = value;
            }
            file.Items[id] = snapshot;
            try { Save(file); }
            catch
            {
                file.Items.Remove(id);
                throw;
            }
        }
    }
}

/// <summary>
/// All access goes through the 64-bit registry view, whatever the process bitness.
/// </summary>
internal static class DeepBoost98Registry
{
    public static DeepBoost98Value Read(DeepBoost98Target target)
    {
        using var root = RegistryKey.OpenBaseKey(target.Hive, RegistryView.Registry64);
        using var key = root.OpenSubKey(target.Path);
        if (key is null) return new DeepBoost98Value { Exists = false };
        // DoNotExpandEnvironmentNames keeps expandable strings in their raw form, so they are not
        // stored already expanded.
        var value = key.GetValue(target.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (value is null) return new DeepBoost98Value { Exists = false };
        var kind = key.GetValueKind(target.Name);
        return new DeepBoost98Value
        {
            Exists = true,
            Kind = kind.ToString(),
            Data = value switch
            {
                int i => i.ToString(CultureInfo.InvariantCulture),
                long l => l.ToString(CultureInfo.InvariantCulture),
                _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
            }
        };
    }

    /// <summary>
    /// CreateSubKey creates any missing keys along the path. Only DWord is written as a number;
    /// every other kind is written as a string.
    /// </summary>
    public static void Write(DeepBoost98Target target)
    {
        using var root = RegistryKey.OpenBaseKey(target.Hive, RegistryView.Registry64);
        using var key = root.CreateSubKey(target.Path, true);
        if (key is null) throw new UnauthorizedAccessException("打不开注册表键");
        if (target.Kind == RegistryValueKind.DWord)
            key.SetValue(target.Name, Convert.ToInt32(target.Desired, CultureInfo.InvariantCulture), RegistryValueKind.DWord);
        else
            key.SetValue(target.Name, Convert.ToString(target.Desired, CultureInfo.InvariantCulture) ?? "", RegistryValueKind.String);
    }

    /// <summary>
    /// A bad hive name throws before anything is touched.
    /// </summary>
    public static void Restore(DeepBoost98Value value)
    {
        if (!Enum.TryParse<RegistryHive>(value.Hive, out var hive))
            throw new InvalidOperationException("快照 Hive 无效");
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        // When the value did not exist originally, it is deleted. A missing key or an already
        // missing value is treated as done.
        if (!value.Exists)
        {
            using var keyForDelete = root.OpenSubKey(value.Path, true);
            if (keyForDelete is null) return;
            keyForDelete.DeleteValue(value.Name, false);
            return;
        }
        using var key = root.CreateSubKey(value.Path, true);
        if (key is null) throw new UnauthorizedAccessException("打不开注册表键");
        if (string.Equals(value.Kind, nameof(RegistryValueKind.DWord), StringComparison.OrdinalIgnoreCase))
        {
            // Parses as a signed int, so "-1" goes back as 0xFFFFFFFF. A snapshot that holds text
            // that is not a number throws instead of writing it.
            if (!int.TryParse(value.Data, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                throw new InvalidOperationException("快照 DWORD 无效");
            key.SetValue(value.Name, number, RegistryValueKind.DWord);
        }
        else
        {
            // Every non-DWORD kind is restored as a plain string, whatever Kind it was recorded
            // with.
            key.SetValue(value.Name, value.Data ?? "", RegistryValueKind.String);
        }
    }
}

internal static class DeepBoost98Rules
{
    /// <summary>
    /// Ids whose Ace impact is Caution. The match ignores case.
    /// </summary>
    static readonly HashSet<string> AceCaution = new(StringComparer.OrdinalIgnoreCase)
    {
        "gamebar", "capture", "fsebehavior", "hwsch"
    };

    public static AceImpact Ace(DeepBoost98Item item) =>
        AceCaution.Contains(item.Id) ? AceImpact.Caution : AceImpact.None;

    /// <summary>
    /// Checks run in order, and the first match wins. For example, gamebar (系统基础, Light) ends as
    /// Low, hwsch (GPU 调度) as Medium, and throttle (网络 / TCP) as High.
    /// </summary>
    public static RiskLevel Risk(DeepBoost98Item item)
    {
        if (item.Group == "系统服务" || item.Group == "网络 / TCP") return RiskLevel.High;
        // TDR 的两个超时直接影响驱动恢复与画面假死，属于真实软风险
        if (item.Id is "tdrdelay" or "tdrddi") return RiskLevel.High;
        // 可解释的调度 / 内存 / 电源代价 —— “软风险”、不影响数据安全、可一键恢复的项
        if (item.Group == "GPU 调度" || item.Group == "进程 / 调度" || item.Group == "存储与内存" || item.Group == "电源管理") return RiskLevel.Medium;
        return item.Tier == DeepBoost98Tier.Extreme ? RiskLevel.Medium : RiskLevel.Low;
    }
}

public static class DeepBoost98
{
    /// <summary>
    /// The tiers in display order.
    /// </summary>
    public static readonly DeepBoost98Tier[] Tiers = { DeepBoost98Tier.Light, DeepBoost98Tier.Deep, DeepBoost98Tier.Extreme };

    static List<DeepBoost98Item>? _items;

    /// <summary>
    /// Built on first access and then reused for the life of the process.
    /// </summary>
    public static List<DeepBoost98Item> Items => _items ??= Build();

    public static List<string> Groups => Items.Select(i => i.Group).Distinct().ToList();

    public static int Total => Items.Count;
    public static int Done => Items.Count(i => i.Optimized);
    /// <summary>
    /// Cumulative. An item counts if its tier is at or below the given one in the enum's order.
    /// </summary>
    public static int DoneFor(DeepBoost98Tier tier) => Items.Count(i => i.Tier <= tier && i.Optimized);
    public static int TotalFor(DeepBoost98Tier tier) => Items.Count(i => i.Tier <= tier);
    /// <summary>
    /// Items that are in effect in the registry but have no snapshot, so Revert would have nothing
    /// to restore.
    /// </summary>
    public static int LegacyCount => Items.Count(i => i.Optimized && !i.HasSnapshot);

    public static string RepairLegacy()
    {
        int repaired = 0, skipped = 0;
        // Each repaired item gains a snapshot. The filter runs lazily, but each item is checked
        // before its own repair.
        foreach (var item in Items.Where(i => i.Optimized && !i.HasSnapshot))
        {
            if (item.RepairCompatBaseline().StartsWith("已补建兼容基线")) repaired++;
            else skipped++;
        }
        if (repaired > 0) return $"已为 {repaired} 项补建兼容基线" + (skipped > 0 ? $"，{skipped} 项跳过" : "");
        // Reached when every candidate had no targets to record.
        if (skipped > 0) return "没有可补建的项目";
        return "没有旧版写入项";
    }

    /// <summary>
    /// Sorted by a fixed group order. Any group not named ranks last, then items sort by title.
    /// </summary>
    static List<DeepBoost98Item> Build()
    {
        return new List<DeepBoost98Item>
        {
            Dword("gamebar", "系统基础", "关闭 Game Bar", "关闭 Xbox Game Bar 前台叠加层，减少游戏内额外开销。", DeepBoost98Tier.Light, RegistryHive.CurrentUser, @"System\GameConfigStore", "GameDVR_Enabled", 0, 1, false),
            Dword("capture", "系统基础", "关闭游戏捕获", "关闭后台游戏录制与截图服务，释放 GPU 编码和磁盘占用。", DeepBoost98Tier.Light, RegistryHive.CurrentUser, @"Software\Microsoft\GameBar", "AppCaptureEnabled", 0, 1, false),
            Dword("hwsch", "GPU 调度", "开启 GPU 硬件调度", "让显卡硬件调度器接管队列，降低渲染延迟；需要重启。", DeepBoost98Tier.Extreme, RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2, 1),
            Dword("fsebehavior", "GPU 调度", "关闭全屏优化 FSE", "将 GameDVR 的 FSE 行为设为独占全屏，减少 DWM 合成层。", DeepBoost98Tier.Light, RegistryHive.CurrentUser, @"System\GameConfigStore", "GameDVR_FSEBehaviorMode", 2, 0, false),
            Dword("game_task_priority", "GPU 调度", "提高游戏任务优先级", "将 MMCSS Games 任务优先级设为 6，让游戏线程更早获得调度。", DeepBoost98Tier.Deep, RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "Priority", 6, 2),
            Dword("game_gpu_priority", "GPU 调度", "提高游戏 GPU 优先级", "将 MMCSS Games 的 GPU 优先级设为 8，减少渲染线程排队。", DeepBoost98Tier.Deep, RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games", "GPU Priority", 8, 2),
            Dword("mmcss", "进程 / 调度", "提高游戏任务优先级", "把 MMCSS 的游戏 CPU 预留设为 10，让游戏线程更靠前。", DeepBoost98Tier.Extreme, RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness", 10, 20),
            Dword("priority", "进程 / 调度", "调整前台时间片", "Win32PrioritySeparation = 26，偏向短时间片和前台响应。", DeepBoost98Tier.Extreme, RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation", 26, 2),
            Dword("powerthrottle", "进程 / 调度", "关闭电源节流", "避免后台进程被 Power Throttling 限速，减少调度抖动。", DeepBoost98Tier.Extreme, RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff", 1, 0),
            Dword("gamemode", "进程 / 调度", "开启游戏模式", "让 Windows 优先把 CPU/GPU 资源分配给当前游戏。", DeepBoost98Tier.Deep, RegistryHive.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled", 1, 0, false),
            Dword("throttle", "网络 / TCP", "解除网络限流", "关闭 MMCSS 每毫秒 10 个包的节流，降低多人游戏的排队延迟。", DeepBoost98Tier.Deep, RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "NetworkThrottlingIndex", -1, 10),
        }.OrderBy(i => i.Group == "系统基础" ? 0 : i.Group == "GPU 调度" ? 1 : i.Group == "进程 / 调度" ? 2 : 3).ThenBy(i => i.Title).ToList();
    }

    /// <summary>
    /// on is the desired value and off the fallback for compat baselines. admin defaults to true.
    /// The probe compares invariant text, so throttle's -1 matches a stored 0xFFFFFFFF read back as
    /// "-1".
    /// </summary>
    static DeepBoost98Item Dword(string id, string group, string title, string desc, DeepBoost98Tier tier, RegistryHive hive, string path, string name, int on, int off, bool admin = true)
    {
        var target = new DeepBoost98Target(hive, path, name, RegistryValueKind.DWord, on, off);
        return new DeepBoost98Item(id, group, title, desc, tier, admin, () =>
        {
            var v = DeepBoost98Registry.Read(target);
            return v.Exists && v.Data == on.ToString(CultureInfo.InvariantCulture);
        }, new[] { target });
    }

    /// <summary>
    /// The probe requires every value to match. These items never need elevation.
    /// </summary>
    static DeepBoost98Item MultiDword(string id, string group, string title, string desc, DeepBoost98Tier tier, RegistryHive hive, string path, (string Name, int On, int Off)[] values)
    {
        var targets = values.Select(v => new DeepBoost98Target(hive, path, v.Name, RegistryValueKind.DWord, v.On, v.Off)).ToArray();
        return new DeepBoost98Item(id, group, title, desc, tier, false, () => targets.All(t =>
        {
            var v = DeepBoost98Registry.Read(t);
            return v.Exists && v.Data == Convert.ToString(t.Desired, CultureInfo.InvariantCulture);
        }), targets);
    }

    /// <summary>
    /// Sets a service's Start value under the Services key. It always needs elevation.
    /// </summary>
    static DeepBoost98Item Service(string id, string group, string title, string desc, DeepBoost98Tier tier, string service, int onStart, int offStart)
    {
        var target = new DeepBoost98Target(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\" + service, "Start", RegistryValueKind.DWord, onStart, offStart);
        return new DeepBoost98Item(id, group, title, desc, tier, true, () =>
        {
            var v = DeepBoost98Registry.Read(target);
            return v.Exists && v.Data == onStart.ToString(CultureInfo.InvariantCulture);
        }, new[] { target });
    }

    static DeepBoost98Item InterfaceDword(string id, string group, string title, string desc, DeepBoost98Tier tier, string name, int on)
    {
        // 实际网卡的 GUID 各不相同，直接用带 * 的路径，运行时由 Expand 枚举其下的全部子键。
        // 没有备用值 —— 兼容基线按“原本没有该值”记录，恢复时删除；普通快照会记下“原本有没有值”，恢复时如实还原。
        var target = new DeepBoost98Target(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\*", name, RegistryValueKind.DWord, on, null, true);
        // The probe enumerates the interfaces afresh each time and is true if any one of them
        // holds the value.
        return new DeepBoost98Item(id, group, title, desc, tier, true, () => target.Expand().Any(t =>
        {
            var v = DeepBoost98Registry.Read(t);
            return v.Exists && v.Data == on.ToString(CultureInfo.InvariantCulture);
        }), new[] { target });
    }
}
