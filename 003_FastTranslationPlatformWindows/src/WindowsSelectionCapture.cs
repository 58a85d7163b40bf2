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

    public event Action<TriggerEvent>? TriggerRaised;
    /// <summary>Raw pre-gate mouse-down.</summary>
    public event Action<ScreenPoint>? RawMouseDown;
    /// <summary>A selection that passed all gates → the UI should offer the toolbar.</summary>
    public event Action<CapturedSelection>? SelectionToolbarRequested;

    public WindowsSelectionCapture(
        Dispatcher dispatcher,
        Func<bool>? fallbackEnabled = null,
        Action<string>? log = null,
        Func<string, bool>? isExcluded = null)
    {
        _dispatcher = dispatcher;
        // When no predicate is supplied, the clipboard fallback stays on.
        _fallbackEnabled = fallbackEnabled ?? (() => true);
        _isExcluded = isExcluded ?? (_ => false);
        _log = log;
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
            // UIA reading can be slow, so it runs off the UI thread and only the result is posted
            // back to the dispatcher.
            _ = Task.Run(() =>
            {
                CapturedSelection captured;
                try { captured = ReadSelectionAt(point, sourceProcess, hwnd); }
                catch { captured = CapturedSelection.Failed(point, sourceProcess ?? string.Empty, hwnd); }
                _dispatcher.BeginInvoke(() =>
                {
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
            var r = uia.Rects.Where(r => !r.IsEmpty && r.Width > 0 && r.Height > 0)
                .Select(r => new ScreenRect((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height)).ToList();
            // The UIA-reported window wins; the caller's handle is used only when UIA gave 0.
            var hwnd = uia.SourceWindowHandle != 0 ? uia.SourceWindowHandle : fallbackWindowHandle;
            return new CapturedSelection(uia.Text, r, point, CaptureMethod.UIA,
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
            var r = uia.Rects.Where(r => !r.IsEmpty && r.Width > 0 && r.Height > 0)
                .Select(r => new ScreenRect((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height)).ToList();
            return Task.FromResult(new CapturedSelection(
                uia.Text, r, point, CaptureMethod.UIA, GetProcessName(uia.SourceWindowHandle), uia.SourceWindowHandle,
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
                CaptureMethod.Clipboard, GetProcessName(sourceWindowHandle), sourceWindowHandle, null, true);
        }
        finally
        {
            // Runs on every path, including early failures after Ctrl+C.
            ClipboardService.RestoreClipboard(backup);
        }
    }

    private CapturedSelection _cached = CapturedSelection.Empty(default);
    public CapturedSelection CachedSelection => Volatile.Read(ref _cached);

    /// <summary>The UIA reader used for capture.</summary>
    public UiaSelectionReader Reader => _reader;


    public void Dispose() => _monitor.Dispose();
}

/// <summary>
/// Write-back service: verify the selection via UIA → paste the replacement, verify it landed,
/// restore the clipboard. Aborts when focus drifts or the selection changed.
/// </summary>
public sealed class WriteBackService : IWriteBack
{
    private const ushort VK_RIGHT = 0x27;

    private readonly UiaSelectionReader _reader;
    private readonly Action<string>? _log;

    public WriteBackService(UiaSelectionReader reader, Action<string>? log = null)
    {
        _reader = reader;
        _log = log;
    }

    /// <inheritdoc />
    public async Task<WriteBackOutcome> ReplaceAsync(
        CapturedSelection source,
        string replacement,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(replacement))
            return WriteBackOutcome.Unsupported;

        // The source window must still hold focus. Re-focusing it would not help once
        // focus moved: the region captured then may no longer be selected, and replacing
        // could hit unrelated content. Abort instead.
        try
        {
            // Comparing against the stored handle assumes it is the top-level window; a child
            // handle never matches.
            if (NativeMethods.GetForegroundWindow() != (IntPtr)source.SourceWindowHandle)
            {
                Diag($"replace abort: fg={NativeMethods.GetForegroundWindow()} want={source.SourceWindowHandle}");
                return WriteBackOutcome.FocusLost;
            }
        }
        catch { return WriteBackOutcome.FocusLost; }

        Diag("replace: start");

        // Validate against a fresh UIA read when one yields text; otherwise rely on the
        // foreground-window check above.
        UiaSelection? now = _reader.ReadAt(source.Anchor);
        var canVerifyText = now != null && !string.IsNullOrEmpty(now.Text);

        if (canVerifyText)
        {
            // Both sides go through the same normalization, so only line breaks and edge
            // whitespace differences are tolerated.
            var a = NormalizeForCompare(source.Text);
            var b = NormalizeForCompare(now!.Text);
            if (!string.Equals(a, b, StringComparison.Ordinal))
            {
                Diag(
                    "replace abort: selection changed");
                return Aborted(source);
            }
            // Runtime ids are compared only when both are present; a missing id does not abort.
            if (source.SourceElementRuntimeId != null
                && now.RuntimeId != null
                && !RuntimeIdEquals(source.SourceElementRuntimeId, now.RuntimeId))
            {
                Diag("replace abort: runtime id changed");
                return Aborted(source);
            }
        }
        else
        {
            Diag("replace: fg-only validation");
        }

        // Try to restore the clipboard later — but don't race the target's paste.
        string? backup = null;
        // Only text is backed up here, so non-text clipboard formats are not restored by
        // write-back.
        try { backup = ClipboardService.TryGetText(); } catch { }
        try
        {
            // Stage the replacement on the clipboard.
            ClipboardService.SetText(replacement);
            // Gives the clipboard owner change time to propagate before the paste keystrokes.
            await Task.Delay(60, cancellationToken);

            // Re-check the focus precondition immediately before injecting.
            if (NativeMethods.GetForegroundWindow() != (IntPtr)source.SourceWindowHandle)
                return WriteBackOutcome.FocusLost;

            // Paste with ctrl+v.
            var inputs = new List<NativeMethods.INPUT>
            {
                KeyInput(NativeMethods.VK_CONTROL, down: true),
                KeyInput(NativeMethods.VK_V, down: true),
                KeyInput(NativeMethods.VK_V, down: false),
                KeyInput(NativeMethods.VK_CONTROL, down: false),
            };
            var sendResult = NativeMethods.SendInput((uint)inputs.Count, inputs.ToArray(),
                Marshal.SizeOf<NativeMethods.INPUT>());
            // SendInput returns the number injected; anything short of 4 counts as blocked.
            var sent = sendResult == inputs.Count;
            await Task.Delay(200, cancellationToken);

            // Typing after a partial send may duplicate text if part of the paste went through.
            if (!sent)
            {
                // Fallback: the paste input was blocked; type the replacement directly.
                sent = TryUnicodeType(replacement);
            }
            if (!sent)
                return WriteBackOutcome.Unsupported;

            // Post-condition: the replacement must actually appear in a writable target.
            var restored = WriteBackOutcome.Replaced;
            // Landing is checked only when the pre-check could read text; unverifiable targets are
            // reported as Replaced.
            if (source.Method == CaptureMethod.UIA && canVerifyText)
            {
                var landed = await VerifyLandedAsync(source.SourceWindowHandle, replacement, cancellationToken);
                Diag($"replace: landed={landed}");
                if (!landed) return WriteBackOutcome.Unsupported;
            }
            return restored;
        }
        finally
        {
            // Restore the user's clipboard after the target has had time to paste.
            if (backup != null)
            {
                try
                {
                    // The delay ignores cancellation so the restore happens even when the caller
                    // cancelled.
                    await Task.Delay(400, CancellationToken.None);
                    // Restoring too early would let the target paste the user's old clipboard
                    // instead of the replacement.
                    ClipboardService.SetText(backup);
                }
                catch { }
            }
        }
    }

    /// <inheritdoc />
    public async Task<WriteBackOutcome> InsertAsync(
        CapturedSelection source,
        string text,
        CancellationToken cancellationToken)
    {
        Diag("insert: start");
        if (string.IsNullOrEmpty(text)) return WriteBackOutcome.Unsupported;

        // Source window must still hold focus before any injection.
        try
        {
            if (NativeMethods.GetForegroundWindow() != (IntPtr)source.SourceWindowHandle)
            {
                Diag($"insert abort: fg={NativeMethods.GetForegroundWindow()} want={source.SourceWindowHandle}");
                return WriteBackOutcome.FocusLost;
            }
        }
        catch { return WriteBackOutcome.FocusLost; }

        UiaSelection? now = _reader.ReadAt(source.Anchor);
        var canVerifyText = now != null && !string.IsNullOrEmpty(now.Text);
        if (canVerifyText && now is not null)
        {
            var a = NormalizeForCompare(source.Text);
            var b = NormalizeForCompare(now.Text);
            if (!string.Equals(a, b, StringComparison.Ordinal))
            {
                Diag("insert abort: text mismatch");
                return Aborted(source);
            }
            Diag("insert: validation ok");
        }
        else Diag("insert: selection not verifiable via UIA (fg-only validation)");

        // Collapse the selection with the Right arrow → the caret sits at the selection's end.
        var collapse = new[]
        {
            KeyInput(VK_RIGHT, down: true),
            KeyInput(VK_RIGHT, down: false),
        };
        // The result is not checked; a blocked collapse is caught by the read that follows.
        NativeMethods.SendInput((uint)collapse.Length, collapse, Marshal.SizeOf<NativeMethods.INPUT>());
        // Gives the target time to move the caret before the selection is read again.
        await Task.Delay(140, cancellationToken);

        UiaSelection? after = _reader.ReadAt(source.Anchor);
        Diag($"insert: after collapse read={(after == null ? "null" : $"{after.Text.Length}ch")}");
        // Require verification that selection actually collapsed.
        if (after is not null && !string.IsNullOrEmpty(after.Text))
        {
            _log?.Invoke("insert abort: selection did not collapse");
            return Aborted(source);
        }

        // Stage the text on the clipboard and paste.
        string? backup = null;
        try { backup = ClipboardService.TryGetText(); } catch { }
        try
        {
            ClipboardService.SetText(text);
            await Task.Delay(60, cancellationToken);

            if (NativeMethods.GetForegroundWindow() != (IntPtr)source.SourceWindowHandle)
            {
                Diag($"insert abort: fg changed before paste fg={NativeMethods.GetForegroundWindow()} want={source.SourceWindowHandle}");
                return WriteBackOutcome.FocusLost;
            }

            var inputs = new List<NativeMethods.INPUT>
            {
                KeyInput(NativeMethods.VK_CONTROL, down: true),
                KeyInput(NativeMethods.VK_V, down: true),
                KeyInput(NativeMethods.VK_V, down: false),
                KeyInput(NativeMethods.VK_CONTROL, down: false),
            };
            var sendResult = NativeMethods.SendInput((uint)inputs.Count, inputs.ToArray(),
                Marshal.SizeOf<NativeMethods.INPUT>());
            var sent = sendResult == inputs.Count;
            Diag($"insert: paste sent={sent}");
            if (!sent) sent = TryUnicodeType(text);
            if (!sent) return WriteBackOutcome.Unsupported;

            if (source.Method == CaptureMethod.UIA && canVerifyText)
            {
                var landed = await VerifyLandedAsync(source.SourceWindowHandle, text, cancellationToken);
                Diag($"insert: landed={landed}");
                if (!landed) return WriteBackOutcome.Unsupported;
            }
            return WriteBackOutcome.Inserted;
        }
        finally
        {
            if (backup != null)
            {
                try
                {
                    await Task.Delay(400, CancellationToken.None);
                    ClipboardService.SetText(backup);
                }
                catch { }
            }
        }
    }

    /// <summary>Poll a UIA TextPattern subtree a few frames for the pasted text.</summary>
    private async Task<bool> VerifyLandedAsync(long windowHandle, string pastedText, CancellationToken ct)
    {
        // Four tries at 250 ms give the paste about one second to appear.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            await Task.Delay(250, ct);
            if (_reader.TextContainsInWindow(windowHandle, pastedText))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The source parameter is unused; every abort maps to the same outcome.
    /// </summary>
    private static WriteBackOutcome Aborted(CapturedSelection source) => WriteBackOutcome.Aborted;

    /// <summary>Direct keystroke injection of the text (fallback when the paste input is blocked).</summary>
    private static bool TryUnicodeType(string text)
    {
        try
        {
            // Iterates UTF-16 units, so a surrogate pair is sent as two KEYEVENTF_UNICODE events,
            // which is how Unicode input expects it.
            foreach (var ch in text)
            {
                var down = new NativeMethods.INPUT
                {
                    type = NativeMethods.INPUT_KEYBOARD,
                    u = new NativeMethods.INPUTUNION
                    {
                        ki = new NativeMethods.KEYBDINPUT
                        {
                            wScan = ch,
                            dwFlags = NativeMethods.KEYEVENTF_UNICODE,
                        },
                    },
                };
                var up = new NativeMethods.INPUT
                {
                    type = NativeMethods.INPUT_KEYBOARD,
                    u = new NativeMethods.INPUTUNION
                    {
                        ki = new NativeMethods.KEYBDINPUT
                        {
                            wScan = ch,
                            dwFlags = NativeMethods.KEYEVENTF_UNICODE | NativeMethods.KEYEVENTF_KEYUP,
                        },
                    },
                };
                var r = NativeMethods.SendInput(2, [down, up], Marshal.SizeOf<NativeMethods.INPUT>());
                if (r != 2) return false;
                // The short pause keeps per-character events from piling up faster than the target
                // consumes them.
                Thread.Sleep(2);
            }
            return true;
        }
        catch { return false; }
    }

    private static NativeMethods.INPUT KeyInput(ushort vk, bool down) => new()
    {
        type = NativeMethods.INPUT_KEYBOARD,
        u = new NativeMethods.INPUTUNION
        {
            ki = new NativeMethods.KEYBDINPUT
            {
                wVk = vk,
                dwFlags = down ? 0U : NativeMethods.KEYEVENTF_KEYUP,
            },
        },
    };

    internal static bool RuntimeIdEquals(int[] a, int[] b)
    {
        // Arrays of different length never match, even if one is a prefix of the other.
        if (a.Length != b.Length) return false;
        for (var i = 0; i < a.Length; i++)
            if (a[i] != b[i]) return false;
        return true;
    }

    private static void Diag(string message) => WindowsSelectionCapture.Diag(message);
    internal static string NormalizeForCompare(string text) =>
        TextNormalization.Normalize(text).Replace("\r", "").Replace("\n", " ").Trim();
}
