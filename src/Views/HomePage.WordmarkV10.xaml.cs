/*
 * Runs the home page wordmark animation in two stages. First it sets every named layer, transform
 * and per-glyph element to a fixed start value. Then it schedules one-shot intro keyframe tracks,
 * followed by repeating loop tracks that have begin offsets. Every track goes through the private
 * Animate wrapper, which passes the target, property, frames, repeat flag and offset to StartAlt.
 * Intro and loop tracks on the same property line up only through the times in their frame lists
 * and offsets. A second entry point reattaches or rebuilds the running animation after a display
 * change, gated by shared state fields.
 */
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace Obtetec.Views;

public partial class HomePage : UserControl
{
    /// <summary>
    /// Sets every value directly before scheduling any track. Layers that get no track here, such
    /// as the sphere, drop, floor, stage and spark layers, stay at the opacity set below.
    /// </summary>
    private void StartWordmarkV10()
    {
        Wordmark.Opacity = 1;

        // === INITIAL STATES ===
        // Base starts nearly invisible (spectral ghost)
        WmBase.Opacity = 0.18;
        // The blur track below starts from its own first keyframe of 7.0 and reaches 0.0 at 1450.
        WmBaseBlur.Radius = 10;

        // Metals start compressed, pulled together
        WmScale.ScaleX = 0.42;
        // The metals start squeezed horizontally to 0.42 and stretched slightly vertically to
        // 1.06.
        WmScale.ScaleY = 1.06;
        WmSkew.AngleX = 0;

        // NO drift initial offset - metals are ON the base, not separate
        WmDrift.X = 0;
        // Zero matches the first and last keyframes of both drift loops, so each 6000 ms cycle
        // begins and ends at rest.
        WmDrift.Y = 0;

        // Energy field starts invisible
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

        // Streak starts hidden and narrow
        WmStreak.Opacity = 0;
        // This start width equals the first keyframe of the streak's ScaleX track, which widens it
        // to 1.05 by 1100.
        WmStreakScale.ScaleX = 0.35;

        // Sheen starts center (hidden behind text)
        WmSheenWord.Opacity = 0;
        // The sheen shift loop also starts and ends its 6000 ms cycle at -0.7, crossing to 1.26 at
        // 2400.
        WmSheenShift.X = -0.7;

        // Ghost layers (chromatic aberration roots) - subtle
        WmGhostC.Opacity = 0;
        WmGhostM.Opacity = 0;
        // The two ghost layers sit 2.5 units to either side. Only their opacity is animated below,
        // peaking at 0.05 and 0.04 at 1250 and back to 0 by 1650.
        WmGhostCX.X = -2.5;
        WmGhostMX.X = 2.5;

        // Secondary reflection/drop start invisible
        WmBallRef.Opacity = 0;
        WmDrop2.Opacity = 0;
        WmDropRim2.Opacity = 0;
        WmDropSpec2.Opacity = 0;
        WmDropRef2.Opacity = 0;

        // Floor, stage, blade, water start invisible
        WmFloor2.Opacity = 0;
        WmStage.Opacity = 0;
        WmBlade.Opacity = 0;
        WmWater2.Opacity = 0;

        // Depth + bevel start invisible
        WmDepthDeep.Opacity = 0;
        WmDepthMid.Opacity = 0;
        WmDepthFar.Opacity = 0;
        WmBevel.Opacity = 0;
        WmDepthDeepT.X = 0; WmDepthDeepT.Y = 0;
        WmDepthMidT.X = 0; WmDepthMidT.Y = 0;
        WmDepthFarT.X = 0; WmDepthFarT.Y = 0;
        WmBevelT.X = 0; WmBevelT.Y = 0;

        // Sparks start invisible
        WmSpark.Opacity = 0;
        WmSpark2.Opacity = 0;

        // Per-glyph individual letters - reset
        var wmGlyphs = new[] { WmB0, WmB1, WmB2, WmB3, WmB4 };
        var wmGScale = new[] { WmS0, WmS1, WmS2, WmS3, WmS4 };
        var wmGRotate = new[] { WmR0, WmR1, WmR2, WmR3, WmR4 };
        var wmGTrans = new[] { WmBX0, WmBX1, WmBX2, WmBX3, WmBX4 };

        foreach (var tb in wmGlyphs)
        {
            // Clearing the mask and forcing full opacity undo any per-glyph masking or fading left
            // on these elements. Nothing in this method animates the glyphs.
            tb.OpacityMask = null;
            tb.Opacity = 1;
            // A center origin makes render transforms on each glyph pivot around its middle
            // instead of its top-left corner.
            tb.RenderTransformOrigin = new Point(0.5, 0.5);
        }
        foreach (var tt in wmGTrans) { tt.X = 0; tt.Y = 0; }
        foreach (var st in wmGScale) { st.ScaleX = 1; st.ScaleY = 1; }
        foreach (var rt in wmGRotate) rt.Angle = 0;

        // === INTRO SEQUENCE (entrance) ===

        var sineOut = new SineEase { EasingMode = EasingMode.EaseOut };
        // Each frame tuple is (time in ms, value, easing), and these three easing instances are
        // reused across every track.
        var sineInOut = new SineEase { EasingMode = EasingMode.EaseInOut };
        var cubicOut = new CubicEase { EasingMode = EasingMode.EaseOut };

        // Phase 1: THE GHOST: Base appears as a whisper
        Animate(WmBase, UIElement.OpacityProperty, BuildFramesAlt(1200,
            (0, 0.28, null),
            (260, 0.55, sineOut),
            (700, 0.88, sineInOut),
            (1050, 1.0, sineOut)
        ));

        // Metals manifest: compressed, weak, overlapping - pulled by gravity
        Animate(WmScale, ScaleTransform.ScaleXProperty, BuildFramesAlt(1500,
            (0,    0.58, null),
            (450,  0.66, sineInOut),
            (850,  0.82, sineInOut),
            (1150, 0.97, cubicOut),
            (1320, 1.045, sineOut),  // Compress/charge squash
            (1480, 1.0,  sineInOut)
        ));
        // This runs alongside the ScaleX track above. Width goes from 0.58 to 0.97 at 1150,
        // overshoots to 1.045 at 1320 and settles at 1.0 at 1480. Height eases from 1.04 to 1.0 by
        // 1200. Both axes are at 1.0 before the loop's ScaleX breathe begins at 1900.
        Animate(WmScale, ScaleTransform.ScaleYProperty, BuildFramesAlt(1300,
            (0,    1.04, null),
            (600,  1.02, sineInOut),
            (1200, 1.0,  cubicOut)
        ));

        // Base blur resolves: focus on the combined form
        Animate(WmBaseBlur, BlurEffect.RadiusProperty, BuildFramesAlt(1500,
            (0,    7.0,  null),
            (350,  5.6,  sineInOut),
            (800,  3.2,  sineInOut),
            (1200, 1.2,  sineInOut),
            (1450, 0.0,  sineOut)
        ));

        // Energy resolves (one-directional, very soft)
        Animate(WmStreak, UIElement.OpacityProperty, BuildFramesAlt(2400,
            (0,    0.12, null),
            (500,  0.17, sineInOut),
            (1200, 0.13, sineInOut),
            (1900, 0.09, sineOut),
            (2400, 0.08, null)
        ));
        // Streak opacity stays between 0.08 and 0.17 while its width grows over a 1200 span, half
        // of the opacity track's 2400.
        Animate(WmStreakScale, ScaleTransform.ScaleXProperty, BuildFramesAlt(1200,
            (0,   0.35, null),
            (300, 0.55, sineInOut),
            (900, 1.02, cubicOut),
            (1100,1.05, sineInOut)
        ));

        // Sheen: soft radial glow floating left→right
        Animate(WmSheenWord, UIElement.OpacityProperty, BuildFramesAlt(1500,
            (0,    0.0,  null),
            (650,  0.0,  null),
            (850,  0.55, sineOut),
            (1200, 0.25, sineInOut),
            (1450, 0.0,  sineOut)
        ));
        // Sheen opacity holds at 0 until 650, so the start of this move from -0.72 to 1.28 is
        // hidden. The sheen shows at 0.55 around 850, mid-crossing.
        Animate(WmSheenShift, TranslateTransform.XProperty, BuildFramesAlt(1300,
            (0,    -0.72, null),
            (0,    -0.72, null),
            (1150,  1.28,  sineInOut)
        ));

        // Depth + mid + far + bevel (monolithic)
        Animate(WmDepthDeep, UIElement.OpacityProperty, BuildFramesAlt(2400,
            (0,    0.0,  null), (1000, 0.0, null), (1750, 1.0, sineOut)));
        // Each depth layer holds at 0 until its second keyframe, then eases over 750 ms to its
        // final opacity and offset: deep 1000 to 1750, mid 1050 to 1800, far 1100 to 1850, bevel
        // 1050 to 1800.
        Animate(WmDepthDeepT, TranslateTransform.XProperty, BuildFramesAlt(2400,
            (0,    0.0,  null), (1000, 0.0, null), (1750, 1.1, sineOut)));
        Animate(WmDepthDeepT, TranslateTransform.YProperty, BuildFramesAlt(2400,
            (0,    0.0,  null), (1000, 0.0, null), (1750, 8.5, sineOut)));

        Animate(WmDepthMid, UIElement.OpacityProperty, BuildFramesAlt(2400,
            (0,    0.0,  null), (1050, 0.0, null), (1800, 0.44, sineOut)));
        Animate(WmDepthMidT, TranslateTransform.XProperty, BuildFramesAlt(2400,
            (0,    0.0,  null), (1050, 0.0, null), (1800, 0.45, sineOut)));
        Animate(WmDepthMidT, TranslateTransform.YProperty, BuildFramesAlt(2400,
            (0,    0.0,  null), (1050, 0.0, null), (1800, 4.0, sineOut)));

        Animate(WmDepthFar, UIElement.OpacityProperty, BuildFramesAlt(2400,
            (0,    0.0,  null), (1100, 0.0, null), (1850, 0.4, sineOut)));
        Animate(WmDepthFarT, TranslateTransform.XProperty, BuildFramesAlt(2400,
            (0,    0.0,  null), (1100, 0.0, null), (1850, 2.2, sineOut)));
        Animate(WmDepthFarT, TranslateTransform.YProperty, BuildFramesAlt(2400,
            (0,    0.0,  null), (1100, 0.0, null), (1850, 13.0, sineOut)));

        Animate(WmBevel, UIElement.OpacityProperty, BuildFramesAlt(2400,
            (0,    0.0,  null), (1050, 0.0, null), (1800, 0.4, sineOut)));
        Animate(WmBevelT, TranslateTransform.XProperty, BuildFramesAlt(2400,
            (0,    0.0,  null), (1050, 0.0, null), (1800, -0.4, sineOut)));
        Animate(WmBevelT, TranslateTransform.YProperty, BuildFramesAlt(2400,
            (0,    0.0,  null), (1050, 0.0, null), (1800, -1.0, sineOut)));

        // Halo + soft present in final composition
        Animate(WmHalo, UIElement.OpacityProperty, BuildFramesAlt(2400,
            (0,    0.0,  null), (1150, 0.0, null), (1600, 0.10, sineInOut), (2100, 0.05, sineOut)));
        // The soft layer fades fully out by 2250. The halo's intro ends at 0.05, and its loop
        // track begins at 1900 from 0.07.
        Animate(WmSoft, UIElement.OpacityProperty, BuildFramesAlt(2400,
            (0,    0.0,  null), (1150, 0.0, null),
            (1600, 0.08, sineInOut), (2000, 0.02, sineInOut), (2250, 0.0, sineOut)));

        // Chromatic ghost subtle at settle
        Animate(WmGhostC, UIElement.OpacityProperty, BuildFramesAlt(2400,
            (0,    0.0,  null), (950, 0.0, null), (1250, 0.05, sineInOut), (1650, 0.0, sineOut)));
        Animate(WmGhostM, UIElement.OpacityProperty, BuildFramesAlt(2400,
            (0,    0.0,  null), (950, 0.0, null), (1250, 0.04, sineInOut), (1650, 0.0, sineOut)));

        // === ENDLESS LIVE LOOP (breath + shimmer) ===
        // Breathing drift
        Animate(WmDrift, TranslateTransform.XProperty, BuildFramesAlt(6000,
            (0,    0.0,   null),
            (2400, 1.2,   sineInOut),
            (4200,-0.9,   sineInOut),
            (5600, 0.5,   null),
            (6000, 0.0,   null)
        ), repeat: true, beginOffsetMs: 2000);

        // Y peaks at 2600 and X at 2400, with different amplitudes, so the drift does not move
        // along a straight line.
        Animate(WmDrift, TranslateTransform.YProperty, BuildFramesAlt(6000,
            (0,    0.0,   null),
            (2600,-0.6,   sineInOut),
            (4400, 0.4,   sineInOut),
            (5800,-0.2,   null),
            (6000, 0.0,   null)
        ), repeat: true, beginOffsetMs: 2000);

        // Subtle scale breathe
        Animate(WmScale, ScaleTransform.ScaleXProperty, BuildFramesAlt(6000,
            (0,    1.0,   null),
            (900,  1.012, sineInOut),
            (1800, 1.0,   sineInOut),
            (6000, 1.0,   null)
        ), repeat: true, beginOffsetMs: 1900);

        // Halo breathes
        Animate(WmHalo, UIElement.OpacityProperty, BuildFramesAlt(6000,
            (0,     0.07, null),
            (1100,  0.12, sineInOut),
            (2300,  0.07, sineInOut),
            (6000,  0.07, null)
        ), repeat: true, beginOffsetMs: 1900);

        // Sheen re-traverses every ~6s
        Animate(WmSheenWord, UIElement.OpacityProperty, BuildFramesAlt(6000,
            (0,    0.0,  null),
            (900,  0.0,  null),
            (1350, 0.55, sineOut),
            (2200, 0.3,  sineInOut),
            (2900, 0.0,  sineInOut),
            (6000, 0.0,  null)
        ), repeat: true, beginOffsetMs: 2400);

        // This starts 100 ms earlier than the opacity loop (2300 against 2400). The sheen is
        // already moving when it begins to show, and it returns to -0.7 while fully transparent
        // after 2900 into its cycle.
        Animate(WmSheenShift, TranslateTransform.XProperty, BuildFramesAlt(6000,
            (0,    -0.7, null),
            (900,  -0.7, null),
            (2400,  1.26, sineInOut),
            (6000, -0.7, null)
        ), repeat: true, beginOffsetMs: 2300);
    }

    /// <summary>
    /// V10's track call: StartAlt, repeating when <paramref name="repeat"/> is set, after
    /// <paramref name="beginOffsetMs"/> ms.
    /// </summary>
    private static void Animate(DependencyObject target, DependencyProperty property, DoubleAnimationUsingKeyFrames animation, bool repeat = false, double beginOffsetMs = 0) =>
        StartAlt(target, property, animation, repeat, beginOffsetMs);

    public void RestartWordmarkForDisplayChange()
    {
        // A display change before the wordmark has first started does nothing here.
        if (!_wordmarkStarted)
            return;

        if (_wmLoop != null)
        {
            // Removing before adding leaves one subscription when the handler was already attached
            // once. Adding alone would subscribe it twice.
            CompositionTarget.Rendering -= _wmLoop;
            CompositionTarget.Rendering += _wmLoop;
            // Requests a repaint so the reattached loop shows at once.
            Wordmark.InvalidateVisual();
            WmLog("reattach display");
            return;
        }

        // When no loop handler exists, the animation is rebuilt only if the control is loaded.
        // Otherwise the method returns with nothing changed.
        if (IsLoaded)
        {
            WmLog("rebuild display");
            StartWordmarkLive();
        }
    }
}
