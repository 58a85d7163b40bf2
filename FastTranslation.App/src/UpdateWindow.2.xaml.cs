using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Windows;
using FastTranslation.Core;
using FastTranslation.Platform.Windows;

namespace FastTranslation.App;

/// <summary>
/// The "new version available" dialog. Applying an update downloads and verifies the installer,
/// then exits the running app so the installer can overwrite it; a copy that can't self-install
/// falls back to the release page.
/// </summary>
public partial class UpdateWindow : Window
{
    private readonly UpdateManifest _manifest;
    private readonly bool _selfInstallable;
    private CancellationTokenSource? _download;

    public UpdateWindow(UpdateManifest manifest, ReleaseVersion currentVersion, bool selfInstallable)
    {
        InitializeComponent();
        WindowChrome.Apply(this);
        _manifest = manifest;
        _selfInstallable = selfInstallable;

        Headline.Text = $"发现新版本 {manifest.Version}";
        Subline.Text = selfInstallable
            ? $"当前版本 {currentVersion}。更新会关闭程序、安装新版本，然后自动重新打开。"
            : $"当前版本 {currentVersion}。便携版需要手动下载新版本。";
        NotesText.Text = string.IsNullOrWhiteSpace(manifest.Notes) ? "本次更新没有附带说明。" : manifest.Notes;
        // Shows binary megabytes to one decimal place, for example 15,728,640 bytes as 15.0 MB.
        StatusText.Text = $"安装包 {manifest.SizeBytes / 1024 / 1024.0:F1} MB";

        if (!selfInstallable)
        {
            ApplyButton.Content = "打开下载页";
            LaterButton.Content = "关闭";
        }

        // Cancelling is only possible while a download is actually running; Close() before that
        // simply ends the dialog.
        Closed += (_, _) => _download?.Cancel();
    }

    /// <summary>The verified installer path, set only when the caller should shut down to let setup run.</summary>
    public string? DownloadedPath { get; private set; }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (!_selfInstallable)
        {
            OpenDownloadPage();
            return;
        }

        // Both buttons stay disabled during the download, so the only way to stop it is closing
        // the window.
        ApplyButton.IsEnabled = false;
        LaterButton.IsEnabled = false;
        Progress.Visibility = Visibility.Visible;
        StatusText.Text = "正在下载…";

        _download = new CancellationTokenSource();
        var progress = new Progress<double>(value =>
        {
            Progress.Value = value;
            StatusText.Text = $"正在下载… {value * 100:F0}%";
        });

        // Dedicated client for this session, disposed at the end.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("FastTranslation-Updater");

        try
        {
            var result = await UpdateInstaller.DownloadAsync(http, _manifest, progress, _download.Token);
            // A success without a path is treated as a failure, so DownloadedPath is only ever set
            // to a real path.
            if (result.Success && !string.IsNullOrEmpty(result.Path))
            {
                UpdateLog.Write($"downloaded {_manifest.Version} -> {result.Path} from {result.Detail}");
                DownloadedPath = result.Path;
                // Setting DialogResult closes the dialog. The caller then reads DownloadedPath and
                // applies the update.
                DialogResult = true;
            }
            else
            {
                UpdateLog.Write($"download failed for {_manifest.Version}: {result.Detail}");
                StatusText.Text = "下载失败。可能是网络不通，稍后再试，或到下载页手动获取。";
                ApplyButton.IsEnabled = true;
                LaterButton.IsEnabled = true;
            }
        }
        catch (OperationCanceledException)
        {
            // The buttons are not re-enabled here, because cancellation only happens while the
            // window is closing.
            StatusText.Text = "已取消。";
        }
        catch (Exception ex)
        {
            UpdateLog.Write($"download threw: {ex}");
            StatusText.Text = "下载出错，稍后再试。";
            ApplyButton.IsEnabled = true;
            LaterButton.IsEnabled = true;
        }
        finally
        {
            Progress.Visibility = Visibility.Collapsed;
        }
    }

    private void OpenDownloadPage()
    {
        // A manifest with no page URL falls back to the channel's general releases page.
        var url = string.IsNullOrWhiteSpace(_manifest.ReleasePageUrl)
            ? UpdateChannel.ReleasesPageUrl
            : _manifest.ReleasePageUrl;
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            UpdateLog.Write("open download page failed: " + ex.Message);
            StatusText.Text = "打不开浏览器，请手动访问 " + url;
            // The dialog stays open so the URL shown in the status text can still be read and
            // copied.
            return;
        }
        DialogResult = false;
    }

    private void Later_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
