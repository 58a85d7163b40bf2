/*
 * Builds an image note draft from edited source text, carrying over an earlier translation and
 * model only when the text is unchanged.
 */
namespace FastTranslation.Platform.Windows;

public sealed record ImageNoteContext(string TargetText, string SourceLang, string TargetLang, string Model)
{
    public static readonly ImageNoteContext Empty = new(string.Empty, string.Empty, string.Empty, string.Empty);
}

public sealed record ImageNoteDraft(string SourceText, string TargetText, string SourceLang, string TargetLang, string Model)
{
    public static ImageNoteDraft Create(string? originalText, string? editedText, ImageNoteContext context)
    {
        var src = editedText?.Trim() ?? string.Empty;
        // A null context falls back to Empty, whose blank target makes the draft count as changed.
        var ctx = context ?? ImageNoteContext.Empty;
        // Trims both sides, then compares them case-sensitively: original " Hi " edited to "Hi"
        // keeps the target, but "hi" clears target and model.
        var unchanged = ctx.TargetText.Trim().Length > 0 && string.Equals(src, originalText?.Trim(), StringComparison.Ordinal);
        return new ImageNoteDraft(src, unchanged ? ctx.TargetText.Trim() : string.Empty, ctx.SourceLang, ctx.TargetLang, unchanged ? ctx.Model : string.Empty);
    }
}
