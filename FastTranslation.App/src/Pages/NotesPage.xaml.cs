/*
 * A WPF control that lists one shelf of the signed-in account's notes and lets the user grade,
 * reclassify, annotate or delete the selected note in a detail pane. LoadAsync asks
 * AccountCoordinator for the shelf's notes that match the debounced search text and refills the
 * observable collection bound to NotesList. Render then rebuilds the headline, count, empty text
 * and grade-button state from the shared fields. Selecting a row runs ShowDetail and Render. Each
 * detail action calls the coordinator and then either replaces the row, reloads the list or
 * removes the row locally.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using FastTranslation.Core.Notes;
using FastTranslation.Core.Account;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Button = System.Windows.Controls.Button;
using UserControl = System.Windows.Controls.UserControl;
using TextBox = System.Windows.Controls.TextBox;
using TextBlock = System.Windows.Controls.TextBlock;
using Grid = System.Windows.Controls.Grid;
using Panel = System.Windows.Controls.Panel;
using StackPanel = System.Windows.Controls.StackPanel;
using DockPanel = System.Windows.Controls.DockPanel;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using Binding = System.Windows.Data.Binding;

namespace FastTranslation.App.Pages;

/// <summary>
/// Shared guts of the 生词本 / 收藏夹 pages — one class, two instances, so the behaviour
/// can't drift apart. Each page is this control with its own <see cref="NoteKind"/> and
/// chrome; everything below is the same code.
///
/// Demo shots: <see cref="ShowDemo"/> injects canned rows and skips the network entirely.
/// </summary>
public partial class NotesPage : UserControl
{
    private readonly AccountCoordinator _account;
    /// <summary>
    /// The shelf filter passed to every ListNotesAsync call, also used for the headline text.
    /// </summary>
    private readonly NoteKind _shelf;
    private readonly ObservableCollection<Note> _items = new();
    /// <summary>
    /// Debounce for the search box: each keystroke restarts it, so a query runs only after 320 ms
    /// without typing.
    /// </summary>
    private readonly DispatcherTimer _searchTimer = new() { Interval = TimeSpan.FromMilliseconds(320) };

    /// <summary>
    /// The note shown in the detail pane; null collapses the pane and disables the grade buttons.
    /// </summary>
    private Note? _selected;
    /// <summary>
    /// Once set, LoadAsync returns at once, so the injected row is never replaced by fetched data;
    /// nothing here resets it.
    /// </summary>
    private bool _demo;
    /// <summary>
    /// True while a fetch is in flight; Render uses it to show the loading text, but only when the
    /// list is empty.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Blocks a second grade request while one is awaiting, even if a button is still clickable.
    /// </summary>
    private bool _grading;
    /// <summary>
    /// Set while ShowDetail moves KindCombo in code, so Kind_Changed does not treat that as a user
    /// edit and send an update.
    /// </summary>
    private bool _suppressKindChange;
    /// <summary>
    /// Keeps Loaded and Unloaded from adding or removing the Changed handler twice, since WPF can
    /// raise Loaded more than once.
    /// </summary>
    private bool _subscribed;
    private string _search = string.Empty;
    /// <summary>
    /// The source for the newest load; each new load cancels the previous one, so a slow older
    /// response cannot overwrite newer results.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    /// <summary>
    /// The total reported by the server, which can exceed the rows held, because at most 200 are
    /// fetched.
    /// </summary>
    private int _total;
    /// <summary>The account's SessionGeneration that the list was last loaded for.</summary>
    private long _generation;

    /// <summary>Switch to the 复习模式 page.</summary>
    public event Action? ReviewRequested;

    public NotesPage(AccountCoordinator account, NoteKind shelf)
    {
        InitializeComponent();

        _account = account;
        _shelf = shelf;
        NotesList.ItemsSource = _items;

        _searchTimer.Tick += (_, _) =>
        {
            // Stopping makes the tick fire once per pause instead of repeating every 320 ms.
            _searchTimer.Stop();
            _search = SearchBox.Text.Trim();
            _ = LoadAsync();
        };

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!_subscribed)
        {
            _account.Changed += OnAccountChanged;
            _subscribed = true;
        }
        _ = LoadAsync();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_subscribed)
        {
            _account.Changed -= OnAccountChanged;
            _subscribed = false;
        }
        // Cancelling means a fetch still running is discarded instead of filling a page that is
        // off screen.
        _loadCts?.Cancel();
    }

    /// <summary>Re-fetch after a grade / kind change made on the review page.</summary>
    public void Reload() => _ = LoadAsync();

    /// <summary>Demo-only: pin one canned row so the shot has real data in it.</summary>
    internal void ShowDemo(Note note)
    {
        _demo = true;
        // Cancels any in-flight load; LoadAsync also checks _demo after its await, so a response
        // that arrives late is dropped too.
        _loadCts?.Cancel();
        _items.Clear();
        _items.Add(note);
        _total = 1;
        EmptyText.Visibility = Visibility.Collapsed;
        // Selecting the row raises Notes_SelectionChanged, which fills the detail pane before the
        // Render below.
        NotesList.SelectedItem = note;
        Render();
    }

    private void OnAccountChanged()
    {
        // A sign-in, sign-out or switch of account reloads the list; a signed-out load empties it.
        Dispatcher.BeginInvoke(() =>
        {
            if (_account.SessionGeneration != _generation)
            {
                _ = LoadAsync();
            }
        });
    }

    private async Task LoadAsync()
    {
        if (_demo)
        {
            return;
        }

        _loadCts?.Cancel();
        _loadCts?.Dispose();
        var cts = new CancellationTokenSource();
        _loadCts = cts;
        // Recorded before the sign-in check, so a signed-out load also counts as handled for this
        // generation.
        _generation = _account.SessionGeneration;

        // Signed out: clear the list without a request; Render then shows the sign-in prompt.
        if (!_account.IsSignedIn)
        {
            _items.Clear();
            _total = 0;
            Render();
            DetailStatus.Text = string.Empty;
            return;
        }

        _loading = true;
        Render();
        try
        {
            // Fetches the first page only: 200 rows at offset 0.
            var result = await _account.ListNotesAsync(_shelf, _search, 200, 0, cts.Token);
            // A newer load or demo mode took over during the await; leave the list and fields to
            // it.
            if (cts.IsCancellationRequested || _demo)
            {
                return;
            }

            _items.Clear();
            if (result.Succeeded)
            {
                foreach (var note in result.Value.Items)
                {
                    _items.Add(note);
                }
                _total = result.Value.Total;
                // The message depends on whether a search is active, and it is visible only when
                // the list came back empty.
                EmptyText.Text = string.IsNullOrEmpty(_search)
                    ? "这一栏还是空的。翻译时点结果卡上的「保存」就会出现在这里。"
                    : $"没有匹配「{_search}」的条目。";
            }
            else
            {
                _total = 0;
                EmptyText.Text = result.Error.Display;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            _total = 0;
            EmptyText.Text = "加载失败，稍后再试一次。";
        }
        finally
        {
            // Only an uncancelled load clears _loading, so a superseded load cannot hide its
            // successor's loading state.
            if (!cts.IsCancellationRequested)
            {
                _loading = false;
                Render();
            }
        }
    }

    private void Render()
    {
        // The headline is the shelf's display name plus 本, with a signed-out marker appended when
        // no account is signed in.
        Headline.Text = NoteKinds.Display(_shelf) + "本" + (_account.IsSignedIn ? string.Empty : "(未登录)");
        CountLabel.Text = _total > 0 ? $"共 {_total} 条" : string.Empty;

        EmptyText.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The loading text replaces the empty message only when there is nothing to show yet.
        if (_loading && _items.Count == 0)
        {
            EmptyText.Text = "正在加载…";
        }
        // The sign-in prompt overrides every other empty-state text, except in demo mode, which
        // has no account.
        if (!_account.IsSignedIn && !_demo)
        {
            EmptyText.Text = "先登录账号，保存的单词就能跨设备同步。";
            EmptyText.Visibility = Visibility.Visible;
        }

        DetailEmpty.Visibility = _selected is null ? Visibility.Visible : Visibility.Collapsed;
        DetailPanel.Visibility = _selected is null ? Visibility.Collapsed : Visibility.Visible;

        // Grading needs a selection and a signed-in account, and no grade request already pending.
        var canGrade = _selected is not null && _account.IsSignedIn && !_grading;
        SetGradeEnabled(canGrade);
    }

    private void ShowDetail(Note note)
    {
        DetailSource.Text = note.SourceText;
        DetailTarget.Text = note.TargetText;

        var dict = note.Dictionary?.ToDisplayText() ?? string.Empty;
        DetailDictionary.Text = dict;
        // The label follows the text, so an entry without dictionary data shows neither.
        DetailDictionary.Visibility = dict.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        DetailDictionaryLabel.Visibility = DetailDictionary.Visibility;

        // The model name is appended after a separator only when one is present.
        DetailOrigin.Text = note.OriginLine
            + (string.IsNullOrWhiteSpace(note.Model) ? string.Empty : " · " + note.Model);

        NoteBox.Text = note.Annotation;
        DetailStatus.Text = string.Empty;
        GradeLine.Text = note.GradeDisplay + " · " + note.DueLine;

        // The flag is cleared in finally, so an exception while selecting cannot leave kind edits
        // blocked for good.
        _suppressKindChange = true;
        try
        {
            // Indices follow the KindCombo item order: Word, Phrase, Sentence. Any other kind
            // lands on the last item.
            KindCombo.SelectedIndex = note.Kind switch
            {
                NoteKind.Word => 0,
                NoteKind.Phrase => 1,
                _ => 2,
            };
        }
        finally
        {
            _suppressKindChange = false;
        }
    }

    private void SetGradeEnabled(bool enabled)
    {
        ForgotButton.IsEnabled = enabled;
        FuzzyButton.IsEnabled = enabled;
        FamiliarButton.IsEnabled = enabled;
        KnownButton.IsEnabled = enabled;
    }

    // ----- UI handlers ------------------------------------------------------

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        // Stop then Start restarts the 320 ms wait from this keystroke.
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => _ = LoadAsync();

    private void Review_Click(object sender, RoutedEventArgs e)
        => ReviewRequested?.Invoke();

    private void Notes_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedItem is null once the list is cleared or the row is removed; Render then
        // collapses the detail pane.
        _selected = NotesList.SelectedItem as Note;
        if (_selected is not null)
        {
            ShowDetail(_selected);
        }
        Render();
    }

    private async void Grade_Click(object sender, RoutedEventArgs e)
    {
        // Each grade button's Tag holds a grade string; a tag ReviewSchedule.TryParseGrade rejects
        // makes the click do nothing.
        if (_selected is null || _grading
            || sender is not Button button
            || button.Tag is not string tag
            || !ReviewSchedule.TryParseGrade(tag, out var grade))
        {
            return;
        }

        _grading = true;
        SetGradeEnabled(false);
        try
        {
            var result = await _account.GradeNoteAsync(_selected.Id, grade);
            if (result.Succeeded && result.Value is { } updated)
            {
                ReplaceRow(updated);
                ShowDetail(updated);
            }
            else
            {
                // The failure message replaces the grade line until the next ShowDetail rewrites
                // it.
                GradeLine.Text = "打分没成功，稍后再试一次";
            }
        }
        catch (Exception)
        {
            GradeLine.Text = "打分没成功，稍后再试一次";
        }
        finally
        {
            // Render re-enables the buttons only if a note is still selected and the account is
            // still signed in.
            _grading = false;
            Render();
        }
    }

    private async void Kind_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A programmatic change, no selection, an unparsable Tag or an unchanged kind sends no
        // request.
        if (_suppressKindChange
            || _selected is not { } note
            || !NoteKinds.TryParse((KindCombo.SelectedItem as ComboBoxItem)?.Tag as string, out var kind)
            || kind == note.Kind)
        {
            return;
        }

        try
        {
            var result = await _account.UpdateNoteAsync(note.Id, kind);
            if (!result.Succeeded)
            {
                DetailStatus.Text = result.Error.Display;
                // Re-running ShowDetail moves the combo back to the note's current kind, under the
                // suppress flag.
                ShowDetail(note);
                return;
            }

            // It left this shelf → drop it from the list.
            DetailStatus.Text = $"已改到{NoteKinds.Display(kind)}本。";
            // The note moved to another shelf, so the reload drops it; selection is cleared first
            // so the detail pane closes.
            _selected = null;
            await LoadAsync();
        }
        catch (Exception)
        {
            DetailStatus.Text = "改分类没成功，稍后再试一次。";
            ShowDetail(note);
        }
    }

    private async void SaveNote_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is not { } note)
        {
            return;
        }
        // Disabled while the save is awaiting, so repeated clicks cannot send overlapping updates.
        SaveNoteButton.IsEnabled = false;
        try
        {
            var result = await _account.UpdateNoteAsync(note.Id, annotation: NoteBox.Text.Trim());
            // The row is replaced first: its reselection clears the status, which is set after.
            if (result.Succeeded)
            {
                ReplaceRow(result.Value!);
            }
            DetailStatus.Text = result.Succeeded ? "备注已保存。" : result.Error.Display;
        }
        catch (Exception)
        {
            DetailStatus.Text = "备注保存失败，请稍后再试。";
        }
        finally
        {
            SaveNoteButton.IsEnabled = true;
        }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is not { } note)
        {
            return;
        }
        // Long sources are cut for the dialog; a 30-character source shows its first 24 characters
        // followed by "…".
        var clipped = note.SourceText.Length > 24 ? note.SourceText.Substring(0, 24) + "…" : note.SourceText;
        var ok = NoticeWindow.Confirm(Window.GetWindow(this), "删除这条记录",
            "删除「" + clipped + "」后无法恢复，也不会再进入复习队列。");
        if (!ok)
        {
            return;
        }

        DeleteButton.IsEnabled = false;
        try
        {
            var result = await _account.DeleteNoteAsync(note.Id);
            if (!result.Succeeded)
            {
                DetailStatus.Text = result.Error.Display;
                return;
            }

            _selected = null;
            // Removed locally instead of reloading; the total is decremented and floored at zero.
            _items.Remove(note);
            _total = Math.Max(0, _total - 1);
            Render();
        }
        catch (Exception)
        {
            DetailStatus.Text = "删除没成功，请稍后再试。";
        }
        finally
        {
            DeleteButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Finds the row by Id and swaps in the server's copy; if the row is gone, for example after a
    /// reload, nothing changes.
    /// </summary>
    private void ReplaceRow(Note updated)
    {
        for (var i = 0; i < _items.Count; i++)
        {
            if (_items[i].Id == updated.Id)
            {
                _items[i] = updated;
                // Reselecting raises Notes_SelectionChanged, which reruns ShowDetail and clears
                // DetailStatus.
                NotesList.SelectedItem = updated;
                return;
            }
        }
    }
}
