/*
 * Looks up the process name of the foreground window, returning an empty string when there is no
 * foreground window, no process id, or the lookup throws.
 */
using System.Diagnostics;

namespace FastTranslation.Platform.Windows;

public static class ForegroundInfo
{
    public static string ProcessName()
    {
        try
        {
            var hwnd = NativeMethods.GetForegroundWindow();
            if (hwnd == IntPtr.Zero) return string.Empty;
            NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
            if (pid == 0) return string.Empty;
            using var process = Process.GetProcessById((int)pid);
            return process.ProcessName;
        }
        catch { return string.Empty; }
    }
}
