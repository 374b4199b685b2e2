/*
 * Resets every wordmark layer to a fixed starting state, measures how far each of the five letters
 * sits from the wordmark's centre, and can write those measurements to a debug file. It then
 * starts keyframe tracks that mostly finish within 2.4 to 2.7 seconds, plus drift and sheen tracks
 * that loop every 6 seconds. Every track goes through the local StartTrack helper, so all of them
 * share one start delay read from an environment variable. The reset must run before the tracks so
 * each layer has defined values before its track takes over.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Obtetec.Views
{
    public partial class HomePage : UserControl
    {
        /// <summary>
        /// Must run on the UI thread, because it reads layout and sets properties on named elements
        /// directly.
        /// </summary>
        private void StartWordmarkV4()
        {
            // The opacity, scale, blur and translate values set here stay in effect until a track
            // takes over; the orb layers have no track below and keep these values.
            Wordmark.Opacity = 1; WmBase.Opacity = 1; WmBaseBlur.Radius = 8;
            WmScale.ScaleX = 0.94; WmScale.ScaleY = 0.95; WmSkew.AngleX = 0;
            WmDrift.X = 0; WmDrift.Y = 0;
            WmOrb.Opacity = 0; WmOrbCore.Opacity = 0;
            WmOrbScale.ScaleX = .20; WmOrbScale.ScaleY = .20; WmOrbCoreScale.ScaleX = .20; WmOrbCoreScale.ScaleY = .20;
            // The flash is set to 0.9 here, but its track's first keyframe is 0.55.
            WmFlash.Opacity = 0.9; WmFlashS.ScaleX = .42; WmFlashS.ScaleY = .42;
            WmSphere.Opacity = 0; WmSphereS.ScaleX = .86; WmSphereS.ScaleY = .86;
            WmBallShade.Opacity = 0; WmBallShadeS.ScaleX = 1; WmBallShadeS.ScaleY = 1;
            WmBallRim.Opacity = 0; WmBallRimS.ScaleX = 1; WmBallRimS.ScaleY = 1;
            WmBallSpec.Opacity = 0;
            WmWater2.Opacity = 0;
            WmStage.Opacity = 0; WmSoft.Opacity = 0; WmHalo.Opacity = 0; WmReflection.Opacity = 0;
            WmStreak.Opacity = .90; WmStreakScale.ScaleX = .28;
            WmSheenWord.Opacity = 0;
            WmGhostC.Opacity = 0; WmGhostM.Opacity = 0; WmGhostCX.X = -2.5; WmGhostMX.X = 2.5;
            WmBallRef.Opacity = 0; WmFloor2.Opacity = 0;
            WmDepthDeep.Opacity = 0; WmDepthMid.Opacity = 0; WmDepthFar.Opacity = 0; WmBevel.Opacity = 0;
            WmDepthDeepT.X = 0; WmDepthDeepT.Y = 0; WmDepthMidT.X = 0; WmDepthMidT.Y = 0;
            WmDepthFarT.X = 0; WmDepthFarT.Y = 0; WmBevelT.X = 0; WmBevelT.Y = 0;
            WmSpark.Opacity = 0; WmSpark2.Opacity = 0; WmSparkS.ScaleX = .20; WmSparkS.ScaleY = .20;
            WmSpark2S.ScaleX = .20; WmSpark2S.ScaleY = .20;

            // These four arrays run in parallel by letter index, so each must hold exactly five
            // entries in the same letter order.
            var letters = new[] { WmB0, WmB1, WmB2, WmB3, WmB4 };
            var ls = new[] { WmS0, WmS1, WmS2, WmS3, WmS4 }; var lr = new[] { WmR0, WmR1, WmR2, WmR3, WmR4 }; var lx = new[] { WmBX0, WmBX1, WmBX2, WmBX3, WmBX4 };
            // Each nudge is added after measurement; in the fallback layout letter 0 ends at 92 -
            // 2 = 90.
            var wideCorr = new[] { -2.0, +2.0, -1.0, +2.0, -2.0 };   // design width + standing-mark nudge
            var skDegH = new[] { -15.0, 10, -7, 12, -10 };
            // Forces a layout pass so ActualWidth and TransformToAncestor reflect current sizes
            // rather than zero.
            Wordmark.UpdateLayout();
            // A width below 10 means the wordmark has not been measured yet, so a nominal 230 is
            // used instead.
            double wordW = Wordmark.ActualWidth; if (wordW < 10) wordW = 230.0;
            var offset = new double[letters.Length];
            for (int k = 0; k < letters.Length; k++)
            {
                // Fallback assumes five equal slots: with wordW 230 each slot is 46, so k = 0
                // gives 115 - 23 = 92 and k = 4 gives 115 - 207 = -92. Otherwise the offset is the
                // wordmark centre minus the letter's centre in wordmark coordinates, so a positive
                // value means the letter sits left of centre.
                if (Wordmark.ActualWidth < 10) offset[k] = wordW / 2 - (k + 0.5) * wordW / letters.Length;
                else offset[k] = wordW / 2 - (letters[k].TransformToAncestor(Wordmark).Transform(new Point(0, 0)).X + letters[k].ActualWidth / 2);
                offset[k] += wideCorr[k];
                lx[k].X = 0; ls[k].ScaleX = 1; ls[k].ScaleY = 1; lr[k].Angle = 0;   // no entry offsets, no letter skew
            }
            // Diagnostic output only; it has no effect on the animation.
            if (App.CaptureWordmarkFrames)
            {
                // Any I/O failure is swallowed, so diagnostics cannot stop the animation from
                // starting.
                try
                {
                    // Output goes under the user's roaming application data folder, and the folder
                    // is created if it is missing.
                    var odir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec", "wmcap");
                    System.IO.Directory.CreateDirectory(odir);
                    var od = new System.Text.StringBuilder();
                    // Logs the raw measured width, not the 230 fallback.
                    od.AppendLine($"wordW={Wordmark.ActualWidth:0.0}");
                    for (int k = 0; k < letters.Length; k++)
                        od.AppendLine($"{k}: aw={letters[k].ActualWidth:0.0} off={offset[k]:0.0} shift={lx[k].X:0.0}");
                    System.IO.File.WriteAllText(System.IO.Path.Combine(odir, "debug.txt"), od.ToString());
                }
                catch { }
            }
            // The value is read in seconds; if the variable is unset or does not parse, the delay
            // is zero.
            double wmd; var startDelay = double.TryParse(System.Environment.GetEnvironmentVariable("OBTETEC_WM_DELAY"), out wmd) ? TimeSpan.FromSeconds(wmd) : TimeSpan.Zero;
            // V4's track call: StartStagedAlt after this start delay; forever repeats the track and
            // beginMs adds a further delay in ms.
            void StartTrack(DependencyObject target, DependencyProperty property, DoubleAnimationUsingKeyFrames animation, bool forever = false, double beginMs = 0) =>
                StartStagedAlt(target, property, animation, startDelay, forever, beginMs);

            var sSplit = new Storyboard();
            // These easing instances are shared by many tracks.
            SineEase sineOut = new SineEase { EasingMode = EasingMode.EaseOut }, sineInOut = new SineEase { EasingMode = EasingMode.EaseInOut };
            CubicEase cubicOut = new CubicEase { EasingMode = EasingMode.EaseOut };
            // A brief flash that peaks at 0.60 after 110 ms and is gone by 560 ms of a 2700 ms
            // track.
            StartTrack(WmFlash, UIElement.OpacityProperty, BuildStagedFramesAlt(2700, (0, 0.55, null), (110, 0.60, null), (280, 0.30, sineInOut), (430, 0.06, sineOut), (560, 0, null)));
            // X and Y use identical keyframes so the flash grows uniformly to 1.5.
            StartTrack(WmFlashS, ScaleTransform.ScaleXProperty, BuildStagedFramesAlt(2700, (0, 0.55, null), (140, 0.62, null), (480, 1.35, sineOut), (700, 1.50, null)));
            StartTrack(WmFlashS, ScaleTransform.ScaleYProperty, BuildStagedFramesAlt(2700, (0, 0.55, null), (140, 0.62, null), (480, 1.35, sineOut), (700, 1.50, null)));
            // The stage holds at 0.62 from 320 ms to 1300 ms, then fades out by 2350 ms.
            StartTrack(WmStage, UIElement.OpacityProperty, BuildStagedFramesAlt(2700, (0, 0, null), (320, 0.62, sineOut), (1300, 0.62, null), (1850, 0.30, sineInOut), (2350, 0, sineOut)));
            // The sphere fades while it grows, so it is invisible by 950 ms, before its scale
            // stops at 900 ms.
            StartTrack(WmSphere, UIElement.OpacityProperty, BuildStagedFramesAlt(2700, (0, 0.72, null), (300, 0.80, sineInOut), (650, 0.46, sineInOut), (950, 0, sineOut)));
            StartTrack(WmSphereS, ScaleTransform.ScaleXProperty, BuildStagedFramesAlt(2700, (0, 0.84, null), (400, 1.02, sineOut), (900, 1.12, sineOut)));
            StartTrack(WmSphereS, ScaleTransform.ScaleYProperty, BuildStagedFramesAlt(2700, (0, 0.84, null), (400, 1.02, sineOut), (900, 1.12, sineOut)));
            // Shade and rim are held at 0 for the whole track, which keeps them hidden.
            StartTrack(WmBallShade, UIElement.OpacityProperty, BuildStagedFramesAlt(2700, (0, 0, null), (2700, 0, null)));
            StartTrack(WmBallRim, UIElement.OpacityProperty, BuildStagedFramesAlt(2700, (0, 0, null), (2700, 0, null)));
            StartTrack(WmBallSpec, UIElement.OpacityProperty, BuildStagedFramesAlt(2700, (0, 0.55, null), (240, 0.92, sineOut), (520, 0.60, sineInOut), (820, 0, sineOut)));
            StartTrack(WmWater2, UIElement.OpacityProperty, BuildStagedFramesAlt(2700, (0, 0.42, null), (600, 0.55, sineOut), (1500, 0.62, sineInOut), (2200, 0.34, sineInOut), (2600, 0.22, sineInOut)));
            // The blur drops from 4 to 0 by 2000 ms, so the base ends sharp; the reset value of 8
            // applies only before this track takes over.
            StartTrack(WmBaseBlur, BlurEffect.RadiusProperty, BuildStagedFramesAlt(2700, (0, 4.0, null), (700, 4.2, sineInOut), (1200, 3.4, sineInOut), (1600, 1.8, sineInOut), (2000, 0, sineOut)));
            StartTrack(WmSoft, UIElement.OpacityProperty, BuildStagedFramesAlt(2700, (0, 0, null), (1700, 0, null), (1900, 0.34, sineInOut), (2150, 0.10, sineInOut), (2400, 0, sineOut)));
            StartTrack(WmHalo, UIElement.OpacityProperty, BuildStagedFramesAlt(2700, (0, 0, null), (1800, 0, null), (2000, 0.18, sineInOut), (2300, 0.10, sineOut)));
            StartTrack(WmReflection, UIElement.OpacityProperty, BuildStagedFramesAlt(2700, (0, 0, null), (1500, 0, null), (1750, 0.30, sineInOut), (2000, 0.36, sineInOut), (2200, 0.34, sineInOut), (2500, 0.30, sineOut)));
            StartTrack(WmBallRef, UIElement.OpacityProperty, BuildStagedFramesAlt(2700, (0, 0.68, null), (300, 0.72, sineInOut), (850, 0.44, sineInOut), (1300, 0.14, sineInOut), (1600, 0, sineOut)));
            StartTrack(WmFloor2, UIElement.OpacityProperty, BuildStagedFramesAlt(2700, (0, 0, null), (1300, 0, null), (1700, 0.22, sineInOut), (2200, 0.18, sineInOut), (2500, 0.15, sineOut)));
            StartTrack(WmStreak, UIElement.OpacityProperty, BuildStagedFramesAlt(2700, (0, 0.90, null), (500, 0.80, sineInOut), (1500, 0.60, sineInOut), (2300, 0.32, sineInOut), (2650, 0.22, sineOut)));
            // The streak stretches from 0.28 to full width by 2200 ms, then overshoots slightly to
            // 1.05.
            StartTrack(WmStreakScale, ScaleTransform.ScaleXProperty, BuildStagedFramesAlt(2700, (0, 0.28, null), (2200, 1.0, sineInOut), (2650, 1.05, null)));
            // One shimmer event per mark: it fades in once and leaves.
            StartTrack(WmGhostC, UIElement.OpacityProperty, BuildStagedFramesAlt(2700, (0, 0, null), (1700, 0, null), (1900, 0.06, sineInOut), (2100, 0.05, sineInOut), (2300, 0, sineOut)));
            StartTrack(WmGhostM, UIElement.OpacityProperty, BuildStagedFramesAlt(2700, (0, 0, null), (1700, 0, null), (1900, 0.055, sineInOut), (2100, 0.045, sineInOut), (2300, 0, sineOut)));
            // The C and M ghosts move in mirror image, from ±2.5 toward ±1.2, so they close in on
            // the word symmetrically.
            StartTrack(WmGhostCX, TranslateTransform.XProperty, BuildStagedFramesAlt(2700, (0, -2.5, null), (1500, -2.0, sineInOut), (2100, -1.6, sineInOut), (2700, -1.2, null)));
            StartTrack(WmGhostMX, TranslateTransform.XProperty, BuildStagedFramesAlt(2700, (0, 2.5, null), (1500, 2.0, sineInOut), (2100, 1.6, sineInOut), (2700, 1.2, null)));
            // Horizontal scale uses a shorter 2400 ms track: squeezed to 0.16 until 550 ms, then
            // widening, overshooting to 1.025 at 1850 ms and settling at 1.0 by 2200 ms.
            StartTrack(WmScale, ScaleTransform.ScaleXProperty, BuildStagedFramesAlt(2400, (0, 0.16, null), (550, 0.16, null), (900, 0.24, sineInOut), (1200, 0.40, sineInOut), (1450, 0.62, sineInOut), (1650, 0.85, cubicOut), (1850, 1.025, sineOut), (2050, 0.992, sineInOut), (2200, 1.0, sineInOut)));
            // Vertical scale changes far less, from 0.96 to a 1.012 peak, so the horizontal
            // opening does most of the work.
            StartTrack(WmScale, ScaleTransform.ScaleYProperty, BuildStagedFramesAlt(2400, (0, 0.96, null), (900, 0.965, sineInOut), (1650, 1.0, cubicOut), (1850, 1.012, sineInOut), (2050, 1.0, sineInOut)));
            // The depth layers appear one after another from 1700, 1750 and 1800 ms. The far layer
            // moves most (Y 13), deep moves less (8.5) and mid least (4).
            StartTrack(WmDepthDeep, UIElement.OpacityProperty, BuildStagedFramesAlt(2700, (0, 0, null), (1700, 0, null), (2150, 0.9, sineOut)));
            StartTrack(WmDepthDeepT, TranslateTransform.XProperty, BuildStagedFramesAlt(2700, (0, 0, null), (1700, 0, null), (2150, 1.1, sineOut)));
            StartTrack(WmDepthDeepT, TranslateTransform.YProperty, BuildStagedFramesAlt(2700, (0, 0, null), (1700, 0, null), (2150, 8.5, sineOut)));
            StartTrack(WmDepthMid, UIElement.OpacityProperty, BuildStagedFramesAlt(2700, (0, 0, null), (1750, 0, null), (2200, 0.34, sineOut)));
            StartTrack(WmDepthMidT, TranslateTransform.XProperty, BuildStagedFramesAlt(2700, (0, 0, null), (1750, 0, null), (2200, 0.45, sineOut)));
            StartTrack(WmDepthMidT, TranslateTransform.YProperty, BuildStagedFramesAlt(2700, (0, 0, null), (1750, 0, null), (2200, 4.0, sineOut)));
            StartTrack(WmDepthFar, UIElement.OpacityProperty, BuildStagedFramesAlt(2700, (0, 0, null), (1800, 0, null), (2250, 0.7, sineOut)));
            StartTrack(WmDepthFarT, TranslateTransform.XProperty, BuildStagedFramesAlt(2700, (0, 0, null), (1800, 0, null), (2250, 2.2, sineOut)));
            StartTrack(WmDepthFarT, TranslateTransform.YProperty, BuildStagedFramesAlt(2700, (0, 0, null), (1800, 0, null), (2250, 13.0, sineOut)));
            // The bevel shifts up and left, opposite to the depth layers.
            StartTrack(WmBevel, UIElement.OpacityProperty, BuildStagedFramesAlt(2700, (0, 0, null), (1750, 0, null), (2150, 0.28, sineOut)));
            StartTrack(WmBevelT, TranslateTransform.XProperty, BuildStagedFramesAlt(2700, (0, 0, null), (1750, 0, null), (2150, -0.4, sineOut)));
            StartTrack(WmBevelT, TranslateTransform.YProperty, BuildStagedFramesAlt(2700, (0, 0, null), (1750, 0, null), (2150, -1.0, sineOut)));

            // Each drift loop lasts 6000 ms and starts and ends at 0, so repeating causes no jump.
            // Starting at 2650 ms lines up with the end of the 2700 ms intro tracks.
            StartTrack(WmDrift, TranslateTransform.XProperty, BuildStagedFramesAlt(6000, (0, 0, null), (2500, 1.6, sineInOut), (4100, -1.3, sineInOut), (5600, 0.7, sineInOut), (6000, 0, null)), forever: true, beginMs: 2650);
            StartTrack(WmDrift, TranslateTransform.YProperty, BuildStagedFramesAlt(6000, (0, 0, null), (2800, -0.8, sineInOut), (4400, 0.6, sineInOut), (5800, -0.3, sineInOut), (6000, 0, null)), forever: true, beginMs: 2650);

            // In each 6000 ms cycle the sheen is visible only from 1700 ms to 3500 ms.
            StartTrack(WmSheenWord, UIElement.OpacityProperty, BuildStagedFramesAlt(6000, (0, 0, null), (1700, 0, null), (2000, 0.7, sineOut), (2900, 0.5, sineInOut), (3500, 0, sineInOut), (6000, 0, null)), forever: true, beginMs: 2650);
            // Starts 150 ms before the sheen opacity loop and returns to -0.7 at cycle end, so the
            // sweep repeats without a jump. WmSheenShift is not reset at the top of the method.
            StartTrack(WmSheenShift, TranslateTransform.XProperty, BuildStagedFramesAlt(6000, (0, -0.7, null), (1700, -0.7, null), (3200, 1.26, sineInOut), (6000, -0.7, null)), forever: true, beginMs: 2500);
        }
    }
}
