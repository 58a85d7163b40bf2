using FastTranslation.Core;

namespace FastTranslation.Providers.QwenMt;

public sealed class QwenMtImageOptions
{
    /// <summary>DashScope's native API root; App points it at the gateway's /v1/image while signed in.</summary>
    public string BaseUrl { get; init; } = "https://dashscope.aliyuncs.com/api/v1";

    public int TimeoutSeconds { get; init; } = 60;

    public IReadOnlyDictionary<string, string>? ExtraHeaders { get; init; }
}

/// <summary>
/// qwen-mt-image as an asynchronous task: create it with the picture as a data URL, poll the task
/// until it ends, then fetch the translated picture from the address it names.
/// </summary>
public sealed class QwenMtImageTranslator : IImageTranslationProvider, IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);
    private readonly QwenMtImageOptions _options;
    private readonly QwenCall _call;

    /// <param name="http">A given client is not disposed with the translator.</param>
    public QwenMtImageTranslator(Func<string?> apiKey, QwenMtImageOptions? options = null, HttpClient? http = null)
    {
        _options = options ?? new QwenMtImageOptions();
        _call = new QwenCall(apiKey, _options.TimeoutSeconds, _options.ExtraHeaders, http);
    }

    public async Task<ImageTranslationResult> TranslateImageAsync(ImageTranslationRequest request, CancellationToken cancellationToken)
    {
        // TickCount64 is monotonic milliseconds, so clock changes do not skew the elapsed time.
        var started = Environment.TickCount64;
        var root = _options.BaseUrl.TrimEnd('/');
        try
        {
            // One timeout covers creating the task, every poll and the download, 60 seconds by
            // default in all.
            using var timeout = _call.StartTimeout(cancellationToken);
            // The async header makes the service return a task to poll instead of the finished
            // picture.
            var body = await _call.PostAsync(root + "/services/aigc/image2image/image-synthesis", new
            {
                model = request.Model,
                input = new
                {
                    image_url = "data:image/png;base64," + Convert.ToBase64String(request.PngBytes),
                    source_lang = request.SourceLanguage,
                    target_lang = request.TargetLanguage,
                },
            }, timeout.Token, asyncHeader: "enable").ConfigureAwait(false);
            var output = body.GetProperty("output");
            var taskId = output.GetProperty("task_id").GetString();
            // Only the timeout or the caller's token ends a task that stays pending; there is no
            // poll count limit.
            while (output.GetProperty("task_status").GetString() is "PENDING" or "RUNNING")
            {
                await Task.Delay(PollInterval, timeout.Token).ConfigureAwait(false);
                output = (await _call.GetAsync($"{root}/tasks/{taskId}", timeout.Token).ConfigureAwait(false)).GetProperty("output");
            }
            // Any end state other than SUCCEEDED is a failure; the service's message is preferred,
            // otherwise the status itself is shown.
            if (output.GetProperty("task_status").GetString() != "SUCCEEDED")
            {
                var message = output.TryGetProperty("message", out var m) ? m.GetString() : output.GetProperty("task_status").GetString();
                throw new QwenCallException(new TranslationError(TranslationErrorCode.InvalidResponse, "图片翻译失败:" + message));
            }
            var imageUrl = output.GetProperty("image_url").GetString()!;
            // The download sends no key; the returned address is fetched as is.
            var image = await _call.DownloadAsync(imageUrl, timeout.Token).ConfigureAwait(false);
            return new ImageTranslationResult(image, request.SourceLanguage, request.TargetLanguage, request.Model,
                Environment.TickCount64 - started, imageUrl);
        }
        catch (Exception ex) when (QwenCall.TryMap(ex, cancellationToken, out var error))
        {
            // A failure returns an empty picture and address with Error set, so callers check
            // Error rather than catch.
            return new ImageTranslationResult(Array.Empty<byte>(), request.SourceLanguage, request.TargetLanguage,
                request.Model, Environment.TickCount64 - started, string.Empty) { Error = error };
        }
    }

    public void Dispose() => _call.Dispose();
}
