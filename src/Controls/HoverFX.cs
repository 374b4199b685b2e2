using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Obtetec.Core;

namespace Obtetec.Controls
{
    /// <summary>
    /// Hover effect for interface elements:
    ///   • lift — the element moves up on the Y axis
    ///   • glow — a radial aura of the theme's accent color following the cursor,
    ///            clipped to the rounded corners of the element
    ///
    /// The aura is drawn as an adorner over the element (AdornerLayer), separate from
    /// the element's own visual tree. If no adorner is available when the hover starts,
    /// the glow falls back to a DropShadowEffect on the element.
    /// </summary>
    public static class HoverFX
    {
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(HoverFX),
                new PropertyMetadata(false, OnEnabledChanged));
        public static readonly DependencyProperty LiftProperty =
            DependencyProperty.RegisterAttached("Lift", typeof(double), typeof(HoverFX), new PropertyMetadata(3.2));
        public static readonly DependencyProperty RadiusProperty =
            DependencyProperty.RegisterAttached("Radius", typeof(double), typeof(HoverFX), new PropertyMetadata(9.0));
        /// <summary>
        /// An interactive text control with its own hover language (selectable text, link).
        /// It already reacts to hover itself and the whole-element glow around it would shout
        /// over that. Such a control (or a wrapper around just text) marks itself with this
        /// attribute - then hover is ignored as if it weren't there.
        /// </summary>
        public static readonly DependencyProperty ExcludeProperty =
            DependencyProperty.RegisterAttached("Exclude", typeof(bool), typeof(HoverFX), new PropertyMetadata(false));
        public static void SetExclude(DependencyObject o, bool v) => o.SetValue(ExcludeProperty, v);
        public static bool GetExclude(DependencyObject o) => (bool)o.GetValue(ExcludeProperty);
        public static void SetEnabled(DependencyObject o, bool v) => o.SetValue(EnabledProperty, v);
        public static bool GetEnabled(DependencyObject o) => (bool)o.GetValue(EnabledProperty);
        public static void SetLift(DependencyObject o, double v) => o.SetValue(LiftProperty, v);
        public static double GetLift(DependencyObject o) => (double)o.GetValue(LiftProperty);
        public static void SetRadius(DependencyObject o, double v) => o.SetValue(RadiusProperty, v);
        public static double GetRadius(DependencyObject o) => (double)o.GetValue(RadiusProperty);

        /// <summary>
        /// One-line code attachment of hover (without XAML attributes). Hover is registered
        /// through the attached Enabled machinery.
        /// </summary>
        public static void Attach(FrameworkElement el, double radius = 9.0, double lift = 3.2)
        {
            // Enabled is set last so that, on an already loaded element, Hook creates the adorner
            // with this radius. If Enabled was already true, nothing re-hooks and the new radius
            // does not reach an existing adorner.
            SetRadius(el, radius);
            SetLift(el, lift);
            SetEnabled(el, true);
        }
        static readonly DependencyProperty StateProperty =
            DependencyProperty.RegisterAttached("State", typeof(State), typeof(HoverFX), new PropertyMetadata(null));
        private static readonly DependencyProperty LiftTransformProperty =
            DependencyProperty.RegisterAttached("LiftTransform", typeof(TranslateTransform), typeof(HoverFX), new PropertyMetadata(null));

        /// <summary>Effect state for one element; the handlers are stored in it so that Detach can unhook them.</summary>
        private class State
        {
            /// <summary>Glow aura (adorner over the element); null = no adorner available (fallback shadow).</summary>
            public GlowAdorner Adorner;
            public AdornerLayer Layer;
            /// <summary>Y axis translation inside the element's RenderTransform.</summary>
            public TranslateTransform Lift;
            public bool Inside;
            /// <summary>The glow fell back to a DropShadow effect because no adorner was available.</summary>
            public bool Fallback;
            public MouseEventHandler Enter, Move, Leave;
            /// <summary>Waiting for the adorner layer (can be unavailable before the first layout).</summary>
            public EventHandler RetryLayout;
            public Action ThemeChanged;
        }
        private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement el)
                return;
            // The Loaded/Unloaded handlers stay subscribed. OnLoaded checks Enabled, and Detach
            // does nothing without state.
            if (!(bool)e.NewValue)
            {
                Detach(el);
                return;
            }
            // Removing before adding keeps repeated enabling from stacking Loaded/Unloaded
            // handlers.
            el.Loaded -= OnLoaded;
            el.Loaded += OnLoaded;
            el.Unloaded -= OnUnloaded;
            el.Unloaded += OnUnloaded;
            // Loaded does not fire again for an element already loaded, so it is hooked here
            // directly.
            if (el.IsLoaded)
                Hook(el);
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement el && GetEnabled(el))
                Hook(el);
        }
        private static void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement el)
                Detach(el);
        }

        private static void Hook(FrameworkElement el)
        {
            if (el.GetValue(StateProperty) is State existing)
            {
                existing.Lift = EnsureLift(el);
                EnsureAdorner(el, existing);
                // A stale Inside (the mouse left while no handler ran) is reset so lift and glow
                // do not stay on. The existing state is reused, so the mouse handlers are never
                // subscribed twice.
                if (!el.IsMouseOver && existing.Inside)
                    Activate(el, existing, false, null);
                return;
            }
            var st = new State { Lift = EnsureLift(el) };
            // Store handler fields (not local lambdas) so that Detach can unsubscribe them later.
            st.Enter = (_, ev) => Activate(el, st, true, ev);
            st.Move = (_, ev) => Move(el, st, ev);
            st.Leave = (_, _) => Activate(el, st, false, null);
            st.ThemeChanged = () => OnThemeChanged(el, st);
            el.MouseEnter += st.Enter;
            el.MouseMove += st.Move;
            el.MouseLeave += st.Leave;
#pragma warning disable IL2026
            // Removed again in Detach, which Unloaded also triggers.
            Theme.Changed += st.ThemeChanged;
#pragma warning restore IL2026
            el.SetValue(StateProperty, st);
            EnsureAdorner(el, st);
        }
        private static void Detach(FrameworkElement el)
        {
            if (el.GetValue(StateProperty) is not State st)
                return;
            el.MouseEnter -= st.Enter;
            el.MouseMove -= st.Move;
            el.MouseLeave -= st.Leave;
#pragma warning disable IL2026
            Theme.Changed -= st.ThemeChanged;
#pragma warning restore IL2026
            if (st.RetryLayout != null)
            {
                el.LayoutUpdated -= st.RetryLayout;
                st.RetryLayout = null;
            }
            if (st.Layer != null && st.Adorner != null)
                st.Layer.Remove(st.Adorner);
            st.Inside = false;
            st.Adorner = null;
            st.Layer = null;
            st.Fallback = false;
            // Only the lift offset is animated back to 0. The TranslateTransform stays in
            // RenderTransform and in LiftTransform, so a later Hook reuses it through EnsureLift.
            AnimateLift(st.Lift, 0);
            el.ClearValue(StateProperty);
        }
        private static void OnThemeChanged(FrameworkElement el, State st)
        {
            // Refresh the aura in the new accent immediately.
            st.Adorner?.RefreshAccent();
            // The fallback shadow is recoloured in place.
            if (st.Fallback && el.Effect is DropShadowEffect sh)
                sh.Color = Accent();
            if (!el.IsLoaded)
                return;
            EnsureAdorner(el, st);
            // Inside is cleared so the Activate below runs the enter branch again: lift plus
            // fade-in on the possibly new adorner.
            st.Inside = false;
            // Only if the element is visible (its subtree does not have Collapsed/Hidden ancestors),
            // reactivate the aura under the cursor — otherwise leave it off; recreated during the next Activate.
            if (el.IsMouseOver && el.IsVisible)
                Activate(el, st, true, null);
            else
            {
                AnimateLift(st.Lift, 0);
                if (st.Adorner != null)
                    st.Adorner.Opacity = 0;
            }
        }

        /// <summary>Dedicated translate in the element's transform chain, added only once.</summary>
        private static TranslateTransform EnsureLift(FrameworkElement el)
        {
            // The remembered transform is re-inserted if RenderTransform was replaced meanwhile,
            // so the element never carries two lift translates.
            var t = el.GetValue(LiftTransformProperty) as TranslateTransform;
            if (t != null && Contains(el.RenderTransform, t))
                return t;
            var tt = t ?? new TranslateTransform();
            switch (el.RenderTransform)
            {
                // An existing translate is kept and combined with ours in a group, so its offset
                // and the lift add up.
                case TranslateTransform tr when tr != tt:
                    var group = new TransformGroup();
                    group.Children.Add(tr);
                    group.Children.Add(tt);
                    el.RenderTransform = group;
                    break;
                case TransformGroup g:
                    if (!Contains(g, tt))
                        g.Children.Add(tt);
                    break;
                default:
                    var created = new TransformGroup();
                    // Any other transform is kept as the first child. Identity is dropped because
                    // it contributes nothing.
                    if (el.RenderTransform != null && el.RenderTransform != Transform.Identity)
                        created.Children.Add(el.RenderTransform);
                    created.Children.Add(tt);
                    el.RenderTransform = created;
                    break;
            }
            el.SetValue(LiftTransformProperty, tt);
            return tt;
        }

        private static bool Contains(Transform root, TranslateTransform target)
        {
            if (root == target)
                return true;
            if (root is TransformGroup group)
            {
                for (var i = 0; i < group.Children.Count; i++)
                    if (Contains(group.Children[i], target))
                        return true;
            }
            return false;
        }

        /// <summary>Attaches the glow adorner if the element has an adorner layer; otherwise waits for a layout pass.</summary>
        private static void EnsureAdorner(FrameworkElement el, State st)
        {
            // This returns null while the element has no adorner layer above it, for example
            // before its first layout.
            var layer = AdornerLayer.GetAdornerLayer(el);
            if (layer == null)
            {
                if (st.RetryLayout == null)
                {
                    // Only one retry handler exists at a time. LayoutUpdated fires on any layout
                    // pass, so each run rechecks cheaply and stops once a layer appears.
                    st.RetryLayout = (_, _) =>
                    {
                        if (!el.IsLoaded)
                            return;
                        if (AdornerLayer.GetAdornerLayer(el) == null)
                            return;
                        EnsureAdorner(el, st);
                    };
                    el.LayoutUpdated += st.RetryLayout;
                }
                return;
            }
            if (st.RetryLayout != null)
            {
                el.LayoutUpdated -= st.RetryLayout;
                st.RetryLayout = null;
            }
            // The same layer with the adorner still registered for this element means nothing to
            // do. This also keeps the call on every mouse move cheap.
            if (st.Layer == layer && st.Adorner != null && IsInLayer(layer, el, st.Adorner))
                return; // adorner already there
            if (st.Layer != null && st.Adorner != null)
                st.Layer.Remove(st.Adorner); // removed from another (or disconnected) layer
            st.Layer = layer;
            // Opacity follows the current hover state, so reattaching during a hover does not
            // blink the aura off. The adorner is not hit-testable, so it cannot take the mouse
            // from the element and trigger a MouseLeave.
            st.Adorner = new GlowAdorner(el, GetRadius(el)) { Opacity = st.Inside ? 1 : 0, IsHitTestVisible = false };
            layer.Add(st.Adorner);
            // Drops the fallback shadow, since the aura can now show. An Effect the element
            // set itself is kept.
            if (st.Fallback)
            {
                st.Fallback = false;
                el.Effect = null;
            }
        }

        /// <summary>Whether the adorner is still among the layer's adorners for the element
        /// (it can be lost when the element is reparented).</summary>
        private static bool IsInLayer(AdornerLayer layer, FrameworkElement el, GlowAdorner adorner)
        {
            var arr = layer.GetAdorners(el);
            if (arr == null)
                return false;
            for (var i = 0; i < arr.Length; i++)
                if (arr[i] == adorner)
                    return true;
            return false;
        }

        private static void Move(FrameworkElement el, State st, MouseEventArgs e)
        {
            // The cursor is over an interactive nested child (text selection, hyperlink) — the glow
            // over the whole element would shout over it.
            // Activate(on:false) also fades out its own aura if it is already on.
            if (IsExcluded(e.OriginalSource as DependencyObject, el))
            {
                Activate(el, st, false, e);
                return;
            }
            EnsureAdorner(el, st); // adorner may have been detached (drag-reparenting)
            Activate(el, st, true, e);
        }

        /// <summary>True if the hover source or its parent chain contains an Exclude = true element.
        /// The walk ends on (excluding) the control itself — an element cannot exclude its own hover.</summary>
        private static bool IsExcluded(DependencyObject src, FrameworkElement root)
        {
            // Logical climb too: a wrapper inside text (e.g. a link in an inline flow)
            // is a logical child with null visual parent — a visual walk would end before reaching it.
            var depth = 0;
            // Stops at root, so the element's own Exclude is never consulted. The depth cap bounds
            // the climb at 128 steps. A null source means not excluded.
            for (var n = src; n != null && n != root && depth++ < 128; n = ParentOf(n))
                if (GetExclude(n))
                    return true;
            return false;
        }

        /// <summary>Parent climb common for both trees: visual through VisualTreeHelper,
        /// inline text content (Inline, TextBlock) through ContentOperations/LogicalTreeHelper.</summary>
        private static DependencyObject ParentOf(DependencyObject node)
        {
            try
            {
                // Inline content such as a Run or Hyperlink is a ContentElement with no visual
                // parent, so it needs the content or logical parent instead.
                if (node is System.Windows.Media.Visual || node is System.Windows.Media.Media3D.Visual3D)
                    return VisualTreeHelper.GetParent(node);
                if (node is ContentElement ce)
                    return ContentOperations.GetParent(ce) ?? (ce as FrameworkContentElement)?.Parent;
                return LogicalTreeHelper.GetParent(node);
            }
            catch
            {
                // A failed climb ends the walk and counts as not excluded.
                return null;
            }
        }

        private static void Activate(FrameworkElement el, State st, bool on, MouseEventArgs e)
        {
            if (on)
            {
                EnsureAdorner(el, st);
                // Lift and fade-in run once per hover. Later moves only reposition the aura.
                if (!st.Inside)
                {
                    st.Inside = true;
                    // A negative Y moves the element up by Lift pixels.
                    AnimateLift(st.Lift, -GetLift(el));
                    if (st.Adorner != null)
                    {
                        st.Adorner.RefreshAccent(); // the theme could have changed without a re-entry
                        st.Adorner.BeginAnimation(UIElement.OpacityProperty,
                            new DoubleAnimation(1, TimeSpan.FromMilliseconds(180)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                    }
                    else
                    {
                        // No adorner available — fall back to a drop shadow effect.
                        st.Fallback = true;
                        // ShadowDepth 0 spreads the shadow evenly on all sides. This fallback does
                        // not follow the cursor.
                        el.Effect = new DropShadowEffect { Color = Accent(), BlurRadius = 20, ShadowDepth = 0, Opacity = 0.35 };
                    }
                }
                // e is null after a theme change, so the aura keeps its last position.
                if (st.Adorner != null && e != null)
                {
                    var p = e.GetPosition(el);
                    if (el.ActualWidth > 0 && el.ActualHeight > 0)
                        st.Adorner.MoveTo(Math.Clamp(p.X / el.ActualWidth, 0.03, 0.97), Math.Clamp(p.Y / el.ActualHeight, 0.03, 0.97));
                }
            }
            else if (st.Inside)
            {
                st.Inside = false;
                AnimateLift(st.Lift, 0);
                if (st.Adorner != null)
                {
                    // The adorner is captured because EnsureAdorner may swap st.Adorner before the
                    // fade ends. The check below then leaves a re-entered or replacement aura
                    // visible.
                    var fading = st.Adorner;
                    var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(220));
                    fade.Completed += (_, _) =>
                    {
                        // Hidden after the fade-out, but only if not meanwhile in a new animation chain or removed.
                        if (!st.Inside && st.Adorner == fading)
                            fading.Opacity = 0;
                    };
                    fading.BeginAnimation(UIElement.OpacityProperty, fade);
                }
                else if (st.Fallback)
                {
                    st.Fallback = false;
                    el.Effect = null;
                }
            }
        }
        private static void AnimateLift(TranslateTransform t, double to)
        {
            if (t == null)
                return;
            // No From value is given, so a reversal mid-way continues from the current offset
            // without a jump.
            t.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(to, TimeSpan.FromMilliseconds(190)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }
        private static Color Accent() =>
            (Application.Current?.TryFindResource("Accent") as SolidColorBrush)?.Color ?? Color.FromRgb(0x8F, 0xD8, 0xEC);

        /// <summary>Glow aura: WPF adorner over the element — separate visual tree, so it does not
        /// change the element's own content or effects; the radial gradient is clipped to the
        /// element's bounds with rounded corners.</summary>
        private sealed class GlowAdorner : Adorner
        {
            private readonly double _radius;
            private readonly RadialGradientBrush _brush;
            private readonly RectangleGeometry _clip = new RectangleGeometry();
            public GlowAdorner(UIElement adorned, double radius) : base(adorned)
            {
                _radius = radius;
                var a = Accent();
                _brush = new RadialGradientBrush
                {
                    RadiusX = 0.72,
                    RadiusY = 0.72,
                    Center = new Point(0.5, 0.4),
                    GradientOrigin = new Point(0.5, 0.4),
                };
                // Alpha runs 86 at the centre, 34 halfway out and 0 at the edge (of 255).
                _brush.GradientStops.Add(new GradientStop(Color.FromArgb(86, a.R, a.G, a.B), 0.0));
                _brush.GradientStops.Add(new GradientStop(Color.FromArgb(34, a.R, a.G, a.B), 0.5));
                _brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, a.R, a.G, a.B), 1.0));
            }
            /// <summary>Recreates the gradient stops in the new accent.</summary>
            public void RefreshAccent()
            {
                var a = Accent();
                _brush.GradientStops.Clear();
                _brush.GradientStops.Add(new GradientStop(Color.FromArgb(86, a.R, a.G, a.B), 0.0));
                _brush.GradientStops.Add(new GradientStop(Color.FromArgb(34, a.R, a.G, a.B), 0.5));
                _brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, a.R, a.G, a.B), 1.0));
                InvalidateVisual();
            }
            /// <summary>Cursor position as fraction 0..1 of the element's width/height.</summary>
            public void MoveTo(double cx, double cy)
            {
                _brush.Center = new Point(cx, cy);
                _brush.GradientOrigin = new Point(cx, cy);
                InvalidateVisual();
            }
            protected override void OnRender(DrawingContext dc)
            {
                var rect = new Rect(AdornedElement.RenderSize);
                if (rect.Width <= 0 || rect.Height <= 0)
                    return;
                // Clip to the element's rounded corners (the aura does not spill over the element edge).
                _clip.Rect = rect;
                // The corner radius is read only when the adorner is created. A later Radius
                // change shows only after the adorner is recreated.
                _clip.RadiusX = _radius;
                _clip.RadiusY = _radius;
                dc.PushClip(_clip);
                dc.DrawRectangle(_brush, null, rect);
                dc.Pop();
            }
        }
    }

    /// <summary>
    /// Bar meter: a row of 24 slats, lit in proportion to the value 0–100 with
    /// increasing opacity; the other slats use the Track brush.
    /// </summary>
    public sealed class LinearMeter : FrameworkElement
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double), typeof(LinearMeter),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

        public static readonly DependencyProperty AccentProperty =
            DependencyProperty.Register(nameof(Accent), typeof(Brush), typeof(LinearMeter),
                new FrameworkPropertyMetadata(Brushes.Cyan, FrameworkPropertyMetadataOptions.AffectsRender));
        public Brush Accent { get => (Brush)GetValue(AccentProperty); set => SetValue(AccentProperty, value); }

        public static readonly DependencyProperty TrackProperty =
            DependencyProperty.Register(nameof(Track), typeof(Brush), typeof(LinearMeter),
                new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromArgb(36, 255, 255, 255)),
                    FrameworkPropertyMetadataOptions.AffectsRender));
        public Brush Track { get => (Brush)GetValue(TrackProperty); set => SetValue(TrackProperty, value); }

        protected override void OnRender(DrawingContext dc)
        {
            var w = ActualWidth;
            var h = ActualHeight;
            if (w < 10 || h < 2)
                return;
            const int bars = 24;
            const double gap = 2.2;
            // Example: w = 200 gives (200 − 2.2 × 23) / 24 = 149.4 / 24 ≈ 6.2 per slat. Below
            // about 69.8 wide the slats would be thinner than 0.8, so nothing is drawn.
            var barWidth = (w - gap * (bars - 1)) / bars;
            if (barWidth < 0.8)
                return;
            var v = Math.Clamp(Value, 0, 100);
            // Rounds to the nearest whole slat. For example, Value 50 lights 12 of 24, Value 2
            // gives 0.48 and lights none, and Value 3 gives 0.72 and lights one. Value is only
            // clamped here, so the stored property may lie outside 0–100.
            var lit = (int)Math.Round(bars * v / 100.0);
            // The corner radius is capped at half the height so the rounding fits short slats.
            var radius = Math.Min(1.8, h / 2);
            for (var i = 0; i < bars; i++)
            {
                var x = i * (barWidth + gap);
                var rect = new Rect(x, 0, barWidth, h);
                // Lit slats ramp from 0.45 opacity at slat 0 to 1.0 at slat 23 (0.45 + 0.55 ×
                // 23/23). Brushes that are not SolidColorBrush come back unchanged, so they get no
                // ramp.
                var brush = i < lit ? WithOpacity(Accent, 0.45 + 0.55 * i / (bars - 1)) : Track;
                dc.DrawRoundedRectangle(brush, null, rect, radius, radius);
            }
        }

        // Accent may be a frozen shared resource — for opacity a frozen clone is used
        // instead of changing the shared brush.
        private static Brush WithOpacity(Brush brush, double opacity)
        {
            if (brush is SolidColorBrush scb)
            {
                // A new frozen clone is made per lit slat on every render, leaving the Accent
                // brush untouched.
                var clone = scb.Clone();
                clone.Opacity = opacity;
                clone.Freeze();
                return clone;
            }
            return brush;
        }
    }
}
