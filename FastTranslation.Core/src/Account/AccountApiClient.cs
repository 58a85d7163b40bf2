namespace FastTranslation.Core.Account;

/// <summary>
/// The account server's calls: sign-in and its tokens, the profile, devices, usage, redeem codes
/// and plan orders. Each returns an <see cref="AccountApiResult{T}"/>; a refused token comes back
/// as <see cref="AccountErrorCode.Unauthorized"/> and a server that cannot be reached as
/// <see cref="AccountErrorCode.Network"/>.
/// </summary>
public sealed class AccountApiClient
{
    /// <summary>
    /// Holds the base URL and the optional trace. Every call goes through its SendAsync.
    /// </summary>
    private readonly AccountHttp _http;

    /// <summary>
    /// The HttpClient is used by this client but not disposed by it.
    /// </summary>
    public AccountApiClient(HttpClient http, string baseUrl, Action<string>? trace = null) =>
        _http = new AccountHttp(http, baseUrl, trace);

    public string BaseUrl => _http.BaseUrl;

    // -- Sign-in and tokens ------------------------------------------------

    public Task<AccountApiResult<AccountSignIn>> LoginAsync(string email, string password, string deviceFingerprint,
        string deviceName, CancellationToken cancellationToken) =>
        _http.SendAsync<AccountSignIn>(HttpMethod.Post, "/account/login", null,
            new { email, password, deviceName }, cancellationToken, deviceFingerprint);

    /// <summary>
    /// The code may be null. It is only needed when RequestVerificationCodeAsync reported
    /// VerificationRequired.
    /// </summary>
    public Task<AccountApiResult<AccountSignIn>> RegisterAsync(string email, string password, string? code,
        string deviceFingerprint, string deviceName, CancellationToken cancellationToken) =>
        _http.SendAsync<AccountSignIn>(HttpMethod.Post, "/account/register", null,
            new { email, password, code, deviceName }, cancellationToken, deviceFingerprint);

    /// <summary>Refresh tokens rotate: the answer carries a new one and the old one is spent.</summary>
    public Task<AccountApiResult<AccountSignIn>> RefreshAsync(string refreshToken, CancellationToken cancellationToken) =>
        _http.SendAsync<AccountSignIn>(HttpMethod.Post, "/account/refresh", null, new { refreshToken }, cancellationToken);

    /// <summary>Best effort: never throws, whatever the server or the network does.</summary>
    public async Task<AccountApiResult<AccountAction>> LogoutAsync(string accessToken, CancellationToken cancellationToken)
    {
        // Every exception is caught, including cancellation. A cancelled logout returns Network
        // instead of throwing OperationCanceledException.
        try
        {
            return await _http.SendAsync<AccountAction>(HttpMethod.Post, "/account/logout", accessToken, null, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Every failure maps to Network, whatever its cause.
            return AccountApiResult<AccountAction>.Fail(AccountErrorCode.Network);
        }
    }

    /// <summary>
    /// Sent without an access token, since no session exists yet.
    /// </summary>
    public Task<AccountApiResult<CodeRequestResult>> RequestVerificationCodeAsync(string email, CancellationToken cancellationToken) =>
        _http.SendAsync<CodeRequestResult>(HttpMethod.Post, "/account/verification-code", null, new { email }, cancellationToken);

    /// <summary>
    /// Sent without an access token. The account is identified by the e-mail alone.
    /// </summary>
    public Task<AccountApiResult<AccountAction>> RequestPasswordResetCodeAsync(string email, CancellationToken cancellationToken) =>
        _http.SendAsync<AccountAction>(HttpMethod.Post, "/account/password-reset/code", null, new { email }, cancellationToken);

    /// <summary>
    /// Sent without an access token. The e-mail and the mailed code authorise the reset.
    /// </summary>
    public Task<AccountApiResult<AccountAction>> ResetPasswordAsync(string email, string code, string newPassword,
        CancellationToken cancellationToken) =>
        _http.SendAsync<AccountAction>(HttpMethod.Post, "/account/password-reset", null,
            new { email, code, newPassword }, cancellationToken);

    /// <summary>
    /// Returns a fresh sign-in, so the caller must store the new tokens. The fingerprint goes as a
    /// separate argument to SendAsync, not in the body.
    /// </summary>
    public Task<AccountApiResult<AccountSignIn>> ChangePasswordAsync(string accessToken, string currentPassword,
        string newPassword, string deviceFingerprint, string deviceName, CancellationToken cancellationToken) =>
        _http.SendAsync<AccountSignIn>(HttpMethod.Post, "/account/password", accessToken,
            new { currentPassword, newPassword, deviceName }, cancellationToken, deviceFingerprint);

    // -- Profile and account -----------------------------------------------

    public Task<AccountApiResult<AccountProfile>> GetProfileAsync(string accessToken, CancellationToken cancellationToken) =>
        _http.SendAsync<AccountProfile>(HttpMethod.Get, "/account/profile", accessToken, null, cancellationToken);

    /// <summary>
    /// PATCH with only displayName, so no other profile field is sent.
    /// </summary>
    public Task<AccountApiResult<AccountProfile>> UpdateProfileAsync(string accessToken, string displayName,
        CancellationToken cancellationToken) =>
        _http.SendAsync<AccountProfile>(HttpMethod.Patch, "/account/profile", accessToken, new { displayName }, cancellationToken);

    /// <summary><paramref name="confirmation"/> is the account's e-mail typed again.</summary>
    public Task<AccountApiResult<AccountAction>> DeleteAccountAsync(string accessToken, string password, string confirmation,
        CancellationToken cancellationToken) =>
        _http.SendAsync<AccountAction>(HttpMethod.Post, "/account/delete", accessToken,
            new { password, confirmation }, cancellationToken);

    /// <summary>
    /// The fingerprint is optional here, unlike in the device calls.
    /// </summary>
    public Task<AccountApiResult<AccountUsage>> GetUsageAsync(string accessToken, CancellationToken cancellationToken,
        string? deviceFingerprint = null) =>
        _http.SendAsync<AccountUsage>(HttpMethod.Get, "/account/usage", accessToken, null, cancellationToken, deviceFingerprint);

    // -- Devices -----------------------------------------------------------

    /// <summary>The fingerprint lets the server mark this computer's row as the current one.</summary>
    public Task<AccountApiResult<AccountDeviceList>> GetDevicesAsync(string accessToken, string deviceFingerprint,
        CancellationToken cancellationToken) =>
        _http.SendAsync<AccountDeviceList>(HttpMethod.Get, "/account/devices", accessToken, null, cancellationToken,
            deviceFingerprint);

    /// <summary>
    /// The id uses the "D" format: 32 hex digits in hyphenated groups of 8-4-4-4-12, 36 characters
    /// in all.
    /// </summary>
    public Task<AccountApiResult<AccountDevice>> RemoveDeviceAsync(string accessToken, Guid deviceId,
        string deviceFingerprint, CancellationToken cancellationToken) =>
        _http.SendAsync<AccountDevice>(HttpMethod.Delete, $"/account/devices/{deviceId:D}", accessToken, null,
            cancellationToken, deviceFingerprint);

    // -- Plans -------------------------------------------------------------

    public Task<AccountApiResult<AccountRedeem>> RedeemAsync(string accessToken, string code, CancellationToken cancellationToken) =>
        _http.SendAsync<AccountRedeem>(HttpMethod.Post, "/account/redeem", accessToken, new { code }, cancellationToken);

    /// <summary>Plan light/standard/max, cycle monthly/quarterly; the server sets the amount.</summary>
    public Task<AccountApiResult<AccountOrder>> CreateOrderAsync(string accessToken, string plan, string cycle,
        CancellationToken cancellationToken) =>
        _http.SendAsync<AccountOrder>(HttpMethod.Post, "/billing/orders", accessToken, new { plan, cycle }, cancellationToken);

    /// <summary>The open order, or <see cref="AccountErrorCode.OrderMissing"/> when there is none.</summary>
    public Task<AccountApiResult<AccountOrder>> GetCurrentOrderAsync(string accessToken, CancellationToken cancellationToken) =>
        _http.SendAsync<AccountOrder>(HttpMethod.Get, "/billing/orders/current", accessToken, null, cancellationToken);

    /// <summary>
    /// Same "D" id format as the other order and device paths.
    /// </summary>
    public Task<AccountApiResult<AccountOrder>> GetOrderAsync(string accessToken, Guid orderId, CancellationToken cancellationToken) =>
        _http.SendAsync<AccountOrder>(HttpMethod.Get, $"/billing/orders/{orderId:D}", accessToken, null, cancellationToken);

    /// <summary>Method wechat/alipay and the transaction number of the payment made to it.</summary>
    public Task<AccountApiResult<AccountOrder>> SubmitOrderAsync(string accessToken, Guid orderId, string paymentMethod,
        string? paymentRef, CancellationToken cancellationToken) =>
        _http.SendAsync<AccountOrder>(HttpMethod.Post, $"/billing/orders/{orderId:D}/submit", accessToken,
            new { paymentMethod, paymentRef }, cancellationToken);

    /// <summary>
    /// Cancellation sends no body. The order id in the path is all the server gets.
    /// </summary>
    public Task<AccountApiResult<AccountAction>> CancelOrderAsync(string accessToken, Guid orderId,
        CancellationToken cancellationToken) =>
        _http.SendAsync<AccountAction>(HttpMethod.Post, $"/billing/orders/{orderId:D}/cancel", accessToken, null,
            cancellationToken);
}
