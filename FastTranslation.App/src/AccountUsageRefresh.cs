using System.Windows.Threading;
using FastTranslation.Core.Account;

namespace FastTranslation.App;

/// <summary>
/// 账户页的用量读取是独立请求: 它可能晚于 session.get 返回, 也不能覆盖退出或切换产生的账户状态。
/// </summary>
internal sealed class AccountUsageRefresh
{
    private readonly AccountCoordinator _account;
    private readonly Dispatcher _dispatcher;
    private long _revision;

    public AccountUsageRefresh(AccountCoordinator account)
    {
        _account = account;
        _dispatcher = Dispatcher.CurrentDispatcher;
    }

    public event Action? Changed;

    public AccountApiResult<AccountUsage>? Result { get; private set; }

    public bool IsLoading { get; private set; }

    public string ButtonText => IsLoading ? "正在刷新…" : Result?.Error == null ? "刷新用量" : "重试用量";

    public void Reset()
    {
        // Reset may be called off the UI thread; it reruns on the dispatcher captured at
        // construction.
        if (!_dispatcher.CheckAccess())
        {
            _ = _dispatcher.InvokeAsync(Reset);
            return;
        }
        _revision++;
        Result = null;
        IsLoading = false;
        Changed?.Invoke();
    }

    public void EnsureLoaded()
    {
        if (Result == null)
        {
            _ = RefreshAsync();
        }
    }

    public async Task RefreshAsync()
    {
        // IsLoading blocks overlapping requests.
        if (!_account.IsSignedIn || IsLoading)
        {
            return;
        }
        var revision = _revision;
        var scope = (_account.SessionGeneration, _account.Session?.Profile.Plan);
        Result = null;
        IsLoading = true;
        Changed?.Invoke();
        AccountApiResult<AccountUsage> result;
        try
        {
            result = await _account.ReadUsageAsync(CancellationToken.None);
        }
        catch (Exception e)
        {
            App.Trace($"account usage: {e.GetType().Name}");
            // Any exception becomes Network, so ButtonText offers a retry.
            result = AccountApiResult<AccountUsage>.Fail(AccountErrorCode.Network);
        }
        // Drop the result if Reset ran or the session generation or plan changed during the await,
        // so a late reply never overwrites the new account state. Without a Reset this request
        // still owns IsLoading and must clear it, or the refresh button stays disabled.
        if (_revision != revision || scope != (_account.SessionGeneration, _account.Session?.Profile.Plan))
        {
            if (_revision == revision)
            {
                IsLoading = false;
                Changed?.Invoke();
            }
            return;
        }
        Result = result;
        IsLoading = false;
        Changed?.Invoke();
    }
}
