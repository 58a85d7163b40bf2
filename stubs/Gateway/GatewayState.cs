// STAND-IN state (stubs/Gateway, see Program.cs): users, access tokens and usage counters, in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace FastTranslation.Stubs.Gateway;

/// <summary>The stand-in's in-memory users and tokens, shared by every area it serves.</summary>
public sealed partial class GatewayState
{
    public ConcurrentDictionary<string, GatewayUser> Users { get; } = new(StringComparer.OrdinalIgnoreCase);

    public ConcurrentDictionary<string, (GatewayUser User, DateTimeOffset Expires)> AccessTokens { get; } = new();

    public GatewayUser CreateUser(string email, string password)
    {
        var user = new GatewayUser(Guid.NewGuid(), email.Trim(), password);
        return Users.TryAdd(user.Email, user) ? user : Users[user.Email];
    }

    public string IssueAccessToken(GatewayUser user, TimeSpan lifetime)
    {
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        AccessTokens[token] = (user, DateTimeOffset.UtcNow + lifetime);
        return token;
    }

    /// <summary>The user of the request's unexpired Bearer token, or null.</summary>
    public GatewayUser? UserFor(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return null;
        return AccessTokens.TryGetValue(header["Bearer ".Length..].Trim(), out var entry) && entry.Expires > DateTimeOffset.UtcNow
            ? entry.User
            : null;
    }
}

public sealed partial class GatewayUser(Guid id, string email, string password)
{
    public Guid Id { get; } = id;

    public string Email { get; } = email;

    public string Password { get; set; } = password;

    /// <summary>Characters this account has had translated (text, OCR, image): its usage figure.</summary>
    public long CharactersUsed;

    /// <summary>Seconds of speech recognized for this account.</summary>
    public double SpeechSeconds;

    public object Sync { get; } = new();
}
