/*
 * Try-pattern word lookup: the result says whether the out entry was filled.
 */
namespace FastTranslation.Core.Lexicon;

public interface ILexicon
{
    bool TryLookup(string word, out DictionaryEntry entry);
}
