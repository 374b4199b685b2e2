/*
 * Runs the home page: it picks one of several layouts from the OBTETEC_HOME_VARIANT environment
 * variable, builds the widget board, and drives all live values from a one-second timer. Each tick
 * checks for a fullscreen game, applies the fast GPU read, starts a background sample and
 * refreshes the cruise display and widgets, with an optional per-phase timing log. Loaded starts
 * the timer, hooks window activation to Flow.Suspend and aligns the layout, and Unloaded undoes
 * the timer and window hooks. The wordmark animation starts once, after the splash, at once when
 * there is none, or from a ten-second watchdog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Obtetec.Controls;
using Obtetec.Core;
using static Obtetec.Core.Hardware;

namespace Obtetec.Views;

/// <summary>
/// Home: the wordmark, the aurora stage, the vitals gauges and the widget
/// board. Every value shown is a live sample.
/// </summary>
public partial class HomePage : UserControl
{
    /// <summary>
    /// Drives every live refresh on the page; it runs from Loaded to Unloaded.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly MainWindow _host;
    private readonly string _homeVariant;
    private FrameworkElement? _vitalsWidthSource;
    private FrameworkElement? _widgetWidthSource;
    private bool _sampling;
    private bool _loadedStatic;
    /// <summary>
    /// Fullscreen-game state from the last tick; OnWindowActive also reads it, so the aurora stays
    /// suspended while a game runs.
    /// </summary>
    private bool _gameRunning;
    /// <summary>
    /// Set on the first StartWordmark call, so later calls only rebuild the loop instead of
    /// replaying the entrance.
    /// </summary>
    private bool _wordmarkStarted;
    private EventHandler? _wmLoop;
    private bool _cruisePulse;
    /// <summary>
    /// Tick counter; tick % 3 == 0 selects the heavier work, so ticks 3, 6, 9 and so on re-suspend
    /// the aurora and request a GPU sample.
    /// </summary>
    private int _tick;

    private readonly Dictionary<string, WidgetRefs> _widgetRefs = new();
    private readonly List<Grid> _widgetHosts = new();
    private List<GpuAdapter> _adapters = new();
    private GpuStats? _lastGpu;
    private string _cpuName = "";
    private int _cpuBaseMhz;
    private int _cpuMaxMhz;
    private int _cpuCores;
    private List<HomeWidgetLayout> _widgetLayouts = new();
    private bool _widgetEditMode;
    private string? _resizeWidgetId;
    private int _dragTargetIndex = -1;
    private Point _resizeStartPoint;
    private HomeWidgetSize _resizeStartSize;
    private HomeWidgetSize _resizeTargetSize;
    private HomeWidgetHeight _resizeStartHeight;
    private HomeWidgetHeight _resizeTargetHeight;
    private double _resizeStartWidth;
    private double _resizeStartHeightPx;
    private double _resizeBaseHeightPx;
    private double _resizeTargetWidth;
    private double _resizeTargetHeightPx;
    private double _resizeTargetWidthColumns;
    private int _resizeTargetSpan;
    private bool _resizeSnapped;
    private Grid? _resizeHost;
    private FrameworkElement? _resizeGrip;
    private Border? _resizeBadge;
    private bool _resizeCommitting;
    private Point _resizePendingPoint;
    private bool _resizeFrameHooked;
    private string? _dragWidgetId;
    private Grid? _dragHost;
    private Border? _dragSurface;
    private DispatcherTimer? _dragHoldTimer;
    private Point _dragStartPoint;
    private bool _dragActive;
    private Border? _dropMarker;
    private Panel? _dropMarkerParent;
    private PerfBaselineState? _widgetPerf;
    private DateTime _widgetPerfAt = DateTime.MinValue;
    private DateTime _widgetPerfRequestAt = DateTime.MinValue;
    private PerfCapture? _widgetLatest;
    private PerfBaselineState? _widgetLatestFrom;
    private DateTime _fpsEnsureAt = DateTime.MinValue;
    private CreatorSnapshot? _widgetCreator;
    private DateTime _widgetCreatorAt = DateTime.MinValue;
    private PerfCapture? _widgetStutterCapture;
    private DateTime _widgetStutterAt = DateTime.MinValue;
    private StutterReport _widgetStutter = new();
    private readonly DateTime _startedAt = DateTime.Now;
    private int _widgetColumns;
    private const int WidgetUnitsPerColumn = 12;
    private int _clusterCpuTempC = -1;
    private int _clusterCpuMhz;
    private int _liveCpuMhz;
    private int _liveGpuMhz;
    private int _memTotalGb;
    private int _liveProcs;
    private double _liveNet;
    private int _clusterMemSpeedMt;
    private bool _clusterTempBusy;
    private DateTime _clusterTempAt = DateTime.MinValue;
    private DateTime _clusterClockAt = DateTime.MinValue;
    private DateTime _vitalsAt = DateTime.MinValue;

    private readonly Queue<double> _cpuHist = new();
    private readonly Queue<double> _memHist = new();
    private readonly Queue<double> _gpuHist = new();

    public HomePage(MainWindow host)
    {
        _host = host;
        // Missing variable means "K"; the value is trimmed and upper-cased, so " b " selects B,
        // while any letter with no branch below (including "A") applies no variant method.
        _homeVariant = (Environment.GetEnvironmentVariable("OBTETEC_HOME_VARIANT") ?? "K")
            .Trim()
            .ToUpperInvariant();
        InitializeComponent();
        // Hovering a gauge shows its readout, and leaving it (a null readout) hides it again.
        HomeVitals.HoverReadoutChanged += OnGaugeHoverReadout;
        if (_homeVariant == "B") ApplyCardlessVariant();
        else if (_homeVariant == "C") ApplyUnifiedHeroVariant();
        else if (_homeVariant == "D") ApplyEditorialVariant();
        else if (_homeVariant == "E") ApplyFloatingDockVariant();
        else if (_homeVariant == "F") ApplyConsoleStripVariant();
        else if (_homeVariant == "G") ApplySplitWorkbenchVariant();
        else if (_homeVariant == "H") ApplyGalleryVariant();
        else if (_homeVariant == "I") ApplyTriptychVariant(narrow: false);
        else if (_homeVariant == "J") ApplyTriptychVariant(narrow: true);
        else if (_homeVariant == "K") ApplyInstrumentFirstVariant();
        // Runs after the variant branch, and the widget layout is rebuilt again on Loaded once the
        // page has been measured.
        BuildWidgets();
        WidgetStack.SizeChanged += OnWidgetStackSizeChanged;
        SizeChanged += (_, _) => AlignHomeWidth();

        // Each tick: check for a fullscreen game, apply the fast GPU read,
        // then start one background sample and refresh cruise and widgets.
        _timer.Tick += (_, _) =>
        {
            // Marks the end of each phase, so the optional log can report how long the game check,
            // GPU read, cruise and widget refresh each took.
            var mark = Stopwatch.StartNew();
            _tick++;
            var game = GameWatch.FullscreenAppRunning();
            var gameAt = mark.Elapsed.TotalMilliseconds;
            // The aurora is re-suspended on a change of game state and
            // every third tick.
            if (game != _gameRunning || _tick % 3 == 0)
            {
                _gameRunning = game;
                Flow.Suspend(game);
            }
            ApplyGpuFast();
            var gpuAt = mark.Elapsed.TotalMilliseconds;
            // A GPU sample is requested only on every third tick and never while a fullscreen game
            // runs: tick 4 gives false, tick 6 gives true unless a game is up.
            SampleAsync(withGpu: _tick % 3 == 0 && !game);
            RefreshCruise();
            var cruiseAt = mark.Elapsed.TotalMilliseconds;
            RefreshWidgetsLive(false);
            var widgetsAt = mark.Elapsed.TotalMilliseconds;
            // Checked on every tick, so setting the variable takes effect without a restart; each
            // phase is logged as a difference, e.g. gameAt 2.0 and gpuAt 5.0 give gpu=3.0.
            if (Environment.GetEnvironmentVariable("OBTETEC_TICKPERF") == "1")
            {
                try
                {
                    var line = $"{DateTime.Now:HH:mm:ss.fff} total={widgetsAt:0.0} game={gameAt:0.0} gpu={gpuAt - gameAt:0.0} cruise={cruiseAt - gpuAt:0.0} widgets={widgetsAt - cruiseAt:0.0} gameRunning={game}\n";
                    var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "home-tick.log"), line);
                }
                catch { }
            }
        };

        Loaded += (_, _) =>
        {
            // Loaded can fire again each time the page is shown, so the timer is only started if
            // it is not already running.
            if (!_timer.IsEnabled) _timer.Start();
            // Live only while visible on screen and the window is up.
            var win = Window.GetWindow(this);
            if (win != null)
            {
                // One handler serves all three events; each Loaded adds them and Unloaded removes
                // them, so only one set stays attached while the page is loaded.
                win.Activated += OnWindowActive;
                win.Deactivated += OnWindowActive;
                win.StateChanged += OnWindowActive;
            }
            InitAsync();
            AlignHomeWidth();
            // Re-align once the first layout pass has settled, then lay
            // out the widget board against it.
            Dispatcher.BeginInvoke(new Action(() => {
                AlignHomeWidth();
                RebuildWidgetLayout();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
            StartWordmark();
            // Screenshot path only.
            if (App.CaptureWordmarkFrames || Environment.GetEnvironmentVariable("OBTETEC_WM_CAPTURE") == "1") StartWordmarkCapture();
        };
        Unloaded += (_, _) =>
        {
            _timer.Stop();
            GpuSpoof.Changed -= OnGpuSpoofChanged;
            var win = Window.GetWindow(this);
            if (win != null)
            {
                win.Activated -= OnWindowActive;
                win.Deactivated -= OnWindowActive;
                win.StateChanged -= OnWindowActive;
            }
        };
        // Repaint when the GPU profile changes.
        GpuSpoof.Changed += OnGpuSpoofChanged;
    }

    /// <summary>
    /// A non-null readout fills the three text fields and shows the panel; null fades it out over
    /// 90 ms and collapses it when the fade completes.
    /// </summary>
    private void OnGaugeHoverReadout(CockpitCluster.GaugeReadout? readout)
    {
        if (readout is { } value)
        {
            GaugeReadoutLabel.Text = value.Label;
            GaugeReadoutValue.Text = value.Value;
            GaugeReadoutDetail.Text = value.Detail;
            var wasVisible = GaugeReadout.Visibility == Visibility.Visible;
            GaugeReadout.Visibility = Visibility.Visible;
            // Already shown, e.g. when moving straight from one gauge to another: any running fade
            // is dropped and opacity pinned at 1, so the panel does not flicker; otherwise it
            // fades in from 0 over 120 ms.
            if (wasVisible)
            {
                GaugeReadout.BeginAnimation(OpacityProperty, null);
                GaugeReadout.Opacity = 1;
            }
            else GaugeReadout.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120))
                { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
        }
        else
        {
            // With only a target value, the fade starts from whatever opacity the panel has now.
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(90));
            fade.Completed += (_, _) => GaugeReadout.Visibility = Visibility.Collapsed;
            GaugeReadout.BeginAnimation(OpacityProperty, fade);
        }
    }

    // Pause the aurora while the window is hidden, minimized or inactive,
    // and while a fullscreen game owns the display.
    private void OnWindowActive(object? sender, EventArgs e)
    {
        var win = Window.GetWindow(this);
        if (win == null) return;
        // Inactive, minimized, not visible or a game running each suspend the aurora; only an
        // active, visible window with no game resumes it.
        var hidden = win.WindowState == WindowState.Minimized || !IsVisible;
        Flow.Suspend(_gameRunning || hidden || !win.IsActive);
    }

    private void StartWordmark()
    {
        // Later calls come from returning to the page; the entrance is never replayed, and the
        // live loop is rebuilt only when _wmLoop has been cleared.
        if (_wordmarkStarted)
        {
            // Coming back to the page: rebuild the loop if it is gone.
            if (_wmLoop == null)
            {
                WmLog("resume reload");
                StartWordmarkLive();
            }
            return;
        }
        _wordmarkStarted = true;

        // Stable pre-animation state first, applied synchronously.
        Wordmark.Opacity = 1;
        WmBase.Opacity = 0;
        WmBaseBlur.Radius = 6;
        WmScale.ScaleX = 0.60;
        WmScale.ScaleY = 1.03;

        // Screenshot path: start the live mark straight away.
        if (App.CaptureWordmarkFrames) { WmLog("go capture"); StartWordmarkLive(); return; }

        var win = Window.GetWindow(this);
        // Shared by Arm, Start and the watchdog, so whichever path fires first starts the mark and
        // every later one is ignored.
        var started = false;
        DispatcherTimer? fallback = null;
        WmLog($"arm splashDone={_host.SplashDone} active={win?.IsActive} visible={win?.IsVisible}");

        // One welcome, not two: the mark starts once, either after the
        // splash or right away when there is no splash to wait for.
        void Arm(string why)
        {
            if (started) { WmLog($"arm({why}) ignored: already started"); return; }
            // If the window is already active the mark starts now; otherwise it waits for the next
            // Activated event.
            if (win is { IsActive: true }) Start(why); else win!.Activated += (_, _) => Start(why);
        }
        Action? onSplashFinished = null, onSplashRevealing = null;
        onSplashFinished = () => Arm("splash-finished");
        onSplashRevealing = () =>
        {
            WmLog("PRE-ARM: splash revealing, arming now");
            Arm("pre-reveal");
        };
        // With the splash done or an automation launch there is nothing to wait for; otherwise
        // both splash events are hooked and the first to fire arms the mark.
        if (_host.SplashDone || MainWindow.IsAutomationLaunch()) Arm("automation-ready");
        else
        {
            _host.SplashFinished += onSplashFinished;
            _host.SplashRevealing += onSplashRevealing;
        }

        // Watchdog: if nothing has started the mark after ten seconds while
        // the window is active and this page is visible, start it here.
        fallback = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        fallback.Tick += (_, _) =>
        {
            fallback.Stop();
            // The watchdog gives up if the mark already started, the window is not active, or the
            // page is not visible.
            if (started || win is not { IsActive: true } || !IsVisible) return;
            // Linger is 0 when the splash is done or the launch is automated, so the mark starts
            // at once; otherwise the watchdog waits 8 more seconds first.
            var linger = (_host.SplashDone || MainWindow.IsAutomationLaunch()) ? 0 : 8;
            WmLog($"watchdog +{linger}s: nothing arming/starting the mark, starting it");
            // The splash handlers are detached here, so after this point only the watchdog path
            // can start the mark.
            _host.SplashFinished -= onSplashFinished;
            _host.SplashRevealing -= onSplashRevealing;
            // Keeps Late to one call even if several Activated events arrive.
            var last = false;
            void Late(string _)
            {
                if (last) return;
                last = true;
                if (win.IsActive) StartWordmarkLive();
                else win.Activated += (_, _) => StartWordmarkLive();
            }
            if (linger == 0) Late("watchdog");
            else
            {
                // Give a splash that is still running a few more seconds
                // to close on its own.
                var tail = new DispatcherTimer { Interval = TimeSpan.FromSeconds(linger) };
                tail.Tick += (_, _) =>
                {
                    tail.Stop();
                    // If the splash has closed during the extra wait, the tail timer returns
                    // without starting the mark.
                    if (_host.SplashDone) { WmLog("watchdog: splash closed on its own"); return; }
                    Late("watchdog");
                };
                tail.Start();
            }
        };
        fallback.Start();

        // Detaches both splash handlers and stops the watchdog before starting, so no other path
        // can run the entrance a second time.
        void Start(string why)
        {
            if (started) return;
            started = true;
            WmLog($"start ({why}) visible={IsVisible} dpi={VisualTreeHelper.GetDpi(this).DpiScaleX}");
            _host.SplashFinished -= onSplashFinished;
            _host.SplashRevealing -= onSplashRevealing;
            fallback?.Stop();
            StartWordmarkLive();
        }

        // Detach when the page goes away, so a later page instance starts fresh.
        Unloaded += (_, _) =>
        {
            _host.SplashFinished -= onSplashFinished;
            _host.SplashRevealing -= onSplashRevealing;
        };
    }
}
