using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using FastTranslation.Core;

namespace FastTranslation.Platform.Windows;

/// <summary>
/// Clipboard interaction and a simulated Ctrl+C.
/// Copy is delivered only to the SourceWindowHandle the capture pipeline chose in
/// <see cref="WindowsSelectionCapture"/>. Pressing Ctrl+C into another window, such as
/// the translation window, would copy that window's selection instead.
/// </summary>
public static class ClipboardService
{
    private const ushort VK_SHIFT = 0x10;
    private const ushort VK_CONTROL = 0x11;
    private const ushort VK_MENU = 0x12;
    private const ushort VK_C = 0x43;
    private const uint CF_UNICODETEXT = 13;

    /// <summary>
    /// Single-in-flight gate for the whole composite copy operation
    /// (snapshot → send copy → poll → restore). Both the streaming copy hotkey and the
    /// one-shot copy pipeline touch the one global clipboard, so two operations
    /// interleaving (mixed tiers, rapid hotkeys) would snapshot each other's temporary
    /// clipboard contents and "restore" the wrong data — losing the user's real
    /// clipboard.
    /// </summary>
    internal static SemaphoreSlim OperationGate { get; } = new(1, 1);

    /// <summary>
    /// Sends Ctrl+C only if <paramref name="sourceWindowHandle"/> is still the
    /// foreground window, instead of trusting a check made some time ago (copy runs
    /// after an arbitrary UIA walk or select wait).
    /// Returns false when the source is no longer foreground — the failure classifier
    /// should report that as a copy failure rather than as an empty clipboard.
    /// </summary>
    internal static bool SendCopyToSource(long sourceWindowHandle)
    {
        // Any failure while reading the foreground window counts as a mismatch, so no keystroke is
        // sent.
        try
        {
            var foreground = NativeMethods.GetForegroundWindow();
            WindowsSelectionCapture.Diag(
                $"copy fallback: fg=0x{foreground.ToInt64():X} src=0x{sourceWindowHandle:X} match={foreground == (nint)sourceWindowHandle}");
            if (foreground != (nint)sourceWindowHandle)
                return false;
        }
        catch
        {
            return false;
        }

        // Don't trust GetKeyState: keyboard hooks and focus changes can leave the
        // physical-key model behind what RegisterHotKey consumes. If one stale Alt
        // state survives into Ctrl+C, apps interpret Ctrl+Alt+C rather than Ctrl+C.
        ReleaseModifier(VK_MENU);
        // Shift and Ctrl are also released, so the Ctrl+C below starts with no modifier still
        // held.
        ReleaseModifier(VK_SHIFT);
        ReleaseModifier(VK_CONTROL);

        var inputs = new[]
        {
            Input.Key(VK_CONTROL, true),
            Input.Key(VK_C, true),
            Input.Key(VK_C, false),
            Input.Key(VK_CONTROL, false)
        };
        // SendInput returns how many events it inserted. The result is true only if all four key
        // events went in. A partial insert still returns false, even though some keys were sent.
        return NativeMethods.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeMethods.INPUT>()) == inputs.Length;
    }

    private static void ReleaseModifier(ushort vk)
    {
        var release = Input.Key(vk, false);
        // The result is ignored, so a key-up that fails to insert is not reported.
        NativeMethods.SendInput(1, new[] { release }, Marshal.SizeOf<NativeMethods.INPUT>());
    }

    /// <summary>
    /// Complete clipboard data, copied out of the clipboard, retried briefly while the clipboard is
    /// locked. Returns null when it cannot be read.
    /// </summary>
    public static IDataObject? SnapshotClipboard()
    {
        // Up to three reads, 40 ms apart, while the clipboard is locked (COMException). The third
        // failure, or any other exception, falls through to the catch-all and returns null.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // GetDataObject is a live view that the next copy replaces, so every format is read
                // out now. A format that cannot be read is left out.
                var live = Clipboard.GetDataObject();
                if (live is null) return null;
                var copy = new DataObject();
                foreach (var format in live.GetFormats(false))
                {
                    try { if (live.GetData(format, false) is { } value) copy.SetData(format, value, false); }
                    catch (COMException) { }
                }
                return copy;
            }
            catch (COMException) when (attempt < 2)
            {
                Thread.Sleep(40);
            }
            catch { return null; }
        }
        return null;
    }

    public static void RestoreClipboard(IDataObject? data)
    {
        // A null backup leaves the clipboard untouched.
        if (data is null) return;
        // Three attempts, as in SnapshotClipboard. After the third COMException the failure is
        // only logged and the clipboard keeps its current contents. Exceptions other than
        // COMException propagate to the caller.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                Clipboard.SetDataObject(data);
                break;
            }
            catch (COMException) when (attempt < 2) { Thread.Sleep(40); }
            catch (COMException)
            {
                WindowsSelectionCapture.Diag("copy fallback: clipboard restore was unavailable");
            }
        }
    }

    /// <summary>
    /// Clipboard change counter. The caller snapshots it before a copy so
    /// PollNewText can detect that something new was put on the clipboard after
    /// the copy keystroke.
    /// </summary>
    public static uint GetSequence() => NativeMethods.GetClipboardSequenceNumber();

    /// <summary>
    /// Temporarily places Unicode text on the clipboard, remembering the plain text
    /// that was there before. Returns null when the clipboard holds anything other
    /// than plain text, changes while it is being read, or is locked, so the caller
    /// can fall back instead of risking the user's clipboard data.
    /// </summary>
    internal static TemporaryClipboardText? TryStageText(string text)
    {
        // The sequence is read before the clipboard, so a write by another process during the read
        // is caught by the second comparison.
        var beforeSequence = GetSequence();
        try
        {
            var dataObject = Clipboard.GetDataObject();
            // false lists only formats stored natively, not ones WPF could convert to. An empty
            // clipboard gives no formats and passes the check with previous null.
            var formats = dataObject?.GetFormats(false) ?? Array.Empty<string>();

            // Only plain text can be put back faithfully. Any other format means
            // the clipboard holds structured content, so keep the fallback path.
            if (formats.Any(format => !IsPlainTextFormat(format)))
                return null;

            var previous = dataObject?.GetData(DataFormats.UnicodeText) as string;
            // If the previous text could not be read, there is no safe backup for
            // the temporary data object.
            if (formats.Length > 0 && previous is null || GetSequence() != beforeSequence)
                return null;

            var overlayData = new DataObject(DataFormats.UnicodeText, text);
            // There is a single attempt with no retry. Failure returns null so the caller can take
            // the fallback path.
            return TrySetClipboardOnce(overlayData)
                ? new TemporaryClipboardText(overlayData, previous)
                : null;
        }
        catch (ExternalException)
        {
            return null;
        }
    }

    /// <summary>
    /// The names WPF reports for the text formats, plus the locale entry Windows stores alongside
    /// text. RTF, HTML, files or images fail this check.
    /// </summary>
    internal static bool IsPlainTextFormat(string? format) =>
        format is "UnicodeText" or "Text" or "OEMText" or "System.String" or "Locale";

    internal sealed class TemporaryClipboardText(DataObject owner, string? previous)
    {
        /// <summary>
        /// OleIsCurrentClipboard returns S_OK (0) only while this exact object is still on the
        /// clipboard.
        /// </summary>
        internal bool IsCurrent => NativeMethods.OleIsCurrentClipboard(owner) == 0;

        internal void Restore()
        {
            try
            {
                // Something was copied after staging, so it is left in place rather than
                // overwritten with older text.
                if (!IsCurrent)
                    return;

                if (previous is null)
                {
                    // previous is null only when the clipboard was empty before staging, so
                    // emptying it restores that state.
                    TrySetClipboardOnce(null);
                }
                else
                {
                    var replacement = new DataObject(DataFormats.UnicodeText, previous);
                    if (TrySetClipboardOnce(replacement) &&
                        NativeMethods.OleIsCurrentClipboard(replacement) == 0)
                    {
                        // Render the restored text now so it stays on the
                        // clipboard once this process lets go of it.
                        NativeMethods.OleFlushClipboard();
                    }
                }
            }
            catch (ExternalException)
            {
                // Clipboard unavailable: leave it as it is.
            }
        }
    }

    /// <summary>
    /// Only S_OK counts as success; a locked clipboard gives false with no retry. WPF's DataObject
    /// implements the COM IDataObject, so it is passed straight through.
    /// </summary>
    private static bool TrySetClipboardOnce(System.Runtime.InteropServices.ComTypes.IDataObject? data) =>
        NativeMethods.OleSetClipboard(data) == 0;

    /// <summary>
    /// Simulate Ctrl+C against the foreground window. Prefer
    /// <see cref="SendCopyToSource"/>, which binds the keystroke to the window the
    /// capture pipeline already chose.
    /// </summary>
    public static bool SendCtrlC() => SendCopyToSource(NativeMethods.GetForegroundWindow());

    /// <summary>
    /// Poll the clipboard until new text arrives or the timeout elapses.
    /// Uses a Win32 clipboard read instead of Clipboard.GetText.
    /// beforeSeq is the GetSequence() value captured *before* the copy keystroke was
    /// sent; a change away from it identifies a new copy.
    /// </summary>
    public static string? PollNewTextWin32(int timeoutMs, uint beforeSeq) =>
        PollClipboardChange(timeoutMs, beforeSeq, null)?.Text;

    /// <summary>
    /// Like <see cref="PollNewTextWin32"/>, but gives up as soon as the changed
    /// clipboard is owned by a process other than the source window's.
    /// </summary>
    internal static ClipboardCopy? PollSourceCopy(int timeoutMs, uint beforeSeq, long sourceWindowHandle)
    {
        return PollClipboardChange(timeoutMs, beforeSeq, sourceWindowHandle);
    }

    private static ClipboardCopy? PollClipboardChange(int timeoutMs, uint beforeSeq, long? sourceWindowHandle)
    {
        // TickCount64 does not wrap. The deadline is checked before each 120 ms sleep, so a 500 ms
        // timeout polls at about 120, 240, 360, 480 and 600 ms. A timeout of 0 or less returns
        // null without polling.
        var deadline = Environment.TickCount64 + timeoutMs;
        ClipboardCopy? last = null;
        while (Environment.TickCount64 < deadline)
        {
            // Sleeping first gives the source application time to handle Ctrl+C before the first
            // read.
            Thread.Sleep(120);
            var seq = GetSequence();
            if (seq != beforeSeq)
            {
                // With a source window, ownership is rechecked on every changed tick. A foreign
                // owner returns null immediately, even if an earlier tick recorded a copy.
                if (sourceWindowHandle is { } source && !ClipboardBelongsTo(source)) return null;
                var text = TryGetTextWin32();
                // A new clipboard sequence may still mean the source application is
                // writing additional representations. Re-checking the sequence after
                // the read keeps this as one coherent snapshot.
                if (seq == GetSequence())
                {
                    // An empty read is recorded too. At timeout a non-null result with null Text
                    // means "changed, no text", while null means no change was seen.
                    last = new(text, seq);
                    if (!string.IsNullOrEmpty(text)) return last;
                }
                // Sequence changed but no text yet (e.g. the source is mid-write of
                // multiple formats): keep polling until timeout rather than bailing,
                // since a later write in the same burst may land the text.
            }
        }
        return last;
    }

    /// <summary>
    /// False when the clipboard has no owner window, or when either window's process id cannot be
    /// read (0).
    /// </summary>
    private static bool ClipboardBelongsTo(long sourceWindowHandle)
    {
        var owner = NativeMethods.GetClipboardOwner();
        if (owner == IntPtr.Zero) return false;
        NativeMethods.GetWindowThreadProcessId(owner, out uint ownerPid);
        NativeMethods.GetWindowThreadProcessId((nint)sourceWindowHandle, out uint sourcePid);
        return ownerPid != 0 && ownerPid == sourcePid;
    }

    // Win32-only clipboard text read; avoids Clipboard.GetText's COM marshalling path.
    private static string? TryGetTextWin32()
    {
        // Opening fails while another window holds the clipboard open. The null result makes the
        // poll try again on its next tick.
        if (!NativeMethods.OpenClipboard(IntPtr.Zero)) return null;
        try
        {
            // Windows synthesises CF_UNICODETEXT when only ANSI text was placed, so those copies
            // are read here too.
            var h = NativeMethods.GetClipboardData(CF_UNICODETEXT);
            if (h == IntPtr.Zero) return null;
            var ptr = NativeMethods.GlobalLock(h);
            if (ptr == IntPtr.Zero) return null;
            // The handle belongs to the clipboard; it is only locked while the string is copied
            // out and is never freed here.
            try { return Marshal.PtrToStringUni(ptr); }
            finally { NativeMethods.GlobalUnlock(h); }
        }
        finally { NativeMethods.CloseClipboard(); }
    }

    public static string? TryGetText()
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // Same three-attempt scheme as SnapshotClipboard; null also when there is no text.
            try { return Clipboard.ContainsText() ? Clipboard.GetText(TextDataFormat.UnicodeText) : null; }
            catch (COMException) when (attempt < 2) { Thread.Sleep(40); }
            catch { return null; }
        }
        return null;
    }

    public static void SetText(string text)
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // A third COMException is not caught and propagates, as does any other exception.
            try { Clipboard.SetText(text); return; }
            catch (COMException) when (attempt < 2) { Thread.Sleep(40); }
        }
    }

    internal sealed record ClipboardCopy(string? Text, uint Sequence)
    {
        /// <summary>
        /// The backup is restored only if the clipboard still holds exactly the copy this record
        /// saw and is still owned by the source process. Anything copied afterwards is kept.
        /// </summary>
        internal void RestoreIfCurrent(IDataObject? backup, long sourceWindowHandle)
        {
            if (backup is null) return;
            // A WPF IDataObject that does not implement the COM interface is wrapped in a
            // DataObject so OleSetClipboard can take it.
            var nativeBackup = backup as System.Runtime.InteropServices.ComTypes.IDataObject
                ?? new DataObject(backup);
            if (Sequence != GetSequence() || !ClipboardBelongsTo(sourceWindowHandle))
                return;
            TrySetClipboardOnce(nativeBackup);
        }
    }
}
