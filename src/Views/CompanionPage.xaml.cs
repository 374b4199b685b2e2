/*
 * Lets the user start and stop a LAN companion server and open or close the desktop widget, and
 * shows live stats from `CompanionHub.Snapshot`. When the page loads it calls
 * `CompanionHub.Acquire` once, restores the widget if the saved preferences ask for it, and starts
 * a 1.5-second timer that calls `RefreshUi`. When the page unloads it stops the timer and calls
 * `Release`. Every handler ends in `RefreshUi`, which rebuilds the labels from the server state,
 * the open windows and the snapshot. Preferences are loaded fresh with `CompanionPrefs.Load` and
 * saved straight back each time they change, so no copy is kept between calls.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Obtetec.Core;

namespace Obtetec.Views;

public partial class CompanionPage : UserControl
{
    /// <summary>
    /// The server lives as long as the page. Its `Running` flag decides every button label, colour
    /// and URL in `RefreshUi`.
    /// </summary>
    private readonly CompanionServer _server = new();
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Blocks a second `StartServer` call while one start is still in progress.
    /// </summary>
    private bool _starting;
    /// <summary>
    /// Records whether this page holds a hub `Acquire`. Loaded and Unloaded can fire many times,
    /// for example on tab switches, and the flag keeps each `Acquire` paired with exactly one
    /// `Release`.
    /// </summary>
    private bool _hubHeld;

    public CompanionPage()
    {
        InitializeComponent();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        _timer.Tick += (_, _) => RefreshUi();
        Loaded += (_, _) =>
        {
            if (!_hubHeld)
            {
                CompanionHub.Acquire();
                _hubHeld = true;
            }
            // Only the stopped state is reset here. While the server runs, `RefreshUi` fills in
            // the URL and token from the server itself.
            if (!_server.Running)
            {
                UrlText.Text = "";
                TokenText.Text = CompanionPrefs.Load().Token;
                StatusText.Text = "副屏未启动；点击「启动」后手机才能连接。";
            }
            RestoreWidget();
            RefreshUi();
            _timer.Start();
        };
        Unloaded += (_, _) =>
        {
            _timer.Stop();
            if (_hubHeld)
            {
                CompanionHub.Release();
                _hubHeld = false;
            }
        };
    }

    private void StartServer()
    {
        // Returns at once if a start is already under way or the server is already up, so repeated
        // clicks cannot start it twice.
        if (_starting || _server.Running) return;
        _starting = true;
        try
        {
            var prefs = CompanionPrefs.Load();
            _server.Start(prefs.Port, prefs.Token);
            if (_server.Running)
            {
                // The port and token are read back from the server after a successful start and
                // saved, so the next start reuses the values the server actually used.
                prefs.Port = _server.Port;
                prefs.Token = _server.Token;
                prefs.Save();
                UrlText.Text = _server.LanUrl;
                TokenText.Text = _server.Token;
                ServerHint.Text = "手机与电脑连同一个 Wi-Fi；打开上面的地址即可。首次运行 Windows 防火墙可能询问，请只允许专用网络。";
                StatusText.Text = "副屏已启动；页面只读，不会接收远程写入。";
            }
            else
            {
                // On failure the saved token is still shown, and the server's `Error` text is
                // shown in the hint.
                UrlText.Text = "";
                TokenText.Text = prefs.Token;
                ServerHint.Text = $"端口被占用或网络被策略拦截：{_server.Error}";
                StatusText.Text = "副屏未启动；可关闭占用端口的程序后重试。";
            }
        }
        finally
        {
            // The flag is cleared in `finally` so a later click can retry even if `Start` throws.
            // The exception itself still propagates.
            _starting = false;
            RefreshUi();
        }
    }

    private void RestoreWidget()
    {
        var prefs = CompanionPrefs.Load();
        // Reopens the widget only when the preferences mark it enabled and no widget window is
        // already visible.
        if (!prefs.WidgetEnabled) return;
        if (Application.Current.Windows.OfType<CompanionWidget>().Any(w => w.IsVisible)) return;
        ShowWidget();
    }

    private void ShowWidget()
    {
        // Skips creating a window if one is already visible. Otherwise it saves `WidgetEnabled` =
        // true so that `RestoreWidget` reopens the widget on the next page load.
        if (Application.Current.Windows.OfType<CompanionWidget>().Any(w => w.IsVisible)) return;
        var widget = new CompanionWidget();
        var prefs = CompanionPrefs.Load();
        prefs.WidgetEnabled = true;
        prefs.Save();
        widget.Show();
    }

    private void RefreshUi()
    {
        // The snapshot is read once and used for every field below.
        var snap = CompanionHub.Snapshot;
        ServerStateText.Text = _server.Running ? "正在广播" : "未启动";
        ServerSubText.Text = _server.Running ? "同一 Wi-Fi 下打开链接" : "点击右侧按钮启动";
        ServerBtn.Content = _server.Running ? "停止" : "启动";
        if (_server.Running)
        {
            UrlText.Text = _server.LanUrl;
            TokenText.Text = _server.Token;
            // `FindResource` throws if the "Ok" or "Ink" key is missing from the resources.
            ServerStateText.Foreground = (Brush)FindResource("Ok");
        }
        else
        {
            ServerStateText.Foreground = (Brush)FindResource("Ink");
        }

        // Widget state comes from the windows that are actually open, not from the preferences, so
        // it stays correct if the widget was closed some other way.
        var shown = Application.Current.Windows.OfType<CompanionWidget>().FirstOrDefault(w => w.IsVisible);
        WidgetStateText.Text = shown is null ? "未开启" : "正在显示";
        WidgetBtn.Content = shown is null ? "开启" : "关闭";

        CpuText.Text = snap.CpuText;
        GpuText.Text = snap.GpuText;
        MemText.Text = snap.MemText;
        TempText.Text = snap.TempText;
        FpsText.Text = snap.FpsText;
        FpsValueText.Text = snap.FpsText;
        FpsStateText.Text = string.IsNullOrWhiteSpace(snap.FpsStatus)
            ? "等待游戏启动；检测到游戏后自动开始。"
            : snap.FpsStatus;
        CoachText.Text = "COACH · " + CompanionCoach.Line(snap);
        SampleText.Text = $"FPS {snap.FpsText} · CPU {snap.CpuText}";

        // The `Widget*` fields are this page's own preview of what the desktop widget shows.
        WidgetGameText.Text = snap.Game;
        WidgetFpsText.Text = snap.FpsText;
        WidgetCpuText.Text = snap.CpuText;
        WidgetGpuText.Text = snap.GpuText;
        WidgetMemText.Text = snap.MemText;
        WidgetTempText.Text = snap.TempText;
        // When FPS is live, the live texts are used. Otherwise it uses `LowText`, and `AvgFps`
        // with one decimal, or "" when it is 0 (59.94 gives "59.9"). The AVG part is added only if
        // avg is non-empty and not "—", giving for example "1% LOW 48  ·  AVG 59.9".
        var low = snap.FpsLive ? snap.LiveLowText : snap.LowText;
        var avg = snap.FpsLive ? snap.LiveAvgText : (snap.AvgFps > 0 ? snap.AvgFps.ToString("0.0") : "");
        WidgetLowText.Text = $"1% LOW {low}" + (avg.Length > 0 && avg != "—" ? $"  ·  AVG {avg}" : "");
    }

    private void ToggleServer_Click(object sender, RoutedEventArgs e)
    {
        if (_server.Running)
        {
            // After stopping, the URL is cleared and `RefreshUi` flips the button back to start.
            _server.Stop();
            UrlText.Text = "";
            StatusText.Text = "副屏已停止；手机端刷新后会断开。";
            RefreshUi();
        }
        else StartServer();
    }

    private void CopyUrl_Click(object sender, RoutedEventArgs e)
    {
        // Copies only while the server runs and a URL is shown.
        if (!_server.Running || string.IsNullOrWhiteSpace(UrlText.Text)) return;
        try
        {
            // `Clipboard.SetText` can throw when another process holds the clipboard. The catch
            // turns that into a status message.
            Clipboard.SetText(UrlText.Text);
            StatusText.Text = "地址已复制；在手机浏览器打开即可。";
        }
        catch (Exception ex) { StatusText.Text = $"复制失败：{ex.Message}"; }
    }

    private void ToggleWidget_Click(object sender, RoutedEventArgs e)
    {
        var open = Application.Current.Windows.OfType<CompanionWidget>().FirstOrDefault(w => w.IsVisible);
        if (open is not null)
        {
            // `CloseFromHost` makes the widget's Closed handler skip its own preference write, so
            // `WidgetEnabled` = false is saved here instead.
            open.CloseFromHost();
            var prefs = CompanionPrefs.Load();
            prefs.WidgetEnabled = false;
            prefs.Save();
            StatusText.Text = "桌面小组件已关闭。";
        }
        else
        {
            ShowWidget();
            StatusText.Text = "桌面小组件已开启；可以拖动到屏幕角落。";
        }
        RefreshUi();
    }
}
