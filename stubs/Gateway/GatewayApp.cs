// STAND-IN (stubs/Gateway, see Program.cs): builds the in-memory stand-in for the product's backend.
namespace FastTranslation.Stubs.Gateway;

/// <summary>Builds the stand-in server; the tests start it the same way on a loopback port.</summary>
public static class GatewayApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<GatewayState>();
        var app = builder.Build();
        app.UseWebSockets();
        // Each area maps its own paths here.
        app.MapTranslation();
        SpeechEndpoints.Map(app);
        AccountEndpoints.Map(app);
        NotesEndpoints.Map(app);
        return app;
    }
}
