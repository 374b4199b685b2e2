/*
 * Builds WPF key-frame animations for double-valued properties and starts them on page elements.
 * Each Build* method turns a list of (time in ms, value, optional easing) tuples into a
 * DoubleAnimationUsingKeyFrames of fixed length, and all of them produce the same kind of
 * timeline. Each Start* method then sets the animation's begin time, repeat behaviour and, except
 * StartLoop, its fill behaviour, and applies it to the target's property. A caller builds first
 * and then starts, because the start methods change the passed animation object itself before
 * handing it to WPF.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WpfGrid = System.Windows.Controls.Grid;
using WpfPanel = System.Windows.Controls.Panel;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Obtetec.Controls;

namespace Obtetec.Views
{
    public partial class HomePage : UserControl
    {
        /// <summary>
        /// The animation's Duration is the length of one cycle. Each tuple becomes one key frame,
        /// added in the given order.
        /// </summary>
        internal static DoubleAnimationUsingKeyFrames BuildLoopFrames(double durationMs, params (double AtMs, double Value, IEasingFunction? Ease)[] frames)
        {
            var animation = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(durationMs) };
            foreach (var (atMs, value, ease) in frames)
            {
                // KeyTime.FromTimeSpan gives an absolute offset from the start of the cycle, not a
                // gap from the previous frame. With durationMs 1000 and frames at 0, 500 and 1000,
                // the value reaches each target at exactly those points.
                var time = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(atMs));
                DoubleKeyFrame frame;
                // An easing function shapes the segment that ends at this frame, from the previous
                // frame's value to this one. Without one, the value moves in a straight line.
                if (ease != null)
                    frame = new EasingDoubleKeyFrame(value, time, ease);
                else
                    frame = new LinearDoubleKeyFrame(value, time);
                animation.KeyFrames.Add(frame);
            }
            return animation;
        }

        /// <summary>
        /// Runs the animation forever after an initial delay. StartLoop leaves FillBehavior
        /// unchanged, unlike the other start methods.
        /// </summary>
        private static void StartLoop(DependencyObject target, DependencyProperty property, DoubleAnimationUsingKeyFrames animation, TimeSpan startDelay)
        {
            // BeginTime delays only the first start; later repetitions follow each other with no
            // added gap.
            animation.BeginTime = startDelay;
            animation.RepeatBehavior = RepeatBehavior.Forever;
            // A UIElement is checked first, and any other Animatable, such as a transform or
            // brush, is handled next. A target that is neither gets no animation and raises no
            // error.
            if (target is UIElement element)
            {
                // With the default handoff, this replaces any animation already running on the
                // same property.
                element.BeginAnimation(property, animation);
                return;
            }
            if (target is Animatable animatable)
                animatable.BeginAnimation(property, animation);
        }

        /// <summary>
        /// Builds the same kind of timeline as BuildLoopFrames. Only the start method it is paired
        /// with decides whether it loops.
        /// </summary>
        internal static DoubleAnimationUsingKeyFrames BuildStagedFrames(double durationMs, params (double AtMs, double Value, IEasingFunction? Ease)[] frames)
        {
            var animation = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(durationMs) };
            foreach (var (atMs, value, ease) in frames)
            {
                var time = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(atMs));
                DoubleKeyFrame frame;
                if (ease != null)
                    frame = new EasingDoubleKeyFrame(value, time, ease);
                else
                    frame = new LinearDoubleKeyFrame(value, time);
                animation.KeyFrames.Add(frame);
            }
            return animation;
        }

        /// <summary>
        /// The real start is startDelay plus beginMs. For example, a 200 ms delay and beginMs 150
        /// make the animation begin 350 ms after the call.
        /// </summary>
        private static void StartStaged(DependencyObject target, DependencyProperty property, DoubleAnimationUsingKeyFrames animation, TimeSpan startDelay, bool forever = false, double beginMs = 0d)
        {
            animation.BeginTime = startDelay + TimeSpan.FromMilliseconds(beginMs);
            // RepeatBehavior(1d) plays one cycle. HoldEnd keeps the last key-frame value on the
            // property after that cycle instead of going back to the base value.
            animation.RepeatBehavior = forever ? RepeatBehavior.Forever : new RepeatBehavior(1d);
            animation.FillBehavior = FillBehavior.HoldEnd;
            if (target is UIElement element)
            {
                element.BeginAnimation(property, animation);
                return;
            }
            if (target is Animatable animatable)
                animatable.BeginAnimation(property, animation);
        }

        /// <summary>
        /// Produces the same key frames as BuildStagedFrames for the same arguments.
        /// </summary>
        internal static DoubleAnimationUsingKeyFrames BuildStagedFramesAlt(double durationMs, params (double AtMs, double Value, IEasingFunction? Ease)[] frames)
        {
            var animation = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(durationMs) };
            foreach (var (atMs, value, ease) in frames)
            {
                var time = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(atMs));
                DoubleKeyFrame frame;
                if (ease != null)
                    frame = new EasingDoubleKeyFrame(value, time, ease);
                else
                    frame = new LinearDoubleKeyFrame(value, time);
                animation.KeyFrames.Add(frame);
            }
            return animation;
        }

        /// <summary>
        /// Behaves like StartStaged: the delay is startDelay plus beginMs, it plays once unless
        /// forever is true, and it holds the end value.
        /// </summary>
        private static void StartStagedAlt(DependencyObject target, DependencyProperty property, DoubleAnimationUsingKeyFrames animation, TimeSpan startDelay, bool forever = false, double beginMs = 0d)
        {
            animation.BeginTime = startDelay + TimeSpan.FromMilliseconds(beginMs);
            animation.RepeatBehavior = forever ? RepeatBehavior.Forever : new RepeatBehavior(1d);
            animation.FillBehavior = FillBehavior.HoldEnd;
            if (target is UIElement element)
            {
                element.BeginAnimation(property, animation);
                return;
            }
            if (target is Animatable animatable)
                animatable.BeginAnimation(property, animation);
        }

        /// <summary>
        /// Builds a timeline with no delay attached. Start and StartAlt later set the delay from
        /// beginMs alone.
        /// </summary>
        internal static DoubleAnimationUsingKeyFrames BuildFrames(double durationMs, params (double AtMs, double Value, IEasingFunction? Ease)[] frames)
        {
            var animation = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(durationMs) };
            foreach (var (atMs, value, ease) in frames)
            {
                var time = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(atMs));
                DoubleKeyFrame frame;
                if (ease != null)
                    frame = new EasingDoubleKeyFrame(value, time, ease);
                else
                    frame = new LinearDoubleKeyFrame(value, time);
                animation.KeyFrames.Add(frame);
            }
            return animation;
        }

        internal static void Start(DependencyObject target, DependencyProperty property, DoubleAnimationUsingKeyFrames animation, bool forever = false, double beginMs = 0d)
        {
            // BeginTime here counts only from beginMs, so 0 starts the animation at once.
            animation.BeginTime = TimeSpan.FromMilliseconds(beginMs);
            animation.RepeatBehavior = forever ? RepeatBehavior.Forever : new RepeatBehavior(1d);
            animation.FillBehavior = FillBehavior.HoldEnd;
            if (target is UIElement element)
            {
                element.BeginAnimation(property, animation);
                return;
            }
            if (target is Animatable animatable)
                animatable.BeginAnimation(property, animation);
        }

        /// <summary>
        /// Produces the same key frames as BuildFrames.
        /// </summary>
        internal static DoubleAnimationUsingKeyFrames BuildFramesAlt(double durationMs, params (double AtMs, double Value, IEasingFunction? Ease)[] frames)
        {
            var animation = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(durationMs) };
            foreach (var (atMs, value, ease) in frames)
            {
                var time = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(atMs));
                DoubleKeyFrame frame;
                if (ease != null)
                    frame = new EasingDoubleKeyFrame(value, time, ease);
                else
                    frame = new LinearDoubleKeyFrame(value, time);
                animation.KeyFrames.Add(frame);
            }
            return animation;
        }

        /// <summary>
        /// Behaves like Start: one cycle or forever, held at the last value, beginning beginMs
        /// after the call.
        /// </summary>
        internal static void StartAlt(DependencyObject target, DependencyProperty property, DoubleAnimationUsingKeyFrames animation, bool forever = false, double beginMs = 0d)
        {
            animation.BeginTime = TimeSpan.FromMilliseconds(beginMs);
            animation.RepeatBehavior = forever ? RepeatBehavior.Forever : new RepeatBehavior(1d);
            animation.FillBehavior = FillBehavior.HoldEnd;
            if (target is UIElement element)
            {
                element.BeginAnimation(property, animation);
                return;
            }
            if (target is Animatable animatable)
                animatable.BeginAnimation(property, animation);
        }
    }
}
