using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Obtetec.Controls;
using Obtetec.Core;
using WinApplication = System.Windows.Application;
using WinPoint = System.Windows.Point;

namespace Obtetec.Views;

public partial class IccPage {
    private readonly IccState _state;
    private IccPreset _selected;
    private string _scene = "outdoor";
    private BitmapSource _outdoorPreview, _indoorPreview;
    private BitmapSource _outdoorLive, _indoorLive;
    private BitmapSource _thumbOutdoor, _thumbIndoor;
    private BitmapSource _afterOutdoor, _afterIndoor;
    private int _channel = 0;
    private int _previewVersion;
    private readonly DispatcherTimer _renderTimer = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
    private readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private bool _loaded, _suppress, _dirty;
    private bool _curveManual;
    private bool _previewBusy, _previewDirty;
    private List<IccPreset> _presets = [];
    private readonly Dictionary<string, BitmapSource> _thumbCache = [];
    private double _presetCardWidth = 184d;

    public IccPage() {
        InitializeComponent();
        _state = IccStore.Load();
        _presets = LoadPresetList();
        // Each tick stops its own timer, so both timers act as one-shot delays.
        _renderTimer.Tick += (_, _) => { _renderTimer.Stop(); RefreshPreview(); };
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); SaveState(); };
        WorkshopCurve.PointsChanged += CurveChanged;
        WorkshopCurve.SetPoints(_state.Edit.Master, 0);
        // Shows the full path when one is known, otherwise the executable name.
        GameExeBox.Text = string.IsNullOrWhiteSpace(_state.TargetPath) ? _state.TargetExe : _state.TargetPath;
        OnlyGameSwitch.IsChecked = _state.OnlyGame;
        _selected = IccCatalog.Find(_presets, _state.SelectedPresetId);
        if (_selected != null) {
            // External presets carry no parsed curve, so editing starts from neutral. Other
            // presets are cloned so that edits never change the catalog entry.
            _state.Edit = _selected.IsExternal ? IccSettings.Neutral() : _selected.Settings.Clone();
            _state.SelectedPresetId = _selected.Id;
        }
        LoadImages();
        RebuildPresetCards();
        SyncControlsFromState();
        // Edit may have been replaced just above, so the curve editor is loaded again from the
        // current state.
        WorkshopCurve.SetPoints(_state.Edit.Master, _channel);
        SetTab(CenterPanel);
        // Must be set before RefreshPreview, which returns early while _loaded is false.
        _loaded = true;
        RefreshPreview();
        UpdateStatusUi();
        Loaded += (_, _) => {
            // Deferred to Loaded priority so that the scroll happens after the first layout pass.
            Dispatcher.BeginInvoke(new Action(() => PresetScroll.ScrollToTop()), DispatcherPriority.Loaded);
            // These are static events. Subscribing on Loaded and unsubscribing on Unloaded keeps
            // them from holding a detached page.
            IccDisplay.Changed += OnDisplayChanged;
            Theme.Changed += OnThemeChanged;
            UpdateStatusUi();
        };
        Unloaded += (_, _) => {
            IccDisplay.Changed -= OnDisplayChanged;
            Theme.Changed -= OnThemeChanged;
        };
    }

    private List<IccPreset> LoadPresetList() {
        var list = IccCatalog.BuiltIn();
        // Imported entries whose file no longer exists are skipped. The Id combines a prefix with
        // the file path, which gives one Id per file.
        foreach (var ext in _state.Imported)
            if (System.IO.File.Exists(ext.Path))
                list.Add(new IccPreset { Id = "ext:" + ext.Path, Name = ext.Name, Category = "基础", Series = "外部", Scene = "通用", Tag = "外部", Desc = "来自 Windows 颜色管理的外部 ICC，软件内只入库，不做曲线解析。", BuiltIn = false, ExternalPath = ext.Path, Settings = IccSettings.Neutral() });
        foreach (var custom in _state.Custom)
            list.Add(new IccPreset { Id = custom.Id, Name = custom.Name, Category = custom.Category, Series = custom.Series, Scene = custom.Scene, Tag = custom.Tag, Desc = custom.Desc, BuiltIn = false, Settings = custom.Settings.Clone() });
        return list;
    }

    /// <summary>
    /// Three sizes of each scene: 1180 px for the full preview, 760 px for the live stages and 240
    /// px for the thumbnails.
    /// </summary>
    private void LoadImages() {
        _outdoorPreview = IccImage.LoadResource("space-outdoor.jpg", 1180);
        _indoorPreview = IccImage.LoadResource("space-indoor.jpg", 1180);
        _outdoorLive = IccImage.LoadResource("space-outdoor.jpg", 760);
        _indoorLive = IccImage.LoadResource("space-indoor.jpg", 760);
        _thumbOutdoor = IccImage.LoadResource("space-outdoor.jpg", 240);
        _thumbIndoor = IccImage.LoadResource("space-indoor.jpg", 240);
        CenterStage.RawSource = _outdoorLive;
        WorkshopStage.RawSource = _outdoorLive;
        CenterStage.AfterSource = null;
        WorkshopStage.AfterSource = null;
    }

    private void RebuildPresetCards() {
        PresetPanel.Children.Clear();
        // Keeps Preset_Checked from treating the rebuilt selection as a user choice.
        _suppress = true;
        foreach (var preset in _presets) {
            // The card height is always 0.45 × width. FitPresetCards keeps the same ratio.
            var card = new RadioButton { Style = (Style)FindResource("IccCard"), Tag = preset, GroupName = "IccPresetGroup", Content = BuildPresetContent(preset), IsChecked = preset.Id == _selected?.Id, Width = _presetCardWidth, Height = _presetCardWidth * 0.45 };
            card.Checked += Preset_Checked;
            PresetPanel.Children.Add(card);
        }
        _suppress = false;
        PresetScroll.ScrollToTop();
        PresetCount.Text = $"{_presets.Count} 套";
        var builtIn = _presets.Count(p => p.BuiltIn);
        var custom = _presets.Count(p => !p.BuiltIn && !p.IsExternal);
        HeaderHint.Text = $"{builtIn} 套内置 · {custom} 套自建";
    }

    private void PresetScroll_SizeChanged(object sender, SizeChangedEventArgs e) => FitPresetCards();

    private void FitPresetCards() {
        if (PresetPanel == null || PresetScroll == null) return;
        double available = (PresetScroll.Parent as FrameworkElement)?.ActualWidth ?? PresetScroll.ActualWidth;
        available -= 4;
        // Widths under 300 px, such as those seen before layout is complete, leave the cards
        // unchanged.
        if (available < 300) return;

        // 先限定视口高度，再据此定卡片宽度：卡片高度 = 宽度 × 0.45。
        FitPresetViewport();

        // Aims for about 172 px per column, with between 2 and 5 columns, and allows 12 px per
        // column for gaps. For example, 700 px available → 4 columns of (700 − 48) / 4 = 163 px.
        int columns = Math.Clamp((int)Math.Round(available / 172), 2, 5);
        double width = Math.Max(142, (available - columns * 12) / columns);
        // Changes under 2 px are ignored. Resizing the cards can raise SizeChanged again, and this
        // stops layout from oscillating.
        if (Math.Abs(width - _presetCardWidth) < 2) return;
        _presetCardWidth = width;
        foreach (var radio in PresetPanel.Children.OfType<RadioButton>()) {
            radio.Width = width;
            radio.Height = width * 0.45;
        }
    }

    /// <summary>把色彩预设的显示高度钉在一个固定比例的视口里（高度取自当前窗口）。</summary>
    private void FitPresetViewport() {
        double window = Window.GetWindow(this)?.ActualHeight ?? ActualHeight;
        // 42% of the window height, kept between 420 and 620. For example, a 1000 px window gives
        // 420 and a 1300 px window gives 546.
        double height = Math.Clamp(window * 0.42, 420, 620);
        if (Math.Abs(PresetScroll.MaxHeight - height) > 1d) PresetScroll.MaxHeight = height;
    }

    private UIElement BuildPresetContent(IccPreset preset) {
        var grid = new Grid();
        if (preset.IsExternal) {
            var box = new Border { Background = (Brush)FindResource("CardFill") };
            var sp = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            sp.Children.Add(new TextBlock { Text = "ICC", FontFamily = (FontFamily)FindResource("FontNum"), FontSize = 15, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = (Brush)FindResource("Accent"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
            sp.Children.Add(new TextBlock { Text = "外部文件", FontSize = 10.5, Foreground = (Brush)FindResource("InkFaint"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) });
            box.Child = sp;
            grid.Children.Add(box);
        } else {
            var thumb = GetThumbnail(preset);
            var image = new Image { Source = thumb, Stretch = Stretch.UniformToFill };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            grid.Children.Add(image);
            var gradient = new LinearGradientBrush { StartPoint = new WinPoint(0, 0.15), EndPoint = new WinPoint(0, 1) };
            gradient.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 8, 11, 16), 0.38));
            gradient.GradientStops.Add(new GradientStop(Color.FromArgb(0xB8, 8, 11, 16), 0.62));
            gradient.GradientStops.Add(new GradientStop(Color.FromArgb(0xFF, 8, 11, 16), 1));
            grid.Children.Add(new Border { Background = gradient });
        }
        var text = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new Thickness(14, 0, 14, 8) };
        var shadow = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, BlurRadius = 4, ShadowDepth = 1, Direction = 315, Opacity = .9 };
        text.Children.Add(new TextBlock { Text = preset.Name, FontSize = 15, FontWeight = System.Windows.FontWeights.Bold, Foreground = Brushes.White, Effect = shadow, TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock { Text = PresetSubtitle(preset), FontSize = 12.5, Foreground = Brushes.White, Effect = shadow, Margin = new Thickness(0, 4, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
        grid.Children.Add(text);
        var outer = new Border { CornerRadius = new CornerRadius(9), ClipToBounds = true, Background = (Brush)FindResource("CardFill"), SnapsToDevicePixels = true };
        RoundClip.SetEnabled(outer, true);
        outer.Child = grid;
        return outer;
    }

    private static string PresetSubtitle(IccPreset preset) {
        if (preset.IsExternal) return "仅入库";
        if (!string.IsNullOrWhiteSpace(preset.Tag)) return preset.Tag;
        return "预设";
    }

    private BitmapSource GetThumbnail(IccPreset preset) {
        // Thumbnails are cached by preset Id and always rendered from the outdoor scene.
        if (_thumbCache.TryGetValue(preset.Id, out var cached)) return cached;
        var thumb = IccImage.Thumbnail(_thumbOutdoor, preset.Settings, 240, 120);
        _thumbCache[preset.Id] = thumb;
        return thumb;
    }

    private void Preset_Checked(object sender, RoutedEventArgs e) {
        // Reacts only to the card that became checked, not to the one being unchecked in the
        // group.
        if (_suppress || !_loaded || sender is not RadioButton { IsChecked: true } radio || radio.Tag is not IccPreset preset) return;
        _selected = preset;
        _state.SelectedPresetId = preset.Id;
        _dirty = false;
        _curveManual = false;
        if (preset.IsExternal) {
            _state.Edit = IccSettings.Neutral();
            SetStatus("外部 ICC 已入库；软件内不做曲线预览，请到 Windows 颜色管理启用。", true);
        } else {
            _state.Edit = preset.Settings.Clone();
            SetStatus("已切换预设，参数已同步到工坊。");
        }
        SyncControlsFromState();
        WorkshopCurve.SetPoints(_state.Edit.Master, _channel);
        ScheduleSave();
        RefreshPreview();
        UpdateActiveText();
    }

    private void Tab_Changed(object sender, RoutedEventArgs e) {
        if (!_loaded || sender is not RadioButton { IsChecked: true }) return;
        if (TabCenter.IsChecked == true) SetTab(CenterPanel);
        else if (TabWorkshop.IsChecked == true) SetTab(WorkshopPanel);
        else SetTab(GuidePanel);
    }

    public void OpenWorkshopForShot() {
        _loaded = true;
        TabWorkshop.IsChecked = true;
        SetTab(WorkshopPanel);
    }

    public void OpenGuideForShot() {
        _loaded = true;
        TabGuide.IsChecked = true;
        SetTab(GuidePanel);
    }

    /// <summary>演示截图使用：直接让互动调色区显示设定值。</summary>
    public void DemoSetParamForShot(string name, double value) {
        var slider = name.Trim().ToLowerInvariant() switch {
            "brightness" => Brightness,
            "contrast" => Contrast,
            "gamma" => Gamma,
            "shadows" => Shadows,
            "highlights" => Highlights,
            "temp" => Temp,
            "sat" => Sat,
            _ => null
        };
        if (slider == null) return;
        slider.Value = value;
        RefreshPreview();
    }

    /// <summary>
    /// Checked handlers declared in XAML can fire during InitializeComponent, before the named
    /// panels exist.
    /// </summary>
    private void SetTab(FrameworkElement panel) {
        if (CenterPanel == null) return;
        CenterPanel.Visibility = panel == CenterPanel ? Visibility.Visible : Visibility.Collapsed;
        WorkshopPanel.Visibility = panel == WorkshopPanel ? Visibility.Visible : Visibility.Collapsed;
        GuidePanel.Visibility = panel == GuidePanel ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Scene_Changed(object sender, RoutedEventArgs e) {
        if (_suppress || !_loaded || sender is not RadioButton { IsChecked: true } radio) return;
        // Any tag other than "indoor" selects the outdoor scene.
        _scene = radio.Tag as string == "indoor" ? "indoor" : "outdoor";
        SyncSceneUi();
        RefreshPreview();
    }

    /// <summary>
    /// Keeps the radio groups on both tabs in step and points both stages at the same raw and after
    /// images.
    /// </summary>
    private void SyncSceneUi() {
        _suppress = true;
        CenterSceneOutdoor.IsChecked = _scene == "outdoor";
        CenterSceneIndoor.IsChecked = _scene == "indoor";
        WsSceneOutdoor.IsChecked = _scene == "outdoor";
        WsSceneIndoor.IsChecked = _scene == "indoor";
        _suppress = false;
        var src = _scene == "indoor" ? _indoorLive : _outdoorLive;
        CenterStage.RawSource = src;
        WorkshopStage.RawSource = src;
        var after = _scene == "indoor" ? _afterIndoor : _afterOutdoor;
        CenterStage.AfterSource = after;
        WorkshopStage.AfterSource = after;
    }

    private void Param_Changed(object sender, RoutedEventArgs e) {
        if (_suppress || !_loaded) return;
        _curveManual = false;
        _dirty = true;
        SyncStateFromControls(sender);
        // Any stored Lut is discarded on every parameter edit, so it cannot outlive the values it
        // came from.
        _state.Edit.Lut = null;
        _state.Edit.RebuildMaster();
        _state.Edit.Normalize();
        WorkshopCurve.SetPoints(_state.Edit.Master, _channel);
        SyncLabels();
        SchedulePreview();
        ScheduleSave();
        UpdateActiveText();
    }

    private void Vibrance_Changed(object sender, RoutedEventArgs e) {
        if (_suppress || !_loaded) return;
        // Vibrance changes only the screen saturation and leaves the curves alone, so the
        // manual-curve flag is kept. When a table is active on the display, it is reapplied
        // immediately.
        _state.Edit.ScreenSaturation = VibranceToScreenSat(QuickVibrance.Value);
        _dirty = true;
        SyncLabels();
        SchedulePreview();
        ScheduleSave();
        UpdateActiveText();
        if (IccDisplay.Enabled) ReapplyIfEnabled();
    }

    /// <summary>
    /// Piecewise mapping from vibrance 0–100 to screen saturation 50–175: 0→50, 50→100, 100→175.
    /// For example, 80 → 100 + 30 × 1.5 = 145.
    /// </summary>
    private static double VibranceToScreenSat(double value) {
        value = Math.Clamp(value, 0, 100);
        return value <= 50 ? 50 + value : 100 + (value - 50) * 1.5;
    }

    /// <summary>
    /// The inverse of VibranceToScreenSat. For example, 145 → 50 + 45 / 1.5 = 80. Inputs outside
    /// 50–175 are clamped first.
    /// </summary>
    private static double ScreenSatToVibrance(double saturation) {
        saturation = Math.Clamp(saturation, 50, 175);
        return saturation <= 100 ? saturation - 50 : 50 + (saturation - 100) / 1.5;
    }

    /// <summary>
    /// The quick panel and the workshop mirror brightness, contrast, temperature and saturation.
    /// Whichever side changed is copied into the state and then onto the other side. Gamma, shadows
    /// and highlights exist only in the workshop, so quick edits leave them as they are.
    /// </summary>
    private void SyncStateFromControls(object sender) {
        if (sender == QuickBrightness || sender == QuickContrast || sender == QuickTemp || sender == QuickSat) {
            _state.Edit.Brightness = QuickBrightness.Value;
            _state.Edit.Contrast = QuickContrast.Value;
            _state.Edit.Temperature = QuickTemp.Value;
            _state.Edit.Saturation = QuickSat.Value;
            // Without the flag, each mirrored assignment would raise ValueChanged and re-enter
            // Param_Changed.
            _suppress = true;
            Brightness.Value = QuickBrightness.Value;
            Contrast.Value = QuickContrast.Value;
            Temp.Value = QuickTemp.Value;
            Sat.Value = QuickSat.Value;
            _suppress = false;
        } else {
            _state.Edit.Brightness = Brightness.Value;
            _state.Edit.Contrast = Contrast.Value;
            _state.Edit.Gamma = Gamma.Value;
            _state.Edit.Shadows = Shadows.Value;
            _state.Edit.Highlights = Highlights.Value;
            _state.Edit.Temperature = Temp.Value;
            _state.Edit.Saturation = Sat.Value;
            _suppress = true;
            QuickBrightness.Value = _state.Edit.Brightness;
            QuickContrast.Value = _state.Edit.Contrast;
            QuickTemp.Value = _state.Edit.Temperature;
            QuickSat.Value = _state.Edit.Saturation;
            _suppress = false;
        }
    }

    private void QuickReset_Click(object sender, RoutedEventArgs e) {
        // Does nothing when no preset is selected or the preset is external, because there are no
        // settings to return to.
        if (_selected == null || _selected.IsExternal) return;
        _state.Edit = _selected.Settings.Clone();
        _dirty = false;
        _curveManual = false;
        SyncControlsFromState();
        WorkshopCurve.SetPoints(_state.Edit.Master, _channel);
        RefreshPreview();
        SetStatus("已回到预设初始参数。");
        ScheduleSave();
        UpdateActiveText();
    }

    /// <summary>
    /// Stores the hand-edited master curve as a per-knot offset from the curve built from the
    /// parameters. For example, a knot at 0.55 where the parameter curve gives 0.50 stores a delta
    /// of 0.05. Resetting the curve zeroes this offset.
    /// </summary>
    private void CurveChanged() {
        // SetPoints in the constructor runs before _loaded is set. This guard keeps the initial
        // load from marking the edit as dirty or manual.
        if (!_loaded) return;
        _curveManual = true;
        _dirty = true;
        _state.Edit.Lut = null;
        var baseCurve = IccCurve.BuildMaster(_state.Edit, _state.Edit.Base);
        var delta = new double[IccCurve.Knots];
        for (int i = 0; i < IccCurve.Knots; i++) delta[i] = _state.Edit.Master[i] - baseCurve[i];
        _state.Edit.Delta = IccCurve.SanitizeDelta(delta);
        CurveHint.Text = "已手动调整主曲线；再动滑杆会叠加在当前曲线上，手调形状不会丢。";
        SchedulePreview();
        ScheduleSave();
        UpdateActiveText();
    }

    private void CurveReset_Click(object sender, RoutedEventArgs e) {
        _curveManual = false;
        _dirty = true;
        _state.Edit.Delta = new double[IccCurve.Knots];
        _state.Edit.RebuildMaster();
        WorkshopCurve.SetPoints(_state.Edit.Master, _channel);
        CurveHint.Text = "已按参数重建主曲线。拖动控制点可继续做手工 S 曲线。";
        RefreshPreview();
        ScheduleSave();
        UpdateActiveText();
    }

    private void Channel_Changed(object sender, RoutedEventArgs e) {
        if (_suppress || !_loaded || sender is not RadioButton { IsChecked: true } r) return;
        // A missing or non-numeric tag falls back to channel 0, the master curve.
        _channel = int.TryParse(r.Tag?.ToString(), out var c) ? c : 0;
        double[] curve = _channel switch { 1 => _state.Edit.Red, 2 => _state.Edit.Green, 3 => _state.Edit.Blue, _ => _state.Edit.Master };
        WorkshopCurve.SetPoints(curve, _channel);
        CurveHint.Text = _channel == 0 ? "正在编辑主曲线；拖动控制点做手工 S 曲线。" : "正在编辑 " + (_channel == 1 ? "R" : _channel == 2 ? "G" : "B") + " 通道附加曲线；identity 表示不额外偏色。";
    }

    private void SyncControlsFromState() {
        _suppress = true;
        QuickBrightness.Value = _state.Edit.Brightness;
        QuickContrast.Value = _state.Edit.Contrast;
        QuickTemp.Value = _state.Edit.Temperature;
        QuickSat.Value = _state.Edit.Saturation;
        QuickVibrance.Value = Math.Clamp(ScreenSatToVibrance(_state.Edit.ScreenSaturation), 0d, 100d);
        Brightness.Value = _state.Edit.Brightness;
        Contrast.Value = _state.Edit.Contrast;
        Gamma.Value = _state.Edit.Gamma;
        Shadows.Value = _state.Edit.Shadows;
        Highlights.Value = _state.Edit.Highlights;
        Temp.Value = _state.Edit.Temperature;
        Sat.Value = _state.Edit.Saturation;
        _suppress = false;
        SyncLabels();
    }

    private void SyncLabels() {
        QuickBrightnessVal.Text = Signed(QuickBrightness.Value);
        QuickContrastVal.Text = Signed(QuickContrast.Value);
        QuickTempVal.Text = Signed(QuickTemp.Value);
        QuickSatVal.Text = Signed(QuickSat.Value);
        QuickVibranceVal.Text = $"{QuickVibrance.Value:0}%";
        BrightnessVal.Text = Signed(Brightness.Value);
        ContrastVal.Text = Signed(Contrast.Value);
        GammaVal.Text = Gamma.Value.ToString("0.00");
        ShadowsVal.Text = Signed(Shadows.Value);
        HighlightsVal.Text = Signed(Highlights.Value);
        TempVal.Text = Signed(Temp.Value);
        SatVal.Text = Signed(Sat.Value);
        CenterPreviewName.Text = Localization.T(DisplayName());
        CenterPreviewMeta.Text = Localization.T(Description());
        CenterPreviewValues.Text = Localization.T("亮度 {0} / 对比 {1} / 伽马 {2}", Signed(_state.Edit.Brightness), Signed(_state.Edit.Contrast), _state.Edit.Gamma);
        WorkshopPreviewMeta.Text = Localization.T(_scene == "indoor" ? "室内 · 拖中线看前后" : "室外 · 拖中线看前后");
    }

    private string DisplayName() {
        var name = Localization.T(_selected?.Name ?? "自定义");
        return _dirty ? Localization.T("{0} · 已微调", name) : name;
    }
    private string Description() {
        if (_selected?.IsExternal == true) return Localization.T("外部 ICC · 仅入库");
        if (_curveManual) return Localization.T("主曲线已手动调整");
        return Localization.T(_selected?.Desc ?? "自定义参数");
    }
    private static string Signed(double value) { var r = Math.Round(value); return r >= 0 ? $"+{r:0}" : $"{r:0}"; }

    /// <summary>
    /// Repeated calls while the timer is running do not restart it, so the render fires 33 ms after
    /// the first request in a burst.
    /// </summary>
    private void SchedulePreview() { _previewDirty = true; if (!_renderTimer.IsEnabled) _renderTimer.Start(); }

    /// <summary>
    /// Renders off the UI thread. Only one render runs at a time, and requests that arrive
    /// meanwhile are folded into a single follow-up render.
    /// </summary>
    private async void RefreshPreview() {
        if (!_loaded || _outdoorLive == null) return;
        // A request made during a render only marks the preview dirty; the finally block then
        // schedules one more pass, so the last edit is always rendered.
        if (_previewBusy) { _previewDirty = true; return; }
        _previewBusy = true;
        _previewDirty = false;
        int version = ++_previewVersion;
        // The settings and the scene are captured before the await, so edits made while the worker
        // runs cannot change the image that is being rendered.
        var settings = _state.Edit.Clone();
        string scene = _scene;
        var raw = scene == "indoor" ? _indoorLive : _outdoorLive;
        // Switches the stages to the scene's cached after-image right away. That image is null
        // until the scene has been rendered once.
        SyncSceneUi();
        try {
            var result = await Task.Run(() => IccImage.Apply(raw, settings));
            // A result from an older request is dropped so that it never overwrites a newer one.
            if (version != _previewVersion) return;
            if (scene == "indoor") _afterIndoor = result; else _afterOutdoor = result;
            CenterStage.AfterSource = result;
            WorkshopStage.AfterSource = result;
            SyncLabels();
        } catch { SetStatus("预览渲染失败；参数仍然可以保存。", true); }
        finally {
            _previewBusy = false;
            // Goes back through the 33 ms timer rather than recursing, so a burst of edits costs
            // at most one render per tick.
            if (_previewDirty) SchedulePreview();
        }
    }

    /// <summary>
    /// Restarting the timer debounces saves, so only the last change in a 500 ms burst is written.
    /// </summary>
    private void ScheduleSave() { _saveTimer.Stop(); _saveTimer.Start(); }
    /// <summary>
    /// The selected Id is kept when nothing is selected. TargetPath is kept only when the box text
    /// names an existing file; TargetExe holds the box text as typed.
    /// </summary>
    private void SaveState() {
        _state.SelectedPresetId = _selected?.Id ?? _state.SelectedPresetId;
        _state.TargetExe = GameExeBox.Text.Trim();
        _state.TargetPath = System.IO.File.Exists(_state.TargetExe) ? _state.TargetExe : "";
        _state.OnlyGame = OnlyGameSwitch.IsChecked == true;
        _state.Enabled = IccDisplay.Enabled;
        _state.Edit.Normalize();
        IccStore.Save(_state);
        UpdateSlotsUi();
    }

    private void BrowseExe_Click(object sender, RoutedEventArgs e) {
        var dialog = new OpenFileDialog { Title = "选择三角洲主程序", Filter = "可执行文件 (*.exe)|*.exe|所有文件 (*.*)|*.*", CheckFileExists = true };
        if (dialog.ShowDialog() != true) return;
        GameExeBox.Text = dialog.FileName;
        _state.TargetPath = dialog.FileName;
        _state.TargetExe = System.IO.Path.GetFileName(dialog.FileName);
        ScheduleSave();
        SetStatus("游戏进程已指定；勾选“仅游戏前台”后只在它前台时生效。");
    }

    private void OnlyGame_Click(object sender, RoutedEventArgs e) {
        _state.OnlyGame = OnlyGameSwitch.IsChecked == true;
        ScheduleSave();
        if (IccDisplay.Enabled) ReapplyIfEnabled();
        UpdateStatusUi();
    }

    private void Apply_Click(object sender, RoutedEventArgs e) {
        if (_selected?.IsExternal == true) { MessageBox.Show("外部 ICC 目前只入库，软件内不做曲线解析。请点“颜色管理”在 Windows 里应用它。", "外部 ICC", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        var exe = GameExeBox.Text.Trim();
        var only = OnlyGameSwitch.IsChecked == true;
        _state.TargetExe = exe;
        _state.OnlyGame = only;
        // Enabled is set before the attempt and cleared again on failure. The state is saved only
        // after a successful apply.
        _state.Enabled = true;
        if (IccDisplay.Apply(_state.Edit, exe, only, out var message)) {
            SetStatus(only ? "已应用；等待 " + System.IO.Path.GetFileName(exe) + " 前台。" : "已应用到当前显示器；可随时停止恢复。");
            SaveState();
            UpdateStatusUi();
        } else {
            _state.Enabled = false;
            UpdateStatusUi();
            SetStatus(message, true);
        }
    }

    private void Stop_Click(object sender, RoutedEventArgs e) {
        IccDisplay.Stop();
        _state.Enabled = false;
        SaveState();
        SetStatus("已停止并恢复桌面 LUT。");
        UpdateStatusUi();
    }

    private void ReapplyIfEnabled() {
        if (!IccDisplay.Enabled) return;
        if (IccDisplay.Apply(_state.Edit, GameExeBox.Text.Trim(), OnlyGameSwitch.IsChecked == true, out var message)) SetStatus(OnlyGameSwitch.IsChecked == true ? "绑定已更新，等待游戏前台。" : "已重新应用显示器 LUT。");
        else SetStatus(message, true);
        UpdateStatusUi();
    }

    /// <summary>
    /// BeginInvoke runs the UI update on the page's dispatcher, whichever thread raises the event.
    /// </summary>
    private void OnDisplayChanged() { if (_loaded) Dispatcher.BeginInvoke(UpdateStatusUi); }
    private void OnThemeChanged() { WorkshopCurve.InvalidateVisual(); }

    private void UpdateStatusUi() {
        var enabled = IccDisplay.Enabled;
        var brush = enabled ? (Brush)FindResource("Accent") : (Brush)FindResource("InkFaint");
        ActiveDot.Fill = brush;
        BindDot.Fill = brush;
        FooterState.Text = enabled ? "MONITOR LUT ACTIVE" : "预览模式";
        string text = enabled ? IccDisplay.LastMessage : "未启用 · 仅预览";
        ActiveMeta.Text = text;
        ApplyStatus.Text = text;
        WorkshopStatus.Text = enabled ? text : "参数实时预览，未应用到显示器";
        UpdateActiveText();
    }

    private void UpdateActiveText() {
        ActiveName.Text = DisplayName();
        CenterPreviewName.Text = Localization.T(DisplayName());
        CenterPreviewMeta.Text = Localization.T(Description());
    }

    private void SetStatus(string message, bool warn=false) {
        ApplyStatus.Text = message;
        WorkshopStatus.Text = message;
        ApplyStatus.Foreground = (Brush)FindResource(warn ? "Danger" : "InkSoft");
        WorkshopStatus.Foreground = (Brush)FindResource(warn ? "Danger" : "InkSoft");
    }

    private void Import_Click(object sender, RoutedEventArgs e) {
        var picker = new OpenFileDialog { Title = "导入 ICC 配置文件", Filter = "ICC 配置文件 (*.icc;*.icm)|*.icc;*.icm|所有文件 (*.*)|*.*", CheckFileExists = true };
        if (picker.ShowDialog() != true) return;
        try {
            var imported = IccStore.Import(picker.FileName);
            // Paths are compared case-insensitively, so importing the same file twice adds it only
            // once.
            if (!_state.Imported.Any(i => string.Equals(i.Path, imported, StringComparison.OrdinalIgnoreCase))) _state.Imported.Add(new IccImported { Name = System.IO.Path.GetFileNameWithoutExtension(imported), Path = imported, Added = DateTime.Now.ToString("yyyy-MM-dd HH:mm") });
            _presets = LoadPresetList();
            RebuildPresetCards();
            SaveState();
            SetStatus("已导入到 ICC 库；外部文件不会参与曲线预览，可用 Windows 颜色管理应用。");
        } catch (Exception exception) { SetStatus("导入失败：" + exception.Message, true); }
    }

    private void Export_Click(object sender, RoutedEventArgs e) {
        if (_selected?.IsExternal == true) { MessageBox.Show("这是外部 ICC，不能再按工坊参数导出。请直接使用原文件。", "外部 ICC", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // Removes "·" and spaces from the default file name.
        string defaultName = (_selected?.Name ?? "custom").Replace("·", "").Replace(" ", "");
        var dialog = new SaveFileDialog { Title = "生成 ICC 配置文件", Filter = "ICC 配置文件 (*.icc)|*.icc", FileName = "Obtetec_" + defaultName + ".icc" };
        if (dialog.ShowDialog() != true) return;
        try {
            IccProfileWriter.Save(dialog.FileName, "Obtetec " + (_selected?.Id ?? "custom"), _state.Edit);
            var bytes = System.IO.File.ReadAllBytes(dialog.FileName);
            // An ICC profile header carries the "acsp" signature at bytes 36–39. The size uses
            // integer division, so a 3000-byte file shows as 2 KB.
            bool ok = bytes.Length >= 40 && Encoding.ASCII.GetString(bytes,36,4)=="acsp"; ProfileSizeText.Text = ok ? $"ICC v2 · {bytes.Length / 1024} KB" : "ICC 写出异常";
            SetStatus(ok ? "已生成 " + System.IO.Path.GetFileName(dialog.FileName) + "。" : "ICC 文件缺少 acsp 签名。",!ok);
        } catch (Exception exception) { SetStatus("生成失败：" + exception.Message, true); }
    }

    private void OpenColor_Click(object sender, RoutedEventArgs e) {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "colorcpl.exe", UseShellExecute = true }); }
        catch (Exception exception) { SetStatus("无法打开颜色管理：" + exception.Message, true); }
    }

    private void SlotSave_Click(object sender, RoutedEventArgs e) {
        // A button without a parsable tag maps to index 0. Index 0 matches no slot unless the
        // state holds one with that index.
        if (sender is not Button { Tag: var tag } || tag == null) return;
        int idx = int.TryParse(tag.ToString(), out var value) ? value : 0;
        var slot = _state.Slots.FirstOrDefault(s => s.Index == idx);
        if (slot == null) return;
        slot.Settings = _state.Edit.Clone();
        slot.Occupied = true;
        slot.Name = _selected?.Name ?? $"方案 {idx}";
        SaveState();
        UpdateSlotsUi();
        SetStatus($"已存入方案 {idx}：{slot.Name}");
    }

    private void SlotLoad_Click(object sender, RoutedEventArgs e) {
        if (sender is not Button { Tag: var tag } || tag == null) return;
        int idx = int.TryParse(tag.ToString(), out var value) ? value : 0;
        var slot = _state.Slots.FirstOrDefault(s => s.Index == idx);
        if (slot == null || !slot.Occupied) return;
        _state.Edit = slot.Settings.Clone();
        // A loaded slot may not match the selected preset, so it is shown as tweaked.
        _dirty = true;
        _curveManual = false;
        SyncControlsFromState();
        WorkshopCurve.SetPoints(_state.Edit.Master, _channel);
        RefreshPreview();
        SetStatus($"已读取方案 {idx}：{slot.Name}；当前为自定义参数。");
        UpdateActiveText();
    }

    private async void PreviewFull_Click(object sender, RoutedEventArgs e) {
        if (!_loaded) return;
        var raw = _scene == "indoor" ? _indoorPreview : _outdoorPreview;
        if (raw == null) { SetStatus("预览底图未就绪，稍后再打开完整预览。", true); return; }
        Mouse.OverrideCursor = Cursors.Wait;
        BitmapSource after;
        try {
            var settings = _state.Edit.Clone();
            after = await Task.Run(() => IccImage.Apply(raw, settings));
        } catch (Exception exception) { SetStatus("完整预览生成失败：" + exception.Message, true); return; }
        finally { Mouse.OverrideCursor = null; }
        var work = SystemParameters.WorkArea;
        // Keeps the 1180:886 aspect ratio inside the work area. For example, a 1920×900 work area
        // gives a width of 1180, which is then capped to a height of 820 and a width of 820 × 1180
        // / 886 ≈ 1092.
        double width = Math.Min(1180, Math.Max(720, work.Width - 80));
        double height = width * 886 / 1180;
        double maxHeight = Math.Max(480, work.Height - 80);
        if (height > maxHeight) { height = maxHeight; width = height * 1180 / 886; }
        var stage = new BeforeAfterStage {
            Width = width,
            Height = height,
            RawSource = raw,
            AfterSource = after
        };
        var window = new Window {
            Title = (_scene == "indoor" ? "室内" : "室外") + $" · 完整预览 {width:0}×{height:0}",
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            Background = (Brush)FindResource("Surface"),
            Content = stage,
            Owner = Window.GetWindow(this),
            ShowInTaskbar = false
        };
        window.ShowDialog();
    }

    private void UpdateSlotsUi() {
        foreach (var s in _state.Slots) {
            string n = s.Occupied ? $"方案 {s.Index} · {s.Name}" : $"方案 {s.Index} · 空";
            if (s.Index == 1) Slot1Name.Text = n;
            if (s.Index == 2) Slot2Name.Text = n;
            if (s.Index == 3) Slot3Name.Text = n;
        }
    }

    public static string DebugReadDrop(System.Windows.IDataObject data) {
        var img = TryGetStreamImage(data);
        return img is null ? "null" : $"{img.PixelWidth}x{img.PixelHeight}";
    }

    private static bool HasImagePayload(DragEventArgs e)
        => GetImagePaths(e.Data).Count > 0 || TryHasStreamImage(e.Data);

    private static bool TryHasStreamImage(System.Windows.IDataObject data)
        => data.GetDataPresent("FileContents") || data.GetDataPresent("PNG")
           || data.GetDataPresent("FileGroupDescriptorW") || data.GetDataPresent("FileGroupDescriptor")
           || data.GetDataPresent(DataFormats.Bitmap);

    private static List<string> GetImagePaths(System.Windows.IDataObject data) {
        var paths = new List<string>();
        if (data.GetDataPresent(DataFormats.FileDrop) && data.GetData(DataFormats.FileDrop) is string[] files)
            foreach (string path in files) {
                string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
                if (ext is ".png" or ".jpg" or ".jpeg" or ".bmp") paths.Add(path);
            }
        if (paths.Count == 0 && data.GetDataPresent("text/uri-list") && data.GetData("text/uri-list") is string uris)
            foreach (var raw in uris.Split(['\r','\n'], StringSplitOptions.RemoveEmptyEntries))
                if (raw.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) {
                    string path = new Uri(raw).LocalPath;
                    string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
                    if (ext is ".png" or ".jpg" or ".jpeg" or ".bmp") paths.Add(path);
                }
        return paths;
    }

    private static BitmapSource TryGetStreamImage(System.Windows.IDataObject data) {
        try { if (data.GetDataPresent("FileGroupDescriptorW")) data.GetData("FileGroupDescriptorW"); }
        catch { }
        // Tries each stream format in turn. An empty or failing payload falls through to the next
        // format and finally to the bitmap format.
        foreach (var format in new[] { "FileContents", "PNG" }) {
            try {
                if (!data.GetDataPresent(format)) continue;
                var bytes = ReadBytes(data.GetData(format, true));
                if (bytes is { Length: > 0 })
                    using (var memory = new MemoryStream(bytes)) return DecodeStream(memory);
            } catch { }
        }
        try {
            if (!data.GetDataPresent(DataFormats.Bitmap)) return null;
            object value = data.GetData(DataFormats.Bitmap);
            if (value is BitmapSource bitmap) {
                // Images wider than 1400 px are scaled down uniformly. For example, 2800 px wide →
                // scale 0.5.
                if (bitmap.PixelWidth > 1400) { double scale = 1400.0 / bitmap.PixelWidth; bitmap = new TransformedBitmap(bitmap, new ScaleTransform(scale,scale)); }
                if (bitmap.CanFreeze) bitmap.Freeze(); return bitmap;
            }
            if (value is System.Drawing.Bitmap bmp) {
                using var memory = new MemoryStream(); bmp.Save(memory, System.Drawing.Imaging.ImageFormat.Png); memory.Position = 0; return DecodeStream(memory);
            }
        } catch { }
        return null;
    }
    private static byte[] ReadBytes(object raw)
        => raw switch {
            null => null,
            byte[] b => b,
            Stream s => CopyStream(s),
            IStream s => ReadComStream(s),
            _ => null
        };

    private static byte[] CopyStream(Stream stream) { using var m = new MemoryStream(); stream.CopyTo(m); return m.ToArray(); }
    /// <summary>
    /// Reads 64 KB chunks until Read reports zero bytes. The count is returned through unmanaged
    /// memory, which the finally block always frees.
    /// </summary>
    private static byte[] ReadComStream(IStream stream) {
        const int Size = 65536;
        byte[] buffer = new byte[Size];
        nint read = Marshal.AllocHGlobal(sizeof(int));
        try {
            using var memory = new MemoryStream();
            while (true) {
                stream.Read(buffer, Size, read);
                int count = Marshal.ReadInt32(read);
                if (count <= 0) break;
                memory.Write(buffer, 0, count);
            }
            return memory.ToArray();
        } finally { Marshal.FreeHGlobal(read); }
    }
    /// <summary>
    /// OnLoad decodes the whole stream now, so the caller can dispose it. Freezing makes the frame
    /// usable from any thread.
    /// </summary>
    private static BitmapSource DecodeStream(Stream stream) { BitmapSource frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad); if (frame.PixelWidth > 1400) { double scale = 1400.0 / frame.PixelWidth; frame = new TransformedBitmap(frame, new ScaleTransform(scale, scale)); } frame.Freeze(); return frame; }

    /// <summary>
    /// DecodePixelWidth scales the image during decoding. IgnoreImageCache re-reads a file that
    /// changed at the same path, and OnLoad releases the file after loading.
    /// </summary>
    private static BitmapSource Decode(string path, int width) {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri(path, UriKind.Absolute);
        image.DecodePixelWidth = width;
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
