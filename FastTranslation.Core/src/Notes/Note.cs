/*
 * Holds one notebook entry: the text pair, languages, origin and review state, plus computed
 * properties that turn the raw fields into strings for the list. DueLine, DueNow and OriginLine
 * convert stored Unix seconds to local calendar dates, so their results depend on the machine's
 * time zone and the current clock. MetaLine joins OriginLine and DueLine.
 */
namespace FastTranslation.Core.Notes;

using FastTranslation.Core.Lexicon;

/// <summary>
/// 笔记本里的一条记录——由<b>词语/短语/语句、翻译</b>和来源信息构成,<see cref="Kind"/> 标明类型。
///
/// 与复习相关的字段(<see cref="Stage"/>/<see cref="DueAt"/>/<see cref="LastGrade"/>/<see cref="ReviewCount"/>/
/// <see cref="Lapses"/>/<see cref="ReviewedAt"/>)**就存在笔记上**,不另起一张表。
///
/// 可附带一条词典词条(<see cref="Dictionary"/>)。
/// </summary>
public sealed record Note(
    Guid Id,
    NoteKind Kind,
    string SourceText,
    string TargetText,
    string SourceLang,
    string TargetLang,
    string Model,
    string OriginApp,
    string Annotation,
    long CreatedAt,
    long UpdatedAt,
    int Stage = 0,
    long DueAt = 0,
    string LastGrade = "",
    int ReviewCount = 0,
    int Lapses = 0,
    long ReviewedAt = 0,
    DictionaryEntry? Dictionary = null)
{
    /// <summary>笔记类型(<see cref="Kind"/>)的显示文字。</summary>
    public string KindDisplay => NoteKinds.Display(Kind);

    /// <summary>上次评分的中文显示;没评过为"还没评过"(<see cref="LastGrade"/>)。</summary>
    public string GradeDisplay => LastGrade switch
    {
        "forgot" => "上次:忘记",
        "fuzzy" => "上次:模糊",
        "familiar" => "上次:熟悉",
        "known" => "上次:记住",
        _ => "还没评过",
    };

    /// <summary>
    /// 相对于<b>现在</b>的到期描述(<see cref="DueAt"/>):<c>"今天到期"</c>(含已过期)/<c>"明天"</c>/<c>"3 天后"</c>;
    /// 未排期时为 <c>"未排期"</c>。
    /// </summary>
    public string DueLine
    {
        get
        {
            // Stage 0 means the note is unscheduled, so DueAt is never read here. DueNow uses the
            // same Stage test and also treats a DueAt of 0 as not due.
            if (Stage == 0)
            {
                return "未排期";
            }

            var today = DateTimeOffset.Now.Date;
            var due = DateTimeOffset.FromUnixTimeSeconds(DueAt).ToLocalTime().Date;
            // Only dates are compared, not times. A note due two days from today gives 2, which
            // shows "2 天后". An overdue note gives zero or a negative count and falls into the
            // today branch.
            var days = (due - today).Days;
            return days <= 0 ? "今天到期" : days == 1 ? "明天" : $"{days} 天后";
        }
    }

    /// <summary>列表里的原文/译文预览:换行压成一个空格,只占一行。</summary>
    public string PreviewSource => OneLine(SourceText);
    public string PreviewTarget => OneLine(TargetText);

    /// <summary>
    /// Both CR and LF split the text, and entries that are empty after trimming are dropped. For
    /// example, "a\r\n\r\n b " becomes "a b".
    /// </summary>
    private static string OneLine(string text) =>
        string.Join(' ', text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>是不是"该复习了"(已排期且到期日不晚于今天)。</summary>
    public bool DueNow => Stage != 0 && DueAt != 0 && DateTimeOffset.FromUnixTimeSeconds(DueAt).ToLocalTime().Date <= DateTimeOffset.Now.Date;

    /// <summary>列表里那行灰色小字:来源行 + 到期描述。</summary>
    public string MetaLine => $"{OriginLine} · {DueLine}";

    /// <summary>来源应用与创建日期:<c>"网页 · 05-24"</c>;没有来源应用时只有日期。</summary>
    public string OriginLine
    {
        get
        {
            var date = DateTimeOffset.FromUnixTimeSeconds(CreatedAt).ToLocalTime().ToString("MM-dd");
            // The MM-dd format drops the year. An OriginApp that is only whitespace counts as
            // absent.
            return string.IsNullOrWhiteSpace(OriginApp) ? date : $"{OriginApp} · {date}";
        }
    }
}
