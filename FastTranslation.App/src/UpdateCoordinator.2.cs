using System;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using FastTranslation.Core;
using FastTranslation.Platform.Windows;

namespace FastTranslation.App;

/// <summary>
/// Owns auto-update for the app: the background schedule, a manual check the tray menu
/// can trigger, and the hand-off to the installer.
/// </summary>
internal sealed class UpdateCoordinator : IDisposable
{
    // 30s out keeps the first check off the startup path.
    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    private readonly Dispatcher _dispatcher;
    /// <summary>The installed version, shown beside the update so users can tell what it replaces.</summary>
    public static ReleaseVersion CurrentVersion =>
        ReleaseVersion.TryParse(typeof(UpdateCoordinator).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion, out var version)
            ? version : ReleaseVersion.None;

    private readonly Action<UpdateManifest, ReleaseVersion> _present;
    private readonly Action<UpdateCheckNotice> _show;
    private readonly Action _shutdown;

    // One client for the coordinator's lifetime: HttpClientHandler (socket pool, DNS, TLS state)
    // is expensive to build and the client is thread-safe by contract.
    private readonly HttpClient _http;
    private readonly UpdateChecker _checker;

    private DispatcherTimer? _timer;
    private bool _busy;
    private bool _disposed;

    public UpdateCoordinator(Dispatcher dispatcher,
        Action<UpdateManifest, ReleaseVersion> present,
        Action<UpdateCheckNotice> show,
        Action shutdown)
    {
        _dispatcher = dispatcher;
        _present = present;
        _show = show;
        _shutdown = shutdown;
        // A 20-second timeout keeps a manifest check short. Downloads use their own client with a
        // longer timeout.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("FastTranslation-Updater");
        _checker = new UpdateChecker(_http, UpdateChannel.ManifestUrls, CurrentVersion);
    }

    /// <summary>True only for a real installer-installed copy, so dev builds and portable copies can be told apart.</summary>
    public static bool IsInstalledCopy()
    {
        return InstallLayout.CanSelfUpdate(
            InstallDirectory(),
            InstallLayout.ReadRegisteredDirectory(),
            InstallLayout.ProtectedRoots());
    }

    /// <summary>The directory this running copy lives in — the silent installer must overwrite here, not wherever the registry says.</summary>
    public static string? InstallDirectory()
    {
        var processPath = Environment.ProcessPath;
        if (processPath is not { Length: > 0 })
            return null;
        return System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(processPath));
    }

    /// <summary>Starts the background schedule, with the first check deliberately delayed past startup.</summary>
    public void Start()
    {
        _timer = new DispatcherTimer { Interval = FirstCheckDelay };
        // The first tick switches the interval to six hours, so later checks follow the regular
        // schedule.
        _timer.Tick += async (_, _) =>
        {
            _timer.Interval = CheckInterval;
            // ConfigureAwait(true) resumes on the dispatcher, where _busy and the UI callbacks
            // run.
            await CheckAsync(interactive: false).ConfigureAwait(true);
        };
        _timer.Start();
    }

    /// <summary>
    /// Asks the channel for a newer release. A background check only speaks up when there is
    /// something to say; a manual one reports "up to date" and "couldn't reach the update server"
    /// too, because silence after clicking a button is indistinguishable from a dead app.
    /// </summary>
    public async Task CheckAsync(bool interactive)
    {
        // _busy stops a manual check from overlapping a scheduled one. Both run on the dispatcher,
        // so a plain bool is enough.
        if (_busy || _disposed)
            return;
        _busy = true;
        try
        {
            var current = CurrentVersion;
            // The version is read before the check so the logs and the dialog show the same
            // running version.
            var result = await _checker.CheckAsync(System.Threading.CancellationToken.None)
                .ConfigureAwait(true);

            switch (result.Status)
            {
                // UpdateAvailable without a manifest falls through to default and is reported as a
                // failure.
                case UpdateCheckStatus.UpdateAvailable when result.Manifest is { } manifest:
                    UpdateLog.Write($"check ok via {result.SourceUrl}");
                    UpdateLog.Write($"update available: {manifest.Version} (running {current})");
                    _present(manifest, current);
                    break;

                case UpdateCheckStatus.UpToDate:
                    UpdateLog.Write($"check ok via {result.SourceUrl}");
                    UpdateLog.Write($"up to date ({current})");
                    if (interactive)
                        _show(UpdateCheckNotice.UpToDate(current));
                    break;

                default:
                    UpdateLog.Write($"check failed: {result.Detail}");
                    if (interactive)
                        _show(UpdateCheckNotice.Failed(UpdateChannel.ReleasesPageUrl));
                    break;
            }
        }
        catch (Exception ex)
        {
            UpdateLog.Write($"check threw: {ex}");
            if (interactive)
                _show(UpdateCheckNotice.Failed(UpdateChannel.ReleasesPageUrl));
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Hands the verified installer off and exits so it can overwrite our own folder.</summary>
    public bool ApplyUpdate(string setupPath, out string? error)
    {
        // The process id and the running directory are passed so the installer can wait for this
        // process to exit and then overwrite this folder.
        if (!UpdateInstaller.LaunchInstaller(setupPath, Environment.ProcessId, InstallDirectory(), out error))
        {
            UpdateLog.Write("installer launch failed: " + error);
            return false;
        }

        UpdateLog.Write("installer launched: " + setupPath);
        // Shutdown happens only after a successful launch. If the launch fails, the app keeps
        // running and the error goes back to the caller.
        _shutdown();
        return true;
    }

    /// <summary>The coordinator's shared client.</summary>
    internal HttpClient Http => _http;

    public void Dispose()
    {
        // Set first so a check whose tick is already queued returns early. The shared client is
        // disposed last.
        _disposed = true;
        _timer?.Stop();
        _timer = null;
        _http.Dispose();
    }
}
