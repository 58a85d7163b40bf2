/*
 * Turns capture triggers into translation sessions shown by the presenter. A trigger from the
 * capture layer is dropped for excluded processes, then read via ReadSelectionAsync, with
 * ReadViaClipboardAsync as a fallback. An empty read hides the card and reports a reason; a
 * non-empty one starts a session. Sessions share one cancellation source field: each new session
 * swaps its own source in and cancels the previous one, so a superseded session never reaches
 * ShowCard. Dispose unsubscribes from triggers and cancels the running session.
 */
namespace FastTranslation.Core;

public sealed class SelectionCoordinator : IDisposable
{
    private readonly ISelectionCapture _capture;
    private readonly IResultPresenter _presenter;
    private readonly TranslationService _translation;
    private readonly Func<AppSettings> _settings;
    private readonly Action<string>? _log;
    private readonly Action<CaptureEmptyReason>? _captureEmptyHint;
    /// <summary>
    /// Source of the session now running, or null; swapped with Interlocked so that overlapping
    /// sessions each cancel the one before.
    /// </summary>
    private CancellationTokenSource? _sessionCts;

    public SelectionCoordinator(
        ISelectionCapture capture,
        IResultPresenter presenter,
        TranslationService translation,
        Func<AppSettings> settings,
        Action<string>? log = null,
        Action<CaptureEmptyReason>? captureEmptyHint = null)
    {
        _capture = capture;
        _presenter = presenter;
        _translation = translation;
        _settings = settings;
        _log = log;
        _captureEmptyHint = captureEmptyHint;
        _capture.TriggerRaised += OnTriggerRaised;
    }

    /// <summary>
    /// The task is discarded so that the event raiser does not wait on capture and translation.
    /// </summary>
    private void OnTriggerRaised(TriggerEvent trigger) => _ = HandleTriggerAsync(trigger);

    /// <summary>
    /// 翻译一段已经确定的文字。
    /// 与划词走同一条会话,共享「取消上一次」语义。
    /// </summary>
    public Task TranslateCapturedAsync(CapturedSelection selection) => RunSessionAsync(selection);

    public async Task HandleTriggerAsync(TriggerEvent trigger)
    {
        AppSettings settings = _settings();
        if (IsExcluded(trigger.SourceProcessName, settings))
        {
            return;
        }

        // 不把会话的取消令牌传进捕获:读取一旦被取消,只会得到一个假的空结果。
        CapturedSelection selection = await CaptureAsync(trigger, settings, CancellationToken.None).ConfigureAwait(true);
        if (string.IsNullOrEmpty(selection.Text))
        {
            // 空读取不一定是「没选中文字」:不暴露选中内容的程序,读取结果一概是空。
            // 这里只记日志、收起弹层,并把原因提示出来 —— 否则划词在这些程序里永远静默。
            _log?.Invoke($"capture empty at {trigger.Point.X},{trigger.Point.Y} ({trigger.Kind})");
            _presenter.HideCard();
            _captureEmptyHint?.Invoke(EmptyReason(settings, trigger.SourceProcessName));
            return;
        }
        await RunSessionAsync(selection);
    }

    private static CaptureEmptyReason EmptyReason(AppSettings settings, string processName)
    {
        // A disabled fallback is reported first; only when the fallback was allowed does the
        // process name decide between risky and plain empty.
        if (!settings.ClipboardFallbackEnabled)
        {
            return CaptureEmptyReason.ClipboardFallbackDisabled;
        }
        return IsClipboardRisky(processName) ? CaptureEmptyReason.ClipboardRisky : CaptureEmptyReason.ClipboardEmpty;
    }

    private async Task RunSessionAsync(CapturedSelection selection)
    {
        CancellationTokenSource cts = new();
        CancellationTokenSource? previous = Interlocked.Exchange(ref _sessionCts, cts);
        // Cancelling the previous source can race with that session's finally disposing it, so any
        // exception here is ignored.
        try
        {
            previous?.Cancel();
        }
        catch
        {
        }

        try
        {
            AppSettings settings = _settings();
            // TranslateCapturedAsync reaches this point directly, so empty text is handled here
            // too; the previous session has already been cancelled above.
            if (string.IsNullOrEmpty(selection.Text))
            {
                _presenter.HideCard();
                return;
            }

            _presenter.ShowLoading(selection.Text, selection);
            TranslationResult result =
                await _translation.TranslateAsync(selection.Text, settings, cts.Token);
            // A newer session may have cancelled this one after the translation finished without
            // throwing; its result is then dropped.
            if (cts.Token.IsCancellationRequested)
            {
                return;
            }

            _presenter.ShowCard(result, selection);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Any other failure is logged and shown as a short error, while a cancellation stays
            // silent.
            _log?.Invoke($"coordinator error: {exception.Message}");
            _presenter.ShowTransientError("翻译失败,请重试");
        }
        finally
        {
            // Clears the field only if it still holds this session's source, so a newer session's
            // source is not lost.
            Interlocked.CompareExchange(ref _sessionCts, null, cts);
            cts.Dispose();
        }
    }

    private async Task<CapturedSelection> CaptureAsync(TriggerEvent trigger, AppSettings settings, CancellationToken ct)
    {
        CapturedSelection selection = await _capture.ReadSelectionAsync(trigger.Point, ct).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(selection.Text))
        {
            return selection;
        }
        // There is no clipboard read when the fallback is off or the process is a terminal shell
        // such as cmd or pwsh; the empty first read is returned.
        if (!settings.ClipboardFallbackEnabled || IsClipboardRisky(trigger.SourceProcessName))
        {
            return selection;
        }
        CapturedSelection clipboard = await _capture
            .ReadViaClipboardAsync(trigger.SourceWindowHandle, trigger.Point, ct).ConfigureAwait(false);
        // An empty clipboard read falls back to the original selection, keeping its fields.
        return string.IsNullOrEmpty(clipboard.Text) ? selection : clipboard;
    }

    private static bool IsExcluded(string processName, AppSettings settings)
    {
        // An empty process name is never excluded; names match ignoring case.
        if (string.IsNullOrEmpty(processName))
        {
            return false;
        }
        foreach (string excluded in settings.ExcludedProcesses)
        {
            if (string.Equals(excluded, processName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The name is trimmed and lowercased first, so " PowerShell " counts as risky.
    /// </summary>
    public static bool IsClipboardRisky(string processName) =>
        processName.Trim().ToLowerInvariant() switch
        {
            "windowsterminal" or "wt" or "cmd" or "powershell" or "pwsh" or "conhost" or "openconsole" => true,
            _ => false,
        };

    public void Dispose()
    {
        // Unsubscribing first stops new triggers from starting sessions while the current one is
        // cancelled.
        _capture.TriggerRaised -= OnTriggerRaised;
        CancellationTokenSource? cts = Interlocked.Exchange(ref _sessionCts, null);
        try
        {
            cts?.Cancel();
            cts?.Dispose();
        }
        catch
        {
        }
    }
}
