/*
 * Saves and restores the signed-in session as one JSON secret, keeping only the tokens, the expiry
 * and the profile's id, email and plan. Load returns null for a failed read, blank text, a
 * JsonException or a missing refresh token, so callers see all of these as signed out.
 */
using System.Text.Json;

namespace FastTranslation.Core.Account;

/// <summary>
/// Persists the account session through <see cref="ISecretStore"/>.
/// </summary>
public sealed class AccountSessionStore
{
    public const string SecretName = "account-session";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    private readonly ISecretStore _secrets;

    public AccountSessionStore(ISecretStore secrets) => _secrets = secrets;

    public StoredSession? Load()
    {
        string? json;
        try
        {
            json = _secrets.LoadSecret(SecretName);
        }
        catch
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(json)) return null;

        try
        {
            var session = JsonSerializer.Deserialize<StoredSession>(json, JsonOptions);
            // A session without a refresh token cannot be renewed, so it counts as no session.
            return session is null || string.IsNullOrWhiteSpace(session.RefreshToken) ? null : session;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Save(AccountSession session)
    {
        // Display name and quotas are not written, so they are absent after a reload.
        var stored = new StoredSession(
            session.AccessToken,
            session.RefreshToken,
            session.ExpiresAt.ToUnixTimeSeconds(),
            session.Profile.Id,
            session.Profile.Email,
            session.Profile.Plan);
        // Errors from SaveSecret reach the caller, unlike those in Load and Clear.
        _secrets.SaveSecret(SecretName, JsonSerializer.Serialize(stored, JsonOptions));
    }

    public void Clear()
    {
        try
        {
            _secrets.DeleteSecret(SecretName);
        }
        catch
        {
            // Logging out should never fail because a credential was already gone.
        }
    }
}

/// <summary>A signed-in session as written to and read back from the secret store.</summary>
public sealed record StoredSession(
    string AccessToken,
    string RefreshToken,
    long ExpiresAtUnix,
    Guid UserId,
    string Email,
    string Plan)
{
    public DateTimeOffset ExpiresAt => DateTimeOffset.FromUnixTimeSeconds(ExpiresAtUnix);

    /// <summary>
    /// Expiry is reported 60 seconds early: with ExpiresAtUnix 1000, any now at or after 940
    /// returns true.
    /// </summary>
    public bool IsExpired(DateTimeOffset now) => ExpiresAt - TimeSpan.FromSeconds(60) <= now;
}
