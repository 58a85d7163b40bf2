using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using FastTranslation.Core;

namespace FastTranslation.Tests.Update;

/// <summary>
/// The update check through UpdateChecker against manifests served and signed here, and the
/// installer download with its size and SHA-256 check.
/// </summary>
public sealed class SelfUpdateTests : IDisposable
{
    private const string Primary = "https://updates.test/version.json";
    private const string Pages = "https://pages.test/version.json";
    private const string SetupUrl = "https://updates.test/FastTranslation-Setup.exe";
    private static readonly ReleaseVersion Running = new(1, 0, 0, 0);
    /// <summary>
    /// Every manifest's size and hash come from these bytes, so all tests share one consistent
    /// installer.
    /// </summary>
    private static readonly byte[] Setup = RandomNumberGenerator.GetBytes(200_000);

    private readonly ECDsa _publisher = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly List<string> _downloaded = [];

    private string PublisherKey => Convert.ToBase64String(_publisher.ExportSubjectPublicKeyInfo());

    [Fact]
    public async Task CheckFindsSignedNewerReleaseWhilePrimarySourceIsDown()
    {
        // Primary answers 503, so the result must come from the second source and SourceUrl must
        // name it.
        var checker = Checker(url => url == Pages
            ? Json(SignedManifest(_publisher, "2.0.0"))
            : new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));

        var result = await checker.CheckAsync(CancellationToken.None);

        Assert.Equal(UpdateCheckStatus.UpdateAvailable, result.Status);
        Assert.True(result.HasUpdate);
        Assert.Equal(new ReleaseVersion(2, 0, 0, 0), result.Manifest!.Version);
        Assert.Equal(Pages, result.SourceUrl);
    }

    [Theory]
    [InlineData(false, UpdateCheckStatus.Failed)]
    // A hijacked source's newer manifest does not beat the genuine up-to-date answer.
    [InlineData(true, UpdateCheckStatus.UpToDate)]
    public async Task CheckRefusesManifestSignedByAnotherKey(bool genuineSourceToo, UpdateCheckStatus expected)
    {
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The stranger's 9.0.0 on the primary source would be an update if trusted; the genuine
        // 1.0.0 on the other source equals Running, so the expected answer is UpToDate.
        var checker = Checker(url => url == Primary
            ? Json(SignedManifest(stranger, "9.0.0"))
            : genuineSourceToo ? Json(SignedManifest(_publisher, "1.0.0")) : new HttpResponseMessage(HttpStatusCode.NotFound));

        var result = await checker.CheckAsync(CancellationToken.None);

        Assert.Equal(expected, result.Status);
        Assert.False(result.HasUpdate);
        // The signature reason is only expected when no genuine source answered.
        if (!genuineSourceToo) Assert.Contains("signature", result.Detail);
    }

    [Fact]
    public async Task DownloadChecksSizeAndHashAndReportsProgress()
    {
        var progress = new Recorded();

        var result = await Download(Manifest(Setup.Length, Sha(Setup)), Setup, progress);

        Assert.True(result.Success, result.Detail);
        Assert.Equal(Setup, await File.ReadAllBytesAsync(result.Path!));
        // The final progress report must be exactly 1.0.
        Assert.Equal(1.0, progress.Values[^1]);
        // A successful download reports the installer URL in Detail.
        Assert.Equal(SetupUrl, result.Detail);
    }

    [Theory]
    [InlineData("truncated")]
    [InlineData("longer")]
    [InlineData("hash")]
    public async Task DownloadRefusesSizeOrHashMismatch(string fault)
    {
        // "truncated" is one byte short and "longer" one byte over the manifest size, while "hash"
        // keeps the size and flips the last byte, so each case trips a different check.
        var served = fault switch
        {
            "truncated" => Setup[..^1],
            "longer" => [.. Setup, 0],
            _ => Tampered(Setup),
        };

        var result = await Download(Manifest(Setup.Length, Sha(Setup)), served, new Recorded());

        Assert.False(result.Success);
        Assert.Null(result.Path);
    }

    [Fact]
    public async Task LaunchRefusesSetupChangedAfterDownload()
    {
        var manifest = Manifest(Setup.Length, Sha(Setup));
        var result = await Download(manifest, Setup, new Recorded());
        // The rewrite keeps the same length, so only the SHA-256 recheck at launch can refuse it.
        await File.WriteAllBytesAsync(result.Path!, Tampered(Setup));

        Assert.False(UpdateInstaller.LaunchInstaller(manifest, result.Path!, Environment.ProcessId, null, out var error));
        Assert.Contains("manifest", error);
    }

    public void Dispose()
    {
        _publisher.Dispose();
        foreach (var path in _downloaded) File.Delete(path);
    }

    private UpdateChecker Checker(Func<string, HttpResponseMessage> serve) =>
        new(new HttpClient(new Served(serve)), [Primary, Pages], Running, PublisherKey);

    private async Task<UpdateDownloadResult> Download(UpdateManifest manifest, byte[] served, IProgress<double> progress)
    {
        using var http = new HttpClient(new Served(url => url == SetupUrl
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(served) }
            : new HttpResponseMessage(HttpStatusCode.NotFound)));
        var result = await UpdateInstaller.DownloadAsync(http, manifest, progress, CancellationToken.None);
        // Each downloaded file is recorded so Dispose can delete it.
        if (result.Path is not null) _downloaded.Add(result.Path);
        return result;
    }

    private static UpdateManifest Manifest(long size, string sha256) =>
        new(new ReleaseVersion(2, 0, 0, 0), SetupUrl, sha256, size, "修复若干问题");

    /// <summary>The v2 envelope as the publisher writes it, signed over the canonical payload.</summary>
    private static string SignedManifest(ECDsa key, string version)
    {
        // The payload below writes the version string as given, so it must parse to the same
        // version that was signed.
        var manifest = Manifest(Setup.Length, Sha(Setup)) with { Version = ReleaseVersion.Parse(version) };
        // The signature is DER-encoded over the canonical payload, so it only verifies if the
        // checker rebuilds that same payload and expects this format.
        var signature = key.SignData(manifest.GetSigningPayload(), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return JsonSerializer.Serialize(new
        {
            schema = UpdateManifest.Schema,
            payload = new { version, url = SetupUrl, sha256 = manifest.Sha256, size = manifest.SizeBytes, notes = manifest.Notes },
            signature = Convert.ToBase64String(signature)
        });
    }

    private static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    private static byte[] Tampered(byte[] data)
    {
        var copy = (byte[])data.Clone();
        // XOR with 0xFF always changes the last byte and keeps the length, so only the hash check
        // can catch it.
        copy[^1] ^= 0xFF;
        return copy;
    }

    private static HttpResponseMessage Json(string json) => new(HttpStatusCode.OK) { Content = new StringContent(json) };

    private sealed class Served(Func<string, HttpResponseMessage> serve) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(serve(request.RequestUri!.ToString()));
    }

    private sealed class Recorded : IProgress<double>
    {
        public List<double> Values { get; } = [];

        public void Report(double value) => Values.Add(value);
    }
}
