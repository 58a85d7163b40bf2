using FastTranslation.Core;

namespace FastTranslation.Tests.Core;

/// <summary>Stands in for the platform's selection reader: fixed texts, counts clipboard reads.</summary>
internal sealed class FakeCapture : ISelectionCapture
{
    /// <summary>
    /// Public fields, so each test sets the texts directly.
    /// </summary>
    public string UiaText = "";
    public string ClipboardText = "";
    public int ClipboardReads;

    public event Action<TriggerEvent>? TriggerRaised;

    /// <summary>
    /// Invokes handlers synchronously. With completed fake tasks, the coordinator finishes before
    /// Raise returns.
    /// </summary>
    public void Raise(TriggerEvent trigger) => TriggerRaised?.Invoke(trigger);

    public Task<CapturedSelection> ReadSelectionAsync(ScreenPoint point, CancellationToken cancellationToken) =>
        Task.FromResult(Selection(UiaText));

    public Task<CapturedSelection> ReadViaClipboardAsync(long sourceWindowHandle, ScreenPoint anchor, CancellationToken cancellationToken)
    {
        ClipboardReads++;
        return Task.FromResult(Selection(ClipboardText, CaptureMethod.ClipboardFallback));
    }

    public static CapturedSelection Selection(string text, CaptureMethod method = CaptureMethod.UiAutomation) =>
        new(text, [], new ScreenPoint(5, 5), method, "notepad", 1, null, true);
}

/// <summary>Records what the card was told to show, in order.</summary>
internal sealed class FakePresenter : IResultPresenter
{
    public readonly List<string> Calls = [];

    public void ShowLoading(string sourceText, CapturedSelection selection) => Calls.Add("loading:" + sourceText);

    public void ShowCard(TranslationResult result, CapturedSelection selection) => Calls.Add("card:" + result.TranslatedText);

    public void ShowTransientError(string message) => Calls.Add("error:" + message);

    public void HideCard() => Calls.Add("hide");
}

/// <summary>Answers "译:" + text unless the test sets another answer; keeps every request.</summary>
internal sealed class FakeProvider : ITranslationProvider
{
    public readonly List<TranslationRequest> Requests = [];
    public Func<TranslationRequest, CancellationToken, Task<TranslationResult>> Answer = (r, _) => Task.FromResult(Ok(r));

    public Task<TranslationResult> TranslateAsync(TranslationRequest request, CancellationToken cancellationToken)
    {
        // Recorded before answering, so pending and failed requests are counted too.
        Requests.Add(request);
        return Answer(request, cancellationToken);
    }

    public static TranslationResult Ok(TranslationRequest r) =>
        new(r.Text, "译:" + r.Text, r.SourceLanguage, r.TargetLanguage, r.Model, 1, false);
}

public sealed class SelectionTranslationTests
{
    private readonly FakeCapture _capture = new();
    private readonly FakePresenter _presenter = new();
    private readonly FakeProvider _provider = new();
    private readonly AppSettings _settings = new();
    /// <summary>
    /// Collects the reason given each time a capture comes back empty.
    /// </summary>
    private readonly List<CaptureEmptyReason> _hints = [];

    private SelectionCoordinator Coordinator() =>
        new(_capture, _presenter, new TranslationService(_provider), () => _settings, captureEmptyHint: _hints.Add);

    private static TriggerEvent Trigger(string process) => new(TriggerKind.Drag, new ScreenPoint(5, 5), 1, process, 0);

    [Fact]
    public void TriggerTranslatesTheSelectionOntoTheCard()
    {
        // A zero-width space and extra spaces around it.
        _capture.UiaText = "good \u200B morning";
        using var coordinator = Coordinator();

        _capture.Raise(Trigger("notepad"));

        // The card shows the raw text while loading. The provider gets it with the zero-width
        // space removed and the spaces collapsed.
        Assert.Equal(["loading:good \u200B morning", "card:译:good morning"], _presenter.Calls);
        var request = Assert.Single(_provider.Requests);
        // Language codes reach the provider as the API's language names.
        Assert.Equal(("English", "Chinese"), (request.SourceLanguage, request.TargetLanguage));
    }

    [Fact]
    public async Task EmptyReadFallsBackToTheClipboard()
    {
        // The UI Automation text is empty, so only the clipboard can supply one.
        _capture.ClipboardText = "hello";
        using var coordinator = Coordinator();

        await coordinator.HandleTriggerAsync(Trigger("notepad"));

        Assert.Equal("card:译:hello", _presenter.Calls[^1]);
    }

    [Theory]
    [InlineData(false, "notepad", CaptureEmptyReason.ClipboardFallbackDisabled, 0)]
    [InlineData(true, " WindowsTerminal ", CaptureEmptyReason.ClipboardRisky, 0)]
    [InlineData(true, "notepad", CaptureEmptyReason.ClipboardEmpty, 1)]
    public async Task EmptyCaptureHidesTheCardAndNamesWhy(bool fallback, string process, CaptureEmptyReason reason, int clipboardReads)
    {
        _settings.ClipboardFallbackEnabled = fallback;
        using var coordinator = Coordinator();

        await coordinator.HandleTriggerAsync(Trigger(process));

        Assert.Equal(["hide"], _presenter.Calls);
        Assert.Equal([reason], _hints);
        Assert.Equal(clipboardReads, _capture.ClipboardReads);
        Assert.Empty(_provider.Requests);
    }

    [Fact]
    public async Task ExcludedProgramGetsNoCaptureCardOrHint()
    {
        _capture.UiaText = "secret";
        // The exclusion matches "keepass" regardless of case; nothing is captured, shown or
        // hinted.
        _settings.ExcludedProcesses = ["KeePass"];
        using var coordinator = Coordinator();

        await coordinator.HandleTriggerAsync(Trigger("keepass"));

        Assert.Empty(_presenter.Calls);
        Assert.Empty(_hints);
    }

    [Fact]
    public async Task NewerSessionOwnsTheCard()
    {
        // The first request answers only once cancelled, as a provider that ignores its token.
        _provider.Answer = (r, ct) =>
        {
            if (r.Text != "first") return Task.FromResult(FakeProvider.Ok(r));
            var late = new TaskCompletionSource<TranslationResult>();
            ct.Register(() => late.SetResult(FakeProvider.Ok(r)));
            return late.Task;
        };
        using var coordinator = Coordinator();

        var first = coordinator.TranslateCapturedAsync(FakeCapture.Selection("first"));
        await coordinator.TranslateCapturedAsync(FakeCapture.Selection("second"));
        // Awaited last, so the late first result has arrived before the calls are checked.
        await first;

        Assert.Equal(["loading:first", "loading:second", "card:译:second"], _presenter.Calls);
    }

    [Fact]
    public async Task ProviderFailureShowsATransientError()
    {
        _provider.Answer = (_, _) => Task.FromException<TranslationResult>(new HttpRequestException("down"));
        using var coordinator = Coordinator();

        await coordinator.TranslateCapturedAsync(FakeCapture.Selection("hello"));

        // The user-facing message is compared exactly.
        Assert.Equal("error:翻译失败,请重试", _presenter.Calls[^1]);
    }
}

public sealed class TranslationServiceTests
{
    private readonly FakeProvider _provider = new();
    private readonly AppSettings _settings = new() { SourceLanguage = "en", TargetLanguage = "zh" };

    [Theory]
    [InlineData("en", "zh", true)]
    [InlineData("auto", "zh", false)]
    public async Task DictionaryHitAnswersOfflineWithApiLanguageNames(string source, string target, bool offline)
    {
        var service = new TranslationService(_provider, EcdictFile.Load("apple\tˈæpl\tn. 苹果\t\tzk"));

        // Quotes and the comma are stripped before lookup. With an "auto" source the dictionary is
        // skipped and the provider is asked.
        var result = await service.TranslateAsync("“Apple,”", new AppSettings { SourceLanguage = source, TargetLanguage = target });

        Assert.Equal(offline, result.Dictionary is not null);
        Assert.Equal(offline ? 0 : 1, _provider.Requests.Count);
        if (offline)
            Assert.Equal(("苹果", "English", "Chinese", "ECDICT"), (result.TranslatedText, result.SourceLanguage, result.TargetLanguage, result.Model));
    }

    [Fact]
    public async Task CacheServesRepeatsPerSignInStateAndNeverFailures()
    {
        bool signedIn = false;
        var service = new TranslationService(_provider, isSignedIn: () => signedIn);

        await service.TranslateAsync("hello world", _settings);
        // Whitespace and zero-width characters normalise to the same cache key.
        Assert.True((await service.TranslateAsync(" hello\u200B   world ", _settings)).FromCache);
        signedIn = true;
        // Sign-in state is part of the key, so the same text is asked again.
        Assert.False((await service.TranslateAsync("hello world", _settings)).FromCache);
        Assert.Equal(2, _provider.Requests.Count);

        // A result carrying an error is never cached: two calls make two more requests.
        _provider.Answer = (r, _) => Task.FromResult(FakeProvider.Ok(r) with { Error = TranslationError.RateLimited() });
        await service.TranslateAsync("bye", _settings);
        await service.TranslateAsync("bye", _settings);
        Assert.Equal(4, _provider.Requests.Count);
    }

    [Fact]
    public async Task NewerRequestCancelsTheOlderAndItsLateResultIsNotCached()
    {
        var late = new TaskCompletionSource<TranslationResult>();
        CancellationToken firstToken = default;
        _provider.Answer = (r, ct) =>
        {
            if (r.Text != "one") return Task.FromResult(FakeProvider.Ok(r));
            firstToken = ct;
            return late.Task;
        };
        var service = new TranslationService(_provider);

        var first = service.TranslateAsync("one", _settings);
        await service.TranslateAsync("two", _settings);
        // The first result arrives only after the second request has finished.
        late.SetResult(FakeProvider.Ok(_provider.Requests[0]));

        Assert.True(firstToken.IsCancellationRequested);
        Assert.Equal(TranslationErrorCode.Cancelled, (await first).Error?.Code);
        // The cancelled request's late result was not cached.
        Assert.False((await service.TranslateAsync("one", _settings)).FromCache);
    }

    [Theory]
    [InlineData("?!", false, TranslationErrorCode.InvalidResponse)]
    [InlineData(null, false, TranslationErrorCode.ContentTooLong)]
    [InlineData("hello", true, TranslationErrorCode.Cancelled)]
    public async Task RefusesWithoutCallingTheProvider(string? text, bool cancelled, TranslationErrorCode code)
    {
        var service = new TranslationService(_provider);

        var result = await service.TranslateAsync(text ?? new string('a', TranslationRequest.MaxInputLength + 1),
            _settings, new CancellationToken(cancelled));

        Assert.Equal(code, result.Error?.Code);
        Assert.Empty(_provider.Requests);
    }
}
