/*
 * Shows a live heat map of the system as a WPF element. SetData stores the clamped CPU load, GPU
 * temperature, memory use and fan reading, then asks for a redraw. OnRender calls EnsureField,
 * which starts at most one background build of the shaded field bitmap at a time and swaps the
 * bitmap in on the UI thread when a newer build has not replaced it. Each frame draws the latest
 * bitmap, then stacks vector layers over it: glows, edge ticks, flow arrows, the humidity zone,
 * nodes, labels, scrim, frame and vignette. A dispatcher timer advances _phase while the element
 * is loaded and visible, and that moves the dash pattern on the dashed flows.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Obtetec.Core;

namespace Obtetec.Controls;

/// <summary>
/// Главное поле окна — тепловая карта системы.
///
/// Термополе строится из нагрузки CPU, температуры GPU и занятости
/// памяти (аналитическое тепловое ядро + лёгкое зерно), изотермы
/// читаются как контуры высоты. Поверх поля — потоки тепла и холодного
/// воздуха, зона влажности под памятью и узлы CPU / GPU / MEM
/// с текущими значениями.
/// </summary>
public sealed class SiliconMap : FrameworkElement
{
    /// <summary>
    /// Default face for DrawText; node titles pass Display instead.
    /// </summary>
    private static readonly Typeface Mono = new("Consolas");
    private static readonly Typeface Display = new(new FontFamily("Bahnschrift"),
        FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    /// <summary>
    /// Builds no visuals here; every frame is drawn from scratch in OnRender.
    /// </summary>
    public SiliconMap()
    {
        SnapsToDevicePixels = true;
        // Hit testing is off, so mouse input passes through the map to whatever lies beneath it.
        IsHitTestVisible = false;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);

        // Loaded, Unloaded and IsVisibleChanged can all fire for the same element, so StartAnim
        // and StopAnim must tolerate repeated calls in any order.
        Loaded += delegate { StartAnim(); };
        Unloaded += delegate { StopAnim(); };
        IsVisibleChanged += delegate
        {
            if (IsVisible) StartAnim(); else StopAnim();
        };
    }

    // ---------- данные ----------

    private double _cpuLoad;        // 0..100
    private double _memPercent;     // 0..100
    private bool _gpuAvailable;
    /// <summary>
    /// Each tick adds 0.006 and wraps at 1, so a full cycle takes about 167 ticks, roughly 26.7 s
    /// at 160 ms per tick.
    /// </summary>
    private double _phase;          // фаза потоков (0..1 по кругу)

    /// <summary>
    /// Null whenever no animation is running; StartAnim treats non-null as "already running".
    /// </summary>
    private DispatcherTimer? _anim;

    /// <summary>Питает поле свежим снимком.</summary>
    public void SetData(double cpuLoad, double gpuTemp, bool gpuAvailable,
        double memPercent, int fanPercent)
    {
        // CPU load and memory are clamped to 0..100, so every later term in ThermalField and every
        // label stays in a bounded range.
        _cpuLoad = Math.Clamp(cpuLoad, 0, 100);
        // GPU temperature is clamped to 0..110; ThermalField centres its GPU term on 40, so the
        // adjustment runs from −0.03 at 0° to about +0.053 at 110°.
        _gpuTemp = Math.Clamp(gpuTemp, 0, 110);
        _memPercent = Math.Clamp(memPercent, 0, 100);
        // Not clamped: any negative value makes DrawGpuNode leave out the fan figure.
        _fanPercent = fanPercent;
        _gpuAvailable = gpuAvailable;
        // Only schedules a redraw; whether the field bitmap is rebuilt is decided later by
        // EnsureField during OnRender.
        InvalidateVisual();
    }

    private double _gpuTemp = 40;
    /// <summary>
    /// Starts at −1, so the GPU node shows no fan figure until SetData supplies a value of zero or
    /// more.
    /// </summary>
    private int _fanPercent = -1;

    private void StartAnim()
    {
        // The guard stops a second timer from stacking on the first when Loaded and
        // IsVisibleChanged both call this.
        if (_anim is not null) return;
        // OBTETEC_MAPSTATIC=1 — статичный снимок: поток не двигается.
        if (Environment.GetEnvironmentVariable("OBTETEC_MAPSTATIC") == "1") return;
        // Не тратить время впустую, если система выключила анимации.
        if (!SystemParameters.ClientAreaAnimation) return;
        // Render priority makes ticks compete with layout and drawing rather than idle work.
        _anim = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(160),
        };
        _anim.Tick += delegate
        {
            // Modulo keeps the phase in [0,1), so the dash offset _phase*9 in FlowArrow stays
            // between 0 and 9.
            _phase = (_phase + 0.006) % 1.0;
            InvalidateVisual();
        };
        _anim.Start();
    }

    /// <summary>
    /// Clearing the reference after Stop lets a later StartAnim build a fresh timer.
    /// </summary>
    private void StopAnim()
    {
        _anim?.Stop();
        _anim = null;
    }

    // ---------- рендер поля ----------

    private BitmapSource? _field;
    /// <summary>
    /// Size and theme of the bitmap currently held in _field, compared against each frame's
    /// request.
    /// </summary>
    private int _fieldW, _fieldH;
    private bool _fieldDark;
    /// <summary>
    /// Set on the UI thread when a build starts and cleared on the UI thread when its callback
    /// runs, so only one build is ever in flight.
    /// </summary>
    private bool _building;                 // фоновая сборка поля не закончена
    /// <summary>
    /// Incremented per started build; a finished build whose captured version differs from this
    /// value is dropped.
    /// </summary>
    private int _fieldVersion;              // токен последней сборки
    /// <summary>
    /// Inputs the current bitmap was built from; the 3-unit tolerance in EnsureField is measured
    /// against these.
    /// </summary>
    private double _fieldCpu = -1, _fieldGpu = -1, _fieldMem = -1;
    /// <summary>
    /// Time of the last started build, used for the 2.5 s throttle.
    /// </summary>
    private DateTime _lastRequestUtc = DateTime.MinValue;

    // Поле считается не на UI-потоке: фоновый поток собирает битмап, UI
    // рисует прежнее поле и подменяет его по готовности (токен устаревшей
    // сборки просто отбрасывается).
    private bool EnsureField(int w, int h, bool dark)
    {
        // Поле пересобирается только при изменении размера, темы или когда
        // нагрузка или тепло сдвинулись заметно.
        if (_field is not null && _fieldW == w && _fieldH == h && _fieldDark == dark
            && Math.Abs(_fieldCpu - _cpuLoad) < 3
            && Math.Abs(_fieldGpu - _gpuTemp) < 3
            && Math.Abs(_fieldMem - _memPercent) < 3)
            return false;
        // Не принимать в очередь вторую сборку, пока идёт первая, и не
        // чаще раза в 2,5 с (кроме смены размера или темы).
        if (_building) return false;
        // The throttle only applies when size and theme are unchanged; a resize or theme switch
        // rebuilds as soon as no build is running.
        if (_field is not null && _fieldW == w && _fieldH == h && _fieldDark == dark
            && (DateTime.UtcNow - _lastRequestUtc).TotalMilliseconds < 2500)
            return false;
        // Stamp and flag are set before Task.Run so a frame rendered in the meantime sees the
        // build as pending.
        _lastRequestUtc = DateTime.UtcNow;
        _building = true;
        // The token and the inputs are captured into locals so the worker never reads fields that
        // SetData may change on the UI thread.
        int version = ++_fieldVersion;
        // Example: with a 1.0% CPU change per sample, the load has to move at least 3 points from
        // _fieldCpu before the first check stops returning early.
        double cpu = _cpuLoad, gpu = _gpuTemp, mem = _memPercent;
        // The result task is discarded; completion is reported only through the dispatcher
        // callback below.
        _ = Task.Run(() =>
        {
            var bmp = BuildField(w, h, dark, cpu, gpu, mem);
            try
            {
                // The bitmap is frozen in BuildField, which is what allows this UI-thread callback
                // to use an object made on a worker thread.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
                {
                    // Cleared before the version check, so a stale or failed build still frees the
                    // slot for the next request.
                    _building = false;
                    // A newer build has been started since this one began, so its result would
                    // overwrite fresher inputs.
                    if (version != _fieldVersion) return; // устарело на пути
                    // BuildField returned null because building failed; the previous field, or the
                    // plain fallback fill, stays on screen.
                    if (bmp is null) return;
                    _field = bmp;
                    _fieldW = w; _fieldH = h; _fieldDark = dark;
                    _fieldCpu = cpu; _fieldGpu = gpu; _fieldMem = mem;
                    InvalidateVisual();
                });
            }
            catch
            {
                // Reached only if posting to the dispatcher throws, for example after the
                // dispatcher has shut down; the flag is reset so later requests are not blocked.
                _building = false;
            }
        });
        return false;
    }

    /// <summary>
    /// Read once when the type is initialised; changing the variable later has no effect in a
    /// running process.
    /// </summary>
    private static readonly bool PerfLog =
        Environment.GetEnvironmentVariable("OBTETEC_MAPPERF") == "1";
    private static readonly object PerfLock = new();

    /// <summary>
    /// Рисует кадр карты. При OBTETEC_MAPPERF=1 длительность кадра и
    /// запроса поля пишется в журнал.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        // Both stopwatches exist only when logging is on; the null-conditional reads below then
        // yield 0.
        var sw = PerfLog ? Stopwatch.StartNew() : null;
        var swField = PerfLog ? Stopwatch.StartNew() : null;
        double w = ActualWidth, h = ActualHeight;
        // Too small to draw; returning before PushClip keeps the push and pop balanced.
        if (w < 40 || h < 40) return;

        bool dark = Theme.IsDark;

        // общая клипа
        var clip = new RectangleGeometry(new Rect(0, 0, w, h), 13, 13);
        // Rounded 13-unit clip shared by every layer; it is popped at the end of the method.
        dc.PushClip(clip);

        // 1) поле
        bool rebuilt = EnsureField((int)w, (int)h, dark);
        // Time from the start of the frame through EnsureField; the build itself runs off this
        // thread and is not included.
        double fieldMs = swField?.Elapsed.TotalMilliseconds ?? 0;
        if (_field is not null)
        {
            dc.DrawImage(_field, new Rect(0, 0, w, h));
        }
        else
        {
            // Shown until the first background build lands; the colours match the base that
            // BuildField blends every field pixel toward.
            dc.DrawRectangle(new SolidColorBrush(dark
                    ? Color.FromRgb(6, 13, 23) : Color.FromRgb(252, 248, 238)), null,
                new Rect(0, 0, w, h));
        }

        // 2) мягкая тонирующая подложка над ядрами CPU и GPU
        DrawGlow(dc, w, h, dark);

        // 3) приборный растр
        DrawGrid(dc, w, h, dark);

        // 4) потоки
        DrawHeatFlow(dc, w, h, dark);
        DrawCoolFlow(dc, w, h, dark);

        // 5) зона влажности
        DrawWetZone(dc, w, h, dark);

        // 6) узлы
        DrawNodes(dc, w, h, dark);

        // 7) подписи изолиний
        DrawContourLabels(dc, w, h, dark);

        // 8) верхний контраст, рамка, виньетка
        DrawTopScrim(dc, w, h, dark);
        // Frame and vignette come last so they sit above the nodes and labels.
        DrawFrame(dc, w, h, dark);
        DrawVignette(dc, w, h, dark);

        // Matches the PushClip above; every path after the clip was pushed reaches this line.
        dc.Pop();

        if (sw != null)
        {
            double frameMs = sw.Elapsed.TotalMilliseconds;
            // Invariant culture keeps the decimal point fixed, whatever the user's locale.
            string line = string.Format(CultureInfo.InvariantCulture,
                "{0:HH:mm:ss.fff} render={1:F1}ms field={2:F1}ms rebuilt={3} size={4:F0}x{5:F0}{6}",
                DateTime.Now, frameMs, fieldMs,
                rebuilt ? 1 : 0, w, h, Environment.NewLine);
            try
            {
                lock (PerfLock)
                {
                    // The lock serialises appends from this process; any IO failure, including a
                    // missing folder, is swallowed so logging can never break rendering.
                    File.AppendAllText(System.IO.Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.ApplicationData),
                        "Obtetec", "map-perf.log"), line);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Поле, собранное фоновым потоком: замороженный битмап или null,
    /// если сборка не удалась.
    /// </summary>
    private static BitmapSource? BuildField(int w, int h, bool dark,
        double cpuLoad, double gpuTemp, double memPercent)
    {
        try
        {
        // The raster is about 90% of the element width, kept between 300 and 960 pixels, and WPF
        // scales it to fit. Example: 800×450 gives rw = 720 and rh = 405; a 2000-wide element is
        // capped at 960.
        int rw = Math.Min(960, Math.Max(300, (int)(w * 0.9)));
        // Height follows the element's aspect ratio, with a floor of 180 rows.
        int rh = Math.Max(180, (int)((double)rw * h / w));
        int stride = rw * 4;
        var px = new byte[stride * rh];
        var prime = new float[rw * rh];

        // First pass: sample the scalar field at pixel centres into a float buffer, so that the
        // second pass can read neighbouring values for slope and isolines.
        for (int j = 0; j < rh; j++)
        {
            double y = (j + 0.5) / rh;
            for (int i = 0; i < rw; i++)
            {
                double x = (i + 0.5) / rw;
                prime[j * rw + i] = (float)ThermalField(x, y, cpuLoad, gpuTemp, memPercent);
            }
        }

        // Second pass: colour, shading, blend with the background, fog, isolines and grain,
        // applied to each pixel in that order.
        for (int j = 0; j < rh; j++)
        {
            for (int i = 0; i < rw; i++)
            {
                int idx = j * rw + i;
                float p = prime[idx];
                double x = (i + 0.5) / rw;
                double y = (j + 0.5) / rh;

                var c = FieldColor(p, dark);

                // освещённость: свет на северо-запад, как на любой приборной
                // карте — иначе рельеф плоский и считывается как маска
                int xm = Math.Max(0, i - 2), xp = Math.Min(rw - 1, i + 2);
                // The neighbours are clamped at the edges, so the span there is shorter than the 4
                // pixels used inside the bitmap.
                int ym = Math.Max(0, j - 2), yp = Math.Min(rh - 1, j + 2);
                // Central differences across 4 pixels; at the borders they cover fewer pixels and
                // so come out smaller.
                float gx = prime[j * rw + xp] - prime[j * rw + xm];
                float gy = prime[yp * rw + i] - prime[ym * rw + i];
                // A flat spot gives shade 0.5. Example: gx+gy = 0.004 gives 0.5 − 0.22 = 0.28; the
                // factor 55 saturates the shading once the slope sum reaches about ±0.009.
                double shade = Math.Clamp(0.5 - (gx + gy) * 55f, 0, 1);
                // Brightness factor stays in 0.92..1.08; a flat spot gets exactly 1.0.
                double f = 0.92 + shade * 0.16;
                c = Scale(c, f);

                // связь с фоном — мягкий переход
                c = Blend(dark ? Color.FromRgb(6, 13, 23) : Color.FromRgb(252, 248, 238),
                          c, 0.55);

                // зона влажности — туман, без границы
                double fogAmount = Humidity(x, y) * (0.78 + Noise(i + 7, j + 3) * 0.34);
                // Humidity depends only on position and fixed noise, so the fog never changes with
                // load; the noise factor scales it by 0.78..1.12.
                Color bog = dark ? Color.FromRgb(118, 94, 184)
                                 : Color.FromRgb(172, 150, 206);
                // Fog can cover at most 62% of the pixel colour, however dense the humidity there.
                c = Blend(c, bog, Math.Clamp(fogAmount * 0.62, 0, 0.62));

                // изолинии: тонкие (14 уровней) и основные (9 уровней),
                // ширина нормирована на градиент — линии ровной толщины
                Color iso = dark ? Color.FromRgb(176, 220, 230) : Color.FromRgb(60, 84, 86);
                // Magnitude of the same 4-pixel difference used for shading, so both effects read
                // the same slope.
                double grad = Math.Sqrt(gx * gx + gy * gy);
                // The 14 in numerator and denominator cancel, leaving the distance to the nearest
                // level divided by the local slope. Example: p = 0.503 and grad = 0.01 give
                // 0.042/0.14 = 0.3, so the blend is (1 − 0.3/0.55)·0.09 ≈ 0.041.
                double fine = Math.Abs(p * 14f - Math.Round(p * 14f)) / Math.Max(grad * 14, 1e-5);
                if (fine < 0.55)
                    c = Blend(c, iso, (1 - fine / 0.55) * 0.09);
                // The same measure for 9 major levels, with a wider band (0.78) and up to 30% ink,
                // so the major lines read stronger than the fine ones.
                double major = Math.Abs(p * 9f - Math.Round(p * 9f)) / Math.Max(grad * 9, 1e-5);
                if (major < 0.78)
                    c = Blend(c, iso, (1 - major / 0.78) * 0.3);

                // зерно поверхности
                double gn = (Noise(i, j) - 0.5) * (dark ? 3 : 4);
                // Grain is ±1.5 on the dark theme and ±2 on the light one, added equally to all
                // channels so the hue does not shift.
                int o = (j * rw + i) * 4;
                // Bytes go in B, G, R, A order to match PixelFormats.Bgra32 below; alpha is always
                // opaque.
                px[o] = ClampByte(c.B + gn);
                px[o + 1] = ClampByte(c.G + gn);
                px[o + 2] = ClampByte(c.R + gn);
                px[o + 3] = 255;
            }
        }

        // 96 DPI means one bitmap pixel equals one device-independent unit before the DrawImage
        // stretch.
        var bmp = BitmapSource.Create(rw, rh, 96, 96,
            PixelFormats.Bgra32, null, px, stride);
        // Freezing makes the bitmap usable from the UI thread even though it was created on a
        // worker thread.
        bmp.Freeze();
        return bmp;
        }
        catch
        {
            // если битмап не собрался — карта рисуется без поля
            return null;
        }
    }

    /// <summary>
    /// Тепловое поле 0..1: повёрнутое ядро CPU (глубже под нагрузкой),
    /// повёрнутое ядро GPU (выше с температурой), ядро памяти (выше с
    /// занятостью), две диагональные гряды и мягкий волнистый рельеф.
    /// </summary>
    private static double ThermalField(double x, double y,
        double cpuLoad, double gpuTemp, double memPercent)
    {
        // — ядро CPU, повёрнуто —
        double dx = x - 0.30, dy = y - 0.47;
        // Rotates the offset into the ellipse's own axes, using the precomputed −0.32 rad angle.
        double cr = dx * CpuCos - dy * CpuSin;
        double cu = dx * CpuSin + dy * CpuCos;
        // Anisotropic Gaussian equal to 1 at the CPU centre (0.30, 0.47) and falling toward 0,
        // faster across the short axis.
        double hc = Math.Exp(-((cr * cr) / 0.105 + (cu * cu) / 0.060) * 1.55);

        // — ядро GPU, повёрнуто —
        double gx = x - 0.72, gy = y - 0.31;
        double gr = gx * GpuCos - gy * GpuSin;
        double gu = gx * GpuSin + gy * GpuCos;
        // The GPU kernel is narrower (0.070 by 0.030) and steeper (×1.8) than the CPU kernel, so
        // it forms a tighter raised peak.
        double hg = Math.Exp(-((gr * gr) / 0.070 + (gu * gu) / 0.030) * 1.8);

        // — ядро памяти —
        double mx = x - 0.54, my = y - 0.735;
        // The memory kernel is not rotated and shares its centre with Humidity, so fog and the
        // memory bump sit together.
        double hm = Math.Exp(-((mx * mx) / 0.095 + (my * my) / 0.035) * 1.9);

        // — диагональные гряды через ядро CPU —
        double s = y - 0.47 - (x - 0.30) * 0.46;
        // Lines through the CPU centre with slopes 0.46 and −0.31; the first carves a trough of
        // depth 0.10, the second adds a rise of 0.06.
        double sl = Math.Exp(-(s * s) / 0.010) * 0.100;
        double d = y - 0.47 + (x - 0.30) * 0.31;
        double dl = Math.Exp(-(d * d) / 0.008) * 0.060;

        // At the CPU centre the fixed terms give 0.51 − 0.36 − 0.10 + 0.06 = 0.11 before ripple,
        // and full load removes another 0.08, so heavier load pushes that area deeper into the
        // warm end of the palette.
        return Math.Clamp(
            0.51
            - 0.36 * hc                       // CPU: ядро тепловыделения
            + 0.29 * hg                       // GPU
            + 0.07 * hm                       // память
            - sl                              // гряда-впадина
            + dl                              // гряда-подъём
            - (cpuLoad / 100.0) * 0.08 * hc   // CPU под нагрузкой
            + ((gpuTemp - 40) / 80.0) * 0.06 * hg  // нагрев GPU
            + (memPercent / 100.0) * 0.03 * hm     // занятость памяти
            + (0.04 * Math.Sin(3.2 * x + 1.7 * y)
               + 0.022 * Math.Sin(6.5 * y - 2.4 * x)
               + 0.013 * Math.Cos(15 * x + 8 * y)),  // мягкий рельеф
            0, 1);
    }

    // Влажность — неторопливый овал у памяти: отдельный слой, не от нагрузки
    private static double Humidity(double x, double y)
    {
        // Width 0.070 against height 0.034 makes this oval wider than the memory kernel's
        // 0.095/0.035 profile only after the steeper 1.65 factor is taken into account.
        double dx = x - 0.54, dy = y - 0.735;
        return Math.Exp(-((dx * dx) / 0.070 + (dy * dy) / 0.034) * 1.65);
    }

    // ---------- палитра поля ----------

    /// <summary>
    /// Цвет поля по значению 0..1: тёплый край у 0, нейтральная середина,
    /// холодные бирюзовые тона выше и фиолетовый у 1 — отдельно для тёмной
    /// и светлой темы.
    /// </summary>
    private static Color FieldColor(double p, bool dark)
    {
        // Six linear bands with edges at 0.15, 0.35, 0.55, 0.75 and 0.90; each band interpolates
        // between its two end colours. Example, dark theme at p = 0.25: halfway between (70,38,24)
        // and (18,24,36) is (44,31,30).
        if (dark)
        {
            if (p < 0.15) return Blend(Color.FromRgb(170, 94, 42), Color.FromRgb(70, 38, 24), p / 0.15);
            if (p < 0.35) return Blend(Color.FromRgb(70, 38, 24), Color.FromRgb(18, 24, 36), (p - 0.15) / 0.20);
            if (p < 0.55) return Blend(Color.FromRgb(18, 24, 36), Color.FromRgb(8, 28, 38), (p - 0.35) / 0.20);
            if (p < 0.75) return Blend(Color.FromRgb(8, 28, 38), Color.FromRgb(14, 70, 82), (p - 0.55) / 0.20);
            if (p < 0.90) return Blend(Color.FromRgb(14, 70, 82), Color.FromRgb(24, 104, 114), (p - 0.75) / 0.15);
            return Blend(Color.FromRgb(24, 104, 114), Color.FromRgb(70, 64, 128), (p - 0.90) / 0.10);
        }

        // The light theme uses the same band edges with pale colours, so isolines and shading
        // behave identically in both themes.
        if (p < 0.15) return Blend(Color.FromRgb(224, 170, 104), Color.FromRgb(244, 222, 188), p / 0.15);
        if (p < 0.35) return Blend(Color.FromRgb(244, 222, 188), Color.FromRgb(250, 241, 222), (p - 0.15) / 0.20);
        if (p < 0.55) return Blend(Color.FromRgb(250, 241, 222), Color.FromRgb(252, 247, 236), (p - 0.35) / 0.20);
        if (p < 0.75) return Blend(Color.FromRgb(252, 247, 236), Color.FromRgb(206, 228, 221), (p - 0.55) / 0.20);
        if (p < 0.90) return Blend(Color.FromRgb(206, 228, 221), Color.FromRgb(172, 212, 208), (p - 0.75) / 0.15);
        return Blend(Color.FromRgb(172, 212, 208), Color.FromRgb(198, 186, 222), (p - 0.90) / 0.10);
    }

    // ---------- векторный слой ----------

    // Поворот эллипсов ядер CPU и GPU.
    private static readonly double CpuCos = Math.Cos(-0.32);
    /// <summary>
    /// Precomputed once, because ThermalField is called for every pixel of every build.
    /// </summary>
    private static readonly double CpuSin = Math.Sin(-0.32);
    private static readonly double GpuCos = Math.Cos(0.42);
    private static readonly double GpuSin = Math.Sin(0.42);

    private static void DrawGlow(DrawingContext dc, double w, double h, bool dark)
    {
        // Glow centres repeat the CPU and GPU kernel centres from ThermalField in element
        // coordinates, so the tint lines up with the bitmap at any size.
        Glow(dc, new Point(w * 0.30, h * 0.47), w * 0.34, h * 0.29,
            dark ? Color.FromArgb(64, 255, 178, 96)
                 : Color.FromArgb(34, 218, 156, 86));
        Glow(dc, new Point(w * 0.72, h * 0.31), w * 0.33, h * 0.27,
            dark ? Color.FromArgb(50, 96, 224, 242)
                 : Color.FromArgb(30, 64, 164, 184));
    }

    private static void Glow(DrawingContext dc, Point c, double rx, double ry, Color color)
    {
        // A unit radial gradient stretched into the ellipse given to DrawEllipse, so rx and ry set
        // the actual extent.
        var g = new RadialGradientBrush
        {
            Center = new Point(0.5, 0.5),
            GradientOrigin = new Point(0.5, 0.5),
            RadiusX = 0.5,
            RadiusY = 0.5,
        };
        g.GradientStops.Add(new GradientStop(color, 0));
        // The middle stop is 45% of the input alpha. Example: an alpha of 64 becomes 28 at radius
        // 0.52 and 0 at the rim.
        g.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(color.A * 0.45),
            color.R, color.G, color.B), 0.52));
        g.GradientStops.Add(new GradientStop(Color.FromArgb(0,
            color.R, color.G, color.B), 1));
        g.Freeze();
        dc.DrawEllipse(g, null, c, rx, ry);
    }

    private static void DrawGrid(DrawingContext dc, double w, double h, bool dark)
    {
        // Frozen once and reused for every tick in this frame.
        var line = new Pen(new SolidColorBrush(
            dark ? Color.FromArgb(34, 190, 226, 234)
                 : Color.FromArgb(36, 42, 60, 62)),
            0.7);
        line.Freeze();

        // схемные засечки по краю — приборный растр, а не декорация
        for (int i = 1; i < 15; i++)
        {
            // i runs 1..14, so 14 ticks divide each horizontal edge into 15 parts and the corners
            // stay empty.
            double x = w * i / 15;
            dc.DrawLine(line, new Point(x, 0), new Point(x, 4));
            dc.DrawLine(line, new Point(x, h - 4), new Point(x, h));
        }
        for (int i = 1; i < 9; i++)
        {
            // 8 ticks per vertical edge, dividing the height into 9 parts.
            double y = h * i / 9;
            dc.DrawLine(line, new Point(0, y), new Point(4, y));
            dc.DrawLine(line, new Point(w - 4, y), new Point(w, y));
        }
    }

    private void DrawHeatFlow(DrawingContext dc, double w, double h, bool dark)
    {
        var heat = dark ? Color.FromRgb(255, 176, 96)
                        : Color.FromRgb(176, 82, 20);

        // Тепло от CPU к GPU.
        FlowArrow(dc, w, h, heat, new[]
        {
            (0.325, 0.472), (0.43, 0.405), (0.56, 0.365), (0.68, 0.352),
        }, dashed: false, alpha: 0.95);

        // Отвод тепла к правому краю.
        FlowArrow(dc, w, h, heat, new[]
        {
            (0.33, 0.526), (0.49, 0.565), (0.70, 0.545), (0.92, 0.485),
        }, dashed: false, alpha: 0.72);

        // The label points are fractions of the size, like the flow control points, so they follow
        // the arrows when the element is resized.
        DrawFlowLabel(dc, "热流", new Point(w * 0.478, h * 0.342), heat, dark);
        DrawText(dc, "排热", new Point(w * 0.862, h * 0.445), 6.4,
            new SolidColorBrush(heat));
    }

    /// <summary>
    /// Холодный поток от GPU: к CPU и вниз к памяти.
    /// </summary>
    private void DrawCoolFlow(DrawingContext dc, double w, double h, bool dark)
    {
        var cool = dark ? Color.FromRgb(118, 232, 250)
                        : Color.FromRgb(4, 92, 112);
        // Cool flows are dashed, so they are the only ones that move with _phase; the heat flows
        // stay solid and still.
        FlowArrow(dc, w, h, cool, new[]
        {
            (0.705, 0.352), (0.575, 0.468), (0.445, 0.535), (0.352, 0.520),
        }, dashed: true, alpha: 0.92);

        FlowArrow(dc, w, h, cool, new[]
        {
            (0.706, 0.368), (0.665, 0.522), (0.602, 0.638), (0.562, 0.700),
        }, dashed: true, alpha: 0.72);

        DrawFlowLabel(dc, "冷风", new Point(w * 0.492, h * 0.602), cool, dark);
    }

    /// <summary>
    /// Поток — кубическая кривая с мягким широким следом, оперением
    /// посередине и наконечником на конце; пунктир бежит с фазой.
    /// </summary>
    private void FlowArrow(DrawingContext dc, double w, double h,
        Color color, (double X, double Y)[] pts, bool dashed, double alpha)
    {
        // Control points are fractions of the element size and are scaled by w and h here.
        var geo = new PathGeometry();
        var fig = new PathFigure
        {
            StartPoint = new Point(w * pts[0].X, h * pts[0].Y),
            IsClosed = false,
            IsFilled = false,
        };
        // Each group of three points after the start makes one cubic segment; the four-point
        // arrays used here produce exactly one segment.
        for (int i = 1; i + 2 < pts.Length; i += 3)
        {
            fig.Segments.Add(new BezierSegment(
                new Point(w * pts[i].X, h * pts[i].Y),
                new Point(w * pts[i + 1].X, h * pts[i + 1].Y),
                new Point(w * pts[i + 2].X, h * pts[i + 2].Y), true));
        }
        geo.Figures.Add(fig);
        geo.Freeze();

        // широкий мягкий след
        var wide = new Pen(new SolidColorBrush(
            Color.FromArgb((byte)(38.0 * alpha), color.R, color.G, color.B)), 6);
        // Two passes over the same geometry: a faint 6-wide halo (38·alpha), then a 1.1-wide core
        // (210·alpha). Example: alpha 0.95 gives bytes 36 and 199.
        wide.Freeze();
        dc.DrawGeometry(null, wide, geo);

        var stroke = new Pen(new SolidColorBrush(
            Color.FromArgb((byte)(210.0 * alpha), color.R, color.G, color.B)), 1.1);
        // The offset runs over 0..9 against a 4.2/4.2 dash period, so the dashes appear to crawl
        // along the curve as _phase advances.
        if (dashed)
            stroke.DashStyle = new DashStyle(new double[] { 4.2, 4.2 }, _phase * 9);
        stroke.Freeze();
        dc.DrawGeometry(null, stroke, geo);

        // оперение посередине
        var p0 = Cubic(pts, 0.56, w, h);
        // The direction near the middle comes from the difference between t = 0.56 and t = 0.535
        // on the first four control points; a near-zero difference skips the feather to avoid
        // normalising a zero vector.
        var p1 = Cubic(pts, 0.535, w, h);
        var tan = p0 - p1;
        if (tan.Length > 0.001)
        {
            tan.Normalize();
            // Perpendicular to the tangent; the two wing strokes meet at p0 like a chevron
            // pointing along the flow.
            var side = new Vector(-tan.Y, tan.X);
            var wing = new Pen(new SolidColorBrush(Color.FromArgb((byte)(190.0 * alpha),
                color.R, color.G, color.B)), 1.0);
            wing.Freeze();
            dc.DrawLine(wing, p0 - tan * 3.2 + side * 3.0, p0);
            dc.DrawLine(wing, p0 - tan * 3.2 - side * 3.0, p0);
        }

        // Drawn last, so the arrowhead covers the end of the stroke.
        DrawHead(dc, w, h, pts, color, alpha);
    }

    /// <summary>
    /// Наконечник потока — залитый треугольник по касательной в конце кривой.
    /// </summary>
    private static void DrawHead(DrawingContext dc, double w, double h,
        (double X, double Y)[] pts, Color color, double alpha)
    {
        // The tangent at the end is taken from t = 0.975 to t = 1.0 on the same first four points.
        var tip = Cubic(pts, 1.0, w, h);
        var prev = Cubic(pts, 0.975, w, h);
        var tan = tip - prev;
        // With a degenerate curve the head is left out rather than drawn with an undefined
        // direction.
        if (tan.Length < 0.001) return;
        tan.Normalize();
        var side = new Vector(-tan.Y, tan.X);

        var geo = new StreamGeometry();
        using (var g = geo.Open())
        {
            // Closed, filled triangle: the tip plus two points 7 units back and 3.4 units to
            // either side.
            g.BeginFigure(tip, true, true);
            g.LineTo(tip - tan * 7.0 + side * 3.4, true, false);
            g.LineTo(tip - tan * 7.0 - side * 3.4, true, false);
        }
        geo.Freeze();

        dc.DrawGeometry(new SolidColorBrush(
            Color.FromArgb((byte)(230.0 * alpha), color.R, color.G, color.B)), null, geo);
    }

    /// <summary>
    /// Pure vector overlay; the soft fog itself is already baked into the field bitmap by
    /// BuildField.
    /// </summary>
    private void DrawWetZone(DrawingContext dc, double w, double h, bool dark)
    {
        // контур зоны влажности — пунктирная плёнка
        var membrane = new Pen(new SolidColorBrush(dark
            ? Color.FromArgb(95, 196, 168, 244) : Color.FromArgb(82, 112, 84, 152)), 1)
        {
            DashStyle = new DashStyle(new double[] { 3.2, 4.2 }, 0),
        };
        membrane.Freeze();
        // Three cubic segments, with the last one ending back at the start point, form a closed
        // outline around the memory node area.
        var area = new PathGeometry();
        var blob = new PathFigure
        {
            StartPoint = new Point(w * 0.40, h * 0.735),
            IsClosed = true, IsFilled = false,
        };
        blob.Segments.Add(new BezierSegment(
            new Point(w * 0.42, h * 0.655), new Point(w * 0.62, h * 0.640),
            new Point(w * 0.70, h * 0.700), true));
        blob.Segments.Add(new BezierSegment(
            new Point(w * 0.77, h * 0.760), new Point(w * 0.68, h * 0.845),
            new Point(w * 0.54, h * 0.840), true));
        blob.Segments.Add(new BezierSegment(
            new Point(w * 0.42, h * 0.840), new Point(w * 0.36, h * 0.790),
            new Point(w * 0.40, h * 0.735), true));
        area.Figures.Add(blob);
        area.Freeze();
        dc.DrawGeometry(null, membrane, area);

        // капли внутри зоны — псевдослучайно, не сеткой
        var bead = new Pen(new SolidColorBrush(dark
            ? Color.FromArgb(46, 196, 168, 244) : Color.FromArgb(34, 112, 84, 152)), 0.72);
        bead.Freeze();
        // Noise with fixed seeds gives the same 108 positions every frame, so the drops do not
        // flicker when the timer redraws.
        for (int k = 0; k < 108; k++)
        {
            double a = Noise(k, 41) * Math.PI * 2;
            // The square root spreads points more evenly over the oval's area; rr lies in about
            // 0.47..1, which keeps the centre clear.
            double rr = Math.Sqrt(0.22 + 0.78 * Noise(k, 43));
            double bx = w * 0.54 + Math.Cos(a) * w * 0.150 * rr;
            double by = h * 0.74 + Math.Sin(a) * h * 0.092 * rr;
            double len = 2.2 + Noise(k, 47) * 3.6;
            dc.DrawLine(bead, new Point(bx, by), new Point(bx + 0.9, by + len));
        }

        // The trailing null makes DrawText fall back to the Mono face.
        DrawText(dc, "湿区", new Point(w * 0.645, h * 0.668), 7.4,
            new SolidColorBrush(dark ? Color.FromRgb(188, 162, 242) : Color.FromRgb(92, 66, 138)),
            null);
    }

    private void DrawNodes(DrawingContext dc, double w, double h, bool dark)
    {
        // Node positions sit close to, but not exactly on, the kernel centres used by
        // ThermalField.
        DrawCpuNode(dc, new Point(w * 0.31, h * 0.50), dark);
        DrawGpuNode(dc, new Point(w * 0.72, h * 0.34), dark);
        DrawMemNode(dc, new Point(w * 0.54, h * 0.74), dark);
    }

    private void DrawCpuNode(DrawingContext dc, Point p, bool dark)
    {
        var color = dark ? Color.FromRgb(255, 204, 146) : Color.FromRgb(118, 58, 16);

        // — кристалл —
        DrawCpuGlyph(dc, p, color, dark);
        // The value is rounded to a whole percent; it reads the last SetData values, not the
        // inputs of the current bitmap.
        DrawNodeText(dc, p, "CPU", $"{_cpuLoad:0}%", "PACKAGE", color, dark);
    }

    private void DrawGpuNode(DrawingContext dc, Point p, bool dark)
    {
        var color = dark ? Color.FromRgb(148, 238, 252) : Color.FromRgb(4, 76, 94);
        DrawFanGlyph(dc, p, color, dark);
        // Without a GPU sensor the temperature shows as a dash and the fan figure is left out.
        string sub = _gpuAvailable
            ? (_fanPercent >= 0 ? $"CORE · FAN {_fanPercent}%" : "CORE")
            : "NO SENSOR";
        DrawNodeText(dc, p, "GPU", _gpuAvailable ? $"{_gpuTemp:0}°" : "—", sub, color, dark);
    }

    private void DrawMemNode(DrawingContext dc, Point p, bool dark)
    {
        var color = dark ? Color.FromRgb(196, 170, 248) : Color.FromRgb(78, 52, 124);
        DrawMemGlyph(dc, p, color, dark);
        DrawNodeText(dc, p, "MEM", $"{_memPercent:0}%", "CAPACITY", color, dark);
    }

    private void DrawNodeText(DrawingContext dc, Point p, string title,
        string value, string sub, Color color, bool dark)
    {
        // The title sits above and to the right of the glyph, with the value and the small
        // subtitle stacked below it.
        DrawText(dc, title, new Point(p.X + 15, p.Y - 25), 20,
            new SolidColorBrush(color), Display);
        DrawText(dc, value, new Point(p.X + 16, p.Y - 4), 11.2,
            new SolidColorBrush(color));
        DrawText(dc, sub, new Point(p.X + 16, p.Y + 9), 6.2, Ink(dark, 0.72));
    }

    private static void DrawCpuGlyph(DrawingContext dc, Point p, Color color,
        bool dark)
    {
        // The glow is a thick (8-unit) faint ring, not a fill, so the field shows through the
        // centre of the glyph.
        var glow = new Pen(new SolidColorBrush(Color.FromArgb(
            dark ? (byte)34 : (byte)30, color.R, color.G, color.B)), 8.0);
        glow.Freeze();
        dc.DrawEllipse(null, glow, p, 11, 11);

        var stroke = new Pen(new SolidColorBrush(Color.FromArgb(
            dark ? (byte)235 : (byte)240, color.R, color.G, color.B)), 1.2);
        stroke.Freeze();
        dc.DrawRoundedRectangle(null, stroke,
            new Rect(p.X - 6.5, p.Y - 6.5, 13, 13), 2, 2);
        var dot = new SolidColorBrush(Color.FromArgb(
            dark ? (byte)220 : (byte)230, color.R, color.G, color.B));
        dot.Freeze();
        // Four dots on a ±3.2 grid inside the 13-unit square, followed by four short pins out to
        // 9.5 units.
        foreach (var x in new[] { -3.2, 3.2 })
            foreach (var y in new[] { -3.2, 3.2 })
                dc.DrawEllipse(dot, null, new Point(p.X + x, p.Y + y), 1.25, 1.25);
        dc.DrawLine(stroke, new Point(p.X - 9.5, p.Y), new Point(p.X - 6.5, p.Y));
        dc.DrawLine(stroke, new Point(p.X + 6.5, p.Y), new Point(p.X + 9.5, p.Y));
        dc.DrawLine(stroke, new Point(p.X, p.Y - 9.5), new Point(p.X, p.Y - 6.5));
        dc.DrawLine(stroke, new Point(p.X, p.Y + 6.5), new Point(p.X, p.Y + 9.5));
    }

    private static void DrawFanGlyph(DrawingContext dc, Point p, Color color,
        bool dark)
    {
        var glow = new Pen(new SolidColorBrush(Color.FromArgb(
            dark ? (byte)30 : (byte)26, color.R, color.G, color.B)), 8.0);
        glow.Freeze();
        dc.DrawEllipse(null, glow, p, 11, 11);

        var stroke = new Pen(new SolidColorBrush(Color.FromArgb(
            dark ? (byte)235 : (byte)240, color.R, color.G, color.B)), 1.1);
        stroke.Freeze();
        dc.DrawEllipse(null, stroke, p, 8.6, 8.6);
        // Three blades spaced 120° apart, starting straight up.
        for (int i = 0; i < 3; i++)
        {
            double a = i * Math.PI * 2 / 3 - Math.PI / 2;
            var r0 = new Point(p.X + Math.Cos(a) * 2.0, p.Y + Math.Sin(a) * 2.0);
            var r1 = new Point(p.X + Math.Cos(a) * 7.6, p.Y + Math.Sin(a) * 7.6);
            // The hook bends 0.55 rad ahead of each blade at a smaller radius, so the blades read
            // as curved.
            double t = a + 0.55;
            var hook = new Point(p.X + Math.Cos(t) * 6.2, p.Y + Math.Sin(t) * 6.2);
            dc.DrawLine(stroke, r0, r1);
            dc.DrawLine(stroke, r1, hook);
        }
        var hub = new SolidColorBrush(Color.FromArgb(dark
            ? (byte)230 : (byte)235, color.R, color.G, color.B));
        dc.DrawEllipse(hub, null, p, 1.4, 1.4);
    }

    /// <summary>
    /// Память — glyph «микросхема» с полосами и выводами, не один кружок.
    /// </summary>
    private static void DrawMemGlyph(DrawingContext dc, Point p, Color color,
        bool dark)
    {
        var glow = new Pen(new SolidColorBrush(Color.FromArgb(
            dark ? (byte)16 : (byte)12, color.R, color.G, color.B)), 10.0);
        glow.Freeze();
        dc.DrawEllipse(null, glow, p, 11, 11);

        var chip = new SolidColorBrush(Color.FromArgb(
            dark ? (byte)36 : (byte)22, color.R, color.G, color.B));
        chip.Freeze();
        var ink = dark ? Color.FromRgb(236, 220, 255) : Color.FromRgb(44, 28, 72);
        var stroke = new Pen(new SolidColorBrush(Color.FromArgb(
            (byte)245, ink.R, ink.G, ink.B)), 1.1);
        stroke.Freeze();
        // A chip 12 units wide and 18 tall, with three inner bars and five pins 2.4 units apart
        // along the bottom edge.
        dc.DrawRoundedRectangle(chip, stroke,
            new Rect(p.X - 6, p.Y - 9, 12, 18), 1.5, 1.5);
        var pinInk = new SolidColorBrush(Color.FromArgb(
            (byte)235, ink.R, ink.G, ink.B));
        pinInk.Freeze();
        foreach (var py in new[] { -6.0, -1.6, 2.8 })
            dc.DrawRectangle(pinInk, null,
                new Rect(p.X - 4, p.Y + py, 8, 2.2));
        for (int i = -2; i <= 2; i++)
        {
            double x = p.X + i * 2.4;
            dc.DrawLine(stroke, new Point(x, p.Y + 9), new Point(x, p.Y + 11));
        }
    }

    /// <summary>
    /// Подпись потока — точка и текст цвета самого потока.
    /// </summary>
    private void DrawFlowLabel(DrawingContext dc, string text, Point p,
        Color color, bool dark)
    {
        var dot = new SolidColorBrush(Color.FromArgb(dark ? (byte)230 : (byte)235,
            color.R, color.G, color.B));
        dot.Freeze();
        dc.DrawEllipse(dot, null, p, 1.8, 1.8);
        DrawText(dc, text, new Point(p.X + 5.5, p.Y - 5), 8.0,
            new SolidColorBrush(Color.FromArgb(dark ? (byte)235 : (byte)245,
                color.R, color.G, color.B)));
    }

    private void DrawContourLabels(DrawingContext dc, double w, double h, bool dark)
    {
        // A figure made up from CPU load and GPU temperature for display; the other three labels
        // add fixed offsets. Example: load 50 and 60° give 60.2, so the labels read 60, 72, 78 and
        // 68.
        double load = 20 + _cpuLoad * 0.42 + _gpuTemp * 0.32;
        DrawText(dc, $"LOAD {load:0}", new Point(w * 0.135, h * 0.36), 5.8,
            Ink(dark, 0.48));
        DrawText(dc, $"LOAD {load + 12:0}", new Point(w * 0.095, h * 0.70), 5.8,
            Ink(dark, 0.40));
        DrawText(dc, $"LOAD {load + 18:0}", new Point(w * 0.835, h * 0.22), 5.8,
            Ink(dark, 0.40));
        DrawText(dc, $"LOAD {load + 8:0}", new Point(w * 0.735, h * 0.82), 5.8,
            Ink(dark, 0.40));
    }

    // ---------- слои без вектора ----------

    private static void DrawTopScrim(DrawingContext dc, double w, double h, bool dark)
    {
        // затемнение (или осветление) верхней полосы — подписи читаются поверх поля
        var g = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
        };
        // Drawn after the nodes and labels, so the upper 28% of the map is tinted over them too,
        // fading to transparent.
        g.GradientStops.Add(new GradientStop(dark
            ? Color.FromArgb(155, 2, 5, 12)
            : Color.FromArgb(120, 250, 247, 238), 0));
        g.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 1));
        g.Freeze();
        dc.DrawRectangle(g, null, new Rect(0, 0, w, h * 0.28));
    }

    private static void DrawFrame(DrawingContext dc, double w, double h, bool dark)
    {
        var line = new Pen(new SolidColorBrush(dark
            ? Color.FromArgb(28, 190, 226, 234)
            : Color.FromArgb(34, 42, 60, 62)), 0.78);
        line.Freeze();
        // Inset 7 units from each edge; the corner marks below extend 8 units along both sides.
        dc.DrawRectangle(null, line, new Rect(7, 7, w - 14, h - 14));

        // уголки
        var c = new Pen(new SolidColorBrush(dark
            ? Color.FromArgb(54, 200, 232, 238)
            : Color.FromArgb(58, 42, 60, 62)), 0.9);
        c.Freeze();
        const double k = 8;
        dc.DrawLine(c, new Point(7, 7), new Point(7 + k, 7));
        dc.DrawLine(c, new Point(7, 7), new Point(7, 7 + k));
        dc.DrawLine(c, new Point(w - 7, 7), new Point(w - 7 - k, 7));
        dc.DrawLine(c, new Point(w - 7, 7), new Point(w - 7, 7 + k));
        dc.DrawLine(c, new Point(7, h - 7), new Point(7 + k, h - 7));
        dc.DrawLine(c, new Point(7, h - 7), new Point(7, h - 7 - k));
        dc.DrawLine(c, new Point(w - 7, h - 7), new Point(w - 7 - k, h - 7));
        dc.DrawLine(c, new Point(w - 7, h - 7), new Point(w - 7, h - 7 - k));
    }

    private static void DrawVignette(DrawingContext dc, double w, double h, bool dark)
    {
        // The vignette is applied on the dark theme only.
        if (!dark) return;
        var g = new RadialGradientBrush
        {
            Center = new Point(0.5, 0.5),
            GradientOrigin = new Point(0.5, 0.5),
            RadiusX = 0.78,
            RadiusY = 0.84,
        };
        // The centre stays clear out to 55% of the radii, then darkens toward the edges up to
        // alpha 95.
        g.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.55));
        g.GradientStops.Add(new GradientStop(Color.FromArgb(95, 0, 0, 0), 1.0));
        g.Freeze();
        dc.DrawRectangle(g, null, new Rect(0, 0, w, h));
    }

    // ---------- примитивы ----------

    /// <summary>
    /// Надпись с ореолом цвета фона (четыре смещённые копии), чтобы текст
    /// читался поверх любого участка поля.
    /// </summary>
    private void DrawText(DrawingContext dc, string text, Point p, double size,
        Brush brush, Typeface? tf = null)
    {
        // Falls back to Mono when no typeface is given.
        var face = tf ?? Mono;
        // Pixels-per-dip comes from this element's DPI, so text is laid out correctly on high-DPI
        // monitors.
        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var ft = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, face, size, brush, ppd);

        // Reads Theme.IsDark directly rather than taking a dark parameter.
        var halo = Theme.IsDark
            ? new SolidColorBrush(Color.FromArgb(225, 2, 5, 10))
            : new SolidColorBrush(Color.FromArgb(220, 253, 250, 242));
        halo.Freeze();
        foreach (var o in new[]
                 {
                     new Vector(1.0, 0.0), new Vector(-1.0, 0.0),
                     new Vector(0.0, 1.0), new Vector(0.0, -1.0),
                 })
        {
            var outline = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, face, size, halo, ppd);
            // Four one-unit offsets in the halo colour, drawn before the main text, form an
            // outline that separates the letters from the field.
            dc.DrawText(outline, new Point(p.X + o.X, p.Y + o.Y));
        }
        dc.DrawText(ft, p);
    }

    /// <summary>
    /// The alpha is cast by truncation. Example: 0.72 gives 183.
    /// </summary>
    private static Brush Ink(bool dark, double alpha)
    {
        var b = new SolidColorBrush(dark
            ? Color.FromArgb((byte)(alpha * 255), 242, 246, 244)
            : Color.FromArgb((byte)(alpha * 255), 24, 36, 36));
        b.Freeze();
        return b;
    }

    private static Color Blend(Color a, Color b, double t)
    {
        // Clamping t keeps every channel between the two inputs, so the byte casts cannot wrap;
        // the casts truncate rather than round.
        t = Math.Clamp(t, 0, 1);
        return Color.FromRgb(
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
    }

    private static Color Scale(Color c, double f)
    {
        // Used for shading with factors above 1, so ClampByte stops channels from wrapping past
        // 255.
        return Color.FromRgb(ClampByte(c.R * f), ClampByte(c.G * f), ClampByte(c.B * f));
    }

    /// <summary>
    /// Rounds first, then limits to 0..255.
    /// </summary>
    private static byte ClampByte(double v) =>
        (byte)Math.Clamp((int)Math.Round(v), 0, 255);

    private static double Noise(int x, int y)
    {
        // Integer hash of the coordinates; multiplication overflow wraps, since the code runs in
        // the default unchecked context.
        int n = (x * 73856093) ^ (y * 19349663);
        n = (n << 13) ^ n;
        // The + binds tighter than &, so the mask clears the sign bit of the whole sum, and the
        // result lies in [0,1].
        return (n * (n * n * 15731 + 789221) + 1376312589 & 0x7fffffff) / 2147483647.0;
    }

    private static Point Cubic((double X, double Y)[] p, double t, double w, double h)
    {
        double mt = 1 - t;
        // The standard cubic Bézier formula applied to the first four points only, then scaled
        // from fractions to element coordinates.
        double x = mt * mt * mt * p[0].X + 3 * mt * mt * t * p[1].X
                   + 3 * mt * t * t * p[2].X + t * t * t * p[3].X;
        double y = mt * mt * mt * p[0].Y + 3 * mt * mt * t * p[1].Y
                   + 3 * mt * t * t * p[2].Y + t * t * t * p[3].Y;
        return new Point(w * x, h * y);
    }
}
