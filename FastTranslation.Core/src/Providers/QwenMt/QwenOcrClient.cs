using FastTranslation.Core;

namespace FastTranslation.Providers.QwenMt;

public sealed class QwenOcrOptions
{
    /// <summary>DashScope's OpenAI-compatible endpoint; App points it at the gateway's /v1/ocr while signed in.</summary>
    public string BaseUrl { get; init; } = "https://dashscope.aliyuncs.com/compatible-mode/v1";

    public int TimeoutSeconds { get; init; } = 30;

    public IReadOnlyDictionary<string, string>? ExtraHeaders { get; init; }
}

/// <summary>
/// qwen-vl-ocr over chat completions: one user message carrying the picture as a data URL; the
/// answer's content is the recognized text.
/// </summary>
public sealed class QwenOcrClient : IImageOcrProvider, IDisposable
{
    private const string Model = "qwen-vl-ocr";
    private readonly QwenOcrOptions _options;
    private readonly QwenCall _call;

    /// <param name="http">A given client is not disposed with the client.</param>
    public QwenOcrClient(Func<string?> apiKey, QwenOcrOptions? options = null, HttpClient? http = null)
    {
        _options = options ?? new QwenOcrOptions();
        _call = new QwenCall(apiKey, _options.TimeoutSeconds, _options.ExtraHeaders, http);
    }

    public async Task<ImageOcrResult> RecognizeAsync(ImageOcrRequest request, CancellationToken cancellationToken)
    {
        var started = Environment.TickCount64;
        var url = _options.BaseUrl.TrimEnd('/') + "/chat/completions";
        try
        {
            using var timeout = _call.StartTimeout(cancellationToken);
            var body = await _call.PostAsync(url, new
            {
                model = Model,
                messages = new[]
                {
                    new
                    {
                        role = "user",
                        content = new object[]
                        {
                            new { type = "image_url", image_url = new { url = "data:image/png;base64," + Convert.ToBase64String(request.PngBytes) } },
                            new { type = "text", text = "Read all the text in the image." },
                        },
                    },
                },
            }, timeout.Token).ConfigureAwait(false);
            var text = QwenCall.ChatAnswer(body);
            return new ImageOcrResult(text.Trim(), Environment.TickCount64 - started, url);
        }
        catch (Exception ex) when (QwenCall.TryMap(ex, cancellationToken, out var error))
        {
            return ImageOcrResult.Failed(error, Environment.TickCount64 - started);
        }
    }

    public void Dispose() => _call.Dispose();
}
