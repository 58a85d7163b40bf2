namespace FastTranslation.Core.Notes;

using FastTranslation.Core.Account;
using FastTranslation.Core.Lexicon;

/// <summary>
/// 云端笔记本:保存、列表、改类型/备注、删除、复习队列和评分。与账号服务器同一套 REST 形状
/// (Bearer 令牌,snake_case;类型用 <see cref="NoteKinds"/> 的固定词,评分用 <see cref="ReviewSchedule"/> 的)。
/// </summary>
public sealed class NotesApiClient
{
    private readonly AccountHttp _http;

    public NotesApiClient(HttpClient http, string baseUrl) => _http = new AccountHttp(http, baseUrl, null);

    /// <summary>类型为 null 时由服务器按原文判断(<see cref="NoteClassifier"/>)。</summary>
    public Task<AccountApiResult<Note>> SaveAsync(string accessToken, NoteKind? kind, string sourceText, string targetText,
        string sourceLang, string targetLang, string? model, string? originApp, CancellationToken cancellationToken,
        DictionaryEntry? dictionary = null) =>
        _http.SendAsync<Note>(HttpMethod.Post, "/notes", accessToken,
            new { kind, sourceText, targetText, sourceLang, targetLang, model, originApp, dictionary }, cancellationToken);

    /// <summary>按类型(null 为全部)和搜索词(原文/译文/备注)取一页,新的在前。</summary>
    public Task<AccountApiResult<NotePage>> ListAsync(string accessToken, NoteKind? kind, string query, int limit, int offset,
        CancellationToken cancellationToken)
    {
        // A null query is sent as an empty q, so the parameter is always present; kind is left out
        // entirely for all kinds.
        var path = $"/notes?limit={limit}&offset={offset}&q={Uri.EscapeDataString(query ?? string.Empty)}"
            + (kind is { } k ? "&kind=" + NoteKinds.ToWire(k) : string.Empty);
        return _http.SendAsync<NotePage>(HttpMethod.Get, path, accessToken, null, cancellationToken);
    }

    /// <summary>只改给出的字段:类型、备注,或两者。</summary>
    public Task<AccountApiResult<Note>> UpdateAsync(string accessToken, Guid id, NoteKind? kind, string? annotation,
        CancellationToken cancellationToken) =>
        _http.SendAsync<Note>(HttpMethod.Patch, $"/notes/{id:D}", accessToken, new { kind, annotation }, cancellationToken);

    /// <summary>
    /// The request carries no body; the id alone names the note.
    /// </summary>
    public Task<AccountApiResult<NoteDeleted>> DeleteAsync(string accessToken, Guid id, CancellationToken cancellationToken) =>
        _http.SendAsync<NoteDeleted>(HttpMethod.Delete, $"/notes/{id:D}", accessToken, null, cancellationToken);

    /// <summary>
    /// <paramref name="dayStart"/> 是本地"今天"的起点(<see cref="ReviewSchedule.StartOfLocalDay"/>),今天内到期的都算到期;
    /// 最多 <paramref name="newLimit"/> 条新词,总共 <paramref name="limit"/> 条。
    /// </summary>
    public Task<AccountApiResult<ReviewQueue>> ReviewQueueAsync(string accessToken, long dayStart, int newLimit, int limit,
        CancellationToken cancellationToken) =>
        _http.SendAsync<ReviewQueue>(HttpMethod.Get,
            $"/notes/review?day_start={dayStart}&new_limit={newLimit}&limit={limit}", accessToken, null, cancellationToken);

    /// <summary>
    /// The grade goes out as ReviewSchedule's wire word, not as the enum's number.
    /// </summary>
    public Task<AccountApiResult<Note>> GradeAsync(string accessToken, Guid id, ReviewGrade grade, CancellationToken cancellationToken) =>
        _http.SendAsync<Note>(HttpMethod.Post, $"/notes/{id:D}/grade", accessToken,
            new { grade = ReviewSchedule.ToWire(grade) }, cancellationToken);
}
