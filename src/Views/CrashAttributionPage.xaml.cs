/*
 * Reads crash-related events from the last 7 days on a background thread through
 * `CrashAttribution.Collect(7)`. It then fills the summary counters and the event list, and
 * selects the newest entry. Selecting an event fills the detail panel and the severity and fix
 * badges, whose colours come from named brush resources. With no events, a fixed empty-state panel
 * is shown instead. The current report can be exported as text to a folder on the desktop. `_busy`
 * stops scans from overlapping, and `_loadedOnce` limits the automatic scan to the first Loaded
 * event.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obtetec.Core;

namespace Obtetec.Views;

public partial class CrashAttributionPage : UserControl
{
    /// <summary>
    /// Starts as an empty report so `_report` is never null before the first scan completes.
    /// </summary>
    private CrashReport _report = new();
    /// <summary>
    /// Checked and set on the UI thread before the first await, so a second `ScanAsync` call during
    /// a scan returns immediately.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Loaded can fire again when the page is shown again. The flag keeps the automatic scan to the
    /// first time.
    /// </summary>
    private bool _loadedOnce;

    public CrashAttributionPage()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            if (_loadedOnce) return;
            _loadedOnce = true;
            // Not awaited. `ScanAsync` catches its own scan errors and shows them in the status
            // text.
            _ = ScanAsync();
        };
    }

    private async Task ScanAsync()
    {
        if (_busy) return;
        _busy = true;
        RefreshBtn.IsEnabled = false;
        ListHint.Text = "正在读取应用与系统日志…";
        StatusText.Text = "扫描只读事件，不会修改系统。";
        try
        {
            // `Collect` runs on the thread pool to keep the UI responsive. The code after the
            // await runs back on the UI thread, so it can set the controls.
            var report = await Task.Run(() => CrashAttribution.Collect(7));
            // The report is replaced only on success. A failed scan leaves the previous report for
            // the detail panel and export.
            _report = report;
            EventList.ItemsSource = report.Events;
            TotalText.Text = report.Total.ToString();
            CorrelatedText.Text = report.Correlated.ToString();
            TdrText.Text = report.Tdr.ToString();
            NeedFixText.Text = report.NeedFix.ToString();
            AssessmentNote.Text = $"大问题 {report.BigIssues} · 先观察 {report.Observe}";
            RangeText.Text = $"近 7 天 · 更新 {DateTime.Now:HH:mm}";
            ListHint.Text = report.Total == 0
                ? "最近 7 天没有发现应用程序错误、.NET 异常或 WER 记录。"
                : Localization.T("按时间倒序 · 共 {0} 条（重复 WER 已合并）", report.Total);
            // Selecting index 0 fills the detail panel through `SelectionChanged`. With no events,
            // the empty-state panel is shown directly.
            if (report.Events.Count > 0) EventList.SelectedIndex = 0;
            else ShowEmpty();
            StatusText.Text = report.Headline;
        }
        catch (Exception ex)
        {
            ListHint.Text = $"扫描失败：{ex.Message}";
            StatusText.Text = "事件日志可能被系统策略关闭；OBTETEC 自身异常仍可从 error.log 查看。";
        }
        finally
        {
            // Runs on success and failure alike, so the refresh button always comes back.
            _busy = false;
            RefreshBtn.IsEnabled = true;
        }
    }

    private void ShowEmpty()
    {
        DetailTitle.Text = "没有可归因的事件";
        // The scan range comes from the report's `Since` value.
        DetailMeta.Text = $"扫描范围：{_report.Since:MM-dd HH:mm} 至今。";
        DetailSuspect.Text = "未发现崩溃或异常记录";
        DetailEvidence.Text = "这不是“系统绝对健康”的证明；如果游戏仍在闪退，请用游戏自带日志或复现步骤继续定位。";
        DetailMessage.Text = "no application error / .NET runtime / WER / TDR events in range";
        SeverityText.Text = "—";
        FixText.Text = "—";
        SeverityBadge.BorderBrush = Br("Line");
        SeverityText.Foreground = Br("InkFaint");
        FixBadge.BorderBrush = Br("Line");
        FixText.Foreground = Br("InkFaint");
        AssessmentReason.Text = "没有事件时不做判断。";
        AssessmentAdvice.Text = "";
    }

    /// <summary>
    /// `FindResource` throws if the key is not defined in the resources.
    /// </summary>
    private Brush Br(string key) => (Brush)FindResource(key);

    private void ShowAssessment(CrashEvent item)
    {
        SeverityText.Text = item.SeverityText;
        // `Large` maps to the Danger brush and `Medium` to the Accent brush; any other value gets
        // the faint brush. The badge border and its text share the same brush.
        Brush severityBrush = item.Severity switch
        {
            CrashSeverity.Large => Br("Danger"),
            CrashSeverity.Medium => Br("Accent"),
            _ => Br("InkFaint")
        };
        SeverityBadge.BorderBrush = severityBrush;
        SeverityText.Foreground = severityBrush;

        // The fix text is used as a localization key.
        FixText.Text = Localization.T(item.FixText);
        Brush fixBrush = item.FixNeed switch
        {
            CrashFixNeed.Required => Br("Danger"),
            CrashFixNeed.Recommended => Br("Accent"),
            _ => Br("InkFaint")
        };
        FixBadge.BorderBrush = fixBrush;
        FixText.Foreground = fixBrush;

        // Falls back to a "not assessed" message when the event has no reason. The advice line is
        // left blank when there is no advice.
        AssessmentReason.Text = string.IsNullOrWhiteSpace(item.AssessmentReason)
            ? Localization.T("未评估：缺少足够的事件类型信息。")
            : Localization.T(item.AssessmentReason);
        AssessmentAdvice.Text = string.IsNullOrWhiteSpace(item.Advice)
            ? ""
            : Localization.T("建议：{0}", Localization.T(item.Advice));
    }

    private void EventList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The selection becomes null when the list is reset. The empty panel is shown only if the
        // report has no events; otherwise the current details are kept.
        if (EventList.SelectedItem is not CrashEvent item)
        {
            if (_report.Events.Count == 0) ShowEmpty();
            return;
        }
        DetailTitle.Text = $"{item.App} · {item.SourceText}";
        DetailMeta.Text = $"{item.TimeText} · {item.ConfidenceText}";
        DetailSuspect.Text = string.IsNullOrWhiteSpace(item.Suspect) ? "未找到时间相邻线索" : item.Suspect;
        DetailEvidence.Text = string.IsNullOrWhiteSpace(item.Evidence) ? "没有足够证据。" : item.Evidence;
        DetailMessage.Text = string.IsNullOrWhiteSpace(item.Message) ? "（事件没有提供正文）" : item.Message;
        ShowAssessment(item);
    }

    /// <summary>
    /// `async void` is the only form a click handler can take here. Failures inside `ScanAsync` are
    /// caught there.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await ScanAsync();
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var dir = Path.Combine(desktop, "OBTETEC-Crash");
            // `CreateDirectory` does nothing if the folder already exists.
            Directory.CreateDirectory(dir);
            // The file name is stamped to the second. Two exports in the same second write to the
            // same path, and `WriteAllText` replaces the earlier file.
            var path = Path.Combine(dir, $"OBTETEC-crash-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
            File.WriteAllText(path, _report.ToText());
            StatusText.Text = $"报告已导出：{path}";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"导出失败：{ex.Message}";
        }
    }

    public void RefreshForTest()
    {
        // Setting `_loadedOnce` first stops a later Loaded event from starting a second automatic
        // scan.
        _loadedOnce = true;
        _ = ScanAsync();
    }
}
