/*
 * Holds one health check's result: time, rows, good/warn/bad counts and a 0–100 score. ToText
 * renders it as plain text, two header lines, a blank line, then one line per row.
 */
namespace Obtetec.Core;

public sealed class HealthReport
{
    public DateTime At { get; set; } = DateTime.Now;

    public int Score { get; set; }

    public int Good { get; set; }

    public int Warn { get; set; }

    public int Bad { get; set; }

    public List<HealthRow> Rows { get; set; } = new();

    public string Summary => $"{Good} 项正常 · {Warn} 项建议 · {Bad} 项风险";

    public string ToText()
    {
        var lines = new List<string>
        {
            $"OBTETEC 系统健康快照  {At:yyyy-MM-dd HH:mm}",
            $"评分 {Score}/100  ·  {Summary}",
            "",
        };
        foreach (var row in Rows)
        {
            // The note is added after a dash only when it has visible text.
            lines.Add($"[{row.StateText}] {row.Area} · {row.Value}" +
                      (string.IsNullOrWhiteSpace(row.Note) ? "" : " — " + row.Note));
        }
        return string.Join(Environment.NewLine, lines);
    }
}
