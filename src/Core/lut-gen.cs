/*
 * Turns tone settings into three 256-entry byte lookup tables, one each for red, green and blue,
 * and stores the user's presets and state. IccSettings holds slider values and seven-knot curves,
 * and IccCurve does the curve math: cleaning curves, monotone cubic sampling, building a master
 * curve from sliders and adding per-knot offsets. The expected order is Normalize, then
 * RebuildMaster, then BuildLut. BuildLut passes each input level through Master, then the channel
 * curve, then a temperature gain, unless a valid custom Lut overrides it. IccCatalog supplies
 * built-in presets, IccState and IccStore keep everything as JSON under the roaming AppData
 * folder, and Indicator toggles a DWORD flag under HKEY_LOCAL_MACHINE.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace Obtetec.Core
{
    /// <summary>
    /// Curves here are arrays of y values at the IccCurve.KnotX positions. Master is the curve
    /// BuildLut samples first, and Red, Green and Blue are sampled after it.
    /// </summary>
    public sealed class IccSettings
    {
        public double Brightness { get; set; }
        public double Contrast { get; set; }
        public double Gamma { get; set; } = 1d;
        public double Shadows { get; set; }
        public double Highlights { get; set; }
        public double Temperature { get; set; }
        public double Saturation { get; set; }
        public double ScreenSaturation { get; set; } = 100d;
        public double[] Master { get; set; } = IccCurve.Identity();
        /// <summary>
        /// RebuildMaster starts from this curve before it applies the sliders, so editing Base
        /// alone has no effect until a rebuild.
        /// </summary>
        public double[] Base { get; set; } = IccCurve.Identity();
        /// <summary>
        /// These are per-knot offsets, not a curve, so the default is all zeros rather than the
        /// identity. SanitizeDelta limits each one to ±0.25.
        /// </summary>
        public double[] Delta { get; set; } = new double[IccCurve.Knots];
        public double[] Red { get; set; } = IccCurve.Identity();
        public double[] Green { get; set; } = IccCurve.Identity();
        public double[] Blue { get; set; } = IccCurve.Identity();
        /// <summary>
        /// When set, this is an override of three arrays of 256 levels. BuildLut returns it as is
        /// instead of computing from curves, and Normalize discards it if its shape is wrong.
        /// </summary>
        public int[][] Lut { get; set; }

        /// <summary>
        /// Tolerances: sliders within 0.01, gamma within 0.001, ScreenSaturation within 0.5, each
        /// curve knot within 0.008 of the diagonal, Delta within 0.004, and no custom Lut. A null
        /// or wrong-length curve makes this false. JsonIgnore keeps this derived value out of the
        /// saved JSON.
        /// </summary>
        [JsonIgnore]
        public bool IsNeutral =>
            Math.Abs(Brightness) < 0.01 &&
            Math.Abs(Contrast) < 0.01 &&
            Math.Abs(Gamma - 1d) < 0.001 &&
            Math.Abs(Shadows) < 0.01 &&
            Math.Abs(Highlights) < 0.01 &&
            Math.Abs(Temperature) < 0.01 &&
            Math.Abs(Saturation) < 0.01 &&
            Math.Abs(ScreenSaturation - 100d) < 0.5 &&
            IccCurve.IsIdentity(Master) &&
            IccCurve.IsIdentity(Base) &&
            IccCurve.IsZero(Delta) &&
            IccCurve.IsIdentity(Red) &&
            IccCurve.IsIdentity(Green) &&
            IccCurve.IsIdentity(Blue) &&
            Lut == null;

        /// <summary>
        /// MemberwiseClone copies the numbers but shares the arrays, so each curve is copied with
        /// ToArray. Without that, edits to the clone would change the original. The curve arrays
        /// must be non-null here, as they are after Normalize. A Lut that does not have exactly
        /// three channels becomes null in the copy.
        /// </summary>
        public IccSettings Clone()
        {
            var copy = (IccSettings)MemberwiseClone();
            copy.Master = Master.ToArray();
            copy.Base = Base.ToArray();
            copy.Delta = Delta.ToArray();
            copy.Red = Red.ToArray();
            copy.Green = Green.ToArray();
            copy.Blue = Blue.ToArray();
            var lut = Lut;
            copy.Lut = lut != null && lut.Length == 3 ? Lut.Select(c => c.ToArray()).ToArray() : null;
            return copy;
        }

        /// <summary>
        /// Each slider is clamped to its own range; for example, Contrast 40 becomes 32 and Gamma
        /// 0.5 becomes 0.78. Every curve becomes a seven-knot, non-decreasing array in 0..1. A Lut
        /// whose shape is wrong is dropped, so that BuildLut falls back to the curves.
        /// </summary>
        public void Normalize()
        {
            Brightness = IccClamp(Brightness, -12d, 12d);
            Contrast = IccClamp(Contrast, -15d, 32d);
            Gamma = IccClamp(Gamma, 0.78, 1.45);
            Shadows = IccClamp(Shadows, -8d, 22d);
            Highlights = IccClamp(Highlights, -24d, 8d);
            Temperature = IccClamp(Temperature, -10d, 10d);
            Saturation = IccClamp(Saturation, -14d, 14d);
            ScreenSaturation = Math.Clamp(ScreenSaturation, 50d, 175d);
            Master = IccCurve.Sanitize(Master);
            // A missing Base falls back to Master, which the line above has already cleaned.
            Base = IccCurve.Sanitize(Base ?? Master);
            Delta = IccCurve.SanitizeDelta(Delta);
            Red = IccCurve.Sanitize(Red);
            Green = IccCurve.Sanitize(Green);
            Blue = IccCurve.Sanitize(Blue);
            if (Lut != null && (Lut.Length != 3 || Lut.Any(c => c == null || c.Length != 256)))
            {
                Lut = null;
            }
        }

        /// <summary>
        /// Master is replaced entirely, so direct edits to Master are lost. Call this after
        /// Normalize so the sliders are within range; Create uses that order. Delta is added last,
        /// on top of the slider result.
        /// </summary>
        public void RebuildMaster()
        {
            Base = IccCurve.Sanitize(Base);
            Master = IccCurve.Compose(IccCurve.BuildMaster(this, Base), Delta);
        }

        /// <summary>
        /// Channel 0 is red, 1 is green, and any other value is treated as blue. The override path
        /// clamps each stored int to 0..255 before the byte cast, so out-of-range values do not
        /// wrap around.
        /// </summary>
        public byte[] BuildLut(int channel)
        {
            var lut = Lut;
            if (lut != null && lut.Length == 3 && channel >= 0 && channel < 3)
            {
                var custom = lut[channel];
                if (custom != null && custom.Length == 256)
                {
                    return custom.Select(v => (byte)IccClamp(v, 0d, 255d)).ToArray();
                }
            }

            // Worked example with identity curves, Temperature 10 and channel 0: for i = 200, x =
            // 0.7843 passes through both curves unchanged, the gain of 1.06 gives 0.8314, and
            // 0.8314 × 255 rounds to 212. For channel 2 the gain is 0.92, which gives 184.
            var result = new byte[256];
            // Master is cleaned on every call, so settings that were never normalized still
            // produce a monotone curve in 0..1.
            var master = IccCurve.Sanitize(Master);
            double[] channelPoints = channel switch
            {
                0 => Red,
                1 => Green,
                _ => Blue,
            };
            var channelCurve = IccCurve.Sanitize(channelPoints);
            for (int i = 0; i < 256; i++)
            {
                double x = i / 255d;
                double y = IccCurve.SampleCore(master, x);
                y = IccCurve.SampleCore(channelCurve, IccClamp(y, 0d, 1d));
                // The gain is applied after both curves, so temperature scales the output level
                // and not the curve input. A gain above 1 can clip bright levels at 255.
                y *= TemperatureGain(channel);
                result[i] = (byte)Math.Round(IccClamp(y, 0d, 1d) * 255d);
            }
            return result;
        }

        /// <summary>
        /// t = Temperature / 10, so the ±10 slider range maps to ±1. Positive values warm the
        /// image: red ×1.06, green ×1.008, blue ×0.92. Negative values mirror this.
        /// </summary>
        public double TemperatureGain(int channel)
        {
            double t = Temperature / 10d;
            return channel switch
            {
                0 => 1d + t * 0.06,
                1 => 1d + t * 0.008,
                _ => 1d - t * 0.08,
            };
        }

        /// <summary>
        /// Unlike Math.Clamp, this never throws when min is greater than max; it just tests min
        /// first. A NaN fails both comparisons and is returned unchanged.
        /// </summary>
        public static double IccClamp(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Property initializers give zero sliders, ScreenSaturation 100, identity curves, zero
        /// Delta and no Lut, so IsNeutral is true for the result.
        /// </summary>
        public static IccSettings Neutral()
        {
            return new IccSettings { Gamma = 1d };
        }

        /// <summary>
        /// Because Base starts as the identity, the Master produced here reflects only the sliders.
        /// With all sliders neutral, Master stays the identity.
        /// </summary>
        public static IccSettings Create(double brightness, double contrast, double gamma, double shadows, double highlights, double temperature, double saturation)
        {
            var settings = new IccSettings
            {
                Brightness = brightness,
                Contrast = contrast,
                Gamma = gamma,
                Shadows = shadows,
                Highlights = highlights,
                Temperature = temperature,
                Saturation = saturation,
            };
            settings.Normalize();
            settings.RebuildMaster();
            return settings;
        }
    }

    public static class IccCurve
    {
        /// <summary>
        /// The ends have knots 0.1 apart and the interior ones are 0.2 apart, which gives finer
        /// control near black and white. Every seven-point curve uses these x positions.
        /// </summary>
        public static readonly double[] KnotX = { 0d, 0.1, 0.3, 0.5, 0.7, 0.9, 1d };

        public static int Knots => KnotX.Length;

        /// <summary>
        /// An out-of-range index is clamped to the nearest end knot instead of throwing.
        /// </summary>
        public static double X(int index)
        {
            return KnotX[Math.Clamp(index, 0, Knots - 1)];
        }

        public static double[] Identity()
        {
            return Linear();
        }

        private static double[] Linear()
        {
            var points = new double[Knots];
            for (int i = 0; i < Knots; i++)
            {
                points[i] = KnotX[i];
            }
            return points;
        }

        public static bool IsIdentity(double[] points)
        {
            if (points == null || points.Length != Knots) return false;
            for (int i = 0; i < Knots; i++)
            {
                if (Math.Abs(points[i] - KnotX[i]) > 0.008) return false;
            }
            return true;
        }

        /// <summary>
        /// The result is always a new seven-element array, so the caller's array is never aliased.
        /// Null or fewer than two points gives the identity. Values are clamped to 0..1 and then
        /// forced non-decreasing by raising any dip to its predecessor; for example, 0.5 followed
        /// by 0.4 becomes 0.5, 0.5. Arrays of any length other than seven are treated as evenly
        /// spaced and resampled onto KnotX. The clamp and raise passes run again after that, so
        /// every path ends under the same rules.
        /// </summary>
        public static double[] Sanitize(double[] points)
        {
            if (points == null || points.Length < 2) return Linear();

            var clamped = new double[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                clamped[i] = IccSettings.IccClamp(points[i], 0d, 1d);
            }
            for (int i = 1; i < clamped.Length; i++)
            {
                if (clamped[i] < clamped[i - 1]) clamped[i] = clamped[i - 1];
            }

            var result = clamped.Length == Knots ? clamped : Resample(clamped);
            for (int i = 0; i < Knots; i++)
            {
                result[i] = IccSettings.IccClamp(result[i], 0d, 1d);
            }
            for (int i = 1; i < Knots; i++)
            {
                if (result[i] < result[i - 1]) result[i] = result[i - 1];
            }
            return result;
        }

        /// <summary>
        /// The input is not seven points long, so GridX spaces it evenly while it is evaluated at
        /// each KnotX position.
        /// </summary>
        private static double[] Resample(double[] points)
        {
            var result = new double[Knots];
            for (int i = 0; i < Knots; i++)
            {
                result[i] = SampleCore(points, KnotX[i]);
            }
            return result;
        }

        /// <summary>
        /// This entry point cleans the curve on every call. Loops call SampleCore on a curve they
        /// have cleaned once instead.
        /// </summary>
        public static double Sample(double[] points, double x)
        {
            return SampleCore(Sanitize(points), x);
        }

        /// <summary>
        /// Piecewise cubic Hermite interpolation. Each interior tangent is a width-weighted
        /// harmonic mean of the neighbouring slopes, or zero where the slope changes sign or goes
        /// flat. This keeps the curve from overshooting between knots. Fewer than two points acts
        /// as the identity.
        /// </summary>
        public static double SampleCore(double[] points, double x)
        {
            if (points == null || points.Length < 2) return IccSettings.IccClamp(x, 0d, 1d);

            int segments = points.Length - 1;
            x = IccSettings.IccClamp(x, 0d, 1d);
            if (x <= 0d) return points[0];
            if (x >= 1d) return points[segments];

            var widths = new double[segments];
            var slopes = new double[segments];
            for (int i = 0; i < segments; i++)
            {
                // Seven-point arrays use the uneven KnotX spacing, while other lengths use uniform
                // spacing.
                widths[i] = GridX(i + 1, points.Length) - GridX(i, points.Length);
                slopes[i] = (points[i + 1] - points[i]) / widths[i];
            }

            var tangents = new double[segments + 1];
            // End tangents are one-sided and copy the slope of the adjacent segment.
            tangents[0] = slopes[0];
            tangents[segments] = slopes[segments - 1];
            for (int i = 1; i < segments; i++)
            {
                double left = slopes[i - 1];
                double right = slopes[i];
                // Using <= also catches flat segments, so the divisions in the harmonic mean below
                // never divide by a zero slope.
                if (left * right <= 0d)
                {
                    tangents[i] = 0d;
                }
                else
                {
                    double w1 = 2d * widths[i] + widths[i - 1];
                    double w2 = widths[i] + 2d * widths[i - 1];
                    tangents[i] = (w1 + w2) / (w1 / left + w2 / right);
                }
            }

            // This picks the first segment whose right edge is at or beyond x. It defaults to the
            // last segment, although x is already below 1 at this point.
            int segment = segments - 1;
            for (int i = 0; i < segments; i++)
            {
                if (x <= GridX(i + 1, points.Length))
                {
                    segment = i;
                    break;
                }
            }

            // Worked example with the identity knots at x = 0.2: the segment is 0.1..0.3, so t =
            // 0.5. The basis values are h00 = 0.5, h10 = 0.125, h01 = 0.5 and h11 = -0.125, and
            // every tangent is 1. That gives 0.05 + 0.025 + 0.15 - 0.025 = 0.2, so the identity is
            // reproduced.
            double t = (x - GridX(segment, points.Length)) / widths[segment];
            double t2 = t * t;
            double t3 = t2 * t;
            double h00 = 2d * t3 - 3d * t2 + 1d;
            double h10 = t3 - 2d * t2 + t;
            double h01 = -2d * t3 + 3d * t2;
            double h11 = t3 - t2;
            return IccSettings.IccClamp(
                h00 * points[segment] +
                h10 * widths[segment] * tangents[segment] +
                h01 * points[segment + 1] +
                h11 * widths[segment] * tangents[segment + 1],
                0d, 1d);
        }

        /// <summary>
        /// A seven-point array uses KnotX, and any other count uses index / (count - 1); for
        /// example, a count of 5 gives 0, 0.25, 0.5 and so on.
        /// </summary>
        private static double GridX(int index, int count)
        {
            if (count != KnotX.Length) return index / (count - 1d);
            return KnotX[index];
        }

        /// <summary>
        /// Null counts as all zero. Any length is accepted, and the limit of 0.004 applies to each
        /// entry.
        /// </summary>
        public static bool IsZero(double[] values)
        {
            if (values == null) return true;
            for (int i = 0; i < values.Length; i++)
            {
                if (Math.Abs(values[i]) > 0.004) return false;
            }
            return true;
        }

        /// <summary>
        /// The result always has seven entries: shorter input is padded with zeros and longer input
        /// is cut off, with each value clamped to ±0.25.
        /// </summary>
        public static double[] SanitizeDelta(double[] delta)
        {
            var result = new double[Knots];
            if (delta == null) return result;
            for (int i = 0; i < Math.Min(Knots, delta.Length); i++)
            {
                result[i] = IccSettings.IccClamp(delta[i], -0.25, 0.25);
            }
            return result;
        }

        /// <summary>
        /// After the offsets are added, the result is re-clamped and raised to stay non-decreasing.
        /// For example, knots of 0.5 and 0.7 with offsets of +0.25 and 0 become 0.75 and 0.75.
        /// </summary>
        public static double[] Compose(double[] curve, double[] delta)
        {
            var result = Sanitize(curve);
            var offsets = SanitizeDelta(delta);
            for (int i = 0; i < Knots; i++)
            {
                result[i] = IccSettings.IccClamp(result[i] + offsets[i], 0d, 1d);
            }
            for (int i = 1; i < Knots; i++)
            {
                if (result[i] < result[i - 1]) result[i] = result[i - 1];
            }
            return result;
        }

        /// <summary>
        /// At each knot, the base curve is sampled and then the sliders are applied in turn.
        /// Brightness 100 adds 0.3. Contrast scales the distance from 0.5 by 1 + Contrast × 0.0082.
        /// Gamma raises to 1/Gamma, with Gamma floored at 0.55. Shadows and Highlights add lifts
        /// weighted by (1 - x)^3 and x^3, so each mostly affects its own end. Example: Shadows 22
        /// at x = 0.1 adds 0.0924 × 0.729 ≈ 0.067, which gives about 0.167.
        /// </summary>
        public static double[] BuildMaster(IccSettings s, double[] basePoints)
        {
            var basis = Sanitize(basePoints);
            var result = new double[Knots];
            for (int i = 0; i < Knots; i++)
            {
                double x = KnotX[i];
                double y = SampleCore(basis, x);
                y += s.Brightness / 100d * 0.3;
                y = (y - 0.5) * (1d + s.Contrast / 100d * 0.82) + 0.5;
                y = Math.Pow(IccSettings.IccClamp(y, 0d, 1d), 1d / Math.Max(0.55, s.Gamma));
                double shadowWeight = Math.Pow(1d - x, 3d);
                double highlightWeight = Math.Pow(x, 3d);
                y += s.Shadows / 100d * 0.42 * shadowWeight;
                y += s.Highlights / 100d * 0.42 * highlightWeight;
                result[i] = IccSettings.IccClamp(y, 0d, 1d);
            }
            // The black point is capped at 0.16 and the white point is kept at 0.84 or above, so
            // extreme sliders cannot flatten the curve's ends. The pass that follows restores the
            // non-decreasing order.
            result[0] = IccSettings.IccClamp(result[0], 0d, 0.16);
            result[Knots - 1] = IccSettings.IccClamp(result[Knots - 1], 0.84, 1d);
            for (int i = 1; i < Knots; i++)
            {
                if (result[i] < result[i - 1]) result[i] = result[i - 1];
            }
            return result;
        }

        /// <summary>
        /// Reads the table level at each knot position without interpolating, so it keeps only
        /// seven of the 256 levels. The table needs at least 256 entries, because the last knot
        /// reads index 255.
        /// </summary>
        public static double[] FromLut(byte[] lut)
        {
            var result = new double[Knots];
            for (int i = 0; i < Knots; i++)
            {
                result[i] = lut[(int)Math.Round(KnotX[i] * 255d)] / 255d;
            }
            return result;
        }
    }

    /// <summary>
    /// Holds display metadata plus the settings to apply. IsExternal is derived from a non-blank
    /// ExternalPath and is not serialized.
    /// </summary>
    public sealed class IccPreset
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string Series { get; set; } = "基础";
        public string Scene { get; set; } = "通用";
        public string Tag { get; set; }
        public string Desc { get; set; }
        public bool BuiltIn { get; set; } = true;
        public string ExternalPath { get; set; } = "";
        public IccSettings Settings { get; set; } = IccSettings.Neutral();

        [JsonIgnore]
        public bool IsExternal => !string.IsNullOrWhiteSpace(ExternalPath);
    }

    public static class IccCatalog
    {
        /// <summary>
        /// Find and IccState both fall back to this id when a requested id is blank or unknown.
        /// </summary>
        public const string DefaultId = "vt-standard";

        public static readonly string[] Categories = { "室内", "室外" };
        public static readonly string[] SeriesOrder = { "基础", "通透", "电影", "浓郁", "外部" };

        /// <summary>
        /// Each call builds new preset and settings objects, so callers can change them without
        /// affecting later calls. FromTone presets set the curves directly, and FromSliders presets
        /// go through IccSettings.Create. Series labels are then filled in from the
        /// case-insensitive map, and any id not in the map gets the default label.
        /// </summary>
        public static List<IccPreset> BuiltIn()
        {
            IccPreset FromSliders(string id, string name, string cat, string scene, string tag, string desc, double b, double c, double g, double sh, double hi, double t, double sat)
            {
                var settings = IccSettings.Create(b, c, g, sh, hi, t, sat);
                return new IccPreset { Id = id, Name = name, Category = cat, Scene = scene, Tag = tag, Desc = desc, Settings = settings, BuiltIn = true };
            }

            // In each FromTone call, the number array holds the seven knot y values, and the two
            // numbers after it are temperature and saturation. Where present, the extra arrays are
            // the red and blue channel curves.
            var list = new List<IccPreset>
            {
                FromTone(DefaultId, "标准", "室内", "室内", "均衡", "中性底子：只提最暗一段，暗处看得清，亮处不过曝。", new[] { 0d, 0.127, 0.316, 0.504, 0.704, 0.903, 1d }, 0d, 4d),
                FromTone("vt-shadow", "暗部", "室内", "室内", "提暗", "把最暗 20% 抬一档，货架和背光角落不再糊成一团，中段保持原样。", new[] { 0d, 0.172, 0.345, 0.511, 0.705, 0.904, 1d }, 1d, 3d),
                FromTone("vt-soft", "柔光", "室内", "室内", "低反差", "高光收一档、反差略降，OLED 和夜间长时间看着不刺眼。", new[] { 0d, 0.122, 0.319, 0.505, 0.677, 0.85, 0.94 }, 0.5, 0d),
                FromTone("vt-warm", "暖调", "室内", "室内", "暖色", "整体偏暖，沙地、皮肤和木箱更顺眼，暗部略提。", new[] { 0d, 0.105, 0.296, 0.497, 0.706, 0.908, 1d }, 2.2, 3d),
                FromTone("vt-night", "夜战", "室内", "室内", "压暗", "整体压暗偏冷，夜间和暗环境用，屏幕不刺眼。", new[] { 0d, 0.072, 0.244, 0.441, 0.664, 0.891, 0.998 }, -2d, 0d),
                FromTone("vt-clear", "通透", "室外", "室外", "去灰", "中段拉一点对比、高光收住，远景不再发白。", new[] { 0d, 0.079, 0.269, 0.489, 0.72, 0.91, 0.974 }, -1d, 6d),
                FromTone("vt-punch", "硬朗", "室外", "室外", "高反差", "明显 S 曲线，轮廓更硬，敌人和掩体分得开。", new[] { 0d, 0.044, 0.219, 0.469, 0.736, 0.944, 1d }, -0.4, 6d),
                FromTone("vt-cool", "冷调", "室外", "室外", "冷色", "偏冷降亮，天空更蓝，长时间看室外不累。", new[] { 0d, 0.08, 0.261, 0.469, 0.692, 0.905, 0.998 }, -2.6, 7d),
                FromTone("vt-sun", "艳阳", "室外", "室外", "压高光", "正午顶光用：压住白墙和沙地，颜色更浓。", new[] { 0d, 0.074, 0.27, 0.501, 0.702, 0.867, 0.93 }, -0.4, 10d),
                FromTone("vt-film", "影调", "室外", "室外", "电影", "冷暗部、暖高光，画面更有电影层次。", new[] { 0d, 0.072, 0.259, 0.486, 0.723, 0.926, 1d }, 0d, 2d,
                    new[] { 0d, 0.072, 0.26, 0.488, 0.729, 0.943, 1d },
                    new[] { 0.022, 0.088, 0.267, 0.488, 0.723, 0.926, 1d }),
                FromTone("vt-cyan-lite-ng", "薄青", "室内", "室内", "轻冷青", "低饱和轻冷青，保留肤色与暗部层次。", new[] { 0d, 0.086, 0.282, 0.504, 0.716, 0.9, 0.968 }, -1.5, 3d,
                    new[] { 0d, 0.082, 0.278, 0.5, 0.714, 0.9, 0.968 },
                    new[] { 0d, 0.094, 0.29, 0.512, 0.722, 0.902, 0.972 }),
                FromSliders("neutral", "原片", "基础", "通用", "对照", "所有参数归零，用来判断显示器或游戏本身的问题。", 0d, 0d, 1d, 0d, 0d, 0d, 0d),
            };

            var series = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [DefaultId] = "基础",
                ["vt-shadow"] = "基础",
                ["vt-soft"] = "基础",
                ["vt-warm"] = "电影",
                ["vt-night"] = "电影",
                ["vt-clear"] = "通透",
                ["vt-punch"] = "浓郁",
                ["vt-cool"] = "电影",
                ["vt-sun"] = "基础",
                ["vt-film"] = "电影",
                ["vt-cyan-lite-ng"] = "通透",
                ["neutral"] = "基础",
            };
            foreach (var preset in list)
            {
                preset.Series = series.TryGetValue(preset.Id, out var s) ? s : "基础";
            }
            return list;
        }

        /// <summary>
        /// Ids are matched without regard to case. A blank or unknown id returns the default
        /// preset, or the first entry if there is no default. The list must not be empty, because
        /// First throws on an empty list.
        /// </summary>
        public static IccPreset Find(List<IccPreset> all, string id)
        {
            if (!string.IsNullOrWhiteSpace(id))
            {
                var match = all.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
                if (match != null) return match;
            }
            return all.FirstOrDefault(p => p.Id == DefaultId) ?? all.First();
        }

        /// <summary>
        /// Base and Master are both set to the tone curve and RebuildMaster is not called, so the
        /// sliders stay neutral and Master is the tone curve as given. A null red or blue curve
        /// becomes the identity through Sanitize.
        /// </summary>
        internal static IccPreset FromTone(string id, string name, string cat, string scene, string tag, string desc, double[] tone, double temperature, double saturation, double[] red = null, double[] blue = null)
        {
            var settings = IccSettings.Neutral();
            settings.Base = IccCurve.Sanitize(tone);
            settings.Master = IccCurve.Sanitize(tone);
            settings.Red = IccCurve.Sanitize(red);
            settings.Green = IccCurve.Identity();
            settings.Blue = IccCurve.Sanitize(blue);
            settings.Temperature = IccSettings.IccClamp(temperature, -10d, 10d);
            settings.Saturation = IccSettings.IccClamp(saturation, -14d, 14d);
            settings.Normalize();
            return new IccPreset { Id = id, Name = name, Category = cat, Scene = scene, Tag = tag, Desc = desc, Settings = settings, BuiltIn = true };
        }
    }

    /// <summary>
    /// Normalize makes sure slots with Index 1, 2 and 3 exist.
    /// </summary>
    public sealed class IccSlot
    {
        public int Index { get; set; }
        public bool Occupied { get; set; }
        public string Name { get; set; } = "";
        public IccSettings Settings { get; set; } = IccSettings.Neutral();
    }

    public sealed class IccImported
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        public string Added { get; set; } = "";
    }

    public sealed class IccCustomPreset
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Category { get; set; } = "室外";
        public string Series { get; set; } = "基础";
        public string Scene { get; set; } = "通用";
        public string Tag { get; set; } = "自定义";
        public string Desc { get; set; } = "";
        public IccSettings Settings { get; set; } = IccSettings.Neutral();
    }

    /// <summary>
    /// Root object saved to JSON. Deserialization can leave any list or object null, which
    /// Normalize repairs.
    /// </summary>
    public sealed class IccState
    {
        public bool Enabled { get; set; }
        public string SelectedPresetId { get; set; } = IccCatalog.DefaultId;
        public bool OnlyGame { get; set; } = true;
        public string TargetExe { get; set; } = "DeltaForceClient-Win64-Shipping.exe";
        public string TargetPath { get; set; } = "";
        public IccSettings Edit { get; set; } = IccSettings.Neutral();
        public List<IccSlot> Slots { get; set; } = new List<IccSlot>();
        public List<IccImported> Imported { get; set; } = new List<IccImported>();
        public List<IccCustomPreset> Custom { get; set; } = new List<IccCustomPreset>();

        /// <summary>
        /// Repairs state in place after loading and before saving. Missing slots 1 to 3 are created
        /// with a numbered default name, and every one of those slots has its settings normalized.
        /// Slots with any other index are kept and sorted with the rest. Imported entries without a
        /// path are removed, as are custom presets that are null or have a blank Id.
        /// </summary>
        public void Normalize()
        {
            if (Edit == null) Edit = IccSettings.Neutral();
            Edit.Normalize();
            if (string.IsNullOrWhiteSpace(SelectedPresetId)) SelectedPresetId = IccCatalog.DefaultId;
            if (string.IsNullOrWhiteSpace(TargetExe)) TargetExe = "DeltaForceClient-Win64-Shipping.exe";

            if (Slots == null) Slots = new List<IccSlot>();
            for (int i = 1; i <= 3; i++)
            {
                int index = i;
                var slot = Slots.FirstOrDefault(s => s.Index == index);
                if (slot == null)
                {
                    slot = new IccSlot { Index = index, Name = $"方案 {index}" };
                    Slots.Add(slot);
                }
                if (slot.Settings == null) slot.Settings = IccSettings.Neutral();
                slot.Settings.Normalize();
                if (string.IsNullOrWhiteSpace(slot.Name)) slot.Name = $"方案 {index}";
            }
            Slots.Sort((a, b) => a.Index.CompareTo(b.Index));

            if (Imported == null) Imported = new List<IccImported>();
            Imported.RemoveAll(x => string.IsNullOrWhiteSpace(x.Path));

            if (Custom == null) Custom = new List<IccCustomPreset>();
            Custom.RemoveAll(x => x == null || string.IsNullOrWhiteSpace(x.Id));
            foreach (var preset in Custom)
            {
                if (preset.Settings == null) preset.Settings = IccSettings.Neutral();
                preset.Settings.Normalize();
                if (string.IsNullOrWhiteSpace(preset.Name)) preset.Name = "自定义预设";
                if (string.IsNullOrWhiteSpace(preset.Series)) preset.Series = "基础";
            }
        }
    }

    public static class IccStore
    {
        /// <summary>
        /// The state file lives in the user's roaming AppData folder, in the same folder as the
        /// load-error log.
        /// </summary>
        private static string FilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec", "icc.json");

        public static string ImportDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec", "icc", "imported");

        /// <summary>
        /// A missing file, or JSON that reads as null, yields fresh default state. Any exception is
        /// written to icc-load-error.txt as a best effort, and defaults are returned; the bad file
        /// is left on disk untouched.
        /// </summary>
        public static IccState Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var state = JsonSerializer.Deserialize<IccState>(File.ReadAllText(FilePath));
                    if (state != null)
                    {
                        state.Normalize();
                        return state;
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(Path.Combine(dir, "icc-load-error.txt"), ex.ToString());
                }
                catch
                {
                }
            }
            var fresh = new IccState();
            fresh.Normalize();
            return fresh;
        }

        /// <summary>
        /// Normalizes the caller's object in place before writing. Every exception is swallowed, so
        /// the caller gets no signal that the save failed.
        /// </summary>
        public static void Save(IccState state)
        {
            try
            {
                state.Normalize();
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(FilePath, json);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the file into the import folder and returns its new path. If a different file
        /// already uses the name, an HHmmss time is appended to the new name. If the source already
        /// is the target, nothing is copied. Exceptions from IO calls reach the caller.
        /// </summary>
        public static string Import(string sourcePath)
        {
            Directory.CreateDirectory(ImportDirectory);
            var fileName = Path.GetFileName(sourcePath);
            var target = Path.Combine(ImportDirectory, fileName);
            if (File.Exists(target) && !string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            {
                var stem = Path.GetFileNameWithoutExtension(fileName);
                var ext = Path.GetExtension(fileName);
                target = Path.Combine(ImportDirectory, $"{stem}_{DateTime.Now:HHmmss}{ext}");
            }
            if (!string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(sourcePath, target, true);
            }
            return target;
        }
    }

    /// <summary>
    /// Reads and writes one DWORD flag under HKEY_LOCAL_MACHINE.
    /// </summary>
    public static class Indicator
    {
        private const string KeyPath = "SOFTWARE\\NVIDIA Corporation\\Global\\NGXCore";
        private const string ValueName = "ShowDlssIndicator";

        /// <summary>
        /// A missing key or value, any other value type, or any exception reads as off. An int
        /// above zero, or the string "1", reads as on.
        /// </summary>
        public static bool Read()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(KeyPath);
                var value = key?.GetValue(ValueName);
                if (value is int number) return number > 0;
                if (value is string text) return text == "1";
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a success flag and a message for display. Writing under HKEY_LOCAL_MACHINE
        /// usually needs elevation, and an access denial gets its own message. Success also
        /// requires that Read returns the value just written.
        /// </summary>
        public static (bool, string) Write(bool on)
        {
            try
            {
                using var key = Registry.LocalMachine.CreateSubKey(KeyPath, true);
                if (key == null) return (false, "打不开 NGXCore 注册键");
                key.SetValue(ValueName, on ? 1 : 0, RegistryValueKind.DWord);
                return Read() == on ? (true, on ? "已开启" : "已关闭") : (false, "写入后读回不一致");
            }
            catch (UnauthorizedAccessException)
            {
                return (false, "需要管理员权限");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }
    }
}
