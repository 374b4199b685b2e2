/*
 * Plays an intro animation for a wordmark built from five letter elements plus layered flash,
 * blur, glow, depth, bevel, streak, spark and sheen elements. StartWordmarkV3 first puts the
 * elements into a start pose, then measures each letter so it can begin crowded toward the center,
 * tilted and narrowed, and ease back to its laid-out place. It then queues one keyframe track per
 * animated property through Anim, which forwards to StartStaged with one shared start delay read
 * from the OBTETEC_WM_DELAY environment variable. One-shot tracks use an 1800 span, while four
 * looping tracks use a 6000 span and a begin of 1750.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace Obtetec.Views;

public partial class HomePage : UserControl
{
    private void StartWordmarkV3()
    {
        // These local values mostly equal each track's value at time 0, so the start pose is what
        // shows before the tracks run, for example during a nonzero start delay.
        Wordmark.Opacity = 1;
        WmBase.Opacity = 1;
        WmBaseBlur.Radius = 7.5;
        WmScale.ScaleX = 1;
        WmScale.ScaleY = 1;
        WmSkew.AngleX = 0;
        WmDrift.X = 0;
        WmDrift.Y = 0;

        // WmOrb, WmOrbCore and their scales get no track in this method, so they keep these
        // values.
        WmOrb.Opacity = 0;
        WmOrbCore.Opacity = 0;
        WmOrbScale.ScaleX = 0.2;
        WmOrbScale.ScaleY = 0.2;
        WmOrbCoreScale.ScaleX = 0.2;
        WmOrbCoreScale.ScaleY = 0.2;
        WmStreak.Opacity = 0;
        WmStreakScale.ScaleX = 0.06;
        WmFlash.Opacity = 1;
        WmFlashS.ScaleX = 0.55;
        WmFlashS.ScaleY = 0.55;
        WmSoft.Opacity = 0.58;
        WmHalo.Opacity = 0.4;
        WmReflection.Opacity = 0.17;
        WmSheenWord.Opacity = 0;
        WmGhostC.Opacity = 0;
        WmGhostM.Opacity = 0;
        WmDepthDeep.Opacity = 0;
        WmDepthMid.Opacity = 0;
        WmDepthFar.Opacity = 0;
        WmBevel.Opacity = 0;
        WmDepthDeepT.X = 0;
        WmDepthDeepT.Y = 0;
        WmDepthMidT.X = 0;
        WmDepthMidT.Y = 0;
        WmDepthFarT.X = 0;
        WmDepthFarT.Y = 0;
        WmBevelT.X = 0;
        WmBevelT.Y = 0;
        WmSpark.Opacity = 0;
        WmSparkS.ScaleX = 0.2;
        WmSparkS.ScaleY = 0.2;
        WmSparkR.Angle = 0;
        WmSpark2.Opacity = 0;
        WmSpark2S.ScaleX = 0.2;
        WmSpark2S.ScaleY = 0.2;
        WmSpark2R.Angle = 0;

        // The six arrays are index-aligned: index i of each belongs to the same letter, and angles
        // and stagger give that letter's start tilt and extra x offset.
        var letters = new[] { WmB0, WmB1, WmB2, WmB3, WmB4 };
        var scales = new[] { WmS0, WmS1, WmS2, WmS3, WmS4 };
        var rotates = new[] { WmR0, WmR1, WmR2, WmR3, WmR4 };
        var lifts = new[] { WmBX0, WmBX1, WmBX2, WmBX3, WmBX4 };
        double[] angles = [-12, 8, 16, -10, 6];
        double[] stagger = [-4, 5, -2, 4, -5];

        // Forces a layout pass so ActualWidth and the letter positions are current; before the
        // control is first laid out ActualWidth is 0.
        Wordmark.UpdateLayout();
        double containerWidth = Wordmark.ActualWidth;
        // A width under 10 is treated as not yet laid out, and 230 stands in for measuring.
        if (containerWidth < 10)
        {
            containerWidth = 230;
        }

        var centers = new double[letters.Length];
        for (int i = 0; i < letters.Length; i++)
        {
            if (Wordmark.ActualWidth < 10)
            {
                // Without layout, letters are assumed evenly spaced; with width 230, letter 0 gets
                // 115 - 0.5 * 46 = 92 and letter 2 gets 115 - 2.5 * 46 = 0.
                centers[i] = containerWidth / 2 - (i + 0.5) * containerWidth / letters.Length;
            }
            else
            {
                // x is the letter's left edge in Wordmark coordinates, so the result is the shift
                // that puts the letter's center on the container's center; a letter at x 150 and
                // 30 wide in a 230 width gets 115 - 165 = -50.
                double x = letters[i].TransformToAncestor(Wordmark).Transform(new Point(0, 0)).X;
                centers[i] = containerWidth / 2 - (x + letters[i].ActualWidth / 2);
            }

            // Keeping 84% of that shift leaves letters near, not on, the center, and stagger
            // breaks the symmetry; for letter 1, -50 becomes -42 + 5 = -37.
            centers[i] = centers[i] * 0.84 + stagger[i];
            // Offset, 0.86 width and tilt set here match the first keyframes of the per-letter
            // tracks below.
            lifts[i].X = centers[i];
            scales[i].ScaleX = 0.86;
            scales[i].ScaleY = 1;
            rotates[i].Angle = angles[i];
        }

        // If the variable is unset or does not parse as a number, the delay is zero; a value of
        // 0.5 gives a half-second delay.
        TimeSpan startDelay = double.TryParse(Environment.GetEnvironmentVariable("OBTETEC_WM_DELAY"), out double delaySeconds) ? TimeSpan.FromSeconds(delaySeconds) : TimeSpan.Zero;
        // Span of the one-shot tracks; their last keyframe, at 1560, falls inside it.
        const double T = 1800;
        var sin = new SineEase { EasingMode = EasingMode.EaseInOut };
        var sinOut = new SineEase { EasingMode = EasingMode.EaseOut };
        var cubicOut = new CubicEase { EasingMode = EasingMode.EaseOut };
        // Each tuple gives a time on the span's scale, a value, and an optional easing, with null
        // where none is given.
        Anim(WmFlash, UIElement.OpacityProperty, BuildStagedFrames(T,
            (0, 1, null),
            (110, 1, null),
            (300, 0.75, sin),
            (520, 0.12, sinOut),
            (700, 0, null)), false, 0, ref startDelay);
        // X and Y get identical frames so the flash grows uniformly from 0.55 to 1.6.
        Anim(WmFlashS, ScaleTransform.ScaleXProperty, BuildStagedFrames(T, (0, 0.55, null), (120, 0.62, null), (420, 1.45, sinOut), (700, 1.6, null)), false, 0, ref startDelay);
        Anim(WmFlashS, ScaleTransform.ScaleYProperty, BuildStagedFrames(T, (0, 0.55, null), (120, 0.62, null), (420, 1.45, sinOut), (700, 1.6, null)), false, 0, ref startDelay);
        // The base blur sharpens from 7.5 to 0 by time 1050 while the flash fades.
        Anim(WmBaseBlur, BlurEffect.RadiusProperty, BuildStagedFrames(T, (0, 7.5, null), (140, 7, sin), (520, 3.2, sin), (760, 1, sin), (1050, 0, sinOut)), false, 0, ref startDelay);
        Anim(WmSoft, UIElement.OpacityProperty, BuildStagedFrames(T, (0, 0.58, null), (160, 0.62, sin), (460, 0.3, sin), (720, 0, sinOut)), false, 0, ref startDelay);

        for (int i = 0; i < letters.Length; i++)
        {
            double center = centers[i];
            // Each letter starts 22 later than the one before and takes 620 to settle; letter 4
            // holds until 218 and reaches rest at 838.
            int appear = 130 + i * 22;
            int settle = appear + 620;
            Anim(lifts[i], TranslateTransform.XProperty, BuildStagedFrames(T, (0, center, null), (appear, center, null), (settle, 0, cubicOut)), false, 0, ref startDelay);
            Anim(scales[i], ScaleTransform.ScaleXProperty, BuildStagedFrames(T, (0, 0.86, null), (appear, 0.86, null), (settle, 1, cubicOut)), false, 0, ref startDelay);
            Anim(rotates[i], RotateTransform.AngleProperty, BuildStagedFrames(T, (0, angles[i], null), (appear, angles[i], null), (settle, 0, cubicOut)), false, 0, ref startDelay);
        }

        // Once the letters are nearly settled, the whole wordmark swells by 3% at 820 and returns
        // to 1 by 940.
        Anim(WmScale, ScaleTransform.ScaleXProperty, BuildStagedFrames(T, (0, 1, null), (700, 1, null), (820, 1.03, cubicOut), (940, 1, sin)), false, 0, ref startDelay);
        Anim(WmScale, ScaleTransform.ScaleYProperty, BuildStagedFrames(T, (0, 1, null), (700, 1, null), (820, 1.03, cubicOut), (940, 1, sin)), false, 0, ref startDelay);

        // The three depth layers fade in at successive times, deep from 520, mid from 540, far
        // from 620, and the farther layer moves farther, down to 10.8 in Y.
        Anim(WmDepthDeep, UIElement.OpacityProperty, BuildStagedFrames(T, (0, 0, null), (520, 0, null), (980, 0.62, sinOut)), false, 0, ref startDelay);
        Anim(WmDepthDeepT, TranslateTransform.XProperty, BuildStagedFrames(T, (0, 0, null), (520, 0, null), (980, 1.2, sinOut)), false, 0, ref startDelay);
        Anim(WmDepthDeepT, TranslateTransform.YProperty, BuildStagedFrames(T, (0, 0, null), (520, 0, null), (980, 7.6, sinOut)), false, 0, ref startDelay);

        Anim(WmDepthMid, UIElement.OpacityProperty, BuildStagedFrames(T, (0, 0, null), (540, 0, null), (980, 0.48, sinOut)), false, 0, ref startDelay);
        Anim(WmDepthMidT, TranslateTransform.XProperty, BuildStagedFrames(T, (0, 0, null), (540, 0, null), (980, 0.55, sinOut)), false, 0, ref startDelay);
        Anim(WmDepthMidT, TranslateTransform.YProperty, BuildStagedFrames(T, (0, 0, null), (540, 0, null), (980, 4.4, sinOut)), false, 0, ref startDelay);

        Anim(WmDepthFar, UIElement.OpacityProperty, BuildStagedFrames(T, (0, 0, null), (620, 0, null), (1060, 0.46, sinOut)), false, 0, ref startDelay);
        Anim(WmDepthFarT, TranslateTransform.XProperty, BuildStagedFrames(T, (0, 0, null), (620, 0, null), (1060, 2, sinOut)), false, 0, ref startDelay);
        Anim(WmDepthFarT, TranslateTransform.YProperty, BuildStagedFrames(T, (0, 0, null), (620, 0, null), (1060, 10.8, sinOut)), false, 0, ref startDelay);

        // The bevel layer shifts up and left, the opposite direction to the depth layers.
        Anim(WmBevel, UIElement.OpacityProperty, BuildStagedFrames(T, (0, 0, null), (600, 0, null), (980, 0.18, sinOut)), false, 0, ref startDelay);
        Anim(WmBevelT, TranslateTransform.XProperty, BuildStagedFrames(T, (0, 0, null), (600, 0, null), (980, -0.35, sinOut)), false, 0, ref startDelay);
        Anim(WmBevelT, TranslateTransform.YProperty, BuildStagedFrames(T, (0, 0, null), (600, 0, null), (980, -0.9, sinOut)), false, 0, ref startDelay);

        // Halo and reflection start visible at their reset values and settle to lower resting
        // opacities.
        Anim(WmHalo, UIElement.OpacityProperty, BuildStagedFrames(T, (0, 0.4, null), (420, 0.44, sin), (900, 0.24, sin), (1400, 0.15, sinOut)), false, 0, ref startDelay);
        Anim(WmReflection, UIElement.OpacityProperty, BuildStagedFrames(T, (0, 0.17, null), (240, 0.22, sin), (620, 0.27, sin), (1100, 0.16, sin), (1500, 0.12, sinOut)), false, 0, ref startDelay);
        // The streak flashes between 420 and 1050 while its width stretches from 0.06 to 1.32.
        Anim(WmStreak, UIElement.OpacityProperty, BuildStagedFrames(T, (0, 0, null), (420, 0, null), (560, 0.55, sinOut), (780, 0.30, sin), (1050, 0, sinOut)), false, 0, ref startDelay);
        Anim(WmStreakScale, ScaleTransform.ScaleXProperty, BuildStagedFrames(T, (0, 0.06, null), (420, 0.06, null), (900, 1.26, sin), (1100, 1.32, null)), false, 0, ref startDelay);
        Anim(WmSpark, UIElement.OpacityProperty, BuildStagedFrames(T, (0, 0, null), (700, 0, null), (840, 0.95, sinOut), (1100, 0.78, sin), (1500, 0.66, sin)), false, 0, ref startDelay);
        Anim(WmSparkS, ScaleTransform.ScaleXProperty, BuildStagedFrames(T, (0, 0.2, null), (700, 0.2, null), (860, 1.18, cubicOut), (980, 1, sin)), false, 0, ref startDelay);
        Anim(WmSparkS, ScaleTransform.ScaleYProperty, BuildStagedFrames(T, (0, 0.2, null), (700, 0.2, null), (860, 1.18, cubicOut), (980, 1, sin)), false, 0, ref startDelay);
        // The first spark turns a full clockwise turn from 700 to 1400; the second, below, turns a
        // full counterclockwise turn from 940 to 1560.
        Anim(WmSparkR, RotateTransform.AngleProperty, BuildStagedFrames(T, (0, 0, null), (700, 0, null), (1400, 360, sinOut)), false, 0, ref startDelay);

        Anim(WmSpark2, UIElement.OpacityProperty, BuildStagedFrames(T, (0, 0, null), (940, 0, null), (1060, 0.9, sinOut), (1400, 0.55, sin)), false, 0, ref startDelay);
        Anim(WmSpark2S, ScaleTransform.ScaleXProperty, BuildStagedFrames(T, (0, 0.2, null), (940, 0.2, null), (1100, 1, cubicOut)), false, 0, ref startDelay);
        Anim(WmSpark2S, ScaleTransform.ScaleYProperty, BuildStagedFrames(T, (0, 0.2, null), (940, 0.2, null), (1100, 1, cubicOut)), false, 0, ref startDelay);
        Anim(WmSpark2R, RotateTransform.AngleProperty, BuildStagedFrames(T, (0, 0, null), (940, 0, null), (1560, -360, sinOut)), false, 0, ref startDelay);

        // Looping tracks pass forever as true with a begin of 1750; each ends at 6000 on its
        // time-0 value, so every repeat starts without a jump.
        Anim(WmDrift, TranslateTransform.XProperty, BuildStagedFrames(6000, (0, 0, null), (2500, 2.1, sin), (4100, -1.7, sin), (5600, 0.9, sin), (6000, 0, null)), true, 1750, ref startDelay);
        Anim(WmDrift, TranslateTransform.YProperty, BuildStagedFrames(6000, (0, 0, null), (2800, -1.1, sin), (4400, 0.8, sin), (5800, -0.4, sin), (6000, 0, null)), true, 1750, ref startDelay);
        // Within each loop the sheen is hidden until 1600, brightens to 0.78 at 1900, and is gone
        // again by 3400.
        Anim(WmSheenWord, UIElement.OpacityProperty, BuildStagedFrames(6000, (0, 0, null), (1600, 0, null), (1900, 0.78, sinOut), (2800, 0.55, sin), (3400, 0, sin), (6000, 0, null)), true, 1750, ref startDelay);
        Anim(WmSheenShift, TranslateTransform.XProperty, BuildStagedFrames(6000, (0, -0.7, null), (1600, -0.7, null), (3100, 1.28, sin), (6000, -0.7, null)), true, 1750, ref startDelay);
    }

    /// <summary>
    /// V3's track call: StartStaged with the caller's OBTETEC_WM_DELAY start delay.
    /// </summary>
    private static void Anim(DependencyObject target, DependencyProperty property, DoubleAnimationUsingKeyFrames animation, bool forever, double beginMs, ref TimeSpan startDelay) =>
        StartStaged(target, property, animation, startDelay, forever, beginMs);
}
