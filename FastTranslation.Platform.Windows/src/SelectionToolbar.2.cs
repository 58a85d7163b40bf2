/*
 * Shows a small borderless, topmost, non-activating window of three buttons beside a text
 * selection and turns each click into an event carrying the selection anchor. Positions are
 * computed in physical pixels and converted to window coordinates with a DPI scale. That scale is
 * measured only when the window handle is created, so calling Prewarm before the first ShowAt
 * makes it the real one rather than 1.0. Each ShowAt stores the anchor, moves or shows the window
 * and restarts an 8-second timer. The timer, a button click or a Hide call hides the window again,
 * and Dispose closes it.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using FastTranslation.Core;

namespace FastTranslation.Platform.Windows;

/// <summary>
/// 选词工具条：WPF 无激活、置顶、几何随 DPI/主题资源走。
/// 悬浮条定位在选区物理坐标的右下方，空闲 8 秒后隐退（鼠标停在条上时顺延）。
///
/// 三个动作（复制/翻译/截图翻译）只经事件交给调用方处理，本类不自建截图或选词读取流程。
/// </summary>
public sealed class SelectionToolbar : IDisposable
{
    /// <summary>
    /// One window is reused for every showing; it is hidden rather than closed until Dispose.
    /// </summary>
    private readonly Window _window;
    private readonly DispatcherTimer _hideTimer;
    /// <summary>用户点了 toolbar 的「复制」，参数为选区锚点。</summary>
    public event Action<ScreenPoint>? CopyClicked;
    /// <summary>用户点了 toolbar 的「翻译」，参数为选区锚点。</summary>
    public event Action<ScreenPoint>? TranslateClicked;

    /// <summary>
    /// Raised by the screenshot button with the stored anchor, like the other two events.
    /// </summary>
    public event Action<ScreenPoint>? ScreenshotClicked;

    /// <summary>本窗口实测 DPI（OnSourceInitialized 采一次；窗口构建期 DpiScale{1,1} 是假值，不能猜显示器）。</summary>
    private DpiScale _dpi = new(1.0, 1.0);

    /// <summary>
    /// Creates WPF objects and a DispatcherTimer, so it must run on a thread with a WPF dispatcher,
    /// and the timer ticks on that thread.
    /// </summary>
    public SelectionToolbar()
    {
        var copyButton = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    FtTheme.Icon(FtTheme.Icons.Copy, FtTheme.Keys.TextSecondary),
                    new TextBlock
                    {
                        Text = "复制",
                        FontSize = 12,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(5, 0, 0, 0)
                    }.Bind(TextBlock.ForegroundProperty, FtTheme.Keys.TextPrimary)
                }
            },
            Style = FtTheme.PillGhost(),
            Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(0)
        };
        // Each button goes through Raise, which hides the toolbar before it invokes the
        // subscriber.
        copyButton.Click += (_, _) => Raise(CopyClicked);

        var translateButton = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    FtTheme.Icon(FtTheme.Icons.Bolt, FtTheme.Keys.Brand),
                    new TextBlock
                    {
                        Text = "翻译",
                        FontSize = 12,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(5, 0, 0, 0)
                    }.Bind(TextBlock.ForegroundProperty, FtTheme.Keys.TextPrimary)
                }
            },
            Style = FtTheme.PillGhost(),
            Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(0, 0, 0, 0)
        };
        translateButton.Click += (_, _) => Raise(TranslateClicked);

        var screenshotButton = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    FtTheme.Icon(FtTheme.Icons.Viewfinder, FtTheme.Keys.TextSecondary),
                    new TextBlock
                    {
                        Text = "截图翻译",
                        FontSize = 12,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(5, 0, 0, 0)
                    }.Bind(TextBlock.ForegroundProperty, FtTheme.Keys.TextPrimary)
                }
            },
            Style = FtTheme.PillGhost(),
            Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(0)
        };
        screenshotButton.Click += (_, _) => Raise(ScreenshotClicked);
        // The button content is a panel, so accessibility clients get these names instead of
        // deriving one from the content.
        AutomationProperties.SetName(copyButton, "复制");
        AutomationProperties.SetName(translateButton, "翻译");
        AutomationProperties.SetName(screenshotButton, "截图翻译");

        var divider = new Rectangle
        {
            Width = 1,
            Height = 16,
            Margin = new Thickness(2, 0, 2, 0),
            VerticalAlignment = VerticalAlignment.Center
        }.Bind(Shape.FillProperty, FtTheme.Keys.Hair);
        // AllowsTransparency lets the rounded Border show without square window corners, and WPF
        // requires WindowStyle.None for it. ShowActivated false keeps Show from activating the
        // toolbar.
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
            Content = new Border
            {
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { copyButton, divider, translateButton, screenshotButton }
                },
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(4)
            }.Bind(Border.BackgroundProperty, FtTheme.Keys.Surface).Bind(Border.BorderBrushProperty, FtTheme.Keys.Hair)
        };
        // Without this merge, the keys used by the buttons' Bind and DynamicResource setters would
        // not resolve inside this window.
        FtTheme.Attach(_window);
        _window.SourceInitialized += (_, _) =>
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(_window).Handle;
            var style = NativeMethods.GetWindowLong(hwnd, -20);
            // Reads the existing extended style and ORs three more bits into it, so bits already
            // set on the window are kept.
            NativeMethods.SetWindowLong(hwnd, -20, style | 0x08000000 | 0x00000080 | 0x00000008);
            // FromHwnd can return null, and in that case the activation hook is not installed.
            System.Windows.Interop.HwndSource.FromHwnd(hwnd)?.AddHook(WndProc);
            // _dpi is assigned only here, so moving later to a monitor with a different scale does
            // not change it.
            _dpi = VisualTreeHelper.GetDpi(_window);
        };
        _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        _hideTimer.Tick += (_, _) =>
        {
            // While the pointer is over the bar, Stop followed by Start restarts the full 8-second
            // interval instead of hiding.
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

    private void Raise(Action<ScreenPoint>? handler)
    {
        // Anchor is read before Hide. The handler runs only when it is subscribed and ShowAt has
        // stored an anchor; otherwise the click just logs and hides the bar.
        var anchor = Anchor;
        WindowsSelectionCapture.Diag(
            $"toolbar button clicked, handler={(handler is null ? "NULL" : "wired")} anchor={anchor?.X},{anchor?.Y}");
        Hide();
        if (handler is not null && anchor is { } p) handler(p);
    }
    /// <summary>
    /// Set by each ShowAt and not cleared by Hide, so it keeps the anchor of the last selection.
    /// </summary>
    public ScreenPoint? Anchor { get; private set; }

    /// <summary>拦截 WM_MOUSEACTIVATE 并返回 MA_NOACTIVATE：点击工具条不抢走前台窗口的焦点。</summary>
    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_MOUSEACTIVATE) { handled = true; return NativeMethods.MA_NOACTIVATE; }
        // Every other message is left unhandled so default processing continues.
        return IntPtr.Zero;
    }

    public void ShowAt(CapturedSelection captured)
    {
        Anchor = captured.Anchor;
        // Window.Width/Height 是 DIP；划词锚点用物理像素。
        _window.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Measuring with unbounded size gives the content size in DIPs, and scaling turns it into
        // pixels. For example, 240 by 36 DIP at scale 1.5 becomes 360 by 54 pixels.
        var physicalWidth = _window.DesiredSize.Width * _dpi.DpiScaleX;
        var physicalHeight = _window.DesiredSize.Height * _dpi.DpiScaleY;
        double x;
        double y;
        // The last rect is used only when it has positive size. An empty Rects or a zero-size last
        // rect falls back to placing the bar by the anchor point.
        if (captured.Rects.LastOrDefault() is { Height: > 0, Width: > 0 } rect)
        {
            // 条右缘对齐最后一段选区右缘、置于其下方 6px；下方越界则移到选区上方。
            x = Math.Min(rect.X + rect.Width - physicalWidth, WorkRight() - physicalWidth);
            // With x set that way, a last rect at X 100 and width 300 with a 360-pixel bar gives x
            // = 40, so both right edges meet at 400. The top then sits 6 pixels below the rect.
            y = rect.Y + rect.Height + 6;
            if (y + physicalHeight > WorkBottom()) y = rect.Y - physicalHeight - 6;
        }
        else
        {
            // The fallback offsets the bar 8 pixels right of and 14 below the anchor. It flips to
            // 10 pixels above the anchor when the bar would cross the bottom.
            x = captured.Anchor.X + 8;
            y = captured.Anchor.Y + 14;
            if (y + physicalHeight > WorkBottom()) y = captured.Anchor.Y - physicalHeight - 10;
        }
        // Max is applied last, so a bar wider than the virtual screen keeps its left edge on
        // screen. y is clamped only against the top.
        x = Math.Max(WorkLeft(), Math.Min(x, WorkRight() - physicalWidth));
        y = Math.Max(WorkTop(), y);
        // Converted back to DIPs for Left and Top; for example, physical x 600 at scale 1.5 gives
        // Left 400.
        _window.Left = x / _dpi.DpiScaleX;
        _window.Top = y / _dpi.DpiScaleY;
        if (!_window.IsVisible) _window.Show();
        _hideTimer.Stop();
        _hideTimer.Start();
    }

    /// <summary>虚拟屏幕边界（物理像素，覆盖所有显示器），用于把工具条夹在屏幕范围内。</summary>
    private static int WorkLeft() => NativeMethods.GetSystemMetrics(NativeMethods.SM_XVIRTUALSCREEN);
    private static int WorkTop() => NativeMethods.GetSystemMetrics(NativeMethods.SM_YVIRTUALSCREEN);
    /// <summary>
    /// Right and bottom are origin plus extent; for example, left -1920 with width 3840 gives right
    /// 1920.
    /// </summary>
    private static int WorkRight() => WorkLeft() + NativeMethods.GetSystemMetrics(NativeMethods.SM_CXVIRTUALSCREEN);
    private static int WorkBottom() => WorkTop() + NativeMethods.GetSystemMetrics(NativeMethods.SM_CYVIRTUALSCREEN);

    public void Hide()
    {
        _hideTimer.Stop();
        if (_window.IsVisible) _window.Hide();
    }

    private bool IsMouseOver()
    {
        try
        {
            // The position is relative to the window in DIPs, matching ActualWidth and
            // ActualHeight. Any exception counts as not over, which lets the timer hide the bar.
            var position = Mouse.GetPosition(_window);
            return position.X >= 0 && position.Y >= 0 && position.X <= _window.ActualWidth && position.Y <= _window.ActualHeight;
        }
        catch { return false; }
    }

    public bool ContainsPhysical(ScreenPoint p)
    {
        if (!_window.IsVisible) return false;
        // Left and Top are DIPs, scaled with the same _dpi that ShowAt used, so this test matches
        // how the bar was placed. Points on the edges count as inside.
        var left = _window.Left * _dpi.DpiScaleX;
        var top = _window.Top * _dpi.DpiScaleY;
        var right = left + _window.ActualWidth * _dpi.DpiScaleX;  // ActualWidth 是 DIP：换物理右下边界。
        var bottom = top + _window.ActualHeight * _dpi.DpiScaleY;
        return p.X >= left && p.X <= right && p.Y >= top && p.Y <= bottom;
    }

    /// <summary>换肤后刷新共享主题资源，工具条经资源引用随之换色。</summary>
    public void RefreshTheme() => FtTheme.Refresh();

    /// <summary>启动预热：提前创建窗口句柄而不显示，把 WPF 句柄/视觉树/资源查找开销前移到启动期。</summary>
    public void Prewarm() => new System.Windows.Interop.WindowInteropHelper(_window).EnsureHandle();

    /// <summary>
    /// After Close the window cannot be shown again, so ShowAt must not follow Dispose.
    /// </summary>
    public void Dispose()
    {
        _hideTimer.Stop();
        _window.Close();
    }
}
