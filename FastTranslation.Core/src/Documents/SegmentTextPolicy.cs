namespace FastTranslation.Core.Documents;

/// <summary>
/// Which text is worth a translation call. Spreadsheets are mostly numeric, codes, and dates;
/// translating those wastes calls and risks mangling values, so they are recorded as skipped.
/// </summary>
internal static class SegmentTextPolicy
{
    /// <summary>Marker that keeps a failed translation visible instead of silently dropping the source.</summary>
    internal const string UntranslatedMarker = "【未翻译】";

    /// <summary>A cell needs a letter to be language; pure numbers, codes, and dates there are noise.</summary>
    internal static bool ShouldTranslate(string source)
    {
        // Single characters never go to translation.
        if (source.Length < 2) return false;
        var normalized = TextNormalization.Normalize(source);
        // At least one letter is required after normalization, so values such as "2024-01-01" or
        // "42.5%" are skipped.
        return TextNormalization.IsMeaningful(normalized) && normalized.Any(char.IsLetter);
    }

    /// <summary>The text to write into the cell for the segment's outcome.</summary>
    internal static string WriteBackText(DocumentSegment segment) => segment?.Status switch
    {
        SegmentStatus.Done when segment.Target is { Length: > 0 } target => target,
        SegmentStatus.Failed => UntranslatedMarker + segment.Source,
        _ => segment.Source,
    };
}
