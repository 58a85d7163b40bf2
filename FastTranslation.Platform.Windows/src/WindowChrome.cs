using System.Windows;
using System.Windows.Interop;

namespace FastTranslation.Platform.Windows;

/// <summary>Tints a captioned window's title bar to the program's theme through DWM.</summary>
public static class WindowChrome
{
    /// <summary>
    /// Called from a window's constructor, before it has a handle: the title bar takes the current
    /// theme as soon as the handle exists.
    /// </summary>
    public static void Apply(Window window)
    {
        window.SourceInitialized += (_, _) =>
        {
            try { SetDarkTitleBar(window, ThemePalette.Current == AppTheme.Dark); }
            catch { }
        };
    }

    /// <summary>Dark or light caption; a window without a handle yet is left for Apply.</summary>
    public static void SetDarkTitleBar(Window window, bool dark)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero) return;
        var value = dark ? 1 : 0;
        NativeMethods.DwmSetWindowAttribute(hwnd, NativeMethods.DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int));
    }
}
