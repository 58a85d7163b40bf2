using System.Security.Cryptography;
using System.Text;
using FastTranslation.Core;

namespace FastTranslation.Tests.Core;

public sealed class UpdateManifestTests
{
    /// <summary>
    /// Upper-case hash and padded notes in the envelope. The parser must lower-case and trim them
    /// to match the signed canonical bytes.
    /// </summary>
    private const string Url = "https://updates.example/FastTranslation-1.2.3.exe";
    private static readonly string Hash = new('A', 64);

    /// <summary>The bytes a publisher signs: the schema and the payload's values as stored, in this order.</summary>
    private static readonly string Canonical =
        $$"""{"schema":"fasttranslation.update.v2","version":"1.2.3","url":"{{Url}}","sha256":"{{Hash.ToLowerInvariant()}}","size":1234,"notes":"Fixes"}""";

    private static string Envelope(string signature) =>
        $$"""{"schema":"fasttranslation.update.v2","payload":{"version":"1.2.3","url":"{{Url}}","sha256":"{{Hash}}","size":1234,"notes":" Fixes "},"signature":"{{signature}}"}""";

    /// <summary>
    /// The signature is ECDSA over SHA-256 of the UTF-8 canonical text, DER-encoded, then base64.
    /// </summary>
    private static string Signed(ECDsa key) =>
        Envelope(Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(Canonical), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));

    private static string PublicKey(ECDsa key) => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    [Fact]
    public void SignedManifestParsesAndVerifiesOnlyWithThePublisherKey()
    {
        using var publisher = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        Assert.True(UpdateManifest.TryParse(Signed(publisher), out var manifest, out var error), error);

        Assert.Equal((new ReleaseVersion(1, 2, 3, 0), Url, 1234L, "Fixes"), (manifest.Version, manifest.DownloadUrl, manifest.SizeBytes, manifest.Notes));
        Assert.True(manifest.VerifySignature(PublicKey(publisher)));
        Assert.False(manifest.VerifySignature(PublicKey(stranger)));
        // The signature is checked against the parsed values, so changing one field after parsing
        // fails verification.
        Assert.False((manifest with { SizeBytes = 1235 }).VerifySignature(PublicKey(publisher)));
    }

    /// <summary>
    /// Only P-256 publisher keys are accepted. A P-384 key fails even when the signature is its
    /// own, and it gets no fingerprint.
    /// </summary>
    [Fact]
    public void KeyOfAnotherCurveIsRefusedEvenWithItsOwnSignature()
    {
        using var p384 = ECDsa.Create(ECCurve.NamedCurves.nistP384);

        Assert.True(UpdateManifest.TryParse(Signed(p384), out var manifest, out _));

        Assert.False(manifest.VerifySignature(PublicKey(p384)));
        Assert.Null(UpdateManifest.GetPublisherKeyFingerprint(PublicKey(p384)));
    }

    /// <summary>
    /// Each row breaks one rule: old schema, unknown top-level field, unknown payload field,
    /// one-part version, plain http, non-.exe file, non-hex hash, zero size, fractional size,
    /// duplicate url key.
    /// </summary>
    [Theory]
    [InlineData("v2\",\"payload", "v1\",\"payload")]
    [InlineData("{\"schema\"", "{\"extra\":1,\"schema\"")]
    [InlineData("\"notes\"", "\"channel\"")]
    [InlineData("\"1.2.3\"", "\"1\"")]
    [InlineData("https://", "http://")]
    [InlineData(".exe\"", ".zip\"")]
    [InlineData("\"sha256\":\"A", "\"sha256\":\"G")]
    [InlineData("\"size\":1234", "\"size\":0")]
    [InlineData("\"size\":1234", "\"size\":12.5")]
    [InlineData("\"size\":1234", "\"size\":1234,\"url\":\"https://other.example/x.exe\"")]
    public void ManifestOutsideTheStrictEnvelopeIsRejected(string find, string replace)
    {
        // These rows must fail in parsing, so the signature does not need to verify.
        string json = Envelope("c2ln").Replace(find, replace);

        Assert.False(UpdateManifest.TryParse(json, out var manifest, out var error));
        Assert.Null(manifest);
        Assert.NotEmpty(error);
    }

    /// <summary>
    /// A build suffix after "+" is dropped, a two-part version is padded to three parts, and spaces
    /// are trimmed. One or five parts, a sign, or a pre-release tag fails. A failed parse leaves
    /// the default, printed "0.0.0".
    /// </summary>
    [Theory]
    [InlineData("1.2.3+4f2c9a1e", "1.2.3")]
    [InlineData("2.0", "2.0.0")]
    [InlineData(" 1.2.3.4 ", "1.2.3.4")]
    [InlineData("1", null)]
    [InlineData("1.2.3.4.5", null)]
    [InlineData("-1.2", null)]
    [InlineData("1.2.3-beta", null)]
    [InlineData(null, null)]
    public void ReleaseVersionReadsTheNumbersBeforeTheBuildSuffix(string? text, string? expected)
    {
        Assert.Equal(expected is not null, ReleaseVersion.TryParse(text, out var version));
        Assert.Equal(expected ?? "0.0.0", version.ToString());
    }

    /// <summary>
    /// Fields compare as numbers, so 10 beats 9 even though "1.10" sorts before "1.9" as text.
    /// </summary>
    [Fact]
    public void ReleaseVersionsCompareFieldByField() =>
        Assert.True(ReleaseVersion.Parse("1.10.0").IsNewerThan(ReleaseVersion.Parse("1.9.5.7")));
}
