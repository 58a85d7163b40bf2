/*
 * Drives the account page by showing either the signed-out panel or the signed-in profile, usage
 * bars and device list, and by running the profile, password, device-removal, sign-out and
 * account-deletion actions through AccountCoordinator. It listens to the coordinator's Changed
 * events only while visible, and queues account changes onto the dispatcher. Each device load is
 * tagged with the session generation and a version counter, so stale replies are dropped.
 * _renderedSession tracks which generation the shown list belongs to. A shared _busy flag, set by
 * SetBusy around each server call, disables the action buttons and blocks re-entry.
 */
namespace FastTranslation.App.Pages;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FastTranslation.Core.Account;

/// <summary>
/// 会员 · 设备页。
/// </summary>
public partial class AccountPage : UserControl
{
    /// <summary>
    /// Raised when the user asks to see plans; the page itself only invokes it and does not
    /// navigate.
    /// </summary>
    public event Action? PlanRequested;

    const string SupportEmail = "support@mail.example";

    readonly AccountCoordinator _account;
    /// <summary>
    /// True while a server action started from this page is in flight; most action handlers return
    /// early when it is set.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Prevents subscribing twice when visibility flips repeatedly; Deactivate only unsubscribes
    /// when it is set.
    /// </summary>
    bool _subscribed;
    /// <summary>
    /// Session generation whose device load is running, or null when none is; used to skip
    /// duplicate loads and to keep the refresh button disabled.
    /// </summary>
    long? _devicesLoadingFor;
    /// <summary>
    /// Incremented by every device load; a load only renders and resets state if no newer load has
    /// started since.
    /// </summary>
    long _deviceLoadVersion;

    public AccountPage(AccountCoordinator account)
    {
        InitializeComponent();
        _account = account;
        SupportEmailText.Text = SupportEmail;

        // The signed-out panel shares the coordinator and reports a successful sign-in back
        // through Authenticated.
        SignedOutPanel.Initialize(account);
        SignedOutPanel.Authenticated += OnAuthenticated;
        // Becoming visible subscribes and re-renders; hiding unsubscribes, so a hidden page only
        // renders through direct calls.
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is bool visible && visible)
            {
                Activate();
            }
            else
            {
                Deactivate();
            }
        };
        // Deactivate returns early when already unsubscribed, so running it after a visibility
        // change as well is harmless.
        Unloaded += (_, _) => Deactivate();
        Render();
    }

    void OnAuthenticated()
    {
        // After sign-in: render, ask the usage refresher to ensure it is loaded, and start a
        // device load without awaiting it.
        Render();
        _account.UsageRefresh.EnsureLoaded();
        _ = LoadDevicesAsync();
    }

    void Activate()
    {
        if (!_subscribed)
        {
            _account.Changed += OnAccountChanged;
            _account.UsageRefresh.Changed += RenderUsage;
            _subscribed = true;
        }

        Render();
    }

    void Deactivate()
    {
        if (!_subscribed)
        {
            return;
        }

        _account.Changed -= OnAccountChanged;
        _account.UsageRefresh.Changed -= RenderUsage;
        _subscribed = false;
    }

    /// <summary>
    /// 为下次登录的账号重新加载。
    /// </summary>
    public void Reload()
    {
        // Unlike OnAccountChanged this forces a usage refresh, and RenderUsage runs right after
        // starting it, before it completes.
        Render();
        _account.UsageRefresh.RefreshAsync();
        RenderUsage();
        _ = LoadDevicesAsync();
    }

    void OnAccountChanged()
    {
        // Work is queued on the page's dispatcher so controls are touched from the UI thread; if
        // the page is hidden by the time it runs, nothing happens.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!IsVisible)
            {
                return;
            }

            // Compared before Render because Render updates _renderedSession; e.g. rendered
            // generation 3 and coordinator now at 4 means devices are reloaded, while equal values
            // skip the reload.
            var sessionChanged = _renderedSession != _account.SessionGeneration;
            Render();
            _account.UsageRefresh.EnsureLoaded();
            if (sessionChanged)
            {
                _ = LoadDevicesAsync();
            }
        }));
    }

    /// <summary>
    /// Starts at -1; Render resets the device list whenever the coordinator's generation differs
    /// from this value.
    /// </summary>
    long _renderedSession = -1;

    void Render()
    {
        var session = _account.Session;
        SignedOutPanel.Visibility = session is null ? Visibility.Visible : Visibility.Collapsed;
        SignedInPanel.Visibility = session is null ? Visibility.Collapsed : Visibility.Visible;
        LoginRequiredBanner.Visibility = session is null ? Visibility.Visible : Visibility.Collapsed;

        RenderUsage();

        // A new session generation clears the previous account's devices and shows the loading
        // text until LoadDevicesAsync renders the new list.
        if (_renderedSession != _account.SessionGeneration)
        {
            _renderedSession = _account.SessionGeneration;
            DeviceItems.ItemsSource = null;
            DeviceCountText.Text = string.Empty;
            DeviceEmptyText.Text = "设备列表读取中…";
            DeviceEmptyText.Visibility = Visibility.Visible;
        }

        // While signed out, profile fields keep their old text; only the panel visibilities
        // change.
        if (session is null)
        {
            return;
        }

        var profile = session.Profile;
        AvatarText.Text = profile.Initial;
        NameText.Text = profile.DisplayNameOrEmail;
        EmailText.Text = profile.Email;
        // The email gets its own line only when DisplayName is non-blank.
        EmailText.Visibility = string.IsNullOrWhiteSpace(profile.DisplayName) ? Visibility.Collapsed : Visibility.Visible;

        PlanBadgeText.Text = profile.PlanDisplay;
        PlanNameText.Text = profile.PlanDisplay;
        // ExpiryLine wins; when it is null, the free plan gets a permanent-validity note and any
        // other plan gets a note that expiry is unavailable.
        PlanValidityText.Text = profile.ExpiryLine
            ?? (profile.Plan == "free" ? "免费版长期有效。Lite / Pro / Max 解锁单词本与四档复习。" : "到期时间暂不可用。");
        NameBox.Text = profile.DisplayName;
    }

    void RenderUsage()
    {
        var usage = _account.UsageRefresh;
        // With no result yet, both state and failure are null: the rows collapse and the status
        // can only show the loading text.
        var state = usage.Result?.Value;
        var usageFailure = usage.Result?.Error;
        UsageRefreshButton.Content = usage.ButtonText;
        UsageRefreshButton.IsEnabled = !usage.IsLoading;

        // An error message takes precedence over the loading text; with neither, the status is
        // empty and collapsed.
        UsageStatus.Text = usageFailure?.Display ?? (usage.IsLoading ? "正在读取用量…" : string.Empty);
        UsageStatus.Visibility = UsageStatus.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        UsageStatus.Foreground = (Brush)FindResource(usageFailure is null ? "TextMutedBrush" : "DangerBrush");

        MonthlyRow.Visibility = state is null ? Visibility.Collapsed : Visibility.Visible;
        MonthlyBar.Value = state?.MonthlyFraction ?? 0;
        MonthlyLeftText.Text = state is null
            ? string.Empty
            : $"{state.RemainingMonthlyChars:N0} 字符，已用 {state.UsedMonthlyChars:N0} / {state.QuotaMonthlyChars:N0}";

        // The daily row needs both a state and HasDaily; missing daily remaining or used counts
        // print as 0.
        DailyRow.Visibility = state is not null && state.HasDaily ? Visibility.Visible : Visibility.Collapsed;
        DailyBar.Value = state?.DailyFraction ?? 0;
        DailyLeftText.Text = state is not null && state.HasDaily
            ? $"{state.RemainingDailyChars.GetValueOrDefault():N0} 字符，已用 {state.UsedDailyChars.GetValueOrDefault():N0} / {state.QuotaDailyChars:N0}"
            : string.Empty;
    }

    void RefreshUsage_Click(object sender, RoutedEventArgs e)
    {
        _account.UsageRefresh.RefreshAsync();
    }

    void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // A load already running for this session is skipped inside LoadDevicesAsync.
        _ = LoadDevicesAsync();
    }

    async Task LoadDevicesAsync(bool afterRemoval = false)
    {
        var generation = _account.SessionGeneration;
        // Skips when signed out, and when a load for the same generation is running, unless
        // afterRemoval asks to reload anyway.
        if (!_account.IsSignedIn || (!afterRemoval && _devicesLoadingFor == generation))
        {
            return;
        }

        // E.g. load 5 is running and a removal starts load 6: when 5 finishes, its result and
        // finally block are ignored, and only 6 renders and re-enables the button.
        var version = ++_deviceLoadVersion;
        _devicesLoadingFor = generation;
        RefreshButton.IsEnabled = false;
        try
        {
            var result = await _account.ReadDevicesAsync(CancellationToken.None);
            // Renders only if this is still the newest load and the session has not changed, so a
            // reply for an old account never fills the new list.
            if (_deviceLoadVersion == version && _account.SessionGeneration == generation)
            {
                RenderDevices(result);
            }
        }
        catch (Exception ex)
        {
            // Only the exception type name is traced, and any exception is shown to the user as a
            // network failure.
            App.Trace("account devices: " + ex.GetType().Name);
            if (_deviceLoadVersion == version && _account.SessionGeneration == generation)
            {
                RenderDevices(AccountApiResult<AccountDeviceList>.Fail(AccountErrorCode.Network));
            }
        }
        finally
        {
            // Only the newest load clears the loading marker and restores the button, which stays
            // disabled while a page action is busy.
            if (_deviceLoadVersion == version)
            {
                _devicesLoadingFor = null;
                RefreshButton.IsEnabled = !_busy;
            }
        }
    }

    void RenderDevices(AccountApiResult<AccountDeviceList> result)
    {
        var list = result.Value;
        // A result without a value shows its error in the empty-list line and leaves
        // DeviceLimitHint unchanged.
        if (list is null)
        {
            DeviceItems.ItemsSource = null;
            DeviceCountText.Text = string.Empty;
            DeviceEmptyText.Text = "读不到设备列表：" + result.Error.Display;
            DeviceEmptyText.Visibility = Visibility.Visible;
            return;
        }

        var rows = list.Devices.Select(device => new AccountDeviceRow(device)).ToList();
        DeviceItems.ItemsSource = rows;
        DeviceCountText.Text = list.CountLine;
        DeviceLimitHint.Text = $"每个账号最多 {list.MaxDevices} 台。换新电脑前，先移除不用的设备，把名额空出来。";
        DeviceEmptyText.Text = "还没有登记设备。";
        // The empty text is always set but only shown when the list has no devices.
        DeviceEmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    async void RemoveDevice_Click(object sender, RoutedEventArgs e)
    {
        // The device id must come from the button's Tag as a Guid; the row from DataContext only
        // supplies the name for messages, with a generic fallback.
        if (_busy || sender is not Button { Tag: Guid deviceId })
        {
            return;
        }

        var row = (sender as FrameworkElement)?.DataContext as AccountDeviceRow;
        var name = row?.DisplayName ?? "这台设备";
        // Nothing is sent unless the user confirms the dialog.
        if (!NoticeWindow.Confirm(Window.GetWindow(this), "移除设备",
            "移除「" + name + "」后，这台设备会退出登录，需要时重新登录即可。"))
        {
            return;
        }

        SetBusy(true);
        try
        {
            var result = await _account.RemoveDeviceAsync(deviceId, CancellationToken.None);
            if (!result.Succeeded)
            {
                SetStatus(result.Error.Display, true);
                return;
            }

            ToastWindow.ShowSuccess("已移除「" + name + "」。");
            SetStatus("设备已移除。", false);
            // afterRemoval bypasses the duplicate-load check. Because the page is still busy, the
            // load's finally leaves the refresh button disabled until SetBusy(false) re-evaluates
            // it.
            await LoadDevicesAsync(afterRemoval: true);
        }
        catch (Exception)
        {
            SetStatus("移除设备时出错，请稍后重试。", true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    void GotoPlan_Click(object sender, RoutedEventArgs e)
    {
        PlanRequested?.Invoke();
    }

    async void SaveName_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _account.Session is null)
        {
            return;
        }

        var name = NameBox.Text.Trim();
        // The trimmed name is compared ordinally with the stored name, so identical text skips the
        // request; an empty name is still sent.
        if (string.Equals(name, _account.Session.Profile.DisplayName, StringComparison.Ordinal))
        {
            SetStatus("名字没有变化。", false);
            return;
        }

        SetBusy(true);
        try
        {
            var result = await _account.UpdateDisplayNameAsync(name, CancellationToken.None);
            // One call covers both outcomes: success text in the muted brush, or the server error
            // in the danger brush.
            SetStatus(result.Succeeded ? "名字已保存。" : result.Error.Display, !result.Succeeded);
        }
        catch (Exception)
        {
            SetStatus("保存失败，请稍后再试。", true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    async void SavePassword_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        var current = CurrentPasswordBox.Password;
        var next = NewPasswordBox.Password;
        var confirm = ConfirmPasswordBox.Password;

        // Checks run locally in order, and the first failure stops with a message; e.g. a
        // 7-character new password fails before the confirmation is compared.
        if (current.Length == 0)
        {
            SetStatus("先填当前密码。", true);
            return;
        }
        if (next.Length < 8)
        {
            SetStatus("新密码至少 8 位。", true);
            return;
        }
        if (!string.Equals(next, confirm, StringComparison.Ordinal))
        {
            SetStatus("两次输入的新密码不一样。", true);
            return;
        }

        SetBusy(true);
        try
        {
            var result = await _account.ChangePasswordAsync(current, next, CancellationToken.None);
            if (!result.Succeeded)
            {
                SetStatus(result.Error.Display, true);
                return;
            }

            // Fields are cleared only on success; after a failure, the entries stay for
            // correction.
            CurrentPasswordBox.Clear();
            NewPasswordBox.Clear();
            ConfirmPasswordBox.Clear();
            SetStatus("密码已改。其他设备需要重新登录。", false);
        }
        catch (Exception)
        {
            SetStatus("改密码失败，请稍后再试。", true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        try
        {
            await _account.SignOutAsync(CancellationToken.None);
        }
        catch (Exception)
        {
            SetStatus("退出登录失败，请稍后再试。", true);
            // On failure the fields and the signed-out panel are left untouched, while finally
            // still clears the busy state.
            return;
        }
        finally
        {
            SetBusy(false);
        }

        // 账号面板有一层自管状态（登录/注册标签页、正在注册的账号），不会随页面可见性重置。
        SignedOutPanel.ResetToLogin();
        // Clears everything typed for the old account and closes the delete panel, so the next
        // account starts from empty fields.
        NameBox.Clear();
        CurrentPasswordBox.Clear();
        NewPasswordBox.Clear();
        ConfirmPasswordBox.Clear();
        DeletePasswordBox.Clear();
        DeleteConfirmBox.Clear();
        DeletePanel.Visibility = Visibility.Collapsed;
        DeleteAccountButton.Visibility = Visibility.Visible;
        SetStatus(null, false);
    }

    void DeleteAccount_Click(object sender, RoutedEventArgs e)
    {
        if (_account.Session is null)
        {
            return;
        }

        // Opens the two-field confirmation panel in place of the delete button; deletion itself
        // waits for ConfirmDelete_Click.
        DeletePanel.Visibility = Visibility.Visible;
        DeleteAccountButton.Visibility = Visibility.Collapsed;
        DeletePasswordBox.Clear();
        DeleteConfirmBox.Clear();
        SetStatus(null, false);
    }

    void CancelDelete_Click(object sender, RoutedEventArgs e)
    {
        DeletePanel.Visibility = Visibility.Collapsed;
        DeleteAccountButton.Visibility = Visibility.Visible;
        DeletePasswordBox.Clear();
        DeleteConfirmBox.Clear();
    }

    async void ConfirmDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _account.Session is not { } session)
        {
            return;
        }

        var password = DeletePasswordBox.Password;
        var typedEmail = DeleteConfirmBox.Text.Trim();
        if (password.Length == 0)
        {
            SetStatus("先填当前密码。", true);
            return;
        }
        // The trimmed email is matched ignoring case, so a difference only in letter case still
        // passes; the typed email is also sent with the request.
        if (!string.Equals(typedEmail, session.Profile.Email, StringComparison.OrdinalIgnoreCase))
        {
            SetStatus("邮箱输入不一致。请完整输入当前账号的邮箱。", true);
            return;
        }

        SetBusy(true);
        try
        {
            var result = await _account.DeleteAccountAsync(password, typedEmail, CancellationToken.None);
            if (!result.Succeeded)
            {
                SetStatus(result.Error.Display, true);
                return;
            }

            // On success the panel is reset and the sign-in panel goes back to login; nothing here
            // re-renders the rest of the page.
            DeletePanel.Visibility = Visibility.Collapsed;
            DeleteAccountButton.Visibility = Visibility.Visible;
            DeletePasswordBox.Clear();
            DeleteConfirmBox.Clear();
            SignedOutPanel.ResetToLogin();
            ToastWindow.ShowSuccess("账号已注销，学习记录已删除。");
        }
        catch (Exception)
        {
            SetStatus("注销账号时出错，请稍后重试。", true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    void Support_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens a mailto link through the shell; if that throws, the address is shown in the
            // status instead.
            Process.Start(new ProcessStartInfo
            {
                FileName = "mailto:" + SupportEmail,
                UseShellExecute = true,
            });
        }
        catch (Exception)
        {
            SetStatus("打不开邮件客户端，请手动发到 " + SupportEmail + "。", true);
        }
    }

    void SetBusy(bool busy)
    {
        _busy = busy;
        SignOutButton.IsEnabled = !busy;
        // Also stays disabled while a device load for the current generation is running, matching
        // the rule in LoadDevicesAsync's finally block.
        RefreshButton.IsEnabled = !busy && _devicesLoadingFor != _account.SessionGeneration;
        SaveNameButton.IsEnabled = !busy;
        SavePasswordButton.IsEnabled = !busy;
        DeleteAccountButton.IsEnabled = !busy;
        ConfirmDeleteButton.IsEnabled = !busy;
        CancelDeleteButton.IsEnabled = !busy;
        SupportButton.IsEnabled = !busy;
    }

    void SetStatus(string? message, bool isError)
    {
        StatusText.Text = message ?? string.Empty;
        // Null or empty hides the status; isError picks the danger or muted brush from resources.
        StatusText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        StatusText.Foreground = (Brush)FindResource(isError ? "DangerBrush" : "TextMutedBrush");
    }

    void Input_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Any text change clears the status, so an old message does not linger over new input.
        SetStatus(null, false);
    }
}
