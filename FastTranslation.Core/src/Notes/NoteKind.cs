namespace FastTranslation.Core.Notes;

/// <summary>
/// 一条笔记是什么——决定显示的类型标签;序列化用的固定词见 <see cref="NoteKinds.ToWire"/>。
/// </summary>
public enum NoteKind
{
    /// <summary>单词。</summary>
    Word,

    /// <summary>短语。</summary>
    Phrase,

    /// <summary>语句。</summary>
    Sentence,
}
