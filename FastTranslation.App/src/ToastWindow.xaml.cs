using System.Windows;
using System.Windows.Controls;
using FastTranslation.Core;
using FastTranslation.Core.Notes;
using FastTranslation.Platform.Windows;

namespace FastTranslation.App;

public sealed partial class ToastWindow : Window
{
    private const int AutoHideMs = 3000;
    // Longer dwell when there is an action to take. The countdown freezes entirely while
    // the pointer is over the card or the keyboard is inside it, so this is a ceiling on
    // time actually spent pointing away, not on time spent with the mouse over the button.
    private const int WithActionHoldMs = 6000;
    private const double ScreenInset = 12;
    /// <summary>
    /// Floor for the time left after a pause, so leaving the card always gives at least 250 ms
    /// before closing and the timer interval stays positive.
    /// </summary>
    private static readonly TimeSpan MinimumRemaining = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// The single toast on screen; ShowCore closes it before showing another.
    /// </summary>
    private static ToastWindow? Current;

    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private readonly Action? _onAction;
    private TimeSpan _remaining;
    private long _resumedAt;

    private ToastWindow(string message, string? actionLabel, Action? onAction, bool isSuccess)
    {
        InitializeComponent();
        MessageText.Text = message;
        if (isSuccess)
        {
            ToastCard.SetResourceReference(Border.BackgroundProperty, "ToastSuccessFillBrush");
            ToastCard.SetResourceReference(Border.BorderBrushProperty, "ToastSuccessBorderBrush");
            StatusBadge.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            InfoGlyph.Visibility = Visibility.Collapsed;
            SuccessGlyph.Visibility = Visibility.Visible;
        }

        var hasAction = !string.IsNullOrEmpty(actionLabel);
        if (hasAction)
        {
            ActionButton.Content = actionLabel;
            ActionButton.Visibility = Visibility.Visible;
            // A callback passed without a label is dropped, since there is no button to run it.
            _onAction = onAction;
        }

        _remaining = TimeSpan.FromMilliseconds(hasAction ? WithActionHoldMs : AutoHideMs);
        _timer = new System.Windows.Threading.DispatcherTimer();
        // The tick only closes; OnClosed stops the timer, so it fires at most once per window.
        _timer.Tick += (_, _) => Close();
    }

    /// <summary>
    /// Shows a transient bottom-right notice. Any notice already on screen is replaced rather
    /// than queued -- the latest result is the one the user is waiting for, and a backlog of
    /// stale messages would be worse than a dropped one.
    /// </summary>
    public static void Show(string message, string? actionLabel = null, Action? onAction = null)
        => ShowCore(message, actionLabel, onAction, isSuccess: false, origin: null);

    /// <summary>
    /// Shows a transient positive confirmation without an action.
    /// </summary>
    public static void ShowSuccess(string message)
        => ShowCore(message, null, null, isSuccess: true, origin: null);

    /// <summary>
    /// Shows a bottom-right confirmation that a note was stored. The notebook name is
    /// embedded in the message rather than carried by a button.
    /// </summary>
    public static void ShowNoteSaved(NoteKind kind, ScreenPoint? origin = null)
        => ShowCore($"已保存到{NoteKinds.Display(kind)}本", null, null, isSuccess: true, origin);

    private static void ShowCore(string message, string? actionLabel, Action? onAction,
        bool isSuccess, ScreenPoint? origin)
    {
        // Blank messages return before the current toast is closed, leaving it on screen.
        if (string.IsNullOrWhiteSpace(message)) return;

        Current?.Close();
        // The old toast is closed before Current is reassigned, so its OnClosed still sees itself
        // as Current and clears it first.
        var toast = new ToastWindow(message, actionLabel, onAction, isSuccess);
        Current = toast;
        // Placement runs before Show so the window never appears at a default position.
        if (origin is { } anchor) toast.PlaceAtOrigin(anchor); else toast.PlaceAtBottomRight();
        toast.Show();
        // Must follow Show, because UpdateCountdown does nothing while the window is hidden. If
        // the pointer is already over the card, the countdown waits until it leaves.
        toast.UpdateCountdown();
    }

    /// <summary>
    /// Arms the timer with whatever is left of the hold and records when the countdown resumed.
    /// </summary>
    private void StartCountdown()
    {
        _resumedAt = System.Diagnostics.Stopwatch.GetTimestamp();
        _timer.Interval = _remaining;
        _timer.Start();
    }

    private void UpdateCountdown()
    {
        if (!IsVisible)
            return;
        if (ToastCard.IsMouseOver || IsKeyboardFocusWithin)
        {
            // Already paused; subtracting again would count the pause as elapsed time.
            if (!_timer.IsEnabled)
                return;
            _timer.Stop();
            // Only the time since the last resume is charged: 3000 ms with 1200 ms run before the
            // hover leaves 1800 ms.
            _remaining -= System.Diagnostics.Stopwatch.GetElapsedTime(_resumedAt);
            if (_remaining < MinimumRemaining)
                _remaining = MinimumRemaining;
            return;
        }
        if (!_timer.IsEnabled)
            StartCountdown();
    }

    /// <summary>
    /// Bottom-right aligned, inset from the work area edges.
    /// </summary>
    private void PlaceAtBottomRight()
    {
        var work = SystemParameters.WorkArea;
        var size = MeasureCard(work.Width - ScreenInset * 2, double.PositiveInfinity);
        Left = work.Right - size.Width - ScreenInset;
        // Math.Max keeps the top edge inside the work area when the card is taller than the space;
        // on a work area from 0 to 1040, a 100-high card sits at 1040 − 100 − 12 = 928.
        Top = Math.Max(work.Top, work.Bottom - size.Height - ScreenInset);
    }

    /// <summary>
    /// Places from device pixels, clamped into the work area of the monitor that holds the origin.
    /// </summary>
    private void PlaceAtOrigin(ScreenPoint origin)
    {
        var area = MonitorWorkArea.ForPoint(origin);
        var rect = area.WorkPhysical;
        var size = MeasureCard(area.Width, area.Height);
        // DIPs to device pixels: a 300-wide card at scale 1.5 needs 450 pixels.
        var width = (int)Math.Ceiling(size.Width * area.ScaleX);
        var height = (int)Math.Ceiling(size.Height * area.ScaleY);
        // Math.Max keeps the upper bound at least the lower one, which Math.Clamp requires; a card
        // wider than the area is pinned to its left edge.
        var x = Math.Clamp(origin.X, rect.X, Math.Max(rect.X, rect.X + rect.Width - width));
        var y = Math.Clamp(origin.Y, rect.Y, Math.Max(rect.Y, rect.Y + rect.Height - height));
        // EnsureHandle creates the native window without showing it, so it can be positioned
        // before Show.
        new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
        MonitorWorkArea.SetPhysicalPosition(this, x, y);
    }

    /// <summary>
    /// Caps the window to the available area and returns the card's desired size within it;
    /// <c>Math.Min</c> keeps a narrower existing limit authoritative.
    /// </summary>
    private Size MeasureCard(double availableWidth, double availableHeight)
    {
        // Limits only shrink: the XAML MaxWidth of 420 stays unless the area is narrower, and a
        // narrowed value persists for this window.
        MaxWidth = Math.Min(MaxWidth, availableWidth);
        MaxHeight = Math.Min(MaxHeight, availableHeight);
        ToastCard.Measure(new Size(MaxWidth, MaxHeight));
        return ToastCard.DesiredSize;
    }

    private void Toast_MousePresenceChanged(object sender, System.Windows.Input.MouseEventArgs e) => UpdateCountdown();
    private void Toast_KeyboardFocusChanged(object sender, DependencyPropertyChangedEventArgs e) => UpdateCountdown();

    private void Toast_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // The toast opens without activation, so Escape only closes it once the user has moved
        // focus into it.
        if (e.Key != System.Windows.Input.Key.Escape || !IsKeyboardFocusWithin)
            return;
        e.Handled = true;
        Close();
    }

    private void Action_Click(object sender, RoutedEventArgs e)
    {
        // The handler is captured and run after Close, so any toast it shows becomes Current and
        // is not cleared by this window's OnClosed.
        var handler = _onAction;
        Close();
        handler?.Invoke();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        _timer.Stop();
        // A newer toast may already be Current; only this window's own reference is cleared.
        if (ReferenceEquals(Current, this))
            Current = null;
        base.OnClosed(e);
    }
}
