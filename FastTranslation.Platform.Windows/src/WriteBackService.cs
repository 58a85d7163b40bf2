using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using FastTranslation.Core;

namespace FastTranslation.Platform.Windows;

/// <summary>
/// Writes text back into the captured source field, either replacing the selection
/// or inserting at the caret.
/// </summary>
public sealed class WriteBackService : IWriteBack
{
    /// <summary>
    /// One batch of 128 UTF-16 units becomes 256 INPUT entries, because each unit is sent as a
    /// key-down and a key-up.
    /// </summary>
    private const int UnicodeBatchLength = 128;
    private readonly UiaSelectionReader _reader;
    private readonly Action<string>? _log;

    public WriteBackService(UiaSelectionReader reader, Action<string>? log = null)
    {
        _reader = reader;
        _log = log;
    }

    public async Task<WriteBackOutcome> ReplaceAsync(
        CapturedSelection source,
        string replacement,
        CancellationToken cancellationToken = default)
    {
        // Empty text fails before the gate is taken or any input is sent.
        if (string.IsNullOrEmpty(replacement))
        {
            return WriteBackOutcome.Failed;
        }

        // Only UI Automation captures of a writable element with a non-empty RuntimeId can be
        // re-checked; anything else is reported as a changed selection without touching the
        // clipboard.
        if (!CanVerifySource(source))
        {
            return WriteBackOutcome.AbortedValidation;
        }

        // The gate stays held through the 400 ms clipboard restore in PasteOrTypeAsync, so no
        // other clipboard operation can interleave with the staged text. A cancelled wait throws
        // instead of returning an outcome.
        await ClipboardService.OperationGate.WaitAsync(cancellationToken);
        try
        {
            return await ReplaceCoreAsync(source, replacement, cancellationToken);
        }
        finally
        {
            ClipboardService.OperationGate.Release();
        }
    }

    private async Task<WriteBackOutcome> ReplaceCoreAsync(
        CapturedSelection source,
        string replacement,
        CancellationToken cancellationToken)
    {
        try
        {
            // A throwing foreground check is treated the same as focus having moved.
            if (NativeMethods.GetForegroundWindow() != (nint)source.SourceWindowHandle)
            {
                Diag($"replace abort: fg={NativeMethods.GetForegroundWindow()} want={source.SourceWindowHandle}");
                return WriteBackOutcome.AbortedForeground;
            }
        }
        catch { return WriteBackOutcome.AbortedForeground; }

        Diag("replace: start");

        // No re-focus nudge for replace: for a live WinUI field a re-focus
        // collapses the selection to the caret and the Ctrl+V would insert the
        // translation where the caret sits — destroying the original text. A
        // WinUI field keeps the selection while a menu is open, so paste directly.
        // Verify the field was not edited between capture and replace: pasting
        // would otherwise destroy the user's edit (or native undo could restore
        // the text minus its latest change).
        if (!SelectionStillMatches(source))
        {
            return WriteBackOutcome.AbortedValidation;
        }

        // A null caret makes every pre-input check compare the element and its text against the
        // capture, not a collapsed range.
        WriteBackOutcome typed = await PasteOrTypeAsync(source, replacement, null, cancellationToken);
        if (typed != WriteBackOutcome.Replaced)
        {
            return typed;
        }

        // A paste the target never applied still counts as sent by SendInput, so the text is
        // read back before Replaced is reported.
        if (!await VerifyLandedAsync(source.SourceWindowHandle, replacement, cancellationToken))
        {
            return WriteBackOutcome.Failed;
        }

        return WriteBackOutcome.Replaced;
    }

    /// <summary>
    /// Inserts replacement text at the current caret, after any existing selection.
    /// </summary>
    public async Task<WriteBackOutcome> InsertAsync(
        CapturedSelection source,
        string text,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(text))
        {
            return WriteBackOutcome.Failed;
        }

        if (!CanVerifySource(source))
        {
            return WriteBackOutcome.AbortedValidation;
        }

        await ClipboardService.OperationGate.WaitAsync(cancellationToken);
        try
        {
            return await InsertCoreAsync(source, text, cancellationToken);
        }
        finally
        {
            ClipboardService.OperationGate.Release();
        }
    }

    private async Task<WriteBackOutcome> InsertCoreAsync(
        CapturedSelection source,
        string text,
        CancellationToken cancellationToken)
    {
        Diag("insert: start");

        try
        {
            if (NativeMethods.GetForegroundWindow() != (nint)source.SourceWindowHandle)
            {
                Diag($"insert abort: fg={NativeMethods.GetForegroundWindow()} want={source.SourceWindowHandle}");
                return WriteBackOutcome.AbortedForeground;
            }
        }
        catch { return WriteBackOutcome.AbortedForeground; }

        // The caret is taken before any key is sent; a missing or mismatched selection aborts with
        // nothing typed.
        TextPatternRange? expectedCaret = ReadExpectedCaret(source);
        if (expectedCaret is null)
        {
            return WriteBackOutcome.AbortedValidation;
        }

        if (!TrySelectCaret(expectedCaret))
        {
            // WinUI's selection lives in its input controller, not UIA, so a
            // re-focus cannot restore the collapsed caret; bridge the insertion
            // point with Right once (collapsing the selection to its end).
            WriteBackOutcome? notTyping = ValidateInputTarget(source, null);
            // This check runs before Right collapses the selection, while the captured text can
            // still be matched.
            if (notTyping is not null)
            {
                return notTyping.Value;
            }

            NativeMethods.INPUT[] collapse =
            [
                KeyInput(NativeMethods.VK_RIGHT, true), KeyInput(NativeMethods.VK_RIGHT, false),
            ];
            if (NativeMethods.SendInput((uint)collapse.Length, collapse,
                    Marshal.SizeOf<NativeMethods.INPUT>()) != collapse.Length)
            {
                return WriteBackOutcome.Failed;
            }

            // Gives the target time to apply Right before the collapsed range is validated again.
            await Task.Delay(140, cancellationToken);
        }

        WriteBackOutcome typed = await PasteOrTypeAsync(source, text, expectedCaret, cancellationToken);
        if (typed != WriteBackOutcome.Replaced)
        {
            _log?.Invoke($"insert stopped: {typed}");
            return typed;
        }

        if (!await VerifyLandedAsync(source.SourceWindowHandle, text, cancellationToken))
        {
            return WriteBackOutcome.Failed;
        }

        // This is a separate outcome from Replaced, so callers can tell an insert from a replace.
        return WriteBackOutcome.Inserted;
    }

    /// <summary>
    /// Pastes the text through a temporarily staged clipboard, falling back to
    /// Unicode typing when the clipboard cannot be staged or the paste is blocked.
    /// </summary>
    private async Task<WriteBackOutcome> PasteOrTypeAsync(
        CapturedSelection source,
        string text,
        TextPatternRange? expectedCaret,
        CancellationToken cancellationToken)
    {
        ClipboardService.TemporaryClipboardText? temporary = null;
        try
        {
            WriteBackOutcome? preflight = ValidateInputTarget(source, expectedCaret);
            if (preflight is not null)
            {
                return preflight.Value;
            }

            // If staging fails, Unicode typing is used instead and the settle delay is skipped.
            temporary = ClipboardService.TryStageText(text);
            if (temporary is null)
            {
                return await TryUnicodeTypeAsync(source, text, expectedCaret, cancellationToken);
            }

            // Let the clipboard change settle before pasting.
            await Task.Delay(60, cancellationToken);

            // Focus or the field can change during the 60 ms wait, so the target is checked again
            // right before Ctrl+V.
            preflight = ValidateInputTarget(source, expectedCaret);
            if (preflight is not null)
            {
                return preflight.Value;
            }
            // If the staged text is no longer current, Ctrl+V would paste something else, so
            // nothing is sent.
            if (!temporary.IsCurrent)
            {
                return WriteBackOutcome.AbortedValidation;
            }

            NativeMethods.INPUT[] inputs =
            [
                KeyInput(NativeMethods.VK_CONTROL, true),
                KeyInput(NativeMethods.VK_V, true),
                KeyInput(NativeMethods.VK_V, false),
                KeyInput(NativeMethods.VK_CONTROL, false),
            ];

            uint sent = NativeMethods.SendInput((uint)inputs.Length, inputs,
                Marshal.SizeOf<NativeMethods.INPUT>());
            if (sent == inputs.Length)
            {
                return WriteBackOutcome.Replaced;
            }

            // Never follow a partial Ctrl+V with Unicode text. Only a wholly
            // blocked event may try typing.
            return sent == 0
                ? await TryUnicodeTypeAsync(source, text, expectedCaret, cancellationToken)
                : WriteBackOutcome.Failed;
        }
        finally
        {
            if (temporary is not null)
            {
                // Give the editor a moment to read the clipboard before restoring it.
                await Task.Delay(400, CancellationToken.None);
                temporary.Restore();
            }
        }
    }

    private async Task<bool> VerifyLandedAsync(
        long windowHandle, string pastedText, CancellationToken ct)
    {
        // Up to four reads, 250 ms apart, about one second in total. This passes if the text
        // appears anywhere in the window.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            await Task.Delay(250, ct);
            if (_reader.TextContainsInWindow(windowHandle, pastedText))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A null RuntimeId fails the property pattern, the same as an empty one.
    /// </summary>
    private static bool CanVerifySource(CapturedSelection source) =>
        source is { Method: CaptureMethod.UiAutomation, IsWritable: true, SourceElementRuntimeId.Length: > 0 };

    /// <summary>
    /// Re-reads the source window and confirms its element still holds exactly the
    /// captured text and RuntimeId.
    /// </summary>
    private bool SelectionStillMatches(CapturedSelection source)
    {
        UiaSelection? current = _reader.ReadAt(source.Anchor, null);
        // Both texts are compared after NormalizeForCompare, ordinally. An empty current text
        // never matches.
        return current is { Text.Length: > 0 } &&
            current.RuntimeId is not null &&
            source.SourceElementRuntimeId is not null &&
            RuntimeIdEquals(source.SourceElementRuntimeId, current.RuntimeId) &&
            string.Equals(NormalizeForCompare(source.Text), NormalizeForCompare(current.Text), StringComparison.Ordinal);
    }

    /// <summary>
    /// Resolves the same automation element that supplied the captured text, so
    /// write-back validates rather than blindly steals the current focus.
    /// </summary>
    private static AutomationElement? FindFocusedTarget(CapturedSelection source)
    {
        int[]? sourceId = source.SourceElementRuntimeId;
        if (sourceId is null) return null;

        try
        {
            AutomationElement? focused = AutomationElement.FocusedElement;
            // This checks the focused element and at most five ancestors, so focus on a child part
            // of the captured element still resolves to it.
            for (int i = 0; i < 6 && focused is not null; i++)
            {
                if (RuntimeIdEquals(sourceId, focused.GetRuntimeId()))
                {
                    return focused;
                }

                focused = TreeWalker.ControlViewWalker.GetParent(focused);
            }
        }
        catch (Exception ex) when (ex is COMException or ElementNotAvailableException or InvalidOperationException)
        {
            Diag("write-back: focused UIA element unavailable");
        }

        return null;
    }

    /// <summary>
    /// Captures the selected UIA range only where Insert is meaningful and its
    /// text still matches what the user selected.
    /// </summary>
    private static TextPatternRange? ReadExpectedCaret(CapturedSelection source)
    {
        try
        {
            TextPatternRange? selected = ReadFocusedRange(source);
            if (selected is null || !string.Equals(
                    NormalizeForCompare(source.Text),
                    NormalizeForCompare(selected.GetText(-1)),
                    StringComparison.Ordinal))
            {
                return null;
            }

            // The clone's start is moved to the selection's end, giving an empty range there. A
            // selection spanning positions 10–15 yields the range 15–15.
            TextPatternRange caret = selected.Clone();
            caret.MoveEndpointByRange(TextPatternRangeEndpoint.Start, selected,
                TextPatternRangeEndpoint.End);
            return caret;
        }
        catch (Exception ex) when (ex is COMException or ElementNotAvailableException or InvalidOperationException)
        {
            Diag("insert: selected UIA range unavailable");
            return null;
        }
    }

    /// <summary>
    /// Returns the selected range for the source element, without using its text
    /// as an editability or clipboard-support proxy.
    /// </summary>
    private static TextPatternRange? ReadFocusedRange(CapturedSelection source)
    {
        AutomationElement? target = FindFocusedTarget(source);
        if (target is null ||
            !target.TryGetCurrentPattern(TextPattern.Pattern, out object? pattern) ||
            pattern is not TextPattern textPattern)
        {
            return null;
        }
        // No selection, or more than one range, yields null.
        return textPattern.GetSelection() is { Length: 1 } selection ? selection[0] : null;
    }

    private static bool TrySelectCaret(TextPatternRange expectedCaret)
    {
        try
        {
            expectedCaret.Select();
            return true;
        }
        catch (Exception ex) when (ex is COMException or ElementNotAvailableException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Final guard immediately before native text-entry events. Structured
    /// selection insertion must leave exactly the captured collapsed range;
    /// UIA-less WinUI keeps its existing foreground/focus proxy.
    /// </summary>
    private WriteBackOutcome? ValidateInputTarget(
        CapturedSelection source, TextPatternRange? expectedCaret)
    {
        // This runs before the caret branch, so a foreground change is reported as AbortedForeground
        // rather than AbortedValidation.
        if (NativeMethods.GetForegroundWindow() != (nint)source.SourceWindowHandle)
        {
            return WriteBackOutcome.AbortedForeground;
        }

        if (expectedCaret is null)
        {
            return FindFocusedTarget(source) is not null && SelectionStillMatches(source)
                ? null
                : WriteBackOutcome.AbortedValidation;
        }

        try
        {
            TextPatternRange? current = ReadFocusedRange(source);
            // Only a selection whose start and end both equal the expected caret passes. A
            // selection that was extended or moved falls through to AbortedValidation.
            if (current is not null &&
                current.CompareEndpoints(TextPatternRangeEndpoint.Start, expectedCaret,
                    TextPatternRangeEndpoint.Start) == 0 &&
                current.CompareEndpoints(TextPatternRangeEndpoint.End, expectedCaret,
                    TextPatternRangeEndpoint.End) == 0)
            {
                return null;
            }
        }
        catch (Exception ex) when (ex is COMException or ElementNotAvailableException
                                       or InvalidOperationException or ArgumentException)
        {
            Diag("insert: collapsed UIA range unavailable");
        }

        return WriteBackOutcome.AbortedValidation;
    }

    /// <summary>
    /// Types the text as batched native Unicode key events, re-checking the
    /// target window and element before each batch.
    /// </summary>
    private async Task<WriteBackOutcome> TryUnicodeTypeAsync(
        CapturedSelection source, string text,
        TextPatternRange? expectedCaret, CancellationToken cancellationToken)
    {
        WriteBackOutcome? preflight = ValidateInputTarget(source, expectedCaret);
        if (preflight is not null)
        {
            return preflight.Value;
        }

        int inputSize = Marshal.SizeOf<NativeMethods.INPUT>();
        int offset = 0;
        while (offset < text.Length)
        {
            // Cancellation between batches throws; batches already sent stay typed.
            cancellationToken.ThrowIfCancellationRequested();
            if (NativeMethods.GetForegroundWindow() != (nint)source.SourceWindowHandle)
            {
                return WriteBackOutcome.AbortedForeground;
            }

            // The foreground window and the source element are re-checked before every batch,
            // because focus can move mid-text.
            if (FindFocusedTarget(source) is null)
            {
                return WriteBackOutcome.AbortedValidation;
            }

            // Batches let the target drain between chunks and avoid one huge
            // SendInput array; a batch never ends inside a surrogate pair.
            int batchLength = Math.Min(UnicodeBatchLength, text.Length - offset);
            // IsSurrogatePair tests the last unit of the batch and the one after it. With offset
            // 0, a high surrogate at index 127 and its low at 128 make the batch 127 long, and the
            // pair goes whole into the next one.
            if (offset + batchLength < text.Length &&
                char.IsSurrogatePair(text, offset + batchLength - 1))
            {
                batchLength--;
            }

            NativeMethods.INPUT[] inputs = new NativeMethods.INPUT[batchLength * 2];
            for (int i = 0; i < batchLength; i++)
            {
                char character = text[offset + i];
                // Keep KEYEVENTF_SCANCODE clear: LLKHF_INJECTED must be reliable
                // for our keyboard invalidation hook.
                inputs[i * 2] = UnicodeKey(character, NativeMethods.KEYEVENTF_UNICODE);
                inputs[i * 2 + 1] = UnicodeKey(character,
                    NativeMethods.KEYEVENTF_UNICODE | NativeMethods.KEYEVENTF_KEYUP);
            }

            if (NativeMethods.SendInput((uint)inputs.Length, inputs, inputSize) != inputs.Length)
            {
                return WriteBackOutcome.Failed;
            }

            offset += batchLength;
            if (offset < text.Length)
            {
                // The pause only happens between batches, never after the last one.
                await Task.Delay(1, cancellationToken);
            }
        }

        return WriteBackOutcome.Replaced;
    }

    /// <summary>
    /// With KEYEVENTF_UNICODE, the UTF-16 unit travels in wScan and wVk stays zero.
    /// </summary>
    private static NativeMethods.INPUT UnicodeKey(char character, uint flags) => new()
    {
        type = NativeMethods.INPUT_KEYBOARD,
        u = new NativeMethods.INPUTUNION
        {
            ki = new NativeMethods.KEYBDINPUT { wScan = character, dwFlags = flags },
        },
    };

    /// <summary>
    /// This is a virtual-key event with no scan code; the key-down uses zero flags.
    /// </summary>
    private static NativeMethods.INPUT KeyInput(ushort vk, bool down) => new()
    {
        type = NativeMethods.INPUT_KEYBOARD,
        u = new NativeMethods.INPUTUNION
        {
            ki = new NativeMethods.KEYBDINPUT
            {
                wVk = vk,
                dwFlags = down ? 0 : NativeMethods.KEYEVENTF_KEYUP,
            },
        },
    };

    /// <summary>
    /// Both arrays must be non-null. They are equal only when their lengths and every element
    /// match.
    /// </summary>
    internal static bool RuntimeIdEquals(int[] a, int[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i]) return false;
        return true;
    }

    private static void Diag(string message) => WindowsSelectionCapture.Diag(message);

    /// <summary>
    /// Removing CR and turning LF into a space makes CRLF and LF line endings compare equal;
    /// "a\r\nb " compares as "a b".
    /// </summary>
    internal static string NormalizeForCompare(string text) =>
        TextNormalization.Normalize(text).Replace("\r", "").Replace("\n", " ").Trim();
}
