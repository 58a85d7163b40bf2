namespace FastTranslation.Tests;

public sealed class GatewayStartTests : IClassFixture<GatewayFixture>
{
    private readonly GatewayFixture _gateway;

    public GatewayStartTests(GatewayFixture gateway) => _gateway = gateway;

    [Fact]
    public void StandInListensOnLoopback() => Assert.StartsWith("http://127.0.0.1:", _gateway.BaseUrl);
}
