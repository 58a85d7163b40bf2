/*
 * Chooses translation directions: DetectTarget turns an "auto" target into "en" or "zh" by the
 * share of CJK letters, and Resolve pairs that target with a source.
 */
namespace FastTranslation.Core;

/// <summary>语言自动选择策略。</summary>
public static class LanguagePolicy
{
    /// <summary>
    /// 自动并句方向：目标自动时，CJK 占比 &gt;= 50% ⇒ 译英；否则译中。
    /// </summary>
    public static string DetectTarget(string normalized, string userPreference)
    {
        if (userPreference != "auto")
        {
            return userPreference;
        }

        // Only letters are counted, so digits, spaces and punctuation do not dilute the ratio;
        // kana counts as CJK here.
        int cjk = 0, letters = 0;
        foreach (char c in normalized)
        {
            if (char.IsLetter(c))
            {
                letters++;
                if (IsCjk(c))
                {
                    cjk++;
                }
            }
        }

        if (letters == 0)
        {
            return "zh";
        }

        // Integer form of cjk/letters >= 0.5: "你好 world" has 2 CJK of 7 letters, 4 < 7, so "zh";
        // text with no letters also gets "zh".
        return cjk * 2 >= letters ? "en" : "zh";
    }

    public static bool IsCjk(char c)
    {
        return c is >= '\u4E00' and <= '\u9FFF'
            || c is >= '\u3400' and <= '\u4DBF'
            || c is >= '\uF900' and <= '\uFAFF'
            || c is >= '\u3040' and <= '\u30FF';   // 日文假名
    }

    /// <summary>
    /// 规范化语言对：目标自动则由源语言推导，源自动且目标自动时按文本推导。
    /// 返回 (规范源, 规范目标)。
    /// </summary>
    public static (string Source, string Target) Resolve(
        string sourcePreference, string targetPreference, string normalized)
    {
        string target = DetectTarget(normalized, targetPreference);
        // With both settings "auto" the source is the other language of the pair; with only the
        // source "auto" it stays "auto".
        string source = sourcePreference != "auto"
            ? sourcePreference
            : targetPreference == "auto" ? (target == "zh" ? "en" : "zh") : "auto";
        return (source, target);
    }
}
