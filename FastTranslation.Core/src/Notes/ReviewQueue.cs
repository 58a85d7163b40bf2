namespace FastTranslation.Core.Notes;

/// <summary>
/// 一次复习的组成:到期的笔记(<see cref="Due"/>)+ 新笔记(<see cref="Fresh"/>)。
/// <see cref="DueTotal"/> 是到期的总数,<see cref="FreshQuota"/> 是这次预备的新词数。
/// </summary>
public sealed record ReviewQueue(IReadOnlyList<Note> Due, IReadOnlyList<Note> Fresh, int DueTotal, int FreshQuota)
{
    /// <summary>这一局要考的词:先到期的、后新词。</summary>
    public IReadOnlyList<Note> All => [.. Due, .. Fresh];

    /// <summary>这一局的条数。</summary>
    public int Count => Due.Count + Fresh.Count;
}
