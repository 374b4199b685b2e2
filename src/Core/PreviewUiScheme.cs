/*
 * Picks one of three preview looks from the OBTETEC_UI environment variable and rewrites a fixed
 * set of application surface resources to match. Apply removes every override key, then, for
 * schemes 2 and 3, reads the base colors, fades them to per-scheme alphas and stores the faded
 * colors, solid brushes and gradients back under the same keys. BackgroundScrim is a separate
 * opacity that is nonzero only for scheme 3.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Obtetec.Core;

/// <summary>启动前选方案：OBTETEC_UI=1 A · 最小改动 / 2 B · 背景更显 / 3 C · 文字优先。
/// 只替换既有表面资源，不改文字类型、颜色语义和渐变节奏。</summary>
public static class PreviewUiScheme
{
    /// <summary>
    /// An unset or non-numeric OBTETEC_UI selects scheme 1, and out-of-range numbers are clamped, so
    /// 0 gives 1 and 7 gives 3.
    /// </summary>
    public static int Current
    {
        get
        {
            if (!int.TryParse(Environment.GetEnvironmentVariable("OBTETEC_UI"), out var value))
            {
                return 1;
            }
            return Math.Clamp(value, 1, 3);
        }
    }

    public static string Name => Current switch
    {
        2 => "B · 背景更显",
        3 => "C · 文字优先",
        _ => "A · 最小改动"
    };

    public static double BackgroundScrim(bool dark)
    {
        return Current == 3 ? (dark ? 0.26 : 0.12) : 0;
    }

    public static void Apply(Window window, bool dark)
    {
        // The window's dictionary is used only when no Application exists; in that case the
        // lookups below find nothing, so Apply only removes keys.
        var resources = Application.Current?.Resources ?? window.Resources;
        if (resources == null)
        {
            return;
        }

        // Removal comes first, so a scheme 1 call drops every value that a previous call stored
        // here.
        foreach (var key in OverrideKeys)
        {
            resources.Remove(key);
        }
        if (Current == 1)
        {
            return;
        }

        // If any base color is missing or is not a Color, nothing is written and the keys stay
        // removed.
        if (Application.Current?.TryFindResource("C.Surface") is not Color baseSurface ||
            Application.Current.TryFindResource("C.SurfaceAlt") is not Color baseSurfaceAlt ||
            Application.Current.TryFindResource("C.Sunken") is not Color baseSunken)
        {
            return;
        }

        // Scheme 2 takes the lower alphas so more background shows through, and scheme 3 takes the
        // higher ones. Example: the dark surface alpha is 156 under scheme 2 and 216 under scheme
        // 3.
        bool stronger = Current == 2;
        byte surfaceAlpha = stronger ? (dark ? (byte)156 : (byte)230) : (dark ? (byte)216 : (byte)255);
        byte surfaceAltAlpha = stronger ? (dark ? (byte)148 : (byte)222) : (dark ? (byte)208 : (byte)250);
        byte sunkenAlpha = stronger ? (dark ? (byte)134 : (byte)218) : (dark ? (byte)196 : (byte)242);
        byte cardTopAlpha = stronger ? (dark ? (byte)204 : (byte)236) : (dark ? (byte)244 : (byte)255);
        byte cardBottomAlpha = stronger ? (dark ? (byte)200 : (byte)230) : (dark ? (byte)240 : (byte)255);
        byte headerAlpha = stronger ? (dark ? (byte)160 : (byte)220) : (dark ? (byte)208 : (byte)242);
        byte navAlpha = stronger ? (dark ? (byte)200 : (byte)234) : (dark ? (byte)234 : (byte)255);

        // Only alpha changes. Base #FF202020 with alpha 156 becomes #9C202020.
        var surface = WithAlpha(baseSurface, surfaceAlpha);
        var surfaceAlt = WithAlpha(baseSurfaceAlt, surfaceAltAlpha);
        var sunken = WithAlpha(baseSunken, sunkenAlpha);
        resources["C.Surface"] = surface;
        resources["C.SurfaceAlt"] = surfaceAlt;
        resources["C.Sunken"] = sunken;
        resources["Surface"] = new SolidColorBrush(surface);
        resources["SurfaceAlt"] = new SolidColorBrush(surfaceAlt);
        resources["Sunken"] = new SolidColorBrush(sunken);
        resources["CardFill"] = Vertical(surfaceAlt, surface, cardTopAlpha, cardBottomAlpha);
        resources["HeaderFill"] = Vertical(surfaceAlt, surface, headerAlpha, headerAlpha);
        resources["HeaderDeckFill"] = Vertical(surfaceAlt, surface, headerAlpha, headerAlpha);
        resources["NavDeckFill"] = Vertical(surfaceAlt, surface, navAlpha, navAlpha);
        resources["SplashScrim"] = new SolidColorBrush(dark
            ? Color.FromArgb(stronger ? (byte)140 : (byte)192, 2, 6, 10)
            : Color.FromArgb(stronger ? (byte)168 : (byte)208, 247, 251, 254));
    }

    private static Color WithAlpha(Color color, byte alpha) => Color.FromArgb(alpha, color.R, color.G, color.B);

    private static LinearGradientBrush Vertical(Color top, Color bottom, byte topAlpha, byte bottomAlpha)
    {
        return new LinearGradientBrush(WithAlpha(top, topAlpha), WithAlpha(bottom, bottomAlpha), new Point(0, 0), new Point(0.25, 1));
    }

    /// <summary>
    /// This must list every key Apply writes, or a later scheme 1 call would keep that key's faded
    /// value from an earlier call.
    /// </summary>
    private static readonly string[] OverrideKeys =
    {
        "C.Surface", "C.SurfaceAlt", "C.Sunken",
        "Surface", "SurfaceAlt", "Sunken",
        "CardFill", "HeaderFill", "HeaderDeckFill", "NavDeckFill",
        "SplashScrim"
    };
}
