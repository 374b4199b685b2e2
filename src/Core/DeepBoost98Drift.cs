/*
 * Compares each applied baseline held in DeepBoost98SnapshotStore with the live registry values
 * and builds a drift report without writing anything. Scan expands each item's targets and reads
 * them through DeepBoost98Registry. Targets already at their desired value are skipped, and every
 * other target becomes a DeepBoost98DriftValue row. An item with at least one row becomes a
 * DeepBoost98DriftEntry whose Kind comes from Classify. Values are compared as strings, ignoring
 * case, with desired values formatted in the invariant culture, and EnvironmentStamp adds a short
 * Windows build and driver line to the report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;

namespace Obtetec.Core
{
    /// <summary>只读差异雷达。对比已应用基线与当前真实值，不修改注册表。</summary>

    public sealed class DeepBoost98DriftValue
    {
        public string Hive = "";
        public string Path = "";
        public string ValueName = "";
        public string Original = "";
        public string Current = "";
        public string Desired = "";
        public bool OriginalKnown;
        public bool MatchesOriginal;
        public bool CurrentMatchesDesired;
        public bool ReadFailed;
        public bool TargetMissing;

        /// <summary>
        /// Shows only the value name when Path is empty, otherwise "name · path".
        /// </summary>
        public string TargetLabel => string.IsNullOrEmpty(Path) ? ValueName : ValueName + " · " + Path;
    }

    public sealed class DeepBoost98DriftEntry
    {
        public DeepBoost98Item Item = null!;
        public DeepBoost98DriftKind Kind;
        public string CapturedAt = "";
        public bool Compat;
        public List<DeepBoost98DriftValue> Differences = new();

        /// <summary>
        /// Any kind not listed here, including Unreadable, falls through to the read-failure label.
        /// </summary>
        public string KindLabel => Kind switch
        {
            DeepBoost98DriftKind.Reset => "被重置",
            DeepBoost98DriftKind.Overridden => "被策略覆盖",
            DeepBoost98DriftKind.Mixed => "部分漂移",
            DeepBoost98DriftKind.NewTarget => "新增目标",
            DeepBoost98DriftKind.MissingTarget => "目标缺失",
            _ => "读取失败"
        };

        /// <summary>
        /// Gives "—" only when there are no differences.
        /// </summary>
        public string PrimaryCurrent => Differences.FirstOrDefault()?.Current ?? "—";
        /// <summary>
        /// Skips rows without a recorded original, so this text can come from a later row than
        /// PrimaryCurrent.
        /// </summary>
        public string PrimaryOriginal => Differences.FirstOrDefault(d => d.OriginalKnown)?.Original ?? "未记录";
    }

    public sealed class DeepBoost98DriftReport
    {
        public DateTime ScannedAt { get; init; } = DateTime.Now;
        public string Environment { get; init; } = "";
        /// <summary>
        /// Counts every applied baseline that was scanned, including items with no drift, so it can
        /// exceed Entries.Count.
        /// </summary>
        public int BaselineCount { get; init; }
        public List<DeepBoost98DriftEntry> Entries { get; init; } = new();
    }

    public static class DeepBoost98Drift
    {
        /// <summary>
        /// Items without a stored baseline, or whose baseline is not marked Applied, are skipped
        /// and not counted.
        /// </summary>
        public static DeepBoost98DriftReport Scan()
        {
            var entries = new List<DeepBoost98DriftEntry>();
            var baselineCount = 0;
            foreach (var item in DeepBoost98.Items)
            {
                if (!DeepBoost98SnapshotStore.TryGet(item.Id, out var baseline) || !baseline.Applied) continue;
                baselineCount++;

                var differences = new List<DeepBoost98DriftValue>();
                var targets = item.Targets.SelectMany(t => t.Expand()).ToList();
                // A baseline that recorded values but whose targets now expand to nothing yields
                // one synthetic row flagged TargetMissing, which Classify reports as
                // MissingTarget.
                if (targets.Count == 0 && baseline.Values.Count > 0)
                {
                    differences.Add(new DeepBoost98DriftValue
                    {
                        ValueName = "目标键",
                        Original = "已记录 " + baseline.Values.Count + " 个值",
                        Current = "未找到",
                        Desired = "存在并写入推荐值",
                        TargetMissing = true
                    });
                }
                foreach (var target in targets)
                {
                    var readOk = TryRead(target, out var value, out var error);
                    // A target with no baseline entry leaves original null, and it is still
                    // reported, as "未记录", when it differs from the desired value.
                    baseline.Values.TryGetValue(target.Key, out var original);
                    var hasBaseline = original != null;
                    var currentMatchesDesired = readOk && MatchesDesired(target, value);
                    // Targets already holding the desired value are not drift and are dropped
                    // here.
                    if (readOk && currentMatchesDesired) continue;

                    differences.Add(new DeepBoost98DriftValue
                    {
                        Hive = target.Hive.ToString(),
                        Path = target.Path,
                        ValueName = target.Name,
                        Original = hasBaseline ? ValueText(original!) : "未记录",
                        Current = readOk ? ValueText(value) : "读取失败",
                        Desired = Convert.ToString(target.Desired, CultureInfo.InvariantCulture) ?? "",
                        OriginalKnown = hasBaseline,
                        MatchesOriginal = hasBaseline && readOk && Same(value, original!),
                        CurrentMatchesDesired = readOk && MatchesDesired(target, value),
                        ReadFailed = !readOk
                    });
                }

                // An item whose targets all match produces no entry, which is why Classify never
                // sees an empty list.
                if (differences.Count == 0) continue;
                entries.Add(new DeepBoost98DriftEntry
                {
                    Item = item,
                    Kind = Classify(differences),
                    CapturedAt = baseline.CapturedAt,
                    Compat = baseline.Compat,
                    Differences = differences
                });
            }

            return new DeepBoost98DriftReport
            {
                ScannedAt = DateTime.Now,
                Environment = EnvironmentStamp(),
                BaselineCount = baselineCount,
                Entries = entries
            };
        }

        /// <summary>
        /// Rules are checked in priority order: any read failure wins, then any missing target,
        /// then all originals unknown, then all reverted, then all differing from the original. For
        /// example, one reverted row plus one row with no baseline falls through to Mixed.
        /// </summary>
        private static DeepBoost98DriftKind Classify(List<DeepBoost98DriftValue> differences)
        {
            if (differences.Any(d => d.ReadFailed)) return DeepBoost98DriftKind.Unreadable;
            if (differences.Any(d => d.TargetMissing)) return DeepBoost98DriftKind.MissingTarget;
            if (differences.All(d => !d.OriginalKnown)) return DeepBoost98DriftKind.NewTarget;
            if (differences.All(d => d.OriginalKnown && d.MatchesOriginal)) return DeepBoost98DriftKind.Reset;
            if (differences.All(d => d.OriginalKnown && !d.MatchesOriginal)) return DeepBoost98DriftKind.Overridden;
            return DeepBoost98DriftKind.Mixed;
        }

        /// <summary>
        /// Any exception from the registry read is caught and turned into a failed read with a
        /// non-existent value, so one bad key does not stop the scan.
        /// </summary>
        private static bool TryRead(DeepBoost98Target target, out DeepBoost98Value value, out string error)
        {
            try
            {
                value = DeepBoost98Registry.Read(target);
                error = "";
                return true;
            }
            catch (Exception ex)
            {
                value = new DeepBoost98Value { Exists = false };
                error = ex.Message;
                return false;
            }
        }

        private static bool MatchesDesired(DeepBoost98Target target, DeepBoost98Value value)
        {
            // A missing value never matches, even when the desired value formats to an empty
            // string.
            if (!value.Exists) return false;
            var expected = Convert.ToString(target.Desired, CultureInfo.InvariantCulture) ?? "";
            // Compares the text ordinally and ignores case, so data "1" matches a desired integer
            // 1 but "01" does not.
            return string.Equals(value.Data, expected, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Same(DeepBoost98Value a, DeepBoost98Value b)
        {
            // Two missing values count as the same whatever their Data holds.
            if (a.Exists != b.Exists) return false;
            if (!a.Exists) return true;
            return string.Equals(a.Data, b.Data, StringComparison.OrdinalIgnoreCase);
        }

        private static string ValueText(DeepBoost98Value value)
            => value.Exists ? (string.IsNullOrEmpty(value.Data) ? "(空)" : value.Data!) : "不存在";

        /// <summary>
        /// Each registry block fails silently on its own, so the stamp may hold the Windows part,
        /// the driver part, both, or nothing. For example, display "23H2", build "22631" and UBR
        /// "2861" give "Windows 23H2 22631.2861".
        /// </summary>
        public static string EnvironmentStamp()
        {
            var parts = new List<string>();
            try
            {
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                var display = key?.GetValue("DisplayVersion")?.ToString() ?? "";
                var build = key?.GetValue("CurrentBuildNumber")?.ToString() ?? "";
                var ubr = key?.GetValue("UBR")?.ToString() ?? "";
                // Blank parts are dropped, so a missing DisplayVersion leaves just the build
                // number.
                var name = string.Join(" ", new[] { display, build }.Where(s => !string.IsNullOrWhiteSpace(s)));
                if (name.Length > 0) parts.Add("Windows " + name + (string.IsNullOrWhiteSpace(ubr) ? "" : "." + ubr));
            }
            catch { }
            try
            {
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var display = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
                // Subkey order decides which version is reported, since only the first subkey with
                // a non-blank DriverVersion is used.
                foreach (var sub in display?.GetSubKeyNames() ?? Array.Empty<string>())
                {
                    using var key = display!.OpenSubKey(sub);
                    var driver = key?.GetValue("DriverVersion")?.ToString() ?? "";
                    if (string.IsNullOrWhiteSpace(driver)) continue;
                    parts.Add("驱动 " + driver);
                    break;
                }
            }
            catch { }
            return string.Join(" / ", parts);
        }
    }
}
