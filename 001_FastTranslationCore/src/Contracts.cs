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
    int[]? SourceElementRuntimeId,
    bool IsWritable)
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
