/*
 * A desktop window that shows the `CompanionHub` snapshot, refreshed once per second, and holds a
 * hub `Acquire` from Loaded until Closed. Its position is restored from the preferences and
 * checked against the virtual screen when the window is built, and saved again after each drag.
 * When it closes, `WidgetEnabled` is cleared unless the host page closed it through
 * `CloseFromHost`; in that case the host saves the flag itself.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Obtetec.Core;

namespace Obtetec.Views;

public partial class CompanionWidget : Window
{
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Set only by `CloseFromHost`. It tells the Closed handler that the host has already updated
    /// the preferences.
    /// </summary>
    private bool _closingFromHost;
    private bool _hubHeld;

    public CompanionWidget()
    {
        InitializeComponent();
        // Runs after `InitializeComponent` so that the `Width` and `Height` from the markup are
        // available to the position check.
        LoadPosition();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
        _timer.Tick += (_, _) => Refresh();
        Loaded += (_, _) =>
        {
            if (!_hubHeld)
            {
                CompanionHub.Acquire();
                _hubHeld = true;
            }
            Refresh();
            _timer.Start();
        };
        Closed += (_, _) =>
        {
            _timer.Stop();
            if (_hubHeld)
            {
                CompanionHub.Release();
                _hubHeld = false;
            }
            // When the host page closes the widget, it has already saved `WidgetEnabled` itself.
            if (_closingFromHost)
            {
                return;
            }
            // Any other close clears `WidgetEnabled`, so the page's `RestoreWidget` will not
            // reopen the widget.
            var prefs = CompanionPrefs.Load();
            prefs.WidgetEnabled = false;
            prefs.Save();
        };
    }

    public void CloseFromHost()
    {
        _closingFromHost = true;
        Close();
    }

    private void Refresh()
    {
        var s = CompanionHub.Snapshot;
        GameText.Text = string.IsNullOrWhiteSpace(s.Game) ? "未选择游戏" : s.Game;
        ClockText.Text = s.TimeText;
        FpsText.Text = s.FpsText;
        CpuText.Text = s.CpuText;
        GpuText.Text = s.GpuText;
        MemText.Text = s.MemText;
        TempText.Text = s.TempText;
        var low = s.FpsLive ? s.LiveLowText : s.LowText;
        // Same LOW/AVG rule as the host page: live texts when FPS is live, otherwise the stored
        // low and `AvgFps` with one decimal, with AVG left out when empty or "—".
        var avg = s.FpsLive ? s.LiveAvgText : (s.AvgFps > 0 ? s.AvgFps.ToString("0.0") : "");
        LowText.Text = $"1% LOW {low}" + (avg.Length > 0 && avg != "—" ? $"  ·  AVG {avg}" : "");
    }

    private void LoadPosition()
    {
        var prefs = CompanionPrefs.Load();
        var area = SystemParameters.WorkArea;
        // A missing saved coordinate becomes NaN, which forces the default position below.
        var left = prefs.WidgetLeft ?? double.NaN;
        var top = prefs.WidgetTop ?? double.NaN;
        var minLeft = SystemParameters.VirtualScreenLeft;
        var minTop = SystemParameters.VirtualScreenTop;
        var maxRight = minLeft + SystemParameters.VirtualScreenWidth;
        var maxBottom = minTop + SystemParameters.VirtualScreenHeight;
        // A saved `left` is kept if it lies between `minLeft` - `Width` and `maxRight`, and `top`
        // likewise. With a 0–1920 virtual screen and `Width` 300, `left` -300 to 1920 is kept and
        // 2000 is reset.
        if (double.IsNaN(left) || double.IsNaN(top) || left < minLeft - Width || left > maxRight ||
            top < minTop - Height || top > maxBottom)
        {
            // The default is the bottom-right of the primary work area with a 22-unit margin. A
            // right edge of 1920 and `Width` 300 give `left` 1598.
            left = area.Right - Width - 22;
            top = area.Bottom - Height - 22;
        }
        Left = left;
        Top = top;
    }

    private void SavePosition()
    {
        var prefs = CompanionPrefs.Load();
        prefs.WidgetLeft = Left;
        prefs.WidgetTop = Top;
        // Saving the position also marks the widget as enabled.
        prefs.WidgetEnabled = true;
        prefs.Save();
    }

    private void Shell_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed) return;
        // `DragMove` throws if the left button is no longer down. It returns after the drag ends,
        // so the position saved next is the final one.
        try { DragMove(); } catch { /* 已释放拖动也安全忽略 */ }
        SavePosition();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Clears the flag before closing. The Closed handler then writes the same value again.
        var prefs = CompanionPrefs.Load();
        prefs.WidgetEnabled = false;
        prefs.Save();
        Close();
    }
}
