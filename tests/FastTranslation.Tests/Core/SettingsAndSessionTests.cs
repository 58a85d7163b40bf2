using System.Text.Json;
using FastTranslation.Core;
using FastTranslation.Core.Account;

namespace FastTranslation.Tests.Core;

public sealed class SettingsAndSessionTests : IDisposable
{
    /// <summary>
    /// A unique directory per test instance; Dispose deletes it.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), $"ft-settings-{Guid.NewGuid():N}");

    public void Dispose()
    {
        if (Directory.Exists(_directory)) Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public void SettingsRoundTripThroughTheFile()
    {
        var service = new SettingsService(_directory);

        service.Save(new AppSettings { TargetLanguage = "ja", ClipboardFallbackEnabled = false, ExcludedProcesses = ["KeePass"], SpeechMaxSentences = 50 });
        var loaded = service.Load();

        Assert.Equal(("ja", false, 50), (loaded.TargetLanguage, loaded.ClipboardFallbackEnabled, loaded.SpeechMaxSentences));
        Assert.Equal(["KeePass"], loaded.ExcludedProcesses);
        // Only settings.json remains, with no temporary or backup file left behind.
        Assert.Equal(["settings.json"], Directory.GetFiles(_directory).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ broken")]
    [InlineData("null")]
    public void MissingOrUnreadableSettingsGiveTheDefaults(string? content)
    {
        if (content is not null)
        {
            Directory.CreateDirectory(_directory);
            File.WriteAllText(Path.Combine(_directory, "settings.json"), content);
        }

        var loaded = new SettingsService(_directory).Load();

        Assert.Equal(("auto", "qwen-mt-flash", true), (loaded.TargetLanguage, loaded.Model, loaded.ClipboardFallbackEnabled));
    }

    [Fact]
    public void SessionStoreKeepsOneSessionUntilCleared()
    {
        var secrets = new InMemorySecretStore();
        var store = new AccountSessionStore(secrets);
        var profile = new AccountProfile(Guid.NewGuid(), "user@mail.example", "standard", 100_000, null);

        store.Save(new AccountSession("old", "old-refresh", DateTimeOffset.FromUnixTimeSeconds(1), profile));
        // Milliseconds are truncated to whole seconds: 1_800_000_000_500 ms is stored as
        // 1_800_000_000. The second save replaces the first.
        store.Save(new AccountSession("access", "refresh", DateTimeOffset.FromUnixTimeMilliseconds(1_800_000_000_500), profile));

        // The stored record keeps the profile's id, email and plan, but not the quota.
        Assert.Equal(new StoredSession("access", "refresh", 1_800_000_000, profile.Id, "user@mail.example", "standard"), store.Load());
        store.Clear();
        Assert.Null(store.Load());
        Assert.Null(secrets.LoadSecret(AccountSessionStore.SecretName));
    }

    [Fact]
    public void UnusableStoredSessionCountsAsSignedOut()
    {
        var secrets = new InMemorySecretStore();
        var store = new AccountSessionStore(secrets);

        secrets.SaveSecret(AccountSessionStore.SecretName, "{ not json");
        Assert.Null(store.Load());
        // A blank refresh token makes the record unusable.
        secrets.SaveSecret(AccountSessionStore.SecretName, JsonSerializer.Serialize(new StoredSession("a", " ", 1, Guid.Empty, "e", "free")));
        Assert.Null(store.Load());

        var broken = new AccountSessionStore(new FailingSecretStore());
        Assert.Null(broken.Load());
        // Clear on a failing store must not throw.
        broken.Clear();
    }

    [Fact]
    public void SessionCountsAsExpiredAMinuteEarly()
    {
        var session = new StoredSession("a", "r", 1_800_000_000, Guid.Empty, "e", "free");

        // Expired from 60 seconds before the expiry time, but not at 61.
        Assert.True(session.IsExpired(session.ExpiresAt.AddSeconds(-60)));
        Assert.False(session.IsExpired(session.ExpiresAt.AddSeconds(-61)));
    }

    /// <summary>A secret store whose platform calls all fail.</summary>
    private sealed class FailingSecretStore : ISecretStore
    {
        public void SaveSecret(string name, string value) => throw new IOException();

        public string? LoadSecret(string name) => throw new IOException();

        public void DeleteSecret(string name) => throw new IOException();
    }
}
