using System.Globalization;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace FastTranslation.Core.Documents;

/// <summary>
/// OOXML WordprocessingML translator. Each paragraph in document, header, footer, and note parts is
/// one <see cref="DocumentSegment"/>, identified by its part name and zero-based ordinal.
/// Write-back replaces text paragraph-by-paragraph and preserves every other entry byte for byte.
/// </summary>
public sealed class DocxDocumentTranslator : IDocumentTranslator
{
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    // Runs containing these children are not plain text and are left untouched on write-back.
    private static readonly XName[] NonTextRunChildren =
        [W + "drawing", W + "pict", W + "object", W + "fldChar"];

    private const string DocumentPart = "word/document.xml";
    private const int MaxEntries = 4096;
    private const long MaxExpandedBytes = 64L * 1024 * 1024;
    private const long MaxXmlBytes = 8L * 1024 * 1024;

    public DocumentFormat Format => DocumentFormat.Docx;

    public async Task<IReadOnlyList<DocumentSegment>> LoadAsync(string path, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(path);
        // The zip and XML work is synchronous, so it runs on the thread pool.
        return await Task.Run(() => Load(path, cancellationToken), cancellationToken).ConfigureAwait(false);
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
        cancellationToken.ThrowIfCancellationRequested();
        // Writing over the source would truncate the archive while it is still being read. The
        // case-insensitive comparison also catches paths that differ only by case.
        if (string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(outputPath), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The output file must differ from the source.", nameof(outputPath));

        // The copy is built beside the output and moved into place at the end, so a failed or
        // cancelled write never leaves a partial output file.
        var temporaryPath = outputPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await Task.Run(() => Write(sourcePath, temporaryPath, segments, cancellationToken), cancellationToken)
                .ConfigureAwait(false);
            // Checked again so a cancellation that arrives during the write still leaves the
            // output unreplaced.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporaryPath, outputPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is already gone and this is a no-op.
            // Cleanup errors are swallowed so they cannot hide the original exception.
            try { File.Delete(temporaryPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private static IReadOnlyList<DocumentSegment> Load(string path, CancellationToken cancellationToken)
    {
        using var archive = ZipFile.OpenRead(path);
        ValidateArchive(archive);
        var segments = new List<DocumentSegment>();
        foreach (var entry in ContentParts(archive))
        {
            var document = LoadPart(entry, cancellationToken);
            // Ordinals count every paragraph, including empty ones that produce no segment, so
            // they match the list index used on write-back.
            var paragraphOrdinal = -1;
            foreach (var paragraph in document.Descendants(W + "p"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                paragraphOrdinal++;
                var source = ExtractText(paragraph);
                if (source.Length == 0) continue;
                var status = SegmentTextPolicy.ShouldTranslate(source) ? SegmentStatus.Pending : SegmentStatus.Skipped;
                segments.Add(new DocumentSegment(
                    segments.Count, ParagraphPath(entry.FullName, paragraphOrdinal), source, SourceLanguage: null, status));
            }
        }
        return segments;
    }

    private static void Write(
        string sourcePath,
        string outputPath,
        IReadOnlyList<DocumentSegment> segments,
        CancellationToken cancellationToken)
    {
        using var source = ZipFile.OpenRead(sourcePath);
        ValidateArchive(source);
        using var output = ZipFile.Open(outputPath, ZipArchiveMode.Create);
        // Only done and failed segments alter a part. They are grouped by part name, so
        // "/word/document.xml#p3" falls under "word/document.xml".
        var changed = segments.Where(s => s.Status is SegmentStatus.Done or SegmentStatus.Failed)
            .ToLookup(s => PartNameOf(s.Path), StringComparer.Ordinal);
        foreach (var original in source.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = output.CreateEntry(original.FullName);
            entry.LastWriteTime = original.LastWriteTime;
            entry.ExternalAttributes = original.ExternalAttributes;
            // Create mode allows one open entry at a time. The using disposes this stream at the
            // end of every iteration, including after continue.
            using var destination = entry.Open();
            // Parts with nothing to change are copied raw and keep their exact bytes.
            if (!IsContentPart(original.FullName) || !changed.Contains(original.FullName))
            {
                CopyPart(original, destination, cancellationToken);
                continue;
            }

            var document = LoadPart(original, cancellationToken);
            // This is the same Descendants order as in Load, so segment ordinals index this list
            // directly.
            var paragraphs = document.Descendants(W + "p").ToList();
            foreach (var segment in changed[original.FullName])
            {
                var replacement = ReplacementFor(segment);
                if (replacement is null) continue;
                var ordinal = ParagraphOrdinal(segment.Path);
                // Ordinals that no longer fit the part are ignored rather than failing the whole
                // write.
                if (ordinal < 0 || ordinal >= paragraphs.Count) continue;
                Apply(paragraphs[ordinal], replacement);
            }

            // DisableFormatting, together with PreserveWhitespace on load, keeps the original
            // whitespace.
            document.Save(destination, SaveOptions.DisableFormatting);
        }
    }

    /// <summary>Done replaces the text; failed is prefixed so the loss stays visible.</summary>
    private static string? ReplacementFor(DocumentSegment segment) => segment.Status switch
    {
        SegmentStatus.Done => segment.Target is { Length: > 0 } target ? target : null,
        SegmentStatus.Failed => SegmentTextPolicy.UntranslatedMarker + segment.Source,
        _ => null,
    };

    /// <summary>
    /// Replaces the paragraph's text, keeping the first run and its properties — character styling
    /// often lives on the first run — and removing the text of the remaining runs. Line breaks in
    /// the replacement become w:br again.
    /// </summary>
    private static void Apply(XElement paragraph, string replacement)
    {
        var runs = TextRuns(paragraph).ToList();
        if (runs.Count == 0) return;

        // The remaining runs lose their text. Runs that still hold properties or other children
        // stay, and bare runs are removed.
        foreach (var extraRun in runs.Skip(1))
        {
            foreach (var text in extraRun.Elements().Where(IsTextChild).ToList()) text.Remove();
            if (!extraRun.Elements().Any()) extraRun.Remove();
        }

        // The first run's text children are all read into the segment, so all give way to the
        // replacement, which takes the place of the first of them.
        var texts = runs[0].Elements().Where(IsTextChild).ToList();
        texts[0].AddBeforeSelf(replacement.Split('\n').SelectMany((line, i) => i == 0
            ? new[] { TextElement(line) }
            : new[] { new XElement(W + "br"), TextElement(line) }));
        foreach (var text in texts) text.Remove();
    }

    // Without xml:space="preserve", leading and trailing spaces of the translation could be
    // dropped.
    private static XElement TextElement(string value) =>
        new(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), value);

    /// <summary>
    /// Only runs whose nearest paragraph is this one: a text box inside the paragraph holds
    /// paragraphs of its own, which are segments of their own.
    /// </summary>
    private static IEnumerable<XElement> TextRuns(XElement paragraph) =>
        paragraph.Descendants(W + "r").Where(run => run.Ancestors(W + "p").First() == paragraph && IsPlainTextRun(run));

    /// <summary>
    /// A run that also holds a drawing, picture, object or field character is excluded from both
    /// extraction and write-back.
    /// </summary>
    private static bool IsPlainTextRun(XElement run) =>
        run.Element(W + "t") is not null
        && !run.Elements().Any(e => NonTextRunChildren.Contains(e.Name));

    /// <summary>
    /// The text of a run is its w:t values with each w:cr and each untyped or textWrapping w:br read
    /// as a line break. Page and column breaks are no text and stay where they are.
    /// </summary>
    private static bool IsTextChild(XElement element) =>
        element.Name == W + "t" || element.Name == W + "cr"
        || (element.Name == W + "br" && (string?)element.Attribute(W + "type") is null or "textWrapping");

    private static string ExtractText(XElement paragraph)
    {
        // Every w:t of each run is read, and runs are joined without separators.
        var text = string.Concat(TextRuns(paragraph).SelectMany(run => run.Elements().Where(IsTextChild))
            .Select(child => child.Name == W + "t" ? child.Value : "\n"));
        // Whitespace-only paragraphs become empty, so Load emits no segment for them.
        return string.IsNullOrWhiteSpace(text) ? string.Empty : text;
    }

    /// <summary>Deterministic order: document body first, then parts sorted by name.</summary>
    private static IEnumerable<ZipArchiveEntry> ContentParts(ZipArchive archive) =>
        archive.Entries
            .Where(entry => IsContentPart(entry.FullName))
            .OrderBy(entry => entry.FullName == DocumentPart ? 0 : 1)
            .ThenBy(entry => entry.FullName, StringComparer.Ordinal);

    private static bool IsContentPart(string name)
    {
        if (!name.StartsWith("word/", StringComparison.Ordinal) || !name.EndsWith(".xml", StringComparison.Ordinal))
            return false;
        // Strips "word/" and ".xml", so "word/header1.xml" gives "header1". Nested names such as
        // "word/glossary/document.xml" do not match.
        var part = name[5..^4];
        return part is "document" or "footnotes" or "endnotes"
            || part.StartsWith("header", StringComparison.Ordinal)
            || part.StartsWith("footer", StringComparison.Ordinal);
    }

    private static void ValidateArchive(ZipArchive archive)
    {
        if (archive.Entries.Count > MaxEntries)
            throw new InvalidDataException("The DOCX has too many ZIP entries.");
        // All declared entry lengths share a 64 MiB budget, and each content part is also capped
        // at 8 MiB. CopyPart checks that the actual data matches the declared length.
        var remaining = MaxExpandedBytes;
        foreach (var entry in archive.Entries)
        {
            if (entry.Length > remaining || (IsContentPart(entry.FullName) && entry.Length > MaxXmlBytes))
                throw new InvalidDataException("The expanded DOCX exceeds the supported size.");
            remaining -= entry.Length;
        }
    }

    private static XDocument LoadPart(ZipArchiveEntry entry, CancellationToken cancellationToken)
    {
        // The part is buffered through the bounded copy so oversized data is rejected before
        // parsing.
        using var buffer = new MemoryStream();
        CopyPart(entry, buffer, cancellationToken);
        buffer.Position = 0;
        // DTDs are refused, and the character cap repeats the per-part limit at parse time.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, MaxCharactersInDocument = MaxXmlBytes };
        using var reader = XmlReader.Create(buffer, settings);
        return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
    }

    /// <summary>Bounded copy that rejects entries exceeding their declared, validated length.</summary>
    private static void CopyPart(
        ZipArchiveEntry entry,
        Stream destination,
        CancellationToken cancellationToken)
    {
        using var source = entry.Open();
        var remaining = entry.Length;
        Span<byte> buffer = stackalloc byte[8192];
        // The declared length is the limit: more data throws inside the loop, less throws after
        // it.
        for (int n; (n = source.Read(buffer)) > 0;)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (n > remaining) throw new InvalidDataException("The ZIP entry exceeds its declared length.");
            remaining -= n;
            destination.Write(buffer[..n]);
        }
        if (remaining != 0) throw new InvalidDataException("The ZIP entry is truncated.");
    }

    /// <summary>
    /// For example, "word/footer2.xml" with ordinal 4 gives "/word/footer2.xml#p4".
    /// </summary>
    private static string ParagraphPath(string partName, int ordinal) =>
        "/" + partName + "#p" + ordinal.ToString(CultureInfo.InvariantCulture);

    private static string PartNameOf(string path)
    {
        var split = path.LastIndexOf('#');
        return(split < 0 ? path : path[..split]).TrimStart('/');
    }

    private static int ParagraphOrdinal(string path)
    {
        // "/word/document.xml#p12" yields 12. A missing or non-numeric suffix yields -1, which
        // Write skips.
        var split = path.LastIndexOf("#p", StringComparison.Ordinal);
        if (split < 0) return -1;
        return int.TryParse(path[(split + 2)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ordinal) ? ordinal : -1;
    }
}
