using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using FastTranslation.Core;
using FastTranslation.Core.Documents;

namespace FastTranslation.Tests.Documents;

/// <summary>
/// xUnit makes a new instance per test, so each test gets its own temp folder, deleted in Dispose.
/// </summary>
public sealed class DocumentTranslationTests : IDisposable
{
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    private readonly string _folder = Directory.CreateTempSubdirectory("ft-docs-").FullName;
    private readonly List<DocumentJobResult> _results = [];
    private readonly List<string> _errors = [];
    private readonly List<string> _sent = [];

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>Joined as App joins it; the translation upper-cases the text.</summary>
    private DocumentTranslationCoordinator Coordinator(
        Func<string, string, Guid, CancellationToken, Task<string>>? translate = null) =>
        new(format => format == DocumentFormat.Docx ? new DocxDocumentTranslator() : new TextDocumentTranslator(format),
            translate ?? ((text, _, _, _) => Task.FromResult(text.ToUpperInvariant())),
            () => null,
            _results.Add,
            _errors.Add,
            (_, _, _) => { });

    private string Write(string name, string text)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// A minimal package with only the content types and the main document part. The VML namespace
    /// is declared for the text-box test.
    /// </summary>
    private string WriteDocx(string name, string body)
    {
        var path = Path.Combine(_folder, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Entry(string entryName, string xml)
        {
            using var writer = new StreamWriter(zip.CreateEntry(entryName).Open());
            writer.Write(xml);
        }
        Entry("[Content_Types].xml",
            "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
            + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
            + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
        Entry("word/document.xml", $"<w:document xmlns:w=\"{W}\" xmlns:v=\"urn:schemas-microsoft-com:vml\"><w:body>{body}</w:body></w:document>");
        return path;
    }

    private static XDocument ReadDocument(string docxPath)
    {
        using var zip = ZipFile.OpenRead(docxPath);
        using var stream = zip.GetEntry("word/document.xml")!.Open();
        return XDocument.Load(stream);
    }

    /// <summary>
    /// Reads only the direct runs of each paragraph: w:t gives its text, w:br gives "|", anything
    /// else gives nothing. A paragraph nested in a text box shows up as its own entry.
    /// </summary>
    private static string[] ParagraphTexts(XDocument document) =>
        document.Descendants(W + "p")
            .Select(p => string.Concat(p.Elements(W + "r").SelectMany(r => r.Elements())
                .Select(e => e.Name == W + "t" ? e.Value : e.Name == W + "br" ? "|" : "")))
            .ToArray();

    [Fact]
    public async Task Docx_is_translated_into_a_copy_beside_the_source()
    {
        var path = WriteDocx("report.docx",
            "<w:p><w:r><w:rPr><w:b/></w:rPr><w:t>Hello </w:t></w:r><w:r><w:t>world</w:t></w:r></w:p><w:p><w:r><w:t>Second line</w:t></w:r></w:p>");

        await Coordinator().RunAsync(path, "en", null, CancellationToken.None);

        var result = Assert.Single(_results);
        // The copy sits beside the source as name.target.extension.
        Assert.Equal(Path.Combine(_folder, "report.en.docx"), result.OutputPath);
        // One segment per paragraph. "Hello world" and "Second line" are 11 characters each, so 22
        // in all.
        Assert.Equal((2, 2, 22), (result.TotalSegments, result.Translated, result.Characters));
        Assert.Equal(["HELLO WORLD", "SECOND LINE"], ParagraphTexts(ReadDocument(result.OutputPath)));
        // The first run keeps its properties.
        Assert.NotNull(ReadDocument(result.OutputPath).Descendants(W + "b").SingleOrDefault());
    }

    /// <summary>
    /// Line endings, indentation, blank lines and Markdown markers survive. Fenced code is left
    /// untranslated.
    /// </summary>
    [Theory]
    [InlineData("notes.txt", "First line\r\n  indented line\r\n\r\nlast", "FIRST LINE\r\n  INDENTED LINE\r\n\r\nLAST")]
    [InlineData("notes.md", "# Title\n\n- item one\n1. step two\n```\ncode here\n```\n> quoted text\n",
        "# TITLE\n\n- ITEM ONE\n1. STEP TWO\n```\ncode here\n```\n> QUOTED TEXT\n")]
    public async Task Text_and_markdown_are_translated_line_by_line_keeping_their_layout(string name, string source, string expected)
    {
        var path = Write(name, source);

        await Coordinator().RunAsync(path, "de", null, CancellationToken.None);

        var result = Assert.Single(_results);
        Assert.Equal(Path.Combine(_folder, Path.GetFileNameWithoutExtension(name) + ".de" + Path.GetExtension(name)), result.OutputPath);
        Assert.Equal(expected, File.ReadAllText(result.OutputPath));
    }

    /// <summary>
    /// Dates and percentages are not sent. The preview counts all 4 segments but only the
    /// characters it would send: "Revenue grew" is 12 and "Bad segment" is 11, so 23.
    /// </summary>
    [Fact]
    public async Task Numeric_segments_are_skipped_and_failed_ones_marked()
    {
        var path = Write("mixed.txt", "Revenue grew\n2024-01-01\n42.5%\nBad segment\n");
        var coordinator = Coordinator((text, _, _, _) =>
        {
            _sent.Add(text);
            return text == "Bad segment"
                ? throw new GatewayResultUnavailableException("结果丢失")
                : Task.FromResult(text.ToUpperInvariant());
        });

        var preview = await coordinator.PreviewAsync(path, CancellationToken.None);
        await coordinator.RunAsync(path, "fr", null, CancellationToken.None);

        Assert.Equal(new DocumentPreview(4, 23), preview);
        Assert.Equal(["Revenue grew", "Bad segment"], _sent);
        var result = Assert.Single(_results);
        Assert.Equal("Bad segment", Assert.Single(result.Failed).Source);
        Assert.Equal("REVENUE GREW\n2024-01-01\n42.5%\n【未翻译】Bad segment\n", File.ReadAllText(result.OutputPath));
    }

    /// <summary>
    /// Running out of quota mid-run stops at the failing call. The third line is never sent and no
    /// output file is written.
    /// </summary>
    [Fact]
    public async Task Quota_exhaustion_stops_the_run_without_output()
    {
        var path = Write("long.txt", "One line\nTwo line\nThree line\n");
        var coordinator = Coordinator((text, _, _, _) =>
        {
            _sent.Add(text);
            return _sent.Count == 2 ? throw new QuotaExhaustedException("本月额度已用完") : Task.FromResult(text);
        });

        await coordinator.RunAsync(path, "en", null, CancellationToken.None);

        Assert.Equal(2, _sent.Count);
        Assert.Empty(_results);
        Assert.StartsWith("本月额度已用完", Assert.Single(_errors));
        Assert.Equal([path], Directory.GetFiles(_folder));
    }

    /// <summary>
    /// "Some words here" is 15 characters against 10 remaining, so the run stops before any
    /// translation call.
    /// </summary>
    [Fact]
    public async Task A_document_larger_than_the_remaining_quota_is_refused_before_any_call()
    {
        var path = Write("big.txt", "Some words here\n");

        await Coordinator((_, _, _, _) => throw new InvalidOperationException("no call expected"))
            .RunAsync(path, "en", remainingChars: 10, CancellationToken.None);

        Assert.Contains("额度不够", Assert.Single(_errors));
        Assert.Empty(_results);
    }

    /// <summary>
    /// The call throws a plain InvalidOperationException. The run is still reported as cancelled
    /// because the token is cancelled, and nothing is written.
    /// </summary>
    [Fact]
    public async Task Cancellation_leaves_no_output()
    {
        var path = WriteDocx("cancel.docx", "<w:p><w:r><w:t>First one</w:t></w:r></w:p><w:p><w:r><w:t>Second one</w:t></w:r></w:p>");
        using var cts = new CancellationTokenSource();
        var coordinator = Coordinator((text, _, _, _) =>
        {
            _sent.Add(text);
            // As App does: the provider's cancelled result becomes an InvalidOperationException.
            cts.Cancel();
            throw new InvalidOperationException("已取消");
        });

        await coordinator.RunAsync(path, "en", null, cts.Token);

        Assert.Single(_sent);
        Assert.Empty(_results);
        Assert.Equal("文档翻译已取消，没有生成译文文件。", Assert.Single(_errors));
        Assert.Equal([path], Directory.GetFiles(_folder));
    }

    /// <summary>
    /// The text-box paragraph is a segment of its own. The outer paragraph does not take its runs,
    /// and the outer text is sent first.
    /// </summary>
    [Fact]
    public async Task Docx_paragraph_does_not_take_the_runs_of_its_text_box()
    {
        var path = WriteDocx("box.docx",
            "<w:p><w:r><w:t>Outer text</w:t></w:r><w:r><w:pict><v:shape><v:textbox><w:txbxContent>"
            + "<w:p><w:r><w:t>Inner text</w:t></w:r></w:p></w:txbxContent></v:textbox></v:shape></w:pict></w:r></w:p>");
        var coordinator = Coordinator((text, _, _, _) =>
        {
            _sent.Add(text);
            return Task.FromResult(text.ToUpperInvariant());
        });

        await coordinator.RunAsync(path, "en", null, CancellationToken.None);

        Assert.Equal(["Outer text", "Inner text"], _sent);
        Assert.Equal(["OUTER TEXT", "INNER TEXT"], ParagraphTexts(ReadDocument(Assert.Single(_results).OutputPath)));
    }

    [Fact]
    public async Task Docx_run_with_several_texts_keeps_all_of_them()
    {
        // A line break between texts is sent as "\n". The page break in the second run adds
        // nothing to the sent text.
        var path = WriteDocx("breaks.docx", "<w:p><w:r><w:t>Alpha</w:t><w:br/><w:t>Beta</w:t></w:r><w:r><w:br w:type=\"page\"/><w:t> gamma</w:t></w:r></w:p>");
        var coordinator = Coordinator((text, _, _, _) =>
        {
            _sent.Add(text);
            return Task.FromResult(text.ToUpperInvariant());
        });

        await coordinator.RunAsync(path, "en", null, CancellationToken.None);

        Assert.Equal(["Alpha\nBeta gamma"], _sent);
        var output = ReadDocument(Assert.Single(_results).OutputPath);
        // The page break is no text: it stays in its run.
        Assert.Equal(["ALPHA|BETA GAMMA|"], ParagraphTexts(output));
        Assert.Equal("page", (string?)output.Descendants(W + "br").Last().Attribute(W + "type"));
    }
}
