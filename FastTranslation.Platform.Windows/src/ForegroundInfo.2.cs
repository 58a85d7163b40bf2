/*
 * Gets the executable name of the process that owns the foreground window, or an empty string when
 * no window, no process id or any lookup failure.
 */
using System.Diagnostics;

namespace FastTranslation.Platform.Windows;

public static class ForegroundInfo
{
    /// Executable name of the process owning the foreground window, or empty.
    public static string ProcessName()
    {
        try
        {
            var hwnd = NativeMethods.GetForegroundWindow();
            if (hwnd == IntPtr.Zero) return string.Empty;
            NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
            if (pid == 0) return string.Empty;
            // The Process object is disposed once its name is read.
            using var process = Process.GetProcessById((int)pid);
            return process.ProcessName;
        }
        catch { return string.Empty; }
    }
}
