using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using FastTranslation.Core;

namespace FastTranslation.Platform.Windows;

/// <summary>
/// Facts about one press-and-release pair of the left button, in physical screen coordinates and
/// hook message times.
/// </summary>
public sealed class RawMouseSnapshot
{
    public ScreenPoint DownPoint { get; init; }

    public ScreenPoint UpPoint { get; init; }

    public bool IBeamAtDown { get; init; }

    public bool IBeamAtUp { get; init; }

    public long DownTimestampMs { get; init; }

    public long UpTimestampMs { get; init; }

    /// <summary>
    /// Capped at 3, so any run beyond a triple click reports 3.
    /// </summary>
    public int ClickCount { get; init; }

    /// <summary>
    /// Handle of the top-level window under the release point, or 0 when none is found.
    /// </summary>
    public long SourceWindowHandle { get; init; }
}

public sealed class LowLevelMouseMonitor : IDisposable
{
    private readonly object _gate = new();
    /// <summary>
    /// Drag distance and double-click rectangle come from the user's system settings, in pixels,
    /// and are read once at construction.
    /// </summary>
    private readonly int _dragThreshold = NativeMethods.GetSystemMetrics(NativeMethods.SM_CXDRAG);
    private readonly int _doubleClickPx = NativeMethods.GetSystemMetrics(NativeMethods.SM_CXDOUBLECLK);
    private readonly uint _doubleClickMs = GetDoubleClickTime();

    private Thread? _hookThread;
    private nint _hook;
    /// <summary>
    /// The shared system I-beam handle; a cursor counts as an I-beam only when its handle equals
    /// this one.
    /// </summary>
    private nint _ibeam = NativeMethods.LoadCursor(IntPtr.Zero, NativeMethods.IDC_IBEAM);
    private NativeMethods.LowLevelMouseProc? _proc;
    private int _clickCount;
    private long _lastClickMs;
    private ScreenPoint _lastClickPoint;
    private ScreenPoint _downPoint;
    private long _downMs;
    private bool _iBeamAtDown;

    public event Action<RawMouseSnapshot>? MouseGesture;

    /// <summary>Raw button-down (before release), for press-hold copy where the system I-beam may not be active.</summary>
    public event Action<ScreenPoint>? MouseButtonDown;

    public void Start()
    {
        lock (_gate)
        {
            // Calling Start again while the hook thread is alive does nothing.
            if (_hookThread is { IsAlive: true })
            {
                return;
            }

            var ready = new ManualResetEventSlim(false);
            // The last error is per thread, so the hook thread reads it for Start to report.
            var error = 0;
            _hookThread = new Thread(() =>
            {
                // Kept in a field so the delegate passed to native code is not collected while the
                // hook is installed.
                _proc = HookProc;
                _hook = NativeMethods.SetWindowsHookEx(
                    NativeMethods.WH_MOUSE_LL,
                    _proc,
                    NativeMethods.GetModuleHandle(null),
                    0);
                if (_hook == IntPtr.Zero) error = Marshal.GetLastWin32Error();
                ready.Set();
                if (_hook == IntPtr.Zero)
                {
                    // No hook installed: leave the thread; Start() reports the failure.
                    return;
                }

                // Low-level hook callbacks are delivered only while the installing thread pumps
                // messages.
                Dispatcher.Run();
            })
            {
                IsBackground = true,
                Name = "FT.MouseHook",
            };
            _hookThread.SetApartmentState(ApartmentState.STA);
            _hookThread.Start();
            // If the thread has not signalled within five seconds, _hook is still zero and Start
            // throws.
            ready.Wait(TimeSpan.FromSeconds(5));
            if (_hook == IntPtr.Zero)
            {
                // SetWindowsHookEx ran on the hook thread; report its error here.
                throw new InvalidOperationException(
                    $"SetWindowsHookEx failed: {error}");
            }
        }
    }

    [DllImport("user32.dll")]
    internal static extern uint GetDoubleClickTime();

    private nint HookProc(int nCode, nint wParam, nint lParam)
    {
        try
        {
            if (nCode >= 0)
            {
                var message = (int)wParam;

                // lParam may point to non-MSLLHOOKSTRUCT memory; user callback exceptions must be
                // swallowed here or they escape into unmanaged hook/message plumbing.
                NativeMethods.MSLLHOOKSTRUCT hook;
                try
                {
                    hook = Marshal.PtrToStructure<NativeMethods.MSLLHOOKSTRUCT>(lParam);
                }
                catch
                {
                    // Intercepting without reading the structure would drop the event; pass it on.
                    return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);
                }

                switch (message)
                {
                    case NativeMethods.WM_LBUTTONDOWN:
                        // OnDown runs before the event so the down state is recorded even if a
                        // handler throws.
                        OnDown(new ScreenPoint(hook.pt.X, hook.pt.Y), hook.time);
                        MouseButtonDown?.Invoke(new ScreenPoint(hook.pt.X, hook.pt.Y));
                        break;
                    case NativeMethods.WM_LBUTTONUP:
                        OnUp(new ScreenPoint(hook.pt.X, hook.pt.Y), hook.time);
                        break;
                }
            }
        }
        catch
        {
            // swallow — never break the hook
        }

        // Every event is passed on and never consumed, so other applications still receive all
        // clicks.
        return NativeMethods.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private void OnDown(ScreenPoint pt, uint time)
    {
        _downPoint = pt;
        // hook.time is in milliseconds from the same clock as the up event, so up minus down gives
        // the press duration.
        _downMs = time;
        _iBeamAtDown = IsSystemIBeam();
    }

    private void OnUp(ScreenPoint pt, uint time)
    {
        var iBeamUp = IsSystemIBeam();
        // Example: with a 500 ms setting, a release 400 ms after the previous one and within the
        // pixel box counts as the next click in a run; at 600 ms the count restarts at 1.
        var isDouble = time - _lastClickMs <= _doubleClickMs
                       && Math.Abs(pt.X - _lastClickPoint.X) <= _doubleClickPx
                       && Math.Abs(pt.Y - _lastClickPoint.Y) <= _doubleClickPx;
        // Counting happens on release, so a drag release can also continue or restart a run.
        _clickCount = isDouble ? _clickCount + 1 : 1;
        _lastClickMs = time;
        _lastClickPoint = pt;

        var snapshot = new RawMouseSnapshot
        {
            DownPoint = _downPoint,
            UpPoint = pt,
            IBeamAtDown = _iBeamAtDown,
            IBeamAtUp = iBeamUp,
            DownTimestampMs = _downMs,
            UpTimestampMs = time,
            ClickCount = Math.Min(_clickCount, 3),
            SourceWindowHandle = GetSourceWindow(pt),
        };
        MouseGesture?.Invoke(snapshot);
    }

    private static long GetSourceWindow(ScreenPoint pt)
    {
        try
        {
            var wnd = NativeExtensions.Win32WindowFromPoint(pt);
            if (wnd == IntPtr.Zero)
            {
                return 0;
            }

            // Report the top-level ancestor rather than a child control.
            var root = NativeMethods.GetAncestor(wnd, NativeMethods.GA_ROOT);
            return (root != IntPtr.Zero ? root : wnd).ToInt64();
        }
        catch
        {
            return 0;
        }
    }

    private bool IsSystemIBeam()
    {
        var info = new NativeMethods.CURSORINFO
        {
            cbSize = Marshal.SizeOf<NativeMethods.CURSORINFO>(),
        };
        return NativeMethods.GetCursorInfo(ref info)
               && info.hCursor == _ibeam;
    }

    /// <summary>
    /// A move beyond the threshold on either axis counts as a drag; with a 4 px threshold, 5 px
    /// right and 0 px down is a drag.
    /// </summary>
    public bool IsDrag(RawMouseSnapshot s)
    {
        var dx = Math.Abs(s.UpPoint.X - s.DownPoint.X);
        var dy = Math.Abs(s.UpPoint.Y - s.DownPoint.Y);
        return dx > _dragThreshold || dy > _dragThreshold;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_hook != IntPtr.Zero)
            {
                // Unhooking leaves the hook thread's dispatcher running; the thread is a
                // background thread and does not keep the process alive.
                NativeMethods.UnhookWindowsHookEx(_hook);
                _hook = IntPtr.Zero;
            }
        }
    }
}
