using FastTranslation.Stubs.Gateway;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace FastTranslation.Tests;

/// <summary>Starts the stand-in server (stubs/Gateway) on a free loopback port for a test class.</summary>
public sealed class GatewayFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = string.Empty;

    /// <summary>
    /// Only valid after InitializeAsync has built the app.
    /// </summary>
    public GatewayState State => _app!.Services.GetRequiredService<GatewayState>();

    public async Task InitializeAsync()
    {
        // Port 0 binds a free port. Warnings-only logging keeps test output quiet.
        _app = GatewayApp.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await _app.StartAsync();
        // The real address is only known after start. The trailing slash is trimmed so callers can
        // append "/v1".
        BaseUrl = _app.Urls.First().TrimEnd('/');
    }

    public async Task DisposeAsync()
    {
        if (_app is not null)
            await _app.DisposeAsync();
    }
}
