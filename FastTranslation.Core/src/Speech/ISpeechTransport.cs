namespace FastTranslation.Core.Speech;

/// <summary>Coordinator lifecycle.</summary>
public enum SpeechCoordinatorState
{
    /// <summary>
    /// Idle is the first member and so the default value of an unset state.
    /// </summary>
    Idle,
    Connecting,
    /// Listening.
    Running,
    Finishing,
    Failed,
}

// --- vendor-agnostic event vocabulary ------------------------------------

public enum SpeechTransportKind
{
    Ready,

    /// One finished sentence: source line + its translation.
    Sentence,

    Usage,

    Error,
}

public interface ISpeechTransport : System.IAsyncDisposable
{
    /// <param name="options">The runtime config for the session.</param>
    /// <param name="ct">Cancels the connect.</param>
    System.Threading.Tasks.Task ConnectAsync(SpeechSessionOptions options, System.Threading.CancellationToken ct = default);

    /// <summary>
    /// Audio goes as raw PCM bytes and is only meaningful after ConnectAsync has completed.
    /// </summary>
    System.Threading.Tasks.Task SendAudioAsync(System.ReadOnlyMemory<byte> pcm, System.Threading.CancellationToken ct = default);

    System.Threading.Tasks.Task StopAsync(System.Threading.CancellationToken ct = default);

    /// <summary>
    /// Raised with every transport event, including Error; subscribers see failures here, not as
    /// exceptions from SendAudioAsync.
    /// </summary>
    event System.Action<SpeechTransportEvent>? Received;
}

/// <summary>
/// One transport event. Only the fields of its Kind carry meaning: SentenceId/Text/IsFinal for
/// Sentence, Seconds for Usage, Code/Message for Error.
/// </summary>
public sealed record SpeechTransportEvent(
    SpeechTransportKind Kind,
    int SentenceId,
    string Text,
    bool IsFinal,
    double Seconds,
    string Code,
    string Message);
