/*
 * Drives one email form through three modes: login, register and password reset. It calls an
 * AccountCoordinator for each network step. Initialize must supply the coordinator first; until
 * then the send-code and submit handlers return without doing anything. Every mode change ends in
 * ApplyMode, which rebuilds all mode-dependent labels, visibilities and tab states from _mode.
 * SubmitButton_Click and SendCode_Click share the _busy and _codeCooldown flags through SetBusy,
 * so the send-code button stays disabled while either flag is set. A successful login or
 * registration raises Authenticated, and a successful reset returns the form to login mode.
 */
namespace FastTranslation.App;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FastTranslation.Core.Account;

public sealed partial class AuthPanel : UserControl
{
    /// <summary>
    /// The null! initializer leaves this truly null until Initialize runs, which is why both
    /// network handlers check it before use.
    /// </summary>
    private AccountCoordinator _account = null!;
    private AuthPanelMode _mode = AuthPanelMode.Login;
    /// <summary>
    /// True only while Submit_Click is awaiting a request; tab switches, back/forgot clicks and
    /// repeat submits are ignored meanwhile.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Covers the send-code request plus the 60-second wait after it, so SetBusy(false) after a
    /// submit cannot re-enable the send button early.
    /// </summary>
    private bool _codeCooldown;
    /// <summary>
    /// Starts true and is cleared when RequestCodeAsync reports that the server needs no
    /// verification; from then on register mode hides the code row and passes a null code to
    /// RegisterAsync.
    /// </summary>
    private bool _verificationRequired = true;
    /// <summary>
    /// Raised by ApplyMode around its own IsChecked writes, so the Checked events those writes fire
    /// do not re-enter ModeTab_Checked.
    /// </summary>
    private bool _suppressTabEvents;
    /// <summary>
    /// Set only after InitializeComponent, so tab Checked events raised while the XAML loads are
    /// ignored by ModeTab_Checked.
    /// </summary>
    private readonly bool _initialized;

    public event Action? Authenticated;

    public AuthPanel()
    {
        InitializeComponent();
        _initialized = true;
        this.ApplyMode();
        this.UpdateWatermarks();
    }

    public void Initialize(AccountCoordinator account)
    {
        _account = account;
    }

    /// <summary>true：单独登录窗口（无卡片边框，显示应用图标头）；false：使用卡片样式，隐藏应用图标头。</summary>
    public void SetStandaloneDialog(bool standalone)
    {
        if (standalone)
        {
            this.CardShell.BorderThickness = new Thickness(0);
            this.CardShell.CornerRadius = new CornerRadius(0);
            // NaN width lets the card stretch with the window instead of keeping a fixed width.
            this.CardShell.Width = double.NaN;
            this.CardShell.HorizontalAlignment = HorizontalAlignment.Stretch;
            this.AppHeader.Visibility = Visibility.Visible;
        }
        else
        {
            // FindResource throws if no "Card" resource exists. The padding, margin and width set
            // after the style are local values, so they override whatever the style sets.
            this.CardShell.Style = (Style)Application.Current.FindResource("Card");
            this.CardShell.Padding = new Thickness(0);
            this.CardShell.Margin = new Thickness(0);
            this.CardShell.Width = 460;
            this.CardShell.HorizontalAlignment = HorizontalAlignment.Center;
            this.AppHeader.Visibility = Visibility.Collapsed;
        }
    }

    public void SetDefaultSubmit(bool isDefault)
    {
        // With IsDefault, pressing Enter anywhere in the hosting window clicks the submit button.
        this.SubmitButton.IsDefault = isDefault;
    }

    /// <summary>
    /// Unlike ResetToLogin, this keeps whatever the user has typed and only clears the error
    /// banner.
    /// </summary>
    public void SetMode(AuthPanelMode mode)
    {
        _mode = mode;
        this.ApplyMode();
        this.SetError(null);
    }

    /// <summary>
    /// Clears the password, confirmation and code fields but keeps the email, then refreshes the
    /// watermarks so the emptied fields show their placeholders again.
    /// </summary>
    public void ResetToLogin()
    {
        _mode = AuthPanelMode.Login;
        this.ApplyMode();
        this.PasswordBox.Clear();
        this.ResetConfirmPasswordBox.Clear();
        this.CodeBox.Clear();
        this.SetError(null);
        this.UpdateWatermarks();
    }

    public void FocusInitial()
    {
        this.EmailBox.Focus();
        Keyboard.Focus(this.EmailBox);
    }

    private void ModeTab_Checked(object sender, RoutedEventArgs e)
    {
        if (!_initialized || _suppressTabEvents || _busy)
        {
            return;
        }

        // Any sender other than RegisterTab selects login mode; reset mode is entered only through
        // the forgot-password button.
        _mode = ReferenceEquals(sender, this.RegisterTab) ? AuthPanelMode.Register : AuthPanelMode.Login;
        this.ApplyMode();
        this.SetError(null);
    }

    private void BackToLogin_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        _mode = AuthPanelMode.Login;
        this.ApplyMode();
        this.SetError(null);
    }

    private void ForgotPassword_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        _mode = AuthPanelMode.Reset;
        this.ApplyMode();
        this.SetError(null);
    }

    private void ApplyMode()
    {
        var isReset = _mode == AuthPanelMode.Reset;
        var isRegister = _mode == AuthPanelMode.Register;
        // The flag is reset in finally so that an exception while setting a tab cannot leave tab
        // events muted for good.
        _suppressTabEvents = true;
        try
        {
            this.LoginTab.IsChecked = _mode == AuthPanelMode.Login;
            this.RegisterTab.IsChecked = isRegister;
        }
        finally
        {
            _suppressTabEvents = false;
        }
        // Reset mode swaps the login/register tabs for a back-to-login row.
        this.ModeTabsBar.Visibility = isReset ? Visibility.Collapsed : Visibility.Visible;
        this.ResetNavRow.Visibility = isReset ? Visibility.Visible : Visibility.Collapsed;
        this.FormTitle.Text = isReset ? "重置密码" : isRegister ? "创建你的账号" : "登录 Fast Translation";
        this.ModeHint.Text = isReset
            ? "输入注册邮箱，收到验证码后设置新密码。"
            : isRegister ? "注册后自动登录，免费额度立刻可用。" : "登录后使用划词、截图与云端单词本。";
        this.PasswordLabelText.Text = isReset ? "新密码" : "密码";
        // Login asks only for the password, while register and reset show the 8-character minimum.
        this.PasswordPlaceholder.Text = _mode == AuthPanelMode.Login ? "输入密码" : "至少 8 位密码";
        this.ForgotPasswordButton.Visibility = _mode == AuthPanelMode.Login ? Visibility.Visible : Visibility.Collapsed;
        this.PasswordHint.Visibility = _mode == AuthPanelMode.Login ? Visibility.Collapsed : Visibility.Visible;
        this.ConfirmPasswordRow.Visibility = isReset ? Visibility.Visible : Visibility.Collapsed;
        this.ResetHint.Visibility = isReset ? Visibility.Visible : Visibility.Collapsed;
        // Example: in reset mode the code row is always shown; in register mode it is shown only
        // while _verificationRequired is still true; in login mode it is never shown.
        this.CodeRow.Visibility = isReset || (isRegister && _verificationRequired)
            ? Visibility.Visible
            : Visibility.Collapsed;
        // These labels must match the ones SetBusy restores when busy ends.
        this.SubmitButton.Content = isReset ? "重置密码" : isRegister ? "注册并登录" : "登录";
    }

    private async void SendCode_Click(object sender, RoutedEventArgs e)
    {
        if (_account is null)
        {
            return;
        }

        var email = this.EmailBox.Text.Trim();
        if (email.Length == 0)
        {
            this.SetError("请先填写邮箱。");
            return;
        }
        if (!EmailFormat.IsValid(email))
        {
            this.SetError("邮箱格式不对，检查一下有没有输错。");
            return;
        }

        // The cooldown starts before the request, so a failed or throwing request still triggers
        // the full 60-second wait in finally.
        _codeCooldown = true;
        this.SendCodeButton.IsEnabled = false;
        try
        {
            if (_mode == AuthPanelMode.Reset)
            {
                // The reset code uses its own request, and its success hint is worded so it does
                // not say whether the email is registered.
                var r = await _account.RequestPasswordResetCodeAsync(email, CancellationToken.None);
                if (!r.Succeeded)
                {
                    this.SetError(r.Error.Display);
                    return;
                }

                this.CodeHint.Text = "如果该邮箱已注册，验证码已发送，10 分钟内有效。";
                this.SetError(null);
                return;
            }

            var result = await _account.RequestCodeAsync(email, CancellationToken.None);
            if (!result.Succeeded)
            {
                this.SetError(result.Error.Display);
                return;
            }

            // A successful result is assumed to carry a Value.
            if (!result.Value!.VerificationRequired)
            {
                // Once the server says no code is needed, the row is hidden right away; the flag
                // then keeps ApplyMode from showing the row again.
                _verificationRequired = false;
                this.CodeRow.Visibility = Visibility.Collapsed;
                this.SetError(null);
                this.CodeHint.Text = "这个服务器不需要邮箱验证码，直接注册即可。";
                return;
            }

            this.CodeHint.Text = "验证码已发送，10 分钟内有效。";
            this.SetError(null);
        }
        catch (Exception)
        {
            this.SetError("发送验证码失败，请稍后再试。");
        }
        finally
        {
            // This runs on every path, including the early returns and the catch, so the button
            // stays disabled for 60 seconds whatever the outcome. It is re-enabled only if no
            // submit is still running.
            await Task.Delay(TimeSpan.FromSeconds(60));
            _codeCooldown = false;
            this.SendCodeButton.IsEnabled = !_busy;
        }
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _account is null)
        {
            return;
        }

        // Checks for the email format and an empty password run before SetBusy, so failing them
        // leaves the busy state untouched.
        var email = this.EmailBox.Text.Trim();
        var password = this.PasswordBox.Password;
        if (email.Length == 0)
        {
            this.SetError("请填写邮箱。");
            return;
        }
        if (!EmailFormat.IsValid(email))
        {
            this.SetError("邮箱格式不对，检查一下有没有输错。");
            return;
        }
        if (password.Length == 0)
        {
            this.SetError(_mode == AuthPanelMode.Reset ? "请填写新密码。" : "请填写密码。");
            return;
        }

        // From here on, every return passes through finally, which always calls SetBusy(false).
        this.SetBusy(true);
        try
        {
            if (_mode == AuthPanelMode.Reset)
            {
                // These reset-only checks run after SetBusy(true); their early returns still clear
                // busy through finally.
                var code = this.CodeBox.Text.Trim();
                if (code.Length == 0)
                {
                    this.SetError("请填写邮箱验证码。");
                    return;
                }
                // The 8-character minimum is checked locally only for reset; for register the
                // password length goes to RegisterAsync unchecked.
                if (password.Length < 8)
                {
                    this.SetError("新密码至少 8 位。");
                    return;
                }
                // Ordinal comparison requires the two passwords to match character for character,
                // with no culture or case folding.
                if (!string.Equals(password, this.ResetConfirmPasswordBox.Password, StringComparison.Ordinal))
                {
                    this.SetError("两次输入的新密码不一样。");
                    return;
                }

                var reset = await _account.ResetPasswordAsync(email, code, password, CancellationToken.None);
                if (!reset.Succeeded)
                {
                    this.SetError(reset.Error.Display);
                    return;
                }

                // The email stays filled in, so after a reset the user can log in straight away
                // with the new password.
                this.PasswordBox.Clear();
                this.ResetConfirmPasswordBox.Clear();
                this.CodeBox.Clear();
                _mode = AuthPanelMode.Login;
                this.ApplyMode();
                this.SetError(null);
                this.UpdateWatermarks();
                ToastWindow.ShowSuccess("密码已重置，请用新密码登录。");
                return;
            }

            if (_mode == AuthPanelMode.Register)
            {
                // When verification was turned off by SendCode_Click, a null code is sent even if
                // the code box holds text.
                var code = _verificationRequired ? this.CodeBox.Text.Trim() : null;
                var result = await _account.RegisterAsync(email, password, code, CancellationToken.None);
                if (!result.Succeeded)
                {
                    this.SetError(RegisterError(result.Error));
                    return;
                }
                this.PasswordBox.Clear();
                this.CodeBox.Clear();
                this.SetError(null);
                this.UpdateWatermarks();
                ToastWindow.ShowSuccess("注册成功，已自动登录，免费额度立刻可用。");
                // Authenticated is raised after the fields are cleared and the toast is shown.
                this.Authenticated?.Invoke();
            }
            else
            {
                var result = await _account.SignInAsync(email, password, CancellationToken.None);
                if (!result.Succeeded)
                {
                    this.SetError(result.Error.Display);
                    return;
                }
                this.PasswordBox.Clear();
                this.SetError(null);
                this.UpdateWatermarks();
                // If the coordinator has no session or profile after sign-in, a generic success
                // message is shown instead.
                var profile = _account.Session?.Profile;
                ToastWindow.ShowSuccess(
                    profile is null
                        ? "登录成功。"
                        : $"登录成功：{profile.Email}（{profile.PlanDisplay}）");
                this.Authenticated?.Invoke();
            }
        }
        catch (Exception)
        {
            // Any exception from the coordinator calls ends here; its details are discarded and a
            // generic message is shown.
            this.SetError("操作没完成，请稍后再试。");
        }
        finally
        {
            this.SetBusy(false);
        }
    }

    /// <summary>
    /// Only Verification gets a local message pointing to resend. Every other error
    /// shows its own Display text.
    /// </summary>
    private static string RegisterError(AccountError error)
    {
        if (error.Code == AccountErrorCode.Verification)
        {
            return "验证码不正确或已过期，点「获取验证码」重新发送。";
        }
        return error.Display;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        this.SubmitButton.IsEnabled = !busy;
        this.LoginTab.IsEnabled = !busy;
        this.RegisterTab.IsEnabled = !busy;
        this.BackToLoginButton.IsEnabled = !busy;
        // The send button needs both flags to be clear: no submit in progress and no active
        // cooldown.
        this.SendCodeButton.IsEnabled = !busy && !_codeCooldown;
        this.ForgotPasswordButton.IsEnabled = !busy;
        // While busy the label becomes a wait text, so the mode's own label has to be rebuilt here
        // when busy ends.
        this.SubmitButton.Content = busy
            ? "请稍候…"
            : _mode == AuthPanelMode.Register
                ? "注册并登录"
                : _mode == AuthPanelMode.Reset ? "重置密码" : "登录";
    }

    private void SetError(string? message)
    {
        // A null or empty message both hides the banner.
        this.ErrorText.Text = message ?? string.Empty;
        this.ErrorBanner.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdateWatermarks()
    {
        // Each placeholder is shown only while its field is empty; this runs on every edit and
        // after programmatic clears.
        this.EmailPlaceholder.Visibility = this.EmailBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        this.PasswordPlaceholder.Visibility = this.PasswordBox.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        this.ConfirmPasswordPlaceholder.Visibility = this.ResetConfirmPasswordBox.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        this.CodePlaceholder.Visibility = this.CodeBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Input_Changed(object sender, TextChangedEventArgs e)
    {
        this.UpdateWatermarks();
        // Any edit clears the current error, so stale messages do not outlive the input that
        // caused them.
        this.SetError(null);
    }

    private void Password_Changed(object sender, RoutedEventArgs e)
    {
        this.UpdateWatermarks();
        this.SetError(null);
    }
}
