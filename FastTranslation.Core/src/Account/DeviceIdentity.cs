using System.Net.Mail;
using System.Security.Cryptography;

namespace FastTranslation.Core.Account;

/// <summary>
/// This computer's identity towards the account server: a random fingerprint made once and kept in
/// the secret store, so the device list counts the same computer as one device across runs.
/// </summary>
public static class DeviceIdentity
{
    private const string SecretName = "device-fingerprint";

    public static string MachineName => Environment.MachineName;

    public static string LoadOrCreate(ISecretStore secrets)
    {
        var stored = secrets.LoadSecret(SecretName);
        if (!string.IsNullOrWhiteSpace(stored)) return stored;
        var created = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        secrets.SaveSecret(SecretName, created);
        return created;
    }
}

/// <summary>The local e-mail check before a code or sign-up request goes out.</summary>
public static class EmailFormat
{
    /// <summary>One plain address "name@host.tld": no display name, no spaces, a dot in the host.</summary>
    public static bool IsValid(string? email) =>
        !string.IsNullOrWhiteSpace(email)
        && !email.Any(char.IsWhiteSpace)
        && MailAddress.TryCreate(email, out var address)
        && address.Address == email
        && address.Host.Contains('.') && !address.Host.EndsWith('.');
}
