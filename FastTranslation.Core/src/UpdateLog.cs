namespace FastTranslation.Core;

/// <summary>
/// 更新的流水账:检查、下载、启动安装程序各写一行到 update.log,放在设置文件旁边
/// (%LOCALAPPDATA%\FastTranslation)。「检查更新失败」的提示让用户去看的就是这个文件。
/// </summary>
public static class UpdateLog
{
    private static readonly object Gate = new();

    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FastTranslation", "update.log");

    public static void Write(string message)
    {
        try
        {
            // The lock only orders writers inside this process. Another process appending to the
            // same file is not covered by it.
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 日志写不进去不能拖垮更新本身
        }
    }
}
