/*
 * Runs the home page's animated title, optionally logs and captures it frame by frame, and fills
 * the page's hardware, GPU and cruise cards. StartWordmarkLive resets every title layer, then
 * hooks a closure onto CompositionTarget.Rendering that moves a reveal mask and a repeating sheen
 * from one shared stopwatch; _wmLoop holds that closure so a later call can unhook it first. WmLog
 * and the capture methods write to an Obtetec folder under AppData. InitAsync does the heavy
 * hardware queries once, guarded by _loadedStatic, and RefreshCruise mirrors
 * AurkynRuntime.IsRunning into the lever, status text and pulsing dot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Effects;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Obtetec.Core;

namespace Obtetec.Views;

public partial class HomePage : UserControl
{
    // 首页标题动画：先复位各层，再由每帧回调驱动揭示蒙版与扫光。
    private void StartWordmarkLive()
    {
        // Without this pass the ActualHeight and ActualWidth values read in the layout log below
        // can still be zero on the first call.
        Wordmark.UpdateLayout();   // 首轮取量前强制布局

        // 主标题可见，其余层复位
        Wordmark.Opacity = 1d;
        WmBase.Opacity = 0d;
        WmBaseBlur.Radius = 6d;
        // Loop sets WmScale back to 1 × 1, and WmHalo and WmDrift back to 0, on every frame, so
        // these start values only last until the first rendered frame.
        WmScale.ScaleX = 0.6; WmScale.ScaleY = 1.03;
        WmSkew.AngleX = 0d;
        WmDrift.X = 0d;
        WmDrift.Y = 0d;
        WmOrb.Opacity = 0d;
        WmOrbCore.Opacity = 0d;
        WmFlash.Opacity = 0d;
        WmSphere.Opacity = 0d;
        WmBallShade.Opacity = 0d;
        WmBallRim.Opacity = 0d;
        WmBallSpec.Opacity = 0d;
        WmSoft.Opacity = 0d;
        WmHalo.Opacity = 0d;
        WmReflection.Opacity = 0d;
        WmStreak.Opacity = 0d;
        WmSheenWord.Opacity = 0d;
        WmSheenShift.X = -0.7;
        WmGhostC.Opacity = 0d;
        WmGhostM.Opacity = 0d;
        WmGhostCX.X = -2.5;
        WmGhostMX.X = 2.5;
        WmBallRef.Opacity = 0d;
        WmDrop2.Opacity = 0d;
        WmDropRim2.Opacity = 0d;
        WmDropSpec2.Opacity = 0d;
        WmDropRef2.Opacity = 0d;
        WmFloor2.Opacity = 0d;
        WmStage.Opacity = 0d;
        WmBlade.Opacity = 0d;
        WmWater2.Opacity = 0d;

        { WmDepthDeep.Opacity = 0; WmDepthMid.Opacity = 0; WmDepthFar.Opacity = 0;
          WmBevel.Opacity = 0;
          WmSpark.Opacity = 0; WmSpark2.Opacity = 0; }

        // 5 个分字层复位（蒙版、透明度、平移/缩放/旋转）
        var letters=new[]{WmB0,WmB1,WmB2,WmB3,WmB4}; var scales=new[]{WmS0,WmS1,WmS2,WmS3,WmS4}; var rotations=new[]{WmR0,WmR1,WmR2,WmR3,WmR4}; var shifts=new[]{WmBX0,WmBX1,WmBX2,WmBX3,WmBX4};
        // Centering RenderTransformOrigin makes each letter's scale and rotation pivot on its own
        // middle.
        for (int i=0;i<letters.Length;i++){ letters[i].OpacityMask=null; letters[i].Opacity=1; letters[i].RenderTransformOrigin=new System.Windows.Point(0.5,0.5); shifts[i].X=0;shifts[i].Y=0; scales[i].ScaleX=1;scales[i].ScaleY=1; rotations[i].Angle=0; }

        // 揭示蒙版：自右向左，停靠点由每帧回调移动
        var rEdge0 = new System.Windows.Media.GradientStop(System.Windows.Media.Colors.Transparent, 0);
        var rEdge1 = new System.Windows.Media.GradientStop(System.Windows.Media.Colors.Transparent, 1);
        var rSolid = new System.Windows.Media.GradientStop(System.Windows.Media.Colors.White, 1);
        var rTail = new System.Windows.Media.GradientStop(System.Windows.Media.Colors.White, 1);
        var reveal = new System.Windows.Media.LinearGradientBrush { StartPoint = new System.Windows.Point(1,0), EndPoint = new System.Windows.Point(0,0), GradientStops = {
            rEdge0, rEdge1, rSolid, rTail }};
        WmBase2.OpacityMask = reveal; WmBase2.Opacity = 0;

        // Loop closes over this stopwatch, so all animation times are milliseconds since this
        // call.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // 布局实测（只读）：带高 vs 文字块高 vs 基线位移
        try {
            // TransformToAncestor throws when HeadBand is not an ancestor of Wordmark, so this
            // read-only measurement is guarded.
            var wmPos = Wordmark.TransformToAncestor(HeadBand).Transform(new System.Windows.Point(0, 0));
            WmLog(
                $"layout band={HeadBand.ActualHeight:0.0} wmY={wmPos.Y:0.0} wmH={Wordmark.ActualHeight:0.0} " +
                $"cap={WmB0.ActualHeight:0.0} pad={HeadBand.Padding.Top:0.0}");
        }
        catch (Exception ex) { WmLog("layout err " + ex.Message); }
        WmLog("live start");
        // With the test t > logged × 300, one line is written after each of 0, 300, 600, 900, 1200
        // and 1500 ms, then logging stops at six.
        int logged = 0;
        void Loop(object _, System.EventArgs __)
        {
            double t = clock.Elapsed.TotalMilliseconds;
            if (logged < 6 && t > logged * 300) { WmLog($"t={t:0} sx={WmScale.ScaleX:0.00} base={WmBase.Opacity:0.00} win={System.Windows.Window.GetWindow(this)?.IsVisible}"); logged++; }
            //   0→1.3s  揭示
            //   之后每 2.6s 一轮，前 0.9s 扫光
            double head = 0d, peak = 0d;
            // The first 1300 ms is the reveal; head = 1.2 × (1 − z), so z = 0 gives 1.2, beyond
            // the gradient's 0–1 span and fully transparent, while z = 1 gives 0 and shows the
            // whole layer.
            if (t < 1300d)
            {
                double z = Smooth01(Ease01(t / 1300d));
                head = 1.2 * (1d - z);
            }
            else
            {
                // After the reveal, time repeats in 2600 ms rounds; for example t = 4000 gives
                // local = 2700 % 2600 = 100, inside the 900 ms sweep window. Outside that window
                // peak stays 0 and head stays 0, so the mask is fully opaque.
                double local = (t - 1300d) % 2600d;
                if (local < 900d)
                {
                    double p = Ease01(local / 900d);
                    // sin(π·p) is 0 at p = 0 and p = 1 and 1 at p = 0.5, so the sheen brightens
                    // and fades within one sweep while its shift moves from −0.8 to 1.4.
                    peak = System.Math.Sin(System.Math.PI * p);
                    WmSheenShift2.X = -0.8 + 2.2 * p;
                }
            }
            // The stops are the same objects held by the reveal brush, so moving their offsets
            // here reshapes the mask. Example: head = 0.6 gives transparent from 0 to 0.42, a ramp
            // to white at 0.6, and opaque from 0.6 to 1, meaning the left 40% is fully shown.
            WmBase2.OpacityMask = reveal;
            // The Max keeps rEdge1 from going negative once head drops below 0.18.
            rEdge0.Offset = 0d; rEdge1.Offset = System.Math.Max(0d, head - 0.18); rSolid.Offset = head; rTail.Offset = 1d;

            // These writes pin scale, blur and the base layer's opacity every frame, overriding
            // anything set before the loop started.
            WmScale.ScaleX = 1; WmScale.ScaleY = 1; WmBaseBlur2.Radius = 0;
            WmBase2.Opacity = 1;
            WmSheen2.Opacity = peak;
            WmFlash2.Opacity = 0;
            WmHalo.Opacity = 0;
            // Past the reveal the halo fades in over 600 ms, toward 0.11 between sweeps and up to
            // 0.17 at a sweep's peak.
            if (t < 1300d)
                WmHalo2.Opacity = 0;
            else
                WmHalo2.Opacity = (0.11 + 0.06 * peak) * Ease01((t - 1300d) / 600d);

            // The drift, depth and bevel layers are held at zero offset and opacity on every
            // frame.
            WmDrift.X = 0; WmDrift.Y = 0;
            { WmDepthDeep.Opacity = 0; WmDepthMid.Opacity = 0; WmDepthFar.Opacity = 0;
              WmBevel.Opacity = 0;
              WmDepthDeepT.X = 0; WmDepthDeepT.Y = 0;
              WmDepthMidT.X = 0; WmDepthMidT.Y = 0;
              WmDepthFarT.X = 0; WmDepthFarT.Y = 0;
              WmBevelT.X = 0; WmBevelT.Y = 0; }
        }
        // 覆盖旧循环（重建控件/重开设置页时避免双循环）
        if (_wmLoop != null) { System.Windows.Media.CompositionTarget.Rendering -= _wmLoop; }
        // Rendering fires once per rendered frame on the UI thread; keeping the delegate in
        // _wmLoop is what lets the unhook above find it next time.
        _wmLoop = Loop;
        System.Windows.Media.CompositionTarget.Rendering += Loop;
    }

    // 定时留痕：仅在环境变量开启时写入日志文件
    private static void WmLog(string s)
    {
        // Logging happens only when either environment variable is exactly "1"; otherwise the call
        // returns before touching the disk.
        if (Environment.GetEnvironmentVariable("OBTETEC_WMLOG") != "1" &&
            Environment.GetEnvironmentVariable("OBTETEC_WM_CAPTURE") != "1") return;
        // Any I/O error is swallowed so logging can never interrupt the animation.
        try {
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "wm_live.log"), $"{System.DateTime.Now:HH:mm:ss.fff} {s}{Environment.NewLine}");
        } catch { }
    }

    // 首页标题录制：逐帧截取标题区域保存为 PNG，并写出诊断数值。
    private void StartWordmarkCapture()
    {
        // Old PNGs are deleted first, so the folder only holds the frames of the latest capture.
        string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec", "wmcap");
        System.IO.Directory.CreateDirectory(dir);
        foreach (string f in System.IO.Directory.GetFiles(dir, "*.png")) System.IO.File.Delete(f);
        // A one-off snapshot of widths and offsets goes to debug.txt; if building or writing it
        // fails, the message goes to debug_err.txt instead.
        try { var sb = new System.Text.StringBuilder();
              sb.AppendLine($"wordW={Wordmark.ActualWidth:0.0} opacity={Wordmark.Opacity:0.00} sx={WmScale.ScaleX:0.00}");
              sb.AppendLine($"BX={WmBX0.X:0.0},{WmBX1.X:0.0},{WmBX2.X:0.0},{WmBX3.X:0.0},{WmBX4.X:0.0}");
              sb.AppendLine($"AW={WmB0.ActualWidth:0.0},{WmB1.ActualWidth:0.0},{WmB2.ActualWidth:0.0},{WmB3.ActualWidth:0.0},{WmB4.ActualWidth:0.0}");
              System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "debug.txt"), sb.ToString()); } catch (Exception ex) { try { System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "debug_err.txt"), ex.Message); } catch { } }
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // onRender is declared before it is assigned so the lambda can refer to itself when
        // unhooking.
        int nextSample = 0; EventHandler onRender = null!;
        onRender = (_, __) =>
        {
            int elapsed = (int)watch.ElapsedMilliseconds;
            // A frame is captured when elapsed reaches nextSample, and the next is due 33 ms after
            // that frame. For example, a capture at 40 ms makes 73 ms the next due time, and any
            // frames before then are skipped.
            if (elapsed >= nextSample)
            {
                try { CaptureWordmarkTo(dir, $"t{elapsed:0000}.png"); } catch { }
                nextSample = elapsed + 33;   // 约 33ms 间隔抽取，7.2s 后停止
            }
            // The frame that crosses 7200 ms can still be captured above before the handler
            // removes itself.
            if (elapsed > 7200) System.Windows.Media.CompositionTarget.Rendering -= onRender;
        };
        System.Windows.Media.CompositionTarget.Rendering += onRender;
    }

    /// <summary>
    /// Copies the title into its own bitmap with a 24 px margin on every side, saved as f plus a
    /// three-digit index; indices 0, 10, 20, 40 and 60 also append offsets, scale and blur to
    /// anim.txt.
    /// </summary>
    private void CaptureWordmarkFrame(string dir, int index)
    {
        // 将标题渲染到四周留 24px 边距的位图
        double ww = Wordmark.ActualWidth, wh = Wordmark.ActualHeight;
        // A title smaller than 10 px either way is treated as not laid out and skipped.
        if (ww < 10 || wh < 10) return;
        if (index == 0 || index == 10 || index == 20 || index == 40 || index == 60)
        {
            try { System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "anim.txt"),
                $"{index}: BX={WmBX0.X:0.0},{WmBX1.X:0.0},{WmBX2.X:0.0},{WmBX3.X:0.0},{WmBX4.X:0.0} sx={WmScale.ScaleX:0.00} blur={WmBaseBlur.Radius:0.0}\n"); } catch { }
        }
        var dv = new System.Windows.Media.DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // Viewbox and Viewport are both absolute and the same size, so the title is drawn at
            // 1:1, just offset by the margin.
            var vb = new System.Windows.Media.VisualBrush(Wordmark)
            { Stretch = System.Windows.Media.Stretch.Fill, AlignmentX = System.Windows.Media.AlignmentX.Left,
              AlignmentY = System.Windows.Media.AlignmentY.Top, ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute,
              Viewbox = new System.Windows.Rect(0, 0, ww, wh),
              ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute,
              Viewport = new System.Windows.Rect(24, 24, ww, wh) };
            dc.DrawRectangle(vb, null, new System.Windows.Rect(24, 24, ww, wh));
        }
        // 48 is the 24 px margin on both sides; a 300 × 80 title gives a 348 × 128 bitmap. At 96
        // DPI, layout units equal pixels.
        int W = (int)(ww + 48), H = (int)(wh + 48);
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(W, H, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(dv);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var fs = System.IO.File.Create(System.IO.Path.Combine(dir, $"f{index:000}.png"));
        enc.Save(fs);
    }

    /// <summary>
    /// Renders the whole window and crops around the title, so overlapping layers and background
    /// appear as on screen. Each call also appends one values.csv row.
    /// </summary>
    private void CaptureWordmarkTo(string dir, string fileName)
    {
        // 首页 Wordmark 真实区域截屏：渲染整个窗口后裁到标题周围
        double ww = Wordmark.ActualWidth, wh = Wordmark.ActualHeight;
        if (ww < 10 || wh < 10) return;
        try { System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "values.csv"),
            $"{fileName},sx={WmScale.ScaleX:0.000},base={WmBase.Opacity:0.00},drop={WmDrop2.Opacity:0.00}\n"); } catch { }
        var win = System.Windows.Window.GetWindow(this);
        // Without a host window there is nothing to render and no PNG is written.
        if (win == null) return;
        var wpos = Wordmark.TransformToAncestor(win).TransformBounds(new System.Windows.Rect(0, 0, Wordmark.ActualWidth, Wordmark.ActualHeight));
        // cx and cy are the title's center in window coordinates.
        double cx = wpos.X + wpos.Width / 2, cy = wpos.Y + wpos.Height / 2;
        int cw = (int)(Wordmark.ActualWidth + 80), ch = (int)(Wordmark.ActualHeight + 110);
        // The crop is 80 px wider than the title and centered on it, and it starts 32 px above the
        // title's top. Example: a 300 × 80 title at (100, 50) gives cx 250, cy 90, a 380 × 190
        // crop, x = 60 and y = 18.
        int x = (int)Math.Max(0, cx - cw / 2.0), y = (int)Math.Max(0, cy - Wordmark.ActualHeight / 2 - 32);
        // The size is clamped to the window's edge, and the Max(1, …) below keeps the crop
        // rectangle non-empty.
        cw = (int)Math.Min(win.ActualWidth - x, cw); ch = (int)Math.Min(win.ActualHeight - y, ch);
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap((int)win.ActualWidth, (int)win.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(win);
        var crop = new System.Windows.Media.Imaging.CroppedBitmap(rtb, new System.Windows.Int32Rect(x, y, Math.Max(1, cw), Math.Max(1, ch)));
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(crop));
        using var fs = System.IO.File.Create(System.IO.Path.Combine(dir, fileName));
        enc.Save(fs);
    }

    // ============================================================ Init
    public Rect AuroraBoundsIn(System.Windows.Media.Visual ancestor)
    {
        try {
            // An unmeasured card, or a transform that throws, yields Rect.Empty rather than a
            // bogus rectangle.
            if (AuroraCard.ActualWidth <= 0 || AuroraCard.ActualHeight <= 0) return Rect.Empty;
            return AuroraCard.TransformToAncestor(ancestor)
                .TransformBounds(new Rect(0, 0, AuroraCard.ActualWidth, AuroraCard.ActualHeight));
        } catch { return Rect.Empty; }
    }

    // ═══════════════════════════════════ 初始化 / 数字
    private async Task InitAsync()
    {
        // On a return visit only the live samples and the cruise card are refreshed; the fields
        // filled below are reused.
        if (_loadedStatic)
        {
            // 返回首页时不重复执行重型硬件枚举，但立即重采样实时状态。
            SampleAsync(withGpu: true);
            RefreshCruise();
            return;
        }
        _loadedStatic = true;
        RefreshCruise();
        // All four hardware queries run off the UI thread in one task; the fields and text below
        // are set after the await resumes.
        var (adapters, cpuName, cpuMhz, cores) = await Task.Run(() =>
            (GpuSpoof.List(), Hardware.CpuName(), Hardware.CpuMhz(), Hardware.CpuThreads()));
        _adapters = adapters; _cpuName = cpuName; _cpuCores = cores;
        _cpuBaseMhz = cpuMhz;
        _cpuMaxMhz = Hardware.CpuClock().Item2;
        // Memory speed and CPU temperature are filled in the background without being awaited; a
        // null temperature is stored as −1, and any failure leaves both fields as they were.
        _ = Task.Run(() => {
            try { _clusterMemSpeedMt = Hardware.MemorySpeedMt(); _clusterCpuTempC = Hardware.CpuTemperatureC() ?? -1; } catch { }
        });

        CpuName.Text = cpuName;
        CpuCores.Text = Localization.T("{0} 线程", cores);
        // MHz becomes GHz with one decimal, e.g. 3600 → "3.6"; a zero or negative value shows a
        // dash.
        CpuMeta.Text = cpuMhz > 0 ? Localization.T("{0} GHz 基准频率", (cpuMhz / 1000.0).ToString("0.0")) : "—";

        var (total, _, _) = Hardware.Memory();
        MemTotal.Text = FormatGb(total);
        // total is divided by 1024 and rounded to whole units, e.g. 16310 → 16.
        _memTotalGb = (int)Math.Round(total / 1024d);

        // The GPU card is drawn from the adapter list first, then SampleAsync takes live readings.
        DrawGpuFallback();
        SampleAsync(withGpu: true);
    }

    private void OnGpuSpoofChanged()
    {
        // 设置窗口里改了"显卡伪装"时本页随动刷新。
        Dispatcher.InvokeAsync(async () => await RefreshAdaptersAsync());
        RefreshCruise();
    }

    // 卡片圆角裁剪随尺寸更新。
    private void CardClip_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is not Border b) return;
        // The clip is rebuilt at each new size with 16 px corner radii; senders that are not a
        // Border are ignored.
        b.Clip = new RectangleGeometry(new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 16, 16);
    }

    // 巡航卡：拨杆 + 实时状态 + 目标分辨率。状态唯一源 AurkynRuntime.IsRunning
    private void RefreshCruise()
    {
        try
        {
            AurkynRuntime.Initialize();                  // 幂等
            var s = AurkynRuntime.Settings;
            bool on = AurkynRuntime.IsRunning;
            CruiseState.Text = on ? "RUNNING" : "IDLE";
            CruiseState.Foreground = (System.Windows.Media.Brush)FindResource(on ? "Ok" : "InkFaint");
            // The lever is written only when it differs, so the card follows IsRunning even if it
            // changed elsewhere.
            if (CruiseLever.IsChecked != on) CruiseLever.IsChecked = on;
            // 呼吸动画只在运行时挂上，停止时撤下
            if (on && !_cruisePulse)
            {
                _cruisePulse = true;
                CruiseDot.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1.0, 0.3, System.TimeSpan.FromSeconds(1.4)) { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
            }
            else if (!on && _cruisePulse)
            {
                _cruisePulse = false;
                // Removing the animation with null lets the local value 0.25 set next take effect.
                CruiseDot.BeginAnimation(OpacityProperty, null);
                CruiseDot.Opacity = 0.25;
            }
            // Without settings, only the status, lever and dot are updated; the text rows keep
            // their previous values.
            if (s == null) return;
            CruiseGame.Text = string.IsNullOrWhiteSpace(s.SelectedGame) ? Localization.T("未指定目标") : Localization.T(s.SelectedGame);
            // A GameHz of 0 or less shows the follow-system wording instead of a rate.
            CruiseTarget.Text = s.GameHz > 0
                ? Localization.T("{0} × {1} · {2} Hz", s.GameW, s.GameH, s.GameHz)
                : Localization.T("{0} × {1} · 跟随系统", s.GameW, s.GameH);
            if (s.DeskW > 0 && s.DeskH > 0)
            {
                CruiseDesk.Text = Localization.T("回桌面 {0} × {1}", s.DeskW, s.DeskH);
                // 方案 F 下隐去回桌面行
                CruiseDesk.Visibility = _homeVariant == "F" ? Visibility.Collapsed : Visibility.Visible;
            }
            else CruiseDesk.Text = Localization.T("退出后回到系统分辨率");
            // PollMs and DelayMs are milliseconds shown as seconds with at most one decimal, e.g.
            // 1500 → "1.5" and 2000 → "2".
            CruiseFoot.Text = s.DelayMs > 0
                ? Localization.T("AURKYN 引擎 · 监听 {0}s · 延迟 {1}s", (s.PollMs / 1000.0).ToString("0.#"), (s.DelayMs / 1000.0).ToString("0.#"))
                : Localization.T("AURKYN 引擎 · 监听 {0}s", (s.PollMs / 1000.0).ToString("0.#"));
        }
        catch { }
    }

    private void CruiseSwitch_Click(object sender, RoutedEventArgs e)
    {
        // By the time Click fires, the ToggleButton has already flipped IsChecked, so it holds the
        // state the user asked for.
        bool want = CruiseLever.IsChecked == true;
        try
        {
            if (want)
            {
                if (!AurkynRuntime.IsRunning)
                {
                    AurkynRuntime.Initialize();
                    // Any other start result leaves the lever as it is; RefreshCruise at the end
                    // then lines it up with IsRunning.
                    var k = AurkynRuntime.Start();
                    // 只有提权被拒或失败时拨回 Off
                    if (k == AurkynRuntime.StartResult.ElevationDeclined || k == AurkynRuntime.StartResult.ElevationFailed)
                        CruiseLever.IsChecked = false;
                }
            }
            else AurkynRuntime.Stop();
        }
        catch { CruiseLever.IsChecked = AurkynRuntime.IsRunning; }
        // Runs on every path, so the card reflects the real runtime state after each click.
        RefreshCruise();
    }

    // 单击卡片（非拨杆）→ 跳转到页面 13
    private void CruiseCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var src = e.OriginalSource as System.Windows.DependencyObject;
        // Walks up from the clicked element; a click inside a ToggleButton such as the lever stops
        // here, so toggling does not also navigate.
        for (; src != null && !(src is System.Windows.Controls.Primitives.ToggleButton); src = System.Windows.Media.VisualTreeHelper.GetParent(src)) { }
        if (src is System.Windows.Controls.Primitives.ToggleButton) return;
        _host.GoTo(13);
    }

    private async Task RefreshAdaptersAsync()
    {
        try
        {
            // The list is fetched on a worker thread and handed to the dispatcher before it
            // replaces _adapters; on any failure the old list and text stay.
            var adapters = await Task.Run(GpuSpoof.List);
            await Dispatcher.InvokeAsync(() => { _adapters = adapters; DrawGpuFallback(); });
        }
        catch { }
    }

    private void DrawGpuFallback()
    {
        // Only the first adapter in the list is shown.
        var g = _adapters.FirstOrDefault();
        if (g == null)
        {
            GpuName.Text = "未检测到显卡"; GpuVram.Text = "—"; return;
        }
        GpuName.Text = g.Name;
        GpuVram.Text = g.MemoryMb > 0 ? Localization.T("显存 {0}", FormatGb(g.MemoryMb)) : Localization.T("显存未知");
    }

    // ============================================================ 实时更新

    // 历史队列：采样限制在 0~100，最多保留 60 个。
    private static void PushSpark(Queue<double> q, double v) { q.Enqueue(Math.Clamp(v, 0, 100)); while (q.Count > 60) q.Dequeue(); }
    private static void DrawSpark(Polyline? line, Queue<double> hist)
    {
        if (line == null) return;
        // An unset Width or Height is NaN, which fails the > 0 test, so the defaults of 126 × 32
        // are used.
        double w = line.Width > 0 ? line.Width : 126, h = line.Height > 0 ? line.Height : 32;
        int n = hist.Count;
        // Fewer than two samples cannot form a line, so any old points are cleared.
        if (n < 2) { if (line.Points.Count > 0) line.Points.Clear(); return; }
        var pts = new PointCollection(n); int i = 0;
        foreach (var v in hist)
        {
            // Points are spread evenly across the width, with a spacing of w / (n − 1). The y
            // value maps 0 to h − 1 and 100 to 1, so with h = 32 a reading of 50 lands at y = 16.
            double x = w * i / (n - 1.0);
            double y = h - 1 - (v / 100.0) * (h - 2);
            pts.Add(new System.Windows.Point(x, y));
            i++;
        }
        // Assigning a fresh collection replaces the whole line at once instead of editing its
        // points one by one.
        line.Points = pts;
    }

}
