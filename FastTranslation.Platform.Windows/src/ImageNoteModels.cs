namespace FastTranslation.Platform.Windows;

/// <summary>
/// Provenance for an OCR result: the translation, languages and model used for the
/// selected image, so a later edit can never combine that image with a newer
/// language selection.
/// </summary>
public sealed record ImageNoteContext(
    string TargetText,
    string SourceLang,
    string TargetLang,
    string Model)
{
    /// <summary>
    /// With no context TargetText is blank, so Create never keeps a translation or model.
    /// </summary>
    public static readonly ImageNoteContext Empty = new(
        string.Empty, string.Empty, string.Empty, string.Empty);
}

/// <summary>
/// A note image remembers its OCR provenance, while editing controls whether that
/// image's translation still matches the editable text. A user edit may repair
/// formatting, add context, or correct wording; the earlier translation is then dropped.
/// </summary>
public sealed record ImageNoteDraft(
    string SourceText,
    // Empty when the edited text no longer matches the automatic translation.
    string TargetText,
    string SourceLang,
    string TargetLang,
    string Model)
{
    public static ImageNoteDraft Create(
        string? originalText,
        string? editedText,
        ImageNoteContext? context)
    {
        // A null edit is treated as empty text.
        var current = editedText?.Trim() ?? string.Empty;
        var source = context ?? ImageNoteContext.Empty;
        // The translation survives only when it is non-blank and the trimmed edit equals the
        // trimmed original, compared ordinally. For example " Hello " edited to "Hello" keeps it,
        // but "hello" drops it. A null original never matches.
        var preserveAutomaticTranslation = source.TargetText.Trim().Length > 0 &&
            string.Equals(current, originalText?.Trim(), StringComparison.Ordinal);

        // Languages are always carried over; the model is cleared together with the translation.
        return new(
            current,
            preserveAutomaticTranslation ? source.TargetText.Trim() : string.Empty,
            source.SourceLang,
            source.TargetLang,
            preserveAutomaticTranslation ? source.Model : string.Empty);
    }
}
