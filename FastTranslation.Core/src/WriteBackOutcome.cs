namespace FastTranslation.Core;

/// <summary>How the translation got back into the source field.</summary>
public enum WriteBackOutcome
{
    NotApplicable,
    Replaced,
    Inserted,
    CopiedInstead,
    /// <summary>
    /// The two Aborted values mean the write-back stopped before the source field was touched.
    /// </summary>
    AbortedValidation,
    AbortedForeground,
    Failed,
}
