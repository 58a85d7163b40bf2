namespace FastTranslation.Core.Documents;

/// <summary>
/// A finished run: the translated copy's path, the segment counts, the characters sent for
/// translation, and the segments that failed (the page lists them).
/// </summary>
public sealed record DocumentJobResult(string OutputPath, int TotalSegments, int Translated, int Characters)
{
    public IReadOnlyList<DocumentSegment> Failed { get; init; } = [];
}

/// <summary>What a run would cost before it starts: every segment, and the characters of those to translate.</summary>
public sealed record DocumentPreview(int TotalSegments, int Chars);
