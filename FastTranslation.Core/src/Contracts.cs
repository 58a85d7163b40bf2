namespace FastTranslation.Core;

/// <summary>
/// Snapshot of one selection read; an empty Text means nothing usable was read, and the coordinator
/// checks only Text to decide.
/// </summary>
public sealed record CapturedSelection(
    string Text,
    IReadOnlyList<ScreenRect> Rects,
    ScreenPoint Anchor,
    CaptureMethod Method,
    string SourceProcessName,
    long SourceWindowHandle,
    int[]? SourceElementRuntimeId = null,
    bool IsWritable = false)
{
    /// <summary>
    /// Differs from Failed only in keeping no source process or window; both report UiAutomation
    /// with no rects.
    /// </summary>
    public static CapturedSelection Empty(ScreenPoint anchor) =>
        new(string.Empty, Array.Empty<ScreenRect>(), anchor, CaptureMethod.UiAutomation, string.Empty, 0, null, false);

    /// <summary>
    /// A null process name is stored as an empty string so callers can compare it without null
    /// checks.
    /// </summary>
    public static CapturedSelection Failed(ScreenPoint anchor, string processName, long windowHandle) =>
        new(string.Empty, Array.Empty<ScreenRect>(), anchor, CaptureMethod.UiAutomation,
            processName ?? string.Empty, windowHandle, null, false);
}

public sealed record TriggerEvent(
    TriggerKind Kind,
    ScreenPoint Point,
    long SourceWindowHandle,
    string SourceProcessName,
    long TimestampMs);

/// <summary>Thrown when the translation quota is exhausted.</summary>
public sealed class QuotaExhaustedException : Exception
{
    public QuotaExhaustedException(string message) : base(message)
    {
    }
}

/// <summary>
/// Thrown when the gateway took a request but could not hand back its result; the caller tells it
/// apart from a quota stop.
/// </summary>
public sealed class GatewayResultUnavailableException : Exception
{
    public GatewayResultUnavailableException(string message) : base(message)
    {
    }
}

/// <summary>How a selection was read: WriteBackService writes back only into a UI Automation read.</summary>
public enum CaptureMethod
{
    UiAutomation,
    ClipboardFallback,
    /// <summary>Text picked inside the program's own window (the speech captions): it can be saved to the notebook.</summary>
    WordSelection,
}

/// <summary>The mouse or keyboard gesture that asked for a capture.</summary>
public enum TriggerKind
{
    PointClick,
    ComboRequest,
    Double,
    Triple,
    Drag,
    ManualHotkey,
}

/// <summary>Why an empty capture is shown with a hint; each reason has its own hint text.</summary>
public enum CaptureEmptyReason
{
    ClipboardFallbackDisabled,
    ClipboardRisky,
    ClipboardEmpty,
}

/// <summary>Reads the user's selection; the platform layer implements it.</summary>
public interface ISelectionCapture
{
    event Action<TriggerEvent>? TriggerRaised;

    Task<CapturedSelection> ReadSelectionAsync(ScreenPoint point, CancellationToken cancellationToken);

    Task<CapturedSelection> ReadViaClipboardAsync(long sourceWindowHandle, ScreenPoint anchor, CancellationToken cancellationToken);
}

/// <summary>Shows the states of one translation session; the App implements it.</summary>
public interface IResultPresenter
{
    void ShowLoading(string sourceText, CapturedSelection selection);

    void ShowCard(TranslationResult result, CapturedSelection selection);

    void ShowTransientError(string message);

    void HideCard();
}

public interface ITranslationProvider
{
    Task<TranslationResult> TranslateAsync(TranslationRequest request, CancellationToken cancellationToken);
}

/// <summary>Writes a translation back into the field the selection came from.</summary>
public interface IWriteBack
{
    Task<WriteBackOutcome> ReplaceAsync(CapturedSelection source, string text, CancellationToken cancellationToken = default);

    Task<WriteBackOutcome> InsertAsync(CapturedSelection source, string text, CancellationToken cancellationToken = default);
}

public interface IImageTranslationProvider
{
    Task<ImageTranslationResult> TranslateImageAsync(ImageTranslationRequest request, CancellationToken cancellationToken);
}

public interface IImageOcrProvider
{
    Task<ImageOcrResult> RecognizeAsync(ImageOcrRequest request, CancellationToken cancellationToken);
}

/// <summary>A grabbed screen region: PNG bytes and where it lay on screen, in physical pixels.</summary>
public sealed record CapturedImage(byte[] PngBytes, int Left, int Top, int Width, int Height);
