/*
 * Paints an animated WPF backdrop driven by live system metrics. SetMetrics stores clamped
 * targets, and each OnRender eases the drawn values toward them, advances rotation and phase
 * counters, blits a baked backdrop image, then draws the lens plates, engravings, signal arcs,
 * logomark, tick wedges, rim, sweep and the streaks, sparks and dashes that flow right of the rim.
 * Loaded hooks CompositionTarget.Rendering, whose OnFrame handler only invalidates the visual, at
 * most once every 32 ms and not while suspended, hidden, minimized or too small. BuildRing builds
 * the geometry once per size and places the lens centre far left so only its right edge shows;
 * every rim-relative position goes through Pt and RimX. Colours come from a Skin of frozen brushes
 * and pens per theme, and the static backdrop and plate rings are pre-rendered into a BakeSet
 * cached per theme, with the other theme baked on a worker task.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Obtetec.Core;

namespace Obtetec.Controls;

/// <summary>
/// Animated backdrop: a large lens rim at the left edge with rotating engraved plates, tick rings,
/// CPU / RAM / GPU signal arcs and the logomark, plus light streaks, sparks and network dashes flowing
/// out to the right. Speeds and densities follow the live metrics; the surface repaints at ~30Hz off
/// the composition tick and skips frames while hidden or minimized. Theme changes repaint instantly.
/// </summary>
public class FlowField : FrameworkElement
{
    /// <summary>
    /// NaN by default, which makes DrawMark centre the logomark on the lens centre; any other value
    /// is a fraction of ActualWidth, so 0.25 on a 1200-wide surface puts the mark at x = 300.
    /// </summary>
    public static readonly DependencyProperty MarkAnchorXProperty =
        DependencyProperty.Register(nameof(MarkAnchorX), typeof(double), typeof(FlowField),
            new FrameworkPropertyMetadata(double.NaN,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Same rule as MarkAnchorX, but as a fraction of ActualHeight; NaN falls back to the lens
    /// centre's y.
    /// </summary>
    public static readonly DependencyProperty MarkAnchorYProperty =
        DependencyProperty.Register(nameof(MarkAnchorY), typeof(double), typeof(FlowField),
            new FrameworkPropertyMetadata(double.NaN,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// DrawMark clamps this to at least 0.1 and scales about the mark anchor; values within 0.001
    /// of 1 push no transform at all.
    /// </summary>
    public static readonly DependencyProperty MarkScaleProperty =
        DependencyProperty.Register(nameof(MarkScale), typeof(double), typeof(FlowField),
            new FrameworkPropertyMetadata(1d,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Gates only the two halo ellipses behind the glyph; the orbit, dots and glyph strokes are
    /// drawn regardless.
    /// </summary>
    public static readonly DependencyProperty MarkHaloProperty =
        DependencyProperty.Register(nameof(MarkHalo), typeof(bool), typeof(FlowField),
            new FrameworkPropertyMetadata(true,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public double MarkAnchorX { get => (double)GetValue(MarkAnchorXProperty); set => SetValue(MarkAnchorXProperty, value); }
    public double MarkAnchorY { get => (double)GetValue(MarkAnchorYProperty); set => SetValue(MarkAnchorYProperty, value); }
    public double MarkScale { get => (double)GetValue(MarkScaleProperty); set => SetValue(MarkScaleProperty, value); }
    public bool MarkHalo { get => (bool)GetValue(MarkHaloProperty); set => SetValue(MarkHaloProperty, value); }

    /// <summary>
    /// None of the four colour properties carries AffectsRender or a change callback; they are read
    /// only when a skin or bake is created (Build, BuildRing, RefreshTheme, SchedulePrewarm), so a
    /// new value shows after one of those runs.
    /// </summary>
    public static readonly DependencyProperty AccentColorProperty =
        DependencyProperty.Register(nameof(AccentColor), typeof(Color), typeof(FlowField),
            new FrameworkPropertyMetadata(Color.FromRgb(0x63, 0xE0, 0xFF)));

    public static readonly DependencyProperty Accent2ColorProperty =
        DependencyProperty.Register(nameof(Accent2Color), typeof(Color), typeof(FlowField),
            new FrameworkPropertyMetadata(Color.FromRgb(0x8B, 0x8C, 0xFF)));

    /// <summary>
    /// Feeds the top of the bed gradient; in the dark theme it is first mixed toward the accent and
    /// slightly toward black.
    /// </summary>
    public static readonly DependencyProperty CanvasTopColorProperty =
        DependencyProperty.Register(nameof(CanvasTopColor), typeof(Color), typeof(FlowField),
            new FrameworkPropertyMetadata(Color.FromRgb(0x06, 0x0B, 0x12)));

    /// <summary>
    /// Feeds the bottom of the bed gradient and the base colour of the recessed shade pool under
    /// the lens.
    /// </summary>
    public static readonly DependencyProperty CanvasBottomColorProperty =
        DependencyProperty.Register(nameof(CanvasBottomColor), typeof(Color), typeof(FlowField),
            new FrameworkPropertyMetadata(Color.FromRgb(0x02, 0x05, 0x09)));

    public Color AccentColor { get => (Color)GetValue(AccentColorProperty); set => SetValue(AccentColorProperty, value); }
    public Color Accent2Color { get => (Color)GetValue(Accent2ColorProperty); set => SetValue(Accent2ColorProperty, value); }
    public Color CanvasTopColor { get => (Color)GetValue(CanvasTopColorProperty); set => SetValue(CanvasTopColorProperty, value); }
    public Color CanvasBottomColor { get => (Color)GetValue(CanvasBottomColorProperty); set => SetValue(CanvasBottomColorProperty, value); }

    /// <summary>
    /// _ready turns true at the end of Build and gates theme refreshes; _hooked records whether
    /// OnFrame is attached to CompositionTarget.Rendering, so it is never attached twice.
    /// </summary>
    private bool _ready, _hooked;
    /// <summary>
    /// TickCount64 milliseconds; _lastMs is the previous OnRender time used to derive dt, and
    /// _start is set when the control is hooked.
    /// </summary>
    private long _start, _lastMs;
    /// <summary>
    /// _time is the sum of clamped frame steps in seconds and drives every sine-based oscillation;
    /// _dt keeps the last step so DrawStreaks can ease with it.
    /// </summary>
    private double _time, _sweepPhase, _dt;
    /// <summary>
    /// Plate rotation angles in degrees, fed straight to RotateTransform and accumulated without
    /// wrapping; _rot1 decreases, so its plate counter-rotates.
    /// </summary>
    private double _rot0, _rot1, _rot2;
    private double _markPhase;

    // Live, smoothed metrics.
    private double _cpuT, _memT, _gpuT, _vramT, _tempT, _netT, _procT;
    /// <summary>
    /// Eased values read by the drawing code; the process count starts at 120, so the plates begin
    /// at partial opacity instead of the 0.55 floor.
    /// </summary>
    private double _cpu, _mem, _gpu, _vram, _temp, _net, _proc = 120;

    /// <summary>
    /// Filled once by Build with a fixed seed, so every run produces the same streak and spark
    /// layout.
    /// </summary>
    private readonly Streak[] _streaks = new Streak[StreakCount];
    /// <summary>
    /// Fractional number of streaks currently gated on; DrawStreaks eases it toward a load-driven
    /// rate between 40 and 130.
    /// </summary>
    private double _streakActive = 40;
    private readonly Spark[] _sparks = new Spark[SparkCount];

    // Pre-baked static layer, palette skins and the per-height ring geometry cache.
    private ImageSource? _backdrop;
    /// <summary>
    /// Side length of the square plate bitmaps, (r + 90) * 2 rounded up, used by PlateRect to place
    /// them centred on the lens.
    /// </summary>
    private double _plateSize;
    /// <summary>
    /// One cached bake per theme; each is cleared when the ring is rebuilt or the theme is
    /// refreshed, and EnsureBake re-creates whichever one the current theme needs.
    /// </summary>
    private BakeSet? _bakeDark, _bakeLight;
    /// <summary>
    /// Set while a background bake is running, so SchedulePrewarm never starts a second one;
    /// cleared on the dispatcher when the task ends or fails.
    /// </summary>
    private bool _prewarming;
    /// <summary>
    /// Time of the last InvalidateVisual issued by OnFrame, used for the 32 ms frame cap.
    /// </summary>
    private long _lastPaint;
    /// <summary>
    /// Set through Suspend; it only stops OnFrame from invalidating, and does not stop
    /// layout-triggered renders.
    /// </summary>
    private bool _suspended;

    /// <summary>
    /// Per-streak constants from Build: Y is a fraction of height, Len a fraction of width, Speed a
    /// multiplier on 190 px/s, Phase seeds the vertical wobble and Pos is the travelled distance in
    /// pixels.
    /// </summary>
    private sealed class Streak
    {
        /// <summary>
        /// Pos only grows and is reduced modulo the current span in DrawStreaks, so a resize does
        /// not need to reset it.
        /// </summary>
        public double Y, Speed, Len, Thick, Alpha, Phase, Pos;
        /// <summary>
        /// Hero streaks are drawn 1.6 times thicker with a 30 px head instead of 18 px.
        /// </summary>
        public bool Hero;
    }

    /// <summary>
    /// Y is a fraction of height, Speed multiplies 140 px/s, Phase offsets both horizontal position
    /// and wobble, and Len is the dash length in pixels.
    /// </summary>
    private sealed class Spark
    {
        public double Y, Speed, Phase, Len;
    }

    /// <summary>
    /// Pre-rendered images for one theme at one size: W and H let EnsureBake reject a set baked for
    /// a different size.
    /// </summary>
    private sealed class BakeSet
    {
        public bool Dark;
        public double W, H;
        public ImageSource? Backdrop;
        /// <summary>
        /// Index i holds the rendering of plate geometry i + 1, matching _plateImg and the rotation
        /// counters _rot0.._rot2.
        /// </summary>
        public ImageSource?[] Plates = new ImageSource?[3];
    }

    /// <summary>
    /// A whole palette of frozen brushes and pens built by CreateSkin; because it is self-contained
    /// it can be built on a worker thread for baking, or copied into the live fields by ApplySkin.
    /// </summary>
    private sealed class Skin
    {
        public Brush Bed = Brushes.Black, Vignette = Brushes.Black, Bloom = Brushes.Black,
                     Shade = Brushes.Transparent, RimSpill = Brushes.Transparent;
        public Brush StreakBrush = Brushes.White, BandBrush = Brushes.White;
        public Brush SHead = Brushes.White, STail = Brushes.White, Hot = Brushes.White;
        public Brush GpuHead = Brushes.Gray, MemHead = Brushes.Gray;
        public Brush[] SparkBrush = new Brush[2];
        public Pen SigCpu = new(Brushes.Gray, 1.2), SigMem = new(Brushes.Gray, 1.2),
                   SigGpu = new(Brushes.Gray, 1.2), SigHalo = new(Brushes.Gray, 3.4);
        public Pen Tick = new(Brushes.Gray, 0.6), Tick2 = new(Brushes.Gray, 0.5),
                   Long = new(Brushes.Gray, 0.8), Line = new(Brushes.Gray, 0.75),
                   Engrave = new(Brushes.Gray, 0.6), Engrave2 = new(Brushes.Gray, 0.6),
                   Engrave3 = new(Brushes.Gray, 0.6), Code = new(Brushes.Gray, 2.6),
                   Plate1 = new(Brushes.Gray, 0.6), Plate2 = new(Brushes.Gray, 0.6), Plate3 = new(Brushes.Gray, 0.7);
        public Pen Rim = new(Brushes.White, 1.1), RimWarm = new(Brushes.Wheat, 1.1),
                   RimHalo = new(Brushes.White, 3.2), RimHalo2 = new(Brushes.White, 9),
                   Sweep = new(Brushes.White, 1.4);
        public Pen Cpu = new(Brushes.White, 2.2), Gpu = new(Brushes.Gray, 1.6), Mem = new(Brushes.Gray, 1.1),
                   Bracket = new(Brushes.Gray, 1), Grid = new(Brushes.Gray, 1);
    }

    /// <summary>
    /// Live drawing resources, replaced wholesale by ApplySkin on each theme or geometry change;
    /// the initial values only cover the time before the first skin is applied.
    /// </summary>
    private Brush _bed = Brushes.Black, _vignette = Brushes.Black, _bloom = Brushes.Black, _shade = Brushes.Transparent;
    private Brush _streakBrush = Brushes.White, _bandBrush = Brushes.White, _spill = Brushes.White, _rimSpill = Brushes.Transparent;
    private Brush _scanBrush = Brushes.White, _hot = Brushes.White, _gpuHead = Brushes.Gray, _memHead = Brushes.Gray;
    private readonly Brush[] _sparkBrush = new Brush[2];
    private ImageBrush _grain = new();
    private ImageSource?[] _plateImg = new ImageSource?[3];

    private Brush _sHead = Brushes.White, _sTail = Brushes.White;
    private const int TickWedges = 16;      // radial wedges that make up one full ring
    private Geometry? _tickGeo, _tickGeo2, _longGeo, _circleGeo, _codeGeo,
                     _engraveGeo, _engraveGeo2, _engraveGeo3,
                     _plateGeo1, _plateGeo2, _plateGeo3,
                     _rimGeo, _sweepGeo, _gridGeo, _cpuGeo, _gpuGeo, _memGeo;
    private ImageSource? _crownGlow;
    /// <summary>
    /// Pens for the three signal arcs (CPU, RAM, GPU) and the wide translucent halo drawn under
    /// each of them.
    /// </summary>
    private Pen _sigCpu = new(Brushes.Gray, 1.2), _sigMem = new(Brushes.Gray, 1.2),
                _sigGpu = new(Brushes.Gray, 1.2), _sigHalo = new(Brushes.Gray, 3.6);
    /// <summary>
    /// Smoothed comet-head positions in 0..1 for CPU, RAM and GPU, following the eased metrics at a
    /// rate of 3.0 per second.
    /// </summary>
    private readonly double[] _sigPos = { 0.5, 0.5, 0.5 };
    private Pen _tick = new(Brushes.Gray, 0.6), _tick2 = new(Brushes.Gray, 0.5),
                _long = new(Brushes.Gray, 0.8), _line = new(Brushes.Gray, 0.75),
                _engrave = new(Brushes.Gray, 0.6), _engrave2 = new(Brushes.Gray, 0.6), _engrave3 = new(Brushes.Gray, 0.6),
                _code = new(Brushes.Gray, 2.6), _plate1 = new(Brushes.Gray, 0.6), _plate2 = new(Brushes.Gray, 0.6),
                _plate3 = new(Brushes.Gray, 0.7), _rim = new(Brushes.White, 1.1), _rimWarm = new(Brushes.Wheat, 1.1),
                _rimHalo = new(Brushes.White, 3.2), _rimHalo2 = new(Brushes.White, 9),
                _sweepPen = new(Brushes.White, 1.4);
    private RadialGradientBrush _glint = new();
    private LinearGradientBrush _markBrush = new();
    /// <summary>
    /// Four strokes of the logomark from widest to narrowest; all except the core share the mark
    /// gradient brush.
    /// </summary>
    private Pen _markPen = new(Brushes.White, 6.8), _markGlowPen = new(Brushes.White, 13.5),
                _markAuraPen = new(Brushes.White, 22), _markCorePen = new(Brushes.White, 2);
    private RadialGradientBrush _markHalo = new();
    private LinearGradientBrush _markBeam = new();
    private Pen _orbitPen = new(Brushes.White, 0.9);
    private Brush _orbitDot = Brushes.White;
    private Pen _cpuPen = new(Brushes.White, 2.2), _gpuPen = new(Brushes.Gray, 1.6), _memPen = new(Brushes.Gray, 1.1),
                _bracket = new(Brushes.Gray, 1), _grid = new(Brushes.Gray, 1);
    /// <summary>
    /// Tick rings split into TickWedges angular slices by BuildRadialWedges, so DrawDisc can fade
    /// each slice on its own phase.
    /// </summary>
    private Geometry[] _tickW = new Geometry[TickWedges], _tick2W = new Geometry[TickWedges], _longW = new Geometry[TickWedges];
    /// <summary>
    /// Reset to -1 whenever BuildRing runs.
    /// </summary>
    private int _cpuPct = -1, _gpuPct = -1, _memPct = -1;
    /// <summary>
    /// _gw and _gh record the size the ring was built for, so OnRender rebuilds only when the size
    /// moves by more than half a pixel; _cx, _cy and _r are the lens centre and radius in control
    /// coordinates.
    /// </summary>
    private double _gw, _gh, _cx, _cy, _r;

    public FlowField()
    {
        // ClipToBounds matters because the lens circle, the plate bitmaps and the crown glow
        // extend far beyond the control's left, top and bottom edges.
        SnapsToDevicePixels = true;
        ClipToBounds = true;
        // The frame hook and theme subscription live only while the control is in the visual tree.
        Loaded += (_, _) => Hook();
        Unloaded += (_, _) => Unhook();
    }

    /// <summary>Target metrics (0–100). Values ease in over ~0.4s.</summary>
    public void SetMetrics(double cpu, double mem, double gpu, double vram,
                           double temp, double net, double procs)
    {
        // Only targets are stored here; OnRender eases toward them with a rate of 2.2 per second.
        // CPU, memory, GPU and VRAM clamp to 0–100, temperature to 0–110, network to 0–200 and
        // processes to 0–600.
        _cpuT = Math.Clamp(cpu, 0, 100);
        _memT = Math.Clamp(mem, 0, 100);
        _gpuT = Math.Clamp(gpu, 0, 100);
        _vramT = Math.Clamp(vram, 0, 100);
        _tempT = Math.Clamp(temp, 0, 110);
        _netT = Math.Clamp(net, 0, 200);
        _procT = Math.Clamp(procs, 0, 600);
    }

    /// <summary>
    /// OnRender still runs when WPF invalidates for layout or property changes, so a suspended
    /// control can still repaint once.
    /// </summary>
    public void Suspend(bool suspend) => _suspended = suspend;

    private void Hook()
    {
        // The skin and particle data exist before the first frame, even if Loaded arrives before
        // any render.
        if (!_ready) Build();
        // Removing before adding keeps exactly one handler when Loaded fires more than once, for
        // example after a reparent.
        Theme.Changed -= OnThemeChanged;
        Theme.Changed += OnThemeChanged;
        // Only the theme subscription is refreshed on a repeated Loaded; the Rendering handler and
        // timing stay as they are.
        if (_hooked) return;
        _hooked = true;
        // Resetting _lastMs keeps the first dt after hooking small instead of covering the time
        // spent unloaded.
        _start = Environment.TickCount64;
        _lastMs = _start;
        // Rendering fires once per composition frame; OnFrame decides whether to repaint.
        CompositionTarget.Rendering += OnFrame;
    }

    private void OnThemeChanged()
    {
        // Before the first build there is nothing to repaint; Build picks up the current theme.
        if (!_ready)
            return;
        // RefreshTheme rebuilds the skin and the current-theme bake synchronously and repaints.
        RefreshTheme();
    }

    private void Unhook()
    {
        // Detached on Unloaded so the theme subscription does not outlive the control's time in
        // the tree.
        Theme.Changed -= OnThemeChanged;
        if (!_hooked) return;
        _hooked = false;
        // Without this the control would keep invalidating after leaving the tree.
        CompositionTarget.Rendering -= OnFrame;
    }

    private void Build()
    {
        // The fixed seed makes streak and spark layout identical on every run; the stream is
        // consumed streaks first, then sparks, so changing StreakCount shifts every spark.
        var rng = new Random(409);

        for (int i = 0; i < StreakCount; i++)
        {
            // u is shared by Speed and Len so faster streaks are also longer; squaring it in Speed
            // skews most streaks slow. With u = 0.5, Speed = 0.2 + 0.25 * 1.9 = 0.675 and Len is
            // 0.37 plus up to 0.08.
            double u = rng.NextDouble();
            _streaks[i] = new Streak
            {
                Y = 0.02 + rng.NextDouble() * 0.96,
                Speed = 0.2 + u * u * 1.9,
                Len = 0.14 + u * 0.46 + rng.NextDouble() * 0.08,
                Thick = 0.8 + rng.NextDouble() * 1.0,
                Alpha = 0.08 + rng.NextDouble() * 0.42,
                Phase = rng.NextDouble() * Math.PI * 2,
                Pos = rng.NextDouble() * 1200,
                Hero = rng.NextDouble() > 0.93,
            };
        }
        for (int i = 0; i < SparkCount; i++)
        {
            _sparks[i] = new Spark
            {
                Y = 0.04 + rng.NextDouble() * 0.92,
                Speed = 0.5 + rng.NextDouble() * 1.6,
                Phase = rng.NextDouble() * Math.PI * 2,
                Len = 6 + rng.NextDouble() * 30,
            };
        }

        // At this point _cx, _cy and _r may still be zero because BuildRing has not run; BuildRing
        // re-applies a skin with the real ring values, which the absolute-mapped shade and rim
        // spill brushes depend on.
        bool dark = Theme.IsDark;
        ApplySkin(CreateSkin(dark, _cx, _cy, _r, AccentColor, Accent2Color, CanvasTopColor, CanvasBottomColor));
        // The grain brush must exist before any bake, since BakeNow tiles it over the backdrop.
        BuildGrain();
        _ready = true;
    }

    private static Skin CreateSkin(bool dark, double cx, double cy, double r,
        Color accent, Color accent2, Color canvasTop, Color canvasBottom)
    {
        var s = new Skin();
        // Dark: the canvas colour is mixed 24% toward the accent, then 8% toward black; light: it
        // is mixed 52% toward white. Bottom uses smaller amounts, so the bed shades down the
        // frame.
        var top = dark ? MixColor(MixColor(canvasTop, accent, 0.24), Colors.Black, 0.08)
            : MixColor(canvasTop, Colors.White, 0.52);
        var bottom = dark ? MixColor(MixColor(canvasBottom, accent, 0.14), Colors.Black, 0.06)
            : MixColor(canvasBottom, Colors.White, 0.28);
        // An angle of 90 degrees runs the gradient top to bottom.
        var bed = new LinearGradientBrush(top, bottom, 90);
        bed.Freeze();
        s.Bed = bed;

        // Vignette that deepens the corners so the ring owns the frame.
        s.Vignette = dark
            ? MakeRadial(new Point(0.3, 0.5), 0.94, 1.06,
                (0.3, Color.FromArgb(0, 0, 0, 0)), (0.7, Color.FromArgb(88, 0, 0, 0)), (1, Color.FromArgb(216, 0, 0, 0)))
            : MakeRadial(new Point(0.3, 0.5), 0.94, 1.06,
                (0.3, Color.FromArgb(0, 255, 255, 255)), (0.7, Color.FromArgb(96, 250, 251, 253)), (1, Color.FromArgb(228, 248, 250, 252)));
        // The bloom is a relative-mapped radial brush, so it fills whichever ellipse it is drawn
        // into (r + 30 around the lens in BakeNow).
        var bloomBase = dark ? MixColor(accent, Colors.White, 0.18) : accent;
        s.Bloom = dark
            ? MakeRadial(new Point(0.5, 0.5), 1, 1,
                (0, Color.FromArgb(34, bloomBase.R, bloomBase.G, bloomBase.B)), (0.52, Color.FromArgb(12, bloomBase.R, bloomBase.G, bloomBase.B)),
                (1, Color.FromArgb(0, bloomBase.R, bloomBase.G, bloomBase.B)))
            : MakeRadial(new Point(0.5, 0.5), 1, 1,
                (0, Color.FromArgb(26, bloomBase.R, bloomBase.G, bloomBase.B)), (0.52, Color.FromArgb(10, bloomBase.R, bloomBase.G, bloomBase.B)),
                (1, Color.FromArgb(0, bloomBase.R, bloomBase.G, bloomBase.B)));

        // Dark mixes the bottom colour toward the accent, then 28% toward black; light lifts it
        // 20% toward white.
        var shadeBase = dark ? MixColor(MixColor(canvasBottom, accent, 0.16), Colors.Black, 0.28) : MixColor(canvasBottom, Colors.White, 0.2);
        // Absolute mapping in control coordinates ties this brush to the current lens centre and
        // radius, which is why the skin is rebuilt whenever BuildRing changes them.
        var shade = new RadialGradientBrush
        {
            GradientOrigin = new Point(cx, cy),
            Center = new Point(cx, cy),
            RadiusX = r,
            RadiusY = r,
            MappingMode = BrushMappingMode.Absolute,
        };
        // Recessed glass field: the lens well sits inside a subtly darker pool.
        shade.GradientStops.Add(new GradientStop(
            Color.FromArgb(dark ? (byte)205 : (byte)168, shadeBase.R, shadeBase.G, shadeBase.B), 0.0));
        // The pool stays dense out to 62% of the radius, thins sharply by 93% and is fully
        // transparent at the rim.
        shade.GradientStops.Add(new GradientStop(
            Color.FromArgb(dark ? (byte)158 : (byte)128, shadeBase.R, shadeBase.G, shadeBase.B), 0.62));
        shade.GradientStops.Add(new GradientStop(
            Color.FromArgb(dark ? (byte)52 : (byte)28, shadeBase.R, shadeBase.G, shadeBase.B), 0.93));
        shade.GradientStops.Add(new GradientStop(
            Color.FromArgb(0, shadeBase.R, shadeBase.G, shadeBase.B), 1.0));
        shade.Freeze();
        s.Shade = shade;

        // Fraction of the spill brush radius (r + 46) where the rim sits. With r = 816, revealR =
        // 816 / 862 ≈ 0.947: the brush is clear up to about 0.892 (around 47 px inside the rim),
        // peaks at the rim and fades out at r + 46.
        double revealR = r / (r + 46);
        var rimSpill = new RadialGradientBrush
        {
            GradientOrigin = new Point(cx, cy),
            Center = new Point(cx, cy),
            RadiusX = r + 46,
            RadiusY = r + 46,
            MappingMode = BrushMappingMode.Absolute,
        };
        // Cool spectral flush around the lens bezel — confined to a thin ring just outside the
        // aperture so it lifts the rim without washing the whole frame.
        var cool = MixColor(MixColor(accent, accent2, 0.26), dark ? Colors.White : Colors.Black, dark ? 0.30 : 0.18);
        // Two fully transparent stops keep the inside of the lens untouched; Math.Max stops the
        // second offset going negative when r is very small.
        rimSpill.GradientStops.Add(new GradientStop(Color.FromArgb(0, cool.R, cool.G, cool.B), 0.0));
        rimSpill.GradientStops.Add(new GradientStop(Color.FromArgb(0, cool.R, cool.G, cool.B), Math.Max(0, revealR - 0.055)));
        rimSpill.GradientStops.Add(new GradientStop(Color.FromArgb(dark ? (byte)52 : (byte)40, cool.R, cool.G, cool.B), revealR));
        rimSpill.GradientStops.Add(new GradientStop(Color.FromArgb(0, cool.R, cool.G, cool.B), 1.0));
        rimSpill.Freeze();
        s.RimSpill = rimSpill;

        // Dark lightens the accent 62% toward white and light darkens it 25%, so the streak edge
        // contrasts with either bed.
        var edgeBase = dark ? MixColor(accent, Colors.White, 0.62) : MixColor(accent, Colors.Black, 0.25);
        // Horizontal gradient across each drawn rectangle: almost clear for the first half, then
        // ramping to opaque at the right-hand end.
        var streak = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0.5),
            EndPoint = new Point(1, 0.5),
        };
        streak.GradientStops.Add(new GradientStop(Color.FromArgb(0, edgeBase.R, edgeBase.G, edgeBase.B), 0.0));
        streak.GradientStops.Add(new GradientStop(Color.FromArgb(dark ? (byte)22 : (byte)16, edgeBase.R, edgeBase.G, edgeBase.B), 0.52));
        streak.GradientStops.Add(new GradientStop(Color.FromArgb(dark ? (byte)126 : (byte)104, edgeBase.R, edgeBase.G, edgeBase.B), 0.86));
        streak.GradientStops.Add(new GradientStop(Color.FromArgb(255, edgeBase.R, edgeBase.G, edgeBase.B), 1.0));
        streak.Freeze();
        s.StreakBrush = streak;

        // Streak heads get a stronger mix than tails (70% versus 28% in the dark theme), so the
        // leading end reads brighter.
        var sHeadBase = dark ? MixColor(accent, Colors.White, 0.7) : MixColor(accent, Colors.Black, 0.35);
        var sTailBase = dark ? MixColor(accent, Colors.White, 0.28) : MixColor(accent, Colors.Black, 0.12);
        s.SHead = MakeBrush(Color.FromArgb(dark ? (byte)238 : (byte)215, sHeadBase.R, sHeadBase.G, sHeadBase.B));
        s.STail = MakeBrush(Color.FromArgb(dark ? (byte)112 : (byte)92, sTailBase.R, sTailBase.G, sTailBase.B));
        s.Hot = MakeBrush(dark ? Color.FromArgb(0xF6, 0xF8, 0xFE, 0xFF) : Color.FromArgb(0xF0, 0x12, 0x1C, 0x26));
        s.GpuHead = MakeBrush(dark ? Color.FromArgb(0xB6, 0xD4, 0xE3, 0xEC) : Color.FromArgb(0xC8, 0x2E, 0x3C, 0x4A));
        s.MemHead = MakeBrush(dark ? Color.FromArgb(0x84, 0xAE, 0xBE, 0xCA) : Color.FromArgb(0xA0, 0x4A, 0x5A, 0x68));

        var glintBase = dark ? MixColor(accent, Colors.White, 0.24) : MixColor(accent, Colors.Black, 0.12);
        // Vertical gradient used by DrawBands: clear at the top and bottom edges of each band and
        // faintest colour at its middle.
        var band = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
        };
        band.GradientStops.Add(new GradientStop(Color.FromArgb(0, glintBase.R, glintBase.G, glintBase.B), 0.0));
        band.GradientStops.Add(new GradientStop(Color.FromArgb(dark ? (byte)24 : (byte)14, glintBase.R, glintBase.G, glintBase.B), 0.5));
        band.GradientStops.Add(new GradientStop(Color.FromArgb(0, glintBase.R, glintBase.G, glintBase.B), 1.0));
        band.Freeze();
        s.BandBrush = band;

        // Signal traces: hot core, tinted halo.
        s.SigCpu = MakePen(dark ? Color.FromArgb(0xF2, 0xFF, 0xD2, 0x8A) : Color.FromArgb(0xD7, 0xA8, 0x64, 0x0E), 1.6);
        // Each trace pen has a dark and a light variant with different alpha; the thickness is the
        // same for both themes.
        s.SigMem = MakePen(dark ? Color.FromArgb(0xDC, 0xB9, 0xA7, 0xFF) : Color.FromArgb(0xC8, 0x5E, 0x49, 0xC0), 1.4);
        s.SigGpu = MakePen(dark ? Color.FromArgb(0xE6, 0x6F, 0xE7, 0xFF) : Color.FromArgb(0xD2, 0x0B, 0x6D, 0x8E), 1.5);
        s.SigHalo = MakePen(dark ? Color.FromArgb(0x20, 0xE8, 0xF4, 0xFA) : Color.FromArgb(0x18, 0x48, 0x58, 0x68), 5);

        // The tick, engraving and plate pens differ mainly in alpha, which separates the ring
        // layers by brightness rather than hue.
        s.Tick = MakePen(dark ? Color.FromArgb(0x74, 0xD6, 0xE4, 0xEC) : Color.FromArgb(0x6A, 0x5A, 0x6C, 0x7C), 0.7);
        s.Tick2 = MakePen(dark ? Color.FromArgb(0x3C, 0xA8, 0xBA, 0xC6) : Color.FromArgb(0x3E, 0x6E, 0x80, 0x90), 0.55);
        s.Long = MakePen(dark ? Color.FromArgb(0x9C, 0xEA, 0xF6, 0xFB) : Color.FromArgb(0x96, 0x3A, 0x49, 0x57), 0.8);
        s.Line = MakePen(dark ? Color.FromArgb(0x4A, 0xA6, 0xB6, 0xC2) : Color.FromArgb(0x46, 0x6A, 0x7C, 0x8C), 0.75);
        s.Engrave = MakePen(dark ? Color.FromArgb(0x46, 0xCB, 0xDB, 0xE4) : Color.FromArgb(0x4C, 0x55, 0x67, 0x77), 0.6);
        s.Engrave2 = MakePen(dark ? Color.FromArgb(0x2A, 0x9A, 0xAF, 0xBC) : Color.FromArgb(0x34, 0x6E, 0x80, 0x90), 0.6);
        s.Engrave3 = MakePen(dark ? Color.FromArgb(0x16, 0x7E, 0x94, 0xA4) : Color.FromArgb(0x1E, 0x86, 0x96, 0xA4), 0.6);
        s.Plate1 = MakePen(dark ? Color.FromArgb(0x68, 0xBC, 0xD2, 0xDE) : Color.FromArgb(0x60, 0x62, 0x74, 0x84), 0.85);
        s.Plate2 = MakePen(dark ? Color.FromArgb(0x42, 0x9E, 0xB4, 0xC4) : Color.FromArgb(0x3C, 0x7A, 0x8C, 0x9A), 0.85);
        s.Plate3 = MakePen(dark ? Color.FromArgb(0x74, 0xD2, 0xE4, 0xEE) : Color.FromArgb(0x6C, 0x4C, 0x5E, 0x6E), 0.95);
        s.Code = MakePen(dark ? Color.FromArgb(0x38, 0xCF, 0xE4, 0xEE) : Color.FromArgb(0x34, 0x64, 0x76, 0x86), 2.6);

        // The rim is drawn three times in DrawDisc, widest halo first; RimWarm is overlaid only
        // when temperature passes the warming threshold.
        s.Rim = MakePen(dark ? Color.FromArgb(0xD7, 0xEE, 0xFB, 0xFF) : Color.FromArgb(0xE1, 0x18, 0x24, 0x30), 1.1);
        s.RimWarm = MakePen(dark ? Color.FromArgb(0x96, 0xFF, 0xD6, 0xA6) : Color.FromArgb(0x96, 0xA0, 0x62, 0x30), 1.1);
        s.RimHalo = MakePen(dark ? Color.FromArgb(0x4A, 0x8F, 0xD8, 0xEC) : Color.FromArgb(0x3C, 0x44, 0x58, 0x68), 3.4);
        s.RimHalo2 = MakePen(dark ? Color.FromArgb(0x18, 0x8F, 0xD8, 0xEC) : Color.FromArgb(0x16, 0x44, 0x58, 0x68), 10);
        s.Sweep = MakePen(dark ? Color.FromArgb(0xF0, 0xF6, 0xFE, 0xFF) : Color.FromArgb(0xEB, 0x14, 0x1E, 0x28), 1.4);

        // Gauge pens: CPU is the brightest voice, GPU and RAM softer slates.
        s.Cpu = MakePen(dark ? Color.FromArgb(0xF2, 0xF7, 0xFE, 0xFF) : Color.FromArgb(0xF0, 0x14, 0x1E, 0x28), 2.2);
        // GPU and RAM gauge pens are thinner and lower in alpha than the CPU pen.
        s.Gpu = MakePen(dark ? Color.FromArgb(0xA2, 0xBD, 0xCE, 0xD9) : Color.FromArgb(0xB4, 0x3E, 0x4E, 0x5C), 1.6);
        s.Mem = MakePen(dark ? Color.FromArgb(0x72, 0x97, 0xAA, 0xB8) : Color.FromArgb(0x8C, 0x62, 0x74, 0x84), 1.1);

        // Bracket and grid pens are accent-tinted with low alpha; Grid is drawn only into the
        // baked backdrop.
        var bracketBase = dark ? MixColor(accent, Colors.White, 0.34) : MixColor(accent, Colors.Black, 0.16);
        s.Bracket = MakePen(dark ? Color.FromArgb(0x36, bracketBase.R, bracketBase.G, bracketBase.B) : Color.FromArgb(0x30, bracketBase.R, bracketBase.G, bracketBase.B), 1);
        var gridBase = dark ? MixColor(accent, Colors.White, 0.12) : MixColor(accent, Colors.Black, 0.10);
        s.Grid = MakePen(dark ? Color.FromArgb(0x12, gridBase.R, gridBase.G, gridBase.B) : Color.FromArgb(0x14, gridBase.R, gridBase.G, gridBase.B), 1);

        // Two spark tints, a dim and a bright mix of the accent.
        var sparkDim = dark ? MixColor(accent, Colors.White, 0.32) : MixColor(accent, Colors.Black, 0.12);
        var sparkBright = dark ? MixColor(accent, Colors.White, 0.72) : MixColor(accent, Colors.Black, 0.36);
        // Both themes use alpha 70 for the dim spark brush.
        s.SparkBrush[0] = MakeBrush(Color.FromArgb(dark ? (byte)70 : (byte)70, sparkDim.R, sparkDim.G, sparkDim.B));
        s.SparkBrush[1] = MakeBrush(Color.FromArgb(dark ? (byte)0xB8 : (byte)0xAA, sparkBright.R, sparkBright.G, sparkBright.B));
        return s;
    }

    private void ApplySkin(Skin s)
    {
        // Copies every skin resource into the live fields; mark, glint, orbit and beam brushes are
        // built here from Theme.IsDark at call time, not from the skin.
        _bed = s.Bed;
        _vignette = s.Vignette;
        _bloom = s.Bloom;
        _shade = s.Shade;
        _rimSpill = s.RimSpill;
        _streakBrush = s.StreakBrush;
        _bandBrush = s.BandBrush;
        _sHead = s.SHead;
        _sTail = s.STail;
        _hot = s.Hot;
        _gpuHead = s.GpuHead;
        _memHead = s.MemHead;
        _sparkBrush[0] = s.SparkBrush[0];
        _sparkBrush[1] = s.SparkBrush[1];
        _sigCpu = s.SigCpu;
        _sigMem = s.SigMem;
        _sigGpu = s.SigGpu;
        _sigHalo = s.SigHalo;
        _tick = s.Tick;
        _tick2 = s.Tick2;
        _long = s.Long;
        _line = s.Line;
        _engrave = s.Engrave;
        _engrave2 = s.Engrave2;
        _engrave3 = s.Engrave3;
        _plate1 = s.Plate1;
        _plate2 = s.Plate2;
        _plate3 = s.Plate3;
        _code = s.Code;
        _rim = s.Rim;
        _rimWarm = s.RimWarm;
        _rimHalo = s.RimHalo;
        _rimHalo2 = s.RimHalo2;
        _sweepPen = s.Sweep;
        // Relative-mapped radial glint, brightest at the centre and clear at the edge, with
        // separate dark and light tints.
        var glint = new RadialGradientBrush();
        if (Theme.IsDark)
        {
            glint.GradientStops.Add(new GradientStop(Color.FromArgb(0x40, 0x9F, 0xE2, 0xF4), 0));
            glint.GradientStops.Add(new GradientStop(Color.FromArgb(0x12, 0x9F, 0xE2, 0xF4), 0.5));
            glint.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0x9F, 0xE2, 0xF4), 1));
        }
        else
        {
            glint.GradientStops.Add(new GradientStop(Color.FromArgb(0x2C, 0x1E, 0x6C, 0x8A), 0));
            glint.GradientStops.Add(new GradientStop(Color.FromArgb(0x0C, 0x1E, 0x6C, 0x8A), 0.5));
            glint.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0x1E, 0x6C, 0x8A), 1));
        }
        glint.Freeze();
        _glint = glint;

        // Mark gradient. Dark: spectral blue-white to violet. Light: print blue down to an inky violet.
        var markGrad = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        // The diagonal gradient runs from the glyph's bounding-box top-left to bottom-right, since
        // brushes map to the stroked geometry's bounds by default.
        if (Theme.IsDark)
        {
            markGrad.GradientStops.Add(new GradientStop(Color.FromArgb(0xEB, 0xB4, 0xCC, 0xFF), 0));
            markGrad.GradientStops.Add(new GradientStop(Color.FromArgb(0xEB, 0x62, 0x82, 0xFF), 0.55));
            markGrad.GradientStops.Add(new GradientStop(Color.FromArgb(0xE1, 0x4B, 0x3A, 0xE6), 1));
        }
        else
        {
            markGrad.GradientStops.Add(new GradientStop(Color.FromArgb(0xE1, 0x2E, 0x4C, 0xD8), 0));
            markGrad.GradientStops.Add(new GradientStop(Color.FromArgb(0xD7, 0x53, 0x53, 0xE2), 0.55));
            markGrad.GradientStops.Add(new GradientStop(Color.FromArgb(0xD2, 0x6C, 0x40, 0xCE), 1));
        }
        markGrad.Freeze();
        _markBrush = markGrad;
        // Round caps and joins keep the V's apex and tips soft at the large aura and glow widths.
        var markPen = new Pen(markGrad, 6.8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        markPen.Freeze();
        _markPen = markPen;
        var markGlow = new Pen(markGrad, 13.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        markGlow.Freeze();
        _markGlowPen = markGlow;
        var markAura = new Pen(markGrad, 22) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        markAura.Freeze();
        _markAuraPen = markAura;
        // The core pen is a solid near-white line; DrawMark offsets it up-left as a highlight on
        // the body stroke.
        var corePen = new Pen(new SolidColorBrush(
            Theme.IsDark ? Color.FromArgb(0xE1, 0xF4, 0xFC, 0xFF) : Color.FromArgb(0xE6, 0xF4, 0xFC, 0xFF)),
            2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        corePen.Freeze();
        _markCorePen = corePen;
        // The halo is relative-mapped, so it fits whatever ellipse DrawMark passes, from the 5.5
        // px dot halo to the expanding emission ring.
        var halo = new RadialGradientBrush();
        if (Theme.IsDark)
        {
            halo.GradientStops.Add(new GradientStop(Color.FromArgb(0x70, 0x6C, 0x86, 0xFF), 0));
            halo.GradientStops.Add(new GradientStop(Color.FromArgb(0x26, 0x7A, 0x70, 0xFF), 0.45));
            halo.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0x7A, 0x70, 0xFF), 1));
        }
        else
        {
            halo.GradientStops.Add(new GradientStop(Color.FromArgb(0x50, 0x2E, 0x4C, 0xD8), 0));
            halo.GradientStops.Add(new GradientStop(Color.FromArgb(0x18, 0x4F, 0x39, 0xD6), 0.5));
            halo.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0x4F, 0x39, 0xD6), 1));
        }
        halo.Freeze();
        _markHalo = halo;

        // Orbit bits.
        var orbitPen = new Pen(new SolidColorBrush(
            Theme.IsDark ? Color.FromArgb(0x96, 0x8A, 0xAC, 0xFF) : Color.FromArgb(0x78, 0x33, 0x4F, 0xC4)), 0.9);
        // Shared by the faint full orbit ellipse and the 34 turning arc segments; only the opacity
        // pushed around each draw differs.
        orbitPen.Freeze();
        _orbitPen = orbitPen;
        var orbitDot = new SolidColorBrush(
            Theme.IsDark ? Color.FromArgb(0xE1, 0xAE, 0xC6, 0xFF) : Color.FromArgb(0xD2, 0x2E, 0x44, 0xB4));
        orbitDot.Freeze();
        _orbitDot = orbitDot;

        // Beam colour lifted from the mark gradient.
        var beamGrad = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        // A vertical gradient that is clear at both ends, with its strongest point just below the
        // middle.
        var bc = Theme.IsDark ? Color.FromRgb(0x6C, 0x86, 0xFF) : Color.FromRgb(0x2E, 0x4C, 0xD8);
        beamGrad.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, bc.R, bc.G, bc.B), 0.0));
        beamGrad.GradientStops.Add(new GradientStop(Color.FromArgb(0x12, bc.R, bc.G, bc.B), 0.42));
        beamGrad.GradientStops.Add(new GradientStop(Color.FromArgb(0x1A, bc.R, bc.G, bc.B), 0.58));
        beamGrad.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, bc.R, bc.G, bc.B), 1.0));
        beamGrad.Freeze();
        _markBeam = beamGrad;

        // The gauge pens are assigned last; nothing in ApplySkin reads them, so the order has no
        // effect.
        _cpuPen = s.Cpu;
        _gpuPen = s.Gpu;
        _memPen = s.Mem;
        _bracket = s.Bracket;
        _grid = s.Grid;
    }

    public void RefreshTheme()
    {
        // Before Build nothing is hooked up and Build will read the current theme itself.
        if (!_ready)
            return;
        ApplySkin(CreateSkin(Theme.IsDark, _cx, _cy, _r, AccentColor, Accent2Color, CanvasTopColor, CanvasBottomColor));
        // Both cached bakes are dropped because accent or canvas colours may have changed, not
        // just the theme.
        _bakeDark = _bakeLight = null;
        // EnsureBake re-renders only the current theme synchronously; the opposite one stays null
        // until SchedulePrewarm next runs from BuildRing.
        EnsureBake();
        InvalidateVisual();
    }

    private static Color MixColor(Color a, Color b, double t)
    {
        // Linear interpolation per channel with t clamped to 0..1; the result is opaque because
        // FromRgb drops alpha. Mixing R = 0 toward 255 at t = 0.24 gives Math.Round(61.2) = 61.
        t = Math.Clamp(t, 0, 1);
        return Color.FromRgb(
            (byte)Math.Round(a.R + (b.R - a.R) * t),
            (byte)Math.Round(a.G + (b.G - a.G) * t),
            (byte)Math.Round(a.B + (b.B - a.B) * t));
    }

    private static Pen MakePen(Color c, double t)
    {
        // Frozen pens and brushes are read-only and can be shared across threads, which lets
        // BakeNow build and use skins on a worker task.
        var p = new Pen(new SolidColorBrush(c), t);
        p.Freeze();
        return p;
    }

    private static Brush MakeBrush(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    private static Brush MakeRadial(Point origin, double rx, double ry, params (double, Color)[] stops)
    {
        // Relative mapping is left as default, so origin and radii are fractions of the drawn
        // shape's bounds; the vignette's radii just above and below 1 make it slightly elliptical.
        var b = new RadialGradientBrush { GradientOrigin = origin, Center = origin, RadiusX = rx, RadiusY = ry };
        foreach (var (o, c) in stops) b.GradientStops.Add(new GradientStop(c, o));
        b.Freeze();
        return b;
    }

    private void BuildGrain()
    {
        // Subtle monochrome specks at varying opacity, tiled over the backdrop.
        const int gs = 96;
        // A 96 x 96 tile at 96 DPI maps one pixel to one device-independent unit, so the Viewport
        // below matches the bitmap exactly.
        var wb = new WriteableBitmap(gs, gs, 96, 96, PixelFormats.Bgra32, null);
        var bytes = new byte[gs * gs * 4];
        // A fixed seed gives the same grain on every run.
        var rng = new Random(57);
        for (int i = 0; i < gs * gs; i++)
        {
            // Blue, green and red get the same random value, so each speck is grey; Bgra32 keeps
            // colour and alpha independent.
            byte v = (byte)rng.Next(0, 256);
            bytes[i * 4] = bytes[i * 4 + 1] = bytes[i * 4 + 2] = v;
            // Next(0, 0xFF) excludes 255, so alpha ranges from 0 to 254.
            bytes[i * 4 + 3] = (byte)rng.Next(0, 0xFF);
        }
        wb.WritePixels(new Int32Rect(0, 0, gs, gs), bytes, gs * 4, 0);
        // Absolute viewport units make the tile repeat every 96 units in drawing space,
        // independent of the size of the rectangle it fills.
        _grain = new ImageBrush(wb)
        {
            TileMode = TileMode.Tile,
            Stretch = Stretch.None,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, gs, gs),
        };
        _grain.Freeze();
    }

    // ---------- Geometry ----------

    private Point Pt(double ang, double r) => new(_cx + Math.Cos(ang) * r, _cy + Math.Sin(ang) * r);

    /// <summary>
    /// TickCount, TickCount2 and LongTickCount are ticks across the visible half circle, not the
    /// full circle.
    /// </summary>
    private const int TickCount = 760;
    private const int TickCount2 = 320;
    private const int LongTickCount = 24;
    /// <summary>
    /// StreakCount also bounds the eased active count in DrawStreaks, which clamps to 130.
    /// </summary>
    private const int StreakCount = 130;
    private const int SparkCount = 60;
    private const int CodeCount = 170;

    private void BuildRing(double w, double h)
    {
        // Records the size so OnRender can detect the next resize and EnsureBake can match cached
        // sets against it.
        _gw = w;
        _gh = h;
        _cy = h * 0.5;
        // The radius is 1.36 times the height, so the circle spans well beyond the top and bottom
        // edges. With h = 600 and w = 1200: _r = 816 and _cx = 366 − 816 = −450, putting the rim
        // at x = 366 on the centre line and about x = 309 at the top edge.
        _r = h * 1.36;
        // The lens centre sits far left of the surface so only its right-hand rim shows.
        _cx = w * 0.305 - _r;

        // Radial tick threads: 0.6pt micro-ticks and an inner band of 0.5pt ticks.
        var tg = new StreamGeometry();
        using (var ctx = tg.Open())
            for (int i = 0; i < TickCount; i++)
            {
                // The angles run from −π/2 (straight up, since y grows downward) through 0 (right)
                // toward +π/2 (down), covering the visible right half of the circle.
                double a = -1.5708 + 3.1416 * i / TickCount;
                // The tick's angle in degrees along the half circle, modulo 15, groups ticks into
                // 12 bands of 15 degrees. For i = 55 it is 13.03 and the tick is kept; for i = 56
                // it is 13.26 and the tick is dropped.
                double cycle = 180.0 * i / TickCount % 15.0;
                if (cycle >= 13.2) continue; // 12% gap between wedges
                double len = 2.8;
                // Figures are unfilled and unclosed, so each tick is a single stroked line
                // pointing inward from 2 px inside the rim.
                ctx.BeginFigure(Pt(a, _r - 2.0), false, false);
                ctx.LineTo(Pt(a, _r - 2.0 - len), true, true);
            }
        tg.Freeze();
        _tickGeo = tg;

        // Second, sparser tick band 11 px inside the rim with a slightly wider gap (13 of each 15
        // degrees drawn).
        var tg2 = new StreamGeometry();
        using (var ctx2 = tg2.Open())
            for (int i = 0; i < TickCount2; i++)
            {
                double a = -1.5708 + 3.1416 * i / TickCount2;
                double cycle = 180.0 * i / TickCount2 % 15.0;
                if (cycle >= 13) continue;
                double len = 2.0;
                ctx2.BeginFigure(Pt(a, _r - 11), false, false);
                ctx2.LineTo(Pt(a, _r - 11 - len), true, true);
            }
        tg2.Freeze();
        _tickGeo2 = tg2;

        // 24 index ticks at 7.5-degree spacing; every fourth one is longer.
        var lg = new StreamGeometry();
        using (var ctx3 = lg.Open())
            for (int i = 0; i < LongTickCount; i++)
            {
                double a = -1.5708 + 3.1416 * i / LongTickCount;
                double len = i % 4 == 0 ? 26 : 16; // Primary step = 26pt, others = 16pt
                ctx3.BeginFigure(Pt(a, _r - 1), false, false);
                ctx3.LineTo(Pt(a, _r - 1 - len), true, true);
            }
        lg.Freeze();
        _longGeo = lg;

        // The wedge arrays repeat the same tick rules as the single geometries above, with
        // negative lengths pointing inward, so each ring can be faded slice by slice.
        _tickW = BuildRadialWedges(_r - 2, -2.8, TickCount, 0, 0, TickWedges, 15, 13.2);
        _tick2W = BuildRadialWedges(_r - 11, -2, TickCount2, 0, 0, TickWedges, 15, 13);
        // Here every fourth tick gets −16 + −10 = −26 px and the rest −16 px, matching the primary
        // and secondary lengths of _longGeo.
        _longW = BuildRadialWedges(_r - 1, -16, LongTickCount, 4, -10, TickWedges);

        // Engraved specimen rungs: stepped tick groups on several annular bands, sparser than
        // the micro-ticks so they read as machined index marks rather than another circle.
        _engraveGeo = BuildEngraving(-1.5708, 3.1416, new[] { _r - 26, _r - 44, _r - 62 },
            slots: 138, fill: 0.62, lines: 3, segLen: 9);
        // The three engraving sets get progressively fewer slots and longer segments moving toward
        // the centre: 138, 104 and 68 slots across the half circle.
        _engraveGeo2 = BuildEngraving(-1.5708, 3.1416, new[] { _r - 82, _r - 100 },
            slots: 104, fill: 0.50, lines: 4, segLen: 16);
        _engraveGeo3 = BuildEngraving(-1.5708, 3.1416, new[] { _r - 124, _r - 152, _r - 190 },
            slots: 68, fill: 0.42, lines: 5, segLen: 24);

        // Astrolabe plates: long jagged dash arcs with periodic gaps, turned at distinct rates.
        _plateGeo1 = BuildPlate(_r, 44, 118, step: 15, 4, 9, 1);      // fine jagged mesh
        _plateGeo2 = BuildPlate(_r, 118, 196, step: 17, 5, 14, 2);
        _plateGeo3 = BuildPlate(_r, 196, _r - 30, step: 19, 6, 22, 3); // heavier dash stars

        // Guide arc just inside the rim.
        var cg = new StreamGeometry();
        using (var ctx4 = cg.Open())
        {
            // A single guide radius 22 px inside the rim.
            var mrs = new[] { _r - 22 };
            foreach (var mr in mrs)
            {
                bool first = true;
                // CodeCount + 1 points give CodeCount segments from top to bottom of the half
                // circle.
                for (int i = 0; i <= CodeCount; i++)
                {
                    var p = Pt(-1.5708 + 3.1416 * i / CodeCount, mr);
                    if (first) { ctx4.BeginFigure(p, false, false); first = false; }
                    else ctx4.LineTo(p, true, true);
                }
            }
        }
        cg.Freeze();
        _circleGeo = cg;
        // Dashed code band inside the rim.
        var xg = new StreamGeometry();
        using (var ctx5 = xg.Open())
            for (int i = 0; i < CodeCount; i++)
            {
                if (i % 3 == 0) continue; // 66% drawn segments
                double a = -1.5708 + 3.1416 * i / (double)CodeCount;
                // Each code dash covers 0.010164 radians along the arc, which is roughly 8 px at r
                // = 816.
                double len = 0.010164;
                ctx5.BeginFigure(Pt(a, _r - 34), false, false);
                ctx5.LineTo(Pt(a + len, _r - 34), true, true);
            }
        xg.Freeze();
        _codeGeo = xg;
        var rg = new StreamGeometry();
        using (var ctx6 = rg.Open())
        {
            bool first = true;
            // The rim is a 260-segment polyline over the visible half circle.
            for (int i = 0; i <= 260; i++)
            {
                var p = Pt(-1.5708 + 3.1416 * i / 260, _r);
                if (first) { ctx6.BeginFigure(p, false, false); first = false; }
                else ctx6.LineTo(p, true, true);
            }
        }
        rg.Freeze();
        _rimGeo = rg;

        // The crown glow is a fixed 600 px image, independent of the ring size; DrawDisc centres
        // it on the lens centre.
        _crownGlow = BuildCrownGlow(600);

        // Phosphor sweep: a short arc just outside the rim, rotated each frame.
        var vg = new StreamGeometry();
        using (var ctx7 = vg.Open())
        {
            bool first = true;
            for (int i = 0; i <= TickWedges; i++)
            {
                // The sweep is a 0.28-radian arc 5 px outside the rim, centred on angle 0 (the
                // rim's right-most point); DrawDisc rotates it into place.
                var p = Pt(-0.14 + 0.28 * i / TickWedges, _r + 5);
                if (first) { ctx7.BeginFigure(p, false, false); first = false; }
                else ctx7.LineTo(p, true, true);
            }
        }
        vg.Freeze();
        _sweepGeo = vg;

        // Background grid lines, anchored to window space.
        var gg = new StreamGeometry();
        using (var ctx8 = gg.Open())
        {
            // Grid lines are 44 px apart horizontally and 22 px apart vertically, starting at the
            // control's top-left, and are baked into the backdrop.
            for (double x = 0; x < w; x += 44)
            {
                ctx8.BeginFigure(new Point(x, 0), false, false);
                ctx8.LineTo(new Point(x, h), true, true);
            }
            for (double y = 0; y < h; y += 22)
            {
                ctx8.BeginFigure(new Point(0, y), false, false);
                ctx8.LineTo(new Point(w, y), true, true);
            }
        }
        gg.Freeze();
        _gridGeo = gg;

        // Nulled geometries and −1 sentinels are rebuilt by later code against the new radius.
        _cpuGeo = _gpuGeo = _memGeo = null;
        _memPct = _gpuPct = _cpuPct = -1;
        // Both bakes depend on the geometry and size, so neither can be reused after a rebuild.
        _bakeDark = _bakeLight = null;
        _plateSize = Math.Ceiling((_r + 90) * 2); // plate images keep a 90pt margin around the rim
        // The skin is re-created because the shade and rim spill brushes are tied to the new
        // centre and radius.
        ApplySkin(CreateSkin(Theme.IsDark, _cx, _cy, _r, AccentColor, Accent2Color, CanvasTopColor, CanvasBottomColor));
        // The current theme is baked synchronously so the next draw has a backdrop;
        // SchedulePrewarm then bakes the other theme on a worker task.
        EnsureBake();
        SchedulePrewarm();
    }

    // Bakes the set for the current theme; the opposite theme is baked in the background
    // (SchedulePrewarm) so a later toggle is cheap.
    private void EnsureBake()
    {
        // A cached set is reused only when its size is within half a pixel of the current ring
        // size; otherwise the current theme is re-baked synchronously.
        bool dark = Theme.IsDark;
        var set = dark ? _bakeDark : _bakeLight;
        if (set == null || Math.Abs(set.W - _gw) > 0.5 || Math.Abs(set.H - _gh) > 0.5)
        {
            set = BakeNow(dark, _gw, _gh, _cx, _cy, _r,
                AccentColor, Accent2Color, CanvasTopColor, CanvasBottomColor);
            if (dark)
                _bakeDark = set;
            else
                _bakeLight = set;
        }
        // Copies the chosen set into the live fields that OnRender and DrawDisc draw.
        _backdrop = set.Backdrop;
        for (int i = 0; i < 3; i++) _plateImg[i] = set.Plates[i];
    }

    /// <summary>
    /// Backdrop + baked plate assets for the given theme and geometry. Only reads the frozen
    /// geometries and grain, so it can run off the UI thread (see <see cref="SchedulePrewarm"/>).
    /// </summary>
    private BakeSet BakeNow(bool dark, double w, double h, double cx, double cy, double r,
        Color accent, Color accent2, Color canvasTop, Color canvasBottom)
    {
        // The skin is built here from the parameters, so no dependency property or live field is
        // read apart from the frozen geometries and grain.
        var s = CreateSkin(dark, cx, cy, r, accent, accent2, canvasTop, canvasBottom);
        // Same value as _plateSize; with r = 816 the plate bitmaps are 1812 px square.
        double size = Math.Ceiling((r + 90) * 2);
        var set = new BakeSet { Dark = dark, W = w, H = h };

        // The backdrop: bed, grid, radial bloom/shade, rim spill, vignette and modest film grain.
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // Draw order matters: bed, then grid, then bloom and shade over the lens, rim spill,
            // vignette over everything, and grain at 4% on top.
            dc.DrawRectangle(s.Bed, null, new Rect(0, 0, w, h));
            if (_gridGeo != null) dc.DrawGeometry(null, s.Grid, _gridGeo);
            dc.DrawEllipse(s.Bloom, null, new Point(cx, cy), r + 30, r + 30);
            dc.DrawEllipse(s.Shade, null, new Point(cx, cy), r, r);
            dc.DrawEllipse(s.RimSpill, null, new Point(cx, cy), r + 46, r + 46);
            dc.DrawRectangle(s.Vignette, null, new Rect(0, 0, w, h));
            dc.PushOpacity(0.04);
            dc.DrawRectangle(_grain, null, new Rect(0, 0, w, h));
            dc.Pop();
        }
        // Math.Max keeps the render target at least 1 x 1; sizes round up, so partial pixels are
        // covered.
        var backdrop = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(w)), Math.Max(1, (int)Math.Ceiling(h)),
            96, 96, PixelFormats.Pbgra32);
        backdrop.Render(dv);
        backdrop.Freeze();
        set.Backdrop = backdrop;

        // Each plate dash arc baked once onto a square RT, drawn survey-centred so the runtime
        // composite is a rotated image draw rather than a fresh polyline per frame.
        var geos = new[] { _plateGeo1, _plateGeo2, _plateGeo3 };
        // The pens pair with the geometries index by index: plate 1 with Plate3, plate 2 with
        // Plate1 and plate 3 with Plate2.
        var pens = new[] { s.Plate3, s.Plate1, s.Plate2 };
        for (int i = 0; i < 3; i++)
        {
            if (geos[i] == null) continue;
            var g = new DrawingVisual();
            using (var dc = g.RenderOpen())
            {
                // Shifting by size / 2 − centre moves the lens centre to the bitmap's middle, so
                // PlateRect can put it back and RotateTransform can turn it about its centre.
                dc.PushTransform(new TranslateTransform(size / 2 - cx, size / 2 - cy));
                dc.DrawGeometry(null, pens[i], geos[i]);
                dc.Pop();
            }
            // Only rings within r + 90 of the centre fit in the bitmap; the outermost plate ring
            // ends 30 px inside the rim, well within that margin.
            var plate = new RenderTargetBitmap((int)size, (int)size, 96, 96,
                PixelFormats.Pbgra32);
            plate.Render(g);
            plate.Freeze();
            set.Plates[i] = plate;
        }
        return set;
    }

    private void SchedulePrewarm()
    {
        // Skipped when a bake is already running, when no ring has been built yet, or when the
        // other theme's set already exists.
        if (_prewarming || _gw <= 1 || _gh <= 1) return;
        // The target is the opposite theme, the one the user would toggle to.
        bool dark = !Theme.IsDark;
        if (dark ? _bakeDark != null : _bakeLight != null) return;

        _prewarming = true;
        // Every input is copied to locals on the UI thread, because dependency properties and the
        // live ring fields are read only here and the task must see one consistent snapshot.
        double w = _gw, h = _gh, cx = _cx, cy = _cy, r = _r;
        var accent = AccentColor;
        var accent2 = Accent2Color;
        var canvasTop = CanvasTopColor;
        var canvasBottom = CanvasBottomColor;
        // BakeNow runs on a thread-pool task; only its result is handed back through the
        // dispatcher.
        Task.Run(() =>
        {
            try
            {
                var baked = BakeNow(dark, w, h, cx, cy, r, accent, accent2, canvasTop, canvasBottom);
                // Applied on the UI thread so the cache fields are written on the same thread that
                // reads them in EnsureBake.
                Dispatcher.BeginInvoke(() =>
                {
                    _prewarming = false;
                    if (Math.Abs(w - _gw) > 0.5 || Math.Abs(h - _gh) > 0.5) return; // resized meanwhile
                    if (dark) _bakeDark = baked; else _bakeLight = baked;
                });
            }
            catch
            {
                // Deferred bake failed — release the guard so a later resize / theme toggle can retry.
                Dispatcher.BeginInvoke(() => _prewarming = false);
            }
        });
    }

    /// <summary>
    /// The square that holds the plate bitmaps, centred on the lens centre; all three plates share
    /// it and differ only by rotation.
    /// </summary>
    private Rect PlateRect() => new(_cx - _plateSize / 2, _cy - _plateSize / 2, _plateSize, _plateSize);

    /// <summary>Dash/gap stipple arc on a radius — long jagged specimens, not uniform dots.</summary>
    private Geometry BuildPlate(double r, double rIn, double rOut, double step, double dashMin, double dashMax, int seed)
    {
        // The seed scaled by 977 gives each plate its own stable dash pattern; rings step outward
        // from rIn by step until they pass rOut.
        var g = new StreamGeometry();
        var rng = new Random(seed * 977);
        using (var ctx = g.Open())
            for (double d = rIn; d <= rOut; d += step)
            {
                // About one dash slot per 17 px of circumference, with at least 8. At d = 44: 2π ·
                // 44 / 17 ≈ 16.3, giving 16 slots.
                int n = Math.Max(8, (int)(Math.PI * 2 * d / 17));
                for (int i = 0; i < n; i++)
                {
                    // Around 42% of the slots are left empty, which makes the rings look broken
                    // rather than regular.
                    if (rng.NextDouble() < 0.42) continue;
                    // Plates cover the full circle from −π to π because they are rotated, and a
                    // small random jitter staggers the dashes.
                    double a = -Math.PI + Math.PI * 2 * i / n + rng.NextDouble() * 0.02;
                    // A dash length in pixels divided by the radius gives its angle in radians, so
                    // dashes keep their pixel length on every ring.
                    double len = (dashMin + rng.NextDouble() * (dashMax - dashMin)) / d;
                    ctx.BeginFigure(Pt(a, d), false, false);
                    ctx.LineTo(Pt(a + len, d), true, true);
                }
            }
        g.Freeze();
        return g;
    }

    private Geometry BuildEngraving(double a0, double span, double[] radii, int slots, double fill, int lines, double segLen)
    {
        // Every listed radius gets the same slot pattern; each slot is one equal share of the
        // span.
        var g = new StreamGeometry();
        using (var ctx = g.Open())
            foreach (var r in radii)
                for (int s = 0; s < slots; s++)
                {
                    double start = a0 + span * s / slots;
                    double width = span / slots;
                    if (s % 4 == 0) continue; // widened matrix gap
                    for (int l = 0; l < lines; l++)
                    {
                        // A diagonal skip: the missing line shifts by one slot per sub-line,
                        // giving a staggered matrix look.
                        if ((s + l) % 5 == 0) continue;
                        // Sub-lines step 2.4 px outward from the band radius.
                        double rr = r + l * 2.4;
                        // The dash starts at the slot's margin, (1 − fill) / 2 of the slot width;
                        // its length is a fraction of fill, so it does not reach the far margin.
                        double from = start + width * (1 - fill) * 0.5;
                        ctx.BeginFigure(Pt(from, rr), false, false);
                        // Every third slot draws 80% of the fill width and the others 45%, which
                        // gives the stepped rhythm.
                        ctx.LineTo(Pt(from + width * fill * (s % 3 == 0 ? 0.8 : 0.45), rr), true, true);
                    }
                }
        g.Freeze();
        return g;
    }

    /// <summary>Tick geometry split into per-wedge StreamGeometry arrays so each wedge can fade on its own.</summary>
    private Geometry[] BuildRadialWedges(double radius, double baseLen, int count, int longEvery,
        double longLen, int wedges, double gapCycle = 0, double gapOn = 0)
    {
        // Each wedge scans all count ticks and keeps those whose angle falls in its own half-open
        // range, so every tick lands in exactly one wedge. With 760 ticks and 16 wedges that is
        // about 47 per wedge before gaps are applied.
        var result = new Geometry[wedges];
        for (int w = 0; w < wedges; w++)
        {
            // The wedge bounds split the same −π/2..π/2 half circle that the tick angles use, so
            // the two stay aligned.
            double a0 = -1.5708 + 3.1416 * w / wedges;
            double a1 = -1.5708 + 3.1416 * (w + 1) / wedges;
            var g = new StreamGeometry();
            using (var ctx = g.Open())
                for (int i = 0; i < count; i++)
                {
                    double a = -1.5708 + 3.1416 * i / count;
                    if (a < a0 || a >= a1) continue;
                    double cycle = 180.0 * i / count;
                    // The same degree-based gap rule as BuildRing; a gapCycle of 0 disables gaps,
                    // as for the long ticks.
                    if (gapCycle > 0 && cycle % gapCycle >= gapOn) continue;
                    // The extra length applies when i is a multiple of longEvery, and is added to
                    // baseLen. Negative values point the tick toward the centre.
                    double len = baseLen + (longEvery > 0 && i % longEvery == 0 ? longLen : 0);
                    ctx.BeginFigure(Pt(a, radius), false, false);
                    ctx.LineTo(Pt(a, radius + len), true, true);
                }
            g.Freeze();
            result[w] = g;
        }
        return result;
    }

    /// <summary>Static under-lens cool glow, drawn per-frame without breathing brightness.</summary>
    private static ImageSource BuildCrownGlow(int size)
    {
        // The glow is clear across the inner 72% of the radius and forms a thin bright ring near
        // the edge.
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            var b = new RadialGradientBrush();
            b.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), 0.0));
            b.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0xBE, 0xE1, 0xFF), 0.72));
            b.GradientStops.Add(new GradientStop(Color.FromArgb(0x12, 0x96, 0xC8, 0xFF), 0.83));
            b.GradientStops.Add(new GradientStop(Color.FromArgb(0x28, 0xE1, 0xF2, 0xFF), 0.925));
            b.GradientStops.Add(new GradientStop(Color.FromArgb(0x0E, 0xFF, 0xFF, 0xFF), 0.985));
            b.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), 1.0));
            b.Freeze();
            // The ellipse fills the whole bitmap, so the glow's bright ring sits just inside the
            // image's edge.
            double o = size / 2.0;
            dc.DrawEllipse(b, null, new Point(o, o), o, o);
        }
        // Rendered once and frozen, so each frame draws a cached image instead of a six-stop
        // radial gradient.
        var rt = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        rt.Render(dv);
        rt.Freeze();
        return rt;
    }

    /// <summary>Gauge arc of an arbitrary radius sweeping clockwise from 12 o'clock, proportional to pct.</summary>
    private Geometry? ProgressArc(double r, double pct)
    {
        // Returns nothing below 1% instead of building an empty figure.
        if (pct < 1) return null;
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            // About 1.5 segments per percent, with at least 8. At 50%, steps = 75.
            int steps = Math.Max(8, (int)(150 * pct / 100));
            bool first = true;
            for (int i = 0; i <= steps; i++)
            {
                // The sweep starts at −π/2 (top) and advances by pct% of π, so 100% reaches the
                // bottom; at 50% it ends at angle 0, the right-most point.
                var p = Pt(-1.5708 + Math.PI * (pct / 100) * i / steps, r);
                if (first) { ctx.BeginFigure(p, false, false); first = false; }
                else ctx.LineTo(p, true, true);
            }
        }
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Three signal arcs (CPU, RAM, GPU) inside the rim, each with a breathing halo and a comet
    /// head that drifts toward its metric's position.
    /// </summary>
    private void DrawSignals(DrawingContext dc)
    {
        // Order k: 0 is CPU, 1 is RAM, 2 is GPU; radius, opacity and phase all derive from k.
        for (int k = 0; k < 3; k++)
        {
            var p = k == 1 ? _sigMem : k == 0 ? _sigCpu : _sigGpu;
            double r = _r - 50 - k * 56;     // inside the engraved bands
            double wMul = k == 1 ? 0.6 : k == 0 ? 0.72 : 0.68;
            double yMul = k == 1 ? 0.78 : k == 0 ? 0.92 : 0.88;

            // The arc is rebuilt each frame at the radius for k, spanning the visible half circle
            // in 240 segments.
            var arc = new StreamGeometry();
            using (var ctx = arc.Open())
            {
                bool first = true;
                for (int i = 0; i <= 240; i++)
                {
                    double a = -1.5708 + 3.1416 * i / 240;
                    var point = Pt(a, r);
                    if (first) { ctx.BeginFigure(point, false, false); first = false; }
                    else ctx.LineTo(point, true, true);
                }
            }
            arc.Freeze();
            // Slow breathing between 0.72 and 1.0, offset per signal so the three do not pulse
            // together.
            double breathe = 0.86 + 0.14 * Math.Sin(_time * 0.62 + k * 2.0);
            dc.PushOpacity(wMul * 0.34 * breathe);
            dc.DrawGeometry(null, _sigHalo, arc);
            dc.Pop();
            dc.PushOpacity(wMul * breathe);
            dc.DrawGeometry(null, p, arc);
            dc.Pop();

            // Comet pulse: drifts toward the metric's position with a slight autonomous wobble.
            double mid = -0.31 + 0.62 * Math.Clamp(_sigPos[k], 0, 1);
            // Periods of 5.6, 7.4 and 9.2 seconds set how fast each head's brightness pulses.
            double pulsePeriod = 5.6 + k * 1.8;
            double phase = _time * (Math.PI * 2 / pulsePeriod) + k * 1.9;
            // The head angle swings around mid by up to ±0.125 radians. mid itself maps position 0
            // to −0.31 and 1 to +0.31 radians, so 50% load sits level with the lens centre.
            double pos = mid + 0.100 * Math.Sin(_time * 0.55 + k * 1.8)
                             + 0.025 * Math.Sin(_time * 1.3 + k * 2.4);
            // Head brightness varies between 0.72 and 1.0.
            double pulseAlpha = 0.72 + 0.28 * (Math.Sin(phase + 1.2) * 0.5 + 0.5);
            const int comet = 5;
            // Tail segments are drawn from the farthest to the nearest, each 0.016 radians long,
            // trailing behind the head toward smaller angles.
            for (int i = comet; i >= 1; i--)
            {
                double b = pos - i * 0.016, a = pos - (i - 1) * 0.016;
                var tail = new StreamGeometry();
                using (var ctx = tail.Open())
                {
                    ctx.BeginFigure(Pt(b, r), false, false);
                    ctx.LineTo(Pt(a, r), true, true);
                }
                tail.Freeze();
                // Opacity grows toward the head: segment 5 gets 1/6 and segment 1 gets 5/6, both
                // times 0.85 and the signal's weight.
                dc.PushOpacity(wMul * (1 - (double)i / (comet + 1)) * 0.85 * pulseAlpha);
                dc.DrawGeometry(null, p, tail);
                dc.Pop();
            }

            // The head is three concentric dots, 6.5, 3.4 and 1.9 px, brightest at the centre.
            var head = Pt(pos, r);
            dc.PushOpacity(0.20 * pulseAlpha);
            dc.DrawEllipse(p.Brush, null, head, 6.5, 6.5);
            dc.Pop();
            dc.PushOpacity(0.46 * pulseAlpha);
            dc.DrawEllipse(p.Brush, null, head, 3.4, 3.4);
            dc.Pop();
            dc.PushOpacity(yMul * pulseAlpha);
            dc.DrawEllipse(p.Brush, null, head, 1.9, 1.9);
            dc.Pop();
        }
    }

    /// <summary>
    /// The logomark: a curved "V" drawn in layered aura, glow, body and core strokes, under a
    /// tilted orbital ring of phosphor segments and a soft halo, all breathing on a 4.4s cycle.
    /// </summary>
    private void DrawMark(DrawingContext dc)
    {
        // comp is a cosine with a 4.4-second period that swings from 1 to 0 and back. heat goes
        // from 0.32 to 1.0 and breath from 0.984 to 1.018, so the mark swells by about 3% at peak.
        double comp = 0.5 + 0.5 * Math.Cos(_time * (Math.PI * 2 / 4.4));
        double heat = 0.32 + 0.68 * comp;
        double breath = 0.984 + 0.034 * comp;
        // MarkScale is read once into markScale, so the conditional push here and the conditional pop at
        // the end always agree.
        double markScale = Math.Max(0.1, MarkScale);
        // A NaN anchor uses the lens centre; otherwise the anchor fraction is multiplied by the
        // current actual size.
        double cx = double.IsNaN(MarkAnchorX) ? _cx : MarkAnchorX * ActualWidth;
        double cy = double.IsNaN(MarkAnchorY) ? _cy : MarkAnchorY * ActualHeight;
        // The orbit ellipse is tilted by −0.42 radians, about 24 degrees, raising its right-hand
        // side.
        const double ma = -0.42;
        double cr = Math.Cos(ma), sr = Math.Sin(ma);

        // Scaling is about the anchor point, so the mark grows in place instead of drifting.
        if (Math.Abs(markScale - 1) > 0.001) dc.PushTransform(new ScaleTransform(markScale, markScale, cx, cy));

        // Local helpers place points relative to the anchor, scaled by the breath factor.
        double X(double dx) => cx + dx * breath;
        double Y(double dy) => cy + dy * breath;
        Point O(double a)
        {
            // A point on a 48 x 20 ellipse is rotated by the tilt and scaled. At a = 0 it lands at
            // about (+43.8, −19.6) from the anchor.
            double dx = Math.Cos(a) * 48, dy = Math.Sin(a) * 20;
            return new Point(cx + (dx * cr - dy * sr) * breath, cy + (dx * sr + dy * cr) * breath);
        }

        // Soft blue star-bed halo.
        if (_markHalo != null && MarkHalo)
        {
            // Halo opacity moves between 0.16 and 0.42 with the breathing cycle.
            dc.PushOpacity(0.16 + 0.26 * comp);
            dc.DrawEllipse(_markHalo, null, new Point(cx, cy),
                (46 + 6 * comp) * breath, (37 + 5 * comp) * breath);
            dc.Pop();
        }

        // Faint orbital plane.
        double orbitGain = 0.5 + 0.26 * comp;
        // The full orbit ellipse as a 64-segment polyline, drawn faintly under the arc segments.
        var rg = new StreamGeometry();
        using (var ctx = rg.Open())
        {
            bool first = true;
            for (int i = 0; i <= 64; i++)
            {
                var p0 = O(Math.PI * 2 * i / 64);
                if (first) { ctx.BeginFigure(p0, false, false); first = false; }
                else ctx.LineTo(p0, true, true);
            }
        }
        rg.Freeze();
        dc.PushOpacity(orbitGain * 0.18);
        dc.DrawGeometry(null, _orbitPen, rg);
        dc.Pop();

        // Short arc segments slowly turning around the orbit, each twinkling on its own phase.
        double spin = _time * 0.060;
        // 34 evenly spaced arcs each cover 0.06 radians of the ellipse parameter and turn at 0.06
        // rad/s, about 105 seconds per revolution.
        const int arcs = 34;
        for (int i = 0; i < arcs; i++)
        {
            double a0 = spin + i * (Math.PI * 2 / arcs);
            // Each arc twinkles between 0.45 and 1.0 on a phase offset by its index.
            double d = 0.45 + 0.55 * (Math.Sin(_time * 0.55 + i * 0.62) * 0.5 + 0.5);
            var ge = new StreamGeometry();
            using (var ctx = ge.Open())
            {
                ctx.BeginFigure(O(a0), false, false);
                ctx.LineTo(O(a0 + 0.060), true, true);
            }
            ge.Freeze();
            dc.PushOpacity(orbitGain * d * 1.1);
            dc.DrawGeometry(null, _orbitPen, ge);
            dc.Pop();
        }

        // Orbiting phosphor dots; the first one is brighter and haloed.
        double s = _time * 0.16;
        // Eight dots spaced π/4 apart turn at 0.16 rad/s, about 39 seconds per orbit; dot 0 is
        // larger and gets its own small halo.
        for (int i = 0; i < 8; i++)
        {
            var p = O(s + i * (Math.PI / 4));
            bool bright = i == 0;
            double d = 0.45 + 0.55 * (Math.Sin(_time * 1.1 + i * 1.35) * 0.5 + 0.5);
            dc.PushOpacity(orbitGain * d * (bright ? 1.7 : 1.15) * 0.95);
            dc.DrawEllipse(_orbitDot, null, p, bright ? 1.7 : 1.2, bright ? 1.7 : 1.2);
            dc.Pop();
            if (bright)
            {
                dc.PushOpacity(0.16 + 0.10 * comp);
                dc.DrawEllipse(_markHalo, null, p, 5.5, 5.5);
                dc.Pop();
            }
        }

        // Subtle emission pulse behind the outline, never a flashbulb bloom.
        double beat = _time % 4.4 / 4.4;
        // beat rises from 0 to 1 over the same 4.4-second cycle; the ring expands from 44 x 35 to
        // 74 x 59 while its opacity falls with (1 − beat)². At beat 0.5 it is 59 x 47 at 0.045.
        if (_markHalo != null && MarkHalo)
        {
            dc.PushOpacity(0.18 * (1 - beat) * (1 - beat));
            dc.DrawEllipse(_markHalo, null, new Point(cx, cy), 44 + beat * 30, 35 + beat * 24);
            dc.Pop();
        }

        // The "V" glyph: two quadratic strokes meeting at the lower apex.
        var glyph = new StreamGeometry();
        using (var ctx = glyph.Open())
        {
            // The V spans ±16.5 horizontally and runs from y −21 down to an apex at +15.5; the
            // control points at y = 1 bow both strokes inward.
            ctx.BeginFigure(new Point(X(-16.5), Y(-21)), false, false);
            ctx.QuadraticBezierTo(new Point(X(-7.5), Y(1)), new Point(X(0), Y(15.5)), true, true);
            ctx.QuadraticBezierTo(new Point(X(7.5), Y(1)), new Point(X(16.5), Y(-21)), true, true);
        }
        glyph.Freeze();
        // The four strokes go from widest and faintest to narrowest, so each narrower one sits on
        // top of the one before it.
        dc.PushOpacity(heat * (0.16 + 0.14 * comp));
        dc.DrawGeometry(null, _markAuraPen, glyph);
        dc.Pop();
        dc.PushOpacity(heat * 0.62);
        dc.DrawGeometry(null, _markGlowPen, glyph);
        dc.Pop();
        dc.PushOpacity(heat);
        dc.DrawGeometry(null, _markPen, glyph);
        dc.Pop();
        dc.PushOpacity(heat * 0.55);
        // Opacity is pushed before the transform, so the two pops below undo the transform first
        // and then the opacity.
        dc.PushTransform(new TranslateTransform(-0.8, -0.8));
        dc.DrawGeometry(null, _markCorePen, glyph);
        dc.Pop();
        dc.Pop();

        // Uses the same markScale test as the push, so the stack stays balanced.
        if (Math.Abs(markScale - 1) > 0.001) dc.Pop();
    }

    // ---------- Animation ----------

    private void OnFrame(object? sender, EventArgs e)
    {
        // Below 60 x 40 OnRender draws nothing, so invalidating would be wasted.
        if (_suspended || !IsVisible || ActualWidth < 60 || ActualHeight < 40)
            return;
        // A process environment variable set to "1" disables the animation entirely; the value is
        // checked on every frame.
        if (Environment.GetEnvironmentVariable("OBTETEC_NOFLOW") == "1")
            return;
        // Skip frames entirely while the window is minimized.
        if (Window.GetWindow(this) is { WindowState: WindowState.Minimized })
            return;
        // Frames closer than 32 ms to the last invalidation are dropped, which caps repaints at
        // about 30 per second.
        long now = Environment.TickCount64;
        if (now - _lastPaint < 32) // ~30Hz paint cap
            return;
        _lastPaint = now;
        // Animation state advances only inside OnRender; this handler just requests a repaint.
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Returns before touching any state, so a tiny control keeps its last timing and only
        // catches up on the next real render, limited by the dt clamp.
        if (w < 60 || h < 40) return;
        if (!_ready) Build();
        // A size change of more than half a pixel rebuilds all geometry and re-bakes before
        // drawing this frame.
        if (Math.Abs(w - _gw) > 0.5 || Math.Abs(h - _gh) > 0.5) BuildRing(w, h);

        long now = Environment.TickCount64;
        // dt is clamped to 4–120 ms, so a long pause (hidden, minimized, suspended) resumes with
        // one 0.12-second step instead of a jump.
        double dt = Math.Min(0.12, Math.Max(0.004, (now - _lastMs) / 1000.0));
        _lastMs = now;
        _dt = dt;

        // Ease metrics toward targets (~0.4s time constant), so poll steps read as evolution.
        double k = 1 - Math.Exp(-dt * 2.2);
        // k = 1 − e^(−2.2·dt), about 0.07 at 33 ms, giving a time constant of about 0.45 s
        // independent of frame rate.
        _cpu += (_cpuT - _cpu) * k;
        _mem += (_memT - _mem) * k;
        _gpu += (_gpuT - _gpu) * k;
        _vram += (_vramT - _vram) * k;
        _temp += (_tempT - _temp) * k;
        _net += (_netT - _net) * k;
        _proc += (_procT - _proc) * k;

        // Rotation speeds track the data itself — plates turn faster as the machine works.
        _sweepPhase += dt * (0.30 + _gpu * 0.01);
        // Turn rates in degrees per second grow with load. At 50% CPU, _rot0 moves at 1 + 2.25 =
        // 3.25 deg/s and _rot1 at −2.0 deg/s.
        _markPhase += dt * (0.32 + _gpu * 0.004);
        _rot2 += dt * (0.26 + _mem * 0.02);
        _rot1 -= dt * (0.50 + _cpu * 0.03);
        _rot0 += dt * (1.0 + _cpu * 0.045);
        // Comet positions ease toward the already smoothed metrics, adding a second, quicker lag
        // on top.
        for (int i = 0; i < 3; i++)
        {
            double target = Math.Clamp((i == 0 ? _cpu : i == 1 ? _mem : _gpu) / 100, 0, 1);
            _sigPos[i] += (target - _sigPos[i]) * (1 - Math.Exp(-dt * 3.0));
        }
        // _time advances after all rates are applied, so everything drawn this frame uses the new
        // time.
        _time += dt;

        // Backdrop: the baked layer is one blit; the rotating plates composite on top.
        if (_backdrop != null)
            dc.DrawImage(_backdrop, new Rect(0, 0, w, h));

        // Later calls paint over earlier ones: bands, then the lens, then streaks, dashes, sparks
        // and network traffic on top.
        DrawBands(dc, w, h);
        DrawDisc(dc, w, h);
        DrawStreaks(dc, w, h);
        DrawFront(dc, w, h);
        DrawSparks(dc, w, h);
        DrawNetworkDashes(dc, w, h);
    }

    private void DrawBands(DrawingContext dc, double w, double h)
    {
        // Four soft horizontal bands at fixed height fractions, each 15% of the height tall.
        var ys = new[] { 0.22, 0.42, 0.61, 0.80 };
        for (int i = 0; i < ys.Length; i++)
        {
            // Each band sways by up to ±7 px on its own phase.
            double off = 7 * Math.Sin(_time * 0.34 + i * 1.5);
            double y = h * ys[i] + off;
            double bw = h * 0.15;
            dc.PushOpacity(0.6);
            dc.DrawRectangle(_bandBrush, null, new Rect(0, y - bw / 2, w, bw));
            dc.Pop();
        }
    }

    /// <summary>
    /// The lens: rotating baked plates and engravings (dimmer with fewer processes), the signal
    /// arcs and mark, per-wedge tick rings, the crown glow, the rim (warming with temperature)
    /// and the phosphor sweep whose speed follows the GPU load.
    /// </summary>
    private void DrawDisc(DrawingContext dc, double w, double h)
    {
        // Process count sets the overall opacity of the plates and engravings.
        double p = Math.Clamp(0.55 + _proc / 420.0, 0.55, 1.0);
        // Process count sets plate and engraving opacity: 0.55 + proc / 420, clamped to 0.55–1.0.
        // The starting 120 gives about 0.84, and 189 or more reaches full opacity.
        dc.PushOpacity(p);

        // Plates draw from the outermost index to the innermost, so plate 0 ends up on top; each
        // is skipped until its bake exists.
        if (_plateImg[2] != null)
        {
            dc.PushTransform(new RotateTransform(_rot2, _cx, _cy));
            dc.DrawImage(_plateImg[2], PlateRect());
            dc.Pop();
        }
        if (_plateImg[1] != null)
        {
            dc.PushTransform(new RotateTransform(_rot1, _cx, _cy));
            dc.DrawImage(_plateImg[1], PlateRect());
            dc.Pop();
        }
        if (_plateImg[0] != null)
        {
            dc.PushTransform(new RotateTransform(_rot0, _cx, _cy));
            dc.DrawImage(_plateImg[0], PlateRect());
            dc.Pop();
        }

        // Engraved accents and the code band shimmer on their own phases.
        double engraveAlpha = 0.82 + 0.18 * Math.Sin(_time * 0.86 + 0.4);
        // Each engraving layer and the code band shimmer on their own period and phase, within a
        // band of 0.52–1.0 opacity.
        double engrave2Alpha = 0.84 + 0.16 * Math.Sin(_time * 0.68 + 2.1);
        double engrave3Alpha = 0.80 + 0.20 * Math.Sin(_time * 0.52 + 4.3);
        double codeAlpha = 0.76 + 0.24 * Math.Sin(_time * 1.05 + 3.2);
        if (_engraveGeo3 != null) { dc.PushOpacity(engrave3Alpha); dc.DrawGeometry(null, _engrave3, _engraveGeo3); dc.Pop(); }
        if (_engraveGeo2 != null) { dc.PushOpacity(engrave2Alpha); dc.DrawGeometry(null, _engrave2, _engraveGeo2); dc.Pop(); }
        if (_engraveGeo != null) { dc.PushOpacity(engraveAlpha); dc.DrawGeometry(null, _engrave, _engraveGeo); dc.Pop(); }
        if (_codeGeo != null) { dc.PushOpacity(codeAlpha); dc.DrawGeometry(null, _code, _codeGeo); dc.Pop(); }
        // The signals, mark, ticks and rim below are drawn outside the process opacity, so they
        // stay at full strength when few processes run.
        dc.Pop(); // process opacity

        DrawSignals(dc);
        DrawMark(dc);

        // Shared tick opacity between 0.52 and 0.96.
        double tickA = 0.74 + 0.22 * Math.Sin(_time * 0.95 + 0.9);
        for (int i = 0; i < TickWedges; i++)
        {
            // A phase that shifts with the wedge index makes brightness travel along the ring as a
            // wave instead of pulsing uniformly.
            double wa = 0.8 + 0.2 * Math.Sin(_time * 0.55 - i * 0.50);
            double wb = 0.82 + 0.18 * Math.Sin(_time * 0.48 - i * 0.42 + 1.7);
            if (_tickW[i] != null)
            {
                dc.PushOpacity(tickA * wa);
                dc.DrawGeometry(null, _tick, _tickW[i]);
                dc.Pop();
            }
            if (_tick2W[i] != null)
            {
                dc.PushOpacity(tickA * wb);
                dc.DrawGeometry(null, _tick2, _tick2W[i]);
                dc.Pop();
            }
            if (_longW[i] != null)
            {
                // Long ticks vary only between 0.72 and 1.0 and ignore tickA.
                dc.PushOpacity(0.86 + 0.14 * Math.Sin(_time * 0.52 - i * 0.44 + 2.6));
                dc.DrawGeometry(null, _long, _longW[i]);
                dc.Pop();
            }
        }

        // Luminous crown glow around the lens centre.
        if (_crownGlow != null)
        {
            // Glow opacity breathes between 0.50 and 0.72; the image's 600 px bright ring lies far
            // inside a large lens.
            dc.PushOpacity(0.50 + 0.22 * (0.5 + 0.5 * Math.Sin(_time * 0.42 + 0.8)));
            // The rectangle is centred on the lens centre, so the glow stays concentric as the
            // ring moves with resizes.
            dc.DrawImage(_crownGlow, new Rect(_cx - 300, _cy - 300, 600, 600));
            dc.Pop();
        }

        // Rim with its halos; warms above ~42 degrees.
        if (_rimGeo != null)
        {
            // All three rim strokes share one opacity, from 0.8 to 1.0.
            dc.PushOpacity(0.9 + 0.1 * Math.Sin(_time * 0.62 + 0.2));
            dc.DrawGeometry(null, _rimHalo2, _rimGeo);
            dc.DrawGeometry(null, _rimHalo, _rimGeo);
            dc.DrawGeometry(null, _rim, _rimGeo);
            dc.Pop();
            // Warming starts at 42 degrees and is full at 87. At 64.5 degrees tw is 0.5 and the
            // warm overlay draws at 0.275; below about 42.9 degrees it is skipped.
            double tw = Math.Clamp((_temp - 42) / 45.0, 0, 1);
            if (tw > 0.02)
            {
                dc.PushOpacity(tw * 0.55);
                dc.DrawGeometry(null, _rimWarm, _rimGeo);
                dc.Pop();
            }
        }

        // Phosphor sweep ping-ponging along the rim.
        if (_sweepGeo != null)
        {
            // _sweepPhase modulo 2π folds into a triangle wave: the angle rises from 0 to π and
            // falls back.
            double d = _sweepPhase % 6.2832;
            // Subtracting π/2 maps the triangle onto the visible rim from top to bottom, so the
            // sweep ping-pongs instead of circling. At GPU 50 the phase advances 0.8 rad/s, about
            // 7.9 s per round trip.
            double ang = d < 3.1416 ? d : 6.2832 - d;
            double rot = ang - 1.5708;
            // Afterglow: trailing copies at fading opacity; the primary rides on top.
            double[] stacks = { rot, rot - 0.10, rot - 0.20 };
            // Afterglow copies sit 0.10 and 0.20 radians back at 0.38 and 0.16 opacity; the
            // primary is drawn first at 0.95.
            double[] stackOps = { 0.95, 0.38, 0.16 };
            for (int i = 0; i < stacks.Length; i++)
            {
                // Radians are converted to degrees for RotateTransform, rotating about the lens
                // centre.
                dc.PushOpacity(stackOps[i]);
                dc.PushTransform(new RotateTransform(stacks[i] * 57.2958, _cx, _cy));
                dc.DrawGeometry(null, _sweepPen, _sweepGeo);
                dc.Pop();
                dc.Pop();
            }
            // A soft counter-running wake.
            double d2 = (6.2832 - _time * 0.42 % 6.2832) % 6.2832;
            // The wake's phase decreases with time at 0.42 rad/s and is folded the same way, so it
            // runs opposite to the main sweep most of the time.
            double ang2 = d2 < 3.1416 ? d2 : 6.2832 - d2;
            dc.PushOpacity(0.30);
            dc.PushTransform(new RotateTransform((ang2 - 1.5708) * 57.2958, _cx, _cy));
            dc.DrawGeometry(null, _rimHalo, _sweepGeo);
            dc.Pop();
            dc.Pop();
        }

    }

    /// <summary>Light streaks flowing out of the rim to the right; their speed follows GPU/CPU load
    /// and the number of active streaks eases toward a load-driven rate.</summary>
    private void DrawStreaks(DrawingContext dc, double w, double h)
    {
        // Streak speed multiplier, from 0.62 when idle up to about 1.79 with GPU and CPU both at
        // 100.
        double load = 0.62 + _gpu / 110 + _cpu / 380;
        // Active streak count between 40 and 130, easing toward the load-driven target.
        double rate = Math.Clamp(40 + _gpu * 0.55 + _cpu * 0.3 + _mem * 0.2, 40, 130);
        // Eases the active count toward the load-driven rate at 1.4 per second. With GPU 50, CPU
        // 40 and memory 60 the rate is 40 + 27.5 + 12 + 12 = 91.5.
        _streakActive += (rate - _streakActive) * (1 - Math.Exp(-_dt * 1.4));
        double act = _streakActive;
        // Vertical wobble amplitude in pixels, from 3.4 at idle to about 4.5 at full CPU.
        double wob = 3.4 + _cpu / 90;

        for (int i = 0; i < _streaks.Length; i++)
        {
            var s = _streaks[i];
            // Streak geometry is recomputed from fractions each frame, so a resize rescales
            // streaks without rebuilding them.
            double baseY = h * s.Y;
            double len = w * s.Len;
            double startX = RimX(baseY);
            // One travel cycle goes from the tail entering at the rim to the head passing 60 px
            // beyond the right edge. With w = 1200, len = 360 and the rim at 366, span = 1254.
            double span = Math.Max(60, w - startX + len + 60);

            // Advances Speed · 190 px/s, scaled by load; at Speed 1 and load 1 that is 190 px/s.
            s.Pos += s.Speed * 190 * load * _dt;
            // Reduces Pos once it exceeds a million spans, which keeps the modulo below precise
            // without changing the visible position.
            if (s.Pos > span * 1e6) s.Pos %= span;
            double pos = s.Pos % span;
            // The tail starts one streak length left of the rim, so at pos = 0 the head is just
            // reaching the rim.
            double tail = startX - len + pos;

            // The fade-in and fade-out distance grows with streak length but never exceeds 42% of
            // the span; at len = 360 it is about 131 px.
            double ease = Math.Min(30 + len * 0.28, span * 0.42);
            double env = Math.Min(pos, span - pos) / ease;
            double envA = Math.Sin(Math.Clamp(env, 0, 1) * Math.PI / 2);

            // Streaks whose index is below the active count are fully on, and the next ten fade
            // out linearly, so changes in count read as a ramp.
            double gate = Math.Clamp((act - i) / 10.0, 0, 1);
            double y = baseY + wob * Math.Sin(s.Phase * 1.7 + _time * 0.9);
            // A sine window over the vertical position fades streaks near the top and bottom
            // edges.
            double inB = Math.Sin(Math.PI * Math.Clamp((y - h * 0.02) / (h * 0.96), 0, 1));
            double a = s.Alpha * inB * envA * gate;
            // Nearly invisible streaks are skipped to save draw calls.
            if (a < 0.03) continue;

            dc.PushOpacity(Math.Min(1, a));
            // Hero streaks are drawn 1.6 times thicker.
            double th = s.Hero ? s.Thick * 1.6 : s.Thick;
            dc.DrawRectangle(_sTail, null, new Rect(tail, y - th / 2, len, th));
            // The head is a brighter rectangle over the last 18 px (30 px for heroes), capped at
            // the streak length and 0.3 px taller than the tail.
            double hlen = Math.Min(len, s.Hero ? 30 : 18);
            dc.DrawRectangle(_sHead, null, new Rect(tail + len - hlen, y - th / 2 - 0.15, hlen, th + 0.3));
            dc.Pop();
        }
    }

    /// <summary>Leading edge: short bright dashes that lift off the rim and fade out as they travel right.</summary>
    private void DrawFront(DrawingContext dc, double w, double h)
    {
        const int FrontCount = 34;
        for (int f = 0; f < FrontCount; f++)
        {
            // Multiplying by 37 modulo 100 scatters the 34 dashes over distinct heights instead of
            // stacking them in order.
            double fy = h * (0.02 + 0.96 * (f * 37 % 100 / 100.0));
            double rx = RimX(fy);
            double phase = f * 0.137 % 1.0;
            // Each dash has its own cycle rate from 0.9 to 2.22 per second and a phase offset; k
            // is the sawtooth position within the cycle.
            double k = (_time * (0.9 + f % 7 * 0.22) + phase * 3) % 1.0;
            double dashLen = f % 5 * 7 + 8;
            double fx = rx + k * 130;
            // Opacity rises over the first seventh of the cycle, then falls linearly to zero as
            // the dash travels 130 px from the rim.
            double a = (1 - k) * (0.3 + f % 3 * 0.1) * Math.Min(1, k * 7);
            // Dashes already past the right edge are skipped.
            if (fx > w) continue;
            dc.PushOpacity(Math.Min(1, a));
            dc.DrawRectangle(_sHead, null, new Rect(fx, fy - 0.5, dashLen, 1));
            dc.Pop();
        }
    }

    /// <summary>Sparks drifting out of the rim toward the right edge.</summary>
    private void DrawSparks(DrawingContext dc, double w, double h)
    {
        // The wrap length adds 220 px to the width, so sparks spend part of each cycle fully
        // off-screen.
        double wrap = w + 220;
        foreach (var s in _sparks)
        {
            // Position wraps by the widened width; the drawn start is 110 px left of it, so sparks
            // begin off the left edge or behind the lens.
            double x = (_time * s.Speed * 140 + s.Phase * 95) % wrap;
            double x0 = x - 110;
            double rx = RimX(h * s.Y);
            // Sparks more than 6 px inside the rim are hidden, so they appear to come out of it.
            if (x0 < rx - 6) continue;
            double edge = Math.Min(1, Math.Min(x, wrap - x) / 80.0);
            // Fades in over 36 px after crossing that threshold; the edge term also fades sparks
            // within 80 units of either end of the wrap.
            double emerge = Math.Clamp((x0 - rx + 6) / 36, 0, 1);
            double a = Math.Max(0, edge) * emerge;
            if (a < 0.06) continue;
            double y = h * s.Y + 3.6 * Math.Sin(_time * 0.75 + s.Phase);
            dc.PushOpacity(0.45 * a);
            dc.DrawRectangle(_sparkBrush[1], null, new Rect(x0, y, s.Len, 0.85));
            dc.Pop();
        }
    }

    /// <summary>Network traffic dashes: nothing below 0.25, then up to 18 bright dashes whose
    /// number and opacity grow with traffic until it reaches 40.</summary>
    private void DrawNetworkDashes(DrawingContext dc, double w, double h)
    {
        // No dashes below 0.25; emergence reaches 1 at traffic 40, and the gate then enables all
        // 18.
        if (_net < 0.25) return;
        double emergence = Math.Min(1, _net / 40.0);
        for (int i = 0; i < 18; i++)
        {
            // Dashes switch on in index order with a 2.5-wide ramp. At traffic 20 emergence is
            // 0.5: dashes 0–6 are full, 7 at 0.8, 8 at 0.4, and from 9 on they are skipped.
            double gate = Math.Clamp((emergence * 18 - i) / 2.5, 0, 1);
            if (gate <= 0.02) continue;
            // Multiplying by 29 modulo 100 scatters the dashes over 10–90% of the height.
            double baseY = h * (0.10 + 0.80 * (i * 29 % 100 / 100.0));
            double rx = RimX(baseY);
            // Speeds step from 320 to 680 px/s by index, so neighbouring dashes do not move
            // together.
            int speed = 320 + i % 5 * 90;
            double span = Math.Max(60, w - rx + 240);
            double pos = (_time * speed + i * 137) % span;
            // Dashes start 60 px inside the rim and travel span pixels, which ends 180 px past the
            // right edge.
            double x = rx + pos - 60;
            double ease = Math.Min(pos, span - pos) / 46.0;
            double inB = Math.Min(1, Math.Max(0, ease));
            int wdt = 40 + i % 4 * 34;
            double y = baseY + 2.5 * Math.Sin(x * 0.008 + i * 1.9 + _time * 0.7);
            // Opacity scales with traffic and by index (0.35, 0.53 or 0.71), and is faded near
            // both ends of the run.
            double a = emergence * (0.35 + i % 3 * 0.18) * gate * inB;
            if (a < 0.02) continue;
            dc.PushOpacity(Math.Min(1, a));
            dc.DrawRectangle(_sHead, null, new Rect(x, y - 0.8, wdt, 1.6));
            dc.Pop();
        }
    }

    /// <summary>
    /// Gives the x where a horizontal line at y meets the right side of the lens, the point where
    /// streaks, sparks and dashes emerge.
    /// </summary>
    private double RimX(double y)
    {
        // Right-most extent of the lens circle at height y.
        double dy = y - _cy;
        double rr = _r * _r - dy * dy;
        // Returns 0 when y is outside the circle. Since _r is 1.36 times the height and _cy is the
        // middle, every y within the control is inside it.
        if (rr <= 0) return 0;
        return _cx + Math.Sqrt(rr);
    }

    private void DrawBrackets(DrawingContext dc, double w, double h)
    {
        // L-shaped marks in the four corners, inset 14 px, with 20 px arms drawn in the bracket
        // pen.
        var corners = new (Point, Point, Point)[]
        {
            (new Point(14, 34), new Point(14, 14), new Point(34, 14)),
            (new Point(w - 14 - 20, 14), new Point(w - 14, 14), new Point(w - 14, 34)),
            (new Point(14, h - 14 - 20), new Point(14, h - 14), new Point(34, h - 14)),
            (new Point(w - 14 - 20, h - 14), new Point(w - 14, h - 14), new Point(w - 14, h - 14 - 20)),
        };
        foreach (var (a, b, c) in corners)
        {
            dc.DrawLine(_bracket, a, b);
            dc.DrawLine(_bracket, b, c);
        }
    }
}
