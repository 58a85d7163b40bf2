namespace FastTranslation.App;

/// <summary>
/// Null JpegBytes means no picture is shown in this update; empty language strings mean the text
/// was not translated.
/// </summary>
internal sealed record ImageCaptureResult(
    byte[]? JpegBytes,
    string? SourceText,
    string? TargetText,
    string? TextError,
    string OriginApp,
    string SourceLanguage = "",
    string TargetLanguage = "",
    string Model = "",
    // Set when the recognized text is shown before the image translation has
    // finished, so a later result can still fill in the picture.
    bool PicturePending = false);
