/*
 * Checks an update manifest given as JSON text and builds an UpdateManifest only when every check
 * passes. On any failure, TryParse returns false with a one-line error and a null manifest. It
 * rejects blank or oversized text before parsing with JsonDocument. It then reads the required
 * fields in the order version, url, sha256, size and stops at the first failure. TryReadString
 * reads the required strings, ReadOptionalString reads notes and releasePage, and IsHex checks the
 * hash digits.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace FastTranslation.Core;

public sealed record UpdateManifest(
  ReleaseVersion Version,
  string DownloadUrl,
  string Sha256,
  long SizeBytes,
  string Notes,
  string ReleasePageUrl
)
{
  public const int MaxManifestChars = 65536;
  public const int MaxNotesLength = 2000;

  public static bool TryParse(string json, [NotNullWhen(true)] out UpdateManifest? manifest, out string error)
  {
    manifest = null;
    if (string.IsNullOrWhiteSpace(json))
    {
      error = "manifest is empty";
      return false;
    }
    // The length is checked before parsing, so text over 65536 chars never reaches JsonDocument.
    if (json.Length > MaxManifestChars)
    {
      error = $"manifest is larger than {MaxManifestChars} chars";
      return false;
    }
    JsonDocument document;
    try
    {
      document = JsonDocument.Parse(json);
    }
    catch (JsonException ex)
    {
      error = $"manifest is not valid JSON ({ex.Message})";
      return false;
    }
    // The using block disposes the document on every return path below, successful or not.
    using (document)
    {
      var root = document.RootElement;
      if (root.ValueKind != JsonValueKind.Object)
      {
        error = "manifest root is not an object";
        return false;
      }
      // TryReadString has already set error on failure, so its message is returned unchanged.
      if (!TryReadString(root, "version", out var versionText, out error)) return false;
      if (!ReleaseVersion.TryParse(versionText, out var version))
      {
        error = $"version '{versionText}' is not major.minor[.patch[.revision]]";
        return false;
      }
      if (!TryReadString(root, "url", out var url, out error)) return false;
      if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
          || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
      {
        error = $"url '{url}' is not an absolute http(s) URL";
        return false;
      }
      // Only the path is tested, so a query such as "?f=a.exe" does not qualify, while "/App.EXE"
      // does because case is ignored.
      if (!uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
      {
        error = $"url '{url}' does not point at a .exe";
        return false;
      }
      if (!TryReadString(root, "sha256", out var sha256, out error)) return false;
      // The hash is trimmed and lowercased before checking, and the normalized form is what gets
      // stored.
      sha256 = sha256.Trim().ToLowerInvariant();
      if (sha256.Length != 64 || !IsHex(sha256))
      {
        error = "sha256 must be 64 hex characters";
        return false;
      }
      // TryGetInt64 fails for fractions such as 1.5 or values beyond long, and zero or negative
      // sizes are refused.
      if (!root.TryGetProperty("size", out var sizeElement)
          || sizeElement.ValueKind != JsonValueKind.Number
          || !sizeElement.TryGetInt64(out var size)
          || size <= 0)
      {
        error = "'size' must be a positive byte count";
        return false;
      }
      var notes = ReadOptionalString(root, "notes");
      // Notes longer than 2000 chars are cut to that length rather than rejected.
      if (notes.Length > MaxNotesLength) notes = notes.Substring(0, MaxNotesLength);
      var releasePage = ReadOptionalString(root, "releasePage");
      // A missing, non-string or blank releasePage is allowed and stored as an empty string.
      if (releasePage.Length > 0)
      {
        if (!Uri.TryCreate(releasePage, UriKind.Absolute, out var pageUri)
            || (pageUri.Scheme != Uri.UriSchemeHttps && pageUri.Scheme != Uri.UriSchemeHttp))
        {
          error = $"'releasePage' '{releasePage}' is not an absolute http(s) URL";
          return false;
        }
      }
      manifest = new UpdateManifest(version, url, sha256, size, notes, releasePage);
      error = string.Empty;
      return true;
    }
  }

  private static bool TryReadString(JsonElement root, string name, out string value, out string error)
  {
    value = string.Empty;
    if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.String)
    {
      error = $"'{name}' is missing or not a string";
      return false;
    }
    // Trimming happens before the emptiness test, so "   " is reported as empty.
    value = (element.GetString() ?? string.Empty).Trim();
    if (value.Length == 0)
    {
      error = $"'{name}' is empty";
      return false;
    }
    error = string.Empty;
    return true;
  }

  private static string ReadOptionalString(JsonElement root, string name)
  {
    // A value of the wrong type is treated like an absent one, with no error.
    if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.String)
      return string.Empty;
    return (element.GetString() ?? string.Empty).Trim();
  }

  private static bool IsHex(string value)
  {
    foreach (var ch in value)
      if (!char.IsAsciiHexDigit(ch)) return false;
    return true;
  }
}
