// STAND-IN state (stubs/Gateway, see Program.cs): the in-memory accounts, sessions, devices, orders and notes.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using FastTranslation.Core.Account;
using FastTranslation.Core.Notes;
using FastTranslation.Core.Speech;

namespace FastTranslation.Stubs.Gateway;

/// <summary>The account side of the stand-in's state: refresh tokens and the devices they belong to.</summary>
public sealed partial class GatewayState
{
    public static readonly TimeSpan AccessLifetime = TimeSpan.FromHours(1);

    /// <summary>Refresh token → its user and device fingerprint; each is spent by one refresh.</summary>
    public ConcurrentDictionary<string, (GatewayUser User, string Device)> RefreshTokens { get; } = new();

    /// <summary>Access token → the device fingerprint it was issued to.</summary>
    public ConcurrentDictionary<string, string> TokenDevices { get; } = new();

    /// <summary>
    /// A fresh token pair for the device, which is registered on first sight. Null when the device
    /// is new and the account already has <see cref="GatewayUser.MaxDevices"/>.
    /// </summary>
    public AccountSignIn? SignIn(GatewayUser user, string device, string? deviceName)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        lock (user.Sync)
        {
            var known = user.Devices.Find(d => d.Fingerprint == device);
            if (known is null)
            {
                if (user.Devices.Count >= GatewayUser.MaxDevices) return null;
                known = new GatewayDevice(Guid.NewGuid(), device, now);
                user.Devices.Add(known);
            }
            known.Name = deviceName ?? known.Name;
            known.LastSeenAt = now;
        }

        var access = IssueAccessToken(user, AccessLifetime);
        TokenDevices[access] = device;
        var refresh = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        RefreshTokens[refresh] = (user, device);
        var session = new AccountSession(access, refresh, AccessTokens[access].Expires, user.Profile());
        return new AccountSignIn(session, user.Usage());
    }

    /// <summary>Ends the user's sessions: those of one device, or all of them.</summary>
    public void Revoke(GatewayUser user, string? device = null)
    {
        foreach (var (token, entry) in AccessTokens)
            if (entry.User == user && (device is null || TokenDevices.GetValueOrDefault(token) == device))
                AccessTokens.TryRemove(token, out _);
        foreach (var (token, entry) in RefreshTokens)
            if (entry.User == user && (device is null || entry.Device == device))
                RefreshTokens.TryRemove(token, out _);
    }
}

public sealed partial class GatewayUser
{
    /// <summary>The stand-in sells nothing, so every account stays on the free plan.</summary>
    public const string Plan = "free";
    public const int QuotaMonthly = 100_000;
    public const int QuotaDaily = 10_000;
    public const int MaxDevices = 2;

    public string DisplayName { get; set; } = string.Empty;

    /// <summary>The code last "mailed" for a password reset (the stand-in logs it instead).</summary>
    public string? ResetCode { get; set; }

    public List<GatewayDevice> Devices { get; } = [];

    public List<Note> Notes { get; } = [];

    public List<AccountOrder> Orders { get; } = [];

    public AccountProfile Profile() => new(Id, Email, Plan, QuotaMonthly, QuotaDaily, null, DisplayName);

    /// <summary>
    /// Counted from what the stand-in translated and heard for this account (speech billed at
    /// SpeechQuotaGate's rate); its counters start with the process, so month and day read the same.
    /// </summary>
    public AccountUsage Usage()
    {
        var used = (int)Math.Min(int.MaxValue, Interlocked.Read(ref CharactersUsed) + (long)(SpeechSeconds * SpeechQuotaGate.CharsPerSecond));
        var today = DateTimeOffset.Now;
        return new AccountUsage(used, used, QuotaMonthly, QuotaDaily,
            Math.Max(0, QuotaMonthly - used), Math.Max(0, QuotaDaily - used),
            $"{today:yyyy-MM}-01", $"{today:yyyy-MM-dd}");
    }
}

public sealed class GatewayDevice(Guid id, string fingerprint, long createdAt)
{
    public Guid Id { get; } = id;

    public string Fingerprint { get; } = fingerprint;

    public long CreatedAt { get; } = createdAt;

    public string? Name { get; set; }

    public long LastSeenAt { get; set; }
}
