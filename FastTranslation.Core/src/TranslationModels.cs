/*
 * Data types passed between TranslationService and its provider: a request with its input limit, a
 * typed error whose factories build Chinese messages, and token counts.
 */
namespace FastTranslation.Core;

/// <summary>结构化翻译错误分类。</summary>
public enum TranslationErrorCode
{
    Cancelled,
    Network,
    Authentication,
    RateLimited,
    ContentTooLong,
    InvalidResponse,
    QuotaExhausted,
    GatewayResultUnavailable,
    GatewayUnavailable,
    TranslationFailed,
    EmptyInput,
}

/// <summary>
/// Code lets callers branch on the kind of failure; Message carries the readable text.
/// </summary>
public sealed record TranslationError(TranslationErrorCode Code, string Message)
{
    public static TranslationError Cancelled() =>
        new(TranslationErrorCode.Cancelled, "已取消");

    public static TranslationError Network(string detail) =>
        new(TranslationErrorCode.Network, "网络错误:" + detail);

    public static TranslationError Authentication() =>
        new(TranslationErrorCode.Authentication, "API Key 无效或已过期");

    public static TranslationError RateLimited() =>
        new(TranslationErrorCode.RateLimited, "请求过于频繁,请稍后再试");

    /// <summary>
    /// ContentTooLong(6000, 5000) yields the message 文本超长(6000&gt;5000).
    /// </summary>
    public static TranslationError ContentTooLong(int length, int max) =>
        new(TranslationErrorCode.ContentTooLong, $"文本超长({length}>{max})");

    public static TranslationError InvalidResponse(string detail) =>
        new(TranslationErrorCode.InvalidResponse, "响应异常:" + detail);
}

public sealed record TranslationRequest(
    string Text,
    string SourceLanguage,
    string TargetLanguage,
    string Model)
{
    /// <summary>
    /// TranslationService compares this with the normalized length, so raw input with extra
    /// whitespace or zero-width characters may be longer.
    /// </summary>
    public const int MaxInputLength = 5000;

    /// <summary>This call's id, sent to the gateway as X-FT-Request-Id (a document run gives each segment its own); null gets a new one.</summary>
    public Guid? GatewayOperationId { get; init; }
}

public sealed record TokenUsage(long InputTokens, long OutputTokens)
{
    public long TotalTokens => InputTokens + OutputTokens;
}
