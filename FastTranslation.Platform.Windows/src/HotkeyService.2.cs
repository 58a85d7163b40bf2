using System.Windows.Interop;

namespace FastTranslation.Platform.Windows;

public sealed class HotkeyService : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    /// <summary>
    /// Fixed id: only one hotkey is registered at a time per instance.
    /// </summary>
    private const int HotkeyId = 0x5446;
    private readonly HwndSource _source;
    private uint _modifiers;
    private uint _vk;

    public event Action? Pressed;

    private int _registeredId = -1;

    public HotkeyService()
    {
        // Message sink that stays alive across the app lifetime (no WPF window
        // required, so the tray app can run windowless).
        _source = new MessageWindow().Source;
        _source.AddHook(WndProc);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Other hotkey ids are left unhandled so they pass through the hook.
        if (msg == WM_HOTKEY && (int)wParam == HotkeyId) { Pressed?.Invoke(); handled = true; }
        return IntPtr.Zero;
    }

    /// Replaces the current hotkey. If the new one can't be parsed or
    /// registered, the previously registered hotkey is restored.
    public bool Register(string hotkey)
    {
        var prevVk = _vk;
        var prevMod = _modifiers;
        // Only a hotkey that was actually registered is restored.
        var hadRegistered = _registeredId >= 0;
        // The old hotkey is freed first, so re-registering the same combination does not fail as
        // already taken.
        Unregister();
        if (!TryParse(hotkey, out _modifiers, out _vk) || !NativeMethods.RegisterHotKey(_source.Handle, HotkeyId, _modifiers, _vk))
        {
            // If even the old hotkey cannot be re-registered, _vk and _modifiers keep the rejected
            // values and nothing is registered.
            if (hadRegistered && NativeMethods.RegisterHotKey(_source.Handle, HotkeyId, prevMod, prevVk)) { _vk = prevVk; _modifiers = prevMod; _registeredId = HotkeyId; }
            return false;
        }
        _registeredId = HotkeyId;
        return true;
    }

    public void Unregister()
    {
        if (_registeredId < 0) return;
        NativeMethods.UnregisterHotKey(_source.Handle, _registeredId);
        _registeredId = -1;
    }

    public static bool TryParse(string text, out uint modifiers, out uint vk)
    {
        modifiers = 0; vk = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // "Ctrl + Shift + T" and "ctrl++t" both split cleanly, because empty parts are dropped and
        // whitespace is trimmed.
        var parts = text.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        foreach (var p in parts)
        {
            var key = p.ToLowerInvariant();
            switch (key)
            {
                case "ctrl": case "control": modifiers |= NativeMethods.MOD_CONTROL; continue;
                case "alt": modifiers |= NativeMethods.MOD_ALT; continue;
                case "shift": modifiers |= NativeMethods.MOD_SHIFT; continue;
                case "win": modifiers |= NativeMethods.MOD_WIN; continue;
            }
            // A later key part replaces an earlier one, so "Ctrl+A+B" registers Ctrl+B. Single
            // letters map to their uppercase code, e.g. 'q' becomes 0x51; other characters, such as
            // ',', to the key that types them in the keyboard layout.
            vk = key.Length == 1
                ? char.IsAsciiLetterOrDigit(key[0]) ? char.ToUpperInvariant(key[0])
                    : NativeMethods.VkKeyScanW(key[0]) is var scan and not -1 ? (uint)(scan & 0xFF) : 0
                : key switch
            {
                "space" => NativeMethods.VK_SPACE,
                "tab" => NativeMethods.VK_TAB,
                "enter" => NativeMethods.VK_RETURN,
                _ => ParseNamedKey(key)
            };
            if (vk == 0) return false;
        }
        // A bare key without any modifier is rejected.
        return vk != 0 && modifiers != 0;
    }

    /// Parses F1–F24 and digit keys (D0–D9 or a bare digit); 0 if unknown.
    private static uint ParseNamedKey(string part)
    {
        if (part.Length >= 2 && (part[0] == 'f' || part[0] == 'F')
            && uint.TryParse(part[1..], out var f) && f is >= 1 and <= 24)
            return NativeMethods.VK_F1 + f - 1;
        // A digit's character code equals its virtual-key code, e.g. '7' becomes 0x37.
        if (part.Length == 2 && (part[0] == 'd' || part[0] == 'D') && char.IsDigit(part[1])) return part[1];
        if (part.Length == 1 && char.IsDigit(part[0])) return part[0];
        return 0;
    }

    public void Dispose()
    {
        Unregister();
        _source.RemoveHook(WndProc);
        _source.Dispose();
    }

    private sealed class MessageWindow
    {
        public HwndSource Source { get; }
        public MessageWindow()
        {
            // HWND_MESSAGE (-3): message-only window receiving hotkeys.
            var parameters = new HwndSourceParameters("FT.HotkeySink") { ParentWindow = new IntPtr(-3) };
            Source = new HwndSource(parameters);
        }
    }
}
