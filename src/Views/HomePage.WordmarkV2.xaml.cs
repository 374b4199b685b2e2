using System;
using System.Net.Http;
using System.Security.RightsManagement;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Obtetec.Core;
using WpfShapes = System.Windows.Shapes;

namespace Obtetec.Views
{
    public partial class HomePage : UserControl
    {
        /// <summary>
        /// Every track spans 8000 ms with keyframes in milliseconds, and 6400 ms marks the start of
        /// the goodbye in nearly all of them, so retiming one track means moving that shared mark
        /// everywhere.
        /// </summary>
        private void StartWordmarkV2()
        {
            // Each reset value equals that track's first keyframe, so nothing jumps when the
            // tracks begin.
            Wordmark.Opacity = 1;
            WmBase.Opacity = 0;
            WmBaseBlur.Radius = 14;
            WmScale.ScaleX = 0.48; WmScale.ScaleY = 0.20;
            WmSkew.AngleX = 0;
            WmDrift.X = 0; WmDrift.Y = 0;
            WmOrb.Opacity = 0.95; WmOrbCore.Opacity = 0.95;
            WmStreak.Opacity = 0;
            WmSheenWord.Opacity = 0;
            WmDepthDeep.Opacity = 0; WmDepthMid.Opacity = 0; WmBevel.Opacity = 0;
            WmReflection.Opacity = 0; WmHalo.Opacity = 0;
            WmSoft.Opacity = 0; WmGhostC.Opacity = 0; WmGhostM.Opacity = 0;
            // These transforms have no track below; they are only put back to identity.
            foreach (var s in new[] { WmS0, WmS1, WmS2, WmS3, WmS4 }) { s.ScaleX = 1; s.ScaleY = 1; }
            foreach (var r in new[] { WmR0, WmR1, WmR2, WmR3, WmR4 }) r.Angle = 0;
            foreach (var b in new[] { WmBX0, WmBX1, WmBX2, WmBX3, WmBX4 }) b.X = 0;

            // An unset or unparsable value gives no delay; the number is read in seconds using the
            // current culture, so "1.5" means 1.5 s.
            startDelay = double.TryParse(Environment.GetEnvironmentVariable("OBTETEC_WM_DELAY"), out var wmDelay) ? TimeSpan.FromSeconds(wmDelay) : TimeSpan.Zero;

            var easeOut  = new SineEase { EasingMode = EasingMode.EaseOut };
            var easeInOut = new SineEase { EasingMode = EasingMode.EaseInOut };
            var easeBack = new CubicEase { EasingMode = EasingMode.EaseOut };

            // title: fade in, hold, fade out at goodbye
            Anim(WmBase, UIElement.OpacityProperty, 8000, (0, 0), (380, 0), (700, 1, easeOut), (6400, 1), (6900, 0.55, easeInOut), (7200, 0, easeInOut), (8000, 0));
            // The blur clears by 1800 ms, just before the width settles at 1850 ms.
            Anim(WmBaseBlur, BlurEffect.RadiusProperty, 8000, (0, 14), (300, 14), (700, 8, easeInOut), (1100, 3, easeInOut), (1800, 0, easeOut), (8000, 0));

            // title shockwave: still air breaks into a hot scan bloom, then shrinks back at goodbye
            Anim(WmScale, ScaleTransform.ScaleXProperty, 8000, (0, 0.48), (480, 0.48), (900, 0.76, easeInOut), (1600, 1.035, easeBack), (1850, 1.00, easeInOut), (6400, 1.00), (7100, 0.68, easeInOut), (7350, 0.48, easeInOut), (8000, 0.48));
            // Height has no overshoot and lands on 1.00 at 1600 ms, while width peaks at 1.035 and
            // settles only at 1850 ms.
            Anim(WmScale, ScaleTransform.ScaleYProperty, 8000, (0, 0.20), (480, 0.20), (900, 0.62, easeInOut), (1600, 1.00, easeBack), (6400, 1.00), (7100, 0.40, easeInOut), (7350, 0.20, easeInOut), (8000, 0.20));

            // title nudge: a small sway after the intro settles, back at rest before the goodbye
            Anim(WmDrift, TranslateTransform.XProperty, 8000, (0, 0), (1850, 0), (2900, 1.8, easeOut), (4200, -1.6, easeInOut), (5600, 1.2, easeInOut), (6400, 0, easeOut), (8000, 0));
            // The sway starts when the scale settles at 1850 ms and is back at zero by 6400 ms, so
            // it never overlaps the shrink.
            Anim(WmDrift, TranslateTransform.YProperty, 8000, (0, 0), (1850, 0), (3300, -1.2, easeOut), (4700, 0.9, easeInOut), (5900, -0.6, easeInOut), (6400, 0, easeOut), (8000, 0));

            // title orb: starts medium, bursts soft and round, drains to nothing, then returns at the goodbye
            Anim(WmOrb, UIElement.OpacityProperty, 8000, (0, 0.95), (260, 1, easeOut), (620, 0.62, easeInOut), (1000, 0, easeOut), (6400, 0), (6900, 0.9, easeInOut), (7300, 0.96), (8000, 0.95, easeInOut));
            // Width grows to 1.35 while height drops to 0.72, flattening the orb, but by then it
            // is already invisible.
            Anim(WmOrbScale, ScaleTransform.ScaleXProperty, 8000, (0, 0.58), (220, 1.15, easeOut), (700, 1.0, easeInOut), (1050, 1.35, easeInOut), (1400, 1.35), (8000, 0.58));
            Anim(WmOrbScale, ScaleTransform.ScaleYProperty, 8000, (0, 0.58), (220, 1.12, easeOut), (700, 0.95, easeInOut), (1050, 0.72, easeInOut), (1400, 0.72), (8000, 0.58));
            // The core drains 100 ms before the outer orb and comes back with it.
            Anim(WmOrbCore, UIElement.OpacityProperty, 8000, (0, 0.95), (180, 1, easeOut), (520, 0.55, easeInOut), (900, 0, easeOut), (6400, 0), (6900, 0.92, easeInOut), (7300, 0.98), (8000, 0.95, easeInOut));
            Anim(WmOrbCoreScale, ScaleTransform.ScaleXProperty, 8000, (0, 0.72), (200, 1.1, easeOut), (820, 0.85, easeInOut), (1200, 0.85), (8000, 0.72));
            Anim(WmOrbCoreScale, ScaleTransform.ScaleYProperty, 8000, (0, 0.72), (200, 1.1, easeOut), (820, 0.85, easeInOut), (1200, 0.85), (8000, 0.72));

            // title streak: the flat bloom that dims but stays, held wide, then folds away at goodbye
            Anim(WmStreak, UIElement.OpacityProperty, 8000, (0, 0), (300, 0.58, easeOut), (850, 0.26, easeInOut), (1400, 0.14, easeInOut), (6400, 0.14), (6900, 0, easeInOut), (8000, 0));
            // The fold finishes at 7000 ms, after the streak is fully faded at 6900 ms.
            Anim(WmStreakScale, ScaleTransform.ScaleXProperty, 8000, (0, 0.12), (260, 0.12), (950, 1.12, easeInOut), (1500, 1.0, easeOut), (6400, 1.0), (7000, 0.12, easeInOut), (8000, 0.12));

            // depth layers: fade in over the intro, hold for the pause, release at goodbye
            Anim(WmDepthDeep, UIElement.OpacityProperty, 8000, (0, 0), (1520, 0), (1820, 0.58, easeOut), (6400, 0.58), (6900, 0, easeInOut), (8000, 0));
            Anim(WmDepthMid,  UIElement.OpacityProperty, 8000, (0, 0), (1600, 0), (1900, 0.46, easeOut), (6400, 0.46), (6900, 0, easeInOut), (8000, 0));
            Anim(WmBevel,     UIElement.OpacityProperty, 8000, (0, 0), (1600, 0), (1900, 0.18, easeOut), (6400, 0.18), (6900, 0, easeInOut), (8000, 0));
            Anim(WmHalo,      UIElement.OpacityProperty, 8000, (0, 0), (1600, 0), (1950, 0.24, easeOut), (2400, 0.16, easeInOut), (6400, 0.16), (6900, 0, easeInOut), (8000, 0));
            Anim(WmReflection, UIElement.OpacityProperty, 8000, (0, 0), (1700, 0), (2050, 0.16, easeOut), (2400, 0.14, easeInOut), (6400, 0.14), (6900, 0, easeInOut), (8000, 0));

            Anim(WmSheenWord, UIElement.OpacityProperty, 8000, (0, 0), (1900, 0), (2200, 0.72, easeOut), (6400, 0.72), (6900, 0, easeInOut), (8000, 0));
            // The sweep starts once the sheen is visible at 2200 ms, and the slide back to -0.65
            // happens only after it has faded out.
            Anim(WmSheenShift, TranslateTransform.XProperty, 8000, (0, -0.65), (2200, -0.65), (6100, 1.25, easeInOut), (6400, 1.25), (8000, -0.65));
        }

        /// <summary>
        /// The OBTETEC_WM_DELAY start delay that StartWordmarkV2 reads; every V2 track starts this late.
        /// </summary>
        private TimeSpan startDelay;

        /// <summary>
        /// V2's track call: frames are (ms, value) or (ms, value, ease), built by BuildLoopFrames
        /// (a missing ease is linear) and looped by StartLoop after <see cref="startDelay"/>.
        /// </summary>
        private void Anim(DependencyObject target, DependencyProperty property, double durationMs, params System.Runtime.CompilerServices.ITuple[] frames) =>
            StartLoop(target, property, BuildLoopFrames(durationMs, Array.ConvertAll(frames,
                f => (Convert.ToDouble(f[0]), Convert.ToDouble(f[1]), f.Length > 2 ? (IEasingFunction?)f[2] : null))), startDelay);
    }
}
