/*
 * Hosts the cluster as a WPF element implementing IGaugeCluster. Callers push readings through
 * Update, SetClocks and SetContext, which store them in fields and request a redraw. OnRender then
 * paints every dial from those fields, dimming all but the hovered dial while the pointer is over
 * one. The palette is chosen once in the constructor; the drawing routines and hover tracking live
 * in the other part of the class.
 */
namespace Obtetec.Controls;

using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Obtetec.Core;

/// <summary>CPUFANDISPLAY 的 WPF 版仪表盘组件。</summary>
public sealed partial class CockpitCluster : FrameworkElement, IGaugeCluster
{
    /// <summary>
    /// Chosen once in the constructor, so later changes to OBTETEC_COCKPIT_VARIANT have no effect
    /// on this instance.
    /// </summary>
    private readonly Skin _skin;

    /// <summary>
    /// Values shown until the first Update or SetContext; the null CPU temperature and zero fan
    /// speed render as dashes.
    /// </summary>
    private double _cpuPct = 27, _gpuPct = 14, _memPct = 26;
    private double _cpuGhz = 4.7, _gpuGhz = 2.8;
    private int? _cpuTempC, _gpuTempC = 38;
    private int _memSpeedMt = 6000;
    private int _fanRpm;
    private string _planName = "未应用";

    /// <summary>悬停仪表变化时通知宿主显示说明卡（不依赖提示层）。</summary>
    public event Action<GaugeReadout?>? HoverReadoutChanged;

    /// <summary>
    /// None, the enum's zero value, means no dial is hovered; OnRender and SetClocks branch on it.
    /// </summary>
    private GaugeId _hovered;

    public CockpitCluster()
    {
        // Dials sit at fixed coordinates, so clipping keeps them inside the element when it is
        // smaller than the layout.
        ClipToBounds = true;
        IsHitTestVisible = true;
        _skin = Skin.For(ReadVariant());
    }

    public bool ShowBackdrop { get; set; } = true;

    /// <summary>渲染一帧。温度单位摄氏度（null → "--"）；GHz 实测为 0 → "—"。</summary>
    public void Update(
        double cpuUsage, int? cpuTempC, double cpuGhz,
        double gpuUsage, int? gpuTempC, double gpuGhz,
        double memUsage, int memSpeedMt)
    {
        // Loads are clamped to 0..100. Temperatures, clocks and memory speed are stored as given
        // and formatted at draw time.
        _cpuPct = Math.Clamp(cpuUsage, 0d, 100d);
        _gpuPct = Math.Clamp(gpuUsage, 0d, 100d);
        _memPct = Math.Clamp(memUsage, 0d, 100d);
        _cpuTempC = cpuTempC;
        _gpuTempC = gpuTempC;
        _cpuGhz = cpuGhz;
        _gpuGhz = gpuGhz;
        _memSpeedMt = memSpeedMt;
        InvalidateVisual();
    }

    /// <summary>仅刷新时钟（节流叠加显示用；不触碰负载/温度）。</summary>
    public void SetClocks(double cpuGhz, double gpuGhz)
    {
        // Changes of 0.005 GHz or less skip the redraw, though the values are still stored. A
        // larger change also refreshes an open hover card.
        var changed = Math.Abs(_cpuGhz - cpuGhz) > 0.005 || Math.Abs(_gpuGhz - gpuGhz) > 0.005;
        _cpuGhz = cpuGhz; _gpuGhz = gpuGhz;
        if (!changed) return;
        InvalidateVisual();
        if (_hovered != GaugeId.None) HoverReadoutChanged?.Invoke(ReadoutFor(_hovered));
    }

    public void SetContext(int fanRpm, string planName)
    {
        // Negative fan speeds become 0, shown as a dash. A null, empty or whitespace plan name
        // falls back to the same placeholder used at startup.
        _fanRpm = Math.Max(0, fanRpm);
        _planName = string.IsNullOrWhiteSpace(planName) ? "未应用" : planName.Trim();
        InvalidateVisual();
    }

    private static int ReadVariant()
    {
        // A missing or non-integer value gives variant 1; other values are clamped to 0..2, so "7"
        // becomes 2.
        return int.TryParse(
            Environment.GetEnvironmentVariable("OBTETEC_COCKPIT_VARIANT"),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
            ? Math.Clamp(v, 0, 2)
            : 1;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        // Nothing is drawn when either dimension is below 40 units.
        if (w < 40 || h < 40) return;

        if (ShowBackdrop) DrawBackdrop(dc, w, h);

        if (_hovered == GaugeId.None)
        {
            // Later dials paint over earlier ones, so CPU ends up on top where it overlaps GPU and
            // Memory.
            DrawGauge(dc, GaugeId.Fan);
            DrawGauge(dc, GaugeId.Plan);
            DrawGauge(dc, GaugeId.Gpu);
            DrawGauge(dc, GaugeId.Memory);
            DrawGauge(dc, GaugeId.Cpu);
            return;
        }

        // 悬停高亮：对象不被外框/提示框遮挡；其余淡出并保留悬停光圈（绘制在变暗层之上）
        foreach (var g in new[] { GaugeId.Fan, GaugeId.Plan, GaugeId.Gpu, GaugeId.Memory, GaugeId.Cpu })
        {
            // Every other dial is drawn at 52% opacity. The hovered dial follows at full opacity
            // so it lands on top, then gets an accent ring 7 units beyond its hit radius.
            if (g == _hovered) continue;
            dc.PushOpacity(0.52);
            DrawGauge(dc, g);
            dc.Pop();
        }
        DrawGauge(dc, _hovered);
        var center = CenterOf(_hovered);
        var radius = RadiusOf(_hovered);
        dc.DrawEllipse(null, Pen(WithAlpha(88, _skin.Accent), 1.1), center, radius + 7, radius + 7);
    }

    /// <summary>
    /// A value type with record-style equality, hashing, ToString and deconstruction over its three
    /// strings; ReadoutFor builds it for the hover card.
    /// </summary>
    public readonly struct GaugeReadout : IEquatable<GaugeReadout>
    {
        public GaugeReadout(string Label, string Value, string Detail)
        {
            this.Label = Label;
            this.Value = Value;
            this.Detail = Detail;
        }

        public string Label { get; init; }
        public string Value { get; init; }
        public string Detail { get; init; }

        public override string ToString()
        {
            // Produces text such as "GaugeReadout { Label = FAN, Value = 1200, Detail = RPM }".
            var builder = new System.Text.StringBuilder();
            builder.Append("GaugeReadout");
            builder.Append(" { ");
            if (PrintMembers(builder)) builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append("Label = ");
            builder.Append(Label);
            builder.Append(", Value = ");
            builder.Append(Value);
            builder.Append(", Detail = ");
            builder.Append(Detail);
            return true;
        }

        public static bool operator !=(GaugeReadout left, GaugeReadout right) => !(left == right);

        public static bool operator ==(GaugeReadout left, GaugeReadout right) => left.Equals(right);

        /// <summary>
        /// Combines the three string hashes with the multiplier -1521134295; null strings hash to 0
        /// through the default comparer.
        /// </summary>
        public override int GetHashCode()
            => (EqualityComparer<string>.Default.GetHashCode(Label) * -1521134295
                + EqualityComparer<string>.Default.GetHashCode(Value)) * -1521134295
               + EqualityComparer<string>.Default.GetHashCode(Detail);

        public override bool Equals(object? obj) => obj is GaugeReadout other && Equals(other);

        /// <summary>
        /// Equal only when all three strings match under the default ordinal string comparison.
        /// </summary>
        public bool Equals(GaugeReadout other)
            => EqualityComparer<string>.Default.Equals(Label, other.Label)
               && EqualityComparer<string>.Default.Equals(Value, other.Value)
               && EqualityComparer<string>.Default.Equals(Detail, other.Detail);

        public void Deconstruct(out string Label, out string Value, out string Detail)
        {
            Label = this.Label;
            Value = this.Value;
            Detail = this.Detail;
        }
    }

    private sealed class Skin
    {
        public Color FaceCore, FaceMid, FaceEdge;
        public Color InnerCore, InnerEdge;
        public Color Rim, RimEdge, RimShadow;
        public Color Accent, AccentAlt;
        public Color Text, Muted, Danger;
        public BezelMode Bezel;
        public bool Aurora;

        /// <summary>
        /// Every variant receives the Neutral palette.
        /// </summary>
        public static Skin For(int variant) => Neutral();

        private static Skin Neutral() => new()
        {
            FaceCore   = C(0x1c1c1c), FaceMid = C(0x151515), FaceEdge = C(0x0b0b0b),
            InnerCore  = C(0x171717), InnerEdge = C(0x0d0d0d),
            Rim        = C(0x545454), RimEdge = C(0x8c8c8c), RimShadow = C(0x131313),
            Accent     = C(0xd4d4d4), AccentAlt = C(0xb2b2b2),
            Text       = C(0xf2f2f2), Muted = C(0xb2b2b2), Danger = C(0x606060),
            Bezel      = BezelMode.Ceramic, Aurora = false,
        };

        /// <summary>
        /// Splits a 0xRRGGBB value into bytes and drops any bits above 24; 0x545454 gives (84, 84,
        /// 84).
        /// </summary>
        private static Color C(uint rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    private enum BezelMode
    {
        Glass,
        Ceramic,
        SoftTouch,
    }

    /// <summary>
    /// None is the zero value, so _hovered starts with no dial hovered.
    /// </summary>
    private enum GaugeId
    {
        None,
        Fan,
        Gpu,
        Cpu,
        Memory,
        Plan,
    }
}
