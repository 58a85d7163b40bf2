using FastTranslation.Core;

namespace FastTranslation.Platform.Windows;

/// <summary>The few Win32 facts the App reads directly, as Core types.</summary>
public static class Win32Facade
{
    /// <summary>The foreground window's handle, or 0 when there is none.</summary>
    public static long GetForegroundWindowHandle() => NativeMethods.GetForegroundWindow().ToInt64();

    /// <summary>Centre of the primary screen in physical pixels (an anchor when there is no mouse position).</summary>
    public static ScreenPoint PrimaryScreenCenter() => new(
        NativeMethods.GetSystemMetrics(NativeMethods.SM_CXSCREEN) / 2,
        NativeMethods.GetSystemMetrics(NativeMethods.SM_CYSCREEN) / 2);
}
