/*
 * A detected language code, paired with whether the detection is confident.
 */
namespace FastTranslation.Core;

public sealed record LanguageDetection(string Code, bool IsConfident);
