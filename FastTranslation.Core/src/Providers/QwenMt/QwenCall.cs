using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using FastTranslation.Core;

namespace FastTranslation.Providers.QwenMt;

/// <summary>Thrown inside a call when the service answers with an error; the client turns it into its result.</summary>
internal sealed class QwenCallException(TranslationError error) : Exception(error.Message)
{
    public TranslationError Error { get; } = error;
}

/// <summary>
/// What the three clients share: the key as a Bearer token, the extra headers, one timeout over the
/// whole call, and the mapping of every failure onto a <see cref="TranslationError"/>. The same
/// shape talks to DashScope with the user's own key and to the gateway with the account token.
/// </summary>
internal sealed class QwenCall : IDisposable
{
    private readonly Func<string?> _apiKey;
    private readonly IReadOnlyDictionary<string, string>? _extraHeaders;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;

    public QwenCall(Func<string?> apiKey, int timeoutSeconds, IReadOnlyDictionary<string, string>? extraHeaders, HttpClient? http)
    {
        _apiKey = apiKey;
        _extraHeaders = extraHeaders;
        Timeout = TimeSpan.FromSeconds(timeoutSeconds);
        _ownsHttp = http is null;
        // An own client leaves timing to the per-call timeout; a given client keeps its own as well.
        _http = http ?? new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    }

    public TimeSpan Timeout { get; }

    /// <summary>The call's token: the caller's, cancelled as well once the timeout passes.</summary>
    public CancellationTokenSource StartTimeout(CancellationToken cancellationToken)
    {
        var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(Timeout);
        return cts;
    }

    public Task<JsonElement> PostAsync(string url, object payload, CancellationToken cancellationToken,
        string? asyncHeader = null)
    {
        var message = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(payload) };
        if (asyncHeader is not null)
            message.Headers.TryAddWithoutValidation("X-DashScope-Async", asyncHeader);
        return SendAsync(message, cancellationToken);
    }

    public Task<JsonElement> GetAsync(string url, CancellationToken cancellationToken)
        => SendAsync(new HttpRequestMessage(HttpMethod.Get, url), cancellationToken);

    /// <summary>A plain download (a result image's address carries its own access).</summary>
    public async Task<byte[]> DownloadAsync(string url, CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(url, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new QwenCallException(MapStatus((int)response.StatusCode, null));
        return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<JsonElement> SendAsync(HttpRequestMessage message, CancellationToken cancellationToken)
    {
        using var _ = message;
        var key = _apiKey();
        if (string.IsNullOrWhiteSpace(key))
            throw new QwenCallException(new TranslationError(TranslationErrorCode.Authentication, "还没有设置 API Key,请到设置里填写"));
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key.Trim());
        if (_extraHeaders is not null)
        {
            foreach (var (name, value) in _extraHeaders)
                message.Headers.TryAddWithoutValidation(name, value);
        }

        using var response = await _http.SendAsync(message, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new QwenCallException(MapStatus((int)response.StatusCode, body));
        using var document = JsonDocument.Parse(body);
        return document.RootElement.Clone();
    }

    /// <summary>The first choice's message text of a chat-completions answer.</summary>
    public static string ChatAnswer(JsonElement body) =>
        body.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? string.Empty;

    /// <summary>
    /// The error code in the body decides first (OpenAI shape <c>{"error":{"code"}}</c> or DashScope's
    /// <c>{"code"}</c>), then the status.
    /// </summary>
    internal static TranslationError MapStatus(int status, string? body)
    {
        var (code, detail) = ReadError(body);
        if (code == "quota_exhausted")
            return new TranslationError(TranslationErrorCode.QuotaExhausted, "本月额度已用完");
        if (code == "result_unavailable")
            return new TranslationError(TranslationErrorCode.GatewayResultUnavailable, "翻译结果暂时取不回来,请重试");
        return status switch
        {
            401 or 403 => TranslationError.Authentication(),
            429 => TranslationError.RateLimited(),
            502 or 503 or 504 => new TranslationError(TranslationErrorCode.GatewayUnavailable, "翻译服务暂时连不上,请稍后再试"),
            >= 500 => new TranslationError(TranslationErrorCode.TranslationFailed, $"翻译服务出错({status})"),
            _ => TranslationError.InvalidResponse($"HTTP {status} {detail}".TrimEnd()),
        };
    }

    /// <summary>Maps what a call threw; false for anything that is not a call failure.</summary>
    public static bool TryMap(Exception exception, CancellationToken caller, out TranslationError error)
    {
        error = exception switch
        {
            QwenCallException call => call.Error,
            OperationCanceledException when caller.IsCancellationRequested => TranslationError.Cancelled(),
            OperationCanceledException => TranslationError.Network("请求超时"),
            HttpRequestException http => TranslationError.Network(http.Message),
            JsonException or KeyNotFoundException or InvalidOperationException or FormatException or IndexOutOfRangeException
                => TranslationError.InvalidResponse(exception.Message),
            _ => null!,
        };
        return error is not null;
    }

    private static (string? Code, string? Message) ReadError(string? body)
    {
        try
        {
            using var document = JsonDocument.Parse(body ?? string.Empty);
            var root = document.RootElement;
            var error = root.TryGetProperty("error", out var nested) && nested.ValueKind == JsonValueKind.Object ? nested : root;
            return (error.TryGetProperty("code", out var code) ? code.ToString() : null,
                error.TryGetProperty("message", out var message) ? message.GetString() : null);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            return (null, null);
        }
    }

    public void Dispose()
    {
        // A client handed in by the caller stays the caller's.
        if (_ownsHttp)
            _http.Dispose();
    }
}
