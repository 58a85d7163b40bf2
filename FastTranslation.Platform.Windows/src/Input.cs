using FastTranslation.Core;

namespace FastTranslation.Platform.Windows;

/// <summary>
/// Converts the primitive synthetic-input constructors once. Both SendInput callers
/// need the same zero-then-populate shape; keeping that detail here leaves callers
/// with intent-revealing key states rather than repeated ABI bookkeeping.
/// </summary>
internal static class Input
{
    private const uint INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_KEYUP = 0x0002;

    /// <summary>
    /// Only wVk and dwFlags are set; scan code, time and extra info stay zero. A zero time makes
    /// the system supply its own timestamp.
    /// </summary>
    public static NativeMethods.INPUT Key(ushort vk, bool down) => new()
    {
        type = INPUT_KEYBOARD,
        u = new()
        {
            ki = new()
            {
                wVk = vk,
                dwFlags = down ? 0u : KEYEVENTF_KEYUP
            }
        }
    };
}
