/*
 * A WPF panel that checks the game's shader caches, shows their health, clears system or PSO
 * caches and walks the user through a staged ASD check. Scans run on the thread pool. Their
 * results are kept in _info, _systemEntries and _asd, and then Render, RenderAsd and
 * UpdateActionButtons draw them in that order. The _busy flag is shared by every action:
 * SetBusy(true) disables all buttons, and RefreshAsync does nothing while it is set. For that
 * reason each click handler clears the flag before it awaits RefreshAsync.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obtetec.Core;

namespace Obtetec.Views;

public partial class ShaderMaintView : UserControl
{
    /// <summary>
    /// Loaded can fire again each time the control rejoins the visual tree; this flag limits the
    /// automatic scan to the first load.
    /// </summary>
    private bool _loadedOnce;
    /// <summary>
    /// Re-entrance guard shared by every action; while true, RefreshAsync returns immediately and
    /// all buttons stay disabled.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Results of the last successful scan. They stay null or empty until the first scan succeeds,
    /// and a failed scan leaves the previous values in place.
    /// </summary>
    private ShaderInfo? _info;
    private List<CacheEntry> _systemEntries = [];
    private ShaderAsdSession? _asd;

    public ShaderMaintView()
    {
        InitializeComponent();
        // The launch option the copy button puts on the clipboard.
        CommandText.Text = ShaderMaintenance.WarmCommand;
        Loaded += (_, _) =>
        {
            if (_loadedOnce) return;
            _loadedOnce = true;
            // The task is discarded because RefreshAsync catches its own exceptions and reports
            // them in the health area.
            _ = RefreshAsync();
        };
    }

    private async Task RefreshAsync()
    {
        if (_busy) return;
        SetBusy(true);
        try
        {
            // Scan and Cache.Targets run one after the other on the thread pool; CheckHealth and
            // ShaderAsd.Refresh then run on the UI thread after the awaits.
            var info = await Task.Run(ShaderMaintenance.Scan);
            var system = await Task.Run(Cache.Targets);
            var health = ShaderMaintenance.CheckHealth(info);
            var asd = ShaderAsd.Refresh(info);
            // The fields are assigned only after all four calls succeed, so an exception leaves
            // the old data and the old panels untouched.
            _info = info;
            _systemEntries = system;
            _asd = asd;
            Render(info, system, health);
        }
        catch (Exception ex)
        {
            // On failure only the health badge and texts change; the path, size and ASD panels
            // keep showing the previous scan.
            HealthStatusText.Text = "检测失败";
            HealthStatusText.Foreground = Br("Danger");
            HealthSummaryText.Text = ex.Message;
            HealthAdviceText.Text = "";
            SetBadge(HealthBadge, HealthStatusText, "检测失败", "Danger");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void Render(ShaderInfo info, List<CacheEntry> system, ShaderHealth health)
    {
        // The path must be non-blank and still exist on disk; a stale path from the scan counts as
        // not found.
        var hasGame = !string.IsNullOrWhiteSpace(info.GameRoot) && Directory.Exists(info.GameRoot);
        GamePathText.Text = hasGame ? info.GameRoot! : "未找到三角洲安装目录；先启动一次游戏再检测";
        GamePathText.ToolTip = GamePathText.Text;
        OpenGameBtn.IsEnabled = !_busy && hasGame;
        GameVersionText.Text = "版本 " + (string.IsNullOrWhiteSpace(info.GameVersion) ? "—" : info.GameVersion);
        GpuText.Text = "显卡 " + (string.IsNullOrWhiteSpace(info.CurrentGpu) ? "未识别" : info.CurrentGpu);
        DriverChipText.Text = "驱动 " + (string.IsNullOrWhiteSpace(info.DriverVersion) ? "—" : info.DriverVersion);
        GameVerChipText.Text = "GameVer " + info.GameVerCount + " 个";
        // A count of 1 stays in the soft ink colour, while 2 or more turns red.
        GameVerChipText.Foreground = Br(info.GameVerCount >= 2 ? "Danger" : "InkSoft");
        GameVerChipText.ToolTip = info.GameVerFolders.Count > 0 ? string.Join("\n", info.GameVerFolders) : "还没有 GameVer 目录";

        // Only entries that exist are counted. For example, two existing locations with 10 and 5
        // files show "2 个位置 · 15 个文件" and the sum of their sizes.
        var systemReal = system.Where(x => x.Exists).ToList();
        SystemSizeText.Text = systemReal.Count == 0 ? "—" : Cache.Format(systemReal.Sum(x => x.Size));
        SystemCountText.Text = systemReal.Count == 0 ? "没有可清理的系统缓存" : systemReal.Count + " 个位置 · " + systemReal.Sum(x => x.Files) + " 个文件";

        PsoSizeText.Text = info.PsoExists ? Cache.Format(info.PsoBytes) : "—";
        PsoFilesText.Text = info.PsoExists ? info.PsoFiles + " 个文件 · " + info.NvphCount + " 个 NVPH" : "未找到 PSO 缓存";
        PsoPathText.Text = info.PsoExists ? info.PsoPath! : "未找到 PSOCache";
        PsoPathText.ToolTip = info.PsoExists ? info.PsoPath! : "未找到 PSOCache";

        HealthStatusText.Text = health.Badge;
        SetBadge(HealthBadge, HealthStatusText, health.Badge, ColorOf(health.Level));
        HealthSummaryText.Text = health.Summary;
        HealthAdviceText.Text = health.Advice;
        HealthAdviceText.Visibility = string.IsNullOrWhiteSpace(health.Advice) ? Visibility.Collapsed : Visibility.Visible;

        // Rows are matched by exact label text, so these strings must match the labels CheckHealth
        // produces; a row that is not found shows "—" in default colours.
        var gv = health.Rows.FirstOrDefault(x => x.Label == "GameVer");
        var np = health.Rows.FirstOrDefault(x => x.Label == "NVPH");
        var dv = health.Rows.FirstOrDefault(x => x.Label == "驱动");
        var pt = health.Rows.FirstOrDefault(x => x.Label == "检查路径");
        HealthGameVerText.Text = gv?.Value ?? "—";
        // Comparing with true treats a missing row (null) as not bad, so the text stays in the
        // soft colour.
        HealthGameVerText.Foreground = Br(gv?.IsBad == true ? "Danger" : "InkSoft");
        HealthNvphText.Text = np?.Value ?? "—";
        HealthNvphText.Foreground = Br(np?.IsGood == true ? "Ok" : "InkSoft");
        HealthDriverText.Text = dv?.Value ?? "—";
        HealthPathText.Text = pt?.Value ?? "—";
        HealthPathText.ToolTip = info.DxCachePath;
        HealthNvphText.ToolTip = info.NvphFiles.Count > 0
            ? string.Join("\n", info.NvphFiles.Select(f => f.Name + "  " + Cache.Format(f.Size)))
            : "未找到 NVPH 文件";

        // RenderAsd must run first because UpdateActionButtons reads AsdStartBtn.Visibility to
        // decide whether the start button may be enabled.
        RenderAsd(info);
        UpdateActionButtons();
    }

    private void RenderAsd(ShaderInfo info)
    {
        var ok = CanStartAsd(info);
        var running = ShaderMaintenance.IsGameRunning();
        // With no session, the summary text reports why a check cannot start yet.
        if (_asd is null)
        {
            SetBadge(AsdBadge, AsdBadgeText, "未开始", "InkFaint");
            // The chain stops at the first unmet condition in this order: vendor, driver number
            // below 62100, PSO read error, DXCache read error, no GameVer, no DXCache, no NVPH,
            // game running. For example, a machine with the right vendor and driver 62000 sees the
            // driver message even if its caches are also missing.
            AsdSummaryText.Text = !info.IsNvidia ? "当前不是 NVIDIA 显卡" :
                ShaderMaintenance.DriverNumber(info.DriverVersion) < 62100 ? "需要 NVIDIA 621+ 驱动" :
                !string.IsNullOrWhiteSpace(info.PsoReadError) ? "PSO 缓存读取失败；先重新检测" :
                !string.IsNullOrWhiteSpace(info.DxReadError) ? "DXCache 读取失败；先重新检测" :
                !info.PsoExists || info.GameVerCount <= 0 ? "还没有 GameVer 缓存；先启动一次游戏" :
                !info.DxCacheExists ? "未找到 DXCache；先启动一次游戏完成预热" :
                info.NvphCount <= 0 ? "DXCache 中还没有 NVPH；先启动一次游戏完成预热" :
                running ? "请先完全退出三角洲" : "准备就绪";
            AsdDetailText.Text = "会清空 PSO 与 D3DSCache；预热后回来点「预热完成」。D3DSCache 出现 >100MB 文件即激活。";
            AsdStartBtn.Content = "开始判定（清理缓存）";
            AsdStartBtn.ToolTip = !ok ? "需要 NVIDIA 621+ 驱动，且已有 GameVer、NVPH 缓存、目录可读" :
                running ? "请先完全退出三角洲" : null;
            AsdFinishBtn.Visibility = Visibility.Collapsed;
            AsdCancelBtn.Visibility = Visibility.Collapsed;
            AsdStartBtn.Visibility = Visibility.Visible;
            return;
        }

        // The stage controls which buttons show. "warmup" shows Finish and Cancel. "completed",
        // "interrupted" and "cancelled" show only Start. Any other stage, such as cleaning, hides
        // all three.
        switch (_asd.Stage)
        {
            case "warmup":
                SetBadge(AsdBadge, AsdBadgeText, "等待预热", "Accent");
                AsdSummaryText.Text = "等待预热完成";
                AsdDetailText.Text = "进游戏完成预热，再回来点「预热完成」。";
                AsdStartBtn.Visibility = Visibility.Collapsed;
                AsdFinishBtn.Visibility = Visibility.Visible;
                AsdCancelBtn.Visibility = Visibility.Visible;
                break;
            case "completed":
                SetBadge(AsdBadge, AsdBadgeText, _asd.Activated ? "已激活" : "未激活", _asd.Activated ? "Ok" : "Accent");
                AsdSummaryText.Text = _asd.Activated ? "判定结果：已激活" : "判定结果：未激活";
                AsdDetailText.Text = _asd.Activated
                    ? "命中：" + Path.GetFileName(_asd.ResultFile!) + " · " + Cache.Format(_asd.ResultBytes)
                    : "D3DSCache 中没有大于 100MB 的文件。";
                AsdStartBtn.Content = "重新判定";
                AsdStartBtn.Visibility = Visibility.Visible;
                AsdFinishBtn.Visibility = Visibility.Collapsed;
                AsdCancelBtn.Visibility = Visibility.Collapsed;
                break;
            case "interrupted":
                SetBadge(AsdBadge, AsdBadgeText, "已中断", "Danger");
                AsdSummaryText.Text = "本次判定已中断";
                AsdDetailText.Text = _asd.Message;
                AsdStartBtn.Content = "重新开始";
                AsdStartBtn.Visibility = Visibility.Visible;
                AsdFinishBtn.Visibility = Visibility.Collapsed;
                AsdCancelBtn.Visibility = Visibility.Collapsed;
                break;
            case "cancelled":
                SetBadge(AsdBadge, AsdBadgeText, "已取消", "InkFaint");
                AsdSummaryText.Text = "本次判定已取消";
                AsdDetailText.Text = "缓存已清理，进游戏会重新编译。";
                AsdStartBtn.Content = "重新开始";
                AsdStartBtn.Visibility = Visibility.Visible;
                AsdFinishBtn.Visibility = Visibility.Collapsed;
                AsdCancelBtn.Visibility = Visibility.Collapsed;
                break;
            default:
                SetBadge(AsdBadge, AsdBadgeText, "清理中", "Accent");
                AsdSummaryText.Text = "正在清理缓存…";
                AsdDetailText.Text = _asd.Message;
                AsdStartBtn.Visibility = Visibility.Collapsed;
                AsdFinishBtn.Visibility = Visibility.Collapsed;
                AsdCancelBtn.Visibility = Visibility.Collapsed;
                break;
        }
        // The tooltip is set again after the switch so it always matches the current precondition
        // and running state, whatever the stage.
        AsdStartBtn.ToolTip = !ok ? "需要 NVIDIA 621+ 驱动，且已有 GameVer、NVPH 缓存、目录可读" :
            running ? "请先完全退出三角洲" : null;
    }

    /// <summary>
    /// Every condition must hold, and a null info gives false. A driver whose DriverNumber is
    /// 62099, or a non-blank read error from either cache, is enough to block the start.
    /// </summary>
    private static bool CanStartAsd(ShaderInfo? info) =>
        info is not null
        && info.IsNvidia
        && ShaderMaintenance.DriverNumber(info.DriverVersion) >= 62100
        && info.PsoExists
        && info.GameVerCount > 0
        && info.DxCacheExists
        && info.NvphCount > 0
        && string.IsNullOrWhiteSpace(info.PsoReadError)
        && string.IsNullOrWhiteSpace(info.DxReadError);

    /// <summary>
    /// Enabled states are derived from the current fields, not from the scan call that produced
    /// them. Render and SetBusy(false) both call this method.
    /// </summary>
    private void UpdateActionButtons()
    {
        RefreshBtn.IsEnabled = !_busy;
        HealthBtn.IsEnabled = !_busy;
        // Enabled only if at least one location exists and holds files; existing but empty folders
        // do not count.
        ClearSystemBtn.IsEnabled = !_busy && _systemEntries.Any(x => x.Exists && x.Files > 0);
        ClearSystemBtn.ToolTip = _systemEntries.Any(x => x.Exists && x.Files > 0) ? null : "没有可清理的系统缓存文件";
        // Once the null-conditional check passes, _info is known to be non-null, so the following
        // member accesses do not need ?.
        ClearPsoBtn.IsEnabled = !_busy && (_info?.PsoExists ?? false) && _info.PsoDataFiles > 0
            && string.IsNullOrWhiteSpace(_info.PsoReadError);
        // A null _info makes the lifted comparison false, so the "nothing to clear" tooltip shows
        // before the first scan.
        ClearPsoBtn.ToolTip = _info?.PsoDataFiles > 0 ? null : "没有可清理的 PSO 缓存文件";
        OpenGameBtn.IsEnabled = !_busy && _info is not null && !string.IsNullOrWhiteSpace(_info.GameRoot) && Directory.Exists(_info.GameRoot);
        // A hidden start button is always disabled. When visible, it also stays off while a
        // session is in warmup or cleaning, even if the preconditions pass.
        if (AsdStartBtn.Visibility == Visibility.Visible)
            AsdStartBtn.IsEnabled = !_busy && CanStartAsd(_info) && !ShaderMaintenance.IsGameRunning()
                && (_asd is null || _asd.Stage is not ("warmup" or "cleaning"));
        else
            AsdStartBtn.IsEnabled = false;
        // Finish and Cancel depend only on busy state; RenderAsd's visibility settings decide when
        // they can be reached.
        AsdFinishBtn.IsEnabled = !_busy;
        AsdCancelBtn.IsEnabled = !_busy;
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();
    private async void Health_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    /// <summary>
    /// The button reads "已复制" for 1200 ms and then goes back to "复制". A clipboard failure is shown
    /// in a warning box instead.
    /// </summary>
    private async void CopyCmd_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(CommandText.Text);
            CopyCmdBtn.Content = "已复制";
            await Task.Delay(1200);
            CopyCmdBtn.Content = "复制";
        }
        catch (Exception ex)
        {
            MessageBox.Show("复制失败：" + ex.Message, "复制启动参数", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenGame_Click(object sender, RoutedEventArgs e)
    {
        var root = _info?.GameRoot;
        // The path is checked again here because the folder may have vanished since the last scan.
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            MessageBox.Show("还没有定位到三角洲安装目录。请先启动一次游戏再回来检测。", "打开目录", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // With shell execute, a directory path opens in the system file browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = root, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("打开失败：" + ex.Message, "打开目录", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void ClearSystem_Click(object sender, RoutedEventArgs e)
    {
        if (ShaderMaintenance.IsGameRunning())
        {
            MessageBox.Show("请先完全退出三角洲，再清理系统着色器缓存。", "清理系统缓存", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The list comes from the last scan, so it may be stale. Only locations that had files at
        // scan time are passed to Cache.Clear.
        List<CacheEntry> live = _systemEntries.Where(x => x.Exists && x.Files > 0).ToList();
        if (live.Count == 0)
        {
            MessageBox.Show("当前没有可清理的系统着色器缓存。", "清理系统缓存", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show("清理系统级着色器缓存？\n\n只删除缓存文件，保留目录；其他游戏首次启动会重新编译。", "清理系统缓存", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        SetBusy(true);
        try
        {
            // Clear returns bytes freed, files deleted and the locations it had to skip; the
            // skipped count is added to the message only when it is non-zero.
            var (removed, files, failed) = await Task.Run(() => Cache.Clear(live));
            MessageBox.Show("已清理 " + files + " 个文件，释放 " + Cache.Format(removed) + (failed.Count > 0 ? "\n" + failed.Count + " 个目录被占用，已跳过。" : ""), "清理完成", MessageBoxButton.OK, MessageBoxImage.Information);
            // Busy must be cleared before refreshing, or RefreshAsync would return at once. The
            // finally block repeats the call, which only re-runs UpdateActionButtons.
            SetBusy(false);
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("清理失败：" + ex.Message, "清理系统缓存", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { SetBusy(false); }
    }

    private async void ClearPso_Click(object sender, RoutedEventArgs e)
    {
        if (ShaderMaintenance.IsGameRunning())
        {
            MessageBox.Show("请先完全退出三角洲，再清除 PSO 缓存。", "清除 PSO 缓存", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A local snapshot keeps the background lambda working on the scan the user confirmed,
        // even if _info is replaced meanwhile.
        var info = _info;
        if (info is null || !info.PsoExists)
        {
            MessageBox.Show("还没有找到三角洲的 PSO 缓存。请先启动一次游戏再检测。", "清除 PSO 缓存", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (info.PsoDataFiles <= 0)
        {
            MessageBox.Show("当前没有可清理的 PSO 缓存文件。", "清除 PSO 缓存", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show("清除三角洲 PSO 缓存？\n\n保留目录与 .ini 配置；首次进游戏会重新编译，加载会慢一次。", "清除 PSO 缓存", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        SetBusy(true);
        try
        {
            var (removed, files, failed) = await Task.Run(() => ShaderMaintenance.ClearPso(info));
            MessageBox.Show("已清除 " + files + " 个缓存文件，释放 " + Cache.Format(removed) + (failed.Count > 0 ? "\n" + failed.Count + " 个文件被占用，已跳过。" : ""), "清除完成", MessageBoxButton.OK, MessageBoxImage.Information);
            SetBusy(false);
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("清除失败：" + ex.Message, "清除 PSO 缓存", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// This re-checks each condition of CanStartAsd one by one so the user gets a specific message;
    /// the button state may be older than the current game or cache state.
    /// </summary>
    private async void AsdStart_Click(object sender, RoutedEventArgs e)
    {
        var info = _info;
        if (info is null || !info.PsoExists)
        {
            MessageBox.Show("还没有找到三角洲的 PSO 缓存。请先启动一次游戏再检测。", "手动 ASD 判定", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (info.GameVerCount <= 0)
        {
            MessageBox.Show("还没有 GameVer 缓存。请先启动一次游戏，再回来开始判定。", "手动 ASD 判定", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!info.DxCacheExists)
        {
            MessageBox.Show("还没有找到 DXCache。请先启动一次游戏完成预热，再回来开始判定。", "手动 ASD 判定", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (info.NvphCount <= 0)
        {
            MessageBox.Show("DXCache 中还没有 NVPH。请先启动一次游戏完成预热，再回来开始判定。", "手动 ASD 判定", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!string.IsNullOrWhiteSpace(info.PsoReadError) || !string.IsNullOrWhiteSpace(info.DxReadError))
        {
            MessageBox.Show("缓存读取不完整，请先关闭占用的图形工具并重新检测。", "手动 ASD 判定", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!info.IsNvidia || ShaderMaintenance.DriverNumber(info.DriverVersion) < 62100)
        {
            MessageBox.Show("手动 ASD 判定仅支持 NVIDIA 621 及以上驱动。", "手动 ASD 判定", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (ShaderMaintenance.IsGameRunning())
        {
            MessageBox.Show("请完全退出三角洲后再开始清理与判定。", "手动 ASD 判定", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The dialog defaults to No, so pressing Enter does not start clearing by accident.
        var confirm = MessageBox.Show(
            "开始手动 ASD 判定？\n\n会清空：\n· " + info.PsoPath + "\n· " + ShaderMaintenance.SystemD3DCache + "\n\n请关闭其他图形应用。清理后进入游戏完成预热，再回来点「预热完成」。\nD3DSCache 出现大于 100MB 的文件即判 ASD 激活。",
            "手动 ASD 判定",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes) return;
        SetBusy(true);
        try
        {
            // A failed result is only shown as a warning. The session is still reloaded and the
            // view refreshed, so any partial state is displayed.
            var r = await Task.Run(() => ShaderAsd.Start(info, null));
            if (!r.Ok) MessageBox.Show(r.Message, "手动 ASD 判定", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Load is assigned before the refresh, and RefreshAsync then replaces _asd with
            // ShaderAsd.Refresh(info) once its scan succeeds.
            _asd = ShaderAsd.Load();
            SetBusy(false);
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("开始判定失败：" + ex.Message, "手动 ASD 判定", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { SetBusy(false); }
    }

    private async void AsdFinish_Click(object sender, RoutedEventArgs e)
    {
        var info = _info;
        // With no scan yet there is nothing to finish against, so the click is ignored without a
        // message.
        if (info is null) return;
        SetBusy(true);
        try
        {
            var r = await Task.Run(() => ShaderAsd.Finish(info));
            // The result message is always shown. Its title and icon are chosen by r.Ok:
            // information for a result, warning for a failure.
            MessageBox.Show(r.Message, r.Ok ? "ASD 结果" : "手动 ASD 判定", MessageBoxButton.OK, r.Ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
            _asd = ShaderAsd.Load();
            SetBusy(false);
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("读取判定结果失败：" + ex.Message, "手动 ASD 判定", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { SetBusy(false); }
    }

    private async void AsdCancel_Click(object sender, RoutedEventArgs e)
    {
        // The default is No because cleared caches are not restored, as the prompt states.
        var confirm = MessageBox.Show("取消本次判定？\n\n已清理的缓存不会自动恢复，进游戏会重新编译。", "取消判定", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes) return;
        SetBusy(true);
        try
        {
            await Task.Run(ShaderAsd.Cancel);
            _asd = ShaderAsd.Load();
            SetBusy(false);
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("取消失败：" + ex.Message, "手动 ASD 判定", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Setting busy disables every action button at once. Clearing it hands back to
    /// UpdateActionButtons, so nothing is re-enabled blindly.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        RefreshBtn.Content = busy ? "检测中…" : "重新检测";
        if (busy)
        {
            RefreshBtn.IsEnabled = false;
            ClearSystemBtn.IsEnabled = false;
            ClearPsoBtn.IsEnabled = false;
            HealthBtn.IsEnabled = false;
            OpenGameBtn.IsEnabled = false;
            AsdStartBtn.IsEnabled = false;
            AsdFinishBtn.IsEnabled = false;
            AsdCancelBtn.IsEnabled = false;
        }
        else UpdateActionButtons();
    }

    /// <summary>
    /// Maps a health level to a resource key for the theme brush; any level not listed falls back
    /// to the accent colour.
    /// </summary>
    private string ColorOf(ShaderHealthLevel level) => level switch
    {
        ShaderHealthLevel.Normal => "Ok",
        ShaderHealthLevel.Warning => "Accent",
        ShaderHealthLevel.Abnormal => "Danger",
        ShaderHealthLevel.NotApplicable => "InkFaint",
        _ => "Accent",
    };

    /// <summary>
    /// Sets the label and its colour; the border takes the same colour over the fixed "Sunken"
    /// background.
    /// </summary>
    private void SetBadge(Border badge, TextBlock text, string label, string colorKey)
    {
        text.Text = label;
        text.Foreground = Br(colorKey);
        if (badge is not null)
        {
            badge.BorderBrush = Br(colorKey);
            badge.Background = Br("Sunken");
        }
    }

    /// <summary>
    /// FindResource throws when the key is not found, so every colour key used in this view must
    /// exist in the resource scope.
    /// </summary>
    private Brush Br(string key) => (Brush)FindResource(key);
}
