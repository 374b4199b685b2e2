using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Obtetec.Controls;

// Animated splash. Runs until the boot loader dismisses it.
//
//   Rendering — hooked to CompositionTarget.Rendering while loaded, repainting at about 30 fps.
//
//   Images — the still ground (vignette / brackets) and the crown layer (plate / engraving /
//   ticks / rim) are each baked to a 1:1 bitmap and rebuilt only on theme change or resize.
//   Baking them keeps the per-frame cost flat by avoiding thousands of path draws per frame.
public class CrownSplash : FrameworkElement
{
    // MARK: - Dependency properties

    /// 0..1 fade of the ornaments (bands, streaks, arcs, mark, sparks …).
    /// The presenter keeps them on screen until the Hub has loaded, then fades them out while
    /// the ground and crown stay, so the splash resolves into the Hub's own background.
    public static readonly DependencyProperty OrnamentFadeProperty =
        DependencyProperty.Register(nameof(OrnamentFade), typeof(double), typeof(CrownSplash),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public double OrnamentFade
    {
        get => (double)GetValue(OrnamentFadeProperty);
        set => SetValue(OrnamentFadeProperty, value);
    }

    /// 0..1 fade of the baked ground layer and the grain. When the Hub has rendered that
    /// backdrop itself, the splash lets the Hub backdrop show instead.
    public static readonly DependencyProperty GroundFadeProperty =
        DependencyProperty.Register(nameof(GroundFade), typeof(double), typeof(CrownSplash),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public double GroundFade
    {
        get => (double)GetValue(GroundFadeProperty);
        set => SetValue(GroundFadeProperty, value);
    }

    /// The crown radius is at least CrownRight × the rim x; a change re-bakes the still layers.
    public static readonly DependencyProperty CrownRightProperty = DependencyProperty.Register(nameof(CrownRight),
        typeof(double), typeof(CrownSplash), new FrameworkPropertyMetadata(1.02,
            FrameworkPropertyMetadataOptions.AffectsRender, (d, _) => ((CrownSplash)d)._bakeGround = null));
    /// Where the baked ground layer's bottom edge sits, as a fraction of the height.
    public static readonly DependencyProperty GroundAtProperty = Register(nameof(GroundAt), 1.0);
    /// Whether the rim emits the fence of short dashes that run out from it (the front layer).
    public static readonly DependencyProperty EmitsXFenceProperty = Register(nameof(EmitsXFence), true);
    /// Set by MainWindow.xaml; the current drawing has no crown outline, rise or nose that reads them.
    public static readonly DependencyProperty HeightRatioProperty = Register(nameof(HeightRatio), 0.0),
        CrownLeftProperty = Register(nameof(CrownLeft), 0.0), CrownBreadthProperty = Register(nameof(CrownBreadth), 0.0),
        CrownRiseProperty = Register(nameof(CrownRise), 0.0), NoseStartProperty = Register(nameof(NoseStart), 0.0),
        NoseEndProperty = Register(nameof(NoseEnd), 0.0);

    private static DependencyProperty Register(string name, object defaultValue) => DependencyProperty.Register(name,
        defaultValue.GetType(), typeof(CrownSplash), new FrameworkPropertyMetadata(defaultValue, FrameworkPropertyMetadataOptions.AffectsRender));

    public double CrownRight { get => (double)GetValue(CrownRightProperty); set => SetValue(CrownRightProperty, value); }
    public double GroundAt { get => (double)GetValue(GroundAtProperty); set => SetValue(GroundAtProperty, value); }
    public bool EmitsXFence { get => (bool)GetValue(EmitsXFenceProperty); set => SetValue(EmitsXFenceProperty, value); }
    public double HeightRatio { get => (double)GetValue(HeightRatioProperty); set => SetValue(HeightRatioProperty, value); }
    public double CrownLeft { get => (double)GetValue(CrownLeftProperty); set => SetValue(CrownLeftProperty, value); }
    public double CrownBreadth { get => (double)GetValue(CrownBreadthProperty); set => SetValue(CrownBreadthProperty, value); }
    public double CrownRise { get => (double)GetValue(CrownRiseProperty); set => SetValue(CrownRiseProperty, value); }
    public double NoseStart { get => (double)GetValue(NoseStartProperty); set => SetValue(NoseStartProperty, value); }
    public double NoseEnd { get => (double)GetValue(NoseEndProperty); set => SetValue(NoseEndProperty, value); }

    /// Set externally (e.g. by a verification tool) to drive the animation to a fixed
    /// time instead of the wall clock. Negative = live clock.
    public double DevTime { get; set; } = -1;

    /// When ≥ 0, drive the entry animation (bloom → ignition → reveal) from this fixed
    /// age in seconds. Lets a verifier re-enter the intro without restarting the splash.
    /// Negative uses the live clock.
    public double IntroAge { get; set; } = -1;

    /// Playback speed for the live intro clock. 1 is normal.
    public double IntroRate { get; set; } = 1;

    /// Seconds of entry animation: the bloom, the line traveling to its marks, the bands
    /// and ghost arcs lifting in, the mark drawing and settling, the first impact, and the
    /// rim first lighting.
    public const double IntroTailSeconds = 2.92;

    /// Wall time, in seconds, the intro takes at the current rate.
    public double IntroWallSeconds => IntroTailSeconds / Math.Clamp(IntroRate, 0.5, 2.0);

    /// Restarts the entry animation from its first frame. The presenter calls this at the
    /// moment it takes the window over, so the intro always plays from the top rather than
    /// from wherever the compositor's clock happens to be.
    public void StartIntro()
    {
        // A fixed IntroAge would otherwise keep overriding the live clock that starts here.
        IntroAge = -1;
        // A zero _introStart means the intro has not been started; see Age.
        _introStart = Environment.TickCount64;
    }

    /// The element's age in its own history: the fixed IntroAge when set, the live intro clock
    /// once StartIntro has been called, and a settled age otherwise.
    private double Age()
    {
        if (IntroAge >= 0) return IntroAge;
        // Before StartIntro has run, the age is 99 s. That lies past every intro threshold, so
        // each Ramp returns 1, the ignition and impact return early, and the scene draws fully
        // settled.
        if (_introStart == 0) return 99;
        // This is milliseconds since StartIntro, in seconds, times the clamped rate. At rate 2, an
        // intro age of 2.92 is reached after 1.46 s of wall time.
        return (Environment.TickCount64 - _introStart) / 1000.0 * Math.Clamp(IntroRate, 0.5, 2.0);
    }

    /// Diagnostic state for regressions where the splash does not draw. Not rendered.
    internal string DebugState =>
        $"off={_crownOff} hooked={_hooked} init={_init} start={_introStart} age={Age():0.00} " +
        $"frames={_frameNo} t={_t:0.00} bakeGround={_bakeGround is not null} bakeCrown={_bakeCrown is not null}";

    private static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);

    /// <summary>
    /// Maps v from a..b onto 0..1 and clamps outside that range; Ramp(1.1, 0.6, 1.6) = 0.5. It
    /// requires a ≠ b.
    /// </summary>
    private static double Ramp(double v, double a, double b) => Clamp((v - a) / (b - a), 0, 1);

    /// <summary>
    /// Cubic ease-out, fast at the start and slow at the finish; EaseOut(0.5) = 0.875.
    /// </summary>
    private static double EaseOut(double p) => 1 - Math.Pow(1 - p, 3);

    /// <summary>
    /// Checked once per instance, since the fields using it are readonly. OBTETEC_&lt;NAME&gt; set
    /// to "1", or a &lt;name&gt;_off.on file in the Obtetec folder under application data, turns
    /// that layer off.
    /// </summary>
    private static bool DiagOff(string name) =>
        Environment.GetEnvironmentVariable("OBTETEC_" + name.ToUpperInvariant()) == "1" ||
        File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec", name + "_off.on"));

    // Night palette.
    private static readonly Color Ice = Color.FromRgb(0xEC, 0xF7, 0xFF);
    private static readonly Color Cyan = Color.FromRgb(0x63, 0xE0, 0xFF);
    private static readonly Color Violet = Color.FromRgb(0x8B, 0x8C, 0xFF);
    private static readonly Color Amber = Color.FromRgb(0xE9, 0xC4, 0x89);

    // The theme recolours everything below so the splash stays on the current skin.
    private bool _darkTheme = true;

    // Current palette; the defaults are the night theme.
    private Color _ice = Ice, _cyan = Cyan, _violet = Violet, _amber = Amber,
                  _ink = Color.FromRgb(0xF2, 0xFA, 0xFF), _accent = Cyan, _accent2 = Violet,
                  _ambientAccent = Cyan, _ambientAccent2 = Violet,
                  _ambientInk = Color.FromRgb(0xF2, 0xFA, 0xFF),
                  _crownAccent = Cyan, _crownAccent2 = Violet,
                  _canvasTop = Color.FromRgb(0x06, 0x0B, 0x12), _canvasBottom = Color.FromRgb(0x02, 0x05, 0x09);

    // Diagnostic switches: an environment variable or a marker file turns a layer off.
    private readonly bool _crownOff =
        Environment.GetEnvironmentVariable("OBTETEC_NOCROWN") == "1" ||
        File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec", "crown_off.on"));
    private readonly bool _offGrain = DiagOff("grain");
    private readonly bool _offStreak = DiagOff("streak");
    private readonly bool _offArcs = DiagOff("arcs");
    private readonly bool _offMark = DiagOff("mark");
    private readonly bool _offSparks = DiagOff("sparks");

    private readonly Streak[] _streaks = new Streak[190];
    private readonly Spark[] _sparks = new Spark[70];
    /// <summary>
    /// A fixed seed gives the same streak and spark layout from the first Build on every run.
    /// </summary>
    private readonly Random _rng = new Random(31);

    public CrownSplash()
    {
        // The splash is not hit-testable, so it never takes mouse input from what lies beneath.
        IsHitTestVisible = false;
        Loaded += (_, _) =>
        {
            // Loaded and Unloaded can each fire more than once. _hooked keeps exactly one
            // subscription to the static Rendering event, and dropping it on unload keeps that
            // static event from holding the element and repainting it.
            if (_hooked) return;
            _hooked = true;
            CompositionTarget.Rendering += OnFrame;
        };
        Unloaded += (_, _) =>
        {
            if (!_hooked) return;
            _hooked = false;
            CompositionTarget.Rendering -= OnFrame;
        };
    }

    /// Theme colours in; the still layers bake again on the next frame. The Hub uses the
    /// canvas inputs to make the intro canvas read the same as the live Hub background.
    public void ApplyTheme(bool dark, Color accent, Color accent2, Color ink,
        Color canvasTop, Color canvasBottom)
    {
        _darkTheme = dark;
        _ambientAccent = accent; _ambientAccent2 = accent2; _ambientInk = ink;
        _canvasTop = canvasTop; _canvasBottom = canvasBottom;
        // Dark canvases get the bright night literals; light canvases get muted colours
        // so the engraving, streaks and light field do not sit as cold bright lines.
        _ice   = dark ? Ice   : Color.FromRgb(0x4F, 0x9F, 0xB2);
        _cyan  = dark ? Cyan  : Color.FromRgb(0x2A, 0x8F, 0xA6);
        _violet= dark ? Violet: Color.FromRgb(0x64, 0x66, 0xB8);
        _amber = dark ? Amber : Color.FromRgb(0x9A, 0x74, 0x38);
        _ink   = dark ? Color.FromRgb(0xF2, 0xFA, 0xFF) : Color.FromRgb(0x10, 0x30, 0x3B);
        // The crown palette follows the theme literals, while the ambient palette keeps the
        // caller's accents.
        _crownAccent = _cyan; _crownAccent2 = _violet;
        _accent = _crownAccent; _accent2 = _crownAccent2;
        // Nulling both bitmaps forces EnsureBake to rebake on the next render. Clearing _init
        // makes Build run again.
        _bakeGround = null; _bakeCrown = null; _bakeW = 0; _bakeH = 0; _init = false;
        InvalidateVisual();
    }

    private void UseAmbientPalette() { _accent = _ambientAccent; _accent2 = _ambientAccent2; }
    private void UseCrownPalette() { _accent = _crownAccent; _accent2 = _crownAccent2; }

    private static Color MixColor(Color a, Color b, double t)
    {
        // Blends RGB only, so the result is always opaque. Example: (0x06, 0x0B, 0x12) mixed 10 %
        // toward black gives (5, 10, 16).
        t = Clamp(t, 0, 1);
        return Color.FromRgb(
            (byte)Math.Round(a.R + (b.R - a.R) * t),
            (byte)Math.Round(a.G + (b.G - a.G) * t),
            (byte)Math.Round(a.B + (b.B - a.B) * t));
    }

    // MARK: - Loop

    private bool _init;
    private bool _hooked;
    private int _frameNo;
    private long _start;
    private long _lastFrame;
    private double _t;
    private long _introStart;

    // Entry timeline, in seconds of intro age.
    private const double T_Bloom = 0.18;
    private const double T_Ignite = 0.25;
    private const double T_Arcs = 0.9;
    private const double T_Mark = 1.4;
    private const double T_Hit = 1.85;

    private double _w, _h, _rimX, _R, _cx, _cy;
    private double _bakeW, _bakeH;
    private RenderTargetBitmap? _bakeGround;
    private RenderTargetBitmap? _bakeCrown;

    /// <summary>
    /// While DevTime ≥ 0 this handler neither advances _t nor invalidates, so a repaint then
    /// depends on something else invalidating the element.
    /// </summary>
    private void OnFrame(object? sender, EventArgs e)
    {
        // A verifier drives a fixed timeline; the live clock stays out of it.
        if (DevTime >= 0) return;
        long now = Environment.TickCount64;
        // _start is taken from the first tick, so _t, the looping-motion clock, starts at 0
        // independently of the intro clock.
        if (_start == 0) _start = now;
        // Cap the repaint rate at about 30 fps.
        if (now - _lastFrame < 33) return;
        // _lastFrame starts at 0, so the first tick always passes. With a 60 Hz compositor, ticks
        // arrive 16.7 ms apart and every second one clears the 33 ms gate.
        _lastFrame = now;
        _t = (now - _start) / 1000.0;
        InvalidateVisual();
    }

    private void Build()
    {
        // About one streak in ten is a hero: 90..300 px long at thickness 1.9, against 9..159 px
        // for the rest.
        for (int i = 0; i < _streaks.Length; i++)
        {
            bool hero = _rng.NextDouble() < 0.10;
            _streaks[i] = new Streak
            {
                Y = 0.03 + _rng.NextDouble() * 0.94,
                Len = hero ? 90 + _rng.NextDouble() * 210 : 9 + _rng.NextDouble() * 150,
                Thick = hero ? 1.9 : (_rng.NextDouble() < 0.14 ? 1.4 : 0.9),
                Alpha = (hero ? 0.16 : 0.05) + _rng.NextDouble() * 0.26,
                Speed = 16 + _rng.NextDouble() * 54,
                Phase = _rng.NextDouble() * 6.28,
                Hero = hero,
            };
        }
        // Spark colours are copied from the palette at build time, which is why a theme change has
        // to rebuild them.
        var colors = new[] { _cyan, _violet, _amber, _ice };
        for (int i = 0; i < _sparks.Length; i++)
        {
            _sparks[i] = new Spark
            {
                X = _rng.NextDouble(), Y = 0.02 + _rng.NextDouble() * 0.96,
                R = 0.7 + _rng.NextDouble() * 1.5, Phase = _rng.NextDouble() * 6.28,
                Alpha = 0.08 + _rng.NextDouble() * 0.38, Color = colors[_rng.Next(colors.Length)],
            };
        }
    }

    private void Layout(double w, double h)
    {
        _w = w; _h = h;
        _cy = h * 0.492;
        _rimX = w * 0.635;
        _R = Math.Max(h * 1.36, _rimX * CrownRight);
        // The centre is placed so the circle's rightmost point lands on the rim x. Because the
        // radius is at least 1.02 × rim x, the centre always sits left of the element. At
        // 1242×700: rim x 788.7, radius 952, centre (−163.3, 344.4).
        _cx = _rimX - _R;
        RimNow = _rimX; CyNow = _cy; CenterXNow = _cx; RadiusNow = _R;
    }

    /// Geometry of the current layout, so a preview layer can draw on the same rim.
    public double RimNow { get; private set; }
    public double CyNow { get; private set; }
    public double CenterXNow { get; private set; }
    public double RadiusNow { get; private set; }

    /// <summary>
    /// Angle 0 points right, and positive angles turn downward because screen y grows downward.
    /// −1.5708..1.5708 is the right half of the circle, top to bottom.
    /// </summary>
    private Point P(double a, double r) => new(_cx + Math.Cos(a) * r, _cy + Math.Sin(a) * r);

    private double RimXAt(double y)
    {
        double d = y - _cy;
        double v = _R * _R - d * d;
        // This is the x where the circle crosses height y. The radius is at least 1.36 × height,
        // so any y inside the element stays within it and the rim-x fallback applies only beyond.
        // At 1242×700, y = 0 gives about 724.2, against 788.7 on the centre line.
        return v <= 0 ? _rimX : _cx + Math.Sqrt(v);
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (_crownOff) return;
        double w = ActualWidth, h = ActualHeight;
        // Below 120 px in either direction nothing is drawn, and neither Build nor the bake runs.
        if (w < 120 || h < 120) return;
        // Build runs lazily at the first sized render. ApplyTheme clears _init so sparks are
        // rebuilt with colours from the new palette. _rng keeps its state, so a rebuild draws
        // fresh values and the streak and spark layouts differ after a theme change.
        if (!_init) { _init = true; Build(); }

        // The stopwatch exists only while GPU logging is on. _frameNo also counts only then,
        // because its increment sits after the null check.
        var sw = Obtetec.Core.Hardware.GpuLogEnabled ? Stopwatch.StartNew() : null;

        Layout(w, h);
        // Layout must run first, because the bake draws with the rim and centre it computes.
        EnsureBake(w, h);
        // DevTime replaces only the looping-motion clock. The intro stages follow Age, which
        // IntroAge controls.
        double t = DevTime >= 0 ? DevTime : _t;
        // Ignition beat follows its own clock so a splash that has not been handed off yet
        // holds the settled scene.
        double age = Age();

        // Ground backdrop — baked; nothing animates there.
        if (_bakeGround is not null)
        {
            double g = Ramp(age, 0.6, 1.6) * (1 - Clamp(GroundFade, 0, 1));
            // Example: age 1.1 and GroundFade 0.5 give 0.5 × 0.5 = 0.25 opacity. Below 0.01 the
            // bitmap is skipped.
            if (g > 0.01) { dc.PushOpacity(g); dc.DrawImage(_bakeGround, new Rect(0, h * GroundAt - h, w, h)); dc.Pop(); }
        }
        // The crown field is baked too (its own DrawingContext, like the ground).
        if (_bakeCrown is not null) { dc.PushOpacity(Ramp(age, 0.6, 1.6)); dc.DrawImage(_bakeCrown, new Rect(0, 0, w, h)); dc.Pop(); }

        // The ignition line draws from the first light, so the arc underneath it draws in too.
        UseCrownPalette();
        DrawIgnition(dc, w, h, age);

        // The ornaments fade out together once the Hub is up behind them, so the splash
        // resolves into the Hub's background instead of cutting to it.
        double fadeKeep = 1 - 0.95 * Clamp(OrnamentFade, 0, 1);
        dc.PushOpacity(fadeKeep);
        UseAmbientPalette();
        DrawBands(dc, w, h, t, Ramp(age, 0.75, 1.55));
        if (!_offStreak) DrawStreaks(dc, w, h, t, Ramp(age, 1.95, 2.7));

        // Front structure stays below the mark; only the ghost arcs may cross it.
        UseCrownPalette();
        if (EmitsXFence) DrawFront(dc, w, h, t, Ramp(age, 1.95, 2.7));
        if (!_offArcs) DrawArcs(dc, w, h, t, age);

        // The mark sits above the whole structure.
        if (_darkTheme)
        {
            // On dark the mark is drawn first, so the impact rings and sparks land over it.
            UseCrownPalette();
            if (!_offMark) DrawMarkStage(dc, w, h, t, age);
            DrawImpact(dc, w, h, age);
            if (!_offSparks) DrawSparks(dc, w, h, t, Ramp(age, 1.15, 2.1));
        }
        else
        {
            UseCrownPalette();
            // Light splash keeps the same structural layering, with the mark in front.
            DrawImpact(dc, w, h, age);
            if (!_offSparks) DrawSparks(dc, w, h, t, Ramp(age, 1.15, 2.1));
            if (!_offMark) DrawMarkStage(dc, w, h, t, age);
        }
        dc.Pop();

        // The rim sheen stays above the composed scene.
        UseCrownPalette();
        // This sits outside the ornament group, so OrnamentFade leaves the sheen untouched.
        DrawRimSheen(dc, t, Ramp(age, 2.05, 2.75));

        // Scan stays light and inside the event language
        UseAmbientPalette();
        DrawScan(dc, w, h, t, Ramp(age, 2.3, 2.9));
        if (!_offGrain) DrawGrain(dc, w, h, t);

        // Every tenth frame, log the render time when GPU logging is on.
        if (sw is not null && ++_frameNo % 10 == 1)
        {
            // Frames 1, 11, 21 … are logged.
            Obtetec.Core.Hardware.GpuLog($"render={sw.Elapsed.TotalMilliseconds:0.0}ms");
        }
    }

    private void DrawIgnition(DrawingContext dc, double w, double h, double age)
    {
        // Past 2.4 s nothing of the ignition remains: the bloom ends at 1.03 s, the embers at 1.45
        // s and the lit arc at 1.6 s.
        if (age > 2.4) return;
        var hot = new Point(_rimX, _cy);

        // Bloom — the first light: a cool bloom expanding where the rim is about to light.
        if (age > T_Bloom)
        {
            double q = Ramp(age, T_Bloom, 1.03);
            // The bloom grows from 10 to 350 px in radius while its opacity falls with (1−q)^2.1.
            // At q = 0.5 the radius is 307.5 and the opacity about 0.15.
            double bloomR = 10 + 340 * EaseOut(q);
            double bloomA = 0.66 * Math.Pow(1 - q, 2.1);
            if (bloomA > 0.004)
            {
                var bloom = new RadialGradientBrush { GradientOrigin = new Point(0.5, 0.5), Center = new Point(0.5, 0.5), RadiusX = 0.5, RadiusY = 0.5 };
                Color hi = _darkTheme ? Colors.White : _ice, mid = _darkTheme ? Color.FromRgb(0x9F, 0xE2, 0xFF) : _accent,
                    edge = _darkTheme ? Color.FromRgb(0x3C, 0x78, 0xE0) : _accent2;
                bloom.GradientStops.Add(new GradientStop(Color.FromArgb(242, hi.R, hi.G, hi.B), 0));
                bloom.GradientStops.Add(new GradientStop(Color.FromArgb(138, mid.R, mid.G, mid.B), 0.24));
                bloom.GradientStops.Add(new GradientStop(Color.FromArgb(46, edge.R, edge.G, edge.B), 0.58));
                bloom.GradientStops.Add(new GradientStop(Color.FromArgb(0, edge.R, edge.G, edge.B), 1));
                bloom.Freeze();
                dc.PushOpacity(bloomA);
                dc.DrawEllipse(bloom, null, hot, bloomR, bloomR);
                dc.Pop();
            }
        }

        double head = Ramp(age, T_Ignite, 1.2);
        // Before 0.25 s only the bloom shows.
        if (head <= 0) return;

        // Embers thrown outward from the hot point in a fan, gone before the line settles.
        double sparks = 1 - Ramp(age, 0.28, 1.45);
        if (sparks > 0)
            for (int k = 0; k < 34; k++)
            {
                // 34 embers fan over ±1.15 rad, each launched 9 ms after the previous one. k % 6
                // gives six travel distances from 70 to 310 px.
                double a0 = -1.15 + k / 33.0 * 2.3, d0 = T_Bloom + k * 0.009;
                double s = Ramp(age, d0, d0 + 0.62);
                if (s <= 0) continue;
                double r = (70 + k % 6 * 48) * EaseOut(s);
                var ember = new Point(hot.X + Math.Cos(a0) * r, hot.Y + Math.Sin(a0) * r);
                Color warm = k % 7 == 0 ? _amber : (k % 3 == 0 ? _cyan : _ice);
                // Alpha falls from 158 to 0 as age nears 1.45.
                var eb = new SolidColorBrush(Color.FromArgb((byte)Math.Clamp(158.1 * sparks, 0, 255), warm.R, warm.G, warm.B));
                eb.Freeze(); dc.DrawEllipse(eb, null, ember, 1.9, 1.9);
            }

        bool swept = head >= 1;
        // Once the sweep has finished, the lit arc fades on the inverse of the crown bake's
        // 0.6..1.6 ramp, so the baked rim takes over as it leaves. Until then it stays at full
        // strength.
        double fade = swept ? 1 - Ramp(age, 0.6, 1.6) : 1;
        if (fade <= 0.02) return;

        // light takes the arc from the centre toward both ends at once, onto the full half circle.
        double half = 1.5708 * EaseOut(head);
        var arc = Arc(_cx, _cy, _R, -half, half, 80);
        var lit = new Pen(new SolidColorBrush(Color.FromArgb(230, _ice.R, _ice.G, _ice.B)), 2.2);
        var aura = new Pen(new SolidColorBrush(Color.FromArgb(34, _accent.R, _accent.G, _accent.B)), 16);
        lit.Freeze(); aura.Freeze();
        dc.PushOpacity(fade);
        dc.DrawGeometry(null, aura, arc);
        dc.DrawGeometry(null, lit, arc);
        dc.Pop();

        // The knots only travel while the sweep is under way.
        if (swept) return;
        // Head: a cool knot at each drawn end while it travels.
        var knot = new RadialGradientBrush { GradientOrigin = new Point(0.5, 0.5), Center = new Point(0.5, 0.5), RadiusX = 0.5, RadiusY = 0.5 };
        knot.GradientStops.Add(new GradientStop(Color.FromArgb(216, _ice.R, _ice.G, _ice.B), 0));
        knot.GradientStops.Add(new GradientStop(Color.FromArgb(80, _accent.R, _accent.G, _accent.B), 0.4));
        knot.GradientStops.Add(new GradientStop(Color.FromArgb(0, _accent2.R, _accent2.G, _accent2.B), 1));
        knot.Freeze();
        foreach (double a in new[] { -half, half })
        {
            var pt = P(a, _R);
            // Flickers between 0.22 and 0.62 at 18 rad/s.
            dc.PushOpacity(0.42 + 0.20 * Math.Sin(age * 18));
            dc.DrawEllipse(knot, null, pt, 30, 30);
            dc.Pop();
        }

    }

    private void DrawMarkStage(DrawingContext dc, double w, double h, double t, double age)
    {
        // DrawImpact uses the same centre and size, so the two must change together.
        double mx = w * 0.175, my = h * 0.463, size = h * 0.12;
        // Resolve the mark only after the rim has passed the hot point and the ignition
        // knots have mostly faded.
        double hit = Ramp(age, T_Mark, 2.02);
        // Formation — the mark condensing from oversized, dipping slightly under its size
        // and settling onto its true scale.
        if (hit <= 0) return;
        // The scale keyframes join without jumps: 2.30 shrinks quadratically to 0.94 by hit 0.45,
        // rises to 1.05 by 0.72, then settles to 1.00 at 1.
        double s;
        if (hit < 0.45) { double u = hit / 0.45; s = 2.30 + (0.94 - 2.30) * u * u; }
        else if (hit < 0.72) { s = 0.94 + 0.11 * EaseOut((hit - 0.45) / 0.27); }
        else { s = 1.05 - 0.05 * EaseOut((hit - 0.72) / 0.28); }

        // Opacity reaches 1 a quarter of the way through the resolve, at age 1.4 + 0.25 × 0.62 =
        // 1.555 s.
        dc.PushOpacity(Clamp(hit * 4.0, 0.0, 1.0));
        // Scales about the mark centre, so the mark condenses in place. Both pushes are popped
        // before the residue ring.
        dc.PushTransform(new ScaleTransform(s, s, mx, my));
        DrawMark(dc, mx, my, size, t);
        dc.Pop();
        dc.Pop();

        // Ignition residue — one ring closing in as the mark resolves
        // (0.15 -> 1.0 of the resolve), thinning as it travels.
        if (hit <= 0.15 || hit >= 1) return;
        double up = Ramp(hit, 0.15, 1.0);
        // The ring shrinks from 1.05 to 0.43 of the mark size, with its height 0.62 of its width,
        // while its alpha falls from 34 to 0.
        double rr = size * 1.05 - size * 0.62 * EaseOut(up);
        var ember = new Pen(new SolidColorBrush(Color.FromArgb((byte)(34 * (1 - up)), _accent.R, _accent.G, _accent.B)), 1);
        ember.Freeze();
        dc.DrawEllipse(null, ember, new Point(mx, my), rr, rr * 0.62);
    }

    private void DrawImpact(DrawingContext dc, double w, double h, double age)
    {
        double t0 = age - T_Hit; // impact frame at ~1.85s
        // The window is 1.85..3.75 s of intro age; the settled age of 99 skips it.
        if (t0 <= 0 || t0 > 1.9) return;
        var hit = new Point(w * 0.175, h * 0.463);
        double size = h * 0.12;

        // Two rings closing in around the mark.
        for (int k = 0; k < 2; k++)
        {
            // The second ring starts 0.11 s after the first. Each closes over 0.46 s from 2.05 to
            // 0.63 of the mark size and is skipped once done.
            double raw = Ramp(t0 - k * 0.11, 0, 0.46);
            if (raw >= 1) continue;
            double d = EaseOut(raw);
            double rr = size * (2.05 - 1.42 * d);
            var glow = k == 0
                ? (_darkTheme ? Color.FromArgb(70, _ice.R, _ice.G, _ice.B) : Color.FromArgb(48, _accent.R, _accent.G, _accent.B))
                : Color.FromArgb(42, _accent.R, _accent.G, _accent.B);
            var ring = new Pen(new SolidColorBrush(Color.FromArgb(
                (byte)(glow.A * (1 - 0.45 * d)), glow.R, glow.G, glow.B)), 1.0 + 0.7 * (1 - d));
            ring.Freeze();
            dc.DrawEllipse(null, ring, hit, rr, rr * 0.62);
        }

        // Dark theme only — a brief glow behind the mark at the instant of resolve,
        // fading between 0.3s and 0.78s.
        double halo = Ramp(t0, 0.30, 0.78);
        if (_darkTheme && halo < 1)
        {
            var hs = new RadialGradientBrush { GradientOrigin = new Point(0.5, 0.5), Center = new Point(0.5, 0.5), RadiusX = 0.5, RadiusY = 0.5 };
            hs.GradientStops.Add(new GradientStop(Color.FromArgb(122, _ice.R, _ice.G, _ice.B), 0));
            hs.GradientStops.Add(new GradientStop(Color.FromArgb(34, _accent.R, _accent.G, _accent.B), 0.42));
            hs.GradientStops.Add(new GradientStop(Color.FromArgb(0, _accent2.R, _accent2.G, _accent2.B), 1));
            hs.Freeze();
            dc.PushOpacity(1 - halo);
            dc.DrawEllipse(hs, null, hit, size * 0.34, size * 0.24);
            dc.Pop();
        }

        // Central rim flash — three short offset strokes at the rim centre, and nothing more.
        var impact = new Point(_rimX, _cy);
        for (int k = 0; k < 3; k++)
        {
            // The three strokes sit 26 px apart, staggered 75 ms and starting 0.1 s after impact.
            // Each lives 0.34 s, and sin(π·raw) makes it rise and fall while its half length grows
            // from 9 to 14 px.
            double raw = Ramp(t0 - 0.1 - k * 0.075, 0, 0.34);
            if (raw <= 0 || raw >= 1) continue;
            double q = Math.Sin(Math.PI * raw);
            double y = impact.Y + (k - 1) * 26;
            double half = 9 + 5 * q;
            var fc = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
            fc.GradientStops.Add(new GradientStop(Color.FromArgb(0, _accent.R, _accent.G, _accent.B), 0));
            fc.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(180 * q),
                (_darkTheme ? _ice : _accent).R, (_darkTheme ? _ice : _accent).G, (_darkTheme ? _ice : _accent).B), 0.45));
            fc.GradientStops.Add(new GradientStop(Color.FromArgb(0, _accent.R, _accent.G, _accent.B), 1));
            fc.Freeze();
            var fp = new Pen(fc, 1.6);
            fp.Freeze();
            dc.DrawLine(fp, new Point(impact.X - half, y), new Point(impact.X + half, y));
        }
    }

    // MARK: - Ground / crown backdrop (drawn to a baked bitmap on theme change / resize)

    private void EnsureBake(double w, double h)
    {
        // Only the ground bitmap is checked, since both are baked together here and cleared
        // together by ApplyTheme. Sizes within half a pixel count as unchanged.
        if (_bakeGround is not null && Math.Abs(w - _bakeW) < 0.5 && Math.Abs(h - _bakeH) < 0.5) return;
        _bakeW = w; _bakeH = h;
        // The ground reads the ambient accents and the crown layer the crown accents, so the
        // palette is switched before each bake.
        UseAmbientPalette();
        _bakeGround = Bake(w, h, DrawGroundStatic);
        UseCrownPalette();
        _bakeCrown = Bake(w, h, DrawCrownStatic);
    }

    private static RenderTargetBitmap Bake(double w, double h, Action<DrawingContext, double, double> draw)
    {
        var v = new DrawingVisual();
        using (DrawingContext bc = v.RenderOpen()) draw(bc, w, h);
        // Pixel size rounds up, e.g. 1241.3 becomes 1242. At 96 dpi one pixel equals one
        // device-independent unit, so the bitmap maps 1:1 onto the element.
        var bmp = new RenderTargetBitmap((int)Math.Ceiling(w), (int)Math.Ceiling(h), 96, 96, PixelFormats.Pbgra32);
        bmp.Render(v);
        // A frozen bitmap is read-only and is drawn every frame without change tracking.
        bmp.Freeze();
        return bmp;
    }

    private void DrawGroundStatic(DrawingContext dc, double w, double h)
    {
        // Backdrop washes share the target Hub canvas. The dark theme expresses them as low
        // lifts from black; the light theme uses the same relations around its own bright
        // canvas so the transition changes mood without changing the surface hierarchy.
        if (_darkTheme)
        {
            // The canvas colours, pushed slightly toward black, blended top to bottom.
            Color groundTop = MixColor(_canvasTop, Colors.Black, 0.10);
            Color groundBottom = MixColor(_canvasBottom, Colors.Black, 0.12);
            Color groundMid = MixColor(groundTop, groundBottom, 0.52);
            var bg = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0.18, 1) };
            bg.GradientStops.Add(new GradientStop(groundTop, 0));
            bg.GradientStops.Add(new GradientStop(groundMid, 0.52));
            bg.GradientStops.Add(new GradientStop(groundBottom, 1));
            bg.Freeze();
            dc.DrawRectangle(bg, null, new Rect(0, 0, w, h));

            // Centred on the rim's hot point in absolute coordinates, and clear at both its centre
            // and its edge.
            var wash = new RadialGradientBrush { MappingMode = BrushMappingMode.Absolute, Center = new Point(_rimX, _cy), GradientOrigin = new Point(_rimX, _cy), RadiusX = w * 0.66, RadiusY = h * 0.66 };
            wash.GradientStops.Add(new GradientStop(Color.FromArgb(0, _accent.R, _accent.G, _accent.B), 0));
            wash.GradientStops.Add(new GradientStop(Color.FromArgb(30, _accent.R, _accent.G, _accent.B), 0.30));
            wash.GradientStops.Add(new GradientStop(Color.FromArgb(12, _accent2.R, _accent2.G, _accent2.B), 0.62));
            wash.GradientStops.Add(new GradientStop(Color.FromArgb(0, _accent2.R, _accent2.G, _accent2.B), 1));
            wash.Freeze();
            dc.DrawRectangle(wash, null, new Rect(0, 0, w, h));

            // Corners darken toward 136/255 black; the centre stays clear.
            var vig = new RadialGradientBrush { MappingMode = BrushMappingMode.Absolute, Center = new Point(w * 0.42, h * 0.50), GradientOrigin = new Point(w * 0.42, h * 0.50),
                RadiusX = w * 0.86, RadiusY = h * 0.78 };
            vig.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0x00, 0x00, 0x00), 0.42));
            vig.GradientStops.Add(new GradientStop(Color.FromArgb(62, 0x00, 0x00, 0x00), 0.82));
            vig.GradientStops.Add(new GradientStop(Color.FromArgb(136, 0x00, 0x00, 0x00), 1));
            vig.Freeze();
            dc.DrawRectangle(vig, null, new Rect(0, 0, w, h));
        }
        else
        {
            // Light theme: the canvas colours lifted toward white, drawn translucent.
            Color groundTop = MixColor(_canvasTop, Colors.White, 0.42);
            Color groundMid = MixColor(_canvasBottom, Colors.White, 0.22);
            Color groundBottom = MixColor(groundMid, Colors.White, 0.20);
            var bg = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0.18, 1) };
            // Alphas of 52..68 keep this base translucent, so what sits behind the element shows
            // through.
            bg.GradientStops.Add(new GradientStop(Color.FromArgb(52, groundTop.R, groundTop.G, groundTop.B), 0));
            bg.GradientStops.Add(new GradientStop(Color.FromArgb(60, groundMid.R, groundMid.G, groundMid.B), 0.52));
            bg.GradientStops.Add(new GradientStop(Color.FromArgb(68, groundBottom.R, groundBottom.G, groundBottom.B), 1));
            bg.Freeze();
            dc.DrawRectangle(bg, null, new Rect(0, 0, w, h));

            var wash = new RadialGradientBrush { MappingMode = BrushMappingMode.Absolute, Center = new Point(_rimX, _cy), GradientOrigin = new Point(_rimX, _cy), RadiusX = w * 0.66, RadiusY = h * 0.66 };
            wash.GradientStops.Add(new GradientStop(Color.FromArgb(0, _accent.R, _accent.G, _accent.B), 0));
            wash.GradientStops.Add(new GradientStop(Color.FromArgb(22, _accent.R, _accent.G, _accent.B), 0.30));
            wash.GradientStops.Add(new GradientStop(Color.FromArgb(8, _accent2.R, _accent2.G, _accent2.B), 0.62));
            wash.GradientStops.Add(new GradientStop(Color.FromArgb(0, _accent2.R, _accent2.G, _accent2.B), 1));
            wash.Freeze();
            dc.DrawRectangle(wash, null, new Rect(0, 0, w, h));

            // A much gentler corner falloff than the night vignette.
            var vig = new RadialGradientBrush { MappingMode = BrushMappingMode.Absolute, Center = new Point(w * 0.42, h * 0.50), GradientOrigin = new Point(w * 0.42, h * 0.50),
                RadiusX = w * 0.86, RadiusY = h * 0.78 };
            vig.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0x00, 0x00, 0x00), 0.42));
            vig.GradientStops.Add(new GradientStop(Color.FromArgb(18, 0x00, 0x00, 0x00), 0.82));
            vig.GradientStops.Add(new GradientStop(Color.FromArgb(56, 0x00, 0x00, 0x00), 1));
            vig.Freeze();
            dc.DrawRectangle(vig, null, new Rect(0, 0, w, h));
        }

        DrawBrackets(dc, w, h);
    }

    /// <summary>
    /// Layers draw back to front: light map, plate scoring, engraving, ticks, light-theme glow,
    /// then the rim strokes on top.
    /// </summary>
    private void DrawCrownStatic(DrawingContext dc, double w, double h)
    {
        // A faint accent light filling the crown disc.
        var lightMap = new RadialGradientBrush { MappingMode = BrushMappingMode.Absolute,
            Center = new Point(_cx, _cy), GradientOrigin = new Point(_cx, _cy),
            RadiusX = _R, RadiusY = _R };
        lightMap.GradientStops.Add(new GradientStop(Color.FromArgb(_darkTheme ? (byte)12 : (byte)16, _ambientAccent.R, _ambientAccent.G, _ambientAccent.B), 0.0));
        lightMap.GradientStops.Add(new GradientStop(Color.FromArgb(_darkTheme ? (byte)5 : (byte)6, _ambientAccent2.R, _ambientAccent2.G, _ambientAccent2.B), 0.72));
        lightMap.GradientStops.Add(new GradientStop(Color.FromArgb(0, _ambientAccent2.R, _ambientAccent2.G, _ambientAccent2.B), 1.0));
        lightMap.Freeze();
        dc.DrawEllipse(lightMap, null, new Point(_cx, _cy), _R, _R);
        DrawPlate(dc, w, h);
        DrawEngraving(dc, w, h);
        DrawRimTicks(dc, w, h);   // radial ticks + chord lines only
        if (!_darkTheme) DrawLightRimGlow(dc, w);
        DrawRim(dc, w, h);
    }

    /// Accent light around the rim on the light splash, as many thin overdrawn arcs summing to
    /// a presence. Lives in the crown bake, so the cost is paid once, not per frame.
    private void DrawLightRimGlow(DrawingContext dc, double w)
    {
        // Stroke width grows with widths past 1242 px and never drops below 0.85 of its base.
        double sc = Math.Max(0.85, w / 1242.0);
        int n = 22;
        double limit = 0.05 * w;
        for (int i = 0; i < n; i++)
        {
            double f = i / (double)(n - 1);
            // 22 arcs spread over 5 % of the width, from R − 0.0275w to R + 0.0225w; at width 1242
            // that is R − 34.2 to R + 27.9. Alpha follows sin(π·f), so the two outermost come out
            // 0 and are skipped.
            double r = _R - limit * 0.55 + limit * f;
            byte a = (byte)(15 * Math.Sin(Math.PI * f));
            if (a == 0) continue;
            var p = new Pen(new SolidColorBrush(Color.FromArgb(a, _accent.R, _accent.G, _accent.B)), 4.2 * sc);
            p.Freeze();
            dc.DrawGeometry(null, p, Arc(_cx, _cy, r, -1.5708, 1.5708, 140));
        }
    }

    private void DrawPlate(DrawingContext dc, double w, double h)
    {
        // A local fixed seed keeps the scoring identical on every bake at a given size and leaves
        // the streak generator untouched.
        var rng = new Random(37);
        // Tick sizes grow with heights above 700 px and never shrink below their base.
        double unit = Math.Max(1.0, h / 700.0);
        Color pinch = _darkTheme ? Color.FromRgb(0xD8, 0xE8, 0xF4) : _ink;   // machined ticks, not flat white
        // the light theme needs heavier alphas for the scoring to read
        byte aP = _darkTheme ? (byte)38 : (byte)86, aC = _darkTheme ? (byte)22 : (byte)66, aF = _darkTheme ? (byte)13 : (byte)48;
        var pincher = new Pen(new SolidColorBrush(Color.FromArgb(aP, pinch.R, pinch.G, pinch.B)), 0.75 * unit);
        var pincherChip = new Pen(new SolidColorBrush(Color.FromArgb(aC, pinch.R, pinch.G, pinch.B)), 0.7 * unit);
        var fiber = new Pen(new SolidColorBrush(Color.FromArgb(aF, pinch.R, pinch.G, pinch.B)), 0.65 * unit);
        pincher.Freeze(); pincherChip.Freeze(); fiber.Freeze();

        foreach (var zone in new[]
        {
            // (inner offset, outer offset, ring step, min length, max length, pen)
            (0.020 * w, 0.150 * w, Math.Max(6.0, 0.0075 * w) * 1.25, 3.0 * unit, 8.5 * unit, pincher),
            (0.150 * w, 0.340 * w, Math.Max(9.0, 0.0115 * w) * 1.25, 2.5 * unit, 7.0 * unit, pincherChip),
            (0.340 * w, 0.740 * w, Math.Max(13.0, 0.0170 * w) * 1.25, 2.0 * unit, 6.0 * unit, fiber),
        })
        {
            // Example, zone one at width 1242: rings from 24.8 to 186.3 px inside the rim, one
            // every 11.6 px.
            double r = zone.Item1;
            while (r <= zone.Item2)
            {
                double rr = _R - r;
                // The zone ends once the ring radius falls under 80 px.
                if (rr < 80) break;
                // About one slot per 0.0125 × width of half circumference, at least 26 per ring; a
                // ring radius of 900 at width 1242 gives 182.
                int n = Math.Max(26, (int)(Math.PI * rr / (0.0125 * w)));
                for (int i = 0; i < n; i++)
                {
                    if (rng.NextDouble() < 0.44) continue;   // scoring is fragmentary
                    // The angle jitters by up to 0.6 of a slot.
                    double a = -1.5708 + 3.1416 * (i + rng.NextDouble() * 0.6) / n;
                    double len = zone.Item4 + rng.NextDouble() * (zone.Item5 - zone.Item4);
                    var p0 = P(a, rr);
                    if (p0.X > _rimX + 4) continue;   // keep ink off the rim
                    // Allows 60 px of margin past the left, top and bottom edges.
                    if (p0.X < -60 || p0.Y < -60 || p0.Y > h + 60) continue;
                    // len / rr turns the pixel length into an angle, so the tick's arc length is
                    // about len.
                    dc.DrawLine(zone.Item6, p0, P(a + len / rr, rr));
                }
                r += zone.Item3;
            }
        }
    }

    private void DrawEngraving(DrawingContext dc, double w, double h)
    {
        // Seven concentric traces of broken arc strokes. Same ring set for both themes.
        // The colour follows the theme ink: dark reads pale, light as a muted watermark.
        double[] radiusFrac = { 0.012, 0.026, 0.043, 0.062, 0.086, 0.112, 0.141 };
        for (int ri = 0; ri < radiusFrac.Length; ri++)
        {
            // Rings sit 1.2 % to 14.1 % of the width inside the rim; any under 40 px radius is
            // dropped.
            double r = _R - radiusFrac[ri] * w;
            if (r < 40) continue;
            // The light plate needs a stronger ink weight or the engraving disappears.
            int a = ri < 3 ? 52 : (ri < 5 ? 36 : 23);
            Color ink = _darkTheme ? Color.FromRgb(0xDF, 0xF2, 0xFF) : _ink;
            if (!_darkTheme) a = ri < 3 ? 92 : (ri < 5 ? 68 : 46);
            var p = new Pen(new SolidColorBrush(Color.FromArgb((byte)a, ink.R, ink.G, ink.B)),
                            ri < 3 ? 0.8 : 0.7);
            p.Freeze();
            // Inner rings get more segments, from 150 down to 102. A segment is skipped when s is
            // a multiple of 4 or s + ri a multiple of 7; the rest fill 72 % or 42 % of their slot.
            int segs = 150 - ri * 8;
            for (int s = 0; s < segs; s++)
            {
                if (s % 4 == 0 || (s + ri) % 7 == 0) continue;   // broken, not solid
                double a0 = -1.5708 + 3.1416 * s / segs;
                double da = 3.1416 / segs;
                double frac = s % 3 == 0 ? 0.72 : 0.42;
                dc.DrawLine(p, P(a0, r), P(a0 + da * frac, r));
            }
        }
    }

    private void DrawRimTicks(DrawingContext dc, double w, double h)
    {
        // Rim dial: 460 fine ticks, 236 echo ticks further in, and 76 lip ticks of two lengths,
        // each set with a gap at the end of every 15-degree group.
        double sc = Math.Max(0.8, h / 1302.0) * Math.Max(1.0, h / 760.0);
        Color ink = _darkTheme ? Color.FromRgb(0xDF, 0xF2, 0xFF) : _ink;
        var tick = new Pen(new SolidColorBrush(Color.FromArgb((byte)(_darkTheme ? 70 : 88), ink.R, ink.G, ink.B)), 0.75 * sc);
        var echo = new Pen(new SolidColorBrush(Color.FromArgb((byte)(_darkTheme ? 60 : 76), ink.R, ink.G, ink.B)), 0.7 * sc);
        var lip = new Pen(new SolidColorBrush(Color.FromArgb((byte)(_darkTheme ? 138 : 154), ink.R, ink.G, ink.B)), 1.0 * sc);
        tick.Freeze(); echo.Freeze(); lip.Freeze();
        double len = 3.4 * sc;
        // Each fine tick carries its own brightness so the surface reads as mixed instrument
        // ink rather than a uniform hairline.
        for (int i = 0; i < 460; i++)
        {
            // 180·i/460 is the tick's angle in degrees from the top. Ticks in the last 1.8° of
            // each 15° group are skipped, four or five of the 0.39°-spaced ticks.
            if (180.0 * i / 460.0 % 15.0 >= 13.2) continue;
            double a0 = -1.5708 + 3.1416 * i / 460.0;
            // v runs 0..1 along the arc, giving alpha 56..98 on dark and 72..104 on light.
            double v = 0.5 + 0.5 * Math.Sin(a0 * 7.4 + 0.6);
            var tk = new Pen(new SolidColorBrush(Color.FromArgb((byte)Math.Clamp((_darkTheme ? 56 : 72) + (_darkTheme ? 42 : 32) * v, 0, 255), ink.R, ink.G, ink.B)), 0.75 * sc);
            tk.Freeze();
            dc.DrawLine(tk, P(a0, _R - 2.4 * sc), P(a0, _R - 2.4 * sc - len));
        }
        for (int j = 0; j < 236; j++)
        {
            // Echo ticks skip the last 2° of each 15° group.
            if (180.0 * j / 236.0 % 15.0 >= 13.0) continue;
            double a0 = -1.5708 + 3.1416 * j / 236.0;
            dc.DrawLine(echo, P(a0, _R - 14 * sc), P(a0, _R - 16.6 * sc));
        }
        for (int k = 0; k < 76; k++)
        {
            // Lip ticks have no gap; every fourth one is long, 22 against 13.
            double a0 = -1.5708 + 3.1416 * k / 76.0;
            double chord = (k % 4 == 0 ? 22 : 13) * sc;
            dc.DrawLine(lip, P(a0, _R - 1.5 * sc), P(a0, _R - 1.5 * sc - chord));
        }
        // A faint accent arc further inside the rim.
        var polish = new Pen(new SolidColorBrush(Color.FromArgb(_darkTheme ? (byte)20 : (byte)38, _accent.R, _accent.G, _accent.B)), 0.7);
        polish.Freeze();
        // ±1.62 rad runs just past the ±π/2 rim ends.
        dc.DrawGeometry(null, polish, Arc(_cx, _cy, _R - 0.135 * w, -1.62, 1.62, 120));

    }

    private void DrawRim(DrawingContext dc, double w, double h)
    {
        // The light rim is an embossed band: an accent stroke and an inner violet stroke under
        // the shared rim strokes. The night rim keeps its own wide glow strokes.
        double sc = Math.Max(0.85, w / 1242.0);
        Color fresnel = _darkTheme ? Color.FromRgb(0xD8, 0xF2, 0xFF) : MixColor(_ink, _accent, 0.42);
        Color highlight = _darkTheme ? Colors.White : _ink;
        if (!_darkTheme)
        {
            var emboss = new Pen(new SolidColorBrush(Color.FromArgb(180, _accent.R, _accent.G, _accent.B)), 2.0 * sc);
            emboss.Freeze();
            dc.DrawGeometry(null, emboss, Arc(_cx, _cy, _R - 4 * sc, -1.5708, 1.5708, 140));
            var inner = new Pen(new SolidColorBrush(Color.FromArgb(88, _accent2.R, _accent2.G, _accent2.B)), 1.1 * sc);
            inner.Freeze();
            dc.DrawGeometry(null, inner, Arc(_cx, _cy, _R - 9 * sc, -1.5708, 1.5708, 140));
        }
        // The night rim stacks strokes from wide and faint (4.2 % of the width at alpha 10) down
        // to a 2-unit line at alpha 192, for a soft glow falloff.
        foreach (var (weight, opacity) in _darkTheme
            ? new[] { (w * 0.042, 10), (w * 0.016, 28), (6 * sc, 82), (2 * sc, 192) }
            : new[] { (6 * sc, 34), (2 * sc, 122) })
        {
            var p = new Pen(new SolidColorBrush(Color.FromArgb((byte)opacity, fresnel.R, fresnel.G, fresnel.B)), weight);
            p.Freeze();
            dc.DrawGeometry(null, p, Arc(_cx, _cy, _R, -1.5708, 1.5708, 140));
        }
        var specular = new Pen(new SolidColorBrush(Color.FromArgb(_darkTheme ? (byte)244 : (byte)232, highlight.R, highlight.G, highlight.B)), 1.5 * sc);
        specular.Freeze();
        // The specular line runs 0.16 rad past each rim end.
        dc.DrawGeometry(null, specular, Arc(_cx, _cy, _R, -1.7308, 1.7308, 70));
    }

    private void DrawBrackets(DrawingContext dc, double w, double h)
    {
        Color c = _darkTheme ? MixColor(_ambientAccent, Colors.White, 0.45) : _ambientInk;
        var br = new Pen(new SolidColorBrush(Color.FromArgb((byte)(_darkTheme ? 38 : 80), c.R, c.G, c.B)), 0.9);
        br.Freeze();
        // Corner marks are inset 1.8 % of the shorter side with arms of 3.5 %; at 1242×700 that is
        // 12.6 and 24.5 px.
        double m = Math.Min(w, h) * 0.018, len = Math.Min(w, h) * 0.035;
        dc.DrawLine(br, new Point(m, m), new Point(m + len, m));
        dc.DrawLine(br, new Point(m, m), new Point(m, m + len));
        dc.DrawLine(br, new Point(w - m, m), new Point(w - m - len, m));
        dc.DrawLine(br, new Point(w - m, m), new Point(w - m, m + len));
        dc.DrawLine(br, new Point(m, h - m), new Point(m + len, h - m));
        dc.DrawLine(br, new Point(m, h - m), new Point(m, h - m - len));
        dc.DrawLine(br, new Point(w - m, h - m), new Point(w - m - len, h - m));
        dc.DrawLine(br, new Point(w - m, h - m), new Point(w - m, h - m - len));
    }

    // MARK: - Animated layers

    private static StreamGeometry Arc(double cx, double cy, double r, double from, double to, int steps)
    {
        // Builds an open, unfilled polyline of steps segments between two angles in radians,
        // frozen so it draws without change tracking.
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(new Point(cx + Math.Cos(from) * r, cy + Math.Sin(from) * r), false, false);
            for (int i = 1; i <= steps; i++)
            {
                double a = from + (to - from) * i / steps;
                c.LineTo(new Point(cx + Math.Cos(a) * r, cy + Math.Sin(a) * r), true, true);
            }
        }
        g.Freeze();
        return g;
    }

    private void DrawBands(DrawingContext dc, double w, double h, double t, double alpha)
    {
        if (alpha <= 0.01) return;
        double[] ys = { 0.245, 0.455, 0.625, 0.800 };
        byte[] amp = { 7, 19, 9, 5 };
        for (int k = 0; k < ys.Length; k++)
        {
            // Four bands, each 15 % of the height tall, bob ±7 px with a period of about 19 s.
            double y = h * ys[k] + 7 * Math.Sin(t * 0.33 + k * 1.5);
            double bh = h * 0.150;
            var band = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            Color mid = _darkTheme ? MixColor(_accent, Colors.White, 0.55) : _accent;
            band.GradientStops.Add(new GradientStop(Color.FromArgb(0, _accent.R, _accent.G, _accent.B), 0));
            // The peak alpha byte is amp × alpha × 1.6 on dark or × 2.2 on light; the strongest
            // band tops out at 41.
            band.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(amp[k] * alpha * (_darkTheme ? 1.6 : 2.2)), mid.R, mid.G, mid.B), 0.5));
            band.GradientStops.Add(new GradientStop(Color.FromArgb(0, _accent.R, _accent.G, _accent.B), 1));
            band.Freeze();
            dc.DrawRectangle(band, null, new Rect(0, y - bh / 2, w, bh));
        }
    }

    private void DrawStreaks(DrawingContext dc, double w, double h, double t, double alpha)
    {
        if (alpha <= 0.01) return;
        Color mid = _darkTheme ? MixColor(_accent, Colors.White, 0.35) : _accent;
        Color hot = _darkTheme ? MixColor(_accent2, Colors.White, 0.55) : _ice;
        var fill = new SolidColorBrush(Color.FromArgb(255, mid.R, mid.G, mid.B));
        var fillHot = new SolidColorBrush(Color.FromArgb(255, hot.R, hot.G, hot.B));
        fill.Freeze(); fillHot.Freeze();
        foreach (var s in _streaks)
        {
            double y = h * s.Y;
            // Lengths are authored for a 1242 px width and never scale below 0.9 of that.
            double len = s.Len * Math.Max(0.9, w / 1242.0);
            double x0 = RimXAt(y);
            // A streak travels from its rim point to past the right edge, plus its length and 40
            // px. The 80 px floor keeps the modulus non-zero.
            double travel = Math.Max(80, w - x0 + len + 40);
            double p = ((t * s.Speed + s.Phase * 40) % travel);
            double fadeD = Math.Min(26 + len * 0.28, travel * 0.42);
            // It fades in over fadeD from the start and out over fadeD before the end. At width
            // 1242, rim x 788 and length 100: travel 594, fade 54.
            double life = Math.Clamp(Math.Min(p, travel - p) / fadeD, 0, 1);
            double life2 = Math.Sin(life * Math.PI / 2);
            double y2 = y + 3.2 * Math.Sin(t * 0.7 + s.Phase);
            // edge is 0 at the top and bottom 2 % and 1 at mid-height.
            double edge = Math.Sin(Math.Clamp((y2 - h * 0.02) / (h * 0.96), 0, 1) * Math.PI);
            double a = s.Alpha * life2 * edge * alpha;
            if (a < 0.02) continue;

            // At p = 0 the streak starts 22 % of its length left of the rim.
            double sx = x0 - len * 0.22 + p;   // tail enters at the rim
            double th = s.Thick;
            dc.PushOpacity(Math.Min(1, a));
            dc.DrawRectangle(fill, null, new Rect(sx, y2 - th / 2, len, th));
            // The hot tip sits at the leading right end, 0.2 px taller on each side.
            double hotLen = Math.Min(len, s.Hero ? 34 : 16);
            dc.DrawRectangle(fillHot, null, new Rect(sx + len - hotLen, y2 - th / 2 - 0.2, hotLen, th + 0.4));
            dc.Pop();
        }
    }

    private void DrawFront(DrawingContext dc, double w, double h, double t, double alpha)
    {
        if (alpha <= 0.01) return;
        var fill = new SolidColorBrush(_darkTheme
            ? Color.FromArgb(255, 0xDF, 0xF6, 0xFF)
            : Color.FromArgb(255, _accent.R, _accent.G, _accent.B));
        fill.Freeze();
        for (int i = 0; i < 30; i++)
        {
            // 37 and 100 share no factor, so the 30 dashes land on 30 distinct heights.
            double y = h * (0.02 + 0.96 * (((i * 37) % 100) / 100.0));
            double x0 = RimXAt(y);
            double seed = (i * 0.137) % 1.0;
            // life cycles at 0.9 to 2.1 per second, and each dash runs 120 px from the rim per
            // cycle.
            double life = (t * (0.9 + (i % 7) * 0.2) + seed * 3.0) % 1.0;
            double reach = x0 + life * 120;
            int len = 8 + (i % 5) * 6;

            if (reach > w) continue;
            // Fades in over the first seventh of a cycle, then linearly out.
            double a = (1 - life) * (0.22 + (i % 3) * 0.08) * Math.Min(1, life * 7) * alpha;
            dc.PushOpacity(Math.Min(1, a));
            dc.DrawRectangle(fill, null, new Rect(reach, y - 0.5, len, 1.1));
            dc.Pop();
        }
    }

    private void DrawArcs(DrawingContext dc, double w, double h, double t, double age)
    {
        var defs = new (Color c, double frac, double off)[]
        {
            (_cyan,   0.380, 0.0),
            (_violet, 0.470, 1.9),
            (_amber,  0.560, 3.7),
        };

        for (int k = 0; k < defs.Length; k++)
        {
            // At angle 0 this arc reaches x = cx + r = frac × w. The three ghost arcs therefore
            // cross the centre line at 38 %, 47 % and 56 % of the width, inside the rim.
            double r = _R - (_rimX - defs[k].frac * w);   // ghost arcs stay INTERIOR, below the rim
            if (r < 60) continue;
            // Born one after another, each opening from the centre toward both ends.
            double reveal = Ramp(age, T_Arcs + k * 0.14, T_Arcs + k * 0.14 + 0.55);
            if (reveal <= 0) continue;
            double span = 1.5708 * EaseOut(reveal);
            var g = Arc(_cx, _cy, r, -span, span, 90);
            var glow = new Pen(new SolidColorBrush(Color.FromArgb(46, defs[k].c.R, defs[k].c.G, defs[k].c.B)), 9);
            glow.Freeze();
            var inner = new Pen(new SolidColorBrush(Color.FromArgb(222, defs[k].c.R, defs[k].c.G, defs[k].c.B)), 1.8);
            inner.Freeze();
            dc.PushOpacity(0.72 + 0.28 * (0.5 + 0.5 * Math.Sin(t * 0.55 + k * 2)));
            dc.DrawGeometry(null, glow, g);
            dc.DrawGeometry(null, inner, g);
            dc.Pop();

            // While the arc is still opening, ring its two ends; once open, a head with a
            // fading five-segment trail drifts around -0.35 rad.
            if (reveal < 1)
            {
                var ring = new Pen(new SolidColorBrush(Color.FromArgb(68, defs[k].c.R, defs[k].c.G, defs[k].c.B)), 7);
                ring.Freeze();
                foreach (double a in new[] { -span, span })
                {
                    var pt = P(a, r);
                    dc.DrawEllipse(null, ring, pt, 6, 6);
                }
                continue;
            }

            // Negative angles lie above the centre line; the head swings ±0.16 rad.
            double angle = -0.35 + 0.16 * Math.Sin(t * 0.42 + defs[k].off);
            var head = P(angle, r);

            const int trail = 5;
            double pulse = 0.72 + 0.28 * (0.5 + 0.5 * Math.Sin(t * 1.25 + k * 1.2));
            var tr = new Pen(new SolidColorBrush(Color.FromArgb(102, defs[k].c.R, defs[k].c.G, defs[k].c.B)), 1.3);
            tr.Freeze();
            for (int i = 1; i <= trail; i++)
            {
                double a0 = angle - i * 0.018;
                double a1 = angle - (i - 1) * 0.018;
                // Segments step 0.018 rad back from the head, their opacity falling from 0.46 to
                // 0.09 of the pulse.
                dc.PushOpacity((1 - i / (trail + 1.0)) * 0.55 * pulse);
                dc.DrawLine(tr, P(a0, r), P(a1, r));
                dc.Pop();
            }

            var hb = new SolidColorBrush(defs[k].c);
            hb.Freeze();
            // Halo, body and core of the head.
            dc.PushOpacity(0.22 * pulse);
            dc.DrawEllipse(hb, null, head, 11, 11);
            dc.Pop();
            dc.PushOpacity(0.55 * pulse);
            dc.DrawEllipse(hb, null, head, 3.6, 3.6);
            dc.Pop();
            dc.PushOpacity(0.95 * pulse);
            dc.DrawEllipse(hb, null, head, 1.9, 1.9);
            dc.Pop();
        }
    }

    private void DrawRimSheen(DrawingContext dc, double t, double alpha)
    {
        if (alpha <= 0.01) return;
        // Sheen: animated highlight gathering on one small lit arc.
        double sweep = 0.42;
        // −1.5708 is the top end of the rim; the 0.42 rad highlight drifts ±0.55 rad from there.
        double c = Math.Sin(t * 0.22) * 0.55;
        var g = Arc(_cx, _cy, _R, -1.5708 + c - sweep / 2, -1.5708 + c + sweep / 2, 26);
        var white = new Pen(new SolidColorBrush(Color.FromArgb(140, _ice.R, _ice.G, _ice.B)), 2.4);
        white.Freeze();
        dc.PushOpacity((0.45 + 0.25 * Math.Sin(t * 0.9)) * alpha);
        dc.DrawGeometry(null, white, g);
        dc.Pop();
        var aura = new Pen(new SolidColorBrush(Color.FromArgb(32, _accent.R, _accent.G, _accent.B)), 16);
        aura.Freeze();
        dc.PushOpacity(alpha);
        dc.DrawGeometry(null, aura, g);
        dc.Pop();
    }

    // The mark is laid out in a 36.5-unit box (x -16.5..+16.5, y -21..+15.5): a tapering
    // V-shaped stroke drawn as stacked layers from wide and dim to narrow, inside a tilted
    // orbit ellipse with travelling glints and points.

    private void DrawMark(DrawingContext dc, double cx, double cy, double size, double t)
    {
        static Pen Round(Pen pen)
        {
            // Caps and join must be set before Freeze, since a frozen pen is read-only.
            pen.StartLineCap = PenLineCap.Round;
            pen.EndLineCap = PenLineCap.Round;
            pen.LineJoin = PenLineJoin.Round;
            pen.Freeze();
            return pen;
        }

        // k converts the 36.5-unit design box to pixels.
        double k = size / 36.5;
        // The pulse runs 0..1 with a period of about 4.4 s.
        double pulse = 0.5 + 0.5 * Math.Cos(t * 1.427996660722633);
        double dim = 0.34 + 0.66 * pulse;
        // The whole mark breathes between 0.984 and 1.018 of its size.
        double s = 0.984 + 0.034 * pulse;
        // The orbit ellipse, 48 × 20 units, is wider than the design box and tilted −0.42 rad. O
        // applies the tilt and the breathing scale about the mark centre.
        double rx = 48 * k, ry = 20 * k;
        const double rot = -0.42;
        double cr = Math.Cos(rot), sr = Math.Sin(rot);
        double X(double dx) => cx + dx * s * k;
        double Y(double dy) => cy + dy * s * k;
        Point O(double a)
        {
            double dx0 = Math.Cos(a) * rx, dy0 = Math.Sin(a) * ry;
            return new Point(cx + (dx0 * cr - dy0 * sr) * s, cy + (dx0 * sr + dy0 * cr) * s);
        }

        // Soft lens behind the whole mark group.
        var lens = new RadialGradientBrush { GradientOrigin = new Point(0.5, 0.5), Center = new Point(0.5, 0.5), RadiusX = 0.5, RadiusY = 0.5 };
        lens.GradientStops.Add(new GradientStop(Color.FromArgb(48, _accent.R, _accent.G, _accent.B), 0));
        lens.GradientStops.Add(new GradientStop(Color.FromArgb(14, _accent2.R, _accent2.G, _accent2.B), 0.68));
        lens.GradientStops.Add(new GradientStop(Color.FromArgb(0, _accent2.R, _accent2.G, _accent2.B), 1));
        lens.Freeze();
        dc.PushOpacity(0.08 + 0.10 * pulse);
        dc.DrawEllipse(lens, null, new Point(cx, cy), (40 + 4 * pulse) * k, (31 + 3 * pulse) * k);
        dc.Pop();

        // Ghost orb outline, always present at low opacity.
        double ga = 0.50 + 0.26 * pulse;
        var ghost = new Pen(new SolidColorBrush(Color.FromArgb(120, _accent2.R, _accent2.G, _accent2.B)), 0.85);
        ghost.Freeze();
        var orb = new StreamGeometry();
        using (StreamGeometryContext oc = orb.Open())
        {
            bool first = true;
            // The last of the 65 points lands at 2π, so the outline meets itself without the
            // figure being marked closed.
            for (int i = 0; i <= 64; i++)
            {
                Point pt = O(2 * Math.PI * i / 64);
                if (first) { oc.BeginFigure(pt, false, false); first = false; }
                else oc.LineTo(pt, true, true);
            }
        }
        orb.Freeze();
        dc.PushOpacity(ga * 0.16);
        dc.DrawGeometry(null, ghost, orb);
        dc.Pop();

        // Travelling glints: short arc runs along the orbit, each with its own phase.
        double spin = t * 0.06;
        for (int i = 0; i < 34; i++)
        {
            double a = spin + i * (2 * Math.PI / 34.0);
            double o = 0.45 + 0.55 * (0.5 + 0.5 * Math.Sin(t * 0.55 + i * 0.62));
            var r2 = new StreamGeometry();
            using (StreamGeometryContext rc = r2.Open()) { rc.BeginFigure(O(a), false, false); rc.LineTo(O(a + 0.060), true, true); }
            r2.Freeze();
            dc.PushOpacity(ga * o * 1.05);
            dc.DrawGeometry(null, ghost, r2);
            dc.Pop();
        }

        // Travelling points — constant rate around the orbit; the first one leads.
        var gHot = new SolidColorBrush(Color.FromArgb(225, _accent.R, _accent.G, _accent.B));
        gHot.Freeze();
        for (int i = 0; i < 8; i++)
        {
            // Eight points turn at 0.16 rad/s, about one revolution every 39 s.
            Point pt = O(t * 0.16 + i * (2 * Math.PI / 8.0));
            bool lead = i == 0;
            double o2 = 0.45 + 0.55 * (0.5 + 0.5 * Math.Sin(t * 1.10 + i * 1.35));
            dc.PushOpacity(ga * o2 * (lead ? 1.7 : 1.15) * 0.95);
            dc.DrawEllipse(gHot, null, pt, (lead ? 1.7 : 1.2) * k * 0.6, (lead ? 1.7 : 1.2) * k * 0.6);
            dc.Pop();
            if (lead) // small lens glow on the leading point
            {
                dc.PushOpacity(0.10 + 0.08 * pulse);
                dc.DrawEllipse(lens, null, pt, 5 * k * 0.6, 5 * k * 0.6);
                dc.Pop();
            }
        }

        var taper = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0.75, 1) };
        taper.GradientStops.Add(new GradientStop(Color.FromRgb(_cyan.R, _cyan.G, _cyan.B), 0));
        taper.GradientStops.Add(new GradientStop(Color.FromRgb(_accent.R, _accent.G, _accent.B), 0.55));
        taper.GradientStops.Add(new GradientStop(Color.FromRgb(_accent2.R, _accent2.G, _accent2.B), 1));
        taper.Freeze();
        var core = new StreamGeometry();
        using (StreamGeometryContext ic = core.Open())
        {
            ic.BeginFigure(new Point(X(-16.5), Y(-21)), false, false);     // left end
            // y grows downward, so the tip at +15.5 is the bottom of the V.
            ic.QuadraticBezierTo(new Point(X(-7.5), Y(1)), new Point(X(0), Y(15.5)), true, true);     // → tip
            ic.QuadraticBezierTo(new Point(X(7.5), Y(1)), new Point(X(16.5), Y(-21)), true, true);   // → right end
        }
        core.Freeze();
        // Ten strokes stack from 23k wide and faint to 7k and slightly stronger, building a soft
        // glow under the solid line.
        for (int li = 0; li < 10; li++)
        {
            double f = li / 9.0;                                  // 0 wide/dim → 1 narrow/bright
            double w2 = (7 + 16 * (1 - f)) * k;                 // 23·k → 7·k
            double a = dim * (0.014 + 0.019 * f);
            dc.PushOpacity(a);
            dc.DrawGeometry(null, Round(new Pen(taper, w2)), core);
            dc.Pop();
        }

        if (_darkTheme)
        {
            dc.PushOpacity(dim);   // pulses between 0.34 and 1.0
            dc.DrawGeometry(null, Round(new Pen(taper, 6.4 * k)), core);
            dc.Pop();
        }
        else
        {
            // ONE stroke at full opacity on the light canvas.
            dc.DrawGeometry(null, Round(new Pen(taper, 6.4 * k)), core);
        }

        if (_darkTheme)
        {
            dc.PushOpacity(dim * 0.3);
            // Offsets the highlight 0.6 units up and to the left.
            dc.PushTransform(new TranslateTransform(-0.6 * k, -0.6 * k));
            dc.DrawGeometry(null, Round(new Pen(new SolidColorBrush(Color.FromArgb(225, _ice.R, _ice.G, _ice.B)), 1.1 * k)), core);
            dc.Pop();
            dc.Pop();
        }
    }

    private void DrawSparks(DrawingContext dc, double w, double h, double t, double alpha)
    {
        if (alpha <= 0.01) return;
        dc.PushOpacity(alpha);
        foreach (var sp in _sparks)
        {
            double x = sp.X * w, y = sp.Y * h;
            // The sine term spans −0.2..1.0. Its negative part clamps to 0, so each spark goes
            // dark for part of its cycle.
            byte a = (byte)Math.Clamp(255 * sp.Alpha * (0.4 + 0.6 * Math.Sin(t * 1.15 + sp.Phase)), 0, 255);
            // On light, sparks are pulled 55 % toward the accent.
            Color c = _darkTheme ? sp.Color : MixColor(sp.Color, _accent, 0.55);
            var b = new SolidColorBrush(Color.FromArgb(a, c.R, c.G, c.B));
            b.Freeze();
            dc.DrawEllipse(b, null, new Point(x, y), sp.R, sp.R);
        }
        dc.Pop();
    }

    // Grain: a 128×128 noise tile built once into an ImageBrush and tiled, sliding by
    // (t*17 % 128, t*11 % 128) and drawn at low opacity.
    private ImageBrush? _grain;
    private void DrawGrain(DrawingContext dc, double w, double h, double t)
    {
        const int cell = 128;
        // Built once and kept across theme changes, since the grey tile does not use the palette.
        if (_grain is null)
        {
            // Opaque grey texels spread ±60 around mid grey.
            const int texels = cell * cell;
            var px = new byte[texels * 4];
            var rng = new Random(91);
            for (int i = 0; i < texels; i++)
            {
                // Grey values fall in 68..188; the fixed seed gives the same tile every run.
                byte gray = (byte)Math.Clamp(128 + (int)(rng.NextDouble() * 120 - 60), 0, 255);
                px[i * 4]     = gray;
                px[i * 4 + 1] = gray;
                px[i * 4 + 2] = gray;
                px[i * 4 + 3] = 255;
            }
            var bmp = BitmapSource.Create(cell, cell, 96, 96, PixelFormats.Bgra32, null, px, cell * 4);
            bmp.Freeze();
            var brush = new ImageBrush(bmp) { TileMode = TileMode.Tile, ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(0, 0, cell, cell), Stretch = Stretch.Fill };
            brush.Freeze();
            _grain = brush;
        }
        // Offsets wrap within one tile; t = 10 gives 42 and 110 px.
        double ox = (t * 17) % cell, oy = (t * 11) % cell;
        // Grain fades with the ground, not with the ornaments.
        dc.PushOpacity(0.045 * (1 - Clamp(GroundFade, 0, 1)));
        dc.PushTransform(new TranslateTransform(-ox, -oy));
        // One extra tile plus bleed past each edge so the slide never exposes a gap.
        dc.DrawRectangle(_grain, null, new Rect(0, 0, w + cell + 2, h + cell + 2));
        dc.Pop();
        dc.Pop();
    }

    private void DrawScan(DrawingContext dc, double w, double h, double t, double alpha)
    {
        if (alpha <= 0.01) return;
        // The line slides down once every 71 s or so.
        double y = h * ((t * 0.014) % 1);
        var g = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
        g.GradientStops.Add(new GradientStop(Color.FromArgb(0, _accent.R, _accent.G, _accent.B), 0));
        g.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(18 * alpha), _accent2.R, _accent2.G, _accent2.B), 0.5));
        g.GradientStops.Add(new GradientStop(Color.FromArgb(0, _accent.R, _accent.G, _accent.B), 1));
        g.Freeze();
        dc.DrawRectangle(g, null, new Rect(0, y, w, 1.2));
    }

    /// <summary>
    /// Y is a fraction of the height, Len is pixels at a 1242 px width, Speed is pixels per second
    /// and Phase is radians.
    /// </summary>
    private sealed class Streak
    {
        public double Y;
        public double Len;
        public double Thick;
        public double Alpha;
        public double Speed;
        public double Phase;
        public bool Hero;
    }

    /// <summary>
    /// X and Y are fractions of the element size and R is a radius in pixels. Color is taken from
    /// the palette when Build runs.
    /// </summary>
    private sealed class Spark
    {
        public double X;
        public double Y;
        public double R;
        public double Phase;
        public double Alpha;
        public Color Color;
    }
}
