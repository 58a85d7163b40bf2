using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using FastTranslation.Core;

namespace FastTranslation.Platform.Windows;

public static class MonitorWorkArea
{
    /// <summary>
    /// The work area is kept in physical pixels; the properties divide by the scale to give WPF
    /// device-independent units. Example: X 2880 at scale 1.5 gives Left 1920.
    /// </summary>
    public readonly record struct Placement(
        ScreenRect WorkPhysical,
        double ScaleX,
        double ScaleY)
    {
        public double Left => WorkPhysical.X / ScaleX;

        public double Top => WorkPhysical.Y / ScaleY;

        public double Width => WorkPhysical.Width / ScaleX;

        public double Height => WorkPhysical.Height / ScaleY;

        public double Right => (WorkPhysical.X + WorkPhysical.Width) / ScaleX;

        public double Bottom => (WorkPhysical.Y + WorkPhysical.Height) / ScaleY;
    }

    public static Placement ForPoint(ScreenPoint point)
    {
        // The 2 asks for the nearest monitor, so a point outside every monitor still resolves to
        // one.
        return FromMonitor(
            NativeMethods.MonitorFromPoint(new NativeMethods.POINT { X = point.X, Y = point.Y }, 2),
            IntPtr.Zero);
    }

    /// <summary>Absolute position in physical pixels (avoids WPF↔SetWindowPos per-monitor-DPI-v2 mismatch).</summary>
    public static bool SetPhysicalPosition(Window window, int x, int y)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero)
        {
            return false;
        }

        // Also makes the window topmost; size and activation are left unchanged.
        NativeMethods.SetWindowPos(hwnd, NativeMethods.HWND_TOPMOST, x, y, 0, 0,
            NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE);
        return true;
    }

    public static Placement ForWindow(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero)
        {
            // A window without a handle yet is placed on the monitor under the cursor.
            return ForPoint(WindowsSelectionCapture.CurrentCursorPoint());
        }

        return FromMonitor(NativeMethods.MonitorFromWindow(handle, 2), handle);
    }

    private static Placement FromMonitor(IntPtr monitor, IntPtr window)
    {
        var info = new NativeMethods.MONITORINFO { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFO>() };
        if (monitor == IntPtr.Zero || !NativeMethods.GetMonitorInfo(monitor, ref info))
        {
            // Fallback: the primary work area in WPF units with scale 1, so the Placement
            // properties return it unchanged.
            var wa = SystemParameters.WorkArea;
            return new Placement(
                new ScreenRect((int)wa.Left, (int)wa.Top, (int)wa.Width, (int)wa.Height),
                1,
                1);
        }

        var dpiX = 96u;
        var dpiY = 96u;
        // The window's own DPI is tried first because under per-monitor awareness it follows the
        // window, then the monitor's effective DPI, then 96.
        var windowDpi = window == IntPtr.Zero ? 0u : NativeMethods.GetDpiForWindow(window);
        if (windowDpi > 0)
        {
            dpiX = windowDpi;
            dpiY = windowDpi;
        }
        else if (NativeMethods.GetDpiForMonitor(
                     monitor,
                     NativeMethods.MDT_EFFECTIVE_DPI,
                     out var monitorDpiX,
                     out var monitorDpiY) == 0 && monitorDpiX > 0 && monitorDpiY > 0)
        {
            dpiX = monitorDpiX;
            dpiY = monitorDpiY;
        }

        var rectangle = info.rcWork;
        return new Placement(
            new ScreenRect(
                rectangle.Left,
                rectangle.Top,
                rectangle.Right - rectangle.Left,
                rectangle.Bottom - rectangle.Top),
            dpiX / 96d,
            dpiY / 96d);
    }
}
