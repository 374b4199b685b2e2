/*
 * Plays the home page wordmark intro. StartWordmarkV9 first writes fixed starting values to every
 * named layer and transform. It then gives each letter its own sliding opacity mask and hands
 * keyframe tracks to Start and BuildFrames. One-shot tracks wipe the letters in, clear a blur,
 * sweep a streak and sheen, and fade in offset depth layers. Four tracks with the looping flag set
 * then drift the word and repeat the sheen.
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
        // ── Wordmark motion (v9) ──────────────────────────────────────────────
        // Resets every layer to its starting state, then starts the reveal
        // animations and the looping drift and sheen.
        private void StartWordmarkV9()
        {
            // Each value here equals the first keyframe of the track that animates it (blur 3,
            // ScaleY 1.012, sheen shift -0.7). A delayed track, such as the ScaleY one at 380,
            // therefore begins from the value already on screen.
            Wordmark.Opacity = 1; WmBase.Opacity = 1; WmBaseBlur.Radius = 3.0;
            WmScale.ScaleX = 1; WmScale.ScaleY = 1.012;
            WmSkew.AngleX = 0; WmDrift.X = 0; WmDrift.Y = 0;
            // The orb, sphere, ball, drop, floor, stage, blade, water, reflection, flash, ref and
            // spark layers are set to 0 and no track in this method animates them, so they stay
            // hidden after this call.
            WmOrb.Opacity = 0; WmOrbCore.Opacity = 0; WmFlash.Opacity = 0;
            WmSphere.Opacity = 0; WmBallShade.Opacity = 0; WmBallRim.Opacity = 0; WmBallSpec.Opacity = 0;
            WmSoft.Opacity = 0; WmHalo.Opacity = 0; WmReflection.Opacity = 0;
            WmStreak.Opacity = 0; WmStreakScale.ScaleX = 0.08;
            WmSheenWord.Opacity = 0; WmSheenShift.X = -0.7;
            // The ghost offsets of -2.5 and 2.5 are set only here; the ghost tracks below change
            // opacity alone.
            WmGhostC.Opacity = 0; WmGhostM.Opacity = 0; WmGhostCX.X = -2.5; WmGhostMX.X = 2.5;
            WmBallRef.Opacity = 0;
            WmDrop2.Opacity = 0; WmDropRim2.Opacity = 0; WmDropSpec2.Opacity = 0; WmDropRef2.Opacity = 0;
            WmFloor2.Opacity = 0; WmStage.Opacity = 0; WmBlade.Opacity = 0; WmWater2.Opacity = 0;
            WmDepthDeep.Opacity = 0; WmDepthMid.Opacity = 0; WmDepthFar.Opacity = 0; WmBevel.Opacity = 0;
            // Depth and bevel offsets start at 0 so the tracks below push them out from under the
            // word.
            WmDepthDeepT.X = 0; WmDepthDeepT.Y = 0; WmDepthMidT.X = 0; WmDepthMidT.Y = 0;
            WmDepthFarT.X = 0; WmDepthFarT.Y = 0; WmBevelT.X = 0; WmBevelT.Y = 0;
            WmSpark.Opacity = 0; WmSpark2.Opacity = 0;

            // The four arrays are indexed together up to letters.Length, so they must keep the same
            // length and letter order.
            var letters = new[] { WmB0, WmB1, WmB2, WmB3, WmB4 };
            var scales = new[] { WmS0, WmS1, WmS2, WmS3, WmS4 };
            var rotations = new[] { WmR0, WmR1, WmR2, WmR3, WmR4 };
            var offsets = new[] { WmBX0, WmBX1, WmBX2, WmBX3, WmBX4 };
            var maskShifts = new TranslateTransform[letters.Length];
            for (int i = 0; i < letters.Length; i++)
            {
                // The centred origin makes each letter's scale and rotation pivot on its middle,
                // and the loop resets those transforms to identity on every call.
                letters[i].Opacity = 1; letters[i].RenderTransformOrigin = new Point(0.5, 0.5);
                offsets[i].X = 0; offsets[i].Y = 0; scales[i].ScaleX = 1; scales[i].ScaleY = 1; rotations[i].Angle = 0;
                // The mask runs horizontally, from opaque white at 0 to transparent white at 0.14,
                // so shifting it along X moves a soft edge across the letter.
                var mask = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
                mask.GradientStops.Add(new GradientStop(Colors.White, 0));
                mask.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.14));
                // At X = -0.2 the fade ends at -0.06, so the letter starts fully hidden. The
                // transform is kept in maskShifts because the loop below animates it.
                maskShifts[i] = new TranslateTransform { X = -0.2 };
                mask.RelativeTransform = maskShifts[i];
                letters[i].OpacityMask = mask;
            }
            // Each easing instance is shared by many tracks below.
            var sineOut = new SineEase { EasingMode = EasingMode.EaseOut };
            var sineInOut = new SineEase { EasingMode = EasingMode.EaseInOut };
            var cubicOut = new CubicEase { EasingMode = EasingMode.EaseOut };
            // BuildFrames takes a span and (time, value, easing) keyframes, and in every call here
            // the span is at least the last keyframe time. The blur falls from 3 to 0 by 1350.
            Start(WmBaseBlur, BlurEffect.RadiusProperty, BuildFrames(1500, new (double, double, IEasingFunction)[]
                { (0, 3, null), (500, 2.2, sineInOut), (950, 1, sineInOut), (1350, 0, sineOut) }), false, 0);
            // Each mask slides from -0.2 to 0.92, leaving its fade across 0.92 to 1.06. The last
            // argument staggers the letters by 95, so letter 0 starts at 90 and letter 4 at 90 + 4
            // × 95 = 470.
            for (int i = 0; i < letters.Length; i++)
                Start(maskShifts[i], TranslateTransform.XProperty, BuildFrames(430, new (double, double, IEasingFunction)[]
                    { (0, -0.2, null), (380, 0.92, sineInOut) }), false, 90 + (i * 95));
            // ScaleY settles from 1.012 to 1 starting at 380, while the later letter wipes are
            // still running.
            Start(WmScale, ScaleTransform.ScaleYProperty, BuildFrames(700, new (double, double, IEasingFunction)[]
                { (0, 1.012, null), (620, 1, cubicOut) }), false, 380);
            // The streak stays hidden until 880, flashes to 0.30 by 980 and settles to 0.08. Its
            // width below grows from 0.10 to full scale over the same 880 to 1600 window.
            Start(WmStreak, UIElement.OpacityProperty, BuildFrames(2600, new (double, double, IEasingFunction)[]
                { (0, 0, null), (880, 0, null), (980, 0.30, sineOut), (1600, 0.16, sineInOut), (2200, 0.10, sineOut), (2600, 0.08, null) }), false, 0);
            Start(WmStreakScale, ScaleTransform.ScaleXProperty, BuildFrames(1700, new (double, double, IEasingFunction)[]
                { (0, 0.08, null), (880, 0.10, null), (1600, 1, cubicOut) }), false, 0);
            // The one-shot sheen shows only between 900 and 1600, while its shift carries it from
            // -0.72 to 1.28 across the word.
            Start(WmSheenWord, UIElement.OpacityProperty, BuildFrames(1600, new (double, double, IEasingFunction)[]
                { (0, 0, null), (900, 0, null), (1120, 0.60, sineOut), (1500, 0.20, sineInOut), (1600, 0, sineOut) }), false, 0);
            Start(WmSheenShift, TranslateTransform.XProperty, BuildFrames(1500, new (double, double, IEasingFunction)[]
                { (0, -0.72, null), (100, -0.72, null), (1350, 1.28, sineInOut) }), false, 0);
            // Depth layers start in turn: deep at 800, mid and bevel at 850, far at 900, each
            // finishing 800 later. The far layer travels furthest (2.2, 13), and the bevel moves
            // up and left.
            Start(WmDepthDeep, UIElement.OpacityProperty, BuildFrames(2400, new (double, double, IEasingFunction)[]
                { (0, 0, null), (800, 0, null), (1600, 1, sineOut) }), false, 0);
            Start(WmDepthDeepT, TranslateTransform.XProperty, BuildFrames(2400, new (double, double, IEasingFunction)[]
                { (0, 0, null), (800, 0, null), (1600, 1.1, sineOut) }), false, 0);
            Start(WmDepthDeepT, TranslateTransform.YProperty, BuildFrames(2400, new (double, double, IEasingFunction)[]
                { (0, 0, null), (800, 0, null), (1600, 8.5, sineOut) }), false, 0);
            Start(WmDepthMid, UIElement.OpacityProperty, BuildFrames(2400, new (double, double, IEasingFunction)[]
                { (0, 0, null), (850, 0, null), (1650, 0.44, sineOut) }), false, 0);
            Start(WmDepthMidT, TranslateTransform.XProperty, BuildFrames(2400, new (double, double, IEasingFunction)[]
                { (0, 0, null), (850, 0, null), (1650, 0.45, sineOut) }), false, 0);
            Start(WmDepthMidT, TranslateTransform.YProperty, BuildFrames(2400, new (double, double, IEasingFunction)[]
                { (0, 0, null), (850, 0, null), (1650, 4, sineOut) }), false, 0);
            Start(WmDepthFar, UIElement.OpacityProperty, BuildFrames(2400, new (double, double, IEasingFunction)[]
                { (0, 0, null), (900, 0, null), (1700, 0.40, sineOut) }), false, 0);
            Start(WmDepthFarT, TranslateTransform.XProperty, BuildFrames(2400, new (double, double, IEasingFunction)[]
                { (0, 0, null), (900, 0, null), (1700, 2.2, sineOut) }), false, 0);
            Start(WmDepthFarT, TranslateTransform.YProperty, BuildFrames(2400, new (double, double, IEasingFunction)[]
                { (0, 0, null), (900, 0, null), (1700, 13, sineOut) }), false, 0);
            Start(WmBevel, UIElement.OpacityProperty, BuildFrames(2400, new (double, double, IEasingFunction)[]
                { (0, 0, null), (850, 0, null), (1650, 0.40, sineOut) }), false, 0);
            Start(WmBevelT, TranslateTransform.XProperty, BuildFrames(2400, new (double, double, IEasingFunction)[]
                { (0, 0, null), (850, 0, null), (1650, -0.4, sineOut) }), false, 0);
            Start(WmBevelT, TranslateTransform.YProperty, BuildFrames(2400, new (double, double, IEasingFunction)[]
                { (0, 0, null), (850, 0, null), (1650, -1, sineOut) }), false, 0);
            // Halo, soft glow and ghosts peak between 1150 and 1450 at low opacities (0.10 at
            // most). The halo then holds at 0.05, while the soft glow and ghosts return to 0.
            Start(WmHalo, UIElement.OpacityProperty, BuildFrames(2400, new (double, double, IEasingFunction)[]
                { (0, 0, null), (1000, 0, null), (1450, 0.10, sineInOut), (1950, 0.05, sineOut) }), false, 0);
            Start(WmSoft, UIElement.OpacityProperty, BuildFrames(2400, new (double, double, IEasingFunction)[]
                { (0, 0, null), (1000, 0, null), (1450, 0.08, sineInOut), (1850, 0.02, sineInOut), (2150, 0, sineOut) }), false, 0);
            Start(WmGhostC, UIElement.OpacityProperty, BuildFrames(2400, new (double, double, IEasingFunction)[]
                { (0, 0, null), (850, 0, null), (1150, 0.05, sineInOut), (1550, 0, sineOut) }), false, 0);
            Start(WmGhostM, UIElement.OpacityProperty, BuildFrames(2400, new (double, double, IEasingFunction)[]
                { (0, 0, null), (850, 0, null), (1150, 0.04, sineInOut), (1550, 0, sineOut) }), false, 0);
            // Only the looping tracks pass true as the fourth argument. Each drift track ends at 0
            // at 7000, the value it starts from, so every repeat joins without a jump.
            Start(WmDrift, TranslateTransform.XProperty, BuildFrames(7000, new (double, double, IEasingFunction)[]
                { (0, 0, null), (3000, 1.2, sineInOut), (4800, -0.9, sineInOut), (6500, 0.5, null), (7000, 0, null) }), true, 1900);
            Start(WmDrift, TranslateTransform.YProperty, BuildFrames(7000, new (double, double, IEasingFunction)[]
                { (0, 0, null), (3200, -0.6, sineInOut), (5000, 0.4, sineInOut), (6800, -0.2, null), (7000, 0, null) }), true, 1900);
            // These loops target the same properties as the one-shot sheen tracks, with later last
            // arguments of 2300 and 2200. Each ends on its first value (0 opacity, -0.7 shift), so
            // the sweep repeats from the same place.
            Start(WmSheenWord, UIElement.OpacityProperty, BuildFrames(7000, new (double, double, IEasingFunction)[]
                { (0, 0, null), (2600, 0, null), (3000, 0.38, sineOut), (3900, 0.26, sineInOut), (4500, 0, sineInOut), (7000, 0, null) }), true, 2300);
            Start(WmSheenShift, TranslateTransform.XProperty, BuildFrames(7000, new (double, double, IEasingFunction)[]
                { (0, -0.7, null), (2600, -0.7, null), (4100, 1.26, sineInOut), (7000, -0.7, null) }), true, 2200);
        }
    }
}
