/*
 * Immutable account records for quota usage, registered devices, sessions, and sign-in and redeem
 * results, plus display properties that turn raw counts and Unix timestamps into Chinese UI text.
 * The usage fractions are clamped to 0..1 for progress bars, and the device last-seen text picks a
 * relative unit from the age of the timestamp.
 */
using System.Globalization;

namespace FastTranslation.Core.Account;

public sealed record AccountUsage(
    int UsedMonthlyChars,
    int? UsedDailyChars,
    int QuotaMonthlyChars,
    int? QuotaDailyChars,
    int RemainingMonthlyChars,
    int? RemainingDailyChars,
    string PeriodStart,
    string Day)
{
    /// <summary>
    /// A zero or negative monthly quota yields 0 instead of dividing by zero; 1500 used of a 1000
    /// quota clamps to 1.
    /// </summary>
    public double MonthlyFraction => QuotaMonthlyChars > 0
        ? Math.Clamp((double)UsedMonthlyChars / QuotaMonthlyChars, 0, 1) : 0;

    /// <summary>
    /// This needs a positive daily quota, and a null daily usage counts as 0, so 300 of 1000 gives
    /// 0.3.
    /// </summary>
    public double DailyFraction => QuotaDailyChars is > 0 and var q && UsedDailyChars is var u
        ? Math.Clamp((u ?? 0) / (double)q, 0, 1) : 0;

    /// <summary>付费档无日额度(null) —— 不展示日进度条，只讲月配额</summary>
    public bool HasDaily => QuotaDailyChars is > 0;

    public string MonthlyLine => $"{UsedMonthlyChars:N0} / {QuotaMonthlyChars:N0} 字符(本月)";
    public string DailyLine => HasDaily
        ? $"{UsedDailyChars ?? 0:N0} / {QuotaDailyChars!.Value:N0} 字符(今日)"
        : "今日不限(付费版只有月度额度)";
}

/// <summary>
/// 账号列表里的一台设备 —— 名字、何时用过、是不是这台电脑。
/// </summary>
public sealed record AccountDevice(
    Guid Id, string? Name, long CreatedAtUnix, long LastSeenAtUnix, bool IsCurrent)
{
    /// <summary>当前设备显示为"这台电脑"，没有名字的设备显示为"未命名设备"</summary>
    public string DisplayName => IsCurrent ? "这台电脑" : string.IsNullOrWhiteSpace(Name) ? "未命名设备" : Name!;

    /// <summary>"刚刚 / n 分钟前 / n 小时前 / n 天前 / yyyy-MM-dd"</summary>
    public string LastSeenDisplay => DescribeLastSeen(LastSeenAtUnix, DateTimeOffset.Now);

    /// <summary>
    /// The thresholds are tested in order, so 90 minutes gives "1 小时前" and 45 days falls through to
    /// a local date. A future timestamp makes the gap negative, which shows "刚刚".
    /// </summary>
    public static string DescribeLastSeen(long unixSeconds, DateTimeOffset now)
    {
        var at = DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
        var gap = now - at;
        return gap switch
        {
            { } g when g < TimeSpan.FromMinutes(1) => "刚刚",
            { } g when g < TimeSpan.FromHours(1) => $"{Math.Max(1, (int)g.TotalMinutes)} 分钟前",
            { } g when g < TimeSpan.FromDays(1) => $"{(int)g.TotalHours} 小时前",
            { } g when g < TimeSpan.FromDays(30) => $"{(int)g.TotalDays} 天前",
            _ => at.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        };
    }
}

/// <summary>一次设备列表调用的返回：设备 + 套餐名额</summary>
public sealed record AccountDeviceList(IReadOnlyList<AccountDevice> Devices, int MaxDevices)
{
    public string CountLine => $"已登记 {Devices.Count} / {MaxDevices} 台";
}

/// <summary>一次登录/续期得到的会话:令牌、过期时间和账号资料</summary>
public sealed record AccountSession(
    string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt, AccountProfile Profile);

/// <summary>登录的完整返回:会话 + 用量</summary>
public sealed record AccountSignIn(AccountSession Session, AccountUsage Usage);

/// <summary>兑换的完整返回:账号资料 + 用量</summary>
public sealed record AccountRedeem(AccountProfile Profile, AccountUsage Usage);
