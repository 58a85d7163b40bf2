namespace FastTranslation.Core.Documents;

/// <summary>
/// One translatable unit of a document: its place (Path) and text. Status and Target change as the
/// run translates it.
/// </summary>
public sealed record DocumentSegment(int Index, string Path, string Source, string? SourceLanguage, SegmentStatus Status)
{
    public SegmentStatus Status { get; set; } = Status;

    public string? Target { get; set; }

    /// <summary>The failed-segment list shows this text: the segment's number and its source.</summary>
    public override string ToString() => $"第 {Index + 1} 段：{Source}";
}
