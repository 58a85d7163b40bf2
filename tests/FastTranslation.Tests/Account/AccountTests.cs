using System.Text.Json;
using FastTranslation.App;
using FastTranslation.Core;
using FastTranslation.Core.Account;
using FastTranslation.Core.Notes;

namespace FastTranslation.Tests.Account;

/// <summary>The account and notebook jobs through AccountCoordinator and its clients, against the stand-in.</summary>
public sealed class AccountTests : IClassFixture<GatewayFixture>
{
    /// <summary>
    /// Every account signs up with this password, so later sign-ins and the delete confirmation can
    /// repeat it.
    /// </summary>
    private const string Password = "correct-horse";
    private readonly GatewayFixture _gateway;

    public AccountTests(GatewayFixture gateway) => _gateway = gateway;

    /// <summary>Counts the paths called and can drop the connection, as a lost network would.</summary>
    private sealed class Wire : DelegatingHandler
    {
        /// <summary>
        /// A real socket handler underneath, so requests still reach the fixture's gateway after
        /// being counted.
        /// </summary>
        public Wire() : base(new SocketsHttpHandler()) { }

        public bool Offline { get; set; }

        public List<string> Paths { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Throws before the path is recorded, so calls made while offline never show up in
            // Paths.
            if (Offline) throw new HttpRequestException("connection refused");
            // Locked because requests from one coordinator may be sent concurrently, and List is
            // not thread-safe.
            lock (Paths) Paths.Add(request.RequestUri!.AbsolutePath);
            return base.SendAsync(request, cancellationToken);
        }
    }

    private AccountCoordinator Coordinator(ISecretStore? secrets = null, Wire? wire = null)
    {
        // The account and notes clients share one HttpClient, so the Wire sees notebook calls as
        // well as account calls.
        var http = new HttpClient(wire ?? new Wire());
        return new AccountCoordinator(new AccountApiClient(http, _gateway.BaseUrl), secrets ?? new InMemorySecretStore(),
            notesClient: new NotesApiClient(http, _gateway.BaseUrl));
    }

    /// <summary>
    /// A fresh address per account keeps tests that share the gateway fixture from colliding on one
    /// user.
    /// </summary>
    private static string NewEmail() => $"u{Guid.NewGuid():N}@example.test";

    private async Task<(AccountCoordinator Account, string Email)> SignedUpAsync(ISecretStore? secrets = null, Wire? wire = null)
    {
        var account = Coordinator(secrets, wire);
        var email = NewEmail();
        var result = await account.RegisterAsync(email, Password, null, default);
        Assert.True(result.Succeeded, result.Error?.Message);
        return (account, email);
    }

    /// <summary>Rewrites the stored session as if its access token had run out.</summary>
    private static void ExpireStoredToken(ISecretStore secrets)
    {
        // The session saved by sign-up must exist here; the null-forgiving operator assumes it.
        var stored = new AccountSessionStore(secrets).Load()!;
        // Writes the record back through the secret store, with its expiry five minutes in the
        // past. That is also past the one-minute early margin, so the token counts as expired.
        secrets.SaveSecret(AccountSessionStore.SecretName, JsonSerializer.Serialize(
            stored with { ExpiresAtUnix = DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeSeconds() }));
    }

    // -- Jobs ------------------------------------------------------------------

    [Fact]
    public async Task SignUpThenSignInFromAnotherComputer()
    {
        var (first, email) = await SignedUpAsync();
        Assert.Equal(email, first.Session!.Profile.Email);
        Assert.Equal("free", first.Session.Profile.Plan);

        var second = Coordinator();
        var before = second.SessionGeneration;
        var signIn = await second.SignInAsync(email, Password, default);

        Assert.True(signIn.Succeeded);
        Assert.Equal(first.Session.Profile.Id, second.Session!.Profile.Id);
        Assert.NotEqual(before, second.SessionGeneration);
        // Signing in is a new identity, so the usage panel is reset exactly once.
        Assert.Equal(1, second.UsageRefresh.Resets);
    }

    [Fact]
    public async Task RestoreConfirmsTheStoredSessionAndRefreshesAnExpiredOne()
    {
        var secrets = new InMemorySecretStore();
        var (first, email) = await SignedUpAsync(secrets);

        var restored = Coordinator(secrets);
        // TryRestoreAsync returns null on success and an error otherwise.
        Assert.Null(await restored.TryRestoreAsync(default));
        Assert.Equal(email, restored.Session!.Profile.Email);
        Assert.Equal(first.Session!.AccessToken, restored.Session.AccessToken);

        ExpireStoredToken(secrets);
        var refreshed = Coordinator(secrets);
        Assert.Null(await refreshed.TryRestoreAsync(default));
        Assert.NotEqual(first.Session.AccessToken, refreshed.Session!.AccessToken);
        // The rotated refresh token must also be persisted, or the next restore would spend the
        // refused one.
        Assert.Equal(refreshed.Session.RefreshToken, new AccountSessionStore(secrets).Load()!.RefreshToken);

        // Refresh tokens rotate: the one just spent is refused.
        var client = new AccountApiClient(new HttpClient(), _gateway.BaseUrl);
        var reuse = await client.RefreshAsync(first.Session.RefreshToken, default);
        Assert.Equal(AccountErrorCode.Unauthorized, reuse.Error!.Code);
    }

    [Fact]
    public async Task ProfileNameAndPasswordChange()
    {
        var (account, email) = await SignedUpAsync();
        var oldToken = account.Session!.AccessToken;

        var named = await account.UpdateDisplayNameAsync("小林", default);
        Assert.Equal("小林", named.Value!.DisplayName);
        Assert.Equal("小林", account.Session.Profile.DisplayName);

        var changed = await account.ChangePasswordAsync(Password, "new-password-1", default);
        Assert.True(changed.Succeeded);
        // A password change issues a new access token, and the old one is refused below.
        Assert.NotEqual(oldToken, account.Session.AccessToken);
        Assert.Equal("小林", (await account.RefreshProfileAsync(default)).Value!.DisplayName);

        var client = new AccountApiClient(new HttpClient(), _gateway.BaseUrl);
        Assert.Equal(AccountErrorCode.Unauthorized, (await client.GetProfileAsync(oldToken, default)).Error!.Code);
        // The old password no longer signs in.
        Assert.Equal(AccountErrorCode.InvalidCredentials, (await Coordinator().SignInAsync(email, Password, default)).Error!.Code);
    }

    [Fact]
    public async Task PasswordResetWithTheCodeSignsEveryDeviceOut()
    {
        var (account, email) = await SignedUpAsync();

        Assert.True((await account.RequestCodeAsync(email, default)).Value is { VerificationRequired: false });
        Assert.True((await account.RequestPasswordResetCodeAsync(email, default)).Succeeded);
        // The reset code is read from the gateway's state, as no mail is sent.
        var code = _gateway.State.Users[email].ResetCode!;

        Assert.Equal(AccountErrorCode.Verification,
            (await account.ResetPasswordAsync(email, code == "000000" ? "111111" : "000000", "reset-password", default)).Error!.Code);
        Assert.True((await account.ResetPasswordAsync(email, code, "reset-password", default)).Succeeded);

        // The reset also signs this device out.
        Assert.False(account.IsSignedIn);
        Assert.True((await Coordinator().SignInAsync(email, "reset-password", default)).Succeeded);
    }

    [Fact]
    public async Task SignOutAndAccountDeletion()
    {
        var secrets = new InMemorySecretStore();
        var (account, email) = await SignedUpAsync(secrets);
        var token = account.Session!.AccessToken;

        await account.SignOutAsync(default);
        Assert.False(account.IsSignedIn);
        Assert.Null(new AccountSessionStore(secrets).Load());
        var client = new AccountApiClient(new HttpClient(), _gateway.BaseUrl);
        Assert.Equal(AccountErrorCode.Unauthorized, (await client.GetProfileAsync(token, default)).Error!.Code);

        Assert.True((await account.SignInAsync(email, Password, default)).Succeeded);
        Assert.Equal(AccountErrorCode.ConfirmationMismatch,
            (await account.DeleteAccountAsync(Password, "someone@example.test", default)).Error!.Code);
        // The confirmation email is matched without regard to case.
        Assert.True((await account.DeleteAccountAsync(Password, email.ToUpperInvariant(), default)).Succeeded);
        Assert.False(account.IsSignedIn);
        Assert.Equal(AccountErrorCode.InvalidCredentials, (await Coordinator().SignInAsync(email, Password, default)).Error!.Code);
    }

    [Fact]
    public async Task DevicesListTheCurrentOneAndARemovedDeviceIsSignedOut()
    {
        var (laptop, email) = await SignedUpAsync();
        var desktop = Coordinator();
        Assert.True((await desktop.SignInAsync(email, Password, default)).Succeeded);

        var list = (await desktop.ReadDevicesAsync(default)).Value!;
        // One device per sign-in: the laptop from sign-up and this desktop.
        Assert.Equal(2, list.Devices.Count);
        var current = Assert.Single(list.Devices, d => d.IsCurrent);
        Assert.Equal(DeviceIdentity.MachineName, current.Name);

        var other = list.Devices.Single(d => !d.IsCurrent);
        // Removing the device in use is refused, so a device cannot sign itself out this way.
        Assert.Equal(AccountErrorCode.DeviceIsCurrent, (await desktop.RemoveDeviceAsync(current.Id, default)).Error!.Code);
        Assert.True((await desktop.RemoveDeviceAsync(other.Id, default)).Succeeded);

        // The laptop's token and refresh token are gone: its next call ends its session.
        var usage = await laptop.ReadUsageAsync(default);
        Assert.Equal(AccountErrorCode.Unauthorized, usage.Error!.Code);
        Assert.False(laptop.IsSignedIn);
    }

    [Fact]
    public async Task UsageCountsTranslatedCharactersAndSpeech()
    {
        var (account, email) = await SignedUpAsync();
        var user = _gateway.State.Users[email];
        // Interlocked because the gateway may update this counter from its own request threads.
        Interlocked.Add(ref user.CharactersUsed, 1234);
        user.SpeechSeconds = 2;

        var usage = (await account.ReadUsageAsync(default)).Value!;

        // The expected 1334 is the 1234 added characters plus 100, so the 2 speech seconds must
        // account for the other 100.
        Assert.Equal(1334, usage.UsedMonthlyChars);
        Assert.Equal(usage.QuotaMonthlyChars - 1334, usage.RemainingMonthlyChars);
        Assert.True(usage.HasDaily);
    }

    [Fact]
    public async Task NoteSavedListedGradedAndDeleted()
    {
        var (account, _) = await SignedUpAsync();

        // The kind comes from the classifier: "charge" is a single word, so Word.
        var saved = await account.SaveNoteAsync(NoteClassifier.Classify("charge"), "charge", "指控", "en", "zh", "qwen-mt",
            "chrome");
        Assert.True(saved.Succeeded);
        Assert.Equal(NoteKind.Word, saved.Value.Kind);
        Assert.Equal("chrome", saved.Value.OriginApp);
        var id = saved.Value.Id;

        // The search matches the translated text, not only the source.
        var words = await account.ListNotesAsync(NoteKind.Word, "指控", 200, 0, default);
        Assert.Equal(id, Assert.Single(words.Value!.Items).Id);
        Assert.Empty((await account.ListNotesAsync(NoteKind.Phrase, string.Empty, 200, 0, default)).Value!.Items);

        var annotated = await account.UpdateNoteAsync(id, annotation: "charge sb. with sth.");
        Assert.Equal("charge sb. with sth.", annotated.Value!.Annotation);
        // The kind can be changed after saving.
        Assert.Equal(NoteKind.Phrase, (await account.UpdateNoteAsync(id, NoteKind.Phrase)).Value!.Kind);

        var graded = (await account.GradeNoteAsync(id, ReviewGrade.Known)).Value!;
        // A first Known grade from stage 0 jumps to stage 4.
        Assert.Equal(4, graded.Stage);
        Assert.Equal("known", graded.LastGrade);
        // Both bounds are seven days, so the due time is exactly 604800 seconds after the review.
        Assert.InRange(graded.DueAt - graded.ReviewedAt, 7 * 86400, 7 * 86400);
        // Grading keeps the annotation set earlier.
        Assert.Equal("charge sb. with sth.", graded.Annotation);

        Assert.True((await account.DeleteNoteAsync(id)).Value!.Deleted);
        // A null kind lists every kind.
        Assert.Equal(0, (await account.ListNotesAsync(null, string.Empty, 200, 0, default)).Value!.Total);
    }

    [Fact]
    public async Task ReviewQueueHoldsDueNotesThenNewOnes()
    {
        var (account, _) = await SignedUpAsync();
        async Task<Guid> Save(string text) =>
            (await account.SaveNoteAsync(null, text, "译文", "en", "zh", null)).Value!.Id;
        var known = await Save("alpha");
        var forgot = await Save("beta");
        var fresh = await Save("gamma");
        await account.GradeNoteAsync(known, ReviewGrade.Known);
        await account.GradeNoteAsync(forgot, ReviewGrade.Forgot);

        // Asked for tomorrow: the forgotten note (10 minutes) is due, the known one (7 days) not yet.
        var tomorrow = ReviewSchedule.StartOfLocalDay(DateTimeOffset.Now.AddDays(1));
        var queue = (await account.ReviewQueueAsync(tomorrow, 20, 50)).Value!;
        // Due notes come first, then the never-graded ones.
        Assert.Equal([forgot, fresh], queue.All.Select(n => n.Id));
        Assert.Equal(1, queue.DueTotal);

        // The second argument limits fresh notes; 0 leaves none.
        Assert.Empty((await account.ReviewQueueAsync(tomorrow, 0, 50)).Value!.Fresh);
        var inAWeek = ReviewSchedule.StartOfLocalDay(DateTimeOffset.Now.AddDays(7));
        // Due notes are ordered by due time: 10 minutes before 7 days.
        Assert.Equal([forgot, known], (await account.ReviewQueueAsync(inAWeek, 0, 50)).Value!.Due.Select(n => n.Id));
    }

    [Fact]
    public async Task OrdersStayPendingAndRedeemIsRefused()
    {
        var (account, _) = await SignedUpAsync();
        Assert.Equal(AccountErrorCode.OrderMissing, (await account.GetCurrentOrderAsync(default)).Error!.Code);

        var order = (await account.CreateOrderAsync("standard", "quarterly", default)).Value!;
        Assert.Equal(("pending", 35.7m), (order.Status, order.Amount));
        // Only one pending order at a time.
        Assert.Equal(AccountErrorCode.OrderPending, (await account.CreateOrderAsync("max", "monthly", default)).Error!.Code);

        Assert.Equal(AccountErrorCode.PaymentMethodInvalid,
            (await account.SubmitOrderAsync(order.Id, "paypal", "4200001234", default)).Error!.Code);
        var submitted = (await account.SubmitOrderAsync(order.Id, "wechat", "4200001234", default)).Value!;
        Assert.Equal(("pending", "wechat"), (submitted.Status, submitted.PaymentMethod));
        // Submitting a payment reference leaves the order pending and the plan unchanged.
        Assert.Equal("free", (await account.RefreshProfileAsync(default)).Value!.Plan);

        Assert.True((await account.CancelOrderAsync(order.Id, default)).Succeeded);
        Assert.Equal("cancelled", (await account.GetOrderAsync(order.Id, default)).Value!.Status);
        // Only a pending order can be cancelled, so a second cancel is refused.
        Assert.Equal(AccountErrorCode.OrderNotPending, (await account.CancelOrderAsync(order.Id, default)).Error!.Code);

        Assert.Equal(AccountErrorCode.CodeInvalid, (await account.RedeemAsync("FT-0000-0000", default)).Error!.Code);
    }

    // -- Rules and error paths -----------------------------------------------------

    [Fact]
    public async Task RefusedTokenIsRefreshedOnceAndTheCallRetried()
    {
        var wire = new Wire();
        var (account, _) = await SignedUpAsync(wire: wire);
        var generation = account.SessionGeneration;
        var token = account.Session!.AccessToken;
        // The gateway forgets the token while the client still holds it as valid, which forces a
        // 401.
        _gateway.State.AccessTokens.TryRemove(token, out _);
        // Sign-up traffic is cleared, so only the calls below are compared.
        wire.Paths.Clear();

        var usage = await account.ReadUsageAsync(default);

        Assert.True(usage.Succeeded);
        // Exactly one refresh and one retry, with no loop.
        Assert.Equal(["/account/usage", "/account/refresh", "/account/usage"], wire.Paths);
        Assert.NotEqual(token, account.Session!.AccessToken);
        // A refresh keeps the identity: the generation and the usage panel stay.
        Assert.Equal(generation, account.SessionGeneration);
        Assert.Equal(1, account.UsageRefresh.Resets);
    }

    [Fact]
    public async Task TokenNearExpiryIsRefreshedBeforeUse()
    {
        var secrets = new InMemorySecretStore();
        var (first, _) = await SignedUpAsync(secrets);
        ExpireStoredToken(secrets);
        // Restored while offline, the expired pair is kept as it is.
        var wire = new Wire { Offline = true };
        var account = Coordinator(secrets, wire);
        await account.TryRestoreAsync(default);
        wire.Offline = false;

        var token = await account.GetAccessTokenAsync(default);

        Assert.NotEqual(first.Session!.AccessToken, token);
        // The token is refreshed before it is sent, so no call is made with the expired one.
        Assert.Equal(["/account/refresh"], wire.Paths);
        // The new expiry lies beyond the one-minute early margin.
        Assert.True(account.Session!.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task OnlyARefusedRefreshEndsTheSession(bool offline)
    {
        var secrets = new InMemorySecretStore();
        var (first, _) = await SignedUpAsync(secrets);
        // Online, the gateway forgets the refresh token, so the refresh is refused and the session
        // is ended. Offline, only a network error comes back and the session is kept.
        if (!offline)
            _gateway.State.RefreshTokens.TryRemove(first.Session!.RefreshToken, out _);
        ExpireStoredToken(secrets);

        var account = Coordinator(secrets, new Wire { Offline = offline });
        var error = await account.TryRestoreAsync(default);

        Assert.Equal(offline ? AccountErrorCode.Network : AccountErrorCode.Unauthorized, error!.Code);
        Assert.Equal(offline, account.IsSignedIn);
        Assert.Equal(offline, new AccountSessionStore(secrets).Load() is not null);
    }

    [Fact]
    public async Task SignedOutNotebookCallsReachNoServer()
    {
        var wire = new Wire();
        var stranger = Coordinator(wire: wire);

        Assert.Equal(AccountErrorCode.NotSignedIn, (await stranger.SaveNoteAsync(null, "word", "词", "en", "zh", null)).Error!.Code);
        // The signed-in check comes before any request is built.
        Assert.Empty(wire.Paths);
    }
}
