/*
 * Generates an animated procedural background for a fixed 480x270 pixel grid. Render maps each
 * pixel to centered coordinates. Evaluate adds time-driven drift and zoom, then picks one of ten
 * pattern functions by the spec's Shape string. The resulting scalar is shaped by contrast and
 * vignette, turned into a color by Sample and Ramp over the parsed palette, and written as BGRA
 * bytes. No field changes after construction, so a frame depends only on the spec, the preview
 * flag and the time argument. Preview mode changes both the spatial zoom and the color mixing
 * weights.
 */
using System.Windows.Media;
using Obtetec.Core;

namespace Obtetec.Controls;

/// <summary>
/// Procedural animated background field rendered into a BGRA pixel buffer.
/// </summary>
internal sealed class AuroraField
{
    public const int RenderWidth = 480;
    public const int RenderHeight = 270;

    private readonly AuroraSpec  _spec;
    private readonly Color[]     _palette;
    private readonly double      _seedPhase;
    private readonly bool        _preview;

    public AuroraField(AuroraSpec spec, bool preview = false)
    {
        _spec      = spec;
        _preview   = preview;
        // A null or empty Colors array yields a one-entry black palette, and then Sample returns
        // black for every pixel. Otherwise each entry is converted by ThemeSpec.Parse in order.
        // Order matters because Sample treats the first two entries and the last one specially.
        _palette   = spec.Colors is { Length: > 0 } c
            ? [.. spec.Colors.Select(ThemeSpec.Parse)]
            : [Colors.Black];
        // Only the low 16 bits of Seed are used, mapped onto 0..2π. For example, seed 0x18000
        // keeps 0x8000 = 32768, giving a phase of about π, so seeds differing only above bit 15
        // animate identically.
        _seedPhase = (spec.Seed & 0xffff) / 65535.0 * Math.PI * 2;
    }

    /// <summary>
    /// Fills a 480x270 frame in B,G,R,A order with alpha always 255. bgra must hold at least
    /// 480*270*4 = 518,400 bytes.
    /// </summary>
    public void Render(double time, byte[] bgra)
    {
        const double GW = RenderWidth, GH = RenderHeight;
        double aspect = 1.267605633802817;
        for (int row = 0; row < GH; row++)
        {
            double gy = (row + 0.5) / GH;
            // Sampling at pixel centers (+0.5) keeps the grid symmetric about zero. py spans about
            // -3.54..3.54, and px is stretched further by the aspect factor.
            double py = (gy - 0.5) * 7.1;
            for (int col = 0; col < GW; col++)
            {
                double gx = (col + 0.5) / GW;
                double px = (gx - 0.5) * 7.1 * aspect;
                double f = Evaluate(px, py, time);
                // The exponent runs from 1.15 at Contrast 0, which darkens midtones, to 0.6 at
                // Contrast 1, which lifts them. For example, 0.5 becomes about 0.45 or about 0.66.
                // Contrast outside 0..1 is clamped.
                f = Math.Pow(Math.Clamp(f, 0, 1),
                             (1.15 - 0.55 * Math.Clamp(_spec.Contrast, 0, 1)));
                if (_spec.Vignette > 0)
                {
                    double dx = gx - 0.5, dy = gy - 0.5;
                    // rr is 0 at the center and about 0.95 in the corners. Because the smoothstep
                    // saturates at 0.88, corners are scaled by exactly 1 - Vignette.
                    double rr = Math.Sqrt(dx * dx + dy * dy) * 1.35;
                    f *= 1 - _spec.Vignette * SmoothStep(0.25, 0.88, rr);
                }
                Color color = Sample(f);
                // Sway depends only on time, so it brightens or dims the whole frame uniformly by
                // up to ±3.2%. The per-channel clamp stops bright colors wrapping past 255.
                double sway = 1 + 0.032 * Math.Sin(time * 0.62 * 0.47);
                if (sway != 1)
                {
                    color = Color.FromRgb(
                        (byte)Math.Clamp(color.R * sway, 0, 255),
                        (byte)Math.Clamp(color.G * sway, 0, 255),
                        (byte)Math.Clamp(color.B * sway, 0, 255));
                }
                // Row-major layout with 4 bytes per pixel; for example, row 1, col 0 starts at
                // byte 1920.
                int o = (row * (int)GW + col) * 4;
                bgra[o] = color.B; bgra[o + 1] = color.G; bgra[o + 2] = color.R; bgra[o + 3] = 255;
            }
        }
    }

    /// <summary>
    /// The same drift is applied to every shape. breathe pulses the zoom by ±3.4%, and the
    /// sine/cosine terms slide the pattern in a slow loop. The preview scale of 0.85 against 2.8
    /// covers fewer wave cycles, giving larger features.
    /// </summary>
    private double Evaluate(double u, double v, double time)
    {
        double seededTime = time * 0.42 + _seedPhase;
        double driftT = time * 0.62;
        double breathe = 1 + 0.034 * Math.Sin(driftT * 0.55);
        double scaleBase = _preview ? 0.85 : 2.8;
        u = u * breathe * scaleBase + 0.28 * Math.Sin(driftT);
        v = v * breathe * scaleBase + 0.19 * Math.Cos(driftT * 0.83);

        // Any unrecognised Shape, including null, falls through to SoftChecks.
        return _spec.Shape switch
        {
            "abyss"       => Abyss(u, v, seededTime),
            "steel"       => Steel(u, v, seededTime),
            "ember"       => Ember(u, v, seededTime),
            "redshift"    => Redshift(u, v, seededTime),
            "ribbon"      => Ribbon(u, v, seededTime),
            "jadevein"    => Jade(u, v, seededTime),
            "goldcurtain" => GoldCurtain(u, v, seededTime),
            "roselattice" => RoseLattice(u, v, seededTime),
            "monolith"    => Monolith(u, v, seededTime),
            _             => SoftChecks(u, v, seededTime),
        };
    }

    /// <summary>
    /// Like the other pattern functions, this adds weighted wave and Gaussian terms to a small base
    /// level. Raising 0.5+0.5cos to a higher power thins the bright crests into lines. Render
    /// clamps the returned value to 0..1.
    /// </summary>
    private double Abyss(double u, double v, double t)
    {
        double dx = u + 0.08, dy = (v - 0.02) * 1.04;
        // The small offset keeps r strictly positive at the swirl center.
        double r = Math.Sqrt(dx * dx + dy * dy) + 0.018;
        double phi = Math.Atan2(dy, dx);
        double phase = phi * 3.0 + Math.Log(r + 0.25) * 5.0 + t * 0.45 +
            _spec.Distortion * 1.2 * Math.Sin(r * 8.0 - phi * 2.0 + t * 0.4);
        double chromatic = Math.Pow(0.5 + 0.5 * Math.Cos(phase), 2.6);
        double shell = Math.Exp(-Math.Pow((r - 0.55) / 0.42, 2));
        double core = Math.Exp(-Math.Pow(r / 0.40, 2));
        double rings = Math.Pow(0.5 + 0.5 * Math.Sin(r * 26.0 - t * 0.9 + phi * 4.0), 6);
        return 0.10 + 0.32 * chromatic * shell + 0.14 * core + 0.05 * rings;
    }

    private double Steel(double u, double v, double t)
    {
        double a = -0.22;
        // Rotates the coordinates by -0.22 radians, so the bands run diagonally rather than
        // vertically.
        double wu = u * Math.Cos(a) + v * Math.Sin(a);
        double wv = -u * Math.Sin(a) + v * Math.Cos(a);
        double bands = 0.5 + 0.5 * Math.Cos(wu * (2.2 + 2.0 * _spec.ShapeScale) +
            0.55 * Math.Sin(wv * 2.2 - t * 0.3));
        double micro = Math.Pow(0.5 + 0.5 * Math.Cos(wu * (38.0 + 22.0 * _spec.Detail) +
            0.8 * Math.Sin(wv * 3.0 + t * 0.2)), 6);
        double seam = Math.Exp(-Math.Pow((wv - 0.1 * Math.Sin(wu * 2.4 + t * 0.15)) / 0.055, 2));
        double life = 0.5 + 0.5 * Math.Cos(wu * 1.2 + 0.6 * Math.Sin(wv * 1.4 + t * 0.1));
        return 0.055 + 0.30 * bands + 0.10 * micro + 0.075 * seam + 0.060 * life;
    }

    private double Ember(double u, double v, double t)
    {
        double phase = v * (4.0 + 3.0 * _spec.ShapeScale) + 0.52 * Math.Sin(u * 2.4 + t * 0.8) +
            0.24 * Math.Sin(u * 5.1 - t * 0.45);
        double heat = Math.Pow(0.5 + 0.5 * Math.Cos(phase * 2.0 + 0.8 * Math.Sin(u * 3.2 + t * 0.3)), 3);
        double core = Math.Exp(-Math.Pow((u - 0.12 * Math.Sin(v * 2 + t * 0.3)) / 0.42, 2)) *
            Math.Exp(-Math.Pow((v - 0.20) / 0.76, 2));
        double sparks = Math.Pow(0.5 + 0.5 * Math.Sin(u * 10.0 + v * 2.0 - t * 1.1), 14) * 0.060;
        double scarlet = Math.Pow(0.5 + 0.5 * Math.Sin(u * 6.0 + v * 3.0 - t * 0.9), 10) * 0.04;
        return 0.10 + 0.30 * heat + 0.18 * core + sparks + scarlet;
    }

    private double Redshift(double u, double v, double t)
    {
        double a = 0.72;
        double wu = u * Math.Cos(a) + v * Math.Sin(a);
        double curve = 0.55 * Math.Sin(wu * 2.6 - t * 0.5) + 0.18 * Math.Sin(u * 4 + t * 0.2);
        double ghost = Math.Pow(0.5 + 0.5 * Math.Cos(wu * (12.0 + 5.0 * _spec.Detail) + curve), 8);
        double scarlet = Math.Pow(0.5 + 0.5 * Math.Cos(wu * 7.0 + 1.2 + curve * 0.5), 16) * 0.18;
        double cast = 0.5 + 0.5 * Math.Cos(wu * 1.5 + 0.4 * Math.Sin(u * 3 - t * 0.25));
        return 0.10 + 0.34 * ghost + scarlet + 0.10 * cast;
    }

    private double Ribbon(double u, double v, double t)
    {
        double px = u * (2.6 + 2.6 * _spec.ShapeScale);
        double py = v * (1.8 + 2.0 * _spec.Detail);
        double noise = 0.5 + 0.5 * Math.Cos(px + 0.95 * Math.Sin(py + t * 0.8) + 0.35 * Math.Sin(py * 3 - t * 0.4));
        double fold = 0.5 + 0.5 * Math.Cos(px * 1.9 - 0.72 * Math.Sin(py * 2.2 - t * 0.6) + 1.7);
        double cast = 0.5 + 0.5 * Math.Cos(px * 0.55 - py * 1.1 + 0.8);
        double fil = Math.Pow(0.5 + 0.5 * Math.Sin(py * 9.0 + px * 2.0 + t * 1.2), 16) * 0.08;
        return 0.10 + 0.24 * noise * noise + 0.14 * fold * fold * fold + 0.10 * cast + fil;
    }

    private double Jade(double u, double v, double t)
    {
        double px = u * (3.2 + 2.0 * _spec.ShapeScale) + 0.42 * Math.Sin(v * 3 + t * 0.45);
        double py = v * (3.2 + 2.0 * _spec.Detail) + 0.42 * Math.Sin(u * 2.6 - t * 0.35);
        double stream = Math.Pow(0.5 + 0.5 * Math.Cos(px * 1.15 + py * 0.72 + 0.8), 6);
        double pool = Math.Pow(0.5 + 0.5 * Math.Cos(px * 2.1 - py * 1.32 + 2.1), 9);
        double light = 0.5 + 0.5 * Math.Sin(u * 2.2 + v * 1.7 + 0.6);
        double vein = Math.Pow(0.5 + 0.5 * Math.Cos(px * 3.4 + py * 2.2 + 0.3), 18) * 0.10;
        double gold = Math.Pow(0.5 + 0.5 * Math.Cos(px * 0.7 + py * 0.4 + 1.2), 3) * 0.08;
        double v01 = 0.09 + 0.24 * light + 0.18 * stream + 0.10 * pool + vein + gold;
        // When the first palette color is light in all channels, the value is squeezed into 0.18 +
        // 0.52·v01, which raises its floor and narrows its range.
        if (_palette[0].R > 180 && _palette[0].G > 180 && _palette[0].B > 180)
            v01 = 0.18 + 0.52 * v01;
        return v01;
    }

    private double GoldCurtain(double u, double v, double t)
    {
        double phase = u * (3.4 + 2.4 * _spec.ShapeScale) + 0.52 * Math.Sin(v * 2.3 + t * 0.4);
        double shafts = Math.Pow(0.5 + 0.5 * Math.Cos(phase * 1.55 + 0.35 * Math.Sin(v * 1.8 - t * 0.2)), 2.2);
        double fila = Math.Pow(0.5 + 0.5 * Math.Cos(phase * (5.0 + 3.0 * _spec.Detail) + 0.6), 6);
        double depth = 0.5 + 0.5 * Math.Cos(v * 1.35 + 0.3 * Math.Sin(u * 3 - t * 0.2));
        double motes = Math.Pow(0.5 + 0.5 * Math.Cos(phase * 2.4 + v * 2.0 + 0.9), 12) * 0.06;
        return 0.08 + 0.30 * shafts + 0.10 * fila + 0.08 * depth + motes;
    }

    private double RoseLattice(double u, double v, double t)
    {
        double su = (u + v) * (2.8 + 2.0 * _spec.ShapeScale);
        double sv = (u - v) * (2.8 + 2.0 * _spec.Detail);
        double w = Math.Sin(sv + t * 0.4);
        double chromatic = Math.Pow(0.5 + 0.5 * Math.Cos(su + 0.55 * w), 8) * 0.5 +
            Math.Pow(0.5 + 0.5 * Math.Cos(sv + 0.55 * Math.Sin(su - t * 0.3)), 8) * 0.5;
        double cast = 0.5 + 0.5 * Math.Cos(u * 1.4 - v * 1.2 + 0.4 * Math.Sin(u * 2 + t * 0.2));
        double facet = Math.Pow(0.5 + 0.5 * Math.Cos(su * 0.7 + sv * 0.7 + 0.8), 3) * 0.08;
        return 0.08 + 0.24 * chromatic + 0.10 * cast + facet;
    }

    private double Monolith(double u, double v, double t)
    {
        double r = Math.Sqrt(u * u + v * v) + 0.02;
        double a = Math.Atan2(v, u);
        // The number of angular sectors grows in whole steps with ShapeScale: 0.5 gives 8 and 1.0
        // gives 10. The Floor of the sector index in angular makes the shading step from sector to
        // sector.
        double bands = 6.0 + Math.Floor(_spec.ShapeScale * 4.0);
        double angular = 0.5 + 0.5 * Math.Cos(
            Math.Floor((a + Math.PI) / (Math.PI * 2) * bands) * 1.7 + r * (3 + 2 * _spec.Detail) +
            0.45 * Math.Sin(r * 5 - t * 0.3));
        double sharp = Math.Pow(0.5 + 0.5 * Math.Cos(a * bands + 0.4 * Math.Sin(r * 7 - t * 0.4)), 12);
        double life = 0.5 + 0.5 * Math.Sin(a * 3 - r * 2.2 + t * 0.2);
        double cast = 0.5 + 0.5 * Math.Sin(u * 2.4 + v * 1.3 + t * 0.15);
        return 0.10 + 0.22 * angular + 0.14 * life + 0.10 * sharp + 0.06 * cast;
    }

    private double SoftChecks(double u, double v, double t)
    {
        double a = u * (1.4 + 3.2 * _spec.ShapeScale);
        double b = v * (1.4 + 3.2 * _spec.Detail);
        double l = 0.5 + 0.5 * Math.Sin(a + 0.5 * Math.Sin(b + t * 0.4));
        double c = 0.5 + 0.5 * Math.Cos(b + 0.5 * Math.Sin(a - t * 0.3));
        // The last term can push the sum below zero; such values clamp to 0 in Render.
        return 0.06 + 0.50 * l * c + 0.08 * Math.Sin((a + b) * 0.8 + t * 0.2);
    }

    private Color Sample(double field)
    {
        // A single-color palette skips the ramp entirely.
        if (_palette.Length == 1) return _palette[0];
        Color firstPairMid = Lerp(_palette[0], _palette[Math.Min(1, _palette.Length - 1)], 0.5);
        double mix = _preview ? 0.66 : 0.5;
        // Compresses the field toward the middle: field 0 gives 0.275 and field 1 gives 0.725. The
        // ramp then only reaches about 0.24..0.48 of the palette (0.32..0.60 in preview), and the
        // result is mixed halfway (66% in preview) with the midpoint of the first two colors.
        double f = 0.5 + (Math.Clamp(field, 0, 1) - 0.5) * 0.45;
        Color ramp = Ramp(_preview ? 0.14 + 0.64 * f : 0.10 + 0.52 * f);
        Color composed = Lerp(firstPairMid, ramp, mix);
        double second = Math.Pow(Math.Clamp(field, 0, 1), 4) * (_preview ? 0.55 : 0.35);
        // Only bright fields pull toward the last palette color. Field 1 blends 35% (55% in
        // preview), while field 0.5 blends about 2%.
        return Lerp(composed, _palette[^1], second);
    }

    private Color Ramp(double field)
    {
        int n = _palette.Length;
        // Capping at 0.999999 keeps i at most n-2, so i+1 is still a valid entry. For example,
        // with 3 colors and field 0.6, x = 1.2 gives i = 1 and f = 0.2.
        double x = Math.Clamp(field, 0, 0.999999) * (n - 1);
        int i = (int)x;
        double f = x - i;
        double blend = 0.22 + 0.62 * Math.Clamp(_spec.Softness, 0, 1);
        // Softness sets how much of each segment is spent transitioning. At 0 the change happens
        // within f 0.39..0.61, with flat color either side; at 1 it spreads over 0.08..0.92.
        f = SmoothStep(0.5 - blend * 0.5, 0.5 + blend * 0.5, f);
        return Lerp(_palette[i], _palette[Math.Min(i + 1, n - 1)], f);
    }

    private static double SmoothStep(double e0, double e1, double x)
    {
        // The 1e-9 floor avoids division by zero when the edges coincide or are reversed.
        double t = Math.Clamp((x - e0) / Math.Max(1e-9, e1 - e0), 0, 1);
        return t * t * (3 - 2 * t);
    }

    private static Color Lerp(Color a, Color b, double t)
    {
        // The weight is clamped and channels are rounded, so results stay within the two endpoint
        // colors. The output is always opaque.
        t = Math.Clamp(t, 0, 1);
        return Color.FromRgb(
            (byte)Math.Round(a.R + (b.R - a.R) * t),
            (byte)Math.Round(a.G + (b.G - a.G) * t),
            (byte)Math.Round(a.B + (b.B - a.B) * t));
    }
}
