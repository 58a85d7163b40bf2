using System.Windows;

namespace FastTranslation.Platform.Windows;

/// <summary>
/// One UI Automation read of a selection: its text, its rects in physical screen pixels, the
/// top-level window it lives in, the runtime id of the element that holds it, and whether that
/// element accepts typing.
/// </summary>
public sealed record UiaSelection(
    string Text,
    IReadOnlyList<Rect> Rects,
    long SourceWindowHandle,
    int[]? RuntimeId,
    bool IsWritable);
