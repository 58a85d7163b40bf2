using System.Runtime.InteropServices;

namespace FastTranslation.Platform.Windows;

public static class ClipboardService
{
    private static bool SendCopyToSource(long sourceWindowHandle)
    {
        // Keyboard input is delivered to the focused window. Keep the synthetic
        // Ctrl+C on the captured source even if the user moves elsewhere before
        // the delayed second capture. If the source changed, leave the clipboard
        // untouched rather than copying from an unrelated application.
        try
        {
            var current = NativeMethods.GetForegroundWindow();
            WindowsSelectionCapture.Diag($"copy fallback: fg=0x{current.ToInt64():X} src=0x{sourceWindowHandle:X} match={current == (nint)sourceWindowHandle}");
            // Handles are compared as native integers; a stale or different foreground window
            // aborts before any keystroke is sent.
            if (current != (nint)sourceWindowHandle) return false;
        }
        catch { return false; }

        // Release potential held modifiers from the trigger hotkey, then take
        // ownership of a clean Ctrl+C chord.
        ReleaseModifier(NativeMethods.VK_MENU);
        ReleaseModifier(NativeMethods.VK_SHIFT);
        // Each key-up goes out as its own SendInput call, so a failure here is ignored and only
        // the chord's result is reported.
        ReleaseModifier(NativeMethods.VK_CONTROL);

        var inputs = new[] { Input.Key(NativeMethods.VK_CONTROL, true), Input.Key(NativeMethods.VK_C, true), Input.Key(NativeMethods.VK_C, false), Input.Key(NativeMethods.VK_CONTROL, false) };
        // SendInput returns how many events were inserted; anything short of all four counts as
        // failure, so a half-sent chord never reports success.
        return NativeMethods.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeMethods.INPUT>()) == inputs.Length;
    }

    private static void ReleaseModifier(ushort vk)
    {
        var input = Input.Key(vk, false);
        NativeMethods.SendInput(1, new[] { input }, Marshal.SizeOf<NativeMethods.INPUT>());
    }

    // OpenClipboard fails transiently when another process (clipboard managers,
    // the focused app) holds it at that instant; a couple of retries make the
    // whole workflow robust.
    public static System.Windows.IDataObject? SnapshotClipboard()
    {
        // Three attempts in total: the first two COM failures sleep 40 ms and retry, the third
        // falls to the general catch and yields null.
        for (var i = 0; i < 3; i++)
        {
            try
            {
                // GetDataObject is a live view that the next copy replaces, so every format is read
                // out now. A format that cannot be read is left out.
                var live = System.Windows.Clipboard.GetDataObject();
                if (live == null) return null;
                var copy = new System.Windows.DataObject();
                foreach (var format in live.GetFormats(false))
                {
                    try { if (live.GetData(format, false) is { } value) copy.SetData(format, value, false); }
                    catch (COMException) { }
                }
                return copy;
            }
            catch (COMException) when (i < 2) { System.Threading.Thread.Sleep(40); continue; }
            catch { /* emptied or unavailable — leave it as-is */ return null; }
        }
        // Unreachable in practice, since every iteration returns or continues into one that does;
        // kept so the compiler sees a return on all paths.
        return null;
    }

    public static void RestoreClipboard(System.Windows.IDataObject? data)
    {
        // A null snapshot means nothing was captured, so the clipboard is left as it is rather
        // than cleared.
        if (data == null) return;
        for (var i = 0; i < 3; i++)
        {
            try { System.Windows.Clipboard.SetDataObject(data); return; }
            catch (COMException) when (i < 2) { System.Threading.Thread.Sleep(40); }
        }
    }

    /// Windows' own clipboard sequence number — used to detect whether a
    /// synthetic copy actually changed the clipboard at all.
    public static uint GetSequence() => NativeMethods.GetClipboardSequenceNumber();

    /// Fires a synthetic Ctrl+C to the current foreground window. Returns false
    /// if nothing could be posted — e.g. the target process runs elevated while
    /// this one does not (UIPI).
    public static bool SendCtrlC() => SendCopyToSource(NativeMethods.GetForegroundWindow());

    /// Clipboard reads must go through Win32 directly here, NOT through WPF's
    /// Clipboard class, so that polling doesn't create a hidden window per
    /// attempt.
    public static string? PollNewTextWin32(int timeoutMs, uint beforeSeq)
    {
        // TickCount64 does not wrap, so the deadline stays valid on machines with long uptime.
        var deadline = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            // Sleeping before the first check gives the target app time to process the Ctrl+C; a
            // 120 ms timeout therefore still checks once.
            Thread.Sleep(120);
            // An unchanged sequence number means the copy has not landed yet, so the clipboard is
            // not even opened.
            if (NativeMethods.GetClipboardSequenceNumber() == beforeSeq) continue;
            var text = TryGetTextWin32();
            // Empty text is treated as not yet available and polling continues until the deadline.
            if (!string.IsNullOrEmpty(text)) return text;
        }
        return null;
    }

    // Ownerless, single-attempt clipboard read (owner = NULL belongs to the
    // current thread), always balanced by CloseClipboard.
    private static string? TryGetTextWin32()
    {
        if (!NativeMethods.OpenClipboard(IntPtr.Zero)) return null;
        try
        {
            var handle = NativeMethods.GetClipboardData(NativeMethods.CF_UNICODETEXT);
            if (handle == IntPtr.Zero) return null;
            var ptr = NativeMethods.GlobalLock(handle);
            if (ptr == IntPtr.Zero) return null;
            // The string is copied out before GlobalUnlock, so the returned value does not depend
            // on the locked memory.
            try { return Marshal.PtrToStringUni(ptr); }
            finally { NativeMethods.GlobalUnlock(handle); }
        }
        finally { NativeMethods.CloseClipboard(); }
    }

    // OpenClipboard fails transiently when another process (clipboard managers,
    // the target app) holds it at that instant — retry instead of crashing.
    public static string? TryGetText()
    {
        for (var i = 0; i < 3; i++)
        {
            try { return System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText(System.Windows.TextDataFormat.UnicodeText) : null; }
            catch (COMException) when (i < 2) { System.Threading.Thread.Sleep(40); continue; }
            catch { return null; }
        }
        return null;
    }

    public static void SetText(string text)
    {
        for (var i = 0; i < 3; i++)
        {
            // After three COM failures the text is silently not set; the caller gets no error.
            try { System.Windows.Clipboard.SetText(text); return; }
            catch (COMException) when (i < 2) { System.Threading.Thread.Sleep(40); }
        }
    }
}

internal static class Input
{
    public static NativeMethods.INPUT Key(ushort vk, bool down) => new()
    {
        type = NativeMethods.INPUT_KEYBOARD,
        u = new NativeMethods.INPUTUNION { ki = new NativeMethods.KEYBDINPUT { wVk = vk, dwFlags = down ? 0u : NativeMethods.KEYEVENTF_KEYUP } }
    };
}
