namespace FastTranslation.Core;

/// <summary>How the single file actually got onto disk.</summary>
public enum WriteBackOutcome
{
    NotApplicable,
    Replaced,
    Inserted,
    CopiedInstead,
    /// <summary>
    /// The two Aborted values mean the write-back stopped before the file on disk was touched.
    /// </summary>
    AbortedValidation,
    AbortedForeground,
    Failed,
}
