namespace FastTranslation.Core;

/// <summary>
/// Record equality compares PngBytes by reference, not by contents.
/// </summary>
public sealed record ImageTranslationRequest(
    byte[] PngBytes,
    string SourceLanguage,
    string TargetLanguage,
    string Model);
