namespace FastTranslation.Core.Notes;

/// <summary>笔记本列表的一页:这一页的条目 + 总数。</summary>
public sealed record NotePage(IReadOnlyList<Note> Items, int Total);

/// <summary>删除结果。</summary>
public sealed record NoteDeleted(bool Deleted);
