/*
 * Plays a staged intro for the five-letter wordmark on the home page. StartWordmarkV7 first sets
 * every named layer and transform to a start value, which hides most effect layers and flattens
 * each letter. It then queues keyframe animations through StartAlt and BuildFramesAlt. The letters
 * rise one after another, a water band and a streak sweep out, depth and bevel copies slide into
 * place, and brief halo and ghost glows fade. Three drift and sheen animations start later. The
 * reset has to come before the animations, because their first frames reuse the same values set
 * here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Obtetec.Views;

public partial class HomePage : UserControl
{
    private void StartWordmarkV7()
    {
        // The base word stays fully visible at rest size, with no blur, skew or drift. Every layer
        // over it starts at opacity 0, with the streak at 8% width, the water at 25% width and the
        // sheen parked at -0.7 on X.
        Wordmark.Opacity = 1;
        WmBase.Opacity = 1;
        WmBaseBlur.Radius = 0;
        WmScale.ScaleX = 1;
        WmScale.ScaleY = 1;
        WmSkew.AngleX = 0;
        WmDrift.X = 0;
        WmDrift.Y = 0;
        WmOrb.Opacity = 0;
        WmOrbCore.Opacity = 0;
        WmFlash.Opacity = 0;
        WmSphere.Opacity = 0;
        WmBallShade.Opacity = 0;
        WmBallRim.Opacity = 0;
        WmBallSpec.Opacity = 0;
        WmSoft.Opacity = 0;
        WmHalo.Opacity = 0;
        WmReflection.Opacity = 0;
        WmStreak.Opacity = 0;
        WmStreakScale.ScaleX = 0.08;
        WmSheenWord.Opacity = 0;
        WmSheenShift.X = -0.7;
        WmGhostC.Opacity = 0;
        WmGhostM.Opacity = 0;
        // The two ghost copies start 2.5 units to either side of the word.
        WmGhostCX.X = -2.5;
        WmGhostMX.X = 2.5;
        WmBallRef.Opacity = 0;
        WmDrop2.Opacity = 0;
        WmDropRim2.Opacity = 0;
        WmDropSpec2.Opacity = 0;
        WmDropRef2.Opacity = 0;
        WmFloor2.Opacity = 0;
        WmStage.Opacity = 0;
        WmBlade.Opacity = 0;
        WmWater2.Opacity = 0;
        WmWaterScale.ScaleX = 0.25;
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
        WmSpark2.Opacity = 0;
        // The four arrays are matched by index, so letter i uses ss[i], rs[i] and bxs[i]. Adding a
        // letter means adding to all four arrays.
        TextBlock[] letters = { WmB0, WmB1, WmB2, WmB3, WmB4 };
        ScaleTransform[] ss = { WmS0, WmS1, WmS2, WmS3, WmS4 };
        RotateTransform[] rs = { WmR0, WmR1, WmR2, WmR3, WmR4 };
        TranslateTransform[] bxs = { WmBX0, WmBX1, WmBX2, WmBX3, WmBX4 };
        for (int i = 0; i < letters.Length; i++)
        {
            letters[i].Opacity = 0;
            // With the origin at bottom centre, the 0.035 Y scale leaves a thin line on the
            // baseline that grows upward.
            letters[i].RenderTransformOrigin = new Point(.5, 1);
            bxs[i].X = 0;
            bxs[i].Y = 0;
            ss[i].ScaleX = 1;
            ss[i].ScaleY = .035;
            rs[i].Angle = 0;
        }
        var sineOut = new SineEase { EasingMode = EasingMode.EaseOut };
        var sineInOut = new SineEase { EasingMode = EasingMode.EaseInOut };
        var cubicOut = new CubicEase { EasingMode = EasingMode.EaseOut };
        // Each tuple reads as a millisecond offset, a value and an optional easing, and the first
        // argument is the whole length. Here the water opacity peaks at .55 by 120 ms, holds near
        // .5 and is gone by 980 ms.
        StartAlt(WmWater2, UIElement.OpacityProperty, BuildFramesAlt(1400, (0, 0, null), (120, .55, sineOut), (760, .5, null), (980, 0, sineInOut)), false, 0);
        StartAlt(WmWaterScale, ScaleTransform.ScaleXProperty, BuildFramesAlt(900, (0, .25, null), (120, .28, sineInOut), (680, 1, cubicOut)), false, 0);
        for (int i = 0; i < letters.Length; i++)
        {
            // The letters start 100 ms apart: 110, 210, 310, 410 and 510 ms.
            int d = 110 + i * 100;
            StartAlt(letters[i], UIElement.OpacityProperty, BuildFramesAlt(140, (0, 0, null), (110, 1, sineOut)), false, d);
            // Height overshoots to 1.055 at 280 ms and settles to 1 at 380 ms, while width eases
            // from .96 to 1, which gives a small springing stretch.
            StartAlt(ss[i], ScaleTransform.ScaleYProperty, BuildFramesAlt(380, (0, .035, null), (280, 1.055, cubicOut), (380, 1, sineInOut)), false, d);
            StartAlt(ss[i], ScaleTransform.ScaleXProperty, BuildFramesAlt(340, (0, .96, null), (260, 1, cubicOut)), false, d);
        }
        // The streak stays dark until 760 ms, flashes to .8 by 860 ms, then fades to a .18 glow.
        // Its width grows from .1 to full between 760 and 1480 ms.
        StartAlt(WmStreak, UIElement.OpacityProperty, BuildFramesAlt(2600, (0, 0, null), (760, 0, null), (860, .8, sineOut), (1500, .36, sineInOut), (2300, .2, sineOut), (2600, .18, null)), false, 0);
        StartAlt(WmStreakScale, ScaleTransform.ScaleXProperty, BuildFramesAlt(1600, (0, .08, null), (760, .1, null), (1480, 1, cubicOut)), false, 0);
        // The deep, mid and far layers each wait, then fade in over 800 ms, starting 50 ms apart
        // at 900, 950 and 1000 ms. Each slides down and right as it appears: far by 13, deep by
        // 8.5 and mid by 4 on Y.
        StartAlt(WmDepthDeep, UIElement.OpacityProperty, BuildFramesAlt(2600, (0, 0, null), (900, 0, null), (1700, 1, sineOut)), false, 0);
        StartAlt(WmDepthDeepT, TranslateTransform.XProperty, BuildFramesAlt(2600, (0, 0, null), (900, 0, null), (1700, 1.1, sineOut)), false, 0);
        StartAlt(WmDepthDeepT, TranslateTransform.YProperty, BuildFramesAlt(2600, (0, 0, null), (900, 0, null), (1700, 8.5, sineOut)), false, 0);
        StartAlt(WmDepthMid, UIElement.OpacityProperty, BuildFramesAlt(2600, (0, 0, null), (950, 0, null), (1750, .46, sineOut)), false, 0);
        StartAlt(WmDepthMidT, TranslateTransform.XProperty, BuildFramesAlt(2600, (0, 0, null), (950, 0, null), (1750, .45, sineOut)), false, 0);
        StartAlt(WmDepthMidT, TranslateTransform.YProperty, BuildFramesAlt(2600, (0, 0, null), (950, 0, null), (1750, 4, sineOut)), false, 0);
        StartAlt(WmDepthFar, UIElement.OpacityProperty, BuildFramesAlt(2600, (0, 0, null), (1000, 0, null), (1800, .42, sineOut)), false, 0);
        StartAlt(WmDepthFarT, TranslateTransform.XProperty, BuildFramesAlt(2600, (0, 0, null), (1000, 0, null), (1800, 2.2, sineOut)), false, 0);
        StartAlt(WmDepthFarT, TranslateTransform.YProperty, BuildFramesAlt(2600, (0, 0, null), (1000, 0, null), (1800, 13, sineOut)), false, 0);
        // The bevel moves up and left (-.4, -1), the opposite way to the depth layers.
        StartAlt(WmBevel, UIElement.OpacityProperty, BuildFramesAlt(2600, (0, 0, null), (950, 0, null), (1750, .42, sineOut)), false, 0);
        StartAlt(WmBevelT, TranslateTransform.XProperty, BuildFramesAlt(2600, (0, 0, null), (950, 0, null), (1750, -.4, sineOut)), false, 0);
        StartAlt(WmBevelT, TranslateTransform.YProperty, BuildFramesAlt(2600, (0, 0, null), (950, 0, null), (1750, -1, sineOut)), false, 0);
        StartAlt(WmHalo, UIElement.OpacityProperty, BuildFramesAlt(2600, (0, 0, null), (1050, 0, null), (1500, .12, sineInOut), (2000, .06, sineOut)), false, 0);
        StartAlt(WmSoft, UIElement.OpacityProperty, BuildFramesAlt(2600, (0, 0, null), (1050, 0, null), (1500, .10, sineInOut), (1900, .03, sineInOut), (2200, 0, sineOut)), false, 0);
        StartAlt(WmGhostC, UIElement.OpacityProperty, BuildFramesAlt(2600, (0, 0, null), (900, 0, null), (1200, .06, sineInOut), (1600, 0, sineOut)), false, 0);
        StartAlt(WmGhostM, UIElement.OpacityProperty, BuildFramesAlt(2600, (0, 0, null), (900, 0, null), (1200, .05, sineInOut), (1600, 0, sineOut)), false, 0);
        // These last four calls pass true and start 2000 to 2200 ms in, unlike every earlier call.
        // Each frame set returns to its start value by 7000 ms, so the drift ends at 0,0 and the
        // sheen ends back at -0.7.
        StartAlt(WmDrift, TranslateTransform.XProperty, BuildFramesAlt(7000, (0, 0, null), (3000, 1.2, sineInOut), (4800, -.9, sineInOut), (6500, .5, null), (7000, 0, null)), true, 2000);
        StartAlt(WmDrift, TranslateTransform.YProperty, BuildFramesAlt(7000, (0, 0, null), (3200, -.6, sineInOut), (5000, .4, sineInOut), (6800, -.2, null), (7000, 0, null)), true, 2000);
        StartAlt(WmSheenWord, UIElement.OpacityProperty, BuildFramesAlt(7000, (0, 0, null), (2600, 0, null), (3000, .38, sineOut), (3900, .26, sineInOut), (4500, 0, sineInOut), (7000, 0, null)), true, 2200);
        // Within their own frame sets, the sheen crosses from -.7 to 1.26 between 2600 and 4100
        // ms, while its opacity peaks at .38 at 3000 ms and is 0 again by 4500 ms.
        StartAlt(WmSheenShift, TranslateTransform.XProperty, BuildFramesAlt(7000, (0, -.7, null), (2600, -.7, null), (4100, 1.26, sineInOut), (7000, -.7, null)), true, 2100);
    }
}
