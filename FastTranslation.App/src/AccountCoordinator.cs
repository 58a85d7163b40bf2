using FastTranslation.Core;
using FastTranslation.Core.Account;
using FastTranslation.Core.Lexicon;
using FastTranslation.Core.Notes;

namespace FastTranslation.App
{
    /// <summary>
    /// Owns the signed-in account session for the whole application. Keeping session state in one
    /// object means every feature asks the same place for the current token instead of holding
    /// its own copy that could go stale.
    /// </summary>
    public sealed class AccountCoordinator
    {
        private readonly AccountApiClient _client;
        private readonly NotesApiClient? _notes;
        private readonly AccountSessionStore _store;
        private readonly string _deviceFingerprint;
        private readonly string _deviceName;

        private AccountSession? _session;
        private readonly SemaphoreSlim _gate = new(1, 1);

        /// <param name="notesClient">nullable so builds without a notes endpoint configured simply don't
        /// offer vocabulary notebooks, instead of failing at startup</param>
        public AccountCoordinator(AccountApiClient client, ISecretStore secrets, string? deviceFingerprint = null,
            NotesApiClient? notesClient = null)
        {
            _client = client;
            _notes = notesClient;
            _store = new AccountSessionStore(secrets);
            // A blank or whitespace fingerprint counts as absent, so the identity persisted in the
            // secret store is used and the device stays the same across runs.
            _deviceFingerprint = string.IsNullOrWhiteSpace(deviceFingerprint)
                ? DeviceIdentity.LoadOrCreate(secrets)
                : deviceFingerprint!;
            _deviceName = DeviceIdentity.MachineName;
            // Built here, on the UI thread, so its dispatcher is the UI one.
            UsageRefresh = new AccountUsageRefresh(this);
        }

        public AccountSession? Session => _session;
        public bool IsSignedIn => _session is not null;
        public string BaseUrl => _client.BaseUrl;
        public string DeviceFingerprint => _deviceFingerprint;

        /// <summary>
        /// Changes whenever the signed-in identity is set or cleared, never on a token refresh, so
        /// a reply that arrives for a previous account can be told apart and dropped.
        /// </summary>
        public long SessionGeneration { get; private set; }

        internal AccountUsageRefresh UsageRefresh { get; }

        /// <summary>
        /// The token every authenticated call should carry, with a refresh performed first when it
        /// is within a minute of expiry. Callers use this rather than capturing the token once,
        /// which would turn into a 401 storm the moment a long-lived window outlived it.
        /// </summary>
        public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken)
        {
            var session = _session;
            if (session is null) return null;

            var cutOff = DateTimeOffset.UtcNow.AddMinutes(1);
            if (session.ExpiresAt > cutOff) return session.AccessToken;

            // The gate serializes refreshes so two callers near expiry do not both spend the same
            // refresh token. Only the refresh path takes it; a token still valid for more than a
            // minute returns without waiting.
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(true);
            try
            {
                // Re-read inside the lock: another caller may have refreshed while we waited
                var current = _session;
                // A sign-out or refused refresh while waiting leaves no session, so the caller
                // gets null rather than a token.
                if (current is null) return null;
                if (current.ExpiresAt > cutOff) return current.AccessToken;

                await RefreshAsync(current, cancellationToken).ConfigureAwait(true);
                // Read again after the refresh because a transient failure keeps the old session,
                // whose token is near or past expiry, and a refused one clears it to null.
                return _session?.AccessToken;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>Firing this is how the UI learns the plan changed after a redeem or sync.</summary>
        public event Action? Changed;

        /// <summary>
        /// Restores a session from the last run. The profile that came back is the cached one, so
        /// the plan badge has something to show before the network answers.
        /// </summary>
        public async Task<AccountError?> TryRestoreAsync(CancellationToken cancellationToken)
        {
            var stored = _store.Load();
            if (stored is null)
            {
                SetSession(null);
                return null;
            }

            // The stored session only records id/email/plan; everything else on the profile will
            // be empty until the server is reachable, and GetProfile corrects both on the next calls.
            var restored = new AccountSession(
                stored.AccessToken,
                stored.RefreshToken,
                stored.ExpiresAt,
                new AccountProfile(stored.UserId, stored.Email, stored.Plan, 0, null, null, ""));

            // An expired stored token skips the profile check and goes straight to a refresh,
            // since the server would reject it anyway.
            if (!stored.IsExpired(DateTimeOffset.UtcNow))
            {
                // The session is set before the network call so the cached plan shows while the
                // profile request is pending.
                SetSession(restored);

                // Confirm the stored token is still accepted by the server. An expired or revoked
                // one would otherwise hold a signed-in badge over a session that can do nothing
                var check = await _client.GetProfileAsync(restored.AccessToken, cancellationToken).ConfigureAwait(true);
                if (check.Succeeded)
                {
                    SetSession(restored with { Profile = check.Value });
                    return null;
                }
                // Anything that is NOT an auth/device rejection means the network is down but the
                // stored session is fine
                if (check.Error!.Code != AccountErrorCode.Unauthorized)
                {
                    // The restored session stays in place with its cached profile, and no error is
                    // reported, so an offline start still appears signed in.
                    return null;
                }
            }

            // Reached when the stored token was expired or the server rejected it; the refresh
            // decides whether the session survives.
            return await RefreshAsync(restored, cancellationToken).ConfigureAwait(true);
        }

        private async Task<AccountError?> RefreshAsync(AccountSession current, CancellationToken cancellationToken)
        {
            var result = await _client.RefreshAsync(current.RefreshToken, cancellationToken).ConfigureAwait(true);
            if (result.Succeeded)
            {
                Apply(result.Value!);
                return null;
            }

            // Only a refused refresh token ends the session. A dropped connection or a server hiccup
            // leaves it intact, because the token may well still be valid and the next attempt could
            // succeed - signing the user out over a transient error would be far worse
            if (result.Error!.Code is AccountErrorCode.Unauthorized or AccountErrorCode.DeviceLimit)
            {
                _store.Clear();
                SetSession(null);
            }
            else
            {
                // Set again, even though unchanged, so Changed fires and the UI refreshes after a
                // failed attempt.
                SetSession(current);
            }
            // Returns null on success, so a non-null result always means the refresh failed,
            // whether or not the session survived.
            return result.Error;
        }

        // -- Actions, each reporting the server's own message on failure -------

        public async Task<AccountApiResult<AccountSignIn>> SignInAsync(string email, string password,
            CancellationToken cancellationToken)
        {
            var result = await _client.LoginAsync(email, password, _deviceFingerprint, _deviceName, cancellationToken)
                .ConfigureAwait(true);
            if (result.Succeeded) Apply(result.Value!);
            return result;
        }

        public async Task<AccountApiResult<AccountSignIn>> RegisterAsync(string email, string password, string? code,
            CancellationToken cancellationToken)
        {
            var result = await _client.RegisterAsync(email, password, code, _deviceFingerprint, _deviceName,
                cancellationToken).ConfigureAwait(true);
            if (result.Succeeded) Apply(result.Value!);
            return result;
        }

        public Task<AccountApiResult<CodeRequestResult>> RequestCodeAsync(string email, CancellationToken cancellationToken) =>
            _client.RequestVerificationCodeAsync(email, cancellationToken);

        public Task<AccountApiResult<AccountAction>> RequestPasswordResetCodeAsync(string email, CancellationToken cancellationToken) =>
            _client.RequestPasswordResetCodeAsync(email, cancellationToken);

        public async Task<AccountApiResult<AccountAction>> ResetPasswordAsync(string email, string code, string newPassword,
            CancellationToken cancellationToken)
        {
            var result = await _client.ResetPasswordAsync(email, code, newPassword, cancellationToken).ConfigureAwait(true);
            // Server-side the reset signs every Device out, so the local pair is dead too. Clearing
            // it here keeps the header honest instead of showing a stale plan badge
            if (result.Succeeded) { _store.Clear(); SetSession(null); }
            return result;
        }

        public async Task<AccountApiResult<AccountAction>> DeleteAccountAsync(string password, string confirmation,
            CancellationToken cancellationToken)
        {
            var result = await WithSessionAsync(
                token => _client.DeleteAccountAsync(token, password, confirmation, cancellationToken), cancellationToken)
                .ConfigureAwait(true);
            // The account no longer exists, so the local pair is dropped even though no logout
            // call is made.
            if (result.Succeeded) { _store.Clear(); SetSession(null); }
            return result;
        }

        public Task<AccountApiResult<AccountUsage>> ReadUsageAsync(CancellationToken cancellationToken) =>
            WithSessionAsync(token => _client.GetUsageAsync(token, cancellationToken, _deviceFingerprint), cancellationToken);

        public Task<AccountApiResult<AccountDeviceList>> ReadDevicesAsync(CancellationToken cancellationToken) =>
            WithSessionAsync(token => _client.GetDevicesAsync(token, _deviceFingerprint, cancellationToken), cancellationToken);

        public Task<AccountApiResult<AccountDevice>> RemoveDeviceAsync(Guid deviceId, CancellationToken cancellationToken) =>
            WithSessionAsync(token => _client.RemoveDeviceAsync(token, deviceId, _deviceFingerprint, cancellationToken), cancellationToken);

        public async Task<AccountApiResult<AccountRedeem>> RedeemAsync(string code, CancellationToken cancellationToken)
        {
            var result = await WithSessionAsync(token => _client.RedeemAsync(token, code, cancellationToken), cancellationToken)
                .ConfigureAwait(true);
            // The session is re-read after the await, so a sign-out that happened during the call
            // is not undone by saving the new profile.
            if (result.Succeeded && _session is { } session)
            {
                var updated = session with { Profile = result.Value!.Profile };
                // Saved before SetSession so the persisted profile already matches by the time
                // Changed listeners run.
                _store.Save(updated);
                SetSession(updated);
            }
            return result;
        }

        public async Task<AccountApiResult<AccountProfile>> RefreshProfileAsync(CancellationToken cancellationToken)
        {
            var result = await WithSessionAsync(token => _client.GetProfileAsync(token, cancellationToken), cancellationToken)
                .ConfigureAwait(true);
            if (result.Succeeded && _session is { } session)
            {
                var updated = session with { Profile = result.Value! };
                _store.Save(updated);
                SetSession(updated);
            }
            return result;
        }

        public Task<AccountApiResult<AccountOrder>> CreateOrderAsync(string plan, string cycle, CancellationToken cancellationToken) =>
            WithSessionAsync(token => _client.CreateOrderAsync(token, plan, cycle, cancellationToken), cancellationToken);

        public Task<AccountApiResult<AccountOrder>> GetCurrentOrderAsync(CancellationToken cancellationToken) =>
            WithSessionAsync(token => _client.GetCurrentOrderAsync(token, cancellationToken), cancellationToken);

        public Task<AccountApiResult<AccountOrder>> GetOrderAsync(Guid orderId, CancellationToken cancellationToken) =>
            WithSessionAsync(token => _client.GetOrderAsync(token, orderId, cancellationToken), cancellationToken);

        public Task<AccountApiResult<AccountOrder>> SubmitOrderAsync(Guid orderId, string paymentMethod, string? paymentRef,
            CancellationToken cancellationToken) =>
            WithSessionAsync(token => _client.SubmitOrderAsync(token, orderId, paymentMethod, paymentRef, cancellationToken),
                cancellationToken);

        public Task<AccountApiResult<AccountAction>> CancelOrderAsync(Guid orderId, CancellationToken cancellationToken) =>
            WithSessionAsync(token => _client.CancelOrderAsync(token, orderId, cancellationToken), cancellationToken);

        public async Task<AccountApiResult<AccountProfile>> UpdateDisplayNameAsync(string displayName, CancellationToken cancellationToken)
        {
            var result = await WithSessionAsync(token => _client.UpdateProfileAsync(token, displayName, cancellationToken),
                cancellationToken).ConfigureAwait(true);
            if (result.Succeeded && _session is { } session)
            {
                var updated = session with { Profile = result.Value! };
                _store.Save(updated);
                SetSession(updated);
            }
            return result;
        }

        public async Task<AccountApiResult<AccountSignIn>> ChangePasswordAsync(string currentPassword, string newPassword,
            CancellationToken cancellationToken)
        {
            var result = await WithSessionAsync(
                token => _client.ChangePasswordAsync(token, currentPassword, newPassword, _deviceFingerprint, _deviceName, cancellationToken),
                cancellationToken).ConfigureAwait(true);
            // A password change returns a fresh sign-in for this device, so the new pair replaces
            // the old one, which the server may no longer accept.
            if (result.Succeeded) Apply(result.Value!);
            return result;
        }

        // -- Notebook ----------------------------------------------------------

        public Task<AccountApiResult<Note>> SaveNoteAsync(NoteKind? kind, string source, string target, string sourceLanguage, string targetLanguage,
            string? model, string? originApp = null, CancellationToken cancellationToken = default, DictionaryEntry? dictionary = null) =>
            _notes is null
                ? Task.FromResult(AccountApiResult<Note>.Fail(AccountErrorCode.NotSignedIn))
                : WithSessionAsync(token => _notes.SaveAsync(token, kind, source, target,
                    sourceLanguage, targetLanguage, model, originApp, cancellationToken, dictionary), cancellationToken);

        public Task<AccountApiResult<NotePage>> ListNotesAsync(NoteKind? kind, string query, int limit, int offset,
            CancellationToken cancellationToken) =>
            _notes is null
                ? Task.FromResult(AccountApiResult<NotePage>.Fail(AccountErrorCode.NotSignedIn))
                : WithSessionAsync(token => _notes.ListAsync(token, kind, query, limit, offset, cancellationToken), cancellationToken);

        public Task<AccountApiResult<Note>> UpdateNoteAsync(Guid id, NoteKind? kind = null, string? annotation = null,
            CancellationToken cancellationToken = default) =>
            _notes is null
                ? Task.FromResult(AccountApiResult<Note>.Fail(AccountErrorCode.NotSignedIn))
                : WithSessionAsync(token => _notes.UpdateAsync(token, id, kind, annotation, cancellationToken), cancellationToken);

        public Task<AccountApiResult<NoteDeleted>> DeleteNoteAsync(Guid id, CancellationToken cancellationToken = default) =>
            _notes is null
                ? Task.FromResult(AccountApiResult<NoteDeleted>.Fail(AccountErrorCode.NotSignedIn))
                : WithSessionAsync(token => _notes.DeleteAsync(token, id, cancellationToken), cancellationToken);

        public Task<AccountApiResult<ReviewQueue>> ReviewQueueAsync(long dayStart, int newLimit, int limit,
            CancellationToken cancellationToken = default) =>
            _notes is null
                ? Task.FromResult(AccountApiResult<ReviewQueue>.Fail(AccountErrorCode.NotSignedIn))
                : WithSessionAsync(token => _notes.ReviewQueueAsync(token, dayStart, newLimit, limit, cancellationToken), cancellationToken);

        public Task<AccountApiResult<Note>> GradeNoteAsync(Guid id, ReviewGrade grade, CancellationToken cancellationToken = default) =>
            _notes is null
                ? Task.FromResult(AccountApiResult<Note>.Fail(AccountErrorCode.NotSignedIn))
                : WithSessionAsync(token => _notes.GradeAsync(token, id, grade, cancellationToken), cancellationToken);

        public async Task SignOutAsync(CancellationToken cancellationToken)
        {
            var session = _session;
            if (session is not null)
            {
                // Best effort: a failed logout must still clear the local pair, otherwise signing
                // out while offline would be impossible
                await _client.LogoutAsync(session.AccessToken, cancellationToken).ConfigureAwait(true);
            }

            _store.Clear();
            SetSession(null);
        }

        /// <summary>
        /// Runs an authenticated call, retrying once after a refresh if the server says the token
        /// expired mid-flight. Doing this in one place keeps every caller from duplicating the
        /// 401 handling.
        /// </summary>
        private async Task<AccountApiResult<T>> WithSessionAsync<T>(Func<string, Task<AccountApiResult<T>>> call,
            CancellationToken cancellationToken)
            where T : class
        {
            var session = _session;
            if (session is null) return AccountApiResult<T>.Fail(AccountErrorCode.NotSignedIn);

            var first = await call(session.AccessToken).ConfigureAwait(true);
            // Only Unauthorized triggers the retry; success and every other error go back to the
            // caller unchanged.
            if (first.Error?.Code != AccountErrorCode.Unauthorized)
            {
                return first;
            }

            await _gate.WaitAsync(cancellationToken).ConfigureAwait(true);
            try
            {
                var current = _session;
                if (current is null) return AccountApiResult<T>.Fail(AccountErrorCode.NotSignedIn);

                // Another caller may already have refreshed while we waited on the gate
                if (!ReferenceEquals(current, session))
                {
                    // This retry's result is returned as is, even if it is Unauthorized again,
                    // so a call is attempted at most twice.
                    return await call(current.AccessToken).ConfigureAwait(true);
                }

                var refresh = await RefreshAsync(current, cancellationToken).ConfigureAwait(true);
                if (refresh is not null)
                {
                    // The refresh failure is passed through under its own code and message so the
                    // caller can tell a refused session from a network error.
                    return AccountApiResult<T>.Fail(refresh.Code, refresh.Message);
                }

                // Read from the field because RefreshAsync replaced the session; the local
                // variable still holds the old token.
                var retryToken = _session?.AccessToken;
                return retryToken is null
                    ? AccountApiResult<T>.Fail(AccountErrorCode.NotSignedIn)
                    : await call(retryToken).ConfigureAwait(true);
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Used for sign-in, registration and password change, which all return a complete session
        /// that replaces the current one outright.
        /// </summary>
        private void Apply(AccountSignIn signIn)
        {
            _store.Save(signIn.Session);
            SetSession(signIn.Session);
        }

        private void SetSession(AccountSession? session)
        {
            // Changed fires on every assignment, including setting null twice or re-setting the
            // same session, so handlers must tolerate repeats.
            var identityChanged = _session?.Profile.Id != session?.Profile.Id;
            _session = session;
            if (identityChanged)
            {
                SessionGeneration++;
                UsageRefresh.Reset();
            }
            Changed?.Invoke();
        }
    }
}
