namespace FastTranslation.Core.Account;

/// <summary>A failure surfaced to the UI, already reduced to a message that can show in a popup.</summary>
public sealed record AccountError(AccountErrorCode Code, string Message)
{
    /// <summary>
    /// The human-readable text shown in UI.
    /// </summary>
    public string Display => Code switch
    {
        AccountErrorCode.Network => "连不上账号服务器,请检查网络后重试。",
        AccountErrorCode.InvalidResponse => "账号服务器返回了看不懂的内容。",
        AccountErrorCode.InvalidCredentials => "邮箱或密码不正确。",
        AccountErrorCode.EmailTaken => "这个邮箱已经注册过了,直接登录即可。",
        AccountErrorCode.EmailInvalid => "邮箱格式不对,检查一下有没有输错。",
        AccountErrorCode.Verification => "验证码不正确或已过期,请重新获取。",
        AccountErrorCode.RateLimited => "操作太频繁了,请稍后再试。",
        AccountErrorCode.Unauthorized => "登录状态已失效,请重新登录。",
        AccountErrorCode.AccountDisabled => "这个账号已被停用,请联系我们。",
        AccountErrorCode.SubscriptionRequired => "这个功能需要付费套餐,升级后即可保存。",
        AccountErrorCode.CodeInvalid => "激活码不对,检查一下有没有输错。",
        AccountErrorCode.CodeUsed => "这个激活码已经被用过了。",
        AccountErrorCode.CodeRevoked => "这张激活码已经作废了,请联系我们。",
        AccountErrorCode.PlanDowngrade => "你现在的套餐更贵,这张码用不上,先留着吧。",
        AccountErrorCode.NotSignedIn => "还没有登录账号。",
        AccountErrorCode.PasswordMismatch => "当前密码不对。",
        AccountErrorCode.PasswordTooShort => "新密码至少 8 位。",
        AccountErrorCode.PasswordUnchanged => "新密码和当前密码一样,换一个吧。",
        AccountErrorCode.InvalidProfile => "名字最多 24 个字,不能包含换行等特殊字符。",
        AccountErrorCode.DeviceLimit => "设备数量已达上限。请先在任意一台已登录的设备上打开账号页,移除一台不用的设备;如果旧设备都不在了,请联系我们。",
        AccountErrorCode.DeviceIsCurrent => "这是当前正在使用的设备,不能移除。",
        AccountErrorCode.DeviceMissing => "这台设备已经不在列表里了,刷新后再试。",
        AccountErrorCode.ConfirmationMismatch => "邮箱输入不一致。请完整输入当前账号的邮箱。",
        AccountErrorCode.MailUnavailable => $"邮箱服务暂不可用,请联系 {AccountError.SupportEmail}。",
        AccountErrorCode.ResetInvalid => "重置请求已失效,请重新获取验证码。",
        AccountErrorCode.OrderPending => "你还有一笔待处理的订单,先完成或取消它再下单。",
        AccountErrorCode.OrderMissing => "没有找到这笔订单,刷新后再试。",
        AccountErrorCode.OrderNotPending => "这笔订单的状态已经变化,刷新后再试。",
        AccountErrorCode.PaymentRefUsed => "这个交易单号已经用在另一笔订单上,请核对后联系我们。",
        AccountErrorCode.PaymentRefInvalid => "交易单号不完整,请从账单详情整段复制。",
        AccountErrorCode.PaymentMethodInvalid => "请选择微信或支付宝收款码。",
        AccountErrorCode.PaymentUnavailable => $"当前没有可用的收款码,请联系 {AccountError.SupportEmail}。",
        AccountErrorCode.UpgradeRequiresSupport => $"升级套餐需要补差价,请联系 {AccountError.SupportEmail}。",
        _ => "账号服务器出错了,请稍后再试。",
    };

    /// Support address surfaced in UI copy where there is no automatic next step.
    public const string SupportEmail = "support@helpdesk.example";
}

/// <summary>The account a session belongs to, in a shape the UI can render directly.</summary>
public sealed record AccountProfile(
    Guid Id,
    string Email,
    string Plan,
    int QuotaMonthly,
    int? QuotaDaily,
    long? PlanExpiresAtUnix = null,
    string DisplayName = "")
{
    /// <summary>
    /// What the account button shows: the name when one is set, otherwise the sign-in email, so
    /// the panel never renders a blank badge.
    /// </summary>
    public string DisplayNameOrEmail =>
        string.IsNullOrWhiteSpace(DisplayName) ? Email : DisplayName;

    /// <summary>
    /// The monogram drawn on the avatar badge - the first letter of whatever identifies the
    /// account, upper-cased the same way on every platform.
    /// </summary>
    public string Initial =>
        DisplayNameOrEmail.Length > 0 ? DisplayNameOrEmail[..1].ToUpperInvariant() : "?";

    /// <summary>
    /// The plan as the account page words it - the server keys are lowercase, but a user reads
    /// them as product names, "Lite/Pro/Max".
    /// </summary>
    public string PlanDisplay => Plan switch
    {
        "light" => "Lite",
        "standard" => "Pro",
        "max" => "Max",
        _ => "免费版",
    };

    /// <summary>
    /// The line stating when a paid plan ends ("有效期至 2026-06-13"),
    /// or <c>null</c> for the free plan or when no end time is known.
    /// </summary>
    public string? ExpiryLine => Plan is not "free" && PlanExpiresAtUnix is { } unix
        ? $"有效期至 {DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime():yyyy-MM-dd}"
        : null;
}
