/*
 * Drives a sign-in card that moves between login, registration, license activation and a success
 * or account-centre panel, based on the shared AuthState and the results of CloudAuthClient calls.
 * Login and registration both end in ApplyLoginResultAsync, which stores the session and then
 * tries to get a license from the response, the registration code or a refresh, in that order,
 * before choosing the success or activation panel. The card can run as its own window or have its
 * body moved into a host window, and close, minimize and drag follow that mode. Host code hears
 * the outcome through the Authenticated, PreviewRequested and DismissRequested events. A set of
 * internal and public helpers drives the same panels directly, without cloud calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Obtetec.Core;

namespace Obtetec.Views;

public partial class AuthWindow : Window
{
    /// <summary>
    /// Set only after this window applies or shows a session, and cleared on logout or account
    /// deletion. Activate_Click requires both this and AuthState.IsLoggedIn.
    /// </summary>
    private bool _loggedIn;
    /// <summary>
    /// Shared by login, registration and account deletion. While true, the login and register
    /// buttons stay disabled and a repeated delete click is ignored.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Stops a second Loaded event from starting another recovery while one is still awaiting. It
    /// is reset in the finally block, so a later load can try again.
    /// </summary>
    private bool _licenseRecoveryStarted;

    /// <summary>
    /// When true, CloseSelf, minimize and drag act on HostWindow or the host's handler rather than
    /// on this window.
    /// </summary>
    public bool IsHosted { get; set; }
    public Window? HostWindow { get; set; }

    public event Action? DismissRequested;
    public event Action? PreviewRequested;
    public event Action? Authenticated;

    /// <summary>
    /// A letter followed by 3 to 31 letters, digits, underscores or dashes, so 4 to 32 characters
    /// in total. For example "testuser" passes, while "0abc" and "abc" fail.
    /// </summary>
    private static readonly Regex UsernamePattern = new("^[A-Za-z][A-Za-z0-9_-]{3,31}$", RegexOptions.Compiled);
    /// <summary>
    /// A VSK or VRK prefix followed by four or five dash-separated groups of four uppercase letters
    /// or digits. Callers upper-case the input first, so lowercase typing still matches.
    /// </summary>
    private static readonly Regex LicensePattern = new("^(?:VSK|VRK)-[A-Z0-9]{4}(?:-[A-Z0-9]{4}){3,4}$", RegexOptions.Compiled);

    public AuthWindow()
    {
        InitializeComponent();
        // Loaded can fire more than once. The recovery call is fire-and-forget, and its own guard
        // prevents overlapping runs.
        Loaded += (_, _) =>
        {
            UsernameBox.Focus();
            _ = RecoverLicenseAsync();
        };
        // Setting the initial panel and button states after InitializeComponent ensures every
        // named element already exists.
        ShowLoginMode();
        UpdateLoginState();
        UpdateRegisterState();
    }

    private async Task RecoverLicenseAsync()
    {
        // Recovery runs only for a stored session that has no active license, where a server
        // refresh may turn up one issued elsewhere.
        if (_licenseRecoveryStarted || !AuthState.IsLoggedIn || AuthState.IsActivated) return;
        _licenseRecoveryStarted = true;
        try
        {
            // ConfigureAwait(true) resumes on the UI context, so the flag and the UI are touched
            // from the UI thread.
            var refreshed = await AuthState.RefreshAsync().ConfigureAwait(true);
            if (!refreshed || !AuthState.IsActivated) return;
            await Dispatcher.InvokeAsync(() =>
            {
                // If the window was hidden while the refresh ran, nothing is raised, so the host
                // does not get a late Authenticated.
                if (!IsVisible) return;
                Authenticated?.Invoke();
                CloseSelf();
            });
        }
        catch
        {
            // 登录窗口仍可手动重试激活，静默恢复失败不能影响登录主路径。
        }
        finally
        {
            _licenseRecoveryStarted = false;
        }
    }

    /// <summary>从独立窗口中取出登录内容，交由宿主窗口托管。</summary>
    public FrameworkElement? DetachBodyForHost()
    {
        // Returns null if the body is not a FrameworkElement. A second call also returns null,
        // because Content has already been cleared.
        if (Content is not FrameworkElement body) return null;
        Content = null;
        // From here on, closing only raises DismissRequested, so the host decides what happens to
        // its own window.
        IsHosted = true;
        return body;
    }

    /// <summary>
    /// Resets transient UI before the card is shown again. It switches to login only when no
    /// session exists, so a logged-in user keeps the activation or success panel.
    /// </summary>
    public void PrepareForOpen()
    {
        _busy = false;
        HideError(LoginError);
        HideError(RegisterError);
        HideError(ActivationError);
        LoginPasswordBox.Clear();
        LoginBtn.Content = Localization.T("登录");
        RegisterBtn.Content = Localization.T("注册并登录");
        ActivateBtn.Content = Localization.T("激活并继续");
        UpdateLoginState();
        UpdateRegisterState();
        if (!AuthState.IsLoggedIn) ShowLoginMode();
    }

    public void FocusInitial()
    {
        if (AuthState.IsLoggedIn) LicenseBox.Focus();
        else UsernameBox.Focus();
    }

    /// <summary>托管/独立登录窗口统一关闭入口；托管模式不得直接 Close Host。</summary>
    private void CloseSelf()
    {
        // In hosted mode this window was never shown on its own, so Close would not remove the
        // visible card. The host is asked to dismiss it instead.
        if (IsHosted) { DismissRequested?.Invoke(); return; }
        Close();
    }

    /// <summary>
    /// Also hides every other panel and clears the delete-account password, so no half-typed secret
    /// survives a return to login.
    /// </summary>
    private void ShowLoginMode()
    {
        CardAccent.Visibility = Visibility.Visible;
        HeroKicker.Text = "OBTETEC ID / SIGN IN";
        HeroTitle.Text = Localization.T("先登录，\n再开始。");
        HeroBody.Text = Localization.T("账号密码登录，无短信或邮件验证码。许可证跟随账号，不绑定设备。");
        LoginPanel.Visibility = Visibility.Visible;
        RegisterPanel.Visibility = Visibility.Collapsed;
        ActivationPanel.Visibility = Visibility.Collapsed;
        SuccessPanel.Visibility = Visibility.Collapsed;
        DeleteAccountPanel.Visibility = Visibility.Collapsed;
        DeletePasswordBox.Clear();
    }

    private void ShowRegisterMode()
    {
        // 注册也是认证卡片，和登录、激活放在同一张卡内。
        CardAccent.Visibility = Visibility.Visible;
        HeroKicker.Text = "OBTETEC ID / REGISTER";
        HeroTitle.Text = Localization.T("用激活码，\n建立账号。");
        HeroBody.Text = Localization.T("一条激活码只能绑定一个账号。注册后请谨记账号密码，没有重置入口。");
        LoginPanel.Visibility = Visibility.Collapsed;
        RegisterPanel.Visibility = Visibility.Visible;
        ActivationPanel.Visibility = Visibility.Collapsed;
        SuccessPanel.Visibility = Visibility.Collapsed;
        RegisterBtn.Content = Localization.T("注册并登录");
        UpdateRegisterState();
    }

    /// <summary>
    /// Only the hero text changes here. Callers set panel visibility themselves before calling
    /// this.
    /// </summary>
    private void ShowActivationMode()
    {
        CardAccent.Visibility = Visibility.Visible;
        HeroKicker.Text = "OBTETEC ID / ACTIVATE";
        HeroTitle.Text = Localization.T("输入激活码，\n解锁写入。");
        HeroBody.Text = Localization.T("许可证按账号签发，不绑定设备；激活后所有写入功能才会开放。");
    }

    /// <summary>
    /// Resets the success texts to their post-activation defaults. ShowAccountStatus overwrites
    /// them afterwards, so that call order matters.
    /// </summary>
    private void ShowSuccessMode()
    {
        CardAccent.Visibility = Visibility.Collapsed;
        HeroKicker.Text = "OBTETEC ID / READY";
        HeroTitle.Text = Localization.T("已就绪，\n开始调校。");
        HeroBody.Text = Localization.T("账号与许可证已验证。换电脑时直接用账号密码登录，不需要重新激活。");
        SuccessIcon.Text = "\uE73E";
        SuccessTitle.Text = Localization.T("验证通过");
        SuccessBody.Text = Localization.T("账号与许可证已就绪。许可证按账号签发，不绑定设备；所有写入仍会先备份。");
        EnterAppBtn.Content = Localization.T("进入 OBTETEC");
        CenterFootnote.Text = Localization.T("授权由云端签发并按账号生效；本机只缓存验签后的短期令牌。");
        DeleteAccountPanel.Visibility = Visibility.Collapsed;
        DeletePasswordBox.Clear();
        RefreshCenterDetails();
    }

    private void RefreshCenterDetails()
    {
        // Falls back to a generic "logged in" label when the masked account name is blank.
        CenterAccountText.Text = string.IsNullOrWhiteSpace(AuthState.AccountMasked) ? Localization.T("已登录") : AuthState.AccountMasked;
        CenterLicenseText.Text = AuthState.IsActivated ? Localization.T("云端授权 · 已激活") : Localization.T("未激活");
        CenterDeviceText.Text = Localization.T("不绑定设备");
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove works only while the left button is held down, so other buttons are ignored.
        if (e.ChangedButton != MouseButton.Left) return;
        try
        {
            if (IsHosted) HostWindow?.DragMove();
            else DragMove();
        }
        catch { /* 窗口句柄短暂不可用时拖动调用会失败，必须静默处理。 */ }
    }

    private void Min_Click(object sender, RoutedEventArgs e)
    {
        if (IsHosted)
        {
            if (HostWindow != null) HostWindow.WindowState = WindowState.Minimized;
            return;
        }
        WindowState = WindowState.Minimized;
    }
    private void Close_Click(object sender, RoutedEventArgs e) => CloseSelf();
    private void UsernameBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // XAML can raise change events during InitializeComponent, before later named elements are
        // assigned. This guard avoids touching them too early.
        if (!IsInitialized) return;
        UpdateLoginState();
    }
    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized) return;
        UpdateLoginState();
    }
    private void AgreeBox_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized) return;
        UpdateLoginState();
    }
    private void RegisterField_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (!IsInitialized) return;
        HideError(RegisterError);
        UpdateRegisterState();
    }
    private void RegisterField_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized) return;
        HideError(RegisterError);
        UpdateRegisterState();
    }
    private void RegisterField_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized) return;
        HideError(RegisterError);
        UpdateRegisterState();
    }

    /// <summary>
    /// The button is enabled only when the handler's own checks would pass: not busy, a valid
    /// username, a non-empty password and the agreement ticked.
    /// </summary>
    private void UpdateLoginState()
    {
        LoginBtn.IsEnabled = !_busy
            && UsernamePattern.IsMatch(UsernameBox.Text.Trim())
            && !string.IsNullOrEmpty(LoginPasswordBox.Password)
            && (AgreeBox.IsChecked ?? false);
    }

    /// <summary>
    /// Registration input is not checked live. Only the busy state gates the button, and
    /// Register_Click reports every problem at once. The null check covers calls made during XAML
    /// loading.
    /// </summary>
    private void UpdateRegisterState()
    {
        if (RegisterBtn is null) return;
        RegisterBtn.IsEnabled = !_busy;
    }

    private void OpenRegister_Click(object sender, RoutedEventArgs e)
    {
        HideError(LoginError);
        HideError(RegisterError);
        ShowRegisterMode();
        RegisterCodeBox.Focus();
    }

    private void BackLogin_Click(object sender, RoutedEventArgs e)
    {
        HideError(LoginError);
        HideError(RegisterError);
        HideError(ActivationError);
        ShowLoginMode();
        UsernameBox.Focus();
        UpdateLoginState();
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        HideError(LoginError);
        // The checks are repeated here because ClickLoginForTest calls this handler directly,
        // whatever the button state.
        var username = UsernameBox.Text.Trim();
        var password = LoginPasswordBox.Password;
        if (!UsernamePattern.IsMatch(username)) { ShowError(LoginError, "请输入 4-32 位用户名：字母开头，可使用字母、数字、下划线或短横线。"); return; }
        if (string.IsNullOrEmpty(password)) { ShowError(LoginError, "请输入密码。"); return; }
        if (!(AgreeBox.IsChecked ?? false)) { ShowError(LoginError, "请先勾选用户协议与隐私政策。"); return; }

        _busy = true;
        LoginBtn.IsEnabled = false;
        LoginBtn.Content = Localization.T("登录中…");
        try
        {
            // A CloudApiException carries a message meant for the user, which is shown as-is. Any
            // other failure is reported as a connection problem.
            var result = await CloudAuthClient.LoginAsync(username, password);
            await ApplyLoginResultAsync(result);
        }
        catch (CloudApiException ex)
        {
            ShowError(LoginError, ex.Message);
        }
        catch (Exception)
        {
            ShowError(LoginError, "无法连接许可证服务，请检查网络后重试。");
        }
        finally
        {
            _busy = false;
            LoginBtn.Content = Localization.T("登录并继续");
            // Re-evaluates enablement from the current fields rather than forcing the button back
            // on.
            UpdateLoginState();
        }
    }

    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        HideError(RegisterError);
        // Trimmed and upper-cased before matching. The same normalized code is later redeemed and
        // pre-filled into the activation box.
        var code = RegisterCodeBox.Text.Trim().ToUpperInvariant();
        var username = RegisterUsernameBox.Text.Trim();
        var password = RegisterPasswordBox.Password;
        var confirm = RegisterConfirmBox.Password;
        var errors = new List<string>();
        if (!LicensePattern.IsMatch(code)) errors.Add("激活码格式不正确，应为 VRK-XXXX-XXXX-XXXX-XXXX-XXXX。");
        if (!UsernamePattern.IsMatch(username)) errors.Add("用户名需为 4-32 位，必须以字母开头（不能用数字 0），可使用字母、数字、下划线或短横线。");
        // The confirmation is compared only when the password itself passes. For example,
        // "abcdefgh" has no digit, so only the rule message appears, even if the two fields
        // differ.
        if (password.Length < 8 || password.Length > 128 || !password.Any(char.IsLetter) || !password.Any(char.IsDigit))
            errors.Add("密码需为 8-128 位，且同时包含字母和数字。");
        else if (password != confirm) errors.Add("两次输入的密码不一致。");
        if (!(RegisterAgreeBox.IsChecked ?? false)) errors.Add("请先勾选用户协议与隐私政策。");
        // All failed checks are joined one per line into a single error text.
        if (errors.Count > 0) { ShowError(RegisterError, string.Join("\n", errors)); return; }

        _busy = true;
        RegisterBtn.IsEnabled = false;
        RegisterBtn.Content = Localization.T("注册中…");
        try
        {
            var result = await CloudAuthClient.RegisterAsync(code, username, password);
            await ApplyLoginResultAsync(result, registrationCode: code);
        }
        catch (CloudApiException ex)
        {
            ShowError(RegisterError, ex.Message);
        }
        catch (Exception)
        {
            ShowError(RegisterError, "无法连接许可证服务，请检查网络后重试。");
        }
        finally
        {
            _busy = false;
            RegisterBtn.Content = Localization.T("注册并登录");
            UpdateRegisterState();
        }
    }

    /// <summary>账号有了，许可证也有了 → 直接进成功页；否则进激活页。</summary>
    private async Task ApplyLoginResultAsync(CloudLoginResult result, string? registrationCode = null)
    {
        // The displayed account is the username, then the masked phone, then a generic "logged in"
        // placeholder.
        var account = string.IsNullOrWhiteSpace(result.Username) ? result.PhoneMasked : result.Username;
        if (string.IsNullOrWhiteSpace(account)) account = "已登录";
        // This stores the session and any license token that came with the response.
        // AuthState.IsActivated, read next, then reflects that token.
        AuthState.ApplyCloudSession(CloudAuthClient.SessionToken, account, result.LicenseToken);
        _loggedIn = true;
        AccountText.Text = account;
        AccountDot.Background = (System.Windows.Media.Brush)FindResource("Ok");

        var licensed = AuthState.IsActivated;
        // 注册携带激活码且登录响应尚未持有许可证时，用同一码换取账号绑定许可证。
        if (!licensed && !string.IsNullOrWhiteSpace(registrationCode))
        {
            try
            {
                var redeemed = await CloudAuthClient.RedeemAsync(registrationCode!);
                licensed = AuthState.ApplyLicenseToken(redeemed.LicenseToken);
            }
            catch (CloudApiException ex)
            {
                ShowError(RegisterError, ex.Message);
            }
            catch (Exception)
            {
                ShowError(RegisterError, "账号已创建，但许可证获取失败；请用账号密码登录后重试激活。");
            }
        }

        if (!licensed)
        {
            // A last attempt to find an account-bound license on the server. Failures count as
            // unlicensed.
            try { licensed = await AuthState.RefreshAsync(); }
            catch { }
        }

        if (licensed)
        {
            LoginPanel.Visibility = Visibility.Collapsed;
            RegisterPanel.Visibility = Visibility.Collapsed;
            ActivationPanel.Visibility = Visibility.Collapsed;
            SuccessPanel.Visibility = Visibility.Visible;
            ShowSuccessMode();
        }
        else
        {
            LoginPanel.Visibility = Visibility.Collapsed;
            RegisterPanel.Visibility = Visibility.Collapsed;
            ActivationPanel.Visibility = Visibility.Visible;
            SuccessPanel.Visibility = Visibility.Collapsed;
            ShowActivationMode();
            // Pre-filling the registration code lets the user retry with one click. Setting Text
            // raises LicenseBox_TextChanged, which enables the button when the code matches.
            if (!string.IsNullOrWhiteSpace(registrationCode)) LicenseBox.Text = registrationCode;
            LicenseBox.Focus();
        }
    }

    private void LicenseBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (!IsInitialized) return;
        // The activate button simply follows whether the normalized text matches the license
        // pattern.
        ActivateBtn.IsEnabled = LicensePattern.IsMatch(LicenseBox.Text.Trim().ToUpperInvariant());
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        HideError(ActivationError);
        // The capture helpers can set _loggedIn without a real session. Checking AuthState as well
        // prevents a redeem without one.
        if (!_loggedIn || !AuthState.IsLoggedIn)
        {
            ShowLoginMode();
            ShowError(LoginError, "请先登录 OBTETEC ID，再输入激活码。");
            UsernameBox.Focus();
            return;
        }

        var code = LicenseBox.Text.Trim().ToUpperInvariant();
        if (!LicensePattern.IsMatch(code)) { ShowError(ActivationError, "许可证格式不正确，应为 VRK-XXXX-XXXX-XXXX-XXXX-XXXX。"); return; }

        ActivateBtn.IsEnabled = false;
        ActivateBtn.Content = Localization.T("激活中…");

        try
        {
            var redeemed = await CloudAuthClient.RedeemAsync(code);
            // A false result means the returned token was not accepted by AuthState. The user
            // stays on the activation panel with an error.
            if (!AuthState.ApplyLicenseToken(redeemed.LicenseToken)) { ShowError(ActivationError, "许可证验签失败，请联系开发者。"); return; }

            ActivationPanel.Visibility = Visibility.Collapsed;
            SuccessPanel.Visibility = Visibility.Visible;
            ShowSuccessMode();
        }
        catch (CloudApiException ex)
        {
            ShowError(ActivationError, ex.Message);
        }
        catch (Exception)
        {
            ShowError(ActivationError, "无法连接许可证服务，请检查网络后重试。");
        }
        finally
        {
            ActivateBtn.Content = Localization.T("激活并继续");
            // The button is re-enabled from the current text instead of unconditionally, so an
            // invalid code stays blocked.
            ActivateBtn.IsEnabled = LicensePattern.IsMatch(LicenseBox.Text.Trim().ToUpperInvariant());
        }
    }

    /// <summary>
    /// Both preview buttons do the same thing: notify the host, then close through the mode-aware
    /// path.
    /// </summary>
    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        PreviewRequested?.Invoke();
        CloseSelf();
    }

    private void OpenPreview_Click(object sender, RoutedEventArgs e)
    {
        PreviewRequested?.Invoke();
        CloseSelf();
    }

    /// <summary>
    /// Raises Authenticated before closing, so the host can react while this card still exists.
    /// </summary>
    private void EnterApp_Click(object sender, RoutedEventArgs e)
    {
        Authenticated?.Invoke();
        CloseSelf();
    }

    public void ShowActivationForAccount()
    {
        // Does nothing without a stored session, so the card never shows activation for nobody.
        if (!AuthState.IsLoggedIn) return;
        _loggedIn = true;
        LoginPanel.Visibility = Visibility.Collapsed;
        RegisterPanel.Visibility = Visibility.Collapsed;
        ActivationPanel.Visibility = Visibility.Visible;
        SuccessPanel.Visibility = Visibility.Collapsed;
        AccountText.Text = AuthState.AccountMasked;
        AccountDot.Background = (System.Windows.Media.Brush)FindResource("Ok");
        ShowActivationMode();
        LicenseBox.Focus();
    }

    public void ShowLoginForCapture()
    {
        _loggedIn = false;
        ShowLoginMode();
        UpdateLoginState();
        UsernameBox.Focus();
    }

    /// <summary>
    /// Chooses the panel from AuthState: login when signed out, activation when there is no
    /// license, and otherwise the success panel relabelled as an account centre.
    /// </summary>
    public void ShowAccountStatus()
    {
        if (!AuthState.IsLoggedIn)
        {
            ShowLoginMode();
            return;
        }

        if (!AuthState.IsActivated)
        {
            ShowActivationForAccount();
            return;
        }

        _loggedIn = true;
        LoginPanel.Visibility = Visibility.Collapsed;
        RegisterPanel.Visibility = Visibility.Collapsed;
        ActivationPanel.Visibility = Visibility.Collapsed;
        SuccessPanel.Visibility = Visibility.Visible;
        AccountText.Text = AuthState.AccountMasked;
        AccountDot.Background = (System.Windows.Media.Brush)FindResource("Ok");
        ShowSuccessMode();
        // These overrides must come after ShowSuccessMode, which resets the same texts to their
        // defaults.
        SuccessIcon.Text = "\uE77B";
        SuccessTitle.Text = Localization.T("账户中心");
        SuccessBody.Text = Localization.T("OBTETEC ID 已登录，许可证已激活。许可证按账号生效，换电脑直接登录。");
        EnterAppBtn.Content = Localization.T("返回 OBTETEC");
        CenterFootnote.Text = Localization.T("授权由云端签发并按账号生效；退出账号不会删除本地配置与备份。");
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        // A failed server logout is ignored. Local state is cleared either way, so the user always
        // ends up signed out on this machine.
        try { await CloudAuthClient.LogoutAsync(); }
        catch { }
        // Every field, checkbox and error is reset, so nothing from the previous account stays
        // visible.
        AuthState.Clear();
        _loggedIn = false;
        UsernameBox.Clear();
        LoginPasswordBox.Clear();
        RegisterCodeBox.Clear();
        RegisterUsernameBox.Clear();
        RegisterPasswordBox.Clear();
        RegisterConfirmBox.Clear();
        AgreeBox.IsChecked = false;
        RegisterAgreeBox.IsChecked = false;
        LicenseBox.Clear();
        AccountText.Text = Localization.T("未登录");
        AccountDot.Background = (System.Windows.Media.Brush)FindResource("Danger");
        HideError(LoginError);
        HideError(RegisterError);
        HideError(ActivationError);
        ShowLoginMode();
        UpdateLoginState();
        UpdateRegisterState();
        UsernameBox.Focus();
    }

    private void DeleteAccountToggle_Click(object sender, RoutedEventArgs e)
    {
        DeleteAccountPanel.Visibility = DeleteAccountPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
        if (DeleteAccountPanel.Visibility == Visibility.Visible) DeletePasswordBox.Focus();
    }

    private async void DeleteAccountConfirm_Click(object sender, RoutedEventArgs e)
    {
        // Checks the shared busy flag first, which stops a second delete while one is in flight.
        if (_busy) return;
        if (string.IsNullOrWhiteSpace(DeletePasswordBox.Password))
        {
            MessageBox.Show(this, "请输入当前密码。", "注销账号", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The default answer is No, so pressing Enter does not confirm deletion.
        var confirm = MessageBox.Show(
            this,
            "注销后立即吊销许可证并退出所有会话，账号标识会被匿名化，且无法恢复。\n\n确定继续？",
            "注销账号",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes) return;

        _busy = true;
        // Only the clicked button is disabled. It is re-enabled in finally whether the call
        // succeeds or fails.
        if (sender is System.Windows.Controls.Button confirmBtn) confirmBtn.IsEnabled = false;
        try
        {
            await CloudAuthClient.DeleteAccountAsync(DeletePasswordBox.Password);
            // Local state is cleared only after the server call succeeds. On failure the session
            // and the typed password stay.
            AuthState.Clear();
            _loggedIn = false;
            DeletePasswordBox.Clear();
            DeleteAccountPanel.Visibility = Visibility.Collapsed;
            UsernameBox.Clear();
            LoginPasswordBox.Clear();
            AccountText.Text = Localization.T("未登录");
            AccountDot.Background = (System.Windows.Media.Brush)FindResource("Danger");
            ShowLoginMode();
            UpdateLoginState();
            MessageBox.Show(this, "账号已注销，许可证与会话已吊销。", "OBTETEC", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (CloudApiException ex)
        {
            MessageBox.Show(this, ex.Message, "注销失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception)
        {
            MessageBox.Show(this, "无法连接许可证服务，请检查网络后重试。", "注销失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _busy = false;
            if (sender is System.Windows.Controls.Button releasedBtn) releasedBtn.IsEnabled = true;
        }
    }

    public void ShowRegisterForCapture()
    {
        ShowRegisterMode();
        RegisterCodeBox.Focus();
    }

    /// <summary>
    /// Sets up the activation panel with a placeholder account and no cloud session. The optional
    /// sample code matches LicensePattern: a VSK prefix and four groups.
    /// </summary>
    public void ShowActivationForCapture(bool fillTestCode = false)
    {
        LoginPanel.Visibility = Visibility.Collapsed;
        RegisterPanel.Visibility = Visibility.Collapsed;
        ActivationPanel.Visibility = Visibility.Visible;
        SuccessPanel.Visibility = Visibility.Collapsed;
        _loggedIn = true;
        AccountText.Text = "obtetec";
        AccountDot.Background = (System.Windows.Media.Brush)FindResource("Ok");
        ShowActivationMode();
        if (fillTestCode)
        {
            LicenseBox.Text = "VSK-2026-VESK-AR00-TEST";
            ActivateBtn.IsEnabled = true;
        }
    }

    public void ShowSuccessForCapture()
    {
        LoginPanel.Visibility = Visibility.Collapsed;
        RegisterPanel.Visibility = Visibility.Collapsed;
        ActivationPanel.Visibility = Visibility.Collapsed;
        SuccessPanel.Visibility = Visibility.Visible;
        ShowSuccessMode();
    }

    internal void ScrollFormToEndForTest() => FormScroll.ScrollToEnd();

    /// <summary>
    /// These values satisfy both checks: "testuser" fits UsernamePattern and the password is not
    /// empty.
    /// </summary>
    internal void FillMockLoginForTest()
    {
        UsernameBox.Text = "testuser";
        LoginPasswordBox.Password = "Test1234";
        AgreeBox.IsChecked = true;
    }

    /// <summary>
    /// Does no work and returns a completed true, so callers can await it unconditionally.
    /// </summary>
    internal Task<bool> PrepareDevLoginForTestAsync() => Task.FromResult(true);

    /// <summary>
    /// The handler is async void, so this returns at its first await. Callers poll
    /// ActivationVisibleForTest to see the result.
    /// </summary>
    internal void ClickLoginForTest() => Login_Click(this, new RoutedEventArgs());
    internal bool ActivationVisibleForTest => ActivationPanel.Visibility == Visibility.Visible;

    internal void FillLicenseForTest()
    {
        // An unset variable leaves the box empty, and the button then stays disabled.
        LicenseBox.Text = Environment.GetEnvironmentVariable("OBTETEC_TEST_CODE") ?? "";
        ActivateBtn.IsEnabled = LicensePattern.IsMatch(LicenseBox.Text.Trim().ToUpperInvariant());
    }

    internal void ClickActivateForTest() => Activate_Click(this, new RoutedEventArgs());
    internal bool SuccessVisibleForTest => SuccessPanel.Visibility == Visibility.Visible;

    private static void ShowError(System.Windows.Controls.TextBlock target, string message)
    {
        // Messages are passed through Localization.T here, so callers pass the untranslated text.
        target.Text = Localization.T(message);
        target.Visibility = Visibility.Visible;
    }

    private static void HideError(System.Windows.Controls.TextBlock target)
    {
        target.Text = "";
        target.Visibility = Visibility.Collapsed;
    }
}
