namespace FastTranslation.Core;

/// <summary>
/// The structured result of an OCR operation — carries the text together with an
/// optional error and an informational notice instead of a sentinel string.
/// </summary>
public sealed record ImageOcrResult(string Text, long ElapsedMs, string RemoteUrl)
{
    /// <summary>Hard failure — an HTTP/gateway/configuration error. No usable text.</summary>
    public TranslationError? Error { get; init; }

    /// <summary>Informational note, routed by the caller to the in-place absence note,
    /// not the error banner.</summary>
    public string Notice { get; init; }

    /// <summary>
    /// No Error with blank or whitespace-only Text is still not a success.
    /// </summary>
    public bool Succeeded => Error is null && !string.IsNullOrWhiteSpace(Text);

    /// <summary>
    /// Text and RemoteUrl are empty strings, not null, so callers can read them without checks.
    /// </summary>
    public static ImageOcrResult Failed(TranslationError error, long elapsedMs) =>
        new(string.Empty, elapsedMs, string.Empty) { Error = error };
}

/// <summary>
/// Resolution policy for image translation. Always go through Resolve rather than
/// re-deriving the source and target inline.
/// </summary>
public static class ImageTranslationPolicy
{
    /// <summary>
    /// The automatic-detect sentinel sent to the gateway verbatim. Do NOT substitute a
    /// display name here.
    /// </summary>
    public const string AutoLanguage = "auto";

    /// <summary>
    /// The target used when there is nothing to detect on (empty OCR text). A FIXED name,
    /// never derived from the OCR text.
    /// </summary>
    public const string DefaultTargetLanguage = "Chinese";

    /// <summary>
    /// Resolve the (source, target) pair to send to the gateway.
    /// </summary>
    public static (string Source, string Target) Resolve(
        string settingsSource, string settingsTarget, string? sampleText = null)
    {
        // The target of an image translation is ALWAYS concrete — resolved here, not
        // left to the worker. A manual target is used through the same catalog the
        // text-translation pipeline uses.
        var target = IsAuto(settingsTarget)
            ? ResolveAutoTarget(sampleText)
            : LanguageCatalog.ToApiName(settingsTarget);

        // Source stays AUTO (and sends the literal "auto") unless the user EXPLICITLY
        // pinned one that differs from the target.
        var source = IsAuto(settingsSource) ? AutoLanguage : LanguageCatalog.ToApiName(settingsSource);
        // A pinned source equal to the resolved target, compared case-insensitively, falls back to
        // auto. For example, source Chinese with target Chinese sends auto and Chinese.
        if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
            source = AutoLanguage;

        return (source, target);
    }

    /// <summary>
    /// Blank text skips detection and returns the fixed default; a detected target is mapped
    /// through the same catalog as a manual one.
    /// </summary>
    private static string ResolveAutoTarget(string? sampleText)
    {
        // No OCR text to examine → the fixed default.
        if (string.IsNullOrWhiteSpace(sampleText)) return DefaultTargetLanguage;

        // The source is passed as automatic, so the target is detected from the
        // normalized OCR text alone.
        return LanguageCatalog.ToApiName(LanguagePolicy.DetectTarget(
            TextNormalization.Normalize(sampleText), AutoLanguage));
    }

    /// <summary>
    /// The automatic-detect sentinel: empty, whitespace, or "auto" in any case.
    /// </summary>
    public static bool IsAuto(string? code) =>
        string.IsNullOrWhiteSpace(code) || code.Trim().Equals(AutoLanguage, StringComparison.OrdinalIgnoreCase);
}
