using System.Net;
using System.Text;
using FastTranslation.Core;
using FastTranslation.Core.Lexicon;
using FastTranslation.Providers.QwenMt;
using FastTranslation.Stubs.Gateway;

namespace FastTranslation.Tests.Translation;

public sealed class TranslationTests : IClassFixture<GatewayFixture>
{
    // A 64 x 24 grey ramp, a whole PNG.
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAEAAAAAYCAAAAABv36SYAAAAW0lEQVR42mNgYOHgERCRkFFQ0dAxMLGwcXDx8AkIiYhJSMnIKSipqGlo6eiZMGXGnAVLVqzZsGXHngNHTpy5cOXGnQdPXrz58OXHH4ZRA0YNGDVg1IBRA4aTAQD9KfQfLEDafAAAAABJRU5ErkJggg==");

    private readonly GatewayFixture _gateway;

    public TranslationTests(GatewayFixture gateway) => _gateway = gateway;

    private (GatewayUser User, string Token) SignIn()
    {
        // A fresh address per test keeps character counts apart on the shared gateway.
        var user = _gateway.State.CreateUser($"{Guid.NewGuid():N}@example.com", "pw");
        return (user, _gateway.State.IssueAccessToken(user, TimeSpan.FromHours(1)));
    }

    private static Dictionary<string, string> Headers() => new()
    {
        ["X-FT-Device"] = "test-device",
        ["X-FT-Request-Id"] = Guid.NewGuid().ToString("D"),
    };

    /// <summary>The gateway side as App joins it: a client per call, BaseUrl at the gateway, the token as the key.</summary>
    private Func<TranslationRequest, CancellationToken, Task<TranslationResult?>> Gateway(string? token)
        => async (request, ct) =>
        {
            if (token is null) return null;
            using var provider = new QwenMtProvider(() => token,
                new QwenMtOptions { BaseUrl = _gateway.BaseUrl + "/v1", TimeoutSeconds = 45, ExtraHeaders = Headers() });
            return await provider.TranslateAsync(request, ct);
        };

    [Fact]
    public async Task TextIsTranslatedThroughTheGatewayAndCountedOnTheAccount()
    {
        var (user, token) = SignIn();
        using var own = new QwenMtProvider(() => null);
        var service = new TranslationService(new GatewayTranslationProvider(Gateway(token), own), null, () => true);

        // The double space is collapsed before sending, so 11 characters are charged.
        var result = await service.TranslateAsync("hello  world", AppSettings.Default());

        Assert.True(result.Succeeded, result.Error?.Message);
        Assert.Equal("[Chinese] hello world", result.TranslatedText);
        Assert.Equal(("English", "Chinese", "qwen-mt-flash"), (result.SourceLanguage, result.TargetLanguage, result.Model));
        Assert.True(result.Usage!.TotalTokens > 0);
        Assert.Equal(11, user.CharactersUsed);
    }

    [Fact]
    public async Task WithoutTheGatewayTheOwnKeyAnswers()
    {
        var (user, key) = SignIn();
        // The stub gateway accepts the access token as an own key, so the second user is charged
        // 12 for "good morning".
        using var own = new QwenMtProvider(() => key, new QwenMtOptions { BaseUrl = _gateway.BaseUrl + "/v1" });
        var provider = new GatewayTranslationProvider(Gateway(null), own);

        var result = await provider.TranslateAsync(new TranslationRequest("good morning", "auto", "Japanese", "qwen-mt-flash"), default);

        Assert.Equal("[Japanese] good morning", result.TranslatedText);
        Assert.Null(result.Notice);
        Assert.Equal(12, user.CharactersUsed);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task QuotaOutFallsToTheOwnKeyOnlyWhenOneIsSet(bool ownKeySet)
    {
        var (account, token) = SignIn();
        // The gateway account is at its monthly limit, and the key comes from a second user.
        account.CharactersUsed = GatewayUser.QuotaMonthly;
        var (_, key) = SignIn();
        using var own = new QwenMtProvider(() => ownKeySet ? key : null, new QwenMtOptions { BaseUrl = _gateway.BaseUrl + "/v1" });
        var provider = new GatewayTranslationProvider(Gateway(token), own);

        var result = await provider.TranslateAsync(new TranslationRequest("hi", "auto", "Chinese", "qwen-mt-flash"), default);

        if (ownKeySet)
        {
            Assert.Equal("[Chinese] hi", result.TranslatedText);
            Assert.Equal("本月额度已用完，这次用了你自己的 Key", result.Notice);
        }
        else
        {
            Assert.Equal(TranslationErrorCode.QuotaExhausted, result.Error?.Code);
        }
        // Falling back to the own key charges nothing to the exhausted account.
        Assert.Equal(GatewayUser.QuotaMonthly, account.CharactersUsed);
    }

    [Fact]
    public async Task ScreenshotIsRecognizedThenTranslatedAsPictureAndText()
    {
        var (user, token) = SignIn();
        var root = _gateway.BaseUrl + "/v1";
        using var ocr = new GatewayOcrProvider(async (request, ct) =>
        {
            using var client = new QwenOcrClient(() => token, new QwenOcrOptions { BaseUrl = root + "/ocr", ExtraHeaders = Headers() });
            return await client.RecognizeAsync(request, ct);
        }, new QwenOcrClient(() => null));
        using var image = new GatewayImageTranslationProvider(async (request, ct) =>
        {
            using var translator = new QwenMtImageTranslator(() => token, new QwenMtImageOptions { BaseUrl = root + "/image", ExtraHeaders = Headers() });
            return await translator.TranslateImageAsync(request, ct);
        }, new QwenMtImageTranslator(() => null));
        var settings = AppSettings.Default();
        var translation = new TranslationService(new GatewayTranslationProvider(Gateway(token), new QwenMtProvider(() => null)), null, () => true);

        // ImageTranslationCoordinator's order: one OCR run, its text samples the target of the picture and is translated.
        var recognized = await ocr.RecognizeAsync(new ImageOcrRequest(Png), default);
        var (source, target) = ImageTranslationPolicy.Resolve(settings.SourceLanguage, settings.TargetLanguage, recognized.Text);
        var picture = await image.TranslateImageAsync(new ImageTranslationRequest(Png, source, target), default);
        var text = await translation.TranslateAsync(recognized.Text, settings);

        Assert.True(recognized.Succeeded, recognized.Error?.Message);
        Assert.Equal($"Image 64 x 24, {Png.Length} bytes", recognized.Text);
        Assert.True(picture.Succeeded, picture.Error?.Message);
        Assert.Equal(("auto", "Chinese", "qwen-mt-image"), (picture.SourceLanguage, picture.TargetLanguage, picture.Model));
        // The returned bytes begin like the PNG that was sent and carry the stub's marker text.
        Assert.Equal(Png[..16], picture.JpegBytes[..16]);
        Assert.Contains("Translated auto -> Chinese", Encoding.Latin1.GetString(picture.JpegBytes));
        Assert.StartsWith(_gateway.BaseUrl + "/v1/image/results/", picture.RemoteUrl);
        Assert.Equal("[Chinese] " + recognized.Text, text.TranslatedText);
        // More than twice the recognized length is charged, so calls besides the text translation
        // count too.
        Assert.True(user.CharactersUsed > 2 * recognized.Text.Length);
    }

    [Fact]
    public async Task TheShippedDictionaryAnswersAWordOffline()
    {
        // The dictionary file is read from the test output folder.
        var lexicon = EcdictLexicon.TryLoad(Path.Combine(AppContext.BaseDirectory, "dictionary", "ecdict.ftd"));
        Assert.NotNull(lexicon);
        // The provider has no key, so the answer must come from the lexicon.
        var service = new TranslationService(new QwenMtProvider(() => null), lexicon, () => false);

        var result = await service.TranslateAsync("Charge", AppSettings.Default());

        Assert.True(result.Succeeded, result.Error?.Message);
        Assert.Equal(("ECDICT", "费用", "English", "Chinese"), (result.Model, result.TranslatedText, result.SourceLanguage, result.TargetLanguage));
        var entry = result.Dictionary!;
        Assert.Equal("/tʃɑːdʒ/", entry.Phonetic);
        Assert.Equal(["n.", "v."], entry.Senses.Select(s => s.PartOfSpeech));
        Assert.Contains("charging", entry.Forms);
        Assert.Contains("四级", entry.Tags);
        Assert.True(lexicon.TryLookup("hello", out var hello));
        Assert.Equal("int.", hello.Senses[0].PartOfSpeech);
    }

    [Theory]
    [InlineData(401, "{\"error\":{\"code\":\"unauthorized\"}}", TranslationErrorCode.Authentication)]
    [InlineData(429, "{\"code\":\"Throttling.RateQuota\"}", TranslationErrorCode.RateLimited)]
    [InlineData(402, "{\"error\":{\"code\":\"quota_exhausted\",\"message\":\"本月额度已用完\"}}", TranslationErrorCode.QuotaExhausted)]
    [InlineData(409, "{\"error\":{\"code\":\"result_unavailable\"}}", TranslationErrorCode.GatewayResultUnavailable)]
    [InlineData(503, "", TranslationErrorCode.GatewayUnavailable)]
    [InlineData(500, "oops", TranslationErrorCode.TranslationFailed)]
    [InlineData(200, "{\"choices\":[]}", TranslationErrorCode.InvalidResponse)]
    [InlineData(0, "", TranslationErrorCode.Network)]
    public async Task FailuresMapOntoTheirErrorCodes(int status, string body, TranslationErrorCode expected)
    {
        using var http = new HttpClient(new Answer(status, body));
        using var provider = new QwenMtProvider(() => "key", null, http);

        var result = await provider.TranslateAsync(new TranslationRequest("hi", "auto", "Chinese", "qwen-mt-flash"), default);

        Assert.Equal(expected, result.Error?.Code);
        // App puts a proxy hint in front of exactly this prefix.
        Assert.Equal(expected == TranslationErrorCode.Network, result.Error!.Message.StartsWith("网络错误:", StringComparison.Ordinal));
    }

    /// <summary>Answers every request with one status and body; status 0 fails the connection.</summary>
    private sealed class Answer(int status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => status == 0
                ? throw new HttpRequestException("Connection refused")
                : Task.FromResult(new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) });
    }
}
