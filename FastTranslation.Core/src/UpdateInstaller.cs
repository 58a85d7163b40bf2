using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace FastTranslation.Core;

/// <summary>下载的结局:成功时 Path 是安装包,Detail 是下载地址;失败时 Detail 是原因。</summary>
public sealed record UpdateDownloadResult(bool Success, string? Path, string Detail);

/// <summary>
/// 自更新的后半段:按清单下载安装包并核对大小和 SHA-256,再交给一个小进程,等本程序退出后启动安装程序。
/// </summary>
public static class UpdateInstaller
{
    /// <summary>
    /// 下到临时目录。字节数超过清单就当场停下;大小或哈希对不上,文件删掉,按失败返回。
    /// 调用方取消照常抛出 OperationCanceledException。
    /// </summary>
    public static async Task<UpdateDownloadResult> DownloadAsync(HttpClient http, UpdateManifest manifest,
        IProgress<double> progress, CancellationToken cancellationToken)
    {
        var directory = Path.Combine(Path.GetTempPath(), "FastTranslation");
        // The version is part of the file name, so a second download of the same version reuses
        // this path, and FileMode.Create below truncates the earlier file.
        var path = Path.Combine(directory, $"FastTranslation-Setup-{manifest.Version}.exe");
        // This doubles as the cleanup flag for the finally block. Any non-null value deletes the
        // file, including "cancelled" just before the rethrow.
        string? failure = null;
        try
        {
            Directory.CreateDirectory(directory);
            // ResponseHeadersRead returns once the headers arrive, so the body streams through the
            // loop below instead of being buffered whole, and the size cap can stop it early.
            using var response = await http.GetAsync(manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                failure = $"HTTP {(int)response.StatusCode}";
                return new UpdateDownloadResult(false, null, failure);
            }

            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    // This is checked before the chunk is hashed or written, so the chunk that
                    // crosses the limit never reaches the file.
                    if (total > manifest.SizeBytes)
                    {
                        failure = $"size is more than the manifest's {manifest.SizeBytes} bytes";
                        return new UpdateDownloadResult(false, null, failure);
                    }

                    hash.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    // With SizeBytes 1000 and 500 bytes read, this reports 0.5. The cap above
                    // keeps the value at or below 1.0.
                    progress.Report((double)total / manifest.SizeBytes);
                }
            }

            // A body that ended early is caught here. The hash is only compared when the length
            // already matches.
            if (total != manifest.SizeBytes)
            {
                failure = $"size is {total} bytes, the manifest says {manifest.SizeBytes}";
            }
            else if (Convert.ToHexStringLower(hash.GetHashAndReset()) != manifest.Sha256)
            {
                failure = "SHA-256 does not match the manifest";
            }

            return failure is null
                ? new UpdateDownloadResult(true, path, manifest.DownloadUrl)
                : new UpdateDownloadResult(false, null, failure);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException)
        {
            failure = $"{ex.GetType().Name}: {ex.Message}";
            return new UpdateDownloadResult(false, null, failure);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // 不是调用方取消的,是 HttpClient 超时,按失败算,好让用户重试
            failure = "timeout";
            return new UpdateDownloadResult(false, null, failure);
        }
        catch (OperationCanceledException)
        {
            // This is set so the finally block deletes the partial file. The cancellation itself
            // still reaches the caller.
            failure = "cancelled";
            throw;
        }
        finally
        {
            // 没通过核对的包一个字节也不留下
            if (failure is not null)
            {
                // File.Delete does not throw for a file that does not exist, so this also covers
                // failures that happen before the file was created.
                TryDelete(path);
            }
        }
    }

    /// <summary>
    /// 再核对一次安装包(下载完到这里之间文件可能被换掉),然后起一个隐藏的 PowerShell:
    /// 等 <paramref name="processId"/> 退出,再静默运行安装程序装回 <paramref name="installDir"/>。
    /// 本程序要在这之后自己退出,安装程序才能覆盖它的文件。
    /// </summary>
    public static bool LaunchInstaller(UpdateManifest manifest, string setupPath, int processId, string? installDir, out string error)
    {
        // This hashes the bytes now on disk rather than reusing the hash taken during download.
        if (!MatchesManifest(manifest, setupPath))
        {
            error = "setup file no longer matches the manifest";
            return false;
        }

        // Inno Setup 的静默参数;/DIR 指到正在运行的这一份,而不是注册表里记的那个目录
        var arguments = "'/SILENT','/SUPPRESSMSGBOXES','/NORESTART'"
            + (string.IsNullOrWhiteSpace(installDir) ? string.Empty : $",'/DIR=\"{Quote(installDir)}\"'");
        // If the process has already exited, SilentlyContinue suppresses the Wait-Process error
        // and the installer starts right away.
        var script = $"Wait-Process -Id {processId} -ErrorAction SilentlyContinue; "
            + $"Start-Process -FilePath '{Quote(setupPath)}' -ArgumentList {arguments}";

        var start = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden", "-EncodedCommand" })
        {
            start.ArgumentList.Add(argument);
        }
        // 编码成 UTF-16 的 Base64,路径里的空格和引号就不用再过一遍命令行转义
        start.ArgumentList.Add(Convert.ToBase64String(Encoding.Unicode.GetBytes(script)));

        try
        {
            // Disposing the Process object only releases the handle. The PowerShell child keeps
            // running after this process exits.
            using var process = Process.Start(start);
            if (process is null)
            {
                error = "powershell did not start";
                return false;
            }
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            error = ex.Message;
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Any failure to open or read the file counts as a mismatch, including a file that has been
    /// deleted.
    /// </summary>
    private static bool MatchesManifest(UpdateManifest manifest, string path)
    {
        try
        {
            using var file = File.OpenRead(path);
            return file.Length == manifest.SizeBytes
                && Convert.ToHexStringLower(SHA256.HashData(file)) == manifest.Sha256;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    // PowerShell 单引号字符串里,单引号写两遍
    private static string Quote(string value) => value.Replace("'", "''");

    /// <summary>
    /// Errors are swallowed, so a locked file can stay behind in the temp directory.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
