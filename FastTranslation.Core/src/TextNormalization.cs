/*
 * Cleans raw text before translation: Normalize drops invisible characters and collapses every run
 * of whitespace to one space, and IsMeaningful rejects results that are empty or only punctuation.
 */
namespace FastTranslation.Core;

/// <summary>无外部依赖的 UTF-8 文本归一化。</summary>
public static class TextNormalization
{
    /// <summary>
    /// 归一化：移除控制符与零宽字符；空白折叠为单个空格；保留可见文本原始字符。
    /// </summary>
    public static string Normalize(string? input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return string.Empty;
        }

        var builder = new System.Text.StringBuilder(input.Length);
        // A space is only emitted before the next visible character, and never at the start, so
        // leading and trailing whitespace vanish: "  a\t\n b " becomes "a b".
        bool pendingSpace = false;
        foreach (char c in input)
        {
            if (IsDropChar(c))
            {
                continue;
            }

            if (char.IsWhiteSpace(c) || IsSpaceLike(c))
            {
                pendingSpace = builder.Length > 0;
            }
            else
            {
                if (pendingSpace)
                {
                    builder.Append(' ');
                    pendingSpace = false;
                }

                builder.Append(c);
            }
        }

        return builder.ToString().TrimEnd();
    }

    public static bool IsMeaningful(string normalized)
    {
        // Symbols and digits count as meaningful; "?!" or "……" does not.
        return normalized.Length > 0 && normalized.Any(c => !char.IsPunctuation(c));
    }

    private static bool IsDropChar(char c)
    {
        var category = char.GetUnicodeCategory(c);
        // Format characters such as zero-width spaces, and private-use characters, are removed;
        // tab, LF and CR are kept here so the whitespace branch turns them into spaces.
        return category switch
        {
            System.Globalization.UnicodeCategory.Format => true,
            System.Globalization.UnicodeCategory.Control => c is not ('\t' or '\n' or '\r'),
            System.Globalization.UnicodeCategory.Surrogate => false,
            System.Globalization.UnicodeCategory.PrivateUse => true,
            _ => false,
        };
    }

    private static bool IsSpaceLike(char c)
    {
        var category = char.GetUnicodeCategory(c);
        return category is System.Globalization.UnicodeCategory.SpaceSeparator
            or System.Globalization.UnicodeCategory.LineSeparator
            or System.Globalization.UnicodeCategory.ParagraphSeparator
            && c != '\u00A0';
    }
}
