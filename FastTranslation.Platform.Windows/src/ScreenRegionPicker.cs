using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using FastTranslation.Core;

namespace FastTranslation.Platform.Windows;

/// <summary>
/// Screenshot region picker: freezes the whole virtual screen, shows it in a full-screen overlay
/// where the user drags a region, and hands back that region as PNG in physical pixels. Esc, a
/// right click, a click without a drag or the token cancel it (null). Runs on the UI thread.
/// </summary>
public static class ScreenRegionPicker
{
    /// <summary>Regions narrower or lower than this, in physical pixels, count as a plain click.</summary>
    private const int MinimumSide = 4;

    public static async Task<CapturedImage?> PickAsync(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
            return null;

        // Windows the caller has just hidden (toolbar, card) leave the screen only when the desktop
        // is composed again: one render pass, then the next DWM frame, before the grab.
        await Dispatcher.Yield(DispatcherPriority.Render);
        NativeMethods.DwmFlush();

        var left = NativeMethods.GetSystemMetrics(NativeMethods.SM_XVIRTUALSCREEN);
        var top = NativeMethods.GetSystemMetrics(NativeMethods.SM_YVIRTUALSCREEN);
        var width = NativeMethods.GetSystemMetrics(NativeMethods.SM_CXVIRTUALSCREEN);
        var height = NativeMethods.GetSystemMetrics(NativeMethods.SM_CYVIRTUALSCREEN);
        // Grabbed before the overlay shows, so the overlay itself is never in the picture.
        var frame = Grab(left, top, width, height);

        var result = new TaskCompletionSource<CapturedImage?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The shade covers everything but the dragged region (even-odd fill leaves a hole).
        var hole = new RectangleGeometry();
        var everything = new RectangleGeometry();
        var shade = new Path
        {
            Fill = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0)),
            Data = new GeometryGroup { FillRule = FillRule.EvenOdd, Children = { everything, hole } },
            IsHitTestVisible = false,
        };
        var outline = FtTheme.Bind(new Rectangle { StrokeThickness = 1.5, Visibility = Visibility.Collapsed, IsHitTestVisible = false },
            Shape.StrokeProperty, "FtBrandBrush");
        var canvas = new Canvas { Children = { shade, outline } };
        var window = new Window
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Topmost = true,
            Cursor = Cursors.Cross,
            Background = Brushes.Black,
            Content = new Grid { Children = { new Image { Source = frame, Stretch = Stretch.Fill }, canvas } },
        };
        FtTheme.Attach(window);
        canvas.SizeChanged += (_, e) => everything.Rect = new Rect(e.NewSize);

        Point? start = null;
        var registration = default(CancellationTokenRegistration);
        void Finish(CapturedImage? picked)
        {
            if (!result.TrySetResult(picked)) return;
            registration.Dispose();
            window.Close();
        }

        Rect Dragged(Point end) => new(start!.Value, end);
        void Show(Rect region)
        {
            hole.Rect = region;
            Canvas.SetLeft(outline, region.X);
            Canvas.SetTop(outline, region.Y);
            outline.Width = region.Width;
            outline.Height = region.Height;
            outline.Visibility = Visibility.Visible;
        }

        window.MouseLeftButtonDown += (_, e) =>
        {
            start = e.GetPosition(window);
            window.CaptureMouse();
        };
        window.MouseMove += (_, e) =>
        {
            if (start is not null) Show(Dragged(e.GetPosition(window)));
        };
        window.MouseLeftButtonUp += (_, e) =>
        {
            if (start is null) return;
            window.ReleaseMouseCapture();
            var region = Dragged(e.GetPosition(window));
            // The image fills the window, so window units map onto the frame's pixels by the ratio
            // of their sizes, whatever the DPI.
            var scaleX = frame.PixelWidth / window.ActualWidth;
            var scaleY = frame.PixelHeight / window.ActualHeight;
            var x = (int)Math.Round(region.X * scaleX);
            var y = (int)Math.Round(region.Y * scaleY);
            var w = Math.Min((int)Math.Round(region.Width * scaleX), frame.PixelWidth - x);
            var h = Math.Min((int)Math.Round(region.Height * scaleY), frame.PixelHeight - y);
            Finish(w < MinimumSide || h < MinimumSide
                ? null
                : new CapturedImage(EncodePng(new CroppedBitmap(frame, new Int32Rect(x, y, w, h))), left + x, top + y, w, h));
        };
        window.MouseRightButtonUp += (_, _) => Finish(null);
        window.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Finish(null);
        };
        window.Closed += (_, _) => result.TrySetResult(null);
        registration = cancellationToken.Register(() => window.Dispatcher.BeginInvoke(() => Finish(null)));

        // Placed in physical pixels over the whole virtual screen before it shows.
        var hwnd = new WindowInteropHelper(window).EnsureHandle();
        NativeMethods.SetWindowPos(hwnd, NativeMethods.HWND_TOPMOST, left, top, width, height, 0);
        window.Show();
        window.Activate();
        return await result.Task;
    }

    /// <summary>Copies a screen rectangle (physical pixels) through GDI into a frozen bitmap.</summary>
    private static BitmapSource Grab(int left, int top, int width, int height)
    {
        var screen = NativeMethods.GetDC(IntPtr.Zero);
        var memory = NativeMethods.CreateCompatibleDC(screen);
        var bitmap = NativeMethods.CreateCompatibleBitmap(screen, width, height);
        var previous = NativeMethods.SelectObject(memory, bitmap);
        try
        {
            // CAPTUREBLT takes layered windows (tooltips, translucent popups) into the copy.
            NativeMethods.BitBlt(memory, 0, 0, width, height, screen, left, top,
                NativeMethods.SRCCOPY | NativeMethods.CAPTUREBLT);
            var source = Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
        finally
        {
            NativeMethods.SelectObject(memory, previous);
            NativeMethods.DeleteObject(bitmap);
            NativeMethods.DeleteDC(memory);
            NativeMethods.ReleaseDC(IntPtr.Zero, screen);
        }
    }

    private static byte[] EncodePng(BitmapSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new System.IO.MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
