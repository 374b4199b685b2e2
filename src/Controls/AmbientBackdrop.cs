/*
 * Paints a full-size animated background in one of two modes. In field mode, RestartField chooses
 * a GPU renderer driven by its own timer or a background loop that writes CPU-rendered frames into
 * a small bitmap, and OnRender only stretches whichever image is ready, falling back to a flat
 * colour and then adding the scrim. Otherwise a dispatcher timer keeps invalidating, and each
 * OnRender advances the shared animation time _t, rebuilds brushes when the palette is dirty,
 * draws a cached base bitmap and then the vector layers for the chosen Variant. Loaded, Unloaded,
 * visibility changes, Pause/Resume and the property callbacks all funnel into SyncTimer,
 * RestartField and StopField, and a version counter drops frames from superseded CPU loops.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Obtetec.Core;

namespace Obtetec.Controls;

/// <summary>
/// The full-bleed animated backdrop. In field mode it shows the theme's aurora, rendered on the GPU when
/// possible, else by a CPU loop into a small bitmap, else as a flat chrome colour. Otherwise it draws a
/// cached atmosphere base plus animated ribbon, orbit, wisp and trail vector paths and a 96-mote dust
/// field, redrawn ~20 fps at most. Fully parameterised by dependency properties.
/// </summary>
public sealed class AmbientBackdrop : FrameworkElement
{
    /// <summary>
    /// BaseTopColor also decides light or dark rendering: BuildBrushes treats a luminance below .42
    /// as dark. Palette callbacks only mark the brushes dirty, and the rebuild happens lazily in
    /// the next vector-mode OnRender.
    /// </summary>
    public static readonly DependencyProperty BaseTopColorProperty =
        DependencyProperty.Register(nameof(BaseTopColor), typeof(Color), typeof(AmbientBackdrop),
            new FrameworkPropertyMetadata(Color.FromRgb(0x05, 0x08, 0x0E),
                FrameworkPropertyMetadataOptions.AffectsRender, OnPaletteChanged));
    public static readonly DependencyProperty BaseBottomColorProperty =
        DependencyProperty.Register(nameof(BaseBottomColor), typeof(Color), typeof(AmbientBackdrop),
            new FrameworkPropertyMetadata(Color.FromRgb(0x09, 0x0D, 0x16),
                FrameworkPropertyMetadataOptions.AffectsRender, OnPaletteChanged));
    public static readonly DependencyProperty AccentColorProperty =
        DependencyProperty.Register(nameof(AccentColor), typeof(Color), typeof(AmbientBackdrop),
            new FrameworkPropertyMetadata(Color.FromRgb(0x63, 0xE0, 0xFF), FrameworkPropertyMetadataOptions.AffectsRender, OnPaletteChanged));
    public static readonly DependencyProperty Accent2ColorProperty =
        DependencyProperty.Register(nameof(Accent2Color), typeof(Color), typeof(AmbientBackdrop),
            new FrameworkPropertyMetadata(Color.FromRgb(0x6E, 0x8C, 0xFF), FrameworkPropertyMetadataOptions.AffectsRender, OnPaletteChanged));
    public static readonly DependencyProperty InkColorProperty =
        DependencyProperty.Register(nameof(InkColor), typeof(Color), typeof(AmbientBackdrop),
            new FrameworkPropertyMetadata(Color.FromRgb(0xED, 0xEA, 0xE3), FrameworkPropertyMetadataOptions.AffectsRender, OnPaletteChanged));
    /// <summary>
    /// Selects the layer set drawn in vector mode: 1 is the orbit field, 2 the light wisps, 3 the
    /// star trails, and any other value the ribbons. It uses the field-mode callback, so a change
    /// also invalidates the cached base and restarts any running field.
    /// </summary>
    public static readonly DependencyProperty VariantProperty =
        DependencyProperty.Register(nameof(Variant), typeof(int), typeof(AmbientBackdrop),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender, OnFieldModeChanged));
    /// <summary>
    /// True (the default) shows the aurora field; false switches to the vector layers and their 20
    /// fps timer.
    /// </summary>
    public static readonly DependencyProperty UseFieldProperty =
        DependencyProperty.Register(nameof(UseField), typeof(bool), typeof(AmbientBackdrop),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender, OnFieldModeChanged));
    /// <summary>
    /// When true, RestartField skips the GPU attempt and goes straight to the background CPU loop.
    /// </summary>
    public static readonly DependencyProperty PreferCpuFieldProperty =
        DependencyProperty.Register(nameof(PreferCpuField), typeof(bool), typeof(AmbientBackdrop),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnFieldModeChanged));
    /// <summary>
    /// Clamped to 0..1 by UpdateScrim and painted only in field mode, and only above 0.001.
    /// </summary>
    public static readonly DependencyProperty ScrimOpacityProperty =
        DependencyProperty.Register(nameof(ScrimOpacity), typeof(double), typeof(AmbientBackdrop),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, OnScrimChanged));
    public static readonly DependencyProperty ThemeOverrideProperty =
        DependencyProperty.Register(nameof(ThemeOverride), typeof(string), typeof(AmbientBackdrop),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnFieldModeChanged));
    /// <summary>
    /// Null follows Theme.IsDark. A set value picks the scrim colour, the aurora spec and seed, and
    /// the dark flag passed to the GPU renderer.
    /// </summary>
    public static readonly DependencyProperty DarkOverrideProperty =
        DependencyProperty.Register(nameof(DarkOverride), typeof(bool?), typeof(AmbientBackdrop),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnFieldModeChanged));
    /// <summary>
    /// Multiplies field time, floored at 0.1. The GPU path reads it on every frame, but the CPU
    /// loop captures it when it starts, so a change reaches the CPU field only at the next
    /// RestartField. The callback only invalidates.
    /// </summary>
    public static readonly DependencyProperty MotionScaleProperty =
        DependencyProperty.Register(nameof(MotionScale), typeof(double), typeof(AmbientBackdrop),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender, OnMotionScaleChanged));
    /// <summary>"High" (the default) smooths the stretched field frame with Fant scaling; any other value uses plain linear scaling.</summary>
    public static readonly DependencyProperty AntialiasingProperty =
        DependencyProperty.Register(nameof(Antialiasing), typeof(string), typeof(AmbientBackdrop),
            new FrameworkPropertyMetadata("High", (d, e) => RenderOptions.SetBitmapScalingMode(d,
                (string)e.NewValue == "High" ? BitmapScalingMode.Fant : BitmapScalingMode.Linear)));
    /// <summary>Frames per second of the GPU field; read when its timer is first created.</summary>
    public static readonly DependencyProperty FrameRateProperty =
        DependencyProperty.Register(nameof(FrameRate), typeof(int), typeof(AmbientBackdrop), new FrameworkPropertyMetadata(30));

    /// <summary>
    /// A fixed hue that ignores the palette properties; it tints the lower glow and the third
    /// curtain and ribbon.
    /// </summary>
    private static readonly Color Violet = Color.FromRgb(0x93, 0x7C, 0xFF);
    private static readonly Color Aqua = Color.FromRgb(0x63, 0xE0, 0xFF);

    /// <summary>
    /// One dust mote. X and Y are 0..1 starting positions scaled by the current size at draw time,
    /// Phase (radians) offsets its twinkle and sideways sway, Speed is its upward drift per unit of
    /// _t, and Accent marks the brighter linked motes.
    /// </summary>
    private sealed class Dust
    {
        public double X, Y, Radius, Phase, Speed;
        public bool Accent;
    }

    /// <summary>
    /// Monotonic time source shared by the vector frame deltas and the GPU field time; it is never
    /// reset.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Its Tick only invalidates, and only while active, visible and in vector mode; all animation
    /// work happens in OnRender.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(50) }; // 20 fps
    private readonly List<Dust> _dust = [];
    /// <summary>
    /// Seeded so the first dust layout repeats from run to run; each later BuildScene continues the
    /// same sequence, so layouts after a resize differ.
    /// </summary>
    private readonly Random _rnd = new(0x7A11);
    /// <summary>
    /// Read once at construction. When true, Loaded, Resume, SyncTimer and RestartField return
    /// early and _active stays false, so OnRender shows a frozen vector frame or, in field mode,
    /// the initial black fallback.
    /// </summary>
    private readonly bool _off =
        Environment.GetEnvironmentVariable("OBTETEC_NOSKY") == "1" ||
        File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec", "sky_off.on"));

    /// <summary>
    /// Cached atmosphere bitmap plus the size it was rendered for; _baseDirty forces EnsureBase to
    /// re-render it even at the same size.
    /// </summary>
    private RenderTargetBitmap? _base;
    private double _baseW, _baseH;
    private bool _baseDirty = true;
    /// <summary>
    /// Target of the CPU field loop. It is replaced on every CPU restart and kept after StopField,
    /// so the last frame stays visible until a new one arrives.
    /// </summary>
    private WriteableBitmap? _fieldBitmap;
    private System.Threading.CancellationTokenSource? _fieldCts;
    /// <summary>
    /// Bumped for each CPU loop started; frames carrying an older version are ignored by
    /// ApplyFieldFrame.
    /// </summary>
    private int _fieldVersion;
    /// <summary>
    /// Flat colour drawn when neither a GPU image nor a CPU bitmap exists, set from the theme
    /// seed's chrome colour on each restart.
    /// </summary>
    private Brush _fieldFallback = Brushes.Black;
    private Brush _scrimBrush = Brushes.Transparent;
    private bool _themeHooked;
    private GpuFieldRenderer? _gpu;
    private DispatcherTimer? _gpuTimer;
    private bool _gpuTimerHooked;
    /// <summary>
    /// The aurora spec handed to the GPU renderer each frame; cleared by DisposeGpu, which makes
    /// RenderGpuFrame stop its timer.
    /// </summary>
    private AuroraSpec? _gpuSpec;
    /// <summary>
    /// Set when GPU creation throws or frames keep failing, and nothing in this class clears it, so
    /// later restarts go straight to the CPU loop.
    /// </summary>
    private bool _gpuUnavailable;
    private int _gpuMisses;
    /// <summary>
    /// Starts true so the first vector render builds the brushes before drawing.
    /// </summary>
    private bool _paletteDirty = true;
    /// <summary>
    /// True between Loaded/Resume and Unloaded/Pause; gates both timers, the CPU loop and the
    /// advance of _t.
    /// </summary>
    private bool _active;
    private bool _dark;
    /// <summary>
    /// Vector animation time: it accumulates clamped frame deltas scaled by 0.55, so it pauses
    /// rather than jumps when rendering stops.
    /// </summary>
    private double _t;
    private double _lastSec;
    /// <summary>
    /// Reset on every RestartField, so FirstFrame fires once per field run, not once per lifetime.
    /// </summary>
    private bool _firstFrameSent;
    /// <summary>
    /// Raised on the UI thread after the first GPU or CPU field frame of a run; vector mode never
    /// raises it.
    /// </summary>
    public event Action? FirstFrame;

    /// <summary>
    /// Size the dust scene was last built for, compared against the actual size in OnRender.
    /// </summary>
    private double _w = 1200, _h = 900;
    /// <summary>
    /// Placeholders until BuildBrushes runs; they are replaced together on each palette rebuild.
    /// </summary>
    private Brush _backdrop = Brushes.Black, _topGlow = Brushes.Transparent, _bottomGlow = Brushes.Transparent,
        _vignette = Brushes.Transparent, _grain = Brushes.Transparent;
    private Pen _scanPen = new(Brushes.Transparent, 1);
    private Brush[] _curtains = [], _ribbons = [];
    private Pen[] _ribbonEdges = [];
    private Pen _orbitPen = new(Brushes.Transparent, 1), _orbitFaint = new(Brushes.Transparent, 1);
    private Brush _curtainMask = Brushes.Transparent;
    private Pen _techRail = new(Brushes.Transparent, 1), _techTick = new(Brushes.Transparent, 1);
    private Brush _wispFill = Brushes.Transparent;
    private Pen _nodePen = new(Brushes.Transparent, 1), _networkPen = new(Brushes.Transparent, 1), _horizonPen = new(Brushes.Transparent, 1);
    private Brush _dustCore = Brushes.Transparent, _dustSoft = Brushes.Transparent, _dustGlow = Brushes.Transparent, _dustAccent = Brushes.Transparent;
    public int Variant { get => (int)GetValue(VariantProperty); set => SetValue(VariantProperty, value); }
    public bool UseField { get => (bool)GetValue(UseFieldProperty); set => SetValue(UseFieldProperty, value); }
    public bool PreferCpuField { get => (bool)GetValue(PreferCpuFieldProperty); set => SetValue(PreferCpuFieldProperty, value); }
    public double ScrimOpacity { get => (double)GetValue(ScrimOpacityProperty); set => SetValue(ScrimOpacityProperty, value); }
    /// <summary>When set, renders that theme's atmosphere instead of the current theme's.</summary>
    public string? ThemeOverride { get => (string?)GetValue(ThemeOverrideProperty); set => SetValue(ThemeOverrideProperty, value); }
    public bool? DarkOverride { get => (bool?)GetValue(DarkOverrideProperty); set => SetValue(DarkOverrideProperty, value); }
    public double MotionScale { get => (double)GetValue(MotionScaleProperty); set => SetValue(MotionScaleProperty, value); }
    public string Antialiasing { get => (string)GetValue(AntialiasingProperty); set => SetValue(AntialiasingProperty, value); }
    public int FrameRate { get => (int)GetValue(FrameRateProperty); set => SetValue(FrameRateProperty, value); }
    public Color BaseTopColor { get => (Color)GetValue(BaseTopColorProperty); set => SetValue(BaseTopColorProperty, value); }
    public Color BaseBottomColor { get => (Color)GetValue(BaseBottomColorProperty); set => SetValue(BaseBottomColorProperty, value); }
    public Color AccentColor { get => (Color)GetValue(AccentColorProperty); set => SetValue(AccentColorProperty, value); }
    public Color Accent2Color { get => (Color)GetValue(Accent2ColorProperty); set => SetValue(Accent2ColorProperty, value); }
    public Color InkColor { get => (Color)GetValue(InkColorProperty); set => SetValue(InkColorProperty, value); }

    public AmbientBackdrop()
    {
        // Set directly because the Antialiasing callback only runs on a change, and Fant matches
        // its "High" default.
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.Fant);
        IsVisibleChanged += (_, _) => SyncTimer();
        Loaded += (_, _) =>
        {
            // Removing before adding keeps exactly one handler on the static Theme.Changed event
            // even if Loaded fires more than once.
            Theme.Changed -= OnThemeChanged;
            Theme.Changed += OnThemeChanged;
            _themeHooked = true;
            // Theme hooks are made even when disabled, but no animation starts.
            if (_off) return;
            // Resets the frame baseline so the first delta doesn't span the time before loading.
            _lastSec = _clock.Elapsed.TotalSeconds;
            _active = true;
            SyncTimer();
            RestartField();
        };
        Unloaded += (_, _) =>
        {
            _active = false;
            _timer.Stop();
            if (_themeHooked) { Theme.Changed -= OnThemeChanged; _themeHooked = false; }
            StopField();
            DisposeGpu();
        };
        _timer.Tick += (_, _) =>
        {
            if (_active && IsVisible && !UseField) InvalidateVisual();
        };
        // Builds the scrim brush once up front, since the scrim callback only runs on a change.
        UpdateScrim();
    }

    /// <summary>
    /// A theme change affects scrim colour, aurora spec and brushes, so all three are refreshed and
    /// the field is restarted with the new spec.
    /// </summary>
    private void OnThemeChanged()
    {
        _paletteDirty = true;
        UpdateScrim();
        RestartField();
        InvalidateVisual();
    }

    /// <summary>
    /// Shared by Variant, UseField, PreferCpuField and the overrides. The field is always stopped,
    /// but it is restarted only while active and visible, and switching into vector mode also
    /// restarts the vector timer.
    /// </summary>
    private static void OnFieldModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not AmbientBackdrop a) return;
        a._paletteDirty = true;
        a._baseDirty = true;
        a.StopField();
        if (a._active && a.IsVisible) { a.RestartField(); if (!a.UseField) a.SyncTimer(); }
        a.InvalidateVisual();
    }

    private static void OnPaletteChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AmbientBackdrop a) { a._paletteDirty = true; a.InvalidateVisual(); }
    }

    private static void OnScrimChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AmbientBackdrop a) { a.UpdateScrim(); a.InvalidateVisual(); }
    }

    private static void OnMotionScaleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AmbientBackdrop a) a.InvalidateVisual();
    }

    /// <summary>
    /// Example: ScrimOpacity 1.4 clamps to 1 and gives an opaque layer, while 0.0005 counts as off
    /// and yields Transparent. Dark mode uses black; light mode uses a fixed dark tint.
    /// </summary>
    private void UpdateScrim()
    {
        var opacity = Math.Clamp(ScrimOpacity, 0, 1);
        _scrimBrush = opacity <= 0.001
            ? Brushes.Transparent
            : (DarkOverride ?? Theme.IsDark
                ? new SolidColorBrush(Colors.Black) { Opacity = opacity }
                : new SolidColorBrush(Color.FromRgb(0x04, 0x26, 0x30)) { Opacity = opacity });
    }

    /// <summary>
    /// In field mode the vector timer is always stopped, and the field is restarted or fully torn
    /// down (including the GPU renderer) according to activity and visibility. In vector mode the
    /// frame baseline is reset before the timer starts, so hidden time doesn't count.
    /// </summary>
    private void SyncTimer()
    {
        if (_off) return;
        if (UseField)
        {
            _timer.Stop();
            if (_active && IsVisible) RestartField(); else { StopField(); DisposeGpu(); }
            return;
        }
        if (_active && IsVisible) { _lastSec = _clock.Elapsed.TotalSeconds; if (!_timer.IsEnabled) _timer.Start(); }
        else _timer.Stop();
    }

    /// <summary>
    /// Stops all animation but keeps the GPU renderer allocated, so Resume can reuse it.
    /// </summary>
    public void Pause() { _active = false; _timer.Stop(); StopField(); }

    /// <summary>
    /// RestartField runs after SyncTimer, which in field mode has already restarted it; the second
    /// call cancels that run and starts another.
    /// </summary>
    public void Resume()
    {
        if (_off) return;
        _lastSec = _clock.Elapsed.TotalSeconds;
        _active = true;
        SyncTimer();
        RestartField();
    }

    /// <summary>
    /// The same refresh a theme change triggers, minus the scrim rebuild.
    /// </summary>
    public void RefreshTheme()
    {
        _paletteDirty = true;
        RestartField();
        InvalidateVisual();
    }

    /// <summary>
    /// Resizing reseeds every dust mote and marks the palette dirty, which in turn marks the base
    /// bitmap for re-rendering.
    /// </summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        _paletteDirty = true;
        BuildScene();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        // Sizes of 8 DIP or less draw nothing at all.
        if (w <= 8 || h <= 8) return;

        if (UseField)
        {
            // Priority order is a ready GPU image, then the CPU bitmap, then the flat chrome
            // colour; each is stretched to the full element.
            var image = _gpu?.Image;
            if (image is not null && _gpu!.IsReady)
                dc.DrawImage(image, new Rect(0, 0, w, h));
            else if (_fieldBitmap is not null)
                dc.DrawImage(_fieldBitmap, new Rect(0, 0, w, h));
            else
                dc.DrawRectangle(_fieldFallback, null, new Rect(0, 0, w, h));
            if (ScrimOpacity > 0.001) dc.DrawRectangle(_scrimBrush, null, new Rect(0, 0, w, h));
            return;
        }

        // A size change of more than half a pixel found at render time also rebuilds the dust.
        if (Math.Abs(_w - w) > 0.5 || Math.Abs(_h - h) > 0.5) { _w = w; _h = h; BuildScene(); }
        if (_paletteDirty) BuildBrushes();

        var now = _clock.Elapsed.TotalSeconds;
        // Example: after a 0.2 s stall dt is clamped to 0.05, so _t grows by 0.0275; while
        // inactive dt is 0 and the scene freezes. The delta counts from the previous OnRender,
        // whatever triggered it.
        var dt = _active ? Math.Min(0.05, Math.Max(0, now - _lastSec)) : 0;
        _lastSec = now;
        if (dt > 0) _t += dt * 0.55;

        // Re-renders the base only when dirty or resized; on other frames this is a cheap check.
        EnsureBase(w, h);
        if (_base is not null) dc.DrawImage(_base, new Rect(0, 0, w, h));

        switch (Variant)
        {
            case 1:
                DrawOrbitField(dc, w, h);
                DrawDust(dc, w, h);
                break;
            case 2:
                DrawLightWisps(dc, w, h);
                DrawDust(dc, w, h);
                DrawDustTrails(dc, w, h);
                DrawScan(dc, w, h);
                break;
            case 3:
                DrawStarTrails(dc, w, h);
                DrawDust(dc, w, h);
                break;
            default:
                DrawRibbons(dc, w, h);
                DrawOrbits(dc, w, h);
                DrawDust(dc, w, h);
                DrawScan(dc, w, h);
                break;
        }
    }

    /// <summary>
    /// Each call cancels the previous run, records the spec and fallback colour for the current
    /// theme and dark flag, then tries the GPU and otherwise starts a CPU loop. When disabled, in
    /// vector mode, inactive or hidden, it only stops.
    /// </summary>
    private void RestartField()
    {
        if (_off || !UseField || !_active || !IsVisible) { StopField(); return; }
        StopField();
        _firstFrameSent = false;
        var id = ThemeOverride ?? Theme.CurrentId;
        // ThemeOverride, when set, replaces the current theme id for both the spec and the seed.
        var spec = ThemeCatalog.Get(id).Aurora(DarkOverride ?? Theme.IsDark);
        var seed = ThemeCatalog.Get(id).Seed(DarkOverride ?? Theme.IsDark);
        _fieldFallback = new SolidColorBrush(ThemeSpec.Parse(seed.Chrome));
        _gpuSpec = spec;

        // A GPU success returns before the version bump, so frames still queued by any earlier CPU
        // loop are still accepted until a CPU restart.
        if (!PreferCpuField && TryUseGpu()) { InvalidateVisual(); return; }

        _fieldVersion++;
        var version = _fieldVersion;
        // The bitmap has the fixed field resolution, not the element size; OnRender stretches it,
        // using the scaling mode that Antialiasing sets.
        _fieldBitmap = new WriteableBitmap(AuroraField.RenderWidth, AuroraField.RenderHeight, 96, 96, PixelFormats.Bgra32, null);
        var cts = new System.Threading.CancellationTokenSource();
        _fieldCts = cts;
        // Captured here because the loop runs off the UI thread and cannot read dependency
        // properties.
        var motionScale = Math.Max(0.1, MotionScale);
        // The loop runs on the thread pool; its token is the one StopField cancels.
        _ = Task.Run(() => FieldLoop(spec, version, cts.Token, motionScale), cts.Token);
        InvalidateVisual();
    }

    /// <summary>
    /// The renderer is created lazily and reused. A throw during creation disables the GPU for
    /// good, while a renderer that is not yet ready only sends this restart to the CPU path.
    /// </summary>
    private bool TryUseGpu()
    {
        if (_gpuUnavailable) return false;
        if (_gpu is null)
        {
            try
            {
                _gpu = new GpuFieldRenderer();
                GpuFieldRenderer.Log("created 1440x1131");
            }
            catch (Exception ex)
            {
                GpuFieldRenderer.Log("create failed: " + ex);
                _gpuUnavailable = true;
                _gpu = null;
                return false;
            }
        }
        if (!_gpu.IsReady) return false;
        StartGpuTimer();
        return true;
    }

    private void StartGpuTimer()
    {
        if (_off || _gpu is null || !_active || !IsVisible) return;
        // The interval is fixed when the timer is first created. Example: FrameRate 30 gives 33.3
        // ms, while 0 or a negative value is floored to 1 fps (1000 ms).
        _gpuTimer ??= new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(1000.0 / Math.Max(1, FrameRate)) };
        // The Tick handler is attached only once, because this timer object survives stops and
        // restarts.
        if (!_gpuTimerHooked)
        {
            _gpuTimerHooked = true;
            _gpuTimer.Tick += (_, _) => RenderGpuFrame();
        }
        // Each start gives the renderer a fresh failure budget.
        _gpuMisses = 0;
        if (!_gpuTimer.IsEnabled) _gpuTimer.Start();
    }

    private void StopGpuTimer()
    {
        if (_gpuTimer is { IsEnabled: true }) _gpuTimer.Stop();
    }

    /// <summary>
    /// Stops its own timer as soon as any precondition fails. Field time is absolute clock time
    /// times MotionScale, so a restart continues the animation instead of rewinding it.
    /// </summary>
    private void RenderGpuFrame()
    {
        if (_off || !_active || !IsVisible || _gpu is null || _gpuSpec is null) { StopGpuTimer(); return; }
        var t = Theme.ReduceMotion
            ? 0
            : _clock.Elapsed.TotalSeconds * Math.Max(0.1, MotionScale);
        // A false return counts as a miss; successes reset the count.
        if (_gpu.Render(_gpuSpec, t, DarkOverride ?? Theme.IsDark))
        {
            _gpuMisses = 0;
            if (!_firstFrameSent)
            {
                _firstFrameSent = true;
                FirstFrame?.Invoke();
            }
            InvalidateVisual();
            // Reduced motion renders once and stops; otherwise FrameRate frames a second.
            if (Theme.ReduceMotion) StopGpuTimer();
        }
        else if (++_gpuMisses >= 45)
        {
            // ~1.5s of failures: abandon the GPU path rather than spin.
            DisposeGpu();
            // With the flag set, the following restart falls through to the CPU loop.
            _gpuUnavailable = true;
            RestartField();
        }
    }

    /// <summary>
    /// Disposal exceptions are swallowed so teardown always finishes and clears the references.
    /// </summary>
    private void DisposeGpu()
    {
        StopGpuTimer();
        try { _gpu?.Dispose(); } catch { }
        _gpu = null;
        _gpuSpec = null;
    }

    /// <summary>
    /// Only cancels and forgets the CPU loop and stops the GPU timer; the GPU renderer and the last
    /// bitmap are kept.
    /// </summary>
    private void StopField()
    {
        StopGpuTimer();
        try { _fieldCts?.Cancel(); } catch { }
        _fieldCts = null;
    }

    /// <summary>
    /// The frame buffer is reused for every frame. Awaiting the dispatcher call means the next
    /// frame isn't rendered into it until the UI thread has copied the current one. Each frame is
    /// followed by a 66 ms delay, so the rate stays under about 15 fps. Cancellation ends quietly,
    /// and any other exception is logged and ends the loop.
    /// </summary>
    private async Task FieldLoop(AuroraSpec spec, int version, System.Threading.CancellationToken token, double motionScale)
    {
        try
        {
            // 480x270 px * 4 bytes = 518,400 bytes.
            var bytes = new byte[AuroraField.RenderWidth * AuroraField.RenderHeight * 4];
            var field = new AuroraField(spec, false);
            var clock = Stopwatch.StartNew();
            // _active is also checked, so Pause or Unloaded stops the loop even without
            // cancellation.
            while (!token.IsCancellationRequested && _active)
            {
                var t = Theme.ReduceMotion ? 0 : clock.Elapsed.TotalSeconds * motionScale;
                field.Render(t, bytes);
                await Dispatcher.InvokeAsync(() => ApplyFieldFrame(bytes, version),
                    DispatcherPriority.Render, token);
                // With reduced motion, one frame at t=0 is shown and the loop exits.
                if (Theme.ReduceMotion) break;
                await Task.Delay(66, token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { GpuFieldRenderer.Log("cpu field fail: " + ex); }
    }

    /// <summary>
    /// Drops frames from a superseded loop or after the bitmap is gone, so a late frame from an old
    /// theme can't overwrite the new one.
    /// </summary>
    private void ApplyFieldFrame(byte[] bytes, int version)
    {
        if (version != _fieldVersion || _fieldBitmap is null) return;
        // The stride is width times four bytes per Bgra32 pixel.
        _fieldBitmap.WritePixels(new Int32Rect(0, 0, AuroraField.RenderWidth, AuroraField.RenderHeight), bytes, AuroraField.RenderWidth * 4, 0);
        if (!_firstFrameSent)
        {
            _firstFrameSent = true;
            FirstFrame?.Invoke();
        }
        InvalidateVisual();
    }

    // The atmosphere base: gradient backdrop, two feathered radial glows, grain, vignette —
    // rendered into a bitmap once per theme/size change, never per frame.
    private void EnsureBase(double w, double h)
    {
        // Skips work unless dirty, missing, or the size changed by half a pixel or more.
        if (!_baseDirty && _base is not null && Math.Abs(_baseW - w) < 0.5 && Math.Abs(_baseH - h) < 0.5) return;
        _baseDirty = false; _baseW = w; _baseH = h;
        var dpi = VisualTreeHelper.GetDpi(this);
        // Renders at physical pixel size: 1200 DIP at a 1.5 scale becomes 1800 px. The matching
        // DPI makes the bitmap map back to exactly w×h DIPs.
        var pw = Math.Max(1, (int)Math.Ceiling(w * dpi.DpiScaleX));
        var ph = Math.Max(1, (int)Math.Ceiling(h * dpi.DpiScaleY));
        var rt = new RenderTargetBitmap(pw, ph, 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
        var dv = new DrawingVisual();
        using (var c = dv.RenderOpen())
        {
            c.DrawRectangle(_backdrop, null, new Rect(0, 0, w, h));
            // Non-animated glows use fixed breathe values, since the base is not redrawn per
            // frame.
            DrawGlows(c, w, h, animate: false);
            c.DrawRectangle(_grain, null, new Rect(0, 0, w, h));
            c.DrawRectangle(_vignette, null, new Rect(0, 0, w, h));
        }
        rt.Render(dv);
        // Frozen so the cached bitmap can be drawn every frame without change tracking.
        rt.Freeze();
        _base = rt;
    }

    /// <summary>
    /// Builds 96 motes with radius 0.5–2.4, phase 0–2π and speed 0.004–0.015 per unit of _t. Every
    /// eighth mote (12 in all) is an accent.
    /// </summary>
    private void BuildScene()
    {
        _w = Math.Max(1, ActualWidth);
        _h = Math.Max(1, ActualHeight);
        _dust.Clear();
        for (var i = 0; i < 96; i++)
            _dust.Add(new Dust { X = _rnd.NextDouble(), Y = _rnd.NextDouble(),
                Radius = 0.5 + _rnd.NextDouble() * 1.9, Phase = _rnd.NextDouble() * Math.PI * 2,
                Speed = 0.004 + _rnd.NextDouble() * 0.011, Accent = i % 8 == 0 });
    }

    /// <summary>
    /// Two large radial glows at the top-left and bottom-right plus a horizon line at 90.5% height.
    /// Example in dark mode with animate false: the top glow opacity is .34 + .10 × .55 = .395.
    /// </summary>
    private void DrawGlows(DrawingContext dc, double w, double h, bool animate)
    {
        var breathe = animate ? 0.5 + 0.5 * Math.Sin(_t * 0.055) : 0.55;
        dc.PushOpacity((_dark ? 0.34 : 0.38) + 0.10 * breathe);
        dc.DrawEllipse(_topGlow, null, new Point(w * 0.14, h * 0.05), w * 0.62, h * 0.46);
        dc.Pop();
        breathe = animate ? 0.5 + 0.5 * Math.Sin(_t * 0.043 + 2.1) : 0.50;
        dc.PushOpacity(_dark ? 0.28 + 0.09 * breathe : 0.34 + 0.08 * breathe);
        dc.DrawEllipse(_bottomGlow, null, new Point(w * 0.9, h * 0.96), w * 0.58, h * 0.42);
        dc.Pop();
        dc.DrawLine(_horizonPen, new Point(w * 0.05, h * 0.905), new Point(w * 0.95, h * 0.905));
    }

    /// <summary>
    /// Arguments per curtain: left edge and width as fractions of w, base height and wave amplitude
    /// as fractions of h, phase seed, brush and opacity. It needs the four brushes from
    /// BuildBrushes.
    /// </summary>
    private void DrawCurtains(DrawingContext dc, double w, double h)
    {
        DrawCurtain(dc, w, h, -0.18, 0.86, 0.50, 0.038, 0.0, _curtains[0], 0.72);
        DrawCurtain(dc, w, h, 0.22, 0.82, 0.42, 0.034, 1.7, _curtains[1], 0.58);
        DrawCurtain(dc, w, h, 0.52, 0.70, 0.56, 0.030, 3.2, _curtains[2], 0.48);
        DrawCurtain(dc, w, h, 0.70, 0.56, 0.36, 0.026, 5.1, _curtains[3], 0.38);
    }

    /// <summary>
    /// Fills a shape running from above the top edge down to a wavy bottom edge, traced right to
    /// left, and fades it downward with the curtain mask. It then strokes that same edge as a crest
    /// and hangs 11 thin rays from the top. The crest recomputes the fill's wave formula, so a
    /// change must be made in both places.
    /// </summary>
    private void DrawCurtain(DrawingContext dc, double w, double h, double left, double width,
        double baseY, double amplitude, double seed, Brush brush, double opacity)
    {
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(new Point(w * left, -h * .12), true, true);
            ctx.LineTo(new Point(w * (left + width), -h * .12), true, false);
            const int n = 28;
            for (var i = n; i >= 0; i--)
            {
                var f = i / (double)n;
                var x = w * (left + width * f);
                var y = h * baseY + h * amplitude * Math.Sin(f * 5.1 + _t * .14 + seed)
                    + h * amplitude * .42 * Math.Sin(f * 11.6 - _t * .09 + seed * 1.6);
                ctx.LineTo(new Point(x, y), true, false);
            }
        }
        geo.Freeze();
        dc.PushOpacity(opacity);
        dc.PushOpacityMask(_curtainMask);
        dc.DrawGeometry(brush, null, geo);
        dc.Pop();
        dc.Pop();

        var crest = new StreamGeometry();
        using (var ctx = crest.Open())
        {
            var first = true;
            const int n = 32;
            for (var i = 0; i <= n; i++)
            {
                var f = i / (double)n;
                var x = w * (left + width * f);
                var y = h * baseY + h * amplitude * Math.Sin(f * 5.1 + _t * .14 + seed)
                    + h * amplitude * .42 * Math.Sin(f * 11.6 - _t * .09 + seed * 1.6);
                if (first) { ctx.BeginFigure(new Point(x, y), false, false); first = false; }
                else ctx.LineTo(new Point(x, y), true, false);
            }
        }
        crest.Freeze();
        dc.DrawGeometry(null, _ribbonEdges[0], crest);
        dc.PushOpacity(_dark ? 0.34 : 0.16);
        for (var i = 0; i < 11; i++)
        {
            var f = (i + .5) / 11;
            var x = w * (left + width * f);
            var y = h * baseY + h * amplitude * Math.Sin(f * 5.1 + _t * .14 + seed);
            // The rays slant 3 px and follow only the first wave term, so they end near the crest
            // rather than exactly on it.
            dc.DrawLine(_ribbonEdges[1], new Point(x, -h * .02), new Point(x + 3, y));
        }
        dc.Pop();
    }

    /// <summary>
    /// The fourth call reuses the first brush as a wide, very faint band (thickness .34 of h)
    /// behind the narrower three.
    /// </summary>
    private void DrawRibbons(DrawingContext dc, double w, double h)
    {
        DrawRibbon(dc, w, h, 0.40, -0.12, 0.075, 0.030, 0.0, _ribbons[0], _dark ? .34 : .46);
        DrawRibbon(dc, w, h, 0.62, 0.16, 0.062, 0.026, 2.4, _ribbons[1], _dark ? .26 : .36);
        DrawRibbon(dc, w, h, 0.82, -0.04, 0.052, 0.022, 4.7, _ribbons[2], _dark ? .20 : .28);
        DrawRibbon(dc, w, h, 0.56, -0.20, 0.34, 0.05, 5.9, _ribbons[0], _dark ? .055 : .08);
    }

    /// <summary>
    /// Y(x) tilts by slope per pixel from the centre and adds two sine waves that drift in opposite
    /// directions over time. The band spans 6% beyond each side so its ends stay off-screen.
    /// Example: h=900 and thickness .075 give a band 58–67.5 px deep, varying with the 0.86–1.0
    /// factor.
    /// </summary>
    private void DrawRibbon(DrawingContext dc, double w, double h, double baseY, double slope,
        double thickness, double amplitude, double phase, Brush brush, double opacity)
    {
        double Y(double x) => h * baseY + (x - w * .5) * slope
            + h * amplitude * Math.Sin(x / w * 5.9 + _t * .075 + phase)
            + h * amplitude * .44 * Math.Sin(x / w * 12.4 - _t * .052 + phase * 1.8);
        var x0 = -w * .06;
        var x1 = w * 1.06;
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            // The top edge is traced left to right and the bottom edge right to left, so the
            // closed figure has no crossing.
            ctx.BeginFigure(new Point(x0, Y(x0)), true, true);
            for (var i = 1; i <= 40; i++)
            {
                var x = x0 + (x1 - x0) * (i / 40.0);
                ctx.LineTo(new Point(x, Y(x)), true, false);
            }
            for (var i = 40; i >= 0; i--)
            {
                var x = x0 + (x1 - x0) * (i / 40.0);
                var y = Y(x) + h * thickness * (0.86 + 0.14 * Math.Sin(i * 0.8 + phase));
                ctx.LineTo(new Point(x, y), true, false);
            }
        }
        geo.Freeze();
        dc.PushOpacity(opacity);
        dc.DrawGeometry(brush, null, geo);
        dc.Pop();
    }

    /// <summary>
    /// Draws two counter-rotating arcs around a centre on the right and a small arc lower left;
    /// each arc covers 31% of its ellipse. The planet travels 1.6 times faster than the arcs and is
    /// skipped while its centre is outside the element.
    /// </summary>
    private void DrawOrbits(DrawingContext dc, double w, double h)
    {
        var cx = w * .82;
        var cy = h * .36;
        var a = _t * .028 + .7;
        DrawOrbitArc(dc, cx, cy, w * .46, h * .115, a, 46, _orbitPen);
        DrawOrbitArc(dc, cx, cy, w * .39, h * .082, -a * .72 + 1.9, 26, _orbitFaint);
        // A planet riding the orbit: one point with a soft glow.
        var b = a * 1.6 + .4;
        var px = cx + w * .46 * Math.Cos(b);
        var py = cy + h * .115 * Math.Sin(b);
        if (px > 0 && px < w && py > 0 && py < h)
        {
            dc.PushOpacity(_dark ? .8 : .4);
            dc.DrawEllipse(_dustAccent, null, new Point(px, py), 3.2, 3.2);
            dc.DrawEllipse(_dustGlow, null, new Point(px, py), 16, 16);
            dc.Pop();
        }
        var cx2 = w * .12;
        var cy2 = h * .8;
        DrawOrbitArc(dc, cx2, cy2, w * .2, h * .075, -_t * .022 + 2.4, 18, _orbitFaint);
    }

    /// <summary>
    /// Inside a -14° rotation about the lower-right centre, it draws five widening ellipses, each
    /// as three phase-shifted arcs, plus outward ticks on the innermost one (every third of 52, so
    /// 18 ticks). A comet, two side rails and a ticked horizon are drawn after the transform is
    /// popped.
    /// </summary>
    private void DrawOrbitField(DrawingContext dc, double w, double h)
    {
        var cx = w * .78;
        var cy = h * .82;
        var rot = -14;
        dc.PushTransform(new RotateTransform(rot, cx, cy));
        for (var i = 0; i < 5; i++)
        {
            var rx = w * (.18 + i * .066);
            var ry = h * (.062 + i * .030);
            var a = _t * (.016 + i * .005) + i * .55;
            var pen = i == 0 ? _orbitPen : _orbitFaint;
            DrawOrbitArc(dc, cx, cy, rx, ry, a, 44, pen);
            DrawOrbitArc(dc, cx, cy, rx, ry, a + Math.PI, 34, pen);
            DrawOrbitArc(dc, cx, cy, rx, ry, a + Math.PI / 2, 18, pen);
        }

        const int ticks = 52;
        for (var i = 0; i < ticks; i++)
        {
            if (i % 3 != 0) continue;
            var a = i / (double)ticks * Math.PI * 2 + _t * .016;
            var rx = w * .18;
            var ry = h * .062;
            var p0 = new Point(cx + rx * Math.Cos(a), cy + ry * Math.Sin(a));
            var p1 = new Point(cx + (rx + 9) * Math.Cos(a), cy + (ry + 5) * Math.Sin(a));
            dc.DrawLine(_techTick, p0, p1);
        }
        dc.Pop();

        var b = _t * .22 + .85;
        var pc = new Point(cx + w * .18 * Math.Cos(b), cy + h * .062 * Math.Sin(b));
        dc.PushOpacity(_dark ? .85 : .42);
        dc.DrawEllipse(_dustAccent, null, pc, 3.6, 3.6);
        dc.DrawEllipse(_dustGlow, null, pc, 18, 18);
        dc.Pop();
        DrawRail(dc, w * .08, h, true);
        DrawRail(dc, w * .93, h, false);
        dc.DrawLine(_horizonPen, new Point(w * .04, h * .905), new Point(w * .96, h * .905));
        for (var i = 0; i < 9; i++)
        {
            var x = w * (.06 + i * .11);
            dc.DrawLine(_techTick, new Point(x, h * .905), new Point(x, h * .905 - 7));
        }
    }

    /// <summary>
    /// A vertical rail from 16% to 86% of the height with 12 ticks, 7 px long, spaced 5.5% apart
    /// from 18%, pointing inward or outward according to ticksRight.
    /// </summary>
    private void DrawRail(DrawingContext dc, double x, double h, bool ticksRight)
    {
        dc.DrawLine(_techRail, new Point(x, h * .16), new Point(x, h * .86));
        for (var i = 0; i < 12; i++)
        {
            var y = h * (.18 + i * .055);
            var tx = x + (ticksRight ? 7 : -7);
            dc.DrawLine(_techTick, new Point(x, y), new Point(tx, y));
        }
    }

    /// <summary>
    /// Five narrow hanging wisps, each 14% wide and stepped 22.5% across from -10%, with alternate
    /// ones reaching lower, each with a thin ray. A faint ribbon is drawn over them.
    /// </summary>
    private void DrawLightWisps(DrawingContext dc, double w, double h)
    {
        for (var i = 0; i < 5; i++)
        {
            var left = w * (-0.1 + i * .225);
            var width = w * .14;
            var baseY = h * (.78 + (i % 2) * .07);
            var amp = h * .030;
            var phase = i * 1.35;
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(new Point(left, -h * .08), true, true);
                ctx.LineTo(new Point(left + width, -h * .08), true, false);
                const int n = 24;
                for (var j = n; j >= 0; j--)
                {
                    var f = j / (double)n;
                    var x = left + width * f;
                    var y = baseY + amp * Math.Sin(f * 4.6 + _t * .11 + phase) + amp * .35 * Math.Sin(f * 10.4 - _t * .07 + phase * 1.6);
                    ctx.LineTo(new Point(x, y), true, false);
                }
            }
            geo.Freeze();
            dc.PushOpacity(_dark ? .55 : .30);
            dc.DrawGeometry(_wispFill, null, geo);
            dc.Pop();

            var px = left + width * .5;
            var py = baseY + amp * Math.Sin(2.3 + _t * .11 + phase);
            dc.PushOpacity(_dark ? .38 : .20);
            dc.DrawLine(_orbitPen, new Point(px, -h * .02), new Point(px + 2, py));
            dc.Pop();
        }
        DrawRibbon(dc, w, h, .72, -.05, .10, .020, 1.2, _ribbons[1], _dark ? .18 : .12);
    }

    /// <summary>
    /// Radii grow in fixed pixels (34 to 537.5 for the 54 arcs) and are not scaled to the element,
    /// so larger windows show more empty margin. The whole group sways ±3° around -8°. Points that
    /// fall outside the bounds are skipped.
    /// </summary>
    private void DrawStarTrails(DrawingContext dc, double w, double h)
    {
        var cx = w * .50;
        var cy = h * .82;
        dc.PushTransform(new RotateTransform(-8 + 3 * Math.Sin(_t * .02), cx, cy));
        for (var i = 0; i < 54; i++)
        {
            var rx = 34.0 + i * 9.5;
            var ry = rx * (.44 + .05 * Math.Sin(i * .7));
            var a = i * .62 + _t * (.010 + i * .00035);
            var span = 0.34 + 0.26 * Math.Sin(i * 1.7);
            var pen = i % 7 == 0 ? _orbitPen : _orbitFaint;
            DrawOrbitArcCustom(dc, cx, cy, rx, ry, a, span, 22, pen);
        }
        for (var i = 0; i < 18; i++)
        {
            var r = 60 + i * 26;
            var a = i * 1.15 + _t * .03;
            var p = new Point(cx + r * Math.Cos(a), cy + r * .52 * Math.Sin(a));
            if (p.Y < 0 || p.Y > h || p.X < 0 || p.X > w) continue;
            dc.DrawEllipse(i % 5 == 0 ? _dustAccent : _dustSoft, null, p, i % 5 == 0 ? 2.6 : 1.4, i % 5 == 0 ? 2.6 : 1.4);
        }
        dc.Pop();
        dc.DrawLine(_horizonPen, new Point(w * .04, h * .905), new Point(w * .96, h * .905));
    }

    /// <summary>
    /// Like DrawOrbitArc but with a caller-chosen span in radians.
    /// </summary>
    private void DrawOrbitArcCustom(DrawingContext dc, double cx, double cy, double rx, double ry,
        double start, double span, int segments, Pen pen)
    {
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            for (var i = 0; i <= segments; i++)
            {
                var a = start + span * (i / (double)segments);
                var p = new Point(cx + rx * Math.Cos(a), cy + ry * Math.Sin(a));
                if (i == 0) ctx.BeginFigure(p, false, false);
                else ctx.LineTo(p, true, false);
            }
        }
        geo.Freeze();
        dc.DrawGeometry(null, pen, geo);
    }

    /// <summary>
    /// Uses every second mote and only in the lower 58% of the height, with the same drift and sway
    /// as DrawDust so each trail hangs below its mote.
    /// </summary>
    private void DrawDustTrails(DrawingContext dc, double w, double h)
    {
        dc.PushOpacity(_dark ? .26 : .12);
        for (var i = 0; i < _dust.Count; i += 2)
        {
            var d = _dust[i];
            var yn = (d.Y - _t * d.Speed) % 1;
            if (yn < 0) yn++;
            if (yn * h < h * .42) continue;
            var x = d.X * w + Math.Sin(_t * .22 + d.Phase) * 9;
            var len = 14 + d.Radius * 9;
            dc.DrawLine(_orbitFaint, new Point(x, yn * h), new Point(x - 2, yn * h + len));
        }
        dc.Pop();
    }

    /// <summary>
    /// The span is 0.62π, about 112° of the ellipse, traced from start in the given number of
    /// straight segments.
    /// </summary>
    private void DrawOrbitArc(DrawingContext dc, double cx, double cy, double rx, double ry, double start, int segments, Pen pen)
    {
        var geo = new StreamGeometry();
        const double span = Math.PI * 2 * .31;
        using (var ctx = geo.Open())
        {
            for (var i = 0; i <= segments; i++)
            {
                var a = start + span * (i / (double)segments);
                var p = new Point(cx + rx * Math.Cos(a), cy + ry * Math.Sin(a));
                if (i == 0) ctx.BeginFigure(p, false, false);
                else ctx.LineTo(p, true, false);
            }
        }
        geo.Freeze();
        dc.DrawGeometry(null, pen, geo);
    }

    /// <summary>
    /// Example drift: Y=.1, Speed=.01 and _t=20 give .1−.2 = −.1. C# % keeps the sign, so the next
    /// step wraps that to .9. Motes brighter than the .75 twinkle threshold use the core brush.
    /// Accent motes get a glow and are linked to up to three following accents that lie within 210
    /// px.
    /// </summary>
    private void DrawDust(DrawingContext dc, double w, double h)
    {
        var accent = new List<Point>(_dust.Count);
        dc.PushOpacity(_dark ? .82 : .58);
        for (var i = 0; i < _dust.Count; i++)
        {
            var d = _dust[i];
            var yn = (d.Y - _t * d.Speed) % 1;
            if (yn < 0) yn++;
            var tw = 0.55 + 0.45 * Math.Sin(_t * 0.9 + d.Phase);
            var x = d.X * w + Math.Sin(_t * .22 + d.Phase) * 9;
            var y = yn * h;
            var r = d.Radius * (d.Accent ? 1.25 : 1);
            var brush = d.Accent ? _dustAccent : tw > 0.75 ? _dustCore : _dustSoft;
            dc.DrawEllipse(brush, null, new Point(x, y), r, r);
            if (d.Accent)
            {
                dc.DrawEllipse(_dustGlow, null, new Point(x, y), r * 5.5, r * 5.5);
                accent.Add(new Point(x, y));
            }
        }
        dc.Pop();
        dc.PushOpacity(_dark ? .28 : .26);
        for (var i = 0; i < accent.Count; i++)
            for (var j = i + 1; j < accent.Count && j <= i + 3; j++)
            {
                var dx = accent[i].X - accent[j].X;
                var dy = accent[i].Y - accent[j].Y;
                if (dx * dx + dy * dy < 210 * 210) dc.DrawLine(_networkPen, accent[i], accent[j]);
            }
        dc.Pop();
    }

    /// <summary>
    /// p cycles from −.30 to 1.30, so the slanted line enters and leaves fully off-screen. One pass
    /// takes 1.6/.082 ≈ 19.5 units of _t, about 35 s of active time.
    /// </summary>
    private void DrawScan(DrawingContext dc, double w, double h)
    {
        var p = (_t * .082) % 1.6 - .30;
        var x = w * p;
        dc.PushOpacity(_dark ? .55 : .22);
        dc.DrawLine(_scanPen, new Point(x, -h * .1), new Point(x + w * .16, h * 1.1));
        dc.Pop();
    }

    /// <summary>
    /// Clears the palette flag and marks the base dirty, because the base bitmap bakes in the
    /// backdrop, glow, grain and vignette brushes. ink slightly dims every alpha in light mode
    /// (0.95 instead of 1.0).
    /// </summary>
    private void BuildBrushes()
    {
        _paletteDirty = false;
        _baseDirty = true;
        _dark = Luminance(BaseTopColor) < .42;
        var ink = _dark ? 1.0 : 0.95;

        var backdrop = new LinearGradientBrush { StartPoint = new Point(.12, 0), EndPoint = new Point(.82, 1) };
        backdrop.GradientStops.Add(new GradientStop(BaseTopColor, 0));
        // A middle stop at 55% between the two base colours, placed at offset .55, keeps the
        // gradient even along its diagonal.
        backdrop.GradientStops.Add(new GradientStop(Blend(BaseTopColor, BaseBottomColor, .55), .55));
        backdrop.GradientStops.Add(new GradientStop(BaseBottomColor, 1));
        backdrop.Freeze();
        _backdrop = backdrop;
        _topGlow = Radial(AccentColor, _dark ? ink * .20 : ink * .38, _dark ? ink * .06 : ink * .13);
        _bottomGlow = Radial(Violet, _dark ? ink * .18 : ink * .34, _dark ? ink * .05 : ink * .12);
        _horizonPen = FrozenPen(Colors.Transparent, 1);

        _curtains =
        [
            CurtainBrush(AccentColor, ink * .30),
            CurtainBrush(Accent2Color, ink * .26),
            CurtainBrush(Violet, ink * .22),
            CurtainBrush(AccentColor, ink * .16)
        ];
        _ribbons =
        [
            RibbonBrush(AccentColor, _dark ? ink * .26 : ink * .55),
            RibbonBrush(Accent2Color, _dark ? ink * .22 : ink * .48),
            RibbonBrush(Violet, _dark ? ink * .18 : ink * .42)
        ];
        _ribbonEdges =
        [
            FrozenPen(Colors.Transparent, 1),
            FrozenPen(Colors.Transparent, 1),
            FrozenPen(Colors.Transparent, 1)
        ];
        _orbitPen = FrozenPen(Alpha(AccentColor, ink * .10), .9);
        _orbitFaint = FrozenPen(Alpha(Accent2Color, ink * .06), .6);
        _techRail = FrozenPen(Colors.Transparent, 1);
        _techTick = FrozenPen(Colors.Transparent, 1);
        _wispFill = RibbonBrush(Accent2Color, ink * .38);
        _nodePen = FrozenPen(Alpha(InkColor, ink * .18), .6);
        _networkPen = FrozenPen(Colors.Transparent, 1);
        // These four brushes are created unfrozen and frozen together just below, before any
        // drawing uses them.
        _dustCore = new SolidColorBrush(Alpha(InkColor, ink * .62));
        _dustSoft = new SolidColorBrush(Alpha(AccentColor, ink * .28));
        _dustGlow = new SolidColorBrush(Alpha(AccentColor, ink * .055));
        _dustAccent = new SolidColorBrush(Alpha(AccentColor, ink * .82));
        _dustCore.Freeze(); _dustSoft.Freeze(); _dustGlow.Freeze(); _dustAccent.Freeze();
        _scanPen = FrozenPen(Colors.Transparent, 1);

        // The vignette: a centre-weighted radial darkening toward the edges, stronger in dark mode.
        var vignette = new RadialGradientBrush { Center = new Point(.5, .46), GradientOrigin = new Point(.5, .46), RadiusX = .84, RadiusY = .86 };
        // Fully clear up to 34% of the radius, then darkening to alpha 114/255 at the edge in dark
        // mode, or 40/255 in light mode.
        vignette.GradientStops.Add(new GradientStop(Colors.Transparent, .34));
        vignette.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(_dark ? 32 : 16), 0, 0, 0), .74));
        vignette.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(_dark ? 114 : 40), 0, 0, 0), 1));
        vignette.Freeze();
        _vignette = vignette;

        // A vertical opacity mask for curtains: mostly opaque at the top, about half by 56%, gone
        // at the bottom.
        var masked = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        masked.GradientStops.Add(new GradientStop(Color.FromArgb(230, 255, 255, 255), 0));
        masked.GradientStops.Add(new GradientStop(Color.FromArgb(120, 255, 255, 255), .56));
        masked.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 1));
        masked.Freeze();
        _curtainMask = masked;
        _grain = BuildGrain();
    }

    /// <summary>
    /// A horizontal gradient that is transparent at both ends and peaks at 48% of the width.
    /// </summary>
    private static Brush CurtainBrush(Color color, double alpha)
    {
        var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        b.GradientStops.Add(new GradientStop(Alpha(color, 0), 0));
        b.GradientStops.Add(new GradientStop(Alpha(color, alpha * .65), .16));
        b.GradientStops.Add(new GradientStop(Alpha(color, alpha), .48));
        b.GradientStops.Add(new GradientStop(Alpha(color, alpha * .55), .82));
        b.GradientStops.Add(new GradientStop(Alpha(color, 0), 1));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Like CurtainBrush but peaking later, at 58%, with a weaker rise from the left.
    /// </summary>
    private static Brush RibbonBrush(Color color, double alpha)
    {
        var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        b.GradientStops.Add(new GradientStop(Alpha(color, 0), 0));
        b.GradientStops.Add(new GradientStop(Alpha(color, alpha * .55), .28));
        b.GradientStops.Add(new GradientStop(Alpha(color, alpha), .58));
        b.GradientStops.Add(new GradientStop(Alpha(color, alpha * .50), .82));
        b.GradientStops.Add(new GradientStop(Alpha(color, 0), 1));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// inner and outer are alpha fractions at the centre and at 55% of the radius, fading to zero
    /// at the edge of whatever ellipse it fills.
    /// </summary>
    private static RadialGradientBrush Radial(Color color, double inner, double outer)
    {
        var b = new RadialGradientBrush { Center = new Point(.5, .5), GradientOrigin = new Point(.5, .5), RadiusX = .5, RadiusY = .5 };
        b.GradientStops.Add(new GradientStop(Alpha(color, inner), 0));
        b.GradientStops.Add(new GradientStop(Alpha(color, outer), .55));
        b.GradientStops.Add(new GradientStop(Alpha(color, 0), 1));
        b.Freeze();
        return b;
    }

    private static Pen FrozenPen(Color color, double thickness) { var p = new Pen(Solid(color), thickness); p.Freeze(); return p; }

    // A seeded micro-noise grain tile of faint white specks, repeated across the surface.
    private static Brush BuildGrain()
    {
        // 240 specks, each 0.7 px square, placed at whole-pixel spots in a 160 px tile with alpha
        // 10–35 of 255. The brush opacity of .22 dims them further.
        var group = new DrawingGroup();
        var rnd = new Random(0x4C11);
        for (var i = 0; i < 240; i++)
        {
            var b = new SolidColorBrush(Color.FromArgb((byte)(10 + rnd.Next(26)), 255, 255, 255));
            b.Freeze();
            group.Children.Add(new GeometryDrawing(b, null,
                new RectangleGeometry(new Rect(rnd.Next(0, 160), rnd.Next(0, 160), .7, .7))));
        }
        group.Freeze();
        // Absolute viewport units keep the tile at 160 DIP whatever size the filled rectangle has.
        var brush = new DrawingBrush(group)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 160, 160),
            ViewportUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.None
        };
        brush.Opacity = .22;
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Linear per-channel interpolation. Example: channels 5 and 9 at t=.55 give 5 + 4 × .55 = 7.2,
    /// which rounds to 7.
    /// </summary>
    private static Color Blend(Color a, Color b, double t) => Color.FromArgb(
        (byte)Math.Round(a.A + (b.A - a.A) * t),
        (byte)Math.Round(a.R + (b.R - a.R) * t),
        (byte)Math.Round(a.G + (b.G - a.G) * t),
        (byte)Math.Round(a.B + (b.B - a.B) * t));

    private static Brush Solid(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    /// <summary>
    /// Replaces the alpha with a 0..1 fraction clamped to a byte. Example: .82 × 255 = 209.1
    /// becomes 209, and 1.3 clamps to 255.
    /// </summary>
    private static Color Alpha(Color c, double alpha) => Color.FromArgb((byte)Math.Max(0, Math.Min(255, Math.Round(alpha * 255.0))), c.R, c.G, c.B);

    /// <summary>
    /// Weighted sum of the raw sRGB bytes scaled to 0..1. Example: the default top colour (5, 8,
    /// 14) gives about 0.031, well under the .42 dark threshold.
    /// </summary>
    private static double Luminance(Color c) => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;
}
