namespace FastTranslation.Core;

/// <summary>Named secrets (API key, account session) kept by the platform: DPAPI on Windows, memory in tests.</summary>
public interface ISecretStore
{
    void SaveSecret(string name, string value);

    /// <summary>Null when nothing is saved under the name.</summary>
    string? LoadSecret(string name);

    void DeleteSecret(string name);
}
