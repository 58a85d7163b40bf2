using FastTranslation.Core.Lexicon;

namespace FastTranslation.Core.Notes;

/// <summary>Picks the kind a saved text gets: one word, a short phrase, or a sentence.</summary>
public static class NoteClassifier
{
    private const int MaxPhraseWords = 5;
    private const int MaxPhraseChars = 12;
    private static readonly char[] SentenceEnds = { '.', '!', '?', '。', '！', '？', '…' };

    /// <summary>Null for blank text.</summary>
    public static NoteKind? Classify(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Anything WordShape accepts is a word before punctuation or length is looked at.
        if (WordShape.TryNormalize(text) is not null)
        {
            return NoteKind.Word;
        }

        string trimmed = text.Trim();
        // One sentence-ending mark anywhere, even mid-text, makes the whole text a sentence.
        if (trimmed.IndexOfAny(SentenceEnds) >= 0)
        {
            return NoteKind.Sentence;
        }

        string[] words = trimmed.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Several words allow at most 5; a single unspaced run such as Chinese text is judged by
        // length instead, e.g. 8 characters is a phrase and 13 a sentence.
        bool shortText = words.Length > 1 ? words.Length <= MaxPhraseWords : trimmed.Length <= MaxPhraseChars;
        return shortText ? NoteKind.Phrase : NoteKind.Sentence;
    }
}
