/*
 * Holds one translation's outcome: request and output text, languages, model, timing and cache
 * origin, plus optional extras set through init properties.
 */
using FastTranslation.Core.Lexicon;

namespace FastTranslation.Core;

public sealed record TranslationResult(
    string RequestText,
    string TranslatedText,
    string SourceLanguage,
    string TargetLanguage,
    string Model,
    long ElapsedMs,
    bool FromCache)
{
    public TranslationError? Error { get; init; }

    public TokenUsage? Usage { get; init; }

    /// <summary>
    /// 界面给用户看的友情提示。
    /// 有这份提示时请求已经成功,不该走失败的红字分支。
    /// </summary>
    public string? Notice { get; init; }

    /// <summary>
    /// 翻译成功时顺手查到的词典释义。
    /// </summary>
    public DictionaryEntry? Dictionary { get; init; }

    /// <summary>
    /// Success depends only on Error being null; Usage, Notice or Dictionary never change it.
    /// </summary>
    public bool Succeeded => Error is null;
}
