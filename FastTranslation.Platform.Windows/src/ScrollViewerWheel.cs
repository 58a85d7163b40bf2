using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace FastTranslation.Platform.Windows;

/// <summary>
/// Routes wheel input to an outer <see cref="ScrollViewer"/> whenever the
/// nearest inner <see cref="ScrollViewer"/> under the pointer cannot scroll
/// any further in the wheel's direction.
/// </summary>
/// <remarks>
/// Full wheel notches drive a delta-time exponential glide. Each notch adds
/// to a shared target, and a per-frame rendering callback closes the gap,
/// so a burst of notches produces one continuous glide at the same speed on
/// any refresh rate. Partial notches, or a viewer without a presentation
/// source, scroll in a single discrete jump. Attach with
/// <see cref="ForwardProperty"/>.
/// </remarks>
public static class ScrollViewerWheel
{
    /// <summary>
    /// The glide's frame-rate-independent decay rate per second.
    /// </summary>
    private const double SmoothDecayRate = 18d;

    /// <summary>
    /// The glide's snap threshold in device-independent pixels: inside it
    /// the remainder is committed outright.
    /// </summary>
    private const double SmoothSnapThreshold = 0.5;

    /// <summary>
    /// How far the outer scroller's live offset may drift from the
    /// glide's last applied offset before an outside input (scrollbar
    /// drag, keyboard, programmatic scroll) is treated as taking the
    /// scroller over: the glide stops and the next notch starts from
    /// the actual position.
    /// </summary>
    private const double ExternalScrollTolerance = 1.5;

    /// <summary>
    /// Attach to a <see cref="ScrollViewer"/> so unconsumed wheel input
    /// scrolls it.
    /// </summary>
    public static readonly DependencyProperty ForwardProperty =
        DependencyProperty.RegisterAttached(
            "Forward",
            typeof(bool),
            typeof(ScrollViewerWheel),
            new PropertyMetadata(false, OnForwardChanged));

    /// <summary>
    /// Holds the one SmoothScroller per viewer, created on the first full notch, so the target and
    /// the Rendering subscription persist between wheel events.
    /// </summary>
    private static readonly DependencyProperty ScrollerProperty =
        DependencyProperty.RegisterAttached(
            "Scroller",
            typeof(SmoothScroller),
            typeof(ScrollViewerWheel),
            new PropertyMetadata(null));

    public static bool GetForward(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (bool)element.GetValue(ForwardProperty);
    }

    public static void SetForward(DependencyObject element, bool value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(ForwardProperty, value);
    }

    /// <summary>
    /// Whether a viewport at <paramref name="verticalOffset"/> with
    /// <paramref name="scrollableHeight"/> of scrollable range can still move
    /// for a wheel <paramref name="delta"/> (positive = up, negative = down).
    /// A range within the half-pixel snap threshold counts as nothing to
    /// scroll, and a zero delta never scrolls.
    /// </summary>
    public static bool CanScroll(double verticalOffset, double scrollableHeight, int delta)
    {
        // The half-pixel margin treats an offset within 0.5 of either end as at that end, so a
        // fractional layout offset does not keep the wheel captured by an inner viewer.
        if (delta == 0 || scrollableHeight <= SmoothSnapThreshold)
        {
            return false;
        }

        return delta > 0
            ? verticalOffset > SmoothSnapThreshold
            : verticalOffset < scrollableHeight - SmoothSnapThreshold;
    }

    /// <summary>
    /// Resolves the wheel scroll step. -1 (page scrolling) pages by 90% of
    /// the viewport height; 0 and other negative values yield 0, which
    /// disables forwarding. Positive values are a line count at 16 px per
    /// line.
    /// </summary>
    public static double ComputeWheelStep(int wheelScrollLines, double viewportHeight)
    {
        if (wheelScrollLines <= 0)
        {
            // -1 is the page-scrolling setting: a 400 px viewport gives a 360 px step. Max guards
            // a negative viewport height.
            return wheelScrollLines == -1
                ? Math.Max(0d, viewportHeight * 0.9)
                : 0d;
        }

        // Three lines give 48 px per notch.
        return wheelScrollLines * 16d;
    }

    /// <summary>
    /// The offset one wheel <paramref name="delta"/> leads to: one
    /// <paramref name="step"/> per notch (positive delta scrolls up),
    /// clamped to the content range.
    /// </summary>
    public static double ComputeTargetOffset(
        double currentOffset, double scrollableHeight, int delta, double step)
    {
        if (scrollableHeight <= 0d || step <= 0d || delta == 0)
        {
            // Even with nothing to scroll, the current offset is pulled into range, and a negative
            // scrollable height counts as 0.
            return Math.Clamp(currentOffset, 0d, Math.Max(0d, scrollableHeight));
        }

        // Fractional notches are kept: delta -240 with a 48 px step is -2 notches, so the offset
        // grows by 96 before clamping.
        double notches = delta / (double)Mouse.MouseWheelDeltaForOneLine;
        return Math.Clamp(currentOffset - (notches * step), 0d, scrollableHeight);
    }

    /// <summary>
    /// One frame of the glide's exponential approach toward <paramref
    /// name="target"/>, advanced for <paramref name="elapsedSeconds"/> —
    /// the time actually elapsed since the last frame, so the motion does
    /// not depend on the display's refresh rate.
    /// </summary>
    /// <remarks>
    /// Inside the half-pixel snap threshold the target is returned.
    /// Non-positive elapsed time applies no decay. Elapsed time above
    /// 50 ms is clamped before decaying, so a late frame does not jump.
    /// </remarks>
    internal static double AdvanceSmoothOffset(
        double current, double target, double elapsedSeconds)
    {
        double remaining = target - current;
        if (Math.Abs(remaining) <= SmoothSnapThreshold)
        {
            return target;
        }

        if (elapsedSeconds <= 0)
        {
            // The offset is left unchanged, so a repeated or zero-length frame is harmless.
            return current;
        }

        const double maxElapsedSeconds = 0.05;
        // A 200 ms stall decays as 50 ms, moving at most about 59% of the gap instead of nearly
        // all of it.
        double clampedSeconds = Math.Min(elapsedSeconds, maxElapsedSeconds);
        // At 60 Hz (about 0.0167 s) the fraction is 1 - e^-0.3, about 0.26. Two 120 Hz frames
        // leave e^-0.15 squared, the same remainder, which is where the refresh-rate independence
        // comes from.
        double fraction = 1d - Math.Exp(-SmoothDecayRate * clampedSeconds);
        double next = current + (remaining * fraction);
        // Snapping after the step ends the approach in finite frames, which lets the caller's
        // threshold check stop the glide.
        return Math.Abs(target - next) <= SmoothSnapThreshold
            ? target
            : next;
    }

    private static void OnForwardChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer viewer)
        {
            return;
        }

        // Always detach first so toggling the attached property off stops forwarding
        // and a no-op re-set does not double-subscribe.
        viewer.PreviewMouseWheel -= OnPreviewMouseWheel;

        if (e.NewValue is bool enabled && enabled)
        {
            viewer.PreviewMouseWheel += OnPreviewMouseWheel;
        }
        else
        {
            // Disabling ends any running glide so it cannot keep scrolling after forwarding is
            // off.
            StopScroller(viewer);
        }
    }

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || e.Delta == 0)
        {
            return;
        }

        // Shift+wheel is left untouched.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
        {
            return;
        }

        if (sender is not ScrollViewer outer)
        {
            return;
        }

        // PreviewMouseWheel tunnels, so the outer viewer sees the wheel before any inner one.
        // Leaving it unhandled is what lets the inner viewer receive it.
        ScrollViewer? inner = FindInnerScrollViewer(e.OriginalSource as DependencyObject, outer);

        // An inner scroller that can still move in this direction keeps the wheel.
        if (inner is not null && CanScroll(inner.VerticalOffset, inner.ScrollableHeight, e.Delta))
        {
            return;
        }

        // Leaving the event unhandled here lets normal wheel handling run.
        if (outer.ScrollableHeight <= 0d)
        {
            return;
        }

        double step = ComputeWheelStep(SystemParameters.WheelScrollLines, outer.ViewportHeight);
        if (step <= 0d)
        {
            return;
        }

        // Handling the tunnelling preview also suppresses the bubbling MouseWheel, so neither the
        // inner nor the outer default handler scrolls a second time.
        e.Handled = true;

        // A non-standard delta shorter than one notch, or no presentation
        // source: discrete fallback.
        if (Math.Abs(e.Delta) < Mouse.MouseWheelDeltaForOneLine
            || PresentationSource.FromVisual(outer) is null)
        {
            // The glide is stopped first so its next frame does not pull the offset back toward
            // the old target.
            StopScroller(outer);
            double target = ComputeTargetOffset(outer.VerticalOffset, outer.ScrollableHeight, e.Delta, step);
            outer.ScrollToVerticalOffset(target);
            return;
        }

        GetOrCreateScroller(outer).AddWheelDelta(e.Delta, step);
    }

    private static SmoothScroller GetOrCreateScroller(ScrollViewer viewer)
    {
        if (viewer.GetValue(ScrollerProperty) is SmoothScroller existing)
        {
            return existing;
        }

        var scroller = new SmoothScroller(viewer);
        viewer.SetValue(ScrollerProperty, scroller);
        return scroller;
    }

    private static void StopScroller(ScrollViewer viewer)
    {
        if (viewer.GetValue(ScrollerProperty) is SmoothScroller scroller)
        {
            scroller.Stop();
        }
    }

    private static ScrollViewer? FindInnerScrollViewer(DependencyObject? node, ScrollViewer outer)
    {
        // Walks up from the event source and returns the nearest
        // ScrollViewer below the outer one, if any.
        while (node is not null && node != outer)
        {
            if (node is ScrollViewer found)
            {
                return found;
            }

            node = GetParent(node);
        }

        return null;
    }

    private static DependencyObject? GetParent(DependencyObject node)
    {
        if (node is Visual or Visual3D)
        {
            // VisualTreeHelper.GetParent accepts only Visual or Visual3D, which is why the type is
            // checked first.
            return VisualTreeHelper.GetParent(node);
        }

        if (node is ContentElement content)
        {
            // Content elements have no visual parent: use the content
            // parent, then the logical one.
            return ContentOperations.GetParent(content)
                ?? LogicalTreeHelper.GetParent(node);
        }

        // Other objects have at most a logical parent. A null parent ends the walk.
        return LogicalTreeHelper.GetParent(node);
    }

    /// <summary>
    /// The glide: a wheel notch moves a shared target clamped into the
    /// content range, and a per-frame rendering callback closes the gap a
    /// fraction per frame until the remainder snaps. Notches arriving
    /// while the glide runs continue from the current target. The glide
    /// stops when the viewer is hidden or unloaded, and any outside scroll
    /// halts it so the next notch starts from the actual position.
    /// </summary>
    private sealed class SmoothScroller
    {
        private readonly ScrollViewer _viewer;
        private readonly Stopwatch _clock = new Stopwatch();
        private bool _active;
        private double _targetOffset;
        private double _lastAppliedOffset;
        private double _lastSeconds;

        public SmoothScroller(ScrollViewer viewer)
        {
            _viewer = viewer;

            // Stopping on hide or unload removes the static Rendering subscription, which would
            // otherwise keep calling into this instance.
            viewer.IsVisibleChanged += (_, e) =>
            {
                if (e.NewValue is bool visible && !visible)
                {
                    Stop();
                }
            };

            viewer.Unloaded += (_, _) => Stop();
        }

        public void AddWheelDelta(int delta, double step)
        {
            double current = _viewer.VerticalOffset;
            // A glide still pointed at the scroller's current position
            // continues its target; any displacement beyond the tolerance
            // re-bases the new target on the actual position.
            double from = _active
                && Math.Abs(current - _lastAppliedOffset) <= ExternalScrollTolerance
                    ? _targetOffset
                    : current;

            _targetOffset = ScrollViewerWheel.ComputeTargetOffset(
                from, _viewer.ScrollableHeight, delta, step);

            // A notch against the content edge leaves nothing to glide, so no frame callback is
            // started.
            if (Math.Abs(_targetOffset - current) <= SmoothSnapThreshold)
            {
                // The target is at the scroller's current position:
                // set it directly and stop.
                _viewer.ScrollToVerticalOffset(_targetOffset);
                Stop();
                return;
            }

            // The first frame's drift check compares against the position at the time of the
            // notch.
            _lastAppliedOffset = current;
            // Only the first notch subscribes. Later notches only move the target, so one
            // continuous glide results.
            if (!_active)
            {
                _active = true;
                _clock.Restart();
                // It is reset together with the clock so the first frame's elapsed time is
                // measured from this notch.
                _lastSeconds = 0d;
                CompositionTarget.Rendering += OnRendering;
            }
        }

        public void Stop()
        {
            // The guard makes Stop idempotent, since it is reached from hide, unload, frame and
            // wheel paths.
            if (!_active)
            {
                return;
            }

            _active = false;
            _clock.Stop();
            CompositionTarget.Rendering -= OnRendering;
        }

        private void OnRendering(object? sender, EventArgs e)
        {
            if (!_active || !_viewer.IsVisible)
            {
                // Never drive an unseen viewer.
                Stop();
                return;
            }

            double current = _viewer.VerticalOffset;
            // This drift check runs before advancing, so an outside scroll wins over the glide.
            if (Math.Abs(current - _lastAppliedOffset) > ExternalScrollTolerance)
            {
                // Something else moved the scroller since the last frame:
                // hand control back rather than fighting it.
                Stop();
                return;
            }

            double currentSeconds = _clock.Elapsed.TotalSeconds;
            double elapsed = currentSeconds - _lastSeconds;
            _lastSeconds = currentSeconds;

            // The clamp is repeated because content may have shrunk since the target was set.
            double target = Math.Clamp(
                _targetOffset, 0d, Math.Max(0d, _viewer.ScrollableHeight));

            double next = ScrollViewerWheel.AdvanceSmoothOffset(current, target, elapsed);
            _lastAppliedOffset = next;
            _viewer.ScrollToVerticalOffset(next);

            if (Math.Abs(target - next) <= SmoothSnapThreshold)
            {
                Stop();
            }
        }
    }
}
