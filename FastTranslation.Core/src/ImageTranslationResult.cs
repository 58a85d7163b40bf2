/*
 * Holds the outcome of one image translation: the translated JPEG bytes, the language pair, the
 * model, the elapsed milliseconds and a remote URL. Error and Notice are not constructor
 * parameters, so they are set with an object initializer.
 */
namespace FastTranslation.Core;

/// <summary>图片翻译的最终结果（交付给粘贴层）。</summary>
public sealed record ImageTranslationResult
{
    public ImageTranslationResult(byte[] jpegBytes, string sourceLanguage, string targetLanguage, string model, long elapsedMs, string remoteUrl)
    {
        JpegBytes = jpegBytes;
        SourceLanguage = sourceLanguage;
        TargetLanguage = targetLanguage;
        Model = model;
        ElapsedMs = elapsedMs;
        RemoteUrl = remoteUrl;
    }

    public byte[] JpegBytes { get; init; }

    public string SourceLanguage { get; init; }

    public string TargetLanguage { get; init; }

    public string Model { get; init; }

    public long ElapsedMs { get; init; }

    public string RemoteUrl { get; init; }

    /// <summary>非 null 表示失败。</summary>
    public TranslationError? Error { get; init; }

    /// <summary>非 null 表示功能提示。</summary>
    public string? Notice { get; init; }

    /// <summary>
    /// Success depends only on Error; a result with Notice set or with empty JpegBytes still counts
    /// as succeeded.
    /// </summary>
    public bool Succeeded => Error == null;
}
