/*
 * Wraps PNG image bytes as the input to an OCR call.
 */
namespace FastTranslation.Core;

/// <summary>
/// Record equality compares PngBytes by reference, not by contents.
/// </summary>
public sealed record ImageOcrRequest(byte[] PngBytes);
