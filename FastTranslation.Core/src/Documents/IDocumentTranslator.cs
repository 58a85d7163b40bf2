/*
 * Pairs a document format with loading a file into segments and writing those segments back to an
 * output file.
 */
namespace FastTranslation.Core.Documents;

public enum DocumentFormat
{
    Docx,
    Text,
    Markdown,
}

public interface IDocumentTranslator
{
    DocumentFormat Format { get; }

    Task<IReadOnlyList<DocumentSegment>> LoadAsync(string path, CancellationToken cancellationToken);

    Task WriteBackAsync(
        string sourcePath,
        string outputPath,
        IReadOnlyList<DocumentSegment> segments,
        CancellationToken cancellationToken);
}
