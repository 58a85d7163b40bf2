/*
 * Guesses the language of a text for display only. Detect first looks for characters of a
 * non-Latin script, and otherwise scores Latin words against small function-word lists per
 * language. DisplaySource shows the user's explicit source language when the catalog knows it;
 * otherwise it shows the detected language only when Detect is confident, and falls back to the
 * auto label.
 */
namespace FastTranslation.Core;

/// <summary>
/// 检测文本语言并返回可前端显示的文件语言名。
/// 检测结果仅用于界面显示；实际翻译仍使用用户设置的源语言。
/// </summary>
public static class SourceLanguageDetector
{
    private const string Auto = "auto";
    private const string AutoLabel = "自动检测";
    private const int MinConfidentHits = 2;
    private const int MinConfidentMargin = 1;

    /// <summary>
    /// Checked in this order and the first match wins, so one kana character marks text as "ja"
    /// even when it is mostly kanji, and "zh" only applies when no kana or Hangul is present.
    /// </summary>
    private static readonly (string Code, System.Text.RegularExpressions.Regex Regex)[] Scripts =
    [
        // 日文假名（平假名 U+3040–309F，片假名 U+30A0–30FF）
        ("ja", new System.Text.RegularExpressions.Regex("[\\u3040-\\u30FF]")),
        // 韩文（Hangul syllables U+AC00–D7AF）
        ("ko", new System.Text.RegularExpressions.Regex("[\\uAC00-\\uD7AF]")),
        // 汉字/中文
        ("zh", new System.Text.RegularExpressions.Regex("[\\u4E00-\\u9FFF\\u3400-\\u4DBF]")),
        // 西里尔字母（俄文）
        ("ru", new System.Text.RegularExpressions.Regex("[\\u0400-\\u04FF]")),
        // 阿拉伯字母
        ("ar", new System.Text.RegularExpressions.Regex("[\\u0600-\\u06FF]")),
        // 泰文
        ("th", new System.Text.RegularExpressions.Regex("[\\u0E00-\\u0E7F]")),
        // 天城文（印地文，Devanagari）
        ("hi", new System.Text.RegularExpressions.Regex("[\\u0900-\\u097F]")),
    ];

    // 拉丁字母语言的常见功能词；用词形做轻量区分，仅在标点/变音符不足时使用。
    private static readonly IReadOnlyDictionary<string, System.Collections.Generic.HashSet<string>> Stopwords =
        new Dictionary<string, System.Collections.Generic.HashSet<string>>(StringComparer.Ordinal)
        {
            ["en"] = Set("the is are was were to of and in that it for on with as be at by this have from or an not can how what you over"),
            ["pt"] = Set("o a os as de do da dos das em um uma para com não que e é como posso oi você ajudar por no na ao"),
            ["es"] = Set("el la los las de del en un una para con no que y es como puedo hola ayudar por lo le su"),
            ["fr"] = Set("le la les de des du un une et est ne pas que je tu il nous vous comment puis bonjour aider pour ce"),
            ["de"] = Set("der die das und ist nicht ein eine zu mit für auf wie kann ich ihnen hallo helfen den dem"),
            ["it"] = Set("il lo la i gli le di del della che è non come posso ciao aiutare per un una e"),
        };

    /// <summary>
    /// Runs of lowercase a–z, U+00E0–U+00FF letters and apostrophes; the input is lowercased first,
    /// so capitals match too.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex LatinToken =
        new("[a-z\\u00E0-\\u00FF']+", System.Text.RegularExpressions.RegexOptions.Compiled);

    public static LanguageDetection Detect(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return new LanguageDetection(Auto, false);
        }

        foreach (var (code, regex) in Scripts)
        {
            if (regex.IsMatch(text))
            {
                // A script match is confident even when it rests on a single character.
                return new LanguageDetection(code, true);
            }
        }

        var tokens = LatinToken.Matches(text.ToLowerInvariant()).Select(m => m.Value).ToArray();
        if (tokens.Length == 0)
        {
            return new LanguageDetection(Auto, false);
        }

        // A language scores one point per token found in its list, repeats included; "the cat is
        // on the mat" gives "en" 4 (the, the, is, on).
        var scores = Stopwords
            .Select(kv => (Code: kv.Key, Score: tokens.Count(t => kv.Value.Contains(t))))
            .OrderByDescending(s => s.Score)
            .ToArray();
        var best = scores[0];
        if (best.Score == 0)
        {
            return new LanguageDetection(Auto, false);
        }

        // Needs at least two hits and a lead over the runner-up, so ties are never confident: "de
        // la" scores 2 for both "es" and "fr" and returns one of them as not confident.
        var confident = best.Score >= MinConfidentHits && best.Score - scores[1].Score >= MinConfidentMargin;
        return new LanguageDetection(best.Code, confident);
    }

    public static string DisplaySource(string sourcePreference, string text)
    {
        // An explicit source the catalog does not know falls through to detection, just like
        // "auto".
        if (!string.Equals(sourcePreference, Auto, StringComparison.OrdinalIgnoreCase)
            && LanguageCatalog.TryGet(sourcePreference, out var preferred))
        {
            return preferred.DisplayName;
        }

        var detection = Detect(text);
        return detection.IsConfident && LanguageCatalog.TryGet(detection.Code, out var detected)
            ? detected.DisplayName
            : AutoLabel;
    }

    private static System.Collections.Generic.HashSet<string> Set(string words) =>
        new(words.Split(' ', StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
}
