/*
 * Lets the user pick or drop a document, shows its segment and character counts against the
 * signed-in account's monthly allowance, then runs the translation through the coordinator with a
 * cancellation token. Progress reports may come from any thread: they are stored in pending fields
 * and drawn by a 100 ms timer, so a burst of reports costs at most one redraw per tick. The
 * _running flag blocks a second run and a file change mid-run. EndRun resets the buttons, timer
 * and token source whether a run ends through Present, ReportError or the finally block of
 * RunAsync. The public entry points marshal onto the UI thread through RunOnUi.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FastTranslation.Core;
using FastTranslation.Core.Documents;
using Microsoft.Win32;

namespace FastTranslation.App.Pages;

public partial class DocumentPage : UserControl
{
    private readonly DocumentTranslationCoordinator _documents;
    private readonly AccountCoordinator _account;
    private readonly Func<AppSettings> _settings;
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Coalesces progress redraws: however often ReportProgress is called, the bar and text change
    /// at most about ten times a second.
    /// </summary>
    private readonly DispatcherTimer _progressTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };

    private string? _path;
    private DocumentPreview? _preview;
    private DocumentJobResult? _lastResult;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Null when signed out or when the usage read failed; it is passed to the run and drives the
    /// quota text.
    /// </summary>
    private int? _remainingChars;
    private bool _running;

    /// <summary>
    /// Written by ReportProgress and read by FlushProgress on a timer tick; _progressDirty marks
    /// values that have not been drawn yet.
    /// </summary>
    private double _pendingFraction;
    private int _pendingDone;
    private int _pendingTotal;
    private bool _progressDirty;

    public DocumentPage(
        DocumentTranslationCoordinator documents,
        AccountCoordinator account,
        Func<AppSettings> settings,
        SettingsService settingsService)
    {
        InitializeComponent();
        _documents = documents;
        _account = account;
        _settings = settings;
        _settingsService = settingsService;
        // LoadLanguages selects the stored language before the control is loaded, so that
        // selection is not saved back; ShowTargetLanguage then fills DropMeta.
        LoadLanguages();
        ShowTargetLanguage();
        _progressTimer.Tick += (_, _) => FlushProgress();
    }

    public void Reload()
    {
        // During a run the quota is refreshed in the finally block of RunAsync instead.
        if (!_running)
        {
            _ = RefreshQuotaAsync();
        }
    }

    public void Present(DocumentJobResult result)
    {
        RunOnUi(() =>
        {
            _lastResult = result;
            EndRun();
            ProgressCard.Visibility = Visibility.Visible;
            // A finished job shows total over total, whatever the last progress report said.
            ProgressText.Text = string.Format(CultureInfo.InvariantCulture, "已完成 {0} / {1} 段", result.TotalSegments, result.TotalSegments);
            SetProgress(1);
            ResultCard.Visibility = Visibility.Visible;
            ResultText.Text = string.Format(
                CultureInfo.InvariantCulture,
                "{0} · {1} 段 · 计 {2:N0} 字符",
                Path.GetFileName(result.OutputPath),
                result.TotalSegments,
                result.Characters);
            FailedCard.Visibility = result.Failed.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            FailedTitle.Text = string.Format(CultureInfo.InvariantCulture, "有 {0} 段没译成", result.Failed.Count);
            FailedList.ItemsSource = result.Failed;
            if (result.Failed.Count > 0)
            {
                // Deferred to Loaded priority so the scroll happens after the card has become
                // visible and been laid out.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => FailedCard.BringIntoView()));
            }
        });
    }

    public void ReportError(string message)
    {
        RunOnUi(() =>
        {
            EndRun();
            ErrorCard.Visibility = Visibility.Visible;
            ErrorText.Text = message;
        });
    }

    public void ReportProgress(double fraction, int done, int total)
    {
        // The fields are set before dispatching, so if several calls queue up, the timer draws
        // only the newest values.
        _pendingFraction = fraction;
        _pendingDone = done;
        _pendingTotal = total;
        _progressDirty = true;
        RunOnUi(() =>
        {
            ProgressCard.Visibility = Visibility.Visible;
            // The timer is started only when stopped, so each report does not restart its
            // interval; FlushProgress stops it again once nothing new arrives.
            if (!_progressTimer.IsEnabled)
            {
                _progressTimer.Start();
            }
        });
    }

    private void Pick_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择要翻译的文档",
            Filter = "可翻译的文档|*.docx;*.txt;*.md|所有文件|*.*",
            CheckFileExists = true,
        };

        var lastFolder = _settings().DocumentLastFolder;
        if (!string.IsNullOrWhiteSpace(lastFolder) && Directory.Exists(lastFolder))
        {
            dialog.InitialDirectory = lastFolder;
        }

        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            Select(dialog.FileName);
        }
    }

    private void DropZone_DragOver(object sender, DragEventArgs e)
    {
        // Copy is offered only when a drop would actually be accepted, so the cursor shows a
        // refusal otherwise.
        e.Effects = TryGetDroppedPath(e.Data) is null ? DragDropEffects.None : DragDropEffects.Copy;
        e.Handled = true;
    }

    private void DropZone_Drop(object sender, DragEventArgs e)
    {
        var path = TryGetDroppedPath(e.Data);
        if (path is not null)
        {
            Select(path);
        }

        e.Handled = true;
    }

    private static string? TryGetDroppedPath(IDataObject? data)
    {
        if (data is null || !data.GetDataPresent(DataFormats.FileDrop))
        {
            return null;
        }

        if (data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0)
        {
            return null;
        }

        // Only the first dropped file counts; it must exist and have a format DocumentFormats
        // recognises.
        if (!File.Exists(files[0]) || !DocumentFormats.TryFromPath(files[0], out _))
        {
            return null;
        }

        return files[0];
    }

    private void Select(string path)
    {
        // Changing _path mid-run would let the finished result and the Start button refer to a
        // different file than the one translated. Only the message is shown: the run goes on.
        if (_running)
        {
            ErrorCard.Visibility = Visibility.Visible;
            ErrorText.Text = "正在翻译，请先取消或等它跑完";
            return;
        }

        // Clears every trace of the previous file so its result, failures or error do not appear
        // under the new one.
        _path = path;
        _preview = null;
        _lastResult = null;
        ResultCard.Visibility = Visibility.Collapsed;
        FailedCard.Visibility = Visibility.Collapsed;
        ErrorCard.Visibility = Visibility.Collapsed;
        ProgressCard.Visibility = Visibility.Collapsed;
        StartButton.IsEnabled = true;
        DropTitle.Text = Path.GetFileName(path);
        DropMeta.Text = "解析中…";

        var folder = Path.GetDirectoryName(path);
        // Settings are written only when the folder changes, not on every pick.
        if (!string.IsNullOrWhiteSpace(folder) && folder != _settings().DocumentLastFolder)
        {
            _settings().DocumentLastFolder = folder;
            _settingsService.Save(_settings());
        }

        _ = PreviewAsync(path);
    }

    private async Task PreviewAsync(string path)
    {
        // A null preview leaves DropMeta on the parsing message and keeps the old quota text.
        var preview = await _documents.PreviewAsync(path, CancellationToken.None);
        if (preview is null)
        {
            return;
        }

        // The user may have picked another file while this one was being parsed.
        if (!string.Equals(path, _path, StringComparison.Ordinal))
        {
            return;
        }

        _preview = preview;
        RunOnUi(() =>
        {
            DropMeta.Text = string.Format(
                CultureInfo.InvariantCulture,
                "{0} · {1} 段 · 预计消耗 {2:N0} 字符",
                FormatSize(new FileInfo(path).Length),
                preview.TotalSegments,
                preview.Chars);
            UpdateQuotaText();
        });
        // Redraws the quota text again with a fresh remaining allowance once the preview is known.
        await RefreshQuotaAsync();
    }

    private static string FormatSize(long bytes)
    {
        // Below 1 MiB sizes are shown in KB with a floor of 1, so 500 bytes gives 1 KB; 3,145,728
        // bytes gives 3.0 MB.
        if (bytes < 1024 * 1024)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:N0} KB", Math.Max(1, bytes / 1024d));
        }

        return string.Format(CultureInfo.InvariantCulture, "{0:N1} MB", bytes / (1024d * 1024d));
    }

    private async Task RefreshQuotaAsync()
    {
        if (!_account.IsSignedIn)
        {
            _remainingChars = null;
            RunOnUi(UpdateQuotaText);
            return;
        }

        var usage = await _account.ReadUsageAsync(CancellationToken.None);
        // A failed read becomes null, which UpdateQuotaText reports as a failed read and shows no
        // share.
        _remainingChars = usage.Succeeded ? usage.Value.RemainingMonthlyChars : null;
        RunOnUi(UpdateQuotaText);
    }

    private void UpdateQuotaText()
    {
        if (!_account.IsSignedIn)
        {
            QuotaText.Text = "未登录：会用你自己的 Key 翻译，不占免费额度，也不做额度预检。";
            return;
        }

        if (_remainingChars is not int remaining)
        {
            QuotaText.Text = "月度额度读取失败，这次不做预检。";
            return;
        }

        var text = string.Format(CultureInfo.InvariantCulture, "本月剩余 {0:N0} 字符", remaining);
        var preview = _preview;
        if (preview is not null && preview.Chars > 0 && remaining > 0)
        {
            // Share of the remaining allowance; with 20,000 left and a 5,000-character document
            // this is 25%. With nothing left no share is shown.
            var percent = Math.Round(preview.Chars * 100d / remaining, 0);
            text += string.Format(CultureInfo.InvariantCulture, "，这份约 {0:N0} 字符（占 {1:N0}%）", preview.Chars, percent);
        }

        QuotaText.Text = text;
    }

    private void LoadLanguages()
    {
        foreach (var language in LanguageCatalog.Languages)
        {
            TargetCombo.Items.Add(new ComboBoxItem
            {
                Content = language.DisplayName,
                Tag = language.Code,
            });
        }

        SelectTag(_settings().DocumentTargetLanguage);
    }

    private void SelectTag(string tag)
    {
        for (var i = 0; i < TargetCombo.Items.Count; i++)
        {
            if (TargetCombo.Items[i] is ComboBoxItem item && (string)item.Tag == tag)
            {
                TargetCombo.SelectedIndex = i;
                return;
            }
        }

        SelectTag("en");
    }

    /// <summary>
    /// Falls back to "en" when nothing is selected.
    /// </summary>
    private string TargetLanguage =>
        (TargetCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "en";

    private void TargetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes while items are first added happen before the control loads and must
        // not overwrite the saved setting.
        if (!IsLoaded)
        {
            return;
        }

        _settings().DocumentTargetLanguage = TargetLanguage;
        _settingsService.Save(_settings());
    }

    private void ShowTargetLanguage()
    {
        var code = _settings().DocumentTargetLanguage;
        var name = LanguageCatalog.TryGet(code, out var language) ? language.DisplayName : code;
        DropMeta.Text = "目标语言：" + name;
    }

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        await RunFromButtonAsync();
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        await RunFromButtonAsync();
    }

    /// <summary>
    /// Shared by Start and Retry. Exceptions are caught here because they would otherwise escape
    /// the async void handlers.
    /// </summary>
    private async Task RunFromButtonAsync()
    {
        try
        {
            await RunAsync();
        }
        catch (Exception ex)
        {
            App.Trace("document run failed: " + ex.GetType().Name + ": " + ex.Message);
            ReportError("文档翻译遇到意外错误，请重试。");
        }
    }

    private async Task RunAsync()
    {
        var path = _path;
        if (path is null || _running)
        {
            return;
        }

        _running = true;
        _cts = new CancellationTokenSource();
        StartButton.IsEnabled = false;
        RetryButton.IsEnabled = false;
        CancelButton.Visibility = Visibility.Visible;
        ProgressCard.Visibility = Visibility.Visible;
        ErrorCard.Visibility = Visibility.Collapsed;
        // Seeding the total from the preview lets the first flush show real segment counts instead
        // of the parsing message.
        _pendingDone = 0;
        _pendingTotal = _preview?.TotalSegments ?? 0;
        SetProgress(0);

        try
        {
            // The remaining allowance is passed as read, null included.
            await _documents.RunAsync(path, TargetLanguage, _remainingChars, _cts.Token);
        }
        finally
        {
            // Runs on completion, cancellation or exception. When Present has already called
            // EndRun, this second call finds _cts null and only resets the same state.
            EndRun();
            await RefreshQuotaAsync();
        }
    }

    /// <summary>Stops the running translation, as the Cancel button does; the window calls it on sign-out.</summary>
    public void CancelRun() => _cts?.Cancel();

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _cts?.Cancel();
        // The button hides at once; the run itself ends only when the coordinator observes the
        // token.
        CancelButton.Visibility = Visibility.Collapsed;
    }

    private void EndRun()
    {
        _running = false;
        _progressTimer.Stop();
        // Clearing the flag keeps a late tick from overwriting the final text that Present writes.
        _progressDirty = false;
        CancelButton.Visibility = Visibility.Collapsed;
        StartButton.IsEnabled = _path is not null;
        RetryButton.IsEnabled = true;
        _cts?.Dispose();
        _cts = null;
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var result = _lastResult;
        if (result is null)
        {
            return;
        }

        try
        {
            // Opens Explorer on the output folder with the translated file selected.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "/select,\"" + result.OutputPath + "\"",
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            App.Trace("document open folder failed: " + ex.GetType().Name + ": " + ex.Message);
            ReportError("无法打开译文所在的位置，请到输出目录手动查看。");
        }
    }

    private void Again_Click(object sender, RoutedEventArgs e)
    {
        // Returns the page to its empty state; _running is not touched, so this is meant for after
        // a run.
        _path = null;
        _preview = null;
        _lastResult = null;
        DropTitle.Text = "把 docx / txt / md 拖到这里";
        StartButton.IsEnabled = false;
        ResultCard.Visibility = Visibility.Collapsed;
        FailedCard.Visibility = Visibility.Collapsed;
        ErrorCard.Visibility = Visibility.Collapsed;
        ProgressCard.Visibility = Visibility.Collapsed;
        ShowTargetLanguage();
    }

    private void FlushProgress()
    {
        if (!_progressDirty)
        {
            // An idle tick stops the timer; the next ReportProgress starts it again.
            _progressTimer.Stop();
            return;
        }

        _progressDirty = false;
        SetProgress(_pendingFraction);
        // A total of zero means the segment count is not known yet, so the parsing message is
        // shown instead of 0 / 0.
        ProgressText.Text = _pendingTotal == 0
            ? "解析中…"
            : string.Format(CultureInfo.InvariantCulture, "已完成 {0} / {1} 段", _pendingDone, _pendingTotal);
    }

    private void SetProgress(double fraction)
    {
        // Keeps the bar within 0 to 1 whatever fraction the caller reports.
        Progress.Value = Math.Clamp(fraction, 0, 1);
    }

    private void RunOnUi(Action action)
    {
        // On the UI thread the action runs at once, so callers there see its effects before
        // returning; from other threads it is queued without waiting.
        if (Dispatcher.CheckAccess())
        {
            action();
            return;
        }

        Dispatcher.BeginInvoke(action);
    }
}
