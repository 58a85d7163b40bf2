using FastTranslation.Core;

namespace FastTranslation.Providers.QwenMt;

public sealed class QwenMtOptions
{
    /// <summary>DashScope's OpenAI-compatible endpoint; App points it at the gateway's /v1 while signed in.</summary>
    public string BaseUrl { get; init; } = "https://dashscope.aliyuncs.com/compatible-mode/v1";

    public int TimeoutSeconds { get; init; } = 20;

    /// <summary>Sent with every request (the gateway reads X-FT-Device and X-FT-Request-Id).</summary>
    public IReadOnlyDictionary<string, string>? ExtraHeaders { get; init; }
}

/// <summary>
/// qwen-mt over chat completions: the text is the single user message, the languages go in
/// translation_options. Failures come back as a result with an Error, never as an exception.
/// </summary>
public sealed class QwenMtProvider : ITranslationProvider, IDisposable
{
    private readonly QwenMtOptions _options;
    private readonly QwenCall _call;

    /// <param name="apiKey">Read at each call, so a newly saved key applies at once.</param>
    /// <param name="http">A given client is not disposed with the provider.</param>
    public QwenMtProvider(Func<string?> apiKey, QwenMtOptions? options = null, HttpClient? http = null)
    {
        _options = options ?? new QwenMtOptions();
        _call = new QwenCall(apiKey, _options.TimeoutSeconds, _options.ExtraHeaders, http);
    }

    public async Task<TranslationResult> TranslateAsync(TranslationRequest request, CancellationToken cancellationToken)
    {
        var started = Environment.TickCount64;
        var result = new TranslationResult(request.Text, string.Empty, request.SourceLanguage,
            request.TargetLanguage, request.Model, 0, FromCache: false);
        try
        {
            using var timeout = _call.StartTimeout(cancellationToken);
            var body = await _call.PostAsync(_options.BaseUrl.TrimEnd('/') + "/chat/completions", new
            {
                model = request.Model,
                messages = new[] { new { role = "user", content = request.Text } },
                translation_options = new { source_lang = request.SourceLanguage, target_lang = request.TargetLanguage },
            }, timeout.Token).ConfigureAwait(false);
            var text = QwenCall.ChatAnswer(body);
            var usage = body.TryGetProperty("usage", out var u)
                ? new TokenUsage(u.GetProperty("prompt_tokens").GetInt64(), u.GetProperty("completion_tokens").GetInt64())
                : null;
            return result with { TranslatedText = text.Trim(), ElapsedMs = Environment.TickCount64 - started, Usage = usage };
        }
        catch (Exception ex) when (QwenCall.TryMap(ex, cancellationToken, out var error))
        {
            return result with { ElapsedMs = Environment.TickCount64 - started, Error = error };
        }
    }

    public void Dispose() => _call.Dispose();
}
