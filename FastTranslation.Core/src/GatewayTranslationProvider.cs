namespace FastTranslation.Core;

/// <summary>
/// Gateway first, the user's own key behind it. The gateway delegate answers null whenever it can't
/// be used (signed out, unhealthy, no token); the own key then answers. When the account's quota is
/// out, the own key answers with a notice; when it can't either (no key set), the quota error stays.
/// </summary>
public sealed class GatewayTranslationProvider(
    Func<TranslationRequest, CancellationToken, Task<TranslationResult?>> gateway,
    ITranslationProvider fallback) : ITranslationProvider, IDisposable
{
    public const string OwnKeyNotice = "本月额度已用完，这次用了你自己的 Key";

    public async Task<TranslationResult> TranslateAsync(TranslationRequest request, CancellationToken cancellationToken)
    {
        var result = await gateway(request, cancellationToken).ConfigureAwait(false);
        if (result is not null && result.Error?.Code != TranslationErrorCode.QuotaExhausted)
            return result;
        var own = await fallback.TranslateAsync(request, cancellationToken).ConfigureAwait(false);
        if (result is null)
            return own;
        return own.Succeeded ? own with { Notice = OwnKeyNotice } : result;
    }

    public void Dispose() => (fallback as IDisposable)?.Dispose();
}

/// <summary>Screenshot translation: the same order as <see cref="GatewayTranslationProvider"/>.</summary>
public sealed class GatewayImageTranslationProvider(
    Func<ImageTranslationRequest, CancellationToken, Task<ImageTranslationResult?>> gateway,
    IImageTranslationProvider fallback) : IImageTranslationProvider, IDisposable
{
    public async Task<ImageTranslationResult> TranslateImageAsync(ImageTranslationRequest request, CancellationToken cancellationToken)
    {
        var result = await gateway(request, cancellationToken).ConfigureAwait(false);
        if (result is not null && result.Error?.Code != TranslationErrorCode.QuotaExhausted)
            return result;
        var own = await fallback.TranslateImageAsync(request, cancellationToken).ConfigureAwait(false);
        if (result is null)
            return own;
        return own.Succeeded ? own with { Notice = GatewayTranslationProvider.OwnKeyNotice } : result;
    }

    public void Dispose() => (fallback as IDisposable)?.Dispose();
}

/// <summary>OCR: the same order as <see cref="GatewayTranslationProvider"/>.</summary>
public sealed class GatewayOcrProvider(
    Func<ImageOcrRequest, CancellationToken, Task<ImageOcrResult?>> gateway,
    IImageOcrProvider fallback) : IImageOcrProvider, IDisposable
{
    public async Task<ImageOcrResult> RecognizeAsync(ImageOcrRequest request, CancellationToken cancellationToken)
    {
        var result = await gateway(request, cancellationToken).ConfigureAwait(false);
        if (result is not null && result.Error?.Code != TranslationErrorCode.QuotaExhausted)
            return result;
        var own = await fallback.RecognizeAsync(request, cancellationToken).ConfigureAwait(false);
        if (result is null)
            return own;
        // Empty text from the own key is still an answer; only its error keeps the quota error.
        return own.Error is null ? own with { Notice = GatewayTranslationProvider.OwnKeyNotice } : result;
    }

    public void Dispose() => (fallback as IDisposable)?.Dispose();
}
