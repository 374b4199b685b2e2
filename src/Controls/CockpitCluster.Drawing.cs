/*
 * Draws the five dials of the cockpit cluster with WPF DrawingContext calls and maps the pointer
 * onto them. OnRender in the other part of the class calls DrawGauge for each dial, and DrawGauge
 * picks a dial-specific routine. Each routine layers face, bezel, ticks, progress or needle,
 * collars and text through shared helpers such as DrawArc, Polar and Text. Dial centers and radii
 * are fixed layout coordinates and do not scale with the element's size; only the backdrop follows
 * ActualWidth and ActualHeight. Mouse moves are hit-tested against the same centers, which stores
 * the hovered dial, raises HoverReadoutChanged with a readout card and requests a redraw.
 */
namespace Obtetec.Controls;

using System.Globalization;
using System.Windows;
using System.Windows.Media;

/// <summary>仪表渲染与交互命中。</summary>
public sealed partial class CockpitCluster
{
    /// <summary>
    /// Opaque black, used as the base for shadow and separator strokes through WithAlpha.
    /// </summary>
    private static readonly Color Black = Color.FromRgb(0x00, 0x00, 0x00);
    /// <summary>
    /// Typefaces are built once and shared: NumFace for large readings, LabelFace for small
    /// captions, BoldFace for the plan name, and ArtFace for the italic dial titles.
    /// </summary>
    private static readonly Typeface NumFace = new(new FontFamily("Segoe UI"), FontStyles.Normal,
        FontWeights.Light, FontStretches.Normal);
    private static readonly Typeface LabelFace = new(new FontFamily("Bahnschrift"), FontStyles.Normal,
        FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface BoldFace = new(new FontFamily("Bahnschrift"), FontStyles.Normal,
        FontWeights.SemiBold, FontStretches.Normal);
    private static readonly Typeface ArtFace = new(new FontFamily("Georgia"), FontStyles.Italic,
        FontWeights.Normal, FontStretches.Normal);

    /// <summary>仪表中心与命中半径（测量位基准）。</summary>
    private static readonly (GaugeId Id, Point C, double R)[] GaugeHits =
    {
        (GaugeId.Fan, new Point(170, 212), 88),
        (GaugeId.Plan, new Point(1030, 212), 88),
        (GaugeId.Gpu, new Point(350, 202), 112),
        (GaugeId.Memory, new Point(850, 202), 112),
        (GaugeId.Cpu, new Point(600, 180), 150),
    };

    /// <summary>返回指针下相对距离最近的仪表。</summary>
    private static GaugeId HitTestGauge(Point p)
    {
        // Scores each dial by distance divided by its radius, so a point goes to the dial it sits
        // proportionally deepest inside; a margin of 10 units past the radius still counts.
        // Example: (470, 195) is 120.2 from the GPU center (score 1.07) and 130.9 from the CPU
        // center (score 0.87), so CPU wins. On a tie the earlier entry in GaugeHits is kept. A
        // point outside every dial yields None.
        var best = GaugeId.None;
        var bestScore = double.MaxValue;
        foreach (var (id, c, r) in GaugeHits)
        {
            var d = Math.Sqrt((p.X - c.X) * (p.X - c.X) + (p.Y - c.Y) * (p.Y - c.Y));
            if (d > r + 10) continue;
            var score = d / r;
            if (score < bestScore) { bestScore = score; best = id; }
        }
        return best;
    }

    private static Point CenterOf(GaugeId id)
    {
        // Uses the same table as hit-testing. Ids not in it, including None, fall back to the CPU
        // dial's center.
        foreach (var (g, c, _) in GaugeHits) if (g == id) return c;
        return new Point(600, 180);
    }

    private static double RadiusOf(GaugeId id)
    {
        // Ids outside the table fall back to the CPU dial's radius.
        foreach (var (g, _, r) in GaugeHits) if (g == id) return r;
        return 150;
    }

    /// <summary>
    /// Reports a hit for every point in the element, not just painted pixels. Mouse move and leave
    /// events therefore also arrive over the transparent gaps between dials.
    /// </summary>
    protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters)
        => new PointHitTestResult(this, hitTestParameters.HitPoint);

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Only a change of hovered dial raises HoverReadoutChanged and redraws. Movement within
        // the same dial, or within empty space, does nothing further.
        var id = HitTestGauge(e.GetPosition(this));
        if (id == _hovered) return;
        _hovered = id;
        HoverReadoutChanged?.Invoke(ReadoutFor(id));
        InvalidateVisual();
    }

    protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        // Leaving clears the hover state and sends null so the host can drop its card.
        _hovered = GaugeId.None;
        HoverReadoutChanged?.Invoke(null);
        InvalidateVisual();
    }

    /// <summary>
    /// Builds the card text from the current fields; None and any other id yield null, the same
    /// value sent on mouse leave. A fan speed of 0 shows a dash. GPU and CPU load round to whole
    /// percent and clocks to one decimal, so 27.4 and 4.73 give "LOAD 27%  ·  4.7 GHz".
    /// </summary>
    private GaugeReadout? ReadoutFor(GaugeId id) => id switch
    {
        GaugeId.Fan => new GaugeReadout(
            "FAN",
            _fanRpm > 0 ? _fanRpm.ToString(CultureInfo.InvariantCulture) : "—",
            "RPM"),
        GaugeId.Gpu => new GaugeReadout(
            "GPU", TempC(_gpuTempC),
            $"LOAD {_gpuPct:0}%  ·  {_gpuGhz:0.0} GHz"),
        GaugeId.Cpu => new GaugeReadout(
            "CPU", TempC(_cpuTempC),
            $"LOAD {_cpuPct:0}%  ·  {_cpuGhz:0.0} GHz"),
        GaugeId.Memory => new GaugeReadout(
            "MEMORY",
            $"{_memPct:0}%",
            $"{_memSpeedMt} MT/s"),
        GaugeId.Plan => new GaugeReadout("PLAN", _planName, "当前方案"),
        _ => null,
    };

    /// <summary>
    /// Null and negative temperatures both fail the &gt;= 0 pattern and show a dash; 38 becomes
    /// "38°C".
    /// </summary>
    private static string TempC(int? value) => value is >= 0 ? $"{value.Value}°C" : "—°C";

    private void DrawGauge(DrawingContext dc, GaugeId id)
    {
        // Each case passes the same center and radius as its GaugeHits entry. Changing one without
        // the other would make hover detection and the hover ring drift off the drawn dial.
        switch (id)
        {
            case GaugeId.Fan:
                // Fan fades toward its right and Plan toward its left, like GPU (right) and Memory
                // (left), so each outer dial fades toward the CPU in the middle. Plan limits its
                // value to 120 units wide with an ellipsis.
                DrawOuterPod(dc, new Point(170, 212), 88, "FAN", _fanRpm > 0 ? _fanRpm.ToString(CultureInfo.InvariantCulture) : "—", "RPM", false, true);
                break;
            case GaugeId.Plan:
                DrawOuterPod(dc, new Point(1030, 212), 88, "PLAN", _planName, "当前方案", true, false, 120);
                break;
            case GaugeId.Gpu:
                DrawGpuGauge(dc, new Point(350, 202), 112);
                break;
            case GaugeId.Memory:
                DrawMemoryGauge(dc, new Point(850, 202), 112);
                break;
            case GaugeId.Cpu:
                DrawCpuGauge(dc, new Point(600, 180), 150);
                break;
        }
    }

    private void DrawBackdrop(DrawingContext dc, double w, double h)
    {
        // The backdrop is an ellipse filling the element: half its width by 51% of its height,
        // centered 2 units below the middle. Its gradient runs from FaceMid through FaceEdge to
        // fully transparent at the rim. Brushes built per render are frozen because they are never
        // changed after setup.
        var backdrop = new RadialGradientBrush
        {
            Center = new Point(0.5, 0.5),
            GradientOrigin = new Point(0.5, 0.47),
            RadiusX = 0.5,
            RadiusY = 0.5,
        };
        backdrop.GradientStops.Add(new GradientStop(_skin.FaceMid, 0.0));
        backdrop.GradientStops.Add(new GradientStop(_skin.FaceEdge, 0.62));
        backdrop.GradientStops.Add(new GradientStop(WithAlpha(184, _skin.FaceEdge), 0.84));
        backdrop.GradientStops.Add(new GradientStop(WithAlpha(0, _skin.FaceEdge), 1.0));
        backdrop.Freeze();
        dc.DrawEllipse(backdrop, null, new Point(w / 2, h / 2 + 2), w * 0.5, h * 0.51);

        // A faint accent glow over the middle third, with stronger alpha when the skin has Aurora
        // set.
        var halo = new RadialGradientBrush
        {
            Center = new Point(0.5, 0.5),
            GradientOrigin = new Point(0.5, 0.5),
            RadiusX = 0.5,
            RadiusY = 0.5,
        };
        halo.GradientStops.Add(new GradientStop(WithAlpha(_skin.Aurora ? (byte)24 : (byte)14, _skin.Accent), 0.0));
        halo.GradientStops.Add(new GradientStop(WithAlpha(0, _skin.Accent), 1.0));
        halo.Freeze();
        dc.DrawEllipse(halo, null, new Point(w / 2, h / 2 + 3), w * 0.34, h * 0.34);
    }

    private void DrawCpuGauge(DrawingContext dc, Point c, double r)
    {
        // Layer order matters here. Face, bezel and white collar go first, so ticks, labels, the
        // core disk, text and needle paint over them. The segmented collar and outer arc come
        // last, outside the face.
        DrawFace(dc, c, r, 11);
        DrawBezel(dc, c, r, compact: false);
        DrawCpuWhiteCollar(dc, c, r);
        // 51 ticks run clockwise from 225° across 270°, one every 5.4°. Every fifth is major,
        // giving 11 majors, one at each 10% step. Ticks with g >= 0.85, that is i = 43 to 50, use
        // the Danger color. Each tick ends at r - 29 and extends 10 or 5 units inward.
        var tick = r - 29;
        for (int i = 0; i <= 50; i++)
        {
            var g = i / 50.0;
            var a = 225 + 270 * g;
            var major = i % 5 == 0;
            var critical = g >= 0.85;
            var len = major ? 10 : 5;
            var pen = Pen(
                critical ? WithAlpha(224, _skin.Danger) : WithAlpha(major ? (byte)240 : (byte)168, Color.FromRgb(26, 26, 26)),
                major ? 1.6 : 0.9);
            dc.DrawLine(pen, Polar(c, a, tick - len), Polar(c, a, tick));
        }

        // Labels 0 to 100 in steps of 20 sit at r - 58, on every second major tick; 40 lands at
        // 225 + 108 = 333°.
        for (int n = 0; n <= 100; n += 20)
        {
            var a = 225 + 270 * n / 100.0;
            var p = Polar(c, a, r - 58);
            Text(dc, n.ToString(CultureInfo.InvariantCulture), p, 12.5, Brush(WithAlpha(224, _skin.Text)), LabelFace);
        }

        // A core disk of radius r - 69 fills the center under the readout text drawn next.
        var core = new SolidColorBrush(_skin.InnerCore);
        core.Freeze();
        dc.DrawEllipse(core, null, c, r - 69, r - 69);

        // A missing or negative temperature shows "--°C" here, and clocks at or below 0.05 GHz
        // show a dash.
        var temp = _cpuTempC is >= 0 ? $"{_cpuTempC.Value}°C" : "--°C";
        var ghz = _cpuGhz > 0.05 ? $"{_cpuGhz:0.0} GHz" : "—";
        Text(dc, "CPU", new Point(c.X, c.Y - 64), 23, Brush(WithAlpha(242, _skin.Text)), ArtFace);
        Text(dc, "TEMP", new Point(c.X, c.Y - 36), 9, Brush(WithAlpha(200, _skin.Muted)), LabelFace);
        // TempText draws the degree sign smaller than the digits.
        TempText(dc, temp, new Point(c.X, c.Y + 4), 40, Brush(_skin.Text), NumFace);
        Text(dc, $"LOAD  {_cpuPct:0}%   ·   {ghz}", new Point(c.X, c.Y + 58), 8.6, Brush(WithAlpha(206, _skin.Muted)), LabelFace);

        DrawCpuNeedle(dc, c, r);
        // Collar segments near 265° and 95°, the dial's left and right sides, are highlighted.
        DrawSegmentedCollar(dc, c, r, 265, 95);

        // 最外侧独立哑灰/陶瓷灰细环；颜色需与白高亮和碳纤维保持区分。
        DrawArc(dc, c, r + 2.9, 225 + 229.5, 40.5, Pen(WithAlpha(176, Color.FromRgb(122, 122, 122)), 1.9), true);
    }

    private void DrawCpuArcPointer(DrawingContext dc, Point c, double r)
    {
        // Load maps onto the same 225° start and 270° range as the ticks; 50% gives sweep 135 and
        // points straight up at 360°.
        var percentage = Math.Clamp(_cpuPct / 100, 0, 1);
        var sweep = 270 * percentage;
        var radius = r - 19;

        // Below 0.3° of sweep only the pointer marks are drawn, without the track.
        if (sweep > 0.3)
        {
            DrawArc(dc, c, radius, 225, sweep, Pen(WithAlpha(48, _skin.Accent), 9), true);
            DrawArc(dc, c, radius, 225, sweep, Pen(WithAlpha(236, Color.FromRgb(42, 42, 42)), 4.2), true);
        }

        var angle = 225 + sweep;
        var tip = Polar(c, angle, radius);
        // A short radial stroke from r - 14.5 to r - 24 marks the angle, and three concentric dots
        // form the lit tip on the track radius.
        dc.DrawLine(Pen(WithAlpha(232, Color.FromRgb(42, 42, 42)), 1.6), Polar(c, angle, r - 14.5), Polar(c, angle, r - 24));
        dc.DrawEllipse(new SolidColorBrush(WithAlpha(72, _skin.Accent)), null, tip, 7.2, 7.2);
        dc.DrawEllipse(new SolidColorBrush(_skin.Accent), null, tip, 3.8, 3.8);
        dc.DrawEllipse(new SolidColorBrush(WithAlpha(255, Color.FromRgb(255, 243, 230))), null, tip, 1.45, 1.45);
    }

    private void DrawCpuNeedle(DrawingContext dc, Point c, double r)
    {
        // 阔钻石针：沿径向方向 u 与切向方向 t 取点。
        var percentage = Math.Clamp(_cpuPct / 100, 0, 1);
        // Uses Polar's convention of 0° at the top, growing clockwise. u = (sin, -cos) points
        // outward and t = (cos, sin) is u turned 90° clockwise. At(radius, offset) steps along u
        // and then sideways along t.
        var rad = (225 + 270 * percentage) * Math.PI / 180;
        var ux = Math.Sin(rad);
        var uy = -Math.Cos(rad);
        var tx = Math.Cos(rad);
        var ty = Math.Sin(rad);
        Point At(double radius, double offset)
            => new(c.X + ux * radius + tx * offset, c.Y + uy * radius + ty * offset);

        // The hub marks the needle's inner end at r - 46, not the dial center.
        var hub = At(r - 46, 0);
        var needle = new StreamGeometry();
        using (var ctx = needle.Open())
        {
            // The six-point outline widens outward: half-width 1.8 at r - 46, 3.4 at r - 30 and
            // 5.4 at r - 12. For r = 150 the needle spans radii 104 to 138.
            ctx.BeginFigure(At(r - 46, -1.8), isFilled: true, isClosed: true);
            ctx.LineTo(At(r - 30, -3.4), true, false);
            ctx.LineTo(At(r - 12, -5.4), true, false);
            ctx.LineTo(At(r - 12, 5.4), true, false);
            ctx.LineTo(At(r - 30, 3.4), true, false);
            ctx.LineTo(At(r - 46, 1.8), true, false);
        }
        needle.Freeze();
        var fill = new SolidColorBrush(Color.FromRgb(42, 42, 42));
        fill.Freeze();
        dc.DrawGeometry(fill, Pen(WithAlpha(232, Color.FromRgb(242, 242, 242)), 1), needle);
        // A white line along one edge and a grey center line give the needle a bevel.
        dc.DrawLine(Pen(WithAlpha(160, Colors.White), 0.8), At(r - 13, -4.8), At(r - 44.5, -1.7));
        dc.DrawLine(Pen(WithAlpha(134, Color.FromRgb(122, 122, 122)), 0.7), At(r - 16, 0), At(r - 43, 0));
        dc.DrawEllipse(new SolidColorBrush(WithAlpha(88, _skin.Accent)), null, hub, 6, 6);
        dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(232, 232, 232)), null, hub, 2.9, 2.9);
        dc.DrawEllipse(new SolidColorBrush(Colors.White), null, hub, 1.1, 1.1);
    }

    private void DrawMutedWhiteRing(
        DrawingContext dc, Point c, double r,
        double innerOffset, double outerOffset, byte strength)
    {
        // The stroke width is 0.34 of the gap between the two offsets, held to 1.1..1.8. The ring
        // is centered just inside r - outerOffset. GPU and Memory (6, 1.5) give a width of 1.53 at
        // radius 109.1 for r = 112. Pods (4, 0.8) give 1.088, which is raised to 1.1.
        var width = Math.Clamp((innerOffset - outerOffset) * 0.34, 1.1, 1.8);
        var radius = r - outerOffset - 0.6 - width * 0.5;
        dc.DrawEllipse(null, Pen(Color.FromArgb(48, 216, 216, 216), width + 1.2), c, radius, radius);
        // The bright core's alpha is strength + 40, capped at 208: 160 gives 200 and 144 gives
        // 184. The sum is computed as int, so the byte cast cannot wrap.
        byte outer = (byte)Math.Min(208, strength + 40);
        dc.DrawEllipse(null, Pen(Color.FromArgb(outer, 232, 232, 232), width * 0.55), c, radius, radius);
    }

    private void DrawSeparationGasket(DrawingContext dc, Point c, double r)
    {
        // Two black rings just outside the edge: a soft one 8 wide at r + 9 and a solid one 3.6
        // wide at r + 6.4.
        dc.DrawEllipse(null, Pen(WithAlpha(112, Black), 8), c, r + 9, r + 9);
        dc.DrawEllipse(null, Pen(Black, 3.6), c, r + 6.4, r + 6.4);
    }

    private void DrawSegmentedCollar(
        DrawingContext dc, Point c, double r,
        params double[] highlightAngles)
    {
        // 炭黑分段外环，边界干净；文案区保持暗底，没有彩色外描边。
        var inner = r + 1.2;
        // The collar is a band 3.4 wide from r + 1.2 to r + 4.6, stroked on its mid-radius r +
        // 2.9, over a dark full ring and a shadow at r + 9.
        var outer = r + 4.6;
        var radius = (inner + outer) * 0.5;
        var thickness = outer - inner;
        dc.DrawEllipse(null, Pen(WithAlpha(96, Black), 7), c, r + 9, r + 9);
        dc.DrawEllipse(null, Pen(WithAlpha(240, Color.FromRgb(14, 14, 14)), thickness), c, radius, radius);
        const int segments = 24;
        const double gap = 1.6;
        const double segmentSweep = 9.0;
        // 24 segments sit 15° apart, each 9° long and starting 1.6° into its slot, which leaves 6°
        // gaps. They go all the way round, outside any bite mask.
        for (int i = 0; i < segments; i++)
        {
            var start = i * 360.0 / segments + gap;
            var centerAngle = start + segmentSweep * 0.5;
            // A segment is highlighted when any highlight angle lies within 26° of its center. For
            // 265°, segments centered at 246.1, 261.1 and 276.1 qualify, while 231.1 and 291.1 do
            // not. The Length check matters because Min throws on an empty sequence, and the pods
            // pass no angles.
            var highlighted = highlightAngles.Length > 0
                && highlightAngles.Min(a => AngularDistance(centerAngle, a)) < 26;
            // Highlighted segments get a lighter pen that is also thicker: 3.1 instead of 1.9 on
            // the 3.4 band.
            var overlap = highlighted ? 0.3 : 1.5;
            var color = highlighted
                ? WithAlpha(242, Color.FromRgb(64, 64, 64))
                : WithAlpha(208, Color.FromRgb(38, 38, 38));
            DrawArc(dc, c, radius, start, segmentSweep, Pen(color, thickness - overlap), true);
        }
        // Thin lines at both band edges and a black ring at r + 6.2 sharpen the collar's outline.
        dc.DrawEllipse(null, Pen(WithAlpha(208, Black), 0.7), c, inner + 0.2, inner + 0.2);
        dc.DrawEllipse(null, Pen(WithAlpha(72, Color.FromRgb(122, 122, 122)), 0.6), c, outer - 0.2, outer - 0.2);
        dc.DrawEllipse(null, Pen(Black, 3), c, r + 6.2, r + 6.2);
    }

    private void DrawJointCollar(
        DrawingContext dc, Point c, double r, double angle, double sweep)
    {
        // 侧片不是平滑塑料：中间一条浅灰分段线 + 两侧阴影倒角，使显示器与分音器各自独立成形。
        var start = angle - sweep * 0.5;
        // The arc is centered on angle, so angle 90 with sweep 60 spans 60° to 120°. The band runs
        // from r + 1.4 to r + 8.4 (7 wide), and its shadow reaches 3° past each end.
        var inner = r + 1.4;
        var outer = r + 8.4;
        var radius = (inner + outer) * 0.5;
        var thickness = outer - inner;
        DrawArc(dc, c, r + 8, start - 3, sweep + 6, Pen(WithAlpha(128, Black), 9), true);
        DrawArc(dc, c, radius, start, sweep, Pen(WithAlpha(242, Color.FromRgb(22, 22, 22)), thickness), true);
        const int segments = 5;
        const double gap = 2.0; // 极窄的复合分隔，不是张口。
        // Five equal slices alternate brightness 56 and 44, each shortened by the 2° gap split
        // across both sides. With sweep 60, each slice is 12° and 10° of it is drawn.
        var segment = sweep / segments;
        for (int i = 0; i < segments; i++)
        {
            var segmentStart = start + i * segment + gap * 0.5;
            var segmentSweep = segment - gap;
            var brightness = (byte)(i % 2 == 0 ? 56 : 44);
            DrawArc(dc, c, radius, segmentStart, segmentSweep,
                Pen(WithAlpha(232, Color.FromRgb(brightness, brightness, brightness)), thickness - 2.2), true);
        }
        // 上边缘/下边缘双层倒角，形成台阶和阴影高光。
        DrawArc(dc, c, inner + 0.8, start, sweep, Pen(WithAlpha(232, Black), 1.1), true);
        // The inner and outer edge highlights stop 1° short of each end.
        DrawArc(dc, c, inner + 1.6, start + 1, sweep - 2, Pen(WithAlpha(80, _skin.RimEdge), 0.7), true);
        DrawArc(dc, c, outer - 0.6, start + 1, sweep - 2, Pen(
            WithAlpha(120, Color.FromRgb(176, 176, 176)), 0.8), true);
        // Small grey dots 1.2° inside each end mark the joints.
        foreach (var endAngle in new[] { start + 1.2, start + sweep - 1.2 })
        {
            var end = Polar(c, endAngle, radius);
            dc.DrawEllipse(new SolidColorBrush(WithAlpha(192, Color.FromRgb(122, 122, 122))), null, end, 1.2, 1.2);
            dc.DrawEllipse(null, Pen(WithAlpha(144, Black), 0.5), end, 1.2, 1.2);
        }
    }

    private void DrawCpuWhiteCollar(DrawingContext dc, Point c, double r)
    {
        // CPU 碟盘是把陶瓷白材质与碳纤维表盘合到同一壳体里的凹陷区域。
        // 白色比碳黑更高：外侧白壁、中间白色下陷碟面，碳纤维环窄窄夹在白壁和碟面之间。
        var whiteRecess = new SolidColorBrush(Color.FromRgb(230, 230, 230));
        whiteRecess.Freeze();
        // A stroke 28 wide at r - 28.5 paints the white recess from r - 42.5 to r - 14.5. The dark
        // rings at r - 42.6 and r - 14.4 outline its two edges, and the CPU ticks then sit on top
        // of it.
        dc.DrawEllipse(null, new Pen(whiteRecess, 28.0), c, r - 28.5, r - 28.5);
        dc.DrawEllipse(null, Pen(WithAlpha(192, Color.FromRgb(42, 42, 42)), 1.1), c, r - 42.6, r - 42.6);
        dc.DrawEllipse(null, Pen(WithAlpha(160, Color.FromRgb(42, 42, 42)), 1.0), c, r - 14.4, r - 14.4);

        // Faint seams at r - 20 and r - 37.5 divide the white band.
        var carbonSeam = Pen(WithAlpha(46, Color.FromRgb(106, 106, 106)), 0.9);
        dc.DrawEllipse(null, carbonSeam, c, r - 20, r - 20);
        dc.DrawEllipse(null, carbonSeam, c, r - 37.5, r - 37.5);

        // The light arc spans 205° to 335° on the left and the dark one 25° to 155° on the right,
        // so the recess is lit on one side and shaded on the other.
        DrawArc(dc, c, r - 16, 205, 130, Pen(WithAlpha(128, Colors.White), 0.9), true);
        DrawArc(dc, c, r - 41.2, 25, 130, Pen(WithAlpha(96, Black), 1.0), true);
    }

    private void DrawGpuGauge(DrawingContext dc, Point c, double r)
    {
        // Face, bezel, ticks, labels and progress run inside DrawBiteMasked and fade toward the
        // right. The white ring, collar and text come after the mask is popped and stay fully
        // opaque.
        DrawBiteMasked(dc, c, r, fadeRight: true, opaqueStop: 0.86, draw: () =>
        {
            DrawFace(dc, c, r, 8);
            DrawBezel(dc, c, r, compact: false);
            // 21 ticks sit 13.5° apart, with majors at each 25%, running inward 12 or 6 units from
            // r - 15. Labels 0, 50 and 100 sit at r - 32.
            for (int i = 0; i <= 20; i++)
            {
                var g = i / 20.0;
                var a = 225 + 270 * g;
                var major = i % 5 == 0;
                var inner = r - 15;
                var outer = inner - (major ? 12 : 6);
                var pen = Pen(WithAlpha(major ? (byte)224 : (byte)112, _skin.Text), major ? 1.1 : 0.55);
                dc.DrawLine(pen, Polar(c, a, outer), Polar(c, a, inner));
            }
            for (int n = 0; n <= 100; n += 50)
            {
                var a = 225 + 270 * n / 100.0;
                var p = Polar(c, a, r - 32);
                Text(dc, n.ToString(CultureInfo.InvariantCulture), p, 9.5, Brush(WithAlpha(210, _skin.Text)), LabelFace);
            }
            // The load track at r - 14 fills clockwise from 225°, so 14% draws 37.8°.
            DrawProgress(dc, c, r - 14, _gpuPct, 225, 270, true);
        });
        DrawMutedWhiteRing(dc, c, r, innerOffset: 6, outerOffset: 1.5, strength: 160);
        // The collar highlight at 267° sits on the left side, away from the faded right.
        DrawSegmentedCollar(dc, c, r, 267);

        var temp = _gpuTempC is >= 0 ? $"{_gpuTempC.Value}°C" : "—°C";
        var ghz = _gpuGhz > 0.05 ? $"{_gpuGhz:0.0} GHz" : "—";
        Text(dc, "GPU", new Point(c.X, c.Y - 44), 18, Brush(WithAlpha(228, _skin.Text)), ArtFace);
        TempText(dc, temp, new Point(c.X, c.Y + 4), 28, Brush(_skin.Text), NumFace);
        Text(dc, $"LOAD {_gpuPct:0}%  ·  {ghz}", new Point(c.X, c.Y + 46), 8.6, Brush(WithAlpha(206, _skin.Muted)), LabelFace);
    }

    private void DrawMemoryGauge(DrawingContext dc, Point c, double r)
    {
        DrawBiteMasked(dc, c, r, fadeRight: false, opaqueStop: 0.86, draw: () =>
        {
            DrawFace(dc, c, r, 9);
            DrawBezel(dc, c, r, compact: false);
            // Markers at 225°, 360° and 495° (the same point as 135°) mark both track ends and the
            // top.
            foreach (var a in new[] { 225.0, 360.0, 495.0 })
                dc.DrawLine(Pen(WithAlpha(88, _skin.RimEdge), 0.8), Polar(c, a, r - 18), Polar(c, a, r - 12));
            // Progress fills counterclockwise from 135° (lower right) toward 225°, mirroring the
            // GPU dial; 26% draws 70.2°.
            DrawProgress(dc, c, r - 14, _memPct, 135, 270, false);
        });
        DrawMutedWhiteRing(dc, c, r, innerOffset: 6, outerOffset: 1.5, strength: 160);
        // 与 GPU 同款开缝环，但开口朝右。
        DrawSegmentedCollar(dc, c, r, 87);
        Text(dc, "MEMORY", new Point(c.X, c.Y - 44), 15, Brush(WithAlpha(232, _skin.Text)), ArtFace);
        Text(dc, $"{_memPct:0}%", new Point(c.X, c.Y + 4), 29, Brush(_skin.Text), NumFace);
        // A speed of 0 or less shows a dash.
        Text(dc, _memSpeedMt > 0 ? $"{_memSpeedMt} MT/s" : "—", new Point(c.X, c.Y + 49), 10, Brush(WithAlpha(210, _skin.Muted)), LabelFace);
    }

    private void DrawOuterPod(
        DrawingContext dc, Point c, double r, string title, string value,
        string unit, bool accentTitle, bool fadeRight, double maxValueWidth = 0)
    {
        // Pods start fading at 78% of the width instead of 86%. Only the face, bezel and 36 rim
        // ticks are masked, with ticks every 10° and majors at 0°, 90°, 180° and 270°.
        DrawBiteMasked(dc, c, r, fadeRight, 0.78, () =>
        {
            DrawFace(dc, c, r, 4);
            DrawBezel(dc, c, r, compact: true);
            for (int i = 0; i < 36; i++)
            {
                var a = 360.0 * i / 36;
                var major = i % 9 == 0;
                dc.DrawLine(Pen(WithAlpha(major ? (byte)154 : (byte)66, _skin.RimEdge), major ? 0.9 : 0.5),
                    Polar(c, a, r - 10.5), Polar(c, a, r - 5.5));
            }
        });
        DrawMutedWhiteRing(dc, c, r, innerOffset: 4, outerOffset: 0.8, strength: 144);
        // No highlight angles are passed, so every collar segment uses the plain pen.
        DrawSegmentedCollar(dc, c, r);
        // accentTitle switches the title to Accent, the value size from 18 to 15, and the value
        // face to BoldFace. A maxValueWidth of 0 leaves the value untrimmed in Text.
        var labelBrush = Brush(WithAlpha(accentTitle ? (byte)224 : (byte)170, accentTitle ? _skin.Accent : _skin.Muted));
        var valueSize = accentTitle ? 15.0 : 18;
        Text(dc, title, new Point(c.X, c.Y - 27), 8.4, labelBrush, LabelFace);
        Text(dc, value, new Point(c.X, c.Y + 1), valueSize,
            Brush(_skin.Text), accentTitle ? BoldFace : NumFace, maxValueWidth);
        Text(dc, unit, new Point(c.X, c.Y + 27), 8, Brush(WithAlpha(200, _skin.Muted)), LabelFace);
    }

    private void DrawBlendHalo(DrawingContext dc, Point c, double r)
    {
        // A ring-shaped gradient, transparent inside 76% of radius r + 16, peaking near 94% and
        // vanishing at the edge. For r = 112 the dark peak falls around 120, just outside the
        // dial.
        var halo = new RadialGradientBrush
        {
            Center = new Point(0.5, 0.5),
            GradientOrigin = new Point(0.5, 0.5),
            RadiusX = 0.5,
            RadiusY = 0.5,
        };
        halo.GradientStops.Add(new GradientStop(WithAlpha(0, _skin.FaceEdge), 0.0));
        halo.GradientStops.Add(new GradientStop(WithAlpha(0, _skin.FaceEdge), 0.76));
        halo.GradientStops.Add(new GradientStop(WithAlpha(124, _skin.FaceEdge), 0.86));
        halo.GradientStops.Add(new GradientStop(WithAlpha(222, _skin.FaceEdge), 0.94));
        halo.GradientStops.Add(new GradientStop(WithAlpha(0, _skin.FaceEdge), 1.0));
        halo.Freeze();
        dc.DrawEllipse(halo, null, c, r + 16, r + 16);
    }

    private void DrawBiteLight(DrawingContext dc, Point c, double r)
    {
        // An accent glow confined to 82%–100% of radius r + 9 and strongest at 93%. For r = 112
        // the peak falls at 112.5, right on the rim.
        var glow = new RadialGradientBrush
        {
            Center = new Point(0.5, 0.5),
            GradientOrigin = new Point(0.5, 0.5),
            RadiusX = 0.5,
            RadiusY = 0.5,
        };
        glow.GradientStops.Add(new GradientStop(WithAlpha(0, _skin.Accent), 0.0));
        glow.GradientStops.Add(new GradientStop(WithAlpha(0, _skin.Accent), 0.82));
        glow.GradientStops.Add(new GradientStop(WithAlpha(34, _skin.Accent), 0.88));
        glow.GradientStops.Add(new GradientStop(WithAlpha(84, _skin.Accent), 0.93));
        glow.GradientStops.Add(new GradientStop(WithAlpha(18, _skin.Accent), 0.97));
        glow.GradientStops.Add(new GradientStop(WithAlpha(0, _skin.Accent), 1.0));
        glow.Freeze();
        dc.DrawEllipse(glow, null, c, r + 9, r + 9);
    }

    private void DrawBiteSeam(DrawingContext dc, Point c, double r, bool left)
    {
        // The vertical gradient is brightest at mid-height and transparent at top and bottom. With
        // a 90° arc from 225° (left side) or from 45° (right side), it lights one flank of the
        // dial.
        var seamBrush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
        };
        seamBrush.GradientStops.Add(new GradientStop(WithAlpha(0, _skin.Accent), 0.0));
        seamBrush.GradientStops.Add(new GradientStop(WithAlpha(56, _skin.Accent), 0.30));
        seamBrush.GradientStops.Add(new GradientStop(WithAlpha(114, _skin.Accent), 0.5));
        seamBrush.GradientStops.Add(new GradientStop(WithAlpha(56, _skin.Accent), 0.7));
        seamBrush.GradientStops.Add(new GradientStop(WithAlpha(0, _skin.Accent), 1.0));
        seamBrush.Freeze();
        var start = left ? 225 : 45;
        DrawArc(dc, c, r + 0.5, start, 90, new Pen(seamBrush, 6), true);
        DrawArc(dc, c, r - 0.5, start, 90, Pen(WithAlpha(154, _skin.Accent), 1.15), true);
    }

    private void DrawBiteMasked(DrawingContext dc, Point c, double r,
        bool fadeRight, double opaqueStop, Action draw)
    {
        // The mask goes from opaque to transparent along x in the brush's default relative units,
        // across the drawn content's bounds; fadeRight picks which side ends transparent. With
        // opaqueStop 0.86, the last 14% of the width fades out. Anything meant to fade must be
        // drawn inside draw, between the push and its matching Pop.
        var biteMask = new LinearGradientBrush
        {
            StartPoint = fadeRight ? new Point(0, 0.5) : new Point(1, 0.5),
            EndPoint = fadeRight ? new Point(1, 0.5) : new Point(0, 0.5),
        };
        var opaque = Color.FromArgb(255, 255, 255, 255);
        biteMask.GradientStops.Add(new GradientStop(opaque, 0.0));
        biteMask.GradientStops.Add(new GradientStop(opaque, opaqueStop));
        biteMask.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 1.0));
        biteMask.Freeze();
        dc.PushOpacityMask(biteMask);
        draw();
        dc.Pop();
    }

    private void DrawOpenFace(DrawingContext dc, Point c, double r, double inset,
        double startAngle, double sweep)
    {
        // Fills a pie slice: from the center out to startAngle, along the arc to startAngle +
        // sweep, then closed back to the center. The large-arc flag is set for sweeps over 180°,
        // since the two endpoints alone fit either arc.
        var face = new RadialGradientBrush
        {
            Center = new Point(0.38, 0.30),
            GradientOrigin = new Point(0.36, 0.27),
            RadiusX = 0.92,
            RadiusY = 0.92,
        };
        face.GradientStops.Add(new GradientStop(_skin.FaceCore, 0.0));
        face.GradientStops.Add(new GradientStop(_skin.FaceMid, 0.58));
        face.GradientStops.Add(new GradientStop(_skin.FaceEdge, 1.0));
        face.Freeze();
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(c, isFilled: true, isClosed: true);
            ctx.LineTo(Polar(c, startAngle, r - inset), true, false);
            ctx.ArcTo(Polar(c, startAngle + sweep, r - inset),
                new Size(r - inset, r - inset), 0, sweep > 180,
                SweepDirection.Clockwise, true, false);
        }
        geometry.Freeze();
        dc.DrawGeometry(face, null, geometry);
    }

    private void DrawFace(DrawingContext dc, Point c, double r, double inset)
    {
        // The gradient's center and origin sit up and left of the middle, so FaceCore is brightest
        // toward the upper left and FaceEdge reaches the rim. Inset shrinks the disk below r: 11
        // for CPU, 8 for GPU, 9 for Memory and 4 for pods.
        var face = new RadialGradientBrush
        {
            Center = new Point(0.44, 0.38),
            GradientOrigin = new Point(0.42, 0.34),
            RadiusX = 0.92,
            RadiusY = 0.92,
        };
        face.GradientStops.Add(new GradientStop(_skin.FaceCore, 0.0));
        face.GradientStops.Add(new GradientStop(_skin.FaceMid, 0.62));
        face.GradientStops.Add(new GradientStop(_skin.FaceEdge, 1.0));
        face.Freeze();
        dc.DrawEllipse(face, null, c, r - inset, r - inset);
        dc.DrawEllipse(null, Pen(WithAlpha(80, _skin.FaceEdge), 1), c, r - inset - 2, r - inset - 2);
    }

    /// <summary>外置置物台：厚边框（含顶底厚度体）+ 外缘描边，边界永远可渲染，不受表面渐变影响。</summary>
    private void DrawBezel(DrawingContext dc, Point c, double r, bool compact)
    {
        // 晶沙环从第一笔开始就是凹陷分离缝，没有任何突出于陶瓷环的亮圈。
        dc.DrawEllipse(null, Pen(WithAlpha(compact ? (byte)34 : (byte)52, Color.FromRgb(0, 0, 0)),
            compact ? 10 : 18), c, r + 2.6, r + 2.6);
        // From outside in, the rings are: shadow at r + 2.6, edge line at r - 1.4, rim at r - 3,
        // shadow at r - 8. compact narrows the pens and moves the black and edge rings from r - 10
        // and r - 11.4 to r - 4 and r - 5.2.
        dc.DrawEllipse(null, Pen(WithAlpha(208, _skin.Rim), compact ? 3.4 : 6), c, r - 3, r - 3);
        dc.DrawEllipse(null, Pen(WithAlpha(96, _skin.RimShadow), 1), c, r - 8, r - 8);
        dc.DrawEllipse(null, Pen(WithAlpha(80, _skin.RimEdge), 0.7), c, r - 1.4, r - 1.4);
        dc.DrawEllipse(null, Pen(WithAlpha(224, Color.FromRgb(0, 0, 0)), compact ? 1 : 1.1), c,
            r - (compact ? 4 : 10), r - (compact ? 4 : 10));
        dc.DrawEllipse(null, Pen(WithAlpha(compact ? (byte)80 : (byte)104, _skin.RimEdge), 0.9), c,
            r - (compact ? 5.2 : 11.4), r - (compact ? 5.2 : 11.4));
    }

    /// <summary>环绕式壳体 + 外缘描边（开放弧段）；开放式无贯通孔，用深色嵌入造型替代张口。</summary>
    private void DrawOpenBezel(DrawingContext dc, Point c, double r, bool compact,
        double startAngle, double sweep)
    {
        // Same layering as DrawBezel, but stroked along one arc, with the middle layers chosen by
        // Bezel mode. Skin.For returns the Neutral skin, whose mode is Ceramic with Aurora false.
        // So the Ceramic branch runs and the gradient rim is skipped.
        DrawArc(dc, c, r + 4, startAngle, sweep, Pen(WithAlpha(compact ? (byte)26 : (byte)40, Color.FromRgb(0, 0, 0)),
            compact ? 12 : 22), true);
        if (_skin.Bezel == BezelMode.Glass)
        {
            DrawArc(dc, c, r + 1.5, startAngle, sweep, Pen(WithAlpha(66, _skin.RimEdge), compact ? 7 : 13), true);
            DrawArc(dc, c, r - 2.2, startAngle, sweep, Pen(WithAlpha(200, _skin.Rim), compact ? 3.4 : 5.6), true);
            DrawArc(dc, c, r - 4.4, startAngle, sweep, Pen(WithAlpha(114, _skin.RimEdge), 0.8), true);
        }
        else if (_skin.Bezel == BezelMode.Ceramic)
        {
            DrawArc(dc, c, r - 3, startAngle, sweep, Pen(WithAlpha(218, _skin.Rim), compact ? 3.6 : 6.4), true);
            DrawArc(dc, c, r - 8, startAngle, sweep, Pen(WithAlpha(98, _skin.RimShadow), 1), true);
            DrawArc(dc, c, r - 1.4, startAngle, sweep, Pen(WithAlpha(68, _skin.RimEdge), 0.7), true);
        }
        else
        {
            // 非贯通开口不留渐变边框；用黑陶瓷+碳纤维自身过渡形成开放上下文舱。
            DrawArc(dc, c, r - 2.6, startAngle, sweep, Pen(WithAlpha(222, _skin.Rim), compact ? 3.6 : 7), true);
            DrawArc(dc, c, r - 6, startAngle, sweep, Pen(WithAlpha(142, _skin.RimShadow), 1.8), true);
            DrawArc(dc, c, r - 7.6, startAngle, sweep, Pen(WithAlpha(74, _skin.RimEdge), 0.8), true);
        }
        if (_skin.Aurora && !compact)
        {
            // 陶瓷开放弧段 + 极光渐变内凹外置边框；不得把表盘画满、不得把边框画成实心矩形。
            var rim = new LinearGradientBrush(
                WithAlpha(154, _skin.Accent), WithAlpha(56, _skin.AccentAlt),
                new Point(0, 0), new Point(1, 1));
            rim.Freeze();
            DrawArc(dc, c, r + 1.6, startAngle, sweep, new Pen(rim, 1.1), true);
        }
        // The inner black and edge arcs use DrawBezel's radii, so open and closed bezels line up.
        DrawArc(dc, c, r - (compact ? 4 : 10), startAngle, sweep, Pen(WithAlpha(230, Color.FromRgb(0, 0, 0)),
            compact ? 1 : 1.2), true);
        DrawArc(dc, c, r - (compact ? 5.2 : 11.4), startAngle, sweep, Pen(WithAlpha(compact ? (byte)84 : (byte)108, _skin.RimEdge), 0.9), true);
    }

    /// <summary>进度弧：轨道 + 发亮弧 + 端点锚点。</summary>
    private void DrawProgress(
        DrawingContext dc, Point c, double radius, double pct,
        double startAngle = 225, double totalSweep = 270, bool clockwise = true)
    {
        // Percent is clamped to 0..100 and scaled to totalSweep. At 270°, anything up to about
        // 0.07% stays under the 0.2° threshold and draws nothing.
        var sweep = totalSweep * Math.Clamp(pct, 0, 100) / 100;
        if (sweep <= 0.2)
        {
            return;
        }

        DrawArc(dc, c, radius, startAngle, sweep, Pen(WithAlpha(48, _skin.Accent), 7), clockwise);
        DrawArc(dc, c, radius, startAngle, sweep, Pen(WithAlpha(230, _skin.Accent), 2), clockwise);
        // The end dot sits at startAngle plus or minus sweep, matching the fill direction.
        var end = Polar(c, clockwise ? startAngle + sweep : startAngle - sweep, radius);
        dc.DrawEllipse(new SolidColorBrush(WithAlpha(56, _skin.Accent)), null, end, 5.5, 5.5);
        dc.DrawEllipse(new SolidColorBrush(_skin.Accent), null, end, 2.1, 2.1);
    }

    // ----------- 几何与绘制工具 -----------

    private static void DrawArc(
        DrawingContext dc, Point center, double radius, double startAngle,
        double sweep, Pen pen, bool clockwise = true)
    {
        // Angles follow Polar: degrees clockwise from the top. Sweeps of 0.1° or less are skipped.
        // Sweeps over 180° set the large-arc flag, because ArcTo only receives the two endpoints
        // and the radius. Example: start 225 with sweep 270 clockwise ends at 495°, the same point
        // as 135°.
        if (sweep <= 0.1) return;
        var endAngle = clockwise ? startAngle + sweep : startAngle - sweep;
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(Polar(center, startAngle, radius), isFilled: false, isClosed: false);
            ctx.ArcTo(Polar(center, endAngle, radius), new Size(radius, radius), 0,
                sweep > 180, clockwise ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true, false);
        }
        geo.Freeze();
        dc.DrawGeometry(null, pen, geo);
    }

    private static Point Polar(Point center, double angle, double radius)
    {
        // 0° is straight up and angles grow clockwise on screen, since y points down. Angle 90 at
        // radius 10 from (0, 0) gives (10, 0), and angle 180 gives (0, 10). Values past 360 wrap
        // through sin and cos.
        var rad = angle * Math.PI / 180;
        return new Point(center.X + Math.Sin(rad) * radius, center.Y - Math.Cos(rad) * radius);
    }

    private static double AngularDistance(double a, double b)
    {
        // Returns the shortest gap between two angles: 350 and 10 give d = 340, which is returned
        // as 20. Taking the absolute value first keeps the remainder non-negative.
        var d = Math.Abs(a - b) % 360;
        return Math.Min(d, 360 - d);
    }

    private void Text(DrawingContext dc, string text, Point center, double size,
        Brush brush, Typeface face, double maxWidth = 0)
    {
        // Text passes through Core.Localization.T before measuring, so layout uses the string
        // actually drawn.
        text = Core.Localization.T(text);
        var formatted = Format(text, size, brush, face);
        // A positive maxWidth limits the line and trims overflow with an ellipsis; centering then
        // uses the trimmed size.
        if (maxWidth > 0)
        {
            formatted.MaxTextWidth = maxWidth;
            formatted.Trimming = TextTrimming.CharacterEllipsis;
        }
        // Centers the text box on the point by offsetting half its width and height.
        dc.DrawText(formatted, new Point(center.X - formatted.Width / 2, center.Y - formatted.Height / 2));
    }

    private void TempText(
        DrawingContext dc, string text, Point center, double size, Brush brush, Typeface face)
    {
        // Splits at the degree sign and draws three runs centered as one: the value, a degree sign
        // at 36% of size, and the unit. "38°C" at size 40 gives "38", a "°" at size 14.4, then
        // "C", with gaps of 0.6. Text without the sign falls back to plain centered Text.
        var marker = text.IndexOf('°');
        if (marker < 0)
        {
            Text(dc, text, center, size, brush, face);
            return;
        }

        var value = text[..marker];
        var unit = text[(marker + 1)..];
        var valueText = Format(value, size, brush, face);
        var degreeText = Format("°", size * 0.36, brush, face);
        var unitText = Format(unit, size, brush, face);
        var unitGap = size * 0.015;
        var totalWidth = valueText.Width + degreeText.Width + unitText.Width + unitGap * 2;
        var left = center.X - totalWidth / 2;
        // Subtracting Baseline again puts the value at the same vertical center Text would use.
        // The unit sits on the value's baseline, and the small degree sign hangs just below the
        // value's top so it reads raised.
        var baseline = center.Y - valueText.Height / 2 + valueText.Baseline;
        var valueTop = baseline - valueText.Baseline;
        dc.DrawText(valueText, new Point(left, valueTop));
        dc.DrawText(degreeText, new Point(left + valueText.Width + unitGap, valueTop + valueText.Height * 0.025));
        dc.DrawText(unitText, new Point(
            left + valueText.Width + degreeText.Width + unitGap * 2,
            baseline - unitText.Baseline));
    }

    /// <summary>按当前 DPI 生成 FormattedText。</summary>
    private FormattedText Format(string text, double size, Brush brush, Typeface face)
        => new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            face, size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>
    /// Keeps the RGB channels and replaces alpha outright, ignoring the input's own alpha.
    /// </summary>
    private static Color WithAlpha(byte alpha, Color color)
        => Color.FromArgb(alpha, color.R, color.G, color.B);

    /// <summary>
    /// Brush and Pen build a new, unfrozen object on every call.
    /// </summary>
    private static SolidColorBrush Brush(Color color) => new(color);

    private static Pen Pen(Color color, double thickness)
        => new(new SolidColorBrush(color), thickness);
}
