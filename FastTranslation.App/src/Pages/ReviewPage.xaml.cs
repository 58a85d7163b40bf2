/*
 * Lets a signed-in user pick due notes from the account's review queue, then steps through them
 * one card at a time: show the source text, reveal the answer, then grade it through the account
 * coordinator or skip it. Loading hooks account changes and the host window's keys, and Reload
 * either re-renders the current card, shows the finished panel, or fetches the pick list. Start
 * builds a ReviewSession from the checked rows. Grading is guarded by _grading and by comparing
 * the captured session after the await. QueueSettled is raised after successful grades and when a
 * round ends.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FastTranslation.Core.Account;
using FastTranslation.Core.Notes;

namespace FastTranslation.App.Pages;

public partial class ReviewPage : UserControl
{
    /// <summary>
    /// Holds the wire string of the grade being submitted, or an empty string when none is.
    /// SetGradeEnabled clears it whenever the grade buttons are enabled or disabled.
    /// </summary>
    public static readonly DependencyProperty SelectedGradeProperty =
        DependencyProperty.Register("SelectedGrade", typeof(string), typeof(ReviewPage),
            new PropertyMetadata(string.Empty));

    public string SelectedGrade
    {
        get => (string)GetValue(SelectedGradeProperty);
        private set => SetValue(SelectedGradeProperty, value);
    }

    public event Action? NotesRequested;

    /// <summary>
    /// Raised after each successful grade, even one that lands after its round ended, and by
    /// ShowDone and End_Click. Grading the last card therefore raises it twice: once in GradeAsync
    /// and once in ShowDone.
    /// </summary>
    public event Action? QueueSettled;

    /// <summary>
    /// Passed with QueueLimit to ReviewQueueAsync; how the coordinator applies them is decided
    /// there.
    /// </summary>
    private const int NewLimit = 20;
    private const int QueueLimit = 50;

    private readonly AccountCoordinator _account;
    /// <summary>
    /// Bound to PickList; the checked rows decide what Start_Click puts in the session.
    /// </summary>
    private readonly ObservableCollection<ReviewPickItem> _picks = [];
    /// <summary>
    /// Null while picking; set by Start_Click and kept after the round finishes, so Reload can
    /// still show the done panel.
    /// </summary>
    private ReviewSession? _session;
    /// <summary>
    /// Grading is refused until the current card is revealed; RenderCard resets this for each card.
    /// </summary>
    private bool _revealed;
    /// <summary>
    /// True while a grade request is awaited; it blocks a second grade, Skip, and the digit and
    /// skip keys.
    /// </summary>
    private bool _grading;
    /// <summary>
    /// Set while UpdatePickState writes SelectAll.IsChecked, so check handlers reached by that
    /// write return early.
    /// </summary>
    private bool _syncingPicks;
    private bool _subscribed;
    /// <summary>
    /// Cleared on unload, so a later load hooks the keys of whatever window then hosts the page.
    /// </summary>
    private Window? _host;
    /// <summary>
    /// Only the first load calls Reload. Account changes while the page is unloaded are dropped by
    /// OnAccountChanged, so returning to the page shows the old list.
    /// </summary>
    private bool _loaded;

    public ReviewPage(AccountCoordinator account)
    {
        InitializeComponent();
        _account = account;
        PickList.ItemsSource = _picks;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private bool InSession => _session is { IsFinished: false };

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!_subscribed)
        {
            _account.Changed += OnAccountChanged;
            _subscribed = true;
        }
        // GetWindow can return null before the page sits in a window; the keys then stay unhooked
        // until a later load finds one.
        if (_host is null && Window.GetWindow(this) is { } window)
        {
            _host = window;
            window.PreviewKeyDown += OnHostPreviewKeyDown;
        }
        if (_loaded)
            return;
        _loaded = true;
        Reload();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_host is not null)
        {
            _host.PreviewKeyDown -= OnHostPreviewKeyDown;
            _host = null;
        }
    }

    /// <summary>
    /// BeginInvoke queues the work on the UI thread. Reloading is skipped mid-round so an open card
    /// is not replaced.
    /// </summary>
    private void OnAccountChanged() => Dispatcher.BeginInvoke(() =>
    {
        if (IsLoaded && !InSession)
            Reload();
    });

    // -- loading ------------------------------------------------------------

    public void Reload()
    {
        // During a round this only re-renders the current card, which hides its answer again.
        if (InSession)
        {
            RenderCard();
            return;
        }
        // A finished round keeps its done panel only while the session view is visible; otherwise
        // the pick list is fetched again.
        if (_session is { IsFinished: true } && SessionHost.Visibility == Visibility.Visible)
        {
            ShowDone();
            return;
        }
        _ = LoadPicksAsync();
    }

    private async Task LoadPicksAsync()
    {
        if (_account.Session is null)
        {
            ShowPickMessage("登录后就能复习存下来的单词和句子。");
            return;
        }
        ShowPickMessage("正在加载…");

        // The queue is requested relative to the start of the local day.
        var startOfDay = ReviewSchedule.StartOfLocalDay(DateTimeOffset.Now);
        var result = await _account.ReviewQueueAsync(startOfDay, NewLimit, QueueLimit);
        if (!result.Succeeded)
        {
            ShowPickMessage(EmptyMessage(result.Error));
            return;
        }

        var queue = result.Value;
        // Rows are rebuilt from queue.All, and each new row starts checked.
        _picks.Clear();
        foreach (var note in queue.All)
            _picks.Add(new ReviewPickItem(note));
        // ShowPick clears _session and hides PickEmpty, so the empty-queue message must be set
        // after it.
        ShowPick();
        if (_picks.Count == 0)
            ShowPickMessage("今天没有到期的内容。新存的单词和句子到期后会出现在这里。");
    }

    private void ShowPick()
    {
        PickHost.Visibility = Visibility.Visible;
        SessionHost.Visibility = Visibility.Collapsed;
        DonePanel.Visibility = Visibility.Collapsed;
        PickEmpty.Visibility = Visibility.Collapsed;
        _session = null;
        UpdatePickState();
    }

    private void ShowPickMessage(string message)
    {
        // Clearing the rows first makes the hint and counter render empty beside the message.
        _picks.Clear();
        ShowPick();
        PickEmpty.Text = message;
        PickEmpty.Visibility = Visibility.Visible;
        UpdatePickState();
    }

    private void UpdatePickState()
    {
        // With 3 of 5 rows checked, the label reads 3 / 5, Start shows 3, and SelectAll is
        // unchecked.
        var chosen = _picks.Count(p => p.IsChecked);
        PickHint.Text = _picks.Count == 0 ? string.Empty : "勾选今天要看的内容，再点开始复习";
        CountLabel.Text = _picks.Count == 0 ? string.Empty : $"已选 {chosen} / {_picks.Count} 条";

        StartButton.IsEnabled = chosen > 0;
        StartButton.Content = chosen > 0 ? $"开始复习（{chosen}）" : "开始复习";

        _syncingPicks = true;
        try
        {
            // Checked only when the list is non-empty and every row is checked.
            SelectAll.IsChecked = _picks.Count > 0 && chosen == _picks.Count;
        }
        finally
        {
            _syncingPicks = false;
        }
    }

    private void Pick_Checked(object sender, RoutedEventArgs e)
    {
        if (_syncingPicks)
            return;
        UpdatePickState();
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        if (_syncingPicks)
            return;
        // By the time Click fires the box has already toggled; its new state goes to every row,
        // and an indeterminate null counts as false.
        var value = SelectAll.IsChecked == true;
        foreach (var pick in _picks)
            pick.IsChecked = value;
        UpdatePickState();
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        // Checked notes keep their list order in the session.
        var chosen = _picks.Where(p => p.IsChecked).Select(p => p.Note).ToList();
        if (chosen.Count == 0)
            return;

        _session = new ReviewSession(chosen);
        PickHost.Visibility = Visibility.Collapsed;
        SessionHost.Visibility = Visibility.Visible;
        DonePanel.Visibility = Visibility.Collapsed;
        RenderCard();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => _ = LoadPicksAsync();

    // -- card ---------------------------------------------------------------

    private void RenderCard()
    {
        // With no current card, whether the session is missing or exhausted, the done panel is
        // shown instead.
        var note = _session?.Current;
        if (note is null)
        {
            ShowDone();
            return;
        }

        DonePanel.Visibility = Visibility.Collapsed;
        CardHost.Visibility = Visibility.Visible;
        GradeBar.Visibility = Visibility.Visible;
        SkipButton.Visibility = Visibility.Visible;
        SessionHint.Visibility = Visibility.Visible;

        _revealed = false;
        // Phrases get a larger font than other note kinds.
        PromptText.FontSize = note.Kind == NoteKind.Phrase ? 30 : 21;
        PromptText.Text = note.SourceText;

        AnswerPanel.Visibility = Visibility.Collapsed;
        RevealMask.Visibility = Visibility.Visible;
        StatusText.Visibility = Visibility.Collapsed;

        // Completed is zero-based: with 2 done of 10, this reads 3 / 10.
        ProgressText.Text = $"第 {_session!.Completed + 1} / {_session.Total} 条";
        CountLabel.Text = $"今日复习 · {_session.Total} 条";

        SetGradeEnabled(false);
        // Each label shows the interval that grade would give, computed from the note's current
        // stage.
        RefreshNextLabels(note);
    }

    private void RefreshNextLabels(Note note)
    {
        ForgotNext.Text = NextLabel(note, ReviewGrade.Forgot);
        FuzzyNext.Text = NextLabel(note, ReviewGrade.Fuzzy);
        FamiliarNext.Text = NextLabel(note, ReviewGrade.Familiar);
        KnownNext.Text = NextLabel(note, ReviewGrade.Known);
    }

    private static string NextLabel(Note note, ReviewGrade grade) =>
        ReviewSchedule.IntervalLabel(ReviewSchedule.NextStage(note.Stage, grade));

    private void Reveal_Click(object sender, MouseButtonEventArgs e) => Reveal();

    private void Reveal()
    {
        // Does nothing outside a round, when the answer is already shown, or with no current card,
        // so repeated Space presses are harmless.
        if (!InSession || _revealed || _session!.Current is not { } note)
            return;

        _revealed = true;
        RevealMask.Visibility = Visibility.Collapsed;
        AnswerPanel.Visibility = Visibility.Visible;

        AnswerText.Text = note.TargetText;
        // The dictionary line is hidden when its text is empty.
        var dict = note.Dictionary?.ToDisplayText() ?? string.Empty;
        DictionaryText.Text = dict;
        DictionaryText.Visibility = dict.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        OriginText.Text = note.OriginLine;
        AnnotationText.Text = note.Annotation;
        AnnotationText.Visibility = string.IsNullOrWhiteSpace(note.Annotation) ? Visibility.Collapsed : Visibility.Visible;

        SetGradeEnabled(true);
    }

    private async void Grade_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the same wire string the digit keys pass.
        if (sender is not Button { Tag: string wire })
            return;
        await GradeAsync(wire);
    }

    private async Task GradeAsync(string wire)
    {
        // The session is captured here so that, after the await, a changed _session shows the
        // round was ended or replaced.
        var session = _session;
        var note = session?.Current;
        if (session is null || note is null || !_revealed || _grading)
            return;
        // Unknown wire strings are ignored before any state changes.
        if (!ReviewSchedule.TryParseGrade(wire, out var grade))
            return;

        _grading = true;
        SelectedGrade = wire;
        // Clicks on the grade bar are blocked while awaiting; the finally block restores hit
        // testing on every path.
        GradeBar.IsHitTestVisible = false;
        try
        {
            var result = await _account.GradeNoteAsync(note.Id, grade);
            if (_session != session)
            {
                // The round was ended while the grade was in flight.
                if (result.Succeeded)
                    QueueSettled?.Invoke();
                return;
            }
            // A failed grade leaves the same card up, shows the error, and re-enables the buttons
            // for a retry.
            if (!result.Succeeded)
            {
                StatusText.Text = result.Error.Display;
                StatusText.Visibility = Visibility.Visible;
                SetGradeEnabled(true);
                return;
            }
            QueueSettled?.Invoke();

            // Advance returning false means there is no next card, and the done panel is shown.
            if (!session.Advance())
                ShowDone();
            else
                RenderCard();
        }
        catch (Exception)
        {
            // An exception shows a retry message only if the same round is still open.
            if (_session == session)
            {
                StatusText.Text = "打分没成功，稍后再试一次。";
                StatusText.Visibility = Visibility.Visible;
                SetGradeEnabled(true);
            }
        }
        finally
        {
            GradeBar.IsHitTestVisible = true;
            _grading = false;
        }
    }

    private void Skip_Click(object sender, RoutedEventArgs e) => Skip();

    private void Skip()
    {
        // As with the keys, the card does not move under a grade that is still awaited.
        if (_session is null || _session.Current is null || _grading)
            return;
        // A skipped card is not graded. Advance returning false ends the round the same way a
        // final grade does.
        if (!_session.Advance())
        {
            ShowDone();
            return;
        }
        RenderCard();
    }

    private void ShowDone()
    {
        DonePanel.Visibility = Visibility.Visible;
        CardHost.Visibility = Visibility.Collapsed;
        GradeBar.Visibility = Visibility.Collapsed;
        SkipButton.Visibility = Visibility.Collapsed;
        SessionHint.Visibility = Visibility.Collapsed;
        ProgressText.Text = string.Empty;
        CountLabel.Text = "今日复习 · 结束";
        // The count appears only when the round had at least one card.
        DoneText.Text = _session is { Total: > 0 } done
            ? $"这轮看了 {done.Total} 条。点「再选一批」看看还有没有到期的。"
            : string.Empty;
        SetGradeEnabled(false);

        QueueSettled?.Invoke();
    }

    private void End_Click(object sender, RoutedEventArgs e)
    {
        // Ends the round without grading the current card and still raises QueueSettled.
        // Again_Click does the same but raises nothing.
        _session = null;
        _ = LoadPicksAsync();
        QueueSettled?.Invoke();
    }

    private void Again_Click(object sender, RoutedEventArgs e)
    {
        _session = null;
        _ = LoadPicksAsync();
    }

    private void Notes_Click(object sender, RoutedEventArgs e) => NotesRequested?.Invoke();

    private void SetGradeEnabled(bool enabled)
    {
        SelectedGrade = string.Empty;
        ForgotButton.IsEnabled = enabled;
        FuzzyButton.IsEnabled = enabled;
        FamiliarButton.IsEnabled = enabled;
        KnownButton.IsEnabled = enabled;
    }

    /// <summary>
    /// Keyboard for the session. Space reveals; 1-4 grade; PageDown/Right skip;
    /// Escape ends the round. The host window owns this.
    /// </summary>
    private void OnHostPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys act only while the session view is visible; in the pick list they pass through
        // untouched.
        if (SessionHost.Visibility != Visibility.Visible)
            return;

        var session = _session;
        // Once a round is finished, only Escape is acted on.
        if (session is null || session.IsFinished)
        {
            if (e.Key == Key.Escape)
            {
                End_Click(sender, e);
                e.Handled = true;
            }
            return;
        }

        // Space is checked before the grading guard; Reveal does its own checks.
        if (e.Key == Key.Space)
        {
            Reveal();
            e.Handled = true;
            return;
        }

        // While a grade is awaited, digit and skip keys are left unhandled and pass on to the
        // window.
        if (!_grading)
        {
            switch (e.Key)
            {
                case Key.D1 or Key.NumPad1:
                    _ = GradeAsync("forgot");
                    e.Handled = true;
                    return;
                case Key.D2 or Key.NumPad2:
                    _ = GradeAsync("fuzzy");
                    e.Handled = true;
                    return;
                case Key.D3 or Key.NumPad3:
                    _ = GradeAsync("familiar");
                    e.Handled = true;
                    return;
                case Key.D4 or Key.NumPad4:
                    _ = GradeAsync("known");
                    e.Handled = true;
                    return;
                case Key.PageDown or Key.Right:
                    Skip();
                    e.Handled = true;
                    return;
            }
        }

        // Escape works even during a grade. Ending the round then makes GradeAsync see a different
        // session and skip the card update.
        if (e.Key == Key.Escape)
        {
            End_Click(sender, e);
            e.Handled = true;
        }
    }

    // -- helpers --------------------------------------------------------------

    private static string EmptyMessage(AccountError error) => error.Code switch
    {
        AccountErrorCode.SubscriptionRequired => "复习要订阅之后才能用，去套餐页看看。",
        AccountErrorCode.Unauthorized => "登录后就能复习存下来的单词和句子。",
        _ => error.Display,
    };
}

/// <summary>
/// One row of the pre-round picker.
/// </summary>
public sealed class ReviewPickItem : INotifyPropertyChanged
{
    /// <summary>
    /// Rows start checked, so the whole queue is selected by default.
    /// </summary>
    private bool _isChecked = true;

    public ReviewPickItem(Note note)
    {
        Note = note;
    }

    public Note Note { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string KindLabel => Note.KindDisplay;

    public string SourceText => Note.SourceText;

    public string TargetText => Note.TargetText;

    /// <summary>
    /// A note at stage 0 counts as new.
    /// </summary>
    public bool IsNew => Note.Stage == 0;

    public string MetaLine => IsNew ? "今日新词 · 还没复习过" : "今天到期";

    public Visibility NewBadgeVisibility => IsNew ? Visibility.Visible : Visibility.Collapsed;

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // PropertyChanged is raised only when the value actually changes.
            if (_isChecked == value)
                return;
            _isChecked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }
}
