using FastTranslation.Core.Account;
using FastTranslation.Core.Speech;
using Microsoft.Extensions.Time.Testing;

namespace FastTranslation.Tests.Core;

public sealed class SpeechPipelineTests
{
    /// <summary>
    /// Only the monthly and daily remaining characters vary here; every other usage field is zero,
    /// null or empty.
    /// </summary>
    private static AccountUsage Remaining(int monthly, int? daily) => new(0, null, 0, null, monthly, daily, "", "");

    private static string[] Targets(SpeechTranscriptService service) => service.Snapshot().Select(l => l.Target).ToArray();

    /// <summary>
    /// Thirty seconds is 1500 characters: 1500 passes and 1499 is refused. A null daily figure sets
    /// no daily limit. When both are short, the monthly refusal is the one given.
    /// </summary>
    [Theory]
    [InlineData(1500, null, null)]
    [InlineData(5000, 1500, null)]
    [InlineData(5000, 1499, "今天剩余不够")]
    [InlineData(1499, 100, "本月剩余不够")]
    public void QuotaGateNeedsThirtySecondsLeft(int monthly, int? daily, string? refusal)
    {
        string? text = SpeechQuotaGate.Refusal(Remaining(monthly, daily));

        if (refusal is null) Assert.Null(text);
        else Assert.Contains(refusal, text);
    }

    /// <summary>
    /// At 50 characters a second, 149 gives 2.98 s, shown as "2 秒". 5999 gives 119 s, shown as "1
    /// 分钟". Negative input shows 0.
    /// </summary>
    [Theory]
    [InlineData(149, "2 秒")]
    [InlineData(-10, "0 秒")]
    [InlineData(5999, "1 分钟")]
    public void DurationTruncatesAtFiftyCharsASecond(int chars, string expected) =>
        Assert.Equal(expected, SpeechQuotaGate.DescribeDuration(chars));

    /// <summary>
    /// Nothing goes out 499 ms after the first final. At 500 ms both finals leave together as one
    /// call, and the reply is split back onto its lines.
    /// </summary>
    [Fact]
    public void FinalsWithinTheDebounceGoOutAsOneBatchAndSplitBack()
    {
        var time = new FakeTimeProvider();
        var sent = new List<string>();
        using var service = new SpeechTranscriptService(
            (text, _) => { sent.Add(text); return Task.FromResult(text.ToUpperInvariant()); },
            new SpeechSessionOptions(16000), time);

        // The partial "hel" is replaced by the final text of the same sentence and is never sent.
        service.SubmitSentence(1, "hel", final: false);
        service.SubmitSentence(1, "hello", final: true);
        time.Advance(TimeSpan.FromMilliseconds(300));
        service.SubmitSentence(2, "world", final: true);
        time.Advance(TimeSpan.FromMilliseconds(199));
        Assert.Empty(sent);
        time.Advance(TimeSpan.FromMilliseconds(1));

        Assert.Equal(["hello\nworld"], sent);
        Assert.Equal([("hello", "HELLO"), ("world", "WORLD")], service.Snapshot().Select(l => (l.Source, l.Target)));
    }

    /// <summary>
    /// A reply without one line per source stays on the first line, and the later lines stay empty
    /// and untranslated. A failed call leaves every line empty.
    /// </summary>
    [Theory]
    [InlineData("ONE TWO", "ONE TWO")]
    [InlineData(null, "")]
    public void MismatchedOrFailedReplyNeverSmearsAcrossLines(string? reply, string first)
    {
        using var service = new SpeechTranscriptService(
            (_, _) => reply is null ? Task.FromException<string>(new HttpRequestException()) : Task.FromResult(reply),
            new SpeechSessionOptions(16000, DebounceMs: 0));

        service.SubmitSentence(1, "one", final: true);
        service.SubmitSentence(2, "two", final: true);
        service.DrainDebounce();

        Assert.Equal([first, ""], Targets(service));
        Assert.True(service.Snapshot()[1].IsUntranslated);
    }

    /// <summary>
    /// With one call in flight and room for one waiting batch, "c" pushes out the waiting "b". So
    /// "b" is never sent, its line stays empty and DroppedCount is 1.
    /// </summary>
    [Fact]
    public async Task FullQueueDropsTheOldestWaitingBatch()
    {
        var held = new TaskCompletionSource<string>();
        var sent = new List<string>();
        using var service = new SpeechTranscriptService(
            (text, _) => { lock (sent) sent.Add(text); return text == "a" ? held.Task : Task.FromResult(text + "!"); },
            new SpeechSessionOptions(16000, DebounceMs: 0, MaxConcurrency: 1, QueueCapacity: 1));

        foreach (var (id, text) in new[] { (1, "a"), (2, "b"), (3, "c") })
        {
            service.SubmitSentence(id, text, final: true);
            service.DrainDebounce();
        }
        var backfilled = new TaskCompletionSource();
        // Replies arrive asynchronously, so the test waits for the third line to get its text
        // before asserting.
        service.LineUpdated += line => { if (line.SentenceId == 3 && line.Target.Length > 0) backfilled.TrySetResult(); };
        held.SetResult("a!");

        await backfilled.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(1, service.DroppedCount);
        Assert.Equal(["a", "c"], sent);
        Assert.Equal(["a!", "", "c!"], Targets(service));
    }

    /// <summary>
    /// Non-final sentences count toward MaxSentences too. The third submission evicts sentence 1.
    /// </summary>
    [Fact]
    public void OldestSentencesAreEvictedBeyondTheCap()
    {
        using var service = new SpeechTranscriptService((t, _) => Task.FromResult(t), new SpeechSessionOptions(16000, MaxSentences: 2, DebounceMs: 0));

        for (int id = 1; id <= 3; id++) service.SubmitSentence(id, "s" + id, final: false);

        Assert.Equal([2, 3], service.Snapshot().Select(l => l.SentenceId));
    }
}
