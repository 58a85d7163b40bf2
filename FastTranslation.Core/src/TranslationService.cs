/*
 * Handles each translation request. It normalizes and checks the text and resolves the language
 * pair. It then answers from a cache, from the optional local dictionary for single English words,
 * or through the provider. Each dictionary hit or provider call cancels the previous provider call
 * through _inFlight. Successful results enter a cache of at most 500 entries, evicted least
 * recently used first.
 */
using System.Collections.Concurrent;
using FastTranslation.Core.Lexicon;

namespace FastTranslation.Core;

/// <summary>
/// 翻译编排：取消中间请求、LRU 缓存。
/// </summary>
public sealed class TranslationService
{
    private const int CacheCapacity = 500;

    private readonly ITranslationProvider _provider;
    private readonly ILexicon? _lexicon;          // 本地词典短路（可选）
    private readonly Func<bool> _isSignedIn;
    private readonly ConcurrentDictionary<string, TranslationResult> _cache = new();
    private readonly object _cacheEvictionLock = new();
    private readonly LinkedList<string> _cacheOrder = new();
    /// <summary>
    /// Cancellation source of the newest provider call, or null when none is running or a
    /// dictionary hit cleared it.
    /// </summary>
    private CancellationTokenSource? _inFlight;

    /// <param name="isSignedIn">
    /// Signed in, the provider answers through the account's gateway; signed out, with the user's
    /// own key. Cached results are kept apart by that state.
    /// </param>
    public TranslationService(ITranslationProvider provider, ILexicon? lexicon = null, Func<bool>? isSignedIn = null)
    {
        _provider = provider;
        _lexicon = lexicon;
        _isSignedIn = isSignedIn ?? (() => false);
    }

    /// <summary>译英词汇：本地词典（ECDICT）直接查表，命中即返回、不走网络。</summary>
    private bool TryLexicon(string normalized, string source, string target, AppSettings settings,
        out TranslationResult result)
    {
        result = null!;
        // The shortcut needs the resolved pair to be exactly en to zh; an unresolved "auto" source
        // never qualifies.
        if (_lexicon is null || target != "zh" || source != "en")
        {
            return false;
        }

        var word = WordShape.TryNormalize(normalized);
        if (word is null)
        {
            return false;
        }

        var started = Environment.TickCount64;
        if (!_lexicon.TryLookup(word, out var entry))
        {
            return false;
        }

        // The dictionary summary becomes the translation, and the dictionary source name fills the
        // position that a network result uses for its model.
        result = new TranslationResult(normalized, entry.Summary,
            LanguageCatalog.ToApiName(source), LanguageCatalog.ToApiName(target), DictionaryEntry.SourceName,
            Environment.TickCount64 - started, FromCache: false)
        {
            Dictionary = entry,
        };
        return true;
    }

    /// <summary>
    /// 翻译文本。新请求到达会取消仍在进行的上一个请求。
    /// external 用于承载方（如翻译超时）注入的外部取消。
    /// </summary>
    public Task<TranslationResult> TranslateAsync(
        string? text, AppSettings settings, CancellationToken external = default)
    {
        string normalized = TextNormalization.Normalize(text);
        // Empty or punctuation-only input returns at once, without cancelling the running request
        // or touching the cache.
        if (!TextNormalization.IsMeaningful(normalized))
        {
            return Task.FromResult(new TranslationResult(
                text!, string.Empty, settings.SourceLanguage, settings.TargetLanguage,
                settings.Model, 0, false)
            {
                Error = new TranslationError(TranslationErrorCode.InvalidResponse, "没有可翻译的文本"),
            });
        }

        if (normalized.Length > TranslationRequest.MaxInputLength)
        {
            return Task.FromResult(new TranslationResult(
                text!, string.Empty, settings.SourceLanguage, settings.TargetLanguage,
                settings.Model, 0, false)
            {
                Error = TranslationError.ContentTooLong(normalized.Length, TranslationRequest.MaxInputLength),
            });
        }

        var (source, target) = LanguagePolicy.Resolve(
            settings.SourceLanguage, settings.TargetLanguage, normalized);

        var request = new TranslationRequest(
            normalized,
            LanguageCatalog.ToApiName(source),
            LanguageCatalog.ToApiName(target),
            settings.Model);

        // The key holds sign-in state, model, API language names and normalized text, so results
        // fetched with the user's own key and through the account never share an entry.
        string cacheKey = $"{(_isSignedIn() ? "account" : "own")}|{request.Model}|{request.SourceLanguage}>{request.TargetLanguage}|{request.Text}";
        if (_cache.TryGetValue(cacheKey, out var cached))
        {
            TouchCacheKey(cacheKey);
            // A hit leaves the running request alone and returns a copy marked FromCache; the
            // stored entry is unchanged.
            return Task.FromResult(cached with { FromCache = true });
        }

        // This check comes after the cache lookup, so a cached answer is still returned when
        // external is already cancelled.
        if (external.IsCancellationRequested)
        {
            return Task.FromResult(new TranslationResult(
                text!, string.Empty, source, target,
                settings.Model, 0, false)
            { Error = TranslationError.Cancelled() });
        }

        // 本地词典短路（ECDICT）：译英词汇命中即返回，不走网络。
        if (TryLexicon(normalized, source, target, settings, out var lexical))
        {
            // Cancelling the prior call keeps an older network answer from landing after this one;
            // Cancel throws ObjectDisposedException if that call's cleanup already ran, which the
            // empty catch absorbs.
            var prior = Interlocked.Exchange(ref _inFlight, null);
            try
            {
                prior?.Cancel();
            }
            catch { }
            _cache[cacheKey] = lexical;
            EvictIfNeeded(cacheKey);
            return Task.FromResult(lexical);
        }

        // The new source is stored before the old one is cancelled, so this request is current
        // from here on.
        var cts = new CancellationTokenSource();
        var prev = Interlocked.Exchange(ref _inFlight, cts);
        try
        {
            prev?.Cancel();
        }
        catch { }

        // Cancels the provider call when either a newer request or the host's token fires;
        // RunAsync disposes both sources.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, external);
        return RunAsync(request, cacheKey, linked.Token, linked, cts);
    }

    private async Task<TranslationResult> RunAsync(
        TranslationRequest request, string cacheKey, CancellationToken token,
        CancellationTokenSource linked, CancellationTokenSource inFlight)
    {
        try
        {
            var result = await _provider.TranslateAsync(request, token).ConfigureAwait(false);
            // A call cancelled after the provider returned is reported as Cancelled and not
            // cached, even if it succeeded.
            if (token.IsCancellationRequested)
            {
                return result with { Error = TranslationError.Cancelled() };
            }

            if (result.Succeeded)
            {
                _cache[cacheKey] = result;
                EvictIfNeeded(cacheKey);
            }

            return result;
        }
        finally
        {
            linked.Dispose();
            // Only the still-current request clears the slot; CompareExchange leaves a newer
            // request's source in place if one arrived after the check.
            if (ReferenceEquals(_inFlight, inFlight))
            {
                Interlocked.CompareExchange(ref _inFlight, null, inFlight);
                inFlight.Dispose();
            }
            else
            {
                inFlight.Dispose();
            }
        }
    }

    private void TouchCacheKey(string key)
    {
        lock (_cacheEvictionLock)
        {
            // LinkedList.Remove is linear in the cache size, at most about 500 nodes. A key that
            // another request evicted meanwhile is not put back.
            if (_cacheOrder.Remove(key)) _cacheOrder.AddLast(key);
        }
    }

    private void EvictIfNeeded(string newestKey)
    {
        lock (_cacheEvictionLock)
        {
            // A key stored again keeps one order node, so its older node cannot evict it early.
            _cacheOrder.Remove(newestKey);
            _cacheOrder.AddLast(newestKey);
            while (_cacheOrder.Count > CacheCapacity)
            {
                // The list front is the least recently used key; when a 501st key arrives, the
                // first key leaves both the list and _cache.
                var oldest = _cacheOrder.First!.Value;
                _cacheOrder.RemoveFirst();
                _cache.TryRemove(oldest, out _);
            }
        }
    }
}
