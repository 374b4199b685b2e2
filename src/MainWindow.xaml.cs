/*
 * Runs the main application window: a startup splash with a timed self-check, a left navigation
 * rail that widens on hover, pages built on first use and cached by index, an account chip with a
 * hover popup and an in-window sign-in overlay, a preview gate for limited sessions, a tray icon,
 * and monitor-fitted sizing at a fixed 14:11 aspect. The constructor wires window, system and auth
 * events. Loaded then starts PlayStartupAsync, which probes hardware on background threads, paces
 * six checks and hands off to ShrinkStartup; that method opens a growing hole onto the home page,
 * removes the splash and starts background work. Navigation goes through GoTo, which syncs the
 * radio-style nav items, and then ShowPage, which creates or reuses the page. State shared across
 * these paths includes _current, _pages, _previewMode and _startupFinished.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Obtetec.Controls;
using Obtetec.Core;
using Obtetec.Views;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using ToolStripSeparator = System.Windows.Forms.ToolStripSeparator;
using ToolTipIcon = System.Windows.Forms.ToolTipIcon;
using Screen = System.Windows.Forms.Screen;

namespace Obtetec
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Desktop Window Manager attribute setter used by RoundedCorners; the returned HRESULT is
        /// ignored there.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

        /// <summary>
        /// Created by SetupTray during construction, so it is non-null for the window's lifetime;
        /// both ExitForReal and OnClosed hide and dispose it inside try blocks.
        /// </summary>
        private NotifyIcon _tray;
        /// <summary>
        /// Set by ExitForReal before shutdown so OnClosing lets the resulting close through instead
        /// of consulting the close preference again.
        /// </summary>
        private bool _exitForReal;
        /// <summary>
        /// True while the sign-in overlay is showing; it blocks a second OpenAuthDialog and tells
        /// the prewarm idle callback not to collapse the host.
        /// </summary>
        private bool _accountDialogOpen;
        /// <summary>
        /// Built once by EnsureAuthHost and never shown as its own window; only its detached body
        /// is placed in AuthHostContent, and the instance is kept so its view-switching methods can
        /// be called.
        /// </summary>
        private AuthWindow? _authHostedWindow;
        /// <summary>
        /// Set only by CloseForAccountUpgrade so OnClosing skips the tray/exit preference and the
        /// window really closes.
        /// </summary>
        private bool _closeWithoutPrompt;
        /// <summary>
        /// True only when OnAuthStateChanged forced preview mode because authorization was lost;
        /// preview mode set any other way is not lifted when authorization returns.
        /// </summary>
        private bool _lockedFromFull;
        /// <summary>
        /// Admin.BrowseOnly as it was just before the forced lock, restored when full authorization
        /// comes back.
        /// </summary>
        private bool _browseOnlyBeforeLoss;
        /// <summary>
        /// Hover delay before the account popup opens (320 ms); it is restarted on each enter, so
        /// only a continuous hover opens the popup.
        /// </summary>
        private readonly DispatcherTimer _accountOpenTimer;
        /// <summary>
        /// Short 60 ms grace period that lets the pointer travel from the button to the popup
        /// without closing it.
        /// </summary>
        private readonly DispatcherTimer _accountCloseTimer;

        // ====== Left navigation: collapsed rail, expanded shows names ======
        private int _toolsReturnIndex;     // page to return to from the no-chrome tools page
        /// <summary>
        /// Created lazily on the first pointer leave of the rail; each leave restarts it, so the
        /// rail collapses 260 ms after the last leave.
        /// </summary>
        private DispatcherTimer? _navCollapseTimer;
        /// <summary>
        /// Debounce for display-setting changes, created on the first notification.
        /// </summary>
        private DispatcherTimer? _displayRefreshTimer;
        /// <summary>
        /// The expansion state last requested; a finishing width animation compares against it to
        /// learn whether a newer request has replaced it.
        /// </summary>
        private bool _navExpanded;
        /// <summary>
        /// Current compact visual state of the rail. It starts false, so the constructor's
        /// SetNavCompact(true) is not skipped by the equality guard and does apply compact visuals.
        /// </summary>
        private bool _navCompact;

        private const double NavCompactWidth = 60;
        private const double NavExpandedWidth = 232;
        /// <summary>
        /// Target width/height ratio, about 1.2727; 1517/1192 in the design size is the same ratio,
        /// so a window fitted at this aspect scales equally in both directions.
        /// </summary>
        private const double WindowAspect = 14d / 11d;
        /// <summary>
        /// Window height as a share of the monitor's full height; a 1080-DIP-tall monitor gives a
        /// 894-DIP window.
        /// </summary>
        private const double WindowHeightRatio = 894d / 1080d;
        /// <summary>
        /// If the height-based fit yields a width under this, FitWindowToMonitor falls back to
        /// filling the work-area height instead.
        /// </summary>
        private const double MinUsableWindowWidth = 1040;
        /// <summary>
        /// Gap in DIPs kept on each side between the window and the work-area edge; it is
        /// subtracted twice from each axis.
        /// </summary>
        private const double WindowEdgeMargin = 8;
        /// <summary>
        /// Set at the start of PlayStartupAsync so a second Loaded cannot run the splash twice.
        /// </summary>
        private bool _startupStarted;
        /// <summary>
        /// Set by ShrinkStartup and by Closed; every await in the startup path checks it and stops,
        /// and AnimatePageIn skips its animation until it is true.
        /// </summary>
        private bool _startupFinished;

        /// <summary>
        /// Raised once after the splash layer has been removed from the tree.
        /// </summary>
        public event Action? SplashFinished;
        /// <summary>
        /// Raised when the landing reveal begins, before the hole starts growing.
        /// </summary>
        public event Action? SplashRevealing;
        public bool SplashDone { get; private set; }

        /// <summary>
        /// Read only for page 15 during an automation launch, where it picks the decline path
        /// instead of accept.
        /// </summary>
        public bool DevDeclineTuning;

        /// <summary>
        /// One-shot guard so the foreground forcing runs at most once per window.
        /// </summary>
        private bool _startupForegroundForced;
        /// <summary>
        /// Assigned by PrepareStartup from the home page frame, or from a centered 1110x262
        /// fallback when that frame is missing or too small.
        /// </summary>
        private Rect _startupTarget;

        /// <summary>
        /// Page cache keyed by page index; entries live until ReloadForLanguage clears the cache.
        /// </summary>
        private readonly Dictionary<int, UserControl> _pages = new();
        /// <summary>
        /// Index of the displayed page; -1 means none yet, so the first ShowPage(0) is not treated
        /// as a repeat.
        /// </summary>
        private int _current = -1;

        // Startup self-check state.
        private List<double>? _frameMarks;
        private Stopwatch? _frameClock;
        /// <summary>
        /// Current progress fraction (0 to 1); each SetBar animates from it, so the bar never jumps
        /// back to zero between steps.
        /// </summary>
        private double _barFrac;
        /// <summary>
        /// Number of self-check steps; SetCheck shows "index/CheckCount" and uses it to split the
        /// bar evenly.
        /// </summary>
        private const int CheckCount = 6;
        /// <summary>
        /// The three probe tasks are started in PlayStartupAsync before RunStartupChecksAsync
        /// awaits them, which is why they are awaited with the null-forgiving operator.
        /// </summary>
        private Task<DeepTune.MemInfo?>? _probeMem;
        private Task<int>? _probeGpu;
        private Task<string>? _probeVirt;
        /// <summary>
        /// Collects one line per check; RunStartupChecksAsync writes it to selfcheck.txt when the
        /// checks finish.
        /// </summary>
        private readonly StringBuilder _checkReport = new();

        /// <summary>
        /// Scale and translate applied to PageHost, created together by EnsurePageTransform and
        /// used by the landing reset and the page-in lift.
        /// </summary>
        private ScaleTransform? _pageScale;
        private TranslateTransform? _pageTranslate;
        /// <summary>
        /// Full-window cover used to cross-fade a theme change; held so a second change can remove
        /// a veil that is still fading.
        /// </summary>
        private Border? _themeVeil;

        private bool _previewMode;
        /// <summary>
        /// The setter applies the change at once only after load; before that, the Loaded handler
        /// calls ApplyPreviewMode with whatever value has been stored.
        /// </summary>
        public bool PreviewMode
        {
            get => _previewMode;
            set { _previewMode = value; if (IsLoaded) ApplyPreviewMode(); }
        }

        public MainWindow()
        {
            // Named XAML elements exist only after this call, so every step below that touches
            // them must come after it.
            InitializeComponent();
            Localization.LanguageChanged += OnLanguageChanged;
            // The crown is visible from frame zero: no organic self-reveal.
            SplashCrown.IntroAge = 0;
            // Splash, preview surfaces, frame scheme and account chip are themed before the first
            // frame so the window never shows an unthemed state.
            ApplySplashTheme();
            ApplyPreviewSurfaceScheme();
            PreviewFrameScheme.Apply(this);
            ApplyAccountChipScheme();
            _accountOpenTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(320) };
            _accountOpenTimer.Tick += AccountOpenTimer_Tick;
            _accountCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
            _accountCloseTimer.Tick += AccountCloseTimer_Tick;
            // Flag files in the per-user Obtetec folder switch parts of the splash off. Only
            // their existence is checked, never their content.
            var cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
            // Flag files are checked once here; creating or deleting one takes effect at the next
            // launch.
            if (File.Exists(Path.Combine(cfg, "splash_content_off.on"))) SplashContent.Visibility = Visibility.Collapsed;
            if (File.Exists(Path.Combine(cfg, "splash_glow_off.on"))) SplashGlow.Visibility = Visibility.Collapsed;
            {
                var nofx = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec", "nofx.on");
                // StripEffects walks the tree once at Loaded, so effects on pages created later
                // are not cleared.
                if (File.Exists(nofx)) Loaded += (_, _) => StripEffects(this);
            }
            // The native handle first exists at SourceInitialized; RoundedCorners and
            // FitWindowToMonitor both need it, and FitWindowToMonitor returns early without one.
            SourceInitialized += (_, _) => { RoundedCorners(); FitWindowToMonitor(); };
            // A DPI change (for example, moving to another monitor) refits only a normal-state
            // window and restarts the home wordmark for the new size.
            DpiChanged += (_, _) => { if (WindowState == WindowState.Normal) FitWindowToMonitor(restartWordmark: true); };
            StateChanged += (_, _) => ApplyWindowState();
            // Each resize refits the splash stage, recomputes the UI scale and queues an aspect
            // correction; nav density is deferred to Loaded priority so it reads heights after
            // layout.
            SizeChanged += (_, _) =>
            {
                FitStartupStageToWindow();
                ApplyUiScale();
                NormalizeFourteenElevenAspect();
                Dispatcher.BeginInvoke(new Action(ApplyNavDensity), DispatcherPriority.Loaded);
            };
            // Deferred to Loaded priority so ActualWidth/ActualHeight are measured before the
            // scale and nav density are computed.
            Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(() => { FitStartupStageToWindow(); ApplyUiScale(); ApplyNavDensity(); ApplyPreviewMode(); }), DispatcherPriority.Loaded);
            // SystemEvents is static and would keep this window reachable, so the Closed handler
            // below unsubscribes it.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
            Closed += (_, _) =>
            {
                Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
                _accountOpenTimer.Stop();
                _accountCloseTimer.Stop();
                AccountPopup.IsOpen = false;
                // ToList takes a snapshot because closing widgets changes Application.Windows
                // while it is being enumerated.
                foreach (var window in Application.Current.Windows.OfType<CompanionWidget>().ToList())
                    window.CloseFromHost();
                try { FpsMonitor.Stop(); } catch { }
            };
            // Automation launches skip this so scripted runs do not steal focus; the
            // ApplicationIdle priority lets the first layout and render finish first.
            if (!IsAutomationLaunch()) Loaded += (_, _) => Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(ForceStartupForegroundOnce));
            // Pause the animated backdrop while the window is inactive or hidden.
            Deactivated += (_, _) => AmbientBackdrop.Pause();
            Activated += (_, _) => AmbientBackdrop.Resume();
            IsVisibleChanged += (_, _) => { if (IsVisible) AmbientBackdrop.Resume(); else AmbientBackdrop.Pause(); };
            Admin.ElevationNeeded += OnElevationNeeded;
            UpdateAdminState();
            // The static sheen layer only shows on the light theme.
            Sheen.Visibility = Theme.IsDark ? Visibility.Collapsed : Visibility.Visible;
            // Left navigation is a mutually exclusive radio group.
            foreach (var nav in new[]
            {
                Nav0, NavQuick, NavProduct, Nav1, NavRegistry, Nav2,
                NavGpuTune, Nav3, Nav4, Nav5, Nav6, Nav7, NavPerformance, Nav8, Nav9, NavCrash, NavCompanion, NavIcc, NavBackup, NavSettings, NavTheme
            })
            {
                // A shared GroupName lets WPF uncheck the other items when one is checked; all of
                // these items also route their clicks to Nav_Click.
                nav.GroupName = "NavMain";
                nav.Click += Nav_Click;
            }
            // The splash plays unless the launch is automated or the nosplash flag file exists in
            // the app's AppData folder.
            bool animate = !IsAutomationLaunch()
                && !File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec", "nosplash.on"));
            // Without the splash the home page is shown right away; with it, PlayStartupAsync
            // builds the home page behind the splash.
            if (!animate) GoTo(0);
            // Browse-only ribbon.
            BrowseBar.Visibility = Admin.BrowseOnly ? Visibility.Visible : Visibility.Collapsed;
            // Starts compact so the rail opens collapsed; the width is set directly because no
            // animation has run yet.
            SetNavCompact(true);
            NavShell.Width = NavCompactWidth;
            // Applies the title shell margin and corner radius before the first layout.
            ApplyWindowState();
            SetupTray();
            // ApplicationIdle defers the widget until the main window has rendered.
            Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(RestoreCompanionWidgetAtStartup), DispatcherPriority.ApplicationIdle);
            // Account chip and authorization state.
            UpdateAccountBadge();
            AuthState.Changed += OnAuthStateChanged;
            // Fire-and-forget refresh; its result arrives later through AuthState.Changed, which
            // updates the chip and may lock preview mode.
            Loaded += (_, _) => AuthState.RefreshAsync();
            Closed += (_, _) => AuthState.Changed -= OnAuthStateChanged;
            // The startup layer is collapsed and made click-through so it cannot cover the page
            // when no splash plays.
            if (!animate) { StartupLayer.Visibility = Visibility.Collapsed; StartupLayer.IsHitTestVisible = false; }
            else
            {
                // The task is discarded; PlayStartupAsync has no error handling of its own, and
                // its own flags stop it after a close.
                Loaded += (_, _) => _ = PlayStartupAsync();
                Closed += (_, _) => _startupFinished = true;
            }
        }

        /// <summary>
        /// Opens the companion widget once after startup when the saved preference enables it and
        /// no widget window is open; automation launches skip it, and any exception is swallowed.
        /// </summary>
        private void RestoreCompanionWidgetAtStartup()
        {
            if (IsAutomationLaunch()) return;
            try
            {
                var preferences = CompanionPrefs.Load();
                if (!preferences.WidgetEnabled)
                    return;
                if (Application.Current.Windows.OfType<CompanionWidget>().Any())
                    return;
                new CompanionWidget().Show();
            }
            catch
            {
                // Widget restoration is optional; never block startup.
            }
        }

        // ====== Account chip + authorization ======
        private void OnAuthStateChanged()
        {
            // Invoke marshals to the UI thread, since the Changed event may be raised from a
            // refresh that is not on it. Losing full authorization while not in preview saves
            // BrowseOnly, marks the lock and enters preview plus browse-only. Regaining it undoes
            // this only if this handler set the lock. For example, preview turned on through
            // PreviewMode stays on after sign-in.
            Dispatcher.Invoke(() =>
            {
                UpdateAccountBadge();
                bool full = AuthState.IsLoggedIn && AuthState.IsActivated;
                if (!full && !_previewMode)
                {
                    _browseOnlyBeforeLoss = Admin.BrowseOnly;
                    _lockedFromFull = true;
                    _previewMode = true;
                    Admin.BrowseOnly = true;
                    ApplyPreviewMode();
                }
                else if (full && _lockedFromFull && _previewMode)
                {
                    _previewMode = false;
                    Admin.BrowseOnly = _browseOnlyBeforeLoss;
                    _lockedFromFull = false;
                    ApplyPreviewMode();
                }
            });
        }
        /// <summary>
        /// Derives three chip states from the two flags: activated shows Ok and ring opacity 0.95,
        /// signed in but not activated shows Accent and 0.72, signed out shows Danger and 0.45.
        /// Resource references rather than fixed brushes let a theme switch recolor the dots
        /// without calling this again.
        /// </summary>
        private void UpdateAccountBadge()
        {
            bool loggedIn = AuthState.IsLoggedIn;
            bool activated = AuthState.IsActivated;
            LoginStateText.Text = Localization.T(loggedIn ? "已登录" : "未登录");
            LicenseStateText.Text = Localization.T(activated ? "已激活" : "未激活");
            LoginStateText.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
            LicenseStateText.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
            LoginDot.SetResourceReference(Border.BackgroundProperty, loggedIn ? "Ok" : "Danger");
            LicenseDot.SetResourceReference(Border.BackgroundProperty, activated ? "Ok" : "Danger");
            AccountDot.SetResourceReference(Border.BackgroundProperty, activated ? "Ok" : loggedIn ? "Accent" : "Danger");
            AccountRing.Opacity = activated ? 0.95 : (loggedIn ? 0.72 : 0.45);
            AccountBtn.ToolTip = Localization.T(!loggedIn ? "登录 OBTETEC ID" : !activated ? "输入激活码" : "账户状态");
            UpdateAccountPopup();
        }
        /// <summary>
        /// Re-renders the localized chip text and relocalizes the popup content, which is not part
        /// of the page tree.
        /// </summary>
        private void OnLanguageChanged(object? sender, EventArgs e)
        {
            UpdateAccountBadge();
            Localization.Apply(AccountPopup.Child);
        }

        /// <summary>
        /// Pending hover timers are stopped and the popup is closed first, so a queued tick cannot
        /// reopen the popup over the sign-in overlay.
        /// </summary>
        private void Account_Click(object sender, RoutedEventArgs e)
        {
            _accountOpenTimer.Stop();
            _accountCloseTimer.Stop();
            AccountPopup.IsOpen = false;
            OpenAuthDialog();
        }

        /// <summary>
        /// Entering cancels a pending close; when the popup is already open nothing more is needed,
        /// otherwise the open delay restarts from zero.
        /// </summary>
        private void AccountBtn_MouseEnter(object sender, MouseEventArgs e)
        {
            _accountCloseTimer.Stop();
            if (AccountPopup.IsOpen) return;
            _accountOpenTimer.Stop();
            _accountOpenTimer.Start();
        }

        /// <summary>
        /// Leaving cancels a pending open; a close is scheduled only when the popup is actually
        /// open.
        /// </summary>
        private void AccountBtn_MouseLeave(object sender, MouseEventArgs e)
        {
            _accountOpenTimer.Stop();
            if (!AccountPopup.IsOpen) return;
            _accountCloseTimer.Stop();
            _accountCloseTimer.Start();
        }

        /// <summary>
        /// The pointer is checked again at tick time, so a brief pass over the button does not open
        /// the popup.
        /// </summary>
        private void AccountOpenTimer_Tick(object? sender, EventArgs e)
        {
            _accountOpenTimer.Stop();
            if (AccountBtn.IsMouseOver) ShowAccountPopup();
        }

        /// <summary>
        /// Closes only when the pointer is over neither the button nor the popup, which lets the
        /// pointer move between them during the 60 ms grace period.
        /// </summary>
        private void AccountCloseTimer_Tick(object? sender, EventArgs e)
        {
            _accountCloseTimer.Stop();
            if (!AccountBtn.IsMouseOver && !AccountPopup.IsMouseOver)
                AccountPopup.IsOpen = false;
        }

        private void AccountPopup_MouseEnter(object sender, MouseEventArgs e)
        {
            _accountCloseTimer.Stop();
        }

        /// <summary>
        /// Moving from the popup back onto the button keeps it open; otherwise the same grace
        /// period as the button applies.
        /// </summary>
        private void AccountPopup_MouseLeave(object sender, MouseEventArgs e)
        {
            if (AccountBtn.IsMouseOver) return;
            _accountCloseTimer.Stop();
            _accountCloseTimer.Start();
        }

        /// <summary>
        /// The content is refreshed before opening so the popup never shows state from an earlier
        /// auth change.
        /// </summary>
        private void ShowAccountPopup()
        {
            UpdateAccountPopup();
            AccountPopup.IsOpen = true;
        }

        /// <summary>
        /// Fills the popup from AuthState. The license line is a "not bound" text when no code is
        /// cached; for a "VSK-" code only the last four characters stay visible, so a code ending
        /// in 7Q2K shows as VSK-****-****-****-7Q2K. Any other non-empty value is shown as
        /// cloud-activated text.
        /// </summary>
        private void UpdateAccountPopup()
        {
            bool loggedIn = AuthState.IsLoggedIn;
            bool activated = AuthState.IsActivated;
            PopAccountText.Text = Localization.T(loggedIn ? AuthState.AccountMasked : "未登录");
            PopLoginText.Text = Localization.T(loggedIn ? "已登录" : "未登录");
            PopLicenseText.Text = Localization.T(activated ? "已激活" : "未激活");
            PopLoginDot.SetResourceReference(Border.BackgroundProperty, loggedIn ? "Ok" : "Danger");
            PopLicenseDot.SetResourceReference(Border.BackgroundProperty, activated ? "Ok" : "Danger");
            PopAccountHint.Text = Localization.T(activated ? "点击左上角管理账户" : loggedIn ? "点击左上角输入激活码" : "点击左上角登录 OBTETEC ID");
            var cachedLicense = AuthState.License;
            PopLicenseCodeText.Text = string.IsNullOrWhiteSpace(cachedLicense) ? Localization.T("未绑定")
                : cachedLicense.StartsWith("VSK-", StringComparison.Ordinal) ? "VSK-****-****-****-" + (cachedLicense.Length >= 4 ? cachedLicense[^4..] : "----")
                : Localization.T("云端授权 · 已激活");
        }
        /// <summary>
        /// Shows the sign-in overlay inside this window. The open flag is set before any work so
        /// re-entry is blocked. The view is chosen from AuthState: account status when signed in
        /// and activated, activation when only signed in, otherwise whatever PrepareForOpen leaves.
        /// Any failure clears the flag and collapses the host so a later click can retry.
        /// </summary>
        private void OpenAuthDialog()
        {
            if (_accountDialogOpen) return;
            _accountDialogOpen = true;
            HidePreviewGate();
            try
            {
                EnsureAuthHost();
                if (_authHostedWindow == null)
                    throw new InvalidOperationException("auth host unavailable");
                var authWindow = _authHostedWindow;
                authWindow.PrepareForOpen();
                if (AuthState.IsLoggedIn && AuthState.IsActivated) authWindow.ShowAccountStatus();
                else if (AuthState.IsLoggedIn) authWindow.ShowActivationForAccount();
                AuthHost.Visibility = Visibility.Visible;
                AuthHost.IsHitTestVisible = true;
                // A running opacity animation would override a local value, so it is cleared
                // before Opacity is set to 0 and the 160 ms fade-in starts.
                AuthHost.BeginAnimation(OpacityProperty, null);
                AuthHost.Opacity = 0;
                AuthHost.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                authWindow.FocusInitial();
            }
            catch (Exception)
            {
                _accountDialogOpen = false;
                AuthHost.Visibility = Visibility.Collapsed;
                UpdateAccountBadge();
            }
        }

        /// <summary>
        /// Creates the hosted AuthWindow once and moves its body into AuthHostContent;
        /// DismissRequested is wired to close the overlay. If no body is returned, the window is
        /// closed and an exception is thrown, which both callers catch.
        /// </summary>
        private void EnsureAuthHost()
        {
            if (_authHostedWindow != null) return;
            var window = new AuthWindow { IsHosted = true, HostWindow = this };
            window.DismissRequested += DismissAuthOverlay;
            var body = window.DetachBodyForHost();
            if (body == null)
            {
                window.Close();
                throw new InvalidOperationException("auth body unavailable");
            }
            _authHostedWindow = window;
            AuthHostContent.Content = body;
        }

        /// <summary>
        /// Builds the auth host after the splash so the first real open is quick. The host is made
        /// visible at opacity 0 and ignores input so its content gets laid out. At ApplicationIdle
        /// it is collapsed again with opacity and hit testing restored, unless a real open has
        /// happened in the meantime.
        /// </summary>
        private void PrewarmAuthOverlay()
        {
            if (_authHostedWindow != null) return;
            try
            {
                EnsureAuthHost();
                AuthHost.Visibility = Visibility.Visible; AuthHost.IsHitTestVisible = false; AuthHost.Opacity = 0;
                Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                {
                    if (!_accountDialogOpen)
                    {
                        AuthHost.Visibility = Visibility.Collapsed;
                        AuthHost.Opacity = 1;
                        AuthHost.IsHitTestVisible = true;
                    }
                }));
            }
            catch (Exception)
            {
                AuthHost.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// A no-op when the overlay is not open, which makes Escape and repeated dismiss calls
        /// safe. If the dismiss follows an activation made in preview mode, a fresh MainWindow is
        /// created, made the application main window and shown before this one closes, so a window
        /// stays open throughout. BrowseOnly is cleared first only when the process is elevated.
        /// </summary>
        private void DismissAuthOverlay()
        {
            if (!_accountDialogOpen) return;
            _accountDialogOpen = false;
            AuthHost.BeginAnimation(OpacityProperty, null);
            AuthHost.Visibility = Visibility.Collapsed;
            AuthHost.Opacity = 1;
            UpdateAccountBadge();
            if (AuthState.IsActivated && _previewMode)
            {
                // Activation during browse only transitions into a full window.
                if (Admin.IsElevated) Admin.BrowseOnly = false;
                var next = new MainWindow();
                Application.Current.MainWindow = next;
                next.Show();
                CloseForAccountUpgrade();
            }
        }
        // ====== Preview frame, exact preview overlay and locked gate ======
        internal void CloseForAccountUpgrade()
        {
            _closeWithoutPrompt = true;
            _accountOpenTimer.Stop();
            _accountCloseTimer.Stop();
            AccountPopup.IsOpen = false;
            Close();
        }
        /// <summary>
        /// In preview mode the overlay covers the pages; a click opens the gate and is marked
        /// handled so it does not reach anything underneath.
        /// </summary>
        private void PreviewOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_previewMode) return;
            ShowPreviewGate();
            e.Handled = true;
        }

        /// <summary>
        /// The gate swallows its own clicks so they do not bubble to the overlay handler and reopen
        /// the gate.
        /// </summary>
        private void PreviewGate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void PreviewLogin_Click(object sender, RoutedEventArgs e)
        {
            HidePreviewGate();
            OpenAuthDialog();
        }

        private void PreviewContinue_Click(object sender, RoutedEventArgs e)
        {
            HidePreviewGate();
        }

        private void ShowPreviewGate()
        {
            if (!_previewMode) return;
            PreviewGateShade.Visibility = Visibility.Visible;
            PreviewGate.Visibility = Visibility.Visible;
        }

        private void HidePreviewGate()
        {
            PreviewGateShade.Visibility = Visibility.Collapsed;
            PreviewGate.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Capture hooks reuse the normal show paths. AccountButtonScreenPoint returns the center
        /// of the account button in screen coordinates.
        /// </summary>
        public void ShowPreviewGateForCapture() => ShowPreviewGate();
        public void ShowAccountPopupForCapture() => ShowAccountPopup();
        public Point AccountButtonScreenPoint() =>
            AccountBtn.PointToScreen(new Point(AccountBtn.ActualWidth / 2, AccountBtn.ActualHeight / 2));

        /// <summary>
        /// The tray icon comes from the running executable and falls back to the generic
        /// application icon if extraction fails or no path is available. The tray is visible from
        /// construction, and its menu offers restore, a separator and exit; double-clicking the
        /// icon also restores the window.
        /// </summary>
        private void SetupTray()
        {
            System.Drawing.Icon icon = null;
            try
            {
                var path = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(path)) icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
            }
            catch { }
            if (icon == null) icon = System.Drawing.SystemIcons.Application;
            _tray = new NotifyIcon { Icon = icon, Text = "OBTETEC · 调校台", Visible = true };
            var menu = new ContextMenuStrip();
            menu.Items.Add("显示 OBTETEC", null, (_, _) => RestoreFromTray());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("退出", null, (_, _) => ExitForReal());
            _tray.ContextMenuStrip = menu;
            _tray.DoubleClick += (_, _) => RestoreFromTray();
        }

        /// <summary>
        /// Leaving the taskbar and hiding keeps the process running; the balloon is shown with a
        /// 2000 ms timeout, and a failure to show it is ignored.
        /// </summary>
        private void HideToTray()
        {
            ShowInTaskbar = false;
            Hide();
            try { _tray.ShowBalloonTip(2000, "OBTETEC", "已缩到托盘，双击图标即可回来。", ToolTipIcon.None); } catch { }
        }

        /// <summary>
        /// Applies the preview flag to the shell. The overlay blocks input and PageHost is disabled
        /// so page controls are inert. A running AurkynRuntime is stopped on a pool thread so the
        /// UI thread does not block. The 52-DIP top margin keeps page content below the preview
        /// title strip. The gate is hidden on every change.
        /// </summary>
        private void ApplyPreviewMode()
        {
            PreviewOverlay.Visibility = _previewMode ? Visibility.Visible : Visibility.Collapsed;
            HidePreviewGate();
            if (_previewMode && AurkynRuntime.IsRunning)
                System.Threading.Tasks.Task.Run(() => AurkynRuntime.Stop());
            PageHost.IsEnabled = !_previewMode;
            // Reserve the frame's internal top band so no page control can be
            // hidden or overlapped by the preview title strip.
            PageHost.Margin = _previewMode ? new Thickness(0, 52, 0, 0) : new Thickness(0);
            BrowseBar.Visibility = Admin.BrowseOnly ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// With PageHost disabled and covered, the wheel is forwarded by hand to the page's most
        /// scrollable ScrollViewer. One 120-unit notch moves it 40 DIPs, clamped to 0 through
        /// ScrollableHeight; for example, offset 100 with delta +120 becomes 60.
        /// </summary>
        private void PreviewOverlay_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var sv = FindLargestScrollViewer(PageHost);
            if (sv == null || sv.ScrollableHeight <= 0) return;
            double target = Math.Max(0, Math.Min(sv.ScrollableHeight, sv.VerticalOffset - e.Delta / 3d));
            sv.ScrollToVerticalOffset(target);
            e.Handled = true;
        }

        /// <summary>
        /// Returns null when no ScrollViewer exists in the tree; nested viewers compete on
        /// ScrollableHeight, so an inner list can win over the page's outer scroller.
        /// </summary>
        private static ScrollViewer? FindLargestScrollViewer(DependencyObject root)
        {
            if (root == null) return null;
            var all = new List<ScrollViewer>();
            CollectScrollViewers(root, all);
            return all.OrderByDescending(s => s.ScrollableHeight).FirstOrDefault();
        }

        /// <summary>
        /// Depth-first walk of the visual tree that keeps descending below each ScrollViewer it
        /// finds.
        /// </summary>
        private static void CollectScrollViewers(DependencyObject node, List<ScrollViewer> into)
        {
            if (node is ScrollViewer sv) into.Add(sv);
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(node); i < n; i++)
                CollectScrollViewers(VisualTreeHelper.GetChild(node, i), into);
        }

        /// <summary>
        /// Windows normally refuses SetForegroundWindow from a process that is not in the
        /// foreground. Attaching this thread's input to the current foreground window's thread lets
        /// the calls below take effect. The attachment is undone in finally, and any failure is
        /// ignored.
        /// </summary>
        private void ForceStartupForegroundOnce()
        {
            if (_startupForegroundForced) return;
            _startupForegroundForced = true;
            try
            {
                var handle = new WindowInteropHelper(this).Handle;
                if (handle == IntPtr.Zero) return;
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                ShowWindow(handle, SwShowRestore);
                var foreground = GetForegroundWindow();
                uint foregroundThread = foreground != IntPtr.Zero
                    ? GetWindowThreadProcessId(foreground, out _) : 0;
                uint currentThread = GetCurrentThreadId();
                bool attached = false;
                if (foregroundThread != 0 && foregroundThread != currentThread)
                    attached = AttachThreadInput(currentThread, foregroundThread, true);
                try
                {
                    BringWindowToTop(handle);
                    SetForegroundWindow(handle);
                    SetFocus(handle);
                    Activate();
                    Focus();
                }
                finally
                {
                    if (attached) AttachThreadInput(currentThread, foregroundThread, false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Restores the window and raises it. Toggling Topmost on and off brings it in front of
        /// other windows without leaving it topmost.
        /// </summary>
        public void RestoreFromTray()
        {
            ShowInTaskbar = true;
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            Topmost = true;
            Topmost = false;
            Focus();
        }

        /// <summary>
        /// The flag is set before Shutdown so OnClosing, which runs during shutdown, does not
        /// cancel the close or prompt again.
        /// </summary>
        private void ExitForReal()
        {
            _exitForReal = true;
            try { _tray.Visible = false; _tray.Dispose(); } catch { }
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Shuts down AurkynRuntime and the tray before the base class finishes closing; each step
        /// is guarded so a failure cannot stop the close.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            try { AurkynRuntime.Shutdown(); } catch { }
            try { _tray.Visible = false; _tray.Dispose(); } catch { }
            base.OnClosed(e);
        }

        /// <summary>
        /// Only closes marked by _closeWithoutPrompt or _exitForReal go through. Otherwise the
        /// saved mode decides: "exit" calls ExitForReal, "tray" hides to the tray, and anything
        /// else shows ClosePrompt. Cancelling the prompt or choosing nothing keeps the window open.
        /// The Remember checkbox saves the choice so later closes skip the prompt.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (_closeWithoutPrompt) return;
            if (_exitForReal) return;
            var mode = ClosePrefs.Load();
            // X == real exit, as the prompt's "退出": a never-shown hosted AuthWindow would keep
            // the last-window shutdown from happening.
            if (mode == "exit") { e.Cancel = true; ExitForReal(); return; }
            if (mode == "tray") { e.Cancel = true; HideToTray(); return; }
            // "ask": cancel the close and show a themed 3-option dialog.
            e.Cancel = true;
            var cp = new ClosePrompt { Owner = this };
            if (cp.ShowDialog() != true || cp.Choice == CloseChoice.None) return;  // dialog dismissed -> keep running
            if (cp.Choice == CloseChoice.Tray)
            {
                if (cp.Remember) ClosePrefs.Save("tray");
                HideToTray();
            }
            else if (cp.Choice == CloseChoice.Exit)
            {
                if (cp.Remember) ClosePrefs.Save("exit");
                ExitForReal();
            }
        }

        // No-FX mode: clear every Effect in the visual tree.
        private void StripEffects(DependencyObject root)
        {
            if (root is UIElement u && u.Effect != null) u.Effect = null;
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++) StripEffects(VisualTreeHelper.GetChild(root, i));
        }

        /// <summary>
        /// Sets the DWM corner preference and border color on the native handle; errors, including
        /// on systems without these attributes, are swallowed.
        /// </summary>
        private void RoundedCorners()
        {
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                int pref = 2; // DWMWCP_ROUND
                DwmSetWindowAttribute(hwnd, 33, ref pref, 4);
                int noBorder = unchecked((int)0xFFFFFFFE); // DWMWA_COLOR_NONE: no 1px Win11 border ring
                DwmSetWindowAttribute(hwnd, 34, ref noBorder, 4);
            }
            catch { }
        }

        /// <summary>
        /// Clamps the backdrop variant to 0 through 3; for example, 7 selects variant 3.
        /// </summary>
        public void DemoBackground(int variant)
        {
            AmbientBackdrop.Variant = Math.Clamp(variant, 0, 3);
        }

        /// <summary>
        /// Sizes nav rows from the available height. Example: shell height 800 shows the footer and
        /// group labels. An unmeasured list gets 800-80-70 = 650, the header height is
        /// round(650×0.036) = 23, six headers use 138, and 20 visible items give
        /// floor((650-138-4)/20) = 25, which is clamped up to 26. Below a 740 shell height, headers
        /// collapse to 0 and every item shows a kicker instead.
        /// </summary>
        private void ApplyNavDensity()
        {
            if (NavList == null) return;
            double shellH = NavShell != null && NavShell.ActualHeight > 0 ? NavShell.ActualHeight : Math.Max(1, ActualHeight - 90);
            // Footer (admin/elevate) stays visible at the minimum usable height;
            // it hides only when the main window is much shorter.
            bool showFooter = shellH >= 700;
            NavFooter.Visibility = showFooter ? Visibility.Visible : Visibility.Collapsed;
            NavFooter.Opacity = _navCompact ? 0 : 1;
            NavFooter.IsHitTestVisible = !_navCompact;
            // Below the natural height the group labels hide and items show kickers.
            bool naturalLabels = shellH >= 740;
            double listH = NavScroll != null && NavScroll.ActualHeight > 0 ? NavScroll.ActualHeight : Math.Max(1, shellH - 80 - (showFooter ? 70 : 0));
            int breakH = naturalLabels
                ? (int)Math.Clamp(Math.Round(listH * 0.036), 22, 26)
                : 0;
            int headersUsed = breakH * 6;
            var allItems = new System.Collections.Generic.List<NavItem>();
            CollectNavItems(NavList, allItems);
            int visibleCount = allItems.Count(i => i.Visibility == Visibility.Visible);
            // With no visible items the row height is computed as if there were 16, which avoids
            // dividing by zero.
            if (visibleCount < 1) visibleCount = 16;
            int pitch = (int)Math.Clamp(Math.Floor((listH - headersUsed - 4) / visibleCount), 26, 44);
            foreach (var nav in allItems)
            {
                nav.ItemHeight = pitch;
                nav.Margin = new Thickness(0);
                nav.ShowKicker = !naturalLabels;
            }
            foreach (var grp in new[] { NavProductGroup, NavGroupSystem, NavGroupGraphics, NavGroupRuntime, NavGroupLab, NavGroupRepair })
            {
                grp.Height = breakH;
                grp.Visibility = naturalLabels ? Visibility.Visible : Visibility.Collapsed;
            }
            ApplyNavGroupVisuals(naturalLabels);
        }

        /// <summary>
        /// Each group header shows its text label while the rail is expanded and a break marker
        /// while it is compact; both are hidden when groups are hidden.
        /// </summary>
        private void ApplyNavGroupVisuals(bool showGroups)
        {
            void Apply(Border header, FrameworkElement label, FrameworkElement marker)
            {
                header.Visibility = showGroups ? Visibility.Visible : Visibility.Collapsed;
                header.Opacity = 1;
                label.Opacity = showGroups && !_navCompact ? 1 : 0;
                marker.Opacity = showGroups && _navCompact ? 1 : 0;
            }
            Apply(NavProductGroup, NavProductLabel, NavProductBreak);
            Apply(NavGroupSystem, NavGroupSystemLabel, NavGroupSystemBreak);
            Apply(NavGroupGraphics, NavGroupGraphicsLabel, NavGroupGraphicsBreak);
            Apply(NavGroupRuntime, NavGroupRuntimeLabel, NavGroupRuntimeBreak);
            Apply(NavGroupLab, NavGroupLabLabel, NavGroupLabBreak);
            Apply(NavGroupRepair, NavGroupRepairLabel, NavGroupRepairBreak);
        }

        /// <summary>
        /// Descends only through Panel children; a NavItem inside a non-Panel container such as a
        /// Border is not collected.
        /// </summary>
        private static void CollectNavItems(Panel root, System.Collections.Generic.List<NavItem> items)
        {
            foreach (UIElement child in root.Children)
            {
                if (child is NavItem nav) items.Add(nav);
                else if (child is Panel panel) CollectNavItems(panel, items);
            }
        }

        /// <summary>
        /// Recomputes the scale and nav density on demand, so a capture reflects the current size
        /// without waiting for queued layout callbacks.
        /// </summary>
        public void RefreshNavDensityForShot()
        {
            ApplyUiScale();
            ApplyNavDensity();
        }
        public double UiScale => _uiScale;

        // Maximize is immediately restored; the window always stays in normal state.
        private void ApplyWindowState()
        {
            if (WindowState == WindowState.Maximized)
                WindowState = WindowState.Normal;
            // Kiosk compact layout is removed; always stay in standard windowed mode.
            const bool kioskFit = false;
            // The standard layout insets the title shell by 10 DIPs on every side and rounds it
            // with a 16-DIP radius.
            TitleShell.Margin = kioskFit ? new Thickness(0) : new Thickness(10, 10, 10, 10);
            TitleShell.CornerRadius = kioskFit ? new CornerRadius(0) : new CornerRadius(16);
        }
        /// <summary>
        /// Matches the layout of the Win32 RECT struct filled by GetWindowRect, which is in
        /// physical pixels.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(nint hWnd, out NativeRect rect);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter,
            int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint hWnd);

        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(nint hWnd);

        [DllImport("user32.dll")]
        private static extern nint GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(nint hWnd, int command);

        [DllImport("user32.dll")]
        private static extern nint SetFocus(nint hWnd);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        /// <summary>
        /// SetWindowPos flags that keep the current z-order and do not activate the window while it
        /// is moved or resized.
        /// </summary>
        private const uint SwpNoZOrder = 0x0004;
        private const uint SwpNoActivate = 0x0010;
        private const int SwShowRestore = 9;

        /// <summary>
        /// Sizes and centers the window on its monitor. Example, 1920x1080 at 100% with a 1920x1040
        /// work area: the height is round(1080×894/1080) = 894 and the width round(894×14/11) =
        /// 1138; both fit, so the window is placed at (391, 73). On 1366x768 with a 728 work
        /// height, the first pass gives 809 wide, under 1040, so the height becomes fitH 712 and
        /// the width 906.
        /// </summary>
        private void FitWindowToMonitor(bool restartWordmark = false)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero) return;
            var screen = Screen.FromHandle(hwnd);
            var work = screen.WorkingArea;
            // A zero-sized work area gives no basis for fitting, so the current size is kept.
            if (work.Width < 1 || work.Height < 1) return;
            var dpi = VisualTreeHelper.GetDpi(this);
            double dpiX = dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1;
            double dpiY = dpi.DpiScaleY > 0 ? dpi.DpiScaleY : 1;
            var workDipW = work.Width / dpiX;
            var workDipH = work.Height / dpiY;
            // WinForms returns physical pixels; resize from a DPI-neutral window.
            double dipUnitsPerMonitorHeight = screen.Bounds.Height / dpiY;
            double fitW = Math.Max(1, workDipW - WindowEdgeMargin * 2);
            double fitH = Math.Max(1, workDipH - WindowEdgeMargin * 2);
            double targetH = Math.Round(dipUnitsPerMonitorHeight * WindowHeightRatio);
            double targetW = Math.Round(targetH * WindowAspect);
            if (targetW > fitW) { targetW = fitW; targetH = Math.Round(targetW / WindowAspect); }
            if (targetH > fitH) { targetH = fitH; targetW = Math.Round(targetH * WindowAspect); }
            if (targetW < MinUsableWindowWidth)
            {
                targetH = fitH; targetW = Math.Round(targetH * WindowAspect);
                if (targetW > fitW) { targetW = fitW; targetH = Math.Round(targetW / WindowAspect); }
            }
            targetW = Math.Max(1, Math.Round(targetW));
            targetH = Math.Max(1, Math.Round(targetH));
            if (targetW < 1 || targetH < 1) return;
            // Minimums never exceed the fitted size; otherwise WPF would enlarge the window past
            // the work area on small screens.
            MinWidth = Math.Min(960, targetW); MinHeight = Math.Min(640, targetH);
            // Width and Height are set in DIPs for WPF, while SetWindowPos needs physical pixels,
            // so the fitted size is converted back here.
            int w = (int)Math.Round(targetW * dpiX), h = (int)Math.Round(targetH * dpiY);
            string fitLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec", "fit.log");
            bool fitDiag = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec", "fitdiag.on"));
            if (fitDiag) File.AppendAllText(fitLog,
                $"screen={screen.Bounds.Width}x{screen.Bounds.Height} work={work.Width}x{work.Height} " +
                $"dpi={dpiX:0.##}/{dpiY:0.##} workDip={workDipW:0}x{workDipH:0} " +
                $"target={targetW:0}x{targetH:0} ratio={targetW/targetH:0.####} before={ActualWidth:0}x{ActualHeight:0}\r\n");
            WindowStartupLocation = WindowStartupLocation.Manual;
            Width = targetW;
            Height = targetH;
            // Centers the window in the work area in physical pixels with integer division; the
            // left and top include the work-area origin so secondary monitors work.
            SetWindowPos(hwnd, IntPtr.Zero, work.Left + (work.Width - w) / 2, work.Top + (work.Height - h) / 2, w, h, SwpNoZOrder | SwpNoActivate);
            Dispatcher.BeginInvoke(new Action(() => ApplyUiScale()), DispatcherPriority.Loaded);
            // Native resize reveals its final DWM backing on the next pass.
            // Apply the same device-pixel target once more after layout settles.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                if (WindowState != WindowState.Normal) return;
                if (!GetWindowRect(hwnd, out var actual)) return;
                int actualW = actual.Right - actual.Left;
                int actualH = actual.Bottom - actual.Top;
                if (actualW < 1 || actualH < 1) return;
                SetWindowPos(hwnd, IntPtr.Zero,
                    work.Left + Math.Max(0, (work.Width - actualW) / 2),
                    work.Top + Math.Max(0, (work.Height - actualH) / 2),
                    actualW, actualH, SwpNoZOrder | SwpNoActivate);
            }));
            // The home wordmark restarts only after layout is idle, so it is measured at the new
            // size.
            if (restartWordmark) Dispatcher.BeginInvoke(new Action(() => RestartHomeWordmark()), DispatcherPriority.ApplicationIdle);
            if (fitDiag) Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                GetWindowRect(hwnd, out var wr);
                File.AppendAllText(fitLog,
                    $"after actual={ActualWidth:0}x{ActualHeight:0} " +
                    $"rect={wr.Right - wr.Left}x{wr.Bottom - wr.Top} at={wr.Left},{wr.Top}\r\n");
            }));
        }

        // Monitor DPI/resolution replacement can settle after WM messages.
        private void OnDisplaySettingsChanged(object? sender, EventArgs e)
        {
            // Each notification restarts a 700 ms timer, so a burst of display changes causes one
            // ICC update and one refit 700 ms after the last of them.
            if (_displayRefreshTimer == null)
            {
                _displayRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
                _displayRefreshTimer.Tick += (_, _) =>
                {
                    _displayRefreshTimer.Stop();
                    try { Obtetec.Core.IccDisplay.HandleDisplayChanged(); } catch { }
                    FitWindowToMonitor(restartWordmark: true);
                };
            }
            _displayRefreshTimer.Stop();
            _displayRefreshTimer.Start();
        }

        private void RestartHomeWordmark()
        {
            // Only acts when the home page is the one displayed.
            if (PageHost.Content is HomePage home)
                home.RestartWordmarkForDisplayChange();
        }

        public void EnterWidgetEditForTest()
        {
            if (PageHost.Content is HomePage hp) hp.EnterWidgetEditForTest();
        }

        // Content column has a fixed width.
        private double ContentMaxWidth() => 1180;

        private double _uiScale = 1.0;
        /// <summary>
        /// 1517 by 1192 is also 14:11, so a window at the target aspect gets the same ratio on both
        /// axes.
        /// </summary>
        private const double DesignWidth = 1517, DesignHeight = 1192;  // scale reference (original); DPI fit sets exact window-size ratio.

        // The whole UI derives from one scale factor fitted to the window size.
        private void ApplyUiScale()
        {
            double scale;
            var env = Environment.GetEnvironmentVariable("OBTETEC_UISCALE");
            // OBTETEC_UISCALE replaces the fitted scale only when it parses as an
            // invariant-culture number from 0.5 to 1.6. Any other value is ignored.
            if (double.TryParse(env, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var forced) && forced >= 0.5 && forced <= 1.6)
            {
                scale = forced;
            }
            else
            {
                // Before the first layout ActualWidth is 0, so the requested Width/Height stand
                // in.
                double w = ActualWidth > 0 ? ActualWidth : Width;
                double h = ActualHeight > 0 ? ActualHeight : Height;
                scale = Math.Min(w / DesignWidth, h / DesignHeight);
                scale = Math.Clamp(scale, 0.54, 1.55);
            }
            if (WindowScale != null) { WindowScale.ScaleX = scale; WindowScale.ScaleY = scale; }
            PageHost.MaxWidth = ContentMaxWidth();
            PageHost.Width = ContentMaxWidth();
            PageHost.HorizontalAlignment = HorizontalAlignment.Center;
            // No per-page layout scaling.
            PageHost.LayoutTransform = Transform.Identity;
            _uiScale = scale;
        }

        // Bring a resized window back to the 14:11 aspect, keeping its center
        // and fitting it inside the work area. The flag prevents the correction
        // from feeding back into itself.
        private bool _aspectNormalizing;
        /// <summary>
        /// Every resize queues at most one correction, because the flag stays set until the idle
        /// callback runs. The callback's own Width/Height change raises SizeChanged again, which
        /// then finds the width within 2.5 DIPs of ideal and stops. Example: dragging to 1300x894
        /// gives an ideal width of 1138, so the window narrows to 1138 around the same center.
        /// </summary>
        private void NormalizeFourteenElevenAspect()
        {
            if (_aspectNormalizing || WindowState != WindowState.Normal) return;
            _aspectNormalizing = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _aspectNormalizing = false;
                if (WindowState != WindowState.Normal) return;
                double currentW = ActualWidth, currentH = ActualHeight;
                // Tiny sizes seen during minimize or early layout are skipped.
                if (currentW < 80 || currentH < 60) return;
                double idealW = Math.Round(currentH * WindowAspect);
                if (Math.Abs(currentW - idealW) < 2.5) return;
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero) return;
                var screen = Screen.FromHandle(hwnd);
                var work = screen.WorkingArea;
                var dpi = VisualTreeHelper.GetDpi(this);
                double dpiX = dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1;
                double dpiY = dpi.DpiScaleY > 0 ? dpi.DpiScaleY : 1;
                double fitW = Math.Max(1, work.Width / dpiX - WindowEdgeMargin * 2);
                double fitH = Math.Max(1, work.Height / dpiY - WindowEdgeMargin * 2);
                double newW = idealW, newH = currentH;
                // When the ideal width does not fit the work area, height shrinks to match; the
                // height check then runs on the result.
                if (newW > fitW) { newW = fitW; newH = Math.Round(newW / WindowAspect); }
                if (newH > fitH) { newH = fitH; newW = Math.Round(newH * WindowAspect); }
                double centerX = Left + currentW / 2, centerY = Top + currentH / 2;
                double left = centerX - newW / 2, top = centerY - newH / 2;
                double waLeft = work.Left / dpiX;
                double waTop = work.Top / dpiY;
                double waW = work.Width / dpiX;
                double waH = work.Height / dpiY;
                // Keeps the corrected window at least the edge margin inside the work area, with
                // the work area converted from physical pixels to DIPs.
                left = Math.Max(waLeft + WindowEdgeMargin, Math.Min(left, waLeft + waW - newW - WindowEdgeMargin));
                top = Math.Max(waTop + WindowEdgeMargin, Math.Min(top, waTop + waH - newH - WindowEdgeMargin));
                // Minimums are lowered if needed so WPF does not grow the window back above the
                // corrected size.
                MinWidth = Math.Min(MinWidth, newW); MinHeight = Math.Min(MinHeight, newH);
                Width = newW; Height = newH; Left = left; Top = top;
                ApplyUiScale();
            }), DispatcherPriority.ApplicationIdle);
        }

        // The rail expands on hover and collapses shortly after the pointer leaves.
        private void NavShell_MouseEnter(object sender, MouseEventArgs e)
        {
            // A pending collapse is cancelled, so moving out and back in quickly keeps the rail
            // open.
            _navCollapseTimer?.Stop();
            SetNavExpanded(true);
        }

        private void NavShell_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_navCollapseTimer == null)
            {
                _navCollapseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(260) };
                _navCollapseTimer.Tick += (_, _) => { _navCollapseTimer.Stop(); SetNavExpanded(false); };
            }
            _navCollapseTimer.Stop();
            _navCollapseTimer.Start();
        }

        /// <summary>
        /// Sets the requested state, queues a density pass and switches compact visuals at once.
        /// The width animates from the current actual width, so reversing midway continues
        /// smoothly: 200 ms ease-out to 232 or 160 ms ease-in-out to 60. When the width is already
        /// within 0.5 of the target, it is set directly.
        /// </summary>
        private void SetNavExpanded(bool expanded)
        {
            _navExpanded = expanded;
            Dispatcher.BeginInvoke(new Action(ApplyNavDensity), DispatcherPriority.Loaded);
            if (expanded) SetNavCompact(false); else SetNavCompact(true);
            double from = NavShell.ActualWidth;
            if (double.IsNaN(from) || from <= 0) from = NavShell.Width;
            double to = expanded ? NavExpandedWidth : NavCompactWidth;
            if (Math.Abs(from - to) < 0.5) { NavShell.BeginAnimation(FrameworkElement.WidthProperty, null); NavShell.Width = to; if (!expanded) SetNavCompact(true); return; }
            var anim = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(expanded ? 200 : 160))
            { EasingFunction = new CubicEase { EasingMode = expanded ? EasingMode.EaseOut : EasingMode.EaseInOut } };
            // If the rail was toggled again before this animation ended, the newer request owns
            // the width and this handler does nothing. Otherwise the animation is removed and the
            // local Width is set, so later reads of NavShell.Width agree with what is shown.
            anim.Completed += (_, _) =>
            {
                if (_navExpanded != expanded) return;
                NavShell.BeginAnimation(FrameworkElement.WidthProperty, null);
                NavShell.Width = to;
                if (!expanded) SetNavCompact(true);
            };
            NavShell.BeginAnimation(FrameworkElement.WidthProperty, anim);
        }

        /// <summary>
        /// Switches brand text, footer and item compactness. Kicker visibility follows whether
        /// ApplyNavDensity left the group headers visible, read from the System group's visibility.
        /// </summary>
        private void SetNavCompact(bool compact)
        {
            if (_navCompact == compact) return;
            _navCompact = compact;
            NavBrandText.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            NavFooter.Opacity = compact ? 0 : 1;
            NavFooter.IsHitTestVisible = !compact;
            bool groupsShown = NavGroupSystem.Visibility == Visibility.Visible;
            ApplyNavGroupVisuals(groupsShown);
            foreach (var nav in new[] { Nav0, NavQuick, NavProduct, Nav1, NavRegistry, Nav2, NavGpuTune, Nav3, Nav4, Nav5, Nav6, Nav7, NavPerformance, Nav8, Nav9, NavCrash, NavCompanion, NavIcc, NavBackup, NavSettings })
            {
                nav.IsCompact = compact;
                nav.ShowKicker = !groupsShown;
            }
        }

        // Non-interactive shot hooks: prove the open state deterministically. Both are
        // no-ops when already in the requested state.
        public void DemoNavExpanded()
        {
            if (_navExpanded) return;
            SetNavExpanded(true);
        }

        public void DemoNavCollapsed()
        {
            // Hit testing on the rail is turned off first so a pointer left over the rail cannot
            // re-expand it; this also happens when the rail is already collapsed.
            NavShell.IsHitTestVisible = false;
            if (!_navExpanded && _navCompact && Math.Abs(NavShell.Width - NavCompactWidth) < 1) return;
            SetNavExpanded(false);
            NavShell.BeginAnimation(FrameworkElement.WidthProperty, null);
            NavShell.Width = NavCompactWidth;
            SetNavCompact(true);
        }

        /// <summary>
        /// Builds a diagnostic string of rail geometry in window coordinates: window width, brand
        /// block position, scroll sizes and offset, footer state, group header position, and each
        /// listed item's top and height.
        /// </summary>
        public string NavProbe()
        {
            var navs = new[] { Nav0, NavQuick, NavProduct, Nav1, NavRegistry, Nav2, NavGpuTune, Nav3, Nav4, NavIcc, Nav5, Nav6, Nav7, NavPerformance, Nav8, Nav9, NavCrash, NavCompanion, NavBackup };
            var navEntries = new List<string>();
            foreach (var n in navs)
            {
                var p = n.TranslatePoint(new Point(0, 0), this);
                navEntries.Add($"{n.Name}=y{p.Y:0.0}/h{n.ActualHeight:0.0}");
            }
            var groupPos = NavProductGroup.TranslatePoint(new Point(0, 0), this);
            var bp = BrandBlock.TranslatePoint(new Point(0, 0), this);
            return $"window_w={ActualWidth:0.0}; brand_x={bp.X:0.0}/w{BrandBlock.ActualWidth:0.0}/center{bp.X + BrandBlock.ActualWidth / 2:0.0}; " +
                   $"shell_h={NavShell.ActualHeight:0.0}; scroll_h={NavScroll.ActualHeight:0.0}; extent={NavScroll.ExtentHeight:0.0}; offset={NavScroll.VerticalOffset:0.0}; " +
                   $"footer={NavFooter.Visibility}/{NavFooter.ActualHeight:0.0}; " +
                   $"compact={_navCompact}; category_y={NavProductCategory.TranslatePoint(new Point(0, 0), this).Y:0.0}/h{NavProductCategory.ActualHeight:0.0}; " +
                   $"header={NavProductGroup.Visibility} y{groupPos.Y:0.0} h{NavProductGroup.ActualHeight:0.0}; " +
                   $"{String.Join("; ", navEntries)}";
        }

        // ====== Startup ======
        internal static bool IsAutomationLaunch()
        {
            // Any argument containing "splash", in any letter case, counts as a normal launch even
            // next to automation flags. For example, "--shot:home --splash" returns false and
            // plays the splash. Otherwise the launch is automated when a shot, selftest,
            // scrolltest, scrollpages, homeperf, themetest, navprobe, uitest, l10naudit or
            // fulltest flag is present.
            var args = Environment.GetCommandLineArgs();
            if (args.Any(a => a.Contains("splash", StringComparison.OrdinalIgnoreCase))) return false;
            return args.Any(a =>
                a.StartsWith("--shot:", StringComparison.OrdinalIgnoreCase)
                || a.Equals("--selftest", StringComparison.OrdinalIgnoreCase)
                || a.Equals("--scrolltest", StringComparison.OrdinalIgnoreCase)
                || a.Equals("--scrollpages", StringComparison.OrdinalIgnoreCase)
                || a.Equals("--homeperf", StringComparison.OrdinalIgnoreCase)
                || a.Equals("--themetest", StringComparison.OrdinalIgnoreCase)
                || a.Equals("--navprobe", StringComparison.OrdinalIgnoreCase)
                || a.Equals("--uitest", StringComparison.OrdinalIgnoreCase)
                || a.StartsWith("--l10naudit", StringComparison.OrdinalIgnoreCase)
                || a.Equals("--fulltest", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Runs the splash from start to landing. The home page is built after a short yield so it
        /// exists behind the splash. The three probes start on low-priority threads before the
        /// paced checks that await them. Each await is followed by a _startupFinished check because
        /// a close or an earlier ShrinkStartup ends the sequence. GC latency is lowered during the
        /// animation and restored by ShrinkStartup.
        /// </summary>
        private async Task PlayStartupAsync()
        {
            if (_startupStarted || _startupFinished) return;
            _startupStarted = true;
            AmbientBackdrop.Pause();
            await Dispatcher.Yield(DispatcherPriority.Loaded);
            await Task.Delay(40);
            if (_startupFinished) return;
            if (!_pages.ContainsKey(0)) GoTo(0);
            await Dispatcher.Yield(DispatcherPriority.Background);
            if (_startupFinished) return;
            _probeMem = LowPriorityWork<DeepTune.MemInfo?>(() =>
            {
                try { return DeepTune.Memory(); }
                catch { return null; }
            });
            _probeGpu = LowPriorityWork(() =>
            {
                try { return GpuSpoof.List().Count; }
                catch { return -1; }
            });
            _probeVirt = LowPriorityWork(() =>
            {
                try
                {
                    var state = Virt.Detect(false);
                    return "vbs=" + state.VbsStatus + " hvci=" + state.HvciRunning;
                }
                catch { return "unread"; }
            });
            PrepareStartup();
            SplashCrown.IntroRate = 1.25;
            SplashCrown.StartIntro();
            var introClock = Stopwatch.StartNew();
            AnimateStartupIn();
            StartFrameProbe();
            GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
            await RunStartupChecksAsync();
            if (_startupFinished) return;
            // Lets the crown intro finish before landing. For example, with a 3 s intro and 2100
            // ms already elapsed, it waits 900 + 80 = 980 ms; a negative remainder means no wait.
            double remaining = SplashCrown.IntroWallSeconds * 1000 - introClock.ElapsedMilliseconds;
            if (remaining > 0) await Task.Delay((int)Math.Ceiling(remaining) + 80);
            if (_startupFinished) return;
            ShrinkStartup(660);
        }

        /// <summary>
        /// Records the time of every CompositionTarget.Rendering callback from here until
        /// StopFrameProbe.
        /// </summary>
        private void StartFrameProbe()
        {
            // Frame logging runs only with OBTETEC_FRAMELOG=1.
            if (Environment.GetEnvironmentVariable("OBTETEC_FRAMELOG") != "1") return;
            _frameMarks = new List<double>();
            _frameClock = Stopwatch.StartNew();
            CompositionTarget.Rendering += OnFrameProbe;
        }

        private void OnFrameProbe(object? sender, EventArgs e)
        {
            _frameMarks?.Add(_frameClock!.Elapsed.TotalMilliseconds);
        }

        /// <summary>
        /// Reports frame gaps over 18 ms and the mean frame time. For example, marks at 0, 16 and
        /// 50 ms list "t=50ms gap=34.0" and give avg 25.0. The report goes to startupframes.txt,
        /// write errors are ignored, and the marks are nulled so a second call does nothing.
        /// </summary>
        private void StopFrameProbe()
        {
            if (_frameMarks == null) return;
            CompositionTarget.Rendering -= OnFrameProbe;
            var report = new StringBuilder();
            for (int i = 1; i < _frameMarks.Count; i++)
            {
                double gap = _frameMarks[i] - _frameMarks[i - 1];
                if (gap > 18) report.AppendLine($"t={_frameMarks[i]:0}ms gap={gap:0.0}");
            }
            int frames = _frameMarks.Count;
            double avg = frames <= 1 ? 0 : (_frameMarks[^1] - _frameMarks[0]) / (frames - 1);
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "startupframes.txt"),
                    $"frames={frames} avg={avg:0.0}ms" + Environment.NewLine + report, Encoding.UTF8);
            }
            catch { }
            _frameMarks = null;
        }

        /// <summary>
        /// LongRunning gives the work its own thread rather than a pool thread, so lowering the
        /// priority does not slow pool work; the previous priority is restored in finally anyway.
        /// </summary>
        private static Task<T> LowPriorityWork<T>(Func<T> work)
        {
            return Task.Factory.StartNew(() =>
            {
                var thread = System.Threading.Thread.CurrentThread;
                var previous = thread.Priority;
                thread.Priority = System.Threading.ThreadPriority.BelowNormal;
                try { return work(); }
                finally { thread.Priority = previous; }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// The bar shows the share of steps finished before this one: step 3 of 6 sets (2×330/6) =
        /// 110 px, one third. 330 only serves as the pixel scale that SetBar divides out.
        /// </summary>
        private void SetCheck(int index, string label)
        {
            SplashMeta.Text = "SELF-CHECK " + index + "/" + CheckCount + " · " + label;
            SetBar((index - 1) * 330d / CheckCount);
        }

        /// <summary>
        /// Clamps to 0 through 1 and animates over 260 ms from the previous fraction.
        /// </summary>
        private void SetBar(double pixels)
        {
            double to = Math.Max(0, Math.Min(1, pixels / 330));
            double from = _barFrac;
            _barFrac = to;
            ProgressScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(260)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }

        private void PassCheck()
        {
            SplashMeta.Text = "SELF-CHECK " + CheckCount + "/" + CheckCount + " · PASSED";
            SetBar(330);
        }

        /// <summary>
        /// WaitUntil waits against fixed marks counted from the start (350, 700, 1050, 1400, 1750
        /// and 2000 ms), so a slow probe delays a step without pushing the later marks back. For
        /// example, if the memory probe finishes at 1200 ms, WaitUntil(1050) returns at once and
        /// step 4 appears at 1200 ms.
        /// </summary>
        private async Task RunStartupChecksAsync()
        {
            var clock = Stopwatch.StartNew();
            async Task WaitUntil(int atMs)
            {
                int left = atMs - (int)clock.ElapsedMilliseconds;
                if (left > 0) await Task.Delay(left);
            }
            void Note(string s) => _checkReport.AppendLine(s);

            SetCheck(1, "CONFIG & THEME");
            Note("theme=" + (Theme.IsDark ? "dark" : "light") + " gpu=" + AppPrefs.GpuAcceleration);
            await WaitUntil(350);
            SetCheck(2, "PAGE FABRIC");
            Note("home=" + (_pages.ContainsKey(0) ? "built" : "missing"));
            await WaitUntil(700);
            SetCheck(3, "HARDWARE PROBE");
            // Probe failures arrive as null, -1 or "unread" from the probe lambdas rather than as
            // exceptions.
            var mem = await _probeMem!;
            int gpus = await _probeGpu!;
            Note("mem=" + (mem == null ? "unread" : $"{mem.TotalGb:0.0}/{mem.UsedGb:0.0}GB") + " gpus=" + gpus);
            await WaitUntil(1050);
            SetCheck(4, "PRIVILEGE GATE");
            UpdateAdminState();
            Note("elevated=" + Admin.IsElevated + " browseOnly=" + Admin.BrowseOnly);
            await WaitUntil(1400);
            SetCheck(5, "VIRTUALIZATION");
            var virt = await _probeVirt!;
            Note(virt + " backup=" + Virt.HasBackup);
            await WaitUntil(1750);
            SetCheck(6, "SHELL & BACKEND");
            Note("tray=" + (_tray != null));
            await WaitUntil(2000);
            PassCheck();
            // The report is stamped with local time and total elapsed milliseconds; a failure to
            // write it is ignored.
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "selfcheck.txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ms=" + clock.ElapsedMilliseconds + Environment.NewLine + _checkReport,
                    Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Keeps the full-window splash elements matched to the window while the startup layer is
        /// visible. The content margin is 5.5% of each dimension, with a floor of 30 and 26; for
        /// 1138x894 that gives 62.6 right and 49.2 bottom.
        /// </summary>
        private void FitStartupStageToWindow()
        {
            if (StartupStage == null || ActualWidth < 120 || ActualHeight < 120) return;
            if (StartupLayer.Visibility != Visibility.Visible) return;
            StartupStage.Width = Math.Max(1, ActualWidth);
            StartupStage.Height = Math.Max(1, ActualHeight);
            SplashContent.Margin = new Thickness(0, 0, Math.Max(30, ActualWidth * 0.055), Math.Max(26, ActualHeight * 0.055));
            SplashCrownCircle.Width = Math.Max(1, ActualWidth);
            SplashCrownCircle.Height = Math.Max(1, ActualHeight);
            CrownClipHost.Width = Math.Max(1, ActualWidth);
            CrownClipHost.Height = Math.Max(1, ActualHeight);
            CrownClipGeo.Rect = new Rect(0, 0, Math.Max(1, ActualWidth), Math.Max(1, ActualHeight));
        }

        /// <summary>
        /// Resets every splash transform, size and opacity to its initial full-window state and
        /// hides the page, so the splash starts clean whatever ran before.
        /// </summary>
        private void PrepareStartup()
        {
            _startupTarget = FindAuroraFieldRect();
            if (_startupTarget.IsEmpty || _startupTarget.Width < 80 || _startupTarget.Height < 40)
                _startupTarget = new Rect(ActualWidth * 0.5 - 555, ActualHeight * 0.36, 1110, 262);
            SplashCrownCircle.Width = Math.Max(1, ActualWidth);
            SplashCrownCircle.Height = Math.Max(1, ActualHeight);
            SplashCrownCircle.HorizontalAlignment = HorizontalAlignment.Left;
            SplashCrownCircle.VerticalAlignment = VerticalAlignment.Top;
            SplashCrownCircle.Margin = new Thickness(0);
            CrownClipHost.Width = Math.Max(1, ActualWidth);
            CrownClipHost.Height = Math.Max(1, ActualHeight);
            CrownClipGeo.Rect = new Rect(0, 0, Math.Max(1, ActualWidth), Math.Max(1, ActualHeight));
            CrownClipGeo.RadiusX = 0;
            CrownClipGeo.RadiusY = 0;
            CrownScale.ScaleX = 1;
            CrownScale.ScaleY = 1;
            CrownShift.X = 0;
            CrownShift.Y = 0;
            SplashContent.VerticalAlignment = VerticalAlignment.Bottom;
            SplashContent.HorizontalAlignment = HorizontalAlignment.Right;
            SplashContent.Margin = new Thickness(0, 0, Math.Max(30, ActualWidth * 0.055), Math.Max(26, ActualHeight * 0.055));
            StartupStage.Width = Math.Max(1, ActualWidth);
            StartupStage.Height = Math.Max(1, ActualHeight);
            Canvas.SetLeft(StartupStage, 0);
            Canvas.SetTop(StartupStage, 0);
            StartupScale.ScaleX = 1;
            StartupScale.ScaleY = 1;
            StartupShift.X = 0;
            StartupShift.Y = 0;
            StartupStage.Opacity = 1;
            StartupBackdrop.Opacity = 1;
            PageHost.Opacity = 0;
            SplashContent.Opacity = 1;
            SplashCrown.GroundFade = 0;
        }

        /// <summary>
        /// Starts the intro timeline. The crown settles from 1.045× to 1× over 1.6 s after 0.5 s.
        /// The six letters brighten with 45 ms staggers from 1.7 s, the wordmark rises 10 DIPs from
        /// 1.76 s, and the glow pulses between 0.12 and 0.28 indefinitely from 1.6 s. The progress
        /// bar is reset to zero with its animation cleared.
        /// </summary>
        private void AnimateStartupIn()
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            CrownScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(1.045, 1, TimeSpan.FromSeconds(1.6)) { BeginTime = TimeSpan.FromMilliseconds(500), EasingFunction = ease });
            CrownScale.BeginAnimation(ScaleTransform.ScaleYProperty,
                new DoubleAnimation(1.045, 1, TimeSpan.FromSeconds(1.6)) { BeginTime = TimeSpan.FromMilliseconds(500), EasingFunction = ease });
            SplashCrown.BeginAnimation(OpacityProperty, null);
            SplashCrown.Opacity = 1;
            SplashMeta.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0.25, 1, TimeSpan.FromMilliseconds(420)) { BeginTime = TimeSpan.FromMilliseconds(340), EasingFunction = ease });
            var words = new[] { S1, S2, S3, S4, S5, S6 };
            for (int i = 0; i < words.Length; i++)
            {
                words[i].BeginAnimation(OpacityProperty,
                    new DoubleAnimation(0.4, 1, TimeSpan.FromMilliseconds(460)) { BeginTime = TimeSpan.FromMilliseconds(1700 + i * 45), EasingFunction = ease });
            }
            var rise = new TranslateTransform(0, 10);
            SplashWordmark.RenderTransform = rise;
            rise.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(620)) { BeginTime = TimeSpan.FromMilliseconds(1760), EasingFunction = ease });
            SplashProgressTrack.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 0.8, TimeSpan.FromMilliseconds(320)) { BeginTime = TimeSpan.FromMilliseconds(420) });
            SplashGlow.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0.12, 0.28, TimeSpan.FromSeconds(1.9))
                {
                    BeginTime = TimeSpan.FromMilliseconds(1600),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                });
            _barFrac = 0;
            ProgressScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            ProgressScale.ScaleX = 0;
        }

        /// <summary>
        /// Lands the splash onto the page. The flag is set first so PlayStartupAsync and any second
        /// call stop. The hole centers at 42% of the width and 50% of the height of the home page's
        /// frame, or of a fallback rectangle. Durations of 200 ms or less fall back to 660 ms.
        /// </summary>
        internal async void ShrinkStartup(double requested = 0)
        {
            if (_startupFinished) return;
            _startupFinished = true;
            double width = Math.Max(1, ActualWidth);
            double height = Math.Max(1, ActualHeight);
            Rect target = FindAuroraFieldRect();
            if (target.IsEmpty || target.Width < 80 || target.Height < 40)
                target = new Rect(width * 0.5 - 555, height * 0.34, 1110, 262);
            double holeX = target.X + target.Width * 0.42;
            double holeY = target.Y + target.Height * 0.5;
            // Durations of 200 ms or less are ignored. OBTETEC_LAND_MS can replace the duration
            // with a longer one.
            double ms = requested > 200 ? requested : 660;
            // This parse uses the current culture, so for example "900" works everywhere while
            // "900.5" depends on the decimal separator.
            if (double.TryParse(Environment.GetEnvironmentVariable("OBTETEC_LAND_MS"), out var forcedMs) && forcedMs > 200)
                ms = forcedMs;
            if (Environment.GetEnvironmentVariable("OBTETEC_LAND_LOG") == "1")
            {
                try
                {
                    var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "landing.txt"),
                        $"{DateTime.Now:HH:mm:ss.fff} win={width:0}x{height:0} target={target.X:0.0},{target.Y:0.0},{target.Width:0.0}x{target.Height:0.0} hole={holeX:0.0},{holeY:0.0} ms={ms:0}{Environment.NewLine}");
                }
                catch { }
            }
            // Page transforms and opacity are reset, with their animations cleared, so no page-in
            // animation competes with the landing.
            EnsurePageTransform();
            PageHost.BeginAnimation(OpacityProperty, null);
            PageHost.Opacity = 0;
            PageScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            PageScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            PageScale.ScaleX = 1;
            PageScale.ScaleY = 1;
            _pageTranslate?.BeginAnimation(TranslateTransform.YProperty, null);
            if (_pageTranslate != null) _pageTranslate.Y = 0;
            SplashRevealing?.Invoke();

            const double holeRadius = 0.86;
            const double feather = 0.1;
            Color canvas = Theme.IsDark ? Color.FromRgb(3, 6, 10) : Color.FromRgb(247, 251, 254);
            if (!Theme.IsDark && TryFindResource("Canvas") is LinearGradientBrush canvasBrush && canvasBrush.GradientStops.Count > 0)
                canvas = canvasBrush.GradientStops[0].Color;
            // Mask over the page in the canvas color: transparent inside the inner stop, opaque
            // outside the outer stop. RadiusX is scaled by height/width so the hole is a true
            // circle; at 1138x894 both radii are about 769 px.
            var holeBrush = new RadialGradientBrush
            {
                MappingMode = BrushMappingMode.RelativeToBoundingBox,
                Center = new Point(holeX / width, holeY / height),
                GradientOrigin = new Point(holeX / width, holeY / height),
                RadiusX = holeRadius * height / width,
                RadiusY = holeRadius
            };
            var innerStop = new GradientStop(Color.FromArgb(0, canvas.R, canvas.G, canvas.B), 0.06);
            var outerStop = new GradientStop(Color.FromArgb(255, canvas.R, canvas.G, canvas.B), 0.06 + feather);
            holeBrush.GradientStops.Add(innerStop);
            holeBrush.GradientStops.Add(outerStop);
            LandHoleMask.Width = width;
            LandHoleMask.Height = height;
            LandHoleMask.Fill = holeBrush;
            LandHoleLayer.Visibility = Visibility.Visible;

            var lead = TimeSpan.FromMilliseconds(120);
            var easeOut = new CubicEase { EasingMode = EasingMode.EaseOut };
            var easeIn = new CubicEase { EasingMode = EasingMode.EaseIn };
            SplashContent.BeginAnimation(OpacityProperty,
                new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(140)) { BeginTime = lead, EasingFunction = easeIn });
            SplashCrown.BeginAnimation(OpacityProperty,
                new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200)) { BeginTime = lead, EasingFunction = easeIn, FillBehavior = FillBehavior.HoldEnd });
            StartupBackdrop.BeginAnimation(OpacityProperty,
                new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(230)) { BeginTime = lead, EasingFunction = easeOut });
            AmbientBackdrop.Resume();
            LandEdge.Opacity = 0;
            // Both stops grow from 6% to 92% of the radius, keeping the 0.1 feather between them.
            // For the 660 ms default the sweep takes 540 ms after the 120 ms lead, ending at 660
            // ms.
            double sweepMs = Math.Max(260, ms - 120);
            innerStop.BeginAnimation(GradientStop.OffsetProperty,
                new DoubleAnimation(0.06, 0.92, TimeSpan.FromMilliseconds(sweepMs)) { BeginTime = lead, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            outerStop.BeginAnimation(GradientStop.OffsetProperty,
                new DoubleAnimation(0.06 + feather, 0.92 + feather, TimeSpan.FromMilliseconds(sweepMs)) { BeginTime = lead, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            // Setting the page to visible is safe here because the opaque mask still covers it;
            // only the growing hole shows it.
            PageHost.Opacity = 1;

            // The 20 ms added to the duration lets the sweep end before the splash parts are
            // collapsed and the startup layer is removed from its parent panel.
            await Task.Delay(TimeSpan.FromMilliseconds(ms + 20));
            SplashCrown.Visibility = Visibility.Collapsed;
            SplashContent.Visibility = Visibility.Collapsed;
            LandHoleLayer.Visibility = Visibility.Collapsed;
            PageHost.Opacity = 1;
            if (StartupLayer.Parent is Panel parent) parent.Children.Remove(StartupLayer);
            SplashDone = true;
            SplashFinished?.Invoke();
            StopFrameProbe();
            try { GCSettings.LatencyMode = GCLatencyMode.Interactive; } catch { }
            StartCruiseInBackground();
            MaybePromptExperimentReview();
            // Background priority builds the auth overlay after the reveal work queued above.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(PrewarmAuthOverlay));
        }

        /// <summary>
        /// Prompts about an unconfirmed experiment session 900 ms after landing, checking again in
        /// case it was resolved in the meantime. The review is marked done whatever the answer; Yes
        /// opens page 18.
        /// </summary>
        private void MaybePromptExperimentReview()
        {
            if (IsAutomationLaunch() || !ExperimentMode.ReviewPending) return;
            Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                await Task.Delay(900);
                if (!ExperimentMode.ReviewPending) return;
                var answer = MessageBox.Show(
                    "上次实验模式还没有确认结束。\n\n要现在打开备份还原页查看本次还原点吗？系统不会被自动还原。",
                    "OBTETEC · 实验模式待确认", MessageBoxButton.YesNo, MessageBoxImage.Information);
                ExperimentMode.MarkReviewed();
                if (answer == MessageBoxResult.Yes) GoTo(18);
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// After 4 s on a pool thread, starts AurkynRuntime only for a fully signed-in, activated
        /// session that is not in preview or browse-only mode; errors are swallowed.
        /// </summary>
        private void StartCruiseInBackground()
        {
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(4000);
                    if (_previewMode || Admin.BrowseOnly || !AuthState.IsLoggedIn || !AuthState.IsActivated) return;
                    AurkynRuntime.Initialize();
                    if (!AurkynRuntime.IsRunning) AurkynRuntime.Start();
                }
                catch { }
            });
        }

        private ScaleTransform PageScale
        {
            get
            {
                EnsurePageTransform();
                return _pageScale!;
            }
        }

        /// <summary>
        /// Builds the page transforms once: scale first, then translate, both around PageHost's
        /// center.
        /// </summary>
        private void EnsurePageTransform()
        {
            if (_pageScale != null) return;
            _pageScale = new ScaleTransform(1, 1);
            _pageTranslate = new TranslateTransform(0, 0);
            PageHost.RenderTransformOrigin = new Point(0.5, 0.5);
            var group = new TransformGroup();
            group.Children.Add(_pageScale);
            group.Children.Add(_pageTranslate);
            PageHost.RenderTransform = group;
        }

        /// <summary>
        /// Returns the home page frame's bounds in window coordinates, or Rect.Empty when the frame
        /// is missing, unmeasured or not under this window; callers fall back to a fixed rectangle.
        /// </summary>
        private Rect FindAuroraFieldRect()
        {
            var frame = FindAuroraFrameElement();
            if (frame == null || frame.ActualWidth < 1 || frame.ActualHeight < 1) return Rect.Empty;
            try
            {
                return frame.TransformToAncestor(this).TransformBounds(new Rect(0, 0, frame.ActualWidth, frame.ActualHeight));
            }
            catch
            {
                return Rect.Empty;
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree for an element named "AuroraFrame"; returns null
        /// unless the home page is displayed.
        /// </summary>
        private FrameworkElement? FindAuroraFrameElement()
        {
            if (PageHost.Content is not HomePage home) return null;
            var stack = new Stack<DependencyObject>();
            stack.Push(home);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node is FrameworkElement fe && fe.Name == "AuroraFrame") return fe;
                for (int i = 0, n = VisualTreeHelper.GetChildrenCount(node); i < n; i++)
                    stack.Push(VisualTreeHelper.GetChild(node, i));
            }
            return null;
        }

        // ====== Administrator state ======
        public void UpdateAdminState()
        {
            if (Admin.IsElevated)
            {
                AdminDot.Background = (Brush)FindResource("Ok");
                AdminText.Text = Localization.T("管理员 · 全功能");
                ElevateBtn.Visibility = Visibility.Collapsed;
                ElevateHint.Visibility = Visibility.Collapsed;
                return;
            }
            AdminDot.Background = (Brush)FindResource("Danger");
            AdminText.Text = Localization.T("受限 · 仅可浏览");
            ElevateBtn.Visibility = Visibility.Visible;
            ElevateHint.Visibility = Visibility.Collapsed;
        }

        // Elevation requests can arrive from other threads; marshal to the UI thread.
        private void OnElevationNeeded(string action)
        {
            // Ignored once elevated. The hint names the action that needs elevation, with
            // different text in browse-only mode. The button pulses from 1 to 0.45 and back twice,
            // about 1.7 s in all, ending at full opacity.
            Dispatcher.Invoke(() =>
            {
                if (Admin.IsElevated) return;
                UpdateAdminState();
                ElevateHint.Text = Admin.BrowseOnly
                    ? "当前是浏览模式：「" + action + "」需要管理员权限，点上面的按钮重启后即可修改。"
                    : "「" + action + "」需要管理员权限，点上面的按钮重启即可继续。";
                ElevateHint.Visibility = Visibility.Visible;
                ElevateBtn.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0.45, TimeSpan.FromMilliseconds(420)) { AutoReverse = true, RepeatBehavior = new RepeatBehavior(2) });
            });
        }

        private void Elevate_Click(object sender, RoutedEventArgs e)
        {
            Admin.RelaunchElevated(null);
        }

        // ====== Top bar buttons ======
        private void Theme_Click(object sender, RoutedEventArgs e)
        {
            // Toggles: the theme page returns home when it is already shown.
            if (_current == 19) { GoTo(0); return; }
            GoTo(19);
        }

        /// <summary>
        /// Page 17 has no nav item, so every item is unchecked and the page is shown with ShowPage
        /// directly. The previous page is remembered and given to ToolsPage; for example, opening
        /// tools from page 5 returns to 5. A second click while on tools goes back there.
        /// </summary>
        private void Tools_Click(object sender, RoutedEventArgs e)
        {
            if (_current == 17) { GoTo(_toolsReturnIndex); return; }
            _toolsReturnIndex = _current >= 0 ? _current : 0;
            var items = new List<NavItem>();
            CollectNavItems(NavList, items);
            foreach (var nav in items) nav.IsChecked = false;
            ShowPage(17);
            if (_pages.TryGetValue(17, out var page) && page is ToolsPage tools)
                tools.ReturnIndex = _toolsReturnIndex;
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // Same toggle as theme, for settings (page 12).
            if (_current == 12) { GoTo(0); return; }
            GoTo(12);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While the sign-in overlay is visible, every key is left to it; only Escape is taken
            // here, where it dismisses the overlay.
            if (AuthHost.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.Escape)
                {
                    DismissAuthOverlay();
                    e.Handled = true;
                }
                return;
            }
            // Ctrl+K opens or closes the command palette from anywhere outside the sign-in
            // overlay.
            if (e.Key == Key.K && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                ToggleCommandPalette();
                e.Handled = true;
                return;
            }
            // Escape, arrows and Enter go to the open palette before the page-level Escape below,
            // so Escape there closes only the palette.
            if (CommandPalette.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.Escape) { HideCommandPalette(); e.Handled = true; return; }
                if (e.Key == Key.Down) { MoveCommandSelection(1); e.Handled = true; return; }
                if (e.Key == Key.Up) { MoveCommandSelection(-1); e.Handled = true; return; }
                if (e.Key == Key.Enter) { OpenSelectedCommand(); e.Handled = true; return; }
            }
            if (e.Key != Key.Escape) return;
            // Escape leaves the settings, tools and theme pages for home; other pages ignore it.
            if (_current is 12 or 17 or 19)
            {
                GoTo(0);
                e.Handled = true;
            }
        }

        // ====== Command palette ======
        private void ToggleCommandPalette()
        {
            if (CommandPalette.Visibility == Visibility.Visible) { HideCommandPalette(); return; }
            ShowCommandPalette();
        }

        /// <summary>
        /// Clearing the text raises TextChanged while the palette is still hidden, so that handler
        /// skips the refresh; the list is refreshed explicitly. Focus is deferred to Input priority
        /// so it is applied after the palette becomes visible.
        /// </summary>
        private void ShowCommandPalette()
        {
            CommandSearch.Text = "";
            CommandPrompt.Visibility = Visibility.Visible;
            RefreshCommandList();
            CommandPalette.Visibility = Visibility.Visible;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                CommandSearch.Focus();
                Keyboard.Focus(CommandSearch);
            }), DispatcherPriority.Input);
        }

        private void HideCommandPalette()
        {
            CommandPalette.Visibility = Visibility.Collapsed;
            Keyboard.ClearFocus();
        }

        /// <summary>
        /// Selects the first result so Enter works without arrow keys; the empty-state text shows
        /// when nothing matches.
        /// </summary>
        private void RefreshCommandList()
        {
            var results = CommandCatalog.Search(CommandSearch.Text);
            CommandList.ItemsSource = results;
            CommandEmpty.Visibility = results.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (results.Count > 0) CommandList.SelectedIndex = 0;
        }

        /// <summary>
        /// Wraps at both ends: Up from the first item selects the last, Down from the last selects
        /// the first, and from no selection (-1) Down selects item 0.
        /// </summary>
        private void MoveCommandSelection(int delta)
        {
            int count = CommandList.Items.Count;
            if (count == 0) return;
            int next = CommandList.SelectedIndex + delta;
            if (next < 0) next = count - 1;
            if (next >= count) next = 0;
            CommandList.SelectedIndex = next;
            CommandList.ScrollIntoView(CommandList.SelectedItem);
        }

        /// <summary>
        /// Ignores Enter or double-click when nothing is selected; otherwise it closes the palette
        /// and navigates through GoTo.
        /// </summary>
        private void OpenSelectedCommand()
        {
            if (CommandList.SelectedItem is not CommandItem item) return;
            HideCommandPalette();
            GoTo(item.PageIndex);
        }

        public void ShowCommandPaletteForShot()
        {
            ShowCommandPalette();
            // A fixed query is set after showing, and the list is refreshed again explicitly.
            CommandSearch.Text = "优化";
            RefreshCommandList();
        }

        private void CommandSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            CommandPrompt.Visibility = string.IsNullOrEmpty(CommandSearch.Text) ? Visibility.Visible : Visibility.Collapsed;
            if (CommandPalette.Visibility == Visibility.Visible) RefreshCommandList();
        }

        private void CommandPalette_BackdropClick(object sender, MouseButtonEventArgs e)
        {
            // Only clicks that land on the backdrop itself close the palette; clicks that bubble
            // up from the list or search box do not.
            if (e.OriginalSource == CommandPalette) HideCommandPalette();
        }

        private void CommandList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenSelectedCommand();
        }

        private void Feedback_Click(object sender, RoutedEventArgs e)
        {
            // Names the current page for the feedback form; indices without a case, including -1
            // before any page is shown, report the home page's name.
            string page = _current switch
            {
                0 => "概览",
                1 => "系统调优",
                2 => "显卡伪装",
                3 => "NVIDIA 设置",
                4 => "DLSS 模型",
                5 => "电源计划",
                6 => "进程调度",
                7 => "运行环境",
                8 => "网络修复",
                9 => "实验性虚拟化修复",
                10 => "ICC 色彩",
                11 => "高级调优",
                12 => "设置",
                13 => "AURKYN",
                14 => "优化方案",
                15 => "显卡调校",
                17 => "外部工具",
                18 => "备份还原",
                19 => "外观",
                20 => "崩溃归因",
                21 => "副屏与小组件",
                22 => "性能档案",
                24 => "注册表调优",
                _ => "概览"
            };
            new FeedbackWindow(page) { Owner = this }.ShowDialog();
        }

        // ====== Theme ======
        public void ApplyTheme(bool dark, bool persist = true, string? id = null)
        {
            if (IsLoaded && RootGrid.Children.Count > 0)
            {
                try
                {
                    if (_themeVeil != null)
                    {
                        RootGrid.Children.Remove(_themeVeil);
                        _themeVeil = null;
                    }
                    var canvas = (Application.Current?.TryFindResource("Canvas") as Brush)?.Clone();
                    if (canvas != null)
                    {
                        try { canvas.Freeze(); } catch { }
                        var veil = new Border
                        {
                            Background = canvas,
                            IsHitTestVisible = false,
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            VerticalAlignment = VerticalAlignment.Stretch,
                            Opacity = 1
                        };
                        Grid.SetRowSpan(veil, Math.Max(1, RootGrid.RowDefinitions.Count));
                        Grid.SetColumnSpan(veil, Math.Max(1, RootGrid.ColumnDefinitions.Count));
                        Panel.SetZIndex(veil, 1000);
                        _themeVeil = veil;
                        RootGrid.Children.Add(veil);
                        ApplyThemeColors(id ?? Theme.CurrentId, dark, persist);
                        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(240)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                        // The field is cleared only if it still refers to this veil, since a newer
                        // change may already own the field.
                        fade.Completed += (_, _) =>
                        {
                            try { RootGrid.Children.Remove(veil); } catch { }
                            if (_themeVeil == veil) _themeVeil = null;
                        };
                        veil.BeginAnimation(OpacityProperty, fade);
                        return;
                    }
                }
                catch
                {
                    if (_themeVeil != null)
                    {
                        RootGrid.Children.Remove(_themeVeil);
                        _themeVeil = null;
                    }
                }
            }
            ApplyThemeColors(id ?? Theme.CurrentId, dark, persist);
        }

        /// <summary>
        /// Theme.Apply must run first because the splash and preview schemes read the updated
        /// resources. Rebinding, the sheen toggle and the redraw of every cached page, including
        /// hidden ones, then follow.
        /// </summary>
        private void ApplyThemeColors(string id, bool dark, bool persist = true)
        {
            Theme.Apply(id, dark, persist);
            ApplySplashTheme();
            ApplyPreviewSurfaceScheme();
            Theme.RebindBrushes(RootGrid);
            Sheen.Visibility = Theme.IsDark ? Visibility.Collapsed : Visibility.Visible;
            foreach (var page in _pages.Values) page.InvalidateVisual();
        }

        private void ApplySplashTheme()
        {
            if (SplashCrown == null) return;
            // Uses the resource only when it is a Color; a missing key or another type falls back
            // to the built-in value.
            Color Res(string key, Color fallback) => TryFindResource(key) is Color c ? c : fallback;
            SplashCrown.ApplyTheme(Theme.IsDark,
                Res("C.Accent", Color.FromRgb(99, 224, 255)),
                Res("C.Accent2", Color.FromRgb(139, 140, 255)),
                Res("C.Ink", Theme.IsDark ? Color.FromRgb(242, 250, 255) : Color.FromRgb(11, 22, 29)),
                Res("C.CanvasTop", Theme.IsDark ? Color.FromRgb(6, 11, 18) : Color.FromRgb(242, 246, 250)),
                Res("C.CanvasBottom", Theme.IsDark ? Color.FromRgb(2, 5, 9) : Color.FromRgb(227, 236, 243)));
        }

        private void ApplyPreviewSurfaceScheme()
        {
            PreviewUiScheme.Apply(this, Theme.IsDark);
            PreviewFrameScheme.ApplySurfaceOverrides();
            // The backdrop scrim takes whichever of the two schemes asks for more darkening.
            AmbientBackdrop.ScrimOpacity = Math.Max(PreviewUiScheme.BackgroundScrim(Theme.IsDark), PreviewFrameScheme.Scrim(Theme.IsDark));
        }

        private void ApplyAccountChipScheme()
        {
            // OBTETEC_ACCOUNT selects AccountChipBtn1..5. Any other value keeps the XAML style.
            if (!int.TryParse(Environment.GetEnvironmentVariable("OBTETEC_ACCOUNT"), out var variant) || variant < 1 || variant > 5) return;
            if (FindResource($"AccountChipBtn{variant}") is Style style) AccountBtn.Style = style;
        }

        // ====== Pages ======
        private void Nav_Click(object sender, RoutedEventArgs e)
        {
            // Nav tags are 1-based page numbers; the page index is the tag minus 1, and a
            // non-numeric tag string makes int.Parse throw.
            if (sender is not RadioButton button || button.Tag is not string tag) return;
            ShowPage(int.Parse(tag) - 1);
        }

        public void ShowPage(int index)
        {
            // Requesting the displayed index does nothing. A new index builds its page and caches
            // it; unmapped indices such as 11 or 23 get a HomePage, cached under that index.
            if (index == _current) return;
            if (!_pages.TryGetValue(index, out var page))
            {
                page = index switch
                {
                    0 => new HomePage(this),
                    1 => new DeepOptimizePage(this),
                    2 => new GpuPage(),
                    3 => new NvSettingsPage(),
                    4 => new DlssPage(),
                    5 => new PowerPage(),
                    6 => new PriorityPage(),
                    7 => new RuntimePage(),
                    8 => new NetworkPage(),
                    9 => new VirtPage(),
                    10 => new IccPage(),
                    12 => new SettingsPage(this),
                    13 => new ProductPage(),
                    14 => new QuickOptimizePage(),
                    15 => new GpuTuningPage(),
                    17 => new ToolsPage(this, ToolsPageView.Full),
                    18 => new BackupRestorePage(this),
                    19 => new ThemePage(this),
                    20 => new CrashAttributionPage(),
                    21 => new CompanionPage(),
                    22 => new PerformanceProfilePage(this),
                    24 => new DeepBoostPage(this),
                    _ => new HomePage(this)
                };
                _pages[index] = page;
            }
            // Automation launches answer the advanced-tuning confirmation without a dialog; normal
            // launches get ConfirmAdvancedUse each time page 15 is shown.
            if (index == 15 && page is GpuTuningPage devTuning && IsAutomationLaunch())
            {
                if (DevDeclineTuning) devTuning.DevDeclineAdvanced();
                else devTuning.DevAcceptAdvanced();
            }
            _current = index;
            PageHost.MaxWidth = ContentMaxWidth();
            PageHost.Content = page;
            // Localization and brushes are reapplied on every show, because a cached page may
            // predate a language or theme change.
            Localization.Apply(page);
            Theme.RebindBrushes(page);
            // Deferred to Loaded priority so the page's visual tree exists before its self-drawn
            // fields are refreshed.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => ResyncSelfDrawn(page)));
            if (index == 15 && page is GpuTuningPage tuning && !IsAutomationLaunch())
                tuning.ConfirmAdvancedUse(this);
            UpdateTopLeftActive();
            AnimatePageIn();
            page.Focus();
        }

        /// <summary>
        /// Fades the page in over 140 ms while lifting it 6 DIPs over 160 ms. During startup or
        /// with reduced motion it shows at once, so the splash landing is not disturbed.
        /// </summary>
        private void AnimatePageIn()
        {
            EnsurePageTransform();
            PageHost.BeginAnimation(OpacityProperty, null);
            _pageTranslate!.BeginAnimation(TranslateTransform.YProperty, null);
            if (Theme.ReduceMotion || !_startupFinished)
            {
                PageHost.Opacity = 1;
                _pageTranslate.Y = 0;
                return;
            }
            PageHost.Opacity = 0;
            _pageTranslate.Y = 6;
            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            var lift = new DoubleAnimation(6, 0, TimeSpan.FromMilliseconds(160)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            PageHost.BeginAnimation(OpacityProperty, fade);
            _pageTranslate.BeginAnimation(TranslateTransform.YProperty, lift);
        }

        private void UpdateTopLeftActive()
        {
            // Marks the top-left button of the current page with the "active" tag and clears the
            // others.
            ThemeBtn.Tag = _current == 19 ? "active" : null;
            ToolsBtn.Tag = _current == 17 ? "active" : null;
            SettingsBtn.Tag = _current == 12 ? "active" : null;
        }

        private void ResyncSelfDrawn(UserControl page)
        {
            // Skipped when another page replaced this one before the deferred call ran; otherwise
            // every FlowField in the page tree redraws with current theme colors.
            if (page == null || PageHost.Content != page) return;
            var stack = new Stack<DependencyObject>();
            stack.Push(page);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node is FlowField field) field.RefreshTheme();
                for (int i = 0, n = VisualTreeHelper.GetChildrenCount(node); i < n; i++)
                    stack.Push(VisualTreeHelper.GetChild(node, i));
            }
        }

        /// <summary>
        /// Returns whether the DeepBoost page was displayed and received the selection.
        /// </summary>
        public bool DemoSelectDeepBoost()
        {
            if (PageHost.Content is DeepBoostPage boost)
            {
                boost.SelectFirstForShot();
                return true;
            }
            return false;
        }

        public void DemoApplyAurkyn()
        {
            if (PageHost.Content is ProductPage product) product.DemoApplyForShot();
        }

        /// <summary>
        /// Clears the cache so other pages are rebuilt in the new language on their next show; the
        /// displayed page keeps its instance and is relocalized in place, as are the other open
        /// windows.
        /// </summary>
        public void ReloadForLanguage()
        {
            _pages.Clear();
            if (PageHost.Content is DependencyObject content) Localization.Apply(content);
            Localization.ApplyToOpenWindows();
        }

        public void GoTo(int index)
        {
            // Index 17 goes through Tools_Click, which toggles, so GoTo(17) while on tools returns
            // to the remembered page.
            if (index == 17)
            {
                Tools_Click(this, new RoutedEventArgs());
                return;
            }
            // Picks the nav item for the index; unmapped indices check Nav0 but still call
            // ShowPage with the original index.
            NavItem target = index switch
            {
                0 => Nav0,
                1 => Nav1,
                2 => Nav2,
                3 => Nav3,
                4 => Nav4,
                5 => Nav5,
                6 => Nav6,
                7 => Nav7,
                8 => Nav8,
                9 => Nav9,
                10 => NavIcc,
                12 => NavSettings,
                13 => NavProduct,
                14 => NavQuick,
                15 => NavGpuTune,
                18 => NavBackup,
                19 => NavTheme,
                20 => NavCrash,
                21 => NavCompanion,
                22 => NavPerformance,
                24 => NavRegistry,
                _ => Nav0
            };
            var items = new List<NavItem>();
            CollectNavItems(NavList, items);
            foreach (var nav in items)
            {
                if (nav != target) nav.IsChecked = false;
            }
            // Setting IsChecked does not raise Click, so ShowPage is called directly either way.
            // For example, GoTo(18) checks NavBackup and shows page 18.
            if (target.IsChecked == true)
            {
                ShowPage(index);
                return;
            }
            target.IsChecked = true;
            if (_current != index) ShowPage(index);
        }

        internal int CurrentPageForTest => _current;
        internal bool NavRegistryCheckedForTest => NavRegistry.IsChecked == true;
        internal string NavRegistryContentForTest => NavRegistry.Content?.ToString() ?? "";
        internal bool AuthHostVisibleForTest => AuthHost.Visibility == Visibility.Visible;

        internal void ClickToolsForTest()
        {
            Tools_Click(this, new RoutedEventArgs());
        }

        internal void ClickToolsBackForTest()
        {
            if (_pages.TryGetValue(17, out var page) && page is ToolsPage tools)
                tools.ClickBackForTest();
        }

        internal void ClickThemeForTest()
        {
            Theme_Click(this, new RoutedEventArgs());
        }

        internal void OpenAuthForTest()
        {
            OpenAuthDialog();
        }

        internal void OpenAuthLoginForTest()
        {
            OpenAuthDialog();
            _authHostedWindow?.ShowLoginForCapture();
        }

        internal void DismissAuthForTest()
        {
            DismissAuthOverlay();
        }

        // ====== Window chrome ======
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Double-clicks are ignored, since maximize is undone by ApplyWindowState; DragMove
            // runs only in normal state while the button is held.
            if (e.ClickCount == 2) return;
            if (WindowState != WindowState.Normal) return;
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void Min_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Goes through OnClosing, so the saved close preference or the prompt decides between
            // tray, exit and staying open.
            Close();
        }
    }
}
