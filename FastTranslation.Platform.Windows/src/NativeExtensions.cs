using System.Runtime.InteropServices;
using FastTranslation.Core;

namespace FastTranslation.Platform.Windows;

internal static class NativeExtensions
{
    [DllImport("user32.dll")]
    internal static extern IntPtr WindowFromPoint(NativeMethods.POINT point);

    /// <summary>
    /// Returns the deepest window at the point, which may be a child control; callers needing the
    /// top-level window must walk up from it.
    /// </summary>
    internal static IntPtr Win32WindowFromPoint(ScreenPoint pt)
    {
        var p = new NativeMethods.POINT { X = pt.X, Y = pt.Y };
        return WindowFromPoint(p);
    }
}
