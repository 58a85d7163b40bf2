using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using FastTranslation.Core;

namespace FastTranslation.Platform.Windows;

/// <summary>
/// Orchestrates selection capture + trigger gating:
/// global mouse gesture → source-window screening → UIA snapshot (with window hints) →
/// clipboard fallback → CapturedSelection.
///
/// Every event the UI thread or runtime subscribes to is marshalled onto the WPF dispatcher.
/// </summary>
public sealed class WindowsSelectionCapture : ISelectionCapture, IDisposable
{
    /// <summary>
    /// Owns the hook; disposed with this instance, and the reader is shared out through Reader so
    /// write-back can reuse it.
    /// </summary>
    private readonly LowLevelMouseMonitor _monitor;
    private readonly UiaSelectionReader _reader;
    private readonly Func<bool> _fallbackEnabled;
    private readonly Func<string, bool> _isExcluded;
    private readonly Dispatcher _dispatcher;
    private readonly Action<string>? _log;
    private readonly Func<long, bool> _isOwnWindow;
    /// <summary>Bumped to drop toolbar requests still being read; only touched on the dispatcher.</summary>
    private int _toolbarGeneration;

    public event Action<TriggerEvent>? TriggerRaised;
    /// <summary>Raw pre-gate mouse-down.</summary>
    public event Action<ScreenPoint>? RawMouseDown;
    /// <summary>A selection that passed all gates → the UI should offer the toolbar.</summary>
    public event Action<CapturedSelection>? SelectionToolbarRequested;

    public WindowsSelectionCapture(
        Dispatcher dispatcher,
        Func<bool>? clipboardFallbackEnabled = null,
        Action<string>? diagnostics = null,
        Func<string, bool>? isExcludedProcess = null,
        Func<long, bool>? foregroundIsOurOwnWindow = null)
    {
        _dispatcher = dispatcher;
        // When no predicate is supplied, the clipboard fallback stays on.
        _fallbackEnabled = clipboardFallbackEnabled ?? (() => true);
        _isExcluded = isExcludedProcess ?? (_ => false);
        _log = diagnostics;
        _isOwnWindow = foregroundIsOurOwnWindow ?? (_ => false);
        _monitor = new LowLevelMouseMonitor();
        _reader = new UiaSelectionReader(400, 3);

        _monitor.MouseGesture += OnGesture;
        // Raw mouse-downs skip every gate; handler exceptions are swallowed so one faulty
        // subscriber cannot break the dispatcher loop.
        _monitor.MouseButtonDown += pt => _dispatcher.BeginInvoke(() =>
        {
            try { RawMouseDown?.Invoke(pt); }
            catch { }
        });
    }

    /// <summary>The UI calls this after App construction (hook needs a running dispatcher).</summary>
    public void Start() => _monitor.Start();

    private void OnGesture(RawMouseSnapshot snapshot)
    {
        // The hook callback only queues work, so gating and UIA reads never run inside the hook
        // itself.
        _dispatcher.BeginInvoke(() =>
        {
            try { HandleGesture(snapshot); }
            catch (Exception ex) { _log?.Invoke("gate error: " + ex.Message); }
        });
    }

    private void HandleGesture(RawMouseSnapshot s)
    {
        Diag($"gesture up={s.UpPoint.X},{s.UpPoint.Y} clicks={s.ClickCount} ibUp={s.IBeamAtUp} ibDown={s.IBeamAtDown}");
        // Drag is judged by the monitor, so both the I-beam rule and classification depend on its
        // threshold.
        var drag = _monitor.IsDrag(s);
        // An I-beam at the up point, or at the down point of a drag, is evidence of a
        // text-selection gesture.
        var ibeamSeen = s.IBeamAtUp || (s.IBeamAtDown && drag);
        var (kind, clickCount) = Classify(s, drag);
        // A gesture in one of our own windows (the speech captions; the click brings it to the
        // foreground) is handled by that window itself, which raises its own toolbar request.
        if (_isOwnWindow(s.SourceWindowHandle))
        {
            Diag("gate reject: own window");
            return;
        }
        var proc = GetProcessName(s.SourceWindowHandle);

        // Exclusion runs before any UIA probe, so excluded apps never get a hit-test or a copy.
        if (_isExcluded(proc))
        {
            Diag($"gate reject kind={kind} proc={proc} reason=excluded");
            return;
        }

        // Eligibility gate: a real text-selection gesture, OR a point that actually sits in
        // UIA-visible text. Word-snap can land the anchor on whitespace past the line end, so
        // gestures without an I-beam are admitted when the point is textual.
        var eligible = ibeamSeen || UiaSelectionReader.LooksTextual(s.UpPoint);
        if (!eligible)
        {
            Diag($"gate reject kind={kind} proc={proc} hwnd=0x{s.SourceWindowHandle:X}");
            return;
        }
        Diag($"gate pass kind={kind} proc={proc} hwnd=0x{s.SourceWindowHandle:X}");

        // The trigger is only raised for point-clicks; combo requests never come out of Classify.
        var trigger = new TriggerEvent(kind, s.UpPoint, s.SourceWindowHandle, proc, Environment.TickCount64);

        // Offer the toolbar for every gesture except a point-click or a combo request.
        var showToolbar = kind is not (TriggerKind.PointClick or TriggerKind.ComboRequest);
        if (showToolbar)
        {
            var point = s.UpPoint;
            var hwnd = s.SourceWindowHandle;
            // Looks up the process name again instead of reusing proc, so the value handed to the
            // worker comes from its own lookup.
            var sourceProcess = GetProcessName(hwnd);
            var generation = _toolbarGeneration;
            // UIA reading can be slow, so it runs off the UI thread and only the result is posted
            // back to the dispatcher.
            _ = Task.Run(() =>
            {
                CapturedSelection captured;
                try { captured = ReadSelectionAt(point, sourceProcess, hwnd); }
                catch { captured = CapturedSelection.Failed(point, sourceProcess ?? string.Empty, hwnd); }
                _dispatcher.BeginInvoke(() =>
                {
                    // A request discarded while it was being read is dropped.
                    if (generation != _toolbarGeneration) return;
                    try
                    {
                        // Written on the dispatcher but read through Volatile.Read, so other
                        // threads see a complete reference.
                        _cached = captured;
                        Diag($"toolbar requested, captured={captured.Text.Length}ch writable={captured.IsWritable}");
                        SelectionToolbarRequested?.Invoke(captured);
                    }
                    catch (Exception ex) { _log?.Invoke("toolbar event error: " + ex.Message); }
                });
            });
        }
        else if (clickCount >= 0)
        {
            TriggerRaised?.Invoke(trigger);
        }
        // A plain single click raises neither the toolbar nor a trigger.
    }

    /// <summary>
    /// ClickCount wins over drag: a drag ending a double click is classed as Double. Only
    /// PointClick carries -1.
    /// </summary>
    private static (TriggerKind kind, int clickCount) Classify(RawMouseSnapshot s, bool drag) => s.ClickCount switch
    {
        >= 3 => (TriggerKind.Triple, 0),
        2 => (TriggerKind.Double, 0),
        _ when drag => (TriggerKind.Drag, 0),
        _ => (TriggerKind.PointClick, -1),
    };

    /// <summary>Diagnostic knob (FT_DEBUG=1): enables tracing. Inert otherwise.</summary>
    private static readonly bool DebugTrace = Environment.GetEnvironmentVariable("FT_DEBUG") == "1";
    public static bool DebugEnabled => DebugTrace;

    /// <summary>Current mouse position.</summary>
    public static ScreenPoint CurrentCursorPoint()
    {
        try
        {
            // cbSize must be set before GetCursorInfo or the call fails; a failure or exception
            // yields the default point.
            var ci = new NativeMethods.CURSORINFO { cbSize = Marshal.SizeOf<NativeMethods.CURSORINFO>() };
            if (NativeMethods.GetCursorInfo(ref ci)) return new ScreenPoint(ci.ptScreenPos.X, ci.ptScreenPos.Y);
        }
        catch { }
        return default;
    }

    /// <summary>Switch focus to the source window before a copy/paste so ctrl+c actually
    /// reaches the app the selection came from (not whatever shell/UI currently holds focus).
    /// No-op if already foreground. Never throws.</summary>
    public static void SwitchSourceToForeground(long windowHandle)
    {
        try
        {
            if (windowHandle == 0) return;
            // GA_ROOT is compared because the foreground window is a top-level window, not a child
            // control.
            var top = NativeMethods.GetAncestor((IntPtr)windowHandle, NativeMethods.GA_ROOT);
            var target = top != IntPtr.Zero ? top : (IntPtr)windowHandle;
            if (NativeMethods.GetForegroundWindow() == target) return;
            NativeMethods.SwitchToThisWindow(target, false);
        }
        catch { }
    }

    /// <summary>Diagnostic (FT_DEBUG only): traces to %TEMP%\ft-debug.log.</summary>
    public static void Diag(string message)
    {
        if (!DebugTrace) return;
        try
        {
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ft-debug.log");
            // Append is not synchronized; concurrent writers may collide, and failures are
            // ignored.
            System.IO.File.AppendAllText(path, $"[{DateTime.Now:HH:mm:ss.fff}] {message}{Environment.NewLine}");
        }
        catch { }
    }

    // ─── Reading ───
    private static string GetProcessName(long hwnd)
    {
        try
        {
            if (hwnd == 0) return string.Empty;
            NativeMethods.GetWindowThreadProcessId((IntPtr)hwnd, out var pid);
            if (pid == 0) return string.Empty;
            // The pid cast to int follows Process.GetProcessById; an exited process throws and
            // falls back to empty.
            return System.Diagnostics.Process.GetProcessById((int)pid).ProcessName;
        }
        catch { return string.Empty; }
    }

    /// <summary>Snapshot at an explicit point/window: UIA hit-test there, a failed capture if empty.</summary>
    private CapturedSelection ReadSelectionAt(ScreenPoint point, string? sourceProcessName = null, long fallbackWindowHandle = 0)
    {
        var uia = _reader.ReadAt(point, sourceProcessName);
        // An empty UIA string counts as no selection, just like a null result.
        if (uia != null && !string.IsNullOrEmpty(uia.Text))
        {
            // Degenerate rects are dropped; coordinates are truncated, so 10.9 becomes 10.
            var rects = uia.Rects.Where(r => !r.IsEmpty && r.Width > 0 && r.Height > 0)
                .Select(r => new ScreenRect((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height)).ToList();
            // The UIA-reported window wins; the caller's handle is used only when UIA gave 0.
            var hwnd = uia.SourceWindowHandle != 0 ? uia.SourceWindowHandle : fallbackWindowHandle;
            return new CapturedSelection(uia.Text, rects, point, CaptureMethod.UiAutomation,
                !string.IsNullOrEmpty(sourceProcessName) ? sourceProcessName : GetProcessName(hwnd),
                hwnd, uia.RuntimeId, uia.IsWritable);
        }
        return CapturedSelection.Failed(point, sourceProcessName ?? string.Empty, fallbackWindowHandle);
    }

    /// <inheritdoc />
    public Task<CapturedSelection> ReadSelectionAsync(ScreenPoint point, CancellationToken cancellationToken)
    {
        // No process hint is passed, and the token is not observed here.
        var uia = _reader.ReadAt(point);
        if (uia != null && !string.IsNullOrEmpty(uia.Text))
        {
            var rects = uia.Rects.Where(r => !r.IsEmpty && r.Width > 0 && r.Height > 0)
                .Select(r => new ScreenRect((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height)).ToList();
            return Task.FromResult(new CapturedSelection(
                uia.Text, rects, point, CaptureMethod.UiAutomation, GetProcessName(uia.SourceWindowHandle), uia.SourceWindowHandle,
                uia.RuntimeId, uia.IsWritable));
        }
        // This path returns Empty while ReadSelectionAt returns Failed, which callers may treat
        // differently.
        return Task.FromResult(CapturedSelection.Empty(point));
    }

    /// <inheritdoc />
    public async Task<CapturedSelection> ReadViaClipboardAsync(long sourceWindowHandle, ScreenPoint anchor, CancellationToken cancellationToken)
    {
        if (!_fallbackEnabled())
            return CapturedSelection.Failed(anchor, GetProcessName(sourceWindowHandle), sourceWindowHandle);

        // Ctrl+C copies the live selection; the clipboard is snapshotted first and restored afterwards.
        var backup = ClipboardService.SnapshotClipboard();
        // The sequence number taken before the copy lets the poll ignore stale clipboard content.
        uint beforeSeq = ClipboardService.GetSequence();
        try
        {
            if (!ClipboardService.SendCtrlC())
                return CapturedSelection.Failed(anchor, GetProcessName(sourceWindowHandle), sourceWindowHandle);

            // Generous poll budget — app copy pipelines vary (browsers, Electron, etc.).
            var text = await Task.Run(() => ClipboardService.PollNewTextWin32(timeoutMs: 1500, beforeSeq: beforeSeq), cancellationToken);

            if (string.IsNullOrEmpty(text))
                return CapturedSelection.Failed(anchor, GetProcessName(sourceWindowHandle), sourceWindowHandle);

            // A clipboard capture has no rects or runtime id, and is always marked writable.
            return new CapturedSelection(text, Array.Empty<ScreenRect>(), anchor,
                CaptureMethod.ClipboardFallback, GetProcessName(sourceWindowHandle), sourceWindowHandle, null, true);
        }
        finally
        {
            // Runs on every path, including early failures after Ctrl+C.
            ClipboardService.RestoreClipboard(backup);
        }
    }

    private CapturedSelection _cached = CapturedSelection.Empty(default);
    public CapturedSelection CachedSelection => Volatile.Read(ref _cached);

    /// <summary>Drops any toolbar request whose read is still running, so it cannot replace a toolbar shown since.</summary>
    public void DiscardPendingToolbarRequest() => _toolbarGeneration++;

    /// <summary>The UIA reader used for capture.</summary>
    public UiaSelectionReader Reader => _reader;


    public void Dispose() => _monitor.Dispose();
}
