/*
 * Builds a local crash report from three sources: error entries in the Windows Application log,
 * shutdown and display-reset entries in the System log, and timestamped blocks in the app's own
 * error.log, all within a window of 1 to 30 days. Collect merges these sources and drops
 * test-harness processes. It then collapses entries for the same app in the same five-minute slot
 * and keeps the newest 24. Each kept event goes to Correlate, which looks in ChangeJournal for a
 * change that came before it and fills Suspect, Evidence and Confidence. Only after that does
 * Assess set severity, fix need, reason and advice, because Assess reads the Confidence that
 * Correlate wrote.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace Obtetec.Core;

/// <summary>
/// 把崩溃/异常关联到可能的原因：Windows 应用程序事件日志、系统日志（TDR/异常关机）、
/// OBTETEC 界面异常与发生前的变更记录。只读、本机、无上传。
/// </summary>
public static class CrashAttribution
{
    public static CrashReport Collect(int days = 7)
    {
        // The day count is clamped to 1..30, so days = 0 gives a one-day window and days = 90
        // gives thirty days.
        var since = DateTime.Now.AddDays(-Math.Clamp(days, 1, 30));
        var r = new CrashReport { Since = since, At = DateTime.Now };

        var pool = new List<CrashEvent>();
        pool.AddRange(ReadApplicationLog(since));
        pool.AddRange(ReadSystemLog(since));
        pool.AddRange(ReadObtetecLog(since));

        // 开发探针、测试进程和 Obtetec 自己记录的测试夹具事件不是用户问题，不能进入日志中心。
        pool.RemoveAll(e => IsTestHarness(e.App));

        // Events are grouped by lower-cased app name plus their time floored to a five-minute
        // slot; for example, 14:37:12 falls in the 14:35 slot. Within a group, a non-WER entry
        // beats a WER entry because OrderByDescending on the bool puts true first. Ties go to the
        // newest entry. The survivors are then sorted newest first and capped at 24.
        var reported = pool
            .GroupBy(e => ((e.App ?? "").ToLowerInvariant(), new DateTime(e.At.Year, e.At.Month, e.At.Day, e.At.Hour, (e.At.Minute / 5) * 5, 0)))
            .Select(g => g.OrderByDescending(e => e.Kind != "Windows Error Reporting").ThenByDescending(e => e.At).First())
            .OrderByDescending(e => e.At)
            .Take(24)
            .ToList();

        // Correlation has to run before Assess, because Assess appends its change-related sentence
        // only when Correlate has set Confidence to "高".
        foreach (var e in reported)
        {
            Correlate(e);
        }

        Assess(reported);
        reported.RemoveAll(e => IsTestHarness(e.App));
        r.Events = reported;
        return r;
    }

    /// <summary>
    /// 分级判断：Windows 级（TDR/关机）大；Obtetec/应用崩溃视情况中；
    /// WER 是汇总通知（不是新根因）小。
    /// </summary>
    private static void Assess(IReadOnlyList<CrashEvent> events)
    {
        // 7 天内同一进程重复出现 ≥2 次 → 复发（问题未解决）
        var counts = events.GroupBy(e => ((e.App ?? "").ToLowerInvariant(), e.Kind ?? ""))
                           .ToDictionary(g => g.Key, g => g.Count());
        foreach (var e in events)
        {
            // Recurrence counts only events that survived de-duplication and the 24 cap. Two
            // crashes of the same app and kind in different five-minute slots give c = 2 and count
            // as recurring, while two in the same slot have already collapsed into one.
            var recurring = counts.TryGetValue(((e.App ?? "").ToLowerInvariant(), e.Kind ?? ""), out var c) && c >= 2;
            // A blank app name is replaced by a generic word so the app-crash messages still read
            // as a sentence.
            var app = string.IsNullOrWhiteSpace(e.App) ? "该进程" : e.App;

            // TDR and shutdown events are tested first, so the Obtetec, WER and app branches
            // below can never downgrade them.
            if (e.IsTdr || e.EventId == "ID 41" || e.EventId == "ID 6008")
            {
                // A TDR gets the driver-reset text, and event IDs 41 and 6008 get the
                // abnormal-shutdown text. All of them are Large and Required whether or not they
                // recur.
                Set(e, CrashSeverity.Large, CrashFixNeed.Required,
                    e.IsTdr ? "显卡驱动停止响应并重置（TDR），会中断画面，属于系统稳定性问题。"
                            : "Windows 记录了非正常关机或系统级异常，可能影响整机稳定性。",
                    e.IsTdr
                        ? "先回滚最近的显卡超频、降压或 OBTETEC 显卡变更；更新或清洁安装显卡驱动；检查温度和供电。连续出现时不要继续超频。"
                        : "检查电源、温度、内存与显卡驱动；若重复出现，先用系统还原点回退最近变更，再查看 minidump 和事件日志。");
            }
            else if (e.IsObtetec)
            {
                // Only blocks parsed from error.log carry this Kind; Application-log errors whose
                // app name contains Obtetec take the else branch.
                if (e.Kind == "OBTETEC 界面异常")
                {
                    // Only a recurring UI exception is raised to Medium; a single one stays Small
                    // with no fix needed.
                    if (recurring)
                        Set(e, CrashSeverity.Medium, CrashFixNeed.Recommended,
                            "OBTETEC 界面异常在 7 天内重复出现，属于应用侧问题，不直接威胁 Windows 稳定性。",
                            "重启 OBTETEC；若仍重复，导出报告并附复现步骤给开发者，必要时更新到最新版。");
                    else
                        Set(e, CrashSeverity.Small, CrashFixNeed.None,
                            "单次 OBTETEC 界面异常，影响范围仅限应用界面，不是系统级崩溃。",
                            "重启 OBTETEC 即可；若再次出现，再导出报告给开发者。");
                }
                else
                {
                    // Non-UI errors from an Obtetec process always get Recommended; only the
                    // severity depends on recurrence.
                    Set(e, recurring ? CrashSeverity.Medium : CrashSeverity.Small, CrashFixNeed.Recommended,
                        "OBTETEC 应用进程出现错误；通常是应用自身或依赖问题，不直接威胁系统。",
                        "重启 OBTETEC 并更新到最新版；重复出现时导出报告和错误日志。");
                }
            }
            else if (e.Kind == "Windows Error Reporting")
            {
                // WER 上报只是"系统记录了一个崩溃"，不是新根因，标小并指向有用线索。
                Set(e, CrashSeverity.Small, CrashFixNeed.None,
                    "WER 是系统对崩溃的汇总记录，不等于新的根因。",
                    "先看同一时间附近的“应用程序错误”或“.NET 运行时”记录，不要只凭 WER 回滚系统。");
            }
            else if (e.Kind == ".NET 运行时")
            {
                // A repeated .NET runtime error becomes Medium and Recommended; a single one is
                // Small and marked Watch.
                if (recurring)
                    Set(e, CrashSeverity.Medium, CrashFixNeed.Recommended,
                        "同一 .NET 异常在 7 天内重复出现，可能是应用或运行库兼容问题。",
                        "更新应用和 .NET Desktop Runtime；重复时查看应用日志并回滚最近变更。");
                else
                    Set(e, CrashSeverity.Small, CrashFixNeed.Watch,
                        "单次 .NET 异常，可能是应用自身问题；没有系统级崩溃证据。",
                        "先复现一次；若重复出现，再更新运行库或回滚最近变更。");
            }
            else
            {
                // 具体应用进程崩溃
                if (recurring)
                    Set(e, CrashSeverity.Medium, CrashFixNeed.Recommended,
                        app + " 在 7 天内重复崩溃，问题稳定复现，建议处理。",
                        "先验证游戏/应用文件并更新驱动；若崩溃前有 OBTETEC 变更，先回滚该变更再复测。");
                else
                    Set(e, CrashSeverity.Medium, CrashFixNeed.Recommended, 
                        app + " 进程崩溃；单次事件不等同于系统不稳定，但会中断使用。",
                        "先复现并查看该应用日志；若只在该应用出现，优先更新或修复该应用。");

                // Confidence is "高" only when Correlate found a journal change at most 30 minutes
                // before the crash. In that case this sentence is appended to whichever recurring
                // or single-crash text was just set.
                if (e.Confidence == "高")
                {
                    e.AssessmentReason += " 崩溃前 30 分钟内有 OBTETEC 变更，相关性较高。";
                    e.Advice += " 先回滚最近的 OBTETEC 变更再复测。";
                }
            }
        }
    }

    /// <summary>
    /// All four assessment fields are overwritten together, so no earlier reason or advice carries
    /// over.
    /// </summary>
    private static void Set(CrashEvent e, CrashSeverity severity, CrashFixNeed fix, string reason, string advice)
    {
        e.Severity = severity;
        e.FixNeed = fix;
        e.AssessmentReason = reason;
        e.Advice = advice;
    }

    private static IEnumerable<CrashEvent> ReadApplicationLog(DateTime since)
    {
        var result = new List<CrashEvent>();
        try
        {
            using var log = new EventLog("Application");
            var count = log.Entries.Count;
            // The scan walks backwards from the newest entry. It stops at the first entry older
            // than since, or after 5000 entries, whichever comes first. The break assumes that
            // everything below that point is older.
            for (int i = count - 1, scanned = 0; i >= 0 && scanned < 5000; i--, scanned++)
            {
                EventLogEntry entry;
                // An entry that cannot be read is skipped but still counts toward the 5000 limit.
                try { entry = log.Entries[i]; } catch { continue; }
                if (entry.TimeGenerated < since) break;
                if (entry.EntryType != EventLogEntryType.Error) continue;
                // Only Error entries with IDs 1000, 1001 or 1026 are kept; they become the
                // application-error, WER and .NET runtime kinds respectively.
                var id = EventCode(entry);
                if (id is not (1000 or 1001 or 1026)) continue;

                var message = entry.Message ?? "";
                var app = ExtractApp(message);
                // When the message contains no .exe name, the entry's source, or a generic label
                // if that is null, is used as the app.
                if (string.IsNullOrWhiteSpace(app)) app = entry.Source ?? "Windows 应用";
                result.Add(new CrashEvent
                {
                    At = entry.TimeGenerated,
                    Kind = id == 1001 ? "Windows Error Reporting" : id == 1026 ? ".NET 运行时" : "应用程序错误",
                    App = app,
                    EventId = "ID " + id,
                    Message = message,
                    IsObtetec = app.Contains("Obtetec", StringComparison.OrdinalIgnoreCase)
                });
            }
        }
        catch
        {
            // 日志读取失败时仍允许读取 OBTETEC 自己的 error.log。
        }
        // If opening or enumerating the log throws, the entries gathered so far are returned and
        // the other sources are still read.
        return result;
    }

    private static IEnumerable<CrashEvent> ReadSystemLog(DateTime since)
    {
        var result = new List<CrashEvent>();
        try
        {
            using var log = new EventLog("System");
            var count = log.Entries.Count;
            // This is the same backward scan as for the Application log, capped at 4000 entries
            // and limited to IDs 41, 6008 and 4101.
            for (int i = count - 1, scanned = 0; i >= 0 && scanned < 4000; i--, scanned++)
            {
                EventLogEntry entry;
                try { entry = log.Entries[i]; } catch { continue; }
                if (entry.TimeGenerated < since) break;
                var id = EventCode(entry);
                if (id is not (41 or 6008 or 4101)) continue;

                // ID 4101 is treated as a TDR. Suspect, Evidence and Confidence are preset here,
                // so Correlate leaves them in place when no earlier change is found.
                var isTdr = id == 4101;
                result.Add(new CrashEvent
                {
                    At = entry.TimeGenerated,
                    Kind = isTdr ? "显卡驱动 TDR" : "系统异常",
                    App = isTdr ? "NVIDIA 显示驱动" : "Windows",
                    EventId = "ID " + id,
                    Message = entry.Message ?? "",
                    IsTdr = isTdr,
                    Suspect = isTdr ? "显卡驱动重置；优先排查核心/显存超频、功耗墙与散热" : "非正常关机或系统级异常；优先排查电源、温度与驱动",
                    Confidence = isTdr ? "中" : "低",
                    Evidence = isTdr ? "Windows 记录了显示驱动停止响应并恢复（TDR）。" : "Windows 记录了未正常关机/系统错误，需结合发生前操作判断。"
                });
            }
        }
        catch
        {
        }
        return result;
    }

    /// <summary>
    /// 解析 error.log 里按时间戳分块的异常。
    /// 块格式：{yyyy-MM-dd HH:mm:ss} [{scope}] {body}；仅保留窗口内。
    /// </summary>
    private static readonly Regex TimestampLine = new(@"^(?<t>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})\s+\[(?<scope>[^\]]+)\]\s*(?<body>.*)$", RegexOptions.Compiled);

    private static IEnumerable<CrashEvent> ReadObtetecLog(DateTime since)
    {
        var list = new List<CrashEvent>();
        try
        {
            var path = Path.Combine(AppPaths.Logs, "error.log");
            if (!File.Exists(path)) return list;
            var lines = File.ReadAllLines(path, Encoding.UTF8);
            // A block starts at each line that matches TimestampLine and has a parseable time.
            // Unmatched lines after it are appended to its body until the next header; lines
            // before the first header are ignored.
            CrashEvent? current = null;
            var body = new StringBuilder();
            void Flush()
            {
                // Flush keeps the pending block only if its time is inside the window, then resets
                // current and body so the next header starts fresh.
                if (current == null) return;
                current.Message = body.ToString().Trim();
                if (current.At >= since) list.Add(current);
                current = null;
                body.Clear();
            }
            foreach (var raw in lines)
            {
                var m = TimestampLine.Match(raw);
                // A line that matches the pattern but whose time fails to parse is treated as body
                // text of the current block.
                if (m.Success && DateTime.TryParse(m.Groups["t"].Value, out var at))
                {
                    Flush();
                    current = new CrashEvent
                    {
                        At = at,
                        Kind = "OBTETEC 界面异常",
                        App = "OBTETEC",
                        IsObtetec = true,
                        EventId = m.Groups["scope"].Value
                    };
                    body.AppendLine(m.Groups["body"].Value);
                }
                else if (current != null)
                {
                    body.AppendLine(raw);
                }
            }
            // The last block has no following header, so it must be flushed here or it would be
            // dropped.
            Flush();
            // Only the six newest in-window blocks are returned.
            return list.OrderByDescending(x => x.At).Take(6).ToList();
        }
        catch
        {
            // On a read failure, the blocks already flushed are still returned.
            return list;
        }
    }

    private static void Correlate(CrashEvent e)
    {
        try
        {
            // The most recent journal change at or before the crash, and no more than six hours
            // earlier, is picked. For example, a change at 13:50 and a crash at 14:15 give minutes
            // = 25 and confidence "高"; a change at 12:00 gives 135 minutes and "中".
            var near = ChangeJournal.All
                .Where(c => c.At <= e.At && e.At - c.At <= TimeSpan.FromHours(6))
                .OrderByDescending(c => c.At)
                .FirstOrDefault();
            if (near != null)
            {
                var minutes = Math.Max(0, (int)(e.At - near.At).TotalMinutes);
                var high = minutes <= 30;
                e.Suspect = $"{near.Title} · {near.MetaText}";
                e.Evidence = $"崩溃前 {minutes} 分钟，OBTETEC 记录了一次变更：{near.Detail}";
                e.Confidence = high ? "高" : "中";
                // For a TDR that occurs within 60 minutes of the change, an extra rollback hint is
                // appended to the evidence.
                if (e.IsTdr && minutes <= 60)
                {
                    e.Evidence += " 该变更与显卡链路相关，建议先回滚再复测。";
                }
            }
            else if (e.IsTdr || !string.IsNullOrWhiteSpace(e.Suspect))
            {
                // 系统崩溃不容易归因，这里只陈述证据边界。
            }
            else
            {
                e.Suspect = "未发现时间相邻的 OBTETEC 变更";
                e.Confidence = "低";
                e.Evidence = "可能是游戏本身、驱动或系统组件崩溃；可结合事件查看器与复现步骤继续定位。";
            }
        }
        catch
        {
            // If the journal cannot be read, a suspect is filled in only when none exists, so
            // preset System-log text survives.
            if (string.IsNullOrWhiteSpace(e.Suspect))
            {
                e.Suspect = "无法读取变更日志";
                e.Confidence = "低";
            }
        }
    }

    private static int EventCode(EventLogEntry entry)
    {
        // The low 16 bits of InstanceId are used as the event ID, which drops the qualifier bits
        // in the upper half.
        return (int)(entry.InstanceId & 0xffff);
    }

    private static bool IsTestHarness(string? app)
    {
        // The name is cut to its file name without extension, lower-cased and stripped of anything
        // that is not a letter or digit. Names that differ only in case, punctuation or an .exe
        // suffix therefore match the same substrings.
        var normalized = new string((Path.GetFileNameWithoutExtension(app ?? "").ToLowerInvariant()).Where(char.IsLetterOrDigit).ToArray());
        return normalized.Contains("gpupreview", StringComparison.Ordinal) ||
               normalized.Contains("crownprobe", StringComparison.Ordinal) ||
               normalized.Contains("funcprobe", StringComparison.Ordinal) ||
               normalized.Contains("deskbox", StringComparison.Ordinal) ||
               normalized.Contains("themeprobe", StringComparison.Ordinal) ||
               normalized.Contains("iccprobe", StringComparison.Ordinal) ||
               normalized.Contains("navprobe", StringComparison.Ordinal) ||
               normalized.Contains("vantatunersetup", StringComparison.Ordinal) ||
               normalized.Contains("pwsh", StringComparison.Ordinal) ||
               normalized.Contains("powershell", StringComparison.Ordinal);
    }

    /// <summary>
    /// The lazy quantifier ends the match at the first ".exe" in the message.
    /// </summary>
    private static readonly Regex ExePattern = new(@"(?<exe>[A-Za-z0-9_.\- ]+?\.exe)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static string ExtractApp(string message)
    {
        var match = ExePattern.Match(message ?? "");
        if (!match.Success) return "";
        var exe = match.Groups["exe"].Value.Trim();
        // A result longer than 80 characters keeps only its last 80, which preserves the .exe
        // ending.
        return exe.Length > 80 ? exe[^80..] : exe;
    }
}
