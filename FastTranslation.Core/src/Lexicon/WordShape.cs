/*
 * Accepts text only if, after stripping surrounding spaces and punctuation, it is 1 to 40
 * characters of ASCII letters with inner apostrophes or hyphens, returning that trimmed span with
 * its case unchanged.
 */
namespace FastTranslation.Core.Lexicon;

/// <summary>Normalizes only a term that looks like one word; never reformats arbitrary phrases.</summary>
public static class WordShape
{
    public const int MaxLength = 40;

    public static string? TryNormalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var value = text.AsSpan().Trim(WrappingPunctuation);
        if (value.Length > MaxLength || value.Length == 0) return null;

        var letters = 0;
        // Apostrophes and hyphens pass only inside, since leading and trailing ones were trimmed.
        // E.g. “don't,” gives don't, while café is rejected.
        foreach (var ch in value)
        {
            if (ch is >= 'a' and <= 'z' or >= 'A' and <= 'Z') letters++;
            else if (ch is '\'' or '-' or '’') continue;
            else return null;
        }
        return letters == 0 ? null : value.ToString();
    }

    private static readonly char[] WrappingPunctuation =
    {
        ' ', '\t', '\r', '\n', '"', '\'', '’', '‘', '“', '”', '(', ')', '[', ']',
        '{', '}', ',', '.', ';', ':', '!', '?', '，', '。', '；', '：', '！', '？', '…', '、', '-'
    };
}
