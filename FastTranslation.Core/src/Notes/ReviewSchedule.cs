/*
 * Implements spaced-repetition scheduling. NextStage maps a grade to a new stage, and Schedule
 * adds that stage's interval to the current time to get the due timestamp. The remaining members
 * convert grades to and from wire words and map stages and grades to display labels.
 * IntervalsSeconds and Labels are both indexed by stage, so each needs MaxStage + 1 entries.
 */
namespace FastTranslation.Core.Notes;

/// <summary>
/// 间隔重复(SRS)的调度规则:每条笔记有个进度阶(<c>Stage</c>,<c>0..</c><see cref="MaxStage"/>),
/// 复习<b>评分</b>决定下一阶和下一次到期。评分:忘记/模糊/熟悉/记住(见 <see cref="ReviewGrade"/>)。
/// </summary>
public static class ReviewSchedule
{
    /// <summary>最高阶。</summary>
    public const int MaxStage = 7;

    /// <summary>各阶的间隔(秒):0 阶无间隔,1 阶 10 分钟,再往后 1/3/7/14/28/56 天。</summary>
    public static readonly IReadOnlyList<long> IntervalsSeconds = [0, 600, 86400, 3 * 86400, 7 * 86400, 14 * 86400, 28 * 86400, 56 * 86400];

    /// <summary>"今天"的起点(Unix 秒)。</summary>
    public static long StartOfLocalDay(DateTimeOffset now) =>
        new DateTimeOffset(now.Year, now.Month, now.Day, 0, 0, 0, now.Offset).ToUnixTimeSeconds();

    /// <summary>
    /// 算这一次把笔记调到哪一阶:
    /// <list type="bullet">
    ///   <item><description><b>忘记</b> → 1 阶;</description></item>
    ///   <item><description><b>模糊</b> → 2 阶;</description></item>
    ///   <item><description><b>熟悉</b> → 3 阶;</description></item>
    ///   <item><description><b>记住</b> → 四阶之前直接到 4 阶,之后每次 +1,最多到 <see cref="MaxStage"/>。</description></item>
    /// </list>
    /// </summary>
    public static int NextStage(int stage, ReviewGrade grade)
    {
        // Clamping first keeps an out-of-range stored stage from indexing past the interval table.
        // For example, stage 9 graded Known is clamped to 7 and stays at 7; a negative stage
        // becomes 0.
        stage = Math.Clamp(stage, 0, MaxStage);
        // Grades other than Known jump to a fixed stage whatever the current stage is, so Familiar
        // lowers a stage-6 note to 3. Known from stage 5 gives 6.
        return grade switch
        {
            ReviewGrade.Known => stage >= 4 ? Math.Min(MaxStage, stage + 1) : 4,
            ReviewGrade.Familiar => 3,
            ReviewGrade.Fuzzy => 2,
            _ => 1,
        };
    }

    /// <summary>算阶 + 下一次到期(Unix 秒):现在加上新阶的间隔。</summary>
    public static (int Stage, long DueAt) Schedule(int currentStage, ReviewGrade grade, long nowUnix)
    {
        var stage = NextStage(currentStage, grade);
        // The interval counts from nowUnix, not from the previous due time. For example, Fuzzy at
        // 1000 gives (2, 1000 + 86400 = 87400).
        return (stage, nowUnix + IntervalsSeconds[stage]);
    }

    #region 评分的写死字符串
    public static bool TryParseGrade(string? wire, out ReviewGrade grade)
    {
        // Matching ignores case and surrounding whitespace, and null counts as empty. An
        // unrecognized word sets the grade to Forgot and returns false.
        switch ((wire ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "forgot": grade = ReviewGrade.Forgot; return true;
            case "fuzzy": grade = ReviewGrade.Fuzzy; return true;
            case "familiar": grade = ReviewGrade.Familiar; return true;
            case "known": grade = ReviewGrade.Known; return true;
            default: grade = ReviewGrade.Forgot; return false;
        }
    }

    public static string ToWire(ReviewGrade grade) => grade switch
    {
        ReviewGrade.Forgot => "forgot",
        ReviewGrade.Fuzzy => "fuzzy",
        ReviewGrade.Familiar => "familiar",
        _ => "known",
    };
    #endregion

    #region 阶 → 文案
    /// <summary>某个阶对应的间隔文字:<c>"10 分钟后"</c>/<c>"3 天后"</c>。</summary>
    public static string IntervalLabel(int stage) => Labels[Math.Clamp(stage, 0, MaxStage)];

    /// <summary>各阶间隔的显示文字,与 <see cref="IntervalsSeconds"/> 一一对应。</summary>
    private static readonly string[] Labels = ["未排期", "10 分钟后", "1 天后", "3 天后", "7 天后", "14 天后", "28 天后", "56 天后"];

    /// <summary>界面显示(评分按钮/统计行)。</summary>
    public static string Display(ReviewGrade grade) => GradeLabels[Math.Clamp((int)grade, 0, GradeLabels.Length - 1)];
    /// <summary>
    /// Indexed by (int)grade, so a value below 0 shows the first label and one above 3 shows the
    /// last.
    /// </summary>
    private static readonly string[] GradeLabels = ["忘记", "模糊", "熟悉", "记住"];

    /// <summary>所有评分:<c>Forgot → Fuzzy → Familiar → Known</c>。</summary>
    public static readonly IReadOnlyList<ReviewGrade> AllGrades = [ReviewGrade.Forgot, ReviewGrade.Fuzzy, ReviewGrade.Familiar, ReviewGrade.Known];
    #endregion
}
