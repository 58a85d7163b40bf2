namespace FastTranslation.Core.Speech;

/// <summary>一条已转写(可能已译)的话。<see cref="IsUntranslated"/> 为真表示已定但没有译文。</summary>
public sealed record SpeechTranscriptLine(
    int SentenceId,
    string Source,
    string Target,
    bool IsFinal,
    DateTimeOffset StartedAt)
{
    /// <summary>
    /// A non-final line never counts as untranslated, and a whitespace-only Target counts as
    /// missing.
    /// </summary>
    public bool IsUntranslated => IsFinal && string.IsNullOrWhiteSpace(Target);
}

/// <summary>会话参数。</summary>
/// <remarks>
/// Tunables for the speech tab path:
/// - SourceRate: the audio sample rate of the session.
/// - MaxSentences 200: the oldest sentences are evicted beyond this count.
/// - DebounceMs 500: finals arriving within this window go out as one micro-batch.
/// - MaxConcurrency 2: micro-batches go out in parallel, at most this many at once.
/// - QueueCapacity 8: at most 8 batches waiting; when full the oldest waiting batch is dropped —
///   stale speech lines are not worth backfilling.
/// </remarks>
public sealed record SpeechSessionOptions(
    int SourceRate,
    int MaxSentences = 200,
    int DebounceMs = 500,
    int MaxConcurrency = 2,
    int QueueCapacity = 8);
