namespace FastTranslation.Core.Notes;

/// <summary>
/// What kind of unit a saved note covers.
/// </summary>
public enum NoteKind
{
    Word,
    Phrase,
    Sentence,
}

/// <summary>
/// Members run from weakest recall to strongest, so numeric order follows review quality.
/// </summary>
public enum ReviewGrade
{
    Forgot,
    Fuzzy,
    Familiar,
    Known,
}
