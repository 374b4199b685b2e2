/*
 * Shows a read-only platform health and audit summary. On load, PlatformAudit.Collect runs on a
 * background thread, and its result fills the score, summary, time and both row lists. The audit
 * and its Health report are kept in fields that the copy and package buttons read, so both buttons
 * do nothing until loading succeeds.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Obtetec.Core;

namespace Obtetec.Views;

public partial class HealthWindow : Window
{
    /// <summary>
    /// Stays null if collection fails or the window closes before it finishes.
    /// </summary>
    HealthReport? _report;
    PlatformAuditReport? _audit;
    public HealthReport? Report => _report;
    public HealthWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            try
            {
                var audit = await Task.Run(PlatformAudit.Collect);
                // Skips UI updates if the window was closed while collection ran.
                if (!IsLoaded) return;
                _audit = audit;
                _report = audit.Health;
                var report = audit.Health;
                ScoreText.Text = audit.Score.ToString();
                SummaryText.Text = audit.Summary + " · " + report.Summary;
                TimeText.Text = report.At.ToString("yyyy-MM-dd HH:mm:ss") + "  ·  WINDOWS / LOCAL";
                RowsList.ItemsSource = report.Rows;
                AuditRowsList.ItemsSource = audit.Boundaries;
                AuditSummaryText.Text = $"采集 / 录制 / ACE / 写入 · {audit.Score}/100";
                // Scales the bar to a 300-wide track; a score of 75 gives a width of 225.
                ScoreBar.Width = 300 * audit.Score / 100.0;
                SubText.Text = "只读采集 · 不写系统 · " + report.Rows.Count + " 项 + " + audit.Boundaries.Count + " 项边界";
            }
            catch (Exception ex)
            {
                // Any failure, including one from the UI updates above, only changes the summary
                // text, and fields set before the throw keep their values.
                SummaryText.Text = "读取失败：" + ex.Message;
            }
        };
    }
    void Header_MouseDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    void Close_Click(object sender, RoutedEventArgs e) => Close();
    void Window_PreviewKeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) Close(); }
    void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (_report == null) return;
        var text = _report.ToText();
        // Adds one line per boundary as "[state] area · value", appending " — note" only when the
        // note has visible text.
        if (_audit != null)
            text += Environment.NewLine + Environment.NewLine + $"平台地基审计 {_audit.Score}/100 · {_audit.Summary}" + Environment.NewLine + string.Join(Environment.NewLine, _audit.Boundaries.Select(x => $"[{x.StateText}] {x.Area} · {x.Value}" + (string.IsNullOrWhiteSpace(x.Note) ? "" : " — " + x.Note)));
        Clipboard.SetText(text);
        MessageBox.Show("摘要已复制到剪贴板。", "已复制", MessageBoxButton.OK, MessageBoxImage.Information);
    }
    void Package_Click(object sender, RoutedEventArgs e)
    {
        if (_report == null) return;
        // Only the health report goes into the package, not the audit boundaries, and the folder
        // is shown only on success.
        var (ok, folder, message) = DiagnosticPackage.Create(_report);
        MessageBox.Show(ok ? message + "\n\n" + folder : message, ok ? "诊断包已生成" : "诊断包未生成", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }
}
