/*
 * Stores named string secrets as files encrypted with Windows DPAPI in current-user scope, so only
 * the same Windows user can decrypt them. Save, load and delete all resolve the file from the
 * name, and save and load must derive the same entropy for a round trip to work.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using FastTranslation.Core;

namespace FastTranslation.Platform.Windows;

// File-per-secret, DPAPI-protected with the secret name as entropy.
public sealed class DpapiSecretStore : ISecretStore
{
    private readonly string _directory;

    public DpapiSecretStore(string? directory = null)
    {
        // With no directory given, files go in a FastTranslation folder under local application
        // data.
        _directory = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FastTranslation");
    }

    public void SaveSecret(string name, string value)
    {
        Directory.CreateDirectory(_directory);
        // Must match the entropy in LoadSecret, so a file copied under another name will not
        // decrypt.
        var entropy = Encoding.UTF8.GetBytes("ft-" + name);
        var protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(PathFor(name), protectedData);
    }

    public string? LoadSecret(string name)
    {
        try
        {
            var path = PathFor(name);
            if (!File.Exists(path)) return null;
            var entropy = Encoding.UTF8.GetBytes("ft-" + name);
            // A failed decryption is caught below and yields null, the same as a missing file.
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch { return null; }
    }

    public void DeleteSecret(string name)
    {
        // Any delete error is swallowed, so deleting is best effort.
        try { File.Delete(PathFor(name)); } catch { }
    }

    private string PathFor(string name) => Path.Combine(_directory, name + ".bin");
}
