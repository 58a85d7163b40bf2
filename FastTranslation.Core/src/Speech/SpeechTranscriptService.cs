using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FastTranslation.Core.Speech;

/// <summary>
/// The speech-tab transcription pipeline: recognized `原:` lines in arrival order, finals merging
/// into the line in place, a debounce that micro-batches finals into one translation request split
/// back per sentence by line breaks, a bounded-parallel worker, and a bounded waiting queue that
/// drops the oldest batch under back-pressure. Translation itself is an injected delegate.
/// </summary>
public sealed class SpeechTranscriptService : IDisposable
{
  private readonly Func<string, CancellationToken, Task<string>> _translate;
  private readonly SpeechSessionOptions _options;
  private readonly TimeProvider _time;
  /// <summary>
  /// Null when DebounceMs is zero or less; then DrainDebounce has to be called by the caller.
  /// </summary>
  private readonly ITimer? _timer;
  private int _inFlight;
  private int _dropped;

  public event Action<SpeechTranscriptLine>? LineUpdated;

  private readonly object _gate = new();
  private readonly Dictionary<int, SpeechTranscriptLine> _lines = [];
  private readonly List<int> _pending = [];
  private readonly ConcurrentQueue<List<int>> _queue = new();
  private readonly CancellationTokenSource _lifetime = new();

  public SpeechTranscriptService(
    Func<string, CancellationToken, Task<string>> translate,
    SpeechSessionOptions options,
    TimeProvider? time = null)
  {
    _translate = translate ?? throw new ArgumentNullException(nameof(translate));
    _options = options;
    _time = time ?? TimeProvider.System;
    if (_options.DebounceMs > 0)
      _timer = _time.CreateTimer(DrainDebounce, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
  }

  /// <summary>Batches dropped so far by the back-pressure policy (tests observe it).</summary>
  public int DroppedCount => _dropped;

  /// <summary>Current transcript, sentence order.</summary>
  public IReadOnlyList<SpeechTranscriptLine> Snapshot()
  {
    lock (_gate) return [.. _lines.Values.OrderBy(l => l.SentenceId)];
  }

  /// <summary>
  /// Fold one recognizer outcome.
  /// A nonfinal creates the sentence's line immediately so it shows in arrival order; the final
  /// updates that same line in place and queues it for translation.
  /// </summary>
  public void SubmitSentence(int sentenceId, string text, bool final)
  {
    SpeechTranscriptLine line;
    var armTimer = false;
    lock (_gate)
    {
      if (_lines.TryGetValue(sentenceId, out var existing))
        line = existing with { Source = text, IsFinal = final || existing.IsFinal };
      else
        line = new SpeechTranscriptLine(sentenceId, text, "", final, _time.GetUtcNow());
      _lines[sentenceId] = line;
      // Runs under the lock, so a sentence just added can itself be evicted when it has the lowest
      // id.
      EvictOverflow();
      if (final && !_pending.Contains(sentenceId))
      {
        // Only the first pending final arms the timer, so the window runs from the first final,
        // not the last.
        armTimer = _pending.Count == 0;
        _pending.Add(sentenceId);
      }
    }
    // Timer and event run outside the lock so handlers cannot deadlock against the gate.
    if (armTimer) _timer?.Change(TimeSpan.FromMilliseconds(_options.DebounceMs), Timeout.InfiniteTimeSpan);
    LineUpdated?.Invoke(line);
  }

  /// <summary>
  /// Fired by the debounce timer: everything pending becomes one micro-batch, which enters the
  /// bounded queue and the worker pool drains it.
  /// </summary>
  public void DrainDebounce(object? state = null)
  {
    List<int> batch;
    lock (_gate)
    {
      batch = [.. _pending];
      _pending.Clear();
    }
    if (batch.Count == 0) return;
    // Drops the oldest waiting batches until there is room; the new batch is always enqueued.
    while (_queue.Count >= _options.QueueCapacity && _queue.TryDequeue(out _))
      Interlocked.Increment(ref _dropped);
    _queue.Enqueue(batch);
    TryStartNext();
  }

  public void Dispose()
  {
    _lifetime.Cancel();
    _timer?.Dispose();
  }

  private void TryStartNext()
  {
    // After Dispose no new batches start; queued ones stay unprocessed.
    if (_lifetime.IsCancellationRequested) return;
    lock (_gate)
    {
      // In-flight count and dequeue share the lock so at most MaxConcurrency batches run.
      if (_inFlight >= _options.MaxConcurrency || !_queue.TryDequeue(out var batch)) return;
      _inFlight++;
      _ = RunBatchAsync(batch);
    }
  }

  private async Task RunBatchAsync(List<int> batch)
  {
    try
    {
      string text;
      lock (_gate)
      {
        // Sentences evicted while waiting leave the batch, so the reply lines still match it.
        batch.RemoveAll(id => !_lines.ContainsKey(id));
        var sources = new List<string>(batch.Count);
        foreach (var id in batch)
          if (_lines.TryGetValue(id, out var line)) sources.Add(line.Source);
        // Every sentence was evicted; the finally block still releases the slot.
        if (sources.Count == 0) return;
        // Sentences are joined one per line so the reply can be split back by line breaks.
        text = string.Join("\n", sources);
      }
      var translated = await _translate(text, _lifetime.Token).ConfigureAwait(false);
      Backfill(batch, translated);
    }
    catch (Exception)
    {
      // Silent degrade: the `原:` line stays and gets no `译:`.
    }
    finally
    {
      lock (_gate) _inFlight--;
      // A finished batch pulls the next queued one, keeping the pool busy without a separate loop.
      TryStartNext();
    }
  }

  /// <summary>
  /// Split the joined translation back per sentence: one translated line per sentence in the
  /// batch, in order, split on line breaks. When the line count disagrees with the sentence count
  /// (a model that merged or dropped sentences), the whole translation lands on the first sentence
  /// still in the transcript rather than smearing across rows.
  /// </summary>
  private void Backfill(List<int> batch, string translated)
  {
    var parts = translated.Replace("\r\n", "\n").Split('\n');
    // Example: 3 sentences and a 2-line reply puts the whole reply on the first and clears the
    // other two.
    var aligned = parts.Length == batch.Count;
    var changed = new List<SpeechTranscriptLine>();
    lock (_gate)
    {
      for (var i = 0; i < batch.Count; i++)
      {
        // Sentences evicted during translation are skipped, though they still count toward
        // alignment.
        if (!_lines.TryGetValue(batch[i], out var line)) continue;
        var target = aligned ? parts[i].Trim() : (changed.Count == 0 ? translated.Trim() : "");
        line = line with { Target = target };
        _lines[batch[i]] = line;
        changed.Add(line);
      }
    }
    // Events fire after the lock is released, in batch order.
    foreach (var line in changed) LineUpdated?.Invoke(line);
  }

  private void EvictOverflow()
  {
    while (_lines.Count > _options.MaxSentences)
    {
      // The smallest sentence id is treated as oldest.
      var oldest = _lines.Keys.Min();
      _lines.Remove(oldest);
    }
  }
}
