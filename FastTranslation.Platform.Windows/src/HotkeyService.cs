using System.Windows.Interop;
using FastTranslation.Core;

namespace FastTranslation.Platform.Windows;

/// <summary>
/// Global hotkey via Win32 RegisterHotKey.
///
/// WM_HOTKEY is received on an HwndSource parented to HWND_MESSAGE (-3), a
/// message-only window that is never shown.
/// </summary>
public sealed class HotkeyService : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    /// <summary>
    /// Fixed id: each instance registers at most one hotkey, and WndProc matches on this id.
    /// </summary>
    private const int HotkeyId = 0x5446;
    private const uint MOD_ALT = 0x0001;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_SHIFT = 0x0004;
    private const uint MOD_WIN = 0x0008;
    private const uint VK_TAB = 0x09;
    private const uint VK_RETURN = 0x0D;
    private const uint VK_SPACE = 0x20;
    private const uint VK_F1 = 0x70;
    private readonly HwndSource _source;
    private uint _modifiers;
    private uint _vk;

    public event Action? Pressed;

    /// <summary>
    /// -1 means nothing is registered.
    /// </summary>
    int _registeredId = -1;

    /// <summary>Creates the message-only window and hooks WndProc.</summary>
    public HotkeyService()
    {
        _source = new MessageWindow().Source;
        _source.AddHook(WndProc);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Other hotkey ids are left unhandled.
        if (msg == WM_HOTKEY && (int)wParam == HotkeyId)
        {
            Pressed?.Invoke();
            handled = true;
        }
        return 0;
    }

    /// <summary>Replace the registered combination. Returns false if another program already owns it.</summary>
    public bool Register(string hotkey)
    {
        // Remember the old combination so it can be restored when the new hotkey
        // fails — otherwise failing to rebind would leave the user with nothing.
        var previousVk = _vk;
        var previousModifiers = _modifiers;
        var hadPrevious = _registeredId >= 0;

        // The old combination is released first, so it is not left active beside the new one and
        // an unchanged combination can be registered again.
        Unregister();
        // TryParse writes straight into the fields, zeroing them first. If re-registering the
        // previous combination also fails, nothing is registered and the fields hold the rejected
        // values.
        if (!TryParse(hotkey, out _modifiers, out _vk)
            || !NativeMethods.RegisterHotKey(_source.Handle, HotkeyId, _modifiers, _vk))
        {
            if (hadPrevious && NativeMethods.RegisterHotKey(_source.Handle, HotkeyId, previousModifiers, previousVk))
            {
                _vk = previousVk;
                _modifiers = previousModifiers;
                _registeredId = HotkeyId;
            }
            return false;
        }
        _registeredId = HotkeyId;
        return true;
    }

    public void Unregister()
    {
        // Safe to call repeatedly.
        if (_registeredId < 0) return;
        NativeMethods.UnregisterHotKey(_source.Handle, _registeredId);
        _registeredId = -1;
    }

    /// <summary>
    /// Parse strings such as "Ctrl+T", "Ctrl+Shift+F2", "Win+Shift+Space".
    /// Supports F1-F24, single characters, D0-D9, Space, Tab and Enter.
    /// </summary>
    public static bool TryParse(string? text, out uint modifiers, out uint vk)
    {
        modifiers = 0;
        vk = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Spaces around parts and empty parts are ignored. Repeated modifiers OR together
        // harmlessly; with two keys, the last one wins.
        foreach (var raw in text.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var part = raw.ToLowerInvariant();
            switch (part)
            {
                case "ctrl" or "control": modifiers |= MOD_CONTROL; break;
                case "alt": modifiers |= MOD_ALT; break;
                case "shift": modifiers |= MOD_SHIFT; break;
                case "win": modifiers |= MOD_WIN; break;
                default:
                    // A letter's or digit's virtual-key code is its uppercase character code, so 't'
                    // gives 0x54. Any other single character, such as ',', is the key that types it in
                    // the keyboard layout (the low byte of VkKeyScanW); one that no key types gives 0.
                    vk = part.Length == 1
                        ? char.IsAsciiLetterOrDigit(part[0]) ? char.ToUpperInvariant(part[0])
                            : NativeMethods.VkKeyScanW(part[0]) is var scan and not -1 ? (uint)(scan & 0xFF) : 0
                        : part switch
                        {
                            "space" => VK_SPACE,
                            "tab" => VK_TAB,
                            "enter" => VK_RETURN,
                            _ => ParseNamedKey(part)
                        };
                    if (vk == 0)
                        return false;
                    break;
            }
        }
        // A bare key such as "T" is rejected; at least one modifier is required.
        return vk != 0 && modifiers != 0;
    }

    // F1-F24 are contiguous Win32 virtual-key codes.
    private static uint ParseNamedKey(string part)
    {
        // part is already lower-case here. For example "f2" gives 0x70 + 2 − 1 = 0x71 and "f24"
        // gives 0x87, while "f0" and "f25" give 0.
        if (part.Length >= 2 && (part[0] == 'f' || part[0] == 'F')
            && uint.TryParse(part[1..], out var n) && n >= 1 && n <= 24)
            return VK_F1 + n - 1;
        if (part.Length == 2 && (part[0] == 'd' || part[0] == 'D') && char.IsDigit(part[1]))
            return part[1]; // D0-D9 share digit key VKs
        if (part.Length == 1 && char.IsDigit(part[0]))
            return part[0];
        return 0;
    }

    public void Dispose()
    {
        // The registration is tied to the window handle, so it is removed before the source is
        // disposed.
        Unregister();
        _source.RemoveHook(WndProc);
        _source.Dispose();
    }

    private sealed class MessageWindow
    {
        private const nint HWND_MESSAGE = -3;

        public HwndSource Source { get; }

        public MessageWindow()
        {
            // Parented to HWND_MESSAGE so it never creates visible geometry,
            // while still receiving posted WM_HOTKEY messages.
            Source = new HwndSource(new HwndSourceParameters("FT.HotkeySink") { ParentWindow = HWND_MESSAGE });
        }
    }
}
