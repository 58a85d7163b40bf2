using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace FastTranslation.App;

/// <summary>
/// A small, silent notification in the corner of the work area, with an optional action button.
/// Only one is shown at a time; it hides itself after a short while, and pauses while the pointer
/// is over it.
/// </summary>
public sealed partial class ToastWindow : Window
{
    private const int AutoHideMs = 3000;

    /// <summary>A toast with an action stays up longer, so there is time to act on it.</summary>
    private const int WithActionHoldMs = 6000;

    private static ToastWindow? _current;

    private readonly DispatcherTimer _timer;
    private readonly TimeSpan _hold;
    private TimeSpan _remaining;
    /// <summary>
    /// Stopwatch timestamp of when the countdown last started, used to subtract elapsed time when
    /// the pointer pauses it.
    /// </summary>
    private long _resumedAt;
    private Action? _onAction;

    private ToastWindow(string message, string? actionLabel, Action? onAction)
    {
        InitializeComponent();
        MessageText.Text = message;

        var hasAction = !string.IsNullOrEmpty(actionLabel);
        if (hasAction)
        {
            ActionButton.Content = actionLabel;
            ActionButton.Visibility = Visibility.Visible;
            // The action callback is stored only when a label is shown. Without a label, onAction
            // is dropped.
            _onAction = onAction;
        }

        _hold = TimeSpan.FromMilliseconds(hasAction ? WithActionHoldMs : AutoHideMs);
        _remaining = _hold;
        // The Tick handler closes the window, so the timer fires at most once per toast.
        _timer = new DispatcherTimer { Interval = _hold };
        _timer.Tick += (_, _) => Close();
        StartCountdown();
    }

    /// <summary>Shows a toast, replacing whichever one is already up rather than stacking.</summary>
    public static void Show(string message, string? actionLabel = null, Action? onAction = null)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;

        // Closing the old toast runs its OnClosed before _current is reassigned, so it cannot
        // clear the new one.
        _current?.Close();
        var toast = new ToastWindow(message, actionLabel, onAction);
        _current = toast;
        // The window is placed after first render because ActualWidth and ActualHeight are only
        // known after SizeToContent has measured it.
        toast.ContentRendered += (_, _) => toast.PlaceAtBottomRight();
        toast.Show();
    }

    /// <summary>Runs the timer for whatever time is left, never less than a quarter second.</summary>
    private void StartCountdown()
    {
        _resumedAt = Stopwatch.GetTimestamp();
        // The fallback only covers a remainder that has run down to zero or below.
        _timer.Interval = _remaining > TimeSpan.Zero ? _remaining : TimeSpan.FromMilliseconds(250);
        _timer.Start();
    }

    /// <summary>Stops the countdown while the cursor is here, so the only time to read it — after the
    /// pointer has left — is not half gone.</summary>
    private void Toast_MouseEnter(object sender, MouseEventArgs e)
    {
        // Guards against a second enter, or one arriving after the timer has stopped, which would
        // subtract elapsed time twice.
        if (!_timer.IsEnabled)
            return;
        _timer.Stop();
        _remaining -= Stopwatch.GetElapsedTime(_resumedAt);
        // Keeps at least a quarter second, so leaving the toast never closes it instantly.
        if (_remaining < TimeSpan.FromMilliseconds(250))
            _remaining = TimeSpan.FromMilliseconds(250);
    }

    private void Toast_MouseLeave(object sender, MouseEventArgs e)
    {
        // Mouse leave can fire while the window is closing. The IsVisible check stops the
        // countdown from restarting then.
        if (!IsVisible || _timer.IsEnabled)
            return;
        StartCountdown();
    }

    /// <summary>Sits in the bottom-right corner of the work area, above the taskbar.</summary>
    private void PlaceAtBottomRight()
    {
        var area = SystemParameters.WorkArea;
        Left = area.Right - ActualWidth - 12;
        Top = area.Bottom - ActualHeight - 12;
    }

    private void Action_Click(object sender, RoutedEventArgs e)
    {
        // Taken before Close() so the handler runs once the toast is gone.
        var handler = _onAction;
        Close();
        handler?.Invoke();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        _timer.Stop();
        // Only the current toast clears the slot. A replaced toast closing late must not forget
        // its successor.
        if (ReferenceEquals(_current, this))
            _current = null;
        base.OnClosed(e);
    }
}
