/*
 * Runs one screenshot-translation attempt end to end. RunAsync lets only one run proceed through
 * the _busy flag, flags _picking while the user picks a region, then starts a single OCR task.
 * That task feeds both the image translation and the text translation, which run side by side.
 * PresentEarlierAsync shows whichever finishes first. Once both are done, a final result is
 * presented only when it adds something not already shown. Disposing cancels _lifetime, which
 * every pick, OCR and translation call receives, and the resulting cancellation is swallowed
 * instead of reported.
 */
using FastTranslation.Core;
using FastTranslation.Platform.Windows;

namespace FastTranslation.App;

/// <summary>
/// Runs one screenshot-translation attempt: picks a screen region with
/// <see cref="ScreenRegionPicker"/>, then translates the image and its recognized
/// text in parallel and presents whichever arrives first. Only one run is active
/// at a time.
/// </summary>
internal sealed class ImageTranslationCoordinator : IDisposable
{
    private readonly CancellationTokenSource _lifetime = new();
    private readonly IImageTranslationProvider _provider;
    private readonly IImageOcrProvider _ocr;
    private readonly TranslationService _translation;
    private readonly Func<AppSettings> _settings;
    private readonly Action<ImageCaptureResult> _present;
    private readonly Action<string> _reportError;
    private readonly Action _waiting;
    private readonly Action _pickFinished;
    /// <summary>
    /// Ints rather than bools so Interlocked and Volatile can work on them; 1 means active, 0 idle.
    /// </summary>
    private int _busy;
    private int _picking;

    public ImageTranslationCoordinator(
        IImageTranslationProvider provider,
        IImageOcrProvider ocr,
        TranslationService translation,
        Func<AppSettings> settings,
        Action<ImageCaptureResult> present,
        Action<string> reportError,
        Action waiting,
        Action pickFinished)
    {
        _provider = provider;
        _ocr = ocr;
        _translation = translation;
        _settings = settings;
        _present = present;
        _reportError = reportError;
        _waiting = waiting;
        _pickFinished = pickFinished;
    }

    public bool IsBusy => Volatile.Read(ref _busy) != 0;
    public bool IsPicking => Volatile.Read(ref _picking) != 0;

    public async Task RunAsync()
    {
        // Sets _busy to 1 only when it was 0, so a call made while a run is in progress returns at
        // once; the outer finally resets it.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
        {
            WindowsSelectionCapture.Diag("image: ignored, previous run still busy");
            return;
        }

        try
        {
            // Read before the picker opens, so it names the process that was in front at that
            // moment.
            var originApp = ForegroundInfo.ProcessName();
            WindowsSelectionCapture.Diag("image: pick starting");
            Interlocked.Exchange(ref _picking, 1);
            CapturedImage? captured;
            try
            {
                captured = await ScreenRegionPicker.PickAsync(_lifetime.Token);
            }
            finally
            {
                Interlocked.Exchange(ref _picking, 0);
                // Runs whether the pick returned, was cancelled or threw, after _picking is
                // already cleared.
                _pickFinished();
            }
            WindowsSelectionCapture.Diag(captured is null
                ? "image: pick cancelled or produced no region"
                : $"image: picked {captured.Width}x{captured.Height} at {captured.Left},{captured.Top}, {captured.PngBytes.Length}B");
            if (captured is null) return;

            // Signalled only once a region exists, so a cancelled pick never shows a waiting
            // state.
            _waiting();
            var settings = _settings();
            var started = Environment.TickCount64;
            // One OCR run feeds both the image request and the text translation.
            var sharedOcr = _ocr.RecognizeAsync(new ImageOcrRequest(captured.PngBytes), _lifetime.Token);
            var imageTask = TranslateImageAsync(captured, settings, sharedOcr);
            var textTask = TranslateRecognizedAsync(sharedOcr, settings);
            // Awaited before the two tasks, so the early result is already presented. The returned
            // flags record what was shown.
            var shown = await PresentEarlierAsync(imageTask, textTask, originApp).ConfigureAwait(false);
            var image = await imageTask.ConfigureAwait(false);
            var (ocr, text) = await textTask.ConfigureAwait(false);
            var recognizedText = ocr.Succeeded ? ocr.Text : string.Empty;
            var textResult = text is { Succeeded: true } ? text : null;
            // The OCR error takes precedence. With successful but empty OCR no translation ran,
            // text is null and there is no error.
            var textError = ocr.Succeeded
                ? (text is { Succeeded: false } failed ? failed.Error?.Message : null)
                : ocr.Error?.Message;
            WindowsSelectionCapture.Diag(
                $"image: done at {Environment.TickCount64 - started}ms; image ok={image.Succeeded} err={image.Error?.Code}/{image.Error?.Message}; ocr ok={ocr.Succeeded} err={ocr.Error?.Code}/{ocr.Error?.Message}; text={text?.Succeeded}");

            // Fails only when there is neither a picture nor any recognized text, preferring the
            // image error message.
            if (!image.Succeeded && recognizedText.Length == 0)
            {
                _reportError(image.Error?.Message ?? ocr.Error?.Message ?? "截图翻译失败");
                return;
            }
            if (_lifetime.IsCancellationRequested) return;

            // Example: text shown first, then the image succeeds, so showImage is true and the
            // picture is sent with the text. If text was shown and the image failed, textUpdate
            // sends the text again with PicturePending false, so no picture is awaited. If the
            // image came first and OCR found text, showText adds it.
            var showImage = image.Succeeded && !shown.Image;
            var showText = recognizedText.Length > 0 && !shown.Text;
            var textUpdate = shown.Text && !image.Succeeded;
            if (!showImage && !showText && !textUpdate) return;
            _present(new ImageCaptureResult(
                image.Succeeded ? image.JpegBytes : null,
                recognizedText,
                textResult?.TranslatedText,
                textError,
                originApp,
                textResult?.SourceLanguage ?? string.Empty,
                textResult?.TargetLanguage ?? string.Empty,
                textResult?.Model ?? string.Empty));
        }
        catch (OperationCanceledException)
        {
            // Coordinator shutdown is not a user-visible failure.
        }
        catch (Exception ex)
        {
            WindowsSelectionCapture.Diag($"image: failed {ex.GetType().Name}: {ex.Message}");
            _reportError("截图翻译遇到意外错误，请重试。");
        }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    private async Task<(bool Image, bool Text)> PresentEarlierAsync(
        Task<ImageTranslationResult> imageTask,
        Task<(ImageOcrResult Ocr, TranslationResult? Text)> textTask,
        string originApp)
    {
        // WhenAny also completes on a faulted or cancelled task; awaiting it then rethrows into
        // RunAsync's handlers.
        if (await Task.WhenAny(imageTask, textTask).ConfigureAwait(false) == imageTask)
        {
            var image = await imageTask.ConfigureAwait(false);
            // A failed image that finishes first shows nothing here; RunAsync still shows
            // recognized text later through showText.
            if (image is not { Succeeded: true }) return (false, false);
            _present(new ImageCaptureResult(image.JpegBytes, string.Empty, null, null, originApp));
            return (true, false);
        }

        var (ocr, text) = await textTask.ConfigureAwait(false);
        // Failed or empty OCR that finishes first shows nothing early, leaving the later steps to
        // decide.
        if (!ocr.Succeeded || ocr.Text.Length == 0) return (false, false);
        var textResult = text is { Succeeded: true } ? text : null;
        _present(new ImageCaptureResult(
            null,
            ocr.Text,
            textResult?.TranslatedText,
            textResult is null ? text?.Error?.Message : null,
            originApp,
            textResult?.SourceLanguage ?? string.Empty,
            textResult?.TargetLanguage ?? string.Empty,
            textResult?.Model ?? string.Empty,
            PicturePending: true));
        return (false, true);
    }

    private async Task<ImageTranslationResult> TranslateImageAsync(CapturedImage captured, AppSettings settings, Task<ImageOcrResult> ocrTask)
    {
        // With an automatic target, the recognized text serves as a sample for
        // choosing the translation direction.
        string? sampleText = null;
        // With a fixed target the image request does not wait for OCR. With an automatic target it
        // starts only after OCR completes.
        if (ImageTranslationPolicy.IsAuto(settings.TargetLanguage))
        {
            var ocr = await ocrTask.ConfigureAwait(false);
            if (ocr.Succeeded) sampleText = ocr.Text;
        }

        var (source, target) = ImageTranslationPolicy.Resolve(settings.SourceLanguage, settings.TargetLanguage, sampleText);
        var request = new ImageTranslationRequest(captured.PngBytes, source, target);
        return await _provider.TranslateImageAsync(request, _lifetime.Token).ConfigureAwait(false);
    }

    private async Task<(ImageOcrResult Ocr, TranslationResult? Text)> TranslateRecognizedAsync(
        Task<ImageOcrResult> ocrTask,
        AppSettings settings)
    {
        var ocr = await ocrTask.ConfigureAwait(false);
        // Failed or empty OCR skips text translation and returns a null text result.
        if (!ocr.Succeeded || ocr.Text.Length == 0) return (ocr, null);
        var text = await _translation.TranslateAsync(ocr.Text, settings, _lifetime.Token).ConfigureAwait(false);
        return (ocr, text);
    }

    public void Dispose()
    {
        // Exceptions from Cancel, such as those thrown by registered callbacks or on a second
        // Dispose, are swallowed so the source is still disposed.
        try { _lifetime.Cancel(); }
        catch { }
        _lifetime.Dispose();
    }
}
