/*
 * Shows a borderless, topmost toolbar of five buttons beside a captured text selection and turns
 * button clicks into events. ShowAt stores the selection and measures the window. It converts the
 * size to physical pixels and places the toolbar below or above the selection's last rectangle, or
 * near the anchor point. It clamps that position to the virtual screen and converts back to DIPs.
 * Copy, Translate and Save pass the stored selection to their handlers after Hide clears it, while
 * Screenshot and Speech just hide and raise parameterless events. An eight-second timer hides the
 * toolbar unless the pointer is over it.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using LogicalPoint = System.Windows.Point;
using CorePoint = FastTranslation.Core.ScreenPoint;
using LogicalSize = System.Windows.Size;
using Rectangle = System.Windows.Shapes.Rectangle;
using FastTranslation.Core;

namespace FastTranslation.Platform.Windows;

public sealed class SelectionToolbar : IDisposable
{
    private readonly Window _window;
    private readonly System.Windows.Threading.DispatcherTimer _hideTimer;
    private readonly Button _save;
    /// <summary>
    /// Selection the toolbar is showing for: set by ShowAt, cleared by Hide, and read by Raise.
    /// </summary>
    private CapturedSelection? _selection;
    /// <summary>
    /// Starts at 1:1 until SourceInitialized reads the real scale, so before the handle exists
    /// ShowAt and ContainsPhysical treat DIPs and physical pixels as equal.
    /// </summary>
    private DpiScale _dpi = new DpiScale(1, 1);

    public event Action<CapturedSelection>? CopyClicked;
    public event Action<CapturedSelection>? TranslateClicked;
    public event Action? ScreenshotClicked;
    public event Action? SpeechClicked;
    public event Action<CapturedSelection>? SaveClicked;

    public SelectionToolbar()
    {
        var copy = CreateButton("复制", "M 5.5,5.5 V 4 A 2,2 0 0 1 7.5,2 H 12 A 2,2 0 0 1 14,4 V 8.5 A 2,2 0 0 1 12,10.5 H 10.5 M 10.5,5.5 H 4 A 2,2 0 0 0 2,7.5 V 12 A 2,2 0 0 0 4,14 H 10.5 A 2,2 0 0 0 12.5,12 V 7.5 A 2,2 0 0 0 10.5,5.5 Z");
        var translate = CreateButton("翻译", "M 9.5,1.5 L 3.5,9.5 H 7.5 L 6.5,14.5 L 12.5,6.5 H 8.5 Z", "FtBrandBrush");
        var screenshot = CreateButton("截图翻译", "M 2,6.5 V 4 A 2,2 0 0 1 4,2 H 6.5 M 9.5,2 H 12 A 2,2 0 0 1 14,4 V 6.5 M 14,9.5 V 12 A 2,2 0 0 1 12,14 H 9.5 M 6.5,14 H 4 A 2,2 0 0 1 2,12 V 9.5 M 10.4,8 A 2.4,2.4 0 1 1 5.6,8 A 2.4,2.4 0 1 1 10.4,8 Z");
        var speech = CreateButton("语音翻译", "M 2,6 V 10 M 5,4 V 12 M 8,2 V 14 M 11,4 V 12 M 14,6 V 10");
        _save = CreateButton("保存到单词本", "M 4,2 H 12 V 14 L 8,11 L 4,14 Z");
        // Copy, Translate and Save go through Raise so their handlers get the selection that was
        // current when the button was clicked.
        copy.Click += (_, _) => Raise(CopyClicked);
        translate.Click += (_, _) => Raise(TranslateClicked);
        // Screenshot and speech need no selection, so they only hide and then raise their events.
        screenshot.Click += (_, _) => { Hide(); ScreenshotClicked?.Invoke(); };
        speech.Click += (_, _) => { Hide(); SpeechClicked?.Invoke(); };
        _save.Click += (_, _) => Raise(SaveClicked);
        var separator = new Rectangle
        {
            Width = 1,
            Height = 16,
            Margin = new Thickness(2, 0, 2, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        FtTheme.Bind(separator, Shape.FillProperty, "FtHairBrush");
        _window = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            Focusable = false,
            SizeToContent = SizeToContent.WidthAndHeight,
            FontFamily = FtTheme.UiFont,
            Content = FtTheme.Bind(FtTheme.Bind(new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(4),
                Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { copy, separator, translate, screenshot, speech, _save } }
            }, Border.BackgroundProperty, "FtSurfaceBrush"), Border.BorderBrushProperty, "FtHairBrush")
        };
        FtTheme.Attach(_window);
        // The native handle exists only from SourceInitialized on, so the style change, the
        // message hook and the DPI read all wait for this event.
        _window.SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(_window).Handle;
            var styles = NativeMethods.GetWindowLong(hwnd, -20);
            // ORs three more bits into the existing extended-style value instead of replacing it.
            NativeMethods.SetWindowLong(hwnd, -20, styles | 0x08000000 | 0x00000080 | 0x00000008);
            HwndSource.FromHwnd(hwnd)?.AddHook(WndProc);
            _dpi = VisualTreeHelper.GetDpi(_window);
        };
        _hideTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        _hideTimer.Tick += (_, _) =>
        {
            // While the pointer hovers the toolbar, restarting the timer postpones hiding by
            // another full eight seconds rather than hiding it under the cursor.
            if (IsMouseOver())
            {
                _hideTimer.Stop();
                _hideTimer.Start();
                return;
            }

            _hideTimer.Stop();
            Hide();
        };
    }

    /// <summary>
    /// The stroke argument is a theme resource key for the icon. The label is also set as the
    /// accessible name, because the button's content is a panel rather than plain text.
    /// </summary>
    private static Button CreateButton(string label, string icon, string stroke = "FtTextSecondaryBrush")
    {
        var button = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    FtTheme.Icon(icon, stroke),
                    FtTheme.Bind(new TextBlock
                    {
                        Text = label,
                        FontSize = 12,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(5, 0, 0, 0)
                    }, TextBlock.ForegroundProperty, "FtTextPrimaryBrush")
                }
            },
            Style = FtTheme.PillGhost(),
            Padding = new Thickness(10, 5, 10, 5)
        };
        AutomationProperties.SetName(button, label);
        return button;
    }

    /// <summary>
    /// Copies the field before Hide clears it, so the handler still gets the selection; with no
    /// selection the handler is not called.
    /// </summary>
    private void Raise(Action<CapturedSelection>? handler)
    {
        var captured = _selection;
        Hide();
        if (captured != null)
        {
            handler?.Invoke(captured);
        }
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Clicking the toolbar must not activate it, so the source window keeps
        // focus and its selection.
        if (msg == NativeMethods.WM_MOUSEACTIVATE)
        {
            handled = true;
            return (IntPtr)NativeMethods.MA_NOACTIVATE;
        }

        return IntPtr.Zero;
    }

    public void ShowAt(CapturedSelection captured)
    {
        _selection = captured;
        // Save is offered only for word selections; collapsing it for other capture methods also
        // narrows the measured width.
        _save.Visibility = captured.Method == CaptureMethod.WordSelection ? Visibility.Visible : Visibility.Collapsed;
        // An unbounded measure gives the content's natural size even if the window was never
        // shown. Width and height are then scaled to physical pixels to match the selection's
        // screen coordinates.
        _window.Measure(new LogicalSize(double.PositiveInfinity, double.PositiveInfinity));
        var width = _window.DesiredSize.Width * _dpi.DpiScaleX;
        var height = _window.DesiredSize.Height * _dpi.DpiScaleY;
        double x, y;
        // The last rectangle is where a multi-line selection ends, so the toolbar sits after the
        // final line.
        var lastRect = captured.Rects.Count > 0 ? (ScreenRect?)captured.Rects[captured.Rects.Count - 1] : null;
        if (lastRect is { } r && r.Height > 0 && r.Width > 0)
        {
            // Right-aligns the toolbar with the rectangle's right edge. For example, X=100 and
            // W=300 with a 250-wide toolbar give x=150.
            x = Math.Min(r.X + r.Width - width, WorkRight() - width);
            y = r.Y + r.Height + 6;
            // The toolbar flips above the rectangle when placing it below would pass the bottom of
            // the virtual screen.
            if (y + height > WorkBottom())
            {
                y = r.Y - height - 6;
            }
        }
        else
        {
            // With no rectangle, or one of zero size, the toolbar is offset down and right from
            // the anchor point.
            x = captured.Anchor.X + 8;
            y = captured.Anchor.Y + 14;
            if (y + height > WorkBottom())
            {
                y = captured.Anchor.Y - height - 10;
            }
        }

        // The top clamp comes last, so if flipping above goes off the top, the toolbar is pulled
        // down and may overlap the selection.
        x = Math.Max(WorkLeft(), Math.Min(x, WorkRight() - width));
        y = Math.Max(WorkTop(), y);
        // Screen-geometry APIs return physical pixels; Left/Top are device
        // independent DIPs.
        _window.Left = x / _dpi.DpiScaleX;
        _window.Top = y / _dpi.DpiScaleY;
        if (!_window.IsVisible)
        {
            _window.Show();
        }

        // Stop followed by Start restarts the full interval on every show.
        _hideTimer.Stop();
        _hideTimer.Start();
    }

    // Bounds of the whole virtual screen: on a multi-monitor desktop its origin
    // can be negative when a monitor is placed left of / above the primary one.
    private static int WorkLeft() => NativeMethods.GetSystemMetrics(NativeMethods.SM_XVIRTUALSCREEN);
    private static int WorkTop() => NativeMethods.GetSystemMetrics(NativeMethods.SM_YVIRTUALSCREEN);
    private static int WorkRight() => WorkLeft() + NativeMethods.GetSystemMetrics(NativeMethods.SM_CXVIRTUALSCREEN);
    private static int WorkBottom() => WorkTop() + NativeMethods.GetSystemMetrics(NativeMethods.SM_CYVIRTUALSCREEN);

    public void Hide()
    {
        // Clearing the selection ensures that no later Raise hands an old selection to a handler.
        _selection = null;
        _hideTimer.Stop();
        if (_window.IsVisible)
        {
            _window.Hide();
        }
    }

    private bool IsMouseOver()
    {
        try
        {
            // The position is relative to the window in DIPs and is compared with its actual size;
            // any exception counts as not over.
            var p = Mouse.GetPosition(_window);
            return p.X >= 0 && p.Y >= 0 && p.X <= _window.ActualWidth && p.Y <= _window.ActualHeight;
        }
        catch { return false; }
    }

    /// <summary>
    /// Scales the window's DIP bounds by the stored DPI to compare them with a physical point.
    /// Edges count as inside, and a hidden toolbar contains no point.
    /// </summary>
    public bool ContainsPhysical(CorePoint p)
    {
        if (!_window.IsVisible)
        {
            return false;
        }

        var left = _window.Left * _dpi.DpiScaleX;
        var top = _window.Top * _dpi.DpiScaleY;
        var right = left + _window.ActualWidth * _dpi.DpiScaleX;
        var bottom = top + _window.ActualHeight * _dpi.DpiScaleY;
        return p.X >= left && p.X <= right && p.Y >= top && p.Y <= bottom;
    }

    public void RefreshTheme() => FtTheme.Refresh();

    // Eagerly realize the window HANDLE WITHOUT showing it, so the first
    // Show() no longer pays the window-creation cost. The window is
    // borderless and no-activate, so this never steals focus.
    public void Prewarm()
    {
        new WindowInteropHelper(_window).EnsureHandle();
    }

    /// <summary>
    /// Stops the timer before closing the window; a closed WPF window cannot be shown again.
    /// </summary>
    public void Dispose()
    {
        _hideTimer.Stop();
        _window.Close();
    }
}
