/*
 * Builds and drives a borderless, topmost WPF card that does not take focus and shows a
 * selection's translation or dictionary entry next to the selection. Callers first use
 * ShowLoading, which shows the spinner and disables copy. They then use ShowResult to fill in the
 * translated text or the dictionary panel, or ShowNotice for a short message that hides itself
 * after 2.5 seconds. ShowAt turns the selection rectangle or cursor point into a physical position
 * inside the monitor work area and remembers it so that notices can reuse it. The buttons only
 * raise events: subscribers do the actual copy, replace, insert and save work, and MarkSaved shows
 * a finished save.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Shapes;
using FastTranslation.Core;
using FastTranslation.Core.Lexicon;
using Point = System.Windows.Point;

namespace FastTranslation.Platform.Windows;

/// <summary>浮层结果卡。</summary>
/// <remarks>
/// 视觉/交互：
///  - 无边框不抢焦点、圆角描边；锚定在选区下方，无选区时靠近光标。
///  - 加载中：虚线旋转环，结果到达时停止。
/// 单词结果区（Core `DictionaryEntry`）：
///  - 有词典结果时整块替换为词典卡（音标 + 词性释义 + 变形/词表），否则正常显示翻译文本——一张卡统一呈现。
/// </remarks>
public sealed class ResultCardWindow : IDisposable
{
    /// <summary>
    /// Win32 extended-style index and flags. They are ORed into the window's existing extended
    /// style once its handle exists (see SourceInitialized below).
    /// </summary>
    private const int GwlExStyle = -20;
    private const int WsExNoActivate = 0x08000000;
    private const int WsExToolWindow = 0x00000080;
    private const int WsExTopmost = 0x00000008;

    /// <summary>
    /// The window and the controls below are created once in the constructor and reused for every
    /// loading, result and notice state. Each Show method resets the visibility and text it relies
    /// on.
    /// </summary>
    private readonly Window _window;
    private readonly TextBlock _sourceBlock;
    private readonly TextBlock _targetBlock;
    private readonly TextBlock _statusBlock;
    private readonly TextBlock _directionBlock;
    private readonly Button _copyButton;
    private readonly Button _replaceButton;
    private readonly Button _insertButton;
    private readonly Button _saveButton;
    private readonly Button _closeButton;
    private readonly Ellipse _spinner;
    private readonly DockPanel _header;
    private readonly DockPanel _footer;

    /// <summary>
    /// Parameterless events raised by the footer buttons. The card itself copies, replaces, inserts
    /// or saves nothing; it only reports the click.
    /// </summary>
    public event Action? CopyRequested;
    public event Action? ReplaceRequested;
    public event Action? InsertRequested;
    public event Action? SaveRequested;

    // 加载旋转环：虚线描边 + RotateTransform。
    private readonly System.Windows.Media.RotateTransform _spinnerRotate = new();

    // 短暂提示（如「请先选中文字」）自动消失，避免遗留成一张永久错误卡。
    private readonly System.Windows.Threading.DispatcherTimer _noticeTimer = new() { Interval = TimeSpan.FromSeconds(2.5) };

    public ResultCardWindow()
    {
        // Source preview is at most 54 DIPs tall and trimmed with an ellipsis, so a long selection
        // cannot push the translation down.
        _sourceBlock = FtTheme.Bind(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            MaxHeight = 54,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Top,
        }, TextBlock.ForegroundProperty, "FtTextSecondaryBrush");

        _targetBlock = FtTheme.Bind(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            LineHeight = 22,
        }, TextBlock.ForegroundProperty, "FtTextPrimaryBrush");

        _statusBlock = FtTheme.Bind(new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        }, TextBlock.ForegroundProperty, "FtTextMutedBrush");

        // Direction label is docked right in the header and capped at 220 DIPs, so it cannot crowd
        // out the source preview.
        _directionBlock = FtTheme.Bind(new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
            MaxWidth = 220,
            Margin = new Thickness(0, 0, 8, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        }, TextBlock.ForegroundProperty, "FtTextMutedBrush");
        DockPanel.SetDock(_directionBlock, Dock.Right);

        // 词典结果区（单词释义）：有词典条目时替换下方目标文本显示；音标 + 逐词性释义。
        _dictionaryPanel = new StackPanel { Visibility = Visibility.Collapsed };

        // Dashed ring (6 on, 2.5 off) rotated about its centre through _spinnerRotate, so it reads
        // as a spinner. It stays collapsed until StartSpinner.
        var spinner = new Ellipse
        {
            Width = 14,
            Height = 14,
            StrokeThickness = 2,
            StrokeDashArray = new System.Windows.Media.DoubleCollection { 6, 2.5 },
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 1, 8, 0),
            RenderTransform = _spinnerRotate,
            RenderTransformOrigin = new Point(0.5, 0.5),
        };
        _spinner = FtTheme.Bind(spinner, Shape.StrokeProperty, "FtBrandBrush");

        // Copy's enabled state changes per state: ShowLoading and ShowNotice disable it, and
        // ShowResult enables it only for a successful result.
        _copyButton = ActionButton("复制", FtTheme.Primary());
        _copyButton.Click += (_, _) => CopyRequested?.Invoke();

        _replaceButton = ActionButton("替换原文", FtTheme.Ghost());
        _replaceButton.Click += (_, _) => ReplaceRequested?.Invoke();

        _insertButton = ActionButton("插入译文", FtTheme.Ghost());
        _insertButton.Click += (_, _) => InsertRequested?.Invoke();

        _saveButton = ActionButton("保存", FtTheme.Ghost());
        _saveButton.Click += (_, _) => SaveRequested?.Invoke();

        _closeButton = new Button
        {
            Content = "✕",
            Style = FtTheme.RoundGhost(),
            FontSize = 11,
            Width = 24,
            Height = 24,
            Padding = new Thickness(0),
        };
        // Close only hides the window, so the same instance serves the next translation.
        _closeButton.Click += (_, _) => Hide();

        // 布局：头部条 + 内容区 + 底部操作区三段纵向排列；长译文由译文 ScrollViewer 自身滚动。
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        _header = header;
        DockPanel.SetDock(_closeButton, Dock.Right);
        _closeButton.Margin = new Thickness(10, -4, -4, 0);
        header.Children.Add(_closeButton);
        header.Children.Add(_directionBlock);
        // DockPanel gives its last child the leftover space. Close and direction dock right first,
        // then the source preview takes the remaining width, so reordering these adds changes the
        // layout.
        header.Children.Add(_sourceBlock);

        // 译文区：左侧加载旋转环 + 右侧译文；整页可滚动，避免长译文撑爆卡片。
        var targetRow = new Grid();
        targetRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        targetRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Spinner sits in the auto-width column, so while collapsed it takes no space and the text
        // starts at the left edge.
        targetRow.Children.Add(_spinner);
        Grid.SetColumn(_spinner, 0);
        targetRow.Children.Add(_targetBlock);
        Grid.SetColumn(_targetBlock, 1);
        // Caps the translation at 300 DIPs high with vertical scrolling only. Horizontal scrolling
        // is disabled so text wraps to the card width.
        var targetScroll = new ScrollViewer
        {
            Content = targetRow,
            MaxHeight = 300,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
            Padding = new Thickness(0, 0, 6, 0),
        };
        // 内容区：译文滚动区 + 词典卡（二者互斥显示）。
        var contentStack = new StackPanel();
        contentStack.Children.Add(targetScroll);
        contentStack.Children.Add(_dictionaryPanel);

        // Added in the order save, insert, replace, copy, so the primary copy button ends up
        // rightmost.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(_saveButton);
        actions.Children.Add(_insertButton);
        actions.Children.Add(_replaceButton);
        actions.Children.Add(_copyButton);

        var footer = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        footer.Children.Add(actions);
        // Status text is added last, so it fills the footer width left over by the action row.
        footer.Children.Add(_statusBlock);
        _footer = footer;

        // 头部、内容区、底部依次纵向排列。
        var content = new StackPanel();
        content.Children.Add(header);
        content.Children.Add(contentStack);
        content.Children.Add(footer);

        // 卡片外壳：圆角 Border，背景与描边画刷经 FtTheme 绑定主题。
        var shell = FtTheme.Bind(FtTheme.Bind(new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18, 16, 18, 16),
            Child = content,
        }, Border.BackgroundProperty, "FtSurfaceBrush"), Border.BorderBrushProperty, "FtHairStrongBrush");

        // 无边框窗口失去原生标题栏后无法拖动——内容区按住左键可整窗拖动。
        shell.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove throws unless the left button is actually down, hence the ButtonState check
            // before calling it.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed && _window is not null)
                _window.DragMove();
        };

        // WPF allows AllowsTransparency only together with WindowStyle.None. ShowActivated false
        // keeps Show from taking focus when the card first appears.
        _window = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            // 高度由内容决定，宽度固定在上下限之间。
            SizeToContent = SizeToContent.Height,
            Width = 420,
            MinWidth = 280,
            MaxWidth = 480,
            FontFamily = FtTheme.UiFont,
            Content = shell,
        };
        FtTheme.Attach(_window);

        // 不激活的置顶工具窗口：点击卡片不会抢走原程序的焦点。
        _window.SourceInitialized += (_, _) =>
        {
            // SourceInitialized runs once the HWND exists, the earliest point where native styles
            // can be changed. Existing extended-style bits are kept and the three flags are ORed
            // in.
            var hwnd = new System.Windows.Interop.WindowInteropHelper(_window).Handle;
            var exStyle = NativeMethods.GetWindowLong(hwnd, GwlExStyle);
            NativeMethods.SetWindowLong(hwnd, GwlExStyle, exStyle | WsExNoActivate | WsExToolWindow | WsExTopmost);
            // The hook routes window messages through WndProc, which refuses activation on mouse
            // clicks.
            System.Windows.Interop.HwndSource.FromHwnd(hwnd)?.AddHook(WndProc);
        };

        // Tick handlers run in subscription order. This one stops the one-shot timer and hides the
        // card; the next one restores the copy button that ShowNotice hid.
        _noticeTimer.Tick += (_, _) =>
        {
            _noticeTimer.Stop();
            Hide();
        };

        // 提示收起后恢复复制按钮，供下一次结果使用。
        _noticeTimer.Tick += (_, _) =>
        {
            _copyButton.IsEnabled = true;
            _copyButton.Visibility = Visibility.Visible;
        };
    }

    /// <summary>
    /// Shared look for the footer buttons. The label is also set as the UI Automation name, so
    /// assistive tools read the same text.
    /// </summary>
    private static Button ActionButton(string text, System.Windows.Style style)
    {
        var button = new Button { Content = text, Style = style, Padding = new Thickness(13, 7, 13, 7), Margin = new Thickness(0, 0, 8, 0) };
        AutomationProperties.SetName(button, text);
        return button;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Answering WM_MOUSEACTIVATE with MA_NOACTIVATE tells Windows not to activate the window
        // on click, so focus stays in the application the text came from. Other messages return
        // zero with handled left false, so WPF processes them normally.
        if (msg == NativeMethods.WM_MOUSEACTIVATE)
        {
            handled = true;
            return (IntPtr)NativeMethods.MA_NOACTIVATE;
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Starts an endless 0→360° rotation every 0.8 s. Calling it again replaces the running
    /// animation instead of stacking a second one.
    /// </summary>
    private void StartSpinner()
    {
        _spinner.Visibility = Visibility.Visible;
        _spinnerRotate.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty,
            new System.Windows.Media.Animation.DoubleAnimation { From = 0, To = 360, Duration = TimeSpan.FromSeconds(0.8), RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
    }

    private void StopSpinner()
    {
        // Passing null removes the animation from Angle, which stops the rotation; the ring is
        // then collapsed.
        _spinnerRotate.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
        _spinner.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Resets the card from any earlier notice, result or saved state before showing the preview.
    /// The notice timer is stopped so it cannot hide the card mid-translation, and copy stays
    /// disabled until ShowResult decides.
    /// </summary>
    public void ShowLoading(string previewText, CapturedSelection selection)
    {
        _noticeTimer.Stop();
        _copyButton.Visibility = Visibility.Visible;
        RestoreFullChrome();
        _dictionaryPanel.Visibility = Visibility.Collapsed;
        _targetBlock.Visibility = Visibility.Visible;
        _sourceBlock.Text = TrimForDisplay(previewText, 120);
        _targetBlock.Text = "正在翻译…";
        _targetBlock.SetResourceReference(TextBlock.ForegroundProperty, "FtTextSecondaryBrush");
        _directionBlock.Text = string.Empty;
        _statusBlock.Text = string.Empty;
        _replaceButton.Visibility = Visibility.Collapsed;
        _insertButton.Visibility = Visibility.Collapsed;
        _saveButton.Visibility = Visibility.Collapsed;
        _copyButton.IsEnabled = false;
        StartSpinner();
        // Uses the first selection rectangle when there is one; an empty Rects list passes null,
        // and ShowAt falls back to the anchor.
        ShowAt(selection.Anchor, selection.Rects.Count > 0 ? selection.Rects[0] : null);
    }

    /// <summary>
    /// Unlike ShowLoading, this repositions only when the card is hidden, so a card already placed
    /// by ShowLoading or dragged by the user stays where it is.
    /// </summary>
    public void ShowResult(TranslationResult result, CapturedSelection selection, string? direction = null)
    {
        _noticeTimer.Stop();
        _copyButton.Visibility = Visibility.Visible;
        StopSpinner();
        RestoreFullChrome();
        // 失败时复制无意义（没有译文可复制）——一并禁用，避免反馈和实际结果脱钩。
        _copyButton.IsEnabled = result.Succeeded;
        // Clears the label and disabled state that MarkSaved may have left from the previous
        // result. Save is offered only for successful results.
        _saveButton.Content = "保存";
        _saveButton.IsEnabled = true;
        _saveButton.Visibility = result.Succeeded ? Visibility.Visible : Visibility.Collapsed;
        _sourceBlock.Text = TrimForDisplay(result.RequestText, 160);
        _dictionaryPanel.Visibility = Visibility.Collapsed;
        _targetBlock.Visibility = Visibility.Visible;

        if (result.Succeeded)
        {
            _targetBlock.SetResourceReference(TextBlock.ForegroundProperty, "FtTextPrimaryBrush");
            // The dictionary view needs at least one sense. A missing entry, or one with an empty
            // Senses list, falls back to the plain translated text.
            if (result.Dictionary is { Senses.Count: > 0 } dictionary)
            {
                // 词典能力：单词/短语类输入有词典条目时显示音标 + 释义，否则正常显示译文。
                RenderDictionary(dictionary);
                _dictionaryPanel.Visibility = Visibility.Visible;
                _targetBlock.Visibility = Visibility.Collapsed;
            }
            else
            {
                _targetBlock.Text = result.TranslatedText;
            }

            _directionBlock.Text = direction ?? string.Empty;
            _statusBlock.Text = StatusLine(result);
            // 选区不可写时替换与插入没有目标，只保留复制与保存。
            var writable = selection.IsWritable;
            _replaceButton.Visibility = writable ? Visibility.Visible : Visibility.Collapsed;
            _insertButton.Visibility = writable ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            _targetBlock.SetResourceReference(TextBlock.ForegroundProperty, "FtDangerBrush");
            // Shows the error in the danger colour in place of a translation, with "翻译失败" when
            // Error or its message is null.
            _targetBlock.Text = result.Error?.Message ?? "翻译失败";
            _directionBlock.Text = string.Empty;
            _statusBlock.Text = string.Empty;
            _replaceButton.Visibility = Visibility.Collapsed;
            _insertButton.Visibility = Visibility.Collapsed;
        }

        // 卡片未显示时按选区重新定位并显示。
        if (!_window.IsVisible)
            ShowAt(selection.Anchor, selection.Rects.Count > 0 ? selection.Rects[0] : null);
    }

    public void ShowAt(ScreenPoint anchor, ScreenRect? selectionRect)
    {
        // A (0,0) anchor with no rectangle is treated as no position at all and replaced by the
        // current cursor point.
        if (anchor.X == 0 && anchor.Y == 0 && selectionRect is null)
            anchor = WindowsSelectionCapture.CurrentCursorPoint();

        var placement = MonitorWorkArea.ForPoint(anchor);
        var work = placement.WorkPhysical;

        // 有选区就放在选区下方左对齐，否则放在光标右下方。
        var cardWidthPx = (int)Math.Round(_window.Width * placement.ScaleX);
        // All placement math is in physical pixels: the 420-DIP width is scaled by the monitor
        // factor, e.g. 420 × 1.5 = 630 px.
        int cardLeft;
        int cardTop;
        // A rectangle with zero height counts as no selection. Example: rect X=100, Y=200,
        // Height=20 gives left 100, top 230; cursor (500, 300) with no rectangle gives (520, 320).
        if (selectionRect is { Height: > 0 } rect)
        {
            cardLeft = rect.X;
            cardTop = rect.Y + rect.Height + 10;
        }
        else
        {
            cardLeft = anchor.X + 20;
            cardTop = anchor.Y + 20;
        }

        // Keeps the card's full width on screen: with work X=0, Width=1920 and a 630 px card, left
        // is clamped to 0..1290. The Max keeps the range from inverting when the card is wider
        // than the work area.
        cardLeft = Math.Clamp(cardLeft, work.X, Math.Max(work.X, work.X + work.Width - cardWidthPx));
        // 按估计高度预防卡片越出工作区底部。
        var estimatedHeight = (int)Math.Round(160 * placement.ScaleY);
        // The real height is unknown before layout, so 160 DIPs (scaled) is the guess; if that
        // crosses the bottom, the card is lifted to 180 DIPs above it. At scale 1.5 with work
        // bottom 1040 and top 900: 900 + 240 > 1040, so top becomes 1040 − 270 = 770.
        if (cardTop + estimatedHeight > work.Y + work.Height)
            cardTop = work.Y + work.Height - (int)Math.Round(180 * placement.ScaleY);
        // Never above the work area's top edge, even on very short monitors.
        cardTop = Math.Max(work.Y, cardTop);

        // Remembered so that ShowNotice can reappear at the same place after the card was hidden.
        _lastAnchor = anchor;
        _lastRect = selectionRect;
        _hasPosition = true;
        // Left and Top are in device-independent units, so physical pixels are divided by the
        // scale. The physical position is set again after Show.
        _window.Left = cardLeft / placement.ScaleX;
        _window.Top = cardTop / placement.ScaleY;

        if (!_window.IsVisible)
            _window.Show();

        MonitorWorkArea.SetPhysicalPosition(_window, cardLeft, cardTop);

        // 布局完成后按实际窗口高度再纠偏一次，保证卡片底部不出工作区。
        _window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(_window).Handle;
            // Runs at Loaded priority, after layout, using the captured work, cardLeft and
            // cardTop. If the handle or rectangle cannot be read, the estimated position stands.
            if (hwnd == IntPtr.Zero || !NativeMethods.GetWindowRect(hwnd, out var rectNow))
                return;

            // Example: a window bottom of 1100 against a work bottom of 1040 gives overflow 60, so
            // the top moves up 60 px, but never above work.Y.
            var overflow = rectNow.Bottom - (work.Y + work.Height);
            if (overflow <= 0)
                return;

            MonitorWorkArea.SetPhysicalPosition(_window, cardLeft, Math.Max(work.Y, cardTop - overflow));
        }));
        _window.Topmost = true;
    }

    /// <summary>
    /// Last placement passed to ShowAt. _hasPosition becomes true on the first ShowAt and is never
    /// cleared.
    /// </summary>
    private ScreenPoint _lastAnchor;
    private ScreenRect? _lastRect;
    private bool _hasPosition;

    /// <summary>可见卡片左上角的物理坐标；卡片未显示时为 null（保存成功的提示借此接替卡片的位置）。</summary>
    public ScreenPoint? VisibleResultOrigin
    {
        get
        {
            // Reads the live native rectangle, so the value reflects drags and the post-layout
            // correction. It is also null when the handle or rectangle cannot be read.
            if (!_window.IsVisible) return null;
            var hwnd = new System.Windows.Interop.WindowInteropHelper(_window).Handle;
            return hwnd != IntPtr.Zero && NativeMethods.GetWindowRect(hwnd, out var rect)
                ? new ScreenPoint(rect.Left, rect.Top)
                : null;
        }
    }

    /// <summary>物理坐标点是否命中卡片可见区（窗口外点击判关）。</summary>
    public bool ContainsPhysical(ScreenPoint p)
    {
        // A hidden card contains no point; the edges of a visible card count as inside.
        if (!_window.IsVisible) return false;
        var hwnd = new System.Windows.Interop.WindowInteropHelper(_window).Handle;
        return hwnd != IntPtr.Zero && NativeMethods.GetWindowRect(hwnd, out var rect) &&
               p.X >= rect.Left && p.X <= rect.Right && p.Y >= rect.Top && p.Y <= rect.Bottom;
    }

    /// <summary>临时提示（加载/校验类消息）：复用当前位置，定时自动收起。</summary>
    public void ShowNotice(string message)
    {
        // Collapses the source line and the header and footer margins so only the message shows.
        // ShowLoading and ShowResult undo this through RestoreFullChrome.
        StopSpinner();
        _sourceBlock.Text = string.Empty;
        _sourceBlock.Visibility = Visibility.Collapsed;
        _header.Margin = default;
        _footer.Margin = default;
        _dictionaryPanel.Visibility = Visibility.Collapsed;
        _targetBlock.Visibility = Visibility.Visible;
        _targetBlock.SetResourceReference(TextBlock.ForegroundProperty, "FtNoticeBrush");
        _targetBlock.Text = message;
        _directionBlock.Text = string.Empty;
        _statusBlock.Text = string.Empty;
        _copyButton.IsEnabled = false;
        _copyButton.Visibility = Visibility.Collapsed;
        _replaceButton.Visibility = Visibility.Collapsed;
        _insertButton.Visibility = Visibility.Collapsed;
        _saveButton.Visibility = Visibility.Collapsed;
        // Moves only a hidden card: it reuses the last ShowAt position, or the cursor if the card
        // was never placed.
        if (!_window.IsVisible)
            ShowAt(_hasPosition ? _lastAnchor : WindowsSelectionCapture.CurrentCursorPoint(), _lastRect);
        // Stop then Start restarts the 2.5-second countdown, so a second notice gets its full
        // time.
        _noticeTimer.Stop();
        _noticeTimer.Start();
    }

    public void Hide()
    {
        // The spinner is stopped even when the window is already hidden, so no animation keeps
        // running on a card that isn't visible.
        StopSpinner();
        if (_window.IsVisible)
            _window.Hide();
    }

    /// <summary>提示态会收起原文行与头尾间距，恢复为完整态时必须还原，避免再次展示看起来像空框。</summary>
    private void RestoreFullChrome()
    {
        _sourceBlock.Visibility = Visibility.Visible;
        // These margins must match the ones set in the constructor; change both together.
        _header.Margin = new Thickness(0, 0, 0, 8);
        _footer.Margin = new Thickness(0, 14, 0, 0);
    }

    /// <summary>保存成功后把按钮标成已保存（禁用，避免重复保存）。</summary>
    public void MarkSaved()
    {
        // Stays in effect until the next ShowResult restores the label and re-enables the button.
        _saveButton.Content = "已保存";
        _saveButton.IsEnabled = false;
    }

    private readonly StackPanel _dictionaryPanel;

    /// <summary>单词释义渲染（Core <see cref="DictionaryEntry"/>）：音标独占一行（次级文字色），
    /// 最多 4 个词性各占一行，释义以分号串联最多 6 项。副信息（变形/词表）统一置底。
    /// 列布局（词性列 38 + 释义列）保证各行纵向对齐。</summary>
    private void RenderDictionary(DictionaryEntry entry)
    {
        // Cleared first because the panel is rebuilt for every dictionary result.
        _dictionaryPanel.Children.Clear();
        if (!string.IsNullOrWhiteSpace(entry.Phonetic))
        {
            _dictionaryPanel.Children.Add(FtTheme.Bind(new TextBlock
            {
                Text = entry.Phonetic,
                FontSize = 12,
                Margin = new Thickness(0, -2, 0, 6),
            }, TextBlock.ForegroundProperty, "FtTextSecondaryBrush"));
        }
        foreach (var sense in entry.Senses.Take(4))
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var pos = FtTheme.Bind(new TextBlock
            {
                Text = sense.PartOfSpeech.Length == 0 ? "·" : sense.PartOfSpeech,
                FontSize = 12,
                FontStyle = FontStyles.Italic,
                Margin = new Thickness(0, 2, 8, 0),
                VerticalAlignment = VerticalAlignment.Top,
            }, TextBlock.ForegroundProperty, "FtBrandBrush");

            var defs = FtTheme.Bind(new TextBlock
            {
                Text = string.Join("；", sense.Definitions.Take(6)),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 20,
            }, TextBlock.ForegroundProperty, "FtTextPrimaryBrush");
            Grid.SetColumn(defs, 1);

            row.Children.Add(pos);
            row.Children.Add(defs);
            _dictionaryPanel.Children.Add(row);
        }

        // 副信息：变形、词表标签合并为一行置底，避免散落到每个词性段后面。
        var extras = new List<string>();
        // Forms are capped at four while all tags are listed. The groups share one wrapped line
        // separated by four spaces, and the line is left out when both are empty.
        if (entry.Forms.Count > 0) extras.Add("变形 " + string.Join(" · ", entry.Forms.Take(4)));
        if (entry.Tags.Count > 0) extras.Add("词表 " + string.Join(" · ", entry.Tags));
        if (extras.Count > 0)
        {
            _dictionaryPanel.Children.Add(FtTheme.Bind(new TextBlock
            {
                Text = string.Join("    ", extras),
                FontSize = 11,
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            }, TextBlock.ForegroundProperty, "FtTextMutedBrush"));
        }
    }

    /// <summary>状态行：在「模型+耗时（+缓存标识）」之后追加 token 用量与回退/约束提示（不阻塞译文）。</summary>
    internal static string StatusLine(TranslationResult result)
    {
        // Example: model m, 420 ms, served from cache, 135 total tokens gives "m · 420ms · 缓存 ·
        // 135 tokens"; a non-blank Notice is appended last.
        var status = $"{result.Model} · {result.ElapsedMs}ms{(result.FromCache ? " · 缓存" : "")}";
        if (result.Usage is { } usage)
            status += $" · {usage.TotalTokens} tokens";
        if (!string.IsNullOrWhiteSpace(result.Notice))
            status += " · " + result.Notice;
        return status;
    }

    private static string TrimForDisplay(string text, int max)
    {
        // Cuts at max characters and adds an ellipsis, so a 200-character request with max 160
        // becomes 161 characters; shorter text is returned unchanged.
        if (text.Length <= max) return text;
        return text[..max] + "…";
    }

    /// <summary>启动时预热：强制生成结果窗口句柄，避免首次显示时的惰性初始化开销。</summary>
    public void Prewarm()
    {
        // 触发句柄惰性创建（窗口样式与 WndProc 钩子都在此时设置）。
        new System.Windows.Interop.WindowInteropHelper(_window).EnsureHandle();
    }

    /// <summary>主题切换后刷新卡片画刷，确保颜色立即同步。</summary>
    public void RefreshTheme()
    {
        // Every brush on the card is set by theme resource key, so the shared FtTheme refresh is
        // all the card needs.
        FtTheme.Refresh();
    }

    public void Dispose()
    {
        // A closed WPF Window cannot be shown again, so after this the card instance is finished.
        _window.Close();
    }
}
