namespace FastTranslation.Core;

/// <summary>
/// Rate-limit window for showing the "capture produced no text" hint. The hint
/// resurfaces once the window has elapsed; it does not stay dismissed.
/// </summary>
public sealed class CaptureEmptyHintThrottle
{
    /// <summary>One day.</summary>
    private static readonly TimeSpan Window = TimeSpan.FromHours(24);

    private readonly object _gate = new();
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// MinValue makes the first call return true, since any real time lies far more than a window
    /// later.
    /// </summary>
    private DateTimeOffset _lastShown = DateTimeOffset.MinValue;

    public CaptureEmptyHintThrottle(Func<DateTimeOffset>? now = null)
    {
        _now = now ?? (static () => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// True at most once per window. Side effect: records the shown-time when true.
    /// The caller has already decided a dialog is appropriate;
    /// this only rate-limits it.
    /// </summary>
    public bool ShouldShow()
    {
        // Check and record happen under one lock, so concurrent callers can never both get true. A
        // clock moving backwards gives a negative gap, which keeps the hint suppressed.
        lock (_gate)
        {
            var now = _now();
            if (now - _lastShown < Window) return false;
            _lastShown = now;
            return true;
        }
    }
}
