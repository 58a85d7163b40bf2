/*
 * Converts NoteKind to and from its lowercase wire word, and to its Chinese display label. In both
 * ToWire and Display, any value other than Word or Phrase maps to the sentence form.
 */
namespace FastTranslation.Core.Notes;

/// <summary>笔记类型的序列化/解析/显示。</summary>
public static class NoteKinds
{
    /// <summary>类型对应的固定词。</summary>
    public static string ToWire(NoteKind kind) => kind switch
    {
        NoteKind.Word => "word",
        NoteKind.Phrase => "phrase",
        _ => "sentence",
    };

    /// <summary>从固定词解析回类型;认不出返回 false(此时类型为语句)。</summary>
    public static bool TryParse(string? wire, out NoteKind kind)
    {
        // Parsing ignores case and surrounding whitespace, and null counts as empty, so " Word "
        // parses. A failed parse still sets the kind to Sentence.
        switch ((wire ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "word": kind = NoteKind.Word; return true;
            case "phrase": kind = NoteKind.Phrase; return true;
            case "sentence": kind = NoteKind.Sentence; return true;
            default: kind = NoteKind.Sentence; return false;
        }
    }

    #region 界面显示
    public static string Display(NoteKind kind) => kind switch
    {
        NoteKind.Word => "单词",
        NoteKind.Phrase => "短语",
        _ => "语句",
    };
    #endregion
}
