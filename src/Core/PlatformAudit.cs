/*
 * Combines the HealthSnapshot report with a list of boundary rows and lowers its score by the
 * states of those rows. Only the recording row reads the system, from two current-user registry
 * values; the other rows are fixed text marked good.
 */
using Microsoft.Win32;

namespace Obtetec.Core;

public sealed class PlatformAuditReport
{
    public int Score { get; init; }
    public HealthReport Health { get; init; } = new();
    public List<HealthRow> Boundaries { get; init; } = new();
    public string Summary { get; init; } = "";
}

public static class PlatformAudit
{
    public static PlatformAuditReport Collect()
    {
        var health = HealthSnapshot.Collect();
        var boundaries = new List<HealthRow>
        {
            new()
            {
                Area = "采集",
                Value = "PresentMon 外部 ETW · CSV 只读",
                State = "good",
                Note = "不注入游戏、不挂 overlay、不读游戏内存。"
            }
        };

        try
        {
            var dvrCu = ReadDword(Registry.CurrentUser, @"System\GameConfigStore", "GameDVR_Enabled");
            var appCapture = ReadDword(Registry.CurrentUser, @"Software\Microsoft\GameBar", "AppCaptureEnabled");
            // ReadDword gives null for a missing key or a non-integer value, and null != 0 is true
            // in C#, so absent values count as on; only an explicit 0 in either value produces the
            // warn row.
            bool on = dvrCu != 0 && appCapture != 0;
            boundaries.Add(new HealthRow
            {
                Area = "录制",
                Value = on ? "游戏录制与后台捕获保持开启" : "游戏录制或后台捕获当前关闭",
                State = on ? "good" : "warn",
                Note = on
                    ? "OBTETEC 不会修改 Game Bar / GameDVR / AppCapture。"
                    : "本软件不会自动开启或关闭；需要录制时请手动在 Windows 设置里打开。"
            });
        }
        catch (Exception ex)
        {
            boundaries.Add(new HealthRow { Area = "录制", Value = "读取失败", State = "warn", Note = ex.Message });
        }

        boundaries.Add(new HealthRow
        {
            Area = "ACE",
            Value = "只读检测 · 本地注册表 · 无驱动注入",
            State = "good",
            Note = "不碰游戏进程；overlay / hook / 驱动级注入均不在能力范围。"
        });
        boundaries.Add(new HealthRow
        {
            Area = "写入",
            Value = "所有注册表项执行前先备份",
            State = "good",
            Note = "统一撤销与变更日志共用同一份回滚点；不清理注册表。"
        });

        // Each bad row costs 12 and each warn row 4; only the recording row can be warn here, so a
        // health score of 88 with recording off becomes 84 and gets the middle summary.
        int penalty = boundaries.Count(x => x.State == "bad") * 12 + boundaries.Count(x => x.State == "warn") * 4;
        int score = Math.Clamp(health.Score - penalty, 0, 100);
        return new PlatformAuditReport
        {
            Health = health,
            Boundaries = boundaries,
            Score = score,
            Summary = score >= 85 ? "地基稳固" : score >= 65 ? "可用，有边界项需要确认" : "先处理风险项，再谈调优"
        };
    }

    private static int? ReadDword(RegistryKey root, string path, string name)
    {
        using var key = root.OpenSubKey(path);
        // Only a value stored as an integer is returned; any other type, or a missing key or
        // value, gives null.
        return key?.GetValue(name) is int v ? v : null;
    }
}
