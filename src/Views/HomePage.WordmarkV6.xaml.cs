/*
 * Plays an intro animation for the wordmark and then an idle loop. It first resets every layer and
 * transform named in the XAML half of this partial class to a fixed start state. It then schedules
 * keyframe tracks through Ani, roughly in this order: a blade sweep, five staggered letters, a
 * streak, depth and bevel offsets, soft glows, and finally looping drift and sheen tracks that
 * begin after about two seconds. All tracks share the same easing objects and a width measured
 * once from the wordmark.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Obtetec.Views;

public partial class HomePage : UserControl
{
    private void StartWordmarkV6()
    {
        // Resets run before any track is scheduled, so a replay starts from the same pose whatever
        // the previous run left behind; most layers start hidden at opacity 0.
        Wordmark.Opacity = 1.0;
        WmBase.Opacity = 1.0; WmBaseBlur.Radius = 0;
        WmScale.ScaleX = 1.0; WmScale.ScaleY = 1.0; WmSkew.AngleX = 0;
        WmDrift.X = 0; WmDrift.Y = 0;
        WmOrb.Opacity = 0; WmOrbCore.Opacity = 0; WmFlash.Opacity = 0;
        WmSphere.Opacity = 0; WmBallShade.Opacity = 0; WmBallRim.Opacity = 0; WmBallSpec.Opacity = 0;
        WmSoft.Opacity = 0; WmHalo.Opacity = 0; WmReflection.Opacity = 0;
        WmStreak.Opacity = 0; WmStreakScale.ScaleX = 0.08;
        WmSheenWord.Opacity = 0; WmSheenShift.X = -0.7;
        WmGhostC.Opacity = 0; WmGhostM.Opacity = 0;
        WmGhostCX.X = -2.5; WmGhostMX.X = 2.5;
        WmBallRef.Opacity = 0;
        WmDrop2.Opacity = 0; WmDropRim2.Opacity = 0; WmDropSpec2.Opacity = 0;
        WmDropRef2.Opacity = 0; WmWater2.Opacity = 0; WmFloor2.Opacity = 0;
        WmStage.Opacity = 0; WmBlade.Opacity = 0; WmBladeX.X = 0;
        WmDepthDeep.Opacity = 0; WmDepthMid.Opacity = 0; WmDepthFar.Opacity = 0; WmBevel.Opacity = 0;
        WmDepthDeepT.X = 0; WmDepthDeepT.Y = 0;
        WmDepthMidT.X = 0; WmDepthMidT.Y = 0;
        WmDepthFarT.X = 0; WmDepthFarT.Y = 0;
        WmBevelT.X = 0; WmBevelT.Y = 0;
        WmSpark.Opacity = 0; WmSpark2.Opacity = 0;

        // The four arrays are parallel: index i in each names the opacity target, scale, rotation
        // and translation of the same letter, so they must stay the same length and order.
        var bw = new[] { WmB0, WmB1, WmB2, WmB3, WmB4 };
        var bs = new[] { WmS0, WmS1, WmS2, WmS3, WmS4 };
        var br = new[] { WmR0, WmR1, WmR2, WmR3, WmR4 };
        var bt = new[] { WmBX0, WmBX1, WmBX2, WmBX3, WmBX4 };
        for (int i = 0; i < bw.Length; i++)
        {
            bw[i].Opacity = 0;
            // Each letter starts 8 units low and stretched (1.08 by 1.16), matching the first
            // frame of its entry tracks below.
            bt[i].X = 0; bt[i].Y = 8;
            bs[i].ScaleX = 1.08; bs[i].ScaleY = 1.16;
            br[i].Angle = 0;
        }

        // These easing instances are shared by every track in this method instead of being created
        // per frame.
        var enter = new SineEase { EasingMode = EasingMode.EaseOut };
        var exit = new SineEase { EasingMode = EasingMode.EaseIn };
        var soft = new CubicEase { EasingMode = EasingMode.EaseOut };

        // ActualWidth stays at 0 until layout has run, so any measured width of 10 or less falls
        // back to 196. With that fallback the blade below travels to 196 - 18 = 178.
        double wordW = Wordmark.ActualWidth > 10 ? Wordmark.ActualWidth : 196;

        // The blade's X track starts 40 ms in and slides across the measured width over 900 ms,
        // while its opacity rises and falls within a 1000 ms window.
        Ani(WmBladeX, TranslateTransform.XProperty, BuildFrames(940, (0, 0, null), (900, wordW - 18, exit)), false, 40);
        Ani(WmBlade, OpacityProperty, BuildFrames(1000, (0, 0, null), (70, 0.55, enter), (220, 0.75, exit), (860, 0.72, null), (980, 0, enter)));

        for (int i = 0; i < bw.Length; i++)
        {
            // Letters are staggered 175 ms apart from a 60 ms start. For i = 4, d = 60 + 700 =
            // 760, so the last letter reaches full opacity near 760 + 170 = 930 ms, about when the
            // blade finishes.
            int d = 60 + i * 175;
            Ani(bw[i], OpacityProperty, BuildFrames(220, (0, 0, null), (170, 1, enter)), false, d);
            Ani(bt[i], TranslateTransform.YProperty, BuildFrames(300, (0, 8, null), (240, 0, soft)), false, d);
            Ani(bs[i], ScaleTransform.ScaleXProperty, BuildFrames(300, (0, 1.08, null), (240, 1, soft)), false, d);
            Ani(bs[i], ScaleTransform.ScaleYProperty, BuildFrames(340, (0, 1.16, null), (280, 1, soft)), false, d);
        }

        // The streak stays hidden until 880 ms, flashes to 0.85, then settles to 0.2 rather than
        // 0, so it remains faintly visible after the intro.
        Ani(WmStreak, OpacityProperty, BuildFrames(2600, (0, 0, null), (880, 0, null), (960, 0.85, enter), (1500, 0.45, exit), (2100, 0.26, enter), (2600, 0.2, null)));
        Ani(WmStreakScale, ScaleTransform.ScaleXProperty, BuildFrames(1600, (0, 0.08, null), (880, 0.1, null), (1500, 1, soft)));

        // Depth layers hold at zero until 1050, 1100 and 1150 ms and fade in over 700 ms each, so
        // the deep, mid and far offsets appear in 50 ms steps. Their X and Y offsets grow with the
        // same timing as their opacity.
        Ani(WmDepthDeep, OpacityProperty, BuildFrames(2600, (0, 0, null), (1050, 0, null), (1750, 1, enter)));
        Ani(WmDepthDeepT, TranslateTransform.XProperty, BuildFrames(2600, (0, 0, null), (1050, 0, null), (1750, 1.1, enter)));
        Ani(WmDepthDeepT, TranslateTransform.YProperty, BuildFrames(2600, (0, 0, null), (1050, 0, null), (1750, 8.5, enter)));
        Ani(WmDepthMid, OpacityProperty, BuildFrames(2600, (0, 0, null), (1100, 0, null), (1800, 0.46, enter)));
        Ani(WmDepthMidT, TranslateTransform.XProperty, BuildFrames(2600, (0, 0, null), (1100, 0, null), (1800, 0.45, enter)));
        Ani(WmDepthMidT, TranslateTransform.YProperty, BuildFrames(2600, (0, 0, null), (1100, 0, null), (1800, 4, enter)));
        Ani(WmDepthFar, OpacityProperty, BuildFrames(2600, (0, 0, null), (1150, 0, null), (1850, 0.42, enter)));
        Ani(WmDepthFarT, TranslateTransform.XProperty, BuildFrames(2600, (0, 0, null), (1150, 0, null), (1850, 2.2, enter)));
        Ani(WmDepthFarT, TranslateTransform.YProperty, BuildFrames(2600, (0, 0, null), (1150, 0, null), (1850, 13, enter)));
        Ani(WmBevel, OpacityProperty, BuildFrames(2600, (0, 0, null), (1100, 0, null), (1800, 0.38, enter)));
        Ani(WmBevelT, TranslateTransform.XProperty, BuildFrames(2600, (0, 0, null), (1100, 0, null), (1800, -0.4, enter)));
        Ani(WmBevelT, TranslateTransform.YProperty, BuildFrames(2600, (0, 0, null), (1100, 0, null), (1800, -1, enter)));

        // Halo, soft glow and ghost layers only pulse briefly. The soft and ghost layers return to
        // 0 while the halo settles at 0.07.
        Ani(WmHalo, OpacityProperty, BuildFrames(2600, (0, 0, null), (1200, 0, null), (1600, 0.15, exit), (2100, 0.07, enter)));
        Ani(WmSoft, OpacityProperty, BuildFrames(2600, (0, 0, null), (1200, 0, null), (1580, 0.1, exit), (1950, 0.03, exit), (2250, 0, enter)));
        Ani(WmGhostC, OpacityProperty, BuildFrames(2600, (0, 0, null), (1050, 0, null), (1350, 0.06, exit), (1750, 0, enter)));
        Ani(WmGhostM, OpacityProperty, BuildFrames(2600, (0, 0, null), (1050, 0, null), (1350, 0.05, exit), (1750, 0, enter)));
        Ani(WmSheenWord, OpacityProperty, BuildFrames(1800, (0, 0, null), (900, 0, null), (1120, 0.55, enter), (1560, 0, exit)));
        Ani(WmSheenShift, TranslateTransform.XProperty, BuildFrames(1600, (0, -0.7, null), (150, -0.7, null), (1400, 1.26, exit)));

        // These looping tracks target properties that already have intro tracks on WmSheenWord and
        // WmSheenShift. Their begin delays (2100 to 2300 ms) come after those intro tracks end at
        // 1800 and 1600 ms. Each 7000 ms loop ends on its starting value, so repeats join without
        // a jump.
        Ani(WmDrift, TranslateTransform.XProperty, BuildFrames(7000, (0, 0, null), (3000, 1.2, exit), (4800, -0.9, exit), (6500, 0.5, null), (7000, 0, null)), loop: true, begin: 2100);
        Ani(WmDrift, TranslateTransform.YProperty, BuildFrames(7000, (0, 0, null), (3200, -0.6, exit), (5000, 0.4, exit), (6800, -0.2, null), (7000, 0, null)), loop: true, begin: 2100);
        Ani(WmSheenWord, OpacityProperty, BuildFrames(7000, (0, 0, null), (2600, 0, null), (3000, 0.42, enter), (3900, 0.3, exit), (4500, 0, exit), (7000, 0, null)), loop: true, begin: 2300);
        Ani(WmSheenShift, TranslateTransform.XProperty, BuildFrames(7000, (0, -0.7, null), (2600, -0.7, null), (4100, 1.26, exit), (7000, -0.7, null)), loop: true, begin: 2200);
    }

    /// <summary>
    /// V6's track call: Start, repeating when <paramref name="loop"/> is set, after
    /// <paramref name="begin"/> ms.
    /// </summary>
    private static void Ani(DependencyObject target, DependencyProperty property, DoubleAnimationUsingKeyFrames animation, bool loop = false, double begin = 0) =>
        Start(target, property, animation, loop, begin);
}
