/*
 * Runs update checks on the UI dispatcher and reports results through caller-supplied callbacks.
 * Start arms a timer whose first tick comes after FirstCheckDelay and then every CheckInterval;
 * ticks and user requests both go through CheckAsync, which drops a check while another is running
 * and shows notices only for user-initiated ones. ApplyUpdate installs only when the process runs
 * from a self-updatable directory and the manifest is newer and signed with the key from assembly
 * metadata, then launches the installer and calls the shutdown callback. Dispose stops the timer
 * and disposes the HttpClient shared with the checker.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows.Threading;
using FastTranslation.Core;
using FastTranslation.Platform.Windows;

namespace FastTranslation.App;

internal sealed class UpdateCoordinator : IDisposable
{
    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    private readonly Dispatcher _dispatcher;
    private readonly Action<UpdateManifest, ReleaseVersion> _present;
    private readonly Action<UpdateCheckNotice> _show;
    private readonly Action _shutdown;
    private readonly HttpClient _http;
    private readonly UpdateChecker _checker;
    private DispatcherTimer? _timer;
    private bool _busy;
    private bool _disposed;

    public UpdateCoordinator(Dispatcher dispatcher, Action<UpdateManifest, ReleaseVersion> present,
        Action<UpdateCheckNotice> show, Action shutdown)
    {
        _dispatcher = dispatcher;
        _present = present;
        _show = show;
        _shutdown = shutdown;
        // Redirects are not followed, requests give up after 20 seconds, and a response body over
        // 256 KB fails instead of being buffered.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(20),
            MaxResponseContentBufferSize = 256 * 1024
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("FastTranslation-Updater");
        // CurrentVersion and PublisherKey are evaluated once here and handed to the checker as
        // values.
        _checker = new UpdateChecker(_http, UpdateChannel.ManifestUrls, CurrentVersion, PublisherKey);
    }

    public static ReleaseVersion CurrentVersion
    {
        get
        {
            var text = typeof(UpdateCoordinator).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // A missing or unparsable informational version falls back to ReleaseVersion.None.
            return ReleaseVersion.TryParse(text, out var version) ? version : ReleaseVersion.None;
        }
    }

    public static bool IsInstalledCopy()
    {
        // ProcessPath can be null or empty; a null directory is then passed to CanSelfUpdate.
        var directory = Environment.ProcessPath is { Length: > 0 } exe
            ? Path.GetDirectoryName(Path.GetFullPath(exe))
            : null;
        return InstallLayout.CanSelfUpdate(directory, InstallLayout.ReadRegisteredDirectory(),
            InstallLayout.ProtectedRoots());
    }

    public static string? InstallDirectory()
    {
        var exe = Environment.ProcessPath;
        return exe is { Length: > 0 } ? Path.GetDirectoryName(Path.GetFullPath(exe)) : null;
    }

    public void Start()
    {
        _timer = new DispatcherTimer { Interval = FirstCheckDelay };
        _timer.Tick += async (_, _) =>
        {
            // Switching the interval on the first tick turns the initial delay into the regular
            // period.
            _timer.Interval = CheckInterval;
            await CheckAsync(userInitiated: false).ConfigureAwait(true);
        };
        _timer.Start();
    }

    public async Task CheckAsync(bool userInitiated)
    {
        // The flag is set before the first await and continuations resume on the captured context,
        // so a second call during a check returns at once.
        if (_busy || _disposed) return;
        _busy = true;
        try
        {
            var current = CurrentVersion;
            var result = await _checker.CheckAsync(CancellationToken.None).ConfigureAwait(true);
            switch (result.Status)
            {
                // UpdateAvailable with a null manifest falls through to the default branch and is
                // treated as a failure.
                case UpdateCheckStatus.UpdateAvailable when result.Manifest is { } manifest:
                    UpdateLog.Write($"check ok via {result.SourceUrl}");
                    UpdateLog.Write($"update available: {manifest.Version} (running {current})");
                    _present(manifest, current);
                    break;
                case UpdateCheckStatus.UpToDate:
                    UpdateLog.Write($"check ok via {result.SourceUrl}");
                    UpdateLog.Write($"up to date ({current})");
                    if (userInitiated) _show(UpdateCheckNotice.UpToDate(current));
                    break;
                default:
                    UpdateLog.Write($"check failed: {result.Detail}");
                    if (userInitiated) _show(UpdateCheckNotice.Failed(UpdateChannel.ReleasesPageUrl));
                    break;
            }
        }
        catch (Exception ex)
        {
            // Unlike the status branches, background failures are only logged, never shown.
            UpdateLog.Write($"check threw: {ex}");
            if (userInitiated) _show(UpdateCheckNotice.Failed(UpdateChannel.ReleasesPageUrl));
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Exactly one UpdateManifestPublicKey attribute is required; zero or several yield null. The
    /// attributes are scanned again on each access.
    /// </summary>
    private static string? PublisherKey =>
        typeof(UpdateCoordinator).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Where(attribute => attribute.Key == "UpdateManifestPublicKey")
            .ToArray() is { Length: 1 } matches ? matches[0].Value : null;

    internal static bool IsPublisherManifest(UpdateManifest manifest)
    {
        return manifest.Version.IsNewerThan(CurrentVersion)
            && manifest.VerifySignature(PublisherKey);
    }

    public bool ApplyUpdate(UpdateManifest manifest, string setupPath, out string error)
    {
        // The version and signature are checked again here instead of relying on the checker's
        // earlier verdict.
        if (!IsInstalledCopy() || !IsPublisherManifest(manifest))
        {
            error = "Manifest is not authorized for in-app installation.";
            return false;
        }
        if (!UpdateInstaller.LaunchInstaller(manifest, setupPath, Environment.ProcessId,
                InstallDirectory(), out error))
        {
            UpdateLog.Write("installer launch failed: " + error);
            return false;
        }
        UpdateLog.Write("installer launched: " + setupPath);
        // Shutdown is requested only after the installer has started.
        _shutdown();
        return true;
    }

    internal HttpClient Http => _http;

    public void Dispose()
    {
        // Setting _disposed first makes any later CheckAsync call return before touching the
        // disposed HttpClient.
        _disposed = true;
        _timer?.Stop();
        _timer = null;
        _http.Dispose();
    }
}
