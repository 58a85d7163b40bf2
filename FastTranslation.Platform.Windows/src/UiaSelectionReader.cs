using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using FastTranslation.Core;

namespace FastTranslation.Platform.Windows;

/// <summary>
/// Reads the user's selection through UI Automation: the focused element's selection first (a
/// hotkey read only knows the primary screen's centre), then the element under the point and a
/// few of its ancestors. UIA reports screen coordinates in physical pixels.
/// </summary>
public sealed class UiaSelectionReader
{
    private readonly int _budgetMs;
    private readonly int _maxAncestors;

    /// <param name="budgetMs">Time one read may spend before it stops walking to further elements.</param>
    /// <param name="maxAncestors">How many parents of the element under the point are tried for a text pattern.</param>
    public UiaSelectionReader(int budgetMs, int maxAncestors)
    {
        _budgetMs = budgetMs;
        _maxAncestors = maxAncestors;
    }

    /// <summary>
    /// True when the element under the point, or its parent, shows text to UI Automation. Any
    /// failure counts as not textual.
    /// </summary>
    public static bool LooksTextual(ScreenPoint point)
    {
        try
        {
            var element = AutomationElement.FromPoint(new Point(point.X, point.Y));
            for (var i = 0; i < 2 && element is not null; i++)
            {
                var type = element.Current.ControlType;
                if (element.GetCurrentPropertyValue(AutomationElement.IsTextPatternAvailableProperty) is true
                    || type == ControlType.Edit || type == ControlType.Document || type == ControlType.Text)
                    return true;
                element = TreeWalker.ControlViewWalker.GetParent(element);
            }
        }
        catch (Exception ex) when (IsUiaFailure(ex)) { }
        return false;
    }

    /// <summary>
    /// The selection of the focused element, or else of the element at the point; null when
    /// neither holds selected text. A process name, when given, must own the focused element for
    /// its selection to count.
    /// </summary>
    public UiaSelection? ReadAt(ScreenPoint point, string? sourceProcessName = null)
    {
        var clock = Stopwatch.StartNew();
        try
        {
            var focused = AutomationElement.FocusedElement;
            if (focused is not null && BelongsTo(focused, sourceProcessName)
                && ReadSelection(focused, NativeMethods.GetForegroundWindow()) is { } fromFocus)
                return fromFocus;

            var element = AutomationElement.FromPoint(new Point(point.X, point.Y));
            var window = NativeExtensions.Win32WindowFromPoint(point);
            for (var i = 0; i <= _maxAncestors && element is not null && clock.ElapsedMilliseconds < _budgetMs; i++)
            {
                if (ReadSelection(element, window) is { } fromPoint)
                    return fromPoint;
                element = TreeWalker.ControlViewWalker.GetParent(element);
            }
        }
        catch (Exception ex) when (IsUiaFailure(ex))
        {
            WindowsSelectionCapture.Diag($"uia read failed: {ex.GetType().Name}");
        }
        return null;
    }

    /// <summary>
    /// Whether the text appears in the window: the focused field first (where a paste lands), then
    /// every element of the window that exposes text. Line breaks compare as in write-back.
    /// </summary>
    public bool TextContainsInWindow(long hwnd, string text)
    {
        var wanted = WriteBackService.NormalizeForCompare(text);
        if (hwnd == 0 || wanted.Length == 0) return false;
        try
        {
            if (NativeMethods.GetForegroundWindow() == (nint)hwnd
                && AutomationElement.FocusedElement is { } focused && HoldsText(focused, wanted))
                return true;

            var holders = AutomationElement.FromHandle((nint)hwnd).FindAll(TreeScope.Subtree,
                new PropertyCondition(AutomationElement.IsTextPatternAvailableProperty, true));
            foreach (AutomationElement element in holders)
            {
                if (HoldsText(element, wanted)) return true;
            }
        }
        catch (Exception ex) when (IsUiaFailure(ex))
        {
            WindowsSelectionCapture.Diag($"uia verify failed: {ex.GetType().Name}");
        }
        return false;
    }

    /// <summary>Loads UI Automation and opens its first connection, so the first real read is quick.</summary>
    public static void Warmup()
    {
        _ = AutomationElement.RootElement.Current.ControlType;
        _ = AutomationElement.FocusedElement;
    }

    private static UiaSelection? ReadSelection(AutomationElement element, IntPtr window)
    {
        if (!element.TryGetCurrentPattern(TextPattern.Pattern, out var pattern) || pattern is not TextPattern textPattern)
            return null;

        var parts = new List<string>();
        var rects = new List<Rect>();
        foreach (var range in textPattern.GetSelection())
        {
            var part = range.GetText(-1);
            if (part.Length == 0) continue;
            parts.Add(part);
            rects.AddRange(range.GetBoundingRectangles());
        }
        var text = string.Join("\n", parts);
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // The top-level window, as the foreground check of write-back compares it.
        var root = window == IntPtr.Zero ? IntPtr.Zero : NativeMethods.GetAncestor(window, NativeMethods.GA_ROOT);
        return new UiaSelection(text, rects, (root != IntPtr.Zero ? root : window).ToInt64(),
            element.GetRuntimeId(), IsWritable(element));
    }

    /// <summary>An editable value decides; without one only an edit control counts as writable.</summary>
    private static bool IsWritable(AutomationElement element)
    {
        if (!element.Current.IsEnabled) return false;
        if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern) && pattern is ValuePattern value)
            return !value.Current.IsReadOnly;
        return element.Current.ControlType == ControlType.Edit;
    }

    private static bool HoldsText(AutomationElement element, string wanted)
    {
        string? all = null;
        if (element.TryGetCurrentPattern(TextPattern.Pattern, out var text) && text is TextPattern textPattern)
            all = textPattern.DocumentRange.GetText(-1);
        else if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var value) && value is ValuePattern valuePattern)
            all = valuePattern.Current.Value;
        return all is not null && WriteBackService.NormalizeForCompare(all).Contains(wanted, StringComparison.Ordinal);
    }

    private static bool BelongsTo(AutomationElement element, string? processName)
    {
        if (string.IsNullOrEmpty(processName)) return true;
        try
        {
            using var process = Process.GetProcessById(element.Current.ProcessId);
            return string.Equals(process.ProcessName, processName, StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException) { return false; }
    }

    private static bool IsUiaFailure(Exception ex) =>
        ex is COMException or ElementNotAvailableException or InvalidOperationException or TimeoutException;
}
