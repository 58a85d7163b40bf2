/*
 * Maps a file path's extension, ignoring case, to a DocumentFormat, accepting only the three
 * extensions listed in SupportedExtensions.
 */
namespace FastTranslation.Core.Documents;

/// <summary>Single source of truth for filtering and publicly declaring native document support.</summary>
public static class DocumentFormats
{
    public const string SupportedExtensions = ".docx / .txt / .md";

    public static bool TryFromPath(string? path, out DocumentFormat format)
    {
        // Docx is only a placeholder here, so callers must check the return value; a blank path or
        // an extension-less path returns false.
        format = DocumentFormat.Docx;
        if (string.IsNullOrWhiteSpace(path)) return false;
        var extension = Path.GetExtension(path);
        if (extension.Equals(".docx", StringComparison.OrdinalIgnoreCase)) { format = DocumentFormat.Docx; return true; }
        if (extension.Equals(".txt", StringComparison.OrdinalIgnoreCase)) { format = DocumentFormat.Text; return true; }
        if (extension.Equals(".md", StringComparison.OrdinalIgnoreCase)) { format = DocumentFormat.Markdown; return true; }
        return false;
    }
}
