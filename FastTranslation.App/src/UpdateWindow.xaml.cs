/*
 * Prompts about a newer release and, when the running build can install itself, downloads the
 * installer through UpdateInstaller with live progress, then closes with DialogResult true and
 * DownloadedPath set for the caller. Otherwise Apply opens the releases page in the browser and
 * the dialog closes with false. Closing the window by any route cancels a download still in flight
 * through the shared token source.
 */
using FastTranslation.Core;
using FastTranslation.Platform.Windows;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace FastTranslation.App;

/// <summary>
/// Asks before applying an update. Returns true once the package is downloaded;
/// the caller then hands off to <see cref="UpdateInstaller"/>.
/// </summary>
public partial class UpdateWindow : Window
{
    private readonly UpdateManifest _manifest;
    /// <summary>
    /// Starts from selfInstallable; UseManualDownload clears it, and Apply_Click uses it to choose
    /// between downloading and opening the browser.
    /// </summary>
    private bool _canInstallInApp;
    /// <summary>
    /// Created per download attempt and cancelled by the Closed handler, so a download stops once
    /// the window is gone.
    /// </summary>
    private CancellationTokenSource? _download;

    public UpdateWindow(UpdateManifest manifest, ReleaseVersion currentVersion, bool selfInstallable)
    {
        InitializeComponent();
        WindowChrome.Apply(this);

        _manifest = manifest;
        _canInstallInApp = selfInstallable;

        Headline.Text = $"发现新版本 {manifest.Version}";
        Subline.Text = selfInstallable
            ? $"当前版本 {currentVersion}。更新会关闭程序、安装新版本，然后自动重新打开。"
            : $"当前版本 {currentVersion}。请从官方下载页获取新版本。";
        NotesText.Text = selfInstallable && !string.IsNullOrWhiteSpace(manifest.Notes)
            ? manifest.Notes
            : "版本说明请查看官方下载页。";
        // The first division is integer, the second floating: 52,428,800 bytes becomes 51,200,
        // then 50.0 MB.
        StatusText.Text = selfInstallable
            ? $"安装包 {manifest.SizeBytes / 1024 / 1024.0:F1} MB"
            : string.Empty;

        if (!selfInstallable)
        {
            UseManualDownload();
        }

        Closed += (_, _) => _download?.Cancel();
    }

    /// <summary>Local path of the downloaded installer. Only set when DialogResult becomes true.</summary>
    public string? DownloadedPath { get; private set; }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (!_canInstallInApp)
        {
            OpenDownloadPage();
            return;
        }

        // Disabling both buttons stops a second click from starting a parallel download and stops
        // Later from closing the dialog mid-download.
        ApplyButton.IsEnabled = false;
        LaterButton.IsEnabled = false;
        Progress.Visibility = Visibility.Visible;
        StatusText.Text = "正在下载…";

        _download = new CancellationTokenSource();
        // Progress reports a fraction, shown as a percent: 0.437 displays as 44%.
        var progress = new Progress<double>(value =>
        {
            Progress.Value = value;
            StatusText.Text = $"正在下载… {value * 100:F0}%";
        });

        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("FastTranslation-Updater");

        try
        {
            var result = await UpdateInstaller.DownloadAsync(http, _manifest, progress, _download.Token);
            // Failure re-enables both buttons so the user can retry or give up.
            if (!result.Success || string.IsNullOrEmpty(result.Path))
            {
                UpdateLog.Write($"download failed for {_manifest.Version}: {result.Detail}");
                StatusText.Text = "下载失败。可能是网络不通，稍后再试，或到下载页手动获取。";
                ApplyButton.IsEnabled = true;
                LaterButton.IsEnabled = true;
                return;
            }

            // If the window closed after the download finished, this throws before DialogResult is
            // set on a window that no longer exists.
            _download.Token.ThrowIfCancellationRequested();
            UpdateLog.Write($"downloaded {_manifest.Version} -> {result.Path} from {result.Detail}");
            // Set before DialogResult, which closes the dialog, so the caller can read the path.
            DownloadedPath = result.Path;
            DialogResult = true;
        }
        catch (OperationCanceledException)
        {
            // Only reached after the window closed, so the buttons stay disabled.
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

    /// <summary>
    /// Switches the prompt to sending the user to the download page instead of
    /// installing in place.
    /// </summary>
    private void UseManualDownload()
    {
        // Clearing the flag routes later Apply clicks to the browser branch.
        _canInstallInApp = false;
        ApplyButton.Content = "打开下载页";
        ApplyButton.IsEnabled = true;
        LaterButton.Content = "关闭";
        LaterButton.IsEnabled = true;
    }

    private void OpenDownloadPage()
    {
        var url = UpdateChannel.ReleasesPageUrl;
        try
        {
            // UseShellExecute lets the shell open the URL in the default browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            UpdateLog.Write($"open download page failed: {ex.Message}");
            // The dialog stays open so the user can copy the address.
            StatusText.Text = $"打不开浏览器，请手动访问 {url}";
            return;
        }

        DialogResult = false;
    }

    private void Later_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
