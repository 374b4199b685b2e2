/*
 * Holds the catalog of registry tweaks, plus the reads, writes, backups and restores over it.
 * Specs builds a fresh list on every call, so each caller gets its own objects, and Refresh fills
 * their state from the live registry. Before a write, Backup or BackupAll records each value's
 * original data in registry-backup.json under AppData, keyed "Hive|SubKey|Name". A key already in
 * the file is never overwritten, so the file keeps the state from before the first change.
 * RestoreBackup writes those originals back, deleting values that were absent, for every tweak or
 * a chosen set.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace Obtetec.Core
{
    /// <summary>全系统注册表优化项的描述、扫描、应用与还原。</summary>
    public static class RegistryTweaks
    {
        /// <summary>
        /// Shared parent key for the MMCSS values used by gametask and throttle.
        /// </summary>
        private const string NtProfile = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";

        /// <summary>
        /// Returns new instances on each call, so state set on one list's items never shows up in
        /// another caller's list.
        /// </summary>
        public static List<RegistryTweak> Specs() =>
        [
            new RegistryTweak
            {
                // Ids must be unique, because QuickOptimize builds a case-insensitive dictionary
                // keyed by Id, and ToDictionary throws on a duplicate. The same ids select entries
                // in HasBackup and RestoreBackup.
                Id = "gamebar",
                Title = "游戏录制与后台捕获（旧记录）",
                Detail = "仅保留给旧备份恢复与变更日志回滚；新方案和任何开关都不会再写入这三项。",
                Values =
                [
                    V(RegistryHive.CurrentUser, @"System\GameConfigStore", "GameDVR_Enabled", RegistryValueKind.DWord, 1, 0),
                    V(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", RegistryValueKind.DWord, 1, 0),
                    V(RegistryHive.CurrentUser, @"Software\Microsoft\GameBar", "AppCaptureEnabled", RegistryValueKind.DWord, 1, 0),
                ]
            },
            new RegistryTweak
            {
                Id = "gametask",
                Title = "优先考虑游戏任务",
                Detail = "把 MMCSS 里「Games」任务的调度等级与 GPU 优先级顶满，游戏线程排队更靠前。",
                Values =
                [
                    V(RegistryHive.LocalMachine, NtProfile + @"\Tasks\Games", "GPU Priority", RegistryValueKind.DWord, 8, 8),
                    V(RegistryHive.LocalMachine, NtProfile + @"\Tasks\Games", "Priority", RegistryValueKind.DWord, 2, 6),
                    V(RegistryHive.LocalMachine, NtProfile + @"\Tasks\Games", "Scheduling Category", RegistryValueKind.String, "Medium", "High"),
                    V(RegistryHive.LocalMachine, NtProfile + @"\Tasks\Games", "SFIO Priority", RegistryValueKind.String, "Normal", "High"),
                ]
            },
            new RegistryTweak
            {
                Id = "throttle",
                Title = "网络与响应能力优化",
                Detail = "解除每毫秒 10 个包的限流，并把系统响应权重从 20 降到 10，前台任务少被后台打断。",
                Values =
                [
                    V(RegistryHive.LocalMachine, NtProfile, "NetworkThrottlingIndex", RegistryValueKind.DWord, 10, -1),
                    V(RegistryHive.LocalMachine, NtProfile, "SystemResponsiveness", RegistryValueKind.DWord, 20, 10),
                ]
            },
            new RegistryTweak
            {
                Id = "uwpbg",
                Title = "禁用后台应用",
                Detail = "关闭 UWP 应用的后台活动权限，让它们在窗口不在前台时不占 CPU 与磁盘。",
                Values = [V(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications", "GlobalUserDisabled", RegistryValueKind.DWord, 0, 1)]
            },
            new RegistryTweak
            {
                Id = "powerthrottle",
                Title = "禁用省电节流与快速启动",
                Detail = "关掉进程级省电节流，并关闭快速启动，保证每次开机的驱动与调度状态是干净的。",
                Values =
                [
                    V(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff", RegistryValueKind.DWord, 0, 1),
                    V(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Power", "HiberbootEnabled", RegistryValueKind.DWord, 1, 0),
                ]
            },
            new RegistryTweak
            {
                Id = "sysmain",
                Title = "禁用 SuperFetch",
                Detail = "停用 SysMain 预读与超级预取，减少后台磁盘扫描带来的帧时间抖动（重启生效）。",
                Values = [V(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\SysMain", "Start", RegistryValueKind.DWord, 2, 4)]
            },
            new RegistryTweak
            {
                Id = "telemetry",
                Title = "禁用遥测服务",
                Detail = "停掉 DiagTrack 并把遥测级别设为最严，少一层后台上报（重启生效）。",
                Values =
                [
                    V(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\DiagTrack", "Start", RegistryValueKind.DWord, 2, 4),
                    V(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry", RegistryValueKind.DWord, 3, 0),
                ]
            },
            new RegistryTweak
            {
                Id = "mapsbroker",
                Title = "禁用地图服务",
                Detail = "MapsBroker 只在离线地图与定位场景用到，停用它不影响游戏与桌面使用。",
                Values = [V(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\MapsBroker", "Start", RegistryValueKind.DWord, 3, 4)]
            },
            new RegistryTweak
            {
                Id = "adminshare",
                Title = "禁用默认共享",
                Detail = "关掉 C$ / ADMIN$ 一类的管理员默认共享，减少局域网上被扫描的入口。",
                Values =
                [
                    V(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "AutoShareWks", RegistryValueKind.DWord, 1, 0),
                    V(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "AutoShareServer", RegistryValueKind.DWord, 1, 0),
                ]
            },
            new RegistryTweak
            {
                Id = "kbdqueue",
                Title = "键盘队列优化",
                Detail = "把键盘驱动缓冲从 100 条减到 20 条，按键事件更早送到前台（重启生效）。",
                Values = [V(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\kbdclass\Parameters", "KeyboardDataQueueSize", RegistryValueKind.DWord, 100, 20)]
            },
            new RegistryTweak
            {
                Id = "mousequeue",
                Title = "鼠标队列优化",
                Detail = "把鼠标驱动缓冲从 100 条减到 20 条，指针位移重新采样更及时（重启生效）。",
                Values = [V(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\mouclass\Parameters", "MouseDataQueueSize", RegistryValueKind.DWord, 100, 20)]
            },
            new RegistryTweak
            {
                Id = "mouseaccel",
                Title = "关闭鼠标加速",
                Detail = "去掉指针加速与两个阈值，甩枪更接近手的真实位移。",
                Values =
                [
                    V(RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseSpeed", RegistryValueKind.String, "1", "0"),
                    V(RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseThreshold1", RegistryValueKind.String, "6", "0"),
                    V(RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseThreshold2", RegistryValueKind.String, "10", "0"),
                ]
            },
            new RegistryTweak
            {
                Id = "menu",
                Title = "界面展开延迟",
                Detail = "菜单与悬停提示不再等 0.4 秒，操作反馈更跟手。",
                Values = [V(RegistryHive.CurrentUser, @"Control Panel\Desktop", "MenuShowDelay", RegistryValueKind.String, "400", "0")]
            },
            new RegistryTweak
            {
                Id = "qos",
                Title = "解除保留带宽",
                Detail = "取消系统为 QoS 预留的 20% 带宽，下载与联机少一层限制。",
                Values = [V(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\Psched", "NonBestEffortLimit", RegistryValueKind.DWord, 20, 0)]
            },
            new RegistryTweak
            {
                Id = "searchweb",
                Title = "关闭搜索框联网建议",
                Detail = "只关掉搜索框的必应建议与 Cortana 联网，本地文件搜索照常可用。",
                Values =
                [
                    V(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Search", "BingSearchEnabled", RegistryValueKind.DWord, 1, 0),
                    V(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Search", "CortanaConsent", RegistryValueKind.DWord, 1, 0),
                ]
            },
            new RegistryTweak
            {
                Id = "accesskeys",
                Title = "禁用辅助功能快捷键",
                Detail = "关掉连按五次 Shift 弹粘滞键等热键，误触不再打断游戏；功能本身仍可在设置里打开。",
                Values =
                [
                    V(RegistryHive.CurrentUser, @"Control Panel\Accessibility\StickyKeys", "Flags", RegistryValueKind.String, "510", "478"),
                    V(RegistryHive.CurrentUser, @"Control Panel\Accessibility\ToggleKeys", "Flags", RegistryValueKind.String, "62", "30"),
                ]
            },
        ];

        /// <summary>
        /// The CLR type of def and rec is kept as given: int for DWord specs and string for String
        /// specs. EqualsNormalized and WriteValue rely on that type.
        /// </summary>
        private static RegValue V(RegistryHive hive, string subKey, string name, RegistryValueKind kind, object def, object rec) =>
            new() { Hive = hive, SubKey = subKey, Name = name, Kind = kind, Default = def, Recommended = rec };

        /// <summary>读所有项的当前值，写进 Applied / CurrentText。</summary>
        public static List<RegistryTweak> Scan()
        {
            // Each tweak is re-read on a freshly built list.
            var all = Specs();
            foreach (var t in all) Refresh(t);
            return all;
        }

        /// <summary>读取单项当前值。Readable=false 表示键打不开（缺失或无权限），不能当成已经应用。</summary>
        public static void Refresh(RegistryTweak t)
        {
            // cur gets one entry per value, even for values that can't be read.
            var cur = new List<string>();
            var allMatch = true;
            var readable = true;
            foreach (var v in t.Values)
            {
                var read = ReadValue(v);
                if (read == null)
                {
                    // A missing key, a missing value or a failed read all show as "未设置" and keep
                    // the tweak from counting as applied.
                    cur.Add("未设置");
                    allMatch = false;
                    continue;
                }
                cur.Add(Format(read));
                // Example: mouseaccel reading "1", "0", "0" gives CurrentText "1 · 0 · 0" and
                // Applied false, because MouseSpeed still differs from "0".
                if (!EqualsNormalized(read, v.Recommended)) allMatch = false;
            }
            // Since cur always has one entry per value, Readable turns false only for a tweak with
            // no values.
            if (cur.Count == 0) readable = false;
            t.Readable = readable;
            t.Applied = allMatch;
            t.CurrentText = string.Join(" · ", cur);
        }

        /// <summary>
        /// 单个注册表值相对「默认 / 推荐」的三态。读不到（键缺失或无权限）时三项都返回 false，
        /// 由调用方判为"不可读"，避免把键消失误认成已经优化。
        /// </summary>
        public static (bool readable, bool isDefault, bool isRecommended) Inspect(RegValue v)
        {
            try
            {
                var read = ReadValue(v);
                // ReadValue turns both a missing key and a missing value into null, so the two
                // cases can't be told apart here. A readable value may also match neither Default
                // nor Recommended, such as "3".
                if (read == null) return (false, false, false);
                return (true, EqualsNormalized(read, v.Default), EqualsNormalized(read, v.Recommended));
            }
            catch
            {
                return (false, false, false);
            }
        }

        public static (bool ok, string message) Apply(RegistryTweak t, bool restore)
        {
            try
            {
                // The originals are recorded before anything changes. Backup swallows its own
                // errors, so the writes below still run if the backup file can't be written.
                Backup(t);
                foreach (var v in t.Values)
                {
                    // restore writes Default, not the backed-up originals. Writing back the
                    // originals is RestoreBackup's job.
                    var value = restore ? v.Default : v.Recommended;
                    // Values are written in order. An exception stops at the failing value,
                    // leaving the earlier ones already changed.
                    WriteValue(v, value);
                }
                // Re-reading keeps Applied and CurrentText in line with what the registry now
                // holds.
                Refresh(t);
                ChangeJournal.Record("tweak", t.Id, t.Title, restore ? "还原默认值" : "写入推荐值", "中", t.Values.Length, true);
                return (true, restore ? "已还原默认值" : "已写入推荐值");
            }
            catch (UnauthorizedAccessException)
            {
                // Opening a LocalMachine key for writing without elevation typically surfaces as
                // this exception.
                return (false, "需要管理员权限");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>把每一项当前值备份到 registry-backup.json（已有备份的即使当前值不同，也保留最初那份）。</summary>
        public static (int count, string message) BackupAll()
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, "registry-backup.json");
                var book = new Dictionary<string, object?>();
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        // Deserializing into object? yields JsonElement values, which serialize
                        // back unchanged when the file is rewritten.
                        var loaded = JsonSerializer.Deserialize<Dictionary<string, object?>>(json);
                        if (loaded != null) book = loaded;
                    }
                }
                var added = 0;
                foreach (var t in Specs())
                    foreach (var v in t.Values)
                    {
                        var key = v.Hive + "|" + v.SubKey + "|" + v.Name;
                        // A key that is already present keeps its first recorded data, even if the
                        // live value has since changed.
                        if (book.ContainsKey(key)) continue;
                        // A missing value is stored as the marker "未设置", so a restore knows to
                        // delete it instead of writing something.
                        book[key] = ReadValue(v) ?? "未设置";
                        added++;
                    }
                File.WriteAllText(path, JsonSerializer.Serialize(book));
                // The count covers only newly added keys. With no backup file, the first call adds
                // all 29 values in Specs; a second call adds 0 and reports the backup as up to
                // date.
                return (added, added > 0 ? "已备份 " + added + " 个值到 registry-backup.json" : "备份已是最新，没有新增项");
            }
            catch (Exception ex)
            {
                // Any error, including malformed JSON in the existing file, returns 0 without
                // rewriting the file.
                return (0, "备份失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 备份是否已经覆盖某几个优化项。必须每一项的每一个值都在备份里，才算这几项可以「还原备份」：
        /// 备份文件里其它优化项的旧值不能代表被选中的这几项，不能因为它非空就放行一键优化。
        /// </summary>
        public static bool HasBackup(IEnumerable<string> tweakIds)
        {
            try
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec", "registry-backup.json");
                if (!File.Exists(path)) return false;
                var book = JsonSerializer.Deserialize<Dictionary<string, object?>>(File.ReadAllText(path));
                if (book == null || book.Count == 0) return false;
                var wanted = new HashSet<string>(tweakIds, StringComparer.OrdinalIgnoreCase);
                var matched = false;
                foreach (var t in Specs())
                {
                    if (!wanted.Contains(t.Id)) continue;
                    foreach (var v in t.Values)
                    {
                        // matched becomes true only when a requested tweak exists and has values.
                        // So ["mouseaccel"] needs all three Control Panel\Mouse keys, while
                        // ["unknown"] returns false.
                        matched = true;
                        if (!book.ContainsKey(v.Hive + "|" + v.SubKey + "|" + v.Name)) return false;
                    }
                }
                return matched;
            }
            catch
            {
                // A malformed backup file counts as no backup.
                return false;
            }
        }

        /// <summary>
        /// 按备份文件还原。备份里记为「未设置」的值会被写回「原本就没有这个值」的状态（直接删掉），
        /// 不会套 Default——Default 也可能是错的，更不能在文案里说成「官方默认」。
        /// </summary>
        public static (int restored, string message) RestoreBackup() => RestoreBackupCore(null);

        /// <summary>只还原 <paramref name="tweakIds"/> 里的优化项，其余那些项留在备份里，方便下次继续还原。</summary>
        public static (int restored, string message) RestoreBackup(IEnumerable<string> tweakIds)
        {
            // A null list restores the whole backup, like the parameterless overload.
            var ids = tweakIds == null ? null : new HashSet<string>(tweakIds, StringComparer.OrdinalIgnoreCase);
            return RestoreBackupCore(ids);
        }

        // ids 为 null 表示整份备份一起还原；否则只写回列出来的优化项。
        private static (int restored, string message) RestoreBackupCore(HashSet<string>? ids)
        {
            try
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec", "registry-backup.json");
                if (!File.Exists(path)) return (0, "还没有备份文件，先点「备份注册表」。");
                var book = JsonSerializer.Deserialize<Dictionary<string, object?>>(File.ReadAllText(path));
                if (book == null || book.Count == 0) return (0, "备份文件是空的。");

                // Only the selected tweaks' keys go into lookup. Backup entries outside it, or
                // matching no spec at all, are skipped below.
                var lookup = new Dictionary<string, RegValue>();
                foreach (var t in Specs())
                {
                    if (ids != null && !ids.Contains(t.Id)) continue;
                    foreach (var v in t.Values) lookup[v.Hive + "|" + v.SubKey + "|" + v.Name] = v;
                }

                var restored = 0;
                // The loop walks the backup rather than the specs, so a value with no backup entry
                // is left untouched. The file itself is never rewritten here, so every entry stays
                // available for later restores.
                foreach (var kv in book)
                {
                    if (!lookup.TryGetValue(kv.Key, out var v)) continue;
                    // Each value is a JsonElement whose ToString gives a string's text or a
                    // number's digits. A DWord saved as -1 reads "-1", and a JSON null becomes the
                    // marker.
                    var raw = kv.Value?.ToString() ?? "未设置";
                    if (raw == "未设置")
                    {
                        // 原本就没有这个值——删掉它，而不是猜一个「系统默认」强行写进去。
                        try
                        {
                            using var baseKey = RegistryKey.OpenBaseKey(v.Hive, RegistryView.Default);
                            using var key = baseKey.OpenSubKey(v.SubKey, writable: true);
                            key?.DeleteValue(v.Name, throwOnMissingValue: false);
                        }
                        catch { /* 删不掉就算了，下一轮再扫会如实报「未设置」 */ }
                        // Counted as restored even when the key is absent or the delete fails.
                        restored++;
                        continue;
                    }
                    // DWord text is parsed back to int, so "-1" becomes -1 and is written as
                    // 0xFFFFFFFF. Text that isn't numeric throws to the outer catch, and entries
                    // already restored stay written.
                    object val = v.Kind == RegistryValueKind.DWord ? Convert.ToInt32(raw) : raw;
                    WriteValue(v, val);
                    restored++;
                }
                return (restored, "已还原 " + restored + " 个值");
            }
            catch (Exception ex)
            {
                // Values restored before the failure are not undone, and the returned count is 0.
                return (0, "还原失败：" + ex.Message);
            }
        }

        private static object? ReadValue(RegValue v)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(v.Hive, RegistryView.Default);
                using var key = baseKey.OpenSubKey(v.SubKey);
                // A missing subkey reads as null, the same as a missing value.
                if (key == null) return null;
                // 传 RegistryValueOptions.DoNotExpandEnvironmentNames，否则 REG_EXPAND_SZ
                // 会被自动替换成展开后的路径，导致 EqualsNormalized 判不齐。
                object? raw = key.GetValue(v.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (raw == null) return null;
                // DWord data normally arrives as int. Other data is converted, so "6" becomes 6,
                // and non-numeric text throws into the catch and reads as unset.
                if (v.Kind == RegistryValueKind.DWord && raw is not int)
                    return Convert.ToInt32(raw);
                return raw;
            }
            catch { return null; }
        }

        private static void WriteValue(RegValue v, object? value)
        {
            using var baseKey = RegistryKey.OpenBaseKey(v.Hive, RegistryView.Default);
            // CreateSubKey opens an existing path or creates a missing one, so a write also works
            // on a fresh key. Exceptions propagate to the callers, which catch them.
            using var key = baseKey.CreateSubKey(v.SubKey, writable: true) ?? throw new InvalidOperationException("打不开 " + v.SubKey);
            if (v.Kind == RegistryValueKind.DWord)
            {
                // Convert.ToInt32 accepts either an int or numeric text, which covers both spec
                // values and restored backup strings.
                key.SetValue(v.Name, Convert.ToInt32(value), RegistryValueKind.DWord);
                return;
            }
            // Non-DWord data is written as text with the spec's kind, for example "0" as a String
            // for MouseSpeed.
            key.SetValue(v.Name, value!.ToString()!, v.Kind);
        }

        private static bool EqualsNormalized(object? a, object? b)
        {
            // A null on either side, meaning an unread value, never counts as equal.
            if (a == null || b == null) return false;
            if (a is int ia && b is int ib) return ia == ib;
            // Two ints compare numerically. Any other pair compares by text, so the string "0"
            // equals the int 0.
            return a.ToString() == b.ToString();
        }

        private static string Format(object? v)
        {
            // A DWord of -1 is shown as 0xFFFFFFFF, the value recommended for
            // NetworkThrottlingIndex.
            if (v is int i) return i == -1 ? "0xFFFFFFFF" : i.ToString();
            return v?.ToString() ?? "—";
        }

        // 这是「变更前的原始值」，用来还原，绝不能在这里套 Default 顶替——
        // 顶替成立时备份就成了空中楼阁。
        private static void Backup(RegistryTweak t)
        {
            // Works like BackupAll but only for this tweak's values. Failures are swallowed so
            // Apply can continue.
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, "registry-backup.json");
                var book = new Dictionary<string, object?>();
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        var loaded = JsonSerializer.Deserialize<Dictionary<string, object?>>(json);
                        if (loaded != null) book = loaded;
                    }
                }
                foreach (var v in t.Values)
                {
                    var key = v.Hive + "|" + v.SubKey + "|" + v.Name;
                    // Skipping existing keys means a second Apply doesn't record the
                    // already-written recommended value as the original.
                    if (book.ContainsKey(key)) continue;
                    var cur = ReadValue(v);
                    book[key] = cur ?? "未设置";
                }
                File.WriteAllText(path, JsonSerializer.Serialize(book));
            }
            catch { }
        }
    }
}
