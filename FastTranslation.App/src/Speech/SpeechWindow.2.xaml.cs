/*
 * Shows live subtitles for a speech session in a draggable window and keeps time and character
 * totals across pauses. The window does not drive capture itself: its buttons raise StopRequested,
 * PauseRequested or ResumeRequested, and the owner answers by calling BeginSession, ResumeSession,
 * PauseSession or EndSession. Those calls set the _running and _paused flags that decide what each
 * button does next. CommitCounters folds each round's time and usage into running totals when the
 * round pauses or ends, and ShowLine keeps at most one row per sentence id.
 */
using System.Windows;
using System.Windows.Input;
using FastTranslation.Core.Speech;
using FastTranslation.Platform.Windows;

namespace FastTranslation.App.Speech;

/// <summary>实时语音字幕窗口：显示时置于光标所在屏幕的底部，原文可切换显示；
/// 同一句的更新就地替换，新句追加在末尾，超过上限时裁掉最早的句子。
/// 采集中可暂停或结束；暂停后点「继续」重新起一轮采集。</summary>
public sealed partial class SpeechWindow : Window
{
    /// <summary>
    /// Rows are immutable, so an update replaces the row in the collection and the bound template
    /// refreshes.
    /// </summary>
    public sealed record SpeechLineRow(
        int SentenceId,
        string Source,
        string Target,
        bool ShowSource,
        bool IsFinal,
        bool IsUntranslated)
    {
        public static SpeechLineRow From(SpeechTranscriptLine line, bool showSource) => new(
            line.SentenceId,
            line.Source,
            line.Target,
            showSource,
            line.IsFinal,
            line.IsUntranslated);

        // 供字幕模板绑定的可见性/透明度。
        public Visibility SourceVisibility => ShowSource && Source.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        public Visibility TargetVisibility => string.IsNullOrWhiteSpace(Target) ? Visibility.Collapsed : Visibility.Visible;

        public Visibility UntranslatedVisibility => IsUntranslated ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Sentences that are not final are dimmed to 0.55 until their final version arrives.
        /// </summary>
        public double FinalOpacity => IsFinal ? 1.0 : 0.55;
    }

    private readonly System.Collections.ObjectModel.ObservableCollection<SpeechLineRow> _lines = new();
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    /// <summary>
    /// Start of the current round; it is read only while _running is true.
    /// </summary>
    private DateTimeOffset _startedAt = DateTimeOffset.Now;

    // 计时只数实际采集的时间：暂停时停表，继续时接着累加。
    private TimeSpan _countedElapsed = TimeSpan.Zero;
    /// <summary>
    /// Characters from earlier rounds of the current session, added in by CommitCounters on pause
    /// or end.
    /// </summary>
    private long _countedUsageChars;
    private long _sessionUsageChars; // 当前一轮会话内累计（每条 usage 帧是整轮的累计值）
    private bool _running;
    private bool _paused;

    public SpeechWindow()
    {
        InitializeComponent();
        LineList.ItemsSource = _lines;
        // Ticks only refresh the displayed clock; elapsed time comes from timestamps, so a late
        // tick cannot make the count drift.
        _timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        _timer.Tick += (_, _) => UpdateElapsed();
        // Placed once content has rendered, when ActualWidth and ActualHeight hold real sizes.
        ContentRendered += (_, _) => PlaceAtBottom();
    }

    /// <summary>新开一次语音会话：清空字幕，计时/计费归零。</summary>
    public void BeginSession()
    {
        _lines.Clear();
        _countedElapsed = TimeSpan.Zero;
        _countedUsageChars = 0;
        UsageText.Text = "";
        StartCounting();
    }

    /// <summary>继续上一次暂停的会话：保留字幕与已用字符，接着累加。</summary>
    public void ResumeSession() => StartCounting();

    private void StartCounting()
    {
        _running = true;
        _paused = false;
        // Usage frames are cumulative per round, so each new round starts from zero while earlier
        // rounds stay in _countedUsageChars.
        _sessionUsageChars = 0;
        _startedAt = DateTimeOffset.Now;
        LiveDot.Fill = (System.Windows.Media.Brush)FindResource("BrandBrush");
        StateText.Text = "语音翻译 · 采集中";
        StopButton.Content = "结束";
        PauseButton.Content = "暂停";
        PauseButton.IsEnabled = true;
        _timer.Start();
        UpdateElapsed();
        Show();
        Activate();
    }

    /// <summary>暂停：停止计时、保留字幕（继续会话时接着追加）。</summary>
    public void PauseSession()
    {
        // Committed while _running is still true so the time of the round just paused is added.
        CommitCounters();
        _running = false;
        _paused = true;
        _timer.Stop();
        LiveDot.Fill = (System.Windows.Media.Brush)FindResource("TextMutedBrush");
        StateText.Text = "已暂停，字幕保留；点「继续」重开一轮采集（每轮最少按 5 秒计费）";
        PauseButton.Content = "继续";
        StopButton.Content = "关闭";
        UpdateElapsed();
    }

    /// <summary>显示窗口但不抢焦点。</summary>
    public void ShowWithoutActivation()
    {
        // The previous ShowActivated value is restored after the call.
        var showActivated = ShowActivated;
        ShowActivated = false;
        Show();
        ShowActivated = showActivated;
    }

    /// <summary>结束本次会话：字幕保留，可回看或清空。</summary>
    public void EndSession(string? error, int dropped = 0)
    {
        // After a pause _running is already false, so only usage is committed here and the paused
        // time is not counted twice.
        CommitCounters();
        _running = false;
        _paused = false;
        _timer.Stop();
        LiveDot.Fill = (System.Windows.Media.Brush)FindResource("TextMutedBrush");
        StateText.Text = !string.IsNullOrEmpty(error)
            ? error
            : dropped > 0 ? $"已结束（{dropped} 句因处理不过来被丢弃）" : "已结束";
        StopButton.Content = "关闭";
        PauseButton.IsEnabled = false;
        PauseButton.Content = "暂停";
        UsageText.Text = "";
        UpdateElapsed();
    }

    private void CommitCounters()
    {
        if (_running)
        {
            // For example, with 30 s already counted and the round started 12 s ago, the total
            // becomes 42 s.
            _countedElapsed += DateTimeOffset.Now - _startedAt;
        }

        _countedUsageChars += _sessionUsageChars;
        _sessionUsageChars = 0;
    }

    public void ShowLine(SpeechTranscriptLine line, bool showSource, int maxSentences)
    {
        // A linear search, kept short because the list is capped at maxSentences.
        var existing = FindLine(line.SentenceId);
        if (existing >= 0)
        {
            _lines[existing] = SpeechLineRow.From(line, showSource);
        }
        else
        {
            _lines.Add(SpeechLineRow.From(line, showSource));
            // Trimming happens only when a row is added; with a limit of 3, a fourth sentence
            // removes the oldest row, and a limit of 0 or less leaves the list empty.
            while (_lines.Count > maxSentences)
            {
                _lines.RemoveAt(0);
            }
        }

        LineScroll.ScrollToEnd();
    }

    public void SetUsage(long chars)
    {
        // Replaces rather than adds: with 120 earlier characters, a frame of 30 shows 150, and the
        // next frame of 45 shows 165, not 195.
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
        // A total of 95 s shows 01:35 and 3725 s shows 1:02:05; the clock is blank once the
        // session has ended.
        ElapsedText.Text = _running || _paused ? elapsed.ToString(elapsed.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss") : "";
    }

    private void PlaceAtBottom()
    {
        // Centres the window on the work area of the monitor under the cursor, 80 units above its
        // bottom; at a scale of 1.5, a 600-wide window is 900 physical pixels wide and the gap is
        // 120.
        var placement = MonitorWorkArea.ForPoint(WindowsSelectionCapture.CurrentCursorPoint());
        var physicalWidth = ActualWidth * placement.ScaleX;
        var physicalHeight = ActualHeight * placement.ScaleY;
        var x = placement.WorkPhysical.X + (int)Math.Max(0, (placement.WorkPhysical.Width - physicalWidth) / 2);
        var y = placement.WorkPhysical.Y + placement.WorkPhysical.Height - (int)physicalHeight - (int)(80 * placement.ScaleY);
        if (MonitorWorkArea.SetPhysicalPosition(this, x, y))
        {
            return;
        }

        // Fallback in WPF units when positioning in physical pixels fails.
        Left = placement.Left + Math.Max(0, (placement.Width - ActualWidth) / 2);
        Top = placement.Bottom - ActualHeight - 80;
    }

    public event Action? StopRequested;
    public event Action? PauseRequested;
    public event Action? ResumeRequested;

    public bool IsPaused => _paused;

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        // While capturing, Stop only asks the owner to end the session; otherwise it closes the
        // window.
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
        // The same button resumes when paused and pauses when running; after the session ends it
        // does nothing.
        if (_paused)
        {
            ResumeRequested?.Invoke();
        }
        else if (_running)
        {
            PauseRequested?.Invoke();
        }
    }

    /// <summary>
    /// Removes the rows only; time and usage totals are untouched.
    /// </summary>
    private void Clear_Click(object sender, RoutedEventArgs e) => _lines.Clear();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
