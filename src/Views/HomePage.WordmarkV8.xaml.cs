/*
 * Plays the entrance animation for the home page's wordmark. Every element and transform is first
 * reset to its start value. The five letters then fade, stretch and rise in one after another
 * while the base blur clears. Streak, depth, bevel, halo and ghost layers fade in later on fixed
 * delays, and the slow drift and sheen tracks start last.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace Obtetec.Views
{
    public partial class HomePage : UserControl
    {
        /// <summary>
        /// Each track is built by BuildKeyFrames from a total length in milliseconds plus (time,
        /// value, easing) frames, then applied with SetAnimation. The optional last argument
        /// offsets the track's start.
        /// </summary>
        private void StartWordmarkV8()
        {
            // Resetting every property first makes a repeated call start from the same frame.
            // Layers such as WmOrb, WmSphere and WmDrop2 are set to 0 and get no track in this
            // method, so they stay hidden here.
            Wordmark.Opacity = 1;
            WmBase.Opacity = 1;
            WmBaseBlur.Radius = 6;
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

            // These four arrays are parallel. Index i in each refers to the same letter's element,
            // scale, rotation and translate, so all four must keep the same order and length.
            var letters = new[] { WmB0, WmB1, WmB2, WmB3, WmB4 };
            var scales = new[] { WmS0, WmS1, WmS2, WmS3, WmS4 };
            var rotations = new[] { WmR0, WmR1, WmR2, WmR3, WmR4 };
            var drifts = new[] { WmBX0, WmBX1, WmBX2, WmBX3, WmBX4 };

            for (var i = 0; i < letters.Length; i++)
            {
                letters[i].Opacity = 0;
                // Centring the origin makes the narrow-to-full scale grow outward from each
                // letter's middle, not from its left edge.
                letters[i].RenderTransformOrigin = new Point(0.5, 0.5);
                drifts[i].X = 0;
                // These start values match the first keyframe of each per-letter track below, so
                // nothing jumps when a track begins.
                drifts[i].Y = 8;
                scales[i].ScaleX = 0.52;
                scales[i].ScaleY = 0.94;
                rotations[i].Angle = 0;
            }

            // settle eases out into a value, exit eases in away from one, and out3 is a stronger
            // cubic ease-out.
            var settle = new SineEase { EasingMode = EasingMode.EaseOut };
            var exit = new SineEase { EasingMode = EasingMode.EaseIn };
            var out3 = new CubicEase { EasingMode = EasingMode.EaseOut };

            // The blur clears from radius 6 to 0 over 1.6 s, with most of the drop between 400 and
            // 1350 ms.
            SetAnimation(WmBaseBlur, BlurEffect.RadiusProperty, BuildKeyFrames(1600,
                (0, 6, null), (400, 5, exit), (900, 2, exit), (1350, .6, exit), (1600, 0, settle)), false);

            for (var i = 0; i < letters.Length; i++)
            {
                // Letters are staggered 95 ms apart. Letter 0 starts at 100 ms and letter 4 at 480
                // ms, so letter 4 is fully opaque at 680 ms.
                var start = 100 + i * 95;
                SetAnimation(letters[i], OpacityProperty, BuildKeyFrames(260,
                    (0, 0, null), (200, 1, settle)), false, start);
                // Width overshoots to 1.035 at 380 ms, then eases back to 1 at 520 ms. Height and
                // the 8-unit rise only ease out, with no overshoot.
                SetAnimation(scales[i], ScaleTransform.ScaleXProperty, BuildKeyFrames(520,
                    (0, .52, null), (380, 1.035, out3), (520, 1, exit)), false, start);
                SetAnimation(scales[i], ScaleTransform.ScaleYProperty, BuildKeyFrames(460,
                    (0, .94, null), (400, 1, out3)), false, start);
                SetAnimation(drifts[i], TranslateTransform.YProperty, BuildKeyFrames(420,
                    (0, 8, null), (380, 0, out3)), false, start);
            }

            // The streak stays invisible until 820 ms, flashes to 0.42 by 920 ms, then fades to
            // 0.12. Its width grows from 0.10 to full between 820 and 1550 ms.
            SetAnimation(WmStreak, OpacityProperty, BuildKeyFrames(2600,
                (0, 0, null), (820, 0, null), (920, .42, settle), (1500, .22, exit), (2200, .14, settle), (2600, .12, null)), false);
            SetAnimation(WmStreakScale, ScaleTransform.ScaleXProperty, BuildKeyFrames(1700,
                (0, .08, null), (820, .10, null), (1550, 1, out3)), false);
            // The deep, mid and far depth layers start 50 ms apart (850, 900, 950 ms). Each slides
            // down and right by a different amount as it fades in, and the bevel moves slightly up
            // and left instead.
            SetAnimation(WmDepthDeep, OpacityProperty, BuildKeyFrames(2400,
                (0, 0, null), (850, 0, null), (1650, 1, settle)), false);
            SetAnimation(WmDepthDeepT, TranslateTransform.XProperty, BuildKeyFrames(2400,
                (0, 0, null), (850, 0, null), (1650, 1.1, settle)), false);
            SetAnimation(WmDepthDeepT, TranslateTransform.YProperty, BuildKeyFrames(2400,
                (0, 0, null), (850, 0, null), (1650, 8.5, settle)), false);
            SetAnimation(WmDepthMid, OpacityProperty, BuildKeyFrames(2400,
                (0, 0, null), (900, 0, null), (1700, .44, settle)), false);
            SetAnimation(WmDepthMidT, TranslateTransform.XProperty, BuildKeyFrames(2400,
                (0, 0, null), (900, 0, null), (1700, .45, settle)), false);
            SetAnimation(WmDepthMidT, TranslateTransform.YProperty, BuildKeyFrames(2400,
                (0, 0, null), (900, 0, null), (1700, 4, settle)), false);
            SetAnimation(WmDepthFar, OpacityProperty, BuildKeyFrames(2400,
                (0, 0, null), (950, 0, null), (1750, .40, settle)), false);
            SetAnimation(WmDepthFarT, TranslateTransform.XProperty, BuildKeyFrames(2400,
                (0, 0, null), (950, 0, null), (1750, 2.2, settle)), false);
            SetAnimation(WmDepthFarT, TranslateTransform.YProperty, BuildKeyFrames(2400,
                (0, 0, null), (950, 0, null), (1750, 13, settle)), false);
            SetAnimation(WmBevel, OpacityProperty, BuildKeyFrames(2400,
                (0, 0, null), (900, 0, null), (1700, .40, settle)), false);
            SetAnimation(WmBevelT, TranslateTransform.XProperty, BuildKeyFrames(2400,
                (0, 0, null), (900, 0, null), (1700, -0.4, settle)), false);
            SetAnimation(WmBevelT, TranslateTransform.YProperty, BuildKeyFrames(2400,
                (0, 0, null), (900, 0, null), (1700, -1, settle)), false);
            // Halo, soft glow and the two ghost layers only pulse to low opacities between about
            // 850 and 2150 ms.
            SetAnimation(WmHalo, OpacityProperty, BuildKeyFrames(2400,
                (0, 0, null), (1000, 0, null), (1450, .10, exit), (1950, .05, settle)), false);
            SetAnimation(WmSoft, OpacityProperty, BuildKeyFrames(2400,
                (0, 0, null), (1000, 0, null), (1450, .08, exit), (1850, .02, exit), (2150, 0, settle)), false);
            SetAnimation(WmGhostC, OpacityProperty, BuildKeyFrames(2400,
                (0, 0, null), (850, 0, null), (1150, .05, exit), (1550, 0, settle)), false);
            SetAnimation(WmGhostM, OpacityProperty, BuildKeyFrames(2400,
                (0, 0, null), (850, 0, null), (1150, .04, exit), (1550, 0, settle)), false);
            // Only these 7000 ms tracks pass true, and each one's last frame equals its first. The
            // drift tracks begin at 1900 ms and shift the whole wordmark by about a unit.
            SetAnimation(WmDrift, TranslateTransform.XProperty, BuildKeyFrames(7000,
                (0, 0, null), (3000, 1.2, exit), (4800, -.9, exit), (6500, .5, null), (7000, 0, null)), true, 1900);
            SetAnimation(WmDrift, TranslateTransform.YProperty, BuildKeyFrames(7000,
                (0, 0, null), (3200, -.6, exit), (5000, .4, exit), (6800, -.2, null), (7000, 0, null)), true, 1900);
            // The sheen appears at 2600 ms into its track and crosses from -0.7 to 1.26 by 4100
            // ms. Its opacity track starts 100 ms after its shift track.
            SetAnimation(WmSheenWord, OpacityProperty, BuildKeyFrames(7000,
                (0, 0, null), (2600, 0, null), (3000, .38, settle), (3900, .26, exit), (4500, 0, exit), (7000, 0, null)), true, 2100);
            SetAnimation(WmSheenShift, TranslateTransform.XProperty, BuildKeyFrames(7000,
                (0, -.7, null), (2600, -.7, null), (4100, 1.26, exit), (7000, -.7, null)), true, 2000);
        }
    }
}
