/*
 * Parses a signed update manifest from JSON, checks every payload field, and verifies an ECDSA
 * P-256 signature over a canonical re-serialization of the parsed values. TryParse returns a
 * manifest whose Signature comes from the envelope. VerifySignature rebuilds the payload from the
 * normalized fields with GetSigningPayload, so the publisher must sign the same trimmed,
 * lower-cased serialization. The publisher key is a base64 DER SubjectPublicKeyInfo naming the
 * P-256 curve, and GetPublisherKeyFingerprint hashes those decoded bytes.
 */
using System.Diagnostics.CodeAnalysis;
using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FastTranslation.Core;

/// <summary>
/// version.json 的不可变内存形态。解析走“严格 v2 包络”:只认精确 schema、只接受已知字段、拒绝
/// 未知字段与缺失的必填字段,避免把语义不同的清单当作有效更新。</summary>
public sealed record UpdateManifest(ReleaseVersion Version, string DownloadUrl, string Sha256, long SizeBytes, string Notes)
{
    public const string Schema = "fasttranslation.update.v2";
    private const string EcPublicKeyOid = "1.2.840.10045.2.1";        // id-ecPublicKey
    private const string NistP256Oid = "1.2.840.10045.3.1.7";        // secp256r1
    public const int MaxManifestChars = 65536;
    public const int MaxNotesLength = 2000;

    /// <summary>
    /// Holds the base64 DER signature from the envelope. It stays out of GetSigningPayload, so the
    /// signed bytes never include it.
    /// </summary>
    public string Signature { get; init; } = string.Empty;

    /// <summary>Canonical signed payload.</summary>
    public byte[] GetSigningPayload() =>
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = Schema,
            version = Version.ToString(),
            url = DownloadUrl,
            sha256 = Sha256,
            size = SizeBytes,
            notes = Notes
        });

    /// <summary>Verifies the ECDSA P-256 signature over the canonical payload with the publisher key.</summary>
    public bool VerifySignature(string publicKey)
    {
        // The URL check is repeated here, so a manifest built without TryParse still cannot verify
        // with a non-HTTPS or non-.exe URL.
        if (string.IsNullOrWhiteSpace(Signature) || !IsHttpsExecutable(DownloadUrl)) return false;
        try
        {
            using var verifier = ECDsa.Create();
            // The signature must be a DER SEQUENCE of r and s, not raw r||s. Bad base64 throws
            // FormatException, which ends in false below.
            return TryImportPublisherKey(verifier, publicKey, out _)
                && verifier.VerifyData(GetSigningPayload(), Convert.FromBase64String(Signature), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return false; }
    }

    public static string? GetPublisherKeyFingerprint(string publicKey)
    {
        using var verifier = ECDsa.Create();
        // The fingerprint is the lowercase hex SHA-256 of the decoded SPKI bytes, not of the
        // base64 text. It is null when the key fails import.
        return TryImportPublisherKey(verifier, publicKey, out var spki) ? Convert.ToHexStringLower(SHA256.HashData(spki)) : null;
    }

    private static bool TryImportPublisherKey(ECDsa verifier, string publicKey, out byte[] spki)
    {
        spki = [];
        if (string.IsNullOrWhiteSpace(publicKey)) return false;
        try
        {
            spki = Convert.FromBase64String(publicKey);
            // Reads the outer SEQUENCE and then its AlgorithmIdentifier. Exactly id-ecPublicKey
            // followed by the P-256 curve OID must appear, with nothing after them, so any other
            // curve or algorithm is refused before import.
            var outer = new AsnReader(spki, AsnEncodingRules.DER).ReadSequence();
            var algorithm = outer.ReadSequence();
            if (algorithm.ReadObjectIdentifier() != EcPublicKeyOid || algorithm.ReadObjectIdentifier() != NistP256Oid || algorithm.HasData)
                return false;
            verifier.ImportSubjectPublicKeyInfo(spki, out var bytesRead);
            // Comparing bytesRead to the length rejects trailing bytes after the
            // SubjectPublicKeyInfo.
            return bytesRead == spki.Length && verifier.KeySize == 256;
        }
        catch (Exception ex) when (ex is FormatException or AsnContentException or CryptographicException) { return false; }
    }

    public static bool TryParse(string json, [NotNullWhen(true)] out UpdateManifest? manifest, out string error)
    {
        manifest = null;
        if (string.IsNullOrWhiteSpace(json)) { error = "manifest is empty"; return false; }
        // The size cap is checked before any JSON parsing happens.
        if (json.Length > MaxManifestChars) { error = $"manifest is larger than {MaxManifestChars} chars"; return false; }

        JsonDocument doc;
        // Rejecting duplicate properties keeps a second "version" or "signature" from shadowing
        // the first one.
        try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowDuplicateProperties = false }); }
        catch (JsonException ex) { error = "manifest is not valid JSON (" + ex.Message + ")"; return false; }

        using (doc)
        {
            var root = doc.RootElement;
            // Duplicates are refused and all three names are required, so a count of exactly 3
            // means the envelope holds schema, payload and signature and nothing else.
            if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 3
                || !root.TryGetProperty("schema", out var schema) || schema.ValueKind != JsonValueKind.String || schema.GetString() != Schema
                || !root.TryGetProperty("payload", out var payload) || payload.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("signature", out var signatureElement) || signatureElement.ValueKind != JsonValueKind.String)
            { error = "manifest must use the pure v2 schema, payload and signature envelope"; return false; }
            // Unknown names fail here. Missing required fields fail in the reads below; only notes
            // is optional.
            if (payload.EnumerateObject().Any(property => property.Name is not ("version" or "url" or "sha256" or "size" or "notes")))
            { error = "manifest payload contains an unknown field"; return false; }

            if (!TryReadString(payload, "version", out var versionText, out error)) return false;
            if (!ReleaseVersion.TryParse(versionText, out var version)) { error = "version '" + versionText + "' is not major.minor[.patch[.revision]]"; return false; }

            if (!TryReadString(payload, "url", out var url, out error)) return false;
            if (!IsHttpsExecutable(url)) { error = "url '" + url + "' must be an absolute HTTPS URL that points at a .exe"; return false; }

            if (!TryReadString(payload, "sha256", out var hash, out error)) return false;
            // The normalized form is what gets stored and signed, so " ABCD…" is verified as
            // "abcd…".
            hash = hash.Trim().ToLowerInvariant();
            if (hash.Length != 64 || !IsHex(hash)) { error = "sha256 must be 64 hex characters"; return false; }

            // Size must be a JSON number that fits in Int64 and is above zero, so 1.5 or a quoted
            // "100" fails.
            if (!payload.TryGetProperty("size", out var size) || size.ValueKind != JsonValueKind.Number || !size.TryGetInt64(out var bytes) || bytes <= 0)
            { error = "'size' must be a positive byte count"; return false; }

            var notes = string.Empty;
            if (payload.TryGetProperty("notes", out var notesElement))
            {
                // The length limit applies to the untrimmed text, and a JSON null fails the
                // ValueKind test. When notes is absent, the empty string is what gets signed.
                if (notesElement.ValueKind != JsonValueKind.String || notesElement.GetString()!.Length > MaxNotesLength)
                { error = $"'notes' must be a string of at most {MaxNotesLength} characters"; return false; }
                notes = notesElement.GetString()!.Trim();
            }

            manifest = new UpdateManifest(version, url, hash, bytes, notes) { Signature = signatureElement.GetString()!.Trim() };
            error = string.Empty;
            return true;
        }
    }

    private static bool TryReadString(JsonElement root, string name, out string value, out string error)
    {
        value = string.Empty;
        if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.String)
        { error = "'" + name + "' is missing or not a string"; return false; }

        // Whitespace-only values trim to empty and are refused on the next line.
        value = (element.GetString() ?? string.Empty).Trim();
        if (value.Length == 0) { error = "'" + name + "' is empty"; return false; }

        error = string.Empty;
        return true;
    }

    // 必须是绝对 https,且指向 .exe(占位 URL 即便 https 也因非 .exe 被拒)。
    private static bool IsHttpsExecutable(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
        && uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);

    private static bool IsHex(string value)
    {
        foreach (var c in value)
        {
            if (!char.IsAsciiHexDigit(c)) return false;
        }
        return true;
    }
}
