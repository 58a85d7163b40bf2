using System.Globalization;
using System.Xml;

namespace FastTranslation.Core.Documents;

/// <summary>
/// Runs one document translation: loads the segments through the format's translator, sends the
/// pending ones one by one, and writes the copy as "&lt;name&gt;.&lt;lang&gt;.&lt;ext&gt;". Every
/// outcome goes out through the callbacks (present, reportError, reportProgress), which may be
/// invoked off the UI thread.
/// </summary>
public sealed class DocumentTranslationCoordinator
{
    private readonly Func<DocumentFormat, IDocumentTranslator> _translatorFor;
    private readonly Func<string, string, Guid, CancellationToken, Task<string>> _translateSegment;
    private readonly Func<string?> _outputFolder;
    private readonly Action<DocumentJobResult> _present;
    private readonly Action<string> _reportError;
    private readonly Action<double, int, int> _reportProgress;
    private readonly string? _logPath;
    private readonly Action<string>? _trace;

    /// <param name="outputFolder">Folder for the translated copy; null writes it beside the source.</param>
    /// <param name="logPath">When set, every run line is also appended to this file.</param>
    public DocumentTranslationCoordinator(
        Func<DocumentFormat, IDocumentTranslator> translatorFor,
        Func<string, string, Guid, CancellationToken, Task<string>> translateSegment,
        Func<string?> outputFolder,
        Action<DocumentJobResult> present,
        Action<string> reportError,
        Action<double, int, int> reportProgress,
        string? logPath = null,
        Action<string>? trace = null)
    {
        _translatorFor = translatorFor;
        _translateSegment = translateSegment;
        _outputFolder = outputFolder;
        _present = present;
        _reportError = reportError;
        _reportProgress = reportProgress;
        _logPath = logPath;
        _trace = trace;
    }

    /// <summary>
    /// Segment count and the characters a run would send. Null when the file can't be read; the
    /// reason then goes to reportError.
    /// </summary>
    public async Task<DocumentPreview?> PreviewAsync(string path, CancellationToken cancellationToken)
    {
        var loaded = await LoadAsync(path, cancellationToken).ConfigureAwait(false);
        if (loaded is not (_, var segments)) return null;
        return new DocumentPreview(segments.Count, PendingChars(segments));
    }

    /// <summary>
    /// remainingChars is the month's allowance when it could be read; a document needing more is
    /// refused before any call. Cancellation ends the run without an output file.
    /// </summary>
    public async Task RunAsync(string path, string targetLanguage, int? remainingChars, CancellationToken cancellationToken)
    {
        var loaded = await LoadAsync(path, cancellationToken).ConfigureAwait(false);
        if (loaded is not (var translator, var segments)) return;
        var needed = PendingChars(segments);
        if (remainingChars is int remaining && needed > remaining)
        {
            _reportError(string.Format(CultureInfo.InvariantCulture,
                "本月剩余 {0:N0} 字符，这份文档约需 {1:N0} 字符，额度不够。", remaining, needed));
            return;
        }

        Log($"run {Path.GetFileName(path)} → {targetLanguage}: {segments.Count} segments, {needed} chars");
        var done = segments.Count(s => s.Status != SegmentStatus.Pending);
        Progress(done, segments.Count);
        try
        {
            foreach (var segment in segments.Where(s => s.Status == SegmentStatus.Pending))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // One operation id per segment lets the gateway tell this call from any other.
                var operationId = Guid.NewGuid();
                try
                {
                    segment.Target = await _translateSegment(segment.Source, targetLanguage, operationId, cancellationToken)
                        .ConfigureAwait(false);
                    segment.Status = SegmentStatus.Done;
                }
                catch (QuotaExhaustedException ex)
                {
                    // The quota is spent for every later segment too, so the whole run stops here.
                    Log($"quota exhausted at segment {segment.Index}: {ex.Message}");
                    _reportError(ex.Message + "，文档翻译已停止。");
                    return;
                }
                catch (GatewayResultUnavailableException ex)
                {
                    // Not a quota stop: the gateway took this one call but lost its result, so only
                    // this segment fails and the run goes on.
                    Log($"segment {segment.Index} result unavailable ({operationId}): {ex.Message}");
                    segment.Status = SegmentStatus.Failed;
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    Log($"segment {segment.Index} failed: {ex.GetType().Name}: {ex.Message}");
                    segment.Status = SegmentStatus.Failed;
                }
                Progress(++done, segments.Count);
            }

            cancellationToken.ThrowIfCancellationRequested();
            var outputPath = OutputPathFor(path, targetLanguage);
            await translator.WriteBackAsync(path, outputPath, segments, cancellationToken)
                .ConfigureAwait(false);
            var translated = segments.Where(s => s.Status == SegmentStatus.Done).ToList();
            var failed = segments.Where(s => s.Status == SegmentStatus.Failed).ToList();
            Log($"wrote {outputPath}: {translated.Count} translated, {failed.Count} failed");
            _present(new DocumentJobResult(outputPath, segments.Count, translated.Count, translated.Sum(s => s.Source.Length))
            {
                Failed = failed,
            });
        }
        // A cancelled call may also end in another exception (App turns a cancelled result into one).
        catch (Exception) when (cancellationToken.IsCancellationRequested)
        {
            Log("run cancelled");
            _reportError("文档翻译已取消，没有生成译文文件。");
        }
        catch (Exception ex) when (IsFileError(ex))
        {
            Log($"write failed: {ex.GetType().Name}: {ex.Message}");
            _reportError("译文文件写入失败：" + ex.Message);
        }
    }

    /// <summary>"C:\a\报告.docx" with "en" gives "C:\a\报告.en.docx", or the same name in the output folder when one is set.</summary>
    private string OutputPathFor(string path, string targetLanguage)
    {
        var folder = _outputFolder() ?? Path.GetDirectoryName(Path.GetFullPath(path))!;
        return Path.Combine(folder, Path.GetFileNameWithoutExtension(path) + "." + targetLanguage + Path.GetExtension(path));
    }

    /// <summary>The format's translator and the segments it read; null when the file can't be read.</summary>
    private async Task<(IDocumentTranslator Translator, IReadOnlyList<DocumentSegment> Segments)?> LoadAsync(
        string path, CancellationToken cancellationToken)
    {
        if (!DocumentFormats.TryFromPath(path, out var format))
        {
            _reportError("不支持这种文件，只能翻译 " + DocumentFormats.SupportedExtensions);
            return null;
        }

        try
        {
            var translator = _translatorFor(format);
            return (translator, await translator.LoadAsync(path, cancellationToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception ex) when (IsFileError(ex))
        {
            Log($"load {Path.GetFileName(path)} failed: {ex.GetType().Name}: {ex.Message}");
            _reportError("无法读取这个文档：" + ex.Message);
            return null;
        }
    }

    private static int PendingChars(IReadOnlyList<DocumentSegment> segments) =>
        segments.Where(s => s.Status == SegmentStatus.Pending).Sum(s => s.Source.Length);

    private static bool IsFileError(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or InvalidDataException or XmlException;

    private void Progress(int done, int total) =>
        _reportProgress(total == 0 ? 1 : (double)done / total, done, total);

    private void Log(string line)
    {
        _trace?.Invoke("document: " + line);
        if (_logPath is null) return;
        try { File.AppendAllText(_logPath, DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture) + " " + line + Environment.NewLine); }
        catch (IOException) { }
    }
}
