/*
 * Shows a caption strip of recent speech-translation lines, keyed by sentence id, and tracks
 * elapsed time and character usage across pause/resume rounds. Host code drives it in order:
 * PrepareSession, BeginSession when capture starts, ShowLine and SetUsage as results arrive, then
 * PauseSession/ResumeSession and finally EndSession. The window itself only raises events for user
 * actions and leaves the decisions to the host. Each counter is split into a committed total plus
 * a current-round value, and CommitCounters folds the round in. A caption row being selected is
 * not replaced while selected; its update waits in _pendingLine until RefreshAfterSelection
 * applies it, and trimming spares that row.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FastTranslation.Core;
using FastTranslation.Core.Speech;
using FastTranslation.Platform.Windows;

namespace FastTranslation.App.Speech;

/// <summary>
/// 语音翻译的底部字幕条：气泡式最近 N 句滚动列表。
/// 用时按墙钟累计，暂停期间不计时。
/// </summary>
public sealed partial class SpeechWindow : Window
{
    // 窗口底边离工作区底边 80px 逻辑像素
    private const double BottomInset = 80d;

    /// <summary>
    /// Oldest line sits at index 0, so TrimLines removes from the front.
    /// </summary>
    private readonly ObservableCollection<SpeechLineRow> _lines = new();
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Holds at most one deferred replacement: the row object still shown and selected, and its
    /// newest version. A later update for the same selected row overwrites it.
    /// </summary>
    private (SpeechLineRow OldRow, SpeechLineRow NewRow)? _pendingLine;
    private int _maxSentences;

    /// <summary>
    /// _countedElapsed and _countedUsageChars total the finished rounds, while _startedAt and
    /// _sessionUsageChars describe only the round in progress.
    /// </summary>
    private DateTimeOffset _startedAt = DateTimeOffset.Now;
    private TimeSpan _countedElapsed = TimeSpan.Zero;
    private long _countedUsageChars;
    private long _sessionUsageChars;
    /// <summary>
    /// Added to incoming sentence ids so a resumed round's numbering continues after the kept
    /// lines. For example, with a max id of 7, an incoming id 1 shows as 8.
    /// </summary>
    private int _sentenceIdOffset;
    private bool _running;
    private bool _paused;

    public SpeechWindow()
    {
        InitializeComponent();
        LineList.ItemsSource = _lines;
        // The tick only refreshes the display. Elapsed time is always recomputed from the wall
        // clock, so late ticks cause no drift.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => UpdateElapsed();
    }

    /// <summary>准备阶段：状态点变灰、暂停与重新开始按钮禁用，采集开始后由 BeginSession 解锁。</summary>
    public void PrepareSession()
    {
        LiveDot.Fill = (Brush)FindResource("TextMutedBrush");
        StateText.Text = "正在准备语音会话…";
        SetStopButtonRunning(false);
        PauseButton.IsEnabled = false;
        RestartButton.IsEnabled = false;
        if (!IsVisible)
        {
            ShowWithoutActivation();
        }
    }

    /// <summary>准备失败后保持窗口打开，便于重试。</summary>
    public void ReportPreparationFailure(string error)
    {
        StateText.Text = error;
        // After a failed resume (still paused), the button now reading 继续 stays enabled for a
        // retry. Otherwise Restart is shown and enabled instead.
        PauseButton.IsEnabled = _paused;
        RestartButton.IsEnabled = !_paused;
        RestartButton.Visibility = _paused ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>采集起算：清空上一次事件流，重置计数器。</summary>
    public void BeginSession()
    {
        ClearLines();
        _sentenceIdOffset = 0;
        _countedElapsed = TimeSpan.Zero;
        _countedUsageChars = 0;
        UsageText.Text = "";
        StartCounting();
    }

    /// <summary>暂停后继续开启下一轮采集；已有字幕保留，新句子编号接在其后。</summary>
    public void ResumeSession()
    {
        // Uses the max stored id, not the count, because trimming drops old rows. Stored ids
        // already include earlier offsets, so offsets build up across several resumes.
        _sentenceIdOffset = _lines.Count == 0 ? 0 : _lines.Max(row => row.SentenceId);
        StartCounting();
    }

    private void StartCounting()
    {
        _running = true;
        _paused = false;
        // Reset because SetUsage receives the current round's running total and assigns it rather
        // than adding.
        _sessionUsageChars = 0;
        _startedAt = DateTimeOffset.Now;
        LiveDot.Fill = (Brush)FindResource("BrandBrush");
        StateText.Text = "语音翻译 · 采集中";
        SetStopButtonRunning(true);
        PauseButton.Content = "暂停";
        PauseButton.IsEnabled = true;
        RestartButton.Visibility = Visibility.Collapsed;
        _timer.Start();
        // Refreshes at once so the clock does not wait for the first one-second tick.
        UpdateElapsed();
        if (!IsVisible)
        {
            ShowWithoutActivation();
        }
    }

    /// <summary>暂停本轮采集但保留字幕。</summary>
    public void PauseSession()
    {
        // Must run while _running is still true, since CommitCounters only adds elapsed time for a
        // running round.
        CommitCounters();
        _running = false;
        _paused = true;
        _timer.Stop();
        LiveDot.Fill = (Brush)FindResource("TextMutedBrush");
        StateText.Text = $"已暂停，字幕保留；点「继续」重开一轮采集（每轮最少按 {SpeechQuotaGate.MinBilledSeconds} 秒计费）";
        PauseButton.Content = "继续";
        SetStopButtonRunning(false);
        UpdateElapsed();
    }

    /// <summary>
    /// 显示但不激活：字幕条不抢焦点；显示后还原 ShowActivated。
    /// </summary>
    public void ShowWithoutActivation()
    {
        var helper = new System.Windows.Interop.WindowInteropHelper(this);
        // A zero handle means the window has never been shown.
        if (helper.Handle == IntPtr.Zero)
        {
            // 首次显示前提前建句柄并定位，避免无边框窗口在系统默认位置闪一下
            helper.EnsureHandle();
            PlaceAtBottom();
        }
        var previousShowActivated = ShowActivated;
        ShowActivated = false;
        Show();
        ShowActivated = previousShowActivated;
    }

    public void EndSession(string? error, int dropped = 0)
    {
        // Lines are kept after ending. An error message takes precedence over the dropped-sentence
        // count.
        CommitCounters();
        _running = false;
        _paused = false;
        _timer.Stop();
        LiveDot.Fill = (Brush)FindResource("TextMutedBrush");
        StateText.Text = !string.IsNullOrEmpty(error)
            ? error
            : dropped > 0 ? $"已结束（{dropped} 句因处理不过来被丢弃）" : "已结束";
        SetStopButtonRunning(false);
        PauseButton.IsEnabled = false;
        PauseButton.Content = "暂停";
        RestartButton.Visibility = Visibility.Visible;
        RestartButton.IsEnabled = true;
        UsageText.Text = "";
        UpdateElapsed();
    }

    /// <summary>把进行中的一轮计入总量：累计用时与已用字符数。</summary>
    private void CommitCounters()
    {
        if (_running)
        {
            _countedElapsed += DateTimeOffset.Now - _startedAt;
        }

        _countedUsageChars += _sessionUsageChars;
        _sessionUsageChars = 0;
    }

    public void ShowLine(SpeechTranscriptLine line, bool showSource, int maxSentences)
    {
        // The offset is applied before lookup so FindLine compares against stored ids in the same
        // numbering.
        line = line with { SentenceId = line.SentenceId + _sentenceIdOffset };
        _maxSentences = maxSentences;
        // 正被选中的那行推迟到选择结束再换，避免选区随替换丢失；其余行照常替换。
        var selected = SelectedCaption();
        // Applies any earlier deferred row whose selection has since ended before handling this
        // update.
        FlushPendingLine(selected);

        var existing = FindLine(line.SentenceId);
        var newRow = SpeechLineRow.From(line, showSource);
        // Auto-scrolls only when nothing is selected and the view is within 1 px of the bottom.
        // This is checked before the new row changes the scroll height.
        var atBottom = selected == null && LineScroll.VerticalOffset >= LineScroll.ScrollableHeight - 1;

        if (existing < 0)
        {
            _lines.Add(newRow);
        }
        else if (ReferenceEquals(_lines[existing], selected))
        {
            // The selected row stays in place so its selection survives. Only the newest text is
            // parked.
            _pendingLine = (_lines[existing], newRow);
        }
        else
        {
            _lines[existing] = newRow;
        }

        TrimLines(selected);
        if (atBottom)
        {
            LineScroll.ScrollToEnd();
        }
    }

    public void SetUsage(long chars)
    {
        // With 1200 committed characters, SetUsage(300) shows 1500.
        _sessionUsageChars = chars;
        var total = _countedUsageChars + _sessionUsageChars;
        UsageText.Text = total > 0 ? $"已用 {total} 字符" : "";
    }

    private int FindLine(int sentenceId)
    {
        for (var index = 0; index < _lines.Count; index++)
        {
            if (_lines[index].SentenceId == sentenceId)
            {
                return index;
            }
        }

        return -1;
    }

    private void UpdateElapsed()
    {
        var elapsed = _running
            ? _countedElapsed + (DateTimeOffset.Now - _startedAt)
            : _countedElapsed;
        // For example, 3725 s formats as "1:02:05" and 125 s as "02:05". After EndSession the text
        // is empty.
        ElapsedText.Text = _running || _paused ? elapsed.ToString(elapsed.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss") : "";
    }

    /// <summary>底部水平居中：按鼠标所在显示器的工作区定位，逻辑尺寸换算成物理像素。</summary>
    private void PlaceAtBottom()
    {
        var placement = MonitorWorkArea.ForPoint(WindowsSelectionCapture.CurrentCursorPoint());
        // Width and Height are logical units, scaled to physical pixels. BottomInset is counted in
        // the height, so the window's bottom sits 80 logical px above the work-area bottom.
        var windowWidth = Width * placement.ScaleX;
        var windowHeight = (Height + BottomInset) * placement.ScaleY;
        var left = placement.WorkPhysical.X + (int)Math.Max(0d, (placement.WorkPhysical.Width - windowWidth) / 2d);
        // At scale 1.5 with Height 200, (200+80)*1.5 = 420 physical px, so top = work Y + work
        // height − 420. Max clamps this to the work-area top when the window is taller.
        var top = placement.WorkPhysical.Y + Math.Max(0, placement.WorkPhysical.Height - (int)windowHeight);
        MonitorWorkArea.SetPhysicalPosition(this, left, top);
    }

    /// <summary>当前正拖选/选词的那行（有焦点且有选区或正被鼠标捕获的字幕框所对应的行）。</summary>
    private SpeechLineRow? SelectedCaption()
    {
        // Mouse capture covers a drag that has started but has not selected anything yet.
        if (Keyboard.FocusedElement is TextBox box
            && box.DataContext is SpeechLineRow row
            && (box.SelectionLength > 0 || box.IsMouseCaptureWithin))
        {
            return row;
        }

        return null;
    }

    /// <summary>把选择期间暂存的那行刷进 _lines；对应的句子已经不在窗口里时直接丢弃。</summary>
    private void FlushPendingLine(SpeechLineRow? selected)
    {
        // Nothing happens when nothing is pending or the old row is still selected, so the
        // deferral continues.
        if (_pendingLine is not var (oldRow, newRow) || ReferenceEquals(oldRow, selected))
        {
            return;
        }

        _pendingLine = null;
        var index = FindLine(oldRow.SentenceId);
        // If the row was trimmed, cleared or already replaced, the parked update is dropped.
        if (index >= 0 && ReferenceEquals(_lines[index], oldRow))
        {
            _lines[index] = newRow;
        }
    }

    /// <summary>复查越界行：选中的那行始终保留（最坏情况允许临时越界），其余的从最旧一条开始裁掉。</summary>
    private void TrimLines(SpeechLineRow? selected)
    {
        // With a max of 3 and [A(selected),B,C,D], the loop breaks and leaves 4 rows. With
        // [A(selected),B,C,D,E], B is removed, then the loop breaks.
        while (_lines.Count > _maxSentences)
        {
            if (!ReferenceEquals(_lines[0], selected))
            {
                _lines.RemoveAt(0);
                continue;
            }

            if (_lines.Count - 1 <= _maxSentences)
            {
                break; // 越界的那一行正被选着
            }

            _lines.RemoveAt(1);
        }
    }

    /// <summary>鼠标松开：把选中文本提交查词，再刷新暂存的行。</summary>
    private void Caption_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is TextBox box)
        {
            // The mouse-up point becomes the screen anchor passed with the selected text.
            RequestSelection(box, e.GetPosition(box));
        }

        RefreshAfterSelection();
    }

    /// <summary>
    /// 键盘选词（Shift+方向键/Home/End/翻页键、Ctrl+A）停下来后触发一次。
    /// 挂在每个字幕框自己身上；只认会改选区的按键组合，不然每次按键都会触发一次查词。
    /// </summary>
    private void Caption_KeyUp(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box)
        {
            return;
        }

        var modifiers = Keyboard.Modifiers;
        var changedSelection =
            (modifiers.HasFlag(ModifierKeys.Shift)
             && e.Key is Key.PageUp or Key.PageDown or Key.End or Key.Home or Key.Left or Key.Up or Key.Right or Key.Down)
            || (e.Key == Key.A && modifiers.HasFlag(ModifierKeys.Control));
        if (!changedSelection)
        {
            return;
        }

        // Anchors at the caret's bottom-left corner, or at the box's bottom-left when the caret
        // rect is empty.
        var caretRect = box.GetRectFromCharacterIndex(box.CaretIndex);
        RequestSelection(
            box,
            caretRect.IsEmpty ? new Point(0, box.ActualHeight) : caretRect.BottomLeft);
    }

    private void RequestSelection(TextBox caption, Point position)
    {
        // Whitespace-only selections raise no request.
        var text = caption.SelectedText.Trim();
        if (text.Length == 0)
        {
            return;
        }

        // The screen point is truncated to integers for ScreenPoint.
        var screen = caption.PointToScreen(position);
        SelectionRequested?.Invoke(text, new ScreenPoint((int)screen.X, (int)screen.Y));
    }

    /// <summary>选区被清空时立即刷新被挡着的行，不必等下一句结果回来。</summary>
    private void Caption_SelectionChanged(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox { SelectionLength: 0 })
        {
            RefreshAfterSelection();
        }
    }

    private void Caption_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        RefreshAfterSelection();
    }

    /// <summary>选择结束后释放暂存的行并补做裁剪；没有暂存且未越界时直接跳过。</summary>
    private void RefreshAfterSelection()
    {
        // Skips the dispatcher round-trip when there is nothing to flush and the list is within
        // the limit.
        if (_pendingLine == null && _lines.Count <= _maxSentences)
        {
            return;
        }

        // 延后执行，等焦点与选区稳定后再确认是哪一行仍被选着。
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            var selected = SelectedCaption();
            FlushPendingLine(selected);
            TrimLines(selected);
        });
    }

    private void ClearLines()
    {
        // Dropping the pending entry keeps a stale replacement from being applied after the list
        // is emptied.
        _pendingLine = null;
        _lines.Clear();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        // While running, stopping is left to the host. Otherwise the button reads 关闭 and closes
        // the window.
        if (_running)
        {
            StopRequested?.Invoke();
        }
        else
        {
            Close();
        }
    }

    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        // The same button resumes when paused, pauses when running, and does nothing otherwise.
        if (_paused)
        {
            ResumeRequested?.Invoke();
        }
        else if (_running)
        {
            PauseRequested?.Invoke();
        }
    }

    private void Restart_Click(object sender, RoutedEventArgs e)
    {
        RestartRequested?.Invoke();
    }

    private void SetStopButtonRunning(bool running)
    {
        StopButton.Content = running ? "结束" : "关闭";
        // Looking up typeof(Button) yields the implicit default button style.
        StopButton.Style = (Style)FindResource(running ? "PrimaryButton" : typeof(Button));
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        ClearLines();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    public event Action<string, ScreenPoint>? SelectionRequested;
    public event Action? StopRequested;
    public event Action? PauseRequested;
    public event Action? ResumeRequested;
    public event Action? RestartRequested;

    public bool IsPaused => _paused;

    public sealed record SpeechLineRow(int SentenceId, string Source, string Target, bool ShowSource, bool IsFinal, bool IsUntranslated)
    {
        public static SpeechLineRow From(SpeechTranscriptLine line, bool showSource)
        {
            return new SpeechLineRow(line.SentenceId, line.Source, line.Target, showSource, line.IsFinal, line.IsUntranslated);
        }

        /// <summary>
        /// The source shows only when enabled and non-empty. The target hides when it is only
        /// whitespace.
        /// </summary>
        public Visibility SourceVisibility => ShowSource && Source.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility TargetVisibility => string.IsNullOrWhiteSpace(Target) ? Visibility.Collapsed : Visibility.Visible;

        public Visibility UntranslatedVisibility => IsUntranslated ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Non-final rows render dimmed at 0.55 opacity.
        /// </summary>
        public double FinalOpacity => IsFinal ? 1d : 0.55d;
    }
}
