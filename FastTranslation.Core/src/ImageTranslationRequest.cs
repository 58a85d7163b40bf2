namespace FastTranslation.Core;

/// <summary>
/// Record equality compares PngBytes by reference, not by contents. The model is the image
/// translation model, not the text model of the settings.
/// </summary>
public sealed record ImageTranslationRequest(
    byte[] PngBytes,
    string SourceLanguage,
    string TargetLanguage,
    string Model = "qwen-mt-image");
