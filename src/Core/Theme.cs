/*
 * Builds and switches the application's colour palette at run time and remembers the choice in a
 * small JSON settings file. Apply resolves a theme id, loads the Light or Dark palette XAML,
 * builds a computed overlay of colours and brushes with BuildOverlay, and copies both, in that
 * order, into one merged dictionary at application level through CopyPalette. CopyPalette
 * recolours existing brush instances in place where it can, and records which resource key each
 * brush came from so RebindBrushes can later walk a visual tree and replace brushes set directly
 * on elements. LoadSavedState reads back what Save writes, and Changed fires after each Apply that
 * finds a running Application and after each real change of the motion setting.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System;

namespace Obtetec.Core
{
    // Switchable dark/light palettes. Because the XAML references brushes
    // dynamically (DynamicResource), swapping the palette merged-dictionary
    // re-colours EVERY surface live.
    public static class Theme
    {
        /// <summary>
        /// Relative URIs of the two base palettes; Apply loads exactly one of them on each call,
        /// chosen by the dark flag.
        /// </summary>
        private const string LightUri = "Palettes/Light.xaml";
        private const string DarkUri = "Palettes/Dark.xaml";
        // The palette dictionary created by Apply when none was merged; it has no Source.
        private static ResourceDictionary? CreatedPalette;
        /// <summary>
        /// Holds the id returned by ThemeCatalog.Get rather than the raw id passed to Apply, and is
        /// updated even when no Application is running.
        /// </summary>
        public static string CurrentId { get; private set; } = ThemeCatalog.DefaultId;

        /// <summary>
        /// A non-blank OBTETEC_DATA_DIR overrides the per-user application data folder. Whitespace
        /// counts as unset.
        /// </summary>
        static string DataDir
        {
            get
            {
                string d = Environment.GetEnvironmentVariable("OBTETEC_DATA_DIR");
                return !string.IsNullOrWhiteSpace(d) ? d
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
            }
        }
        /// <summary>
        /// Recomputed on every access, so a change to the environment variable takes effect on the
        /// next load or save.
        /// </summary>
        static string SettingsFile => Path.Combine(DataDir, "settings.json");

        /// <summary>
        /// Looked up in the catalog on each read rather than cached.
        /// </summary>
        public static string CurrentName => ThemeCatalog.Get(CurrentId).Name;
        /// <summary>
        /// Set by Apply before the Application check, so it reflects the last request even when no
        /// palette was actually changed.
        /// </summary>
        public static bool IsDark { get; private set; }
        public static bool ReduceMotion { get; private set; }

        // Counters describing how the last theme switch landed: frozen brushes
        // replaced outright versus mutable brushes recoloured in place.
        public static int FrozenSwaps { get; private set; }
        /// <summary>
        /// Both are reset at the start of each Apply that reaches the palette; gradient brushes,
        /// whether replaced or given new stops, are counted by neither.
        /// </summary>
        public static int MutableInPlace { get; private set; }

        /// <summary>
        /// Handlers run synchronously on the caller's thread, after any settings save has been
        /// attempted.
        /// </summary>
        public static event Action? Changed;

        /// <summary>
        /// Reads the saved theme, dark flag and reduced-motion flag without applying them; callers
        /// pass the result to Apply and SetReduceMotion themselves. A missing file, unreadable JSON
        /// or any exception leaves the defaults (catalog default id, light, full motion) for
        /// whatever had not been read yet.
        /// </summary>
        public static (string id, bool dark, bool reduced) LoadSavedState()
        {
            string id = ThemeCatalog.DefaultId;
            bool dark = false;
            bool reduced = false;
            try
            {
                if (File.Exists(SettingsFile))
                {
                    // Parsed as a loose key-to-element map, so unknown keys are ignored and each
                    // known key is type-checked on its own.
                    var d = JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, JsonElement>>(File.ReadAllText(SettingsFile));
                    if (d != null)
                    {
                        // A string id is normalised through the catalog; a value of any other JSON
                        // kind keeps the default.
                        if (d.TryGetValue("theme", out var t) && t.ValueKind == JsonValueKind.String)
                            id = ThemeCatalog.Get(t.GetString() ?? id).Id;
                        // Only JSON true or false count: {"dark":"yes"} or {"dark":1} leaves dark
                        // false.
                        if (d.TryGetValue("dark", out var k) && k.ValueKind is JsonValueKind.True or JsonValueKind.False)
                            dark = k.GetBoolean();
                        if (d.TryGetValue("reduceMotion", out var r) && r.ValueKind is JsonValueKind.True or JsonValueKind.False)
                            reduced = r.GetBoolean();
                    }
                }
            }
            catch { }
            return (id, dark, reduced);
        }

        /// <summary>
        /// For callers that only need the dark flag; the theme and motion values are discarded.
        /// </summary>
        public static bool LoadSaved()
        {
            return LoadSavedState().dark;
        }

        /// <summary>
        /// Re-applies the current theme id with a new dark flag.
        /// </summary>
        public static void Apply(bool dark, bool persist = true)
        {
            Apply(CurrentId, dark, persist);
        }

        /// <summary>
        /// Records the resolved id and dark flag first, then rebuilds the palette only when an
        /// Application exists; without one it returns before saving or raising Changed.
        /// </summary>
        public static void Apply(string id, bool dark, bool persist = true)
        {
            var spec = ThemeCatalog.Get(id);
            CurrentId = spec.Id;
            IsDark = dark;

            var app = Application.Current;
            if (app == null) return;

            // Counters describing how this swap landed a new palette.
            FrozenSwaps = 0;
            MutableInPlace = 0;

            // Setting Source loads the Light or Dark XAML at once; this dictionary is only read
            // from, never merged itself.
            var src = new ResourceDictionary { Source = new Uri(dark ? DarkUri : LightUri, UriKind.Relative) };
            var merged = BuildOverlay(spec, dark);
            var dictionaries = app.Resources.MergedDictionaries;
            // Finds the palette slot: the dictionary this class created earlier, or one merged
            // from markup whose Source mentions "Palettes/" in any letter case.
            var palette = System.Linq.Enumerable.FirstOrDefault(dictionaries, d => ReferenceEquals(d, CreatedPalette) ||
                (d.Source?.OriginalString ?? "").Contains("Palettes/", StringComparison.OrdinalIgnoreCase));
            // First run with no palette merged: a fresh dictionary receives copies of the base and
            // overlay entries and goes in at index 0, so any later merged dictionary defining the
            // same key still takes precedence over it.
            if (palette == null)
            {
                palette = new ResourceDictionary();
                CreatedPalette = palette;
                CopyPalette(palette, src);
                CopyPalette(palette, merged);
                dictionaries.Insert(0, palette);
            }
            else
            {
                // Base palette first, overlay second: for a key present in both, the overlay's
                // value is the one left behind.
                CopyPalette(palette, src);
                CopyPalette(palette, merged);
            }
            // Apply saves and notifies even when neither id nor mode changed.
            if (persist) Save();
            Changed?.Invoke();
        }

        /// <summary>
        /// Unlike Apply, an unchanged value is a no-op: no save and no Changed event.
        /// </summary>
        public static void SetReduceMotion(bool value, bool persist = true)
        {
            if (ReduceMotion == value) return;
            ReduceMotion = value;
            if (persist) Save();
            Changed?.Invoke();
        }

        /// <summary>
        /// Keeps the current theme id, flips the mode and persists.
        /// </summary>
        public static void Toggle() => Apply(!IsDark);

        // Remembers the resource key each palette brush was registered under, so
        // RebindBrushes can replace locally set brushes with the current ones.
        private static void RegisterBrush(object? value, string key)
        {
            // A later registration overwrites an earlier one, so a brush instance reused under
            // several keys maps to the last key copied.
            if (value is Brush b) BrushKeys[b] = key;
        }

        /// <summary>
        /// Keyed by brush instance, since DependencyObject compares by reference; entries
        /// accumulate across switches, so brushes from earlier palettes still map to their key.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Brush, string> BrushKeys = new();

        /// <summary>
        /// Depth-first walk of the visual tree from root using an explicit stack, replacing palette
        /// brushes set directly on elements with the brush now registered under the same key. A
        /// local value holds a brush instance rather than a resource reference, so a frozen brush
        /// replaced by CopyPalette would otherwise keep its old colour. Only visual children are
        /// visited.
        /// </summary>
        public static void RebindBrushes(DependencyObject? root)
        {
            // Nothing to rebind before any palette has been copied.
            if (root == null || BrushKeys.Count == 0) return;
            var app = Application.Current;
            if (app == null) return;

            var stack = new System.Collections.Generic.Stack<DependencyObject>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                // TextElement's brush properties are attached, so they are checked on every node,
                // not only on text elements.
                Swap(node, System.Windows.Documents.TextElement.ForegroundProperty, app);
                Swap(node, System.Windows.Documents.TextElement.BackgroundProperty, app);
                if (node is System.Windows.Controls.Control)
                {
                    Swap(node, System.Windows.Controls.Control.ForegroundProperty, app);
                    Swap(node, System.Windows.Controls.Control.BackgroundProperty, app);
                    Swap(node, System.Windows.Controls.Control.BorderBrushProperty, app);
                }
                if (node is System.Windows.Controls.Panel)
                    Swap(node, System.Windows.Controls.Panel.BackgroundProperty, app);
                if (node is System.Windows.Controls.Border)
                {
                    Swap(node, System.Windows.Controls.Border.BackgroundProperty, app);
                    Swap(node, System.Windows.Controls.Border.BorderBrushProperty, app);
                }
                if (node is System.Windows.Shapes.Shape)
                {
                    Swap(node, System.Windows.Shapes.Shape.FillProperty, app);
                    Swap(node, System.Windows.Shapes.Shape.StrokeProperty, app);
                }
                // Children are pushed in order and so popped in reverse; visiting order does not
                // affect the result.
                int children = System.Windows.Media.VisualTreeHelper.GetChildrenCount(node);
                for (int i = 0; i < children; i++) stack.Push(System.Windows.Media.VisualTreeHelper.GetChild(node, i));
            }
        }

        private static void Swap(DependencyObject node, DependencyProperty dp, Application app)
        {
            // For unset or bound properties ReadLocalValue yields the unset marker or a binding
            // expression rather than a Brush, so only brushes assigned directly are touched.
            if (node.ReadLocalValue(dp) is not Brush b) return;
            // Brushes that never passed through CopyPalette are left alone.
            if (!BrushKeys.TryGetValue(b, out var key)) return;
            // Resolved from application resources; when the key still names the same instance (a
            // brush recoloured in place) nothing is written.
            if (app.TryFindResource(key) is Brush nb && nb != b) node.SetValue(dp, nb);
        }

        /// <summary>
        /// Merges src into target key by key, keeping existing brush instances where possible so
        /// everything already holding them recolours without being rebound.
        /// </summary>
        private static void CopyPalette(ResourceDictionary target, ResourceDictionary src)
        {
            foreach (var key in src.Keys)
            {
                var incoming = src[key];
                if (key is string skey)
                {
                    // Both the incoming and the current brush are registered under the key, so
                    // RebindBrushes recognises a local value whichever of the two instances it
                    // holds.
                    RegisterBrush(incoming, skey);
                    if (target.Contains(key)) RegisterBrush(target[key], skey);
                }
                // A key the target lacks is simply added with the incoming value.
                if (!target.Contains(key))
                {
                    target[key] = incoming;
                    continue;
                }
                var existing = target[key];
                if (existing is SolidColorBrush scb && incoming is SolidColorBrush inc)
                {
                    // A frozen brush cannot change colour, so the entry is replaced;
                    // DynamicResource users follow, while locally set copies need RebindBrushes.
                    if (scb.IsFrozen)
                    {
                        target[key] = inc;
                        FrozenSwaps++;
                        continue;
                    }
                    // A mutable brush keeps its identity and only takes the new colour; it is
                    // counted even when the colour was already equal.
                    if (scb.Color != inc.Color) scb.Color = inc.Color;
                    MutableInPlace++;
                    continue;
                }
                if (existing is GradientBrush gb && incoming is GradientBrush g)
                {
                    // A frozen gradient, such as SplashAura, is replaced outright.
                    if (gb.IsFrozen)
                    {
                        target[key] = g;
                        continue;
                    }
                    // Stops are copied into fresh GradientStop objects so the incoming brush's
                    // stop collection is not shared with the kept one.
                    gb.GradientStops = new GradientStopCollection(System.Linq.Enumerable.Select(
                        g.GradientStops, s => new GradientStop(s.Color, s.Offset)));
                    continue;
                }
                // Anything else, including the "C."-prefixed Color values and a key whose brush
                // type changed (SplashWordmark moving between gradient and solid), is overwritten
                // with the incoming value.
                if ((existing is Color && incoming is Color) ||
                    existing is Brush && incoming is Brush)
                    target[key] = incoming;
                else target[key] = incoming;
            }
        }

        /// <summary>
        /// Builds the overlay merged last over the Light/Dark palette.
        ///
        /// Two parallel key sets coexist: colours under a "C." prefix and
        /// brushes under the plain key names.
        /// </summary>
        private static ResourceDictionary BuildOverlay(ThemeSpec spec, bool dark)
        {
            // Seed strings from the spec are parsed once; most colours below are mixed from these
            // nine.
            var seed = spec.Seed(dark);
            var accent = ThemeSpec.Parse(seed.Accent);
            var accent2 = ThemeSpec.Parse(seed.Accent2);
            var surface = ThemeSpec.Parse(seed.Surface);
            var surface2 = ThemeSpec.Parse(seed.Surface2);
            var chrome = ThemeSpec.Parse(seed.Chrome);
            var line = ThemeSpec.Parse(seed.Line);
            var ink = ThemeSpec.Parse(seed.Ink);
            var inkSoft = ThemeSpec.Parse(seed.Soft);
            var buttonInk = ThemeSpec.Parse(seed.ButtonInk);

            // A light canvas blends chrome toward surface2 and then adds a trace of accent; dark
            // mode uses the seeds directly.
            var canvasTop = dark
                ? surface
                : Mix(Mix(chrome, surface2, 0.22), accent, 0.045);
            var canvasBottom = dark
                ? chrome
                : Mix(Mix(surface2, accent, 0.085), chrome, 0.18);
            // Light surfaces are pulled toward white and dark ones toward ink; for example a light
            // surface red channel of 55 under Mix(surface, White, 0.9) becomes 55 + 200 × 0.9 =
            // 235.
            var raised = dark ? Mix(surface2, ink, 0.085) : Mix(surface2, Colors.White, 0.78);
            var tintedSurface = dark ? Mix(surface, ink, 0.055) : Mix(surface, Colors.White, 0.9);
            var lowestRaised = dark ? Mix(tintedSurface, ink, 0.035) : Colors.White;
            var sunken = dark ? Mix(surface, Colors.Black, 0.45) : Mix(surface2, line, 0.16);
            var edgeSeed = dark ? Mix(line, ink, 0.34) : Mix(line, ink, 0.4);
            var edgeStrongSeed = dark ? Mix(line, ink, 0.55) : Mix(line, ink, 0.58);
            var edge = dark ? Mix(line, ink, 0.24) : Mix(line, ink, 0.34);
            var edgeStrong = dark ? Mix(line, ink, 0.42) : Mix(line, ink, 0.48);
            var inkFaint = Mix(inkSoft, canvasTop, dark ? 0.3 : 0.18);
            var hover = dark ? Mix(raised, ink, 0.08) : Mix(raised, Colors.White, 0.55);
            var pressed = dark ? Mix(raised, ink, 0.14) : Mix(raised, edgeSeed, 0.1);
            // Status colours are fixed per mode rather than derived from the theme's seed.
            var ok = dark ? ThemeSpec.Parse("#6FD3A6") : ThemeSpec.Parse("#146B45");
            var danger = dark ? ThemeSpec.Parse("#E2907F") : ThemeSpec.Parse("#A32F22");

            var d = new ResourceDictionary();
            // C stores a Color under a "C."-prefixed key; B stores a new unfrozen SolidColorBrush
            // under the plain key, which CopyPalette can later recolour in place.
            void C(string key, Color value) => d["C." + key] = value;
            void B(string key, Color value) => d[key] = new SolidColorBrush(value);
            C("CanvasTop", canvasTop);
            C("Diag", dark ? Color.FromArgb(0, 255, 255, 255) : Color.FromArgb(20, 255, 255, 255));
            C("CanvasBottom", canvasBottom);
            // Alpha is set last with WithAlpha, replacing whatever alpha the mix produced.
            C("Surface", WithAlpha(tintedSurface, dark ? (byte)236 : (byte)252));
            C("SurfaceSolid", lowestRaised);
            C("CardTop", raised);
            C("CardBottom", tintedSurface);
            C("SurfaceAlt", WithAlpha(raised, dark ? (byte)232 : (byte)250));
            C("Sunken", WithAlpha(sunken, dark ? (byte)238 : (byte)248));
            C("Line", WithAlpha(edgeSeed, dark ? (byte)168 : (byte)255));
            C("LineStrong", WithAlpha(edgeStrongSeed, dark ? (byte)208 : (byte)255));
            C("Edge", edge);
            C("EdgeStrong", edgeStrong);
            C("Ink", ink);
            C("InkSoft", inkSoft);
            C("InkFaint", inkFaint);
            C("InkHover", dark ? Mix(ink, canvasTop, 0.82) : Mix(ink, canvasTop, 0.86));
            C("Ok", ok);
            C("Danger", danger);
            C("Hover", WithAlpha(hover, dark ? (byte)184 : (byte)238));
            C("Pressed", WithAlpha(pressed, dark ? (byte)192 : (byte)235));
            C("BtnBg", ink);
            C("BtnFg", buttonInk);
            C("OnInk", buttonInk);
            C("PillOverlay", dark ? Color.FromArgb(38, 255, 255, 255) : Color.FromArgb(38, 255, 255, 255));
            C("PillLine", Color.FromArgb(51, 255, 255, 255));
            C("MeterTrack", WithAlpha(edgeSeed, dark ? (byte)160 : (byte)208));
            C("Shade", canvasBottom);
            C("Grid", WithAlpha(accent, dark ? (byte)20 : (byte)14));
            C("Accent", accent);
            C("Accent2", accent2);
            C("AccentSoft", WithAlpha(accent, dark ? (byte)42 : (byte)31));
            C("Glow", WithAlpha(accent, dark ? (byte)51 : (byte)42));
            C("Aura", WithAlpha(accent, dark ? (byte)30 : (byte)28));
            C("Aura2", WithAlpha(accent2, dark ? (byte)23 : (byte)22));
            C("Vignette", dark ? Color.FromArgb(77, 0, 0, 0) : Color.FromArgb(24, 11, 14, 20));

            d["SplashScrim"] = new SolidColorBrush(dark
                ? Color.FromArgb(166, 2, 6, 10)
                : Color.FromArgb(134, 247, 251, 254));
            var aura = new RadialGradientBrush { Center = new System.Windows.Point(0.5, 0.15), GradientOrigin = new System.Windows.Point(0.5, 0.15), RadiusX = 0.82, RadiusY = 0.62 };
            aura.GradientStops.Add(new GradientStop(WithAlpha(accent, dark ? (byte)61 : (byte)32), 0));
            aura.GradientStops.Add(new GradientStop(WithAlpha(accent, dark ? (byte)22 : (byte)12), 0.48));
            aura.GradientStops.Add(new GradientStop(WithAlpha(accent, 0), 1));
            // Frozen, so on the next switch CopyPalette replaces this entry rather than editing
            // its stops.
            aura.Freeze();
            d["SplashAura"] = aura;
            var vignette = new RadialGradientBrush { Center = new System.Windows.Point(0.5, 0.42), GradientOrigin = new System.Windows.Point(0.5, 0.42), RadiusX = 0.86, RadiusY = 0.86 };
            vignette.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.30));
            vignette.GradientStops.Add(new GradientStop(Color.FromArgb(dark ? (byte)102 : (byte)16, 0, 0, 0), 0.78));
            vignette.GradientStops.Add(new GradientStop(Color.FromArgb(dark ? (byte)184 : (byte)40, 0, 0, 0), 1));
            vignette.Freeze();
            d["SplashVignette"] = vignette;
            // Brushes for the translucent variants read back the "C." colour just stored, so brush
            // and colour keys carry identical values, alpha included.
            B("Surface", (Color)d["C.Surface"]);
            B("SurfaceSolid", lowestRaised);
            B("Sunken", (Color)d["C.Sunken"]);
            B("Line", (Color)d["C.Line"]);
            B("LineStrong", (Color)d["C.LineStrong"]);
            B("Edge", edge);
            B("EdgeStrong", edgeStrong);
            B("Ink", ink);
            B("InkSoft", inkSoft);
            B("InkFaint", inkFaint);
            B("InkHover", (Color)d["C.InkHover"]);
            B("Ok", ok);
            B("Danger", danger);
            B("Hover", (Color)d["C.Hover"]);
            B("Pressed", (Color)d["C.Pressed"]);
            B("BtnBg", ink);
            B("BtnFg", buttonInk);
            B("OnInk", buttonInk);
            B("PillOverlay", (Color)d["C.PillOverlay"]);
            B("PillLine", (Color)d["C.PillLine"]);
            B("MeterTrack", (Color)d["C.MeterTrack"]);
            B("Shade", canvasBottom);
            // Here the brush key differs from its colour key: C.Grid becomes GridLine, and below
            // C.Glow becomes GlowColor.
            B("GridLine", (Color)d["C.Grid"]);
            B("Accent", accent);
            B("Accent2", accent2);
            B("AccentSoft", (Color)d["C.AccentSoft"]);
            B("Aura", (Color)d["C.Aura"]);
            B("Aura2", (Color)d["C.Aura2"]);
            B("GlowColor", (Color)d["C.Glow"]);
            // Diagonal gradient from canvasTop at the top-left corner to canvasBottom at the
            // bottom edge, 35% of the way across.
            d["Canvas"] = new LinearGradientBrush(canvasTop, canvasBottom,
                new System.Windows.Point(0, 0), new System.Windows.Point(0.35, 1));

            // Builds an unfrozen top-left to bottom-right gradient from (colour, offset) pairs in
            // the order given; being mutable, its stops are replaced in place on later switches.
            void Stops(string key, params (Color, double)[] stops)
            {
                var g = new LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(1, 1) };
                foreach (var (c, o) in stops) g.GradientStops.Add(new GradientStop(c, o));
                d[key] = g;
            }
            Stops("HeaderDeckFill",
                (WithAlpha(raised, dark ? (byte)236 : (byte)248), 0),
                (WithAlpha(tintedSurface, dark ? (byte)226 : (byte)242), 0.46),
                (WithAlpha(raised, dark ? (byte)230 : (byte)246), 1));
            Stops("NavDeckFill",
                (WithAlpha(raised, dark ? (byte)244 : (byte)252), 0),
                (WithAlpha(tintedSurface, dark ? (byte)238 : (byte)248), 0.46),
                (WithAlpha(raised, dark ? (byte)242 : (byte)250), 1));
            Stops("ChromeFill",
                (WithAlpha(raised, dark ? (byte)248 : (byte)254), 0),
                (WithAlpha(tintedSurface, dark ? (byte)246 : (byte)252), 0.46),
                (WithAlpha(raised, dark ? (byte)247 : (byte)254), 1));
            Stops("ChromeLine",
                (WithAlpha(edgeStrong, dark ? (byte)112 : (byte)176), 0),
                (WithAlpha(Mix(accent, edgeStrong, 0.28), dark ? (byte)176 : (byte)224), 0.55),
                (WithAlpha(edgeStrong, dark ? (byte)80 : (byte)144), 1));
            Stops("HeaderLine",
                (WithAlpha(edgeStrong, dark ? (byte)112 : (byte)176), 0),
                (WithAlpha(Mix(accent, edgeStrong, 0.28), dark ? (byte)176 : (byte)224), 0.55),
                (WithAlpha(edgeStrong, dark ? (byte)80 : (byte)144), 1));
            B("HeaderLine", edge);
            // Starts with accent at alpha 51 (20%), fades to transparent by offset 0.055, then
            // runs opaque from canvasTop to canvasBottom.
            Stops("PageBandFill",
                (WithAlpha(accent, 51), 0),
                (Colors.Transparent, 0.055),
                (WithAlpha(canvasTop, 255), 0.55),
                (WithAlpha(canvasBottom, 255), 1));
            Stops("HeroFill",
                (WithAlpha(raised, dark ? (byte)236 : (byte)248), 0),
                (WithAlpha(tintedSurface, dark ? (byte)232 : (byte)242), 0.62),
                (WithAlpha(canvasBottom, dark ? (byte)230 : (byte)224), 1));
            var cardFill = dark
                ? Mix(Mix(raised, accent, 0.16), Colors.White, 0.025)
                : Mix(Mix(Colors.White, surface2, 0.10), accent, 0.055);
            d["CardFill"] = new SolidColorBrush(WithAlpha(cardFill, dark ? (byte)140 : (byte)190));
            d["HeaderFill"] = new SolidColorBrush(WithAlpha(cardFill, dark ? (byte)148 : (byte)200));
            // The glass keys hold the same brush instances, so recolouring CardFill in place also
            // recolours CardFillGlass, and likewise for HeaderFill.
            d["CardFillGlass"] = d["CardFill"];
            d["HeaderFillGlass"] = d["HeaderFill"];
            Stops("AccentGrad", (accent, 0), (accent2, 1));
            B("CardLine", edge);
            // Horizontal rail, transparent at both ends and tinted toward the accent near the
            // middle.
            var topRail = new LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(1, 0) };
            topRail.GradientStops.Add(new GradientStop(WithAlpha(edgeStrong, 0), 0));
            topRail.GradientStops.Add(new GradientStop(WithAlpha(edgeStrong, dark ? (byte)200 : (byte)184), 0.06));
            topRail.GradientStops.Add(new GradientStop(WithAlpha(Mix(edgeStrong, accent, 0.45), dark ? (byte)224 : (byte)200), 0.56));
            topRail.GradientStops.Add(new GradientStop(WithAlpha(edgeStrong, dark ? (byte)80 : (byte)56), 0.94));
            topRail.GradientStops.Add(new GradientStop(WithAlpha(edgeStrong, 0), 1));
            d["TopRail"] = topRail;
            var topRailAccent = new LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(1, 0) };
            topRailAccent.GradientStops.Add(new GradientStop(WithAlpha(accent, 0), 0));
            topRailAccent.GradientStops.Add(new GradientStop(WithAlpha(accent, dark ? (byte)224 : (byte)208), 0.05));
            topRailAccent.GradientStops.Add(new GradientStop(WithAlpha(accent2, dark ? (byte)208 : (byte)192), 0.58));
            topRailAccent.GradientStops.Add(new GradientStop(WithAlpha(accent, dark ? (byte)64 : (byte)48), 0.95));
            topRailAccent.GradientStops.Add(new GradientStop(WithAlpha(accent, 0), 1));
            d["TopRailAccent"] = topRailAccent;
            d["HeroEdge"] = new SolidColorBrush(WithAlpha(accent, dark ? (byte)128 : (byte)128));
            d["AccentTint"] = new SolidColorBrush(Mix(accent, raised, dark ? 0.84 : 0.92));
            d["IconBg"] = new SolidColorBrush(WithAlpha(accent, dark ? (byte)36 : (byte)26));
            d["IconLine"] = new SolidColorBrush(WithAlpha(accent, 102));
            d["NavSelBg"] = new SolidColorBrush(dark ? Mix(raised, accent, 0.18) : Mix(raised, accent, 0.06));
            d["AccountWash"] = new SolidColorBrush(dark ? Mix(raised, accent, 0.16) : Mix(Colors.White, accent, 0.085));
            d["AccountWashHover"] = new SolidColorBrush(dark ? Mix(raised, accent, 0.24) : Mix(Colors.White, accent, 0.13));
            d["NavSelFg"] = new SolidColorBrush(ink);
            d["NavSelLine"] = new SolidColorBrush(WithAlpha(accent, 224));
            var wmMetal = new LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(0, 1) };
            wmMetal.GradientStops.Add(new GradientStop(ink, 0));
            wmMetal.GradientStops.Add(new GradientStop(inkSoft, 0.5));
            wmMetal.GradientStops.Add(new GradientStop(edgeStrong, 1));
            d["WmMetal"] = wmMetal;
            // Dark mode shares the WmMetal instance while light mode uses a solid ink brush, so a
            // mode switch changes this entry's brush type.
            d["SplashWordmark"] = dark ? wmMetal : new SolidColorBrush(ink);
            d["WmSheenBrush"] = new SolidColorBrush(Colors.White);
            d["WmHaloBrush"] = new SolidColorBrush(accent);
            d["WmDepthDeepBrush"] = new SolidColorBrush(dark ? Mix(accent, Colors.Black, 0.66) : Mix(accent, Colors.White, 0.55));
            d["WmDepthMidBrush"] = new SolidColorBrush(dark ? Mix(accent, Colors.Black, 0.38) : Mix(accent, Colors.White, 0.72));
            d["WmDepthFarBrush"] = new SolidColorBrush(dark ? Mix(chrome, Colors.Black, 0.6) : Mix(accent, Colors.White, 0.25));
            d["WmBevelBrush"] = new SolidColorBrush(Colors.White);

            return d;
        }

        /// <summary>
        /// Linear interpolation of all four channels with t clamped to 0..1, rounded by
        /// Math.Round's default to-even rule; Mix(Black, White, 0.25) gives RGB 64 from 63.75, with
        /// alpha staying 255.
        /// </summary>
        private static Color Mix(Color a, Color b, double t)
        {
            t = Math.Clamp(t, 0, 1);
            return Color.FromArgb(
                (byte)Math.Round(a.A + (b.A - a.A) * t),
                (byte)Math.Round(a.R + (b.R - a.R) * t),
                (byte)Math.Round(a.G + (b.G - a.G) * t),
                (byte)Math.Round(a.B + (b.B - a.B) * t));
        }

        /// <summary>
        /// Keeps RGB and replaces alpha; alpha 51 on any colour gives 20% opacity.
        /// </summary>
        private static Color WithAlpha(Color color, byte alpha)
        {
            return Color.FromArgb(alpha, color.R, color.G, color.B);
        }

        /// <summary>
        /// Writes the same three keys LoadSavedState reads, creating the data folder first; any I/O
        /// or serialisation failure is swallowed, so the setting simply does not persist.
        /// </summary>
        private static void Save()
        {
            try
            {
                var dir = Path.GetDirectoryName(SettingsFile);
                if (dir != null) Directory.CreateDirectory(dir);
                File.WriteAllText(SettingsFile, JsonSerializer.Serialize(new System.Collections.Generic.Dictionary<string, object?>
                {
                    ["theme"] = CurrentId,
                    ["dark"] = IsDark,
                    ["reduceMotion"] = ReduceMotion,
                }));
            }
            catch { }
        }
    }
}
