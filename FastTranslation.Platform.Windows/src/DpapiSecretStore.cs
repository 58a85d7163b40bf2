/*
 * Stores each named secret as its own file of DPAPI ciphertext under one directory, encrypted for
 * the current Windows user with entropy derived from the secret's name. Saving creates the
 * directory and overwrites any existing file; loading decrypts the file back to UTF-8 text, and
 * any failure reads as unset.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using FastTranslation.Core;

namespace FastTranslation.Platform.Windows;

/// <summary>
/// API key storage bound to the current Windows user via DPAPI.
/// Plaintext is never written to disk.
/// </summary>
public sealed class DpapiSecretStore : ISecretStore
{
    private readonly string _directory;

    public DpapiSecretStore(string? directory = null)
    {
        _directory = directory
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FastTranslation");
    }

    public void SaveSecret(string name, string value)
    {
        Directory.CreateDirectory(_directory);
        // The entropy ties the ciphertext to its name, so a file copied under another secret's
        // name fails to decrypt; LoadSecret must build the same "ft-" prefix.
        var entropy = Encoding.UTF8.GetBytes("ft-" + name);
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(PathFor(name), protectedBytes);
    }

    public string? LoadSecret(string name)
    {
        try
        {
            var path = PathFor(name);
            if (!File.Exists(path))
                return null;

            var entropy = Encoding.UTF8.GetBytes("ft-" + name);
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            // Missing or undecryptable (different user / corrupted) → treated as unset.
            return null;
        }
    }

    public void DeleteSecret(string name)
    {
        try { File.Delete(PathFor(name)); }
        catch { /* already gone */ }
    }

    /// <summary>
    /// The name is used unchanged as the file name, so a secret named "key" lives at "key.bin" in
    /// the store directory.
    /// </summary>
    private string PathFor(string name) => Path.Combine(_directory, name + ".bin");
}
