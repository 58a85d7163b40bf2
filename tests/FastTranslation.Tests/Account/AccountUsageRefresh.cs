namespace FastTranslation.App;

/// <summary>
/// Takes the place of the App's AccountUsageRefresh, which needs WPF's Dispatcher, so that
/// AccountCoordinator links into these net10.0 tests. It only counts the coordinator's resets.
/// </summary>
internal sealed class AccountUsageRefresh
{
    public AccountUsageRefresh(AccountCoordinator account)
    {
    }

    public int Resets { get; private set; }

    public void Reset() => Resets++;
}
