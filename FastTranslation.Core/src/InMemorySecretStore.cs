/*
 * Keeps named secrets in a dictionary for the life of the instance; saving overwrites, and a
 * missing name loads as null.
 */
namespace FastTranslation.Core;

public sealed class InMemorySecretStore : ISecretStore
{
    private readonly Dictionary<string, string> _secrets = new();

    public void SaveSecret(string name, string value) => _secrets[name] = value;

    public string? LoadSecret(string name) => _secrets.GetValueOrDefault(name);

    public void DeleteSecret(string name) => _secrets.Remove(name);
}
