using System.Globalization;
using System.Text;

namespace FastTranslation.Core.Documents;

/// <summary>
/// Plain text and Markdown translator. Each line with text is one <see cref="DocumentSegment"/>,
/// identified as "#L" and its zero-based line number. The indentation, the line ending and, in
/// Markdown, the heading, list and quote markers stay outside the segment; fenced code blocks are
/// not translated. Write-back keeps the source's encoding and line endings.
/// </summary>
public sealed class TextDocumentTranslator : IDocumentTranslator
{
    public TextDocumentTranslator(DocumentFormat format)
    {
        Format = format;
    }

    public DocumentFormat Format { get; }

    public async Task<IReadOnlyList<DocumentSegment>> LoadAsync(string path, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(path);
        var (text, _) = await ReadAsync(path, cancellationToken).ConfigureAwait(false);
        var segments = new List<DocumentSegment>();
        foreach (var (lineNumber, _, body, _) in Lines(text))
        {
            var status = SegmentTextPolicy.ShouldTranslate(body) ? SegmentStatus.Pending : SegmentStatus.Skipped;
            segments.Add(new DocumentSegment(segments.Count, LinePath(lineNumber), body, SourceLanguage: null, status));
        }
        return segments;
    }

    public async Task WriteBackAsync(
        string sourcePath,
        string outputPath,
        IReadOnlyList<DocumentSegment> segments,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sourcePath);
        ArgumentNullException.ThrowIfNull(outputPath);
        ArgumentNullException.ThrowIfNull(segments);
        var (text, encoding) = await ReadAsync(sourcePath, cancellationToken).ConfigureAwait(false);
        var byPath = segments.ToDictionary(s => s.Path, StringComparer.Ordinal);
        var lines = text.Split('\n');
        foreach (var (lineNumber, prefix, _, suffix) in Lines(text))
        {
            if (byPath.TryGetValue(LinePath(lineNumber), out var segment))
                lines[lineNumber] = prefix + SegmentTextPolicy.WriteBackText(segment) + suffix;
        }
        // The whole text is built first, so a cancelled run never leaves a partial output file.
        cancellationToken.ThrowIfCancellationRequested();
        await File.WriteAllTextAsync(outputPath, string.Join('\n', lines), encoding, CancellationToken.None)
            .ConfigureAwait(false);
    }

    private static async Task<(string Text, Encoding Encoding)> ReadAsync(string path, CancellationToken cancellationToken)
    {
        // UTF-8 unless a byte order mark says otherwise; the mark is written back when the source had one.
        using var reader = new StreamReader(path, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
        var text = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        return (text, reader.CurrentEncoding);
    }

    /// <summary>
    /// The translatable lines: "  - item\r" gives prefix "  - ", body "item" and suffix "\r".
    /// Splitting on '\n' alone keeps "\r\n" files intact, the '\r' staying in the suffix.
    /// </summary>
    private IEnumerable<(int LineNumber, string Prefix, string Body, string Suffix)> Lines(string text)
    {
        var inFence = false;
        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var trimmed = line.Trim();
            if (Format == DocumentFormat.Markdown && (trimmed.StartsWith("```", StringComparison.Ordinal) || trimmed.StartsWith("~~~", StringComparison.Ordinal)))
            {
                inFence = !inFence;
                continue;
            }
            if (inFence || trimmed.Length == 0) continue;

            var start = line.Length - line.TrimStart().Length;
            if (Format == DocumentFormat.Markdown) start += MarkdownMarkerLength(line.AsSpan(start));
            var end = line.TrimEnd().Length;
            if (start >= end) continue;
            yield return (i, line[..start], line[start..end], line[end..]);
        }
    }

    /// <summary>Length of a leading "# ", "> ", "- ", "* ", "+ " or "1. " marker, with its spaces.</summary>
    private static int MarkdownMarkerLength(ReadOnlySpan<char> line)
    {
        var length = 0;
        while (true)
        {
            var rest = line[length..];
            var marker = 0;
            if (rest.Length > 0 && rest[0] is '#' or '>')
                marker = rest.IndexOfAnyExcept(rest[0]);
            else if (rest.Length > 1 && rest[0] is '-' or '*' or '+' && rest[1] == ' ')
                marker = 1;
            else if (rest.IndexOfAnyExceptInRange('0', '9') is > 0 and var digits && digits < rest.Length && rest[digits] is '.' or ')')
                marker = digits + 1;
            if (marker <= 0 || marker >= rest.Length || rest[marker] != ' ') return length;
            length += marker;
            while (length < line.Length && line[length] == ' ') length++;
        }
    }

    private static string LinePath(int lineNumber) => "#L" + lineNumber.ToString(CultureInfo.InvariantCulture);
}
